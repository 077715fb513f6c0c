/*
 * Runs the mmgs surface remesher as an external program on triangle meshes and returns either its
 * output file or the mesh read back from it. CreateMesh and CreateFirstOrderShellMeshForQuadWild
 * both go through WriteMesh. WriteMesh exports the stl part in the MMG format and passes the
 * maximum size, plus any Hausdorff and ridge options taken from the part's ShellMmg item.
 * RemeshElements instead writes its own .mesh file from chosen shell elements, so that the patch
 * stays joined to the rest of the mesh. Every run uses fixed file names in the work directory, so
 * each call overwrites the files of the previous one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using CaeGlobals;
using CaeMesh;

namespace PrePoMax
{
    // Remeshes surface triangulations with the Mmg surface mesher (mmgs): mmgs -in in.mesh -out out.mesh -hmax h
    internal class MmgMesherRunner
    {
        // Variables                                                                                                                
        private readonly Controller _controller;


        // Properties                                                                                                               
        // In the folder of the program; Application.StartupPath is the folder of the host when another program runs the Controller
        private string Executable
        {
            // TrimEnd removes a trailing separator, and the mesher name is appended directly, so
            // that name must begin with its own separator.
            get { return AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar) + Globals.MmgsMesher; }
        }


        // Constructors                                                                                                             
        public MmgMesherRunner(Controller controller)
        {
            _controller = controller;
        }


        // Methods                                                                                                                  
        // Mmg remeshes the triangles of an stl part; the mesh is converted to the second order after it is read
        public GeneratedMeshData CreateMesh(GeometryPart part, string workDirectory)
        {
            // Only the output file name is stored here; the caller reads the mesh from it later.
            return new GeneratedMeshData() { GeometryPart = part, MeshFileName = WriteMesh(part, workDirectory) };
        }
        public FeMesh CreateFirstOrderShellMeshForQuadWild(GeometryPart part, string workDirectory,
                                                           OrderedDictionary<string, MeshSetupItem> meshSetupItems)
        {
            // The Mmg output is read and converted to a triangle shell mesh named after the part.
            return MesherRunnerTools.ToTriangleShellMesh(FileInOut.Input.MmgFileReader.Read(WriteMesh(part, workDirectory),
                                                                                             MeshRepresentation.Mesh), part.Name);
        }
        // Mmg remeshes the triangles of the shell elements of a part (a quadrilateral is split into two) within the sizes and
        // the Hausdorff distance; the edges the elements share with the other elements of the mesh are required
        public FeMesh RemeshElements(FeMesh mesh, BasePart part, int[] elementIds, RemeshingParameters parameters,
                                     string workDirectory)
        {
            string inputFileName = Path.Combine(workDirectory, "mmgRemeshInput.mesh");
            string outputFileName = Path.Combine(workDirectory, "mmgRemeshOutput.mesh");
            // Node ids keep their first-appearance order and get 1-based indices as the .mesh
            // format numbers them. For example, elements {5,8,9} and {8,9,12} give [5,8,9,12], so
            // 5→1, 8→2, 9→3 and 12→4.
            int[] nodeIds = elementIds.SelectMany(id => mesh.Elements[id].GetCornerNodeIds()).Distinct().ToArray();
            Dictionary<int, int> nodeIdIndex = new Dictionary<int, int>();
            for (int i = 0; i < nodeIds.Length; i++) nodeIdIndex.Add(nodeIds[i], i + 1);
            List<int[]> triangles = new List<int[]>();
            foreach (int elementId in elementIds)
            {
                int[] corners = mesh.Elements[elementId].GetCornerNodeIds();
                triangles.Add(new int[] { corners[0], corners[1], corners[2] });
                // A quad a,b,c,d is split along diagonal a-c into (a,b,c) and (a,c,d), keeping its
                // orientation.
                if (corners.Length == 4) triangles.Add(new int[] { corners[0], corners[2], corners[3] });
            }
            // The edges of the elements that other elements use too
            HashSet<int> regionElementIds = new HashSet<int>(elementIds);
            // Neighbouring elements of dimension two or less that touch the region contribute
            // their edges. Edges are normalised with the smaller id first, so the same edge
            // matches whichever element lists it.
            HashSet<(int, int)> otherEdges = new HashSet<(int, int)>(mesh.GetElementIdsFromNodeIds(nodeIds)
                .Where(id => !regionElementIds.Contains(id) && mesh.Elements[id].Dimension <= 2)
                .SelectMany(id => GetCornerEdges(mesh.Elements[id])));
            (int, int)[] requiredEdges = elementIds.SelectMany(id => GetCornerEdges(mesh.Elements[id])).Distinct()
                                                   .Where(otherEdges.Contains).ToArray();
            //
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("MeshVersionFormatted 2").AppendLine("Dimension 3").AppendLine("Vertices").AppendLine(nodeIds.Length.ToString());
            foreach (int nodeId in nodeIds)
                sb.AppendLine(string.Join(" ", mesh.Nodes[nodeId].Coor.Select(MesherRunnerTools.Format)) + " 0");
            sb.AppendLine("Triangles").AppendLine(triangles.Count.ToString());
            // The part id is written as the reference of every triangle.
            foreach (int[] triangle in triangles) sb.AppendLine(string.Join(" ", triangle.Select(id => nodeIdIndex[id])) + " " + part.PartId);
            if (requiredEdges.Length > 0)
            {
                sb.AppendLine("Edges").AppendLine(requiredEdges.Length.ToString());
                foreach (var edge in requiredEdges) sb.AppendLine(nodeIdIndex[edge.Item1] + " " + nodeIdIndex[edge.Item2] + " 0");
                sb.AppendLine("RequiredEdges").AppendLine(requiredEdges.Length.ToString());
                // RequiredEdges lists 1-based indices into the Edges section, and here every
                // written edge is marked.
                for (int i = 1; i <= requiredEdges.Length; i++) sb.AppendLine(i.ToString());
            }
            sb.AppendLine("End");
            File.WriteAllText(inputFileName, sb.ToString());
            //
            double diagonal = mesh.GetBoundingBox(nodeIds).GetDiagonal();
            // With relative sizing, a diagonal of 10 and FactorMax 0.1 give hmax 1.
            double maxH = parameters.RelativeSize ? parameters.FactorMax * diagonal : parameters.MaxH;
            double minH = parameters.RelativeSize ? parameters.FactorMin * diagonal : parameters.MinH;
            string argument = "-in \"" + inputFileName + "\" -out \"" + outputFileName + "\" -hmax " + MesherRunnerTools.Format(maxH) +
                              " -hmin " + MesherRunnerTools.Format(minH) + " -hausd " + MesherRunnerTools.Format(parameters.Hausdorff);
            MesherRunnerTools.Run(_controller, part, "Mmg", Executable, argument,
                                  workDirectory, outputFileName);
            // The remeshed patch is returned as a separate mesh; it is not merged into the input
            // mesh here.
            return FileInOut.Input.MmgFileReader.Read(outputFileName, MeshRepresentation.Mesh);
        }
        private static IEnumerable<(int, int)> GetCornerEdges(FeElement element)
        {
            int[] corners = element.GetCornerNodeIds();
            for (int i = 0; i < corners.Length; i++)
            {
                int n1 = corners[i];
                int n2 = corners[(i + 1) % corners.Length];
                // The corners form a closed loop, so a two-node line element yields its one edge
                // twice; the hash sets and Distinct remove the duplicate.
                yield return n1 < n2 ? (n1, n2) : (n2, n1);
            }
        }
        // Mmg remeshes the triangles of an stl part; a CAD part has no triangles of its own to start from
        private string WriteMesh(GeometryPart part, string workDirectory)
        {
            // A CAD part has no triangulation for Mmg to start from, so it is rejected with a
            // CaeException.
            if (part.IsCADPart) throw new CaeException("Mmg remeshes stl parts only; use Gmsh or Netgen for the CAD part " +
                                                       part.Name + ".");
            string inputFileName = Path.Combine(workDirectory, "mmgInput.mesh");
            string outputFileName = Path.Combine(workDirectory, "mmgOutput.mesh");
            string[] partNames = _controller.GetMeshablePartNames(new string[] { part.Name });
            FileInOut.Output.MeshFileWriter.Write(inputFileName, _controller.Model.Geometry, partNames,
                                                  FileInOut.Output.MeshExportFormatEnum.MMG);
            double maxH = MesherRunnerTools.GetMaxElementSize(_controller, part);
            string argument = "-in \"" + inputFileName + "\" -out \"" + outputFileName + "\" -hmax " + MesherRunnerTools.Format(maxH);
            // The Hausdorff distance of the part's ShellMmg item
            ShellMmg shellMmg = _controller.GetActiveValidMesherSetupItems(part.Name, null).OfType<ShellMmg>().FirstOrDefault();
            if (shellMmg != null)
            {
                // Without a bounding box the diagonal is 1, so the relative Hausdorff value is
                // passed unchanged.
                double diagonal = part.BoundingBox == null ? 1 : part.BoundingBox.GetDiagonal();
                argument += " -hausd " + MesherRunnerTools.Format(shellMmg.RelativeSize ? shellMmg.RelativeHausdorff * diagonal :
                                                                                          shellMmg.Hausdorff);
                // Mmg's -nr option turns off ridge detection, so sharp model edges are not kept.
                if (!shellMmg.KeepModelEdges) argument += " -nr";
            }
            //
            MesherRunnerTools.Run(_controller, part, "Mmg", Executable, argument,
                                  workDirectory, outputFileName);
            // The caller reads the mesh from this output file.
            return outputFileName;
        }
    }
}
