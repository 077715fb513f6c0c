using System.IO;

namespace PrePoMax
{
    // The names the program gives itself, its helper programs and the files it shares with them.
    // The helper program names are appended to Application.StartupPath.
    public static class Globals
    {
        public const string ProgramName = "PrePoMax";
        public const string AutomationText = "Automation";
        //
        public static readonly string NetGenMesher = Path.DirectorySeparatorChar + "NetGenMesher.exe";
        public static readonly string MmgsMesher = Path.DirectorySeparatorChar + "mmgs.exe";
        public static readonly string QuadWildMesher = Path.DirectorySeparatorChar + "quadwild.exe";
        public static readonly string QuadWildPatchMesher = Path.DirectorySeparatorChar + "quad_from_patches.exe";
        // Files in the work directory
        public const string BrepFileName = "geometry.brep";
        public const string StlFileName = "geometry.stl";
        public const string VolFileName = "geometry.vol";
        public const string MeshParametersFileName = "meshParameters";
        public const string QuadWildInputObjFileName = "quadWildInput.obj";
        public const string QuadWildSharpFileName = "quadWildInput.sharp";
        public const string QuadWildPrepConfigFileName = "quadWildPrep.txt";
        public const string QuadWildFlowConfigFileName = "quadWildFlow.txt";
    }
}
