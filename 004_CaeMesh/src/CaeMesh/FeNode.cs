/*
 * Holds a mesh node as a value: an id and three coordinates, readable and writable as a three-item
 * array, with the straight-line distance to another node.
 */
using System;

namespace CaeMesh
{
    [Serializable]
    public struct FeNode
    {
        #region Fields

        public int Id;
        public double X;
        public double Y;
        public double Z;

        #endregion

        #region Properties

        public double[] Coor
        {
            // Each get builds a new array, so changing its items leaves the node unchanged; set
            // reads the first three items and throws on a shorter array.
            get { return new double[] { X, Y, Z }; }
            set { X = value[0]; Y = value[1]; Z = value[2]; }
        }

        #endregion

        #region Constructors

        public FeNode(int id, double x, double y, double z)
        {
            Id = id;
            X = x;
            Y = y;
            Z = z;
        }
        public FeNode(int id, double[] coor)
            : this(id, coor[0], coor[1], coor[2])
        {
        }

        #endregion

        #region Methods

        public double GetDistance(FeNode node)
        {
            double dx = node.X - X;
            double dy = node.Y - Y;
            double dz = node.Z - Z;
            // From (0,0,0) to (3,4,0): sqrt(9 + 16 + 0) gives 5.
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
        public override string ToString()
        {
            return Id + ": " + X + ", " + Y + ", " + Z;
        }

        #endregion
    }
}
