using System;
using System.Collections.Generic;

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
            int count = rows.Count;
            _recordNumbers = new double[count];
            _steps = new int[count];
            _increments = new int[count];
            _attempts = new int[count];
            _iterations = new int[count];
            _contactElementCounts = new double[count];
            _residualForces = new double[count];
            _displacementCorrections = new double[count];
            _residualFluxes = new double[count];
            _temperatureCorrections = new double[count];
            //
            for (int i = 0; i < count; i++)
            {
                _recordNumbers[i] = i + 1;
                _steps[i] = (int)rows[i][0];
                _increments[i] = (int)rows[i][1];
                _attempts[i] = (int)rows[i][2];
                _iterations[i] = (int)rows[i][3];
                _contactElementCounts[i] = rows[i][4];
                _residualForces[i] = rows[i][5];
                _displacementCorrections[i] = rows[i][6];
                _residualFluxes[i] = rows[i][7];
                _temperatureCorrections[i] = rows[i][8];
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Reads the convergence file; lines of the header and a line still being written are skipped.
        /// </summary>
        public static CalculixConvergenceData ReadFromFile(string fileName)
        {
            return new CalculixConvergenceData(CalculixFileReader.ReadRows(fileName, 5, 4));
        }

        #endregion
    }
}
