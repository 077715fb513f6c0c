using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CaeGlobals;
using CaeMesh;

namespace PrePoMax
{
    // Meshes with Gmsh: the gmsh program (Debian's gmsh) reads the geometry file and writes an Abaqus .inp mesh
    internal class GmshMesherRunner
    {
        // Variables                                                                                                                
        private static readonly string GmshExecutable = MesherRunnerTools.FindExecutable("gmsh");
        private readonly Controller _controller;


        // Constructors                                                                                                             
        public GmshMesherRunner(Controller controller)
        {
            _controller = controller;
        }


        // Methods                                                                                                                  
        // The normals of the CAD surfaces at the mesh nodes; null tells the caller to use the normals of the mesh,
        // as the geometry kernel is not reachable from here
        public double[][] GeNormalsFromGeometryAtMeshNodes(GeometryPart part, double[][] nodeCoor)
        {
            return null;
        }
        // Shows the nodes Gmsh puts on the model edges of the part
        public bool PreviewEdgeNodesForQuadWild(GeometryPart part, OrderedDictionary<string, MeshSetupItem> meshSetupItems)
        {
            string workDirectory = _controller.Settings.GetWorkDirectory();
            FeMesh mesh = RunGmsh(part, workDirectory, 1);
            double[][] coor = mesh.Nodes.Values.Select(node => new double[] { node.X, node.Y, node.Z }).ToArray();
            if (coor.Length == 0) return false;
            //
            double[] offset = _controller.GetExplodedViewOffsetForGeneratedMeshPart(part, null);
            if (offset != null) foreach (double[] c in coor) for (int i = 0; i < 3; i++) c[i] += offset[i];
            _controller.HighlightNodes(coor, false);
            _controller.Form.WriteDataToOutput("QuadWild Gmsh edge-node preview: " + coor.Length + " edge nodes.");
            return true;
        }
        public FeMesh CreateFirstOrderShellMeshForQuadWild(GeometryPart part, string workDirectory,
                                                           OrderedDictionary<string, MeshSetupItem> meshSetupItems)
        {
            return MesherRunnerTools.ToTriangleShellMesh(RunGmsh(part, workDirectory, 2), part.Name);
        }
        // Meshes a shell part with triangles and a solid part with tetrahedra; the second order is Gmsh's own,
        // with the midside nodes on the geometry
        public GeneratedMeshData CreateMesh(GeometryPart part, string workDirectory)
        {
            int dimension = part.PartType == PartType.Solid ? 3 : 2;
            int order = _controller.GetPartMeshingParameters(part.Name, null).SecondOrder ? 2 : 1;
            string meshFileName = WriteMesh(part, workDirectory, dimension, order);
            return new GeneratedMeshData() { GeometryPart = part, MeshFileName = meshFileName, ConvertToSecondOrder = false };
        }
        private static int GetDimension(FeElement element)
        {
            if (element is FeElement3D) return 3;
            if (element is FeElement2D) return 2;
            return 1;
        }
        // Meshes the part up to the dimension and reads the mesh back
        private FeMesh RunGmsh(GeometryPart part, string workDirectory, int dimension)
        {
            return FileInOut.Input.InpFileReader.Read(WriteMesh(part, workDirectory, dimension, 1));
        }
        private string WriteMesh(GeometryPart part, string workDirectory, int dimension, int order)
        {
            string geometryFileName = MesherRunnerTools.WriteGeometryFile(_controller, part, workDirectory);
            string meshFileName = Path.Combine(workDirectory, "gmshMesh.inp");
            double maxH = MesherRunnerTools.GetMaxElementSize(_controller, part);
            string argument = "\"" + geometryFileName + "\" -" + dimension + " -order " + order + " -clmax " +
                              MesherRunnerTools.Format(maxH) + " -format inp -o \"" + meshFileName + "\"";
            //
            MesherRunnerTools.Run(_controller, part, "Gmsh", GmshExecutable, argument, workDirectory, meshFileName);
            // Gmsh writes the elements of every dimension: only those of the meshed dimension are kept
            FeMesh mesh = FileInOut.Input.InpFileReader.Read(meshFileName);
            Dictionary<int, FeElement> elements = mesh.Elements.Values.Where(element => GetDimension(element) == dimension)
                                                                      .ToDictionary(element => element.Id);
            HashSet<int> nodeIds = new HashSet<int>(elements.Values.SelectMany(element => element.NodeIds));
            FeMesh filtered = new FeMesh(mesh.Nodes.Where(entry => nodeIds.Contains(entry.Key))
                                                   .ToDictionary(entry => entry.Key, entry => entry.Value),
                                         elements, MeshRepresentation.Mesh, part.Name);
            FileInOut.Output.MeshFileWriter.Write(meshFileName, filtered, filtered.Parts.Keys.ToArray(),
                                                  FileInOut.Output.MeshExportFormatEnum.Calculix);
            return meshFileName;
        }
    }
}
