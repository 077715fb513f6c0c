/*
 * Holds a quad-dominant surface mesh: node coordinates per edge id, interior nodes tagged with
 * surface ids, and elements of SweepQuadWildNode entries tagged with surface ids. The constructor
 * stores the given references as they are.
 */
using System.Collections.Generic;

namespace CaeMesh.Sweep
{
    public class SweepQuadWildMesh
    {
        // Variables                                                                                                                
        private Dictionary<int, double[][]> _edgeIdNodeCoors;
        private double[][] _interiorNodeCoors;
        private int[] _interiorNodeSurfaceIds;
        private SweepQuadWildNode[][] _elements;
        private int[] _elementSurfaceIds;
        // Properties                                                                                                               
        public Dictionary<int, double[][]> EdgeIdNodeCoors { get { return _edgeIdNodeCoors; } }
        public double[][] InteriorNodeCoors { get { return _interiorNodeCoors; } }
        public int[] InteriorNodeSurfaceIds { get { return _interiorNodeSurfaceIds; } }
        /// <summary>
        /// Parallel to _elementSurfaceIds: element n belongs to surface _elementSurfaceIds[n].
        /// </summary>
        public SweepQuadWildNode[][] Elements { get { return _elements; } }
        public int[] ElementSurfaceIds { get { return _elementSurfaceIds; } }
        // Constructors                                                                                                             
        public SweepQuadWildMesh(Dictionary<int, double[][]> edgeIdNodeCoors, double[][] interiorNodeCoors, int[] interiorNodeSurfaceIds,
                                 SweepQuadWildNode[][] elements, int[] elementSurfaceIds)
        {
            _edgeIdNodeCoors = edgeIdNodeCoors;
            _interiorNodeCoors = interiorNodeCoors;
            _interiorNodeSurfaceIds = interiorNodeSurfaceIds;
            _elements = elements;
            _elementSurfaceIds = elementSurfaceIds;
        }
        /// <summary>
        /// Returns the edge's node count plus one, so three stored coordinates give four; an edge
        /// id not in the dictionary throws a KeyNotFoundException.
        /// </summary>
        public int GetNumOfElements(int edgeId)
        {
            return _edgeIdNodeCoors[edgeId].Length + 1;
        }
    }
}
