/*
 * Holds the fitted shape of a geometry face: its type, point, axis, radii, cone half angle,
 * convexity, fit residual, size and cell and node counts. Every property is settable.
 */
using System;

namespace CaeMesh
{
    /// <summary>
    /// The fitted shape of a geometry face.
    /// </summary>
    [Serializable]
    public class GeomFaceData
    {
        #region Properties

        public GeomFaceType Type { get; set; }
        public double[] Point { get; set; }
        public double[] Axis { get; set; }
        public double Radius { get; set; }
        public double MinorRadius { get; set; }
        public double HalfAngleDeg { get; set; }
        public bool Convex { get; set; }
        public double Residual { get; set; }
        public double Size { get; set; }
        public int CellCount { get; set; }
        public int NodeCount { get; set; }

        #endregion

        #region Constructors

        public GeomFaceData()
        {
            // Only Type gets a default. Arrays stay null and numbers zero or false until they are
            // set.
            Type = GeomFaceType.Unknown;
        }

        #endregion
    }
}
