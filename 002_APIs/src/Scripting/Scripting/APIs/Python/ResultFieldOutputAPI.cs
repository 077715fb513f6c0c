/*
 * Exposes result field outputs to Python in two forms: drafts, which hold the values for a new
 * field output and build a fresh CaeResults object on request, and wrappers, which hold a result
 * name, a field output name and a service and look the live object up again on every property
 * read. A draft's CreateBase first asks the subclass for the typed field output and then attaches
 * up to two filter stages built from ResultFieldOutputFilterAPI values. Wrappers call the
 * inherited Resolve and cast the result to their expected subtype, raising PythonAPIException on a
 * mismatch. Filter wrappers are immutable value holders that convert to and from
 * FieldResultFilter.
 */
using System;
using System.Collections.Generic;
using CaeResults;
using Python.Runtime;

namespace APIs.Python
{
    /// <summary>Python draft for creating a field output.</summary>
    public abstract class ResultFieldOutputDraftAPI : BaseAPI
    {
        /// <summary>
        /// Set once by the constructor; CreateFieldOutput overrides pass it on through the name
        /// property.
        /// </summary>
        readonly string _name;
        /// <summary>
        /// A null filter field means that stage is absent; CreateBase attaches only the stages that
        /// are non-null.
        /// </summary>
        ResultFieldOutputFilterAPI _filter1;
        ResultFieldOutputFilterAPI _filter2;

        [PythonAPI("The field output name.", Returns = "str")]
        public string name => _name;

        [PythonAPI("The optional first field-output filter.",
            Returns = "FieldOutputFilter or None")]
        public object filter1
        {
            get => _filter1;
            // The Python value goes through PythonValueConverter.ToApiObject and is stored as a
            // typed wrapper, so the getter returns that wrapper. The argument name is passed to
            // the converter along with the value.
            set => _filter1 = PythonValueConverter.ToApiObject<ResultFieldOutputFilterAPI>(
                value,
                "filter1",
                true);
        }

        [PythonAPI("The optional second field-output filter.",
            Returns = "FieldOutputFilter or None")]
        public object filter2
        {
            get => _filter2;
            // Whatever is stored here is checked only at CreateBase time, so setting filter2 first
            // and filter1 later is allowed.
            set => _filter2 = PythonValueConverter.ToApiObject<ResultFieldOutputFilterAPI>(
                value,
                "filter2",
                true);
        }

        /// <summary>
        /// Protected, so drafts exist only as one of the typed subclasses below.
        /// </summary>
        protected ResultFieldOutputDraftAPI(string name)
        {
            _name = name;
        }

        /// <summary>
        /// Overrides return a new field output carrying the name and their own type-specific
        /// values; filters are not their concern because CreateBase attaches them afterwards.
        /// </summary>
        protected abstract ResultFieldOutput CreateFieldOutput();

        internal ResultFieldOutput CreateBase()
        {
            // The second stage is only valid on top of the first. For example, filter1 None with
            // filter2 Median throws here, before any field output is created.
            if (_filter1 == null && _filter2 != null)
            {
                throw new PythonAPIException(
                    "The draft filter2 cannot be used without filter1.");
            }
            // Each call builds a new object, so calling CreateBase twice yields two independent
            // field outputs.
            ResultFieldOutput fieldOutput = CreateFieldOutput();
            if (_filter1 != null)
            {
                // Filter wrappers also build a new FieldResultFilter per call, so created field
                // outputs do not share filter objects with each other.
                fieldOutput.Filter1 = _filter1.CreateBase();
            }
            if (_filter2 != null)
            {
                fieldOutput.Filter2 = _filter2.CreateBase();
            }
            return fieldOutput;
        }

        public override string ToString()
        {
            // Only the name is shown here; the typed subclasses override this with their own
            // fields.
            return "FieldOutputDraft(name=" +
                StringListAPI.ToDisplayString(_name) + ")";
        }
    }

    /// <summary>Python wrapper for an envelope field output in a results file.</summary>
    public class ResultFieldOutputEnvelopeAPI : ResultFieldOutputAPI
    {
        /// <summary>
        /// Reads go through ResolveEnvelope each time, so they reflect the current field output and
        /// throw if it is no longer an envelope.
        /// </summary>
        [PythonAPI("The source field name.", Returns = "str")]
        public string field_name => ResolveEnvelope().FieldName;

        [PythonAPI("The source field component name.", Returns = "str")]
        public string component_name => ResolveEnvelope().ComponentName;

        internal ResultFieldOutputEnvelopeAPI(string resultName,
                                              string fieldOutputName,
                                              ResultFieldOutputService service)
            : base(resultName, fieldOutputName, service)
        {
        }

        ResultFieldOutputEnvelope ResolveEnvelope()
        {
            // The as cast yields null both when Resolve returns null and when the object is
            // another field output kind, and both cases get the same error.
            ResultFieldOutputEnvelope envelope = Resolve() as ResultFieldOutputEnvelope;
            if (envelope == null)
            {
                throw new PythonAPIException(
                    "The field output '" + _fieldOutputName +
                    "' is not an envelope field output.");
            }
            return envelope;
        }

        public override string ToString()
        {
            // Resolving once here keeps the three values consistent. It also means printing a
            // wrapper whose target has changed kind throws instead of returning text.
            ResultFieldOutputEnvelope envelope = ResolveEnvelope();
            return "FieldOutputEnvelope(name=" +
                StringListAPI.ToDisplayString(_fieldOutputName) +
                ", field_name=" +
                StringListAPI.ToDisplayString(envelope.FieldName) +
                ", component_name=" +
                StringListAPI.ToDisplayString(envelope.ComponentName) + ")";
        }
    }

    /// <summary>Python draft for creating an envelope field output.</summary>
    public class ResultFieldOutputEnvelopeDraftAPI : ResultFieldOutputDraftAPI
    {
        /// <summary>
        /// Stored exactly as given; nothing here checks that the field or component exists.
        /// </summary>
        readonly string _fieldName;
        readonly string _componentName;

        [PythonAPI("The source field name.", Returns = "str")]
        public string field_name => _fieldName;

        [PythonAPI("The source field component name.", Returns = "str")]
        public string component_name => _componentName;

        internal ResultFieldOutputEnvelopeDraftAPI(string name,
                                                   string fieldName,
                                                   string componentName)
            : base(name)
        {
            _fieldName = fieldName;
            _componentName = componentName;
        }

        protected override ResultFieldOutput CreateFieldOutput()
        {
            // The field and component names given to the draft go straight into the new envelope.
            return new ResultFieldOutputEnvelope(
                name,
                _fieldName,
                _componentName);
        }

        public override string ToString()
        {
            return "FieldOutputEnvelopeDraft(name=" +
                StringListAPI.ToDisplayString(name) +
                ", field_name=" +
                StringListAPI.ToDisplayString(_fieldName) +
                ", component_name=" +
                StringListAPI.ToDisplayString(_componentName) + ")";
        }
    }

    /// <summary>Python wrapper for an equation field output in a results file.</summary>
    public class ResultFieldOutputEquationAPI : ResultFieldOutputAPI
    {
        /// <summary>
        /// Returned string comes from the resolved equation, so edits made elsewhere show up on the
        /// next read.
        /// </summary>
        [PythonAPI("The field equation. Field and component references are case-sensitive.",
            Returns = "str")]
        public string equation => ResolveEquation().Equation;

        [PythonAPI("The user-defined result unit.", Returns = "str")]
        public string unit => ResolveEquation().Unit;

        /// <summary>
        /// Reads a static member without resolving, so this property never throws the type-mismatch
        /// error the other two can raise.
        /// </summary>
        [PythonAPI("The generated component name.", Returns = "str")]
        public string component_name => ResultFieldOutputEquation.ComponentName;

        internal ResultFieldOutputEquationAPI(string resultName,
                                              string fieldOutputName,
                                              ResultFieldOutputService service)
            : base(resultName, fieldOutputName, service)
        {
        }

        ResultFieldOutputEquation ResolveEquation()
        {
            ResultFieldOutputEquation equation = Resolve() as ResultFieldOutputEquation;
            if (equation == null)
            {
                throw new PythonAPIException(
                    "The field output '" + _fieldOutputName +
                    "' is not an equation field output.");
            }
            return equation;
        }

        public override string ToString()
        {
            // The component name is left out of the text because it is the same static value for
            // every equation output.
            ResultFieldOutputEquation equation = ResolveEquation();
            return "FieldOutputEquation(name=" +
                StringListAPI.ToDisplayString(_fieldOutputName) +
                ", equation=" +
                StringListAPI.ToDisplayString(equation.Equation) +
                ", unit=" +
                StringListAPI.ToDisplayString(equation.Unit) + ")";
        }
    }

    /// <summary>Python draft for creating an equation field output.</summary>
    public class ResultFieldOutputEquationDraftAPI : ResultFieldOutputDraftAPI
    {
        readonly string _equation;
        readonly string _unit;

        [PythonAPI("The field equation. Field and component references are case-sensitive.",
            Returns = "str")]
        public string equation => _equation;

        [PythonAPI("The user-defined result unit.", Returns = "str")]
        public string unit => _unit;

        /// <summary>
        /// Uses the same static name as the wrapper, so a draft and the field output it creates
        /// report the same component name.
        /// </summary>
        [PythonAPI("The generated component name.", Returns = "str")]
        public string component_name => ResultFieldOutputEquation.ComponentName;

        internal ResultFieldOutputEquationDraftAPI(string name, string equation, string unit)
            : base(name)
        {
            _equation = equation;
            _unit = unit;
        }

        protected override ResultFieldOutput CreateFieldOutput()
        {
            // The unit is set by the object initializer right after construction. The equation
            // string is passed through unchanged.
            return new ResultFieldOutputEquation(name, _equation)
            {
                Unit = _unit
            };
        }

        public override string ToString()
        {
            return "FieldOutputEquationDraft(name=" +
                StringListAPI.ToDisplayString(name) +
                ", equation=" +
                StringListAPI.ToDisplayString(_equation) +
                ", unit=" +
                StringListAPI.ToDisplayString(_unit) + ")";
        }
    }

    /// <summary>Python wrapper for a limit field output in a results file.</summary>
    public class ResultFieldOutputLimitAPI : ResultFieldOutputAPI
    {
        [PythonAPI("The source field name.", Returns = "str")]
        public string field_name => ResolveLimit().FieldName;

        [PythonAPI("The source field component name.", Returns = "str")]
        public string component_name => ResolveLimit().ComponentName;

        /// <summary>
        /// Returned as the enum member's name string.
        /// </summary>
        [PythonAPI("How limits are assigned: Parts, ElementSets or AllElements.",
            Returns = "str")]
        public string based_on => ResolveLimit().LimitPlotBasedOn.ToString();

        /// <summary>
        /// Each read builds a new dictionary, so a Python caller that edits the returned dict does
        /// not change the stored limit.
        /// </summary>
        [PythonAPI("Limit values keyed by part or element set name; the dict goes back into " +
                   "item_limits of add_limit.",
            Returns = "dict[str, float]")]
        public Dictionary<string, double> item_limits =>
            ToDictionary(ResolveLimit().ItemNameLimit);

        internal ResultFieldOutputLimitAPI(string resultName,
                                           string fieldOutputName,
                                           ResultFieldOutputService service)
            : base(resultName, fieldOutputName, service)
        {
        }

        /// <summary>
        /// A null input gives an empty dict, so Python always receives a dict. Entries are added in
        /// the source's iteration order.
        /// </summary>
        internal static Dictionary<string, double> ToDictionary(
            CaeGlobals.OrderedDictionary<string, double> itemLimits)
        {
            Dictionary<string, double> result = new Dictionary<string, double>();
            if (itemLimits == null)
            {
                return result;
            }
            foreach (KeyValuePair<string, double> item in itemLimits)
            {
                result.Add(item.Key, item.Value);
            }
            return result;
        }

        ResultFieldOutputLimit ResolveLimit()
        {
            ResultFieldOutputLimit limit = Resolve() as ResultFieldOutputLimit;
            if (limit == null)
            {
                throw new PythonAPIException(
                    "The field output '" + _fieldOutputName +
                    "' is not a limit field output.");
            }
            return limit;
        }

        public override string ToString()
        {
            ResultFieldOutputLimit limit = ResolveLimit();
            // based_on resolves the field output a second time. The items part shows only the
            // entry count, not the values: a limit with Parts and three parts prints items=3.
            return "FieldOutputLimit(name=" +
                StringListAPI.ToDisplayString(_fieldOutputName) +
                ", field_name=" +
                StringListAPI.ToDisplayString(limit.FieldName) +
                ", component_name=" +
                StringListAPI.ToDisplayString(limit.ComponentName) +
                ", based_on=" +
                StringListAPI.ToDisplayString(based_on) +
                ", items=" +
                limit.ItemNameLimit.Count +
                ")";
        }
    }

    /// <summary>Python draft for creating a limit field output.</summary>
    public class ResultFieldOutputLimitDraftAPI : ResultFieldOutputDraftAPI
    {
        readonly string _fieldName;
        readonly string _componentName;
        readonly LimitPlotBasedOnEnum _basedOn;
        /// <summary>
        /// Kept as passed in. item_limits tolerates null through ToDictionary, while
        /// CreateFieldOutput and ToString enumerate and count it directly and so expect a non-null
        /// dictionary.
        /// </summary>
        readonly CaeGlobals.OrderedDictionary<string, double> _itemLimits;

        [PythonAPI("The source field name.", Returns = "str")]
        public string field_name => _fieldName;

        [PythonAPI("The source field component name.", Returns = "str")]
        public string component_name => _componentName;

        [PythonAPI("How limits are assigned: Parts, ElementSets or AllElements.",
            Returns = "str")]
        public string based_on => _basedOn.ToString();

        [PythonAPI(
            "Limit values keyed by part, element set, or all-elements name; the dict goes back " +
            "into item_limits of add_limit.",
            Returns = "dict[str, float]")]
        public Dictionary<string, double> item_limits =>
            ResultFieldOutputLimitAPI.ToDictionary(_itemLimits);

        internal ResultFieldOutputLimitDraftAPI(string name,
                                                string fieldName,
                                                string componentName,
                                                LimitPlotBasedOnEnum basedOn,
                                                CaeGlobals.OrderedDictionary<string, double> itemLimits)
            : base(name)
        {
            _fieldName = fieldName;
            _componentName = componentName;
            _basedOn = basedOn;
            _itemLimits = itemLimits;
        }

        protected override ResultFieldOutput CreateFieldOutput()
        {
            // Built with name, field and component first, then given its basis and item limits.
            ResultFieldOutputLimit limit = new ResultFieldOutputLimit(
                name,
                _fieldName,
                _componentName);
            // The basis is set before the entries are added.
            limit.LimitPlotBasedOn = _basedOn;
            // Entries are added in the draft's order onto the new limit's own ItemNameLimit, so
            // later edits to that limit do not reach the draft's collection.
            foreach (KeyValuePair<string, double> item in _itemLimits)
            {
                limit.ItemNameLimit.Add(item.Key, item.Value);
            }
            return limit;
        }

        public override string ToString()
        {
            return "FieldOutputLimitDraft(name=" +
                StringListAPI.ToDisplayString(name) +
                ", field_name=" +
                StringListAPI.ToDisplayString(_fieldName) +
                ", component_name=" +
                StringListAPI.ToDisplayString(_componentName) +
                ", based_on=" +
                StringListAPI.ToDisplayString(based_on) +
                ", items=" +
                _itemLimits.Count +
                ")";
        }
    }

    /// <summary>Python wrapper for one optional field-output filter stage.</summary>
    public class ResultFieldOutputFilterAPI : BaseAPI
    {
        /// <summary>
        /// All four values are fixed at construction; a new wrapper must be assigned to change a
        /// draft's filter.
        /// </summary>
        readonly FieldResultFilterTypeEnum _type;
        readonly FieldResultFilterSourceTypeEnum _source;
        readonly int _layers;
        readonly int _iterations;

        /// <summary>
        /// Returned as the enum member's name string.
        /// </summary>
        [PythonAPI("The filter type: Median, Average or Smooth.", Returns = "str")]
        public string type => _type.ToString();

        [PythonAPI("The source nodes: AllNodes or SurfaceNodes.", Returns = "str")]
        public string source => _source.ToString();

        /// <summary>
        /// Copied into NumberOfNeighbouringLayers by CreateBase without any range check here.
        /// </summary>
        [PythonAPI("The number of neighbouring node layers.", Returns = "int")]
        public int number_of_layers => _layers;

        [PythonAPI("The number of filter iterations.", Returns = "int")]
        public int number_of_iterations => _iterations;

        internal ResultFieldOutputFilterAPI(FieldResultFilterTypeEnum type,
                                            FieldResultFilterSourceTypeEnum source,
                                            int layers,
                                            int iterations)
        {
            _type = type;
            _source = source;
            _layers = layers;
            _iterations = iterations;
        }

        /// <summary>
        /// Maps "no filter" to null in two ways. A missing FieldResultFilter and one whose Type is
        /// None both give null, so Python sees None instead of a filter whose type is None.
        /// </summary>
        internal static ResultFieldOutputFilterAPI FromBase(FieldResultFilter filter)
        {
            if (filter == null || filter.Type == FieldResultFilterTypeEnum.None)
            {
                return null;
            }
            return new ResultFieldOutputFilterAPI(
                filter.Type,
                filter.SourceType,
                filter.NumberOfNeighbouringLayers,
                filter.NumberOfIterations);
        }

        internal FieldResultFilter CreateBase()
        {
            // Builds a new FieldResultFilter with all four values copied. For any type other than
            // None, passing it back to FromBase gives an equal wrapper.
            return new FieldResultFilter
            {
                Type = _type,
                SourceType = _source,
                NumberOfNeighbouringLayers = _layers,
                NumberOfIterations = _iterations
            };
        }

        public override string ToString()
        {
            // The type and source appear as enum names and the two counts as plain integers, for
            // example FieldOutputFilter(type=Median, source=AllNodes, number_of_layers=1,
            // number_of_iterations=2) with the strings formatted by ToDisplayString.
            return "FieldOutputFilter(type=" +
                StringListAPI.ToDisplayString(type) +
                ", source=" +
                StringListAPI.ToDisplayString(source) +
                ", number_of_layers=" + _layers +
                ", number_of_iterations=" + _iterations + ")";
        }
    }
}
