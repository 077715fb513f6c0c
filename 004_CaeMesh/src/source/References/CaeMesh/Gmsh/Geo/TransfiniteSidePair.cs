namespace CaeMesh
{
    // Two sides of a transfinite face
    public class TransfiniteSidePair
    {
        // The face which the sides belong to
        public int FaceId;
        // The ids of the two sides
        public int[] SideA;
        public int[] SideB;

        /// <summary>
        /// The side arrays are kept by reference.
        /// </summary>
        public TransfiniteSidePair(int faceId, int[] sideA, int[] sideB)
        {
            FaceId = faceId;
            SideA = sideA;
            SideB = sideB;
        }
    }
}
