/*
 * Presents one step increment of a result to Python, identified by result name, step ID and
 * increment ID. Its time is read from ResultDataService on each access. The FieldsAPI handle is
 * built once in the constructor and shares the same keys and service.
 */
using System.Linq;
using CaeResults;

namespace APIs.Python
{
	public class ResultIncrementAPI : BaseAPI
    {
        private readonly string _resultName;
        private readonly int _stepId;
        private readonly int _incrementId;
        private readonly ResultDataService _dataService;
        private readonly FieldsAPI _fields;

        [PythonAPI("The result increment ID.", Returns = "int")]
        public int id => _incrementId;

        /// <summary>
        /// Not cached: every read, including the one inside ToString, is a service call.
        /// </summary>
        [PythonAPI("The stored result time for this increment. An increment of a frequency or complex frequency step is " +
            "a mode, numbered from 1, and stores its frequency; one of a buckling step stores its buckling factor.",
            Returns = "float")]
        public float step_time => _dataService.GetIncrementTime(_resultName, _stepId, _incrementId);

        [PythonAPI("Fields available for this increment.", Returns = "Fields")]
		public FieldsAPI fields => _fields;

        internal ResultIncrementAPI(string resultName, int stepId, int incrementId, ResultDataService dataService)
		{
			_resultName = resultName;
			_stepId = stepId;
			_incrementId = incrementId;
            _dataService = dataService;
			_fields = new FieldsAPI(_resultName, _stepId, _incrementId, _dataService);
		}

		public override string ToString()
        {
            return "Increment(id=" + _incrementId + ", step_time=" + step_time + ")";
        }
    }
}
