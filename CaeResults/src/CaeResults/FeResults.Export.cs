/*
 * Writes result data to delimited text files. ExportFieldToCsv looks up one field increment and
 * writes a line per node with its id, undeformed coordinates and component values.
 * ExportHistoryToCsv walks the chosen history sets field by field and writes one block per
 * component, with a header of entry names and a line per time index. Both build the whole text in
 * a StringBuilder and write it with one File.WriteAllText call, which replaces any existing file.
 * Numbers go through the Format overloads with the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace CaeResults
{
    public partial class FeResults
    {
        // Methods                                                                                                                  
        #region Export

        /// <summary>
        /// Writes every component of the field of the increment of the field data, a line per node with its coordinates.
        /// </summary>
        public void ExportFieldToCsv(string fileName, FieldData fieldData, string delimiter = ",")
        {
            Field field = GetField(fieldData);
            // A missing field throws a CaeException naming the field, step and increment, before
            // any file is written.
            if (field == null) throw new CaeGlobals.CaeException("The field " + fieldData.Name + " does not exist at step " +
                                                                 fieldData.StepId + ", increment " + fieldData.StepIncrementId + ".");
            string[] componentNames = field.GetComponentNames();
            // Each component array is read with the same index i as _nodeIds below, so its values
            // must follow the node order of _nodeIds.
            float[][] values = componentNames.Select(field.GetComponentValues).ToArray();
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Join(delimiter, new[] { "Node Id", "X", "Y", "Z" }.Concat(componentNames)));
            for (int i = 0; i < _nodeIds.Length; i++)
            {
                double[] coor = _undeformedNodes[_nodeIds[i]].Coor;
                // Coordinates go through the double overload of Format and component values
                // through the float one.
                IEnumerable<string> row = new[] { _nodeIds[i].ToString(CultureInfo.InvariantCulture) }
                    .Concat(coor.Select(Format)).Concat(values.Select(component => Format(component[i])));
                sb.AppendLine(string.Join(delimiter, row));
            }
            File.WriteAllText(fileName, sb.ToString());
        }
        /// <summary>
        /// Writes the components of the history sets, a block per component: its name, then a line per time with the
        /// values of its entries (a time column per entry where their times differ).
        /// </summary>
        public void ExportHistoryToCsv(string fileName, string[] setNames, string delimiter = ",")
        {
            StringBuilder sb = new StringBuilder();
            foreach (string setName in setNames)
            {
                // Set names are looked up directly, so each name must be an existing history set.
                HistoryResultSet set = _history.Sets[setName];
                foreach (HistoryResultField field in set.Fields.Values)
                {
                    foreach (HistoryResultComponent component in field.Components.Values)
                    {
                        HistoryResultEntries[] entries = component.Entries.Values.ToArray();
                        if (entries.Length == 0) continue;
                        sb.AppendLine(string.Join(delimiter, set.Name, field.Name, component.Name) +
                                      (component.Unit == null ? "" : delimiter + "[" + component.Unit + "]"));
                        // Entries share one time column only if every time sequence equals the
                        // first one: entries A and B both at times 0 and 1 give "Time,A,B";
                        // otherwise the header is "Time A,A,Time B,B".
                        bool sharedTime = entries.All(entry => entry.Time.SequenceEqual(entries[0].Time));
                        List<string> header = new List<string>();
                        if (sharedTime) header.Add("Time");
                        foreach (HistoryResultEntries entry in entries)
                        {
                            if (!sharedTime) header.Add("Time " + entry.Name);
                            header.Add(entry.Name);
                        }
                        sb.AppendLine(string.Join(delimiter, header));
                        // Rows run to the longest entry; a shorter entry gets empty cells after
                        // its last value.
                        int rows = entries.Max(entry => entry.Values.Count);
                        for (int r = 0; r < rows; r++)
                        {
                            List<string> row = new List<string>();
                            if (sharedTime) row.Add(Format(entries[0].Time[r]));
                            foreach (HistoryResultEntries entry in entries)
                            {
                                bool exists = r < entry.Values.Count;
                                if (!sharedTime) row.Add(exists ? Format(entry.Time[r]) : "");
                                row.Add(exists ? Format(entry.Values[r]) : "");
                            }
                            sb.AppendLine(string.Join(delimiter, row));
                        }
                        // An empty line separates the component blocks.
                        sb.AppendLine();
                    }
                }
            }
            File.WriteAllText(fileName, sb.ToString());
        }
        private static string Format(double value)
        {
            // Nine significant digits with the invariant culture, so the decimal separator is
            // always '.' and cannot clash with a ',' delimiter; 1.0 / 3 gives 0.333333333.
            return value.ToString("G9", CultureInfo.InvariantCulture);
        }
        private static string Format(float value)
        {
            // Floats get seven significant digits, e.g. 0.1f gives 0.1.
            return value.ToString("G7", CultureInfo.InvariantCulture);
        }

        #endregion
    }
}
