namespace CaeMesh
{
    /// <summary>
    /// The constants of the mesh code. (Partial: each owner keeps its constants in its own file.)
    /// </summary>
    public static partial class Globals
    {
        /// <summary>
        /// The largest bend (deg) between two side edges up to which the second edge still continues the
        /// sweep chain of the first one, so that a wall split by a shallow kink is swallowed into one wall.
        /// </summary>
        public const double SweepSwallowedWallAngle = 30;
    }
}
