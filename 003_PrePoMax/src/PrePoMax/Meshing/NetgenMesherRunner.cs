using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CaeGlobals;
using CaeMesh;

namespace PrePoMax
{
    // Meshes and repairs geometry with the NetGen mesher program (Globals.NetGenMesher beside PrePoMax.exe).
    // The program takes a keyword and the files it reads and writes: MESH_SHELL / MESH_SOLID "geometry" "mesh.vol" maxH,
    // MESH_EDGES "geometry" "nodes.vol" maxH, each followed by: secondOrder "transfinite" minH optimizeSteps2D
    // optimizeSteps3D quadDominated "sizes" curvatureSafety elementsPerEdge ("-" for a file not written; the values of the
    // part's NetgenMesh item; the curvature safety, the elements per radius of curvature, and the elements per edge are those
    // of the meshing parameters), and
    // BREP_REPAIR "in.brep" "out" tolerance options preview. The transfinite file holds the transfinite faces of the
    // NetgenMesh item and the edges with local numbers of elements, the sizes file the faces with local element sizes
    internal class NetgenMesherRunner
    {
        // Variables                                                                                                                
        private readonly Controller _controller;


        // Properties                                                                                                               
        // In the folder of the program; Application.StartupPath is the folder of the host when another program runs the Controller
        private string Executable
        {
            get { return AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar) + Globals.NetGenMesher; }
        }


        // Constructors                                                                                                             
        public NetgenMesherRunner(Controller controller)
        {
            _controller = controller;
        }


        // Methods                                                                                                                  
        public bool PreviewEdgeNodesForQuadWild(GeometryPart part, OrderedDictionary<string, MeshSetupItem> meshSetupItems)
        {
            string workDirectory = _controller.Settings.GetWorkDirectory();
            FeMesh mesh = RunNetgen("MESH_EDGES", part, workDirectory);
            double[][] coor = mesh.Nodes.Values.Select(node => new double[] { node.X, node.Y, node.Z }).ToArray();
            if (coor.Length == 0) return false;
            //
            double[] offset = _controller.GetExplodedViewOffsetForGeneratedMeshPart(part, null);
            if (offset != null) foreach (double[] c in coor) for (int i = 0; i < 3; i++) c[i] += offset[i];
            _controller.HighlightNodes(coor, false);
            _controller.WriteDataToOutput("QuadWild Netgen edge-node preview: " + coor.Length + " edge nodes.");
            return true;
        }
        public FeMesh CreateFirstOrderShellMeshForQuadWild(GeometryPart part, string workDirectory,
                                                           OrderedDictionary<string, MeshSetupItem> meshSetupItems)
        {
            return MesherRunnerTools.ToTriangleShellMesh(RunNetgen("MESH_SHELL", part, workDirectory), part.Name);
        }
        // Repairs the CAD geometry of the part; the preview only writes what the repair would change
        // (the edges as polylines, the points as "Point: x y z" lines). Returns the written file or null
        public string Repair(GeometryPart part, int kernelOptions, double tolerance, bool preview)
        {
            string workDirectory = _controller.Settings.GetWorkDirectory();
            string brepFileName = Path.Combine(workDirectory, Globals.BrepFileName);
            string repairedFileName = Path.Combine(workDirectory, preview ? "repairPreview.txt" : "repaired.brep");
            File.WriteAllText(brepFileName, part.CADFileData);
            string argument = "BREP_REPAIR \"" + brepFileName.ToUTF8() + "\" \"" + repairedFileName.ToUTF8() + "\" " +
                              MesherRunnerTools.Format(tolerance) + " " + kernelOptions + " " + (preview ? "1" : "0");
            try
            {
                MesherRunnerTools.Run(_controller, part, "Geometry repair", Executable, argument, workDirectory, repairedFileName);
            }
            catch (CaeException ex)
            {
                _controller.WriteDataToOutput(ex.Message);
                return null;
            }
            return repairedFileName;
        }
        // Runs a CAD edit of the kernel on the part: the keyword with the quoted files and the values; the output file is checked
        public void RunCadKernel(GeometryPart part, string operationName, string keyword, string[] fileNames, string values,
                                 string outputFileName)
        {
            string argument = keyword + string.Concat(fileNames.Select(fileName => " \"" + fileName.ToUTF8() + "\"")) +
                              (values.Length > 0 ? " " + values : "");
            MesherRunnerTools.Run(_controller, part, operationName, Executable, argument, _controller.Settings.GetWorkDirectory(),
                                  outputFileName);
        }
        // Meshes a shell part with triangles and a solid part with tetrahedra; a second order mesh with the midside nodes on
        // the geometry is NetGen's, else the .vol mesh is first order and is converted to the second order after it is read
        public GeneratedMeshData CreateMesh(GeometryPart part, string workDirectory)
        {
            MeshingParameters meshingParameters = _controller.GetPartMeshingParameters(part.Name, null);
            string keyword = MesherRunnerTools.IsSolid(part) ? "MESH_SOLID" : "MESH_SHELL";
            bool secondOrder = meshingParameters.SecondOrder && meshingParameters.MidsideNodesOnGeometry;
            string meshFileName = WriteMesh(keyword, part, workDirectory, secondOrder);
            return new GeneratedMeshData() { GeometryPart = part, MeshFileName = meshFileName,
                                             ConvertToSecondOrder = meshingParameters.SecondOrder && !secondOrder };
        }
        private FeMesh RunNetgen(string keyword, GeometryPart part, string workDirectory)
        {
            return FileInOut.Input.VolFileReader.Read(WriteMesh(keyword, part, workDirectory), MeshRepresentation.Mesh);
        }
        private string WriteMesh(string keyword, GeometryPart part, string workDirectory, bool secondOrder = false)
        {
            string geometryFileName = MesherRunnerTools.WriteGeometryFile(_controller, part, workDirectory);
            string meshFileName = Path.Combine(workDirectory, Globals.VolFileName);
            MeshingParameters meshingParameters = _controller.GetPartMeshingParameters(part.Name, null);
            double maxH = MesherRunnerTools.GetMaxElementSize(_controller, part);
            NetgenMesh netgenMesh = _controller.GetActiveValidMesherSetupItems(part.Name, null).OfType<NetgenMesh>().FirstOrDefault() ??
                                    new NetgenMesh("Default");
            Dictionary<int, int> edgeKernelIdNumOfElements = new Dictionary<int, int>();
            Dictionary<int, double> faceKernelIdMeshSize = new Dictionary<int, double>();
            Dictionary<int, int[]> faceKernelIdEdgeKernelIds = null;
            if (part.IsCADPart) MesherRunnerTools.GetLocalMeshSizes(_controller, part, out edgeKernelIdNumOfElements,
                                                                    out faceKernelIdMeshSize, out faceKernelIdEdgeKernelIds);
            string transfiniteFileName = MesherRunnerTools.WriteTransfiniteFile(_controller, part, netgenMesh.TransfiniteThreeSided,
                                                                                netgenMesh.TransfiniteFourSided, netgenMesh.TransfiniteAngleDeg,
                                                                                Path.Combine(workDirectory, "netgen.transfinite"), maxH,
                                                                                edgeKernelIdNumOfElements);
            string sizesFileName = null;
            if (faceKernelIdMeshSize.Count > 0)
            {
                sizesFileName = Path.Combine(workDirectory, "netgen.sizes");
                File.WriteAllLines(sizesFileName, faceKernelIdMeshSize.Select(entry => "face " + entry.Key + " " +
                                                                                       MesherRunnerTools.Format(entry.Value) + " " +
                                                                                       string.Join(" ", faceKernelIdEdgeKernelIds[entry.Key])));
            }
            string argument = keyword + " \"" + geometryFileName.ToUTF8() + "\" \"" + meshFileName.ToUTF8() + "\" " +
                              MesherRunnerTools.Format(maxH) + (secondOrder ? " 1" : " 0") + " \"" + (transfiniteFileName?.ToUTF8() ?? "-") + "\" " +
                              MesherRunnerTools.Format(MesherRunnerTools.GetMinElementSize(_controller, part)) + " " +
                              netgenMesh.OptimizeSteps2D + " " + netgenMesh.OptimizeSteps3D + " " + (netgenMesh.QuadDominated ? 1 : 0) +
                              " \"" + (sizesFileName?.ToUTF8() ?? "-") + "\" " +
                              MesherRunnerTools.Format(meshingParameters.ElementsPerCurve) + " " +
                              MesherRunnerTools.Format(meshingParameters.ElementsPerEdge);
            //
            MesherRunnerTools.Run(_controller, part, "Netgen", Executable, argument, workDirectory, meshFileName);
            return meshFileName;
        }
        // NetGen grows a boundary layer of the thickness from the element faces (lines of element id and face name) into
        // the part, given as a CalculiX mesh; the part's mesh with the layer is read back from the .vol file
        public FeMesh CreateBoundaryLayer(FeMesh mesh, BasePart part, int[] faceIds, double thickness, string workDirectory)
        {
            string inputFileName = Path.Combine(workDirectory, "boundaryLayer.inp");
            string facesFileName = Path.Combine(workDirectory, "boundaryLayer.faces");
            string meshFileName = Path.Combine(workDirectory, Globals.VolFileName);
            FileInOut.Output.MeshFileWriter.Write(inputFileName, mesh, new string[] { part.Name },
                                                  FileInOut.Output.MeshExportFormatEnum.Calculix);
            File.WriteAllLines(facesFileName, faceIds.Select(id => FeSurface.GetElementIdFromFaceId(id) + " " +
                                                                   FeSurface.GetFaceNameFromFaceId(id)));
            string argument = "MESH_BOUNDARY_LAYER \"" + inputFileName.ToUTF8() + "\" \"" + meshFileName.ToUTF8() + "\" " +
                              MesherRunnerTools.Format(thickness) + " \"" + facesFileName.ToUTF8() + "\"";
            MesherRunnerTools.Run(_controller, part, "Netgen", Executable, argument, workDirectory, meshFileName);
            return FileInOut.Input.VolFileReader.Read(meshFileName, MeshRepresentation.Mesh);
        }
        // NetGen splits the tetrahedra of the part, given as a CalculiX mesh, by the splitter triangles offset along their
        // normals, remeshing the cut within the sizes and the Hausdorff distance or keeping it exact; the part's split mesh
        // is read back from the .vol file
        public FeMesh SplitPartMesh(FeMesh mesh, BasePart part, int[][] splitterTriangles, SplitPartMeshData splitPartMeshData,
                                    string workDirectory)
        {
            string inputFileName = Path.Combine(workDirectory, "splitPart.inp");
            string splitterFileName = Path.Combine(workDirectory, "splitPart.splitter");
            string meshFileName = Path.Combine(workDirectory, Globals.VolFileName);
            FileInOut.Output.MeshFileWriter.Write(inputFileName, mesh, new string[] { part.Name },
                                                  FileInOut.Output.MeshExportFormatEnum.Calculix);
            File.WriteAllLines(splitterFileName, splitterTriangles.Select(triangle =>
                string.Join(" ", triangle.SelectMany(nodeId => mesh.Nodes[nodeId].Coor).Select(MesherRunnerTools.Format))));
            string argument = "MESH_SPLIT \"" + inputFileName.ToUTF8() + "\" \"" + meshFileName.ToUTF8() + "\" \"" +
                              splitterFileName.ToUTF8() + "\" " +
                              string.Join(" ", new double[] { splitPartMeshData.Offset, splitPartMeshData.MaxH, splitPartMeshData.MinH,
                                                              splitPartMeshData.Hausdorff }.Select(MesherRunnerTools.Format)) +
                              (splitPartMeshData.Exact ? " 1" : " 0");
            MesherRunnerTools.Run(_controller, part, "Netgen", Executable, argument, workDirectory, meshFileName);
            return FileInOut.Input.VolFileReader.Read(meshFileName, MeshRepresentation.Mesh);
        }
    }
}
