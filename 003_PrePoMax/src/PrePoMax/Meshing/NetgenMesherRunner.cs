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
    // MESH_EDGES "geometry" "nodes.vol" maxH and BREP_REPAIR "in.brep" "out" tolerance options preview; a NetgenMesh item
    // with transfinite faces adds the transfinite file to MESH_SHELL / MESH_SOLID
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
            _controller.Form.WriteDataToOutput("QuadWild Netgen edge-node preview: " + coor.Length + " edge nodes.");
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
                _controller.Form.WriteDataToOutput(ex.Message);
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
        // Meshes a shell part with triangles and a solid part with tetrahedra; the .vol mesh is first order and is
        // converted to the second order after it is read
        public GeneratedMeshData CreateMesh(GeometryPart part, string workDirectory)
        {
            MeshingParameters meshingParameters = _controller.GetPartMeshingParameters(part.Name, null);
            string keyword = MesherRunnerTools.IsSolid(part) ? "MESH_SOLID" : "MESH_SHELL";
            string meshFileName = WriteMesh(keyword, part, workDirectory);
            return new GeneratedMeshData() { GeometryPart = part, MeshFileName = meshFileName,
                                             ConvertToSecondOrder = meshingParameters.SecondOrder };
        }
        private FeMesh RunNetgen(string keyword, GeometryPart part, string workDirectory)
        {
            return FileInOut.Input.VolFileReader.Read(WriteMesh(keyword, part, workDirectory), MeshRepresentation.Mesh);
        }
        private string WriteMesh(string keyword, GeometryPart part, string workDirectory)
        {
            string geometryFileName = MesherRunnerTools.WriteGeometryFile(_controller, part, workDirectory);
            string meshFileName = Path.Combine(workDirectory, Globals.VolFileName);
            double maxH = MesherRunnerTools.GetMaxElementSize(_controller, part);
            string argument = keyword + " \"" + geometryFileName.ToUTF8() + "\" \"" + meshFileName.ToUTF8() + "\" " +
                              MesherRunnerTools.Format(maxH);
            string transfiniteFileName = keyword == "MESH_EDGES" ? null : WriteTransfiniteFile(part, workDirectory, maxH);
            if (transfiniteFileName != null) argument += " 0 \"" + transfiniteFileName.ToUTF8() + "\"";
            //
            MesherRunnerTools.Run(_controller, part, "Netgen", Executable, argument, workDirectory, meshFileName);
            return meshFileName;
        }
        // The three and four sided faces of the part's NetgenMesh item with the element counts of their edges, which
        // the element size asks for; null when the part has no such item or no CAD kernel ids
        private string WriteTransfiniteFile(GeometryPart part, string workDirectory, double maxH)
        {
            NetgenMesh netgenMesh = _controller.GetActiveValidMesherSetupItems(part.Name, null).OfType<NetgenMesh>().FirstOrDefault();
            if (netgenMesh == null || !(netgenMesh.IsTransfiniteThreeSided || netgenMesh.TransfiniteFourSided)) return null;
            //
            double[] edgeLengths = part.Visualization.EdgeLengths;
            Dictionary<int, int> sizedEdgeCounts = new Dictionary<int, int>();
            for (int edgeId = 0; edgeId < part.Visualization.EdgeCount; edgeId++)
                sizedEdgeCounts[FeMesh.GmshTopologyId(edgeId, part.PartId)] = Math.Max(1, (int)Math.Round(edgeLengths[edgeId] / maxH));
            string transfiniteFileName = Path.Combine(workDirectory, "netgen.transfinite");
            if (!NetgenTransfiniteFile.Write(transfiniteFileName, _controller.Model.Geometry, new BasePart[] { part },
                                             netgenMesh.TransfiniteThreeSided, netgenMesh.TransfiniteFourSided,
                                             netgenMesh.TransfiniteAngleDeg, null, sizedEdgeCounts)) return null;
            return transfiniteFileName;
        }
    }
}
