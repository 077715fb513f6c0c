/*
 * Keeps an axis-aligned box as six public bounds. The box grows by points and other boxes, and it
 * answers queries for its diagonal, its projection on a direction, its distance to a point and its
 * overlap with another box. A new or reset box is inverted, with each minimum at double.MaxValue
 * and each maximum at -double.MaxValue, so the first point given to IncludeCoor or the first box
 * given to IncludeBox sets both bounds. IncludeFirstCoor followed by IncludeCoorFast is the other
 * valid order of calls. The queries read the bounds as they stand.
 */
using System;

namespace CaeGlobals
{
    [Serializable]
    public class BoundingBox
    {
        // Variables                                                                                                                
        public double MinX;
        public double MinY;
        public double MinZ;
        public double MaxX;
        public double MaxY;
        public double MaxZ;


        // Constructors                                                                                                             
        public BoundingBox()
        {
            Reset();
        }


        // Methods                                                                                                                  
        public void Reset()
        {
            // Each minimum starts above and each maximum below any finite coordinate, so in
            // IncludeCoor the first point wins both tests on every axis: after including (1, 2, 3)
            // the box is exactly that point.
            MinX = double.MaxValue;
            MinY = double.MaxValue;
            MinZ = double.MaxValue;
            MaxX = -double.MaxValue;
            MaxY = -double.MaxValue;
            MaxZ = -double.MaxValue;
        }
        /// <summary>
        /// Makes the box the point.
        /// </summary>
        public void IncludeFirstCoor(double[] coor)
        {
            // Sets both bounds of each axis without comparing, so it works on a reset box and
            // discards any earlier extent.
            MinX = MaxX = coor[0];
            MinY = MaxY = coor[1];
            MinZ = MaxZ = coor[2];
        }
        /// <summary>
        /// Includes the point in a box that holds a point already.
        /// </summary>
        public void IncludeCoorFast(double[] coor)
        {
            // The else skips the maximum test once the minimum moved, which is correct only while
            // MinX <= MaxX. On a reset box the first point would set MinX and leave MaxX at
            // -double.MaxValue.
            if (coor[0] < MinX) MinX = coor[0];
            else if (coor[0] > MaxX) MaxX = coor[0];
            if (coor[1] < MinY) MinY = coor[1];
            else if (coor[1] > MaxY) MaxY = coor[1];
            if (coor[2] < MinZ) MinZ = coor[2];
            else if (coor[2] > MaxZ) MaxZ = coor[2];
        }
        public void IncludeCoor(double[] coor)
        {
            // Tests both bounds of each axis on their own, so a reset box works here.
            if (coor[0] < MinX) MinX = coor[0];
            if (coor[0] > MaxX) MaxX = coor[0];
            if (coor[1] < MinY) MinY = coor[1];
            if (coor[1] > MaxY) MaxY = coor[1];
            if (coor[2] < MinZ) MinZ = coor[2];
            if (coor[2] > MaxZ) MaxZ = coor[2];
        }
        public void IncludeBox(BoundingBox box)
        {
            // A reset box given here changes nothing, since its bounds lose every comparison.
            if (box.MinX < MinX) MinX = box.MinX;
            if (box.MaxX > MaxX) MaxX = box.MaxX;
            if (box.MinY < MinY) MinY = box.MinY;
            if (box.MaxY > MaxY) MaxY = box.MaxY;
            if (box.MinZ < MinZ) MinZ = box.MinZ;
            if (box.MaxZ > MaxZ) MaxZ = box.MaxZ;
        }
        public double GetDiagonal()
        {
            // On a reset box each difference overflows to negative infinity, so the diagonal is
            // infinity.
            double dx = MaxX - MinX;
            double dy = MaxY - MinY;
            double dz = MaxZ - MinZ;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
        public BoundingBox DeepCopy()
        {
            // Every field is a double, so the copy shares no state with the original.
            return (BoundingBox)MemberwiseClone();
        }
        /// <summary>
        /// Grows the box by the offset on every side.
        /// </summary>
        public void Inflate(double offset)
        {
            // A negative offset shrinks the box; once it is larger than half a side, that minimum
            // ends above its maximum.
            MinX -= offset;
            MinY -= offset;
            MinZ -= offset;
            MaxX += offset;
            MaxY += offset;
            MaxZ += offset;
        }
        /// <summary>
        /// The smallest and the largest projection of the corners of the box on the direction.
        /// </summary>
        public void GetProjection(double[] direction, out double min, out double max)
        {
            min = double.MaxValue;
            max = -double.MaxValue;
            // All eight corners are projected, so with direction (1, 0, 0) the result is MinX and
            // MaxX. The direction is used as given, so its length scales both results.
            foreach (double x in new double[] { MinX, MaxX })
            {
                foreach (double y in new double[] { MinY, MaxY })
                {
                    foreach (double z in new double[] { MinZ, MaxZ })
                    {
                        double projection = x * direction[0] + y * direction[1] + z * direction[2];
                        if (projection < min) min = projection;
                        if (projection > max) max = projection;
                    }
                }
            }
        }
        /// <summary>
        /// The squared distance from the point to the box; 0 for a point inside.
        /// </summary>
        public double MinOutsideDistance2(double[] coor)
        {
            // For each axis this takes the gap below the minimum, the gap above the maximum, or 0
            // inside. With MinX = 0, MaxX = 1 and x = 3 it computes max(max(-3, 0), 2) = 2, which
            // adds 4 to the sum.
            double dx = Math.Max(Math.Max(MinX - coor[0], 0), coor[0] - MaxX);
            double dy = Math.Max(Math.Max(MinY - coor[1], 0), coor[1] - MaxY);
            double dz = Math.Max(Math.Max(MinZ - coor[2], 0), coor[2] - MaxZ);
            return dx * dx + dy * dy + dz * dz;
        }
        /// <summary>
        /// True if the box is flat in z.
        /// </summary>
        public bool Is2D()
        {
            // The comparison is exact: any z bound other than exactly 0 makes the box count as 3D.
            return MinZ == 0 && MaxZ == 0;
        }
        /// <summary>
        /// True if the boxes, each grown by the tolerance, overlap.
        /// </summary>
        public bool Intersects(BoundingBox box, double tolerance)
        {
            // Both boxes are grown, so a gap of up to twice the tolerance still overlaps. With
            // MaxX = 1, box.MinX = 1.15 and tolerance 0.1, the test 1.1 < 1.05 is false, so x does
            // not separate the boxes.
            if (MaxX + tolerance < box.MinX - tolerance || box.MaxX + tolerance < MinX - tolerance) return false;
            if (MaxY + tolerance < box.MinY - tolerance || box.MaxY + tolerance < MinY - tolerance) return false;
            if (MaxZ + tolerance < box.MinZ - tolerance || box.MaxZ + tolerance < MinZ - tolerance) return false;
            return true;
        }
    }
}
