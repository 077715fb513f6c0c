namespace CaeMesh.Sweep
{
    /// <summary>
    /// Стена прямой сетки.
    /// </summary>
    public class SweepWall
    {
        private readonly int _surfaceId;
        /// <summary>Номер поверхности стены.</summary>
        public int SurfaceId { get { return _surfaceId; } }

        private readonly int[] _sourceEdgeIds;
        /// <summary>
        /// Номера исходных рёбер стены.
        /// </summary>
        public int[] SourceEdgeIds { get { return _sourceEdgeIds; } }

        private readonly int[] _targetEdgeIds;
        /// <summary>
        /// Номера целевых рёбер стены.
        /// </summary>
        public int[] TargetEdgeIds { get { return _targetEdgeIds; } }

        private readonly int[] _directionEdgeIds;
        /// <summary>
        /// Номера рёбер стены вдоль направления выдавливания.
        /// </summary>
        public int[] DirectionEdgeIds { get { return _directionEdgeIds; } }

        /// <summary>
        /// Сторона стены состоит из нескольких рёбер, то есть является
        /// композитной: либо исходное ребро, либо целевое.
        /// </summary>
        public bool HasCompositeSide
        {
            // Direction edges are not counted. Example: source {3} and target {5, 6} give true;
            // source {3} and target {5} give false. Both arrays must be non-null, since the
            // constructor does not check them.
            get { return _sourceEdgeIds.Length > 1 || _targetEdgeIds.Length > 1; }
        }

        /// <summary>
        /// Создание объекта.
        /// </summary>
        public SweepWall(int surfaceId, int[] sourceEdgeIds, int[] targetEdgeIds, int[] directionEdgeIds)
        {
            // The arrays are kept by reference, so later changes by the caller alter
            // HasCompositeSide.
            _surfaceId = surfaceId;
            _sourceEdgeIds = sourceEdgeIds;
            _targetEdgeIds = targetEdgeIds;
            _directionEdgeIds = directionEdgeIds;
        }
    }
}
