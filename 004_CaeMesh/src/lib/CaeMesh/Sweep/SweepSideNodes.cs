/*
 * Turns a chain of geometric edges into one ordered row of mesh nodes measured by arc length, so
 * nodes along the chain can be read and repositioned as fractions of its total length. Create
 * walks the edges end to end and tabulates arc length against parameter for each edge. It records
 * every mesh node with its edge and cumulative length, adding placeholder entries at the chain's
 * vertices. MoveNode maps a new fraction back through the same tables to a parameter and moves the
 * node in the Gmsh model.
 */
using GmshCommon;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CaeMesh.Sweep
{
    public class SweepSideNodes
    {
        #region Fields

        /// <summary>
        /// Each edge is cut into 512 equal parameter steps (513 points) for its arc length table,
        /// at one Gmsh evaluation per point.
        /// </summary>
        private const int _numOfSamples = 512;

        private int[] _edgeIds;
        private bool[] _edgeReversed;
        private double[] _edgeOffsets;
        private double[] _edgeLengths;

        private double[][] _edgeSampleParameters;
        private double[][] _edgeSampleLengths;

        private double _length;
        /// <summary>
        /// One entry per chain vertex and per mesh node on an edge, in walking order; vertex
        /// entries have tag zero and edge index -1.
        /// </summary>
        private List<nint> _nodeTags;
        private List<int> _nodeEdgeIndices;
        private List<double> _nodeFractions;

        private double[] _startPoint;
        private double[] _endPoint;

        #endregion

        #region Properties

        public int NumOfNodes
        {
            get { return _nodeTags.Count; }
        }

        public double[] StartPoint
        {
            get { return _startPoint; }
        }

        public double[] EndPoint
        {
            get { return _endPoint; }
        }

        #endregion

        #region Constructors

        private SweepSideNodes()
        {
        }

        /// <summary>
        /// Returns null in four cases: the edges do not form one open chain, an edge lacks two
        /// distinct end vertices, an edge has zero length, or node parametrization counts do not
        /// match.
        /// </summary>
        public static SweepSideNodes Create(int[] edgeIds)
        {
            int[] vertexIds;
            Dictionary<int, int[]> edgeVertexIds = new Dictionary<int, int[]>();
            Dictionary<int, List<int>> vertexEdgeIds = new Dictionary<int, List<int>>();
            foreach (int edgeId in edgeIds)
            {
                int[] tempVertexIds;
                Gmsh.Model.GetAdjacencies(1, edgeId, out tempVertexIds, out vertexIds);
                if (vertexIds.Length != 2 || vertexIds[0] == vertexIds[1])
                {
                    return null;
                }
                edgeVertexIds[edgeId] = vertexIds;
                tempVertexIds = vertexIds;
                for (int i = 0; i < tempVertexIds.Length; i++)
                {
                    int vertexId = tempVertexIds[i];
                    if (!vertexEdgeIds.ContainsKey(vertexId))
                    {
                        vertexEdgeIds[vertexId] = new List<int>();
                    }
                    vertexEdgeIds[vertexId].Add(edgeId);
                }
            }
            // An open chain has exactly two vertices used by one edge each. A vertex shared by
            // three or more edges is a branch, and a closed loop has no ends, so both are
            // rejected.
            int[] endVertexIds = vertexEdgeIds.Where(entry => entry.Value.Count == 1)
                                              .Select(entry => entry.Key)
                                              .ToArray();
            if (endVertexIds.Length != 2 || vertexEdgeIds.Values.Any(ids => ids.Count > 2))
            {
                return null;
            }

            SweepSideNodes result = new SweepSideNodes();
            int numOfEdges = edgeIds.Length;
            result._edgeIds = new int[numOfEdges];
            result._edgeReversed = new bool[numOfEdges];
            result._edgeOffsets = new double[numOfEdges];
            result._edgeLengths = new double[numOfEdges];
            result._edgeSampleParameters = new double[numOfEdges][];
            result._edgeSampleLengths = new double[numOfEdges][];
            result._nodeTags = new List<nint>();
            result._nodeEdgeIndices = new List<int>();
            List<double> nodeLengths = new List<double>();
            HashSet<int> usedEdgeIds = new HashSet<int>();
            int startVertexId = endVertexIds[0];
            double offset = 0;
            for (int i = 0; i < numOfEdges; i++)
            {
                // Takes the next unwalked edge at the current vertex. FirstOrDefault yields 0 when
                // none is left, which ends the walk with null.
                int edgeId = vertexEdgeIds[startVertexId]
                             .FirstOrDefault(id => !usedEdgeIds.Contains(id));
                if (edgeId == 0)
                {
                    return null;
                }
                usedEdgeIds.Add(edgeId);

                double[] minPars, maxPars;
                Gmsh.Model.GetParametrizationBounds(1, edgeId, out minPars, out maxPars);
                double[] edge1start, edge1end;
                Gmsh.Model.GetValue(1, edgeId, new double[] { minPars[0] }, out edge1start);
                Gmsh.Model.GetValue(1, edgeId, new double[] { maxPars[0] }, out edge1end);
                double[] vertex1;
                Gmsh.Model.GetValue(0, startVertexId, new double[0], out vertex1);
                // The edge counts as reversed when the current vertex lies nearer its parametric
                // end than its start.
                bool reversed = GetDistance(vertex1, edge1start) > GetDistance(vertex1, edge1end);

                // Chord lengths between consecutive samples accumulate, so the table's first entry
                // stays 0 and its last is the edge length.
                double[] sampleParameters = new double[_numOfSamples + 1];
                double[] sampleLengths = new double[_numOfSamples + 1];
                double[] prevPoint = null;
                for (int j = 0; j <= _numOfSamples; j++)
                {
                    sampleParameters[j] = minPars[0] + ((maxPars[0] - minPars[0]) * j / _numOfSamples);
                    double[] point;
                    Gmsh.Model.GetValue(1, edgeId, new double[] { sampleParameters[j] }, out point);
                    if (prevPoint != null)
                    {
                        sampleLengths[j] = sampleLengths[j - 1] + GetDistance(prevPoint, point);
                    }
                    prevPoint = point;
                }
                double edgeLength = sampleLengths[_numOfSamples];
                if (edgeLength <= 0.0)
                {
                    return null;
                }

                result._edgeIds[i] = edgeId;
                result._edgeReversed[i] = reversed;
                result._edgeOffsets[i] = offset;
                result._edgeLengths[i] = edgeLength;
                result._edgeSampleParameters[i] = sampleParameters;
                result._edgeSampleLengths[i] = sampleLengths;

                if (i == 0)
                {
                    result._startPoint = reversed ? edge1end : edge1start;
                    result._nodeTags.Add(IntPtr.Zero);
                    result._nodeEdgeIndices.Add(-1);
                    nodeLengths.Add(0);
                }

                nint[] nodeTags;
                double[] nodeParameters;
                // The edge's end vertices are already covered by placeholder entries. The returned
                // values go through GetParametrization, which is skipped for an edge without nodes
                // so the empty arrays still match.
                Gmsh.Model.Mesh.GetNodes(out nodeTags, out nodeParameters, 1, edgeId, false, false);
                double[] nodeLengths2 = new double[0];
                if (nodeTags.Length > 0)
                {
                    Gmsh.Model.GetParametrization(1, edgeId, nodeParameters, out nodeLengths2);
                }
                if (nodeLengths2.Length != nodeTags.Length)
                {
                    return null;
                }
                double[] alongLengths = nodeLengths2.Select(
                                            (p) => GetLength(sampleParameters, sampleLengths, p)).ToArray();
                // Lengths are measured from the parametric start. On a reversed edge of length 4,
                // a node 1 from that start lies 3 along the chain.
                if (reversed)
                {
                    alongLengths = alongLengths.Select((length) => edgeLength - length).ToArray();
                }
                // Sorting by length puts the edge's nodes in walking order, whatever order Gmsh
                // returned them in.
                IEnumerable<int> nodeIndices = Enumerable.Range(0, nodeTags.Length)
                                                         .OrderBy((j) => alongLengths[j]);
                foreach (int j in nodeIndices)
                {
                    result._nodeTags.Add(nodeTags[j]);
                    result._nodeEdgeIndices.Add(i);
                    nodeLengths.Add(offset + alongLengths[j]);
                }

                offset += edgeLength;
                result._nodeTags.Add(IntPtr.Zero);
                result._nodeEdgeIndices.Add(-1);
                nodeLengths.Add(offset);

                // The far end of this edge becomes the vertex from which the next edge is sought.
                startVertexId = edgeVertexIds[edgeId][0] == startVertexId 
                                ? edgeVertexIds[edgeId][1] : edgeVertexIds[edgeId][0];
                if (i == numOfEdges - 1)
                {
                    result._endPoint = reversed ? edge1start : edge1end;
                }
            }
            result._length = offset;
            // Each cumulative length is divided by the total. Edges of length 2 and 3, with one
            // node at 1 on the first, give fractions 0, 0.2, 0.4 and 1.
            result._nodeFractions = nodeLengths.Select((length) => length / offset).ToList();
            return result;
        }

        #endregion

        #region Methods

        public double GetFraction(int nodeIndex)
        {
            return _nodeFractions[nodeIndex];
        }

        public int GetEdgeId(int nodeIndex)
        {
            int edgeIndex = _nodeEdgeIndices[nodeIndex];
            return edgeIndex >= 0 ? _edgeIds[edgeIndex] : 0;
        }

        /// <summary>
        /// Gives the fraction range covered by the node's edge. The node must be an edge node,
        /// because a vertex entry's index -1 cannot address the edge arrays.
        /// </summary>
        public void GetEdgeFractions(int nodeIndex, out double start, out double end)
        {
            int edgeIndex = _nodeEdgeIndices[nodeIndex];
            start = _edgeOffsets[edgeIndex] / _length;
            end = (_edgeOffsets[edgeIndex] + _edgeLengths[edgeIndex]) / _length;
        }

        /// <summary>
        /// Converts the chain fraction to a length along the edge, flips it for a reversed edge and
        /// looks up the parameter. It then writes the point and parameter into the Gmsh node and
        /// stores the fraction. With total 5 and an edge at offset 2 of length 3, fraction 0.6
        /// gives 1, or 2 if reversed. Vertex entries are left unchanged.
        /// </summary>
        public void MoveNode(int nodeIndex, double fraction)
        {
            int edgeIndex = _nodeEdgeIndices[nodeIndex];
            if (edgeIndex < 0)
            {
                return;
            }

            double edgeLength = fraction * _length - _edgeOffsets[edgeIndex];
            if (_edgeReversed[edgeIndex])
            {
                edgeLength = _edgeLengths[edgeIndex] - edgeLength;
            }
            double parameter = GetParameter(_edgeSampleParameters[edgeIndex],
                                            _edgeSampleLengths[edgeIndex], edgeLength);
            double[] point;
            Gmsh.Model.GetValue(1, _edgeIds[edgeIndex], new double[] { parameter }, out point);
            Gmsh.Model.Mesh.SetNode(_nodeTags[nodeIndex], point, new double[] { parameter });
            _nodeFractions[nodeIndex] = fraction;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Finds the first sample at or beyond the parameter and interpolates linearly from the
        /// sample before it. Parameters outside the table use the first or last segment.
        /// </summary>
        private static double GetLength(double[] sampleParameters, double[] sampleLengths, double parameter)
        {
            int i = 1;
            while (i < sampleParameters.Length - 1 && sampleParameters[i] < parameter)
            {
                i++;
            }
            double parStep = sampleParameters[i] - sampleParameters[i - 1];
            double frac = parStep > 0.0 ? (parameter - sampleParameters[i - 1]) / parStep : 0.0;
            return sampleLengths[i - 1] + frac * (sampleLengths[i] - sampleLengths[i - 1]);
        }

        /// <summary>
        /// Inverse of GetLength over the length table; a zero-length step returns the lower
        /// sample's parameter instead of dividing by zero.
        /// </summary>
        private static double GetParameter(double[] sampleParameters, double[] sampleLengths, double length)
        {
            int i = 1;
            while (i < sampleLengths.Length - 1 && sampleLengths[i] < length)
            {
                i++;
            }
            double lengthStep = sampleLengths[i] - sampleLengths[i - 1];
            double frac = lengthStep > 0.0 ? (length - sampleLengths[i - 1]) / lengthStep : 0.0;
            return sampleParameters[i - 1] + frac * (sampleParameters[i] - sampleParameters[i - 1]);
        }


        private static double GetDistance(double[] coor1, double[] coor2)
        {
            return Math.Sqrt(Math.Pow(coor1[0] - coor2[0], 2) + Math.Pow(coor1[1] - coor2[1], 2) + Math.Pow(coor1[2] - coor2[2], 2));
        }

        #endregion
    }
}
