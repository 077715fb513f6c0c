/*
 * Holds the seconds each meshing step of a batch took, for a one-line report.
 */
using System;

namespace PrePoMax
{
    // The time in seconds the steps of meshing a batch of parts took
    public class MeshBatchPerformance
    {
        public double Generation { get; set; }
        public double Validation { get; set; }
        public double Removal { get; set; }
        public double Import { get; set; }
        public double Adjacency { get; set; }
        public double Drawing { get; set; }
        public double Finalization { get; set; }
        public double Total { get; set; }

        /// <summary>
        /// Invariant culture keeps the decimal point a dot in any locale, and F2 rounds to two
        /// places, so 1.234 shows as 1.23 s; Total is printed as set, not summed here.
        /// </summary>
        public override string ToString()
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                 "generation {0:F2} s, validation {1:F2} s, removal {2:F2} s, import {3:F2} s, " +
                                 "adjacency {4:F2} s, drawing {5:F2} s, finalization {6:F2} s, total {7:F2} s",
                                 Generation, Validation, Removal, Import, Adjacency, Drawing, Finalization, Total);
        }
    }
}
