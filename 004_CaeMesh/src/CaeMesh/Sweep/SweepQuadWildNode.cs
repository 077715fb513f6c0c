namespace CaeMesh.Sweep
{
    /// <summary>
    /// A node of a QuadWild sweep source element: the mesh node of a point (dimension 0, the
    /// point id), the index-th interior node of an edge (dimension 1, the edge id) or the
    /// index-th interior node of the source surfaces (dimension 2, the surface id).
    /// </summary>
    public class SweepQuadWildNode
    {
        // Variables                                                                                                                
        private int _dimension;
        private int _tag;
        private int _index;


        // Properties                                                                                                               
        public int Dimension { get { return _dimension; } }
        public int Tag { get { return _tag; } }
        public int Index { get { return _index; } }


        // Constructors                                                                                                             
        public SweepQuadWildNode(int dimension, int tag, int index)
        {
            _dimension = dimension;
            _tag = tag;
            _index = index;
        }
    }
}
