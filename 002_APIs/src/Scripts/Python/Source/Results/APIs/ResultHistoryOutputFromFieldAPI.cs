/*
 * The draft collects a field name, component names, a region and several options, each with a
 * default: Real, angle 0, all steps and increments, no harmonic and coordinates Off.
 * CreateHistoryOutput copies these onto a ResultHistoryOutputFromField, with -1 standing for a
 * None step or increment, and CreateBase then adds the region, compiled against "nodes", and the
 * filters. The draft setters only convert types and make no cross-checks between properties. The
 * bound API resolves the model output on every read, maps -1 back to None and hides the angle
 * unless the type is RealAtAngle.
 */
#pragma warning disable CS1591
//
// Python APIs for a From Field history output: the deferred draft and the bound model
// state.
//

using CaeGlobals;
using CaeResults;
using System;

namespace APIs.Python
{
    public class ResultHistoryOutputFromFieldDraftAPI : ResultHistoryOutputDraftAPI
    {
        readonly string _fieldName;
        /// <summary>
        /// Kept as given; component_names wraps it in a new StringListAPI on each read.
        /// </summary>
        readonly string[] _componentNames;
        CaeResults.ComplexResultTypeEnum _complexResultType;
        double _complexAngleDeg;
        int? _stepId;
        int? _incrementId;
        bool _harmonic;
        CaeResults.OutputNodeCoordinatesEnum _outputNodeCoordinates;

        [PythonAPI("The source result field name.", Returns = "str")]
        public string field_name => _fieldName;

        [PythonAPI("The selected field component names.", Returns = "StringList")]
        public StringListAPI component_names => new StringListAPI(_componentNames);

        [PythonAPI("The complex result representation: Real, Imaginary, Magnitude, Phase, RealAtAngle, Max, AngleAtMax, Min or AngleAtMin. A result without complex results takes only Real, checked when the draft is added.", Returns = "str")]
        public object complex_result_type
        {
            get { return _complexResultType.ToString(); }
            // The value is first turned into text and then parsed as an enum name, so a name
            // outside the enum fails in the converter.
            set { _complexResultType = PythonValueConverter.ToEnum<CaeResults.ComplexResultTypeEnum>(PythonValueConverter.ToText(value, "complex_result_type"), "complex_result_type"); }
        }

        [PythonAPI("The complex result angle in degrees, used only with complex_result_type RealAtAngle, so a nonzero angle is refused otherwise when the draft is added. It reads None when complex_result_type is not RealAtAngle, as the history output does, and None sets it to 0, the angle that is not used.", Returns = "float or None")]
        public object complex_angle_deg
        {
            // The stored angle is hidden but kept. If the angle is set to 30 and the type to Real,
            // this reads None, yet 30 is still passed to the output by CreateHistoryOutput.
            get { return _complexResultType == CaeResults.ComplexResultTypeEnum.RealAtAngle ? (double?)_complexAngleDeg : null; }
            // None is stored as 0.0, so the getter can never return a None that came from this
            // setter.
            set { _complexAngleDeg = value == null ? 0.0 : PythonValueConverter.ToFiniteDouble(value, "complex_angle_deg"); }
        }

        [PythonAPI("The result step ID, or None for all steps.", Returns = "int or None")]
        public object step_id
        {
            get { return _stepId; }
            // None is kept as null here and becomes -1 only when the output is built.
            set { _stepId = value == null ? (int?)null : PythonValueConverter.ToInt(value, "step_id"); }
        }

        [PythonAPI("The result increment ID, or None for all increments.", Returns = "int or None")]
        public object increment_id
        {
            get { return _incrementId; }
            set { _incrementId = value == null ? (int?)null : PythonValueConverter.ToInt(value, "increment_id"); }
        }

        [PythonAPI("Whether harmonic oscillations are included. True is taken only for complex results with complex_result_type Real and a single step_id and increment_id, checked when the draft is added.", Returns = "bool")]
        public object harmonic
        {
            get { return _harmonic; }
            // Only the bool conversion happens here; the conditions in the description are not
            // tested by this setter.
            set { _harmonic = PythonValueConverter.ToBool(value, "harmonic"); }
        }

        [PythonAPI("Node coordinate output: Off, Undeformed or Deformed.", Returns = "str")]
        public object output_node_coordinates
        {
            get { return _outputNodeCoordinates.ToString(); }
            set { _outputNodeCoordinates = PythonValueConverter.ToEnum<CaeResults.OutputNodeCoordinatesEnum>(PythonValueConverter.ToText(value, "output_node_coordinates"), "output_node_coordinates"); }
        }

        internal ResultHistoryOutputFromFieldDraftAPI(string name, string fieldName, string[] componentNames, object region)
            : base(name, region)
        {
            // These defaults are what CreateHistoryOutput uses for any property the caller never
            // sets.
            _fieldName = fieldName;
            _componentNames = componentNames;
            _complexResultType = CaeResults.ComplexResultTypeEnum.Real;
            _complexAngleDeg = 0.0;
            _stepId = null;
            _incrementId = null;
            _harmonic = false;
            _outputNodeCoordinates = CaeResults.OutputNodeCoordinatesEnum.Off;
        }

        protected override CaeResults.ResultHistoryOutput CreateHistoryOutput()
        {
            // The region is created empty with type None, and CreateBase overwrites it when the
            // draft has a region. For the step, None gives StepId -1 and 2 gives StepId 2; the
            // increment follows the same mapping.
            return new ResultHistoryOutputFromField(name, String.Empty, RegionTypeEnum.None, _fieldName, _componentNames)
            {
                ComplexResultType = _complexResultType,
                ComplexAngleDeg = _complexAngleDeg,
                StepId = _stepId ?? -1,
                StepIncrementId = _incrementId ?? -1,
                Harmonic = _harmonic,
                OutputNodeCoordinates = _outputNodeCoordinates
            };
        }

        protected override string GetRequiredTarget()
        {
            // A selection region for this output is compiled to nodes.
            return "nodes";
        }

        /// <summary>
        /// Shows only the component count, so the component array must be non-null here.
        /// </summary>
        public override string ToString() => "HistoryOutputFromFieldDraft(name=" + StringListAPI.ToDisplayString(name) + ", field_name=" + StringListAPI.ToDisplayString(_fieldName) + ", components=" + _componentNames.Length + ")";
    }

    public class ResultHistoryOutputFromFieldAPI : ResultHistoryOutputAPI
    {
        [PythonAPI("The source result field name.", Returns = "str")]
        public string field_name => ResolveFromField().FieldName;

        [PythonAPI("The selected field component names.", Returns = "StringList")]
        public StringListAPI component_names => new StringListAPI(ResolveFromField().ComponentNames);

        [PythonAPI("The region type: Selection, NodeSetName or SurfaceName.", Returns = "str")]
        public string region_type => ResolveFromField().RegionType.ToString();

        [PythonAPI("The region name, or None when the region is a selection.", Returns = "str or None")]
        public string region_name => ResultHistoryOutputAPI.FormatRegionName(ResolveFromField());

        [PythonAPI("The complex result representation: Real, Imaginary, Magnitude, Phase, RealAtAngle, Max, AngleAtMax, Min or AngleAtMin.", Returns = "str")]
        public string complex_result_type => ResolveFromField().ComplexResultType.ToString();

        [PythonAPI("The complex result angle in degrees, or None when complex_result_type is not RealAtAngle, the only type that uses it.", Returns = "float or None")]
        public double? complex_angle_deg
        {
            get
            {
                ResultHistoryOutputFromField fromField = ResolveFromField();
                // Mirrors the draft getter: an angle stored for any other type reads as None.
                return fromField.ComplexResultType == CaeResults.ComplexResultTypeEnum.RealAtAngle ? (double?)fromField.ComplexAngleDeg : null;
            }
        }

        [PythonAPI("The result step ID, or None when all steps are used.", Returns = "int or None")]
        public int? step_id
        {
            get
            {
                // Only -1 maps to None; any other value, including 0, is returned as is. A StepId
                // of 3 reads 3, and -1 reads None.
                int stepId = ResolveFromField().StepId;
                return stepId != -1 ? (int?)stepId : null;
            }
        }

        [PythonAPI("The result increment ID, or None when all increments are used.", Returns = "int or None")]
        public int? increment_id
        {
            get
            {
                // Uses the same -1 sentinel as step_id.
                int stepIncrementId = ResolveFromField().StepIncrementId;
                return stepIncrementId != -1 ? (int?)stepIncrementId : null;
            }
        }

        [PythonAPI("Whether harmonic oscillations are included.", Returns = "bool")]
        public bool harmonic => ResolveFromField().Harmonic;

        [PythonAPI("Node coordinate output: Off, Undeformed or Deformed.", Returns = "str")]
        public string output_node_coordinates => ResolveFromField().OutputNodeCoordinates.ToString();

        internal ResultHistoryOutputFromFieldAPI(string resultName, string historyOutputName, ResultHistoryOutputDataService resultHistoryService)
            : base(resultName, historyOutputName, resultHistoryService)
        {
        }

        ResultHistoryOutputFromField ResolveFromField()
        {
            // Called by every property, so each read resolves the model output again; ToString
            // resolves once and reuses the result.
            ResultHistoryOutputFromField fromField = Resolve() as ResultHistoryOutputFromField;
            if (fromField == null)
            {
                throw new PythonAPIException("The history output '" + _historyOutputName + "' is not a From Field history output.");
            }
            return fromField;
        }

        public override string ToString()
        {
            ResultHistoryOutputFromField fromField = ResolveFromField();
            // Reports the component count rather than the names.
            return "HistoryOutputFromField(name=" + StringListAPI.ToDisplayString(_historyOutputName) + ", field_name=" + StringListAPI.ToDisplayString(fromField.FieldName) + ", components=" + fromField.ComponentNames.Length + ")";
        }
    }
}
