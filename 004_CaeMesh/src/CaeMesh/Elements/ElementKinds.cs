/*
 * Defines the concrete element types of the mesh by their corner-node count and face layout. Beams
 * add nothing to FeElement1D. Each shell and solid class gives a corner count and a static table
 * of face node indices that all its instances share. Shell tables come from GetShellFaces, given
 * the corner count and whether the element is parabolic. Solid tables are written out; in a
 * parabolic face the corner indices come first and the higher indices of the added nodes follow.
 * Every class has two constructors, which differ only in whether a part id is passed to the base.
 */
using System;

namespace CaeMesh
{
    #region Beams

    /// <summary>
    /// Beams set neither a corner count nor a face table; all their behaviour comes from
    /// FeElement1D.
    /// </summary>
    [Serializable]
    public class LinearBeamElement : FeElement1D
    {
        /// <summary>
        /// The first constructor passes no part id, and the second hands partId on to the base as
        /// well; every class below follows this pattern.
        /// </summary>
        public LinearBeamElement(int id, int[] nodeIds) : base(id, nodeIds) { }
        public LinearBeamElement(int id, int partId, int[] nodeIds) : base(id, partId, nodeIds) { }
    }

    [Serializable]
    public class ParabolicBeamElement : FeElement1D
    {
        public ParabolicBeamElement(int id, int[] nodeIds) : base(id, nodeIds) { }
        public ParabolicBeamElement(int id, int partId, int[] nodeIds) : base(id, partId, nodeIds) { }
    }

    #endregion

    #region Shells

    [Serializable]
    public class LinearTriangleElement : FeElement2D
    {
        /// <summary>
        /// The static readonly table is built once for each class, so all triangles share one
        /// array, and changing its contents would change the faces of every such element.
        /// </summary>
        private static readonly int[][] _faces = GetShellFaces(3, false);
        public override int NumOfCornerNodes { get { return 3; } }
        protected override int[][] FaceNodeIndices { get { return _faces; } }
        public LinearTriangleElement(int id, int[] nodeIds) : base(id, nodeIds) { }
        public LinearTriangleElement(int id, int partId, int[] nodeIds) : base(id, partId, nodeIds) { }
    }

    [Serializable]
    public class ParabolicTriangleElement : FeElement2D
    {
        /// <summary>
        /// Only the parabolic flag differs from the linear triangle; the corner count stays 3.
        /// </summary>
        private static readonly int[][] _faces = GetShellFaces(3, true);
        public override int NumOfCornerNodes { get { return 3; } }
        protected override int[][] FaceNodeIndices { get { return _faces; } }
        public ParabolicTriangleElement(int id, int[] nodeIds) : base(id, nodeIds) { }
        public ParabolicTriangleElement(int id, int partId, int[] nodeIds) : base(id, partId, nodeIds) { }
    }

    [Serializable]
    public class LinearQuadrilateralElement : FeElement2D
    {
        private static readonly int[][] _faces = GetShellFaces(4, false);
        public override int NumOfCornerNodes { get { return 4; } }
        protected override int[][] FaceNodeIndices { get { return _faces; } }
        public LinearQuadrilateralElement(int id, int[] nodeIds) : base(id, nodeIds) { }
        public LinearQuadrilateralElement(int id, int partId, int[] nodeIds) : base(id, partId, nodeIds) { }
    }

    [Serializable]
    public class ParabolicQuadrilateralElement : FeElement2D
    {
        private static readonly int[][] _faces = GetShellFaces(4, true);
        public override int NumOfCornerNodes { get { return 4; } }
        protected override int[][] FaceNodeIndices { get { return _faces; } }
        public ParabolicQuadrilateralElement(int id, int[] nodeIds) : base(id, nodeIds) { }
        public ParabolicQuadrilateralElement(int id, int partId, int[] nodeIds) : base(id, partId, nodeIds) { }
    }

    #endregion

    #region Solids

    [Serializable]
    public class LinearTetraElement : FeElement3D
    {
        /// <summary>
        /// Each corner index from 0 to 3 appears in exactly three faces. The first face lists its
        /// corners as 0, 2, 1, the reverse of ascending order.
        /// </summary>
        private static readonly int[][] _faces =
        {
            new[] { 0, 2, 1 }, new[] { 0, 1, 3 }, new[] { 1, 2, 3 }, new[] { 2, 0, 3 }
        };
        public override int NumOfCornerNodes { get { return 4; } }
        protected override int[][] FaceNodeIndices { get { return _faces; } }
        public LinearTetraElement(int id, int[] nodeIds) : base(id, nodeIds) { }
        public LinearTetraElement(int id, int partId, int[] nodeIds) : base(id, partId, nodeIds) { }
    }

    [Serializable]
    public class ParabolicTetraElement : FeElement3D
    {
        /// <summary>
        /// Each face has six entries: three corners, then three higher indices in the same order as
        /// the corners. The largest index is 9, so nodeIds needs at least 10 entries.
        /// </summary>
        private static readonly int[][] _faces =
        {
            new[] { 0, 2, 1, 6, 5, 4 }, new[] { 0, 1, 3, 4, 8, 7 }, new[] { 1, 2, 3, 5, 9, 8 }, new[] { 2, 0, 3, 6, 7, 9 }
        };
        public override int NumOfCornerNodes { get { return 4; } }
        protected override int[][] FaceNodeIndices { get { return _faces; } }
        public ParabolicTetraElement(int id, int[] nodeIds) : base(id, nodeIds) { }
        public ParabolicTetraElement(int id, int partId, int[] nodeIds) : base(id, partId, nodeIds) { }
    }

    [Serializable]
    public class LinearWedgeElement : FeElement3D
    {
        /// <summary>
        /// Two triangular faces, the first listed in reverse order and the second ascending, are
        /// followed by three quadrilateral faces.
        /// </summary>
        private static readonly int[][] _faces =
        {
            new[] { 0, 2, 1 }, new[] { 3, 4, 5 }, new[] { 0, 1, 4, 3 }, new[] { 1, 2, 5, 4 }, new[] { 2, 0, 3, 5 }
        };
        public override int NumOfCornerNodes { get { return 6; } }
        protected override int[][] FaceNodeIndices { get { return _faces; } }
        public LinearWedgeElement(int id, int[] nodeIds) : base(id, nodeIds) { }
        public LinearWedgeElement(int id, int partId, int[] nodeIds) : base(id, partId, nodeIds) { }
    }

    [Serializable]
    public class ParabolicWedgeElement : FeElement3D
    {
        /// <summary>
        /// The triangular faces have 6 entries and the quadrilateral faces have 8. The largest
        /// index is 14, so nodeIds needs at least 15 entries.
        /// </summary>
        private static readonly int[][] _faces =
        {
            new[] { 0, 2, 1, 8, 7, 6 }, new[] { 3, 4, 5, 9, 10, 11 }, new[] { 0, 1, 4, 3, 6, 13, 9, 12 },
            new[] { 1, 2, 5, 4, 7, 14, 10, 13 }, new[] { 2, 0, 3, 5, 8, 12, 11, 14 }
        };
        public override int NumOfCornerNodes { get { return 6; } }
        protected override int[][] FaceNodeIndices { get { return _faces; } }
        public ParabolicWedgeElement(int id, int[] nodeIds) : base(id, nodeIds) { }
        public ParabolicWedgeElement(int id, int partId, int[] nodeIds) : base(id, partId, nodeIds) { }
    }

    [Serializable]
    public class LinearHexaElement : FeElement3D
    {
        /// <summary>
        /// The first face lists 0, 3, 2, 1 in reverse order and the second lists 4 to 7 ascending.
        /// Each side face joins an edge of the first face with the edge whose indices are 4 higher,
        /// for example 0, 1 with 5, 4.
        /// </summary>
        private static readonly int[][] _faces =
        {
            new[] { 0, 3, 2, 1 }, new[] { 4, 5, 6, 7 }, new[] { 0, 1, 5, 4 },
            new[] { 1, 2, 6, 5 }, new[] { 2, 3, 7, 6 }, new[] { 3, 0, 4, 7 }
        };
        public override int NumOfCornerNodes { get { return 8; } }
        protected override int[][] FaceNodeIndices { get { return _faces; } }
        public LinearHexaElement(int id, int[] nodeIds) : base(id, nodeIds) { }
        public LinearHexaElement(int id, int partId, int[] nodeIds) : base(id, partId, nodeIds) { }
    }

    [Serializable]
    public class ParabolicHexaElement : FeElement3D
    {
        /// <summary>
        /// Each face lists four corners and then four higher indices. The largest index is 19, so
        /// nodeIds needs at least 20 entries.
        /// </summary>
        private static readonly int[][] _faces =
        {
            new[] { 0, 3, 2, 1, 11, 10, 9, 8 }, new[] { 4, 5, 6, 7, 12, 13, 14, 15 }, new[] { 0, 1, 5, 4, 8, 17, 12, 16 },
            new[] { 1, 2, 6, 5, 9, 18, 13, 17 }, new[] { 2, 3, 7, 6, 10, 19, 14, 18 }, new[] { 3, 0, 4, 7, 11, 16, 15, 19 }
        };
        /// <summary>
        /// The parabolic hexahedron keeps the linear corner count of 8; its extra nodes appear only
        /// in the face table.
        /// </summary>
        public override int NumOfCornerNodes { get { return 8; } }
        protected override int[][] FaceNodeIndices { get { return _faces; } }
        public ParabolicHexaElement(int id, int[] nodeIds) : base(id, nodeIds) { }
        public ParabolicHexaElement(int id, int partId, int[] nodeIds) : base(id, partId, nodeIds) { }
    }

    #endregion
}
