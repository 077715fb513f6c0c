/*
 * Holds one group of model entities: its surface, edge and vertex ids, the subset of edges marked
 * fixed, and a mesh object that stays null until it is assigned through the Mesh setter.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CaeMesh.Sweep
{
    public class SweepQuadWildGroup
    {
        private int _index;
        private int[] _surfaceIds;
        private int[] _edgeIds;
        private int[] _vertexIds;
        private HashSet<int> _fixedEdgeIds;
        private SweepQuadWildMesh _mesh;

        public int Index
        {
            get { return _index; }
        }

        public int[] SurfaceIds
        {
            get { return _surfaceIds; }
        }

        public int[] EdgeIds
        {
            get { return _edgeIds; }
        }

        public int[] VertexIds
        {
            get { return _vertexIds; }
        }

        public HashSet<int> FixedEdgeIds
        {
            get { return _fixedEdgeIds; }
        }

        public IEnumerable<int> FreeEdgeIds
        {
            // Evaluated lazily on each enumeration, so it reflects what the fixed set holds at
            // that moment; edges come out in EdgeIds order.
            get { return _edgeIds.Where(id => !_fixedEdgeIds.Contains(id)); }
        }

        public SweepQuadWildMesh Mesh
        {
            get { return _mesh; }
            set { _mesh = value; }
        }

        /// <summary>
        /// The arrays and the set are stored by reference, so later changes the caller makes to
        /// them show through the properties.
        /// </summary>
        public SweepQuadWildGroup(int index, int[] surfaceIds, int[] edgeIds, int[] vertexIds, HashSet<int> fixedEdgeIds)
        {
            _index = index;
            _surfaceIds = surfaceIds;
            _edgeIds = edgeIds;
            _vertexIds = vertexIds;
            _fixedEdgeIds = fixedEdgeIds;
            _mesh = null;
        }

        public string GetDescription()
        {
            return string.Join(", ", _surfaceIds.Select(id => "surface " + id.ToString()));
        }
    }
}
