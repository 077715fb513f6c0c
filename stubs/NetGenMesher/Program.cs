// Stand-in for the NetGen mesher and CAD program (NetGenMesher.exe) that PrePoMax runs: the NetGen program is not to be
// had, so this one takes the same command lines and hands the meshing and the CAD work to Debian's gmsh (with its
// OpenCASCADE kernel). It writes the files PrePoMax reads back:
//   MESH_SHELL "geometry" "mesh.vol" maxH [secondOrder]   triangles of the surfaces (.vol: points, surfaceelements)
//   MESH_SOLID "geometry" "mesh.vol" maxH [secondOrder]   tetrahedra of the solids (.vol: points, volumeelements)
//   MESH_EDGES "geometry" "nodes.vol" maxH                 the nodes of the edge mesh (.vol: points)
//   BREP_REMOVE_FACES "in.brep" "out.brep" 1 0 n id1 .. idn  removes the faces (gmsh surface tags); writes out.brep.pieces
// The mesh is first order; PrePoMax converts it to the second order.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace NetGenMesher
{
    static class Program
    {
        static int Main(string[] args)
        {
            try
            {
                if (args.Length < 3) throw new ArgumentException("Usage: NetGenMesher KEYWORD input output [values]");
                string keyword = args[0];
                if (keyword == "MESH_SHELL") Mesh(args[1], args[2], Parse(args[3]), 2);
                else if (keyword == "MESH_SOLID") Mesh(args[1], args[2], Parse(args[3]), 3);
                else if (keyword == "MESH_EDGES") Mesh(args[1], args[2], Parse(args[3]), 1);
                else if (keyword == "BREP_REMOVE_FACES") RemoveFaces(args[1], args[2], args.Skip(5).Select(int.Parse).ToArray());
                else throw new ArgumentException("The keyword " + keyword + " is not done by the gmsh stand-in of NetGen.");
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("fatal error: " + ex.Message);
                return 1;
            }
        }
        static double Parse(string value)
        {
            return double.Parse(value, CultureInfo.InvariantCulture);
        }
        // Gmsh meshes the geometry up to the dimension into an Abaqus file, which is written again as a NetGen .vol file
        static void Mesh(string geometryFileName, string volFileName, double maxH, int dimension)
        {
            string inpFileName = volFileName + ".inp";
            RunGmsh("\"" + geometryFileName + "\" -" + dimension + " -order 1 -clmax " + maxH.ToString("R", CultureInfo.InvariantCulture) +
                    " -format inp -o \"" + inpFileName + "\"");
            //
            Dictionary<int, double[]> nodes = new Dictionary<int, double[]>();
            List<int[]> triangles = new List<int[]>();
            List<int[]> tetrahedra = new List<int[]>();
            List<int> surfaceNumbers = new List<int>();
            string section = null;
            int surfaceNumber = 0;
            foreach (string line in File.ReadLines(inpFileName))
            {
                if (line.StartsWith("*"))
                {
                    string upper = line.ToUpperInvariant();
                    section = upper.StartsWith("*NODE") ? "NODE" :
                              upper.Contains("TYPE=CPS3") || upper.Contains("TYPE=S3") ? "TRIANGLE" :
                              upper.Contains("TYPE=C3D4") ? "TETRA" : null;
                    if (section == "TRIANGLE") surfaceNumber++;
                    continue;
                }
                if (section == null || line.Trim().Length == 0) continue;
                string[] values = line.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(v => v.Trim()).ToArray();
                if (section == "NODE") nodes[int.Parse(values[0])] = values.Skip(1).Take(3).Select(Parse).ToArray();
                else if (section == "TRIANGLE")
                {
                    triangles.Add(values.Skip(1).Take(3).Select(int.Parse).ToArray());
                    surfaceNumbers.Add(surfaceNumber);
                }
                else tetrahedra.Add(values.Skip(1).Take(4).Select(int.Parse).ToArray());
            }
            // The points are numbered from 1 in the .vol file
            int[] nodeIds = dimension == 1 ? nodes.Keys.OrderBy(id => id).ToArray()
                                           : triangles.Concat(tetrahedra).SelectMany(cell => cell).Distinct().OrderBy(id => id).ToArray();
            Dictionary<int, int> pointNumbers = new Dictionary<int, int>();
            for (int i = 0; i < nodeIds.Length; i++) pointNumbers.Add(nodeIds[i], i + 1);
            //
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("mesh3d");
            sb.AppendLine("dimension");
            sb.AppendLine("3");
            if (dimension >= 2)
            {
                sb.AppendLine("surfaceelements");
                sb.AppendLine(triangles.Count.ToString());
                for (int i = 0; i < triangles.Count; i++)
                    sb.AppendLine(surfaceNumbers[i] + " 1 1 0 3 " + string.Join(" ", triangles[i].Select(id => pointNumbers[id])));
            }
            if (dimension == 3)
            {
                sb.AppendLine("volumeelements");
                sb.AppendLine(tetrahedra.Count.ToString());
                foreach (int[] tetra in tetrahedra) sb.AppendLine("1 4 " + string.Join(" ", tetra.Select(id => pointNumbers[id])));
            }
            sb.AppendLine("points");
            sb.AppendLine(nodeIds.Length.ToString());
            foreach (int nodeId in nodeIds)
                sb.AppendLine(string.Join(" ", nodes[nodeId].Select(v => v.ToString("R", CultureInfo.InvariantCulture))));
            File.WriteAllText(volFileName, sb.ToString());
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
        static void RunGmsh(string arguments)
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
            }
        }
    }
}
