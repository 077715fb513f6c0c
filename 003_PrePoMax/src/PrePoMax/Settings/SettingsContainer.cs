/*
 * Holds the program's settings as six groups, which the container's constructor creates with their
 * defaults, so a new container has no null group. Each group class only sets its defaults in its
 * own constructor. GetWorkDirectory turns General.WorkDirectory into a folder that exists: when
 * the setting is empty it falls back to a folder named after the program under the temp path,
 * creating it if needed.
 */
using System;
using System.Drawing;
using System.IO;
using CaeMesh;
using PrePoMax.Settings;
using vtkControl;

namespace PrePoMax
{
    // The settings of the program, grouped as in Tools - Settings
    [Serializable]
    public class SettingsContainer
    {
        // Properties                                                                                                               
        public GeneralSettings General { get; set; }
        public CalculixSettings Calculix { get; set; }
        public PreSettings Pre { get; set; }
        public MeshingSettings Meshing { get; set; }
        public PostSettings Post { get; set; }
        public LegendSettings Legend { get; set; }


        // Constructors                                                                                                             
        public SettingsContainer()
        {
            // Each group is created here, so code that reads a group through a new container does
            // not meet null.
            General = new GeneralSettings();
            Calculix = new CalculixSettings();
            Pre = new PreSettings();
            Meshing = new MeshingSettings();
            Post = new PostSettings();
            Legend = new LegendSettings();
        }


        // Methods                                                                                                                  
        // The work directory of the helper programs; null when it does not exist and cannot be created
        public string GetWorkDirectory()
        {
            string workDirectory = General.WorkDirectory;
            // A null or empty setting falls back to the temp path plus the program name; a temp
            // path of /tmp/ gives /tmp/PrePoMax.
            if (string.IsNullOrEmpty(workDirectory)) workDirectory = Path.Combine(Path.GetTempPath(), Globals.ProgramName);
            try
            {
                // CreateDirectory also creates any missing parent folders. Any failure, such as a
                // path that is invalid or cannot be written, falls to the catch and returns null,
                // so callers must check for null before they use the result.
                if (!Directory.Exists(workDirectory)) Directory.CreateDirectory(workDirectory);
                return workDirectory;
            }
            catch
            {
                return null;
            }
        }
    }
}

namespace PrePoMax.Settings
{
    [Serializable]
    public class GeneralSettings
    {
        public string WorkDirectory { get; set; }
        public int NumOfSplitFaces { get; set; }        // the faces a journal writes on one line of a face selection

        public GeneralSettings()
        {
            // Null leaves GetWorkDirectory to choose the temp-folder default.
            WorkDirectory = null;
            // With 10 faces per line, a selection of 25 faces takes three lines: 10, 10 and 5.
            NumOfSplitFaces = 10;
        }
    }
    //
    [Serializable]
    public class CalculixSettings
    {
        public string CalculixExe { get; set; }         // Debian's CalculiX (calculix-ccx)
        public string AbaqusExe { get; set; }
        public int NumCPUs { get; set; }

        public CalculixSettings()
        {
            CalculixExe = "/usr/bin/ccx";
            AbaqusExe = null;
            NumCPUs = 1;
        }
    }
    //
    [Serializable]
    public class PreSettings
    {
        public Color PrimaryHighlightColor { get; set; }
        public Color SecondaryHighlightColor { get; set; }
        public Color SplitToolSymbolColor { get; set; }
        public int NodeSymbolSize { get; set; }
        public int HighlightNodeSymbolSize { get; set; }
        public int SymbolSize { get; set; }
        public double AmbientComponent { get; set; }
        public double DiffuseComponent { get; set; }

        public PreSettings()
        {
            PrimaryHighlightColor = Color.Red;
            SecondaryHighlightColor = Color.Violet;
            // The three-argument FromArgb sets alpha to 255, so this default light blue is opaque.
            SplitToolSymbolColor = Color.FromArgb(80, 160, 255);
            NodeSymbolSize = 5;
            // A highlighted node is drawn larger than a plain node: 8 against 5.
            HighlightNodeSymbolSize = 8;
            SymbolSize = 50;
            // The ambient default 0.3 and the diffuse default 0.7 add up to 1.0.
            AmbientComponent = 0.3;
            DiffuseComponent = 0.7;
        }
    }
    //
    [Serializable]
    public class MeshingSettings
    {
        public MeshingParameters MeshingParameters { get; set; }
        public double MesherTimeLimit { get; set; }     // minutes; 0 for no limit

        public MeshingSettings()
        {
            // The meshing parameters start as one set named Default.
            MeshingParameters = new MeshingParameters("Default");
            MesherTimeLimit = 30;
        }
    }
    //
    [Serializable]
    public class PostSettings
    {
        public bool ShowMinValueLocation { get; set; }
        public bool ShowMaxValueLocation { get; set; }
        public UndeformedModelTypeSetting UndeformedModel { get; set; }

        public PostSettings()
        {
            // Both extreme-value location markers start switched off.
            ShowMinValueLocation = false;
            ShowMaxValueLocation = false;
            UndeformedModel = new UndeformedModelTypeSetting();
        }
    }
    //
    [Serializable]
    public class UndeformedModelTypeSetting
    {
        public CaeResults.UndeformedModelTypeEnum Type { get; set; }
        public Color Color { get; set; }

        public UndeformedModelTypeSetting()
        {
            // By default the undeformed model is drawn as a white wireframe body.
            Type = CaeResults.UndeformedModelTypeEnum.WireframeBody;
            Color = Color.White;
        }
    }
    //
    [Serializable]
    public class LegendSettings
    {
        public vtkMaxColorSpectrum ColorSpectrum { get; set; }

        public LegendSettings()
        {
            // The legend starts with the spectrum that vtkMaxColorSpectrum's own constructor
            // gives.
            ColorSpectrum = new vtkMaxColorSpectrum();
        }
    }
}
