using System;
using System.Collections.Generic;

namespace CaeMesh.Sweep
{
    /// <summary>
    /// Smooths the interior nodes of a swept node grid: each interior node is relaxed towards
    /// the average of its neighbours in its own layer and of its ray neighbours in the layers
    /// below and above. A move is kept only when it does not lower the worst scaled Jacobian of
    /// the elements around the node. Interior nodes of a projected target layer are moved on
    /// their target surface.
    /// </summary>
    public static class SweepSmoother
    {
        public static void Smooth(SweepMeshData data, TargetProjection projection, bool orientationFlip,
                                  int numGlobalSmoothSteps, double relaxation)
        {
            if (numGlobalSmoothSteps <= 0 || data.NumLayers < 2)
            {
                return;
            }
            //
            SweepQualityBuffers buffers = new SweepQualityBuffers();
            int[] interiorNodes = data.InteriorNodes;
            int lastLayer = data.NumLayers - 1;
            double[] oldCoor = new double[3];
            double[] newCoor = new double[3];
            double[] neighbourCoor = new double[3];
            double[] parametricCoor = new double[2];
            //
            for (int step = 0; step < numGlobalSmoothSteps; step++)
            {
                // the target layer is smoothed only when its nodes can be put back onto their surfaces
                int maxLayer = projection != null ? lastLayer : lastLayer - 1;
                for (int layer = 1; layer <= maxLayer; layer++)
                {
                    for (int k = 0; k < interiorNodes.Length; k++)
                    {
                        int node = interiorNodes[k];
                        data.GetCoor(layer, node, oldCoor);
                        //
                        // Average of the in-layer neighbours and the ray neighbours
                        //
                        int count = 0;
                        newCoor[0] = newCoor[1] = newCoor[2] = 0.0;
                        for (int i = data.AdjStart[node]; i < data.AdjStart[node + 1]; i++)
                        {
                            data.GetCoor(layer, data.AdjNodes[i], neighbourCoor);
                            Add(newCoor, neighbourCoor);
                            count++;
                        }
                        data.GetCoor(layer - 1, node, neighbourCoor);
                        Add(newCoor, neighbourCoor);
                        count++;
                        if (layer < lastLayer)
                        {
                            data.GetCoor(layer + 1, node, neighbourCoor);
                            Add(newCoor, neighbourCoor);
                            count++;
                        }
                        for (int i = 0; i < 3; i++)
                        {
                            newCoor[i] = oldCoor[i] + relaxation * (newCoor[i] / count - oldCoor[i]);
                        }
                        //
                        // A target node stays on its target surface
                        //
                        if (layer == lastLayer)
                        {
                            if (!SweepProjector.ProjectPoint(projection.SurfaceIds[k], newCoor, parametricCoor))
                            {
                                continue;
                            }
                        }
                        //
                        // Keep the move only if the worst element around the node does not get worse
                        //
                        double qualityBefore = SweepQuality.MinQualityAroundNode(data, buffers, layer, node, orientationFlip);
                        data.SetCoor(layer, node, newCoor);
                        double qualityAfter = SweepQuality.MinQualityAroundNode(data, buffers, layer, node, orientationFlip);
                        if (qualityAfter < qualityBefore)
                        {
                            data.SetCoor(layer, node, oldCoor);
                        }
                        else if (layer == lastLayer)
                        {
                            projection.ParametricCoords[2 * k] = parametricCoor[0];
                            projection.ParametricCoords[2 * k + 1] = parametricCoor[1];
                        }
                    }
                }
            }
        }

        private static void Add(double[] sum, double[] coor)
        {
            sum[0] += coor[0];
            sum[1] += coor[1];
            sum[2] += coor[2];
        }
    }
}
