/*
 * Holds a snapshot of history data for Python. Time, values, unit and entry names are fixed at
 * construction and never re-read. The raw arrays are converted once with NumPyConverter, so the
 * properties return the same converted objects on every access.
 */
namespace APIs.Python {
    public class ResultHistoryOutputComponentDataAPI : BaseAPI {
        private readonly int _count;
        private readonly string _unit;
        private readonly object _time;
        private readonly object _values;
        private readonly StringListAPI _entryNames;

        [PythonAPI("History time values.", Returns="numpy.ndarray or NumericArray")]
        public object time {
            get { return _time; }
        }

        [PythonAPI("History result values. Multiple entries are returned as a matrix with one column per entry.", Returns="numpy.ndarray or NumericArray")]
        public object values {
            get { return _values; }
        }

        [PythonAPI("The result unit abbreviation.", Returns="str")]
        public string unit {
            get { return _unit; }
        }

        [PythonAPI("The number of time values.", Returns="int")]
        public int count {
            get { return _count; }
        }

        [PythonAPI("The names corresponding to value columns or the single returned entry.", Returns="StringList")]
        public StringListAPI entry_names {
            get { return _entryNames; }
        }

        internal ResultHistoryOutputComponentDataAPI(double[] time, object values, string unit, string[] entryNames) {
            // Counted from the raw time array before conversion. A null array gives 0.
            _count = time == null ? 0 : time.Length;
            _unit = unit;
            _time = NumPyConverter.ToPythonArray(time);
            // values is a double[] for one entry or a double[,] with one column per entry,
            // depending on what the service built.
            _values = NumPyConverter.ToPythonArray(values);
            _entryNames = new StringListAPI(entryNames);
        }

        public override string ToString() {
            return "HistoryData(count=" + _count + ", entries=" + _entryNames.Count + ", unit='" + _unit + "')";
        }
    }
}
