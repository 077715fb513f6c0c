/*
 * Backs the Python field-output API of results. It looks outputs up through ResultResolver, wraps
 * them in typed API objects, builds drafts from checked arguments, and sends every change and
 * export through IPythonCommandGateway. A change runs in a fixed order. First come the argument
 * checks, then resolving the result and requiring it to be the current one. Next, type-specific
 * validation rewrites user-typed field, component, item and coordinate-system names to their
 * stored spellings. Adds and replaces then get a cyclic-dependency check. Last, the code confirms
 * a gateway exists and only then calls it. Lookups accept any resolvable result and work without a
 * gateway.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CaeGlobals;
using CaeMesh;
using CaeResults;

namespace APIs.Python
{
    internal class ResultFieldOutputService
    {
        private readonly ResultResolver _resolver;
        /// <summary>
        /// May be null, because the constructor does not check it. EnsureCommandsAvailable checks
        /// it before each gateway call, so lookups still work without a gateway.
        /// </summary>
        private readonly IPythonCommandGateway _commandGateway;
        /// <summary>
        /// Used only by the CSV export to turn the given file name into a full path.
        /// </summary>
        private readonly PythonFileNameResolver _fileNameResolver;

        public ResultFieldOutputService(ResultResolver resolver, IPythonCommandGateway commandGateway,
            PythonFileNameResolver fileNameResolver)
        {
            _resolver = resolver;
            _commandGateway = commandGateway;
            _fileNameResolver = fileNameResolver;
        }

        /// <summary>
        /// Goes through ResolveResult directly, so names can be listed for a result that is no
        /// longer the current one.
        /// </summary>
        public string[] GetNames(string resultName)
        {
            return _resolver.ResolveResult(resultName).GetResultFieldOutputs().Select(output => output.Name).ToArray();
        }

        public ResultFieldOutput ResolveFieldOutput(string resultName, string fieldOutputName)
        {
            // Checked before any lookup, so a None name gets its own message.
            if (fieldOutputName == null)
            {
                throw new PythonAPIException("The field output name must not be None.");
            }

            FeResults result = _resolver.ResolveResult(resultName);
            if (!result.ContainsResultFieldOutput(fieldOutputName))
            {
                throw new PythonAPIException("The result field output '" + fieldOutputName +
                                             "' does not exist in result '" + resultName + "'.");
            }

            // Callers take Name from the returned object rather than the name passed in, so they
            // carry the spelling stored in the result.
            return result.GetResultFieldOutput(fieldOutputName);
        }

        /// <summary>
        /// Chooses a wrapper by testing the output's type in a fixed order and falls back to the
        /// plain ResultFieldOutputAPI. Because "is" also matches subclasses, a subtype of an
        /// earlier-tested class gets that class's wrapper. ResultFieldOutputShellPlaneStress maps
        /// to ResultFieldOutputShellInPlaneStateAPI.
        /// </summary>
        public ResultFieldOutputAPI CreateAPI(string resultName, string fieldOutputName)
        {
            ResultFieldOutput output = ResolveFieldOutput(resultName, fieldOutputName);
            // The wrapper keeps the stored name, which it later uses to resolve the output again.
            string name = output.Name;
            if (output is ResultFieldOutputLimit)
            {
                return new ResultFieldOutputLimitAPI(resultName, name, this);
            }

            if (output is ResultFieldOutputEnvelope)
            {
                return new ResultFieldOutputEnvelopeAPI(resultName, name, this);
            }

            if (output is ResultFieldOutputEquation)
            {
                return new ResultFieldOutputEquationAPI(resultName, name, this);
            }

            if (output is ResultFieldOutputCoordinateSystemTransform)
            {
                return new ResultFieldOutputCoordinateSystemTransformAPI(resultName, name, this);
            }

            if (output is ResultFieldOutputMaterialAxes)
            {
                return new ResultFieldOutputMaterialAxesAPI(resultName, name, this);
            }

            if (output is ResultFieldOutputShellPlaneStress)
            {
                return new ResultFieldOutputShellInPlaneStateAPI(resultName, name, this);
            }

            if (output is ResultFieldOutputCompositeFailure)
            {
                return new ResultFieldOutputCompositeFailureAPI(resultName, name, this);
            }

            return new ResultFieldOutputAPI(resultName, name, this);
        }

        /// <summary>
        /// Only the arguments are checked here. Whether the field, component, parts or element sets
        /// exist is checked by ValidateLimit when the draft is added or replaces another. based_on
        /// is parsed first, so a bad value fails before item_limits is converted.
        /// </summary>
        public ResultFieldOutputLimitDraftAPI CreateFieldOutputLimit(string name, string fieldName,
            string componentName, string basedOn, object itemLimits)
        {
            LimitPlotBasedOnEnum basedOnEnum = ParseBasedOn(basedOn);
            OrderedDictionary<string, double> limits =
                PythonDictionaryConverter.ToStringDoubleDictionary(itemLimits, "item_limits");
            ValidateDefinition(name, fieldName, componentName, limits);
            return new ResultFieldOutputLimitDraftAPI(name, fieldName, componentName, basedOnEnum, limits);
        }

        /// <summary>
        /// Format and non-empty checks only. The source field and component are looked up in
        /// ValidateEnvelope on add or replace.
        /// </summary>
        public ResultFieldOutputEnvelopeDraftAPI CreateFieldOutputEnvelope(string name, string fieldName,
            string componentName)
        {
            PythonNameComparer.ValidateFormat(name, "name");
            ValidateRequiredString(fieldName, "field_name");
            ValidateRequiredString(componentName, "component_name");
            return new ResultFieldOutputEnvelopeDraftAPI(name, fieldName, componentName);
        }

        public ResultFieldOutputEquationDraftAPI CreateFieldOutputEquation(string name, string equation, string unit)
        {
            PythonNameComparer.ValidateFormat(name, "name");
            ValidateRequiredString(equation, "equation");
            // unit may be an empty string; only None is refused.
            if (unit == null)
            {
                throw new PythonAPIException("The argument 'unit' must not be None.");
            }

            // Example: "  a + b " trims to "a + b" and becomes "=a + b", while "=a+b" stays as it
            // is, so a draft's equation always starts with "=".
            string cleanEquation = equation.Trim();
            if (!cleanEquation.StartsWith("="))
            {
                cleanEquation = "=" + cleanEquation;
            }

            return new ResultFieldOutputEquationDraftAPI(name, cleanEquation, unit);
        }

        public ResultFieldOutputCoordinateSystemTransformDraftAPI CreateFieldOutputCoordinateSystemTransform(
            string name, string fieldName, string coordinateSystemName)
        {
            PythonNameComparer.ValidateFormat(name, "name");
            ValidateRequiredString(fieldName, "field_name");
            ValidateRequiredString(coordinateSystemName, "coordinate_system_name");
            return new ResultFieldOutputCoordinateSystemTransformDraftAPI(name, fieldName, coordinateSystemName);
        }

        public ResultFieldOutputMaterialAxesDraftAPI CreateFieldOutputMaterialAxes(string name, string fieldName)
        {
            PythonNameComparer.ValidateFormat(name, "name");
            ValidateRequiredString(fieldName, "field_name");
            return new ResultFieldOutputMaterialAxesDraftAPI(name, fieldName);
        }

        /// <summary>
        /// quantity is only parsed here. Whether it fits the source field is checked by
        /// IsShellQuantityValid on add or replace.
        /// </summary>
        public ResultFieldOutputShellInPlaneStateDraftAPI CreateFieldOutputShellInPlaneState(string name,
            string fieldName, string quantity)
        {
            PythonNameComparer.ValidateFormat(name, "name");
            ValidateRequiredString(fieldName, "field_name");
            ShellInPlaneQuantityEnum quantityEnum =
                PythonValueConverter.ToEnum<ShellInPlaneQuantityEnum>(quantity, "quantity");
            return new ResultFieldOutputShellInPlaneStateDraftAPI(name, fieldName, quantityEnum);
        }

        public ResultFieldOutputCompositeFailureDraftAPI CreateFieldOutputCompositeFailure(string name,
            string fieldName, string criterion, string quantity)
        {
            PythonNameComparer.ValidateFormat(name, "name");
            ValidateRequiredString(fieldName, "field_name");
            CompositeFailureCriterionEnum criterionEnum =
                PythonValueConverter.ToEnum<CompositeFailureCriterionEnum>(criterion, "criterion");
            ShellInPlaneQuantityEnum quantityEnum =
                PythonValueConverter.ToEnum<ShellInPlaneQuantityEnum>(quantity, "quantity");
            // Only the Strain member is refused; any other ShellInPlaneQuantityEnum value passes
            // on to the draft.
            if (quantityEnum == ShellInPlaneQuantityEnum.Strain)
            {
                throw new PythonAPIException("The argument 'quantity' of a composite failure must be Stress or " +
                                             "PlaneStressFromStrain, since a failure criterion evaluates stresses.");
            }

            return new ResultFieldOutputCompositeFailureDraftAPI(name, fieldName, criterionEnum, quantityEnum);
        }

        public ResultFieldOutputAPI AddFieldOutput(string resultName, ResultFieldOutputDraftAPI output)
        {
            if (output == null)
            {
                throw new PythonAPIException("The argument 'output' must not be None.");
            }

            // The output object is built first so that Validate can rewrite its names in place
            // before this same object goes to the gateway.
            ResultFieldOutput fieldOutput = output.CreateBase();
            FeResults result = ResolveCurrentResult(resultName);
            // null means no output is being replaced, so an existing field whose name differs from
            // the new one only in letter case counts as a clash.
            Validate(result, fieldOutput, null);
            if (result.AreResultFieldOutputsInCyclicDependance(null, fieldOutput))
            {
                throw new PythonAPIException("The field output would create a cyclic dependency.");
            }

            // Checked after all validation, so a context without a gateway still reports argument
            // errors first.
            EnsureCommandsAvailable();
            _commandGateway.AddResultFieldOutput(fieldOutput);
            // CreateAPI looks the name up in the result again, so it throws if the output is not
            // in the result once the gateway call returns.
            return CreateAPI(resultName, fieldOutput.Name);
        }

        public ResultFieldOutputAPI ReplaceFieldOutput(string resultName, string oldFieldOutputName,
            ResultFieldOutputDraftAPI output)
        {
            // old_name is checked before output, so a call with both missing reports old_name.
            ValidateRequiredString(oldFieldOutputName, "old_name");
            if (output == null)
            {
                throw new PythonAPIException("The argument 'output' must not be None.");
            }

            ResultFieldOutput fieldOutput = output.CreateBase();
            FeResults result = ResolveCurrentResult(resultName);
            if (!result.ContainsResultFieldOutput(oldFieldOutputName))
            {
                throw new PythonAPIException("The result field output '" + oldFieldOutputName +
                                             "' does not exist in result '" + resultName + "'.");
            }

            ResultFieldOutput oldOutput = result.GetResultFieldOutput(oldFieldOutputName);
            string oldName = oldOutput.Name;
            // Compares exact runtime types, so even a subclass draft is refused. The message names
            // both item types through GetItemType.
            if (oldOutput.GetType() != fieldOutput.GetType())
            {
                throw new PythonAPIException("The result field output '" + oldName + "' is made by add_" +
                                             ResultFieldOutputAPI.GetItemType(oldOutput) + ", so replace_" +
                                             ResultFieldOutputAPI.GetItemType(fieldOutput) +
                                             " cannot replace it. Remove it and add the new type instead.");
            }

            // Passing oldName keeps the replaced output from clashing with itself. Replacing
            // "S_LIM" with a draft named "s_lim" passes, while a draft named after any other field
            // fails.
            Validate(result, fieldOutput, oldName);
            if (result.AreResultFieldOutputsInCyclicDependance(oldName, fieldOutput))
            {
                throw new PythonAPIException("The replacement would create a cyclic field-output dependency.");
            }

            EnsureCommandsAvailable();
            _commandGateway.ReplaceResultFieldOutput(oldName, fieldOutput);
            // The wrapper is created under the draft's name, which may differ from the old name.
            return CreateAPI(resultName, fieldOutput.Name);
        }

        public void RenameFieldOutput(string resultName, string oldFieldOutputName, string newName)
        {
            ValidateRequiredString(oldFieldOutputName, "old_name");
            FeResults result = ResolveCurrentResult(resultName);
            if (!result.ContainsResultFieldOutput(oldFieldOutputName))
            {
                throw new PythonAPIException("The result field output '" + oldFieldOutputName +
                                             "' does not exist in result '" + resultName + "'.");
            }

            ResultFieldOutput oldOutput = result.GetResultFieldOutput(oldFieldOutputName);
            // The old name is passed as the name being replaced, as Validate does on replace.
            PythonNameComparer.ValidateFormat(newName, "new_name", oldOutput.Name);
            // An exact ordinal match returns without any command. A change only in letter case,
            // such as "Lim" to "LIM", goes on.
            if (string.Equals(oldOutput.Name, newName))
            {
                return;
            }

            // The clash check is skipped when AreSame reports the new name equal to the old one,
            // so the output is not refused as a clash with itself.
            if (!PythonNameComparer.AreSame(newName, oldOutput.Name) &&
                PythonNameComparer.Contains(result.GetAllFieldNames(), newName))
            {
                throw new PythonAPIException("A field named '" + newName + "' already exists in the result.");
            }

            EnsureCommandsAvailable();
            _commandGateway.RenameResultItem(oldOutput, newName);
        }

        /// <summary>
        /// Accepts a single name or a list. Every name is checked before the gateway call, so one
        /// unknown name duplicates nothing.
        /// </summary>
        public void DuplicateFieldOutputs(string resultName, object fieldOutputNames)
        {
            string[] names = PythonStringListConverter.ToStringArrayOrSingle(fieldOutputNames, "names");
            // Duplicates are refused without regard to case, so ["S_LIM", "s_lim"] fails here.
            ValidateStringList(names, "names");
            FeResults result = ResolveCurrentResult(resultName);
            string[] storedNames = new string[names.Length];
            for (int index = 0; index < names.Length; index++)
            {
                if (!result.ContainsResultFieldOutput(names[index]))
                {
                    throw new PythonAPIException("The result field output '" + names[index] +
                                                 "' does not exist in result '" + resultName + "'.");
                }

                // The stored Name is sent to the gateway, not the typed spelling.
                storedNames[index] = result.GetResultFieldOutput(names[index]).Name;
            }

            EnsureCommandsAvailable();
            _commandGateway.DuplicateResultFieldOutputs(storedNames);
        }

        public void RemoveFieldOutputs(string resultName, object fieldOutputNames)
        {
            string[] names = PythonStringListConverter.ToStringArrayOrSingle(fieldOutputNames, "names");
            ValidateStringList(names, "names");
            // A second duplicate check, through PythonNameComparer, runs on top of the
            // case-insensitive one in ValidateStringList.
            PythonNameComparer.RefuseRepeated(names, "names");
            FeResults result = ResolveCurrentResult(resultName);
            string[] storedNames = new string[names.Length];
            for (int index = 0; index < names.Length; index++)
            {
                // Resolved through ResultFieldNameResolver; null means no match. All names are
                // resolved before the gateway call, so one unknown name removes nothing.
                storedNames[index] = ResultFieldNameResolver.GetStoredFieldName(result, names[index]);
                if (storedNames[index] == null)
                {
                    throw new PythonAPIException("The result field output '" + names[index] +
                                                 "' does not exist in result '" + resultName + "'.");
                }
            }

            EnsureCommandsAvailable();
            _commandGateway.RemoveResultFieldOutputs(storedNames);
        }

        public void RemoveFieldOutputComponents(string resultName, string fieldOutputName, object componentNames)
        {
            ValidateRequiredString(fieldOutputName, "field_output_name");
            // Here ToStringArray is used rather than ToStringArrayOrSingle, which the output-name
            // methods use.
            string[] names = PythonStringListConverter.ToStringArray(componentNames, "component_names");
            ValidateStringList(names, "component_names");
            PythonNameComparer.RefuseRepeated(names, "component_names");
            FeResults result = ResolveCurrentResult(resultName);
            // The field is resolved once, and each component is then resolved within that stored
            // field name.
            string storedFieldName = ResolveStoredFieldName(result, resultName, fieldOutputName);
            string[] storedNames = new string[names.Length];
            for (int index = 0; index < names.Length; index++)
            {
                storedNames[index] = ResultFieldNameResolver.GetStoredComponentName(result, storedFieldName,
                    names[index]);
                if (storedNames[index] == null)
                {
                    throw new PythonAPIException("The component '" + names[index] +
                                                 "' does not exist in field output '" + fieldOutputName + "'.");
                }
            }

            EnsureCommandsAvailable();
            _commandGateway.RemoveResultFieldOutputComponents(storedFieldName, storedNames);
        }

        public void ExportFieldOutputToCsv(string resultName, string fileName, string fieldOutputName,
            int stepId, int incrementId)
        {
            ValidateRequiredString(fileName, "file_name");
            ValidateRequiredString(fieldOutputName, "field_output_name");
            // Resolving the path comes before any result lookup, so a bad file name or a missing
            // folder fails first.
            string fullFileName = _fileNameResolver.GetFullFileName(fileName, "file_name");
            string directoryName = System.IO.Path.GetDirectoryName(fullFileName);
            // Only the folder must exist. The file itself is written by the gateway.
            if (!System.IO.Directory.Exists(directoryName))
            {
                throw new PythonAPIException("The export directory '" + directoryName + "' does not exist.");
            }

            FeResults result = ResolveCurrentResult(resultName);
            string storedFieldName = ResolveStoredFieldName(result, resultName, fieldOutputName);
            // The step is checked before the increment, since increment IDs are looked up within
            // that step.
            if (!result.GetAllStepIds().Contains(stepId))
            {
                throw new PythonAPIException("The result step ID " + stepId + " does not exist.");
            }

            if (!result.GetStepIncrementIds(stepId).Contains(incrementId))
            {
                throw new PythonAPIException("The increment ID " + incrementId + " does not exist in result step " +
                                             stepId + ".");
            }

            string[] componentNames = result.GetFieldComponentNames(storedFieldName);
            if (componentNames == null || componentNames.Length == 0)
            {
                throw new PythonAPIException("The result field output '" + fieldOutputName +
                                             "' does not contain any components.");
            }

            // The FieldData of the first component serves as the check that the field exists at
            // this step and increment, and it is the data object the gateway receives.
            FieldData fieldData = result.GetFieldData(storedFieldName, componentNames[0], stepId, incrementId, true);
            if (fieldData == null || !fieldData.Valid)
            {
                throw new PythonAPIException("The result field output '" + fieldOutputName +
                                             "' is not available at step " + stepId + ", increment " +
                                             incrementId + ".");
            }

            // Reached only after every path, step, increment and data check has passed.
            EnsureCommandsAvailable();
            _commandGateway.ExportResultFieldOutput(fullFileName, resultName, fieldData);
        }

        /// <summary>
        /// Shared by add and replace. It checks the name format and clash, then dispatches on type
        /// through as-casts in a fixed order. Each branch may overwrite names on fieldOutput with
        /// their stored forms. A type not listed here throws, even though CreateAPI would wrap it
        /// generically.
        /// </summary>
        private static void Validate(FeResults result, ResultFieldOutput fieldOutput, string replacedFieldOutputName)
        {
            PythonNameComparer.ValidateFormat(fieldOutput.Name, "name", replacedFieldOutputName);
            // Case-insensitive clash test over all field names of the result. The field being
            // replaced, matched without regard to case, is the only one excluded.
            if (result.GetAllFieldNames().Any(existingFieldName =>
                    string.Equals(existingFieldName, fieldOutput.Name, StringComparison.OrdinalIgnoreCase) &&
                    (replacedFieldOutputName == null ||
                     !string.Equals(existingFieldName, replacedFieldOutputName, StringComparison.OrdinalIgnoreCase))))
            {
                throw new PythonAPIException("A field named '" + fieldOutput.Name +
                                             "' already exists in the result.");
            }

            ResultFieldOutputLimit limit = fieldOutput as ResultFieldOutputLimit;
            if (limit != null)
            {
                ValidateLimit(result, limit);
                return;
            }

            ResultFieldOutputEnvelope envelope = fieldOutput as ResultFieldOutputEnvelope;
            if (envelope != null)
            {
                ValidateEnvelope(result, envelope);
                return;
            }

            ResultFieldOutputEquation equation = fieldOutput as ResultFieldOutputEquation;
            if (equation != null)
            {
                ValidateEquation(result, equation);
                return;
            }

            ResultFieldOutputCoordinateSystemTransform transform = fieldOutput as ResultFieldOutputCoordinateSystemTransform;
            if (transform != null)
            {
                ValidateCoordinateSystemTransform(result, transform);
                return;
            }

            ResultFieldOutputMaterialAxes materialAxes = fieldOutput as ResultFieldOutputMaterialAxes;
            if (materialAxes != null)
            {
                // Material axes carry no quantity, so the quantity check in
                // ValidateShellSourceField is skipped.
                materialAxes.FieldName = ValidateShellSourceField(result, materialAxes.FieldName);
                return;
            }

            ResultFieldOutputShellPlaneStress shellPlaneStress = fieldOutput as ResultFieldOutputShellPlaneStress;
            if (shellPlaneStress != null)
            {
                shellPlaneStress.FieldName = ValidateShellSourceField(result, shellPlaneStress.FieldName,
                    shellPlaneStress.Quantity);
                return;
            }

            ResultFieldOutputCompositeFailure compositeFailure = fieldOutput as ResultFieldOutputCompositeFailure;
            if (compositeFailure != null)
            {
                compositeFailure.FieldName = ValidateShellSourceField(result, compositeFailure.FieldName,
                    compositeFailure.Quantity);
                return;
            }

            throw new PythonAPIException("The field output draft type '" + fieldOutput.GetType().Name +
                                         "' is not supported.");
        }

        /// <summary>
        /// Rewrites the field, component and item keys of the limit to their stored names.
        /// ItemNameLimit is replaced only after every item passes.
        /// </summary>
        private static void ValidateLimit(FeResults result, ResultFieldOutputLimit limit)
        {
            // Repeats the argument checks of CreateFieldOutputLimit on the built object before any
            // lookup in the result.
            ValidateDefinition(limit.Name, limit.FieldName, limit.ComponentName, limit.ItemNameLimit);
            string storedComponentName;
            limit.FieldName = ValidateSourceFieldComponent(result, limit.FieldName, limit.ComponentName,
                out storedComponentName);
            limit.ComponentName = storedComponentName;
            // Checked for every based_on value, including AllElements, which itself reads no part
            // or set.
            if (result.Mesh == null)
            {
                throw new PythonAPIException("The result does not contain a mesh.");
            }

            // Filled with the stored part or element-set Name as each key, then assigned at the
            // end. A failing item therefore leaves limit.ItemNameLimit unchanged.
            OrderedDictionary<string, double> normalizedItemLimits = new OrderedDictionary<string, double>("ItemNameLimit");
            foreach (KeyValuePair<string, double> itemLimit in limit.ItemNameLimit)
            {
                string itemName;
                if (limit.LimitPlotBasedOn == LimitPlotBasedOnEnum.Part)
                {
                    BasePart part;
                    if (!result.Mesh.Parts.TryGetValue(itemLimit.Key, out part))
                    {
                        throw new PythonAPIException("The result part '" + itemLimit.Key + "' does not exist.");
                    }

                    itemName = part.Name;
                }
                else if (limit.LimitPlotBasedOn == LimitPlotBasedOnEnum.Elements)
                {
                    FeElementSet elementSet;
                    if (!result.Mesh.ElementSets.TryGetValue(itemLimit.Key, out elementSet))
                    {
                        throw new PythonAPIException("The result element set '" + itemLimit.Key +
                                                     "' does not exist.");
                    }

                    itemName = elementSet.Name;
                }
                else if (limit.LimitPlotBasedOn == LimitPlotBasedOnEnum.AllElements)
                {
                    itemName = LimitPlotBasedOnEnum.AllElements.GetDisplayedName();
                    // Checked inside the loop, so it fails on the first pass whenever the count is
                    // not exactly one.
                    if (limit.ItemNameLimit.Count != 1)
                    {
                        throw new PythonAPIException(
                            "An AllElements limit must contain exactly one limit value, under the key '" + itemName + "'.");
                    }

                    // The key must match the displayed name of AllElements as judged by AreSame.
                    // The stored key is always that displayed name.
                    if (!PythonNameComparer.AreSame(itemLimit.Key, itemName))
                    {
                        throw new PythonAPIException("The argument 'item_limits' of an AllElements limit takes the key '" +
                                                     itemName + "', not '" + itemLimit.Key + "'.");
                    }
                }
                else
                {
                    throw new PythonAPIException("Unsupported limit assignment type '" +
                                                 limit.LimitPlotBasedOn + "'.");
                }

                // Two distinct input keys that resolve to the same stored part or set name are
                // refused here.
                if (normalizedItemLimits.ContainsKey(itemName))
                {
                    throw new PythonAPIException("The argument 'item_limits' names '" + itemName + "' more than once.");
                }

                normalizedItemLimits.Add(itemName, itemLimit.Value);
            }

            limit.ItemNameLimit = normalizedItemLimits;
        }

        private static void ValidateEnvelope(FeResults result, ResultFieldOutputEnvelope envelope)
        {
            ValidateRequiredString(envelope.FieldName, "field_name");
            ValidateRequiredString(envelope.ComponentName, "component_name");
            string storedComponentName;
            // Field and component names are both replaced with their stored spellings.
            envelope.FieldName = ValidateSourceFieldComponent(result, envelope.FieldName, envelope.ComponentName,
                out storedComponentName);
            envelope.ComponentName = storedComponentName;
        }

        private static void ValidateEquation(FeResults result, ResultFieldOutputEquation equation)
        {
            ValidateRequiredString(equation.Equation, "equation");
            if (equation.Unit == null)
            {
                throw new PythonAPIException("The argument 'unit' must not be None.");
            }

            HashSet<string> parentNames;
            Dictionary<string, string[]> componentsByFieldName;
            // Returns an error text, or null when the equation is accepted. Through the out
            // parameters it also gives the field names the equation reads, which become the
            // output's parent names.
            string error = result.CheckResultFieldOutputEquation(equation.Equation, out parentNames,
                out componentsByFieldName);
            if (error != null)
            {
                throw new PythonAPIException(error);
            }

            // Catches only a direct self-reference. Longer loops are left to the cyclic-dependency
            // check the callers run after Validate.
            if (parentNames.Contains(equation.Name))
            {
                throw new PythonAPIException("The equation must not contain a self-reference.");
            }

            equation.SetParentNames(parentNames.ToArray());
        }

        /// <summary>
        /// Returns the stored field name. The checks run in order: the field exists, it is a
        /// tensor, it has all needed components, and it is a shell source rather than a
        /// material-axes output. Then come the quantity fit, when a quantity is given, and finally
        /// the presence of shell data in the result.
        /// </summary>
        private static string ValidateShellSourceField(FeResults result, string fieldName,
            ShellInPlaneQuantityEnum? quantity = null)
        {
            ValidateRequiredString(fieldName, "field_name");
            string storedFieldName = ValidateSourceField(result, fieldName);
            if (result.GetFieldDataType(storedFieldName) != DataTypeEnum.Tensor)
            {
                throw new PythonAPIException("The argument 'field_name' must name a tensor field, such as STRESS.");
            }

            if (!result.DoesFieldContainsAllNecessaryComponents(storedFieldName))
            {
                throw new PythonAPIException("The field output '" + storedFieldName +
                                             "' does not contain all required components.");
            }

            if (!result.IsShellSourceField(storedFieldName))
            {
                throw new PythonAPIException("The argument 'field_name' must name a field in global axes, not " +
                                             "the output in material axes '" + storedFieldName + "'.");
            }

            // quantity is null for material axes, so this applies only to shell in-plane state and
            // composite failure.
            if (quantity.HasValue && !result.IsShellQuantityValid(storedFieldName, quantity.Value))
            {
                throw new PythonAPIException(quantity.Value == ShellInPlaneQuantityEnum.Stress
                    ? "The argument 'field_name' must name a stress field, such as STRESS, when " +
                      "quantity is Stress, not '" + storedFieldName + "'."
                    : "The argument 'field_name' must name a strain field, such as TOSTRAIN, when " +
                      "quantity is " + quantity.Value + ", not '" + storedFieldName + "'.");
            }

            if (!result.HasShellResultData())
            {
                throw new PythonAPIException("The result has no shell data: it must be opened with the model it " +
                                             "was solved from, whose shell sections give the material axes.");
            }

            return storedFieldName;
        }

        private static void ValidateCoordinateSystemTransform(FeResults result,
            ResultFieldOutputCoordinateSystemTransform transform)
        {
            ValidateRequiredString(transform.FieldName, "field_name");
            ValidateRequiredString(transform.CoordinateSystemName, "coordinate_system_name");
            // The stored field name is written back first, so the data-type and component checks
            // below use it.
            transform.FieldName = ValidateSourceField(result, transform.FieldName);
            if (result.Mesh == null)
            {
                throw new PythonAPIException("The result does not contain a mesh.");
            }

            if (!result.Mesh.CoordinateSystems.ContainsValidKey(transform.CoordinateSystemName))
            {
                throw new PythonAPIException("The result coordinate system '" + transform.CoordinateSystemName +
                                             "' does not exist or is invalid.");
            }

            // Replaces the typed coordinate-system name with the stored Name of the system it
            // matched.
            transform.CoordinateSystemName = result.Mesh.CoordinateSystems[transform.CoordinateSystemName].Name;
            DataTypeEnum dataType = result.GetFieldDataType(transform.FieldName);
            if (dataType != DataTypeEnum.Vector && dataType != DataTypeEnum.Tensor)
            {
                throw new PythonAPIException("Only vector or tensor field outputs can be transformed.");
            }

            if (!result.DoesFieldContainsAllNecessaryComponents(transform.FieldName))
            {
                throw new PythonAPIException("The field output '" + transform.FieldName +
                                             "' does not contain all required components.");
            }
        }

        /// <summary>
        /// Returns the stored field name and hands back the stored component name through the out
        /// parameter. A missing field throws before the component is looked up.
        /// </summary>
        private static string ValidateSourceFieldComponent(FeResults result, string fieldName, string componentName,
            out string storedComponentName)
        {
            string storedFieldName = ValidateSourceField(result, fieldName);
            storedComponentName = ResultFieldNameResolver.GetStoredComponentName(result, storedFieldName,
                componentName);
            if (storedComponentName == null)
            {
                throw new PythonAPIException("The component '" + componentName + "' does not exist in field '" +
                                             storedFieldName + "'.");
            }

            return storedFieldName;
        }

        private static string ValidateSourceField(FeResults result, string fieldName)
        {
            string storedFieldName = ResultFieldNameResolver.GetStoredFieldName(result, fieldName);
            if (storedFieldName != null)
            {
                return storedFieldName;
            }

            throw new PythonAPIException("The source field '" + fieldName + "' does not exist in the result.");
        }

        private static LimitPlotBasedOnEnum ParseBasedOn(string basedOn)
        {
            return PythonValueConverter.ToEnum<LimitPlotBasedOnEnum>(basedOn, "based_on");
        }

        private static void ValidateDefinition(string name, string fieldName, string componentName,
            OrderedDictionary<string, double> itemLimits)
        {
            PythonNameComparer.ValidateFormat(name, "name");
            ValidateRequiredString(fieldName, "field_name");
            ValidateRequiredString(componentName, "component_name");
            if (itemLimits.Count == 0)
            {
                throw new PythonAPIException("The argument 'item_limits' must contain at least one item.");
            }

            foreach (KeyValuePair<string, double> itemLimit in itemLimits)
            {
                ValidateRequiredString(itemLimit.Key, "item_limits key");
                // Example: 250.0 and -1e3 pass, while 0, NaN and positive or negative infinity
                // fail. Negative limits are allowed.
                if (itemLimit.Value == 0 || double.IsNaN(itemLimit.Value) || double.IsInfinity(itemLimit.Value))
                {
                    throw new PythonAPIException("The limit for item '" + itemLimit.Key +
                                                 "' must be a finite value different from 0.");
                }
            }
        }

        private static void ValidateRequiredString(string value, string argumentName)
        {
            // Null, empty and whitespace-only strings all fail.
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new PythonAPIException("The argument '" + argumentName + "' must be a non-empty string.");
            }
        }

        private static void ValidateStringList(string[] values, string argumentName)
        {
            if (values.Length == 0)
            {
                throw new PythonAPIException("The argument '" + argumentName + "' must contain at least one item.");
            }

            HashSet<string> uniqueNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string value in values)
            {
                ValidateRequiredString(value, argumentName + " item");
                if (!uniqueNames.Add(value))
                {
                    throw new PythonAPIException("The argument '" + argumentName + "' contains the duplicate item '" +
                                                 value + "'.");
                }
            }
        }

        private FeResults ResolveCurrentResult(string resultName)
        {
            FeResults result = _resolver.ResolveResult(resultName);
            // Modifications are refused for a result object that is no longer current. Lookups
            // that call _resolver directly are not affected.
            if (!_resolver.IsCurrentResult(resultName))
            {
                throw new PythonAPIException("This Result object is no longer the current result. " +
                                             "Get pmx.results.current again before modifying field outputs.");
            }

            return result;
        }

        /// <summary>
        /// Same lookup as ValidateSourceField, but the message names the result and calls it a
        /// field output.
        /// </summary>
        private static string ResolveStoredFieldName(FeResults result, string resultName, string fieldName)
        {
            string storedFieldName = ResultFieldNameResolver.GetStoredFieldName(result, fieldName);
            if (storedFieldName != null)
            {
                return storedFieldName;
            }

            throw new PythonAPIException("The result field output '" + fieldName + "' does not exist in result '" +
                                         resultName + "'.");
        }

        private void EnsureCommandsAvailable()
        {
            if (_commandGateway == null)
            {
                throw new PythonAPIException("Result modifications are not available in this Python API context.");
            }
        }
    }
}
