/*
 * Exposes the history outputs of one named result to Python scripts as a read-only list that can
 * also be indexed, searched, created, edited and exported. Reads go through the data service:
 * every call asks it afresh for the current names, and each indexer access builds a new output
 * object for a resolved name. Writes go through the result service in the same order each time.
 * First the arguments are converted, then a draft is built, optional From Field settings and
 * filters are applied, and finally the draft is handed over for add or replace. Both services are
 * keyed by the stored result name.
 */
using System.Collections;
using System.Collections.Generic;
using CaeMesh;
using CaeResults;

namespace APIs.Python
{
    /// <summary>
    /// Collection of history outputs in one result.
    ///
    /// API methods in this class that modify results use the command history.
    ///
    /// Example
    /// -------
    /// pmx.results['Results-1'].history_outputs['Reaction force']
    /// </summary>
    public class ResultHistoryOutputsAPI : BaseAPI, IReadOnlyList<ResultHistoryOutputAPI>
    {
        /// <summary>
        /// Key passed on every data-service and service call. The collection holds no list of
        /// outputs of its own, so what it shows always follows the current state of this result.
        /// </summary>
        private readonly string _resultName;
        /// <summary>
        /// Read side: lists names, resolves a requested name, tests existence and builds the output
        /// API objects returned to scripts.
        /// </summary>
        private readonly ResultHistoryOutputDataService _dataService;
        /// <summary>
        /// Write side: builds drafts and performs add, replace, rename, duplicate, remove, field
        /// and component removal, and CSV export for the result.
        /// </summary>
        private readonly ResultHistoryOutputService _service;

        /// <summary>
        /// Stores the three collaborators as given, with no checks. It is internal, so scripts
        /// reach the collection through their result rather than constructing it.
        /// </summary>
        internal ResultHistoryOutputsAPI(
            string resultName,
            ResultHistoryOutputDataService dataService,
            ResultHistoryOutputService service)
        {
            _resultName = resultName;
            _dataService = dataService;
            _service = service;
        }

        /// <summary>
        /// Returns one history output by name.
        ///
        /// Example
        /// -------
        /// pmx.results['Results-1'].history_outputs['Reaction force']
        /// </summary>
        public ResultHistoryOutputAPI __getitem__(object historyOutputName)
        {
            // Python passes keys as plain objects, so the key is turned into text first. Unlike
            // contains, allowNone is not passed here, so None does not take the path contains
            // allows. The lookup itself is left to the string indexer so both routes behave the
            // same.
            string name = PythonValueConverter.ToText(historyOutputName, "name");
            return this[name];
        }

        /// <summary>
        /// Lookup by name, shared by __getitem__, the integer indexer, enumeration, first, last,
        /// add and replace.
        /// </summary>
        public ResultHistoryOutputAPI this[string historyOutputName]
        {
            get
            {
                // The requested name goes through the data service's resolution first. The output
                // object is then built for the name it returns, which may differ from the text the
                // caller typed.
                string actualName = _dataService.ResolveHistoryOutputName(_resultName, historyOutputName);
                // A fresh API object is created on each access; nothing is cached here, so two
                // lookups of one name give two separate wrapper objects.
                return _dataService.CreateAPI(_resultName, actualName);
            }
        }

        /// <summary>
        /// Returns the number of history outputs.
        ///
        /// Example
        /// -------
        /// len(pmx.results['Results-1'].history_outputs)
        /// </summary>
        public int __len__()
        {
            // Fetches the whole name array and counts it, so len always reflects outputs added or
            // removed since the last call.
            return _dataService.GetHistoryOutputNames(_resultName).Length;
        }

        /// <summary>
        /// .NET count for IReadOnlyList, kept equal to Python len by delegating to __len__.
        /// </summary>
        public int Count => __len__();

        /// <summary>
        /// Integer access from .NET follows Python's negative-index rule. With three names, index
        /// -1 resolves to 2 (the last), -3 to 0, -4 to -1 and is refused, and 3 is refused as past
        /// the end.
        /// </summary>
        ResultHistoryOutputAPI IReadOnlyList<ResultHistoryOutputAPI>.this[int index]
        {
            get
            {
                // Snapshots the names once, so the bounds check and the selected name come from
                // the same list.
                var names = get_names().ToArray();
                // A negative index counts back from the end by adding the length; a non-negative
                // one is used unchanged.
                int resolvedIndex = index < 0 ? names.Length + index : index;
                // Checked after the shift, so both too-negative and too-large indices are caught
                // before any array access.
                if (resolvedIndex < 0 || resolvedIndex >= names.Length)
                {
                    // Reports the index as the caller gave it, not the shifted value, and uses the
                    // API's own exception type rather than a .NET range error.
                    throw new PythonAPIException($"The index {index} is out of range.");
                }

                // Goes through the string indexer, so name resolution and object creation match
                // access by name.
                return this[names[resolvedIndex]];
            }
        }

        /// <summary>
        /// The name list is copied before the first yield, so the sequence of names does not change
        /// if outputs are added or removed during iteration. Each output object, however, is built
        /// only when its turn comes.
        /// </summary>
        public IEnumerator<ResultHistoryOutputAPI> GetEnumerator()
        {
            foreach (string name in get_names().ToArray())
            {
                // The name is resolved at this point, not when the snapshot was taken.
                yield return this[name];
            }
        }

        /// <summary>
        /// Non-generic enumeration forwards to the typed enumerator so both yield the same
        /// sequence.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Returns truthy values when the history output exists.
        ///
        /// Example
        /// -------
        /// 'Reaction force' in pmx.results['Results-1'].history_outputs
        /// </summary>
        public bool __contains__(object historyOutputName)
        {
            // Python's in operator shares contains, so both accept the same inputs, None included.
            return contains(historyOutputName);
        }

        /// <summary>
        /// Returns visible history output names.
        ///
        /// Example
        /// -------
        /// names = pmx.results['Results-1'].history_outputs.get_names()
        /// </summary>
        [PythonAPI("Returns history output names.",
                  Returns = "StringList")]
        public StringListAPI get_names()
        {
            // Wraps a fresh name array in a StringListAPI. The integer indexer and the enumerator
            // also start from this method.
            return new StringListAPI(_dataService.GetHistoryOutputNames(_resultName));
        }

        /// <summary>
        /// Returns the first visible result history output.
        ///
        /// Example
        /// -------
        /// spectrum = pmx.results['Results-1'].history_outputs.first()
        /// </summary>
        [PythonAPI("Returns the first history output.",
                  Returns = "HistoryOutput")]
        public ResultHistoryOutputAPI first()
        {
            // Reads the names once so the emptiness check and the chosen name agree.
            string[] names = _dataService.GetHistoryOutputNames(_resultName);
            // An empty collection raises the API's own error with a readable message instead of an
            // array index error.
            if (names.Length == 0)
            {
                throw new PythonAPIException("The history outputs collection is empty.");
            }

            // The first name in the data service's order, looked up through the indexer.
            return this[names[0]];
        }

        /// <summary>
        /// Returns the last visible result history output.
        ///
        /// Example
        /// -------
        /// reaction = pmx.results['Results-1'].history_outputs.last()
        /// </summary>
        [PythonAPI("Returns the last history output.",
                  Returns = "HistoryOutput")]
        public ResultHistoryOutputAPI last()
        {
            // Reads the names once so the emptiness check and the last index come from the same
            // array.
            string[] names = _dataService.GetHistoryOutputNames(_resultName);
            if (names.Length == 0)
            {
                // Same empty-collection message as first, so scripts see one error for both ends.
                throw new PythonAPIException("The history outputs collection is empty.");
            }

            // The last element is at Length - 1; with two names that is index 1. This runs only
            // after the empty case has already thrown.
            return this[names[names.Length - 1]];
        }

        /// <summary>
        /// Returns true when the history output name exists.
        ///
        /// Example
        /// -------
        /// pmx.results['Results-1'].history_outputs.contains('Reaction force')
        /// </summary>
        [PythonAPI("Returns true if the history output exists.",
                  Arguments = "name: str",
                  Returns = "bool")]
        public bool contains(object name)
        {
            // allowNone is true here, so None is converted and passed on rather than refused. What
            // the lookup then reports for it is decided by ContainsHistoryOutput.
            string text = PythonValueConverter.ToText(name, "name", allowNone: true);
            // Answers from the data service for this result only; no API object is created.
            return _dataService.ContainsHistoryOutput(_resultName, text);
        }

        /// <summary>
        /// Creates a draft for a new From Field result history output.
        ///
        /// Example
        /// -------
        /// draft = pmx.results['Results-1'].history_outputs.create_history_output_from_field(
        ///     name='RF_1+2',
        ///     field_name='RF',
        ///     component_names=['RF1', 'RF2'],
        ///     region='Part-1::Generated result selection'
        /// )
        /// </summary>
        [PythonAPI("Creates a From Field result history-output draft. The region can be a result node selection, a NodeSetName or SurfaceName region created by pmx.create.region and resolved against the result mesh, or a result node set or surface. field_name and component_names are matched regardless of case and stored as the result spells them when the draft is added. This does not modify the result.",
                  Arguments = "name: str, field_name: str, component_names: list[str], region: Selection or Region or NodeSet or Surface",
                  Returns = "HistoryOutputFromFieldDraft")]
        public ResultHistoryOutputFromFieldDraftAPI create_history_output_from_field(
            object name,
            object field_name,
            object component_names,
            object region)
        {
            // Only name and field_name are converted here. component_names and region are passed
            // through as raw Python objects because they can take several shapes, which the
            // service interprets.
            string text = PythonValueConverter.ToText(name, "name");
            string field = PythonValueConverter.ToText(field_name, "field_name");
            // Returns a draft only; the result itself is left untouched until the draft is passed
            // to add or replace.
            return _service.CreateFromField(text, field, component_names, region);
        }

        /// <summary>
        /// Creates a draft for a new From Equation result history output.
        ///
        /// Example
        /// -------
        /// draft = (pmx.results['Results-1'].history_outputs
        ///     .create_history_output_from_equation('RF_sum',
        ///         "('RF' @ P1) + ('RF' @ P2)"))
        /// </summary>
        [PythonAPI("Creates a From History Output by Equation draft. This does not modify the result.",
                  Arguments = "name: str, equation: str, unit: str = '/'",
                  Returns = "HistoryOutputFromEquationDraft")]
        public ResultHistoryOutputFromEquationDraftAPI create_history_output_from_equation(
            object name,
            object equation,
            object unit = null)
        {
            // The name and equation are both required text; neither passes allowNone.
            string text = PythonValueConverter.ToText(name, "name");
            string expression = PythonValueConverter.ToText(equation, "equation");
            // When no unit is given the unit falls back to "/", matching the documented default.
            string unitText = PythonValueConverter.ToTextOrDefault(unit, "/", "unit");
            // Builds the equation draft from the three converted strings. Checking the expression
            // is left to the service and to later add or replace.
            return _service.CreateFromEquation(text, expression, unitText);
        }

        /// <summary>
        /// Creates a draft for a new From Integration result history output.
        ///
        /// Example
        /// -------
        /// draft = (pmx.results['Results-1'].history_outputs
        ///     .create_history_output_from_integration(name='Length',
        ///         integral_type='Line',
        ///         region=surface.create_selection('Edge'),
        ///         integral_result='Geometry'))
        /// </summary>
        [PythonAPI("Creates a From Integration draft. Possible integral_type values are Line, Surface and Volume. Line integration accepts an edges-target selection; surface integration accepts a surface-target selection, a SurfaceName region or a result surface; volume integration accepts an element-target selection, an ElementSetName region or a result element set, where a region created by pmx.create.region is resolved against the result mesh. Possible integral_result values are Geometry (the region length/area/volume), Field (the field integral) and FieldByGeometry (the region average of the field); field_name and component_names are required for Field and FieldByGeometry and refused for Geometry, and are matched regardless of case and stored as the result spells them. The cross_section scaling (None, Thickness or Axisymmetric) is the out-of-plane scaling of 2D output; the Line and Volume integrals take it on a 2D and a 3D result alike, as the dialog does, except that adding an Axisymmetric one to a result with a 3D mesh is refused: an axisymmetric model written with 3D output is the 2 degree segment CalculiX computes, and is integrated without a cross section. A Volume integral over 3D elements refuses any value but None. When cross_section is not given it is Axisymmetric for a Line and a Volume integral of an axisymmetric result with a 2D mesh, which so gives the values of the full revolution as its other results do, and None otherwise; 'None' given explicitly keeps the plain 2D measure. The Surface integral refuses any value but None, and integrates the faces of solid and shell elements only: a surface of a 2D result, made of element edges, is refused, and its edges are integrated with the Line integral. The thickness argument is taken only with the Thickness cross_section, where it defaults to 1.0. Possible deformation_variable_name values are Displacements, Forces, SurfaceNormals, WearDepths, MeshDeformation, DispDef and DispDefDepth.",
                  Arguments = "name: str, integral_type: str, region: Selection or Region or ElementSet or Surface, field_name: str = None, component_names: list[str] = None, integral_result: str = 'Geometry', deformation_variable_name: str = 'Displacements', unit: str = '/', cross_section: str = None, thickness: float = None",
                  Returns = "HistoryOutputFromIntegrationDraft")]
        public ResultHistoryOutputFromIntegrationDraftAPI create_history_output_from_integration(
            object name,
            object integral_type,
            object region,
            object field_name = null,
            object component_names = null,
            object integral_result = null,
            object deformation_variable_name = null,
            object unit = null,
            object cross_section = null,
            object thickness = null)
        {
            // The name and integral_type are required; the remaining arguments either default or
            // may be None.
            string text = PythonValueConverter.ToText(name, "name");
            string type = PythonValueConverter.ToText(integral_type, "integral_type");
            // field_name may be None because a Geometry integral takes no field, and the service
            // decides which integral_result values need one.
            string field = PythonValueConverter.ToText(field_name, "field_name", allowNone: true);
            // Defaults to "Geometry" when integral_result is not given, so a call with only a
            // name, type and region measures the region.
            string resultText = PythonValueConverter.ToTextOrDefault(integral_result, "Geometry", "integral_result");
            // Defaults to "Displacements" when deformation_variable_name is not given.
            string deformation = PythonValueConverter.ToTextOrDefault(deformation_variable_name, "Displacements", "deformation_variable_name");
            string unitText = PythonValueConverter.ToTextOrDefault(unit, "/", "unit");
            // cross_section is kept as null when not given instead of being defaulted here. This
            // lets the service tell "not given" from an explicit 'None' string, which selects the
            // plain 2D measure.
            string cross = PythonValueConverter.ToText(cross_section, "cross_section", allowNone: true);
            // thickness, component_names and region go to the service unconverted; only the
            // service knows when thickness is taken.
            return _service.CreateFromIntegration(
                text,
                type,
                field,
                component_names,
                region,
                resultText,
                deformation,
                unitText,
                cross,
                thickness);
        }

        /// <summary>
        /// Creates a draft for a new From Merged Histories result history output.
        ///
        /// Example
        /// -------
        /// src1 = ['RF_Point-0', 'RF', 'RF1']
        /// src2 = ['RF_Point-1', 'RF', 'RF1']
        /// draft = (pmx.results['Results-1'].history_outputs
        ///     .create_history_output_from_merged_histories('RF_both', src1, src2))
        /// </summary>
        [PythonAPI("Creates a From Merged Histories draft that merges two to four history components into a single history output. Each source is a HistoryComponent or a list of three strings [history_output_name, field_name, component_name]. All merged entries must share the same unit and a common reference time. This does not modify the result.",
                  Arguments = "name: str, source1: HistoryComponent or list[str], source2: HistoryComponent or list[str], source3: HistoryComponent or list[str] = None, source4: HistoryComponent or list[str] = None",
                  Returns = "HistoryOutputFromMergedHistoriesDraft")]
        public ResultHistoryOutputFromMergedHistoriesDraftAPI create_history_output_from_merged_histories(
            object name,
            object source1,
            object source2,
            object source3 = null,
            object source4 = null)
        {
            // Only the name is converted; all four sources go to the service as given. The third
            // and fourth stay null when omitted, which leaves two to four merged entries.
            string text = PythonValueConverter.ToText(name, "name");
            return _service.CreateFromMergedHistories(text, source1, source2, source3, source4);
        }

        /// <summary>
        /// Creates a draft for a new From Extracted Entry result history output.
        ///
        /// Example
        /// -------
        /// source = ['RF_Point-0', 'RF', 'RF1']
        /// draft = (pmx.results['Results-1'].history_outputs
        ///     .create_history_output_from_extracted_entry('RF_at_time_5', source, entry_name='5'))
        /// </summary>
        [PythonAPI("Creates a From Extracted Entry draft that extracts one named entry of a history component into a separate history output. The source is a HistoryComponent or a list of three strings [history_output_name, field_name, component_name]. This does not modify the result.",
                  Arguments = "name: str, source: HistoryComponent or list[str], entry_name: str",
                  Returns = "HistoryOutputFromExtractedEntryDraft")]
        public ResultHistoryOutputFromExtractedEntryDraftAPI create_history_output_from_extracted_entry(
            object name,
            object source,
            object entry_name)
        {
            // The name and entry_name are required text; the source may be a HistoryComponent or a
            // three-string list, so it is passed on raw.
            string text = PythonValueConverter.ToText(name, "name");
            string entry = PythonValueConverter.ToText(entry_name, "entry_name");
            // Returns a draft; the result changes only through add or replace.
            return _service.CreateFromExtractedEntry(text, source, entry);
        }

        /// <summary>
        /// Creates a draft for a new XY result history output.
        ///
        /// Example
        /// -------
        /// x_src = ['Spectrum', 'N', 'N']
        /// y_src = ['Spectrum', 'RF', 'RF3']
        /// draft = (pmx.results['Results-1'].history_outputs
        ///     .create_history_output_xy('RF3 vs N', x_src, y_src))
        /// </summary>
        [PythonAPI("Creates an XY draft that plots the entries of the Y history component against the values of the X history component. Each source is a HistoryComponent or a list of three strings [history_output_name, field_name, component_name]. The X component must contain exactly one entry, and the sources must share a common reference time. This does not modify the result.",
                  Arguments = "name: str, x_source: HistoryComponent or list[str], y_source: HistoryComponent or list[str]",
                  Returns = "HistoryOutputXYDraft")]
        public ResultHistoryOutputXYDraftAPI create_history_output_xy(
            object name,
            object x_source,
            object y_source)
        {
            // Only the name is converted; both sources go to the service in their Python form.
            string text = PythonValueConverter.ToText(name, "name");
            return _service.CreateXY(text, x_source, y_source);
        }

        /// <summary>
        /// Creates a draft for a new From Table result history output.
        ///
        /// Example
        /// -------
        /// draft = (pmx.results['Results-1'].history_outputs
        ///     .create_history_output_from_table(
        ///         name='Spectrum_extract',
        ///         data_points=[[0.0, 1.0, 2.0], [1.0, 3.0, 4.0]],
        ///         y_column_names=['RF1', 'RF2']))
        /// </summary>
        [PythonAPI("Creates a From Table draft from user-defined data. Every row of data_points holds the X value followed by one value per Y column, and all rows must be of equal length. The number of Y columns is taken from the row length; y_column_names defaults to 'Y1', 'Y2', ... This does not modify the result.",
                  Arguments = "name: str, data_points: list[list[float]], y_column_names: list[str] = None, x_axis_unit: str = '/', y_axis_unit: str = '/'",
                  Returns = "HistoryOutputFromTableDraft")]
        public ResultHistoryOutputFromTableDraftAPI create_history_output_from_table(
            object name,
            object data_points,
            object y_column_names = null,
            object x_axis_unit = null,
            object y_axis_unit = null)
        {
            // data_points and y_column_names are left raw for the service, which reads the row
            // length and the optional column names.
            string text = PythonValueConverter.ToText(name, "name");
            // Both axis units default to "/" independently, so either can be given alone.
            string xUnitText = PythonValueConverter.ToTextOrDefault(x_axis_unit, "/", "x_axis_unit");
            string yUnitText = PythonValueConverter.ToTextOrDefault(y_axis_unit, "/", "y_axis_unit");
            return _service.CreateFromTable(text, data_points, y_column_names, xUnitText, yUnitText);
        }

        /// <summary>
        /// Creates a draft for a new minimum filter object.
        ///
        /// Example
        /// -------
        /// min_filter = pmx.results['Results-1'].history_outputs.create_minimum_filter('Column')
        /// </summary>
        [PythonAPI("Creates a minimum history-output filter. Possible return_value values are Row and Column.",
                  Arguments = "return_value: str = 'Column'",
                  Returns = "HistoryOutputFilter")]
        public ResultHistoryOutputFilterAPI create_minimum_filter(object return_value = null)
        {
            // When no return_value is given it falls back to "Column".
            string returnValue = PythonValueConverter.ToTextOrDefault(return_value, "Column", "return_value");
            // Minimum and maximum share one builder that differs only in the filter type.
            return CreateMinMaxFilter(HistoryResultFilterTypeEnum.Minimum, returnValue);
        }

        /// <summary>
        /// Creates a draft for a new maximum filter object.
        ///
        /// Example
        /// -------
        /// max_filter = pmx.results['Results-1'].history_outputs.create_maximum_filter('Column')
        /// </summary>
        [PythonAPI("Creates a maximum history-output filter. Possible return_value values are Row and Column.",
                  Arguments = "return_value: str = 'Column'",
                  Returns = "HistoryOutputFilter")]
        public ResultHistoryOutputFilterAPI create_maximum_filter(object return_value = null)
        {
            // Same default as the minimum filter: "Column".
            string returnValue = PythonValueConverter.ToTextOrDefault(return_value, "Column", "return_value");
            // Builds the filter the same way as create_minimum_filter, with Maximum as the type.
            return CreateMinMaxFilter(HistoryResultFilterTypeEnum.Maximum, returnValue);
        }

        /// <summary>
        /// Creates a draft for a new sum filter object.
        ///
        /// Example
        /// -------
        /// sum_filter = pmx.results['Results-1'].history_outputs.create_sum_filter('Columns')
        /// </summary>
        [PythonAPI("Creates a sum history-output filter. Possible operate_on values are Rows and Columns.",
                  Arguments = "operate_on: str = 'Columns'",
                  Returns = "HistoryOutputFilter")]
        public ResultHistoryOutputFilterAPI create_sum_filter(object operate_on = null)
        {
            // When no operate_on is given it falls back to "Columns". The plural names differ from
            // the Row/Column values of the min/max filters.
            string operateOn = PythonValueConverter.ToTextOrDefault(operate_on, "Columns", "operate_on");
            // Sum and average share the aggregate builder.
            return CreateAggregateFilter(HistoryResultFilterTypeEnum.Sum, operateOn);
        }

        /// <summary>
        /// Creates a draft for a new average filter object.
        ///
        /// Example
        /// -------
        /// average_filter = pmx.results['Results-1'].history_outputs.create_average_filter('Columns')
        /// </summary>
        [PythonAPI("Creates an average history-output filter. Possible operate_on values are Rows and Columns.",
                  Arguments = "operate_on: str = 'Columns'",
                  Returns = "HistoryOutputFilter")]
        public ResultHistoryOutputFilterAPI create_average_filter(object operate_on = null)
        {
            string operateOn = PythonValueConverter.ToTextOrDefault(operate_on, "Columns", "operate_on");
            // The builder used by create_sum_filter, with Average as the type.
            return CreateAggregateFilter(HistoryResultFilterTypeEnum.Average, operateOn);
        }

        /// <summary>
        /// Creates one From Field result history output and adds it to the current result.
        ///
        /// Example
        /// -------
        /// pmx.results['Results-1'].history_outputs.add_from_field('RF_1+2', 'RF', ['RF1', 'RF2'],
        ///     pt1.create_selection(CAE.MeshTypeEnum.Node), complex_result_type='RealAtAngle', complex_angle_deg=90.0)
        /// </summary>
        [PythonAPI("Creates a From Field history output and adds it to the current result, in one call. It takes the arguments of create_history_output_from_field, the options of its draft and the optional filters. An option that is not given keeps the default of the draft. As in the dialog, complex_result_type other than Real needs complex results, complex_angle_deg is taken only with RealAtAngle, and harmonic=True only for complex results with Real and a single step_id and increment_id.",
                  Arguments = "name: str, field_name: str, component_names: list[str], region: Selection or Region or NodeSet or Surface, complex_result_type: str = None, complex_angle_deg: float = None, step_id: int = None, increment_id: int = None, harmonic: bool = None, output_node_coordinates: str = None, filter1: HistoryOutputFilter = None, filter2: HistoryOutputFilter = None",
                  Returns = "HistoryOutput")]
        public ResultHistoryOutputAPI add_from_field(object name, object field_name, object component_names, object region,
                                                     object complex_result_type = null, object complex_angle_deg = null,
                                                     object step_id = null, object increment_id = null, object harmonic = null,
                                                     object output_node_coordinates = null,
                                                     object filter1 = null, object filter2 = null)
        {
            // Every argument is converted before the draft is built, so a bad argument fails
            // before the service is called.
            string text = PythonValueConverter.ToText(name, "name");
            string field = PythonValueConverter.ToText(field_name, "field_name");
            // Optional text options stay null when not given, and ApplyFromFieldOptions then
            // leaves that draft setting alone.
            string complexResultType = PythonValueConverter.ToText(complex_result_type, "complex_result_type", allowNone: true);
            string coordinates = PythonValueConverter.ToText(output_node_coordinates, "output_node_coordinates", allowNone: true);
            // Filters are unwrapped to the filter API type with the third argument true. The same
            // call for the draft in add passes false.
            var first = PythonValueConverter.ToApiObject<ResultHistoryOutputFilterAPI>(filter1, "filter1", true);
            var second = PythonValueConverter.ToApiObject<ResultHistoryOutputFilterAPI>(filter2, "filter2", true);

            // Builds the draft just as create_history_output_from_field does.
            ResultHistoryOutputFromFieldDraftAPI draft = _service.CreateFromField(text, field, component_names, region);
            // Applies only the options given. For example, with complex_result_type 'RealAtAngle'
            // and complex_angle_deg 90.0, those two are set and step_id, increment_id, harmonic
            // and coordinates keep the draft defaults.
            ApplyFromFieldOptions(draft, complexResultType, complex_angle_deg, step_id, increment_id, harmonic, coordinates);
            // Filters go on last, then the draft goes through add, which returns the output under
            // the name the service reports.
            return add(WithFilters(draft, first, second));
        }

        [PythonAPI("Replaces a From Field history output, in one call.",
                  Arguments = "old_name: str, and the arguments of add_from_field",
                  Returns = "HistoryOutput")]
        public ResultHistoryOutputAPI replace_from_field(object old_name, object name, object field_name, object component_names, object region,
                                                         object complex_result_type = null, object complex_angle_deg = null,
                                                         object step_id = null, object increment_id = null, object harmonic = null,
                                                         object output_node_coordinates = null,
                                                         object filter1 = null, object filter2 = null)
        {
            // old_name is converted first, then the new definition is built exactly as in
            // add_from_field.
            string oldText = PythonValueConverter.ToText(old_name, "old_name");
            string text = PythonValueConverter.ToText(name, "name");
            string field = PythonValueConverter.ToText(field_name, "field_name");
            string complexResultType = PythonValueConverter.ToText(complex_result_type, "complex_result_type", allowNone: true);
            string coordinates = PythonValueConverter.ToText(output_node_coordinates, "output_node_coordinates", allowNone: true);
            var first = PythonValueConverter.ToApiObject<ResultHistoryOutputFilterAPI>(filter1, "filter1", true);
            var second = PythonValueConverter.ToApiObject<ResultHistoryOutputFilterAPI>(filter2, "filter2", true);

            // The new draft may carry a different name from old_name; the service decides the
            // stored name.
            ResultHistoryOutputFromFieldDraftAPI draft = _service.CreateFromField(text, field, component_names, region);
            ApplyFromFieldOptions(draft, complexResultType, complex_angle_deg, step_id, increment_id, harmonic, coordinates);
            // replace hands over the old name and the finished draft; replace's rule that the
            // draft must match the replaced output's type applies here too.
            return replace(oldText, WithFilters(draft, first, second));
        }

        [PythonAPI("Creates a From Equation history output and adds it to the current result, in one call.",
                  Arguments = "name: str, equation: str, unit: str = '/', filter1: HistoryOutputFilter = None, filter2: HistoryOutputFilter = None",
                  Returns = "HistoryOutput")]
        public ResultHistoryOutputAPI add_from_equation(object name, object equation, object unit = null,
                                                        object filter1 = null, object filter2 = null)
        {
            // The name and equation are required; unit falls back to "/" as in
            // create_history_output_from_equation.
            string text = PythonValueConverter.ToText(name, "name");
            string expression = PythonValueConverter.ToText(equation, "equation");
            string unitText = PythonValueConverter.ToTextOrDefault(unit, "/", "unit");
            // Both filters are optional and independent; a null filter leaves that slot of the
            // draft as it is.
            var first = PythonValueConverter.ToApiObject<ResultHistoryOutputFilterAPI>(filter1, "filter1", true);
            var second = PythonValueConverter.ToApiObject<ResultHistoryOutputFilterAPI>(filter2, "filter2", true);

            // Draft creation, filters and add are chained in one expression; a failure at any step
            // stops before the result changes.
            return add(WithFilters(_service.CreateFromEquation(text, expression, unitText), first, second));
        }

        [PythonAPI("Replaces a From Equation history output, in one call.",
                  Arguments = "old_name: str, and the arguments of add_from_equation",
                  Returns = "HistoryOutput")]
        public ResultHistoryOutputAPI replace_from_equation(object old_name, object name, object equation, object unit = null,
                                                            object filter1 = null, object filter2 = null)
        {
            // old_name is read first; the rest repeats add_from_equation's conversions.
            string oldText = PythonValueConverter.ToText(old_name, "old_name");
            string text = PythonValueConverter.ToText(name, "name");
            string expression = PythonValueConverter.ToText(equation, "equation");
            string unitText = PythonValueConverter.ToTextOrDefault(unit, "/", "unit");
            var first = PythonValueConverter.ToApiObject<ResultHistoryOutputFilterAPI>(filter1, "filter1", true);
            var second = PythonValueConverter.ToApiObject<ResultHistoryOutputFilterAPI>(filter2, "filter2", true);

            // Same chain as add_from_equation, but replace is the final step, given the old name.
            return replace(oldText, WithFilters(_service.CreateFromEquation(text, expression, unitText), first, second));
        }

        [PythonAPI("Creates a From Integration history output and adds it to the current result, in one call. It takes the arguments of create_history_output_from_integration plus the optional filters.",
                  Arguments = "name: str, integral_type: str, region: Selection or Region or ElementSet or Surface, field_name: str = None, component_names: list[str] = None, integral_result: str = 'Geometry', deformation_variable_name: str = 'Displacements', unit: str = '/', cross_section: str = None, thickness: float = None, filter1: HistoryOutputFilter = None, filter2: HistoryOutputFilter = None",
                  Returns = "HistoryOutput")]
        public ResultHistoryOutputAPI add_from_integration(object name, object integral_type, object region,
                                                           object field_name = null, object component_names = null,
                                                           object integral_result = null, object deformation_variable_name = null,
                                                           object unit = null, object cross_section = null, object thickness = null,
                                                           object filter1 = null, object filter2 = null)
        {
            // Conversions and defaults match create_history_output_from_integration exactly, so
            // both paths build identical drafts from identical arguments.
            string text = PythonValueConverter.ToText(name, "name");
            string type = PythonValueConverter.ToText(integral_type, "integral_type");
            string field = PythonValueConverter.ToText(field_name, "field_name", allowNone: true);
            string resultText = PythonValueConverter.ToTextOrDefault(integral_result, "Geometry", "integral_result");
            string deformation = PythonValueConverter.ToTextOrDefault(deformation_variable_name, "Displacements", "deformation_variable_name");
            string unitText = PythonValueConverter.ToTextOrDefault(unit, "/", "unit");
            // cross_section stays null when omitted, leaving the service to pick the default for
            // this integral.
            string cross = PythonValueConverter.ToText(cross_section, "cross_section", allowNone: true);
            var first = PythonValueConverter.ToApiObject<ResultHistoryOutputFilterAPI>(filter1, "filter1", true);
            var second = PythonValueConverter.ToApiObject<ResultHistoryOutputFilterAPI>(filter2, "filter2", true);

            // The service builds the draft, the filters are attached, then add stores it through
            // the command history.
            return add(WithFilters(
                _service.CreateFromIntegration(text, type, field, component_names, region, resultText, deformation, unitText, cross, thickness),
                first, second));
        }

        [PythonAPI("Replaces a From Integration history output, in one call.",
                  Arguments = "old_name: str, and the arguments of add_from_integration",
                  Returns = "HistoryOutput")]
        public ResultHistoryOutputAPI replace_from_integration(object old_name, object name, object integral_type, object region,
                                                               object field_name = null, object component_names = null,
                                                               object integral_result = null, object deformation_variable_name = null,
                                                               object unit = null, object cross_section = null, object thickness = null,
                                                               object filter1 = null, object filter2 = null)
        {
            // old_name is converted first, then the same integration arguments as in
            // add_from_integration.
            string oldText = PythonValueConverter.ToText(old_name, "old_name");
            string text = PythonValueConverter.ToText(name, "name");
            string type = PythonValueConverter.ToText(integral_type, "integral_type");
            string field = PythonValueConverter.ToText(field_name, "field_name", allowNone: true);
            string resultText = PythonValueConverter.ToTextOrDefault(integral_result, "Geometry", "integral_result");
            string deformation = PythonValueConverter.ToTextOrDefault(deformation_variable_name, "Displacements", "deformation_variable_name");
            string unitText = PythonValueConverter.ToTextOrDefault(unit, "/", "unit");
            string cross = PythonValueConverter.ToText(cross_section, "cross_section", allowNone: true);
            var first = PythonValueConverter.ToApiObject<ResultHistoryOutputFilterAPI>(filter1, "filter1", true);
            var second = PythonValueConverter.ToApiObject<ResultHistoryOutputFilterAPI>(filter2, "filter2", true);

            // The new integration draft replaces the named output; replace checks that the draft
            // type fits.
            return replace(oldText, WithFilters(
                _service.CreateFromIntegration(text, type, field, component_names, region, resultText, deformation, unitText, cross, thickness),
                first, second));
        }

        [PythonAPI("Creates a From Merged Histories history output and adds it to the current result, in one call.",
                  Arguments = "name: str, source1: HistoryComponent or list[str], source2: HistoryComponent or list[str], source3: HistoryComponent or list[str] = None, source4: HistoryComponent or list[str] = None, filter1: HistoryOutputFilter = None, filter2: HistoryOutputFilter = None",
                  Returns = "HistoryOutput")]
        public ResultHistoryOutputAPI add_from_merged_histories(object name, object source1, object source2,
                                                                object source3 = null, object source4 = null,
                                                                object filter1 = null, object filter2 = null)
        {
            // Sources stay raw for the service; only the name and the two filters are converted
            // here.
            string text = PythonValueConverter.ToText(name, "name");
            var first = PythonValueConverter.ToApiObject<ResultHistoryOutputFilterAPI>(filter1, "filter1", true);
            var second = PythonValueConverter.ToApiObject<ResultHistoryOutputFilterAPI>(filter2, "filter2", true);

            // Omitted third and fourth sources reach the service as null.
            return add(WithFilters(
                _service.CreateFromMergedHistories(text, source1, source2, source3, source4), first, second));
        }

        [PythonAPI("Replaces a From Merged Histories history output, in one call.",
                  Arguments = "old_name: str, and the arguments of add_from_merged_histories",
                  Returns = "HistoryOutput")]
        public ResultHistoryOutputAPI replace_from_merged_histories(object old_name, object name, object source1, object source2,
                                                                    object source3 = null, object source4 = null,
                                                                    object filter1 = null, object filter2 = null)
        {
            // old_name, the name and the filters are converted; the sources go through unchanged.
            string oldText = PythonValueConverter.ToText(old_name, "old_name");
            string text = PythonValueConverter.ToText(name, "name");
            var first = PythonValueConverter.ToApiObject<ResultHistoryOutputFilterAPI>(filter1, "filter1", true);
            var second = PythonValueConverter.ToApiObject<ResultHistoryOutputFilterAPI>(filter2, "filter2", true);

            // Builds the merged draft and replaces the old output with it.
            return replace(oldText, WithFilters(
                _service.CreateFromMergedHistories(text, source1, source2, source3, source4), first, second));
        }

        [PythonAPI("Creates a From Extracted Entry history output and adds it to the current result, in one call.",
                  Arguments = "name: str, source: HistoryComponent or list[str], entry_name: str, filter1: HistoryOutputFilter = None, filter2: HistoryOutputFilter = None",
                  Returns = "HistoryOutput")]
        public ResultHistoryOutputAPI add_from_extracted_entry(object name, object source, object entry_name,
                                                               object filter1 = null, object filter2 = null)
        {
            // The name and entry_name are required text; the source stays raw.
            string text = PythonValueConverter.ToText(name, "name");
            string entry = PythonValueConverter.ToText(entry_name, "entry_name");
            var first = PythonValueConverter.ToApiObject<ResultHistoryOutputFilterAPI>(filter1, "filter1", true);
            var second = PythonValueConverter.ToApiObject<ResultHistoryOutputFilterAPI>(filter2, "filter2", true);

            // Builds, filters and adds the extracted-entry draft in one expression.
            return add(WithFilters(
                _service.CreateFromExtractedEntry(text, source, entry), first, second));
        }

        [PythonAPI("Replaces a From Extracted Entry history output, in one call.",
                  Arguments = "old_name: str, and the arguments of add_from_extracted_entry",
                  Returns = "HistoryOutput")]
        public ResultHistoryOutputAPI replace_from_extracted_entry(object old_name, object name, object source, object entry_name,
                                                                   object filter1 = null, object filter2 = null)
        {
            // Same conversions as add_from_extracted_entry, plus old_name.
            string oldText = PythonValueConverter.ToText(old_name, "old_name");
            string text = PythonValueConverter.ToText(name, "name");
            string entry = PythonValueConverter.ToText(entry_name, "entry_name");
            var first = PythonValueConverter.ToApiObject<ResultHistoryOutputFilterAPI>(filter1, "filter1", true);
            var second = PythonValueConverter.ToApiObject<ResultHistoryOutputFilterAPI>(filter2, "filter2", true);

            // Replaces the old output with the new extracted-entry draft.
            return replace(oldText, WithFilters(
                _service.CreateFromExtractedEntry(text, source, entry), first, second));
        }

        [PythonAPI("Creates an XY history output and adds it to the current result, in one call.",
                  Arguments = "name: str, x_source: HistoryComponent or list[str], y_source: HistoryComponent or list[str], filter1: HistoryOutputFilter = None, filter2: HistoryOutputFilter = None",
                  Returns = "HistoryOutput")]
        public ResultHistoryOutputAPI add_xy(object name, object x_source, object y_source,
                                             object filter1 = null, object filter2 = null)
        {
            // Only the name and the filters are converted; both axis sources go to the service
            // unchanged.
            string text = PythonValueConverter.ToText(name, "name");
            var first = PythonValueConverter.ToApiObject<ResultHistoryOutputFilterAPI>(filter1, "filter1", true);
            var second = PythonValueConverter.ToApiObject<ResultHistoryOutputFilterAPI>(filter2, "filter2", true);

            // Builds the XY draft, attaches the filters and adds it.
            return add(WithFilters(_service.CreateXY(text, x_source, y_source), first, second));
        }

        [PythonAPI("Replaces an XY history output, in one call.",
                  Arguments = "old_name: str, and the arguments of add_xy",
                  Returns = "HistoryOutput")]
        public ResultHistoryOutputAPI replace_xy(object old_name, object name, object x_source, object y_source,
                                                 object filter1 = null, object filter2 = null)
        {
            // old_name plus the add_xy conversions.
            string oldText = PythonValueConverter.ToText(old_name, "old_name");
            string text = PythonValueConverter.ToText(name, "name");
            var first = PythonValueConverter.ToApiObject<ResultHistoryOutputFilterAPI>(filter1, "filter1", true);
            var second = PythonValueConverter.ToApiObject<ResultHistoryOutputFilterAPI>(filter2, "filter2", true);

            // The XY draft replaces the output named by old_name.
            return replace(oldText, WithFilters(_service.CreateXY(text, x_source, y_source), first, second));
        }

        [PythonAPI("Creates a From Table history output and adds it to the current result, in one call.",
                  Arguments = "name: str, data_points: list[list[float]], y_column_names: list[str] = None, x_axis_unit: str = '/', y_axis_unit: str = '/', filter1: HistoryOutputFilter = None, filter2: HistoryOutputFilter = None",
                  Returns = "HistoryOutput")]
        public ResultHistoryOutputAPI add_from_table(object name, object data_points, object y_column_names = null,
                                                     object x_axis_unit = null, object y_axis_unit = null,
                                                     object filter1 = null, object filter2 = null)
        {
            // Both axis units default to "/" separately, as in create_history_output_from_table.
            string text = PythonValueConverter.ToText(name, "name");
            string xUnitText = PythonValueConverter.ToTextOrDefault(x_axis_unit, "/", "x_axis_unit");
            string yUnitText = PythonValueConverter.ToTextOrDefault(y_axis_unit, "/", "y_axis_unit");
            var first = PythonValueConverter.ToApiObject<ResultHistoryOutputFilterAPI>(filter1, "filter1", true);
            var second = PythonValueConverter.ToApiObject<ResultHistoryOutputFilterAPI>(filter2, "filter2", true);

            // The table data and the column names are checked by the service when it builds the
            // draft, before add is reached.
            return add(WithFilters(
                _service.CreateFromTable(text, data_points, y_column_names, xUnitText, yUnitText), first, second));
        }

        [PythonAPI("Replaces a From Table history output, in one call.",
                  Arguments = "old_name: str, and the arguments of add_from_table",
                  Returns = "HistoryOutput")]
        public ResultHistoryOutputAPI replace_from_table(object old_name, object name, object data_points, object y_column_names = null,
                                                         object x_axis_unit = null, object y_axis_unit = null,
                                                         object filter1 = null, object filter2 = null)
        {
            // old_name plus the add_from_table conversions.
            string oldText = PythonValueConverter.ToText(old_name, "old_name");
            string text = PythonValueConverter.ToText(name, "name");
            string xUnitText = PythonValueConverter.ToTextOrDefault(x_axis_unit, "/", "x_axis_unit");
            string yUnitText = PythonValueConverter.ToTextOrDefault(y_axis_unit, "/", "y_axis_unit");
            var first = PythonValueConverter.ToApiObject<ResultHistoryOutputFilterAPI>(filter1, "filter1", true);
            var second = PythonValueConverter.ToApiObject<ResultHistoryOutputFilterAPI>(filter2, "filter2", true);

            // Replaces the old output with the new table draft.
            return replace(oldText, WithFilters(
                _service.CreateFromTable(text, data_points, y_column_names, xUnitText, yUnitText), first, second));
        }

        /// <summary>
        /// Validates and adds a result history output.
        ///
        /// Example
        /// -------
        /// output = pmx.HistoryOutputFromEquation('Energy field')
        /// output.expressions.append(pmx.HistoryOutputFromEquationExpression("('ELSE' @ Whole Model)"))
        /// pmx.results['Results-1'].history_outputs.add(output)
        /// </summary>
        [PythonAPI("Validates and adds a result history-output draft using command history.",
                  Arguments = "output: HistoryOutputDraft",
                  Returns = "HistoryOutput")]
        public ResultHistoryOutputAPI add(object output)
        {
            // Any draft type is taken through its shared base type; the third argument is false
            // here, where the optional filters pass true.
            ResultHistoryOutputDraftAPI draft = PythonValueConverter.ToApiObject<ResultHistoryOutputDraftAPI>(output, "output", false);
            // The service validates and stores the draft through the command history, then returns
            // the name it was stored under.
            string name = _service.AddHistoryOutput(_resultName, draft);
            // Looks up the stored name rather than the draft's own, so the returned object matches
            // what the result now holds.
            return this[name];
        }

        [PythonAPI("Validates and replaces a result history-output definition using command history. The draft must be of the type the replaced output is made by.",
                  Arguments = "old_name: str, output: HistoryOutputDraft",
                  Returns = "HistoryOutput")]
        public ResultHistoryOutputAPI replace(object old_name, object output)
        {
            // The old name is converted before the draft, so a bad old_name is reported first.
            string oldName = PythonValueConverter.ToText(old_name, "old_name");
            ResultHistoryOutputDraftAPI draft = PythonValueConverter.ToApiObject<ResultHistoryOutputDraftAPI>(output, "output", false);
            // The service returns the name of the new definition, which may differ from old_name
            // when the draft was given another name.
            string name = _service.ReplaceHistoryOutput(_resultName, oldName, draft);
            // The returned object is found by the new name; the old name may no longer exist.
            return this[name];
        }

        [PythonAPI("Renames a user-defined result history output using command history. Solver-generated history outputs cannot be renamed.",
                  Arguments = "old_name: str, new_name: str",
                  Returns = "None")]
        public void rename(object old_name, object new_name)
        {
            // Both names are required text. Any refusal of solver-generated outputs happens in the
            // service.
            string oldName = PythonValueConverter.ToText(old_name, "old_name");
            string newName = PythonValueConverter.ToText(new_name, "new_name");
            // Nothing is returned; scripts look the output up again by new_name afterwards.
            _service.RenameHistoryOutput(_resultName, oldName, newName);
        }

        [PythonAPI("Validates and duplicates user-defined result history outputs using command history. Solver-generated history outputs cannot be duplicated.",
                  Arguments = "names: list[str] or str",
                  Returns = "None")]
        public void duplicate(object names)
        {
            // names may be a list or a single string; the service parses either form.
            _service.DuplicateHistoryOutputs(_resultName, names);
        }

        [PythonAPI("Validates and removes result history outputs using command history.",
                  Arguments = "names: list[str] or str",
                  Returns = "None")]
        public void remove(object names)
        {
            // Like duplicate, accepts one name or a list and leaves the parsing to the service.
            _service.RemoveHistoryOutputs(_resultName, names);
        }

        /// <summary>
        /// Validates and removes named field objects from a result history output.
        ///
        /// Example
        /// -------
        /// pmx.results['Results-1'].history_outputs.remove_fields(
        ///     'Reaction force: RF1, SPECTRUM, Point-0', ['RF2', 'U3'])
        /// </summary>
        [PythonAPI("Validates and removes fields from a result history output using command history.",
                  Arguments = "history_output_name: str, field_names: list[str]",
                  Returns = "None")]
        public void remove_fields(object history_output_name, object field_names)
        {
            // The output name is converted here; field_names stays raw for the service to read as
            // a list.
            string outputName = PythonValueConverter.ToText(history_output_name, "history_output_name");
            _service.RemoveHistoryFields(_resultName, outputName, field_names);
        }

        /// <summary>
        /// Validates and removes named components from a result history-output field.
        ///
        /// Example
        /// -------
        /// pmx.results['Results-1'].history_outputs.remove_components(
        ///     'Reaction force: RF1, SPECTRUM, Point-0', 'RF', ['RF2', 'RF3'])
        /// </summary>
        [PythonAPI("Validates and removes components from a result history-output field using command history.",
                  Arguments = "history_output_name: str, field_name: str, component_names: list[str]",
                  Returns = "None")]
        public void remove_components(object history_output_name, object field_name, object component_names)
        {
            // The output and field names are required text; component_names is passed as given.
            string outputName = PythonValueConverter.ToText(history_output_name, "history_output_name");
            string fieldName = PythonValueConverter.ToText(field_name, "field_name");
            // Removes components from one field of one output within this result.
            _service.RemoveHistoryComponents(_resultName, outputName, fieldName, component_names);
        }

        /// <summary>
        /// Validates and exports the selected history outputs to one CSV file.
        ///
        /// Example
        /// -------
        /// pmx.results['Results-1'].history_outputs.export_to_csv(
        ///     r'C:\Temp\All history outputs.csv', ['Reaction force'])
        /// </summary>
        [PythonAPI("Validates and exports all fields and components of the selected result history outputs to CSV using command history.",
                  Arguments = "file_name: str, history_output_names: list[str], delimiter: str = ','",
                  Returns = "None")]
        public void export_to_csv(object file_name, object history_output_names, object delimiter = null)
        {
            // file_name is required; history_output_names stays raw, since the service reads the
            // list.
            string fileName = PythonValueConverter.ToText(file_name, "file_name");
            // The delimiter falls back to "," when not given.
            string delimiterText = PythonValueConverter.ToTextOrDefault(delimiter, ",", "delimiter");
            _service.ExportHistoryOutputsToCsv(_resultName, fileName, history_output_names, delimiterText);
        }

        /// <summary>
        /// Fills in only the From Field options that were given. Every null test means "not given",
        /// so the draft keeps its defaults for the rest. Assignments run in the order written, so
        /// complex_result_type is in place before complex_angle_deg, and step_id and increment_id
        /// before harmonic, when the draft's setters run.
        /// </summary>
        private static void ApplyFromFieldOptions(ResultHistoryOutputFromFieldDraftAPI draft, string complexResultType,
                                                  object complexAngleDeg, object stepId, object incrementId, object harmonic,
                                                  string outputNodeCoordinates)
        {
            // Already converted to text by the caller; null here means the argument was omitted.
            if (complexResultType != null)
            {
                draft.complex_result_type = complexResultType;
            }

            // Tested against the raw object because the conversion to a number happens only when a
            // value was supplied.
            if (complexAngleDeg != null)
            {
                // Converted with ToFiniteDouble, so the angle reaches the draft as a finite
                // double.
                draft.complex_angle_deg = PythonValueConverter.ToFiniteDouble(complexAngleDeg, "complex_angle_deg");
            }

            if (stepId != null)
            {
                // step_id becomes an int only when given; otherwise the draft's own step stays.
                draft.step_id = PythonValueConverter.ToInt(stepId, "step_id");
            }

            if (incrementId != null)
            {
                // Converted independently of step_id, so either can be given alone.
                draft.increment_id = PythonValueConverter.ToInt(incrementId, "increment_id");
            }

            if (harmonic != null)
            {
                // Converted to bool only when supplied; omitting it leaves the draft's harmonic
                // setting.
                draft.harmonic = PythonValueConverter.ToBool(harmonic, "harmonic");
            }

            if (outputNodeCoordinates != null)
            {
                // Text already converted by the caller; set only when provided.
                draft.output_node_coordinates = outputNodeCoordinates;
            }
        }

        /// <summary>
        /// Generic over the draft type so the add_ and replace_ methods keep the concrete draft
        /// type without a cast.
        /// </summary>
        private static TDraft WithFilters<TDraft>(TDraft draft, ResultHistoryOutputFilterAPI filter1,
                                                  ResultHistoryOutputFilterAPI filter2) where TDraft : ResultHistoryOutputDraftAPI
        {
            // The filters are independent of each other, each may be given alone.
            if (filter1 != null)
            {
                // Only a given filter is written, so passing None cannot clear a filter the draft
                // already holds.
                draft.filter1 = filter1;
            }

            if (filter2 != null)
            {
                draft.filter2 = filter2;
            }

            // The same draft instance is returned, now changed; no copy is made.
            return draft;
        }

        /// <summary>
        /// Short printed form, built from the names read at call time.
        /// </summary>
        public override string ToString()
        {
            // Reads the names afresh so the text matches the collection at print time.
            string[] names = _dataService.GetHistoryOutputNames(_resultName);
            return Format(names, false);
        }
        /// <summary>
        /// Full form for the base class; differs from ToString only in how the name list is shown.
        /// </summary>
        protected override string ToFullString()
        {
            string[] names = _dataService.GetHistoryOutputNames(_resultName);
            return Format(names, true);
        }
        /// <summary>
        /// Shared by both string forms. With the names "A" and "B" the output starts
        /// "HistoryOutputs(count=2, names=", followed by the short or full display of the list,
        /// then ")".
        /// </summary>
        private static string Format(string[] names, bool full)
        {
            var outputNames = new StringListAPI(names);
            // The count is taken from the array itself, so it equals len() at the moment of
            // formatting.
            return $"HistoryOutputs(count={names.Length}" +
                $", names={(full ? outputNames.GetFullDisplayString() : outputNames.ToString())})";
        }

        /// <summary>
        /// Turns the return_value text into HistoryFilterReturnValueEnum, then maps it to the
        /// filter setting.
        /// </summary>
        private static ResultHistoryOutputFilterAPI CreateMinMaxFilter(HistoryResultFilterTypeEnum type, string returnValue)
        {
            var value = PythonValueConverter.ToEnum<HistoryFilterReturnValueEnum>(returnValue, "return_value");
            // Row maps to HistoryResultFilter.Row and every other parsed value to
            // HistoryResultFilter.Column, so 'Column' gives Column.
            return new ResultHistoryOutputFilterAPI(type,
                value == HistoryFilterReturnValueEnum.Row ? HistoryResultFilter.Row : HistoryResultFilter.Column);
        }

        /// <summary>
        /// Same pattern for sum and average, parsing operate_on into HistoryFilterOperateOnEnum.
        /// </summary>
        private static ResultHistoryOutputFilterAPI CreateAggregateFilter(HistoryResultFilterTypeEnum type, string operateOn)
        {
            var value = PythonValueConverter.ToEnum<HistoryFilterOperateOnEnum>(operateOn, "operate_on");
            // Rows maps to HistoryResultFilter.Rows and any other parsed value to Columns.
            return new ResultHistoryOutputFilterAPI(type,
                value == HistoryFilterOperateOnEnum.Rows ? HistoryResultFilter.Rows : HistoryResultFilter.Columns);
        }
    }
}
