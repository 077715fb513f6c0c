using CaeGlobals;
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace CaeResults
{
    /// <summary>
    /// Reads what an OpenFOAM case holds: the case directory is the one of its .foam file, its time directories are the
    /// ones named by a number, and their scalar fields the files of the class volScalarField.
    /// </summary>
    public static class OpenFoamFileReader
    {
        /// <summary>
        /// The scalar field names of each time directory of the case, in the order of the times; empty if there is none.
        /// </summary>
        public static OrderedDictionary<string, string[]> GetTimeResultScalarVariableNames(string fileName)
        {
            OrderedDictionary<string, string[]> timeVariables = new OrderedDictionary<string, string[]>("Times");
            // A null name gives no case directory. A root path also gives null from
            // GetDirectoryName.
            string caseDirectory = fileName == null ? null : Path.GetDirectoryName(Path.GetFullPath(fileName));
            if (caseDirectory == null || !Directory.Exists(caseDirectory)) return timeVariables;
            //
            double time;
            // Only directories whose name is a number in the invariant culture count as times,
            // such as "0", "0.5" or "1e-3". Names like "constant" or "system" are left out.
            var timeDirectories = Directory.GetDirectories(caseDirectory)
                .Select(directory => new { Directory = directory, Name = Path.GetFileName(directory) })
                .Where(entry => double.TryParse(entry.Name, NumberStyles.Float, CultureInfo.InvariantCulture, out time))
                .OrderBy(entry => double.Parse(entry.Name, NumberStyles.Float, CultureInfo.InvariantCulture));
            foreach (var entry in timeDirectories)
            {
                string[] names = Directory.GetFiles(entry.Directory).Where(IsScalarField).Select(Path.GetFileName)
                                          .OrderBy(name => name).ToArray();
                timeVariables.Add(entry.Name, names);
            }
            return timeVariables;
        }
        private static bool IsScalarField(string fileName)
        {
            using (StreamReader reader = new StreamReader(fileName))
            {
                // Only the first 30 lines are searched. The first line starting with "class"
                // decides the result, and a file without one counts as not scalar.
                for (int i = 0; i < 30 && !reader.EndOfStream; i++)
                {
                    string line = reader.ReadLine().Trim();
                    if (line.StartsWith("class")) return line.Contains("volScalarField");
                }
            }
            return false;
        }
    }
}
