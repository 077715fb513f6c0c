/*
 * Exposes to Python history outputs given as a table of rows, each holding an X value and then one
 * value per Y column. The draft keeps the rows and column names and, when `CreateHistoryOutput` is
 * called, copies them into a `ResultHistoryOutputFromTable`. The opened view looks up the stored
 * output by name on every read. Both turn the jagged rows into a rectangular array for NumPy:
 * width is the Y-column count plus one, and missing cells are left at zero.
 */
using CaeResults;

namespace APIs.Python
{
    /// <summary>
    /// The Python API for a history output read from a user-supplied table.
    /// </summary>
    public class ResultHistoryOutputFromTableDraftAPI : ResultHistoryOutputDraftAPI
    {
        /// <summary>
        /// The rows are jagged, and nothing here forces each row to have Y-column-count-plus-one
        /// entries.
        /// </summary>
        private readonly double[][] _dataPoints;
        private readonly string[] _yColumnNames;
        /// <summary>
        /// Both units stay settable until creation, because `CreateHistoryOutput` reads them when
        /// it runs.
        /// </summary>
        private string _xAxisUnit;
        private string _yAxisUnit;

        [PythonAPI("The table rows, each holding the X value followed by one value per Y column.", Returns = "numpy.ndarray or NumericArray")]
        public object data_points { get { return NumPyConverter.ToPythonArray(GetRectangularDataPoints()); } }

        [PythonAPI("The Y-column names.", Returns = "StringList")]
        public StringListAPI y_column_names { get { return new StringListAPI(_yColumnNames); } }

        [PythonAPI("The number of Y columns in the table.", Returns = "int")]
        public int number_of_y_columns { get { return _yColumnNames.Length; } }

        [PythonAPI("The user-defined X-axis unit.", Returns = "str")]
        public string x_axis_unit { get { return _xAxisUnit; } set { _xAxisUnit = value; } }

        [PythonAPI("The user-defined unit shared by all Y columns.", Returns = "str")]
        public string y_axis_unit { get { return _yAxisUnit; } set { _yAxisUnit = value; } }

        internal ResultHistoryOutputFromTableDraftAPI(string name, double[][] dataPoints, string[] yColumnNames,
            string xAxisUnit, string yAxisUnit) : base(name, null)
        {
            _dataPoints = dataPoints;
            _yColumnNames = yColumnNames;
            _xAxisUnit = xAxisUnit;
            _yAxisUnit = yAxisUnit;
        }

        protected override ResultHistoryOutput CreateHistoryOutput()
        {
            // The Y-column count is derived from the number of names, not from the row widths. The
            // rows are copied through `CloneDataPoints`, so later changes to the draft's row
            // arrays do not reach the created output.
            return new ResultHistoryOutputFromTable(name)
            {
                NumberOfYColumns = _yColumnNames.Length,
                DataPoints = CloneDataPoints(),
                YColumnNames = _yColumnNames,
                XAxisUnit = _xAxisUnit,
                YAxisUnit = _yAxisUnit
            };
        }

        protected override string GetRequiredTarget() { return null; }

        private double[][] CloneDataPoints()
        {
            // Each row is cloned into a new outer array. Because rows hold only doubles, the
            // result shares no arrays with `_dataPoints`.
            double[][] dataPoints = new double[_dataPoints.Length][];
            for (int i = 0; i < _dataPoints.Length; i++) dataPoints[i] = (double[])_dataPoints[i].Clone();
            return dataPoints;
        }

        private double[,] GetRectangularDataPoints()
        {
            // The extra column holds X. Shorter rows leave their tail at zero; for example, with
            // two Y columns the row {0.0, 5.0} becomes {0.0, 5.0, 0.0}.
            double[,] dataPoints = new double[_dataPoints.Length, _yColumnNames.Length + 1];
            for (int row = 0; row < _dataPoints.Length; row++)
            {
                for (int column = 0; column < _dataPoints[row].Length; column++) dataPoints[row, column] = _dataPoints[row][column];
            }
            return dataPoints;
        }

        public override string ToString()
        {
            return "HistoryOutputFromTableDraft(name=" + StringListAPI.ToDisplayString(name) + ", rows=" + _dataPoints.Length
                + ", y_columns=" + _yColumnNames.Length + ")";
        }
    }

    /// <summary>
    /// The Python API for an opened history output read from a user-supplied table.
    /// </summary>
    public class ResultHistoryOutputFromTableAPI : ResultHistoryOutputAPI
    {
        [PythonAPI("The table rows, each holding the X value followed by one value per Y column.", Returns = "numpy.ndarray or NumericArray")]
        public object data_points { get { return NumPyConverter.ToPythonArray(GetRectangularDataPoints()); } }

        [PythonAPI("The Y-column names.", Returns = "StringList")]
        public StringListAPI y_column_names { get { return new StringListAPI(GetYColumnNames()); } }

        [PythonAPI("The number of Y columns in the table.", Returns = "int")]
        public int number_of_y_columns { get { return ResolveFromTable().NumberOfYColumns; } }

        [PythonAPI("The user-defined X-axis unit.", Returns = "str")]
        public string x_axis_unit { get { return ResolveFromTable().XAxisUnit; } }

        [PythonAPI("The user-defined unit shared by all Y columns.", Returns = "str")]
        public string y_axis_unit { get { return ResolveFromTable().YAxisUnit; } }

        internal ResultHistoryOutputFromTableAPI(string resultName, string historyOutputName,
            ResultHistoryOutputDataService resultHistoryService) : base(resultName, historyOutputName, resultHistoryService) { }

        private ResultHistoryOutputFromTable ResolveFromTable()
        {
            ResultHistoryOutputFromTable historyOutput = Resolve() as ResultHistoryOutputFromTable;
            if (historyOutput == null) throw new PythonAPIException("The history output '" + _historyOutputName + "' is not a From Table history output.");
            return historyOutput;
        }

        private string[] GetYColumnNames()
        {
            ResultHistoryOutputFromTable historyOutput = ResolveFromTable();
            string[] yColumnNames = new string[historyOutput.NumberOfYColumns];
            // The names are built by index through `GetYColumnName`, using `NumberOfYColumns` as
            // the count.
            for (int i = 0; i < yColumnNames.Length; i++) yColumnNames[i] = historyOutput.GetYColumnName(i);
            return yColumnNames;
        }

        private double[,] GetRectangularDataPoints()
        {
            ResultHistoryOutputFromTable historyOutput = ResolveFromTable();
            // A null `DataPoints` is treated as an empty table, which gives a zero-row array of
            // the full width.
            double[][] dataPoints = historyOutput.DataPoints ?? new double[0][];
            double[,] values = new double[dataPoints.Length, historyOutput.NumberOfYColumns + 1];
            for (int row = 0; row < dataPoints.Length; row++)
            {
                // A null row is skipped, so its row in the result stays all zeros.
                if (dataPoints[row] == null) continue;
                // The copy width is the smaller of the row length and the array width: long rows
                // are cut off and short ones padded with zeros. For example, with one Y column the
                // width is 2, and the row {1, 2, 3} copies as {1, 2}.
                int columnCount = dataPoints[row].Length < values.GetLength(1) ? dataPoints[row].Length : values.GetLength(1);
                for (int column = 0; column < columnCount; column++) values[row, column] = dataPoints[row][column];
            }
            return values;
        }

        public override string ToString()
        {
            ResultHistoryOutputFromTable historyOutput = ResolveFromTable();
            // A table with null `DataPoints` is reported as having 0 rows rather than failing.
            int rows = historyOutput.DataPoints != null ? historyOutput.DataPoints.Length : 0;
            return "HistoryOutputFromTable(name=" + StringListAPI.ToDisplayString(_historyOutputName)
                + ", rows=" + rows + ", y_columns=" + historyOutput.NumberOfYColumns + ")";
        }
    }
}
