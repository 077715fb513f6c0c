/*
 * Validates arguments passed in from the Python scripting layer, builds draft objects for result
 * history outputs, and applies add, replace, rename, duplicate, export and remove requests to the
 * current result through a command gateway. Checking happens in two stages. The Create* methods
 * check only the shape of the arguments and never touch a result. Add and Replace turn a draft
 * into a ResultHistoryOutput with CreateBase, then Validate checks it against the current
 * FeResults and rewrites names the user typed into their stored spelling. Every mutating method
 * resolves the current result first and calls EnsureCommandsAvailable just before its single
 * gateway call, so any validation error is raised before a command is sent.
 */
using CaeGlobals;
using CaeMesh;
using CaeResults;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace APIs.Python
{
    /// <summary>
    /// Holds no state of its own beyond the four injected collaborators; every result lookup is
    /// repeated per call through the resolver.
    /// </summary>
    internal class ResultHistoryOutputService
    {
        private readonly ResultResolver _resolver;
        private readonly SelectionService _selectionService;
        /// <summary>
        /// May be null in a read-only context: GetDefaultCrossSection falls back to Global and
        /// EnsureCommandsAvailable throws instead of dereferencing it.
        /// </summary>
        private readonly IPythonCommandGateway _commandGateway;
        private readonly PythonFileNameResolver _fileNameResolver;

        public ResultHistoryOutputService(ResultResolver resolver, SelectionService selectionService,
            IPythonCommandGateway commandGateway, PythonFileNameResolver fileNameResolver)
        {
            _resolver = resolver;
            _selectionService = selectionService;
            _commandGateway = commandGateway;
            _fileNameResolver = fileNameResolver;
        }

        /// <summary>
        /// Checks arguments only, without a result. The region must be a "nodes" selection or a
        /// named node set or surface; whether the field, components and region exist is checked
        /// later by ValidateFromField.
        /// </summary>
        public ResultHistoryOutputFromFieldDraftAPI CreateFromField(string name, string fieldName,
            object componentNames, object region)
        {
            // Empty, whitespace-only and duplicate component names (compared ignoring case) are
            // rejected by ValidateStringList before the draft is built.
            ValidateNameSyntax(name);
            ValidateRequiredString(fieldName, "field_name");
            string[] componentNamesAPI = PythonStringListConverter.ToStringArray(componentNames, "component_names");
            ValidateStringList(componentNamesAPI, "component_names");
            ValidateRegionArgument(region, "nodes", RegionTypeEnum.NodeSetName, RegionTypeEnum.SurfaceName);
            return new ResultHistoryOutputFromFieldDraftAPI(name, fieldName, componentNamesAPI, region);
        }

        /// <summary>
        /// The unit must not be None but may be an empty string. The equation is checked for
        /// non-blank content before trimming, so whitespace-only input fails here rather than
        /// becoming a bare "=".
        /// </summary>
        public ResultHistoryOutputFromEquationDraftAPI CreateFromEquation(string name, string equation, string unit)
        {
            ValidateNameSyntax(name);
            ValidateRequiredString(equation, "equation");
            if (unit == null)
                throw new PythonAPIException("The argument 'unit' must not be None.");
            // Normalises the leading equals sign: " A + B " becomes "=A + B", while "=A" is kept
            // as it is; the equation text is not parsed until ValidateFromEquation.
            string equationAPI = equation.Trim();
            if (!equationAPI.StartsWith("="))
                equationAPI = "=" + equationAPI;
            return new ResultHistoryOutputFromEquationDraftAPI(name, equationAPI, unit);
        }

        /// <summary>
        /// Builds an integration draft. Which arguments are required depends on integral_result and
        /// cross_section, and which region kinds are accepted depends on integral_type.
        /// </summary>
        public ResultHistoryOutputFromIntegrationDraftAPI CreateFromIntegration(string name, string integralType,
            string fieldName, object componentNames, object region, string integralResult,
            string deformationVariableName, string unit, string crossSection, object thickness)
        {
            ValidateNameSyntax(name);
            // A null integral_result parses to Geometry, so leaving it out makes field_name and
            // component_names forbidden instead of required.
            IntegralTypeEnum integralTypeEnum = ParseIntegralType(integralType);
            IntegralResultEnum integralResultEnum = ParseIntegralResult(integralResult);
            string[] componentNamesAPI = null;
            if (integralResultEnum != IntegralResultEnum.Geometry)
            {
                ValidateRequiredString(fieldName, "field_name");
                componentNamesAPI = PythonStringListConverter.ToStringArray(componentNames, "component_names");
                ValidateStringList(componentNamesAPI, "component_names");
            }
            else if (fieldName != null || componentNames != null)
            {
                throw new PythonAPIException("The arguments 'field_name' and 'component_names' are not used by the " +
                    "Geometry integral_result, so they must not be given.");
            }
            string deformationVariableNameAPI = PythonDeformationVariable.ToModelName(deformationVariableName,
                "deformation_variable_name");
            if (unit == null)
                throw new PythonAPIException("The argument 'unit' must not be None.");
            // Without an explicit cross_section, Surface integrals always get Global, while Line
            // and Volume take the gateway's default, or Global when there is no gateway.
            IntegrationScaleType integrationScaleType = crossSection == null ? GetDefaultCrossSection(integralTypeEnum) :
                ParseCrossSection(crossSection);
            // The default of 1 is what reaches the draft when thickness is omitted; it is only
            // meaningful when the scale type is Thickness.
            double thicknessAPI = 1;
            if (thickness != null)
            {
                // Thickness is refused for any other scale type. For example, a Line integral with
                // cross_section omitted and thickness=2 fails unless the gateway default is
                // Thickness.
                if (integrationScaleType != IntegrationScaleType.Thickness)
                    throw new PythonAPIException("The argument 'thickness' is used only when cross_section is " +
                        "Thickness, so it must not be given.");
                thicknessAPI = PythonValueConverter.ToFiniteDouble(thickness, "thickness");
            }
            // This runs after defaulting, so a Surface integral with an explicit non-Global
            // cross_section fails here, and so does Thickness with a value of zero or below.
            ValidateCrossSection(integralTypeEnum, integrationScaleType, thicknessAPI);
            // Line integrals pass no named region types, so they accept only an "edges" selection;
            // Surface accepts a surface and anything else accepts an element set.
            if (integralTypeEnum == IntegralTypeEnum.Line)
                ValidateRegionArgument(region, "edges");
            else if (integralTypeEnum == IntegralTypeEnum.Surface)
                ValidateRegionArgument(region, "surfaces", RegionTypeEnum.SurfaceName);
            else
                ValidateRegionArgument(region, "elements", RegionTypeEnum.ElementSetName);
            // fieldName is passed as given, not trimmed or resolved; its stored spelling is fixed
            // later by ValidateFromIntegration.
            return new ResultHistoryOutputFromIntegrationDraftAPI(name, integralTypeEnum, integralResultEnum,
                fieldName, componentNamesAPI, region, deformationVariableNameAPI, unit, integrationScaleType,
                thicknessAPI);
        }

        /// <summary>
        /// Accepts two to four history components. source4 is allowed only together with source3,
        /// so the sources stay contiguous in the array passed to the draft.
        /// </summary>
        public ResultHistoryOutputFromMergedHistoriesDraftAPI CreateFromMergedHistories(string name, object source1,
            object source2, object source3, object source4)
        {
            ValidateNameSyntax(name);
            if (source3 == null && source4 != null)
            {
                throw new PythonAPIException("The argument 'source4' cannot be used without 'source3'.");
            }
            List<HistoryResultData> sources = new List<HistoryResultData>();
            sources.Add(ParseHistorySource(source1, "source1"));
            sources.Add(ParseHistorySource(source2, "source2"));
            if (source3 != null)
            {
                sources.Add(ParseHistorySource(source3, "source3"));
            }
            if (source4 != null)
            {
                sources.Add(ParseHistorySource(source4, "source4"));
            }
            // Two sources naming the same component, compared by display name and ignoring case,
            // are rejected before the result is consulted.
            ValidateUniqueHistorySources(sources);
            return new ResultHistoryOutputFromMergedHistoriesDraftAPI(name, sources.ToArray());
        }

        /// <summary>
        /// The source is only parsed here; whether the set, field and component exist is checked
        /// later by ValidateFromExtractedEntry.
        /// </summary>
        public ResultHistoryOutputFromExtractedEntryDraftAPI CreateFromExtractedEntry(string name, object source,
            string entryName)
        {
            ValidateNameSyntax(name);
            HistoryResultData sourceAPI = ParseHistorySource(source, "source");
            ValidateRequiredString(entryName, "entry_name");
            return new ResultHistoryOutputFromExtractedEntryDraftAPI(name, sourceAPI, entryName);
        }

        /// <summary>
        /// Both axes are parsed independently, so the same component may be used for X and Y;
        /// existence and dependency checks happen in ValidateXY.
        /// </summary>
        public ResultHistoryOutputXYDraftAPI CreateXY(string name, object xSource, object ySource)
        {
            ValidateNameSyntax(name);
            HistoryResultData xSourceAPI = ParseHistorySource(xSource, "x_source");
            HistoryResultData ySourceAPI = ParseHistorySource(ySource, "y_source");
            return new ResultHistoryOutputXYDraftAPI(name, xSourceAPI, ySourceAPI);
        }

        /// <summary>
        /// Takes a rectangular table whose first column is X and whose remaining columns are Y
        /// series, with optional Y names and required unit strings.
        /// </summary>
        public ResultHistoryOutputFromTableDraftAPI CreateFromTable(string name, object dataPoints,
            object yColumnNames, string xAxisUnit, string yAxisUnit)
        {
            ValidateNameSyntax(name);
            double[][] dataPointsAPI = PythonDoubleListConverter.ToDoubleArray2D(dataPoints, "data_points");
            if (dataPointsAPI.Length == 0)
                throw new PythonAPIException("The argument 'data_points' must contain at least one row.");
            // The first row sets the column count; the loop below then requires every row,
            // including the first, to match it.
            if (dataPointsAPI[0].Length < 2)
                throw new PythonAPIException("Each row in 'data_points' must contain the X value and at least " +
                    "one Y value.");
            foreach (double[] dataRow in dataPointsAPI)
            {
                if (dataRow.Length != dataPointsAPI[0].Length)
                    throw new PythonAPIException("All rows in 'data_points' must contain the same number of values.");
            }
            // Example: rows [[0, 1, 2], [1, 3, 4]] have 3 values each, giving 2 Y columns; with no
            // names given they become "Y1" and "Y2".
            int numberOfYColumns = dataPointsAPI[0].Length - 1;
            string[] yColumnNamesAPI;
            if (yColumnNames == null)
                yColumnNamesAPI = GetDefaultYColumnNames(numberOfYColumns);
            else
            {
                yColumnNamesAPI = PythonStringListConverter.ToStringArray(yColumnNames, "y_column_names");
                ValidateStringList(yColumnNamesAPI, "y_column_names");
                if (yColumnNamesAPI.Length != numberOfYColumns)
                {
                    throw new PythonAPIException("The argument 'y_column_names' must contain " + numberOfYColumns +
                        " names to match the 'data_points' columns.");
                }
            }
            if (xAxisUnit == null)
                throw new PythonAPIException("The argument 'x_axis_unit' must not be None.");
            if (yAxisUnit == null)
                throw new PythonAPIException("The argument 'y_axis_unit' must not be None.");
            return new ResultHistoryOutputFromTableDraftAPI(name, dataPointsAPI, yColumnNamesAPI, xAxisUnit,
                yAxisUnit);
        }

        /// <summary>
        /// Returns the name after validation, which is the name the gateway was given.
        /// </summary>
        public string AddHistoryOutput(string resultName, ResultHistoryOutputDraftAPI output)
        {
            if (output == null)
                throw new PythonAPIException("The argument 'output' must not be None.");
            FeResults result = ResolveCurrentResult(resultName);
            // CreateBase resolves the draft's region through the selection service for this
            // result; the resulting object is then checked and rewritten in place by Validate.
            ResultHistoryOutput historyOutput = output.CreateBase(_selectionService, resultName);
            // Must come before the gateway call: Validate rewrites field, component, region and
            // source names to their stored spelling and sets equation parent names on
            // historyOutput.
            Validate(result, historyOutput);
            EnsureCommandsAvailable();
            _commandGateway.AddResultHistoryOutput(historyOutput);
            return historyOutput.Name;
        }

        /// <summary>
        /// Replaces an existing user-defined output with one of the same kind, keeping the old
        /// entry's position for the gateway to swap.
        /// </summary>
        public string ReplaceHistoryOutput(string resultName, string oldName, ResultHistoryOutputDraftAPI output)
        {
            ValidateRequiredString(oldName, "old_name");
            if (output == null)
                throw new PythonAPIException("The argument 'output' must not be None.");
            FeResults result = ResolveCurrentResult(resultName);
            ResultHistoryOutput oldHistoryOutput = result.GetResultHistoryOutputOrNull(oldName);
            if (oldHistoryOutput == null)
            {
                throw new PythonAPIException("The result history output definition '" + oldName +
                    "' does not exist in the current result.");
            }
            // The stored spelling of the old name is used both to exclude the old entry from the
            // duplicate-name check and as the key sent to the gateway.
            string storedOldName = oldHistoryOutput.Name;
            ResultHistoryOutput historyOutput = output.CreateBase(_selectionService, resultName);
            // Changing the kind through replace is refused, with the add_/replace_ item names in
            // the message pointing to remove-and-add instead.
            if (!IsSameItemType(oldHistoryOutput, historyOutput))
            {
                throw new PythonAPIException("The result history output '" + oldHistoryOutput.Name +
                    "' is made by add_" + ResultHistoryOutputAPI.GetItemType(oldHistoryOutput) + ", so " +
                    "replace_" + ResultHistoryOutputAPI.GetItemType(historyOutput) + " cannot replace it. " +
                    "Remove it and add the new type instead.");
            }
            // Passing storedOldName lets the new output reuse the old name, or a case variant of
            // it, and lets the cycle checks ignore the entry being replaced.
            Validate(result, historyOutput, storedOldName);
            EnsureCommandsAvailable();
            _commandGateway.ReplaceResultHistoryOutput(storedOldName, historyOutput);
            return historyOutput.Name;
        }

        /// <summary>
        /// Renames a user-defined history output; history sets that exist but are not user-defined
        /// outputs are reported as not renamable.
        /// </summary>
        public void RenameHistoryOutput(string resultName, string oldName, string newName)
        {
            ValidateRequiredString(oldName, "old_name");
            FeResults result = ResolveCurrentResult(resultName);
            // Throws if no history set matches at all, so the null check below only covers sets
            // that exist without a user-defined output behind them.
            string storedOldName = ResolveHistoryOutputName(result, oldName);
            ResultHistoryOutput output = result.GetResultHistoryOutputOrNull(storedOldName);
            if (output == null)
            {
                throw new PythonAPIException("The history output '" + oldName +
                    "' is not a user-defined history output and cannot be renamed.");
            }
            // The current name is passed as the allowed existing name, so validating the format of
            // the unchanged name does not fail as a clash with itself.
            PythonNameComparer.ValidateFormat(newName, "new_name", output.Name);
            // An identical name is a no-op and sends no command.
            if (string.Equals(output.Name, newName))
            {
                return;
            }
            // A new name that PythonNameComparer.AreSame matches to the current one skips the
            // clash check, since the only match would be this output itself.
            if (!PythonNameComparer.AreSame(newName, output.Name) &&
                PythonNameComparer.Contains(result.GetHistory().Sets.Keys, newName))
            {
                throw new PythonAPIException("A history output named '" + newName +
                    "' already exists in the result.");
            }
            EnsureCommandsAvailable();
            _commandGateway.RenameResultItem(output, newName);
        }

        /// <summary>
        /// Accepts a single name or a list; every name must belong to a user-defined output before
        /// any command is sent, so a partial duplication never happens.
        /// </summary>
        public void DuplicateHistoryOutputs(string resultName, object historyOutputNames)
        {
            // ToStringArrayOrSingle wraps a plain string so that duplicate("A") and
            // duplicate(["A"]) behave the same.
            string[] names = PythonStringListConverter.ToStringArrayOrSingle(historyOutputNames, "names");
            ValidateStringList(names, "names");
            PythonNameComparer.RefuseRepeated(names, "names");
            FeResults result = ResolveCurrentResult(resultName);
            string[] storedNames = new string[names.Length];
            for (int a = 0; a < names.Length; a++)
            {
                ResultHistoryOutput output = result.GetResultHistoryOutputOrNull(names[a]);
                if (output == null)
                {
                    throw new PythonAPIException("The history output '" + names[a] +
                        "' is not a user-defined history output and cannot be duplicated.");
                }
                // Keeps the stored spelling, so the gateway receives exact keys even when the user
                // typed a different case.
                storedNames[a] = output.Name;
            }
            EnsureCommandsAvailable();
            _commandGateway.DuplicateResultHistoryOutputs(storedNames);
        }

        /// <summary>
        /// The file name and delimiter are checked before the result is resolved, so a missing
        /// directory is reported even if the Result object is stale.
        /// </summary>
        public void ExportHistoryOutputsToCsv(string resultName, string fileName, object historyOutputNames,
            string delimiter)
        {
            ValidateRequiredString(fileName, "file_name");
            ValidateRequiredString(delimiter, "delimiter");
            string[] names = PythonStringListConverter.ToStringArray(historyOutputNames, "history_output_names");
            ValidateStringList(names, "history_output_names");
            // A relative name is expanded by the file-name resolver; the directory of the full
            // path must already exist, because no directory is created here.
            string fileNameAPI = _fileNameResolver.GetFullFileName(fileName, "file_name");
            string directoryName = Path.GetDirectoryName(fileNameAPI);
            if (!Directory.Exists(directoryName))
            {
                throw new PythonAPIException("The export directory '" + directoryName +
                    "' does not exist.");
            }
            FeResults result = ResolveCurrentResult(resultName);
            // Any history set can be exported, not only user-defined outputs; names are mapped to
            // stored spellings and an unknown name throws.
            string[] storedNames = names.Select(name => ResolveHistoryOutputName(result, name)).ToArray();
            EnsureCommandsAvailable();
            _commandGateway.ExportResultHistoryOutput(fileNameAPI, storedNames, delimiter);
        }

        /// <summary>
        /// Every field name must exist in the set before the command is sent, so removal is all or
        /// nothing.
        /// </summary>
        public void RemoveHistoryFields(string resultName, string historyOutputName, object fieldNames)
        {
            ValidateRequiredString(historyOutputName, "history_output_name");
            string[] names = PythonStringListConverter.ToStringArray(fieldNames, "field_names");
            ValidateStringList(names, "field_names");
            FeResults result = ResolveCurrentResult(resultName);
            string storedName = ResolveHistoryOutputName(result, historyOutputName);
            // storedName is a key returned by the stored-name lookup, so this indexer lookup does
            // not miss.
            HistoryResultSet set = result.GetHistory().Sets[storedName];
            foreach (string name in names)
            {
                // Field names are checked with the set's own dictionary lookup and are passed to
                // the gateway as typed, not mapped to a stored spelling.
                if (!set.Fields.ContainsKey(name))
                    throw new PythonAPIException("The history field '" + name + "' does not exist in history " +
                        "output '" + historyOutputName + "'.");
            }
            EnsureCommandsAvailable();
            _commandGateway.RemoveResultHistoryFields(storedName, names);
        }

        /// <summary>
        /// Removes components from one field of a history set; the set, the field and every
        /// component must exist before anything is sent.
        /// </summary>
        public void RemoveHistoryComponents(string resultName, string historyOutputName, string fieldName,
            object componentNames)
        {
            ValidateRequiredString(historyOutputName, "history_output_name");
            ValidateRequiredString(fieldName, "field_name");
            string[] names = PythonStringListConverter.ToStringArray(componentNames, "component_names");
            ValidateStringList(names, "component_names");
            FeResults result = ResolveCurrentResult(resultName);
            string storedName = ResolveHistoryOutputName(result, historyOutputName);
            // The field is looked up directly by fieldName, not through a case-insensitive
            // resolver, so its spelling must match whatever the Fields dictionary accepts.
            if (!result.GetHistory().Sets[storedName].Fields.TryGetValue(fieldName, out var field))
            {
                throw new PythonAPIException("The history field '" + fieldName + "' does not exist in history " +
                    "output '" + historyOutputName + "'.");
            }
            foreach (string name in names)
            {
                if (!field.Components.ContainsKey(name))
                    throw new PythonAPIException("The history component '" + name + "' does not exist in field '" +
                        fieldName + "'.");
            }
            EnsureCommandsAvailable();
            _commandGateway.RemoveResultHistoryComponents(storedName, fieldName, names);
        }

        /// <summary>
        /// Maps a user-typed name to the exact key used in the result's history sets. It works for
        /// any history set, not only user-defined outputs, and throws instead of returning null.
        /// </summary>
        private static string ResolveHistoryOutputName(FeResults result, string historyOutputName)
        {
            string storedName = ResultHistoryOutputDataService.GetStoredHistoryOutputName(result, historyOutputName);
            if (storedName == null)
            {
                throw new PythonAPIException("The history output '" + historyOutputName +
                    "' does not exist in the current result.");
            }
            return storedName;
        }

        /// <summary>
        /// Same flow as duplicate, but any existing history set name is accepted; repeated names
        /// are refused so the gateway never gets the same key twice.
        /// </summary>
        public void RemoveHistoryOutputs(string resultName, object historyOutputNames)
        {
            string[] names = PythonStringListConverter.ToStringArrayOrSingle(historyOutputNames, "names");
            ValidateStringList(names, "names");
            PythonNameComparer.RefuseRepeated(names, "names");
            FeResults result = ResolveCurrentResult(resultName);
            string[] storedNames = names.Select(name => ResolveHistoryOutputName(result, name)).ToArray();
            EnsureCommandsAvailable();
            _commandGateway.RemoveResultHistoryOutputs(storedNames);
        }

        /// <summary>
        /// Central check against the current result. replacedName is the stored name of the entry
        /// being replaced, or null for a new output, and it exempts that entry from the name clash
        /// and cycle checks.
        /// </summary>
        private static void Validate(FeResults result, ResultHistoryOutput output, string replacedName = null)
        {
            ValidateNameSyntax(output.Name, replacedName);
            // Name clashes ignore case: adding "force" next to an existing "Force" fails, while
            // replacing "Force" with an output named "FORCE" passes because that key equals
            // replacedName.
            bool nameExists = result.GetHistory().Sets.Keys.ToArray().Any(name =>
                string.Equals(name, output.Name, StringComparison.OrdinalIgnoreCase) &&
                (replacedName == null || !string.Equals(name, replacedName, StringComparison.OrdinalIgnoreCase)));
            if (nameExists)
            {
                throw new PythonAPIException("A history output named '" + output.Name + "' already exists in the " +
                    "result.");
            }
            // Dispatches on the runtime type, and each branch may rewrite names in place; a type
            // not listed here is refused rather than passed through unchecked.
            if (output is ResultHistoryOutputFromField fromField)
            {
                ValidateFromField(result, fromField);
            }
            else if (output is ResultHistoryOutputFromEquation fromEquation)
            {
                ValidateFromEquation(result, fromEquation, replacedName);
            }
            else if (output is ResultHistoryOutputFromIntegration fromIntegration)
            {
                ValidateFromIntegration(result, fromIntegration);
            }
            else if (output is ResultHistoryOutputFromMergedHistories fromMergedHistories)
            {
                ValidateFromMergedHistories(result, fromMergedHistories, replacedName);
            }
            else if (output is ResultHistoryOutputFromExtractedEntry fromExtractedEntry)
            {
                ValidateFromExtractedEntry(result, fromExtractedEntry, replacedName);
            }
            else if (output is ResultHistoryOutputXY historyOutputXY)
            {
                ValidateXY(result, historyOutputXY, replacedName);
            }
            else if (output is ResultHistoryOutputFromTable fromTable)
            {
                ValidateFromTable(fromTable);
            }
            else
            {
                throw new PythonAPIException("The result history output type '" + output.GetType().Name +
                    "' is not supported.");
            }
        }

        /// <summary>
        /// Checks the region, rewrites the field and component names to stored spellings, and
        /// checks the step and increment selection and the complex-result options.
        /// </summary>
        private static void ValidateFromField(FeResults result, ResultHistoryOutputFromField output)
        {
            ValidateRegion(result, output, "nodes", RegionTypeEnum.NodeSetName, RegionTypeEnum.SurfaceName);
            output.FieldName = ValidateFieldComponents(result, output.FieldName, output.ComponentNames,
                out string[] storedComponentNames);
            output.ComponentNames = storedComponentNames;
            // A StepId of -1 selects all steps, and the increment must then also be -1; a specific
            // step must exist, and a specific increment must exist within that step.
            if (output.StepId == -1)
            {
                if (output.StepIncrementId != -1)
                {
                    throw new PythonAPIException("An increment ID cannot be selected when all steps are used.");
                }
            }
            else
            {
                if (!result.GetAllStepIds().Contains(output.StepId))
                {
                    throw new PythonAPIException("Result step ID " + output.StepId + " does not exist.");
                }
                if (output.StepIncrementId != -1 &&
                    !result.GetStepIncrementIds(output.StepId).Contains(output.StepIncrementId))
                {
                    throw new PythonAPIException("Increment ID " + output.StepIncrementId + " does not exist " +
                        "in result step " + output.StepId + ".");
                }
            }
            ValidateFromFieldComplexOptions(result, output);
        }

        /// <summary>
        /// Cross-checks the complex-result options: non-complex results allow only Real, a non-zero
        /// angle requires RealAtAngle, and harmonic needs all four conditions tested below.
        /// </summary>
        private static void ValidateFromFieldComplexOptions(FeResults result, ResultHistoryOutputFromField output)
        {
            bool isComplex = result.ContainsComplexResults();
            if (!isComplex && output.ComplexResultType != ComplexResultTypeEnum.Real)
            {
                throw new PythonAPIException("The argument 'complex_result_type' is used only for complex " +
                    "results, and the current result has none, so it cannot be " +
                    output.ComplexResultType + ".");
            }
            if (output.ComplexResultType != ComplexResultTypeEnum.RealAtAngle && output.ComplexAngleDeg != 0)
            {
                throw new PythonAPIException("The argument 'complex_angle_deg' is used only with " +
                    "complex_result_type='RealAtAngle', but '" + output.ComplexResultType + "' was given.");
            }
            // Harmonic output needs a complex result, the Real type and both a specific step and a
            // specific increment, so either ID being -1 rejects it.
            if (output.Harmonic && (!isComplex || output.ComplexResultType != ComplexResultTypeEnum.Real ||
                output.StepId == -1 || output.StepIncrementId == -1))
            {
                throw new PythonAPIException("The argument 'harmonic' is used only for complex results with " +
                    "complex_result_type='Real' and a single step_id and increment_id.");
            }
        }

        /// <summary>
        /// The equation is parsed by the result, which returns an error text or the set of history
        /// outputs it references.
        /// </summary>
        private static void ValidateFromEquation(FeResults result, ResultHistoryOutputFromEquation output,
            string replacedName)
        {
            ValidateRequiredString(output.Equation, "equation");
            if (output.Unit == null)
                throw new PythonAPIException("The equation unit must not be None.");
            string error = result.CheckResultHistoryOutputEquation(output.Equation, out HashSet<string> parentNames,
                out _);
            if (error != null)
                throw new PythonAPIException(error);
            // A direct self-reference is caught here with its own message; longer loops through
            // other outputs are left to the cyclic-dependency check.
            if (parentNames.Contains(output.Name))
                throw new PythonAPIException("The equation must not contain a self-reference.");
            // Parent names are set on the output before it is passed, with the replaced name, to
            // the cyclic-dependency check.
            output.SetParentNames(parentNames.ToArray());
            if (result.AreResultHistoryOutputsInCyclicDependance(replacedName, output))
            {
                throw new PythonAPIException("The history output equation would create a cyclic dependency.");
            }
        }

        /// <summary>
        /// Checks the region per integral type, the field and components unless the result is
        /// Geometry, the deformation field, the unit and the cross section, then the result's own
        /// region check.
        /// </summary>
        private static void ValidateFromIntegration(FeResults result, ResultHistoryOutputFromIntegration output)
        {
            if (output.IntegralType == IntegralTypeEnum.Line)
                ValidateRegion(result, output, "edges");
            else if (output.IntegralType == IntegralTypeEnum.Surface)
                ValidateRegion(result, output, "surfaces", RegionTypeEnum.SurfaceName);
            else
                ValidateRegion(result, output, "elements", RegionTypeEnum.ElementSetName);
            if (output.IntegralResult != IntegralResultEnum.Geometry)
            {
                output.FieldName = ValidateFieldComponents(result, output.FieldName, output.ComponentNames,
                    out string[] storedComponentNames);
                output.ComponentNames = storedComponentNames;
            }
            ValidateDeformationField(result, output.DeformationVariableName);
            if (output.Unit == null)
                throw new PythonAPIException("The integration unit must not be None.");
            // The cross-section rules are checked again because the output may not come from
            // CreateFromIntegration; the result then adds its own check of the scale type.
            ValidateCrossSection(output.IntegralType, output.CrossSection, output.Thickness);
            string crossSectionError = result.GetIntegrationCrossSectionError(output.CrossSection);
            if (crossSectionError != null)
                throw new PythonAPIException("The argument 'cross_section' cannot be Axisymmetric here. " +
                    crossSectionError);
            string error = result.GetIntegrationRegionError(output);
            if (error != null)
                throw new PythonAPIException(error);
        }

        /// <summary>
        /// Resolves each source to stored names, builds the merged set once to surface data errors
        /// as Python errors, then checks for cycles; the built set is not kept.
        /// </summary>
        private static void ValidateFromMergedHistories(FeResults result, ResultHistoryOutputFromMergedHistories output,
            string replacedName)
        {
            // This protects against outputs not built by CreateFromMergedHistories, which already
            // enforces two to four sources.
            if (output.GetSources().Length < 2)
            {
                throw new PythonAPIException("At least two history sources are required for merging.");
            }
            output.Source1 = ResolveHistorySource(result, output.Source1);
            output.Source2 = ResolveHistorySource(result, output.Source2);
            if (output.Source3 != null)
            {
                output.Source3 = ResolveHistorySource(result, output.Source3);
            }
            if (output.Source4 != null)
            {
                output.Source4 = ResolveHistorySource(result, output.Source4);
            }
            try
            {
                // A trial build: any CaeException raised while building, such as incompatible
                // sources, is rethrown with the same message as a PythonAPIException.
                DerivedHistorySetBuilder.CreateMergedSet(result, output);
            }
            catch (CaeException ex)
            {
                throw new PythonAPIException(ex.Message);
            }
            ValidateHistorySourceDependencies(result, output, replacedName);
        }

        /// <summary>
        /// Same pattern as merging: resolve the single source, trial-build the extracted set, then
        /// check for cycles with the replaced name exempt.
        /// </summary>
        private static void ValidateFromExtractedEntry(FeResults result, ResultHistoryOutputFromExtractedEntry output,
            string replacedName)
        {
            ValidateRequiredString(output.EntryName, "entry_name");
            output.Source = ResolveHistorySource(result, output.Source);
            try
            {
                DerivedHistorySetBuilder.CreateExtractedSet(result, output);
            }
            catch (CaeException ex)
            {
                throw new PythonAPIException(ex.Message);
            }
            ValidateHistorySourceDependencies(result, output, replacedName);
        }

        /// <summary>
        /// Both axes are resolved before the trial build, so a missing component is reported as not
        /// existing rather than as a build error.
        /// </summary>
        private static void ValidateXY(FeResults result, ResultHistoryOutputXY output, string replacedName)
        {
            output.XSource = ResolveHistorySource(result, output.XSource);
            output.YSource = ResolveHistorySource(result, output.YSource);
            try
            {
                DerivedHistorySetBuilder.CreateXYSet(result, output);
            }
            catch (CaeException ex)
            {
                throw new PythonAPIException(ex.Message);
            }
            ValidateHistorySourceDependencies(result, output, replacedName);
        }

        /// <summary>
        /// Only the table's own consistency is checked; a table has no region or source in the
        /// result to verify.
        /// </summary>
        private static void ValidateFromTable(ResultHistoryOutputFromTable output)
        {
            try
            {
                output.CheckData();
            }
            catch (CaeException ex)
            {
                throw new PythonAPIException(ex.Message);
            }
        }

        /// <summary>
        /// Returns a new HistoryResultData with stored spellings and leaves the input untouched. A
        /// miss at any level, whether set, field or component, leaves storedComponentName null and
        /// gives one "does not exist" error.
        /// </summary>
        private static HistoryResultData ResolveHistorySource(FeResults result, HistoryResultData source)
        {
            if (source == null)
                throw new PythonAPIException("The history source must not be None.");
            string storedSetName = ResultHistoryOutputDataService.GetStoredHistoryOutputName(result, source.SetName);
            string storedFieldName = null;
            string storedComponentName = null;
            if (storedSetName != null)
            {
                HistoryResultSet set = result.GetHistory().Sets[storedSetName];
                storedFieldName = GetStoredKey(set.Fields.Keys, source.FieldName);
                if (storedFieldName != null)
                    storedComponentName = GetStoredKey(set.Fields[storedFieldName].Components.Keys, source.ComponentName);
            }
            if (storedComponentName == null)
            {
                throw new PythonAPIException("The history source '" + source.GetDisplayName() + "' does not " +
                    "exist in the current result.");
            }
            return new HistoryResultData(storedSetName, storedFieldName, storedComponentName);
        }

        /// <summary>
        /// Prefers an exact key and falls back to the first key equal ignoring case. For example,
        /// keys {"U", "u"} with "u" give "u", while keys {"U"} with "u" give "U"; null or no match
        /// gives null.
        /// </summary>
        private static string GetStoredKey(IEnumerable<string> keys, string name)
        {
            if (name == null)
                return null;
            if (keys.Contains(name))
                return name;
            return keys.FirstOrDefault(key => string.Equals(key, name, StringComparison.OrdinalIgnoreCase));
        }

        private static void ValidateHistorySourceDependencies(FeResults result, ResultHistoryOutput output,
            string replacedName)
        {
            if (result.AreResultHistoryOutputsInCyclicDependance(replacedName, output))
            {
                throw new PythonAPIException("The selected history sources create a cyclic dependency.");
            }
        }

        /// <summary>
        /// Accepts a HistoryComponent object as is, or any list that converts to exactly three
        /// non-blank strings ordered as set, field and component.
        /// </summary>
        private static HistoryResultData ParseHistorySource(object source, string argumentName)
        {
            if (source == null)
                throw new PythonAPIException("The argument '" + argumentName + "' must not be None.");
            if (source is ResultHistoryOutputComponentAPI component)
            {
                return new HistoryResultData(component.HistoryOutputName, component.FieldName,
                    component.ComponentName);
            }
            string[] values;
            try
            {
                values = PythonStringListConverter.ToStringArray(source, argumentName);
            }
            catch (PythonAPIException)
            {
                throw InvalidHistorySource(argumentName);
            }
            if (values.Length != 3)
            {
                throw InvalidHistorySource(argumentName);
            }
            foreach (string value in values)
            {
                ValidateRequiredString(value, argumentName + " item");
            }
            return new HistoryResultData(values[0], values[1], values[2]);
        }

        private static PythonAPIException InvalidHistorySource(string argumentName)
        {
            return new PythonAPIException("The argument '" + argumentName + "' must be a HistoryComponent or a " +
                "list of three strings [history_output_name, field_name, component_name].");
        }

        /// <summary>
        /// Compares display names ignoring case, so sources that differ only in case count as the
        /// same selection.
        /// </summary>
        private static void ValidateUniqueHistorySources(List<HistoryResultData> sources)
        {
            HashSet<string> keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (HistoryResultData source in sources)
            {
                if (!keys.Add(source.GetDisplayName()))
                {
                    throw new PythonAPIException("The history source '" + source.GetDisplayName() + "' is selected " +
                        "more than once.");
                }
            }
        }

        private static string[] GetDefaultYColumnNames(int numberOfYColumns)
        {
            string[] yColumnNames = new string[numberOfYColumns];
            for (int a = 0; a < numberOfYColumns; a++)
            {
                yColumnNames[a] = "Y" + (a + 1);
            }
            return yColumnNames;
        }

        /// <summary>
        /// A Selection region needs creation data with at least one ID. A named region must be one
        /// of the allowed types, must exist, must not be internal and must be non-empty; its name
        /// is rewritten to the stored set's Name.
        /// </summary>
        private static void ValidateRegion(FeResults result, ResultHistoryOutput output, string selectionTarget,
            params RegionTypeEnum[] namedRegionTypes)
        {
            if (output.RegionType == RegionTypeEnum.Selection)
            {
                if (output.CreationData == null || output.CreationIds == null || output.CreationIds.Length == 0)
                {
                    throw new PythonAPIException("The history output selection must contain at least one item.");
                }
                return;
            }
            // With an empty namedRegionTypes list, as for Line integrals, every named region fails
            // here.
            if (!namedRegionTypes.Contains(output.RegionType))
            {
                throw new PythonAPIException("The region type '" + output.RegionType + "' is not supported by " +
                    "this history output.");
            }
            ValidateRequiredString(output.RegionName, "region name");
            if (output.RegionType == RegionTypeEnum.NodeSetName)
            {
                // Internal node sets are reported as missing, so they cannot be used by name even
                // though they are in the mesh.
                if (!result.Mesh.NodeSets.TryGetValue(output.RegionName, out FeNodeSet nodeSet) || nodeSet.Internal)
                {
                    throw new PythonAPIException("The node set '" + output.RegionName + "' does not exist in the " +
                        "current result.");
                }
                output.RegionName = nodeSet.Name;
                if (nodeSet.Labels == null || nodeSet.Labels.Length == 0)
                {
                    throw new PythonAPIException("The node set '" + output.RegionName + "' is empty.");
                }
            }
            else if (output.RegionType == RegionTypeEnum.ElementSetName)
            {
                if (!result.Mesh.ElementSets.TryGetValue(output.RegionName, out FeElementSet elementSet) ||
                    elementSet.Internal)
                {
                    throw new PythonAPIException("The element set '" + output.RegionName + "' does not exist in " +
                        "the current result.");
                }
                output.RegionName = elementSet.Name;
                if (elementSet.Labels == null || elementSet.Labels.Length == 0)
                {
                    throw new PythonAPIException("The element set '" + output.RegionName + "' is empty.");
                }
            }
            else if (output.RegionType == RegionTypeEnum.SurfaceName)
            {
                if (!result.Mesh.Surfaces.TryGetValue(output.RegionName, out FeSurface surface) || surface.Internal)
                {
                    throw new PythonAPIException("The surface '" + output.RegionName + "' does not exist in the " +
                        "current result.");
                }
                output.RegionName = surface.Name;
                // Only the "nodes" target looks at the surface's node set; other targets require
                // faces, so one surface can pass for one output kind and fail for another.
                if (selectionTarget == "nodes")
                {
                    if (surface.NodeSetName == null ||
                        !result.Mesh.NodeSets.TryGetValue(surface.NodeSetName, out FeNodeSet surfaceNodeSet) ||
                        surfaceNodeSet.Labels == null || surfaceNodeSet.Labels.Length == 0)
                    {
                        throw new PythonAPIException("The surface '" + output.RegionName + "' does not contain " +
                            "any nodes.");
                    }
                }
                else if (surface.FaceIds == null || surface.FaceIds.Length == 0)
                {
                    throw new PythonAPIException("The surface '" + output.RegionName + "' does not contain any " +
                        "faces.");
                }
            }
        }

        /// <summary>
        /// Returns the stored field name and gives stored component names through the out array, in
        /// the same order as the input; an unknown field or component throws.
        /// </summary>
        private static string ValidateFieldComponents(FeResults result, string fieldName, string[] componentNames,
            out string[] storedComponentNames)
        {
            ValidateRequiredString(fieldName, "field_name");
            ValidateStringList(componentNames, "component_names");
            // Checked again here because outputs reaching Validate may not come through the
            // Create* methods that already rejected repeats.
            PythonNameComparer.RefuseRepeated(componentNames, "component_names");
            string storedFieldName = ResultFieldNameResolver.GetStoredFieldName(result, fieldName);
            if (storedFieldName == null)
            {
                throw new PythonAPIException("The source field '" + fieldName + "' does not exist in the result.");
            }
            storedComponentNames = new string[componentNames.Length];
            for (int a = 0; a < componentNames.Length; a++)
            {
                storedComponentNames[a] = ResultFieldNameResolver.GetStoredComponentName(result, storedFieldName,
                    componentNames[a]);
                if (storedComponentNames[a] == null)
                {
                    throw new PythonAPIException("The component '" + componentNames[a] + "' does not exist in " +
                        "field '" + storedFieldName + "'.");
                }
            }
            return storedFieldName;
        }

        /// <summary>
        /// Expects a model-side variable name, the one produced by
        /// PythonDeformationVariable.ToModelName; the mapped field must be present in the result.
        /// </summary>
        private static void ValidateDeformationField(FeResults result, string deformationVariableName)
        {
            ValidateDeformationVariableName(deformationVariableName);
            // The indexer cannot miss, because the line above throws for any key the map lacks.
            string outputName = FeResults.GetPossibleDeformationFieldOutputNamesMap()[deformationVariableName];
            if (!result.GetAllFieldNames().Contains(outputName))
            {
                throw new PythonAPIException("The deformation field '" + outputName + "' does not exist in the " +
                    "result.");
            }
        }

        /// <summary>
        /// The view and target are compared exactly; for example, a "nodes" selection passed where
        /// "edges" is needed is refused.
        /// </summary>
        private static void ValidateSelection(SelectionAPI selection, string target)
        {
            if (selection == null)
            {
                throw new PythonAPIException("The argument 'selection' must not be None.");
            }
            if (selection.view != "results")
            {
                throw new PythonAPIException("The selection belongs to the '" + selection.view + "' view, but a " +
                    "result history output requires a 'results' selection.");
            }
            if (selection.target != target)
            {
                throw new PythonAPIException("The selection target must be '" + target + "' for this history output.");
            }
        }

        /// <summary>
        /// Checks only the kind of the region argument at draft time; existence and contents are
        /// checked later by ValidateRegion against the result.
        /// </summary>
        private static void ValidateRegionArgument(object region, string selectionTarget,
            params RegionTypeEnum[] namedRegionTypes)
        {
            if (region is SelectionAPI selection)
            {
                ValidateSelection(selection, selectionTarget);
            }
            else if (region is ResultMeshRegionAPI resultMeshRegion)
            {
                ValidateNamedRegionType(resultMeshRegion.RegionType, namedRegionTypes);
            }
            else if (region is RegionAPI namedRegion)
            {
                ValidateNamedRegionType(namedRegion.RegionType, namedRegionTypes);
            }
            else if (region == null)
            {
                throw new PythonAPIException("The argument 'region' must not be None.");
            }
            else
            {
                throw new PythonAPIException("The argument 'region' must be a selection created by a " +
                    "pmx.create.selection_* function, a named region created by pmx.create.region, or a result " +
                    "node set, element set or surface.");
            }
        }

        /// <summary>
        /// Builds a message listing the allowed types. For example, with {NodeSetName, SurfaceName}
        /// and ElementSetName given, it reports "accepts a selection or a NodeSetName, SurfaceName
        /// region, but a ElementSetName region was given".
        /// </summary>
        private static void ValidateNamedRegionType(RegionTypeEnum regionType, RegionTypeEnum[] namedRegionTypes)
        {
            if (namedRegionTypes.Contains(regionType))
            {
                return;
            }
            if (namedRegionTypes.Length == 0)
            {
                throw new PythonAPIException("The argument 'region' accepts only a selection for this history " +
                    "output, but a " + regionType + " region was given.");
            }
            string[] regionTypeNames = new string[namedRegionTypes.Length];
            for (int a = 0; a < regionTypeNames.Length; a++)
            {
                regionTypeNames[a] = namedRegionTypes[a].ToString();
            }
            throw new PythonAPIException("The argument 'region' accepts a selection or a " +
                string.Join(", ", regionTypeNames) + " region, but a " + regionType + " region was given.");
        }

        private static IntegralTypeEnum ParseIntegralType(string integralType)
        {
            return PythonValueConverter.ToEnum<IntegralTypeEnum>(integralType, "integral_type");
        }

        /// <summary>
        /// A missing integral_result means Geometry, which CreateFromIntegration uses to decide
        /// whether the field arguments are required.
        /// </summary>
        private static IntegralResultEnum ParseIntegralResult(string integralResult)
        {
            if (integralResult == null)
                return IntegralResultEnum.Geometry;
            return PythonValueConverter.ToEnum<IntegralResultEnum>(integralResult, "integral_result");
        }

        private static IntegrationScaleType ParseCrossSection(string crossSection)
        {
            return PythonValueConverter.ToEnum<IntegrationScaleType>(crossSection, "cross_section");
        }

        /// <summary>
        /// This is an instance method because it reads the gateway's default; Surface integrals
        /// always use Global regardless of that default.
        /// </summary>
        private IntegrationScaleType GetDefaultCrossSection(IntegralTypeEnum integralType)
        {
            if (integralType == IntegralTypeEnum.Surface || _commandGateway == null)
                return IntegrationScaleType.Global;
            return _commandGateway.GetDefaultResultIntegrationCrossSection();
        }

        /// <summary>
        /// Shared by CreateFromIntegration and ValidateFromIntegration so drafts and built outputs
        /// follow the same rules.
        /// </summary>
        private static void ValidateCrossSection(IntegralTypeEnum integralType, IntegrationScaleType crossSection,
            double thickness)
        {
            if (integralType == IntegralTypeEnum.Surface && crossSection != IntegrationScaleType.Global)
            {
                throw new PythonAPIException("The 'cross_section' scaling is only supported for the Line and " +
                    "Volume integral types.");
            }
            if (crossSection == IntegrationScaleType.Thickness && thickness <= 0)
            {
                throw new PythonAPIException("The argument 'thickness' must be larger than zero when " +
                    "cross_section is Thickness.");
            }
        }

        /// <summary>
        /// Same runtime type is required, except that an element-size output may be replaced by an
        /// integration output.
        /// </summary>
        private static bool IsSameItemType(ResultHistoryOutput oldHistoryOutput, ResultHistoryOutput historyOutput)
        {
            if (oldHistoryOutput is ResultHistoryOutputFromElementSize && historyOutput is ResultHistoryOutputFromIntegration)
                return true;
            return oldHistoryOutput.GetType() == historyOutput.GetType();
        }

        /// <summary>
        /// The error shows the API spelling of the name, converted back from the model name, so the
        /// message matches what the user typed.
        /// </summary>
        private static void ValidateDeformationVariableName(string deformationVariableName)
        {
            ValidateRequiredString(deformationVariableName, "deformation_variable_name");
            if (!FeResults.GetPossibleDeformationFieldOutputNamesMap().ContainsKey(deformationVariableName))
            {
                throw new PythonAPIException("The value '" + PythonDeformationVariable.ToApiName(deformationVariableName) +
                    "' is not supported for the argument 'deformation_variable_name'.");
            }
        }

        private static void ValidateNameSyntax(string name)
        {
            ValidateNameSyntax(name, null);
        }

        /// <summary>
        /// allowedExistingName lets a replaced output keep its own name without PythonNameComparer
        /// treating it as taken.
        /// </summary>
        private static void ValidateNameSyntax(string name, string allowedExistingName)
        {
            PythonNameComparer.ValidateFormat(name, "name", allowedExistingName);
        }

        /// <summary>
        /// Rejects null, empty and whitespace-only strings; argumentName is used only to build the
        /// message.
        /// </summary>
        private static void ValidateRequiredString(string value, string argumentName)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new PythonAPIException("The argument '" + argumentName + "' must be a non-empty string.");
            }
        }

        /// <summary>
        /// Rejects null or empty lists, blank items and duplicates ignoring case, so ["Ux", "UX"]
        /// fails.
        /// </summary>
        private static void ValidateStringList(string[] values, string argumentName)
        {
            if (values == null || values.Length == 0)
            {
                throw new PythonAPIException("The argument '" + argumentName + "' must contain at least one item.");
            }
            HashSet<string> uniqueNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string value in values)
            {
                ValidateRequiredString(value, argumentName + " item");
                if (!uniqueNames.Add(value))
                {
                    throw new PythonAPIException("The argument '" + argumentName + "' contains the duplicate " +
                        "item '" + value + "'.");
                }
            }
        }

        /// <summary>
        /// A Result object from an earlier pmx.results.current lookup is refused once another
        /// result has become current, so changes cannot reach a result that is no longer current.
        /// </summary>
        private FeResults ResolveCurrentResult(string resultName)
        {
            FeResults result = _resolver.ResolveResult(resultName);
            if (!_resolver.IsCurrentResult(resultName))
            {
                throw new PythonAPIException("This Result object is no longer the current result. " +
                    "Get pmx.results.current again before modifying history outputs.");
            }
            return result;
        }

        /// <summary>
        /// Called after all validation, so a context without a gateway still reports argument
        /// errors first.
        /// </summary>
        private void EnsureCommandsAvailable()
        {
            if (_commandGateway == null)
            {
                throw new PythonAPIException("Result modifications are not available in this Python API context.");
            }
        }
    }
}
