using System;

namespace vtkControl
{
    /// <summary>
    /// An order-independent hash-code key that identifies a solid face by the
    /// global node IDs of its vertices.  The node IDs are stored in ascending
    /// order, so two keys compare equal exactly when they refer to the same
    /// set of nodes, no matter in which order the vertices are listed.
    /// </summary>
    public struct FaceNodeKey : IEquatable<FaceNodeKey>
    {
        /// <summary>
        /// Always kept in ascending order. Equals compares these element by element, so equal keys
        /// mean equal node sets.
        /// </summary>
        private readonly int[] _sortedNodeIds;
        private readonly int _hashCode;

        /// <summary>
        /// Builds a key from a face given by a range of a connectivity array.
        /// </summary>
        /// <param name="connectivity">Connectivity array holding point indices.</param>
        /// <param name="start">Index of the first face vertex inside connectivity.</param>
        /// <param name="count">Number of face vertices.</param>
        /// <param name="pointNodeIds">Global node ID for each point index.</param>
        public FaceNodeKey(long[] connectivity, int start, int count, int[] pointNodeIds)
        {
            // Each connectivity entry is a point index into pointNodeIds, so the key holds global
            // node IDs rather than local point indices.
            _sortedNodeIds = new int[count];
            for (int index = 0; index < count; index++)
            {
                _sortedNodeIds[index] = pointNodeIds[connectivity[start + index]];
            }

            _hashCode = SortAndHash(_sortedNodeIds);
        }

        /// <summary>
        /// Builds a key from an explicit list of global node IDs.
        /// </summary>
        public FaceNodeKey(int[] nodeIds)
        {
            // The caller's array is sorted in place and kept, not copied. It must not be changed
            // later, or the stored hash no longer matches the contents.
            _sortedNodeIds = nodeIds;
            _hashCode = SortAndHash(_sortedNodeIds);
        }

        private static int SortAndHash(int[] nodeIds)
        {
            Array.Sort(nodeIds);

            // Seeding with the length makes keys of different sizes hash apart. Example: {3,1,2}
            // sorts to {1,2,3}, and the hash runs 3, 94, 2916, 90399. Overflow wraps silently.
            int hash = nodeIds.Length;
            for (int index = 0; index < nodeIds.Length; index++)
            {
                hash = (hash * 31) + nodeIds[index];
            }

            return hash;
        }

        /// <summary>
        /// Two keys are equal when they contain the same node IDs in the same
        /// (sorted) order.
        /// </summary>
        public bool Equals(FaceNodeKey other)
        {
            // Equal hashes do not prove equal node sets, so the sorted IDs are compared in full.
            if (_sortedNodeIds.Length != other._sortedNodeIds.Length)
            {
                return false;
            }

            for (int index = 0; index < _sortedNodeIds.Length; index++)
            {
                if (_sortedNodeIds[index] != other._sortedNodeIds[index])
                {
                    return false;
                }
            }

            return true;
        }

        public override bool Equals(object obj)
        {
            return obj is FaceNodeKey && Equals((FaceNodeKey)obj);
        }

        public override int GetHashCode()
        {
            return _hashCode;
        }
    }
}
