/*
 * Solves a bar with CalculiX once per test class and checks how the program reads and derives its
 * results. BarFixture writes an input for four C3D8 hexahedra along x with a unit square section,
 * runs it through AnalysisJob, and deletes its temporary folder on Dispose. Through IClassFixture,
 * all tests share the resulting .frd and .dat files. The tests compare displacements and stress
 * with F·L/(E·A) and F/A, add an equation output and a limit output, read the .dat history, and
 * export field and history data to CSV.
 */
using CaeGlobals;
using CaeJob;
using CaeResults;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace CaeResults.Tests
{
    /// <summary>
    /// A bar of C3D8 hexahedra, fixed at x = 0 and pulled at x = L, solved once by CalculiX (ccx).
    /// </summary>
    public class BarFixture : IDisposable
    {
        /// <summary>
        /// With these values the end displacement is 1000 * 4 / (210000 * 1), about 0.019048, and
        /// the stress is 1000.
        /// </summary>
        public const double E = 210000;
        public const double F = 1000;
        public const double L = 4;
        public const double A = 1;
        /// <summary>
        /// Node ids are 4 * i + j + 1, so the section at x = 4 (i = 4) holds nodes 17 to 20.
        /// </summary>
        public static readonly int[] LoadedNodeIds = { 17, 18, 19, 20 };
        public string Directory { get; }
        public string FrdFileName { get { return Path.Combine(Directory, "bar.frd"); } }
        public string DatFileName { get { return Path.Combine(Directory, "bar.dat"); } }

        public BarFixture()
        {
            // A fresh GUID folder keeps this fixture's files apart from any other run.
            Directory = Path.Combine(Path.GetTempPath(), "CaeResults.Tests." + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(Directory);
            File.WriteAllText(Path.Combine(Directory, "bar.inp"), GetInput());
            //
            // The analysis runs as the program runs it: through an analysis job
            AnalysisJob job = new AnalysisJob("bar", "/usr/bin/ccx", AnalysisJob.GetDefaultArgument(FEMSolverEnum.Calculix, "bar"),
                                              Directory);
            Assert.Equal(JobStatus.OK, job.Run(60000));
            // The job output must report that the job finished.
            Assert.Contains("Job finished", job.GetAllOutputData());
        }
        private static string GetInput()
        {
            // The corners of the unit square in y and z, so A = 1.
            double[][] corners = { new[] { 0.0, 0.0 }, new[] { 1.0, 0.0 }, new[] { 1.0, 1.0 }, new[] { 0.0, 1.0 } };
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("*NODE, NSET=NALL");
            // i runs from 0 to 4 and is also the x coordinate, giving five sections 1 apart and 20
            // nodes.
            for (int i = 0; i <= L; i++)
            {
                for (int j = 0; j < 4; j++)
                    sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0}, {1}, {2}, {3}", 4 * i + j + 1, i,
                                                corners[j][0], corners[j][1]));
            }
            sb.AppendLine("*ELEMENT, TYPE=C3D8, ELSET=EALL");
            // Element i + 1 joins section i (nodes a to a + 3) with section i + 1; element 1 is
            // nodes 1 to 8.
            for (int i = 0; i < L; i++)
            {
                int a = 4 * i + 1;
                int b = a + 4;
                sb.AppendLine(string.Join(", ", i + 1, a, a + 1, a + 2, a + 3, b, b + 1, b + 2, b + 3));
            }
            sb.AppendLine("*NSET, NSET=FIXED");
            sb.AppendLine("1, 2, 3, 4");
            sb.AppendLine("*NSET, NSET=LOADED");
            sb.AppendLine(string.Join(", ", LoadedNodeIds));
            sb.AppendLine("*MATERIAL, NAME=STEEL");
            sb.AppendLine("*ELASTIC");
            // Young's modulus and a Poisson's ratio of 0, so the bar does not contract sideways
            // and the stress is uniaxial F / A.
            sb.AppendLine(E.ToString(CultureInfo.InvariantCulture) + ", 0");
            sb.AppendLine("*SOLID SECTION, ELSET=EALL, MATERIAL=STEEL");
            sb.AppendLine("*STEP");
            sb.AppendLine("*STATIC");
            sb.AppendLine("*BOUNDARY");
            // Degrees of freedom 1 to 3 are fixed at the x = 0 nodes.
            sb.AppendLine("FIXED, 1, 3");
            sb.AppendLine("*CLOAD");
            // 250 on each of the four end nodes, F in total.
            sb.AppendLine("LOADED, 1, " + (F / 4).ToString(CultureInfo.InvariantCulture));
            // NODE FILE and EL FILE go to the .frd file, while NODE PRINT writes the loaded nodes'
            // displacements to the .dat file.
            sb.AppendLine("*NODE FILE");
            sb.AppendLine("U");
            sb.AppendLine("*EL FILE");
            sb.AppendLine("S");
            sb.AppendLine("*NODE PRINT, NSET=LOADED");
            sb.AppendLine("U");
            sb.AppendLine("*END STEP");
            return sb.ToString();
        }
        public void Dispose()
        {
            System.IO.Directory.Delete(Directory, true);
        }
    }

    public class BarResultsTests : IClassFixture<BarFixture>
    {
        private readonly BarFixture _bar;
        /// <summary>
        /// F·L/(E·A), the analytical end displacement used as the reference by every test.
        /// </summary>
        private static readonly double _endDisplacement = BarFixture.F * BarFixture.L / (BarFixture.E * BarFixture.A);

        public BarResultsTests(BarFixture bar)
        {
            _bar = bar;
        }

        [Fact]
        public void FrdEndDisplacementIsFLOverEA()
        {
            FeResults results = FrdFileReader.Read(_bar.FrdFileName);
            //
            Assert.Equal(20, results.Mesh.Nodes.Count);
            Assert.Equal(4, results.Mesh.Elements.Count);
            Assert.Equal(new[] { 1 }, results.GetAllStepIds());
            FieldData u1 = results.GetFieldData("DISP", "U1", 1, 1);
            foreach (float value in results.GetValues(u1, BarFixture.LoadedNodeIds))
                Assert.InRange(value, 0.99 * _endDisplacement, 1.01 * _endDisplacement);
            // Node 9 lies in the section at x = 2; under uniaxial stress its von Mises value
            // equals F / A.
            float mises = results.GetNodalValue(results.GetFieldData("STRESS", "MISES", 1, 1), 9);
            Assert.InRange(mises, 0.99 * BarFixture.F / BarFixture.A, 1.01 * BarFixture.F / BarFixture.A);
        }

        [Fact]
        public void EquationAndLimitFieldOutputsAreComputed()
        {
            FeResults results = FrdFileReader.Read(_bar.FrdFileName);
            ResultFieldOutputEquation equation = new ResultFieldOutputEquation("U2X", "=DISP.ALL * 2");
            // A null result means the equation is accepted; the parent fields it names must be set
            // before the output is added.
            Assert.Null(results.CheckResultFieldOutputEquation(equation.Equation, out var parentNames, out _));
            equation.SetParentNames(parentNames.ToArray());
            results.AddResultFieldOutput(equation);
            ResultFieldOutputLimit limit = new ResultFieldOutputLimit("U2X LIMIT", "U2X", ResultFieldOutputEquation.ComponentName);
            limit.LimitPlotBasedOn = LimitPlotBasedOnEnum.AllElements;
            // The limit is 4 times the end displacement, so the doubled value gives a ratio of 2 /
            // 4 = 0.5.
            limit.ItemNameLimit.Add(LimitPlotBasedOnEnum.AllElements.GetDisplayedName(), 4 * _endDisplacement);
            results.AddResultFieldOutput(limit);
            //
            float[] doubled = results.GetValues(results.GetFieldData("U2X", "VALUE", 1, 1), BarFixture.LoadedNodeIds);
            float[] ratio = results.GetValues(results.GetFieldData("U2X LIMIT", "RATIO", 1, 1), BarFixture.LoadedNodeIds);
            foreach (float value in doubled) Assert.InRange(value, 1.98 * _endDisplacement, 2.02 * _endDisplacement);
            foreach (float value in ratio) Assert.InRange(value, 0.495, 0.505);
            // Node 1 is fixed, so its displacement and ratio are 0.
            Assert.Equal(0, results.GetNodalValue(results.GetFieldData("U2X LIMIT", "RATIO", 1, 1), 1));
        }

        [Fact]
        public void DatHistoryOfTheLoadedNodeSetIsRead()
        {
            HistoryResults history = DatFileReader.Read(_bar.DatFileName);
            //
            HistoryResultComponent u1 = history.Sets["LOADED"].Fields["DISP"].Components["U1"];
            // History entries are keyed by node id strings, in the order 17 to 20.
            Assert.Equal(BarFixture.LoadedNodeIds.Select(id => id.ToString()), u1.Entries.Keys);
            foreach (HistoryResultEntries entries in u1.Entries.Values)
            {
                // The static step reports a single time of 1.0.
                Assert.Equal(new[] { 1.0 }, entries.Time);
                Assert.InRange(entries.Values[0], 0.99 * _endDisplacement, 1.01 * _endDisplacement);
            }
        }

        [Fact]
        public void FieldAndHistoryOutputsAreExportedToCsv()
        {
            FeResults results = FrdFileReader.Read(_bar.FrdFileName);
            results.SetHistory(DatFileReader.Read(_bar.DatFileName));
            // A history output named END takes U1 from the DISP field at node 17.
            results.AddResultHistoryOutput(new ResultHistoryOutputFromField("END", "", RegionTypeEnum.Selection, "DISP",
                                                                            new[] { "U1" }) { CreationIds = new[] { 17 } });
            string fieldFileName = Path.Combine(_bar.Directory, "disp.csv");
            string historyFileName = Path.Combine(_bar.Directory, "history.csv");
            //
            results.ExportFieldToCsv(fieldFileName, results.GetFieldData("DISP", "ALL", 1, 1));
            results.ExportHistoryToCsv(historyFileName, new[] { "LOADED", "END" });
            //
            string[] field = File.ReadAllLines(fieldFileName);
            // Node id, coordinates, then the components, so U1 is column 5.
            Assert.Equal("Node Id,X,Y,Z,ALL,U1,U2,U3", field[0]);
            string[] node17 = field.Single(line => line.StartsWith("17,")).Split(',');
            Assert.InRange(double.Parse(node17[5], CultureInfo.InvariantCulture), 0.99 * _endDisplacement,
                           1.01 * _endDisplacement);
            string[] history = File.ReadAllLines(historyFileName);
            Assert.Equal("LOADED,DISP,U1", history[0]);
            Assert.Equal("Time,17,18,19,20", history[1]);
            Assert.Equal("END,DISP,U1", history.First(line => line.StartsWith("END")));
            // Each history block is a name line, a "Time,..." header and data rows, so + 2 is the
            // first data row of END; its column 1 is node 17.
            string[] end = history[Array.IndexOf(history, "END,DISP,U1") + 2].Split(',');
            double printed = double.Parse(history[2].Split(',')[1], CultureInfo.InvariantCulture);
            // The value taken from the field must match the .dat value of node 17 in the LOADED
            // block to within 0.01%.
            Assert.InRange(double.Parse(end[1], CultureInfo.InvariantCulture), 0.9999 * printed, 1.0001 * printed);
        }
    }
}
