using System;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;

namespace PrePoMax
{
    // The settings file of the program: the settings of Tools - Settings and of the automation server. It is read at the
    // start; a missing file is written with the defaults, so the user has one to change.
    [Serializable]
    public class SettingsFile
    {
        // Properties                                                                                                               
        public SettingsContainer Settings { get; set; }
        public AutomationSettings Automation { get; set; }
        public static string FileName
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Globals.ProgramName,
                                    "settings.xml");
            }
        }


        // Constructors                                                                                                             
        public SettingsFile()
        {
            Settings = new SettingsContainer();
            Automation = new AutomationSettings();
        }


        // Methods                                                                                                                  
        // The settings of the file; the defaults when it cannot be read
        public static SettingsFile Load()
        {
            try
            {
                if (!File.Exists(FileName))
                {
                    SettingsFile defaults = new SettingsFile();
                    defaults.Save();
                    return defaults;
                }
                using (FileStream stream = File.OpenRead(FileName))
                {
                    SettingsFile file = (SettingsFile)new DataContractSerializer(typeof(SettingsFile)).ReadObject(stream);
                    if (file.Settings == null || file.Automation == null) throw new SerializationException("It is incomplete.");
                    return file;
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("The settings file " + FileName + " could not be read, so the defaults are used: " +
                                        ex.Message);
                return new SettingsFile();
            }
        }
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FileName));
            using (XmlWriter writer = XmlWriter.Create(FileName, new XmlWriterSettings() { Indent = true }))
                new DataContractSerializer(typeof(SettingsFile)).WriteObject(writer, this);
        }
    }
}
