using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.IO;

namespace CaeJob
{
    /// <summary>
    /// The energy balance CalculiX writes to its output after each converged increment when the energy output
    /// is asked for (*EL PRINT or *EL FILE with ELSE/ENER in the first step). The .dat file only holds totals per
    /// element set, the balance (initial energy, work, contact and friction energies, relative balance) is in the
    /// solver output.
    /// </summary>
    public class CalculixEnergyData
    {
        #region Fields

        private int[] _steps;
        private double[] _totalTimes;
        private double[] _initialEnergies;
        private double[] _netWorks;
        private double[] _internalEnergies;
        private double[] _kineticEnergies;
        private double[] _contactEnergies;
        private double[] _frictionEnergies;
        private double[] _totalEnergies;
        private double[] _relativeBalances;
        private double[] _massScalingRelativeBalances;

        #endregion

        #region Properties

        public int Count { get { return _steps.Length; } }
        public int[] Steps { get { return _steps; } }
        public double[] TotalTimes { get { return _totalTimes; } }
        /// <summary>
        /// The energy at the start of the step.
        /// </summary>
        public double[] InitialEnergies { get { return _initialEnergies; } }
        /// <summary>
        /// The external work minus the work of the damping forces since the start of the step.
        /// </summary>
        public double[] NetWorks { get { return _netWorks; } }
        public double[] InternalEnergies { get { return _internalEnergies; } }
        public double[] KineticEnergies { get { return _kineticEnergies; } }
        public double[] ContactEnergies { get { return _contactEnergies; } }
        public double[] FrictionEnergies { get { return _frictionEnergies; } }
        public double[] TotalEnergies { get { return _totalEnergies; } }
        /// <summary>
        /// The relative energy balance in %.
        /// </summary>
        public double[] RelativeBalances { get { return _relativeBalances; } }
        /// <summary>
        /// The relative energy balance with selective mass scaling in %; NaN where it is not written.
        /// </summary>
        public double[] MassScalingRelativeBalances { get { return _massScalingRelativeBalances; } }

        #endregion

        #region Constructors

        private CalculixEnergyData(List<int> steps, List<double> totalTimes, List<double[]> records)
        {
            _steps = steps.ToArray();
            _totalTimes = totalTimes.ToArray();
            _initialEnergies = CalculixFileReader.GetColumn(records, 0);
            _netWorks = CalculixFileReader.GetColumn(records, 1);
            _internalEnergies = CalculixFileReader.GetColumn(records, 2);
            _kineticEnergies = CalculixFileReader.GetColumn(records, 3);
            _contactEnergies = CalculixFileReader.GetColumn(records, 4);
            _frictionEnergies = CalculixFileReader.GetColumn(records, 5);
            _totalEnergies = CalculixFileReader.GetColumn(records, 6);
            _relativeBalances = CalculixFileReader.GetColumn(records, 7);
            _massScalingRelativeBalances = CalculixFileReader.GetColumn(records, 8);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Reads the energy balances from the solver output. The step of a record is counted from the step start
        /// (total time minus step time) of the increments, since the output of the step headers is not in order.
        /// </summary>
        public static CalculixEnergyData ReadFromOutput(string outputData)
        {
            string[] keys = new string[]
            {
                "initial energy (at start of step)",
                "netto work",
                "internal energy",
                "kinetic energy",
                "elastic contact energy",
                "energy lost due to friction",
                "total energy",
                "energy balance (relative)",
                "energy balance with mass scaling(relative)"
            };
            List<int> steps = new List<int>();
            List<double> totalTimes = new List<double>();
            List<double[]> records = new List<double[]>();
            double[] record = null;
            int step = 0;
            double stepStart = double.NegativeInfinity;
            double stepTime = 0;
            double totalTime = 0;
            //
            using (StringReader reader = new StringReader(outputData ?? ""))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    line = line.Trim();
                    int equalsIndex = line.LastIndexOf('=');
                    if (equalsIndex < 0) continue;
                    //
                    string key = line.Substring(0, equalsIndex).Trim();
                    if (!double.TryParse(line.Substring(equalsIndex + 1).Replace("%", ""), NumberStyles.Float,
                                         CultureInfo.InvariantCulture, out double value)) continue;
                    //
                    if (key == "actual step time") stepTime = value;
                    else if (key == "actual total time")
                    {
                        totalTime = value;
                        double start = totalTime - stepTime;
                        if (start > stepStart + 1E-9 * Math.Max(1, Math.Abs(totalTime)))
                        {
                            step++;
                            stepStart = start;
                        }
                    }
                    else
                    {
                        int index = Array.IndexOf(keys, key);
                        if (index == 0)
                        {
                            record = new double[keys.Length];
                            for (int i = 0; i < record.Length; i++) record[i] = double.NaN;
                            records.Add(record);
                            steps.Add(Math.Max(1, step));
                            totalTimes.Add(totalTime);
                        }
                        if (index >= 0 && record != null) record[index] = value;
                    }
                }
            }
            return new CalculixEnergyData(steps, totalTimes, records);
        }

        #endregion
    }
}
