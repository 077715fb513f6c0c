// Stand-in for mmgs, the Mmg surface remesher that PrePoMax runs as mmgs.exe: Mmg is not to be had, so this program takes
// the command line PrePoMax writes
//   -in in.mesh -out out.mesh [-hmax h] [-hmin h] [-hausd d] [-hgrad g] [-ar angle] [-nr] [-v n]
// reads the Medit .mesh of a surface triangulation (the Vertices and the Triangles with their references; the Edges,
// Ridges, Corners and Required entities are read and passed over), and has Debian's gmsh remesh it: gmsh classifies the
// triangles into surfaces bounded by the ridges (edges whose faces turn by more than the ridge angle, 45 degrees as in Mmg;
// -nr keeps only the open boundary) and by the references, rebuilds a geometry on them (ClassifySurfaces, CreateGeometry)
// and meshes it with triangles no larger than hmax and no smaller than hmin. The Hausdorff distance d (0.01 as in Mmg when
// it is not given) bounds the size where the surface is curved: at each vertex the size is sqrt(8 R d), R being the
// smallest radius of curvature of its edges, handed to gmsh as a background size field. The remeshed triangulation is
// written as the Medit .mesh (Vertices, Edges, Triangles) PrePoMax reads back. When the input has required edges (the
// edges a remeshed region shares with the rest of a mesh) its whole boundary is kept as it is: its curves are not split
// at corners nor meshed again. The gradation -hgrad and the verbosity -v are taken and not followed; an input of
// quadrilaterals or tetrahedra, which mmgs does not remesh, and any other option are refused.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Mmg
{
    static class Program
    {
        static int Main(string[] args)
        {
            try
            {
                string inFileName = null;
                string outFileName = null;
                double hmax = -1;
                double hmin = 0;
                double hausd = 0.01;
                double ridgeAngle = 45;
                bool ridges = true;
                for (int i = 0; i < args.Length; i++)
                {
                    switch (args[i])
                    {
                        case "-in": inFileName = args[++i]; break;
                        case "-out": outFileName = args[++i]; break;
                        case "-hmax": hmax = Parse(args[++i]); break;
                        case "-hmin": hmin = Parse(args[++i]); break;
                        case "-hausd": hausd = Parse(args[++i]); break;
                        case "-ar": ridgeAngle = Parse(args[++i]); break;
                        case "-nr": ridges = false; break;
                        case "-hgrad":
                        case "-v": i++; break;
                        default:
                            if (inFileName == null && !args[i].StartsWith("-")) inFileName = args[i];
                            else throw new ArgumentException("The option " + args[i] + " is not taken by the gmsh stand-in of Mmg.");
                            break;
                    }
                }
                if (inFileName == null) throw new ArgumentException("Usage: mmgs -in in.mesh -out out.mesh [-hmax h] [-hmin h] [-hausd d]");
                if (outFileName == null) outFileName = Path.ChangeExtension(inFileName, ".o.mesh");
                Remesh(inFileName, outFileName, hmax, hmin, hausd, ridges ? ridgeAngle : 180);
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("## ERROR: " + ex.Message);
                return 1;
            }
        }
        static void Remesh(string inFileName, string outFileName, double hmax, double hmin, double hausd, double ridgeAngle)
        {
            ReadMesh(inFileName, out List<double[]> vertices, out List<int[]> triangles, out bool requiredEdges);
            if (triangles.Count == 0) throw new Exception("The file " + inFileName + " holds no triangles.");
            if (hmax <= 0) hmax = GetDiagonal(vertices);
            if (hmin > hmax) throw new Exception("The minimal size hmin " + hmin + " is larger than the maximal size hmax " + hmax + ".");
            string prefix = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(outFileName)), Path.GetFileNameWithoutExtension(outFileName));
            // The triangles as a gmsh 2.2 mesh file, one discrete surface for each reference
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("$MeshFormat").AppendLine("2.2 0 8").AppendLine("$EndMeshFormat");
            sb.AppendLine("$Nodes").AppendLine(vertices.Count.ToString());
            for (int i = 0; i < vertices.Count; i++) sb.Append(i + 1).Append(" ").AppendLine(ToText(vertices[i]));
            sb.AppendLine("$EndNodes");
            sb.AppendLine("$Elements").AppendLine(triangles.Count.ToString());
            for (int t = 0; t < triangles.Count; t++)
            {
                int surfaceId = Math.Max(1, triangles[t][3]);
                sb.Append(t + 1).Append(" 2 2 ").Append(surfaceId).Append(" ").Append(surfaceId);
                for (int j = 0; j < 3; j++) sb.Append(" ").Append(triangles[t][j]);
                sb.AppendLine();
            }
            sb.AppendLine("$EndElements");
            File.WriteAllText(prefix + "_gmsh_in.msh", sb.ToString());
            // The sizes the Hausdorff distance allows where the surface is curved
            double[] sizes = GetHausdorffSizes(vertices, triangles, hausd, ridgeAngle, hmin, hmax);
            bool sizeField = sizes.Any(size => size < hmax);
            if (sizeField)
            {
                StringBuilder view = new StringBuilder("View \"size\" {\n");
                foreach (int[] triangle in triangles)
                {
                    view.Append("ST(").Append(string.Join(",", triangle.Take(3).Select(id => ToText(vertices[id - 1]).Replace(' ', ','))))
                        .Append("){").Append(string.Join(",", triangle.Take(3).Select(id => ToText(new[] { sizes[id - 1] })))).Append("};\n");
                }
                view.Append("};\n");
                File.WriteAllText(prefix + "_gmsh_size.pos", view.ToString());
            }
            //
            // Required edges keep the boundary: the curves are not split at corners and their segments are not meshed again
            // (MeshOnlyEmpty); gmsh's Delaunay mesher recovers them in the rebuilt surfaces
            string angle = ToText(new[] { ridgeAngle * Math.PI / 180 });
            string scriptFileName = prefix + "_gmsh.geo";
            File.WriteAllText(scriptFileName,
                "Merge \"" + prefix + "_gmsh_in.msh\";\n" +
                "ClassifySurfaces{" + angle + ", 1, 1, " + (requiredEdges ? "Pi" : angle) + "};\n" +
                "CreateGeometry;\n" +
                (requiredEdges ? "Mesh.MeshOnlyEmpty = 1;\nMesh.Algorithm = 5;\n" : "") +
                (sizeField ? "Merge \"" + prefix + "_gmsh_size.pos\";\nBackground Mesh View[0];\n" +
                             "Mesh.MeshSizeExtendFromBoundary = 0;\n" : "") +
                "Mesh.MeshSizeFromPoints = 0;\n" +
                "Mesh.MeshSizeMax = " + ToText(new[] { hmax }) + ";\n" +
                "Mesh.MeshSizeMin = " + ToText(new[] { hmin }) + ";\n" +
                "Mesh 2;\n" +
                "Save \"" + prefix + "_gmsh_out.msh\";\n");
            RunGmsh("\"" + scriptFileName + "\" -0 -format msh22");
            WriteMesh(prefix + "_gmsh_out.msh", outFileName);
        }
        // The Vertices and the Triangles (three vertex numbers and the reference) of a Medit .mesh file, and whether it has
        // required edges
        static void ReadMesh(string fileName, out List<double[]> vertices, out List<int[]> triangles, out bool requiredEdges)
        {
            requiredEdges = false;
            vertices = new List<double[]>();
            triangles = new List<int[]>();
            string[] tokens = File.ReadAllText(fileName).Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            int position = 0;
            while (position < tokens.Length)
            {
                string keyword = tokens[position++];
                if (keyword == "End") break;
                if (keyword.StartsWith("#")) continue;
                if (keyword == "MeshVersionFormatted" || keyword == "Dimension")
                {
                    position++;
                    continue;
                }
                int numOfValues;
                switch (keyword)
                {
                    case "Vertices": numOfValues = 4; break;
                    case "Triangles": numOfValues = 4; break;
                    case "Edges": numOfValues = 3; break;
                    case "Corners":
                    case "Ridges":
                    case "RequiredVertices":
                    case "RequiredEdges":
                    case "RequiredTriangles": numOfValues = 1; break;
                    case "Quadrilaterals":
                    case "Tetrahedra":
                        throw new Exception("mmgs remeshes triangulated surfaces; the file " + fileName + " holds " + keyword + ".");
                    default: throw new Exception("The .mesh keyword " + keyword + " is not read by the gmsh stand-in of Mmg.");
                }
                int count = int.Parse(tokens[position++]);
                if (keyword == "RequiredEdges" && count > 0) requiredEdges = true;
                for (int i = 0; i < count; i++, position += numOfValues)
                {
                    if (keyword == "Vertices") vertices.Add(new[] { Parse(tokens[position]), Parse(tokens[position + 1]), Parse(tokens[position + 2]) });
                    else if (keyword == "Triangles") triangles.Add(Enumerable.Range(position, 4).Select(j => int.Parse(tokens[j])).ToArray());
                }
            }
        }
        // The gmsh 2.2 mesh as a Medit .mesh file: its nodes, its lines as Edges and its triangles, the entity as reference
        static void WriteMesh(string gmshFileName, string fileName)
        {
            Dictionary<int, int> nodeIndex = new Dictionary<int, int>();
            List<string> nodes = new List<string>();
            List<string> edges = new List<string>();
            List<string> triangles = new List<string>();
            string section = null;
            foreach (string line in File.ReadLines(gmshFileName))
            {
                if (line.StartsWith("$"))
                {
                    section = line.StartsWith("$End") ? null : line;
                    continue;
                }
                string[] values = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (values.Length < 4) continue;
                if (section == "$Nodes")
                {
                    nodeIndex.Add(int.Parse(values[0]), nodes.Count + 1);
                    nodes.Add(values[1] + " " + values[2] + " " + values[3] + " 0");
                }
                else if (section == "$Elements")
                {
                    int type = int.Parse(values[1]);
                    int numOfTags = int.Parse(values[2]);
                    string reference = values[3 + numOfTags - 1];
                    IEnumerable<int> ids = values.Skip(3 + numOfTags).Select(value => nodeIndex[int.Parse(value)]);
                    if (type == 1) edges.Add(string.Join(" ", ids) + " " + reference);
                    else if (type == 2) triangles.Add(string.Join(" ", ids) + " " + reference);
                }
            }
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("MeshVersionFormatted 2").AppendLine("Dimension 3");
            sb.AppendLine("Vertices").AppendLine(nodes.Count.ToString());
            foreach (string node in nodes) sb.AppendLine(node);
            sb.AppendLine("Edges").AppendLine(edges.Count.ToString());
            foreach (string edge in edges) sb.AppendLine(edge);
            sb.AppendLine("Triangles").AppendLine(triangles.Count.ToString());
            foreach (string triangle in triangles) sb.AppendLine(triangle);
            sb.AppendLine("End");
            File.WriteAllText(fileName, sb.ToString());
        }
        // At each vertex sqrt(8 R d) for the smallest radius of curvature R of its edges that are not ridges: an edge of two
        // faces whose normals turn by the angle a, their centres being l apart, has the radius l / a
        static double[] GetHausdorffSizes(List<double[]> vertices, List<int[]> triangles, double hausd, double ridgeAngle,
                                          double hmin, double hmax)
        {
            double[] sizes = Enumerable.Repeat(hmax, vertices.Count).ToArray();
            Dictionary<(int, int), List<int>> edgeTriangles = new Dictionary<(int, int), List<int>>();
            for (int t = 0; t < triangles.Count; t++)
            {
                for (int j = 0; j < 3; j++)
                {
                    int a = triangles[t][j];
                    int b = triangles[t][(j + 1) % 3];
                    (int, int) key = a < b ? (a, b) : (b, a);
                    if (!edgeTriangles.TryGetValue(key, out List<int> list)) edgeTriangles.Add(key, list = new List<int>());
                    list.Add(t);
                }
            }
            foreach (var entry in edgeTriangles)
            {
                if (entry.Value.Count != 2) continue;
                int[] t1 = triangles[entry.Value[0]];
                int[] t2 = triangles[entry.Value[1]];
                double[] n1 = GetNormal(vertices, t1);
                double[] n2 = GetNormal(vertices, t2);
                double angle = Math.Acos(Math.Max(-1, Math.Min(1, n1[0] * n2[0] + n1[1] * n2[1] + n1[2] * n2[2])));
                if (angle < 1E-6 || angle * 180 / Math.PI > ridgeAngle) continue;
                double[] c1 = GetCenter(vertices, t1);
                double[] c2 = GetCenter(vertices, t2);
                double length = Math.Sqrt(Enumerable.Range(0, 3).Sum(i => (c1[i] - c2[i]) * (c1[i] - c2[i])));
                double size = Math.Max(hmin, Math.Min(hmax, Math.Sqrt(8 * length / angle * hausd)));
                sizes[entry.Key.Item1 - 1] = Math.Min(sizes[entry.Key.Item1 - 1], size);
                sizes[entry.Key.Item2 - 1] = Math.Min(sizes[entry.Key.Item2 - 1], size);
            }
            return sizes;
        }
        static double[] GetNormal(List<double[]> vertices, int[] triangle)
        {
            double[] a = vertices[triangle[0] - 1];
            double[] b = vertices[triangle[1] - 1];
            double[] c = vertices[triangle[2] - 1];
            double[] u = { b[0] - a[0], b[1] - a[1], b[2] - a[2] };
            double[] v = { c[0] - a[0], c[1] - a[1], c[2] - a[2] };
            double[] n = { u[1] * v[2] - u[2] * v[1], u[2] * v[0] - u[0] * v[2], u[0] * v[1] - u[1] * v[0] };
            double length = Math.Sqrt(n[0] * n[0] + n[1] * n[1] + n[2] * n[2]);
            return length == 0 ? n : new[] { n[0] / length, n[1] / length, n[2] / length };
        }
        static double[] GetCenter(List<double[]> vertices, int[] triangle)
        {
            return Enumerable.Range(0, 3).Select(i => triangle.Take(3).Average(id => vertices[id - 1][i])).ToArray();
        }
        static double GetDiagonal(List<double[]> vertices)
        {
            return Math.Sqrt(Enumerable.Range(0, 3).Sum(i => Math.Pow(vertices.Max(v => v[i]) - vertices.Min(v => v[i]), 2)));
        }
        static double Parse(string value)
        {
            return double.Parse(value, CultureInfo.InvariantCulture);
        }
        static string ToText(double[] values)
        {
            return string.Join(" ", values.Select(value => value.ToString("R", CultureInfo.InvariantCulture)));
        }
        // gmsh runs in the folder of its files
        static void RunGmsh(string arguments)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("gmsh", arguments);
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            using (Process process = Process.Start(startInfo))
            {
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0 || output.Contains("Error")) throw new Exception("gmsh failed: " + output);
            }
        }
    }
}
