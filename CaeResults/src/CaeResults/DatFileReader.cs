/*
 * Parses the history blocks of a CalculiX .dat file into a HistoryResults tree of set, field,
 * component and entry. Read looks for header lines holding " for set " and a later " and time ".
 * From such a line it takes the description, set name and time, and GetNames supplies the field
 * and component names. It then reads the data lines below until an empty line, adding one value
 * per component under an entry named by the line's leading id columns and tagged with the header's
 * time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace CaeResults
{
    /// <summary>
    /// Reads the history outputs CalculiX prints to the .dat file (*NODE PRINT, *EL PRINT, *CONTACT PRINT): each block
    /// "description (components) for set NAME and time T" becomes the field of the set NAME with an entry per node,
    /// element integration point or total.
    /// </summary>
    public static class DatFileReader
    {
        // Variables                                                                                                                
        private static readonly Dictionary<string, string[]> _fields = new Dictionary<string, string[]>()
        {
            // description: field name and component names
            { "displacements", new string[] { "DISP", "U1", "U2", "U3" } },
            { "forces", new string[] { "RF", "RF1", "RF2", "RF3" } },
            { "total force", new string[] { "TOTAL FORCE", "RF1", "RF2", "RF3" } },
            { "stresses", new string[] { "S", "S11", "S22", "S33", "S12", "S13", "S23" } },
            { "strains", new string[] { "E", "E11", "E22", "E33", "E12", "E13", "E23" } },
            { "temperatures", new string[] { "NT", "T" } }
        };
        /// <summary>
        /// Column names removed from the parenthesised list of a description that _fields does not
        /// know, so id columns are not taken as components.
        /// </summary>
        private static readonly string[] _idColumnNames = new string[] { "elem", "integ.pnt.", "node" };


        // Methods                                                                                                                  
        public static HistoryResults Read(string fileName)
        {
            HistoryResults history = new HistoryResults("History");
            string[] lines = File.ReadAllLines(fileName);
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                int setIndex = line.IndexOf(" for set ");
                int timeIndex = line.LastIndexOf(" and time ");
                // Skips lines without " for set " or whose last " and time " comes before it; 9
                // and 10 below are the lengths of those two markers.
                if (setIndex < 0 || timeIndex < setIndex) continue;
                //
                string description = line.Substring(0, setIndex).Trim();
                string setName = line.Substring(setIndex + 9, timeIndex - setIndex - 9).Trim();
                // double.Parse throws on a time that is not a number, which ends the whole read.
                double time = double.Parse(line.Substring(timeIndex + 10).Trim(), NumberStyles.Float,
                                           CultureInfo.InvariantCulture);
                string fieldName;
                string[] componentNames = GetNames(description, out fieldName);
                HistoryResultField field = history.Sets.ContainsKey(setName) ? history.Sets[setName].GetOrAddField(fieldName) :
                                           AddSet(history, setName).GetOrAddField(fieldName);
                // Skip the empty line after the header; the block ends with an empty line
                for (i += 2; i < lines.Length && lines[i].Trim().Length > 0; i++)
                {
                    // The loop starts two lines below the header and stops on the empty line or at
                    // the end of the file; the outer loop's i++ then continues after it.
                    string[] record = lines[i].Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // Tokens beyond the component count are ids: a stress line with 8 tokens and 6
                    // components has 2 ids, such as 12 and 3, giving the entry "12_3"; with no ids
                    // the entry is "Total".
                    int numberOfIds = record.Length - componentNames.Length;
                    string entryName = numberOfIds > 0 ? string.Join("_", record.Take(numberOfIds)) : "Total";
                    for (int j = 0; j < componentNames.Length && numberOfIds + j < record.Length; j++)
                    {
                        double value = double.Parse(record[numberOfIds + j], NumberStyles.Float, CultureInfo.InvariantCulture);
                        field.GetOrAddComponent(componentNames[j]).GetOrAddEntries(entryName).Add(time, value);
                    }
                }
            }
            return history;
        }
        private static HistoryResultSet AddSet(HistoryResults history, string setName)
        {
            HistoryResultSet set = new HistoryResultSet(setName);
            history.Sets.Add(setName, set);
            return set;
        }
        private static string[] GetNames(string description, out string fieldName)
        {
            int open = description.IndexOf('(');
            string name = (open < 0 ? description : description.Substring(0, open)).Trim();
            string[] names;
            // A known description gives fixed names, e.g. "displacements" gives the field DISP
            // with U1, U2, U3.
            if (_fields.TryGetValue(name, out names))
            {
                fieldName = names[0];
                return names.Skip(1).ToArray();
            }
            //
            fieldName = name.ToUpperInvariant();
            // An unknown description without parentheses gets its upper-cased text as the field
            // name and a single VALUE component.
            if (open < 0) return new string[] { "VALUE" };
            // For "mystuff (elem, integ.pnt., sxx, syy)" this yields SXX and SYY; if the first ')'
            // is missing or comes before the '(', Substring throws.
            string inner = description.Substring(open + 1, description.IndexOf(')') - open - 1);
            return inner.Split(',').Select(component => component.Trim()).Where(component => component.Length > 0 &&
                                                                                 !_idColumnNames.Contains(component))
                        .Select(component => component.ToUpperInvariant()).ToArray();
        }
    }
}
