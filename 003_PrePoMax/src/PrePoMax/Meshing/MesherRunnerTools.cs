using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using CaeGlobals;
using CaeJob;
using CaeMesh;

namespace PrePoMax
{
    // What the mesher runners share: the geometry file a mesher reads and the first-order triangle shell mesh
    // read back from the file it writes
    internal static class MesherRunnerTools
    {
        // Writes the geometry of the part: the CAD data of a CAD part as .brep, the triangles of an stl part as .stl
        public static string WriteGeometryFile(Controller controller, GeometryPart part, string workDirectory)
        {
            if (part.IsCADPart)
            {
                string brepFileName = Path.Combine(workDirectory, Globals.BrepFileName);
                File.WriteAllText(brepFileName, part.CADFileData);
                return brepFileName;
            }
            string stlFileName = Path.Combine(workDirectory, Globals.StlFileName);
            string[] partNames = controller.GetMeshablePartNames(new string[] { part.Name });
            FileInOut.Output.MeshFileWriter.Write(stlFileName, controller.Model.Geometry, partNames,
                                                  FileInOut.Output.MeshExportFormatEnum.STL);
            return stlFileName;
        }
        // A solid part, or a compound part of solids, is meshed with solid elements
        public static bool IsSolid(GeometryPart part)
        {
            return part.PartType == PartType.Solid || (part.PartType == PartType.Compound && part.MassProperties.Volume > 0);
        }
        // The largest element size of the part: the meshing parameters, relative to the part size when they say so
        public static double GetMaxElementSize(Controller controller, GeometryPart part)
        {
            MeshingParameters meshingParameters = controller.GetPartMeshingParameters(part.Name, null);
            if (!meshingParameters.RelativeSize) return meshingParameters.MaxH;
            double diagonal = part.BoundingBox == null ? 1 : part.BoundingBox.GetDiagonal();
            return meshingParameters.FactorMax * diagonal;
        }
        // Keeps only the triangles of the mesh, as one part with the name of the geometry part
        public static FeMesh ToTriangleShellMesh(FeMesh mesh, string partName)
        {
            Dictionary<int, FeElement> triangles = mesh.Elements.Values.Where(element => element is LinearTriangleElement)
                                                                       .ToDictionary(element => element.Id);
            HashSet<int> nodeIds = new HashSet<int>(triangles.Values.SelectMany(element => element.NodeIds));
            Dictionary<int, FeNode> nodes = mesh.Nodes.Where(entry => nodeIds.Contains(entry.Key))
                                                      .ToDictionary(entry => entry.Key, entry => entry.Value);
            FeMesh shellMesh = new FeMesh(nodes, triangles, MeshRepresentation.Mesh, partName);
            if (shellMesh.Parts.Count == 0) return shellMesh;
            //
            BasePart part = shellMesh.Parts.Count > 1 ? shellMesh.MergeParts(shellMesh.Parts.Keys.ToArray())
                                                      : shellMesh.Parts.Values.First();
            string oldName = part.Name;
            part.Name = partName;
            shellMesh.Parts.Replace(oldName, partName, part);
            return shellMesh;
        }
        // The full path of a program found on the PATH; the name itself when it is not found
        public static string FindExecutable(string name)
        {
            string path = Environment.GetEnvironmentVariable("PATH") ?? "";
            foreach (string directory in path.Split(Path.PathSeparator))
            {
                if (directory.Length == 0) continue;
                string fileName = Path.Combine(directory, name);
                if (File.Exists(fileName)) return fileName;
            }
            return name;
        }
        public static string Format(double value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }
        // Runs the mesher; a mesher that did not finish or did not write its file is an error
        public static void Run(Controller controller, GeometryPart part, string mesherName, string executable, string argument,
                               string workDirectory, string outputFileName)
        {
            if (File.Exists(outputFileName)) File.Delete(outputFileName);
            JobStatus status = controller.JobRunner.Run(part.Name, executable, argument, workDirectory, controller.Form.WriteDataToOutput);
            if (status == JobStatus.Killed) throw new CaeException(mesherName + " was canceled.");
            if (status != JobStatus.OK || !File.Exists(outputFileName))
                throw new CaeException(mesherName + " failed (" + status + ")." +
                                       (controller.JobRunner.ErrorData == null ? "" : " " + controller.JobRunner.ErrorData.Trim()));
        }
    }
}
