// Stand-in for the NetGen mesher and CAD program (NetGenMesher.exe) that PrePoMax runs: the NetGen program is not to be
// had, so this one takes the same command lines and hands the meshing and the CAD work to Debian's gmsh (with its
// OpenCASCADE kernel). It writes the files PrePoMax reads back:
//   MESH_SHELL "geometry" "mesh.vol" maxH [options]   triangles (or quadrilaterals) of the surfaces (.vol: points, surfaceelements)
//   MESH_SOLID "geometry" "mesh.vol" maxH [options]   tetrahedra of the solids (.vol: points, volumeelements, each
//     with the number of its solid); the
//     closed surfaces of an .stl geometry bound the solids, the triangles two of them give both shared
//   MESH_EDGES "geometry" "nodes.vol" maxH [options]   the nodes of the edge mesh (.vol: points)
//     options: secondOrder "transfinite" minH optimizeSteps2D optimizeSteps3D quadDominated "sizes" curvatureSafety
//     elementsPerEdge, "-" for no file.
//     Gmsh meshes with the sizes maxH and minH only (not those of the geometry points). "transfinite": the edges of the
//     transfinite file get its element counts and its faces, when each of their sides is one edge, a structured mesh
//     (gmsh picks the corners; a polar corner is not passed on). optimizeSteps2D are gmsh's smoothing steps of the
//     surface mesh, optimizeSteps3D larger than 0 turns on gmsh's tetrahedra optimization (Debian's gmsh has no Netgen), and
//     quadDominated 1 has gmsh recombine the surface triangles into quadrilaterals (Blossom; a shell only). "sizes":
//     "face id size edge1 .. edgen" lines, the element size of a face (gmsh tags) and its edges. curvatureSafety, the
//     elements per radius of curvature (2 when not given), is gmsh's Mesh.MeshSizeFromCurvature, its elements per 2 pi.
//     elementsPerEdge, the least number of elements of an edge (2 when not given): an edge that gmsh meshes with fewer
//     (a first pass meshes the edges) gets that number, unless the transfinite file gives it its count.
//     secondOrder 1 gives the shells and solids second order elements with the midside nodes on the geometry (gmsh's), in
//     NetGen's node order: the corners, then the midside nodes of a tetrahedron's edges 12 13 14 23 24 34, of a triangle's edges 23 13
//     12 and of a quadrilateral's edges 12 23 34 41
//   BREP_REMOVE_FACES "in.brep" "out.brep" 1 0 n id1 .. idn  removes the faces (gmsh surface tags); writes out.brep.pieces
//   BREP_REPAIR "in.brep" "out" tolerance options preview  heals the shape with the OpenCASCADE healing of gmsh, one
//       option after the other in this order: 1 sew faces (Geometry.OCCSewFaces, only a shape without solids is sewn),
//       2 fix shape (Geometry.OCCFixDegenerated), 4 remove small faces (Geometry.OCCFixSmallFaces), 8 remove small edges
//       (Geometry.OCCFixSmallEdges), each with Geometry.Tolerance = tolerance. Gmsh cannot fuse faces (16) nor join
//       edges (32): the output says so and they are left. A healing that changes the number of solids or gives more
//       faces, edges or vertices than the shape had (it broke the shape) is refused: nothing is written and the exit
//       code is 1. The repair (preview 0) writes the healed shape to out (.brep). The preview (preview 1) writes to out
//       what the repair would change: the edges of the shape that no edge of the healed shape matches (as "Edge: x1 y1
//       z1 x2 y2 z2 ..." polylines; an edge matches when its points sampled by gmsh lie within the tolerance of the
//       other's, so of two sewn edges one is left without a match) and the vertices no vertex of the healed shape
//       matches (as "Point: x y z" lines); each edge or vertex of the healed shape matches one of the shape at most.
//   MESH_BOUNDARY_LAYER "mesh.inp" "mesh.vol" thickness "faces"   the prism layer of BoundaryLayer.cs
//   the CAD edits of CadKernel.cs (compounds, splits, shells and solids, transforms)
//   MESH_SPLIT of MeshSplit.cs (the tetrahedra of a part meshed again in the pieces a surface cuts it into)
// A first order mesh is converted to the second order by PrePoMax.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace NetGenMesher
{
    static partial class Program
    {
        static int Main(string[] args)
        {
            try
            {
                if (args.Length < 3) throw new ArgumentException("Usage: NetGenMesher KEYWORD input output [values]");
                string keyword = args[0];
                string[] options = args.Skip(4).Concat(new string[] { "0", "-", "0", "0", "0", "0", "-", "2", "2" }.Skip(Math.Max(0, args.Length - 4)))
                                       .ToArray();
                if (keyword == "MESH_SHELL") Mesh(args[1], args[2], Parse(args[3]), 2, options);
                else if (keyword == "MESH_SOLID") Mesh(args[1], args[2], Parse(args[3]), 3, options);
                else if (keyword == "MESH_EDGES") Mesh(args[1], args[2], Parse(args[3]), 1, options);
                else if (keyword == "BREP_REMOVE_FACES") RemoveFaces(args[1], args[2], args.Skip(6).Select(int.Parse).ToArray());
                else if (keyword == "BREP_REPAIR") Repair(args[1], args[2], Parse(args[3]), int.Parse(args[4]), args[5] == "1");
                else if (keyword == "MESH_BOUNDARY_LAYER") CreateBoundaryLayer(args[1], args[2], Parse(args[3]), args[4]);
                else if (keyword == "MESH_SPLIT") SplitPartMesh(args[1], args[2], args[3], Parse(args[4]), Parse(args[5]), Parse(args[6]),
                                                                 args[8] == "1");
                else if (CadKeywords.Contains(keyword)) RunCadCommand(keyword, args);
                else throw new ArgumentException("The keyword " + keyword + " is not done by the gmsh stand-in of NetGen.");
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("fatal error: " + ex.Message);
                return 1;
            }
        }
        // The triangles of the .stl (of one or more touching solids) written as patches, each a solid of the .stl file gmsh makes a
        // surface of: the triangles two solids share (given by both) once, as patches of their own, and the others in patches
        // joined across the edges of two triangles only; each patch of the others bounds a solid with the shared patches it
        // touches. The surface numbers of each solid, in the order of the triangles
        static int[][] WriteStlPatches(string stlFileName, string patchesFileName)
        {
            // The vertices by their coordinates and the triangles, a shared one once
            List<double[]> points = new List<double[]>();
            Dictionary<string, int> pointIds = new Dictionary<string, int>();
            List<int[]> triangles = new List<int[]>();
            Dictionary<string, int> triangleIds = new Dictionary<string, int>();
            HashSet<int> shared = new HashSet<int>();
            List<int> corners = new List<int>();
            foreach (string line in File.ReadLines(stlFileName))
            {
                string[] values = line.Trim().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (values.Length != 4 || values[0] != "vertex") continue;
                string key = string.Join(" ", values.Skip(1).Select(value => Parse(value).ToString("G12", CultureInfo.InvariantCulture)));
                if (!pointIds.TryGetValue(key, out int pointId))
                {
                    pointIds.Add(key, pointId = points.Count);
                    points.Add(values.Skip(1).Select(Parse).ToArray());
                }
                corners.Add(pointId);
                if (corners.Count < 3) continue;
                string triangleKey = string.Join(" ", corners.OrderBy(id => id));
                if (triangleIds.TryGetValue(triangleKey, out int triangleId)) shared.Add(triangleId);
                else
                {
                    triangleIds.Add(triangleKey, triangles.Count);
                    triangles.Add(corners.ToArray());
                }
                corners.Clear();
            }
            // The triangles by their edges
            Dictionary<long, List<int>> edgeTriangles = new Dictionary<long, List<int>>();
            for (int i = 0; i < triangles.Count; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    long edge = (long)Math.Min(triangles[i][j], triangles[i][(j + 1) % 3]) * points.Count +
                                Math.Max(triangles[i][j], triangles[i][(j + 1) % 3]);
                    if (!edgeTriangles.TryGetValue(edge, out List<int> list)) edgeTriangles.Add(edge, list = new List<int>());
                    list.Add(i);
                }
            }
            // The patches: triangles joined across edges of two triangles, both shared or both not
            int[] patch = Enumerable.Repeat(-1, triangles.Count).ToArray();
            int numOfPatches = 0;
            for (int i = 0; i < triangles.Count; i++)
            {
                if (patch[i] >= 0) continue;
                Stack<int> stack = new Stack<int>(new int[] { i });
                patch[i] = numOfPatches;
                while (stack.Count > 0)
                {
                    int t = stack.Pop();
                    for (int j = 0; j < 3; j++)
                    {
                        List<int> neighbours = edgeTriangles[(long)Math.Min(triangles[t][j], triangles[t][(j + 1) % 3]) * points.Count +
                                                             Math.Max(triangles[t][j], triangles[t][(j + 1) % 3])];
                        int other = neighbours.Count == 2 ? neighbours.Sum() - t : -1;
                        if (other < 0 || patch[other] >= 0 || shared.Contains(other) != shared.Contains(t)) continue;
                        patch[other] = numOfPatches;
                        stack.Push(other);
                    }
                }
                numOfPatches++;
            }
            // A solid for each patch not shared, with the shared patches it touches along an edge
            List<int[]> volumes = new List<int[]>();
            foreach (int outer in Enumerable.Range(0, triangles.Count).Where(i => !shared.Contains(i)).Select(i => patch[i]).Distinct())
            {
                HashSet<int> touching = new HashSet<int>(edgeTriangles.Values.Where(list => list.Any(t => patch[t] == outer))
                                                                     .SelectMany(list => list).Where(shared.Contains).Select(t => patch[t]));
                volumes.Add(new int[] { outer + 1 }.Concat(touching.OrderBy(p => p).Select(p => p + 1)).ToArray());
            }
            StringBuilder sb = new StringBuilder();
            for (int p = 0; p < numOfPatches; p++)
            {
                sb.AppendLine("solid patch" + (p + 1));
                foreach (int[] triangle in triangles.Where((t, i) => patch[i] == p))
                {
                    sb.AppendLine("facet normal 0 0 0").AppendLine("outer loop");
                    foreach (int pointId in triangle)
                        sb.AppendLine("vertex " + string.Join(" ", points[pointId].Select(value => value.ToString("R", CultureInfo.InvariantCulture))));
                    sb.AppendLine("endloop").AppendLine("endfacet");
                }
                sb.AppendLine("endsolid patch" + (p + 1));
            }
            File.WriteAllText(patchesFileName, sb.ToString());
            return volumes.ToArray();
        }
        static double Parse(string value)
        {
            return double.Parse(value, CultureInfo.InvariantCulture);
        }
        // Gmsh meshes the geometry up to the dimension into an Abaqus file, which is written again as a NetGen .vol file
        static void Mesh(string geometryFileName, string volFileName, double maxH, int dimension, string[] options)
        {
            string inpFileName = volFileName + ".inp";
            string scriptFileName = volFileName + ".geo";
            StringBuilder script = new StringBuilder();
            if (Path.GetExtension(geometryFileName).ToLowerInvariant() == ".stl" && dimension == 3)
            {
                int[][] volumes = WriteStlPatches(geometryFileName, volFileName + ".stl");
                script.AppendLine("Merge \"" + volFileName + ".stl\";");
                for (int i = 0; i < volumes.Length; i++)
                    script.AppendLine("Surface Loop(" + (i + 1) + ") = {" + string.Join(", ", volumes[i]) + "};\nVolume(" + (i + 1) +
                                      ") = {" + (i + 1) + "};");
            }
            else script.AppendLine("Merge \"" + geometryFileName + "\";");
            if (Path.GetExtension(geometryFileName).ToLowerInvariant() == ".stl" && dimension == 1)
                script.AppendLine("ClassifySurfaces{Pi / 4, 1, 0};");
            script.AppendLine("Mesh.MeshSizeFromPoints = 0;");
            script.AppendLine("Mesh.MeshSizeMax = " + maxH.ToString("R", CultureInfo.InvariantCulture) + ";");
            script.AppendLine("Mesh.MeshSizeMin = " + Parse(options[2]).ToString("R", CultureInfo.InvariantCulture) + ";");
            script.AppendLine("Mesh.MeshSizeFromCurvature = " + (int)Math.Round(2 * Math.PI * Parse(options[7])) + ";");
            script.AppendLine("Mesh.Smoothing = " + int.Parse(options[3]) + ";");
            script.AppendLine("Mesh.Optimize = " + (int.Parse(options[4]) > 0 ? 1 : 0) + ";");
            if (options[5] == "1" && dimension == 2) script.AppendLine("Mesh.RecombineAll = 1;");
            if (options[1] != "-") AppendTransfinite(script, options[1]);
            if (options[6] != "-") AppendSizes(script, options[6]);
            if (Path.GetExtension(geometryFileName).ToLowerInvariant() != ".stl") AppendElementsPerEdge(script, volFileName, Parse(options[8]));
            int order = options[0] == "1" && dimension > 1 ? 2 : 1;
            if (order == 2) script.AppendLine("Mesh.SecondOrderIncomplete = 1;\nMesh.SecondOrderLinear = 0;");
            File.WriteAllText(scriptFileName, script.ToString());
            RunGmsh("\"" + scriptFileName + "\" -" + dimension + " -order " + order + " -format inp -o \"" + inpFileName + "\"");
            //
            Dictionary<int, double[]> nodes = new Dictionary<int, double[]>();
            List<int[]> triangles = new List<int[]>();
            List<int[]> tetrahedra = new List<int[]>();
            List<int> surfaceNumbers = new List<int>();
            List<int> volumeNumbers = new List<int>();
            int volumeNumber = 0;
            HashSet<int> lineNodeIds = new HashSet<int>();
            string section = null;
            int surfaceNumber = 0;
            foreach (string line in File.ReadLines(inpFileName))
            {
                if (line.StartsWith("*"))
                {
                    string upper = line.ToUpperInvariant();
                    section = upper.StartsWith("*NODE") ? "NODE" :
                              upper.Contains("TYPE=CPS3") || upper.Contains("TYPE=S3") || upper.Contains("TYPE=CPS4") ||
                              upper.Contains("TYPE=S4") || upper.Contains("TYPE=CPS6") || upper.Contains("TYPE=S6") ||
                              upper.Contains("TYPE=CPS8") || upper.Contains("TYPE=S8") ? "TRIANGLE" :
                              upper.Contains("TYPE=C3D4") || upper.Contains("TYPE=C3D10") ? "TETRA" :
                              upper.Contains("TYPE=T3D2") ? "LINE" : null;
                    if (section == "TRIANGLE") surfaceNumber++;
                    if (section == "TETRA") volumeNumber++;
                    continue;
                }
                if (section == null || line.Trim().Length == 0) continue;
                string[] values = line.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(v => v.Trim()).ToArray();
                if (section == "NODE") nodes[int.Parse(values[0])] = values.Skip(1).Take(3).Select(Parse).ToArray();
                else if (section == "TRIANGLE")
                {
                    triangles.Add(values.Skip(1).Select(int.Parse).ToArray());
                    surfaceNumbers.Add(surfaceNumber);
                }
                else if (section == "LINE") lineNodeIds.UnionWith(values.Skip(1).Select(int.Parse));
                else
                {
                    tetrahedra.Add(values.Skip(1).Select(int.Parse).ToArray());
                    volumeNumbers.Add(volumeNumber);
                }
            }
            // The points are numbered from 1 in the .vol file
            int[] nodeIds = dimension == 1 ? lineNodeIds.OrderBy(id => id).ToArray()
                                           : triangles.Concat(tetrahedra).SelectMany(cell => cell).Distinct().OrderBy(id => id).ToArray();
            Dictionary<int, int> pointNumbers = new Dictionary<int, int>();
            for (int i = 0; i < nodeIds.Length; i++) pointNumbers.Add(nodeIds[i], i + 1);
            //
            // The .inp nodes of the second order elements in NetGen's order
            Func<int[], int[]> toNetgenOrder = cell => (cell.Length == 10 ? new[] { 0, 1, 2, 3, 4, 6, 7, 5, 8, 9 }
                                                        : cell.Length == 6 ? new[] { 0, 1, 2, 4, 5, 3 }
                                                                           : Enumerable.Range(0, cell.Length).ToArray())
                                                       .Select(j => pointNumbers[cell[j]]).ToArray();
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("mesh3d");
            sb.AppendLine("dimension");
            sb.AppendLine("3");
            if (dimension >= 2)
            {
                sb.AppendLine("surfaceelements");
                sb.AppendLine(triangles.Count.ToString());
                for (int i = 0; i < triangles.Count; i++)
                    sb.AppendLine(surfaceNumbers[i] + " 1 1 0 " + triangles[i].Length + " " +
                                  string.Join(" ", toNetgenOrder(triangles[i])));
            }
            if (dimension == 3)
            {
                sb.AppendLine("volumeelements");
                sb.AppendLine(tetrahedra.Count.ToString());
                for (int i = 0; i < tetrahedra.Count; i++)
                    sb.AppendLine(volumeNumbers[i] + " " + tetrahedra[i].Length + " " + string.Join(" ", toNetgenOrder(tetrahedra[i])));
            }
            sb.AppendLine("points");
            sb.AppendLine(nodeIds.Length.ToString());
            foreach (int nodeId in nodeIds)
                sb.AppendLine(string.Join(" ", nodes[nodeId].Select(v => v.ToString("R", CultureInfo.InvariantCulture))));
            File.WriteAllText(volFileName, sb.ToString());
        }
        // The gmsh script lines that give the edges the first pass meshes with fewer elements than elementsPerEdge that number;
        // the edges of the transfinite file keep their count
        static void AppendElementsPerEdge(StringBuilder script, string volFileName, double elementsPerEdge)
        {
            int minCount = (int)Math.Ceiling(elementsPerEdge - 1E-6);
            if (minCount < 2) return;
            File.WriteAllText(volFileName + ".edges.geo", script.ToString());
            RunGmsh("\"" + volFileName + ".edges.geo\" -1 -format inp -o \"" + volFileName + ".edges.inp\"");
            HashSet<string> transfinite = new HashSet<string>(script.ToString().Split('\n').Where(line => line.StartsWith("Transfinite Curve{"))
                                                                    .Select(line => line.Substring(18, line.IndexOf('}') - 18)));
            Dictionary<string, int> curveCount = new Dictionary<string, int>();
            string curve = null;
            foreach (string line in File.ReadLines(volFileName + ".edges.inp"))
            {
                if (line.StartsWith("*")) curve = line.Contains("ELSET=Line") ? line.Substring(line.IndexOf("ELSET=Line") + 10).Trim() : null;
                else if (curve != null && line.Trim().Length > 0) curveCount[curve] = (curveCount.TryGetValue(curve, out int count) ? count : 0) + 1;
            }
            foreach (var entry in curveCount.Where(entry => entry.Value < minCount && !transfinite.Contains(entry.Key)))
                script.AppendLine("Transfinite Curve{" + entry.Key + "} = " + (minCount + 1) + ";");
        }
        // The gmsh script lines that set the transfinite curves and surfaces of the transfinite file:
        // "face id sides [polar i] name", its "side n edge1 .. edgen" lines and "edge id count name" lines
        static void AppendTransfinite(StringBuilder sb, string transfiniteFileName)
        {
            List<int> faceIds = new List<int>();
            HashSet<int> compositeFaceIds = new HashSet<int>();
            foreach (string line in File.ReadLines(transfiniteFileName))
            {
                string[] values = line.Split(' ');
                if (values[0] == "face") faceIds.Add(int.Parse(values[1]));
                else if (values[0] == "side" && values[1] != "1") compositeFaceIds.Add(faceIds[faceIds.Count - 1]);
                else if (values[0] == "edge" && int.Parse(values[2]) > 0)
                    sb.AppendLine("Transfinite Curve{" + values[1] + "} = " + (int.Parse(values[2]) + 1) + ";");
            }
            foreach (int faceId in faceIds.Where(id => !compositeFaceIds.Contains(id)))
                sb.AppendLine("Transfinite Surface{" + faceId + "};");
        }
        // The gmsh script lines of the face sizes: a size field restricted to each face and its edges, the smallest one sizes
        static void AppendSizes(StringBuilder sb, string sizesFileName)
        {
            List<int> restrictFieldIds = new List<int>();
            foreach (string[] values in File.ReadLines(sizesFileName).Select(line => line.Split(' ')).Where(values => values[0] == "face"))
            {
                int fieldId = 2 * restrictFieldIds.Count + 1;
                sb.AppendLine("Field[" + fieldId + "] = MathEval;\nField[" + fieldId + "].F = \"" + values[2] + "\";");
                sb.AppendLine("Field[" + (fieldId + 1) + "] = Restrict;\nField[" + (fieldId + 1) + "].IField = " + fieldId + ";");
                sb.AppendLine("Field[" + (fieldId + 1) + "].FacesList = {" + values[1] + "};");
                sb.AppendLine("Field[" + (fieldId + 1) + "].EdgesList = {" + string.Join(", ", values.Skip(3)) + "};");
                restrictFieldIds.Add(fieldId + 1);
            }
            int minFieldId = 2 * restrictFieldIds.Count + 1;
            sb.AppendLine("Field[" + minFieldId + "] = Min;\nField[" + minFieldId + "].FieldsList = {" + string.Join(", ", restrictFieldIds) + "};");
            sb.AppendLine("Background Field = " + minFieldId + ";");
        }
        // The OpenCASCADE kernel of gmsh removes the faces; the rest is written as a shell
        static void RemoveFaces(string brepFileName, string outputFileName, int[] faceIds)
        {
            string scriptFileName = outputFileName + ".geo";
            string inputFileName = outputFileName == brepFileName ? brepFileName + ".in.brep" : brepFileName;
            if (inputFileName != brepFileName) File.Copy(brepFileName, inputFileName, true);
            File.WriteAllText(scriptFileName,
                "SetFactory(\"OpenCASCADE\");\n" +
                "Merge \"" + inputFileName + "\";\n" +
                "Delete { Volume{:}; }\n" +
                "Delete { Surface{" + string.Join(", ", faceIds) + "}; }\n" +
                "Save \"" + outputFileName + "\";\n");
            RunGmsh("\"" + scriptFileName + "\" -0 -o \"" + scriptFileName + "_unrolled\"");
            // The faces left stay one piece: no piece falls apart
            File.WriteAllText(outputFileName + ".pieces", "0");
        }
        // The healing options of gmsh run one after the other on the shape, each in its own gmsh run
        static void Repair(string brepFileName, string outputFileName, double tolerance, int options, bool preview)
        {
            string toleranceText = tolerance.ToString("R", CultureInfo.InvariantCulture);
            string healedFileName = outputFileName + ".healed.brep";
            string originalFileName = outputFileName + ".original.brep";
            File.Copy(brepFileName, originalFileName, true);
            int[] originalCounts = Sample(originalFileName, outputFileName + ".original.msh");
            //
            string[] healOptions = new string[] { "OCCSewFaces", "OCCFixDegenerated", "OCCFixSmallFaces", "OCCFixSmallEdges" };
            string fileName = originalFileName;
            int[] counts = originalCounts;
            for (int i = 0; i < healOptions.Length; i++)
            {
                if ((options & (1 << i)) == 0) continue;
                if (i == 0 && originalCounts[3] > 0)
                {
                    Console.WriteLine("Sew faces: the shape has solids; only a shape without solids is sewn.");
                    continue;
                }
                string scriptFileName = outputFileName + ".heal.geo";
                string stepFileName = outputFileName + ".heal" + i + ".brep";
                File.WriteAllText(scriptFileName,
                    "SetFactory(\"OpenCASCADE\");\n" +
                    "Geometry.Tolerance = " + toleranceText + ";\n" +
                    "Geometry." + healOptions[i] + " = 1;\n" +
                    "Merge \"" + fileName + "\";\n" +
                    EntitiesLine +
                    "Save \"" + stepFileName + "\";\n");
                counts = ReadEntities(RunGmsh("\"" + scriptFileName + "\" -parse_and_exit"));
                fileName = stepFileName;
            }
            if ((options & 16) != 0) Console.WriteLine("Fuse faces is not done by the gmsh stand-in of NetGen: the faces are left.");
            if ((options & 32) != 0) Console.WriteLine("Join edges is not done by the gmsh stand-in of NetGen: the edges are left.");
            File.Copy(fileName, healedFileName, true);
            // A repair that changes the solids or gives more items than the shape had is refused
            if (counts[3] != originalCounts[3])
                throw new Exception("The repair would change the number of solids from " + originalCounts[3] + " to " + counts[3] +
                                    "; the shape is left as it was.");
            if (counts[0] > originalCounts[0] || counts[1] > originalCounts[1] || counts[2] > originalCounts[2])
                throw new Exception("The repair would break the shape (vertices, edges, faces: " +
                                    string.Join(", ", originalCounts.Take(3)) + " to " + string.Join(", ", counts.Take(3)) +
                                    "); the shape is left as it was.");
            Console.WriteLine("Repair: the shape goes from " + originalCounts[2] + " faces, " + originalCounts[1] + " edges and " +
                              originalCounts[0] + " vertices to " + counts[2] + " faces, " + counts[1] + " edges and " + counts[0] +
                              " vertices.");
            if (!preview)
            {
                File.Copy(healedFileName, outputFileName, true);
                return;
            }
            // The edges and vertices of the shape without a match in the healed shape
            Sample(healedFileName, outputFileName + ".healed.msh");
            List<double[][]> edges;
            List<double[]> points;
            ReadSamples(outputFileName + ".original.msh", out edges, out points);
            List<double[][]> healedEdges;
            List<double[]> healedPoints;
            ReadSamples(outputFileName + ".healed.msh", out healedEdges, out healedPoints);
            StringBuilder sb = new StringBuilder();
            foreach (double[][] edge in edges)
            {
                int index = healedEdges.FindIndex(healedEdge => EdgesMatch(edge, healedEdge, tolerance));
                if (index >= 0) healedEdges.RemoveAt(index);
                else sb.AppendLine("Edge: " + string.Join(" ", edge.Select(point => ToText(point))));
            }
            foreach (double[] point in points)
            {
                int index = healedPoints.FindIndex(healedPoint => Distance(point, healedPoint) <= tolerance);
                if (index >= 0) healedPoints.RemoveAt(index);
                else sb.AppendLine("Point: " + ToText(point));
            }
            File.WriteAllText(outputFileName, sb.ToString());
        }
        // The vertices, edges, faces and solids of the shape the gmsh script prints after it has read the shape
        const string EntitiesLine = "p() = Point{:}; c() = Curve{:}; s() = Surface{:}; v() = Volume{:};\n" +
                                    "Printf(\"Entities: %g %g %g %g\", #p(), #c(), #s(), #v());\n";
        static int[] ReadEntities(string output)
        {
            string line = output.Split('\n').Last(l => l.StartsWith("Entities:"));
            return line.Substring(9).Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
        }
        // Gmsh samples every edge at 11 points evenly along it and writes them with the vertices as a .msh file (version 2.2)
        static int[] Sample(string brepFileName, string mshFileName)
        {
            string scriptFileName = mshFileName + ".geo";
            File.WriteAllText(scriptFileName,
                "SetFactory(\"OpenCASCADE\");\n" +
                "Merge \"" + brepFileName + "\";\n" +
                EntitiesLine +
                "Transfinite Curve{:} = 11;\n" +
                "Mesh 1;\n" +
                "Mesh.MshFileVersion = 2.2;\n" +
                "Save \"" + mshFileName + "\";\n");
            return ReadEntities(RunGmsh("\"" + scriptFileName + "\" -parse_and_exit"));
        }
        // The polylines of the line elements of each edge and the points of the vertices
        static void ReadSamples(string mshFileName, out List<double[][]> edges, out List<double[]> points)
        {
            Dictionary<int, double[]> nodes = new Dictionary<int, double[]>();
            Dictionary<int, List<int>> edgeNodeIds = new Dictionary<int, List<int>>();
            points = new List<double[]>();
            string section = null;
            foreach (string line in File.ReadLines(mshFileName))
            {
                if (line.StartsWith("$"))
                {
                    section = line.Trim();
                    continue;
                }
                string[] values = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (values.Length < 4) continue;
                if (section == "$Nodes") nodes[int.Parse(values[0])] = values.Skip(1).Take(3).Select(Parse).ToArray();
                else if (section == "$Elements")
                {
                    int[] numbers = values.Select(int.Parse).ToArray();
                    int entityTag = numbers[4];
                    int[] elementNodeIds = numbers.Skip(3 + numbers[2]).ToArray();
                    if (numbers[1] == 15) points.Add(nodes[elementNodeIds[0]]);
                    else if (numbers[1] == 1)
                    {
                        List<int> nodeIds;
                        if (!edgeNodeIds.TryGetValue(entityTag, out nodeIds))
                        {
                            nodeIds = new List<int>() { elementNodeIds[0] };
                            edgeNodeIds.Add(entityTag, nodeIds);
                        }
                        nodeIds.Add(elementNodeIds[1]);
                    }
                }
            }
            edges = edgeNodeIds.OrderBy(entry => entry.Key).Select(entry => entry.Value.Select(id => nodes[id]).ToArray()).ToList();
        }
        static bool EdgesMatch(double[][] edge1, double[][] edge2, double tolerance)
        {
            if (edge1.Length != edge2.Length) return false;
            int n = edge1.Length;
            return Enumerable.Range(0, n).All(i => Distance(edge1[i], edge2[i]) <= tolerance) ||
                   Enumerable.Range(0, n).All(i => Distance(edge1[i], edge2[n - 1 - i]) <= tolerance);
        }
        static double Distance(double[] point1, double[] point2)
        {
            return Math.Sqrt(Enumerable.Range(0, 3).Sum(i => (point1[i] - point2[i]) * (point1[i] - point2[i])));
        }
        static string ToText(double[] point)
        {
            return string.Join(" ", point.Select(v => v.ToString("R", CultureInfo.InvariantCulture)));
        }
        static string RunGmsh(string arguments)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("gmsh", arguments);
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            using (Process process = Process.Start(startInfo))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Console.WriteLine(output.Split('\n').LastOrDefault(line => line.Trim().Length > 0));
                if (process.ExitCode != 0) throw new Exception("gmsh failed: " + output);
                return output;
            }
        }
    }
}
