/*
 * Exposes the field outputs of one named result to Python scripts as a read-only list and as a set
 * of commands. Every read and write passes the stored result name to a ResultFieldOutputService,
 * and no names are cached, so each count, index, lookup or enumeration asks the service for the
 * current names again. Building an output and changing the result are separate steps: the create_
 * methods return drafts, add and replace hand a draft to the service, and the add_ and replace_
 * shortcuts chain the two with optional filters attached in between. CreateFilter builds and
 * range-checks filters before any draft receives them.
 */
using CaeResults;
using System;
using System.Collections;
using System.Collections.Generic;

namespace APIs.Python
{
    /// <summary>
    /// The field outputs of a result.
    /// </summary>
    public class ResultFieldOutputsAPI : BaseAPI, IReadOnlyList<ResultFieldOutputAPI>
    {
        /// <summary>
        /// Name of the result this collection stands for. It goes to the service on every call, and
        /// the object holds no other link to the result.
        /// </summary>
        private readonly string _resultName;
        /// <summary>
        /// Service that owns the field outputs. This class only converts Python arguments and
        /// delegates, so lookups, drafts and changes to the result all go through this service.
        /// </summary>
        private readonly ResultFieldOutputService _service;

        /// <summary>
        /// Internal, so only code in this assembly can create a collection. Both values are stored
        /// as given and, being readonly, are never replaced afterwards.
        /// </summary>
        internal ResultFieldOutputsAPI(string resultName, ResultFieldOutputService service)
        {
            _resultName = resultName;
            _service = service;
        }

        /// <summary>
        /// Python subscript entry point. The key object is first converted to text, which rejects a
        /// value the converter cannot read as a name, and the text is then resolved by the string
        /// indexer.
        /// </summary>
        public ResultFieldOutputAPI __getitem__(object fieldOutputName)
        {
            var name = PythonValueConverter.ToText(fieldOutputName, "name", false);
            return this[name];
        }

        /// <summary>
        /// Builds a field-output wrapper by name through the service. This indexer does no
        /// existence check of its own, so CreateAPI decides what happens for an unknown name.
        /// </summary>
        public ResultFieldOutputAPI this[string fieldOutputName]
        {
            get => _service.CreateAPI(_resultName, fieldOutputName);
        }

        /// <summary>
        /// Python len(): the length of the name array the service returns at this moment. Adding or
        /// removing an output changes it without needing a new collection object.
        /// </summary>
        public int __len__()
        {
            return _service.GetNames(_resultName).Length;
        }

        /// <summary>
        /// Count serves the .NET IReadOnlyList contract and goes through __len__, so every read of
        /// it also asks the service for the names again.
        /// </summary>
        public int Count => __len__();

        /// <summary>
        /// Explicit interface implementation, so integer indexing is reachable only through
        /// IReadOnlyList. Like Python, it lets negative indices count from the end.
        /// </summary>
        ResultFieldOutputAPI IReadOnlyList<ResultFieldOutputAPI>.this[int index]
        {
            get
            {
                // get_names is called on every index access, so repeated positional access reads
                // the names from the service each time.
                var names = this.get_names().ToArray();
                // Maps a negative index onto the end of the list. With three outputs, index -1
                // resolves to 2 and -3 to 0, while -4 resolves to -1 and is refused below.
                var resolved = index < 0 ? names.Length + index : index;

                // Both bounds are checked on the resolved value, but the message quotes the index
                // as the caller gave it. For a list of three, the values -4 and 3 are both
                // reported as given.
                if (resolved < 0 || resolved >= names.Length)
                {
                    throw new PythonAPIException(
                        "The index " + index + " is out of range.");
                }

                // The position is turned back into a name and served by the string indexer, so
                // positional and named access return the same kind of wrapper.
                return this[names[resolved]];
            }
        }

        /// <summary>
        /// The names are fetched once, before the first element is yielded. Each element is then
        /// created by name only when the caller advances, so wrappers are built only for the items
        /// actually reached.
        /// </summary>
        public IEnumerator<ResultFieldOutputAPI> GetEnumerator()
        {
            foreach (var name in this.get_names().ToArray())
            {
                yield return this[name];
            }
        }

        /// <summary>
        /// Non-generic enumeration for code that sees only IEnumerable. It reuses the generic
        /// iterator and its single fetch of the names.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Python 'in' operator. It delegates to contains, so both spellings share one conversion
        /// and one matching rule.
        /// </summary>
        public bool __contains__(object fieldOutputName)
        {
            return contains(fieldOutputName);
        }

        [PythonAPI(
            "Returns result field output names.",
            Returns = "StringList")]
        public StringListAPI get_names()
        {
            // Builds a new StringListAPI on every call around the names the service returns at
            // that moment.
            return new StringListAPI(_service.GetNames(_resultName));
        }

        [PythonAPI(
            "Returns the first result field output.",
            Returns = "FieldOutput")]
        public ResultFieldOutputAPI first()
        {
            // Reads the names from the service directly instead of through get_names. An empty
            // result raises a Python-facing error here rather than an index exception.
            var names = _service.GetNames(_resultName);

            if (names.Length == 0)
            {
                throw new PythonAPIException(
                    "The field outputs collection is empty.");
            }

            // Takes the first entry in the service's name order and returns it through the string
            // indexer.
            return this[names[0]];
        }

        [PythonAPI(
            "Returns the last result field output.",
            Returns = "FieldOutput")]
        public ResultFieldOutputAPI last()
        {
            // Uses the same empty-collection guard as first. For the names A, B and C, the last
            // index is Length - 1 = 2, which selects C.
            var names = _service.GetNames(_resultName);

            if (names.Length == 0)
            {
                throw new PythonAPIException(
                    "The field outputs collection is empty.");
            }

            return this[names[names.Length - 1]];
        }

        [PythonAPI(
            "Returns true if the result field output exists.",
            Arguments = "name: str",
            Returns = "bool")]
        public bool contains(
            object name)
        {
            // Passes a different flag to the text conversion than __getitem__ does, so the two
            // entry points may accept different argument values. PythonNameComparer alone decides
            // whether the text matches a name.
            var fieldOutputName = PythonValueConverter.ToText(name, "name", true);
            return PythonNameComparer.Contains(_service.GetNames(_resultName), fieldOutputName);
        }

        [PythonAPI(
            "Creates a limit field-output draft. Possible based_on values are Parts, ElementSets and AllElements. For AllElements, item_limits must contain one item named 'All elements'. Part and element set names and the 'All elements' key are matched regardless of case and stored as the result spells them; two keys naming the same item are refused when the output is added. The source field_name and component_name are matched the same way. This does not modify the result.",
            Arguments = "name: str, field_name: str, component_name: str, based_on: str, item_limits: dict[str, float]",
            Returns = "FieldOutputLimitDraft")]
        public ResultFieldOutputLimitDraftAPI create_field_output_limit(
            object name,
            object field_name,
            object component_name,
            object based_on,
            object item_limits)
        {
            // The text arguments are converted in parameter order, so the earliest argument that
            // cannot be converted is the one reported. item_limits is passed on unconverted for
            // the service to read.
            var fieldOutputName = PythonValueConverter.ToText(name, "name", false);
            var fieldName = PythonValueConverter.ToText(field_name, "field_name", false);
            var componentName = PythonValueConverter.ToText(component_name, "component_name", false);
            var basedOn = PythonValueConverter.ToText(based_on, "based_on", false);
            // Returns the draft exactly as the service builds it. Nothing here calls add, so the
            // draft affects the result only when it is later passed to add or replace.
            return _service.CreateFieldOutputLimit(fieldOutputName, fieldName, componentName, basedOn, item_limits);
        }

        [PythonAPI(
            "Creates an envelope field-output draft with MAX, MIN, and AVERAGE components. The source field_name and component_name are matched regardless of case and stored as the result spells them. This does not modify the result.",
            Arguments = "name: str, field_name: str, component_name: str",
            Returns = "FieldOutputEnvelopeDraft")]
        public ResultFieldOutputEnvelopeDraftAPI create_field_output_envelope(
            object name,
            object field_name,
            object component_name)
        {
            // Takes the same names as a limit draft, without based_on and item_limits. Only the
            // text conversion happens here; the service matches the field and component against
            // the result.
            var fieldOutputName = PythonValueConverter.ToText(name, "name", false);
            var fieldName = PythonValueConverter.ToText(field_name, "field_name", false);
            var componentName = PythonValueConverter.ToText(component_name, "component_name", false);
            return _service.CreateFieldOutputEnvelope(fieldOutputName, fieldName, componentName);
        }

        [PythonAPI(
            "Creates an equation field-output draft. Field references use FIELD.COMPONENT and are case-sensitive. This does not modify the result.",
            Arguments = "name: str, equation: str, unit: str = '/'",
            Returns = "FieldOutputEquationDraft")]
        public ResultFieldOutputEquationDraftAPI create_field_output_equation(
            object name,
            object equation,
            object unit = null)
        {
            var fieldOutputName = PythonValueConverter.ToText(name, "name", false);
            var equationText = PythonValueConverter.ToText(equation, "equation", false);
            // When the caller omits unit, it falls back to the text '/', so the service receives
            // '/' rather than null.
            var unitText = PythonValueConverter.ToTextOrDefault(unit, "/", "unit");
            return _service.CreateFieldOutputEquation(fieldOutputName, equationText, unitText);
        }

        [PythonAPI(
            "Creates a coordinate-system transform field-output draft for a complete vector or tensor field. The source field_name is matched regardless of case and stored as the result spells it. This does not modify the result.",
            Arguments = "name: str, field_name: str, coordinate_system_name: str",
            Returns = "FieldOutputCoordinateSystemTransformDraft")]
        public ResultFieldOutputCoordinateSystemTransformDraftAPI create_field_output_coordinate_system_transform(
            object name,
            object field_name,
            object coordinate_system_name)
        {
            // All three names are required text. The coordinate system name is passed on as plain
            // text for the service to resolve.
            var fieldOutputName = PythonValueConverter.ToText(name, "name", false);
            var fieldName = PythonValueConverter.ToText(field_name, "field_name", false);
            var coordinateSystemName = PythonValueConverter.ToText(coordinate_system_name, "coordinate_system_name", false);
            return _service.CreateFieldOutputCoordinateSystemTransform(fieldOutputName, fieldName, coordinateSystemName);
        }

        [PythonAPI(
            "Creates a material-axes field-output draft: a complete tensor field turned into the material axes of the shell elements - axes 1 and 2 of the material orientation, or of the ply of a composite shell, and axis 3 along the shell normal. A node that is not on a shell reads NaN. The result must have been opened with its model. This does not modify the result.",
            Arguments = "name: str, field_name: str",
            Returns = "FieldOutputMaterialAxesDraft")]
        public ResultFieldOutputMaterialAxesDraftAPI create_field_output_material_axes(
            object name,
            object field_name)
        {
            var fieldOutputName = PythonValueConverter.ToText(name, "name", false);
            // Needs only the output name and the source field. All model-dependent work happens
            // behind the service call.
            var fieldName = PythonValueConverter.ToText(
                field_name, "field_name", false);
            return _service.CreateFieldOutputMaterialAxes(
                fieldOutputName, fieldName);
        }

        [PythonAPI(
            "Creates a shell in-plane state field-output draft: in the material axes of the shell elements and of the layers of composite shells, the in-plane components - S11, S22 and S12 of a stress, E11, E22 and E12 of a strain - and the in-plane PRINCIPAL_MAX, PRINCIPAL_MIN, SHEAR_MAX and the ANGLE in degrees of the maximum principal value from axis 1, neglecting the components through the thickness. quantity Stress takes the stresses of a stress field as CalculiX solves them, PlaneStressFromStrain the plane stresses the elastic constants of the ply material give the in-plane strains of a strain field, as classical lamination theory computes them, and Strain the in-plane strains of a strain field. The result must have been opened with its model. This does not modify the result.",
            Arguments = "name: str, field_name: str, quantity: str = 'Stress'",
            Returns = "FieldOutputShellInPlaneStateDraft")]
        public ResultFieldOutputShellInPlaneStateDraftAPI create_field_output_shell_in_plane_state(
            object name,
            object field_name,
            object quantity = null)
        {
            var fieldOutputName = PythonValueConverter.ToText(
                name, "name", false);
            var fieldName = PythonValueConverter.ToText(
                field_name, "field_name", false);
            // A null quantity, as when the caller omits it, becomes the enum member's name
            // 'Stress'. Any other value is converted to text and left for the service to
            // interpret, so a misspelled quantity is not caught here.
            var quantityName = quantity == null
                ? ShellInPlaneQuantityEnum.Stress.ToString()
                : PythonValueConverter.ToText(quantity, "quantity", false);
            return _service.CreateFieldOutputShellInPlaneState(
                fieldOutputName, fieldName, quantityName);
        }

        [PythonAPI(
            "Creates a composite failure field-output draft: the FAILURE_INDEX, which reaches 1 at failure, the RESERVE_FACTOR, the factor the stresses can be multiplied by to reach failure, and the MODE of a failure criterion of the plies of composite shells - 0 for a criterion without modes, 1 fiber tension, 2 fiber compression, 3 matrix tension, 4 matrix compression and 5 in-plane shear. It is evaluated from the in-plane stresses in the ply axes with the composite strength of the ply material; a node without one reads NaN. The criterion is MaxStress, TsaiHill, TsaiWu or Hashin. MAX_FAILURE_INDEX is the largest index of all layers of a shell element and CRITICAL_LAYER the layer it is reached in. quantity Stress takes the stresses of a stress field and PlaneStressFromStrain the plane stresses of the in-plane strains of a strain field. The result must have been opened with its model. This does not modify the result.",
            Arguments = "name: str, field_name: str, criterion: str, quantity: str = 'Stress'",
            Returns = "FieldOutputCompositeFailureDraft")]
        public ResultFieldOutputCompositeFailureDraftAPI create_field_output_composite_failure(
            object name,
            object field_name,
            object criterion,
            object quantity = null)
        {
            var fieldOutputName = PythonValueConverter.ToText(name, "name", false);
            var fieldName = PythonValueConverter.ToText(field_name, "field_name", false);
            // criterion has no default and is converted like the names. quantity follows the same
            // null-to-'Stress' rule as the shell in-plane draft, because both take their default
            // from ShellInPlaneQuantityEnum.
            var criterionName = PythonValueConverter.ToText(criterion, "criterion", false);
            var quantityName = quantity == null
                ? ShellInPlaneQuantityEnum.Stress.ToString()
                : PythonValueConverter.ToText(quantity, "quantity", false);
            return _service.CreateFieldOutputCompositeFailure(
                fieldOutputName, fieldName, criterionName, quantityName);
        }

        [PythonAPI(
            "Creates a median field-output filter. Possible source values are AllNodes and SurfaceNodes.",
            Arguments = "source: str = 'AllNodes', number_of_layers: int = 1, number_of_iterations: int = 1",
            Returns = "FieldOutputFilter")]
        public ResultFieldOutputFilterAPI create_median_filter(
            object source = null,
            object number_of_layers = null,
            object number_of_iterations = null)
        {
            // source defaults to 'AllNodes'. The three filter factories differ only in the
            // FieldResultFilterTypeEnum member they pass, so all conversion and range checks live
            // in CreateFilter.
            var text = PythonValueConverter.ToTextOrDefault(source, "AllNodes", "source");
            return CreateFilter(FieldResultFilterTypeEnum.Median, text, number_of_layers, number_of_iterations);
        }

        [PythonAPI(
            "Creates an average field-output filter. Possible source values are AllNodes and SurfaceNodes.",
            Arguments = "source: str = 'AllNodes', number_of_layers: int = 1, number_of_iterations: int = 1",
            Returns = "FieldOutputFilter")]
        public ResultFieldOutputFilterAPI create_average_filter(
            object source = null,
            object number_of_layers = null,
            object number_of_iterations = null)
        {
            var text = PythonValueConverter.ToTextOrDefault(source, "AllNodes", "source");
            // Maps the average filter to AverageAtNodes, the only factory here whose enum member
            // name differs from its method name.
            return CreateFilter(FieldResultFilterTypeEnum.AverageAtNodes, text, number_of_layers, number_of_iterations);
        }

        [PythonAPI(
            "Creates a smooth field-output filter. Possible source values are AllNodes and SurfaceNodes.",
            Arguments = "source: str = 'AllNodes', number_of_layers: int = 1, number_of_iterations: int = 1",
            Returns = "FieldOutputFilter")]
        public ResultFieldOutputFilterAPI create_smooth_filter(
            object source = null,
            object number_of_layers = null,
            object number_of_iterations = null)
        {
            var text = PythonValueConverter.ToTextOrDefault(source, "AllNodes", "source");
            // Smooth filter, with the same defaults as the median and average factories: source
            // AllNodes, one layer and one iteration.
            return CreateFilter(FieldResultFilterTypeEnum.Smooth, text, number_of_layers, number_of_iterations);
        }

        [PythonAPI(
            "Creates a limit field output and adds it to the current result, in one call. It takes the arguments of create_field_output_limit plus the optional filters.",
            Arguments = "name: str, field_name: str, component_name: str, based_on: str, item_limits: dict[str, float], filter1: FieldOutputFilter = None, filter2: FieldOutputFilter = None",
            Returns = "FieldOutput")]
        public ResultFieldOutputAPI add_limit(
            object name,
            object field_name,
            object component_name,
            object based_on,
            object item_limits,
            object filter1 = null,
            object filter2 = null)
        {
            // Converts the arguments as create_field_output_limit does. Both filters are resolved
            // before the draft is requested, so a bad filter is reported before the service is
            // asked to build anything.
            var fieldOutputName = PythonValueConverter.ToText(name, "name", false);
            var fieldName = PythonValueConverter.ToText(field_name, "field_name", false);
            var componentName = PythonValueConverter.ToText(component_name, "component_name", false);
            var basedOn = PythonValueConverter.ToText(based_on, "based_on", false);
            var first = PythonValueConverter.ToApiObject<ResultFieldOutputFilterAPI>(filter1, "filter1", true);
            var second = PythonValueConverter.ToApiObject<ResultFieldOutputFilterAPI>(filter2, "filter2", true);
            // WithFilters keeps the concrete draft type and sets only the filters the caller gave.
            // The finished draft then goes through add, which converts it back from object and
            // forwards it to the service.
            var draft = WithFilters(_service.CreateFieldOutputLimit(fieldOutputName, fieldName, componentName, basedOn, item_limits), first, second);
            return @add(draft);
        }

        [PythonAPI(
            "Replaces a limit field output, in one call.",
            Arguments = "old_name: str, and the arguments of add_limit",
            Returns = "FieldOutput")]
        public ResultFieldOutputAPI replace_limit(
            object old_name,
            object name,
            object field_name,
            object component_name,
            object based_on,
            object item_limits,
            object filter1 = null,
            object filter2 = null)
        {
            // Converts old_name first, so it is checked before any of the new output's arguments.
            // The new name is passed separately and is not compared with the old one here.
            var oldName = PythonValueConverter.ToText(old_name, "old_name", false);
            var fieldOutputName = PythonValueConverter.ToText(name, "name", false);
            var fieldName = PythonValueConverter.ToText(field_name, "field_name", false);
            var componentName = PythonValueConverter.ToText(component_name, "component_name", false);
            var basedOn = PythonValueConverter.ToText(based_on, "based_on", false);
            var first = PythonValueConverter.ToApiObject<ResultFieldOutputFilterAPI>(filter1, "filter1", true);
            var second = PythonValueConverter.ToApiObject<ResultFieldOutputFilterAPI>(filter2, "filter2", true);
            var draft = WithFilters(_service.CreateFieldOutputLimit(fieldOutputName, fieldName, componentName, basedOn, item_limits), first, second);
            // Builds the draft in full before replace runs. If building fails, this method never
            // reaches replace.
            return replace(oldName, draft);
        }

        [PythonAPI(
            "Creates an envelope field output and adds it to the current result, in one call.",
            Arguments = "name: str, field_name: str, component_name: str, filter1: FieldOutputFilter = None, filter2: FieldOutputFilter = None",
            Returns = "FieldOutput")]
        public ResultFieldOutputAPI add_envelope(
            object name,
            object field_name,
            object component_name,
            object filter1 = null,
            object filter2 = null)
        {
            // Follows the same flow as add_limit, using the envelope factory: convert the
            // arguments, resolve the filters, build the draft, attach the filters, then add.
            var fieldOutputName = PythonValueConverter.ToText(name, "name", false);
            var fieldName = PythonValueConverter.ToText(field_name, "field_name", false);
            var componentName = PythonValueConverter.ToText(component_name, "component_name", false);
            var first = PythonValueConverter.ToApiObject<ResultFieldOutputFilterAPI>(filter1, "filter1", true);
            var second = PythonValueConverter.ToApiObject<ResultFieldOutputFilterAPI>(filter2, "filter2", true);
            var draft = WithFilters(_service.CreateFieldOutputEnvelope(fieldOutputName, fieldName, componentName), first, second);
            return @add(draft);
        }

        [PythonAPI(
            "Replaces an envelope field output, in one call.",
            Arguments = "old_name: str, and the arguments of add_envelope",
            Returns = "FieldOutput")]
        public ResultFieldOutputAPI replace_envelope(
            object old_name,
            object name,
            object field_name,
            object component_name,
            object filter1 = null,
            object filter2 = null)
        {
            // Uses the same order as replace_limit: the old name, then the new arguments, then the
            // filters, and finally the replace call.
            var oldName = PythonValueConverter.ToText(old_name, "old_name", false);
            var fieldOutputName = PythonValueConverter.ToText(name, "name", false);
            var fieldName = PythonValueConverter.ToText(field_name, "field_name", false);
            var componentName = PythonValueConverter.ToText(component_name, "component_name", false);
            var first = PythonValueConverter.ToApiObject<ResultFieldOutputFilterAPI>(filter1, "filter1", true);
            var second = PythonValueConverter.ToApiObject<ResultFieldOutputFilterAPI>(filter2, "filter2", true);
            var draft = WithFilters(_service.CreateFieldOutputEnvelope(fieldOutputName, fieldName, componentName), first, second);
            return replace(oldName, draft);
        }

        [PythonAPI(
            "Creates an equation field output and adds it to the current result, in one call.",
            Arguments = "name: str, equation: str, unit: str = '/', filter1: FieldOutputFilter = None, filter2: FieldOutputFilter = None",
            Returns = "FieldOutput",
            Example = "pmx.results.current.field_outputs.add_equation('SEQV2', 'STRESS.MISES * 2')")]
        public ResultFieldOutputAPI add_equation(
            object name,
            object equation,
            object unit = null,
            object filter1 = null,
            object filter2 = null)
        {
            var fieldOutputName = PythonValueConverter.ToText(name, "name", false);
            var equationText = PythonValueConverter.ToText(equation, "equation", false);
            // unit defaults to '/' as in create_field_output_equation, so this shortcut and the
            // two-step route hand the service the same unit for the same input.
            var unitText = PythonValueConverter.ToTextOrDefault(unit, "/", "unit");
            var first = PythonValueConverter.ToApiObject<ResultFieldOutputFilterAPI>(filter1, "filter1", true);
            var second = PythonValueConverter.ToApiObject<ResultFieldOutputFilterAPI>(filter2, "filter2", true);
            var draft = WithFilters(_service.CreateFieldOutputEquation(fieldOutputName, equationText, unitText), first, second);
            return @add(draft);
        }

        [PythonAPI(
            "Replaces an equation field output, in one call.",
            Arguments = "old_name: str, and the arguments of add_equation",
            Returns = "FieldOutput")]
        public ResultFieldOutputAPI replace_equation(
            object old_name,
            object name,
            object equation,
            object unit = null,
            object filter1 = null,
            object filter2 = null)
        {
            // Converts old_name, the equation arguments and both filters before the draft is
            // built. The equation text is not parsed or checked here.
            var oldName = PythonValueConverter.ToText(old_name, "old_name", false);
            var fieldOutputName = PythonValueConverter.ToText(name, "name", false);
            var equationText = PythonValueConverter.ToText(equation, "equation", false);
            var unitText = PythonValueConverter.ToTextOrDefault(unit, "/", "unit");
            var first = PythonValueConverter.ToApiObject<ResultFieldOutputFilterAPI>(filter1, "filter1", true);
            var second = PythonValueConverter.ToApiObject<ResultFieldOutputFilterAPI>(filter2, "filter2", true);
            var draft = WithFilters(_service.CreateFieldOutputEquation(fieldOutputName, equationText, unitText), first, second);
            return replace(oldName, draft);
        }

        [PythonAPI(
            "Creates a coordinate system transform field output and adds it to the current result, in one call.",
            Arguments = "name: str, field_name: str, coordinate_system_name: str, filter1: FieldOutputFilter = None, filter2: FieldOutputFilter = None",
            Returns = "FieldOutput")]
        public ResultFieldOutputAPI add_coordinate_system_transform(
            object name,
            object field_name,
            object coordinate_system_name,
            object filter1 = null,
            object filter2 = null)
        {
            // Converts the arguments as create_field_output_coordinate_system_transform does, then
            // resolves the two optional filters.
            var fieldOutputName = PythonValueConverter.ToText(name, "name", false);
            var fieldName = PythonValueConverter.ToText(field_name, "field_name", false);
            var coordinateSystemName = PythonValueConverter.ToText(coordinate_system_name, "coordinate_system_name", false);
            var first = PythonValueConverter.ToApiObject<ResultFieldOutputFilterAPI>(filter1, "filter1", true);
            var second = PythonValueConverter.ToApiObject<ResultFieldOutputFilterAPI>(filter2, "filter2", true);
            var draft = WithFilters(_service.CreateFieldOutputCoordinateSystemTransform(fieldOutputName, fieldName, coordinateSystemName), first, second);
            return @add(draft);
        }

        [PythonAPI(
            "Replaces a coordinate system transform field output, in one call.",
            Arguments = "old_name: str, and the arguments of add_coordinate_system_transform",
            Returns = "FieldOutput")]
        public ResultFieldOutputAPI replace_coordinate_system_transform(
            object old_name,
            object name,
            object field_name,
            object coordinate_system_name,
            object filter1 = null,
            object filter2 = null)
        {
            // Replacement counterpart of add_coordinate_system_transform, with old_name converted
            // ahead of the other arguments.
            var oldName = PythonValueConverter.ToText(old_name, "old_name", false);
            var fieldOutputName = PythonValueConverter.ToText(name, "name", false);
            var fieldName = PythonValueConverter.ToText(field_name, "field_name", false);
            var coordinateSystemName = PythonValueConverter.ToText(coordinate_system_name, "coordinate_system_name", false);
            var first = PythonValueConverter.ToApiObject<ResultFieldOutputFilterAPI>(filter1, "filter1", true);
            var second = PythonValueConverter.ToApiObject<ResultFieldOutputFilterAPI>(filter2, "filter2", true);
            var draft = WithFilters(_service.CreateFieldOutputCoordinateSystemTransform(fieldOutputName, fieldName, coordinateSystemName), first, second);
            return replace(oldName, draft);
        }

        [PythonAPI(
            "Creates a material-axes field output and adds it to the current result, in one call.",
            Arguments = "name: str, field_name: str, filter1: FieldOutputFilter = None, filter2: FieldOutputFilter = None",
            Returns = "FieldOutput")]
        public ResultFieldOutputAPI add_material_axes(
            object name,
            object field_name,
            object filter1 = null,
            object filter2 = null)
        {
            // Unlike add_limit, this reuses the public create_ method for conversion. C# evaluates
            // arguments left to right, so the draft is requested before either filter is resolved,
            // and an invalid filter is raised only after that.
            var draft = WithFilters(create_field_output_material_axes(name, field_name), Filter(filter1, "filter1"), Filter(filter2, "filter2"));
            return @add(draft);
        }

        [PythonAPI(
            "Replaces a material-axes field output, in one call.",
            Arguments = "old_name: str, and the arguments of add_material_axes",
            Returns = "FieldOutput")]
        public ResultFieldOutputAPI replace_material_axes(
            object old_name,
            object name,
            object field_name,
            object filter1 = null,
            object filter2 = null)
        {
            var oldName = PythonValueConverter.ToText(old_name, "old_name", false);
            // Converts old_name before the draft and the filters are built, then the draft
            // replaces the output with that name.
            var draft = WithFilters(create_field_output_material_axes(name, field_name), Filter(filter1, "filter1"), Filter(filter2, "filter2"));
            return replace(oldName, draft);
        }

        [PythonAPI(
            "Creates a shell in-plane state field output and adds it to the current result, in one call.",
            Arguments = "name: str, field_name: str, quantity: str = 'Stress', filter1: FieldOutputFilter = None, filter2: FieldOutputFilter = None",
            Returns = "FieldOutput")]
        public ResultFieldOutputAPI add_shell_in_plane_state(
            object name,
            object field_name,
            object quantity = null,
            object filter1 = null,
            object filter2 = null)
        {
            // Passes quantity through unchanged to create_field_output_shell_in_plane_state, so a
            // null quantity gets the same 'Stress' default here.
            var draft = WithFilters(
                create_field_output_shell_in_plane_state(name, field_name, quantity),
                Filter(filter1, "filter1"),
                Filter(filter2, "filter2"));
            return @add(draft);
        }

        [PythonAPI(
            "Replaces a shell in-plane state field output, in one call.",
            Arguments = "old_name: str, and the arguments of add_shell_in_plane_state",
            Returns = "FieldOutput")]
        public ResultFieldOutputAPI replace_shell_in_plane_state(
            object old_name,
            object name,
            object field_name,
            object quantity = null,
            object filter1 = null,
            object filter2 = null)
        {
            var oldName = PythonValueConverter.ToText(old_name, "old_name", false);
            // Builds the draft exactly as add_shell_in_plane_state does; only the final call
            // differs, replacing old_name instead of adding.
            var draft = WithFilters(
                create_field_output_shell_in_plane_state(name, field_name, quantity),
                Filter(filter1, "filter1"),
                Filter(filter2, "filter2"));
            return replace(oldName, draft);
        }

        [PythonAPI(
            "Creates a composite failure field output and adds it to the current result, in one call.",
            Arguments = "name: str, field_name: str, criterion: str, quantity: str = 'Stress', filter1: FieldOutputFilter = None, filter2: FieldOutputFilter = None",
            Returns = "FieldOutput")]
        public ResultFieldOutputAPI add_composite_failure(
            object name,
            object field_name,
            object criterion,
            object quantity = null,
            object filter1 = null,
            object filter2 = null)
        {
            // Leaves criterion and quantity to create_field_output_composite_failure, so the
            // shortcut and the draft method share one conversion path.
            var draft = WithFilters(
                create_field_output_composite_failure(
                    name, field_name, criterion, quantity),
                Filter(filter1, "filter1"),
                Filter(filter2, "filter2"));
            return @add(draft);
        }

        [PythonAPI(
            "Replaces a composite failure field output, in one call.",
            Arguments = "old_name: str, and the arguments of add_composite_failure",
            Returns = "FieldOutput")]
        public ResultFieldOutputAPI replace_composite_failure(
            object old_name,
            object name,
            object field_name,
            object criterion,
            object quantity = null,
            object filter1 = null,
            object filter2 = null)
        {
            var oldName = PythonValueConverter.ToText(old_name, "old_name", false);
            // Checks old_name first. The draft, built with the same default quantity as
            // add_composite_failure, then replaces that output.
            var draft = WithFilters(
                create_field_output_composite_failure(
                    name, field_name, criterion, quantity),
                Filter(filter1, "filter1"),
                Filter(filter2, "filter2"));
            return replace(oldName, draft);
        }

        // Resolves one of the two optional filter arguments.
        private static ResultFieldOutputFilterAPI Filter(
            object filter,
            string argumentName)
        {
            // Uses the same conversion flag as every other filter argument in this class.
            // WithFilters skips a null result, which leaves the draft's own filter in place.
            return PythonValueConverter.ToApiObject<ResultFieldOutputFilterAPI>(
                filter, argumentName, true);
        }

        [PythonAPI(
            "Validates and adds a field-output draft to the current result.",
            Arguments = "output: FieldOutputDraft",
            Returns = "FieldOutput")]
        public ResultFieldOutputAPI @add(
            object output)
        {
            // The @ is C# verbatim-identifier syntax, so the method is still named add for Python
            // and for the shortcut methods. Any object that converts to ResultFieldOutputDraftAPI
            // is accepted, so every draft kind goes through this one path.
            var draft = PythonValueConverter.ToApiObject<ResultFieldOutputDraftAPI>(output, "output", false);
            // Returns the wrapper the service produces for the newly added output.
            return _service.AddFieldOutput(_resultName, draft);
        }

        [PythonAPI(
            "Validates and replaces a result field-output definition using command history. The draft must be of the type the replaced output is made by.",
            Arguments = "old_name: str, output: FieldOutputDraft",
            Returns = "FieldOutput")]
        public ResultFieldOutputAPI replace(
            object old_name,
            object output)
        {
            // Converts both arguments before the service is called. The service then receives the
            // result name, the old name and the draft together.
            var oldName = PythonValueConverter.ToText(old_name, "old_name", false);
            var draft = PythonValueConverter.ToApiObject<ResultFieldOutputDraftAPI>(output, "output", false);
            return _service.ReplaceFieldOutput(_resultName, oldName, draft);
        }

        [PythonAPI(
            "Renames a result field output using command history.",
            Arguments = "old_name: str, new_name: str",
            Returns = "None")]
        public void rename(
            object old_name,
            object new_name)
        {
            // Converts both names before the service is asked to rename, so a new name that cannot
            // be converted fails before any change is requested.
            var oldName = PythonValueConverter.ToText(old_name, "old_name", false);
            var newName = PythonValueConverter.ToText(new_name, "new_name", false);
            _service.RenameFieldOutput(_resultName, oldName, newName);
        }

        [PythonAPI(
            "Duplicates result field outputs using command history.",
            Arguments = "names: list[str] or str",
            Returns = "None")]
        public void duplicate(
            object names)
        {
            // Forwards names unconverted. The service receives the raw Python value and has to
            // handle both a single name and a list.
            _service.DuplicateFieldOutputs(_resultName, names);
        }

        [PythonAPI(
            "Validates and removes result field outputs using command history. A name is matched regardless of case.",
            Arguments = "names: list[str] or str",
            Returns = "None")]
        public void remove(
            object names)
        {
            // As in duplicate, the raw value goes straight to the service, which has to handle
            // either a string or a list.
            _service.RemoveFieldOutputs(_resultName, names);
        }

        [PythonAPI(
            "Validates and removes components from a result field output using command history. The field output and component names are matched regardless of case.",
            Arguments = "field_output_name: str, component_names: list[str]",
            Returns = "None")]
        public void remove_components(
            object field_output_name,
            object component_names)
        {
            // Converts only the field output name here. The component list is forwarded to the
            // service as given.
            var fieldOutputName = PythonValueConverter.ToText(field_output_name, "field_output_name", false);
            _service.RemoveFieldOutputComponents(_resultName, fieldOutputName, component_names);
        }

        [PythonAPI(
            "Validates and exports all components of a result field output to CSV using command history.",
            Arguments = "file_name: str, field_output_name: str, step_id: int, increment_id: int",
            Returns = "None")]
        public void export_to_csv(
            object file_name,
            object field_output_name,
            object step_id,
            object increment_id)
        {
            var fileName = PythonValueConverter.ToText(file_name, "file_name", false);
            var fieldOutputName = PythonValueConverter.ToText(field_output_name, "field_output_name", false);
            // Converts step_id and increment_id to int while the call's arguments are evaluated,
            // after the two text values, so conversion errors surface in parameter order.
            _service.ExportFieldOutputToCsv(
                _resultName,
                fileName,
                fieldOutputName,
                PythonValueConverter.ToInt(step_id, "step_id"),
                PythonValueConverter.ToInt(increment_id, "increment_id"));
        }

        // Attaches the optional filters when a caller gave one.
        private static TDraft WithFilters<TDraft>(
            TDraft draft,
            ResultFieldOutputFilterAPI filter1,
            ResultFieldOutputFilterAPI filter2)
            where TDraft : ResultFieldOutputDraftAPI
        {
            // Sets each filter only when one was given, so passing None leaves whatever the draft
            // already holds. Returning the same draft typed as TDraft lets the callers keep the
            // specific draft type.
            if (filter1 != null)
            {
                draft.filter1 = filter1;
            }
            if (filter2 != null)
            {
                draft.filter2 = filter2;
            }
            return draft;
        }

        public override string ToString()
        {
            // Reads the names again for display. The count and the names come from the same array,
            // so they always agree.
            var names = _service.GetNames(_resultName);
            // The concatenation uses StringListAPI's ToString here, while ToFullString below asks
            // for the full display form. The two strings differ only in how the names are
            // rendered.
            return "FieldOutputs(count=" + names.Length
                + ", names=" + new StringListAPI(names) + ")";
        }

        protected override string ToFullString()
        {
            var names = _service.GetNames(_resultName);
            return "FieldOutputs(count=" + names.Length
                + ", names=" + new StringListAPI(names).GetFullDisplayString() + ")";
        }

        /// <summary>
        /// Shared by the three filter factories. It converts source to the source enum, defaults
        /// layers and iterations to 1, and rejects any value below 1: number_of_layers=0 raises,
        /// while 1 is accepted.
        /// </summary>
        private static ResultFieldOutputFilterAPI CreateFilter(
            FieldResultFilterTypeEnum type,
            string source,
            object numberOfLayers,
            object numberOfIterations)
        {
            // Parses source before the counts, so an unknown source is reported even when the
            // counts are also out of range.
            var sourceType = PythonValueConverter.ToEnum<FieldResultFilterSourceTypeEnum>(source, "source");
            var layers = PythonValueConverter.ToIntOrDefault(numberOfLayers, 1, "number_of_layers");
            var iterations = PythonValueConverter.ToIntOrDefault(numberOfIterations, 1, "number_of_iterations");

            // Refuses zero and negative counts here, before any filter object is created.
            if (layers < 1)
            {
                throw new PythonAPIException("The argument 'number_of_layers' must be at least 1.");
            }

            if (iterations < 1)
            {
                throw new PythonAPIException("The argument 'number_of_iterations' must be at least 1.");
            }

            // The filter is built from only these four values, with no result name. It reaches a
            // draft through WithFilters.
            return new ResultFieldOutputFilterAPI(type, sourceType, layers, iterations);
        }
    }
}
