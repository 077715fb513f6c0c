/*
 * The draft passes a null region to the base, so CreateBase skips all region handling and its null
 * target is never used. The draft fixes the name and equation at creation and keeps only the unit
 * settable. The bound API reads the equation and unit from the resolved model output on every
 * access, so it reflects the model as it is at that moment.
 */
#pragma warning disable CS1591
//
// Python APIs for an equation history output: the deferred draft and the bound model
// state. One component, fixed, so only the unit is settable.
//

using CaeResults;

namespace APIs.Python
{
    public class ResultHistoryOutputFromEquationDraftAPI : ResultHistoryOutputDraftAPI
    {
        readonly string _equation;
        string _unit;

        [PythonAPI("The history output equation.", Returns = "str")]
        public string equation => _equation;

        [PythonAPI("The user-defined result unit.", Returns = "str")]
        public string unit
        {
            get { return _unit; }
            // No check is made on the unit; whatever is set is passed to the output as is.
            set { _unit = value; }
        }

        internal ResultHistoryOutputFromEquationDraftAPI(string name, string equation, string unit)
            : base(name, null)
        {
            _equation = equation;
            _unit = unit;
        }

        protected override CaeResults.ResultHistoryOutput CreateHistoryOutput()
        {
            // The name comes from the base draft, and the unit is applied after construction.
            return new ResultHistoryOutputFromEquation(name, _equation) { Unit = _unit };
        }

        protected override string GetRequiredTarget()
        {
            // The region is always null for this draft, so this target is never passed to
            // selection compilation.
            return null;
        }

        public override string ToString() => "HistoryOutputFromEquationDraft(name=" + StringListAPI.ToDisplayString(name) + ", equation=" + StringListAPI.ToDisplayString(_equation) + ")";
    }

    public class ResultHistoryOutputFromEquationAPI : ResultHistoryOutputAPI
    {
        [PythonAPI("The history output equation.", Returns = "str")]
        public string equation => ResolveFromEquation().Equation;

        [PythonAPI("The user-defined result unit.", Returns = "str")]
        public string unit => ResolveFromEquation().Unit;

        /// <summary>
        /// A static name on the model type, read without Resolve, so it answers even when this
        /// output is not an equation output.
        /// </summary>
        [PythonAPI("The generated component name.", Returns = "str")]
        public string component_name => ResultHistoryOutputFromEquation.ComponentName;

        internal ResultHistoryOutputFromEquationAPI(string resultName, string historyOutputName, ResultHistoryOutputDataService resultHistoryService)
            : base(resultName, historyOutputName, resultHistoryService)
        {
        }

        ResultHistoryOutputFromEquation ResolveFromEquation()
        {
            // Any resolved output that is not an equation output raises with this output's name
            // rather than returning wrong fields.
            ResultHistoryOutputFromEquation fromEquation = Resolve() as ResultHistoryOutputFromEquation;
            if (fromEquation == null)
            {
                throw new PythonAPIException("The history output '" + _historyOutputName + "' is not an equation history output.");
            }
            return fromEquation;
        }

        public override string ToString()
        {
            // Resolves once and reads both fields from that one object.
            ResultHistoryOutputFromEquation fromEquation = ResolveFromEquation();
            return "HistoryOutputFromEquation(name=" + StringListAPI.ToDisplayString(_historyOutputName) + ", equation=" + StringListAPI.ToDisplayString(fromEquation.Equation) + ", unit=" + StringListAPI.ToDisplayString(fromEquation.Unit) + ")";
        }
    }
}
