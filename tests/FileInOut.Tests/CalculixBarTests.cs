using CaeGlobals;
using CaeModel;
using FileInOut.Input;
using FileInOut.Output;
using FileInOut.Output.Calculix;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace FileInOut.Tests
{
    public class CalculixBarTests : IDisposable
    {
        #region Fields

        private const double _length = 10;
        private const double _youngsModulus = 210000;
        private const double _totalForce = 1000;
        private readonly string _directory;

        #endregion

        #region Constructors

        public CalculixBarTests()
        {
            _directory = Path.Combine(Path.GetTempPath(), "FileInOut.Tests." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_directory);
        }
        public void Dispose()
        {
            Directory.Delete(_directory, true);
        }

        #endregion

        #region Tests

        [Fact]
        public void ReadBarWriteAndSolveGivesEndDisplacementFLOverEA()
        {
            FeModel model = InpFileReader.ReadModel(WriteBarInp(), out List<string> errors);
            Assert.Empty(errors);
            string inpFileName = Path.Combine(_directory, "written.inp");
            CalculixFileWriter.Write(inpFileName, model);
            //
            double[] displacements = RunCcxAndReadEndDisplacements(inpFileName);
            double expected = _totalForce * _length / (_youngsModulus * 1.0 * 1.0);
            Assert.Equal(4, displacements.Length);
            foreach (double displacement in displacements) Assert.InRange(displacement, 0.99 * expected, 1.01 * expected);
        }
        [Fact]
        public void ModelSavedToPmxAndOpenedWritesTheSameInp()
        {
            FeModel model = InpFileReader.ReadModel(WriteBarInp(), out _);
            string pmxFileName = Path.Combine(_directory, "bar.pmx");
            PmxFileWriter.Write(pmxFileName, model, new List<string>() { "pmx.new_model()" });
            //
            FeModel opened = PmxFileReader.Read(pmxFileName, out object history);
            Assert.Equal(new[] { "pmx.new_model()" }, (List<string>)history);
            Assert.Equal(CalculixFileWriter.GetInpText(model), CalculixFileWriter.GetInpText(opened));
            // A file holding a type that is not one of a model file is refused before its object is made
            PmxFileWriter.Write(pmxFileName, model, new Version(1, 0));
            CaeException exception = Assert.Throws<CaeException>(() => PmxFileReader.Read(pmxFileName, out history));
            Assert.Contains("'System.Version' is not one", exception.Message);
        }

        #endregion

        #region Methods

        /// <summary>
        /// A bar of 4 hexahedra along x with a unit square section: fixed at x = 0, pulled at x = L by forces on its
        /// four end nodes.
        /// </summary>
        private string WriteBarInp()
        {
            StringBuilder sb = new StringBuilder();
            double[][] corners = { new[] { 0.0, 0.0 }, new[] { 1.0, 0.0 }, new[] { 1.0, 1.0 }, new[] { 0.0, 1.0 } };
            int numOfElements = 4;
            sb.AppendLine("*Heading").AppendLine("Bar").AppendLine("*Node");
            for (int i = 0; i <= numOfElements; i++)
            {
                for (int k = 0; k < 4; k++)
                    sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0}, {1}, {2}, {3}", 4 * i + k + 1,
                                                _length * i / numOfElements, corners[k][0], corners[k][1]));
            }
            sb.AppendLine("*Element, Type=C3D8, Elset=Bar");
            for (int i = 0; i < numOfElements; i++)
            {
                IEnumerable<int> nodeIds = Enumerable.Range(4 * i + 1, 8);
                sb.AppendLine((i + 1) + ", " + string.Join(", ", nodeIds));
            }
            sb.AppendLine("*Nset, Nset=Fixed").AppendLine("1, 2, 3, 4");
            sb.AppendLine("*Nset, Nset=End, Generate").AppendLine((4 * numOfElements + 1) + ", " + (4 * numOfElements + 4) + ", 1");
            sb.AppendLine("*Material, Name=Steel").AppendLine("*Elastic").AppendLine(_youngsModulus + ", 0");
            sb.AppendLine("*Solid section, Elset=Bar, Material=Steel");
            sb.AppendLine("*Step").AppendLine("*Static");
            sb.AppendLine("*Boundary").AppendLine("Fixed, 1, 3");
            sb.AppendLine("*Cload").AppendLine("End, 1, " + (_totalForce / 4).ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("*Node file").AppendLine("U, RF");
            sb.AppendLine("*El file").AppendLine("S, E");
            sb.AppendLine("*Node print, Nset=End").AppendLine("U");
            sb.AppendLine("*El print, Elset=Bar").AppendLine("S");
            sb.AppendLine("*End step");
            string fileName = Path.Combine(_directory, "bar.inp");
            File.WriteAllText(fileName, sb.ToString());
            return fileName;
        }
        /// <summary>
        /// Runs ccx on the input file and reads the x displacements of the *NODE PRINT table of the .dat file.
        /// </summary>
        private static double[] RunCcxAndReadEndDisplacements(string inpFileName)
        {
            string jobName = Path.GetFileNameWithoutExtension(inpFileName);
            ProcessStartInfo startInfo = new ProcessStartInfo("ccx", "-i " + jobName)
            {
                WorkingDirectory = Path.GetDirectoryName(inpFileName),
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            startInfo.EnvironmentVariables["OMP_NUM_THREADS"] = "1";
            using (Process process = Process.Start(startInfo))
            {
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, output);
            }
            string[] lines = File.ReadAllLines(Path.ChangeExtension(inpFileName, ".dat"));
            List<double> displacements = new List<double>();
            bool inTable = false;
            foreach (string line in lines)
            {
                if (line.Contains("displacements (vx,vy,vz)")) inTable = true;
                else if (inTable)
                {
                    string[] values = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (values.Length == 4) displacements.Add(double.Parse(values[1], CultureInfo.InvariantCulture));
                    else if (displacements.Count > 0) break;
                }
            }
            return displacements.ToArray();
        }

        #endregion
    }
}
