/*
 * Exposes a loaded result to Python as a tree of small objects: the result, its steps and
 * increments, plus the mesh and output collections. Each object keeps only the result name, the
 * IDs it stands for and the shared services. It asks ResultResolver for the FeResults by name on
 * every call, so counts and IDs are read afresh each time. Python indexing with [] goes by step or
 * increment ID. The .NET IReadOnlyList indexer goes by position and maps it to an ID through
 * GetIdAt.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CaeResults;

namespace APIs.Python
{
    /// <summary>
    /// One loaded result: its mesh, its steps and increments, and its user-defined field and history outputs.
    /// </summary>
    public class ResultAPI : BaseAPI
    {
        #region Fields

        private readonly ResultResolver _resolver;
        private readonly string _name;
        private readonly MeshAPI _mesh;
        private readonly ResultStepsAPI _steps;
        private readonly ResultFieldOutputsAPI _fieldOutputs;
        private readonly ResultHistoryOutputsAPI _historyOutputs;

        #endregion

        #region Properties

        [PythonAPI("The loaded path name of the result.", Returns = "str")]
        public string name => _name;

        [PythonAPI("The mesh of the result.", Returns = "Mesh")]
        public MeshAPI mesh => _mesh;

        [PythonAPI("The steps of the result, by their result step IDs.", Returns = "ResultSteps")]
        public ResultStepsAPI steps => _steps;

        [PythonAPI("User-defined field outputs of the result.", Returns = "FieldOutputs")]
        public ResultFieldOutputsAPI field_outputs => _fieldOutputs;

        [PythonAPI("Result history outputs of the result.", Returns = "HistoryOutputs")]
        public ResultHistoryOutputsAPI history_outputs => _historyOutputs;

        #endregion

        #region Constructors

        internal ResultAPI(ResultResolver resolver, string name, ResultFieldOutputService resultFieldOutputService,
                           ResultHistoryOutputService resultHistoryOutputService, SelectionService selectionService,
                           IPythonCommandGateway commandGateway)
        {
            _resolver = resolver;
            _name = name;
            // The mesh, the steps and the history outputs each get their own data service built on
            // the same resolver, so all of them look the result up by the same name.
            _mesh = new MeshAPI(name, new MeshDataService(resolver), selectionService, commandGateway, resolver);
            _steps = new ResultStepsAPI(name, resolver, new ResultDataService(resolver));
            _fieldOutputs = new ResultFieldOutputsAPI(name, resultFieldOutputService);
            _historyOutputs = new ResultHistoryOutputsAPI(name, new ResultHistoryOutputDataService(resolver),
                                                          resultHistoryOutputService);
        }

        #endregion

        #region Methods

        public override string ToString()
        {
            return "Result(name=" + StringListAPI.ToDisplayString(_name) + ")";
        }

        #endregion
    }

    /// <summary>
    /// The steps of a result, indexed by their result step IDs.
    /// </summary>
    public class ResultStepsAPI : BaseAPI, IReadOnlyList<ResultStepAPI>
    {
        #region Fields

        private readonly string _resultName;
        private readonly ResultResolver _resolver;
        private readonly ResultDataService _dataService;

        #endregion

        #region Constructors

        internal ResultStepsAPI(string resultName, ResultResolver resolver, ResultDataService dataService)
        {
            _resultName = resultName;
            _resolver = resolver;
            _dataService = dataService;
        }

        #endregion

        #region Methods

        public int __len__()
        {
            return GetIds().Length;
        }

        public int Count => __len__();

        /// <summary>
        /// Positional access for .NET callers: the position is turned into an ID, which is then
        /// looked up as an ID. Example: IDs [1, 2, 5] with index 2 or -1 give step 5.
        /// </summary>
        ResultStepAPI IReadOnlyList<ResultStepAPI>.this[int index] => this[GetIdAt(GetIds(), index)];

        public IEnumerator<ResultStepAPI> GetEnumerator()
        {
            // GetIds runs once when enumeration starts, and a new ResultStepAPI is made for each
            // ID.
            return GetIds().Select(stepId => new ResultStepAPI(_resultName, stepId, _resolver, _dataService)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// This indexer takes a step ID, not a position, unlike the explicit interface indexer
        /// above.
        /// </summary>
        public ResultStepAPI this[int stepId] => __getitem__(stepId);

        public ResultStepAPI __getitem__(object step_id)
        {
            int stepId = PythonValueConverter.ToInt(step_id, "step_id");
            // Example: IDs [1, 2, 5] accept 5 but reject 3 and 0, since positions are not used
            // here.
            if (!GetIds().Contains(stepId))
                throw new PythonAPIException("The step " + stepId + " does not exist in the result '" + _resultName + "'.");
            return new ResultStepAPI(_resultName, stepId, _resolver, _dataService);
        }

        [PythonAPI("Returns the result step IDs in ascending order.", Returns = "IntList")]
        public IntListAPI get_ids()
        {
            return new IntListAPI(GetIds());
        }

        [PythonAPI("Returns the last step of the result.", Returns = "ResultStep")]
        public ResultStepAPI last()
        {
            int[] ids = GetIds();
            if (ids.Length == 0)
                throw new PythonAPIException("The result '" + _resultName + "' has no steps.");
            // Takes the final element of the array returned by GetAllStepIds.
            return new ResultStepAPI(_resultName, ids[ids.Length - 1], _resolver, _dataService);
        }

        private int[] GetIds()
        {
            return _resolver.ResolveResult(_resultName).GetAllStepIds();
        }

        // The ID at the position in the IDs, counted from the end when negative
        internal static int GetIdAt(int[] ids, int index)
        {
            // Example with IDs [1, 2, 5]: index -1 gives i = 2 and step 5, while index 3 or -4
            // falls outside 0 to 2 and throws.
            int i = index < 0 ? ids.Length + index : index;
            if (i < 0 || i >= ids.Length)
                throw new PythonAPIException("The index " + index + " is out of range.");
            return ids[i];
        }

        public override string ToString()
        {
            return "ResultSteps(ids=" + get_ids().ToString() + ")";
        }

        #endregion
    }

    /// <summary>
    /// One step of a result and its increments.
    /// </summary>
    public class ResultStepAPI : BaseAPI
    {
        #region Fields

        private readonly string _resultName;
        private readonly int _stepId;
        private readonly ResultResolver _resolver;
        private readonly ResultDataService _dataService;

        #endregion

        #region Properties

        [PythonAPI("The result step ID.", Returns = "int")]
        public int id => _stepId;

        /// <summary>
        /// Each read builds a new ResultIncrementsAPI, which holds only these four values.
        /// </summary>
        [PythonAPI("The increments of the step, indexed by their increment IDs.", Returns = "ResultIncrements")]
        public ResultIncrementsAPI increments => new ResultIncrementsAPI(_resultName, _stepId, _resolver, _dataService);

        #endregion

        #region Constructors

        internal ResultStepAPI(string resultName, int stepId, ResultResolver resolver, ResultDataService dataService)
        {
            _resultName = resultName;
            _stepId = stepId;
            _resolver = resolver;
            _dataService = dataService;
        }

        #endregion

        #region Methods

        public override string ToString()
        {
            return "ResultStep(id=" + _stepId + ")";
        }

        #endregion
    }

    /// <summary>
    /// The increments of one step of a result, indexed by their increment IDs.
    /// </summary>
    public class ResultIncrementsAPI : BaseAPI, IReadOnlyList<ResultIncrementAPI>
    {
        #region Fields

        private readonly string _resultName;
        private readonly int _stepId;
        private readonly ResultResolver _resolver;
        private readonly ResultDataService _dataService;

        #endregion

        #region Constructors

        internal ResultIncrementsAPI(string resultName, int stepId, ResultResolver resolver, ResultDataService dataService)
        {
            _resultName = resultName;
            _stepId = stepId;
            _resolver = resolver;
            _dataService = dataService;
        }

        #endregion

        #region Methods

        public int __len__()
        {
            return GetIds().Length;
        }

        public int Count => __len__();

        /// <summary>
        /// Uses the same position-to-ID mapping as for steps, through ResultStepsAPI.GetIdAt.
        /// </summary>
        ResultIncrementAPI IReadOnlyList<ResultIncrementAPI>.this[int index] => this[ResultStepsAPI.GetIdAt(GetIds(), index)];

        public IEnumerator<ResultIncrementAPI> GetEnumerator()
        {
            // Increment objects are given the data service but not the resolver.
            return GetIds().Select(incrementId => new ResultIncrementAPI(_resultName, _stepId, incrementId, _dataService))
                           .GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public ResultIncrementAPI this[int incrementId] => __getitem__(incrementId);

        public ResultIncrementAPI __getitem__(object increment_id)
        {
            int incrementId = PythonValueConverter.ToInt(increment_id, "increment_id");
            // The IDs are those of this step only, so an increment ID that exists only in another
            // step is rejected.
            if (!GetIds().Contains(incrementId))
                throw new PythonAPIException("The increment " + incrementId + " does not exist in step " + _stepId + ".");
            return new ResultIncrementAPI(_resultName, _stepId, incrementId, _dataService);
        }

        [PythonAPI("Returns the increment IDs of the step in ascending order.", Returns = "IntList")]
        public IntListAPI get_ids()
        {
            return new IntListAPI(GetIds());
        }

        [PythonAPI("Returns the last increment of the step.", Returns = "Increment")]
        public ResultIncrementAPI last()
        {
            int[] ids = GetIds();
            if (ids.Length == 0)
                throw new PythonAPIException("The step " + _stepId + " has no increments.");
            // Takes the final element of this step's increment IDs, as ResultStepsAPI.last does
            // for steps.
            return new ResultIncrementAPI(_resultName, _stepId, ids[ids.Length - 1], _dataService);
        }

        private int[] GetIds()
        {
            return _resolver.ResolveResult(_resultName).GetStepIncrementIds(_stepId);
        }

        public override string ToString()
        {
            return "ResultIncrements(step=" + _stepId + ", ids=" + get_ids().ToString() + ")";
        }

        #endregion
    }
}
