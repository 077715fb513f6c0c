/*
 * Represents a mutable vector of three doubles with public X, Y and Z fields. The arithmetic
 * operators and the static dot and cross products return new instances. Normalize and the Coor
 * setter change the vector in place. Coor converts to and from a three-element array, copying
 * values rather than keeping the array.
 */
using System;

namespace CaeGlobals
{
    [Serializable]
    public class Vec3D
    {
        // Variables                                                                                                                
        public double X;
        public double Y;
        public double Z;


        // Properties                                                                                                               
        public double[] Coor
        {
            // Builds a new array on each call, so editing the returned array does not change the
            // vector.
            get { return new double[] { X, Y, Z }; }
            // Reads only indices 0 to 2; a shorter array throws, and extra elements are ignored.
            set { X = value[0]; Y = value[1]; Z = value[2]; }
        }
        /// <summary>
        /// For example, (3, 4, 0) gives sqrt(25) = 5.
        /// </summary>
        public double Len { get { return Math.Sqrt(X * X + Y * Y + Z * Z); } }
        /// <summary>
        /// The squared length skips the square root; it gives 25 for (3, 4, 0).
        /// </summary>
        public double Len2 { get { return X * X + Y * Y + Z * Z; } }


        // Constructors                                                                                                             
        public Vec3D()
        {
        }
        public Vec3D(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }
        /// <summary>
        /// Copies the first three values, so the vector does not follow later changes to the array.
        /// </summary>
        public Vec3D(double[] coor)
        {
            X = coor[0];
            Y = coor[1];
            Z = coor[2];
        }
        public Vec3D(Vec3D vec)
        {
            X = vec.X;
            Y = vec.Y;
            Z = vec.Z;
        }


        // Methods                                                                                                                  
        public double[] CoorRounded(int digits)
        {
            // Math.Round rounds half to even by default, so 0.125 at 2 digits gives 0.12.
            return new double[] { Math.Round(X, digits), Math.Round(Y, digits), Math.Round(Z, digits) };
        }
        /// <summary>
        /// Makes the vector a unit vector and returns its length before; a zero vector is left as it is.
        /// </summary>
        public double Normalize()
        {
            double len = Len;
            // Returns 0 without dividing, so a zero vector never turns into NaN; (3, 4, 0) becomes
            // (0.6, 0.8, 0) and returns 5.
            if (len == 0) return 0;
            X /= len;
            Y /= len;
            Z /= len;
            return len;
        }
        public static double DotProduct(Vec3D a, Vec3D b)
        {
            return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        }
        public static Vec3D CrossProduct(Vec3D a, Vec3D b)
        {
            // CrossProduct((1,0,0), (0,1,0)) gives (0,0,1); swapping the arguments flips the sign.
            return new Vec3D(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }
        public override string ToString()
        {
            // Uses the current culture's number format, unlike the invariant converters, so a
            // decimal comma may appear.
            return X.ToString() + "; " + Y.ToString() + "; " + Z.ToString();
        }
        // Operators
        public static Vec3D operator +(Vec3D a, Vec3D b)
        {
            return new Vec3D(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        }
        public static Vec3D operator -(Vec3D a, Vec3D b)
        {
            return new Vec3D(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }
        public static Vec3D operator -(Vec3D a)
        {
            return new Vec3D(-a.X, -a.Y, -a.Z);
        }
        public static Vec3D operator *(double factor, Vec3D a)
        {
            return new Vec3D(factor * a.X, factor * a.Y, factor * a.Z);
        }
        public static Vec3D operator *(Vec3D a, double factor)
        {
            return new Vec3D(factor * a.X, factor * a.Y, factor * a.Z);
        }
        public static Vec3D operator /(Vec3D a, double divisor)
        {
            // Double division by zero gives infinities or NaN rather than an exception.
            return new Vec3D(a.X / divisor, a.Y / divisor, a.Z / divisor);
        }
    }
}
