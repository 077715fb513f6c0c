/*
 * Searches for up to three mutually perpendicular reflection planes that map a set of parts onto
 * one another, and splits the parts into masters and mirrored parts. Find builds one CellShape per
 * part, holding sampled nodes, vertices, edge polylines, face triangles, area and volume, plus
 * tolerances scaled by the overall box diagonal. Detect takes candidate planes from planar shared
 * faces, pairs the parts across each plane, and tries plane subsets and side choices through
 * TryAssign. TryAssign checks geometric coverage with GetUncoveredEntity and selection symmetry
 * with AreSelectionsSymmetric. It writes the public properties only on success; otherwise a
 * readable reason is kept.
 */
using CaeGlobals;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CaeMesh
{
    /// <summary>
    /// Describes a symmetry of a set of cell shapes used for sweep meshing.
    /// 
    /// The symmetry consists of up to three mutually perpendicular reflection
    /// planes. Each part lies on one side of every plane and is the mirror
    /// image of a master part. The vertices, edges and surfaces of each part
    /// must match the mirror images of those of its master part, and the
    /// selections of the mesh setup items must be symmetric, too.
    /// </summary>
    public class SweepSymmetry
    {
        /// <summary>
        /// The geometry mesh whose nodes supply all coordinates and whose shared surfaces give the
        /// candidate planes.
        /// </summary>
        private readonly FeMesh _geometry;
        private readonly GeometryPart[] _parts;
        /// <summary>
        /// Lookups by part id. The shapes are built once in the constructor and reused for every
        /// candidate plane and every assignment attempt.
        /// </summary>
        private readonly Dictionary<int, GeometryPart> _partIdPart;
        private readonly Dictionary<int, CellShape> _partIdShape;
        /// <summary>
        /// All three tolerances scale with the diagonal of the box around all parts, so the checks
        /// do not depend on model units. The signature tolerance equals the curve tolerance and is
        /// used for box and pairing comparisons.
        /// </summary>
        private readonly double _vertexTolerance;
        private readonly double _curveTolerance;
        private readonly double _signatureTolerance;
        /// <summary>
        /// Working set rebuilt by every call of AreSelectionsSymmetric. It is copied to
        /// LocalMeshSizeSelections only when an attempt in TryAssign succeeds.
        /// </summary>
        private Dictionary<string, int[]> _localMeshSizeSelections;

        /// <summary>
        /// The reflection planes as a point and an outward normal.
        /// </summary>
        public double[][] Planes { get; private set; }

        /// <summary>
        /// For each mirrored part a triplet of its part id, the id of its master
        /// part and the bit vector of the reflection planes mirroring the master
        /// part onto this part.
        /// </summary>
        public int[][] PartIds { get; private set; }

        /// <summary>
        /// The parts forming the master (seed) shapes.
        /// </summary>
        public GeometryPart[] MasterParts { get; private set; }

        /// <summary>
        /// Why the symmetry was not found, if it was not.
        /// </summary>
        public string Reason { get; private set; }

        /// <summary>
        /// Local mesh sizes whose selections were extended by the mirror images
        /// of their selected geometry.
        /// </summary>
        public Dictionary<string, int[]> LocalMeshSizeSelections { get; private set; }

        /// <summary>
        /// Builds the shapes and derives the tolerances before any detection runs, so Detect and
        /// its helpers can rely on both.
        /// </summary>
        private SweepSymmetry(FeMesh geometry, GeometryPart[] parts)
        {
            _geometry = geometry;
            _parts = parts;
            _partIdPart = parts.ToDictionary(part => part.PartId);
            _partIdShape = new Dictionary<int, CellShape>();
            // Only the corners of each shape's box are added, which yields the same overall box as
            // adding every node.
            BoundingBox box = new BoundingBox();
            foreach (GeometryPart part in parts)
            {
                var shape = new CellShape(part, geometry);
                _partIdShape.Add(part.PartId, shape);
                box.IncludeCoor(new[] { shape.Box.MinX, shape.Box.MinY, shape.Box.MinZ });
                box.IncludeCoor(new[] { shape.Box.MaxX, shape.Box.MaxY, shape.Box.MaxZ });
            }
            var diagonal = box.GetDiagonal();
            // Example: a diagonal of 100 gives a vertex tolerance of 0.001 and a curve tolerance
            // of 0.2, so vertices must match 200 times more tightly than points on curves and
            // surfaces.
            _vertexTolerance = 1e-5 * diagonal;
            _curveTolerance = 2e-3 * diagonal;
            _signatureTolerance = _curveTolerance;
        }

        /// <summary>
        /// Finds a symmetry of a set of cell shapes. null is returned when the
        /// cells are not symmetric. The selections of the user-specified local
        /// mesh sizes and of the sweep item itself must be symmetric, too. The
        /// checks are carried out with geometry ids of the given geometry.
        /// </summary>
        public static SweepSymmetry Find(FeMesh geometry, GeometryPart[] parts,
            IEnumerable<MeshSetupItem> items, int[] ownSelectedGeometryIds, out string reason)
        {
            reason = null;
            // With no parts or a single part no mirror pair can exist, so null is returned while
            // reason stays null.
            if (parts == null || parts.Length < 2) return null;
            var symmetry = new SweepSymmetry(geometry, parts);
            // Detect fills the public properties only on success; on failure its Reason is passed
            // out.
            if (symmetry.Detect(items, ownSelectedGeometryIds)) return symmetry;
            reason = symmetry.Reason;
            return null;
        }

        private bool Detect(IEnumerable<MeshSetupItem> items, int[] ownSelectedGeometryIds)
        {
            // These three lists are parallel, one entry per kept plane at the same index: the
            // plane, its part pairing and the side of every part.
            var planes = new List<double[]>();
            var partners = new List<Dictionary<int, int>>();
            var sides = new List<Dictionary<int, int>>();
            // Candidates are taken in the order GetCandidatePlanes returns them. A plane is kept
            // only if every part lies on one side of it and all parts pair up across it.
            foreach (double[] plane in GetCandidatePlanes())
            {
                Dictionary<int, int> sideIds;
                var partnerIds = PairCells(plane, out sideIds);
                if (partnerIds == null) continue;
                // Keeps the planes mutually perpendicular: a plane whose normal is not orthogonal,
                // within 1e-6, to an accepted one is skipped. This limits the result to three
                // planes, and reflections over such planes commute.
                if (planes.Any(p => Math.Abs(Dot(Normal(p), Normal(plane))) > 1e-6)) continue;
                planes.Add(plane);
                partners.Add(partnerIds);
                sides.Add(sideIds);
                if (planes.Count == 3) break;
            }
            if (planes.Count == 0) return false;
            string reason = null;
            // Larger plane subsets are tried first, so a symmetry using more planes wins over one
            // using fewer. For each subset, every bit pattern selects which side of each plane
            // holds the masters; with two planes, bits 0 to 3 cover the four quadrants.
            for (int count = planes.Count; count >= 1; count--)
            {
                foreach (int[] subset in GetSubsets(planes.Count, count))
                {
                    for (int bits = 0; bits < (1 << count); bits++)
                    {
                        if (TryAssign(subset, bits, planes, partners, sides, items, ownSelectedGeometryIds,
                            out reason)) return true;
                    }
                }
            }
            // Reason holds the text of the last attempt. It is null when that attempt failed
            // before a geometric or selection check produced a message.
            Reason = reason;
            return false;
        }

        /// <summary>
        /// Tries one symmetry. subset indexes the kept planes, and bit i of sideBits places the
        /// masters on the negative side of plane subset[i]; a clear bit places them on the positive
        /// side.
        /// </summary>
        private bool TryAssign(int[] subset, int sideBits, List<double[]> planes,
            List<Dictionary<int, int>> planePartners, List<Dictionary<int, int>> planeSides,
            IEnumerable<MeshSetupItem> items, int[] ownSelectedGeometryIds, out string reason)
        {
            reason = null;
            var usedPlanes = subset.Select(index => planes[index]).ToArray();
            // the master parts are the ones on the chosen side of every plane
            var masterIds = new HashSet<int>();
            foreach (GeometryPart part in _parts)
            {
                bool master = true;
                for (int i = 0; i < subset.Length && master; i++)
                {
                    int side = (sideBits & (1 << i)) != 0 ? -1 : 1;
                    if (planeSides[subset[i]][part.PartId] != side) master = false;
                }
                if (master) masterIds.Add(part.PartId);
            }
            // With no master, or with every part a master, the chosen planes separate nothing, so
            // this choice is rejected without a reason.
            if (masterIds.Count == 0 || masterIds.Count == _parts.Length) return false;

            // each part must be the mirror image of a master part
            var partIds = new List<int[]>();
            var partIdMasterBits = new Dictionary<int, Tuple<int, int>>();
            foreach (GeometryPart part in _parts)
            {
                if (masterIds.Contains(part.PartId)) continue;
                // the planes mirroring the part
                int bits = 0;
                int masterId = part.PartId;
                for (int i = 0; i < subset.Length; i++)
                {
                    int side = (sideBits & (1 << i)) != 0 ? -1 : 1;
                    if (planeSides[subset[i]][part.PartId] != side)
                    {
                        bits |= (1 << i);
                        // Follows the pairing across each such plane in turn. For a part opposite
                        // both planes of a pair, its partner over the first plane is found, then
                        // that part's partner over the second, and the chain must end at a master.
                        masterId = planePartners[subset[i]][masterId];
                    }
                }
                if (!masterIds.Contains(masterId)) return false;
                // The part must be covered by the mirror image of its master; the first mismatch
                // found becomes the reason.
                reason = GetUncoveredEntity(masterId, part.PartId, usedPlanes, bits);
                if (reason != null) return false;
                partIds.Add(new[] { part.PartId, masterId, bits });
                // Keyed by part id for GetImages, which needs the master and the bits of every
                // mirrored part.
                partIdMasterBits.Add(part.PartId, new Tuple<int, int>(masterId, bits));
            }

            if (!AreSelectionsSymmetric(items, ownSelectedGeometryIds, usedPlanes, masterIds,
                partIdMasterBits, out reason)) return false;

            // Properties are assigned only here, after all checks have passed, so a failed attempt
            // leaves no partial result.
            Planes = usedPlanes;
            PartIds = partIds.ToArray();
            LocalMeshSizeSelections = _localMeshSizeSelections;
            MasterParts = _parts.Where(part => masterIds.Contains(part.PartId)).ToArray();
            return true;
        }

        /// <summary>
        /// Yields the index sets of size count drawn from 0..n-1, in increasing mask order. For n =
        /// 3 and count = 2, masks 3, 5 and 6 give {0,1}, {0,2} and {1,2}. The work grows as 2^n,
        /// with n at most three here.
        /// </summary>
        private static IEnumerable<int[]> GetSubsets(int n, int count)
        {
            int total = 1 << n;
            for (int mask = 0; mask < total; mask++)
            {
                var subset = Enumerable.Range(0, n).Where(i => (mask & (1 << i)) != 0).ToArray();
                if (subset.Length == count) yield return subset;
            }
        }

        /// <summary>
        /// Collects reflection plane candidates from planar faces shared between the parts. It
        /// drops planes that duplicate one already found and planes across which the box around all
        /// parts is not symmetric.
        /// </summary>
        private List<double[]> GetCandidatePlanes()
        {
            var planes = new List<double[]>();
            // symmetrical bounding box is a necessary condition
            var box = new BoundingBox();
            foreach (CellShape shape in _partIdShape.Values)
            {
                box.IncludeCoor(new[] { shape.Box.MinX, shape.Box.MinY, shape.Box.MinZ });
                box.IncludeCoor(new[] { shape.Box.MaxX, shape.Box.MaxY, shape.Box.MaxZ });
            }
            // each planar shared face implies a candidate reflection plane
            foreach (var entry in _geometry.GetSharedSurfaceIds(_parts, false))
            {
                // Each key packs a part id and a face item id, which are decoded here to locate
                // the face.
                int partId = FeMesh.GetPartIdFromGmshTopologyId(entry.Key);
                int itemId = FeMesh.GetItemIdFromGmshTopologyId(entry.Key);
                GeometryPart part;
                if (!_partIdPart.TryGetValue(partId, out part)) continue;
                var visualization = part.Visualization;
                // Faces without type information, or with an id beyond the known types, are
                // skipped, as are non-planar faces below.
                if (visualization.FaceTypes == null || itemId >= visualization.FaceTypes.Length) continue;
                if (visualization.FaceTypes[itemId] != GeomFaceType.Plane) continue;
                var plane = _partIdShape[partId].GetFacePlane(itemId);
                // Null when every triangle of the face is degenerate.
                if (plane == null) continue;
                // Both sides of a shared face give the same plane; IsSamePlane accepts opposite
                // normals, so such a plane is added once.
                if (planes.Any(p => IsSamePlane(p, plane))) continue;
                if (!IsBoxSymmetric(box, plane)) continue;
                planes.Add(plane);
            }
            return planes;
        }

        /// <summary>
        /// Two planes match when their normals are parallel or antiparallel within 1e-6 on the
        /// cosine, and the point of the second lies within the vertex tolerance of the first.
        /// </summary>
        private bool IsSamePlane(double[] plane1, double[] plane2)
        {
            if (Math.Abs(Math.Abs(Dot(Normal(plane1), Normal(plane2))) - 1) > 1e-6) return false;
            return Math.Abs(SignedDistance(plane1, Point(plane2))) <= _vertexTolerance;
        }

        /// <summary>
        /// Example: for a plane at x = 5 with normal (1,0,0), a box from 0 to 10 in x mirrors onto
        /// itself. A box from 0 to 12 mirrors to -2..10, an error of 2, and fails unless that is
        /// within tolerance.
        /// </summary>
        private bool IsBoxSymmetric(BoundingBox box, double[] plane)
        {
            var mirroredBox = MirrorBox(box, plane);
            return IsSameBox(box, mirroredBox, _signatureTolerance);
        }

        /// <summary>
        /// Pairs each part to the part being its mirror image and gives the
        /// side of the reflection plane each part lies on, or returns null.
        /// </summary>
        private Dictionary<int, int> PairCells(double[] plane, out Dictionary<int, int> sides)
        {
            // Side 1 means every node lies on or beyond the normal side within the vertex
            // tolerance; -1 means the opposite side. A part touching the plane is classified by
            // its far side. A part lying within tolerance of the plane gets 1. A part crossing the
            // plane makes the plane unusable.
            sides = new Dictionary<int, int>();
            foreach (var item in _partIdShape)
            {
                // clearly on one side of the plane
                double minDistance = double.MaxValue;
                double maxDistance = double.MinValue;
                foreach (double[] coor in item.Value.NodeCoors)
                {
                    double distance = SignedDistance(plane, coor);
                    minDistance = Math.Min(minDistance, distance);
                    maxDistance = Math.Max(maxDistance, distance);
                }
                if (minDistance >= -_vertexTolerance) sides.Add(item.Key, 1);
                else if (maxDistance <= _vertexTolerance) sides.Add(item.Key, -1);
                else return null;
            }
            var partners = new Dictionary<int, int>();
            foreach (var item in _partIdShape)
            {
                // Candidate partners are judged by how closely their boxes match this part's
                // mirrored box.
                BoundingBox mirrorBox = MirrorBox(item.Value.Box, plane);
                int partnerId = -1;
                double bestError = double.MaxValue;
                foreach (var other in _partIdShape)
                {
                    // A partner must lie on the opposite side of the plane.
                    if (sides[other.Key] == sides[item.Key]) continue;
                    // clearly too big difference in volume or in surface area
                    if (Math.Abs(other.Value.Volume - item.Value.Volume) > 0.005 * Math.Abs(item.Value.Volume)) continue;
                    if (Math.Abs(other.Value.Area - item.Value.Area) > 0.005 * item.Value.Area) continue;
                    double error = BoxError(mirrorBox, other.Value.Box);
                    // Among the remaining parts the smallest box error wins; on a tie the first
                    // one found is kept.
                    if (error > _signatureTolerance) continue;
                    if (error < bestError)
                    {
                        bestError = error;
                        partnerId = other.Key;
                    }
                }
                // A part without any partner means the plane is not a symmetry of the whole set.
                if (partnerId < 0) return null;
                partners.Add(item.Key, partnerId);
            }
            // the pairing must be unambiguous, too
            foreach (var pair in partners)
            {
                // Every partner must choose this part back. If two parts choose the same partner,
                // that partner points back to only one of them, so the other fails here and the
                // plane is dropped.
                if (partners[pair.Value] != pair.Key) return null;
            }
            return partners;
        }

        /// <summary>
        /// Returns a message for the first geometric mismatch between a part and the mirror image
        /// of its master, or null if they match. The checks run in order: part vertices, part
        /// edges, mirrored master vertices on the part's surface, then a sample of each master
        /// face. Together they test each shape against the other.
        /// </summary>
        private string GetUncoveredEntity(int masterId, int partId, double[][] planes, int bits)
        {
            var master = _partIdShape[masterId];
            var part = _partIdShape[partId];
            string masterName = _partIdPart[masterId].Name;
            // The master's vertices and edge polylines are mirrored once and reused for every
            // vertex and edge of the part.
            var mirroredVertices = master.VertexCoors.Select(coor => Transform(coor, planes, bits)).ToList();
            var mirroredSegments = master.EdgeSegments
                .Select(segments => TransformSegments(segments, planes, bits)).ToList();
            for (int i = 0; i < part.VertexCoors.Count; i++)
            {
                double[] coor = part.VertexCoors[i];
                // Seam vertices, at the ends of seam edges of cylinder-like faces, need not meet a
                // master vertex; their mirror image only has to lie on the master's surface.
                // Mirroring back with the same bits works because each reflection is its own
                // inverse and the perpendicular planes commute.
                if (part.SeamVertexIndices.Contains(i))
                {
                    double distance = master.DistanceToSurface(Transform(coor, planes, bits));
                    if (distance > _curveTolerance) return GetVertexName(partId, coor) + " is " +
                            FormatDistance(distance) + " off the mirror image of " + masterName +
                            GetToleranceText(_curveTolerance);
                }
                else
                {
                    // Other vertices must land within the vertex tolerance of some mirrored master
                    // vertex.
                    double distance = mirroredVertices.Min(vertex => Distance(vertex, coor));
                    if (distance > _vertexTolerance) return GetVertexName(partId, coor) + " is " +
                            FormatDistance(distance) + " from the mirror image of the nearest vertex of " +
                            masterName + GetToleranceText(_vertexTolerance);
                }
            }
            for (int i = 0; i < part.EdgeSegments.Count; i++)
            {
                bool isSeam = part.SeamEdgeIds.Contains(i);
                // Every node of every segment of the edge is tested, so a single node outside the
                // tolerance rejects the part.
                foreach (double[] coor in part.EdgeSegments[i].SelectMany(segment => segment))
                {
                    double distance;
                    // A seam edge only has to lie on the master's surface. Any other edge must lie
                    // near some mirrored master edge, not necessarily one particular edge.
                    if (isSeam) distance = master.DistanceToSurface(Transform(coor, planes, bits));
                    else distance = mirroredSegments.Min(edge => DistanceToSegments(coor, edge));
                    if (distance > _curveTolerance) return "edge " + (i + 1) + " of " +
                            _partIdPart[partId].Name + " runs " + FormatDistance(distance) +
                            " off the mirror image of " + (isSeam ? "" : "every edge of ") + masterName +
                            GetToleranceText(_curveTolerance);
                }
            }
            // The reverse direction: each mirrored master vertex must lie on the part's surface,
            // which catches master features that are missing from the part.
            for (int i = 0; i < mirroredVertices.Count; i++)
            {
                double distance = part.DistanceToSurface(mirroredVertices[i]);
                if (distance > _curveTolerance) return "the mirror image of " +
                        GetVertexName(masterId, master.VertexCoors[i]) + " is " +
                        FormatDistance(distance) + " off " + _partIdPart[partId].Name +
                        GetToleranceText(_curveTolerance);
            }
            for (int i = 0; i < master.FaceTriangles.Count; i++)
            {
                double[] center;
                double[] normal;
                if (!master.GetFaceSample(i, out center, out normal)) continue;
                // The face normal is mirrored by mirroring the point center + normal and
                // subtracting the mirrored center. The result keeps unit length because
                // reflections preserve lengths.
                var coor = Transform(center, planes, bits);
                var normalEnd = Transform(new[] { center[0] + normal[0], center[1] + normal[1],
                    center[2] + normal[2] }, planes, bits);
                for (int j = 0; j < 3; j++) normalEnd[j] -= coor[j];
                // Only part triangles whose normal lies within about 60 degrees of the mirrored
                // normal, in either orientation, count. A face crossing at a steep angle therefore
                // cannot satisfy the sample.
                double distance = part.DistanceToSurface(coor, normalEnd);
                if (distance > _curveTolerance) return "the mirror image of surface " + (i + 1) +
                        " of " + masterName + " lies on no surface of " + _partIdPart[partId].Name;
            }
            return null;
        }

        /// <summary>
        /// Names a vertex of the shape, giving the edges meeting there when
        /// the vertex lies at an end of an edge of the shape.
        /// </summary>
        private string GetVertexName(int partId, double[] coor)
        {
            var shape = _partIdShape[partId];
            var edgeIds = new List<int>();
            // Collects the edges that have an end within the vertex tolerance of the coordinate;
            // ids are shown 1-based. Example: edges 0, 2 and 4 give "the vertex where edges 1, 3
            // and 5 of P meet", and edge 2 alone gives "the vertex of edge 3 of P".
            for (int i = 0; i < shape.EdgeEnds.Count; i++)
            {
                if (shape.EdgeEnds[i].Any(end => Distance(end, coor) <= _vertexTolerance)) edgeIds.Add(i);
            }
            string partName = _partIdPart[partId].Name;
            if (edgeIds.Count == 0) return "a vertex of " + partName;
            var arguments = edgeIds.Select(id => (id + 1).ToString()).ToArray();
            string description = arguments.Length == 1 ? arguments[0] :
                string.Join(", ", arguments.Take(arguments.Length - 1)) + " and " + arguments[arguments.Length - 1];
            return "the vertex " + (arguments.Length == 1 ? "of edge " : "where edges ") + description +
                " of " + partName + (arguments.Length == 1 ? "" : " meet");
        }

        private static string FormatDistance(double distance)
        {
            // Three significant digits: 0.0012345 becomes 0.00123.
            return distance.ToString("G3");
        }

        private static string GetToleranceText(double tolerance)
        {
            return ", more than the tolerance of " + tolerance.ToString("G3");
        }

        /// <summary>
        /// Local mesh sizes are extended by the images of their selected geometry, and two sizes
        /// may not reach each other's geometry through mirroring. Every other item, and the sweep
        /// item, must already select the images of everything it selects within these parts.
        /// </summary>
        private bool AreSelectionsSymmetric(IEnumerable<MeshSetupItem> items, int[] ownSelectedGeometryIds,
            double[][] planes, HashSet<int> masterIds, Dictionary<int, Tuple<int, int>> partIdMasterBits,
            out string reason)
        {
            reason = null;
            // Reset on each attempt, because the images depend on the chosen planes and masters.
            _localMeshSizeSelections = new Dictionary<string, int[]>();
            var sizes = new List<Tuple<string, int[]>>();            
            var sizeNames = new Dictionary<string, HashSet<int>>();
            if (items != null)
            {
                foreach (MeshSetupItem item in items)
                {
                    if (item.CreationIds == null) continue;
                    if (!(item is LocalMeshSize))
                    {
                        sizes.Add(new Tuple<string, int[]>(item.Name, item.CreationIds));
                        continue;
                    }
                    // The extended selection starts with the size's own ids and gains every image
                    // found. Images that were not found (-1) are ignored here.
                    var images = new HashSet<int>(item.CreationIds);
                    foreach (int id in item.CreationIds)
                    {
                        var ele = FeMesh.GetItemTypePartIdsFromGeometryId(id);
                        // ele[2] is the part id; ids in parts outside this symmetry have no images
                        // and are skipped.
                        if (!_partIdPart.ContainsKey(ele[2])) continue;
                        foreach (int imageId in GetImages(id, planes, masterIds, partIdMasterBits)) if (imageId >= 0) images.Add(imageId);
                    }
                    // Compares against every earlier size: an id in both extended sets is allowed
                    // only if both sizes selected it themselves. Example: size A selects face f1
                    // of a master, so its set is {f1, f2} with f2 the mirror. If size B selects
                    // f2, A reached f2 only by mirroring, and the pair is reported.
                    foreach (var entry in sizeNames)
                    {
                        var own = new HashSet<int>(item.CreationIds);
                        // The earlier size is looked up by name so that its original ids are
                        // compared, not its extended set.
                        var other = new HashSet<int>(items.First(i => i.Name == entry.Key).CreationIds);
                        if (images.Any(id => entry.Value.Contains(id) && (!own.Contains(id) || !other.Contains(id))))
                        {
                            reason = "the local mesh sizes " + entry.Key + " and " + item.Name +
                                " select mirror images of each other";
                            return false;
                        }
                    }
                    sizeNames.Add(item.Name, images);
                    var distinct = item.CreationIds.Distinct().Count();
                    // Only sizes that gained ids are recorded, sorted ascending; a size whose
                    // selection was already symmetric does not appear.
                    if (images.Count > distinct) _localMeshSizeSelections.Add(item.Name, images.OrderBy(id => id).ToArray());
                }
            }
            // The sweep item's own selection is checked by the same rule as the items that are not
            // local mesh sizes.
            if (ownSelectedGeometryIds != null) sizes.Add(new Tuple<string, int[]>("the sweep item", ownSelectedGeometryIds));
            foreach (var size in sizes)
            {
                var set = new HashSet<int>(size.Item2);
                foreach (int id in size.Item2)
                {
                    var ele = FeMesh.GetItemTypePartIdsFromGeometryId(id);
                    if (!_partIdPart.ContainsKey(ele[2])) continue;
                    // only geometry limited to symmetric parts must have an image
                    foreach (int imageId in GetImages(id, planes, masterIds, partIdMasterBits))
                    {
                        // A missing image (-1), or an image outside the selection, fails the whole
                        // attempt.
                        if (imageId < 0 || !set.Contains(imageId))
                        {
                            reason = "the selection of " + size.Item1 + " is not symmetric";
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Yields the image of a geometry id in every other part of its group: the master and all
        /// parts mirrored from it. A part absent from partIdMasterBits is treated as a master with
        /// bits 0.
        /// </summary>
        private IEnumerable<int> GetImages(int geometryId, double[][] planes,
            HashSet<int> masterIds, Dictionary<int, Tuple<int, int>> partIdMasterBits)
        {
            var itemTypePart = FeMesh.GetItemTypePartIdsFromGeometryId(geometryId);
            int partId = itemTypePart[2];
            int masterId = partId;
            int ownBits = 0;
            Tuple<int, int> pair;
            if (partIdMasterBits.TryGetValue(partId, out pair))
            {
                masterId = pair.Item1;
                ownBits = pair.Item2;
            }
            var masters = new List<Tuple<int, int>> { new Tuple<int, int>(masterId, 0) };
            foreach (var entry in partIdMasterBits)
            {
                if (entry.Value.Item1 == masterId) masters.Add(new Tuple<int, int>(entry.Key, entry.Value.Item2));
            }
            foreach (var master in masters)
            {
                if (master.Item1 == partId) continue;
                // The planes leading from this part to the target. The part's own bits take it to
                // the master, and the target's bits take the master to the target; a plane used
                // twice cancels, hence XOR. Example: own bits 01 and target bits 11 give 10, one
                // mirror over plane 1.
                int bits = ownBits ^ master.Item2;
                // A whole part maps to the whole target part, encoded like the selected id: a bare
                // part id when its type id is 0, otherwise a geometry id of type Part.
                if (FeMesh.IsPartGeometryId(geometryId))
                {
                    yield return FeMesh.GetTypeIdFromGeometryId(geometryId) == 0 ?
                        master.Item1 : FeMesh.GetGeometryId(0, (int)GeometryType.Part, master.Item1);
                    continue;
                }
                // itemTypePart holds the item id, the geometry type and the part id. The target
                // shape searches its own items for the mirror image of the selected item.
                int itemId = _partIdShape[master.Item1].FindImage(_partIdShape[partId],
                    itemTypePart[0], (GeometryType)itemTypePart[1], planes, bits,
                    _vertexTolerance, _curveTolerance);
                // -1 marks an item without an image; each caller decides whether that matters.
                yield return itemId < 0 ? -1 : FeMesh.GetGeometryId(itemId,
                    itemTypePart[1], master.Item1);
            }
        }

        /// <summary>
        /// Mirrors a coordinate over the reflection planes defined in a bit vector.
        /// </summary>
        public static double[] Transform(double[] coor, double[][] planes, int bits)
        {
            // Works on a copy, so the caller's array is left as it is. Bit i mirrors over
            // planes[i], so bits 5 (binary 101) mirror over planes 0 and 2.
            double[] coor2 = coor.ToArray();
            for (int i = 0; i < planes.Length; i++)
            {
                if ((bits & (1 << i)) != 0) coor2 = Mirror(coor2, planes[i]);
            }
            return coor2;
        }

        /// <summary>
        /// Mirrors a coordinate over a reflection plane.
        /// </summary>
        public static double[] Mirror(double[] coor, double[] plane)
        {
            // Moves the point back along the normal by twice its distance, which needs a unit
            // normal. Example: a plane through the origin with normal (1,0,0) maps (3,1,0), at
            // distance 3, to (-3,1,0).
            double distance = SignedDistance(plane, coor);
            return new[] { coor[0] - 2 * distance * plane[3], coor[1] - 2 * distance * plane[4],
                coor[2] - 2 * distance * plane[5] };
        }

        /// <summary>
        /// The distance between a coordinate and a plane, >0 on the outward normal side.
        /// </summary>
        public static double SignedDistance(double[] plane, double[] coor)
        {
            // plane holds a point in [0..2] and a normal in [3..5]; the result is a true distance
            // only when the normal has unit length.
            return (coor[0] - plane[0]) * plane[3] + (coor[1] - plane[1]) * plane[4] +
                (coor[2] - plane[2]) * plane[5];
        }

        private static double[] Point(double[] plane)
        {
            return new[] { plane[0], plane[1], plane[2] };
        }

        private static double[] Normal(double[] plane)
        {
            return new[] { plane[3], plane[4], plane[5] };
        }

        private static double Dot(double[] a, double[] b)
        {
            return a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
        }

        private static double Distance(double[] a, double[] b)
        {
            return Math.Sqrt(Math.Pow(a[0] - b[0], 2) + Math.Pow(a[1] - b[1], 2) + Math.Pow(a[2] - b[2], 2));
        }

        /// <summary>
        /// Mirrors all eight corners and takes their box. For a plane normal to a coordinate axis
        /// this is exactly the mirrored box; for an oblique plane it encloses it.
        /// </summary>
        private static BoundingBox MirrorBox(BoundingBox box, double[] plane)
        {
            var mirroredBox = new BoundingBox();
            foreach (double x in new[] { box.MinX, box.MaxX })
            {
                foreach (double y in new[] { box.MinY, box.MaxY })
                {
                    foreach (double z in new[] { box.MinZ, box.MaxZ })
                    {
                        mirroredBox.IncludeCoor(Mirror(new[] { x, y, z }, plane));
                    }
                }
            }
            return mirroredBox;
        }

        private static double BoxError(BoundingBox box1, BoundingBox box2)
        {
            // The largest deviation among the six box bounds, so one misplaced side is enough to
            // exceed a tolerance.
            return new[] { box1.MinX - box2.MinX, box1.MinY - box2.MinY, box1.MinZ - box2.MinZ,
                box1.MaxX - box2.MaxX, box1.MaxY - box2.MaxY, box1.MaxZ - box2.MaxZ }.Select(Math.Abs).Max();
        }

        private static bool IsSameBox(BoundingBox box1, BoundingBox box2, double tolerance)
        {
            return BoxError(box1, box2) <= tolerance;
        }

        /// <summary>
        /// Returns double.MaxValue for a polyline without segments, which fails any tolerance test.
        /// </summary>
        public static double DistanceToSegments(double[] coor, double[][][] segments)
        {
            double distance = double.MaxValue;
            foreach (double[][] segment in segments)
            {
                distance = Math.Min(distance, DistanceToSegment(coor, segment[0], segment[1]));
            }
            return distance;
        }

        private static double[][][] TransformSegments(double[][][] segments, double[][] planes, int bits)
        {
            return segments.Select(segment => new[] { Transform(segment[0], planes, bits),
                Transform(segment[1], planes, bits) }).ToArray();
        }

        /// <summary>
        /// Projects p onto the line through a and b and clamps the parameter to the segment; a
        /// zero-length segment uses a. Example: a = (0,0,0), b = (2,0,0), p = (3,1,0) gives t = 6/4
        /// = 1.5, clamped to 1, so the distance to b is sqrt(2).
        /// </summary>
        private static double DistanceToSegment(double[] p, double[] a, double[] b)
        {
            var ab = new[] { b[0] - a[0], b[1] - a[1], b[2] - a[2] };
            var ap = new[] { p[0] - a[0], p[1] - a[1], p[2] - a[2] };
            double ab2 = Dot(ab, ab);
            double t = ab2 <= 0 ? 0 : Math.Max(0, Math.Min(1, Dot(ap, ab) / ab2));
            return Distance(p, new[] { a[0] + t * ab[0], a[1] + t * ab[1], a[2] + t * ab[2] });
        }

        /// <summary>
        /// Projects p onto the triangle's plane and returns the perpendicular distance if the
        /// projection falls inside. Otherwise, and for degenerate triangles, it returns the nearest
        /// of the three edge distances.
        /// </summary>
        public static double DistanceToTriangle(double[] p, double[] a, double[] b, double[] c)
        {
            var u = new[] { b[0] - a[0], b[1] - a[1], b[2] - a[2] };
            var v = new[] { c[0] - a[0], c[1] - a[1], c[2] - a[2] };
            var w = new[] { u[1] * v[2] - u[2] * v[1], u[2] * v[0] - u[0] * v[2], u[0] * v[1] - u[1] * v[0] };
            double length = Math.Sqrt(Dot(w, w));
            if (length > 0)
            {
                var normal = new[] { w[0] / length, w[1] / length, w[2] / length };
                double normalDistance = Dot(new[] { p[0] - a[0], p[1] - a[1], p[2] - a[2] }, normal);
                var q = new[] { p[0] - normalDistance * normal[0], p[1] - normalDistance * normal[1],
                    p[2] - normalDistance * normal[2] };
                var ap = new[] { q[0] - a[0], q[1] - a[1], q[2] - a[2] };
                double uu = Dot(u, u);
                double uv = Dot(u, v);
                double vv = Dot(v, v);
                double up = Dot(ap, u);
                double vp = Dot(ap, v);
                double denominator = uu * vv - uv * uv;
                if (denominator > 0)
                {
                    // s and t locate the projection along u and v; the projection is inside when
                    // both are non-negative and their sum is at most 1.
                    double s = (vv * up - uv * vp) / denominator;
                    double t = (uu * vp - uv * up) / denominator;
                    if (s >= 0 && t >= 0 && s + t <= 1) return Math.Abs(normalDistance);
                }
            }
            return Math.Min(DistanceToSegment(p, a, b), Math.Min(DistanceToSegment(p, b, c), DistanceToSegment(p, c, a)));
        }

        /// <summary>
        /// Geometry of one part sampled from its visualization: node coordinates, vertices, edge
        /// polylines and ends, per-face triangles, seam markers, area and volume, all taken from
        /// the mesh nodes.
        /// </summary>
        private class CellShape
        {
            public readonly BoundingBox Box = new BoundingBox();
            public readonly List<double[]> NodeCoors = new List<double[]>();
            public readonly List<double[]> VertexCoors = new List<double[]>();
            public readonly List<double[][][]> EdgeSegments = new List<double[][][]>();
            public readonly List<double[][]> EdgeEnds = new List<double[][]>();
            public readonly List<List<double[][]>> FaceTriangles = new List<List<double[][]>>();
            /// <summary>
            /// Indexes of edges that are seams of cylinder-like faces, and indexes into VertexCoors
            /// of the vertices at their ends.
            /// </summary>
            public readonly HashSet<int> SeamEdgeIds = new HashSet<int>();
            public readonly HashSet<int> SeamVertexIndices = new HashSet<int>();
            public readonly double Area;
            public readonly double Volume;

            public CellShape(GeometryPart part, FeMesh geometry)
            {
                var visualization = part.Visualization;
                // all nodes
                var nodeIds = new HashSet<int>();
                // Every node used by a visualization cell, each counted once.
                foreach (int[] cell in visualization.Cells) nodeIds.UnionWith(cell);
                foreach (int nodeId in nodeIds)
                {
                    var coor = geometry.Nodes[nodeId].Coor;
                    NodeCoors.Add(coor);
                    Box.IncludeCoor(coor);
                }
                // the vertex nodes of the seam edges of cylinder-like surfaces
                var seamNodeIds = new HashSet<int>();
                if (visualization.FaceEdgeIds != null && visualization.EdgeCellIdsByEdge != null)
                {
                    for (int faceId = 0; faceId < visualization.FaceEdgeIds.Length; faceId++)
                    {
                        int edgeId;
                        if (!visualization.IsSurfaceACylinderLike(faceId, out edgeId)) continue;
                        SeamEdgeIds.Add(edgeId);
                        seamNodeIds.UnionWith(visualization.GetVertexNodeIdsForEdgeId(edgeId));
                    }
                }
                // vertices
                if (visualization.VertexNodeIds != null)
                {
                    foreach (int nodeId in visualization.VertexNodeIds)
                    {
                        // The index is recorded before the add, so it equals the new vertex's
                        // position in VertexCoors.
                        if (seamNodeIds.Contains(nodeId)) SeamVertexIndices.Add(VertexCoors.Count);
                        VertexCoors.Add(geometry.Nodes[nodeId].Coor);
                    }
                }
                // edges
                if (visualization.EdgeCellIdsByEdge != null)
                {
                    for (int edgeId = 0; edgeId < visualization.EdgeCellIdsByEdge.Length; edgeId++)
                    {
                        var segments = new List<double[][]>();
                        foreach (int edgeCellId in visualization.EdgeCellIdsByEdge[edgeId])
                        {
                            var ele = visualization.EdgeCells[edgeCellId];
                            // Each edge cell becomes a two-point segment, and the edge becomes the
                            // polyline of those segments.
                            segments.Add(new[] { geometry.Nodes[ele[0]].Coor, geometry.Nodes[ele[1]].Coor });
                        }
                        EdgeSegments.Add(segments.ToArray());
                        // EdgeEnds shares its index with EdgeSegments, which GetVertexName and
                        // FindImage rely on.
                        EdgeEnds.Add(visualization.GetVertexNodeIdsForEdgeId(edgeId)
                            .Select(nodeId => geometry.Nodes[nodeId].Coor).ToArray());
                    }
                }
                // surface area and volume
                double area = 0;
                double volume = 0;
                for (int faceId = 0; faceId < visualization.CellIdsByFace.Length; faceId++)
                {
                    var triangles = new List<double[][]>();
                    foreach (int cellId in visualization.CellIdsByFace[faceId])
                    {
                        var cell = visualization.Cells[cellId];
                        // Only the first three nodes of each cell are used, so cells are handled
                        // as triangles.
                        var c0 = geometry.Nodes[cell[0]].Coor;
                        var c1 = geometry.Nodes[cell[1]].Coor;
                        var c2 = geometry.Nodes[cell[2]].Coor;
                        triangles.Add(new[] { c0, c1, c2 });
                        var u = new[] { c1[0] - c0[0], c1[1] - c0[1], c1[2] - c0[2] };
                        var v = new[] { c2[0] - c0[0], c2[1] - c0[1], c2[2] - c0[2] };
                        var w = new[] { u[1] * v[2] - u[2] * v[1], u[2] * v[0] - u[0] * v[2], u[0] * v[1] - u[1] * v[0] };
                        area += 0.5 * Math.Sqrt(Dot(w, w));
                        // Sums the signed volumes of tetrahedra spanned from the origin to each
                        // triangle, c0·(c1×c2)/6. For a closed surface with consistent orientation
                        // this gives the enclosed volume; the absolute value below removes the
                        // sign of that orientation.
                        volume += Dot(c0, new[] { c1[1] * c2[2] - c1[2] * c2[1], c1[2] * c2[0] - c1[0] * c2[2],
                            c1[0] * c2[1] - c1[1] * c2[0] }) / 6;
                    }
                    FaceTriangles.Add(triangles);
                }
                Area = area;
                Volume = Math.Abs(volume);
                // use the CAD mass properties when available
                var properties = part.MassProperties;
                // CAD mass properties replace the mesh estimates only for CAD parts that have an
                // inertia matrix and a positive volume and area.
                if (part.IsCADPart && properties.InertiaMatrixCG != null && properties.Volume > 0 && properties.Area > 0)
                {
                    Area = properties.Area;
                    Volume = properties.Volume;
                }
            }

            /// <summary>
            /// The plane of a planar face as a coordinate and an outward normal.
            /// </summary>
            public double[] GetFacePlane(int faceId)
            {
                // Uses the first non-degenerate triangle of the face.
                foreach (double[][] triangle in FaceTriangles[faceId])
                {
                    var c0 = triangle[0];
                    var c1 = triangle[1];
                    var c2 = triangle[2];
                    var u = new[] { c1[0] - c0[0], c1[1] - c0[1], c1[2] - c0[2] };
                    var v = new[] { c2[0] - c0[0], c2[1] - c0[1], c2[2] - c0[2] };
                    var normal = new[] { u[1] * v[2] - u[2] * v[1], u[2] * v[0] - u[0] * v[2],
                        u[0] * v[1] - u[1] * v[0] };
                    double length = Math.Sqrt(Dot(normal, normal));
                    if (length <= 0) continue;
                    normal = new[] { normal[0] / length, normal[1] / length, normal[2] / length };
                    // make the normal point to a consistent direction
                    int axis = Math.Abs(normal[0]) >= Math.Abs(normal[1]) ?
                        (Math.Abs(normal[0]) >= Math.Abs(normal[2]) ? 0 : 2) :
                        (Math.Abs(normal[1]) >= Math.Abs(normal[2]) ? 1 : 2);
                    if (normal[axis] < 0) normal = new[] { -normal[0], -normal[1], -normal[2] };
                    return new[] { c0[0], c0[1], c0[2], normal[0], normal[1], normal[2] };
                }
                return null;
            }

            /// <summary>
            /// Nearest distance to any triangle of any face; double.MaxValue when the shape has
            /// none.
            /// </summary>
            public double DistanceToSurface(double[] coor)
            {
                double distance = double.MaxValue;
                foreach (var triangles in FaceTriangles)
                {
                    foreach (double[][] triangle in triangles)
                    {
                        distance = Math.Min(distance, DistanceToTriangle(coor, triangle[0], triangle[1], triangle[2]));
                    }
                }
                return distance;
            }

            /// <summary>
            /// The mirrored sample normal passed in has unit length. Triangles tilted more than
            /// about 60 degrees from it are ignored; if none remain, the result is double.MaxValue.
            /// </summary>
            public double DistanceToSurface(double[] coor, double[] normal)
            {
                double distance = double.MaxValue;
                foreach (var triangles in FaceTriangles)
                {
                    foreach (double[][] triangle in triangles)
                    {
                        var triangleNormal = GetTriangleNormal(triangle);
                        if (triangleNormal == null || Math.Abs(Dot(triangleNormal, normal)) < 0.5) continue;
                        distance = Math.Min(distance, DistanceToTriangle(coor, triangle[0], triangle[1], triangle[2]));
                    }
                }
                return distance;
            }

            /// <summary>
            /// Samples a face by the centroid and unit normal of its largest triangle. Returns
            /// false when every triangle is degenerate, and the caller then skips the face.
            /// </summary>
            public bool GetFaceSample(int faceId, out double[] center, out double[] normal)
            {
                center = null;
                normal = null;
                double area = 0;
                foreach (double[][] triangle in FaceTriangles[faceId])
                {
                    double triangleArea = TriangleArea(triangle);
                    var triangleNormal = GetTriangleNormal(triangle);
                    // Because area starts at 0, a zero-area triangle is never chosen, and a later
                    // triangle of equal area does not replace an earlier one.
                    if (triangleArea <= area || triangleNormal == null) continue;
                    area = triangleArea;
                    normal = triangleNormal;
                    center = new[] { (triangle[0][0] + triangle[1][0] + triangle[2][0]) / 3,
                        (triangle[0][1] + triangle[1][1] + triangle[2][1]) / 3,
                        (triangle[0][2] + triangle[1][2] + triangle[2][2]) / 3 };
                }
                return center != null;
            }

            private static double[] GetTriangleNormal(double[][] triangle)
            {
                var c0 = triangle[0];
                var c1 = triangle[1];
                var c2 = triangle[2];
                var u = new[] { c1[0] - c0[0], c1[1] - c0[1], c1[2] - c0[2] };
                var v = new[] { c2[0] - c0[0], c2[1] - c0[1], c2[2] - c0[2] };
                var normal = new[] { u[1] * v[2] - u[2] * v[1], u[2] * v[0] - u[0] * v[2],
                    u[0] * v[1] - u[1] * v[0] };
                double length = Math.Sqrt(Dot(normal, normal));
                // Null for a degenerate triangle; the winding order decides the direction.
                return length <= 0 ? null : new[] { normal[0] / length, normal[1] / length, normal[2] / length };
            }

            /// <summary>
            /// Finds the index of the shape's item that is the mirror image of an item of
            /// another shape, or -1.
            /// </summary>
            public int FindImage(CellShape source, int itemId, GeometryType type, double[][] planes, int bits,
                double vertexTolerance, double curveTolerance)
            {
                // Vertices have no image search, so selected vertices always report -1.
                if (type == GeometryType.Vertex) return -1;
                if (type == GeometryType.Edge)
                {
                    if (itemId < 0 || itemId >= source.EdgeSegments.Count) return -1;
                    var mirrored = TransformSegments(source.EdgeSegments[itemId], planes, bits);
                    var mirroredEnds = source.EdgeEnds[itemId].Select(coor => Transform(coor, planes, bits)).ToArray();
                    for (int i = 0; i < EdgeSegments.Count; i++)
                    {
                        // Candidates must have as many ends as the mirrored edge, and each end
                        // must lie on some mirrored end. Ends alone do not pin down an edge, since
                        // two edges can join the same vertices, so the curves are compared next.
                        if (EdgeEnds[i].Length != mirroredEnds.Length) continue;
                        // the ends must pair up
                        if (!EdgeEnds[i].All(end => mirroredEnds.Any(other => Distance(end, other) <= vertexTolerance))) continue;
                        // each coordinate must lie on the other curve, in both directions
                        var segments = EdgeSegments[i];
                        // Both directions are needed: one direction alone would accept a short
                        // edge lying along part of a longer one.
                        if (!mirrored.SelectMany(segment => segment).All(coor => DistanceToSegments(coor, segments) <= curveTolerance)) continue;
                        if (!segments.SelectMany(segment => segment).All(coor => DistanceToSegments(coor, mirrored) <= curveTolerance)) continue;
                        // The first edge passing every check is returned.
                        return i;
                    }
                    return -1;
                }
                if (type == GeometryType.SolidSurface)
                {
                    if (itemId < 0 || itemId >= source.FaceTriangles.Count) return -1;
                    // A face matches when its total area is within 1 % of the source face and the
                    // mirrored centroid of the source's first triangle lies within the curve
                    // tolerance of one of its triangles.
                    double area = source.FaceTriangles[itemId].Sum(triangle => TriangleArea(triangle));
                    var sourceTriangle = source.FaceTriangles[itemId][0];
                    // the mirrored center of the first triangle of the surface
                    var sample = Transform(new[] { (sourceTriangle[0][0] + sourceTriangle[1][0] + sourceTriangle[2][0]) / 3,
                        (sourceTriangle[0][1] + sourceTriangle[1][1] + sourceTriangle[2][1]) / 3,
                        (sourceTriangle[0][2] + sourceTriangle[1][2] + sourceTriangle[2][2]) / 3 }, planes, bits);
                    for (int i = 0; i < FaceTriangles.Count; i++)
                    {
                        if (Math.Abs(FaceTriangles[i].Sum(triangle => TriangleArea(triangle)) - area) > 0.01 * area) continue;
                        // The first face passing both tests is returned.
                        if (FaceTriangles[i].Any(triangle => DistanceToTriangle(sample, triangle[0], triangle[1], triangle[2]) <= curveTolerance)) return i;
                    }
                    return -1;
                }
                return -1;
            }

            /// <summary>
            /// Half the length of the cross product of two sides.
            /// </summary>
            private static double TriangleArea(double[][] triangle)
            {
                var c0 = triangle[0];
                var c1 = triangle[1];
                var c2 = triangle[2];
                var u = new[] { c1[0] - c0[0], c1[1] - c0[1], c1[2] - c0[2] };
                var v = new[] { c2[0] - c0[0], c2[1] - c0[1], c2[2] - c0[2] };
                var w = new[] { u[1] * v[2] - u[2] * v[1], u[2] * v[0] - u[0] * v[2], u[0] * v[1] - u[1] * v[0] };
                return 0.5 * Math.Sqrt(Dot(w, w));
            }

        }
    }
}
