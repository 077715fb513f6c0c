using System;
using System.IO;

namespace PrePoMax
{
    // What a capture of the viewport writes: a .png file in a folder and/or the clipboard
    [Serializable]
    public class CaptureViewportProperties
    {
        // Variables                                                                                                                
        private int _magnification;


        // Properties                                                                                                               
        public bool SaveToFile { get; set; }
        public string Folder { get; set; }
        public string FileName { get; set; }
        public bool AutoIncrement { get; set; }
        public bool CopyToClipboard { get; set; }
        public bool TransparentBackground { get; set; }
        public int Magnification
        {
            get { return _magnification; }
            set { _magnification = Math.Max(1, Math.Min(value, 10)); }
        }


        // Constructors                                                                                                             
        public CaptureViewportProperties()
        {
            SaveToFile = true;
            Folder = Path.GetTempPath();
            FileName = "Capture";
            AutoIncrement = true;
            CopyToClipboard = false;
            TransparentBackground = false;
            _magnification = 1;
        }


        // Methods                                                                                                                  
        // The file the next capture is written to: with auto increment, the name followed by the first number
        // the folder does not hold yet
        public string GetFullFileName()
        {
            string name = FileName;
            if (name.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) name = name.Substring(0, name.Length - 4);
            string fullFileName = Path.Combine(Folder, name + ".png");
            if (!AutoIncrement) return fullFileName;
            //
            for (int i = 1; ; i++)
            {
                fullFileName = Path.Combine(Folder, name + i + ".png");
                if (!File.Exists(fullFileName)) return fullFileName;
            }
        }
    }
}
