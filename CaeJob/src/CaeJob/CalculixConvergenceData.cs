/*
 * Turns the iteration lines of a CalculiX convergence file into parallel column arrays.
 * ReadFromFile has CalculixFileReader.ReadRows keep only complete lines of five integers followed
 * by four numbers, and the private constructor splits those rows into one array per column. All
 * arrays therefore have the same length, and index i in each refers to the same line. A missing
 * file gives empty arrays and a Count of 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CaeJob
{
    /// <summary>
    /// The iterations CalculiX writes to the convergence file (.cvg): contact elements, residuals and corrections.
    /// </summary>
    public class CalculixConvergenceData
    {
        #region Fields

        private double[] _recordNumbers;
        private int[] _steps;
        private int[] _increments;
        private int[] _attempts;
        private int[] _iterations;
        /// <summary>
        /// Filled from the fifth integer column, so every value is a whole number even though it is
        /// stored as a double.
        /// </summary>
        private double[] _contactElementCounts;
        private double[] _residualForces;
        private double[] _displacementCorrections;
        private double[] _residualFluxes;
        private double[] _temperatureCorrections;

        #endregion

        #region Properties

        public int Count { get { return _steps.Length; } }
        /// <summary>
        /// The number of each iteration record, counted from 1.
        /// </summary>
        public double[] RecordNumbers { get { return _recordNumbers; } }
        public int[] Steps { get { return _steps; } }
        public int[] Increments { get { return _increments; } }
        public int[] Attempts { get { return _attempts; } }
        public int[] Iterations { get { return _iterations; } }
        public double[] ContactElementCounts { get { return _contactElementCounts; } }
        /// <summary>
        /// The residual forces in %.
        /// </summary>
        public double[] ResidualForces { get { return _residualForces; } }
        public double[] DisplacementCorrections { get { return _displacementCorrections; } }
        public double[] ResidualFluxes { get { return _residualFluxes; } }
        public double[] TemperatureCorrections { get { return _temperatureCorrections; } }

        #endregion

        #region Constructors

        private CalculixConvergenceData(List<double[]> rows)
        {
            // Numbers the kept rows 1 to Count as doubles, so three rows give 1, 2, 3; lines that
            // ReadRows dropped get no number.
            _recordNumbers = Enumerable.Range(1, rows.Count).Select(number => (double)number).ToArray();
            _steps = CalculixFileReader.GetIntColumn(rows, 0);
            _increments = CalculixFileReader.GetIntColumn(rows, 1);
            _attempts = CalculixFileReader.GetIntColumn(rows, 2);
            _iterations = CalculixFileReader.GetIntColumn(rows, 3);
            _contactElementCounts = CalculixFileReader.GetColumn(rows, 4);
            _residualForces = CalculixFileReader.GetColumn(rows, 5);
            _displacementCorrections = CalculixFileReader.GetColumn(rows, 6);
            _residualFluxes = CalculixFileReader.GetColumn(rows, 7);
            _temperatureCorrections = CalculixFileReader.GetColumn(rows, 8);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Reads the convergence file; lines of the header and a line still being written are skipped.
        /// </summary>
        public static CalculixConvergenceData ReadFromFile(string fileName)
        {
            // Five integer columns and four numeric columns make nine tokens, matching the
            // constructor's columns 0 to 8; a line with another token count or an unparsable token
            // is dropped.
            return new CalculixConvergenceData(CalculixFileReader.ReadRows(fileName, 5, 4));
        }

        #endregion
    }
}
