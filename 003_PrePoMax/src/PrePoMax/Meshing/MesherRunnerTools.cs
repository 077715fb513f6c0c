using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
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
        // The smallest element size of the part: the meshing parameters, relative to the part size when they say so
        public static double GetMinElementSize(Controller controller, GeometryPart part)
        {
            MeshingParameters meshingParameters = controller.GetPartMeshingParameters(part.Name, null);
            if (!meshingParameters.RelativeSize) return meshingParameters.MinH;
            double diagonal = part.BoundingBox == null ? 1 : part.BoundingBox.GetDiagonal();
            return meshingParameters.FactorMin * diagonal;
        }
        // The local mesh sizes of the part by the kernel ids of the edges and faces the items select: an edge gets the
        // item's number of elements or its length over the item's element size, a face the element size (the smallest
        // of the items) and its edges the number of elements; a part selection selects all its faces. The faces sized
        // come with the kernel ids of their edges
        public static void GetLocalMeshSizes(Controller controller, GeometryPart part, out Dictionary<int, int> edgeKernelIdNumOfElements,
                                             out Dictionary<int, double> faceKernelIdMeshSize,
                                             out Dictionary<int, int[]> faceKernelIdEdgeKernelIds)
        {
            edgeKernelIdNumOfElements = new Dictionary<int, int>();
            faceKernelIdMeshSize = new Dictionary<int, double>();
            faceKernelIdEdgeKernelIds = new Dictionary<int, int[]>();
            VisualizationData visualization = part.Visualization;
            foreach (LocalMeshSize localMeshSize in controller.GetActiveValidMeshSetupItems<LocalMeshSize>(part.Name, null))
            {
                foreach (int[] ids in localMeshSize.CreationIds.Select(FeMesh.GetItemTypePartIdsFromGeometryId)
                                                               .Where(ids => ids[2] == part.PartId))
                {
                    GeometryType type = (GeometryType)ids[1];
                    // The edge surface of a shell is the edge
                    bool edge = type.IsEdge() || type == GeometryType.ShellEdgeSurface;
                    int[] faceIds = type == GeometryType.Part ? Enumerable.Range(0, visualization.FaceCount).ToArray()
                                    : type.IsSurface() && !edge ? new int[] { ids[0] } : new int[0];
                    int[] edgeIds = edge ? new int[] { ids[0] } : new int[0];
                    bool numOfElements = localMeshSize.Type == LocalMeshSizeTypeEnum.NUM_OF_ELEMENTS;
                    if (numOfElements) edgeIds = edgeIds.Concat(faceIds.SelectMany(id => visualization.FaceEdgeIds[id])).ToArray();
                    foreach (int edgeId in edgeIds)
                    {
                        edgeKernelIdNumOfElements[GetKernelId(visualization.EdgeKernelIds, edgeId)] =
                            numOfElements ? localMeshSize.NumOfElements
                                          : Math.Max(1, (int)Math.Round(visualization.EdgeLengths[edgeId] / localMeshSize.MeshSize));
                    }
                    if (numOfElements) continue;
                    //
                    foreach (int faceId in faceIds)
                    {
                        int faceKernelId = GetKernelId(visualization.FaceKernelIds, faceId);
                        if (faceKernelIdMeshSize.TryGetValue(faceKernelId, out double meshSize) && meshSize < localMeshSize.MeshSize) continue;
                        faceKernelIdMeshSize[faceKernelId] = localMeshSize.MeshSize;
                        faceKernelIdEdgeKernelIds[faceKernelId] = visualization.FaceEdgeIds[faceId]
                                                                  .Select(id => GetKernelId(visualization.EdgeKernelIds, id)).ToArray();
                    }
                }
            }
        }
        // The transfinite file of the three and four sided faces the item structures with the element counts of their
        // edges, which the element size asks for, and the edges with local numbers of elements, whose counts are kept;
        // null when there are neither or the part has no CAD kernel ids
        public static string WriteTransfiniteFile(Controller controller, GeometryPart part, TransfiniteThreeSidedEnum threeSided,
                                                  bool fourSided, double transfiniteAngleDeg, string transfiniteFileName, double maxH,
                                                  Dictionary<int, int> edgeKernelIdNumOfElements)
        {
            if (threeSided == TransfiniteThreeSidedEnum.No && !fourSided && edgeKernelIdNumOfElements.Count == 0) return null;
            //
            double[] edgeLengths = part.Visualization.EdgeLengths;
            Dictionary<int, int> sizedEdgeCounts = new Dictionary<int, int>();
            Dictionary<int, int> pinnedEdgeCounts = new Dictionary<int, int>();
            for (int edgeId = 0; edgeId < part.Visualization.EdgeCount; edgeId++)
            {
                int partTopologyId = FeMesh.GmshTopologyId(edgeId, part.PartId);
                sizedEdgeCounts[partTopologyId] = Math.Max(1, (int)Math.Round(edgeLengths[edgeId] / maxH));
                int edgeKernelId = GetKernelId(part.Visualization.EdgeKernelIds, edgeId);
                if (edgeKernelIdNumOfElements.TryGetValue(edgeKernelId, out int numOfElements)) pinnedEdgeCounts[partTopologyId] = numOfElements;
            }
            if (!NetgenTransfiniteFile.Write(transfiniteFileName, controller.Model.Geometry, new BasePart[] { part }, threeSided,
                                             fourSided, transfiniteAngleDeg, pinnedEdgeCounts, sizedEdgeCounts)) return null;
            return transfiniteFileName;
        }
        // The kernel id of an edge or face; a part without kernel ids counts them from 1
        public static int GetKernelId(int[] kernelIds, int id)
        {
            return kernelIds != null ? kernelIds[id] : id + 1;
        }
        // The gmsh script lines of the local mesh sizes: the edges are transfinite curves with their numbers of elements,
        // each face a size field restricted to the face and its edges; the smallest field sizes the mesh
        public static string GetGmshLocalMeshSizeLines(Dictionary<int, int> edgeKernelIdNumOfElements,
                                                       Dictionary<int, double> faceKernelIdMeshSize, Dictionary<int, int[]> faceKernelIdEdgeKernelIds)
        {
            StringBuilder sb = new StringBuilder();
            foreach (var entry in edgeKernelIdNumOfElements) sb.AppendLine("Transfinite Curve{" + entry.Key + "} = " + (entry.Value + 1) + ";");
            int fieldId = 0;
            foreach (var entry in faceKernelIdMeshSize)
            {
                sb.AppendLine("Field[" + (++fieldId) + "] = MathEval;");
                sb.AppendLine("Field[" + fieldId + "].F = \"" + Format(entry.Value) + "\";");
                sb.AppendLine("Field[" + (++fieldId) + "] = Restrict;");
                sb.AppendLine("Field[" + fieldId + "].IField = " + (fieldId - 1) + ";");
                sb.AppendLine("Field[" + fieldId + "].FacesList = {" + entry.Key + "};");
                sb.AppendLine("Field[" + fieldId + "].EdgesList = {" + string.Join(", ", faceKernelIdEdgeKernelIds[entry.Key]) + "};");
            }
            if (fieldId == 0) return sb.ToString();
            sb.AppendLine("Field[" + (++fieldId) + "] = Min;");
            sb.AppendLine("Field[" + fieldId + "].FieldsList = {" + string.Join(", ", Enumerable.Range(1, fieldId / 2).Select(i => 2 * i)) + "};");
            sb.AppendLine("Background Field = " + fieldId + ";");
            return sb.ToString();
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
        public static void Run(Controller controller, BasePart part, string mesherName, string executable, string argument,
                               string workDirectory, string outputFileName)
        {
            if (File.Exists(outputFileName)) File.Delete(outputFileName);
            JobStatus status = controller.JobRunner.Run(part.Name, executable, argument, workDirectory, controller.WriteDataToOutput);
            if (status == JobStatus.Killed) throw new CaeException(mesherName + " was canceled.");
            if (status != JobStatus.OK || !File.Exists(outputFileName))
                throw new CaeException(mesherName + " failed (" + status + ")." +
                                       (controller.JobRunner.ErrorData == null ? "" : " " + controller.JobRunner.ErrorData.Trim()));
        }
    }
}
