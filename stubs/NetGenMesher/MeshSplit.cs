// Stand-in for the part mesh split of the NetGen program (NetGenMesher.exe), done with the OpenCASCADE kernel of Debian's
// libgmsh (through stubs/GmshCommon) and gmsh's tetrahedra:
//   MESH_SPLIT "mesh.inp" "mesh.vol" "splitter" offset maxH minH hausdorff exact
// NetGen cuts the existing tetrahedra; gmsh cannot, so the part is meshed again in pieces. The boundary of the tetrahedra of
// the CalculiX mesh (C3D4 or C3D10: their corner nodes) becomes a solid: each plane piece of it (the connected boundary
// triangles in one plane) a plane face bounded by the polylines of its borders, whose points in a straight row are left
// out. The splitter triangles (nine coordinates a line), moved by the offset along the normals at their points, become faces
// the same way; with exact each triangle is a face of its own, the edges of the cut are one segment each and the cut
// triangles no boundary of the solid crosses are meshed as the one triangle they are (gmsh's transfinite surfaces). The
// solid is fragmented by the splitter faces, whose pieces outside it are left out, written to "mesh.vol.brep" and meshed
// as MESH_SOLID meshes: the tetrahedra carry the number of their piece in the .vol file. The element size is the mean edge
// length of the part's tetrahedra within maxH and minH. The faces lie on the splitter triangles, so the cut is at the
// offset from the splitter exactly: the Hausdorff distance to it, which NetGen keeps within hausdorff, is not used.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using GmshCommon;

namespace NetGenMesher
{
    static partial class Program
    {
        static void SplitPartMesh(string inpFileName, string volFileName, string splitterFileName, double offset, double maxH,
                                  double minH, bool exact)
        {
            Dictionary<int, double[]> nodes;
            List<int[]> tetrahedra;
            ReadTetrahedra(inpFileName, out nodes, out tetrahedra);
            if (tetrahedra.Count == 0) throw new Exception("The mesh file " + inpFileName + " holds no tetrahedra.");
            List<int[]> boundary = GetBoundaryTriangles(nodes, tetrahedra);
            double[] min = Enumerable.Range(0, 3).Select(i => nodes.Values.Min(c => c[i])).ToArray();
            double[] max = Enumerable.Range(0, 3).Select(i => nodes.Values.Max(c => c[i])).ToArray();
            double tolerance = 1e-6 * Distance(min, max);
            // The splitter points by their coordinates, moved along the normals at them
            Dictionary<int, double[]> splitterPoints = new Dictionary<int, double[]>();
            List<int[]> splitter = ReadSplitter(splitterFileName, splitterPoints);
            Dictionary<int, double[]> normals = splitterPoints.Keys.ToDictionary(id => id, id => new double[3]);
            foreach (int[] triangle in splitter)
            {
                double[] normal = TriangleNormal(splitterPoints, triangle);
                foreach (int id in triangle) normals[id] = Add(normals[id], normal, 1, null);
            }
            foreach (int id in splitterPoints.Keys.ToArray())
                splitterPoints[id] = Add(splitterPoints[id], Normalize(normals[id]), offset, null);
            //
            string brepFileName = volFileName + ".brep";
            string transfiniteFileName = volFileName + ".transfinite";
            Gmsh.Initialize();
            try
            {
                Gmsh.Option.SetNumber("General.Terminal", 0);
                Gmsh.Clear();
                int shell = Gmsh.Model.OCC.AddSurfaceLoop(AddFaces(nodes, boundary, true, tolerance));
                int volume = Gmsh.Model.OCC.AddVolume(new int[] { shell });
                int[] splitterFaces = AddFaces(splitterPoints, splitter, !exact, tolerance);
                Gmsh.Model.OCC.Fragment(DimTags(3, new int[] { volume }), DimTags(2, splitterFaces), out _, out _);
                RemoveFree(2);
                RemoveFree(1);
                RemoveFree(0);
                int numOfPieces = Entities(3).Length;
                Save(brepFileName);
                Console.WriteLine("Split: the part is cut into " + numOfPieces + " pieces.");
                // The faces of the cut lie between two pieces: their edges are one segment, a whole splitter triangle is one triangle
                List<string> lines = new List<string>();
                if (exact)
                {
                    Load(brepFileName);
                    foreach (Tuple<int, int> face in Entities(2))
                    {
                        Gmsh.Model.GetAdjacencies(2, face.Item2, out int[] upward, out int[] downward);
                        if (upward.Length < 2) continue;
                        if (downward.Length == 3 && IsTriangle(face.Item2, splitterPoints, splitter, tolerance))
                            lines.Add("face " + face.Item2 + " 3 cut");
                        lines.AddRange(downward.Select(edge => "edge " + Math.Abs(edge) + " 1 cut"));
                    }
                }
                File.WriteAllLines(transfiniteFileName, lines.Distinct());
            }
            finally
            {
                Gmsh.Finalize();
            }
            // The pieces are meshed as the solids of a compound
            double size = tetrahedra.SelectMany(t => new int[][] { new[] { t[0], t[1] }, new[] { t[0], t[2] }, new[] { t[0], t[3] },
                                                                   new[] { t[1], t[2] }, new[] { t[1], t[3] }, new[] { t[2], t[3] } })
                                    .Average(edge => Distance(nodes[edge[0]], nodes[edge[1]]));
            size = Math.Max(Math.Min(size, maxH), minH);
            Mesh(brepFileName, volFileName, size, 3, new string[] { "0", transfiniteFileName, minH.ToString("R", CultureInfo.InvariantCulture),
                                                                    "0", "1", "0", "-", "2", "1" });
        }
        // The nodes and the corner nodes of the C3D4 and C3D10 elements of the CalculiX mesh
        static void ReadTetrahedra(string inpFileName, out Dictionary<int, double[]> nodes, out List<int[]> tetrahedra)
        {
            nodes = new Dictionary<int, double[]>();
            tetrahedra = new List<int[]>();
            string section = null;
            foreach (string line in File.ReadLines(inpFileName))
            {
                if (line.StartsWith("*"))
                {
                    string upper = line.ToUpperInvariant().Replace(" ", "");
                    section = upper.StartsWith("*NODE") ? "NODE" :
                              upper.StartsWith("*ELEMENT") && (upper.Contains("TYPE=C3D4") || upper.Contains("TYPE=C3D10")) ? "TETRA" : null;
                    continue;
                }
                if (section == null || line.Trim().Length == 0) continue;
                string[] values = line.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(v => v.Trim()).ToArray();
                if (section == "NODE") nodes[int.Parse(values[0])] = values.Skip(1).Take(3).Select(Parse).ToArray();
                else tetrahedra.Add(values.Skip(1).Take(4).Select(int.Parse).ToArray());
            }
        }
        // The faces of the tetrahedra no other tetrahedron has, their normals pointing out of the tetrahedron
        static List<int[]> GetBoundaryTriangles(Dictionary<int, double[]> nodes, List<int[]> tetrahedra)
        {
            Dictionary<string, int[]> faces = new Dictionary<string, int[]>();
            HashSet<string> shared = new HashSet<string>();
            foreach (int[] t in tetrahedra)
            {
                foreach (int[] face in new int[][] { new[] { t[0], t[2], t[1], t[3] }, new[] { t[0], t[1], t[3], t[2] },
                                                     new[] { t[1], t[2], t[3], t[0] }, new[] { t[0], t[3], t[2], t[1] } })
                {
                    string key = string.Join(" ", face.Take(3).OrderBy(id => id));
                    if (faces.ContainsKey(key)) shared.Add(key);
                    else if (Dot(TriangleNormal(nodes, face), Subtract(nodes[face[3]], nodes[face[0]])) > 0)
                        faces.Add(key, new int[] { face[0], face[2], face[1] });
                    else faces.Add(key, face.Take(3).ToArray());
                }
            }
            return faces.Where(entry => !shared.Contains(entry.Key)).Select(entry => entry.Value).ToList();
        }
        // The triangles of the splitter file; a point is numbered once for the same coordinates
        static List<int[]> ReadSplitter(string splitterFileName, Dictionary<int, double[]> points)
        {
            Dictionary<string, int> pointIds = new Dictionary<string, int>();
            List<int[]> triangles = new List<int[]>();
            foreach (string line in File.ReadLines(splitterFileName).Where(l => l.Trim().Length > 0))
            {
                string[] values = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                int[] triangle = new int[3];
                for (int i = 0; i < 3; i++)
                {
                    string key = string.Join(" ", values.Skip(3 * i).Take(3));
                    if (!pointIds.TryGetValue(key, out triangle[i]))
                    {
                        triangle[i] = pointIds.Count + 1;
                        pointIds.Add(key, triangle[i]);
                        points.Add(triangle[i], values.Skip(3 * i).Take(3).Select(Parse).ToArray());
                    }
                }
                triangles.Add(triangle);
            }
            return triangles;
        }
        // The plane faces of the triangles: the connected triangles in one plane make a face when merged, else each triangle
        // is a face; the faces share the lines between the points of their borders not in a straight row
        static int[] AddFaces(Dictionary<int, double[]> points, List<int[]> triangles, bool merge, double tolerance)
        {
            Dictionary<string, List<int>> edgeTriangles = new Dictionary<string, List<int>>();
            for (int i = 0; i < triangles.Count; i++)
            {
                for (int k = 0; k < 3; k++)
                {
                    string key = EdgeKey(triangles[i][k], triangles[i][(k + 1) % 3]);
                    if (!edgeTriangles.ContainsKey(key)) edgeTriangles.Add(key, new List<int>());
                    edgeTriangles[key].Add(i);
                }
            }
            // The triangles of each face
            int[] groupIds = Enumerable.Repeat(-1, triangles.Count).ToArray();
            List<List<int>> groups = new List<List<int>>();
            for (int i = 0; i < triangles.Count; i++)
            {
                if (groupIds[i] >= 0) continue;
                List<int> group = new List<int>() { i };
                groupIds[i] = groups.Count;
                double[] normal = Normalize(TriangleNormal(points, triangles[i]));
                double[] origin = points[triangles[i][0]];
                for (int j = 0; j < group.Count && merge; j++)
                {
                    int[] triangle = triangles[group[j]];
                    for (int k = 0; k < 3; k++)
                    {
                        foreach (int next in edgeTriangles[EdgeKey(triangle[k], triangle[(k + 1) % 3])])
                        {
                            if (groupIds[next] >= 0 || Dot(Normalize(TriangleNormal(points, triangles[next])), normal) < 0 ||
                                triangles[next].Any(id => Math.Abs(Dot(Subtract(points[id], origin), normal)) > tolerance)) continue;
                            groupIds[next] = groups.Count;
                            group.Add(next);
                        }
                    }
                }
                groups.Add(group);
            }
            // The closed borders of each face: the edges of its triangles no other of its triangles has, in their direction
            List<List<int[]>> groupLoops = new List<List<int[]>>();
            Dictionary<int, HashSet<int>> neighbours = new Dictionary<int, HashSet<int>>();
            foreach (List<int> group in groups)
            {
                Dictionary<int, List<int>> next = new Dictionary<int, List<int>>();
                HashSet<string> directed = new HashSet<string>(group.SelectMany(i => Enumerable.Range(0, 3)
                    .Select(k => triangles[i][k] + " " + triangles[i][(k + 1) % 3])));
                foreach (int i in group)
                {
                    for (int k = 0; k < 3; k++)
                    {
                        int start = triangles[i][k];
                        int end = triangles[i][(k + 1) % 3];
                        if (directed.Contains(end + " " + start)) continue;
                        if (!next.ContainsKey(start)) next.Add(start, new List<int>());
                        next[start].Add(end);
                    }
                }
                List<int[]> loops = new List<int[]>();
                while (next.Count > 0)
                {
                    int first = next.Keys.First();
                    List<int> loop = new List<int>() { first };
                    while (true)
                    {
                        int current = loop[loop.Count - 1];
                        int following = next[current][0];
                        next[current].RemoveAt(0);
                        if (next[current].Count == 0) next.Remove(current);
                        if (following == first) break;
                        loop.Add(following);
                    }
                    loops.Add(loop.ToArray());
                    for (int k = 0; k < loop.Count; k++)
                    {
                        if (!neighbours.ContainsKey(loop[k])) neighbours.Add(loop[k], new HashSet<int>());
                        neighbours[loop[k]].Add(loop[(k + 1) % loop.Count]);
                        neighbours[loop[k]].Add(loop[(k + loop.Count - 1) % loop.Count]);
                    }
                }
                groupLoops.Add(loops);
            }
            // A point between two others in a straight row is left out of the lines
            HashSet<int> corners = new HashSet<int>(neighbours.Where(entry =>
            {
                if (entry.Value.Count != 2) return true;
                double[] a = Subtract(points[entry.Value.First()], points[entry.Key]);
                double[] b = Subtract(points[entry.Value.Last()], points[entry.Key]);
                return Math.Sqrt(Dot(Cross(a, b), Cross(a, b))) > 1e-9 * Math.Sqrt(Dot(a, a) * Dot(b, b));
            }).Select(entry => entry.Key));
            Dictionary<int, int> pointTags = new Dictionary<int, int>();
            Dictionary<string, int> lineTags = new Dictionary<string, int>();
            List<int> faceTags = new List<int>();
            for (int g = 0; g < groups.Count; g++)
            {
                double[] normal = TriangleNormal(points, triangles[groups[g][0]]);
                List<int> wireTags = new List<int>();
                // The outer border first, the holes after it
                foreach (int[] loop in groupLoops[g].OrderByDescending(loop => Dot(LoopArea(points, loop), normal)))
                {
                    int start = Array.FindIndex(loop, corners.Contains);
                    int[] ordered = loop.Skip(start).Concat(loop.Take(start + 1)).ToArray();
                    List<int> curveTags = new List<int>();
                    for (int k = 0; k < ordered.Length - 1;)
                    {
                        int end = k + 1;
                        while (!corners.Contains(ordered[end])) end++;
                        int[] chain = ordered.Skip(k).Take(end - k + 1).ToArray();
                        if (chain[0] > chain[chain.Length - 1]) chain = chain.Reverse().ToArray();
                        string key = string.Join(" ", chain);
                        if (!lineTags.ContainsKey(key))
                            lineTags.Add(key, Gmsh.Model.OCC.AddLine(AddPoint(points, pointTags, chain[0]),
                                                                     AddPoint(points, pointTags, chain[chain.Length - 1])));
                        curveTags.Add(lineTags[key]);
                        k = end;
                    }
                    wireTags.Add(Gmsh.Model.OCC.AddCurveLoop(curveTags.ToArray()));
                }
                faceTags.Add(Gmsh.Model.OCC.AddPlaneSurface(wireTags.ToArray()));
            }
            return faceTags.ToArray();
        }
        static int AddPoint(Dictionary<int, double[]> points, Dictionary<int, int> pointTags, int id)
        {
            if (!pointTags.ContainsKey(id)) pointTags.Add(id, Gmsh.Model.OCC.AddPoint(points[id][0], points[id][1], points[id][2]));
            return pointTags[id];
        }
        static string EdgeKey(int id1, int id2)
        {
            return Math.Min(id1, id2) + " " + Math.Max(id1, id2);
        }
        // Twice the area of the triangle along its normal
        static double[] TriangleNormal(Dictionary<int, double[]> points, int[] triangle)
        {
            return Cross(Subtract(points[triangle[1]], points[triangle[0]]), Subtract(points[triangle[2]], points[triangle[0]]));
        }
        // Twice the area of the closed polyline along its normal
        static double[] LoopArea(Dictionary<int, double[]> points, int[] loop)
        {
            double[] area = new double[3];
            for (int k = 1; k < loop.Length - 1; k++) area = Add(area, TriangleNormal(points, new int[] { loop[0], loop[k], loop[k + 1] }), 1, null);
            return area;
        }
        // The face is one of the splitter triangles: their areas and centers are the same
        static bool IsTriangle(int faceTag, Dictionary<int, double[]> points, List<int[]> triangles, double tolerance)
        {
            Gmsh.Model.OCC.GetMass(2, faceTag, out double area);
            double[] center = CenterOfMass(2, new int[] { faceTag });
            return triangles.Any(triangle =>
            {
                double[] normal = TriangleNormal(points, triangle);
                double[] centroid = Scale(Add(Add(points[triangle[0]], points[triangle[1]], 1, null), points[triangle[2]], 1, null), 1.0 / 3);
                return Math.Abs(Math.Sqrt(Dot(normal, normal)) / 2 - area) < 1e-6 * area && Distance(centroid, center) < tolerance;
            });
        }
    }
}
