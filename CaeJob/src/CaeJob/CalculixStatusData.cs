/*
 * Reads the numeric tables of files the solver may still be writing. CalculixFileReader.ReadRows
 * loads the whole file under a sharing mode that tolerates the writer and keeps only finished
 * lines whose tokens fit a fixed pattern of integers then numbers. GetColumn and GetIntColumn then
 * slice those rows into per-column arrays. CalculixStatusData asks for four integers and three
 * numbers, so all its arrays share one length.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.IO;

namespace CaeJob
{
    /// <summary>
    /// The increments CalculiX writes to the status file (.sta): step, increment, attempt, iterations and times.
    /// </summary>
    public class CalculixStatusData
    {
        #region Fields

        private int[] _steps;
        private int[] _increments;
        private int[] _attempts;
        private double[] _iterationCounts;
        private double[] _totalTimes;
        private double[] _incrementTimes;

        #endregion

        #region Properties

        public int Count { get { return _steps.Length; } }
        public int[] Steps { get { return _steps; } }
        public int[] Increments { get { return _increments; } }
        public int[] Attempts { get { return _attempts; } }
        public double[] IterationCounts { get { return _iterationCounts; } }
        public double[] TotalTimes { get { return _totalTimes; } }
        public double[] IncrementTimes { get { return _incrementTimes; } }

        #endregion

        #region Constructors

        private CalculixStatusData(List<double[]> rows)
        {
            _steps = CalculixFileReader.GetIntColumn(rows, 0);
            _increments = CalculixFileReader.GetIntColumn(rows, 1);
            _attempts = CalculixFileReader.GetIntColumn(rows, 2);
            _iterationCounts = CalculixFileReader.GetColumn(rows, 3);
            _totalTimes = CalculixFileReader.GetColumn(rows, 4);
            // Column 5 of the seven is not kept; increment times come from column 6.
            _incrementTimes = CalculixFileReader.GetColumn(rows, 6);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Reads the status file; lines of the header and a line still being written are skipped.
        /// </summary>
        public static CalculixStatusData ReadFromFile(string fileName)
        {
            // Four integer and three numeric columns, so a row needs exactly seven tokens.
            return new CalculixStatusData(CalculixFileReader.ReadRows(fileName, 4, 3));
        }

        #endregion
    }

    /// <summary>
    /// Reads the numeric table lines of the files CalculiX writes while it solves (.sta, .cvg).
    /// </summary>
    internal static class CalculixFileReader
    {
        /// <summary>
        /// Returns the lines made of numberOfIntegers integers followed by numberOfDoubles numbers.
        /// </summary>
        public static List<double[]> ReadRows(string fileName, int numberOfIntegers, int numberOfDoubles)
        {
            List<double[]> rows = new List<double[]>();
            // A missing file yields an empty list rather than an exception, so the caller ends up
            // with Count 0.
            if (!File.Exists(fileName)) return rows;
            // The solver keeps writing the file
            string text;
            // Sharing ReadWrite and Delete lets the open succeed while another process holds the
            // file open for writing or deletion.
            using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read,
                                                      FileShare.ReadWrite | FileShare.Delete))
            using (StreamReader reader = new StreamReader(stream))
            {
                text = reader.ReadToEnd();
            }
            //
            string[] lines = text.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // The last line may not be complete
            int lineCount = text.EndsWith("\n") ? lines.Length : lines.Length - 1;
            char[] separators = new char[] { ' ', '\t' };
            // lineCount leaves out the last line unless the text ends with a newline; for empty
            // text it is -1 and nothing is read.
            for (int i = 0; i < lineCount; i++)
            {
                string[] tokens = lines[i].Split(separators, StringSplitOptions.RemoveEmptyEntries);
                // Lines with another token count are skipped without parsing; a header line that
                // happens to match the count is caught by the parsing below.
                if (tokens.Length != numberOfIntegers + numberOfDoubles) continue;
                //
                double[] row = new double[tokens.Length];
                bool valid = true;
                // Stops at the first token that fails to parse, and the whole line is then
                // dropped.
                for (int j = 0; j < tokens.Length && valid; j++)
                {
                    if (j < numberOfIntegers)
                    {
                        // NumberStyles.Integer rejects a decimal point or exponent, so a line with
                        // "2.0" in an integer column is dropped; accepted integers are stored
                        // exactly in the double row.
                        valid = int.TryParse(tokens[j], NumberStyles.Integer, CultureInfo.InvariantCulture, out int value);
                        row[j] = value;
                    }
                    else valid = double.TryParse(tokens[j], NumberStyles.Float, CultureInfo.InvariantCulture, out row[j]);
                }
                if (valid) rows.Add(row);
            }
            return rows;
        }

        public static double[] GetColumn(List<double[]> rows, int column)
        {
            return rows.Select(row => row[column]).ToArray();
        }

        public static int[] GetIntColumn(List<double[]> rows, int column)
        {
            // The cast is exact for the columns ReadRows parsed as integers, since every int fits
            // a double.
            return rows.Select(row => (int)row[column]).ToArray();
        }
    }
}
