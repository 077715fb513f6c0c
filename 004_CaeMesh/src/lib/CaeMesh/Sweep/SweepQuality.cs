/*
 * Grades the wedge and hexahedral elements formed by extruding each source element between
 * consecutive layers of a SweepMeshData. GetElementNodes builds an element's node list, and its
 * flip flag swaps the two layers to reverse orientation. SignedVolume decides orientation, either
 * for a whole sweep or for one element. ScaledJacobian grades shape, either around one node or
 * over the whole mesh. All evaluators write into one SweepQualityBuffers, so each call overwrites
 * the node list and edge vectors left by the previous one.
 */
using System;
using System.Linq;

namespace CaeMesh.Sweep
{
    public static class SweepQuality
    {
        /// <summary>
        /// Puts the bottom layer's nodes in the first count entries and the layer above in the next
        /// count, mapping each source node through data.Index. For a 4-node source with flip false
        /// and bottomLayer 2, nodes[0..3] come from layer 2 and nodes[4..7] from layer 3. nodes
        /// must hold at least twice the source node count.
        /// </summary>
        public static void GetElementNodes(SweepMeshData data, int elementIndex, int bottomLayer, bool flip, int[] nodes)
        {
            int[] source = data.SourceElements[elementIndex];
            int count = source.Length;
            int bottom = flip ? bottomLayer + 1 : bottomLayer;
            int top = flip ? bottomLayer : bottomLayer + 1;
            for (int i = 0; i < count; i++)
            {
                nodes[i] = data.Index(bottom, source[i]);
                nodes[count + i] = data.Index(top, source[i]);
            }
        }

        /// <summary>
        /// Returns true when the unflipped element had negative signed volume and the buffer was
        /// refilled with the layers swapped; the flipped list is not checked again.
        /// </summary>
        public static bool FillOrientedElementNodes(SweepMeshData data,
                                                    int elementIndex,
                                                    int bottomLayer,
                                                    SweepQualityBuffers buffers)
        {
            int numSourceNodes = data.SourceElements[elementIndex].Length;
            GetElementNodes(data, elementIndex, bottomLayer, false, buffers.Nodes);
            if (SignedVolume(data.Coords, buffers, numSourceNodes) < 0.0)
            {
                GetElementNodes(data, elementIndex, bottomLayer, true, buffers.Nodes);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sums the signed volumes of every element between layers 0 and 1 and returns true when
        /// the total is negative, so a few inverted elements can be outweighed by the rest.
        /// </summary>
        public static bool ComputeOrientationFlip(SweepMeshData data)
        {
            double volume = 0.0;
            SweepQualityBuffers buffers = new SweepQualityBuffers();
            for (int i = 0; i < data.SourceElements.Length; i++)
            {
                GetElementNodes(data, i, 0, false, buffers.Nodes);
                volume += SignedVolume(data.Coords, buffers, data.SourceElements[i].Length);
            }
            return volume < 0.0;
        }

        /// <summary>
        /// Three source nodes mean a wedge, which is split into three tetrahedra; any other count
        /// is read as an eight-node hexahedron.
        /// </summary>
        public static double SignedVolume(double[] coords, SweepQualityBuffers buffers, int numSourceNodes)
        {
            int[] nodes = buffers.Nodes;
            if (numSourceNodes == 3)
            {
                return TetraVolume(coords, buffers, nodes[0], nodes[1], nodes[2], nodes[3]) +
                       TetraVolume(coords, buffers, nodes[1], nodes[2], nodes[3], nodes[4]) +
                       TetraVolume(coords, buffers, nodes[2], nodes[3], nodes[4], nodes[5]);
            }

            // Each e vector is four times the difference between the centroids of opposite faces,
            // so their determinant is 64 times too large. For a unit cube with nodes 0-3
            // counter-clockwise at z=0 and 4-7 above them, e1=(4,0,0), e2=(0,4,0) and e3=(0,0,4),
            // giving 64/64 = 1.
            double[] e1 = buffers.E1;
            double[] e2 = buffers.E2;
            double[] e3 = buffers.E3;
            for (int i = 0; i < 3; i++)
            {
                e1[i] = coords[3 * nodes[1] + i] + coords[3 * nodes[2] + i] + coords[3 * nodes[6] + i] + coords[3 * nodes[5] + i] -
                        (coords[3 * nodes[0] + i] + coords[3 * nodes[3] + i] + coords[3 * nodes[7] + i] + coords[3 * nodes[4] + i]);
                e2[i] = coords[3 * nodes[3] + i] + coords[3 * nodes[2] + i] + coords[3 * nodes[6] + i] + coords[3 * nodes[7] + i] -
                        (coords[3 * nodes[0] + i] + coords[3 * nodes[1] + i] + coords[3 * nodes[5] + i] + coords[3 * nodes[4] + i]);
                e3[i] = coords[3 * nodes[4] + i] + coords[3 * nodes[5] + i] + coords[3 * nodes[6] + i] + coords[3 * nodes[7] + i] -
                        (coords[3 * nodes[0] + i] + coords[3 * nodes[1] + i] + coords[3 * nodes[2] + i] + coords[3 * nodes[3] + i]);
            }
            return Determinant(e1, e2, e3) / 64.0;
        }

        /// <summary>
        /// At each corner it takes the edge vectors to the three neighbours listed in the corner
        /// table and returns the smallest normalised triple product, which lies in [-1, 1]. A value
        /// of 1 means mutually perpendicular edges, and a value of zero or below means a collapsed
        /// or inverted corner.
        /// </summary>
        public static double ScaledJacobian(double[] coords, SweepQualityBuffers buffers, int numSourceNodes)
        {
            int[] nodes = buffers.Nodes;
            double[] e1 = buffers.E1;
            double[] e2 = buffers.E2;
            double[] e3 = buffers.E3;
            bool wedge = numSourceNodes == 3;
            int numCorners = wedge ? 6 : 8;
            double minimum = double.MaxValue;
            for (int i = 0; i < numCorners; i++)
            {
                int to = nodes[i];
                Subtract(coords, nodes[wedge ? _wedgeCorners[i, 0] : _hexaCorners[i, 0]], to, e1);
                Subtract(coords, nodes[wedge ? _wedgeCorners[i, 1] : _hexaCorners[i, 1]], to, e2);
                Subtract(coords, nodes[wedge ? _wedgeCorners[i, 2] : _hexaCorners[i, 2]], to, e3);
                double length1 = Length(e1);
                double length2 = Length(e2);
                double length3 = Length(e3);
                // A zero-length edge scores the whole element 0 instead of dividing by zero.
                if (length1 <= 0.0 || length2 <= 0.0 || length3 <= 0.0)
                {
                    return 0.0;
                }
                double quality = Determinant(e1, e2, e3) / (length1 * length2 * length3);
                if (quality < minimum)
                {
                    minimum = quality;
                }
            }
            return minimum;
        }

        /// <summary>
        /// Scores every element built on this source node, taken from the
        /// NodeElementStart/NodeElements adjacency lists, in the layer pairs touching the given
        /// layer. Returns double.MaxValue if the node has no elements.
        /// </summary>
        public static double MinQualityAroundNode(SweepMeshData data,
                                                  SweepQualityBuffers buffers,
                                                  int layer,
                                                  int node,
                                                  bool flip)
        {
            double minimum = double.MaxValue;
            // Only the pairs just below and just above the layer touch it. Layer 0 checks pair 0
            // only, and layer NumLayers-1 checks pair NumLayers-2 only.
            int firstLayer = Math.Max(0, layer - 1);
            int lastLayer = Math.Min(data.NumLayers - 2, layer);
            for (int i = data.NodeElementStart[node]; i < data.NodeElementStart[node + 1]; i++)
            {
                int index = data.NodeElements[i];
                int numSourceNodes = data.SourceElements[index].Length;
                for (int j = firstLayer; j <= lastLayer; j++)
                {
                    GetElementNodes(data, index, j, flip, buffers.Nodes);
                    double quality = ScaledJacobian(data.Coords, buffers, numSourceNodes);
                    if (quality < minimum)
                    {
                        minimum = quality;
                    }
                }
            }
            return minimum;
        }

        /// <summary>
        /// Scans every element in every layer pair, counting a quality at or below zero as
        /// inverted.
        /// </summary>
        public static void GetQualityRange(SweepMeshData data, bool flip, out double minimum, out double maximum, out int numInverted)
        {
            SweepQualityBuffers buffers = new SweepQualityBuffers();
            minimum = double.MaxValue;
            maximum = double.MinValue;
            numInverted = 0;
            for (int i = 0; i < data.SourceElements.Length; i++)
            {
                int numSourceNodes = data.SourceElements[i].Length;
                for (int j = 0; j < data.NumLayers - 1; j++)
                {
                    GetElementNodes(data, i, j, flip, buffers.Nodes);
                    double quality = ScaledJacobian(data.Coords, buffers, numSourceNodes);
                    if (quality < minimum)
                    {
                        minimum = quality;
                    }
                    if (quality > maximum)
                    {
                        maximum = quality;
                    }
                    if (quality <= 0.0)
                    {
                        numInverted++;
                    }
                }
            }
            // Minimum is still MaxValue only when no element was scored, that is with no source
            // elements or fewer than two layers; both results are then reported as 0.
            if (minimum == double.MaxValue)
            {
                minimum = 0.0;
                maximum = 0.0;
            }
        }

        /// <summary>
        /// One sixth of the triple product of the edges from a; it is positive when d lies on the
        /// side that the right-hand normal of triangle abc points to.
        /// </summary>
        private static double TetraVolume(double[] coords, SweepQualityBuffers buffers, int a, int b, int c, int d)
        {
            Subtract(coords, b, a, buffers.E1);
            Subtract(coords, c, a, buffers.E2);
            Subtract(coords, d, a, buffers.E3);
            return Determinant(buffers.E1, buffers.E2, buffers.E3) / 6.0;
        }

        private static void Subtract(double[] coords, int to, int from, double[] result)
        {
            result[0] = coords[3 * to] - coords[3 * from];
            result[1] = coords[3 * to + 1] - coords[3 * from + 1];
            result[2] = coords[3 * to + 2] - coords[3 * from + 2];
        }

        private static double Length(double[] v)
        {
            return Math.Sqrt(v[0] * v[0] + v[1] * v[1] + v[2] * v[2]);
        }

        private static double Determinant(double[] a, double[] b, double[] c)
        {
            return a[0] * (b[1] * c[2] - b[2] * c[1]) - a[1] * (b[0] * c[2] - b[2] * c[0]) + a[2] * (b[0] * c[1] - b[1] * c[0]);
        }

        /// <summary>
        /// For each hexahedron corner, its three edge neighbours, ordered so their vectors are
        /// right-handed in a positively oriented element.
        /// </summary>
        private static readonly int[,] _hexaCorners = new int[,]
        {
            { 1, 3, 4 },
            { 2, 0, 5 },
            { 3, 1, 6 },
            { 0, 2, 7 },
            { 7, 5, 0 },
            { 4, 6, 1 },
            { 5, 7, 2 },
            { 6, 4, 3 }
        };

        private static readonly int[,] _wedgeCorners = new int[,]
        {
            { 1, 2, 3 },
            { 2, 0, 4 },
            { 0, 1, 5 },
            { 5, 4, 0 },
            { 3, 5, 1 },
            { 4, 3, 2 }
        };
    }
}
