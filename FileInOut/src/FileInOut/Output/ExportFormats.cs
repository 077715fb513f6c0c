/*
 * Defines the export format choices for geometry, mesh, model and results, and maps file names to
 * them. Each TryGet method lower-cases the file name's extension, so matching ignores case. Each
 * returns false for an unknown or missing extension or a null name, and the out value is then the
 * enum's first member rather than a found format. GetExtension goes the other way, from a geometry
 * format to its extension.
 */
using System;
using System.IO;

namespace FileInOut.Output
{
    [Serializable]
    public enum GeometryExportFormatEnum
    {
        STP,
        BREP,
        IGES,
        STL,
        MMG
    }

    [Serializable]
    public enum MeshExportFormatEnum
    {
        Calculix,
        Abaqus,
        Gmsh,
        MMG,
        STL
    }

    /// <summary>
    /// The whole model as a solver input deck: CalculiX, or Abaqus (BBInp, also named Abaqus).
    /// </summary>
    [Serializable]
    public enum ModelExportFormatEnum
    {
        Calculix,
        BBInp,
        /// <summary>
        /// Abaqus is an alias with the same value as BBInp, so the two compare equal and a switch
        /// cannot have a separate case for each.
        /// </summary>
        Abaqus = BBInp
    }

    [Serializable]
    public enum ResultsExportFormatEnum
    {
        Calculix,
        STL
    }

    /// <summary>
    /// The export formats named by the extensions of the file names.
    /// </summary>
    public static class ExportFormatTools
    {
        #region Methods

        public static bool TryGetGeometryFormat(string fileName, out GeometryExportFormatEnum format)
        {
            // Set first because the out parameter must be assigned on every path, including the
            // false result.
            format = GeometryExportFormatEnum.STP;
            switch (GetLowerExtension(fileName))
            {
                case ".stp":
                case ".step":
                    format = GeometryExportFormatEnum.STP;
                    return true;
                case ".brep":
                    format = GeometryExportFormatEnum.BREP;
                    return true;
                case ".igs":
                case ".iges":
                    format = GeometryExportFormatEnum.IGES;
                    return true;
                case ".stl":
                    format = GeometryExportFormatEnum.STL;
                    return true;
                // ".mesh" also maps to MMG in TryGetMeshFormat, and ".stl" maps to STL in the mesh
                // and results methods as well, so one file name can fit several lists.
                case ".mesh":
                    format = GeometryExportFormatEnum.MMG;
                    return true;
                default:
                    return false;
            }
        }
        public static bool TryGetMeshFormat(string fileName, out MeshExportFormatEnum format)
        {
            format = MeshExportFormatEnum.Calculix;
            switch (GetLowerExtension(fileName))
            {
                case ".inp":
                    format = MeshExportFormatEnum.Calculix;
                    return true;
                case ".msh":
                    format = MeshExportFormatEnum.Gmsh;
                    return true;
                case ".mesh":
                    format = MeshExportFormatEnum.MMG;
                    return true;
                case ".stl":
                    format = MeshExportFormatEnum.STL;
                    return true;
                default:
                    return false;
            }
        }
        public static bool TryGetModelFormat(string fileName, out ModelExportFormatEnum format)
        {
            // Only ".inp" is accepted and it always yields Calculix; the out value is Calculix
            // even when false is returned.
            format = ModelExportFormatEnum.Calculix;
            return GetLowerExtension(fileName) == ".inp";
        }
        public static bool TryGetResultsFormat(string fileName, out ResultsExportFormatEnum format)
        {
            format = ResultsExportFormatEnum.Calculix;
            switch (GetLowerExtension(fileName))
            {
                case ".inp":
                    format = ResultsExportFormatEnum.Calculix;
                    return true;
                case ".stl":
                    format = ResultsExportFormatEnum.STL;
                    return true;
                default:
                    return false;
            }
        }
        /// <summary>
        /// The extension, with its dot, of the files of a geometry format.
        /// </summary>
        public static string GetExtension(GeometryExportFormatEnum format)
        {
            switch (format)
            {
                // Only the short forms are returned, so a name ending in ".step" reads as STP
                // while an STP export is named ".stp".
                case GeometryExportFormatEnum.STP: return ".stp";
                case GeometryExportFormatEnum.BREP: return ".brep";
                case GeometryExportFormatEnum.IGES: return ".igs";
                case GeometryExportFormatEnum.STL: return ".stl";
                case GeometryExportFormatEnum.MMG: return ".mesh";
                // Reached only by a value outside the five named members, such as an integer cast
                // to the enum.
                default: throw new NotSupportedException();
            }
        }
        private static string GetLowerExtension(string fileName)
        {
            // A null name is read as empty, whose extension is empty and matches no case;
            // ToLowerInvariant gives the same result under every culture.
            return Path.GetExtension(fileName ?? "").ToLowerInvariant();
        }

        #endregion
    }
}
