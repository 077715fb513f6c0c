using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CaeGlobals;
using CaeMesh;
using CaeMesh.Sweep;
using GmshCommon;

namespace PrePoMax
{
    // Meshes with Gmsh: the gmsh program (Debian's gmsh) reads the geometry file and writes an Abaqus .inp mesh
    internal class GmshMesherRunner
    {
        // Variables                                                                                                                
        private static readonly string GmshExecutable = MesherRunnerTools.FindExecutable("gmsh");
        private readonly Controller _controller;


        // Constructors                                                                                                             
        public GmshMesherRunner(Controller controller)
        {
            _controller = controller;
        }


        // Methods                                                                                                                  
        // The normals of the CAD surfaces at the mesh nodes; null tells the caller to use the normals of the mesh,
        // as the geometry kernel is not reachable from here
        public double[][] GeNormalsFromGeometryAtMeshNodes(GeometryPart part, double[][] nodeCoor)
        {
            return null;
        }
        // Shows the nodes Gmsh puts on the model edges of the part
        public bool PreviewEdgeNodesForQuadWild(GeometryPart part, OrderedDictionary<string, MeshSetupItem> meshSetupItems)
        {
            // The work directory of the settings is used, not one given by the caller.
            string workDirectory = _controller.Settings.GetWorkDirectory();
            // A one-dimensional mesh holds only the nodes on the model edges, as RunGmsh keeps
            // only the line elements.
            FeMesh mesh = RunGmsh(part, workDirectory, 1);
            // New arrays, so the offset below moves the preview points and not the nodes of the
            // mesh.
            double[][] coor = mesh.Nodes.Values.Select(node => new double[] { node.X, node.Y, node.Z }).ToArray();
            // With no edge nodes nothing is shown, and false tells the caller.
            if (coor.Length == 0) return false;
            //
            double[] offset = _controller.GetExplodedViewOffsetForGeneratedMeshPart(part, null);
            // The exploded view offset places the points where the part is drawn; null means no
            // offset.
            if (offset != null) foreach (double[] c in coor) for (int i = 0; i < 3; i++) c[i] += offset[i];
            _controller.HighlightNodes(coor, false);
            _controller.WriteDataToOutput("QuadWild Gmsh edge-node preview: " + coor.Length + " edge nodes.");
            return true;
        }
        public FeMesh CreateFirstOrderShellMeshForQuadWild(GeometryPart part, string workDirectory,
                                                           OrderedDictionary<string, MeshSetupItem> meshSetupItems)
        {
            // A first-order surface mesh of triangles for QuadWild.
            return MesherRunnerTools.ToTriangleShellMesh(RunGmsh(part, workDirectory, 2), part.Name);
        }
        // Sweeps a part with an active sweep mesh item into hexahedra, meshes a part with an active transfinite mesh item with
        // a structured mesh; else meshes a shell part with triangles and a solid
        // part with tetrahedra; the second order is Gmsh's own, with the midside nodes on the geometry when the meshing
        // parameters say so; the swept and structured meshes are made first order and converted, in the gmsh session when
        // the midside nodes go on the geometry
        public GeneratedMeshData CreateMesh(GeometryPart part, string workDirectory)
        {
            // A sweep item takes precedence over a transfinite item. A part with neither gets the
            // free mesh.
            MeshingParameters meshingParameters = _controller.GetPartMeshingParameters(part.Name, null);
            SweepMesh sweepMesh = _controller.GetActiveValidMesherSetupItems(part.Name, null).OfType<SweepMesh>().FirstOrDefault();
            // ConvertToSecondOrder asks the caller for the second order only when the midside
            // nodes need not lie on the geometry. When they must, the gmsh session has already
            // converted the mesh.
            if (sweepMesh != null)
                return new GeneratedMeshData() { GeometryPart = part, MeshFileName = WriteSessionMesh(part, workDirectory,
                                                 () => CreateSweepMesh(part, sweepMesh, workDirectory)),
                                                 ConvertToSecondOrder = meshingParameters.SecondOrder &&
                                                                        !meshingParameters.MidsideNodesOnGeometry };
            TransfiniteMesh transfiniteMesh = _controller.GetActiveValidMesherSetupItems(part.Name, null).OfType<TransfiniteMesh>()
                                                         .FirstOrDefault();
            if (transfiniteMesh != null)
                return new GeneratedMeshData() { GeometryPart = part, MeshFileName = WriteSessionMesh(part, workDirectory,
                                                 () => CreateTransfiniteMesh(part, transfiniteMesh)),
                                                 ConvertToSecondOrder = meshingParameters.SecondOrder &&
                                                                        !meshingParameters.MidsideNodesOnGeometry };
            //
            int dimension = MesherRunnerTools.IsSolid(part) ? 3 : 2;
            // The free mesh gets its order from gmsh itself, so the caller converts nothing.
            int order = _controller.GetPartMeshingParameters(part.Name, null).SecondOrder ? 2 : 1;
            string meshFileName = WriteMesh(part, workDirectory, dimension, order);
            return new GeneratedMeshData() { GeometryPart = part, MeshFileName = meshFileName, ConvertToSecondOrder = false };
        }
        // Meshes the part in an in-process gmsh session that has read the geometry of the part; the volume mesh goes to an
        // .inp file
        private string WriteSessionMesh(GeometryPart part, string workDirectory, Func<FeMesh> createMesh)
        {
            // The geometry and mesh files have fixed names in the work directory, so each call
            // overwrites the files of the one before.
            string geometryFileName = MesherRunnerTools.WriteGeometryFile(_controller, part, workDirectory);
            string meshFileName = Path.Combine(workDirectory, "gmshMesh.inp");
            FeMesh mesh;
            //
            Gmsh.Initialize();
            // Finalize runs even when the mesher throws, so no session is left open. In that case
            // the mesh file is not written.
            try
            {
                // Gmsh writes nothing to the console.
                Gmsh.Option.SetNumber("General.Terminal", 0);
                Gmsh.Open(geometryFileName);
                // The element sizes of the part only, not those of the geometry points
                Gmsh.Option.SetNumber("Mesh.MeshSizeFromPoints", 0);
                Gmsh.Option.SetNumber("Mesh.MeshSizeMin", MesherRunnerTools.GetMinElementSize(_controller, part));
                // Debian's gmsh 4.8 throws the error of a surface it cannot mesh (a full-quad recombination of the side of a
                // cylinder, BAMG) out of its meshing threads, which ends the program: the error is only written
                Gmsh.Option.SetNumber("General.AbortOnError", 0);
                // Debian's gmsh 4.8 crashes in the cross field of Frontal-Delaunay for quads that looks up closest points
                Gmsh.Option.SetNumber("Mesh.CrossFieldClosestPoint", 0);
                // The mesh is made while the session holds the geometry, as the meshers query it.
                mesh = createMesh();
                MeshingParameters meshingParameters = _controller.GetPartMeshingParameters(part.Name, null);
                // The on-geometry midside nodes need the closest points of the gmsh model, so the
                // conversion has to run before Finalize.
                if (meshingParameters.SecondOrder && meshingParameters.MidsideNodesOnGeometry) ConvertToSecondOrderOnGeometry(mesh);
            }
            finally
            {
                Gmsh.Finalize();
            }
            // Written after Finalize, as only the FeMesh is needed. An existing file is
            // overwritten.
            FileInOut.Output.MeshFileWriter.Write(meshFileName, mesh, mesh.Parts.Keys.ToArray(),
                                                  FileInOut.Output.MeshExportFormatEnum.Calculix);
            return meshFileName;
        }
        // Converts the mesh of the gmsh session to the second order: the midside node of an edge of gmsh's curve or surface
        // elements goes to the closest point of the curve or surface, a curve's first
        private static void ConvertToSecondOrderOnGeometry(FeMesh mesh)
        {
            // Each edge is keyed by its node tags in ascending order, so both orientations find
            // it. Curves are collected before surfaces and the first entity wins, so an edge on a
            // curve goes to the curve.
            Dictionary<(int, int), Tuple<int, int>> edgeDimTag = new Dictionary<(int, int), Tuple<int, int>>();
            for (int dim = 1; dim <= 2; dim++)
            {
                Gmsh.Model.GetEntities(out Tuple<int, int>[] dimTags, dim);
                foreach (Tuple<int, int> dimTag in dimTags)
                {
                    Gmsh.Model.Mesh.GetElements(out int[] types, out _, out IntPtr[][] nodeTags, dim, dimTag.Item2);
                    for (int i = 0; i < types.Length; i++)
                    {
                        // Lines, triangles and quadrilaterals
                        int numOfNodes = types[i] + 1;
                        // The gmsh types 1, 2 and 3 are the 2-node line, the 3-node triangle and
                        // the 4-node quadrilateral, so the type + 1 is the node count. A
                        // quadrilateral gives the edges 0-1, 1-2, 2-3 and 3-0. A line gives 0-1
                        // twice, which is stored once.
                        for (int j = 0; j < nodeTags[i].Length; j += numOfNodes)
                            for (int k = 0; k < numOfNodes; k++)
                            {
                                // The tags are cast to int, so they must fit in it.
                                int n1 = (int)nodeTags[i][j + k];
                                int n2 = (int)nodeTags[i][j + (k + 1) % numOfNodes];
                                (int, int) key = n1 < n2 ? (n1, n2) : (n2, n1);
                                if (!edgeDimTag.ContainsKey(key)) edgeDimTag.Add(key, dimTag);
                            }
                    }
                }
            }
            CaeModel.FeModel.ConvertToSecondOrder(mesh, (n1, n2, coor) =>
            {
                // An edge on no curve or surface, inside a volume, keeps the coordinate the
                // conversion passes in.
                if (!edgeDimTag.TryGetValue(n1 < n2 ? (n1, n2) : (n2, n1), out Tuple<int, int> dimTag)) return coor;
                Gmsh.Model.GetClosestPoint(dimTag.Item1, dimTag.Item2, coor, out double[] closestCoor, out _);
                return closestCoor;
            });
        }
        // Sweeps the part in the gmsh session. The sweep blocks of the item give the source, side and target
        // surfaces by their gmsh tags and the axes of the revolved blocks; an item without blocks sweeps one block: the
        // source surfaces are the surfaces of the item's selection, the target the surfaces that share no edge with them
        // and the sides the rest; an item without blocks that selects the part as a whole sweeps the blocks the sweep block
        // detection finds
        private FeMesh CreateSweepMesh(GeometryPart part, SweepMesh sweepMesh, string workDirectory)
        {
            // Blocks from the item or from the detection name their surfaces by gmsh tags. Without
            // blocks, the item's selection is read.
            bool hasBlocks = sweepMesh.BlockSourceSurfaceIds != null && sweepMesh.BlockSourceSurfaceIds.Length > 0;
            HashSet<int> source = null;
            if (!hasBlocks)
            {
                // The creation ids decode to the item id, the geometry type and the part id. Only
                // the surfaces of this part are kept, turned into gmsh tags.
                source = new HashSet<int>(sweepMesh.CreationIds.Select(FeMesh.GetItemTypePartIdsFromGeometryId)
                                                               .Where(ids => ids[2] == part.PartId && ((GeometryType)ids[1]).IsSurface())
                                                               .Select(ids => GetSurfaceKernelId(part, ids[0])));
            }
            List<string> output = new List<string>();
            Gmsh.Model.GetEntities(out Tuple<int, int>[] surfaceDimTags, 2);
            Dictionary<int, int[]> surfaceIdEdgeIds = new Dictionary<int, int[]>();
            // The edge tags are stored without sign, so an edge matches on both surfaces it
            // bounds, whatever its orientation on them.
            foreach (int surfaceId in surfaceDimTags.Select(dimTag => dimTag.Item2))
            {
                Gmsh.Model.GetAdjacencies(2, surfaceId, out _, out int[] edgeIds);
                surfaceIdEdgeIds[surfaceId] = edgeIds.Select(Math.Abs).ToArray();
            }
            // A part selected as a whole gets the detected blocks in a copy of the item for this part. A volume the
            // detection cannot sweep is refused: Gmsh 4.8 builds no valid pyramids on the quads a swept volume leaves on
            // the surface they share, and then fails natively as the session ends
            if (!hasBlocks && source.Count == 0)
            {
                // An empty selection stands for the part as a whole.
                SweepBlocks detectedBlocks = GmshSweepBlockDetector.Detect(surfaceIdEdgeIds, out int[] unsweptVolumeIds);
                if (detectedBlocks == null || unsweptVolumeIds.Length > 0)
                    throw new CaeException("The sweep mesh " + sweepMesh.Name + " cannot sweep " +
                                           (unsweptVolumeIds.Length > 0 ? "the volume/s " + string.Join(", ", unsweptVolumeIds)
                                                                        : "a volume") + " of the part " + part.Name + ".");
                SweepMesh partSweepMesh = new SweepMesh(sweepMesh.Name);
                // The detected blocks go to a copy, so the item itself keeps no blocks and is
                // detected again for each part it meshes.
                partSweepMesh.CopyFrom(sweepMesh);
                detectedBlocks.CopyToSweepMesh(partSweepMesh);
                sweepMesh = partSweepMesh;
                hasBlocks = true;
            }
            List<SweepBlock> blocks = hasBlocks ? GetSweepBlocks(sweepMesh)
                                                      : new List<SweepBlock>() { GetSweepBlock(source, surfaceIdEdgeIds) };
            // A selected source whose target an edge off the sides splits, as a blind hole leaves it, is not one extrusion
            HashSet<int> sideEdgeIds = new HashSet<int>(blocks[0].WallSurfaceIds.SelectMany(id => surfaceIdEdgeIds[id]));
            // Only the single block made from a selection is checked here; its sides are those of
            // blocks[0].
            if (!hasBlocks && blocks[0].TargetSurfaceIds.SelectMany(id => surfaceIdEdgeIds[id]).Any(id => !sideEdgeIds.Contains(id)))
                throw new CaeException("The sweep mesh " + sweepMesh.Name + " cannot sweep the volume/s " + blocks[0].VolumeId +
                                       " of the part " + part.Name + ".");
            // With the item's symmetry the cells of a compound that are mirror images of its master cells are not swept: the
            // meshes of the master cells are mirrored onto them
            SweepSymmetry symmetry = sweepMesh.HasSymmetry ? FindSweepSymmetry(part, sweepMesh, output) : null;
            // The mirrored cells are left out of the sweep. Their volumes are still read at the
            // end, with the meshes MirrorCellMeshes gives them.
            HashSet<int> mirroredVolumeIds = new HashSet<int>(symmetry?.PartIds.Select(ids => GetCellVolumeId(part, ids[0])) ??
                                                              new int[0]);
            blocks = blocks.Where(block => !mirroredVolumeIds.Contains(block.VolumeId)).ToList();
            // The item's layer numbers are set first, and AddLocalEdgeNumOfElements fills only the
            // edges still without a number.
            Dictionary<int, int> edgeIdNumOfElements = GetDirectionEdgeNumOfElements(sweepMesh, blocks, surfaceIdEdgeIds);
            AddLocalEdgeNumOfElements(part, blocks, surfaceIdEdgeIds, edgeIdNumOfElements);
            // The source surfaces of an item meshed by QuadWild are left triangles for QuadWild, the others are recombined
            List<SweepQuadWildGroup> groups = sweepMesh.SourceMesher == SweepSourceMesherEnum.QUADWILD
                                              ? GetQuadWildGroups(blocks, surfaceIdEdgeIds, edgeIdNumOfElements.Keys)
                                              : new List<SweepQuadWildGroup>();
            // With QuadWild groups, RecombineAll is off and the surfaces outside the groups are
            // recombined one by one.
            HashSet<int> quadWildSurfaceIds = new HashSet<int>(groups.SelectMany(group => group.SurfaceIds));
            // The source and side surfaces are meshed with quads by the item's 2D algorithm, unless QuadWild meshes the
            // sources, and recombination; the direction edges get the numbers of elements of
            // the layers after the automatic transfinite counts; the targets get the swept source meshes. Debian's gmsh 4.8
            // solves the cross field of Frontal-Delaunay for quads and of the packing of parallelograms in an order of its
            // memory addresses, so their meshes change from run to run: Frontal-Delaunay meshes in their place
            double maxH = MesherRunnerTools.GetMaxElementSize(_controller, part);
            Gmsh.Option.SetNumber("Mesh.MeshSizeMax", maxH);
            SweepAlgorithmMesh2DEnum algorithmMesh2D = sweepMesh.SweepAlgorithmMesh2D;
            if (algorithmMesh2D == SweepAlgorithmMesh2DEnum.FrontalDelaunayForQuads ||
                algorithmMesh2D == SweepAlgorithmMesh2DEnum.PackingOfParallelograms)
                algorithmMesh2D = SweepAlgorithmMesh2DEnum.FrontalDelaunay;
            // Mesh.Algorithm is set only when gmsh meshes the sources.
            if (sweepMesh.SourceMesher == SweepSourceMesherEnum.GMSH)
                Gmsh.Option.SetNumber("Mesh.Algorithm", (int)algorithmMesh2D);
            Gmsh.Option.SetNumber("Mesh.RecombineAll", groups.Count == 0 ? 1 : 0);
            if (groups.Count > 0)
                foreach (int surfaceId in surfaceIdEdgeIds.Keys.Where(id => !quadWildSurfaceIds.Contains(id)))
                    Gmsh.Model.Mesh.SetRecombine(2, surfaceId);
            if (sweepMesh.AlgorithmRecombine != GmshAlgorithmRecombineEnum.NONE)
                Gmsh.Option.SetNumber("Mesh.RecombinationAlgorithm", (int)sweepMesh.AlgorithmRecombine);
            // The automatic transfinite counts come first, so the explicit curves after them
            // override them. A transfinite curve takes nodes, so 4 elements are 5 nodes.
            Gmsh.Model.Mesh.SetTransfiniteAutomatic(recombine: groups.Count == 0);
            foreach (var entry in edgeIdNumOfElements) Gmsh.Model.Mesh.SetTransfiniteCurve(entry.Key, entry.Value + 1);
            // The direction edges still without a number get one from gmsh's automatic counts,
            // after those of the item and of the local sizes.
            AddGmshDirectionEdgeNumOfElements(sweepMesh, blocks, surfaceIdEdgeIds, edgeIdNumOfElements);
            // The even source counts start from gmsh's counts, so they come after all the fixed
            // counts are set.
            if (groups.Count == 0) SetEvenSourceEdgeNumOfElements(blocks, surfaceIdEdgeIds, edgeIdNumOfElements.Keys);
            // The revolved blocks divide the angles between their levels; their arcs and the edges their sources are
            // turned onto get the numbers of elements the turned source meshes put on them
            Dictionary<SweepBlock, SweepRevolvedBlock> revolvedBlocks = blocks.Where(block => block.IsRevolved)
                                                                              .ToDictionary(block => block,
                                                                                            block => new SweepRevolvedBlock(block));
            // The interval counts are computed once and serve both the arcs and the build of each
            // revolved block.
            Dictionary<SweepBlock, int[]> blockIntervalCounts =
                revolvedBlocks.ToDictionary(entry => entry.Key, entry => GetIntervalCounts(entry.Value, sweepMesh, maxH));
            if (revolvedBlocks.Count > 0) SetRevolvedEdgeNumOfElements(revolvedBlocks.Values, blockIntervalCounts);
            Gmsh.Model.Mesh.Generate(2);
            if (groups.Count == 0)
            {
                // The sources of the blocks that are not revolved that are left with triangles get an even number of
                // elements on each edge, as the full-quad recombination needs, and the surfaces are meshed again
                List<SweepBlock> sweptBlocks = blocks.Where(block => !block.IsRevolved).ToList();
                // GetNumOfElements(2, ...) counts triangles only, so these are the sources left
                // with triangles that have an odd count on some edge.
                int[] oddSourceIds = sweptBlocks.SelectMany(block => block.SourceSurfaceIds).Distinct()
                                                .Where(id => GetNumOfElements(2, id) > 0 &&
                                                             surfaceIdEdgeIds[id].Any(edgeId => GetNumOfElements(1, edgeId) % 2 == 1))
                                                .ToArray();
                if (oddSourceIds.Length > 0)
                {
                    // The whole mesh is cleared and made again. The edges with the item's or local
                    // numbers and the edges of the revolved sources keep their counts.
                    Gmsh.Model.Mesh.Clear(new Tuple<int, int>[0]);
                    SetEvenSourceEdgeNumOfElements(sweptBlocks, surfaceIdEdgeIds,
                                                   edgeIdNumOfElements.Keys.Concat(blocks.Where(block => block.IsRevolved)
                                                                                         .SelectMany(block => block.SourceSurfaceIds)
                                                                                         .SelectMany(id => surfaceIdEdgeIds[id])),
                                                   oddSourceIds);
                    Gmsh.Model.Mesh.Generate(2);
                }
                // The sources of every block are passed, the revolved ones too. Only those still
                // holding triangles, with every edge count even, are meshed again.
                RecombineFullQuad(blocks.SelectMany(block => block.SourceSurfaceIds).Distinct(), sweepMesh.AlgorithmRecombine,
                                  surfaceIdEdgeIds);
            }
            // QuadWild runs after the gmsh source meshes, which its groups replace. With no groups
            // nothing is done.
            MeshQuadWildGroups(groups, sweepMesh, blocks, surfaceIdEdgeIds, workDirectory, output);
            // A wall closed on itself about a seam, as the side of a cylinder, is filled with a structured mesh around the
            // seam: gmsh's mesh of it does not keep the layers
            foreach (SweepBlock block in blocks.Where(block => !block.IsRevolved))
                foreach (SweepWall wall in SweepWallTopology.Classify(block.SourceSurfaceIds, block.WallSurfaceIds,
                                                                      block.TargetSurfaceIds, surfaceIdEdgeIds)
                                                            .Where(SweepSeamWallMesher.IsSeamWall))
                    SweepSeamWallMesher.Mesh(wall, edgeIdNumOfElements.TryGetValue(wall.DirectionEdgeIds[0], out int count) ? count : 1);
            // A non-convex quadrilateral of a source would sweep into inverted hexahedra: it is split into two triangles
            SweepSourceRepair.SplitNonConvexQuadrilaterals(blocks.SelectMany(block => block.SourceSurfaceIds).Distinct(), output.Add);
            // The targets are cleared here so the sweep builds them from the sources. This comes
            // after the splits, so the split sources are the ones swept.
            Gmsh.Model.Mesh.Clear(blocks.SelectMany(block => block.TargetSurfaceIds).Distinct()
                                        .Select(id => new Tuple<int, int>(2, id)).ToArray());
            //
            // The revolved blocks turn their source meshes and build their walls and targets; the walls built and
            // their nodes are shared by the blocks
            HashSet<int> builtWallIds = new HashSet<int>();
            Dictionary<Tuple<IntPtr, int>, IntPtr> wallNodeTags = new Dictionary<Tuple<IntPtr, int>, IntPtr>();
            SweepMethods.CreateSweepMesh(blocks, sweepMesh.NumberOfGlobalSmoothSteps, surfaceIdEdgeIds, output.Add,
                                         (block, capNodeOrigins) => revolvedBlocks[block].Build(revolvedBlocks[block].Levels,
                                                                                                blockIntervalCounts[block],
                                                                                                builtWallIds, wallNodeTags,
                                                                                                capNodeOrigins));
            // The mirroring needs the volume meshes of the master cells, so it runs after the
            // sweep.
            if (symmetry != null) MirrorCellMeshes(part, symmetry);
            //
            FeMesh mesh = ReadGmshVolumeMesh(blocks.Select(block => block.VolumeId).Concat(mirroredVolumeIds).Distinct(), part.Name);
            // The output lines are written only after the mesh is read.
            foreach (string line in output) _controller.WriteDataToOutput(line);
            return mesh;
        }
        // The mirror symmetry of the cells of a compound part: the cells are its sub parts; none for another part or for cells
        // that are not symmetric, which the output says why
        private SweepSymmetry FindSweepSymmetry(GeometryPart part, SweepMesh sweepMesh, List<string> output)
        {
            // Only a compound part with sub parts has cells. Any other part gets no symmetry and
            // no output line.
            CompoundGeometryPart compoundPart = part as CompoundGeometryPart;
            if (compoundPart == null || compoundPart.SubPartNames == null) return null;
            GeometryPart[] cells = compoundPart.SubPartNames.Select(name => (GeometryPart)_controller.Model.Geometry.Parts[name])
                                                            .ToArray();
            SweepSymmetry symmetry = SweepSymmetry.Find(_controller.Model.Geometry, cells,
                                                        _controller.GetActiveValidMeshSetupItems<MeshSetupItem>(part.Name, null),
                                                        sweepMesh.CreationIds, out string reason);
            if (symmetry != null)
                output.Add("Sweep symmetry: the meshes of " + symmetry.MasterParts.Length + " cell/s are mirrored onto " +
                           symmetry.PartIds.Length + " cell/s across " + symmetry.Planes.Length + " plane/s.");
            else output.Add("Sweep symmetry: every cell is swept, as " +
                            (reason ?? "the cells are not mirror images of each other across the planes of the faces they share") + ".");
            return symmetry;
        }
        // The gmsh volume of the cell of the compound part: the cells are the solids of the compound in their order
        private int GetCellVolumeId(GeometryPart part, int cellPartId)
        {
            string[] subPartNames = ((CompoundGeometryPart)part).SubPartNames;
            // The volume tag is the position of the sub part plus one, so the second sub part is
            // volume 2.
            return Array.FindIndex(subPartNames, name => _controller.Model.Geometry.Parts[name].PartId == cellPartId) + 1;
        }
        // Each mirrored cell gets the mirror image of the volume mesh of its master cell in new nodes, which are joined to the
        // others where they meet as the mesh is read; an odd number of mirrors turns the elements inside out, so their nodes
        // are taken in the other turn
        private void MirrorCellMeshes(GeometryPart part, SweepSymmetry symmetry)
        {
            // All nodes of the model, with their coordinates as x, y, z in one flat array.
            Gmsh.Model.Mesh.GetNodes(out IntPtr[] nodeTags, out double[] coor, -1, -1, false, false);
            Dictionary<IntPtr, double[]> nodeTagCoor = new Dictionary<IntPtr, double[]>();
            for (int i = 0; i < nodeTags.Length; i++) nodeTagCoor[nodeTags[i]] = new[] { coor[3 * i], coor[3 * i + 1], coor[3 * i + 2] };
            // The order that reverses an element, for the gmsh types 4 tetrahedron, 5 hexahedron,
            // 6 prism and 7 pyramid. It swaps two nodes of the tetrahedron and reverses both end
            // faces of the hexahedron and the prism and the base of the pyramid. Any other type
            // throws KeyNotFoundException.
            Dictionary<int, int[]> typeTurnedOrder = new Dictionary<int, int[]>()
            {
                { 4, new[] { 0, 2, 1, 3 } }, { 5, new[] { 0, 3, 2, 1, 4, 7, 6, 5 } }, { 6, new[] { 0, 2, 1, 3, 5, 4 } },
                { 7, new[] { 0, 3, 2, 1, 4 } }
            };
            foreach (int[] ids in symmetry.PartIds)
            {
                // ids[0] is the mirrored cell, ids[1] its master and ids[2] holds one bit per
                // plane mirrored across. An odd count of mirrors turns the elements: 0b01 is one
                // mirror and turns them, 0b11 is two and does not.
                int bits = ids[2];
                bool turned = Enumerable.Range(0, symmetry.Planes.Length).Count(i => (bits & (1 << i)) != 0) % 2 == 1;
                Gmsh.Model.Mesh.GetElements(out int[] types, out IntPtr[][] elementTags, out IntPtr[][] elementNodeTags, 3,
                                            GetCellVolumeId(part, ids[1]));
                Gmsh.Model.Mesh.GetMaxNodeTag(out IntPtr maxNodeTag);
                Gmsh.Model.Mesh.GetMaxElementTag(out IntPtr maxElementTag);
                // The new tags start above the present maxima, read again for each cell, so the
                // cells mirrored before are counted.
                long nextNodeTag = maxNodeTag.ToInt64();
                long nextElementTag = maxElementTag.ToInt64();
                Dictionary<IntPtr, IntPtr> mirroredNodeTags = new Dictionary<IntPtr, IntPtr>();
                List<IntPtr> newNodeTags = new List<IntPtr>();
                List<double> mirroredCoor = new List<double>();
                IntPtr[][] mirroredElementTags = new IntPtr[types.Length][];
                IntPtr[][] mirroredElementNodeTags = new IntPtr[types.Length][];
                for (int i = 0; i < types.Length; i++)
                {
                    int[] order = typeTurnedOrder[types[i]];
                    int numOfNodes = order.Length;
                    mirroredElementTags[i] = elementTags[i].Select(tag => new IntPtr(++nextElementTag)).ToArray();
                    mirroredElementNodeTags[i] = new IntPtr[elementNodeTags[i].Length];
                    for (int j = 0; j < elementNodeTags[i].Length; j++)
                    {
                        // j - j % n is the start of the element, and the order picks the node
                        // within it. For hexahedra, j = 9 is node 1 of element 1, which when
                        // turned takes node 3, at index 11.
                        IntPtr nodeTag = elementNodeTags[i][j - j % numOfNodes + (turned ? order[j % numOfNodes] : j % numOfNodes)];
                        // Each master node is mirrored once per cell and reused by all the
                        // elements of that cell.
                        if (!mirroredNodeTags.TryGetValue(nodeTag, out IntPtr mirroredNodeTag))
                        {
                            mirroredNodeTag = new IntPtr(++nextNodeTag);
                            mirroredNodeTags.Add(nodeTag, mirroredNodeTag);
                            newNodeTags.Add(mirroredNodeTag);
                            mirroredCoor.AddRange(SweepSymmetry.Transform(nodeTagCoor[nodeTag], symmetry.Planes, bits));
                        }
                        mirroredElementNodeTags[i][j] = mirroredNodeTag;
                    }
                }
                int volumeId = GetCellVolumeId(part, ids[0]);
                // The nodes go in before the elements that refer to them.
                Gmsh.Model.Mesh.AddNodes(3, volumeId, newNodeTags.ToArray(), mirroredCoor.ToArray());
                Gmsh.Model.Mesh.AddElements(3, volumeId, types, mirroredElementTags, mirroredElementNodeTags);
            }
        }
        // The groups of source surfaces QuadWild meshes: the connected source surfaces of the blocks with their edges and
        // points; an edge with the item's number of elements is fixed
        private static List<SweepQuadWildGroup> GetQuadWildGroups(List<SweepBlock> blocks, Dictionary<int, int[]> surfaceIdEdgeIds,
                                                                  IEnumerable<int> fixedEdgeIds)
        {
            // Groups are connected through shared edges. Each pass starts from one surface and
            // adds remaining ones that share an edge with the group, until none is left.
            HashSet<int> remainingIds = new HashSet<int>(blocks.SelectMany(block => block.SourceSurfaceIds));
            List<SweepQuadWildGroup> groups = new List<SweepQuadWildGroup>();
            while (remainingIds.Count > 0)
            {
                HashSet<int> surfaceIds = new HashSet<int>();
                HashSet<int> edgeIds = new HashSet<int>();
                // The gmsh tags start at 1
                for (int surfaceId = remainingIds.First(); surfaceId != 0;
                     surfaceId = remainingIds.FirstOrDefault(id => surfaceIdEdgeIds[id].Any(edgeIds.Contains)))
                {
                    surfaceIds.Add(surfaceId);
                    remainingIds.Remove(surfaceId);
                    edgeIds.UnionWith(surfaceIdEdgeIds[surfaceId]);
                }
                // The groups are numbered from 1. Their points are the ends of their edges, and
                // only the item's edges inside the group are fixed.
                groups.Add(new SweepQuadWildGroup(groups.Count + 1, surfaceIds.ToArray(), edgeIds.ToArray(),
                                                  edgeIds.SelectMany(id => GetBoundaryIds(1, id)).Distinct().ToArray(),
                                                  new HashSet<int>(fixedEdgeIds.Where(edgeIds.Contains))));
            }
            return groups;
        }
        // QuadWild meshes the groups. An edge whose number of elements QuadWild changed gets QuadWild's, as does the target
        // edge across each wall, and gmsh meshes again; a group QuadWild cannot mesh keeps gmsh's mesh, recombined, when the
        // item falls back to gmsh. Then the edge nodes are moved to QuadWild's and the surfaces get QuadWild's meshes
        private static void MeshQuadWildGroups(List<SweepQuadWildGroup> groups, SweepMesh sweepMesh, List<SweepBlock> blocks,
                                               Dictionary<int, int[]> surfaceIdEdgeIds, string workDirectory, List<string> output)
        {
            // Only a wall with one source edge and one target edge pairs them, so a changed source
            // edge carries over to its target.
            Dictionary<int, int> sourceEdgeIdTargetEdgeId = new Dictionary<int, int>();
            foreach (SweepBlock block in blocks)
                foreach (SweepWall wall in SweepWallTopology.Classify(block.SourceSurfaceIds, block.WallSurfaceIds,
                                                                      block.TargetSurfaceIds, surfaceIdEdgeIds))
                    if (wall.SourceEdgeIds.Length == 1 && wall.TargetEdgeIds.Length == 1)
                        sourceEdgeIdTargetEdgeId[wall.SourceEdgeIds[0]] = wall.TargetEdgeIds[0];
            foreach (SweepQuadWildGroup group in groups)
            {
                try
                {
                    group.Mesh = SweepQuadWildMesher.Mesh(group, sweepMesh, AppDomain.CurrentDomain.BaseDirectory, workDirectory,
                                                          output.Add, null, null);
                    // When ApplyEdgeNodes returns true, the group goes on without a new gmsh mesh.
                    // Otherwise the changed edges get QuadWild's counts.
                    if (SweepQuadWildMesher.ApplyEdgeNodes(group, out List<int> changedEdgeIds)) continue;
                    foreach (int edgeId in changedEdgeIds)
                    {
                        // A transfinite curve takes nodes, one more than the elements.
                        int numOfNodes = group.Mesh.GetNumOfElements(edgeId) + 1;
                        Gmsh.Model.Mesh.SetTransfiniteCurve(edgeId, numOfNodes);
                        if (sourceEdgeIdTargetEdgeId.TryGetValue(edgeId, out int targetEdgeId))
                            Gmsh.Model.Mesh.SetTransfiniteCurve(targetEdgeId, numOfNodes);
                    }
                }
                catch (CaeException ex) when (sweepMesh.QuadWildFallbackToGmsh)
                {
                    // The error is caught only with the fallback; otherwise it ends the meshing.
                    output.Add("Sweep: " + ex.Message + " Gmsh meshes " + group.GetDescription() + ".");
                    group.Mesh = null;
                    foreach (int surfaceId in group.SurfaceIds) Gmsh.Model.Mesh.SetRecombine(2, surfaceId);
                }
                // The mesh is made again after each such group, so the next group starts from a
                // mesh with the new counts.
                Gmsh.Model.Mesh.Clear(new Tuple<int, int>[0]);
                Gmsh.Model.Mesh.Generate(2);
            }
            // The edge nodes and surface meshes go in only after every group has its final gmsh
            // mesh, as a later clear and remesh would replace them.
            foreach (SweepQuadWildGroup group in groups.Where(group => group.Mesh != null))
            {
                SweepQuadWildMesher.ApplyEdgeNodes(group, out _);
                SweepQuadWildMesher.AddSurfaceMesh(group);
            }
        }
        // The one block of an item without blocks: the volume of the source surfaces, its surfaces that share no edge
        // with the source are the target and the rest the sides
        private static SweepBlock GetSweepBlock(HashSet<int> source, Dictionary<int, int[]> surfaceIdEdgeIds)
        {
            // The volume is the first one the first source surface bounds.
            Gmsh.Model.GetAdjacencies(2, source.First(), out int[] volumeIds, out _);
            int volumeId = volumeIds[0];
            Gmsh.Model.GetAdjacencies(3, volumeId, out _, out int[] surfaceIds);
            int[] volumeSurfaceIds = surfaceIds.Select(Math.Abs).ToArray();
            HashSet<int> sourceEdgeIds = new HashSet<int>(source.SelectMany(id => surfaceIdEdgeIds[id]));
            // The target shares no edge with the source; the sides are the remaining surfaces of
            // the volume.
            HashSet<int> target = new HashSet<int>(volumeSurfaceIds.Where(id => !source.Contains(id) &&
                                                                               !surfaceIdEdgeIds[id].Any(sourceEdgeIds.Contains)));
            HashSet<int> sides = new HashSet<int>(volumeSurfaceIds.Where(id => !source.Contains(id) && !target.Contains(id)));
            return new SweepBlock(source, sides, target) { VolumeId = volumeId };
        }
        // The blocks of the item, each in the volume its surfaces bound
        private static List<SweepBlock> GetSweepBlocks(SweepMesh sweepMesh)
        {
            List<SweepBlock> blocks = new List<SweepBlock>();
            for (int i = 0; i < sweepMesh.BlockSourceSurfaceIds.Length; i++)
            {
                // The item's block arrays are parallel, one entry per block. Without a revolve
                // axes array, every axis is null.
                SweepBlock block = new SweepBlock(sweepMesh.BlockSourceSurfaceIds[i], sweepMesh.BlockSideSurfaceIds[i],
                                                              sweepMesh.BlockTargetSurfaceIds[i]);
                block.RevolveAxis = sweepMesh.BlockRevolveAxes?[i];
                int[] blockSurfaceIds = block.SourceSurfaceIds.Concat(block.WallSurfaceIds).Concat(block.TargetSurfaceIds).ToArray();
                // Of the volumes the first surface bounds, the one bounded by all the block's
                // surfaces is taken. With none, the block keeps its default volume id.
                Gmsh.Model.GetAdjacencies(2, blockSurfaceIds[0], out int[] volumeIds, out _);
                foreach (int volumeId in volumeIds)
                {
                    Gmsh.Model.GetAdjacencies(3, volumeId, out _, out int[] surfaceIds);
                    if (blockSurfaceIds.All(surfaceIds.Select(Math.Abs).Contains)) block.VolumeId = volumeId;
                }
                blocks.Add(block);
            }
            return blocks;
        }
        // The item's numbers of elements per layer go to the direction edges of the walls: one number for each layer
        // group of a block, or one number for all the direction edges of a block without layer groups; a revolved block
        // counts its elements by its levels
        private static Dictionary<int, int> GetDirectionEdgeNumOfElements(SweepMesh sweepMesh, List<SweepBlock> blocks,
                                                                          Dictionary<int, int[]> surfaceIdEdgeIds)
        {
            Dictionary<int, int> edgeIdNumOfElements = new Dictionary<int, int>();
            int[] numOfElementsPerLayer = sweepMesh.NumOfElementsPerLayer;
            // Without numbers per layer, no edge gets one here.
            if (numOfElementsPerLayer == null || numOfElementsPerLayer.Length == 0) return edgeIdNumOfElements;
            //
            for (int i = 0; i < blocks.Count; i++)
            {
                // Revolved blocks count their elements by their levels, in GetIntervalCounts.
                if (blocks[i].IsRevolved) continue;
                int[][] layerGroupEdgeIds = sweepMesh.LayerGroupEdgeIds != null && i < sweepMesh.LayerGroupEdgeIds.Length
                                            ? sweepMesh.LayerGroupEdgeIds[i] : null;
                if (layerGroupEdgeIds != null && layerGroupEdgeIds.Length > 0)
                {
                    // One number per layer group: 3 numbers for a block of 2 groups throw.
                    if (layerGroupEdgeIds.Length != numOfElementsPerLayer.Length)
                        throw new CaeException("The sweep mesh " + sweepMesh.Name + " gives " + numOfElementsPerLayer.Length +
                                               " numbers of elements per layer, but " + blocks[i].GetDescription() +
                                               " has " + layerGroupEdgeIds.Length + " layers.");
                    for (int j = 0; j < layerGroupEdgeIds.Length; j++)
                        foreach (int edgeId in layerGroupEdgeIds[j]) edgeIdNumOfElements[edgeId] = numOfElementsPerLayer[j];
                }
                else
                {
                    if (numOfElementsPerLayer.Length != 1)
                        throw new CaeException("The sweep mesh " + sweepMesh.Name + " gives " + numOfElementsPerLayer.Length +
                                               " numbers of elements per layer, but " + blocks[i].GetDescription() +
                                               " has one layer.");
                    foreach (SweepWall wall in SweepWallTopology.Classify(blocks[i].SourceSurfaceIds,
                                                                                      blocks[i].WallSurfaceIds,
                                                                                      blocks[i].TargetSurfaceIds,
                                                                                      surfaceIdEdgeIds))
                        foreach (int edgeId in wall.DirectionEdgeIds) edgeIdNumOfElements[edgeId] = numOfElementsPerLayer[0];
                }
            }
            return edgeIdNumOfElements;
        }
        // The direction edges the item's numbers of elements per layer and the local sizes leave get one number for each layer
        // group of a block, or for all the direction edges of a block without layer groups: the number an edge of the group
        // has, else the most gmsh's automatic transfinite counts put on them, so that a seam wall, which keeps gmsh's seam
        // nodes, and the other walls have the same layers
        private static void AddGmshDirectionEdgeNumOfElements(SweepMesh sweepMesh, List<SweepBlock> blocks,
                                                              Dictionary<int, int[]> surfaceIdEdgeIds,
                                                              Dictionary<int, int> edgeIdNumOfElements)
        {
            // The 1D mesh gives gmsh's automatic counts; it is cleared below before the counts are
            // set.
            Gmsh.Model.Mesh.Generate(1);
            for (int i = 0; i < blocks.Count; i++)
            {
                if (blocks[i].IsRevolved) continue;
                int[][] layerGroupEdgeIds = sweepMesh.LayerGroupEdgeIds != null && i < sweepMesh.LayerGroupEdgeIds.Length
                                            ? sweepMesh.LayerGroupEdgeIds[i] : null;
                if (layerGroupEdgeIds == null || layerGroupEdgeIds.Length == 0)
                    layerGroupEdgeIds = new int[][] { SweepWallTopology.Classify(blocks[i].SourceSurfaceIds, blocks[i].WallSurfaceIds,
                                                                                 blocks[i].TargetSurfaceIds, surfaceIdEdgeIds)
                                                                       .SelectMany(wall => wall.DirectionEdgeIds).Distinct().ToArray() };
                foreach (int[] edgeIds in layerGroupEdgeIds.Where(ids => !ids.All(edgeIdNumOfElements.ContainsKey)))
                {
                    // Tag 0 stands for none, as gmsh tags start at 1.
                    int numberedEdgeId = edgeIds.FirstOrDefault(edgeIdNumOfElements.ContainsKey);
                    // A group with a numbered edge gives that number to the rest. With none
                    // numbered, the group takes the largest gmsh count, so no edge gets fewer
                    // elements than gmsh gave it.
                    int numOfElements = numberedEdgeId != 0 ? edgeIdNumOfElements[numberedEdgeId]
                                                            : edgeIds.Max(edgeId => GetNumOfElements(1, edgeId));
                    foreach (int edgeId in edgeIds.Where(id => !edgeIdNumOfElements.ContainsKey(id)))
                        edgeIdNumOfElements[edgeId] = numOfElements;
                }
            }
            Gmsh.Model.Mesh.Clear(new Tuple<int, int>[0]);
            // After the clear, all the counts are set again, so the next meshing uses them.
            foreach (var entry in edgeIdNumOfElements) Gmsh.Model.Mesh.SetTransfiniteCurve(entry.Key, entry.Value + 1);
        }
        // The local numbers of elements of the edges of the blocks that the item's numbers of elements per layer leave:
        // a direction edge gives its number to all direction edges of its block, a source or target edge to the edge across
        // its wall; the edges of a face with a local element size get their lengths over the size
        private void AddLocalEdgeNumOfElements(GeometryPart part, List<SweepBlock> blocks, Dictionary<int, int[]> surfaceIdEdgeIds,
                                               Dictionary<int, int> edgeIdNumOfElements)
        {
            MesherRunnerTools.GetLocalMeshSizes(_controller, part, out Dictionary<int, int> localEdgeIdNumOfElements,
                                                out Dictionary<int, double> faceKernelIdMeshSize,
                                                out Dictionary<int, int[]> faceKernelIdEdgeKernelIds);
            // An edge without a local number gets its length over the local size of a face it
            // bounds, at least 1. An edge of 25 with a size of 4 gets round(6.25) = 6. The first
            // face of an edge sets its count, and later faces skip it.
            foreach (var entry in faceKernelIdMeshSize)
                foreach (int edgeId in faceKernelIdEdgeKernelIds[entry.Key].Where(id => !localEdgeIdNumOfElements.ContainsKey(id)))
                {
                    Gmsh.Model.OCC.GetMass(1, edgeId, out double length);
                    localEdgeIdNumOfElements[edgeId] = Math.Max(1, (int)Math.Round(length / entry.Value));
                }
            foreach (SweepBlock block in blocks.Where(block => !block.IsRevolved))
            {
                SweepWall[] walls = SweepWallTopology.Classify(block.SourceSurfaceIds, block.WallSurfaceIds, block.TargetSurfaceIds,
                                                               surfaceIdEdgeIds).ToArray();
                int[] directionEdgeIds = walls.SelectMany(wall => wall.DirectionEdgeIds).Distinct().ToArray();
                int localDirectionEdgeId = directionEdgeIds.FirstOrDefault(localEdgeIdNumOfElements.ContainsKey);
                // A local number spreads over the direction edges only when the item gave none of
                // them a number.
                if (localDirectionEdgeId != 0 && !directionEdgeIds.Any(edgeIdNumOfElements.ContainsKey))
                    foreach (int edgeId in directionEdgeIds) edgeIdNumOfElements[edgeId] = localEdgeIdNumOfElements[localDirectionEdgeId];
                foreach (SweepWall wall in walls.Where(wall => wall.SourceEdgeIds.Length == 1 && wall.TargetEdgeIds.Length == 1))
                {
                    // The source edge is checked before the target edge, and both get the number
                    // found.
                    int localEdgeId = new int[] { wall.SourceEdgeIds[0], wall.TargetEdgeIds[0] }.FirstOrDefault(localEdgeIdNumOfElements.ContainsKey);
                    // A wall whose source edge already has a number keeps it.
                    if (localEdgeId == 0 || edgeIdNumOfElements.ContainsKey(wall.SourceEdgeIds[0])) continue;
                    edgeIdNumOfElements[wall.SourceEdgeIds[0]] = localEdgeIdNumOfElements[localEdgeId];
                    edgeIdNumOfElements[wall.TargetEdgeIds[0]] = localEdgeIdNumOfElements[localEdgeId];
                }
            }
        }
        // The number of elements of a curve, or of the triangles of a surface
        private static int GetNumOfElements(int dim, int tag)
        {
            Gmsh.Model.Mesh.GetElements(out int[] types, out IntPtr[][] elementTags, out _, dim, tag);
            // For a surface only the triangles, type 2, are counted, so a surface made only of
            // quadrilaterals counts 0.
            return elementTags.Where((tags, i) => dim == 1 || types[i] == 2).Sum(tags => tags.Length);
        }
        // A source surface is recombined into quadrilaterals only when the numbers of elements of its edges add up to an even
        // number, and by the full-quad recombination when each is even, as is asked for the edges of the given surfaces:
        // lp_solve settles the counts near gmsh's and not below them, which keep the element size, the edges across a wall
        // of one source and one target edge equal and the other edges of the walls and the given edges kept
        private static void SetEvenSourceEdgeNumOfElements(IEnumerable<SweepBlock> blocks, Dictionary<int, int[]> surfaceIdEdgeIds,
                                                           IEnumerable<int> fixedEdgeIds, IEnumerable<int> evenEdgeSurfaceIds = null)
        {
            // gmsh's counts are the targets the solution stays near; the 1D mesh is cleared after
            // solving.
            Gmsh.Model.Mesh.Generate(1);
            IntervalProblem problem = new IntervalProblem(edgeId => GetNumOfElements(1, edgeId));
            // Each edge of the given surfaces must be even on its own, not only in the sum over
            // its surface.
            foreach (int edgeId in evenEdgeSurfaceIds?.SelectMany(id => surfaceIdEdgeIds[id]).Distinct() ?? new int[0])
                problem.AddEvenSum("Edge " + edgeId, IntervalRowTierEnum.Structured, new[] { edgeId });
            HashSet<int> fixedIds = new HashSet<int>(fixedEdgeIds);
            foreach (SweepBlock block in blocks)
            {
                foreach (int surfaceId in block.SourceSurfaceIds)
                    problem.AddEvenSum("Surface " + surfaceId, IntervalRowTierEnum.Structured, surfaceIdEdgeIds[surfaceId]);
                foreach (SweepWall wall in SweepWallTopology.Classify(block.SourceSurfaceIds, block.WallSurfaceIds,
                                                                      block.TargetSurfaceIds, surfaceIdEdgeIds))
                {
                    // A wall with one source edge and one target edge needs equal counts on them.
                    // The edges of the other walls are fixed.
                    if (wall.SourceEdgeIds.Length == 1 && wall.TargetEdgeIds.Length == 1)
                        problem.AddEqualSums("Surface " + wall.SurfaceId, IntervalRowTierEnum.Hard, wall.SourceEdgeIds,
                                             wall.TargetEdgeIds, wall.SurfaceId);
                    else fixedIds.UnionWith(wall.SourceEdgeIds.Concat(wall.TargetEdgeIds));
                }
            }
            foreach (int edgeId in problem.EdgeIds.ToArray())
            {
                // Fixed edges keep gmsh's count.
                if (fixedIds.Contains(edgeId)) problem.FixEdge(edgeId, problem.EdgeIdTarget[edgeId]);
                else problem.SetMaxSizeCount(edgeId, problem.EdgeIdTarget[edgeId]);
            }
            IntervalSolution solution = problem.Solve(false, 20);
            Gmsh.Model.Mesh.Clear(new Tuple<int, int>[0]);
            // Without a solution gmsh's counts stay. With one, only the counts that changed are
            // set.
            if (!solution.HasCounts) return;
            //
            foreach (var entry in solution.EdgeIdNumOfElements.Where(entry => entry.Value != problem.EdgeIdTarget[entry.Key]))
                Gmsh.Model.Mesh.SetTransfiniteCurve(entry.Key, entry.Value + 1);
        }
        // A source surface the recombination left with triangles, which sweep into wedges, is meshed again by the full-quad
        // variant of the recombination (Blossom's without one), when each of its edges carries an even number of elements:
        // gmsh 4.8 halves them and leaves a surface with an odd one empty
        private static void RecombineFullQuad(IEnumerable<int> surfaceIds, GmshAlgorithmRecombineEnum algorithmRecombine,
                                              Dictionary<int, int[]> surfaceIdEdgeIds)
        {
            // A surface is taken only when it still has triangles and every one of its edge counts
            // is even. The others keep their mesh.
            Tuple<int, int>[] dimTags = surfaceIds.Where(id => GetNumOfElements(2, id) > 0 &&
                                                               surfaceIdEdgeIds[id].All(edgeId => GetNumOfElements(1, edgeId) % 2 == 0))
                                                  .Select(id => new Tuple<int, int>(2, id)).ToArray();
            if (dimTags.Length == 0) return;
            //
            Gmsh.Model.Mesh.Clear(dimTags);
            Gmsh.Option.SetNumber("Mesh.RecombinationAlgorithm", algorithmRecombine == GmshAlgorithmRecombineEnum.SIMPLE
                                                                 ? (int)GmshAlgorithmRecombineEnum.SIMPLE_FULL_QUAD
                                                                 : (int)GmshAlgorithmRecombineEnum.BLOSSOM_FULL_QUAD);
            // Only the cleared surfaces are meshed. The flag is reset afterwards, so later calls
            // mesh everything.
            Gmsh.Option.SetNumber("Mesh.MeshOnlyEmpty", 1);
            Gmsh.Model.Mesh.Generate(2);
            Gmsh.Option.SetNumber("Mesh.MeshOnlyEmpty", 0);
            // The recombination algorithm is reset: to Blossom when the item has none, otherwise
            // to the item's own.
            Gmsh.Option.SetNumber("Mesh.RecombinationAlgorithm", algorithmRecombine == GmshAlgorithmRecombineEnum.NONE
                                                                 ? (int)GmshAlgorithmRecombineEnum.BLOSSOM : (int)algorithmRecombine);
        }
        // The numbers of elements between the levels of a revolved block: the item's numbers of elements per layer when
        // it gives one for each interval, else the arc length at the largest radius over the element size, at least 1
        private static int[] GetIntervalCounts(SweepRevolvedBlock revolvedBlock, SweepMesh sweepMesh, double maxH)
        {
            double[] levels = revolvedBlock.Levels;
            int[] numOfElementsPerLayer = sweepMesh.NumOfElementsPerLayer;
            // The item's numbers are used only with one per interval; levels 0, 90 and 180 need
            // two.
            if (numOfElementsPerLayer != null && numOfElementsPerLayer.Length == levels.Length - 1) return numOfElementsPerLayer;
            // The radius of an arc is its length over its angle
            double maxRadius = revolvedBlock.Arcs.Max(arc =>
            {
                Gmsh.Model.OCC.GetMass(1, arc.Item1, out double length);
                // An arc of length 31.4 over a span of 3.14 has radius 10. An interval of 1.57
                // with an element size of 2 then gets round(10 * 1.57 / 2) = round(7.85) = 8
                // elements.
                return length / (arc.Item3 - arc.Item2);
            });
            return Enumerable.Range(0, levels.Length - 1)
                             .Select(i => Math.Max(1, (int)Math.Round(maxRadius * (levels[i + 1] - levels[i]) / maxH))).ToArray();
        }
        // The arcs of the revolved blocks get the numbers of elements of the intervals they span; the edges the source is
        // turned onto get the numbers of elements gmsh puts on their source edges
        private static void SetRevolvedEdgeNumOfElements(IEnumerable<SweepRevolvedBlock> revolvedBlocks,
                                                         Dictionary<SweepBlock, int[]> blockIntervalCounts)
        {
            foreach (SweepRevolvedBlock revolvedBlock in revolvedBlocks)
            {
                double[] levels = revolvedBlock.Levels;
                int[] intervalCounts = blockIntervalCounts[revolvedBlock.Block];
                foreach (Tuple<int, double, double> arc in revolvedBlock.Arcs)
                {
                    // An arc gets the intervals whose middle lies strictly inside its span. With
                    // levels 0, 1, 2 and counts 3 and 5, an arc from 0 to 2 gets 8 and one from 0
                    // to 1 gets 3.
                    int numOfElements = intervalCounts.Where((count, i) => (levels[i] + levels[i + 1]) / 2 > arc.Item2 &&
                                                                            (levels[i] + levels[i + 1]) / 2 < arc.Item3).Sum();
                    Gmsh.Model.Mesh.SetTransfiniteCurve(arc.Item1, numOfElements + 1);
                }
            }
            // The 1D mesh gives the counts of the source edges. It is cleared at the end, so only
            // the transfinite settings remain.
            Gmsh.Model.Mesh.Generate(1);
            foreach (Tuple<int[], int> chain in revolvedBlocks.SelectMany(revolvedBlock => revolvedBlock.TargetEdgeChains))
            {
                int numOfElements = chain.Item1.Sum(edgeId =>
                {
                    Gmsh.Model.Mesh.GetElements(out _, out IntPtr[][] elementTags, out _, 1, edgeId);
                    return elementTags.Sum(tags => tags.Length);
                });
                // The edge the chain turns onto gets the sum of the chain's elements, plus one for
                // the nodes.
                Gmsh.Model.Mesh.SetTransfiniteCurve(chain.Item2, numOfElements + 1);
            }
            Gmsh.Model.Mesh.Clear(new Tuple<int, int>[0]);
        }
        // Meshes the part with a structured mesh in the gmsh session. The structured faces are those the
        // transfinite face detector finds for the item: every four-sided face and the three-sided faces the item allows;
        // the element counts of their sides are balanced. The four-sided faces and the polar three-sided faces are gmsh's
        // transfinite surfaces, the triangular three-sided faces get three blocks of quads; a volume bounded by transfinite
        // surfaces only is a transfinite volume, a prism between two triangular faces gets layers of hexahedra and the
        // other volumes are meshed by the item's 3D algorithm. The faces of the structured volumes are recombined as the
        // item says
        private FeMesh CreateTransfiniteMesh(GeometryPart part, TransfiniteMesh transfiniteMesh)
        {
            bool recombine = transfiniteMesh.AlgorithmRecombine != GmshAlgorithmRecombineEnum.NONE;
            double maxH = MesherRunnerTools.GetMaxElementSize(_controller, part);
            TransfiniteFace[] detectedFaces = TransfiniteFaceDetector.Detect(_controller.Model.Geometry, part,
                                                                             transfiniteMesh.TransfiniteThreeSided, true,
                                                                             transfiniteMesh.TransfiniteAngleDeg);
            // The polar corner is looked up only in the polar mode; -1 marks none.
            int[] polarCornerIndices = detectedFaces.Select(face => transfiniteMesh.TransfiniteThreeSided == TransfiniteThreeSidedEnum.Polar
                                                                    ? TransfiniteFaceDetector.GetPolarCornerIndex(_controller.Model.Geometry,
                                                                                                                  part, face)
                                                                    : -1).ToArray();
            Gmsh.Option.SetNumber("Mesh.MeshSizeMax", maxH);
            Gmsh.Option.SetNumber("Mesh.Algorithm", (int)transfiniteMesh.AlgorithmMesh2D);
            Gmsh.Option.SetNumber("Mesh.Algorithm3D", (int)transfiniteMesh.AlgorithmMesh3D);
            // The node tags of the prism caps are kept over the 3D meshing
            Gmsh.Option.SetNumber("Mesh.Renumber", 0);
            // The recombination algorithm is set only when the item asks for it; the faces are
            // marked below.
            if (recombine) Gmsh.Option.SetNumber("Mesh.RecombinationAlgorithm", (int)transfiniteMesh.AlgorithmRecombine);
            // The faces by gmsh tags, a polar face from its polar corner
            List<TransfiniteFace> faces = new List<TransfiniteFace>();
            List<TransfiniteSidePair> pairs = new List<TransfiniteSidePair>();
            List<TransfiniteSideTriple> triples = new List<TransfiniteSideTriple>();
            for (int i = 0; i < detectedFaces.Length; i++)
            {
                TransfiniteFace face = GetGmshTransfiniteFace(part, detectedFaces[i]);
                if (polarCornerIndices[i] >= 0)
                {
                    int c = polarCornerIndices[i];
                    // The face is rotated so the polar corner comes first. With c = 2, the
                    // corners, angles and sides are taken in the order 2, 0, 1.
                    face = new TransfiniteFace(face.FaceId, face.GetPolarCornerNodeIds(c),
                                               Enumerable.Range(0, 3).Select(j => face.CornerAnglesDeg[(c + j) % 3]).ToArray(),
                                               Enumerable.Range(0, 3).Select(j => face.SideEdgeIds[(c + j) % 3]).ToArray());
                    pairs.Add(face.GetPolarSidePair(0));
                }
                else if (face.NumberOfSides == 4)
                {
                    // The opposite sides of a four-sided face are paired, 0 with 2 and 1 with 3,
                    // for the balance.
                    pairs.Add(new TransfiniteSidePair(face.FaceId, face.SideEdgeIds[0], face.SideEdgeIds[2]));
                    pairs.Add(new TransfiniteSidePair(face.FaceId, face.SideEdgeIds[1], face.SideEdgeIds[3]));
                }
                else triples.Add(new TransfiniteSideTriple(face.FaceId, face.SideEdgeIds));
                faces.Add(face);
            }
            // The element counts of the sides from the element size, or the local size of the edge or its faces, balanced;
            // the local numbers of elements of the edges are kept. A face that cannot be balanced is not structured
            MesherRunnerTools.GetLocalMeshSizes(_controller, part, out Dictionary<int, int> edgeKernelIdNumOfElements,
                                                out Dictionary<int, double> faceKernelIdMeshSize,
                                                out Dictionary<int, int[]> faceKernelIdEdgeKernelIds);
            // The local numbers of elements seed the counts and stay fixed in the balance.
            Dictionary<int, int> edgeIdCount = new Dictionary<int, int>(edgeKernelIdNumOfElements);
            foreach (int edgeId in faces.SelectMany(face => face.SideEdgeIds.SelectMany(side => side)).Distinct()
                                        .Where(id => !edgeIdCount.ContainsKey(id)))
            {
                Gmsh.Model.OCC.GetMass(1, edgeId, out double length);
                // The edge takes the smallest of the local sizes of the faces it bounds and the
                // element size. An edge of 10 with face sizes 4 and 3 and an element size of 5
                // gets round(10 / 3) = 3.
                double edgeMaxH = faceKernelIdMeshSize.Where(entry => faceKernelIdEdgeKernelIds[entry.Key].Contains(edgeId))
                                                      .Select(entry => entry.Value).Concat(new double[] { maxH }).Min();
                edgeIdCount[edgeId] = Math.Max(1, (int)Math.Round(length / edgeMaxH));
            }
            // With no structured faces there is nothing to balance
            List<TransfiniteSideTriple> unbalancedTriples = new List<TransfiniteSideTriple>();
            List<TransfiniteSidePair> unbalancedPairs = faces.Count == 0 ? new List<TransfiniteSidePair>() :
                TransfiniteEdgeCountBalancer.Balance(edgeIdCount, new Dictionary<int, int>(edgeIdCount),
                                                     new HashSet<int>(edgeKernelIdNumOfElements.Keys), pairs,
                                                     triples, out unbalancedTriples);
            HashSet<int> unbalancedFaceIds = new HashSet<int>(unbalancedPairs.Select(pair => pair.FaceId)
                                                                             .Concat(unbalancedTriples.Select(triple => triple.FaceId)));
            // The faces that cannot be balanced get no transfinite surface. Only the edges of the
            // remaining faces and those with local numbers get transfinite curves.
            faces = faces.Where(face => !unbalancedFaceIds.Contains(face.FaceId)).ToList();
            foreach (int edgeId in faces.SelectMany(face => face.SideEdgeIds.SelectMany(side => side)).Concat(edgeKernelIdNumOfElements.Keys)
                                        .Distinct())
                Gmsh.Model.Mesh.SetTransfiniteCurve(edgeId, edgeIdCount[edgeId] + 1);
            //
            HashSet<int> transfiniteSurfaceIds = new HashSet<int>();
            foreach (TransfiniteFace face in faces.Where(face => face.NumberOfSides == 4 ||
                                                                 transfiniteMesh.TransfiniteThreeSided == TransfiniteThreeSidedEnum.Polar))
            {
                // "Left" is gmsh's triangle arrangement for a transfinite surface; the corners are
                // the gmsh points found for the face.
                Gmsh.Model.Mesh.SetTransfiniteSurface(face.FaceId, "Left", face.CornerNodeIds);
                transfiniteSurfaceIds.Add(face.FaceId);
            }
            // The three-sided faces that are not transfinite surfaces are the ones that get three
            // blocks of quads.
            Dictionary<int, TransfiniteFace> triangularFaces = faces.Where(face => face.NumberOfSides == 3 &&
                                                                                   !transfiniteSurfaceIds.Contains(face.FaceId))
                                                                    .ToDictionary(face => face.FaceId);
            // The volumes: transfinite ones, prisms between triangular faces and cylinders: a wall closed about a seam
            // between two caps, which is swept from cap to cap
            Gmsh.Model.GetEntities(out Tuple<int, int>[] volumeDimTags, 3);
            HashSet<int> structuredVolumeIds = new HashSet<int>();
            List<GmshThreeBlockPrism> prisms = new List<GmshThreeBlockPrism>();
            Dictionary<SweepBlock, SweepWall> seamWallBlocks = new Dictionary<SweepBlock, SweepWall>();
            Dictionary<int, int[]> blockSurfaceIdEdgeIds = new Dictionary<int, int[]>();
            foreach (int volumeId in volumeDimTags.Select(dimTag => dimTag.Item2))
            {
                Gmsh.Model.GetAdjacencies(3, volumeId, out _, out int[] surfaceIds);
                surfaceIds = surfaceIds.Select(Math.Abs).Distinct().ToArray();
                Dictionary<int, int[]> surfaceIdEdgeIds = surfaceIds.ToDictionary(id => id, id => GetBoundaryIds(2, id));
                Dictionary<int, int[]> edgeIdVertexIds = surfaceIdEdgeIds.Values.SelectMany(ids => ids).Distinct()
                                                                         .ToDictionary(id => id, id => GetBoundaryIds(1, id));
                int numOfVertices = edgeIdVertexIds.Values.SelectMany(ids => ids).Distinct().Count();
                int[] capIds = surfaceIds.Where(triangularFaces.ContainsKey).ToArray();
                // A volume whose surfaces are all transfinite and that has 6 or 8 points, a prism
                // or a hexahedron, is a transfinite volume.
                if (surfaceIds.All(transfiniteSurfaceIds.Contains) && (numOfVertices == 6 || numOfVertices == 8))
                {
                    Gmsh.Model.Mesh.SetTransfiniteVolume(volumeId);
                    structuredVolumeIds.Add(volumeId);
                }
                else if (recombine && surfaceIds.Length == 5 && capIds.Length == 2 &&
                         surfaceIds.Except(capIds).All(transfiniteSurfaceIds.Contains))
                {
                    // A three-block prism needs recombination, five faces, two triangular caps and
                    // three transfinite sides.
                    GmshThreeBlockPrism prism = GmshThreeBlockPrism.Create(volumeId, capIds[0], surfaceIdEdgeIds[capIds[0]],
                                                                           capIds[1], surfaceIdEdgeIds[capIds[1]],
                                                                           surfaceIds.Except(capIds)
                                                                                     .ToDictionary(id => id,
                                                                                                   id => surfaceIdEdgeIds[id]),
                                                                           edgeIdVertexIds);
                    // A volume Create cannot build is left to the 3D algorithm.
                    if (prism == null) continue;
                    prisms.Add(prism);
                    structuredVolumeIds.Add(volumeId);
                }
                else if (surfaceIds.Length == 3)
                {
                    // Each surface is tried as the wall, with the other two as the caps; the first
                    // seam wall found makes the block.
                    foreach (int wallId in surfaceIds)
                    {
                        int[] endIds = surfaceIds.Where(id => id != wallId).ToArray();
                        SweepWall wall = SweepWallTopology.Classify(new[] { endIds[0] }, new[] { wallId }, new[] { endIds[1] },
                                                                    surfaceIdEdgeIds)[0];
                        if (!SweepSeamWallMesher.IsSeamWall(wall)) continue;
                        seamWallBlocks.Add(new SweepBlock(new HashSet<int>() { endIds[0] }, new HashSet<int>() { wallId },
                                                          new HashSet<int>() { endIds[1] }) { VolumeId = volumeId }, wall);
                        // The edges of the block's surfaces go into one map shared by the sweep
                        // and the even counts.
                        foreach (var entry in surfaceIdEdgeIds) blockSurfaceIdEdgeIds[entry.Key] = entry.Value;
                        if (recombine) foreach (int surfaceId in surfaceIds) Gmsh.Model.Mesh.SetRecombine(2, surfaceId);
                        structuredVolumeIds.Add(volumeId);
                        break;
                    }
                }
            }
            // The structured faces are recombined when the item says so, unless they bound a volume meshed by the 3D
            // algorithm, as the mesh holds no pyramids
            Func<int, bool> isRecombined = surfaceId =>
            {
                Gmsh.Model.GetAdjacencies(2, surfaceId, out int[] volumeIds, out _);
                // A surface is recombined only when every volume it bounds is structured.
                return recombine && volumeIds.All(structuredVolumeIds.Contains);
            };
            foreach (int surfaceId in transfiniteSurfaceIds.Where(isRecombined)) Gmsh.Model.Mesh.SetRecombine(2, surfaceId);
            // The seam wall sources get even edge counts, with every counted edge fixed.
            if (recombine && seamWallBlocks.Count > 0)
                SetEvenSourceEdgeNumOfElements(seamWallBlocks.Keys, blockSurfaceIdEdgeIds, edgeIdCount.Keys);
            // The surfaces first: the triangular faces get their three blocks of quads; gmsh keeps the surface meshes
            // while it meshes the volumes, of which the prisms are cleared and built in layers
            Gmsh.Model.Mesh.Generate(2);
            if (recombine)
                RecombineFullQuad(seamWallBlocks.Keys.SelectMany(block => block.SourceSurfaceIds), transfiniteMesh.AlgorithmRecombine,
                                  blockSurfaceIdEdgeIds);
            Dictionary<int, IntPtr[]> capNodeTags = new Dictionary<int, IntPtr[]>();
            Dictionary<int, ThreeBlockGrid> capGrids = new Dictionary<int, ThreeBlockGrid>();
            // The prism caps are meshed first, and the three-block mesher skips them.
            foreach (GmshThreeBlockPrism prism in prisms) prism.MeshCaps(capNodeTags, capGrids);
            foreach (TransfiniteFace face in triangularFaces.Values.Where(face => !capNodeTags.ContainsKey(face.FaceId)))
                GmshThreeBlockMesher.Mesh(face, isRecombined(face.FaceId));
            // The cylinders are swept before gmsh meshes the other volumes, which it leaves as they are: Gmsh 4.8 builds
            // no valid pyramids on the quads of their faces
            foreach (var entry in seamWallBlocks)
            {
                // The seam wall is meshed and its target cleared, and the block is swept from the
                // source with no smoothing steps.
                SweepSeamWallMesher.Mesh(entry.Value, 1);
                Gmsh.Model.Mesh.Clear(new[] { new Tuple<int, int>(2, entry.Key.TargetSurfaceIds.First()) });
                SweepMethods.CreateSweepMesh(new[] { entry.Key }, 0, blockSurfaceIdEdgeIds, null);
            }
            // Generate(3) then meshes only the empty entities, leaving the swept cylinders and the
            // surface meshes as they are.
            Gmsh.Option.SetNumber("Mesh.MeshOnlyEmpty", 1);
            Gmsh.Model.Mesh.Generate(3);
            foreach (GmshThreeBlockPrism prism in prisms)
            {
                // Each prism's volume mesh is cleared and built in layers between its caps, whose
                // node tags Renumber 0 kept.
                Gmsh.Model.Mesh.Clear(new[] { new Tuple<int, int>(3, prism.VolumeId) });
                prism.Build(capNodeTags, capGrids);
            }
            //
            return ReadGmshVolumeMesh(volumeDimTags.Select(dimTag => dimTag.Item2), part.Name);
        }
        // The face by gmsh tags: the kernel ids of the face and its side edges, the corners by the gmsh points where the
        // sides meet
        private static TransfiniteFace GetGmshTransfiniteFace(GeometryPart part, TransfiniteFace face)
        {
            int[] edgeKernelIds = part.Visualization.EdgeKernelIds;
            // Without edge kernel ids, a visualization edge index becomes its gmsh tag by adding
            // 1.
            int[][] sideEdgeIds = face.SideEdgeIds.Select(side => side.Select(id => edgeKernelIds != null ? edgeKernelIds[id] : id + 1)
                                                                      .ToArray()).ToArray();
            int n = sideEdgeIds.Length;
            // Corner i is the point that the last edge of side i - 1 and the first edge of side i
            // share. Corner 0 of a four-sided face joins sides 3 and 0.
            int[] cornerIds = Enumerable.Range(0, n).Select(i => GetBoundaryIds(1, sideEdgeIds[(i + n - 1) % n].Last())
                                                                 .Intersect(GetBoundaryIds(1, sideEdgeIds[i][0])).First()).ToArray();
            return new TransfiniteFace(GetSurfaceKernelId(part, face.FaceId), cornerIds, face.CornerAnglesDeg, sideEdgeIds);
        }
        private static int[] GetBoundaryIds(int dim, int tag)
        {
            Gmsh.Model.GetAdjacencies(dim, tag, out _, out int[] ids);
            return ids.Select(Math.Abs).Distinct().ToArray();
        }
        // The gmsh surface tag is the kernel id of the face; a part without kernel ids counts its faces from 1
        private static int GetSurfaceKernelId(GeometryPart part, int faceId)
        {
            int[] faceKernelIds = part.Visualization.FaceKernelIds;
            return faceKernelIds != null ? faceKernelIds[faceId] : faceId + 1;
        }
        // The linear hexahedra, wedges, tetrahedra and pyramids of the gmsh volumes with their nodes
        private static FeMesh ReadGmshVolumeMesh(IEnumerable<int> volumeIds, string partName)
        {
            Gmsh.Model.Mesh.GetNodes(out IntPtr[] nodeTags, out double[] coor, -1, -1, false, false);
            Dictionary<int, FeNode> nodes = new Dictionary<int, FeNode>();
            for (int i = 0; i < nodeTags.Length; i++)
                nodes[(int)nodeTags[i]] = new FeNode((int)nodeTags[i], coor[3 * i], coor[3 * i + 1], coor[3 * i + 2]);
            Dictionary<int, FeElement> elements = new Dictionary<int, FeElement>();
            foreach (int volumeId in volumeIds)
            {
                Gmsh.Model.Mesh.GetElements(out int[] types, out IntPtr[][] elementTags, out IntPtr[][] elementNodeTags, 3, volumeId);
                for (int i = 0; i < types.Length; i++)
                {
                    // The gmsh types 5, 6, 4 and 7 are the linear hexahedron, prism, tetrahedron
                    // and pyramid. Any other volume type, a second-order one too, throws.
                    int numOfNodes = types[i] == 5 ? 8 : types[i] == 6 ? 6 : types[i] == 4 ? 4 : types[i] == 7 ? 5 : 0;
                    if (numOfNodes == 0) throw new CaeException("Gmsh made volume elements of the type " + types[i] + ".");
                    for (int j = 0; j < elementTags[i].Length; j++)
                    {
                        int id = (int)elementTags[i][j];
                        int[] nodeIds = elementNodeTags[i].Skip(j * numOfNodes).Take(numOfNodes).Select(tag => (int)tag).ToArray();
                        // A pyramid is a hexahedron whose top face is collapsed to its apex
                        if (numOfNodes == 5) nodeIds = nodeIds.Concat(Enumerable.Repeat(nodeIds[4], 3)).ToArray();
                        // A pyramid has 8 node ids by now, so it becomes a hexahedron: [1, 2, 3,
                        // 4, 5] gives [1, 2, 3, 4, 5, 5, 5, 5].
                        elements[id] = nodeIds.Length == 8 ? new LinearHexaElement(id, nodeIds)
                                       : numOfNodes == 6 ? (FeElement)new LinearWedgeElement(id, nodeIds)
                                                         : new LinearTetraElement(id, nodeIds);
                    }
                }
            }
            // Only the nodes of the volume elements are kept, so gmsh's surface-only nodes are
            // dropped.
            HashSet<int> nodeIdsUsed = new HashSet<int>(elements.Values.SelectMany(element => element.NodeIds));
            return new FeMesh(nodes.Where(entry => nodeIdsUsed.Contains(entry.Key)).ToDictionary(entry => entry.Key, entry => entry.Value),
                              elements, MeshRepresentation.Mesh, partName);
        }
        private static int GetDimension(FeElement element)
        {
            if (element is FeElement3D) return 3;
            if (element is FeElement2D) return 2;
            return 1;
        }
        // The gmsh script that meshes the part up to the dimension with the element sizes of the part only, not those of the
        // geometry points, the local mesh sizes and the settings of the part's Gmsh item, and saves the mesh. A closed stl
        // surface of a solid part bounds a volume
        private string GetScript(GeometryPart part, string geometryFileName, string meshFileName, int dimension, int order)
        {
            // The first active Gmsh item of the part. Without one, the algorithms and
            // optimizations stay at gmsh's defaults.
            GmshSetupItem gmshSetupItem = _controller.GetActiveValidMesherSetupItems(part.Name, null).OfType<GmshSetupItem>()
                                                     .FirstOrDefault();
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Merge \"" + geometryFileName + "\";");
            if (!part.IsCADPart && dimension == 3) sb.AppendLine("Surface Loop(1) = Surface{:};\nVolume(1) = {1};");
            // The edges of stl triangles are the curves of the surfaces split at their ridges
            if (!part.IsCADPart && dimension == 1) sb.AppendLine("ClassifySurfaces{Pi / 4, 1, 0};");
            // The sizes of the geometry points are off, so only the sizes set below apply.
            sb.AppendLine("Mesh.MeshSizeFromPoints = 0;");
            // Debian's gmsh 4.8 crashes in the cross field of Frontal-Delaunay for quads that looks up closest points
            sb.AppendLine("Mesh.CrossFieldClosestPoint = 0;");
            sb.AppendLine("Mesh.MeshSizeMax = " + MesherRunnerTools.Format(MesherRunnerTools.GetMaxElementSize(_controller, part)) + ";");
            sb.AppendLine("Mesh.MeshSizeMin = " + MesherRunnerTools.Format(MesherRunnerTools.GetMinElementSize(_controller, part)) + ";");
            // The elements per radius of curvature of the meshing parameters are gmsh's elements per 2 pi
            sb.AppendLine("Mesh.MeshSizeFromCurvature = " +
                          (int)Math.Round(2 * Math.PI * _controller.GetPartMeshingParameters(part.Name, null).ElementsPerCurve) + ";");
            if (part.IsCADPart)
            {
                MesherRunnerTools.GetLocalMeshSizes(_controller, part, out Dictionary<int, int> edgeKernelIdNumOfElements,
                                                    out Dictionary<int, double> faceKernelIdMeshSize,
                                                    out Dictionary<int, int[]> faceKernelIdEdgeKernelIds);
                sb.Append(MesherRunnerTools.GetGmshLocalMeshSizeLines(edgeKernelIdNumOfElements, faceKernelIdMeshSize,
                                                                      faceKernelIdEdgeKernelIds));
                // The three and four sided faces the item structures are transfinite surfaces, when each side is one edge
                string transfiniteFileName = gmshSetupItem == null ? null :
                    MesherRunnerTools.WriteTransfiniteFile(_controller, part, gmshSetupItem.TransfiniteThreeSided,
                                                           gmshSetupItem.TransfiniteFourSided, gmshSetupItem.TransfiniteAngleDeg,
                                                           Path.ChangeExtension(meshFileName, ".transfinite"),
                                                           MesherRunnerTools.GetMaxElementSize(_controller, part), edgeKernelIdNumOfElements);
                // The transfinite lines come after the local size lines in the script.
                if (transfiniteFileName != null) sb.Append(GetTransfiniteLines(File.ReadAllLines(transfiniteFileName)));
            }
            // The item's algorithms, recombination and optimizations
            string optimizeMesh = null;
            if (gmshSetupItem != null)
            {
                sb.AppendLine("Mesh.Algorithm = " + (int)gmshSetupItem.AlgorithmMesh2D + ";");
                sb.AppendLine("Mesh.Algorithm3D = " + (int)gmshSetupItem.AlgorithmMesh3D + ";");
                if (gmshSetupItem.AlgorithmRecombine != GmshAlgorithmRecombineEnum.NONE)
                    sb.AppendLine("Mesh.RecombineAll = 1;\nMesh.RecombinationAlgorithm = " + (int)gmshSetupItem.AlgorithmRecombine + ";");
                if (dimension == 3)
                {
                    // Optimize and OptimizeNetgen are written as off unless chosen. Relocate3D
                    // runs as OptimizeMesh after the mesh is made.
                    sb.AppendLine("Mesh.Optimize = " + (gmshSetupItem.OptimizeFirstOrderSolid == GmshOptimizeFirstOrderSolidEnum.Gmsh ? 1 : 0) + ";");
                    sb.AppendLine("Mesh.OptimizeNetgen = " + (gmshSetupItem.OptimizeFirstOrderSolid == GmshOptimizeFirstOrderSolidEnum.Netgen ? 1 : 0) + ";");
                    if (gmshSetupItem.OptimizeFirstOrderSolid == GmshOptimizeFirstOrderSolidEnum.Relocate3D) optimizeMesh = "Relocate3D";
                }
                else if (gmshSetupItem.OptimizeFirstOrderShell != GmshOptimizeFirstOrderShellEnum.None)
                    optimizeMesh = gmshSetupItem.OptimizeFirstOrderShell.ToString();
                // The item's value indexes this table, so the enum must keep its four values in
                // this order; a fifth value throws IndexOutOfRangeException.
                int[] highOrderOptimize = new int[] { 0, 1, 2, 4 };
                sb.AppendLine("Mesh.HighOrderOptimize = " + highOrderOptimize[(int)gmshSetupItem.OptimizeHighOrder] + ";");
            }
            sb.AppendLine("Mesh " + dimension + ";");
            // The optimization runs on the mesh of the dimension, before SetOrder raises it.
            if (optimizeMesh != null) sb.AppendLine("OptimizeMesh \"" + optimizeMesh + "\";");
            // The second order quadrilaterals have eight nodes; the midside nodes lie on the geometry when the meshing parameters say so
            if (order > 1) sb.AppendLine("Mesh.SecondOrderIncomplete = 1;\nMesh.SecondOrderLinear = " +
                                         (_controller.GetPartMeshingParameters(part.Name, null).MidsideNodesOnGeometry ? 0 : 1) +
                                         ";\nSetOrder " + order + ";");
            // The .inp extension makes gmsh save the mesh in the Abaqus format.
            sb.AppendLine("Save \"" + meshFileName + "\";");
            return sb.ToString();
        }
        // The transfinite curves and surfaces of the lines of a transfinite file: "face id sides [polar i] name" lines, each
        // followed by its "side n edge1 .. edgen" lines, and "edge id count name" lines
        private static string GetTransfiniteLines(string[] lines)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < lines.Length; i++)
            {
                string[] values = lines[i].Split(' ');
                // Only face lines carry a side count, in their third field.
                int numOfSides = values[0] == "face" ? int.Parse(values[2]) : 0;
                // A face becomes a transfinite surface only when each of its following side lines
                // holds one edge, so a four-sided face needs four "side 1 " lines. An edge with
                // count 0 gets no curve; any other edge gets count + 1 nodes.
                if (numOfSides > 0 && lines.Skip(i + 1).Take(numOfSides).All(line => line.StartsWith("side 1 ")))
                    sb.AppendLine("Transfinite Surface{" + values[1] + "};");
                else if (values[0] == "edge" && values[2] != "0")
                    sb.AppendLine("Transfinite Curve{" + values[1] + "} = " + (int.Parse(values[2]) + 1) + ";");
            }
            return sb.ToString();
        }
        // Meshes the part up to the dimension and reads the mesh back
        private FeMesh RunGmsh(GeometryPart part, string workDirectory, int dimension)
        {
            // Order 1, as the preview and the QuadWild mesh use first-order elements.
            return FileInOut.Input.InpFileReader.Read(WriteMesh(part, workDirectory, dimension, 1));
        }
        private string WriteMesh(GeometryPart part, string workDirectory, int dimension, int order)
        {
            string geometryFileName = MesherRunnerTools.WriteGeometryFile(_controller, part, workDirectory);
            string meshFileName = Path.Combine(workDirectory, "gmshMesh.inp");
            string scriptFileName = Path.Combine(workDirectory, "gmshMesh.geo");
            File.WriteAllText(scriptFileName, GetScript(part, geometryFileName, meshFileName, dimension, order));
            // -parse_and_exit runs the script and ends gmsh without opening its window.
            string argument = "\"" + scriptFileName + "\" -parse_and_exit";
            //
            MesherRunnerTools.Run(_controller, part, "Gmsh", GmshExecutable, argument, workDirectory, meshFileName);
            // Gmsh writes the elements of every dimension: only those of the meshed dimension are kept
            FeMesh mesh = FileInOut.Input.InpFileReader.Read(meshFileName);
            // Gmsh writes the elements of every dimension; only those of the meshed dimension are
            // kept, with the nodes they use.
            Dictionary<int, FeElement> elements = mesh.Elements.Values.Where(element => GetDimension(element) == dimension)
                                                                      .ToDictionary(element => element.Id);
            HashSet<int> nodeIds = new HashSet<int>(elements.Values.SelectMany(element => element.NodeIds));
            FeMesh filtered = new FeMesh(mesh.Nodes.Where(entry => nodeIds.Contains(entry.Key))
                                                   .ToDictionary(entry => entry.Key, entry => entry.Value),
                                         elements, MeshRepresentation.Mesh, part.Name);
            // The file is overwritten with the filtered mesh, so the caller reads only the kept
            // elements.
            FileInOut.Output.MeshFileWriter.Write(meshFileName, filtered, filtered.Parts.Keys.ToArray(),
                                                  FileInOut.Output.MeshExportFormatEnum.Calculix);
            return meshFileName;
        }
    }
}
