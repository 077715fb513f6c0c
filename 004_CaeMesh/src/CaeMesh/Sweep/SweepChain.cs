namespace CaeMesh.Sweep
{
    /// <summary>
    /// Цепочка рёбер внутренней функции построения прямой сетки.
    /// </summary>
    public class SweepChain
    {
        private readonly int[] _edgeIds;
        /// <summary>
        /// Номера рёбер цепочки.
        /// </summary>
        public int[] EdgeIds { get { return _edgeIds; } }

        private readonly int[] _vertexIds;
        /// <summary>
        /// Номера вершин цепочки.
        /// </summary>
        public int[] VertexIds { get { return _vertexIds; } }

        /// <summary>
        /// Создание объекта.
        /// </summary>
        public SweepChain(int[] edgeIds, int[] vertexIds)
        {
            // The arrays are kept as passed, not copied, so later changes by the caller show
            // through EdgeIds and VertexIds.
            _edgeIds = edgeIds;
            _vertexIds = vertexIds;
        }
    }
}
