// Stand-in for the NetGen mesher program (NetGenMesher.exe): its boundary layer,
//   MESH_BOUNDARY_LAYER "mesh.inp" "mesh.vol" thickness "faces"
// grows a layer of prisms of the thickness from the element faces of the faces file (an element id and a CalculiX face
// name a line, as "12 S3") into the tetrahedra of the part's CalculiX mesh (C3D4 or C3D10; the corner nodes). The nodes
// of the faces are copied the thickness inwards along their normals, those on the border of the faces along the other
// boundary faces, and a prism joins each face to its copy; the other boundary faces give way to the prisms' sides: their
// nodes within three thicknesses of the border move with its nearest node, the less the further they are. Debian's gmsh
// meshes the tetrahedra of the rest of the part again inside the copied faces and the other boundary faces, which it
// keeps as they are (discrete surfaces), with the sizes of the input's edges. The .vol file holds the points and the
// tetrahedra and prisms (volumeelements); the mesh is first order. A mesh of other elements is refused, and so are faces
// that meet the other boundary faces at a tangent or a concave edge, where the layer cannot slide along them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace NetGenMesher
{
    static partial class Program
    {
        // The corner nodes of the faces S1 to S4 of a tetrahedron, their normals outwards when the fourth node is on the side
        // the normal of the first three points to
        static readonly int[][] TetraFaces = { new[] { 0, 2, 1 }, new[] { 0, 1, 3 }, new[] { 1, 2, 3 }, new[] { 2, 0, 3 } };

        static void CreateBoundaryLayer(string inpFileName, string volFileName, double thickness, string facesFileName)
        {
            Dictionary<int, double[]> nodes = new Dictionary<int, double[]>();
            Dictionary<int, int[]> tetrahedra = new Dictionary<int, int[]>();
            ReadTetrahedra(inpFileName, nodes, tetrahedra);
            foreach (int[] tetra in tetrahedra.Values)
            {
                double[] normal = Cross(Subtract(nodes[tetra[1]], nodes[tetra[0]]), Subtract(nodes[tetra[2]], nodes[tetra[0]]));
                if (Dot(normal, Subtract(nodes[tetra[3]], nodes[tetra[0]])) < 0)
                {
                    int nodeId = tetra[1];
                    tetra[1] = tetra[2];
                    tetra[2] = nodeId;
                }
            }
            // The boundary faces are the faces of one tetrahedron only
            Dictionary<string, int> faceCounts = new Dictionary<string, int>();
            foreach (int[] face in tetrahedra.Values.SelectMany(tetra => TetraFaces.Select(indices => indices.Select(i => tetra[i]).ToArray())))
            {
                string key = FaceKey(face);
                faceCounts[key] = faceCounts.TryGetValue(key, out int count) ? count + 1 : 1;
            }
            List<int[]> faces = new List<int[]>();
            foreach (string[] values in File.ReadLines(facesFileName).Select(line => line.Split(' ')).Where(values => values.Length == 2))
            {
                if (!tetrahedra.TryGetValue(int.Parse(values[0]), out int[] tetra))
                    throw new Exception("The element " + values[0] + " is not in the mesh.");
                int[] face = TetraFaces[int.Parse(values[1].Substring(1)) - 1].Select(i => tetra[i]).ToArray();
                if (faceCounts[FaceKey(face)] != 1) throw new Exception("The face " + values[1] + " of the element " + values[0] +
                                                                        " is not on the boundary of the mesh.");
                faces.Add(face);
            }
            HashSet<string> faceKeys = new HashSet<string>(faces.Select(FaceKey));
            List<int[]> otherFaces = tetrahedra.Values.SelectMany(tetra => TetraFaces.Select(indices => indices.Select(i => tetra[i]).ToArray()))
                                               .Where(face => faceCounts[FaceKey(face)] == 1 && !faceKeys.Contains(FaceKey(face))).ToList();
            // The copies of the face nodes go inwards; on the border they slide along the other boundary faces, which must go
            // on from the border the way the layer goes (a convex border)
            Dictionary<int, double[]> normals = GetNodeNormals(faces, nodes);
            Dictionary<int, double[]> otherNormals = GetNodeNormals(otherFaces, nodes);
            Dictionary<int, double[]> otherSides = new Dictionary<int, double[]>();
            foreach (int[] face in otherFaces)
            {
                double[] center = Scale(face.Select(id => nodes[id]).Aggregate((a, b) => Add(a, b, 1, null)), 1.0 / 3);
                foreach (int nodeId in face.Where(normals.ContainsKey))
                    otherSides[nodeId] = Add(Subtract(center, nodes[nodeId]), otherSides.TryGetValue(nodeId, out double[] side) ? side :
                                                                                                                                new double[3], 1, null);
            }
            Dictionary<int, double[]> moves = new Dictionary<int, double[]>();
            foreach (KeyValuePair<int, double[]> entry in normals)
            {
                double[] direction = Scale(entry.Value, -1);
                bool border = otherNormals.TryGetValue(entry.Key, out double[] otherNormal);
                if (border) direction = Subtract(direction, Scale(otherNormal, Dot(direction, otherNormal)));
                double length2 = Dot(direction, direction);
                if (length2 < 0.01) throw new Exception("The selected faces meet the other boundary faces at a tangent: the layer " +
                                                        "cannot slide along them.");
                if (border && Dot(direction, otherSides[entry.Key]) <= 0)
                    throw new Exception("The selected faces meet the other boundary faces at a concave edge: the gmsh stand-in of " +
                                        "NetGen grows a boundary layer only from faces whose border is convex.");
                moves.Add(entry.Key, Scale(direction, thickness / length2));
            }
            int maxNodeId = nodes.Keys.Max();
            Dictionary<int, int> copyIds = new Dictionary<int, int>();
            foreach (int nodeId in moves.Keys)
            {
                copyIds.Add(nodeId, ++maxNodeId);
                nodes.Add(maxNodeId, Add(nodes[nodeId], moves[nodeId], 1, null));
            }
            // The other boundary nodes near the border move with it
            int[] borderIds = moves.Keys.Where(otherNormals.ContainsKey).ToArray();
            double range = 3 * thickness;
            foreach (int nodeId in otherNormals.Keys.Where(id => borderIds.Length > 0 && !moves.ContainsKey(id)))
            {
                double[] coor = nodes[nodeId];
                int nearestId = borderIds.OrderBy(id => Distance(coor, nodes[id])).First();
                double weight = 1 - Distance(coor, nodes[nearestId]) / range;
                if (weight > 0) nodes[nodeId] = Add(coor, moves[nearestId], weight, null);
            }
            // Gmsh meshes the tetrahedra inside the copied faces and the other boundary faces, keeping their node ids
            string mshFileName = volFileName + ".msh";
            string inpOutFileName = volFileName + ".inp";
            string scriptFileName = volFileName + ".geo";
            int[][] innerFaces = faces.Select(face => face.Select(id => copyIds[id]).ToArray()).ToArray();
            int[][] outerFaces = otherFaces.Select(face => face.Select(id => copyIds.TryGetValue(id, out int copyId) ? copyId : id)
                                                               .ToArray()).ToArray();
            int[] surfaceNodeIds = innerFaces.Concat(outerFaces).SelectMany(face => face).Distinct().OrderBy(id => id).ToArray();
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("$MeshFormat\n2.2 0 8\n$EndMeshFormat\n$Nodes").AppendLine(surfaceNodeIds.Length.ToString());
            foreach (int nodeId in surfaceNodeIds) sb.AppendLine(nodeId + " " + ToText(nodes[nodeId]));
            sb.AppendLine("$EndNodes\n$Elements").AppendLine((innerFaces.Length + outerFaces.Length).ToString());
            for (int i = 0; i < innerFaces.Length + outerFaces.Length; i++)
            {
                int surface = i < innerFaces.Length ? 1 : 2;
                sb.AppendLine((i + 1) + " 2 2 " + surface + " " + surface + " " +
                              string.Join(" ", i < innerFaces.Length ? innerFaces[i] : outerFaces[i - innerFaces.Length]));
            }
            sb.AppendLine("$EndElements");
            File.WriteAllText(mshFileName, sb.ToString());
            double maxH = tetrahedra.Values.SelectMany(tetra => TetraFaces.Select(indices => Distance(nodes[tetra[indices[0]]],
                                                                                                     nodes[tetra[indices[1]]]))).Max();
            File.WriteAllText(scriptFileName,
                "Merge \"" + mshFileName + "\";\n" +
                "Surface Loop(1) = Surface{:};\nVolume(1) = {1};\n" +
                "Mesh.MeshSizeMax = " + maxH.ToString("R", CultureInfo.InvariantCulture) + ";\n" +
                "Mesh.Renumber = 0;\nMesh.SaveAll = 1;\n");
            RunGmsh("\"" + scriptFileName + "\" -3 -order 1 -format inp -o \"" + inpOutFileName + "\"");
            Dictionary<int, double[]> meshNodes = new Dictionary<int, double[]>();
            Dictionary<int, int[]> meshTetrahedra = new Dictionary<int, int[]>();
            ReadTetrahedra(inpOutFileName, meshNodes, meshTetrahedra);
            foreach (KeyValuePair<int, double[]> entry in meshNodes) if (!nodes.ContainsKey(entry.Key)) nodes.Add(entry.Key, entry.Value);
            // A prism joins each face to its copy
            List<int[]> cells = meshTetrahedra.Values.ToList();
            cells.AddRange(faces.Select(face => face.Concat(face.Select(id => copyIds[id])).ToArray()));
            int[] nodeIds = cells.SelectMany(cell => cell).Distinct().OrderBy(id => id).ToArray();
            Dictionary<int, int> pointNumbers = new Dictionary<int, int>();
            for (int i = 0; i < nodeIds.Length; i++) pointNumbers.Add(nodeIds[i], i + 1);
            sb.Clear();
            sb.AppendLine("mesh3d\ndimension\n3\nvolumeelements").AppendLine(cells.Count.ToString());
            foreach (int[] cell in cells) sb.AppendLine("1 " + cell.Length + " " + string.Join(" ", cell.Select(id => pointNumbers[id])));
            sb.AppendLine("points").AppendLine(nodeIds.Length.ToString());
            foreach (int nodeId in nodeIds) sb.AppendLine(ToText(nodes[nodeId]));
            File.WriteAllText(volFileName, sb.ToString());
            Console.WriteLine("Boundary layer: " + faces.Count + " prisms and " + meshTetrahedra.Count + " tetrahedra.");
        }
        // The nodes and the corner nodes of the tetrahedra of a CalculiX or gmsh .inp file; other volume elements are refused
        static void ReadTetrahedra(string inpFileName, Dictionary<int, double[]> nodes, Dictionary<int, int[]> tetrahedra)
        {
            string section = null;
            string previous = "";
            foreach (string text in File.ReadLines(inpFileName))
            {
                string line = previous + text.Trim();
                previous = "";
                if (line.StartsWith("*"))
                {
                    string upper = line.Replace(" ", "").ToUpperInvariant();
                    string type = upper.StartsWith("*ELEMENT") && upper.Contains("TYPE=") ? upper.Split(new[] { "TYPE=" }, 2, StringSplitOptions.None)[1]
                                                                                                .Split(',')[0] : null;
                    if (type != null && type.StartsWith("C3D") && type != "C3D4" && type != "C3D10")
                        throw new Exception("A boundary layer is grown into tetrahedra only by the gmsh stand-in of NetGen: the part has " +
                                            type + " elements.");
                    section = upper.StartsWith("*NODE") ? "NODE" : type == "C3D4" || type == "C3D10" ? "TETRA" : null;
                    continue;
                }
                if (section == null || line.Length == 0) continue;
                if (line.EndsWith(","))
                {
                    previous = line;
                    continue;
                }
                string[] values = line.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(value => value.Trim()).ToArray();
                if (section == "NODE") nodes[int.Parse(values[0])] = values.Skip(1).Take(3).Select(Parse).ToArray();
                else tetrahedra[int.Parse(values[0])] = values.Skip(1).Take(4).Select(int.Parse).ToArray();
            }
        }
        // The unit normals of the nodes, the mean of the normals of their faces weighted by the areas
        static Dictionary<int, double[]> GetNodeNormals(List<int[]> faces, Dictionary<int, double[]> nodes)
        {
            Dictionary<int, double[]> normals = new Dictionary<int, double[]>();
            foreach (int[] face in faces)
            {
                double[] normal = Cross(Subtract(nodes[face[1]], nodes[face[0]]), Subtract(nodes[face[2]], nodes[face[0]]));
                foreach (int nodeId in face)
                {
                    if (!normals.TryGetValue(nodeId, out double[] sum)) normals.Add(nodeId, sum = new double[3]);
                    for (int i = 0; i < 3; i++) sum[i] += normal[i];
                }
            }
            return normals.ToDictionary(entry => entry.Key, entry => Normalize(entry.Value));
        }
        static string FaceKey(IEnumerable<int> face)
        {
            return string.Join(" ", face.OrderBy(id => id));
        }
    }
}
