/*
 * Finds pairs of faces on different parts of the mesh that lie close together and face each other,
 * groups them into master and slave items, and turns chosen items into surfaces with ties or
 * contact pairs. SearchContactPairs first builds one record per visualization face: its triangles,
 * their centroids and unit normals, the face area, and a bounding box grown by the search
 * distance. The boxes prune face pairs before the slower cell-by-cell test. Grouping by parts, by
 * connected faces or by single pair then shapes the items. AddSearchedContactPairsCommand adds
 * each item as surfaces plus a tie or contact pair through model item commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CaeGlobals;
using CaeMesh;
using CaeMesh.ContactSearchNamespace;
using CaeModel;

namespace PrePoMax
{
    public partial class Controller
    {
        // A face of the visualization of a mesh part with its cells as triangles
        private class ContactSearchFace
        {
            /// <summary>
            /// Made from the face index, the surface type and the part id by FeMesh.GetGeometryId;
            /// surfaces are later built from these ids.
            /// </summary>
            public int GeometryId;
            public BasePart Part;
            public bool IsShell;
            /// <summary>
            /// Sum of the triangle areas; it decides which face of a pair is master.
            /// </summary>
            public double Area;
            /// <summary>
            /// Each cell as one triangle, or as two for a four-corner cell; each triangle holds
            /// three coordinate arrays.
            /// </summary>
            public double[][][] Triangles;
            /// <summary>
            /// One centroid per triangle, in the same order as Triangles; only these points are
            /// measured against the other face.
            /// </summary>
            public double[][] Centroids;
            /// <summary>
            /// Unit normal per triangle, following its corner order, or a zero vector for a
            /// degenerate triangle.
            /// </summary>
            public double[][] Normals;
            /// <summary>
            /// Bounding box corners already grown by the search distance on each side, so two boxes
            /// can overlap although the faces are up to twice the distance apart.
            /// </summary>
            public double[] Min;
            public double[] Max;
        }


        #region Contact search  ####################################################################################################

        // Two faces of different parts touch when a cell of one lies within the distance of a cell of the other and
        // their normals face each other within the angle (either way on a shell). The larger face of a touching pair
        // is its master
        public List<MasterSlaveItem> SearchContactPairs(double distance, double angleDeg, GeometryFilterEnum filter,
                                                        GroupContactPairsByEnum groupBy, bool tryToResolve)
        {
            FeMesh mesh = GetModelMesh(false);
            List<ContactSearchFace> faces = GetContactSearchFaces(mesh, filter, distance);
            // Cosine of the largest allowed angle between facing normals; e.g. 30 degrees gives
            // about 0.866.
            double minCos = Math.Cos(angleDeg * Math.PI / 180);
            List<Tuple<ContactSearchFace, ContactSearchFace>> pairs = new List<Tuple<ContactSearchFace, ContactSearchFace>>();
            for (int i = 0; i < faces.Count; i++)
            {
                // Each unordered pair is tested once because j starts after i.
                for (int j = i + 1; j < faces.Count; j++)
                {
                    ContactSearchFace a = faces[i];
                    ContactSearchFace b = faces[j];
                    // Faces of the same part never pair; the box test is a cheap filter before the
                    // cell test.
                    if (a.Part == b.Part || !BoxesOverlap(a, b)) continue;
                    // The test only measures centroids of its first face against triangles of its
                    // second, so it runs both ways; a small face lying within a large one may only
                    // be found from its own side.
                    if (!AreFacesTouching(a, b, distance, minCos) && !AreFacesTouching(b, a, distance, minCos)) continue;
                    // The larger area becomes Item1, the master; on equal areas the earlier face
                    // stays master.
                    pairs.Add(a.Area >= b.Area ? Tuple.Create(a, b) : Tuple.Create(b, a));
                }
            }
            //
            List<MasterSlaveItem> items = new List<MasterSlaveItem>();
            if (groupBy == GroupContactPairsByEnum.ByParts)
            {
                // The key sorts the two part names, so pairs of A to B and of B to A fall into one
                // group.
                foreach (var group in pairs.GroupBy(pair => string.Join("|", new[] { pair.Item1.Part.Name, pair.Item2.Part.Name }
                                                                         .OrderBy(name => name))))
                {
                    List<ContactSearchFace> groupFaces = group.SelectMany(pair => new[] { pair.Item1, pair.Item2 }).Distinct().ToList();
                    // The part whose faces in the group have the largest total area is master, and
                    // all its grouped faces go to the master side; on a tie the part met first
                    // wins because the ordering is stable.
                    BasePart masterPart = groupFaces.GroupBy(face => face.Part)
                                                    .OrderByDescending(partFaces => partFaces.Sum(face => face.Area)).First().Key;
                    items.Add(CreateMasterSlaveItem(groupFaces.Where(face => face.Part == masterPart),
                                                    groupFaces.Where(face => face.Part != masterPart), false));
                }
            }
            else if (groupBy == GroupContactPairsByEnum.ByContactGraph)
            {
                // The faces joined by touching pairs make one group; a face that is master and slave in it leaves the
                // group unresolved when the sides are to be resolved, else it stays a master
                Dictionary<ContactSearchFace, ContactSearchFace> parent = new Dictionary<ContactSearchFace, ContactSearchFace>();
                // Declared before it is assigned so the lambda can call itself; each find also
                // points the visited faces straight at the root.
                Func<ContactSearchFace, ContactSearchFace> find = null;
                find = face => parent[face] == face ? face : (parent[face] = find(parent[face]));
                foreach (var pair in pairs)
                {
                    if (!parent.ContainsKey(pair.Item1)) parent[pair.Item1] = pair.Item1;
                    if (!parent.ContainsKey(pair.Item2)) parent[pair.Item2] = pair.Item2;
                    // Joins the two sets by hanging the root of the master's set under the root of
                    // the slave's.
                    parent[find(pair.Item1)] = find(pair.Item2);
                }
                // After all unions every pair of one connected set shares a root, so grouping by
                // the root of Item1 yields one group per set.
                foreach (var group in pairs.GroupBy(pair => find(pair.Item1)))
                {
                    HashSet<ContactSearchFace> masters = new HashSet<ContactSearchFace>(group.Select(pair => pair.Item1));
                    HashSet<ContactSearchFace> slaves = new HashSet<ContactSearchFace>(group.Select(pair => pair.Item2));
                    // A face that is master in one pair and slave in another makes the sides
                    // ambiguous; e.g. A (area 10) to B (5) and B to C (2) give masters {A, B} and
                    // slaves {B, C}, which conflict on B.
                    bool conflict = slaves.Overlaps(masters);
                    // Resolving puts all faces of the group into an unresolved item with no
                    // slaves; otherwise B stays a master and only C is a slave in the example.
                    if (conflict && tryToResolve)
                        items.Add(CreateMasterSlaveItem(masters.Union(slaves), new ContactSearchFace[0], true));
                    else
                        items.Add(CreateMasterSlaveItem(masters, slaves.Where(face => !masters.Contains(face)), false));
                }
            }
            else
            {
                // Without grouping, every touching pair becomes its own item.
                foreach (var pair in pairs) items.Add(CreateMasterSlaveItem(new[] { pair.Item1 }, new[] { pair.Item2 }, false));
            }
            // Items are sorted by name, ignoring case.
            return items.OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }
        // Adds a tie or a contact pair with its master and slave surfaces for each found pair, or a surface of its faces
        // for an unresolved one; the names of the added ties, contact pairs and surfaces are returned
        public string[] AddSearchedContactPairsCommand(List<MasterSlaveItem> masterSlaveItems, bool tie, bool adjust,
                                                       double distance, string surfaceInteractionName, ContactPairMethod method)
        {
            FeMesh mesh = GetModelMesh(false);
            List<string> addedNames = new List<string>();
            bool twoD = _model.Properties.ModelSpace.IsTwoD();
            foreach (MasterSlaveItem item in masterSlaveItems)
            {
                // An unresolved item becomes only a surface of all its faces, under the item name,
                // with no tie or contact pair.
                if (item.Unresolved)
                {
                    addedNames.Add(AddSearchedSurface(mesh, item.Name, item.MasterGeometryIds));
                    continue;
                }
                // Master and slave surfaces get suffixed names; for a resolved item only the tie
                // or contact pair name goes into the returned list.
                string masterName = AddSearchedSurface(mesh, item.Name + "_Master", item.MasterGeometryIds);
                string slaveName = AddSearchedSurface(mesh, item.Name + "_Slave", item.SlaveGeometryIds);
                if (tie)
                {
                    // Ties and contact pairs draw unique names from their own collections, so a
                    // tie and a contact pair may share a name.
                    string name = GetNewModelItemName(_model.Constraints.Keys, item.Name);
                    Tie tieConstraint = new Tie(name, masterName, RegionTypeEnum.SurfaceName, slaveName,
                                                RegionTypeEnum.SurfaceName, twoD);
                    // The search distance becomes the tie position tolerance as a plain number.
                    tieConstraint.PositionTolerance = new EquationContainer(typeof(StringDoubleConverter), distance, null, false);
                    tieConstraint.Adjust = adjust;
                    AddModelItemCommand("constraints", null, tieConstraint, false);
                    addedNames.Add(name);
                }
                else
                {
                    string name = GetNewModelItemName(_model.ContactPairs.Keys, item.Name);
                    ContactPair contactPair = new ContactPair(name, surfaceInteractionName, masterName,
                                                              RegionTypeEnum.SurfaceName, slaveName, RegionTypeEnum.SurfaceName);
                    contactPair.Method = method;
                    contactPair.Adjust = adjust;
                    // For contact pairs the same distance is the adjustment size.
                    contactPair.AdjustmentSize = distance;
                    AddModelItemCommand("contact_pairs", null, contactPair, false);
                    addedNames.Add(name);
                }
            }
            return addedNames.ToArray();
        }
        /// <summary>
        /// Builds a surface from face geometry ids. Its name must not clash with any surface, node
        /// set, element set or part of the mesh. The mesh derives the face ids from the sorted
        /// geometry ids.
        /// </summary>
        private string AddSearchedSurface(FeMesh mesh, string name, HashSet<int> geometryIds)
        {
            int[] ids = geometryIds.OrderBy(id => id).ToArray();
            FeSurface surface = new FeSurface(GetNewModelItemName(mesh.Surfaces.Keys.Concat(mesh.NodeSets.Keys)
                                                                  .Concat(mesh.ElementSets.Keys).Concat(mesh.Parts.Keys), name));
            surface.CreatedFrom = FeSurfaceCreatedFrom.Faces;
            surface.CreationIds = ids;
            surface.FaceIds = mesh.GetIdsFromGeometryIds(ids, vtkSelectItem.Surface, false);
            AddModelItemCommand("surfaces", null, surface, false);
            return surface.Name;
        }
        /// <summary>
        /// Returns the name itself when it is free, else the first free name with a dash and a
        /// counter, compared ignoring case; e.g. with 'Tie' and 'tie-1' taken it returns 'Tie-2'.
        /// </summary>
        private static string GetNewModelItemName(IEnumerable<string> existingNames, string name)
        {
            HashSet<string> names = new HashSet<string>(existingNames, StringComparer.OrdinalIgnoreCase);
            if (!names.Contains(name)) return name;
            int count = 1;
            while (names.Contains(name + "-" + count)) count++;
            return name + "-" + count;
        }
        private static MasterSlaveItem CreateMasterSlaveItem(IEnumerable<ContactSearchFace> masterFaces,
                                                             IEnumerable<ContactSearchFace> slaveFaces, bool unresolved)
        {
            ContactSearchFace[] masters = masterFaces.ToArray();
            ContactSearchFace[] slaves = slaveFaces.ToArray();
            // Distinct part names, sorted and joined with underscores; e.g. master faces on part B
            // and slave faces on parts C and A give 'B_to_A_C'.
            Func<ContactSearchFace[], string> partNames = faces => string.Join("_", faces.Select(face => face.Part.Name).Distinct()
                                                                                    .OrderBy(name => name));
            // An unresolved item holds all its faces as masters, so its name lists only those
            // parts.
            string name = unresolved ? partNames(masters) : partNames(masters) + "_to_" + partNames(slaves);
            return new MasterSlaveItem(name, new HashSet<int>(masters.Select(face => face.GeometryId)),
                                       new HashSet<int>(slaves.Select(face => face.GeometryId)), unresolved);
        }
        /// <summary>
        /// Makes one record per face of each eligible part's visualization. It skips parts without
        /// face data, hidden parts when Visible is set, and shells without the Shell flag. It also
        /// skips anything that is not a shell unless it is a solid and the Solid flag is set.
        /// </summary>
        private static List<ContactSearchFace> GetContactSearchFaces(FeMesh mesh, GeometryFilterEnum filter, double distance)
        {
            List<ContactSearchFace> faces = new List<ContactSearchFace>();
            foreach (BasePart part in mesh.Parts.Values)
            {
                VisualizationData visualization = part.Visualization;
                if (visualization == null || visualization.CellIdsByFace == null) continue;
                if (filter.HasFlag(GeometryFilterEnum.Visible) && !part.Visible) continue;
                bool isShell = part.PartType == PartType.Shell;
                if (isShell && !filter.HasFlag(GeometryFilterEnum.Shell)) continue;
                if (!isShell && (part.PartType != PartType.Solid || !filter.HasFlag(GeometryFilterEnum.Solid))) continue;
                // The surface type enters the geometry id, so shell faces are addressed as their
                // front surface.
                GeometryType type = isShell ? GeometryType.ShellFrontSurface : GeometryType.SolidSurface;
                for (int faceId = 0; faceId < visualization.CellIdsByFace.Length; faceId++)
                {
                    List<double[][]> triangles = new List<double[][]>();
                    foreach (int cellId in visualization.CellIdsByFace[faceId])
                    {
                        int[] cell = visualization.Cells[cellId];
                        // Cells of four or eight nodes are taken as quads on their first four
                        // nodes and any other cell as a triangle on its first three, so midside
                        // nodes are ignored.
                        int numOfCorners = cell.Length == 4 || cell.Length == 8 ? 4 : 3;
                        double[][] corners = cell.Take(numOfCorners).Select(nodeId => mesh.Nodes[nodeId].Coor).ToArray();
                        triangles.Add(new[] { corners[0], corners[1], corners[2] });
                        // A quad splits along its 0-2 diagonal into two triangles.
                        if (numOfCorners == 4) triangles.Add(new[] { corners[0], corners[2], corners[3] });
                    }
                    // Faces without cells are dropped, which also keeps Min and Max from running
                    // on an empty set.
                    if (triangles.Count == 0) continue;
                    ContactSearchFace face = new ContactSearchFace()
                    {
                        GeometryId = FeMesh.GetGeometryId(faceId, (int)type, part.PartId),
                        Part = part,
                        IsShell = isShell,
                        Triangles = triangles.ToArray(),
                        Centroids = triangles.Select(t => new[] { (t[0][0] + t[1][0] + t[2][0]) / 3, (t[0][1] + t[1][1] + t[2][1]) / 3,
                                                                  (t[0][2] + t[1][2] + t[2][2]) / 3 }).ToArray(),
                        Normals = triangles.Select(GetTriangleNormal).ToArray()
                    };
                    face.Area = triangles.Sum(t => GetTriangleArea(t));
                    // Box over all triangle corners, grown by the distance on each axis; e.g.
                    // corners at x 0 to 10 with distance 0.5 give -0.5 to 10.5.
                    face.Min = Enumerable.Range(0, 3).Select(i => triangles.SelectMany(t => t).Min(p => p[i]) - distance).ToArray();
                    face.Max = Enumerable.Range(0, 3).Select(i => triangles.SelectMany(t => t).Max(p => p[i]) + distance).ToArray();
                    faces.Add(face);
                }
            }
            return faces;
        }
        /// <summary>
        /// Boxes overlap unless they are apart on some axis; boxes that just touch count as
        /// overlapping.
        /// </summary>
        private static bool BoxesOverlap(ContactSearchFace a, ContactSearchFace b)
        {
            for (int i = 0; i < 3; i++)
            {
                if (a.Max[i] < b.Min[i] || b.Max[i] < a.Min[i]) return false;
            }
            return true;
        }
        private static bool AreFacesTouching(ContactSearchFace a, ContactSearchFace b, double distance, double minCos)
        {
            // A shell has no fixed outer side, so the normal test accepts both orientations when
            // either face is a shell.
            bool eitherWay = a.IsShell || b.IsShell;
            for (int i = 0; i < a.Centroids.Length; i++)
            {
                for (int j = 0; j < b.Triangles.Length; j++)
                {
                    // Negated dot product, so exactly opposite normals give 1 and parallel ones
                    // give -1; e.g. (0,0,1) against (0,0,-1) gives 1 and passes any angle limit.
                    double cos = -(a.Normals[i][0] * b.Normals[j][0] + a.Normals[i][1] * b.Normals[j][1] +
                                   a.Normals[i][2] * b.Normals[j][2]);
                    // For shells, parallel normals also give 1 after the absolute value.
                    if (eitherWay) cos = Math.Abs(cos);
                    if (cos < minCos) continue;
                    // The first centroid of face a that lies within the distance of a facing
                    // triangle of b settles it; in the worst case every centroid is tested against
                    // every triangle.
                    if (CaeGlobals.Geometry.PointToTriangleDistance(a.Centroids[i], b.Triangles[j]) <= distance) return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Normal from the cross product of the edges leaving the first corner, so its direction
        /// follows the corner order; a zero-length result is returned as it is instead of being
        /// divided by zero.
        /// </summary>
        private static double[] GetTriangleNormal(double[][] t)
        {
            double[] u = { t[1][0] - t[0][0], t[1][1] - t[0][1], t[1][2] - t[0][2] };
            double[] v = { t[2][0] - t[0][0], t[2][1] - t[0][1], t[2][2] - t[0][2] };
            double[] n = { u[1] * v[2] - u[2] * v[1], u[2] * v[0] - u[0] * v[2], u[0] * v[1] - u[1] * v[0] };
            double length = Math.Sqrt(n[0] * n[0] + n[1] * n[1] + n[2] * n[2]);
            return length == 0 ? n : new[] { n[0] / length, n[1] / length, n[2] / length };
        }
        /// <summary>
        /// Half the length of the edge cross product; e.g. corners (0,0,0), (1,0,0) and (0,1,0)
        /// give the cross product (0,0,1) and an area of 0.5.
        /// </summary>
        private static double GetTriangleArea(double[][] t)
        {
            double[] u = { t[1][0] - t[0][0], t[1][1] - t[0][1], t[1][2] - t[0][2] };
            double[] v = { t[2][0] - t[0][0], t[2][1] - t[0][1], t[2][2] - t[0][2] };
            double[] n = { u[1] * v[2] - u[2] * v[1], u[2] * v[0] - u[0] * v[2], u[0] * v[1] - u[1] * v[0] };
            return Math.Sqrt(n[0] * n[0] + n[1] * n[1] + n[2] * n[2]) / 2;
        }

        #endregion  ################################################################################################################
    }
}
