// Stand-in for QuadWild, the quad remesher that PrePoMax runs as quadwild.exe and quad_from_patches.exe: QuadWild is not
// to be had, so this one program (built as quadwild.exe and copied as quad_from_patches.exe) takes the same two command
// lines, told apart by their second argument, and writes the files PrePoMax reads back:
//   "in.obj" 2 "prep config" "in.sharp"   preparation and patch tracing. The triangles are not remeshed: they are written
//       again as in_rem.obj and in_rem_p0.obj. One patch is traced for each region of triangles bounded by the sharp
//       edges of the .sharp file and the open boundary (in_rem_p0.patch); the corners of a patch are the vertices where
//       its boundary turns by more than 45 degrees or branches (.corners); the features are the sharp and the boundary
//       edges (.feature) and their corners the vertices where the features end or meet (.c_feature).
//   "in_rem_p0.obj" 1 "flow config"        quad generation. Debian's gmsh recombines the triangles of each patch into
//       quadrilaterals (RecombineMesh) and splits every element into quadrilaterals at its edge midpoints and its centre
//       (Mesh.SubdivisionAlgorithm 1, RefineMesh), so every input node stays where it is and the boundary keeps its place.
//       The patches are discrete surfaces that gmsh 4.8 first gives their boundary curves and a parametrization
//       (CreateTopology, CreateGeometry): without them its recombination and subdivision of a merged mesh go wrong.
//       The result is written as in_rem_p0_1_quadrangulation.obj and, unsmoothed, as the same mesh in
//       in_rem_p0_1_quadrangulation_smooth.obj.
// The configuration files are not read: no cross field, flow or smoothing is computed. The fixed edges of a sweep source
// (.cnodes) are not kept: their segments are split like all others, so PrePoMax rejects the mesh of such a source (and the
// sweep falls back to gmsh when the item allows it).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace QuadWild
{
    static class Program
    {
        static int Main(string[] args)
        {
            try
            {
                if (args.Length < 3) throw new ArgumentException("Usage: quadwild mesh.obj 2 config.txt [mesh.sharp] | mesh_rem_p0.obj 1 config.txt");
                string objFileName = args[0];
                // The configuration file in args[2] is never read in either step, whereas QuadWild
                // takes its settings for each step from that file.
                if (args[1] == "2") TracePatches(objFileName, args.Length > 3 ? args[3] : null);
                else if (args[1] == "1") Quadrangulate(objFileName);
                else throw new ArgumentException("The step " + args[1] + " is not done by the gmsh stand-in of QuadWild.");
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("fatal error: " + ex.Message);
                return 1;
            }
        }
        static string GetPrefix(string objFileName)
        {
            return Path.Combine(Path.GetDirectoryName(objFileName), Path.GetFileNameWithoutExtension(objFileName));
        }
        // Preparation and patch tracing: the triangles pass through; the patches are the regions bounded by the features
        static void TracePatches(string objFileName, string sharpFileName)
        {
            string prefix = GetPrefix(objFileName);
            string tracePrefix = prefix + "_rem_p0";
            ReadObj(objFileName, out List<double[]> vertices, out List<int[]> faces);
            File.Copy(objFileName, prefix + "_rem.obj", true);
            File.Copy(objFileName, tracePrefix + ".obj", true);
            // The faces of each edge with the index of the edge in the face
            Dictionary<(int, int), List<int[]>> edgeFaces = new Dictionary<(int, int), List<int[]>>();
            for (int f = 0; f < faces.Count; f++)
            {
                for (int e = 0; e < faces[f].Length; e++)
                {
                    (int, int) key = GetEdgeKey(faces[f][e], faces[f][(e + 1) % faces[f].Length]);
                    if (!edgeFaces.TryGetValue(key, out List<int[]> list)) edgeFaces.Add(key, list = new List<int[]>());
                    list.Add(new[] { f, e });
                }
            }
            // The features: the sharp edges (convexity,face,edge) and the edges not shared by two faces
            HashSet<(int, int)> features = new HashSet<(int, int)>(edgeFaces.Where(entry => entry.Value.Count != 2).Select(entry => entry.Key));
            if (sharpFileName != null && File.Exists(sharpFileName))
            {
                foreach (string line in File.ReadLines(sharpFileName).Skip(1))
                {
                    string[] values = line.Split(',');
                    if (values.Length < 3) continue;
                    int[] face = faces[int.Parse(values[1])];
                    int edge = int.Parse(values[2]);
                    features.Add(GetEdgeKey(face[edge], face[(edge + 1) % face.Length]));
                }
            }
            // The patches: the faces connected over the edges that are not features
            int[] patchIds = Enumerable.Repeat(-1, faces.Count).ToArray();
            int patchCount = 0;
            for (int f = 0; f < faces.Count; f++)
            {
                if (patchIds[f] >= 0) continue;
                Stack<int> stack = new Stack<int>();
                stack.Push(f);
                patchIds[f] = patchCount;
                while (stack.Count > 0)
                {
                    int[] face = faces[stack.Pop()];
                    for (int e = 0; e < face.Length; e++)
                    {
                        (int, int) key = GetEdgeKey(face[e], face[(e + 1) % face.Length]);
                        if (features.Contains(key)) continue;
                        foreach (int[] reference in edgeFaces[key])
                        {
                            if (patchIds[reference[0]] >= 0) continue;
                            patchIds[reference[0]] = patchCount;
                            stack.Push(reference[0]);
                        }
                    }
                }
                patchCount++;
            }
            // The corners of each patch: its boundary vertices where the boundary branches or turns by more than 45 degrees
            StringBuilder corners = new StringBuilder();
            corners.AppendLine(patchCount.ToString());
            for (int patchId = 0; patchId < patchCount; patchId++)
            {
                Dictionary<int, List<int>> vertexNeighbours = new Dictionary<int, List<int>>();
                foreach (var entry in edgeFaces)
                {
                    int count = entry.Value.Count(reference => patchIds[reference[0]] == patchId);
                    if (count == 0 || count == entry.Value.Count && !features.Contains(entry.Key)) continue;
                    AddNeighbour(vertexNeighbours, entry.Key.Item1, entry.Key.Item2);
                    AddNeighbour(vertexNeighbours, entry.Key.Item2, entry.Key.Item1);
                }
                int[] cornerIds = vertexNeighbours.Where(entry => entry.Value.Count != 2 ||
                                                                  GetTurningAngle(vertices[entry.Value[0]], vertices[entry.Key],
                                                                                  vertices[entry.Value[1]]) > Math.PI / 4)
                                                  .Select(entry => entry.Key).OrderBy(id => id).ToArray();
                corners.Append(cornerIds.Length);
                foreach (int id in cornerIds) corners.Append(" ").Append(id);
                corners.AppendLine();
            }
            // The features as face,edge and their corners: the vertices of not two features
            StringBuilder feature = new StringBuilder();
            feature.AppendLine(features.Count.ToString());
            Dictionary<int, int> vertexFeatureCount = new Dictionary<int, int>();
            foreach ((int, int) key in features)
            {
                int[] reference = edgeFaces[key][0];
                feature.Append(reference[0]).Append(",").Append(reference[1]).AppendLine();
                vertexFeatureCount.TryGetValue(key.Item1, out int count1);
                vertexFeatureCount[key.Item1] = count1 + 1;
                vertexFeatureCount.TryGetValue(key.Item2, out int count2);
                vertexFeatureCount[key.Item2] = count2 + 1;
            }
            int[] featureCornerIds = vertexFeatureCount.Where(entry => entry.Value != 2).Select(entry => entry.Key).OrderBy(id => id).ToArray();
            //
            File.WriteAllText(tracePrefix + ".patch", faces.Count + Environment.NewLine +
                                                      string.Join(Environment.NewLine, patchIds) + Environment.NewLine);
            File.WriteAllText(tracePrefix + ".corners", corners.ToString());
            File.WriteAllText(tracePrefix + ".feature", feature.ToString());
            File.WriteAllText(tracePrefix + ".c_feature", featureCornerIds.Length + Environment.NewLine +
                                                          string.Join(Environment.NewLine, featureCornerIds) + Environment.NewLine);
            Console.WriteLine("QuadWild stand-in: " + faces.Count + " triangles kept, " + patchCount + " patch/es traced, " +
                              features.Count + " feature edges.");
        }
        static void AddNeighbour(Dictionary<int, List<int>> vertexNeighbours, int vertexId, int neighbourId)
        {
            if (!vertexNeighbours.TryGetValue(vertexId, out List<int> neighbours)) vertexNeighbours.Add(vertexId, neighbours = new List<int>());
            neighbours.Add(neighbourId);
        }
        static double GetTurningAngle(double[] previous, double[] vertex, double[] next)
        {
            double[] a = new double[3];
            double[] b = new double[3];
            for (int i = 0; i < 3; i++)
            {
                a[i] = vertex[i] - previous[i];
                b[i] = next[i] - vertex[i];
            }
            double cos = (a[0] * b[0] + a[1] * b[1] + a[2] * b[2]) /
                         Math.Sqrt((a[0] * a[0] + a[1] * a[1] + a[2] * a[2]) * (b[0] * b[0] + b[1] * b[1] + b[2] * b[2]));
            return Math.Acos(Math.Max(-1, Math.Min(1, cos)));
        }
        // Quad generation: gmsh recombines the triangles of each patch (a discrete surface) and splits all into quadrilaterals
        static void Quadrangulate(string objFileName)
        {
            string prefix = GetPrefix(objFileName);
            string gmshPrefix = prefix + "_1_gmsh";
            ReadObj(objFileName, out List<double[]> vertices, out List<int[]> faces);
            string patchFileName = prefix + ".patch";
            int[] patchIds = File.Exists(patchFileName) ? File.ReadAllText(patchFileName)
                                                              .Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                                                              .Skip(1).Select(int.Parse).ToArray()
                                                        : new int[faces.Count];
            // The triangles as a gmsh 2.2 mesh file, one surface for each patch
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("$MeshFormat").AppendLine("2.2 0 8").AppendLine("$EndMeshFormat");
            sb.AppendLine("$Nodes").AppendLine(vertices.Count.ToString());
            for (int i = 0; i < vertices.Count; i++) sb.Append(i + 1).Append(" ").AppendLine(ToText(vertices[i]));
            sb.AppendLine("$EndNodes");
            sb.AppendLine("$Elements").AppendLine(faces.Count.ToString());
            for (int f = 0; f < faces.Count; f++)
            {
                int surfaceId = patchIds[f] + 1;
                sb.Append(f + 1).Append(" 2 2 ").Append(surfaceId).Append(" ").Append(surfaceId);
                foreach (int id in faces[f]) sb.Append(" ").Append(id + 1);
                sb.AppendLine();
            }
            sb.AppendLine("$EndElements");
            File.WriteAllText(gmshPrefix + "_in.msh", sb.ToString());
            //
            string scriptFileName = gmshPrefix + ".geo";
            File.WriteAllText(scriptFileName,
                "Merge \"" + Path.GetFileName(gmshPrefix) + "_in.msh\";\n" +
                "CreateTopology;\n" +
                "CreateGeometry;\n" +
                "RecombineMesh;\n" +
                "Mesh.SubdivisionAlgorithm = 1;\n" +
                "RefineMesh;\n" +
                "Mesh.MshFileVersion = 2.2;\n" +
                "Save \"" + Path.GetFileName(gmshPrefix) + "_out.msh\";\n");
            RunGmsh("\"" + Path.GetFileName(scriptFileName) + "\" -0 -o \"" + Path.GetFileName(scriptFileName) + "_unrolled\"",
                    Path.GetDirectoryName(scriptFileName));
            // The quadrilaterals (and any triangle left) back as .obj, with the nodes they use
            Dictionary<int, double[]> gmshNodes = new Dictionary<int, double[]>();
            List<int[]> elements = new List<int[]>();
            string section = null;
            foreach (string line in File.ReadLines(gmshPrefix + "_out.msh"))
            {
                if (line.StartsWith("$"))
                {
                    section = line == "$Nodes" || line == "$Elements" ? line : null;
                    continue;
                }
                string[] values = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (section == null || values.Length < 2) continue;
                if (section == "$Nodes") gmshNodes.Add(int.Parse(values[0]), values.Skip(1).Take(3).Select(Parse).ToArray());
                else if (values[1] == "2" || values[1] == "3") elements.Add(values.Skip(3 + int.Parse(values[2])).Select(int.Parse).ToArray());
            }
            Dictionary<int, int> vertexIds = new Dictionary<int, int>();
            StringBuilder obj = new StringBuilder();
            obj.AppendLine("# QuadWild stand-in: the triangles recombined and split into quadrilaterals by gmsh");
            foreach (int nodeId in elements.SelectMany(element => element).Distinct())
            {
                vertexIds.Add(nodeId, vertexIds.Count + 1);
                obj.Append("v ").AppendLine(ToText(gmshNodes[nodeId]));
            }
            foreach (int[] element in elements) obj.Append("f ").AppendLine(string.Join(" ", element.Select(id => vertexIds[id])));
            File.WriteAllText(prefix + "_1_quadrangulation.obj", obj.ToString());
            // The smooth file gets the same unsmoothed mesh as the file above, whereas QuadWild's
            // quad_from_patches writes a smoothed quadrangulation there.
            File.WriteAllText(prefix + "_1_quadrangulation_smooth.obj", obj.ToString());
            Console.WriteLine("QuadWild stand-in: " + elements.Count(element => element.Length == 4) + " quadrilaterals and " +
                              elements.Count(element => element.Length == 3) + " triangles from " + faces.Count + " triangles.");
        }
        static void ReadObj(string fileName, out List<double[]> vertices, out List<int[]> faces)
        {
            vertices = new List<double[]>();
            faces = new List<int[]>();
            foreach (string line in File.ReadLines(fileName))
            {
                string[] values = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (values.Length == 0) continue;
                if (values[0] == "v") vertices.Add(values.Skip(1).Take(3).Select(Parse).ToArray());
                else if (values[0] == "f") faces.Add(values.Skip(1).Select(value => int.Parse(value.Split('/')[0]) - 1).ToArray());
            }
        }
        static double Parse(string value)
        {
            return double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
        }
        static string ToText(double[] coor)
        {
            return string.Join(" ", coor.Select(value => value.ToString("R", CultureInfo.InvariantCulture)));
        }
        static (int, int) GetEdgeKey(int vertexId1, int vertexId2)
        {
            return vertexId1 < vertexId2 ? (vertexId1, vertexId2) : (vertexId2, vertexId1);
        }
        // gmsh runs in the folder of its files, which it is given by name
        static void RunGmsh(string arguments, string workingDirectory)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("gmsh", arguments);
            startInfo.WorkingDirectory = workingDirectory;
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            using (Process process = Process.Start(startInfo))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0) throw new Exception("gmsh failed: " + output);
            }
        }
    }
}
