/*
 * Builds diagnostic node sets, element sets and extra parts that show a QuadWild run on an
 * existing surface part, reading side files that share the run's trace prefix (.obj, .rosy,
 * .feature, .patch, .corners, .cnodes). Add drives all generation: it copies the part's element
 * ids once and derives a mean edge length from them. That length then sizes the grids of
 * NodeLocator and TriangleLocator and the matching tolerances. Every generated name starts with
 * the part name followed by SetPrefix or PatchPartPrefix, which IsDebugItemName relies on to
 * recognise them later. A missing side file makes the related step add nothing.
 */
using CaeGlobals;
using CaeMesh;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace PrePoMax
{
    /// <summary>
    /// Adds optional, diagnostic-only geometry for a QuadWild mesh run.
    /// </summary>
    internal static class QuadWildDebugVisualization
    {
        /// <summary>
        /// Infix placed after the part name for the node, element and wire sets made here, e.g.
        /// part "Shell" gives "Shell_QW_valence_3".
        /// </summary>
        public const string SetPrefix = "_QW_";
        /// <summary>
        /// Infix for per-patch element sets and parts; the number after it is the patch's 1-based
        /// rank in ordinal order of patch keys.
        /// </summary>
        public const string PatchPartPrefix = "_patch_";

        /// <summary>
        /// Runs the visualization steps in a fixed order against the part named partName. When
        /// triangularPreview is set, patch ids come from the .patch file and the quad-only valence
        /// and sheet sets are skipped; otherwise elementIdMaterialName supplies the patch ids.
        /// </summary>
        public static void Add(FeMesh mesh, string partName, string tracePrefix, bool triangularPreview,
                               FileInOut.Output.QuadWildInputFileInfo inputInfo,
                               Dictionary<int, string> elementIdMaterialName, Action<string> writeOutput)
        {
            // A missing part is ignored silently, so callers need not check first.
            if (!mesh.Parts.TryGetValue(partName, out BasePart part)) return;

            var createdNames = new List<string>();
            // Copied into an array up front; every step uses this same list, including the
            // elements later placed in patch parts.
            int[] elementIds = part.Labels.ToArray();
            // Computed before the wire parts add beam elements, so it reflects only this part's
            // surface elements.
            double edgeLength = GetMeanEdgeLength(mesh, elementIds);

            // Valence sets require a pure quad patch.
            if (!triangularPreview) AddValenceNodeSets(mesh, part, elementIds, createdNames);
            AddPositionNodeSets(mesh, part, tracePrefix, inputInfo, edgeLength, createdNames);
            // Sheets need a split mesh (seam edges reported by the input writer) and are skipped
            // for triangle previews.
            if (inputInfo != null && inputInfo.SeamEdgeCount > 0 && !triangularPreview)
                AddSheetElementSets(mesh, part, elementIds, tracePrefix, edgeLength, createdNames);
            // Cross-field files belong to the remesh stage, so a trailing "_p0" is dropped:
            // "job_rem_p0" reads "job_rem.obj" and "job_rem.rosy", while the features use the full
            // prefix.
            string remeshPrefix = tracePrefix.EndsWith("_p0") ? tracePrefix.Substring(0, tracePrefix.Length - 3) : tracePrefix;
            AddCrossFieldWirePart(mesh, partName, remeshPrefix + ".obj", remeshPrefix + ".rosy", createdNames);
            AddFeatureWirePart(mesh, partName, tracePrefix + ".obj", tracePrefix + ".feature", createdNames);
            int patchCount = AddPatchParts(mesh, partName, elementIds, tracePrefix, triangularPreview,
                                           elementIdMaterialName, createdNames);
            // Wire parts add nodes and elements with ids above the previous maximum, so the mesh's
            // stored maxima are refreshed after all steps.
            mesh.UpdateMaxNodeAndElementIds();
            // The patch count is reported even when it is 0 or 1 and no patch parts were made.
            writeOutput?.Invoke("QuadWild debug visualization: " + patchCount + " patch/es" +
                                (createdNames.Count > 0 ? "; " + string.Join(", ", createdNames) : "") + ".");
        }

        /// <summary>
        /// True for names this class generates for partName, so such items can be found later; the
        /// comparison is ordinal and case sensitive.
        /// </summary>
        public static bool IsDebugItemName(string name, string partName)
        {
            return name.StartsWith(partName + SetPrefix, StringComparison.Ordinal) ||
                   name.StartsWith(partName + PatchPartPrefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// Groups the part's elements by patch key and turns every group except the first into its
        /// own part. Returns the number of distinct patches found among the part's elements.
        /// </summary>
        private static int AddPatchParts(FeMesh mesh, string partName, int[] elementIds,
                                         string tracePrefix, bool triangularPreview,
                                         Dictionary<int, string> elementIdMaterialName,
                                         List<string> created)
        {
            var patchByLocalId = new Dictionary<int, string>();

            if (triangularPreview)
            {
                // In a triangular preview, the .patch file lists one patch number per element
                // after a leading token. Token i is stored for element id i, padded to six digits
                // so ordinal sorting matches numeric order, e.g. "3" and "12" become "000003" and
                // "000012".
                string patchFile = tracePrefix + ".patch";
                if (!File.Exists(patchFile)) return 0;
                string[] tokens = File.ReadAllText(patchFile).Split(new char[] { ' ', '\t', '\n', '\r' },
                                                                    StringSplitOptions.RemoveEmptyEntries);
                for (int i = 1; i < tokens.Length; i++) patchByLocalId[i] = tokens[i].PadLeft(6, '0');
            }
            else if (elementIdMaterialName != null)
            {
                // Otherwise the caller's element-to-material map is taken as the patch assignment.
                foreach (var item in elementIdMaterialName) patchByLocalId[item.Key] = item.Value;
            }

            var groups = new Dictionary<string, List<int>>();
            foreach (int localId in elementIds)
            {
                // Elements without a patch key stay in the original part.
                if (!patchByLocalId.TryGetValue(localId, out string patch)) continue;
                if (!groups.TryGetValue(patch, out List<int> ids)) { ids = new List<int>(); groups.Add(patch, ids); }
                ids.Add(localId);
            }
            // With zero or one patch there is nothing to split; the count is still returned.
            if (groups.Count < 2) return groups.Count;

            // Sorting makes numbering repeatable. The first key gets no set, so its elements stay
            // in the source part and numbering starts at 2.
            string[] patchNames = groups.Keys.OrderBy(key => key, StringComparer.Ordinal).ToArray();
            // At least three digits, more for large counts: 12 patches give "_patch_002" to
            // "_patch_012", and 1500 patches give four digits.
            int digits = Math.Max(3, patchNames.Length.ToString(CultureInfo.InvariantCulture).Length);
            var setNames = new List<string>();
            for (int i = 1; i < patchNames.Length; i++)
            {
                string setName = partName + PatchPartPrefix +
                                 (i + 1).ToString(CultureInfo.InvariantCulture).PadLeft(digits, '0');
                mesh.ElementSets.Add(setName, new FeElementSet(setName, groups[patchNames[i]].ToArray(), false));
                setNames.Add(setName);
            }

            // Each set becomes a part; the code strips the first "From_".Length characters from
            // each new part name so it equals the set name.
            mesh.CreatePartsFromElementSets(setNames.ToArray(), out _, out BasePart[] debugParts);
            foreach (BasePart debugPart in debugParts)
                RenamePart(mesh, debugPart, debugPart.Name.Substring("From_".Length));
            return patchNames.Length;
        }

        /// <summary>
        /// Marks irregular interior vertices of a quad mesh. A node's valence is the number of
        /// element corners it occupies, and regular interior nodes have valence 4.
        /// </summary>
        private static void AddValenceNodeSets(FeMesh mesh, BasePart part, int[] elementIds, List<string> created)
        {
            var nodeValence = new Dictionary<int, int>();
            // Counts how many elements use each undirected edge; 2 means an ordinary interior edge
            // of a manifold surface.
            var edgeValence = new Dictionary<(int, int), int>();
            foreach (int id in elementIds)
            {
                int[] corners = GetCornerNodeIds(mesh.Elements[id]);
                if (corners == null) continue;
                for (int i = 0; i < corners.Length; i++)
                {
                    nodeValence.TryGetValue(corners[i], out int nodeCount);
                    nodeValence[corners[i]] = nodeCount + 1;
                    (int, int) edge = GetEdgeKey(corners[i], corners[(i + 1) % corners.Length]);
                    edgeValence.TryGetValue(edge, out int edgeCount);
                    edgeValence[edge] = edgeCount + 1;
                }
            }

            // Vertices on boundary/non-manifold edges and on feature edges are excluded.
            var sharpVertices = new HashSet<int>();
            foreach (var edge in edgeValence)
            {
                if (edge.Value == 2) continue;
                sharpVertices.Add(edge.Key.Item1);
                sharpVertices.Add(edge.Key.Item2);
            }
            if (part.Visualization.EdgeCells != null)
            {
                foreach (int[] edge in part.Visualization.EdgeCells)
                {
                    sharpVertices.Add(edge[0]);
                    sharpVertices.Add(edge[1]);
                }
            }

            var byValence = new Dictionary<string, List<int>>();
            foreach (var item in nodeValence)
            {
                // E.g. an interior node shared by three quads goes to "_valence_3"; valence 7 or
                // more is pooled under "_valence_6_or_more".
                if (item.Value == 4 || sharpVertices.Contains(item.Key)) continue;
                string key = part.Name + "_QW_valence_" + (item.Value < 6 ? item.Value.ToString() : "6_or_more");
                if (!byValence.TryGetValue(key, out List<int> ids)) { ids = new List<int>(); byValence.Add(key, ids); }
                ids.Add(item.Key);
            }
            // Sets are added in ordinal name order so the created list and the summary are stable.
            foreach (var item in byValence.OrderBy(item => item.Key, StringComparer.Ordinal))
                AddNodeSet(mesh, item.Key, item.Value, created);
        }

        /// <summary>
        /// Turns three lists of coordinates into node sets by snapping each coordinate to the
        /// nearest node of the part within a distance limit.
        /// </summary>
        private static void AddPositionNodeSets(FeMesh mesh, BasePart part, string tracePrefix,
                                                FileInOut.Output.QuadWildInputFileInfo inputInfo,
                                                double edgeLength, List<string> created)
        {
            // The grid cell equals the mean edge length, so a search radius of up to one edge
            // length scans one ring of neighbouring cells.
            var locator = new NodeLocator(mesh, part.NodeLabels, edgeLength);
            // Near-exact matching: a part diagonal of 100 gives a tolerance of 1e-4, and the 1e-30
            // floor keeps it positive for a degenerate box.
            double tolerance = 1e-6 * Math.Max(part.BoundingBox.GetDiagonal(), 1e-30);

            string constraintFile = tracePrefix.Substring(0, tracePrefix.Length - "_rem_p0".Length) + ".cnodes";
            var prescribed = new List<double[]>();
            // Constraint nodes are read only for remesh runs; e.g. prefix "job_rem_p0" reads
            // "job.cnodes".
            if (tracePrefix.EndsWith("_rem_p0") && File.Exists(constraintFile))
            {
                foreach (string line in File.ReadAllLines(constraintFile))
                {
                    string[] tokens = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    // Each data line starts with a count followed by that many x y z triples;
                    // lines starting with "#" or lacking one full triple are skipped.
                    if (tokens.Length < 4 || tokens[0].StartsWith("#") ||
                        !int.TryParse(tokens[0], out int constraintCount)) continue;
                    // The bound stops at the last complete triple. E.g. "2 0 0 0 1 0 0" yields
                    // (0,0,0) and (1,0,0), and a count larger than the triples present is cut
                    // short.
                    for (int i = 0; i < constraintCount && 3 * i + 3 < tokens.Length; i++)
                        prescribed.Add(new double[] { ParseDouble(tokens[3 * i + 1]),
                                                      ParseDouble(tokens[3 * i + 2]),
                                                      ParseDouble(tokens[3 * i + 3]) });
                }
            }
            AddNodeSet(mesh, part.Name + "_QW_prescribed_nodes", locator.Find(prescribed, tolerance), created);

            var patchCorners = new List<double[]>();
            List<double[]> objVertices = ReadObjVertices(tracePrefix + ".obj");
            string cornerFile = tracePrefix + ".corners";
            if (objVertices != null && File.Exists(cornerFile))
            {
                // The .corners file holds a patch count, then for each patch a corner count and
                // that many vertex indices into the trace .obj.
                int[] values = File.ReadAllText(cornerFile)
                    .Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(value => int.Parse(value, CultureInfo.InvariantCulture)).ToArray();
                // A set, so a corner shared by neighbouring patches is kept once.
                var cornerIds = new HashSet<int>();
                int pos = 1;
                for (int patch = 0; patch < values[0] && pos < values.Length; patch++)
                {
                    int count = values[pos++];
                    for (int i = 0; i < count && pos < values.Length; i++) cornerIds.Add(values[pos++]);
                }
                // Out-of-range indices are dropped rather than indexing past the vertex list.
                foreach (int id in cornerIds) if (id >= 0 && id < objVertices.Count) patchCorners.Add(objVertices[id]);
            }
            // Corners are matched within half an edge length, a much looser limit than the
            // prescribed nodes use.
            AddNodeSet(mesh, part.Name + "_QW_patch_corners", locator.Find(patchCorners, .5 * edgeLength), created);

            // Seam coordinates come from the input writer's split nodes. Null info or a null list
            // gives an empty list, which AddNodeSet then skips.
            var seams = inputInfo?.SplitNodeCoordinates?.ToList() ?? new List<double[]>();
            AddNodeSet(mesh, part.Name + "_QW_seam_nodes", locator.Find(seams, tolerance), created);
        }

        /// <summary>
        /// Assigns elements to sheets, one element set per connected component of the pre-remesh
        /// .obj, so separately split regions can be told apart.
        /// </summary>
        private static void AddSheetElementSets(FeMesh mesh, BasePart part, int[] elementIds,
                                                string tracePrefix, double edgeLength, List<string> created)
        {
            // Faces of the original OBJ that share a vertex form one sheet; each element
            // is assigned to the sheet of its nearest original face.
            if (!tracePrefix.EndsWith("_rem_p0")) return;
            string objFile = tracePrefix.Substring(0, tracePrefix.Length - "_rem_p0".Length) + ".obj";
            List<double[]> vertices = ReadObjVertices(objFile);
            List<int[]> faces = ReadObjFaces(objFile);
            if (vertices == null || faces == null || faces.Count == 0) return;

            // Union-find over faces: parent holds one link per face, and find follows links to the
            // root while compressing the path.
            var parent = Enumerable.Range(0, faces.Count).ToArray();
            Func<int, int> find = null;
            find = x => parent[x] != x ? (parent[x] = find(parent[x])) : x;
            // firstFace remembers the first face seen at each vertex; any later face touching that
            // vertex is merged with it.
            int[] firstFace = Enumerable.Repeat(-1, vertices.Count).ToArray();
            for (int face = 0; face < faces.Count; face++)
                foreach (int vertex in faces[face])
                {
                    if (firstFace[vertex] < 0) firstFace[vertex] = face;
                    else parent[find(face)] = find(firstFace[vertex]);
                }
            var labels = new Dictionary<int, int>();
            var faceLabel = new int[faces.Count];
            for (int face = 0; face < faces.Count; face++)
            {
                int root = find(face);
                // Roots get consecutive labels 0, 1, 2 in order of first appearance.
                if (!labels.TryGetValue(root, out int label)) labels.Add(root, label = labels.Count);
                faceLabel[face] = label;
            }
            // A single connected surface gives no sheet sets.
            if (labels.Count < 2) return;

            // Grid cells of twice the mean edge length keep each face in few cells, while the ring
            // search still reaches several edge lengths.
            var locator = new TriangleLocator(vertices, faces, 2 * edgeLength);
            var byLabel = new Dictionary<int, List<int>>();
            foreach (int localId in elementIds)
            {
                int[] corners = GetCornerNodeIds(mesh.Elements[localId]);
                if (corners == null) continue;
                // The centroid is the mean of the corner node coordinates; e.g. a unit square quad
                // at the origin gives (0.5, 0.5, 0).
                double[] centroid = new double[3];
                foreach (int nodeId in corners)
                    for (int i = 0; i < 3; i++) centroid[i] += mesh.Nodes[nodeId].Coor[i] / corners.Length;
                int closestFace = locator.Nearest(centroid);
                // Elements with no face within the search rings are left out of every sheet.
                if (closestFace < 0) continue;
                if (!byLabel.TryGetValue(faceLabel[closestFace], out List<int> ids))
                    byLabel.Add(faceLabel[closestFace], ids = new List<int>());
                ids.Add(localId);
            }

            // Largest sheet first, so "_sheet_001" holds the most elements.
            List<int>[] groups = byLabel.Values.OrderByDescending(ids => ids.Count).ToArray();
            int digits = Math.Max(3, groups.Length.ToString(CultureInfo.InvariantCulture).Length);
            for (int i = 0; i < groups.Length; i++)
            {
                string setName = part.Name + "_QW_sheet_" + (i + 1).ToString(CultureInfo.InvariantCulture).PadLeft(digits, '0');
                mesh.ElementSets.Add(setName, new FeElementSet(setName, groups[i].ToArray(), false));
                created.Add(setName);
            }
        }

        /// <summary>
        /// Draws the cross field as two perpendicular segments per triangle, centred on its
        /// centroid and lying in its plane.
        /// </summary>
        private static void AddCrossFieldWirePart(FeMesh mesh, string partName, string objFileName,
                                                 string rosyFileName, List<string> created)
        {
            List<double[]> vertices = ReadObjVertices(objFileName);
            List<int[]> faces = ReadObjFaces(objFileName);
            if (vertices == null || faces == null || !File.Exists(rosyFileName)) return;
            string[] fields = File.ReadAllText(rosyFileName).Split(new[] { ' ', '\t', '\n', '\r' },
                                                                   StringSplitOptions.RemoveEmptyEntries);
            // The file must hold two leading tokens plus three direction components per face; face
            // k uses tokens 2+3k to 4+3k.
            if (fields.Length < 2 + 3 * faces.Count) return;

            var segments = new List<double[][]>();
            for (int face = 0; face < faces.Count; face++)
            {
                int[] ids = faces[face];
                // Only the first three vertices define the face; faces with fewer are skipped.
                if (ids.Length < 3) continue;
                Vec3D a = new Vec3D(vertices[ids[0]]), b = new Vec3D(vertices[ids[1]]), c = new Vec3D(vertices[ids[2]]);
                Vec3D centroid = (a + b + c) * (1d / 3);
                Vec3D normal = Vec3D.CrossProduct(b - a, c - a);
                // Zero-area triangles have no normal and are skipped.
                if (normal.Len2 <= 0) continue;
                normal.Normalize();
                Vec3D first = new Vec3D(ParseDouble(fields[2 + 3 * face]), ParseDouble(fields[3 + 3 * face]),
                                        ParseDouble(fields[4 + 3 * face]));
                // Removes the normal component so the direction lies in the face plane. A
                // direction parallel to the normal becomes zero and is skipped below.
                first -= normal * Vec3D.DotProduct(first, normal);
                if (first.Len2 <= 0 || double.IsNaN(first.Len2)) continue;
                first.Normalize();
                // The second arm is the first one rotated 90 degrees about the normal.
                Vec3D second = Vec3D.CrossProduct(normal, first);
                // The half-length of each arm is a fifth of the mean edge length: an equilateral
                // triangle with edges of 1 gives arms 0.4 long.
                double span = .2 * ((b - a).Len + (c - b).Len + (a - c).Len) / 3;
                segments.Add(new[] { (centroid - first * span).Coor, (centroid + first * span).Coor });
                segments.Add(new[] { (centroid - second * span).Coor, (centroid + second * span).Coor });
            }
            AddWirePart(mesh, partName + "_QW_cross_field", segments, created);
        }

        /// <summary>
        /// Draws the feature edges listed in the .feature file as line segments on the trace mesh.
        /// </summary>
        private static void AddFeatureWirePart(FeMesh mesh, string partName, string objFileName,
                                               string featureFileName, List<string> created)
        {
            List<double[]> vertices = ReadObjVertices(objFileName);
            List<int[]> faces = ReadObjFaces(objFileName);
            if (vertices == null || faces == null || !File.Exists(featureFileName)) return;
            var addedEdges = new HashSet<(int, int)>();
            var segments = new List<double[][]>();
            // The first line is a header. Each later line is "face,corner", naming the face edge
            // from that corner to the next one.
            foreach (string line in File.ReadAllLines(featureFileName).Skip(1))
            {
                string[] tokens = line.Split(',');
                if (tokens.Length < 2 || !int.TryParse(tokens[0], out int face) ||
                    !int.TryParse(tokens[1], out int corner) || face < 0 || face >= faces.Count) continue;
                int[] ids = faces[face];
                // The corner is wrapped by the face size, so corner 3 of a triangle means the edge
                // from vertex 0 to vertex 1.
                int a = ids[corner % ids.Length], b = ids[(corner + 1) % ids.Length];
                // An edge shared by two faces may be listed from both; the undirected key keeps
                // one segment.
                if (!addedEdges.Add(GetEdgeKey(a, b))) continue;
                segments.Add(new[] { vertices[a], vertices[b] });
            }
            AddWirePart(mesh, partName + "_QW_features", segments, created);
        }

        /// <summary>
        /// Adds each segment as a two-node linear beam with new node and element ids above the
        /// current maxima, then turns the beams into a part named after the set.
        /// </summary>
        private static void AddWirePart(FeMesh mesh, string name, List<double[][]> segments, List<string> created)
        {
            if (segments.Count == 0) return;
            int nodeId = mesh.Nodes.Count > 0 ? mesh.Nodes.Keys.Max() : 0;
            int elementId = mesh.Elements.Count > 0 ? mesh.Elements.Keys.Max() : 0;
            var ids = new List<int>(segments.Count);
            foreach (double[][] segment in segments)
            {
                // Every segment gets its own two nodes, so segments never share nodes with each
                // other or with the surface mesh.
                int a = ++nodeId, b = ++nodeId;
                mesh.Nodes.Add(a, new FeNode(a, segment[0][0], segment[0][1], segment[0][2]));
                mesh.Nodes.Add(b, new FeNode(b, segment[1][0], segment[1][1], segment[1][2]));
                LinearBeamElement beam = new LinearBeamElement(++elementId, new[] { a, b });
                beam.PartId = -1;
                mesh.Elements.Add(beam.Id, beam);
                ids.Add(beam.Id);
            }
            mesh.ElementSets.Add(name, new FeElementSet(name, ids.ToArray(), false));
            mesh.CreatePartsFromElementSets(new[] { name }, out _, out BasePart[] beamParts);
            // Renames the created part to the set name, as is done for the patch parts.
            foreach (BasePart beamPart in beamParts) RenamePart(mesh, beamPart, name);
            created.Add(name);
        }

        /// <summary>
        /// Duplicates are removed because several positions can snap to the same node. An empty
        /// result adds no set, and the summary entry carries the node count, e.g.
        /// "Shell_QW_seam_nodes (12)".
        /// </summary>
        private static void AddNodeSet(FeMesh mesh, string name, IEnumerable<int> nodeIds, List<string> created)
        {
            int[] ids = nodeIds.Distinct().OrderBy(id => id).ToArray();
            if (ids.Length == 0) return;
            mesh.NodeSets.Add(name, new FeNodeSet(name, ids));
            created.Add(name + " (" + ids.Length + ")");
        }

        /// <summary>
        /// Parts are keyed by name, so the entry is removed and re-added under the new name; equal
        /// names return early.
        /// </summary>
        private static void RenamePart(FeMesh mesh, BasePart part, string newName)
        {
            if (part.Name == newName) return;
            mesh.Parts.Remove(part.Name);
            part.Name = newName;
            mesh.Parts.Add(newName, part);
        }

        /// <summary>
        /// Returns the first three or four node ids as corners for linear and parabolic triangles
        /// and quads, and null for any other element type so callers skip it.
        /// </summary>
        private static int[] GetCornerNodeIds(FeElement element)
        {
            if (element is LinearTriangleElement || element is ParabolicTriangleElement) return element.NodeIds.Take(3).ToArray();
            if (element is LinearQuadrilateralElement || element is ParabolicQuadrilateralElement) return element.NodeIds.Take(4).ToArray();
            return null;
        }

        /// <summary>
        /// Mean length over every element edge, with shared edges counted once per element. A unit
        /// square quad gives 1, and having no usable elements also gives 1 so grid cells stay
        /// positive.
        /// </summary>
        private static double GetMeanEdgeLength(FeMesh mesh, int[] elementIds)
        {
            double sum = 0;
            int count = 0;
            foreach (int id in elementIds)
            {
                int[] corners = GetCornerNodeIds(mesh.Elements[id]);
                if (corners == null) continue;
                for (int i = 0; i < corners.Length; i++)
                {
                    sum += (new Vec3D(mesh.Nodes[corners[i]].Coor) - new Vec3D(mesh.Nodes[corners[(i + 1) % corners.Length]].Coor)).Len;
                    count++;
                }
            }
            return count > 0 ? sum / count : 1;
        }

        /// <summary>
        /// Reads "v x y z" lines in file order, so the list index equals the zero-based OBJ vertex
        /// index. Null means the file is missing, which is distinct from a file with no vertices.
        /// </summary>
        private static List<double[]> ReadObjVertices(string fileName)
        {
            if (!File.Exists(fileName)) return null;
            var result = new List<double[]>();
            foreach (string line in File.ReadLines(fileName))
            {
                if (!line.StartsWith("v ")) continue;
                string[] t = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                result.Add(new[] { ParseDouble(t[1]), ParseDouble(t[2]), ParseDouble(t[3]) });
            }
            return result;
        }

        private static List<int[]> ReadObjFaces(string fileName)
        {
            if (!File.Exists(fileName)) return null;
            var result = new List<int[]>();
            foreach (string line in File.ReadLines(fileName))
            {
                if (!line.StartsWith("f ")) continue;
                string[] t = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // OBJ indices are 1-based and may carry "/texture/normal" parts: "f 1/4/2 2 3"
                // becomes [0, 1, 2].
                result.Add(t.Skip(1).Select(value => int.Parse(value.Split('/')[0], CultureInfo.InvariantCulture) - 1).ToArray());
            }
            return result;
        }

        private static double ParseDouble(string value)
        {
            // Uses the invariant culture so "." is the decimal separator whatever the user's
            // locale; exponents are accepted.
            return double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Orders the pair so that edges (7,3) and (3,7) share the key (3,7).
        /// </summary>
        private static (int, int) GetEdgeKey(int a, int b)
        {
            return a < b ? (a, b) : (b, a);
        }

        /// <summary>
        /// Uniform grid of triangles for nearest-face queries; each face is listed in every cell
        /// its axis-aligned bounding box touches.
        /// </summary>
        private class TriangleLocator
        {
            private readonly List<double[]> _vertices;
            private readonly List<int[]> _faces;
            private readonly double _cell;
            private readonly Dictionary<(long, long, long), List<int>> _grid = new Dictionary<(long, long, long), List<int>>();
            public TriangleLocator(List<double[]> vertices, List<int[]> faces, double cell)
            {
                // The floor keeps the cell positive when the edge length is zero.
                _vertices = vertices; _faces = faces; _cell = Math.Max(cell, 1e-30);
                for (int face = 0; face < faces.Count; face++)
                {
                    double[] min = { double.MaxValue, double.MaxValue, double.MaxValue };
                    double[] max = { double.MinValue, double.MinValue, double.MinValue };
                    foreach (int vertex in faces[face]) for (int i = 0; i < 3; i++)
                    {
                        min[i] = Math.Min(min[i], vertices[vertex][i]);
                        max[i] = Math.Max(max[i], vertices[vertex][i]);
                    }
                    var lo = Key(min); var hi = Key(max);
                    for (long x = lo.Item1; x <= hi.Item1; x++)
                        for (long y = lo.Item2; y <= hi.Item2; y++)
                            for (long z = lo.Item3; z <= hi.Item3; z++)
                            {
                                (long, long, long) key = (x, y, z);
                                if (!_grid.TryGetValue(key, out List<int> ids)) { ids = new List<int>(); _grid.Add(key, ids); }
                                ids.Add(face);
                            }
                }
            }
            /// <summary>
            /// Searches growing cubes of cells around the point, with radius 1 to 4, and stops
            /// after the first radius at which any face was tested. Returns -1 if no face lies
            /// within four cells.
            /// </summary>
            public int Nearest(double[] point)
            {
                var center = Key(point);
                int best = -1; double bestDist = double.MaxValue;
                for (int ring = 1; ring <= 4 && best < 0; ring++)
                {
                    for (long dx = -ring; dx <= ring; dx++)
                        for (long dy = -ring; dy <= ring; dy++)
                            for (long dz = -ring; dz <= ring; dz++)
                                if (_grid.TryGetValue((center.Item1 + dx, center.Item2 + dy, center.Item3 + dz), out List<int> ids))
                                    foreach (int face in ids)
                                    {
                                        double d = DistanceToTriangle(point, face);
                                        if (d < bestDist) { bestDist = d; best = face; }
                                    }
                }
                return best;
            }
            /// <summary>
            /// Distance from p to the closest point of the triangle formed by the face's first
            /// three vertices. It tests, in turn, the regions of vertex a, vertex b, edge ab,
            /// vertex c, edge ac and edge bc, and otherwise uses the interior via barycentric
            /// weights.
            /// </summary>
            private double DistanceToTriangle(double[] p, int face)
            {
                Vec3D a = new Vec3D(_vertices[_faces[face][0]]), b = new Vec3D(_vertices[_faces[face][1]]), c = new Vec3D(_vertices[_faces[face][2]]), point = new Vec3D(p);
                Vec3D ab = b - a, ac = c - a, ap = point - a;
                double d1=Vec3D.DotProduct(ab,ap), d2=Vec3D.DotProduct(ac,ap); if(d1<=0&&d2<=0)return(point-a).Len;
                Vec3D bp=point-b; double d3=Vec3D.DotProduct(ab,bp), d4=Vec3D.DotProduct(ac,bp); if(d3>=0&&d4<=d3)return(point-b).Len;
                double vc=d1*d4-d3*d2; if(vc<=0&&d1>=0&&d3<=0)return(point-(a+ab*(d1/(d1-d3)))).Len;
                Vec3D cp=point-c; double d5=Vec3D.DotProduct(ab,cp), d6=Vec3D.DotProduct(ac,cp); if(d6>=0&&d5<=d6)return(point-c).Len;
                double vb=d5*d2-d1*d6; if(vb<=0&&d2>=0&&d6<=0)return(point-(a+ac*(d2/(d2-d6)))).Len;
                double va=d3*d6-d5*d4; if(va<=0&&d4-d3>=0&&d5-d6>=0)return(point-(b+(c-b)*((d4-d3)/((d4-d3)+(d5-d6))))).Len;
                double den=1/(va+vb+vc); return(point-(a+ab*(vb*den)+ac*(vc*den))).Len;
            }
            /// <summary>
            /// Uses floor rather than truncation so negative coordinates map to their own cells:
            /// with cell 1, -0.5 goes to cell -1, not 0.
            /// </summary>
            private (long,long,long) Key(double[] coor) => (
                (long)Math.Floor(coor[0]/_cell), (long)Math.Floor(coor[1]/_cell), (long)Math.Floor(coor[2]/_cell));
        }

        /// <summary>
        /// Uniform grid of node ids, one node list per cell, for snapping coordinates to nearby
        /// nodes.
        /// </summary>
        private class NodeLocator
        {
            private readonly FeMesh _mesh;
            private readonly double _cell;
            private readonly Dictionary<(long, long, long), List<int>> _grid = new Dictionary<(long, long, long), List<int>>();

            public NodeLocator(FeMesh mesh, int[] nodeIds, double cell)
            {
                _mesh = mesh;
                _cell = Math.Max(cell, 1e-30);
                foreach (int nodeId in nodeIds)
                {
                    (long, long, long) key = Key(mesh.Nodes[nodeId].Coor);
                    if (!_grid.TryGetValue(key, out List<int> ids)) { ids = new List<int>(); _grid.Add(key, ids); }
                    ids.Add(nodeId);
                }
            }

            /// <summary>
            /// For each position, returns the nearest node within maxDistance. Positions with no
            /// node in range add nothing, so the result can be shorter than the input.
            /// </summary>
            public List<int> Find(List<double[]> positions, double maxDistance)
            {
                var result = new List<int>();
                // Enough rings of cells to cover maxDistance: a limit of half a cell gives 1, and
                // a limit of 2.5 cells gives 3.
                int ring = (int)Math.Ceiling(maxDistance / _cell);
                foreach (double[] position in positions)
                {
                    (long x, long y, long z) = Key(position);
                    int best = -1;
                    double bestDist = maxDistance;
                    for (long dx = -ring; dx <= ring; dx++)
                        for (long dy = -ring; dy <= ring; dy++)
                            for (long dz = -ring; dz <= ring; dz++)
                                if (_grid.TryGetValue((x + dx, y + dy, z + dz), out List<int> ids))
                                    foreach (int nodeId in ids)
                                    {
                                        double[] c = _mesh.Nodes[nodeId].Coor;
                                        double dist = Math.Sqrt(((c[0] - position[0]) * (c[0] - position[0])) +
                                                                ((c[1] - position[1]) * (c[1] - position[1])) +
                                                                ((c[2] - position[2]) * (c[2] - position[2])));
                                        // Uses <=, so a node exactly at maxDistance still counts,
                                        // and on equal distances the later node wins.
                                        if (dist <= bestDist) { bestDist = dist; best = nodeId; }
                                    }
                    if (best >= 0) result.Add(best);
                }
                return result;
            }

            private (long, long, long) Key(double[] coor) => (
                (long)Math.Floor(coor[0] / _cell), (long)Math.Floor(coor[1] / _cell), (long)Math.Floor(coor[2] / _cell));
        }
    }
}
