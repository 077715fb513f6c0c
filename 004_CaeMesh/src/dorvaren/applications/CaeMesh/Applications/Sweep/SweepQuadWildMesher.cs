/*
 * Meshes a group of surfaces with the external QuadWild programs and turns their output into nodes
 * and elements on gmsh's model. Mesh writes the group's triangles and feature files, runs a
 * preparation stage and a quad-generation stage, and reads the chosen OBJ output. MapOutput then
 * ties each output node to a vertex, to a position along an edge or to a surface interior, and a
 * quality check decides whether the result is kept. ApplyEdgeNodes and AddSurfaceMesh both read
 * the mesh stored in group.Mesh and first compare each edge's node count with the stored one.
 * Failures are reported by throwing CaeException.
 */
using CaeGlobals;
using GmshCommon;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace CaeMesh.Sweep
{
    /// <summary>
    /// Turns a group's patch into QuadWild's input, runs QuadWild, and puts its output back
    /// where gmsh's mesh had been.
    /// </summary>
    public static class SweepQuadWildMesher
    {
        /// <summary>
        /// Vertex matching tolerance as a fraction of the input's diagonal; MapOutput raises it to
        /// at least the single-precision floor.
        /// </summary>
        private const double _vertexTolerance = 1e-6;
        /// <summary>
        /// Edge matching tolerance, scaled like the vertex one but ten times looser; it also grows
        /// each edge's search box in MapOutput.
        /// </summary>
        private const double _edgeTolerance = 1E-5;
        /// <summary>
        /// Multiplied by the largest absolute input coordinate to give an absolute floor, so a
        /// small part far from the origin is not held to a tolerance finer than single precision at
        /// that magnitude.
        /// </summary>
        private const double _singlePrecision = 1E-6;
        /// <summary>
        /// Fraction of the nearest polyline segment's length that an interior node may lie from its
        /// inner edge; a segment of 0.5 allows 0.01.
        /// </summary>
        private const double _curveTolerance = 2E-2;
        /// <summary>
        /// ApplyEdgeNodes leaves an edge node in place when its projected position is closer than
        /// this fraction of the group's diagonal to where it is now.
        /// </summary>
        private const double _moveTolerance = 1E-10;
        /// <summary>
        /// Target number of sampled faces per region for the surface vote, and of sampled elements
        /// per surface for the orientation vote; the step is the count divided by 15 in integer
        /// division.
        /// </summary>
        private const int _numOfSurfaceSamples = 15;
        /// <summary>
        /// Lowest accepted corner sine, which a corner meets between about 8.6 and 171.4 degrees;
        /// triangles are judged against it through GetQuality.
        /// </summary>
        private const double _minQuality = 0.15;
        //< a quadrilateral's corner at a sharp vertex must keep this fraction of the sine of the vertex's angle
        private const double _sharpCornerQualityFraction = 0.9;

        /// <summary>
        /// Writes one line per transfinite face that belongs to the group, has triangles in the
        /// input and has all its corners among the input's vertices; every other face is skipped
        /// without a message, and an empty list is still passed to WriteLines.
        /// </summary>
        private static void WriteTransfiniteFile(
            string fileName, SweepQuadWildGroup group, SweepQuadWildInput input,
            TransfiniteFace[] transfiniteFaces, Func<TransfiniteFace, int> getPolarCornerIndex)
        {
            var lines = new List<string>();
            // A null transfiniteFaces array is treated as empty below.
            var faceIds = new HashSet<int>(group.SurfaceIds);
            foreach (var face in transfiniteFaces ?? new TransfiniteFace[0])
            {
                if (!faceIds.Contains(face.FaceId))
                    continue;
                // Scans every input triangle once per face, so the cost grows as faces times
                // triangles.
                var triangleIndexes =
                    Enumerable.Range(0, input.Triangles.Length).
                    Where(i => input.TriangleSurfaceIds[i] == face.FaceId).ToArray();
                if (triangleIndexes.Length == 0)
                    continue;
                // VertexIdNode maps a vertex ID to an index into Coors; a face with a corner
                // missing from it can't be placed, so it is left out.
                if (!face.CornerNodeIds.All(input.VertexIdNode.ContainsKey))
                    continue;

                //< the centroid of one representative triangle of the face, the middle one of
                //< its triangles, supplies the face's center
                var sampled = input.Triangles[triangleIndexes[triangleIndexes.Length / 2]];
                var center = new double[3];
                foreach (var vertexId in sampled)
                    for (int j = 0; j < 3; j++)
                        center[j] += input.Coors[vertexId][j] / sampled.Length;
                var cornerCoors = face.CornerNodeIds.Select(vertexId =>
                {
                    var node = input.VertexIdNode[vertexId];
                    return input.Coors[node];
                }).ToArray();
                // Without a getPolarCornerIndex callback the polar corner index is -1; the label
                // names the face by its ID.
                lines.Add(QuadWildTransfiniteFile.GetFaceLine(
                    face.NumberOfSides, getPolarCornerIndex?.Invoke(face) ?? -1,
                    center, cornerCoors, "Surface " + face.FaceId));
            }
            QuadWildTransfiniteFile.WriteLines(fileName, lines);
        }

        /// <summary>
        /// Meshes a group's patch with QuadWild and maps its output back to gmsh's group.
        /// Throws a <see cref="CaeException"/> when QuadWild cannot mesh the group or when its
        /// output does not fit gmsh's mesh.
        /// </summary>
        public static SweepQuadWildMesh Mesh(
            SweepQuadWildGroup group, SweepMesh sweepMesh, string runtimeDirectory,
            string workDirectory, Action<string> writeOutput,
            TransfiniteFace[] transfiniteFaces, Func<TransfiniteFace, int> getPolarCornerIndex)
        {
            // Both executables are looked up in the runtime directory and validated together
            // before any file is written.
            string quadWildExe = Path.Combine(runtimeDirectory, "quadwild.exe");
            string tracerExe = Path.Combine(runtimeDirectory, "quad_from_patches.exe");
            QuadWildRuntime.ValidateRuntime(quadWildExe, tracerExe, runtimeDirectory);

            //< extended-length path: the group's files may exceed MAX_PATH
            string groupDirectory = QuadWildRuntime.GetExtendedLengthPath(
                Path.Combine(workDirectory, "Group_" + group.Index));
            // Each group gets its own directory named after its index, so groups sharing a work
            // directory keep their files apart, and a rerun of the same index reuses the same file
            // names.
            Directory.CreateDirectory(groupDirectory);

            string inputObj = Path.Combine(groupDirectory, "input.obj");
            string sharpFile = Path.Combine(groupDirectory, "input.sharp");
            string cornerNodesFile = Path.Combine(groupDirectory, "input.cnodes");
            string transfiniteFacesFile = Path.Combine(groupDirectory, "input.tfaces");
            string prepConfig = Path.Combine(groupDirectory, "prep.txt");
            string flowConfig = Path.Combine(groupDirectory, "flow.txt");
            string remeshedObj = Path.Combine(groupDirectory, "input_rem.obj");
            //< the common stem of the traced patch files
            string prev = Path.Combine(groupDirectory, "input_rem_p0");
            string prevObj = prev + ".obj";
            string[] patchFiles = new[]
            {
                prevObj, prev + ".patch", prev + ".corners", prev + ".feature", prev + ".c_feature"
            };
            // The two stage-2 outputs differ only by suffix; QuadWildSmooth picks which one is
            // read.
            string smoothOutput = prev + "_1_quadrangulation_smooth.obj";
            string nakedOutput = prev + "_1_quadrangulation.obj";

            //< the group's patch as QuadWild's input
            var input = SweepQuadWildInput.Read(group);
            // Write receives the four input file names together with the group's fixed edge IDs.
            input.Write(inputObj, sharpFile, cornerNodesFile, group.FixedEdgeIds);

            // Deleted first so that, when neither transfinite option is on, no transfinite file
            // from an earlier run remains in the group directory.
            QuadWildRuntime.DeleteIfExists(transfiniteFacesFile);
            if (sweepMesh.IsTransfiniteThreeSided || sweepMesh.TransfiniteFourSided)
                WriteTransfiniteFile(transfiniteFacesFile, group, input, transfiniteFaces, getPolarCornerIndex);

            //< stage 1: prepare the patch and its feature edges, trace the patches on its inner
            //< edges, and densify them — everything up to remeshed.obj
            QuadWildRuntime.WritePrepConfig(runtimeDirectory, prepConfig, oldAlgorithm: false);
            // Every path is quoted because the work directory may contain spaces.
            string prepParams = QuadWildRuntime.Quote(inputObj) + " 2 " + QuadWildRuntime.Quote(prepConfig) +
                " " + QuadWildRuntime.Quote(sharpFile);
            // Removed before the stage so that a remeshed file left by an earlier run can't pass
            // the check below.
            QuadWildRuntime.DeleteIfExists(remeshedObj);
            QuadWildRuntime.RunStage(
                "preparation and patch tracing of " + group.GetDescription(),
                quadWildExe, prepParams, patchFiles);
            //< a group QuadWild discarded is a hard failure, likewise the one it leaves no
            //< remeshed output for; in both cases Mesh leaves gmsh's mesh untouched
            QuadWildRuntime.EnsureNoPatchesErased(remeshedObj, prevObj, null);

            //< stage 2: generate the quadrilaterals from the traced patches with fixed flow
            //< options and any transfinite options
            var flowOptions = new List<string>
            {
                "input_line_count 0", "smooth_curves 0", "rotate_edges 0",
                "boundary_layer 0", "strip_coarser_side 0", "max_quad_excess 0",
                "hole_keeps_pattern 0"
            };
            // The transfinite options are appended after the fixed ones and take the three-sided
            // and four-sided switches and the angle from sweepMesh.
            flowOptions.AddRange(QuadWildRuntime.GetTransfiniteFlowOptions(
                sweepMesh.IsTransfiniteThreeSided, sweepMesh.TransfiniteFourSided, sweepMesh.TransfiniteAngleDeg));
            QuadWildRuntime.WriteFlowConfig(runtimeDirectory, flowConfig,
                sweepMesh.QuadWildFlowProfile, sweepMesh.QuadWildAlpha, flowOptions);
            // Stage 2 reads the traced patch mesh written by stage 1, not the remeshed one.
            string flowParams1 = QuadWildRuntime.Quote(prevObj) + " 1 " + QuadWildRuntime.Quote(flowConfig);
            QuadWildRuntime.RunStage("quad generation of " + group.GetDescription(),
                tracerExe, flowParams1, new[] { nakedOutput, smoothOutput });

            ReadObj(sweepMesh.QuadWildSmooth ? smoothOutput : nakedOutput,
                out var nodeCoors, out var faces);
            // MapOutput throws when the output can't be tied to the group's vertices, edges and
            // surfaces, so the quality check only sees a mapped mesh; it needs that mesh to know
            // which corners sit on vertices and on which surface.
            var mesh = MapOutput(group, input, nodeCoors, faces);

            //< a mesh below the quality limit falls back to gmsh's mesh like a failed QuadWild
            //< run. A quadrilateral's corner at a sharp vertex needs only a fraction of the sine
            //< of that vertex's angle.
            int numOfQuads = faces.Count(face => face.Length == 4);
            // The reported minimum is the plain one without the sharp-vertex relief, so a mesh
            // that passes the check can still report a value below 0.15.
            double minQuality = GetMinQuality(faces, nodeCoors);
            if (!IsAboveQualityLimit(faces, nodeCoors, mesh, input))
            {
                string message =
                    "The QuadWild mesh of " + group.GetDescription() +
                    " has a minimum quality of " + Math.Round(minQuality, 3) + ".";
                // With fallback on, the CaeException is the same signal as a failed QuadWild run
                // and gmsh's mesh is kept; with it off, only a message is written and the QuadWild
                // mesh is returned.
                if (sweepMesh.QuadWildFallbackToGmsh)
                    throw new CaeException(message);
                writeOutput?.Invoke("Sweep: " + message +
                    " The fallback to gmsh is turned off, so the mesh is kept.");
            }
            // ReadObj admits only triangles and quadrilaterals, so whatever is not a quadrilateral
            // is counted as a triangle; 40 quadrilaterals among 42 faces add "and 2 triangles".
            writeOutput?.Invoke("Sweep: QuadWild meshed " + group.GetDescription() + " with " +
                numOfQuads + " quadrilaterals" +
                (numOfQuads < faces.Count ? " and " + (faces.Count - numOfQuads) + " triangles" : "") +
                ", minimum quality " + Math.Round(minQuality, 3) + ". " + DescribeFreeEdges(group, mesh));
            return mesh;
        }

        /// <summary>
        /// Starts from 1, the best possible sine, so an empty face list reports 1, and any
        /// degenerate face pulls the minimum down to -1.
        /// </summary>
        private static double GetMinQuality(List<int[]> faces, List<double[]> nodeCoors)
        {
            double minQuality = 1;
            foreach (var face in faces)
                minQuality = Math.Min(minQuality, GetQuality(face, nodeCoors));
            return minQuality;
        }

        /// <summary>
        /// Returns whether every face is above the quality limit. A quadrilateral's corner at a
        /// vertex where the patch's triangles sweep less than a right angle only needs a
        /// fraction of the sine of that swept angle.
        /// </summary>
        private static bool IsAboveQualityLimit(
            List<int[]> faces, List<double[]> nodeCoors, SweepQuadWildMesh mesh, SweepQuadWildInput input)
        {
            // Corner sines are gathered first; a single degenerate face fails the whole mesh.
            var sines = new List<double[]>();
            for (int i = 0; i < faces.Count; i++)
            {
                if (!GetCorners(faces[i], nodeCoors, out var faceSines, out _))
                    return false;
                sines.Add(faceSines);
            }

            //< the angle the triangles of each surface sweep around each vertex
            var vertexIdNode = input.VertexIdNode.ToDictionary(
                entry => entry.Value, entry => entry.Key);
            // Keyed by vertex ID and surface ID, since a vertex shared by two surfaces sweeps a
            // different angle in each; only triangle corners that are vertices contribute. A
            // vertex fanned by three 30 degree triangle corners on one surface sums to pi/2.
            var sweptAngles = new Dictionary<(int, int), double>();
            for (int i = 0; i < input.Triangles.Length; i++)
            {
                var triangle = input.Triangles[i];
                for (int j = 0; j < 3; j++)
                {
                    if (!vertexIdNode.TryGetValue(triangle[j], out int vertexId))
                        continue;
                    var apex = new Vec3D(input.Coors[triangle[j]]);
                    var u = new Vec3D(input.Coors[triangle[(j + 1) % 3]]) - apex;
                    var v = new Vec3D(input.Coors[triangle[(j + 2) % 3]]) - apex;
                    // A zero-length side yields no angle, so that corner adds nothing to the sum.
                    double lengths = u.Len * v.Len;
                    if (lengths == 0)
                        continue;
                    var key = (vertexId, input.TriangleSurfaceIds[i]);
                    sweptAngles.TryGetValue(key, out var sumAngle);
                    // The cosine is clamped to [-1, 1] so that rounding slightly past 1 can't make
                    // Math.Acos return NaN.
                    sweptAngles[key] = sumAngle +
                        Math.Acos(Math.Max(-1, Math.Min(1, Vec3D.DotProduct(u, v) / lengths)));
                }
            }

            // Triangles get no corner relief and are judged by GetQuality alone; quadrilaterals
            // are judged corner by corner.
            for (int i = 0; i < faces.Count; i++)
            {
                if (faces[i].Length != 4)
                {
                    if (GetQuality(faces[i], nodeCoors) < _minQuality)
                        return false;
                    continue;
                }
                for (int j = 0; j < 4; j++)
                {
                    // The relief applies only below pi/2 and can only lower the limit: a swept
                    // angle of 8 degrees gives 0.9 × 0.139 ≈ 0.125 in place of 0.15, while 10
                    // degrees gives 0.9 × 0.174 ≈ 0.156 and leaves 0.15, so it takes effect below
                    // about 9.6 degrees.
                    double limit = _minQuality;
                    // MapOutput builds mesh.Elements in the same order as faces, so index i names
                    // the same face in both lists; a node of dimension 0 carries the vertex ID as
                    // its tag.
                    var node = mesh.Elements[i][j];
                    if (node.Dimension == 0 &&
                        sweptAngles.TryGetValue(
                            (node.Tag, mesh.ElementSurfaceIds[i]), out var sweptAngle) &&
                        sweptAngle < Math.PI / 2)
                        limit = Math.Min(limit, _sharpCornerQualityFraction * Math.Sin(sweptAngle));
                    if (sines[i][j] < limit)
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A quadrilateral's smallest corner sine; for a triangle, its smallest non-positive
        /// corner sine and the sine of its largest angle when that is obtuse; -1 for a
        /// degenerate face.
        /// </summary>
        private static double GetQuality(int[] face, List<double[]> nodeCoors)
        {
            // A degenerate face gets -1, which lies below any limit.
            if (!GetCorners(face, nodeCoors, out var sines, out var angles))
                return -1;

            // For a quadrilateral every corner sine counts. For a triangle, only non-positive
            // sines count, and the largest of the other angles counts only when it is obtuse.
            // Angles of 120, 30 and 30 degrees give sin 120° ≈ 0.866, an acute triangle keeps 1,
            // and a rhombus with 30 degree corners gives 0.5.
            double quality = 1;
            double sharpestAngle = 0;
            for (int i = 0; i < face.Length; i++)
            {
                if (face.Length == 4 || sines[i] <= 0)
                    quality = Math.Min(quality, sines[i]);
                else
                    sharpestAngle = Math.Max(sharpestAngle, angles[i]);
            }
            if (sharpestAngle > Math.PI / 2)
                quality = Math.Min(quality, Math.Sin(sharpestAngle));
            return quality;
        }

        /// <summary>
        /// Computes the sine and the angle of each corner of a face, no surface knowledge needed.
        /// </summary>
        private static bool GetCorners(int[] face, List<double[]> nodeCoors, out double[] sines, out double[] angles)
        {
            // Corners are walked in face order, with u pointing to the next node and v to the
            // previous one. On the counter-clockwise unit square the area vector (0,0,2)
            // normalizes to (0,0,1), and at (0,0) u=(1,0,0) and v=(0,1,0) give sine 1 and angle
            // pi/2. A reflex corner of a quadrilateral turns against the area vector and gets a
            // negative sine.
            int numOfNodes = face.Length;
            sines = new double[numOfNodes];
            angles = new double[numOfNodes];

            var areaVector = GetAreaVector(face, nodeCoors);
            // When Normalize reports zero, the face has no direction to measure its corners
            // against and is reported as degenerate.
            if (areaVector.Normalize() == 0)
                return false;

            for (int i = 0; i < numOfNodes; i++)
            {
                var apex = new Vec3D(nodeCoors[face[i]]);
                var u = new Vec3D(nodeCoors[face[(i + 1) % numOfNodes]]) - apex;
                var v = new Vec3D(nodeCoors[face[(i + numOfNodes - 1) % numOfNodes]]) - apex;
                double lengths = u.Len * v.Len;
                // Two coincident neighbouring nodes also make the face degenerate.
                if (lengths == 0)
                    return false;
                sines[i] = Vec3D.DotProduct(Vec3D.CrossProduct(u, v), areaVector) / lengths;
                // Atan2 of the signed sine and the cosine gives an angle in (-pi, pi], so a reflex
                // corner reads as negative.
                angles[i] = Math.Atan2(sines[i], Vec3D.DotProduct(u, v) / lengths);
            }
            return true;
        }

        /// <summary>
        /// Twice the area vector of a face: the sum of the cross products of the position
        /// vectors of its consecutive vertices.
        /// </summary>
        private static Vec3D GetAreaVector(int[] face, List<double[]> nodeCoors)
        {
            // For a closed polygon the sum doesn't depend on the origin: the unit square
            // (0,0),(1,0),(1,1),(0,1) gives (0,0,2), twice its area along +z. For a non-planar
            // quadrilateral it equals twice the sum of the area vectors of the triangles (0,1,2)
            // and (0,2,3).
            var areaVector = new Vec3D();
            for (int i = 0; i < face.Length; i++)
                areaVector += Vec3D.CrossProduct(
                    new Vec3D(nodeCoors[face[i]]), new Vec3D(nodeCoors[face[(i + 1) % face.Length]]));
            return areaVector;
        }

        /// <summary>
        /// Lists the group's free edges with the number of elements on each.
        /// </summary>
        private static string DescribeFreeEdges(SweepQuadWildGroup group, SweepQuadWildMesh mesh)
        {
            // Each ID is followed by mesh.GetNumOfElements for that edge, giving for example "Free
            // edges: Edge 3 (12), Edge 7 (8)."
            var edgeIds = group.FreeEdgeIds.ToArray();
            if (edgeIds.Length == 0)
                return "Every edge was fixed.";
            return "Free edges: " +
                string.Join(", ", edgeIds.Select(id => "Edge " + id + " (" + mesh.GetNumOfElements(id) + ")")) + ".";
        }

        /// <summary>
        /// Reads a QuadWild output file's nodes and faces.
        /// </summary>
        private static void ReadObj(string fileName, out List<double[]> nodeCoors, out List<int[]> faces)
        {
            // Only "v " and "f " lines are read; "vt", "vn" and any other records are ignored
            // because the prefix test includes the space.
            nodeCoors = new List<double[]>();
            faces = new List<int[]>();
            var delimiters = new[] { ' ', '\t' };
            foreach (string line in File.ReadLines(fileName))
            {
                if (line.StartsWith("v ", StringComparison.Ordinal))
                {
                    string[] parts = line.Split(delimiters, StringSplitOptions.RemoveEmptyEntries);
                    // Coordinates are parsed with the invariant culture so that a decimal point
                    // reads the same under every system locale; a "v" line with fewer than three
                    // values throws from the index access.
                    nodeCoors.Add(new[]
                    {
                        double.Parse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture),
                        double.Parse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture),
                        double.Parse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture)
                    });
                }
                else if (line.StartsWith("f ", StringComparison.Ordinal))
                {
                    string[] parts = line.Split(delimiters, StringSplitOptions.RemoveEmptyEntries);
                    // parts still holds the leading "f", so 4 or 5 parts mean a triangle or a
                    // quadrilateral.
                    if (parts.Length != 4 && parts.Length != 5)
                        throw new CaeException(
                            "The QuadWild output contains a face that is neither a triangle nor a quadrilateral.");
                    // OBJ indices start at 1, so index 1 becomes node 0; only the vertex index
                    // before any slash is used.
                    var face = new int[parts.Length - 1];
                    for (int i = 1; i < parts.Length; i++)
                        //< "v", "v/vt" or "v/vt/vn"
                        face[i - 1] = int.Parse(parts[i].Split('/')[0], CultureInfo.InvariantCulture) - 1;
                    // A face such as "f 1 2 2 3" is rejected outright, not read as a collapsed
                    // quadrilateral.
                    if (face.Distinct().Count() != face.Length)
                        throw new CaeException("The QuadWild output contains a face with repeated nodes.");
                    faces.Add(face);
                }
            }
            if (faces.Count == 0)
                throw new CaeException("The QuadWild output contains no elements.");
            // Non-finite coordinates are rejected before the distance and quality computations
            // compare them against tolerances.
            foreach (var coor in nodeCoors)
                if (coor.Any(value => double.IsNaN(value) || double.IsInfinity(value)))
                    throw new CaeException("The QuadWild output contains a non-finite node coordinate.");
        }

        /// <summary>
        /// Maps the remeshed patch back: each node to a vertex, an edge or a surface interior,
        /// each element to the surface that most of its region lies on.
        /// </summary>
        private static SweepQuadWildMesh MapOutput(
            SweepQuadWildGroup group, SweepQuadWildInput input,
            List<double[]> nodeCoors, List<int[]> faces)
        {
            // Works in passes: output topology and boundary nodes, vertex matching, edge
            // assignment and ordering, then region voting and element numbering. Each pass throws
            // CaeException on output it can't place, so a returned mesh has every boundary node on
            // a vertex or on an edge.
            int numOfNodes = nodeCoors.Count;
            // With a diagonal of 100 and a largest absolute coordinate of 1000, absoluteTolerance
            // is 1e-3, vertexTolerance is max(1e-4, 1e-3) = 1e-3 and edgeTolerance is max(1e-3,
            // 1e-3) = 1e-3; an empty coordinate list gives a zero floor.
            double coorMax = input.Coors.Count == 0 ? 0 :
                input.Coors.Max(coor => coor.Max(Math.Abs));
            double absoluteTolerance = _singlePrecision * coorMax;
            double vertexTolerance = Math.Max(_vertexTolerance * input.Diagonal, absoluteTolerance);
            double edgeTolerance = Math.Max(_edgeTolerance * input.Diagonal, absoluteTolerance);

            //< face topology: triangles and quadrilaterals share edges; an edge of order 1
            //< bounds the surface, one of order > 2 is non-manifold
            var edgeFaces = new Dictionary<(int, int), List<int>>();
            for (int faceIndex = 0; faceIndex < faces.Count; faceIndex++)
                for (int i = 0; i < faces[faceIndex].Length; i++)
                {
                    var key = SweepQuadWildInput.GetEdgeKey(
                        faces[faceIndex][i], faces[faceIndex][(i + 1) % faces[faceIndex].Length]);
                    if (!edgeFaces.TryGetValue(key, out var neighbours))
                    {
                        neighbours = new List<int>();
                        edgeFaces.Add(key, neighbours);
                    }
                    neighbours.Add(faceIndex);
                }
            if (edgeFaces.Values.Any(list => list.Count > 2))
                throw new CaeException(
                    "The QuadWild mesh of " + group.GetDescription() + " is non-manifold.");
            // A node is a boundary node when it ends an edge that only one face uses.
            var boundaryNode = new bool[numOfNodes];
            foreach (var entry in edgeFaces)
                if (entry.Value.Count == 1)
                {
                    boundaryNode[entry.Key.Item1] = true;
                    boundaryNode[entry.Key.Item2] = true;
                }

            //< match each vertex to the closest node QuadWild placed: no vertex may be missed
            var vertexNodes = new int[numOfNodes];
            // vertexNodes is indexed by output node and holds a vertex ID, with zero meaning no
            // vertex, which relies on gmsh entity tags being positive; nodeOfVertexId maps back
            // and anchors each edge's chain below.
            var nodeOfVertexId = new Dictionary<int, int>();
            foreach (var entry in input.VertexIdNode)
            {
                double[] coor = input.Coors[entry.Value];
                int closestNode = -1;
                double minDistance = double.MaxValue;
                // A linear scan for each vertex, so the cost grows as vertices times output nodes.
                for (int i = 0; i < numOfNodes; i++)
                {
                    double distance = SweepQuadWildInput.GetDistance(coor, nodeCoors[i]);
                    if (distance < minDistance)
                    {
                        closestNode = i;
                        minDistance = distance;
                    }
                }
                // The closest node must lie within vertexTolerance, so a corner that QuadWild
                // moved by more than that aborts the mapping.
                if (closestNode < 0 || minDistance > vertexTolerance)
                    throw new CaeException(
                        "QuadWild placed no node at Point " + entry.Key + " of " + group.GetDescription() + ".");
                vertexNodes[closestNode] = entry.Key;
                nodeOfVertexId[entry.Key] = closestNode;
            }

            //< an edge shared by two of the group's surfaces lies inside the patch
            var surfaceIds = new HashSet<int>(group.SurfaceIds);
            var innerEdgeIds = new HashSet<int>();
            foreach (int edgeId in group.EdgeIds)
            {
                // GetAdjacencies gives the surfaces the edge bounds; only those in the group are
                // counted, so an edge shared with a surface outside the group stays a boundary
                // edge.
                Gmsh.Model.GetAdjacencies(1, edgeId, out var upward, out _);
                if (upward.Count(surfaceIds.Contains) > 1)
                    innerEdgeIds.Add(edgeId);
            }

            //< assign each node that is no vertex node to the closest edge it lies near: an
            //< inner edge takes interior nodes, any other edge boundary nodes
            var edgeIdOfNode = new int[numOfNodes];
            // For each node, the best edge found so far is kept: its distance, its ID and the
            // length of its nearest polyline segment; an ID of zero means no edge.
            var edgeDistances = Enumerable.Repeat(double.MaxValue, numOfNodes).ToArray();
            var segmentLengths = new double[numOfNodes];
            foreach (var entry in input.EdgeIdPolyline)
            {
                int[] polyline = entry.Value;
                // The polyline's box is grown by its longest segment plus edgeTolerance; nodes
                // outside that box are never tested against this edge.
                double maxSegmentLength = 0;
                var boundingBox = new BoundingBox();
                for (int i = 0; i < polyline.Length; i++)
                {
                    boundingBox.IncludeCoor(input.Coors[polyline[i]]);
                    if (i > 0)
                        maxSegmentLength = Math.Max(maxSegmentLength,
                            SweepQuadWildInput.GetDistance(input.Coors[polyline[i - 1]], input.Coors[polyline[i]]));
                }
                boundingBox.Inflate(maxSegmentLength + edgeTolerance);
                bool isInnerEdge = innerEdgeIds.Contains(entry.Key);
                bool isFixedEdge = group.FixedEdgeIds.Contains(entry.Key);
                var candidates = new List<int>();
                // Candidates exclude vertex nodes. A boundary edge takes only boundary nodes and
                // an inner edge only interior nodes; MinOutsideDistance2 of zero means the node
                // lies inside the box.
                for (int i = 0; i < numOfNodes; i++)
                    if (vertexNodes[i] == 0 && boundaryNode[i] != isInnerEdge &&
                        boundingBox.MinOutsideDistance2(nodeCoors[i]) == 0)
                        candidates.Add(i);
                if (candidates.Count == 0)
                    continue;

                // All candidates are projected onto the CAD curve in one call, three coordinates
                // per node in and out, and a count mismatch throws.
                Gmsh.Model.GetClosestPoint(1, entry.Key,
                    candidates.SelectMany(i => nodeCoors[i]).ToArray(), out var closestCoors, out _);
                if (closestCoors.Length != 3 * candidates.Count)
                    throw new CaeException(
                        "The nodes QuadWild placed near Edge " + entry.Key + " could not be projected onto it.");
                for (int i = 0; i < candidates.Count; i++)
                {
                    int node = candidates[i];
                    var closestCoor = new[] { closestCoors[3 * i], closestCoors[3 * i + 1], closestCoors[3 * i + 2] };
                    // The polyline distance comes first; the exact curve distance can only lower
                    // it, and only for a node within one segment length of the polyline, so the
                    // projection of a far node never decides its edge.
                    double distance = GetDistanceToPolyline(nodeCoors[node], polyline, input.Coors);
                    if (distance <= maxSegmentLength)
                        distance = Math.Min(distance, SweepQuadWildInput.GetDistance(nodeCoors[node], closestCoor));
                    //< a fixed edge keeps its nodes: only a node at one of them lies on it
                    if (isFixedEdge)
                    {
                        distance = double.MaxValue;
                        // Only the polyline's inner points, indexes 1 to Length - 2, are tested,
                        // because its end points are the vertices matched earlier; for a fixed
                        // edge, the distance that competes with other edges is the distance to the
                        // nearest such point.
                        for (int j = 1; j + 1 < polyline.Length; j++)
                            distance = Math.Min(distance,
                                SweepQuadWildInput.GetDistance(nodeCoors[node], input.Coors[polyline[j]]));
                        if (distance > vertexTolerance)
                            continue;
                    }
                    // A node goes to the edge it lies closest to, and on a tie the edge seen first
                    // keeps it.
                    if (!(distance >= edgeDistances[node]))
                    {
                        edgeDistances[node] = distance;
                        edgeIdOfNode[node] = entry.Key;
                        // The segment length is stored for the curve tolerance, which is applied
                        // once every edge has been seen.
                        segmentLengths[node] = GetNearestSegmentLength(nodeCoors[node], polyline, input.Coors);
                    }
                }
            }
            //< an interior node too far from its edge stays inside the surface
            for (int i = 0; i < numOfNodes; i++)
                if (edgeIdOfNode[i] != 0 && !boundaryNode[i] &&
                    edgeDistances[i] > Math.Max(edgeTolerance, _curveTolerance * segmentLengths[i]))
                    edgeIdOfNode[i] = 0;
            // After the loop above, a boundary node keeps its edge however far it lies, but a
            // boundary node with no edge means QuadWild's boundary left the group's edges. In that
            // loop, with a nearest segment of length 1 and an edgeTolerance of 0.001, an interior
            // node stays on an inner edge up to 0.02 away.
            for (int i = 0; i < numOfNodes; i++)
                if (boundaryNode[i] && vertexNodes[i] == 0 && edgeIdOfNode[i] == 0)
                    throw new CaeException(
                        "A node QuadWild placed on the boundary of " + group.GetDescription() + " lies on none of its edges.");

            // Collects the output edges that run along the group's edges; they serve both the
            // boundary check and the region split below.
            var surfaceSegments = new HashSet<(int, int)>();
            // edgeNodeOfNode holds each edge node's position in its edge's sorted order; edgeCoors
            // holds, for each edge, the coordinates of its inner nodes in that order.
            var edgeNodeOfNode = new int[numOfNodes];
            var edgeCoors = new Dictionary<int, double[][]>();
            foreach (int edgeId in group.EdgeIds)
            {
                var edgeNodes = new List<int>();
                for (int i = 0; i < numOfNodes; i++)
                    if (edgeIdOfNode[i] == edgeId)
                        edgeNodes.Add(i);
                // An edge with no assigned nodes keeps an empty parameter array, and its chain is
                // just its two vertices.
                double[] parameters = new double[0];
                if (edgeNodes.Count > 0)
                {
                    var points = new double[3 * edgeNodes.Count];
                    for (int i = 0; i < edgeNodes.Count; i++)
                        for (int j = 0; j < 3; j++)
                            points[3 * i + j] = nodeCoors[edgeNodes[i]][j];
                    // Nodes are sorted by their parameter on the CAD curve, so they run from the
                    // lowest parameter to the highest.
                    parameters = GetCurveParameters(edgeId, points, out _);
                }
                var nodeIndexes = Enumerable.Range(0, edgeNodes.Count).
                    OrderBy(j => parameters[j]).Select(j => edgeNodes[j]).ToArray();

                //< the chain from the edge's start vertex through its nodes to its end vertex
                //< must follow the edges of the mesh
                var boundaryVertexIds = new List<int>();
                // The start vertex goes before the lowest parameter and the end vertex after the
                // highest, so the chain needs the curve's parameter to rise from the start vertex
                // to the end vertex. An edge with two inner nodes gives four chain nodes and three
                // links, and each link must be an edge of the output mesh.
                boundaryVertexIds.Add(nodeOfVertexId[input.EdgeIdStartVertexId[edgeId]]);
                boundaryVertexIds.AddRange(nodeIndexes);
                boundaryVertexIds.Add(nodeOfVertexId[input.EdgeIdEndVertexId[edgeId]]);
                for (int i = 0; i + 1 < boundaryVertexIds.Count; i++)
                {
                    var key = SweepQuadWildInput.GetEdgeKey(boundaryVertexIds[i], boundaryVertexIds[i + 1]);
                    if (!edgeFaces.ContainsKey(key))
                        throw new CaeException(
                            "The nodes QuadWild placed on Edge " + edgeId + " of " + group.GetDescription() +
                            " do not follow one another along it.");
                    surfaceSegments.Add(key);
                }

                // Positions start at 0 for the node next to the start vertex; AddSurfaceMesh uses
                // them as indexes into the edge's node tags.
                for (int i = 0; i < nodeIndexes.Length; i++)
                    edgeNodeOfNode[nodeIndexes[i]] = i;

                var polyline = input.EdgeIdPolyline[edgeId];
                if (group.FixedEdgeIds.Contains(edgeId))
                {
                    // A fixed edge must come back with exactly its inner polyline points, matched
                    // in order and each within vertexTolerance: a polyline of 5 points has 4
                    // elements and needs 3 nodes.
                    if (nodeIndexes.Length != polyline.Length - 2)
                        throw new CaeException(
                            "QuadWild did not keep the " + (polyline.Length - 1) + " elements of fixed Edge " +
                            edgeId + " of " + group.GetDescription() + ".");
                    var fixedCoors = new double[nodeIndexes.Length][];
                    for (int i = 0; i < nodeIndexes.Length; i++)
                    {
                        fixedCoors[i] = input.Coors[polyline[i + 1]];
                        if (SweepQuadWildInput.GetDistance(fixedCoors[i], nodeCoors[nodeIndexes[i]]) > vertexTolerance)
                            throw new CaeException(
                                "QuadWild moved a node of fixed Edge " + edgeId + " of " + group.GetDescription() + ".");
                    }
                    // For a fixed edge the input coordinates are stored, not QuadWild's, so its
                    // nodes keep their positions instead of moving by up to the tolerance.
                    edgeCoors[edgeId] = fixedCoors;
                }
                else
                    edgeCoors[edgeId] = nodeIndexes.Select(node => nodeCoors[node]).ToArray();
            }
            // Every boundary edge of the output must be one of the chain links; otherwise part of
            // the boundary follows none of the group's edges.
            foreach (var entry in edgeFaces)
                if (entry.Value.Count == 1 && !surfaceSegments.Contains(entry.Key))
                    throw new CaeException(
                        "The boundary of the QuadWild mesh of " + group.GetDescription() + " does not follow its edges.");
            // Regions are face sets that no chain link crosses; each region later receives a
            // single surface ID.
            var faceRegion = GetRegions(faces, edgeFaces, surfaceSegments);
            int numOfRegions = faceRegion.Length == 0 ? 0 : faceRegion.Max() + 1;
            var regionSurfaceId = new int[numOfRegions];
            for (int region = 0; region < numOfRegions; region++)
            {
                var sampleFaces = Enumerable.Range(0, faces.Count).Where(f => faceRegion[f] == region).ToArray();
                // A region of 100 faces gives a step of 6 and 17 sampled centroids; a region of 10
                // faces gives a step of 1, so all 10 are sampled.
                int step = Math.Max(1, sampleFaces.Length / _numOfSurfaceSamples);
                var votes = new Dictionary<int, int>();
                for (int j = 0; j < sampleFaces.Length; j += step)
                {
                    int surfaceId = GetSurfaceIdBelow(GetCentroid(faces[sampleFaces[j]], nodeCoors), input);
                    votes.TryGetValue(surfaceId, out var count);
                    votes[surfaceId] = count + 1;
                }
                // The surface with the most votes wins; OrderByDescending is stable, so on a tie
                // the surface that was voted for first wins.
                regionSurfaceId[region] = votes.OrderByDescending(entry => entry.Value).First().Key;
            }

            //< every surface of the group must receive elements
            foreach (int surfaceId in group.SurfaceIds)
                if (!regionSurfaceId.Contains(surfaceId))
                    throw new CaeException(
                        "The QuadWild mesh of " + group.GetDescription() + " has no elements on Surface " + surfaceId + ".");

            //< number the interior nodes per surface and map each element's nodes
            var interiorTags = Enumerable.Repeat(-1, numOfNodes).ToArray();
            var interiorNodeCoors = new List<double[]>();
            var interiorNodeSurfaceIds = new List<int>();
            var elements = new SweepQuadWildNode[faces.Count][];
            var elementSurfaceIds = new int[faces.Count];
            // Each element node becomes a SweepQuadWildNode of dimension 0 with a vertex ID, of
            // dimension 1 with an edge ID and its position along that edge, or of dimension 2 with
            // a surface ID and an index into the interior node list.
            for (int faceIndex = 0; faceIndex < faces.Count; faceIndex++)
            {
                int surfaceId = regionSurfaceId[faceRegion[faceIndex]];
                elementSurfaceIds[faceIndex] = surfaceId;
                elements[faceIndex] = new SweepQuadWildNode[faces[faceIndex].Length];
                for (int i = 0; i < faces[faceIndex].Length; i++)
                {
                    int node = faces[faceIndex][i];
                    if (vertexNodes[node] != 0)
                        elements[faceIndex][i] = new SweepQuadWildNode(0, vertexNodes[node], 0);
                    else if (edgeIdOfNode[node] != 0)
                        elements[faceIndex][i] = new SweepQuadWildNode(1, edgeIdOfNode[node], edgeNodeOfNode[node]);
                    else
                    {
                        // An interior node is numbered at the first face that uses it and tied to
                        // that face's surface; meeting it again in a face voted to another surface
                        // fails, because the node can be added to only one surface.
                        if (interiorTags[node] < 0)
                        {
                            interiorTags[node] = interiorNodeCoors.Count;
                            interiorNodeCoors.Add(nodeCoors[node]);
                            interiorNodeSurfaceIds.Add(surfaceId);
                        }
                        else if (interiorNodeSurfaceIds[interiorTags[node]] != surfaceId)
                            throw new CaeException(
                                "A node QuadWild placed inside " + group.GetDescription() +
                                " belongs to elements of two surfaces.");
                        elements[faceIndex][i] = new SweepQuadWildNode(2, surfaceId, interiorTags[node]);
                    }
                }
            }

            return new SweepQuadWildMesh(edgeCoors, interiorNodeCoors.ToArray(),
                interiorNodeSurfaceIds.ToArray(), elements, elementSurfaceIds);
        }

        /// <summary>
        /// Groups the faces the source edges separate: flood fill over the adjacency that
        /// suppresses the crossings of the source edges.
        /// </summary>
        private static int[] GetRegions(
            List<int[]> faces, Dictionary<(int, int), List<int>> edgeFaces, HashSet<(int, int)> segmentKeys)
        {
            // Breadth-first flood fill in which -1 marks an unvisited face; regions are numbered
            // in the order of their lowest face index.
            var regions = Enumerable.Repeat(-1, faces.Count).ToArray();
            int rNumOfRegions = 0;
            var queue = new Queue<int>();
            for (int faceIndex = 0; faceIndex < faces.Count; faceIndex++)
            {
                if (regions[faceIndex] >= 0)
                    continue;
                regions[faceIndex] = rNumOfRegions;
                queue.Enqueue(faceIndex);
                while (queue.Count > 0)
                {
                    int face = queue.Dequeue();
                    for (int i = 0; i < faces[face].Length; i++)
                    {
                        var key = SweepQuadWildInput.GetEdgeKey(faces[face][i], faces[face][(i + 1) % faces[face].Length]);
                        //< a source edge's crossings suppressed
                        if (segmentKeys.Contains(key))
                            continue;
                        // edgeFaces is built from the same faces, so every key is present; the
                        // list includes the current face itself, which is already numbered and so
                        // skipped.
                        foreach (int neighbour in edgeFaces[key])
                        {
                            if (regions[neighbour] >= 0)
                                continue;
                            regions[neighbour] = rNumOfRegions;
                            queue.Enqueue(neighbour);
                        }
                    }
                }
                rNumOfRegions++;
            }
            return regions;
        }

        /// <summary>
        /// The vertices of a face averaged.
        /// </summary>
        private static double[] GetCentroid(int[] face, List<double[]> nodeCoors)
        {
            // The plain average of the corners, such as (0.5,0.5,0) for the unit square; it need
            // not lie on a curved surface, and GetSurfaceIdBelow takes the nearest triangle to it.
            var centroid = new double[3];
            foreach (int node in face)
                for (int i = 0; i < 3; i++)
                    centroid[i] += nodeCoors[node][i] / face.Length;
            return centroid;
        }

        /// <summary>
        /// The ID of the surface of the group's mesh a point lies below: the one of the
        /// closest of its triangles, found by scanning.
        /// </summary>
        private static int GetSurfaceIdBelow(double[] point, SweepQuadWildInput input)
        {
            // Every call scans all input triangles, so the surface vote costs samples times
            // triangles; of equally close triangles, the first one wins.
            int closestTriangle = -1;
            double minDistance = double.MaxValue;
            for (int i = 0; i < input.Triangles.Length; i++)
            {
                var triangle = input.Triangles[i];
                double distance = GetDistanceToTriangle(
                    point, input.Coors[triangle[0]], input.Coors[triangle[1]], input.Coors[triangle[2]]);
                if (distance < minDistance)
                {
                    closestTriangle = i;
                    minDistance = distance;
                }
            }
            return input.TriangleSurfaceIds[closestTriangle];
        }

        /// <summary>
        /// The distance from a point to a polyline.
        /// </summary>
        private static double GetDistanceToPolyline(double[] point, int[] polyline, List<double[]> coors)
        {
            // A polyline with fewer than two points has no segments and yields double.MaxValue.
            double minDistance = double.MaxValue;
            for (int i = 0; i + 1 < polyline.Length; i++)
                minDistance = Math.Min(
                    minDistance, GetDistanceToSegment(point, coors[polyline[i]], coors[polyline[i + 1]]));
            return minDistance;
        }

        /// <summary>
        /// The length of the polyline's segment closest to a point.
        /// </summary>
        private static double GetNearestSegmentLength(double[] point, int[] polyline, List<double[]> coors)
        {
            // Returns 0 for a polyline with no segments; of equally close segments, the first one
            // decides.
            double minDistance = double.MaxValue;
            double nearestLength = 0;
            for (int i = 0; i + 1 < polyline.Length; i++)
            {
                double distance = GetDistanceToSegment(point, coors[polyline[i]], coors[polyline[i + 1]]);
                if (distance < minDistance)
                {
                    minDistance = distance;
                    nearestLength = SweepQuadWildInput.GetDistance(coors[polyline[i]], coors[polyline[i + 1]]);
                }
            }
            return nearestLength;
        }

        /// <summary>
        /// The distance from a point to a 3D segment.
        /// </summary>
        private static double GetDistanceToSegment(double[] p, double[] a, double[] b)
        {
            // The foot parameter t is clamped to [0, 1], and a zero-length segment keeps t = 0 and
            // measures to a. For a=(0,0,0), b=(2,0,0) and p=(3,1,0), t = 6/4 = 1.5 is clamped to
            // 1, giving the distance to (2,0,0), √2.
            var d = new[] { b[0] - a[0], b[1] - a[1], b[2] - a[2] };
            double length2 = d[0] * d[0] + d[1] * d[1] + d[2] * d[2];
            double t = 0;
            if (length2 > 0)
                t = Math.Max(0, Math.Min(1,
                    ((p[0] - a[0]) * d[0] + (p[1] - a[1]) * d[1] + (p[2] - a[2]) * d[2]) / length2));
            return SweepQuadWildInput.GetDistance(
                p, new[] { a[0] + t * d[0], a[1] + t * d[1], a[2] + t * d[2] });
        }

        /// <summary>
        /// The distance from a point to a 3D triangle. Outside the triangle's face, that is
        /// the distance to its boundary.
        /// </summary>
        private static double GetDistanceToTriangle(double[] p, double[] a, double[] b, double[] c)
        {
            // Projects p into the triangle's plane and solves the 2×2 Gram system for the
            // coordinates s along ab and t along ac; the point is inside when s ≥ 0, t ≥ 0 and s +
            // t ≤ 1, and the distance is then the height |offset|.
            var ap = new Vec3D(p[0] - a[0], p[1] - a[1], p[2] - a[2]);
            var ab = new Vec3D(b[0] - a[0], b[1] - a[1], b[2] - a[2]);
            var ac = new Vec3D(c[0] - a[0], c[1] - a[1], c[2] - a[2]);
            var normal = Vec3D.CrossProduct(ab, ac);
            double doubleArea = normal.Len;
            // A zero-area triangle skips the plane test and falls back to its three sides.
            if (doubleArea > 0)
            {
                normal *= 1.0 / doubleArea;
                double offset = Vec3D.DotProduct(ap, normal);
                var inPlane = ap - normal * offset;
                double abab = Vec3D.DotProduct(ab, ab), abac = Vec3D.DotProduct(ab, ac), acac = Vec3D.DotProduct(ac, ac);
                double ipab = Vec3D.DotProduct(inPlane, ab), ipac = Vec3D.DotProduct(inPlane, ac);
                double denominator = abab * acac - abac * abac;
                if (denominator > 0)
                {
                    // For a=(0,0,0), b=(1,0,0), c=(0,1,0) and p=(0.25,0.25,2): abab = acac = 1 and
                    // abac = 0, so s = t = 0.25 and the distance is 2.
                    double s = (acac * ipab - abac * ipac) / denominator;
                    double t = (abab * ipac - abac * ipab) / denominator;
                    if (s >= 0 && t >= 0 && s + t <= 1)
                        return Math.Abs(offset);
                }
            }
            // Outside the triangle, or for a degenerate one, the nearest point lies on one of its
            // three sides.
            return Math.Min(GetDistanceToSegment(p, a, b),
                Math.Min(GetDistanceToSegment(p, b, c), GetDistanceToSegment(p, c, a)));
        }

        /// <summary>
        /// Moves the nodes of the group's edges to QuadWild's coordinates, projected onto the edges.
        /// </summary>
        /// <param name="group">The group whose edge nodes are moved.</param>
        /// <param name="changedEdgeIds">
        /// Resulted: the IDs of the group's edges whose number of nodes changed since QuadWild
        /// meshed the group.
        /// </param>
        /// <returns>
        /// False when the number of nodes of any of the group's edges changed since QuadWild
        /// meshed the group; no node is moved then.
        /// </returns>
        public static bool ApplyEdgeNodes(SweepQuadWildGroup group, out List<int> changedEdgeIds)
        {
            // Works in two passes so that the check finishes before anything moves: the first
            // compares each edge's current node count with the count stored in group.Mesh, and the
            // second moves nodes.
            var mesh = group.Mesh;
            changedEdgeIds = new List<int>();

            var edgeIdTags = new Dictionary<int, nint[]>();
            var edgeIdCoors = new Dictionary<int, double[]>();
            foreach (int edgeId in group.EdgeIds)
            {
                // The i-th node tag is later paired with the i-th stored coordinate, so the edge's
                // current node order must match the order MapOutput stored.
                SweepQuadWildInput.GetCurveNodes(edgeId, out var tags, out var coors);
                if (tags.Length != mesh.EdgeIdNodeCoors[edgeId].Length)
                    changedEdgeIds.Add(edgeId);
                edgeIdTags[edgeId] = tags;
                edgeIdCoors[edgeId] = coors;
            }
            if (changedEdgeIds.Count > 0)
                return false;

            // A group diagonal of 200 gives a move tolerance of 2e-8.
            double moveTolerance = _moveTolerance * GetDiagonal(group);
            foreach (int edgeId in group.EdgeIds)
            {
                var coors = mesh.EdgeIdNodeCoors[edgeId];
                if (coors.Length == 0)
                    continue;
                // The stored coordinates are first projected onto the curve, so a moved node lands
                // on the edge together with its matching parameter.
                var parameters = GetCurveParameters(
                    edgeId, coors.SelectMany(c => c).ToArray(), out var points);
                var tags = edgeIdTags[edgeId];
                var oldCoors = edgeIdCoors[edgeId];
                for (int i = 0; i < tags.Length; i++)
                {
                    var point = new[] { points[3 * i], points[3 * i + 1], points[3 * i + 2] };
                    var oldCoor = new[] { oldCoors[3 * i], oldCoors[3 * i + 1], oldCoors[3 * i + 2] };
                    // A node already within the tolerance is not rewritten and keeps its current
                    // parameter; otherwise SetNode receives the projected point and its single
                    // curve parameter.
                    if (SweepQuadWildInput.GetDistance(point, oldCoor) > moveTolerance)
                        Gmsh.Model.Mesh.SetNode(tags[i], point, new[] { parameters[i] });
                }
            }
            return true;
        }

        /// <summary>
        /// Replaces the mesh of each of the group's surfaces with QuadWild's: projects the interior
        /// nodes onto their surfaces and adds the elements, oriented like gmsh's mesh.
        /// </summary>
        public static void AddSurfaceMesh(SweepQuadWildGroup group)
        {
            // Needs group.Mesh's edge node counts to still match the edges, because the node at
            // position k along an edge is taken to be gmsh's k-th node of that edge.
            var mesh = group.Mesh;

            //< the node tag of each vertex
            var vertexIdTag = new Dictionary<int, nint>();
            foreach (int vertexId in group.VertexIds)
            {
                // The first node tag on the vertex is used.
                Gmsh.Model.Mesh.GetNodes(out var tags, out _, 0, vertexId);
                vertexIdTag[vertexId] = tags[0];
            }

            //< the node tags of each edge, which must still match the nodes QuadWild's mesh was mapped to
            var edgeIdTags = new Dictionary<int, nint[]>();
            foreach (int edgeId in group.EdgeIds)
            {
                SweepQuadWildInput.GetCurveNodes(edgeId, out var tags, out _);
                if (tags.Length != mesh.EdgeIdNodeCoors[edgeId].Length)
                    throw new CaeException(
                        "Edge " + edgeId + " no longer carries the nodes QuadWild meshed " + group.GetDescription() + " with.");
                edgeIdTags[edgeId] = tags;
            }

            //< number new nodes and elements above gmsh's current maxima
            Gmsh.Model.Mesh.GetMaxNodeTag(out var pointerTag);
            // Tags count upwards from the current maxima, shared across all of the group's
            // surfaces, so each new node and element gets a tag above every tag present when the
            // method started.
            long nodeTag = pointerTag.ToInt64();
            Gmsh.Model.Mesh.GetMaxElementTag(out pointerTag);
            long elementTag = pointerTag.ToInt64();

            // Both arrays are indexed like mesh.InteriorNodeCoors and are filled surface by
            // surface.
            var interiorTags = new nint[mesh.InteriorNodeCoors.Length];
            var interiorCoors = new double[mesh.InteriorNodeCoors.Length][];

            //< each surface's gmsh mesh is replaced by QuadWild's
            foreach (int surfaceId in group.SurfaceIds)
            {
                //< the orientation of gmsh's mesh, which QuadWild's elements are aligned to below
                int orientation = GetOrientation(surfaceId);

                // The orientation above has to be read before Clear, because Clear removes the
                // surface mesh that GetOrientation samples.
                Gmsh.Model.Mesh.Clear(new[] { new Tuple<int, int>(2, surfaceId) });

                //< the surface's interior nodes are projected onto the surface
                var indexes = Enumerable.Range(0, mesh.InteriorNodeCoors.Length)
                                        .Where(i => mesh.InteriorNodeSurfaceIds[i] == surfaceId).ToArray();
                if (indexes.Length > 0)
                {
                    // Interior nodes are snapped onto the CAD surface and given two parametric
                    // coordinates each, which AddNodes stores alongside their positions.
                    Gmsh.Model.GetClosestPoint(2, surfaceId,
                        indexes.SelectMany(i => mesh.InteriorNodeCoors[i]).ToArray(),
                        out var coors, out _);
                    Gmsh.Model.GetParametrization(2, surfaceId, coors, out var parameters);
                    if (coors.Length != 3 * indexes.Length || parameters.Length != 2 * indexes.Length)
                        throw new CaeException(
                            "The nodes QuadWild placed inside Surface " + surfaceId + " could not be placed on the surface.");
                    var tags = new nint[indexes.Length];
                    for (int i = 0; i < indexes.Length; i++)
                    {
                        tags[i] = new IntPtr(++nodeTag);
                        interiorTags[indexes[i]] = tags[i];
                        interiorCoors[indexes[i]] = new[] { coors[3 * i], coors[3 * i + 1], coors[3 * i + 2] };
                    }
                    Gmsh.Model.Mesh.AddNodes(2, surfaceId, tags, coors, parameters);
                }

                //< the elements are reversed when their orientation disagrees with gmsh's mesh
                var surfaceElements = new List<nint[]>();
                for (int faceIndex = 0; faceIndex < mesh.Elements.Length; faceIndex++)
                {
                    if (mesh.ElementSurfaceIds[faceIndex] != surfaceId)
                        continue;
                    // A dimension-0 node resolves through vertexIdTag, a dimension-1 node through
                    // its edge's tag list at its stored position, and a dimension-2 node through
                    // the interior tag assigned above.
                    surfaceElements.Add(mesh.Elements[faceIndex].Select(node =>
                        node.Dimension == 0 ? vertexIdTag[node.Tag] :
                        node.Dimension == 1 ? edgeIdTags[node.Tag][node.Index] :
                        interiorTags[node.Index])
                        .ToArray());
                }
                // Sampling the new elements needs their nodes to be on the surface already, which
                // is why the nodes are added first; when the vote disagrees with the old mesh,
                // reversing each element's node order flips its area vector.
                if (GetOrientation(surfaceId, surfaceElements) != orientation)
                    foreach (nint[] nodes in surfaceElements)
                        Array.Reverse(nodes);

                var types = new List<int>();
                var tagLists = new List<nint[]>();
                var nodeTagLists = new List<nint[]>();
                // Triangles and quadrilaterals are added as separate blocks of gmsh element types
                // 2 and 3; a type with no elements is left out.
                foreach (int numOfNodes in new[] { 3, 4 })
                {
                    var elements = surfaceElements.Where(element => element.Length == numOfNodes).ToArray();
                    if (elements.Length == 0)
                        continue;
                    types.Add(numOfNodes == 3 ? 2 : 3);
                    var elementTags = new nint[elements.Length];
                    for (int i = 0; i < elementTags.Length; i++)
                        elementTags[i] = new IntPtr(++elementTag);
                    tagLists.Add(elementTags);
                    nodeTagLists.Add(elements.SelectMany(element => element).ToArray());
                }
                // Each block's node tags are concatenated, three or four per element, in the same
                // order as the element tags.
                Gmsh.Model.Mesh.AddElements(2, surfaceId, types.ToArray(), tagLists.ToArray(), nodeTagLists.ToArray());
            }
        }

        /// <summary>
        /// +1 when most sampled elements of a surface have area vectors that agree with the
        /// surface's normal at their centroids, -1 otherwise. Without elements given, gmsh's
        /// current mesh of the surface is sampled.
        /// </summary>
        private static int GetOrientation(int surfaceId, List<nint[]> elements = null)
        {
            // tagCoor must hold every node the sampled elements use, boundary nodes included; a
            // tag missing from it throws on lookup below.
            Gmsh.Model.Mesh.GetNodes(out var tags, out var coors, 2, surfaceId, true, false);
            var tagCoor = new Dictionary<nint, double[]>();
            for (int i = 0; i < tags.Length; i++)
                tagCoor[tags[i]] = new[] { coors[3 * i], coors[3 * i + 1], coors[3 * i + 2] };

            if (elements == null)
            {
                elements = new List<nint[]>();
                // Only 3-node triangles (type 2) and 4-node quadrangles (type 3) are sampled, and
                // other types are skipped; each block's node tags are flat, numOfNodes per
                // element.
                Gmsh.Model.Mesh.GetElements(out var types, out var tagLists, out var nodeTags, 2, surfaceId);
                for (int i = 0; i < types.Length; i++)
                {
                    int numOfNodes = types[i] == 2 ? 3 : types[i] == 3 ? 4 : 0;
                    if (numOfNodes == 0)
                        continue;
                    for (int j = 0; j < tagLists[i].Length; j++)
                        elements.Add(nodeTags[i].Skip(j * numOfNodes).Take(numOfNodes).ToArray());
                }
            }
            // A surface without elements counts as +1.
            if (elements.Count == 0)
                return 1;

            int step = Math.Max(1, elements.Count / _numOfSurfaceSamples);
            var centroids = new List<double[]>();
            var areaVectors = new List<Vec3D>();
            for (int i = 0; i < elements.Count; i += step)
            {
                var elementCoors = elements[i].Select(tag => tagCoor[tag]).ToArray();
                var centroid = new double[3];
                foreach (double[] coor in elementCoors)
                    for (int j = 0; j < 3; j++)
                        centroid[j] += coor[j] / elementCoors.Length;
                // The area vector is summed about the centroid, which for a closed polygon gives
                // the same vector as the sum over position vectors while keeping the terms small
                // far from the origin.
                var areaVector = new Vec3D();
                for (int i2 = 0; i2 < elementCoors.Length; i2++)
                    areaVector += Vec3D.CrossProduct(
                        new Vec3D(elementCoors[i2]) - new Vec3D(centroid),
                        new Vec3D(elementCoors[(i2 + 1) % elementCoors.Length]) - new Vec3D(centroid));
                centroids.Add(centroid);
                areaVectors.Add(areaVector);
            }

            //< the surface normal at the centroids projected onto the surface
            Gmsh.Model.GetClosestPoint(2, surfaceId,
                centroids.SelectMany(c => c).ToArray(), out var onSurface, out _);
            Gmsh.Model.GetParametrization(2, surfaceId, onSurface, out var parameters);
            // Three normal components per point come back, in the order of the sampled centroids.
            Gmsh.Model.GetNormal(surfaceId, parameters, out var normals);
            int votes = 0;
            for (int i = 0; i < areaVectors.Count; i++)
            {
                var normal = new Vec3D(normals[3 * i], normals[3 * i + 1], normals[3 * i + 2]);
                if (Vec3D.DotProduct(areaVectors[i], normal) >= 0)
                    votes++;
                else
                    votes--;
            }
            // A tie counts as +1: with 10 samples, 6 agreeing give votes 2 and +1, while 4
            // agreeing give -2 and -1.
            return votes < 0 ? -1 : 1;
        }

        /// <summary>
        /// The parametric coordinates of an edge's nodes, after projecting them onto the edge.
        /// </summary>
        /// <param name="coor">The coordinates of the nodes, three per node.</param>
        /// <param name="closestCoor">Resulted: the projected coordinates of the nodes.</param>
        private static double[] GetCurveParameters(int edgeId, double[] coor, out double[] closestCoor)
        {
            // Both results are checked after both calls; a projection or parametrization that
            // returns fewer values than there are nodes throws, naming the edge.
            Gmsh.Model.GetClosestPoint(1, edgeId, coor, out closestCoor, out _);
            Gmsh.Model.GetParametrization(1, edgeId, closestCoor, out var parameters);
            if (closestCoor.Length != coor.Length || parameters.Length != coor.Length / 3)
                throw new CaeException(
                    "The nodes QuadWild placed on Edge " + edgeId + " could not be placed on the edge.");
            return parameters;
        }

        private static double GetDiagonal(SweepQuadWildGroup group)
        {
            // The diagonal of the box enclosing the bounding boxes of all the group's surfaces;
            // ApplyEdgeNodes uses it to scale its move tolerance.
            var boundingBox = new BoundingBox();
            foreach (int surfaceId in group.SurfaceIds)
            {
                Gmsh.Model.GetBoundingBox(2, surfaceId, out double minX, out double minY, out double minZ,
                    out double maxX, out double maxY, out double maxZ);
                boundingBox.IncludeCoor(new[] { minX, minY, minZ });
                boundingBox.IncludeCoor(new[] { maxX, maxY, maxZ });
            }
            return boundingBox.GetDiagonal();
        }
    }
}
