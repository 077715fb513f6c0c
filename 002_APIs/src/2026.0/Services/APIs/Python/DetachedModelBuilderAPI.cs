/*
 * Converts a Python argument into a jagged table of doubles. It raises a PythonAPIException unless
 * the value is not None, has at least one row, and every row holds exactly columnCount values, so
 * callers can index any cell without more checks.
 */
using CaeGlobals;
using CaeMesh;
using CaeModel;

namespace APIs.Python {
    internal static class PythonTableConverter {
        public static double[][] ToTable(object value, string argumentName, int columnCount) {
            if (value == null) {
                throw new PythonAPIException("The argument '" + argumentName + "' must not be None.");
            }
            double[][] table =
                PythonDoubleListConverter.ToDoubleArray2D(value, argumentName);
            if (table == null || table.Length == 0) {
                throw new PythonAPIException("The argument '" + argumentName +
                    "' must contain at least one row.");
            }
            // A null row is rejected with the same message as a row of the wrong width.
            foreach (double[] row in table) {
                if (row == null || row.Length != columnCount) {
                    throw new PythonAPIException("Every row of the argument '" +
                        argumentName + "' must contain " + columnCount + " values.");
                }
            }
            return table;
        }
    }
}
