using System;
using System.Collections.Generic;
using System.Linq;
using CaeGlobals;
using GmshCommon;

namespace CaeMesh
{
    public static class SweepMethods
    {
        private const int _maxSolverIterations = 500;
        private const double _solverTolerance = 1e-8;
        private const double _relaxation = 0.5;

        // Sweeps a single volume from its source surfaces to its target surfaces.
        public static void CreateSweepMesh(HashSet<int> sourceSurfaceIds, HashSet<int> sideSurfaceIds, HashSet<int> targetSurfaceIds,
                                           int numGlobalSmoothSteps, Dictionary<int, int[]> surfaceIdEdgeIds,
                                           int volumeId, Action<string> writeOutput)
        {
            // A block built from the three surface sets is passed with no revolved-block builder.
            var sweepBlock = new Sweep.SweepBlock(sourceSurfaceIds, sideSurfaceIds, targetSurfaceIds);
            sweepBlock.VolumeId = volumeId;
            CreateSweepMesh(new[] { sweepBlock }, numGlobalSmoothSteps, surfaceIdEdgeIds, writeOutput,
                            buildRevolvedBlock: null);
        }

        // Sweeps every block of a volume. A revolved block is meshed by buildRevolvedBlock, which is
        // supplied by the caller; the original node of every cap node is accumulated in the shared
        // dictionary so that later blocks can be matched with the earlier ones.
        public static void CreateSweepMesh(IList<Sweep.SweepBlock> blocks, int numGlobalSmoothSteps,
                                           Dictionary<int, int[]> surfaceIdEdgeIds, Action<string> writeOutput,
                                           Action<Sweep.SweepBlock, Dictionary<nint, nint>> buildRevolvedBlock = null)
        {
            // The dictionary is shared by all blocks in list order, so every block sees the
            // mappings recorded by the blocks before it.
            var capNodeOrigins = new Dictionary<nint, nint>();
            int numNormalBlocks = blocks.Count(block => !block.IsRevolved);
            int buildCount = 0;
            foreach (var block in blocks)
            {
                if (block.IsRevolved)
                {
                    // A revolved block is built by the caller's delegate and does not count toward
                    // the progress numbers.
                    buildRevolvedBlock(block, capNodeOrigins);
                    continue;
                }
                buildCount++;
                // Progress is reported only when there is more than one normal block.
                if (numNormalBlocks > 1)
                {
                    writeOutput?.Invoke("Sweep block " + buildCount + " of " + numNormalBlocks + ".");
                }
                CreateBlockMesh(block, numGlobalSmoothSteps, surfaceIdEdgeIds, capNodeOrigins, writeOutput);
            }
        }

        private static void CreateBlockMesh(Sweep.SweepBlock block, int numGlobalSmoothSteps,
                                            Dictionary<int, int[]> surfaceIdEdgeIds,
                                            Dictionary<nint, nint> capNodeOrigins, Action<string> writeOutput)
        {
            var data = Sweep.SweepMeshData.Create(block, surfaceIdEdgeIds);
            writeOutput?.Invoke("Sweep lines: " + data.NumNodes + ", element layers: " +
                                (data.NumLayers - 1) + ".");

            var laplacian = Sweep.SweepLaplacian.Create(data);
            Sweep.SweepLayerMorph.MorphLayers(data, laplacian,
                                              _maxSolverIterations, _solverTolerance);

            // When pinned lines were blended, the layers are morphed over again.
            if (data.BlendPinnedLines())
            {
                // The second morph reuses the same Laplacian and runs on the blended lines.
                Sweep.SweepLayerMorph.MorphLayers(data, laplacian,
                                                  _maxSolverIterations, _solverTolerance);
            }

            // Target nodes are either closed onto an already meshed target or projected onto the
            // target surfaces.
            Sweep.TargetProjection projection = null;
            double maxCorrection;
            if (block.ClosesRing)
            {
                maxCorrection = Sweep.SweepProjector.CloseOnMeshedTarget(data, block, capNodeOrigins);
            }
            else
            {
                projection = Sweep.SweepProjector.ProjectTargetLayer(data, block.TargetSurfaceIds);
                maxCorrection = projection.MaxDistance;
            }
            double averageEdgeLength = data.GetAverageSourceEdgeLength();
            // The correction is shown relative to the source edge length: 0.3 over an average edge
            // of 2 reads 0.15. A zero length skips the report and the division.
            if (averageEdgeLength > 0)
            {
                writeOutput?.Invoke("Largest target surface correction: " +
                                    Math.Round(maxCorrection / averageEdgeLength, 3) + " average source element edges.");
            }

            // The flip is computed once and then shared by smoothing, the quality check and the
            // build, so they treat element orientation alike.
            bool orientationFlip = Sweep.SweepQuality.ComputeOrientationFlip(data);

            Sweep.SweepSmoother.Smooth(data, projection, orientationFlip,
                                       numGlobalSmoothSteps, _relaxation);

            Sweep.SweepQuality.GetQualityRange(data, orientationFlip,
                                               out double minQuality, out double maxQuality, out int numInvalid);
            writeOutput?.Invoke("Scaled Jacobian: min " + Math.Round(minQuality, 4) +
                                ", max " + Math.Round(maxQuality, 4) + ".");
            // Invalid elements only raise a warning, and the block is still built.
            if (numInvalid > 0)
            {
                writeOutput?.Invoke("Sweeping " + block.GetDescription() + " produced " + numInvalid +
                                    " inverted or degenerate element/s. Try a coarser or more regular source surface mesh, " +
                                    "fewer element layers, or split the volume so that each part is swept separately.");
            }

            Sweep.LayeredMeshBuilder.Build(data, block, projection, orientationFlip);

            if (!block.ClosesRing)
            {
                // Record the original nodes of the block's target nodes, so that a later block can
                // be matched with them.
                KeepCapNodeOrigins(data, capNodeOrigins);
            }
        }

        // Maps every node of the last layer to the original node of its first-layer node, resolved
        // through earlier mappings so that a chain of blocks ends at the first block's own nodes.
        private static void KeepCapNodeOrigins(Sweep.SweepMeshData data, Dictionary<nint, nint> capNodeOrigins)
        {
            // Block A maps its target node T1 to its source node S1. Block B, swept from T1 to T2,
            // then maps T2 through T1 to S1, not to T1.
            int lastLayer = data.NumLayers - 1;
            foreach (int interiorId in data.InteriorNodes)
            {
                nint originalNode = data.NodeTags[data.Index(0, interiorId)];
                // Only interior nodes are mapped. A node already in the dictionary is overwritten
                // by the newer mapping.
                if (!capNodeOrigins.TryGetValue(originalNode, out nint rootNode))
                {
                    rootNode = originalNode;
                }
                capNodeOrigins[data.NodeTags[data.Index(lastLayer, interiorId)]] = rootNode;
            }
        }
    }
}
