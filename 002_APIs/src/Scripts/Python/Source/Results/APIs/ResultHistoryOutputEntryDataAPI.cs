/*
 * An immutable holder for one entry's time series, made by the data service. The constructor
 * converts both arrays once through NumPyConverter, and every property returns those stored
 * objects without converting again.
 */
#pragma warning disable CS1591
//
// Copies of the time and result values for one selected history entry.
//


namespace APIs.Python
{
    public class ResultHistoryOutputEntryDataAPI : BaseAPI
    {
        readonly int _count;
        readonly string _entryName;
        readonly string _unit;
        readonly object _time;
        readonly object _values;

        [PythonAPI("The selected history entry name.", Returns = "str")]
        public string entry_name => _entryName;

        [PythonAPI("History time values for this entry.", Returns = "numpy.ndarray or NumericArray")]
        public object time => _time;

        [PythonAPI("History result values for this entry.", Returns = "numpy.ndarray or NumericArray")]
        public object values => _values;

        [PythonAPI("The result unit abbreviation.", Returns = "str")]
        public string unit => _unit;

        [PythonAPI("The number of time values.", Returns = "int")]
        public int count => _count;

        internal ResultHistoryOutputEntryDataAPI(string entryName, double[] time, double[] values, string unit)
        {
            // The count comes only from the time array and is 0 when time is null. The length of
            // values is not compared with it.
            _count = time != null ? time.Length : 0;
            _entryName = entryName;
            _unit = unit;
            // Converted once here, so repeated reads of time or values return the same Python
            // object.
            _time = NumPyConverter.ToPythonArray(time);
            _values = NumPyConverter.ToPythonArray(values);
        }

        public override string ToString() => "HistoryEntryData(entry_name=" + StringListAPI.ToDisplayString(_entryName) + ", count=" + _count + ", unit=" + StringListAPI.ToDisplayString(_unit) + ")";
    }
}
