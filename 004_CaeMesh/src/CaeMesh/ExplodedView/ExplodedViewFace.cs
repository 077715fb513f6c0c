using CaeGlobals;
using System;
using System.Collections.Generic;

namespace CaeMesh
{
    /// <summary>
    /// A geometry face of a part taken into the disassembly contact graph: its area, its area
    /// weighted normal and the bounding boxes of its cells enlarged by the contact tolerance.
    /// </summary>
    public class ExplodedViewFace
    {
        // Variables                                                                                                                
        private BasePart _part;
        private int _faceId;
        private double _area;
        private Vec3D _normal;
        private double _normalCoherence;
        private BoundingBox[] _cellToleranceBoundingBoxes;
        private BoundingBox _toleranceBoundingBox;


        // Properties                                                                                                               
        public BasePart Part { get { return _part; } }
        public int FaceId { get { return _faceId; } }
        public double Area { get { return _area; } }
        /// <summary>
        /// The unit area weighted normal of the face cells.
        /// </summary>
        public Vec3D Normal { get { return _normal; } }
        /// <summary>
        /// The length of the area weighted normal sum divided by the face area: 1 for a planar face,
        /// less the more the cell normals disagree.
        /// </summary>
        public double NormalCoherence { get { return _normalCoherence; } }
        public int CellCount { get { return _cellToleranceBoundingBoxes.Length; } }
        public BoundingBox[] CellToleranceBoundingBoxes { get { return _cellToleranceBoundingBoxes; } }
        public BoundingBox ToleranceBoundingBox { get { return _toleranceBoundingBox; } }


        // Constructors                                                                                                             
        public ExplodedViewFace(FeMesh mesh, BasePart part, int faceId, double tolerance)
        {
            _part = part;
            _faceId = faceId;
            //
            VisualizationData visualization = part.Visualization;
            int[] cellIds = visualization.CellIdsByFace[faceId];
            double[] normalSum = new double[3];
            _area = 0;
            _cellToleranceBoundingBoxes = new BoundingBox[cellIds.Length];
            _toleranceBoundingBox = new BoundingBox();
            //
            for (int i = 0; i < cellIds.Length; i++)
            {
                int[] cell = visualization.Cells[cellIds[i]];
                BoundingBox cellBox = new BoundingBox();
                double[][] coor = new double[cell.Length][];
                for (int j = 0; j < cell.Length; j++)
                {
                    coor[j] = mesh.Nodes[cell[j]].Coor;
                    cellBox.IncludeCoor(coor[j]);
                }
                // Fan triangulation of the cell gives its area vector
                for (int j = 1; j < cell.Length - 1; j++)
                {
                    double[] cross = Cross(coor[0], coor[j], coor[j + 1]);
                    normalSum[0] += 0.5 * cross[0];
                    normalSum[1] += 0.5 * cross[1];
                    normalSum[2] += 0.5 * cross[2];
                    _area += 0.5 * Math.Sqrt(cross[0] * cross[0] + cross[1] * cross[1] + cross[2] * cross[2]);
                }
                cellBox.Inflate(tolerance);
                _cellToleranceBoundingBoxes[i] = cellBox;
                _toleranceBoundingBox.IncludeBox(cellBox);
            }
            //
            _normal = new Vec3D(normalSum);
            double length = _normal.Len;
            _normalCoherence = _area > 0 ? length / _area : 0;
            if (length > 0) _normal.Normalize();
        }


        // Methods                                                                                                                  
        private static double[] Cross(double[] a, double[] b, double[] c)
        {
            double[] u = new double[] { b[0] - a[0], b[1] - a[1], b[2] - a[2] };
            double[] v = new double[] { c[0] - a[0], c[1] - a[1], c[2] - a[2] };
            return new double[] { u[1] * v[2] - u[2] * v[1], u[2] * v[0] - u[0] * v[2], u[0] * v[1] - u[1] * v[0] };
        }
    }
}
