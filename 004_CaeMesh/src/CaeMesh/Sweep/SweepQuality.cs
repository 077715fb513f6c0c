/*
 * Fixed-size scratch arrays filled in place: eight corner node slots and three 3-component vectors
 * E1 to E3.
 */
using CaeGlobals;
using GmshCommon;

namespace CaeMesh.Sweep
{
    public class SweepQualityBuffers
    {
        /// <summary>Corner nodes of the element being measured.</summary>
        public readonly int[] Nodes = new int[8];

        public readonly double[] E1 = new double[3];

        public readonly double[] E2 = new double[3];

        public readonly double[] E3 = new double[3];
    }
}
