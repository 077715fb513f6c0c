/*
 * Carries out the Python parameter operations on the model. It reads the parameter table through
 * ModelResolver, checks names and equations, and only then sends the change to
 * IPythonModelGateway. Single-parameter changes are checked in two stages: SetEquation evaluates
 * the new equation together with the rest of the table, and RefuseBrokenParameters compares which
 * parameters fail to evaluate before and after the change. Each call to
 * EquationParameterResolver.Evaluate saves the static MyNCalc.ExistingParameters and restores it
 * in a finally block, so that shared value is the same after a check as before, even when
 * evaluation throws.
 */
using CaeGlobals;
using CaeModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace APIs.Python.Model
{
    internal class ParameterService
    {
        private readonly ModelResolver _modelResolver;
        private readonly IPythonModelGateway _modelGateway;
        private readonly PythonFileNameResolver _fileNameResolver;

        public ParameterService(
            ModelResolver modelResolver,
            IPythonModelGateway modelGateway,
            PythonFileNameResolver fileNameResolver)
        {
            _modelResolver = modelResolver;
            _modelGateway = modelGateway;
            _fileNameResolver = fileNameResolver;
        }

        public string[] GetNames()
        {
            // The names come from the current model on each call, so they show the table after any
            // earlier change.
            return _modelResolver.GetModel().Parameters.Keys.ToArray();
        }

        public EquationParameter GetParameter(string parameterName)
        {
            // A null name yields null without a lookup, so ResolveParameter reports it as a
            // parameter that does not exist.
            if (parameterName == null) return null;
            EquationParameter parameter;
            return _modelResolver.GetModel().Parameters.TryGetValue(parameterName, out parameter)
                ? parameter : null;
        }

        public EquationParameter ResolveParameter(string parameterName)
        {
            EquationParameter parameter = GetParameter(parameterName);
            if (parameter == null) {
                throw new PythonAPIException("The parameter '" + parameterName + "' does not exist.");
            }
            return parameter;
        }

        public void Add(string name, object value, string description)
        {
            // Build checks the name as new, with no existing name allowed, and evaluates the value
            // before the description is set; nothing reaches the gateway unless both pass.
            EquationParameter parameter = Build(name, "name", value, null);
            parameter.Description = description;
            EnsureCommandsAvailable();
            _modelGateway.AddParameter(parameter);
        }

        public void Replace(string oldName, string name, object value, string description)
        {
            // Resolving first makes an unknown old_name fail before anything else, and the stored
            // Name is used from here on. A new name equal to the existing one, compared ordinally,
            // is not treated as a rename, so any refusal then names 'value' as the changed
            // argument.
            string existingName = ResolveParameter(oldName).Name;
            bool rename = name != null
                && !string.Equals(name, existingName, StringComparison.Ordinal);
            Replace(existingName, name, value, description, rename ? "name" : "value");
        }

        private void Replace(string oldName, string name, object value, string description,
            string changedArgumentName)
        {
            EquationParameter existing = ResolveParameter(oldName);
            oldName = existing.Name;
            string newName = name == null ? oldName : name;
            // Refusals name new_name only for a rename that comes from the base collection; calls
            // from replace name the argument 'name'.
            string nameArgument = changedArgumentName == "new_name" ? "new_name" : "name";

            EquationParameter replacement;
            // Without a value, the stored equation text is reused and evaluated again under the
            // possibly new name. ValidateName is called directly here because Build would also
            // convert a value.
            if (value == null) {
                ValidateName(newName, nameArgument, oldName);
                replacement = new EquationParameter();
                replacement.Name = newName;
                SetEquation(replacement, new EquationString(existing.EquationStr.Equation), oldName);
            } else {
                replacement = Build(newName, nameArgument, value, oldName);
            }
            // A null description keeps the existing one, so leaving description out never clears
            // it.
            replacement.Description = description == null ? existing.Description : description;

            // The resulting table is the model's equations without the old entry, plus the
            // replacement. For example, with a = 2 and b = a*3, renaming a to c gives [b: a*3, c:
            // 2]; b now fails where it did not before, so the rename is refused and b is named.
            List<KeyValuePair<string, string>> equations = GetEquations(new[] { oldName });
            equations.Add(new KeyValuePair<string, string>(replacement.Name, replacement.EquationStr.Equation));
            RefuseBrokenParameters(equations, changedArgumentName, "changes");

            EnsureCommandsAvailable();
            // The gateway receives the old name and the finished replacement only after both
            // checks have passed.
            _modelGateway.ReplaceParameter(oldName, replacement);
        }

        public void Remove(string[] names)
        {
            // A parameter another one's equation uses is not removed.
            RefuseBrokenParameters(GetEquations(names), "names", "removes");
            EnsureCommandsAvailable();
            _modelGateway.RemoveParameters(names);
        }

        public void SetAll(object names, object values, object descriptions)
        {
            // The value conversion is given nameList.Length, so the names must be known and
            // non-empty before the values are read.
            string[] nameList = PythonStringListConverter.ToStringArrayOrSingle(names, "names");
            if (nameList == null || nameList.Length == 0) {
                throw new PythonAPIException("The argument 'names' must not be empty.");
            }
            EquationString[] equationList = PythonValueConverter.ToEquationArray(
                values, "values", nameList.Length);

            string[] descriptionList = null;
            // Descriptions are optional, but when given they must match the names one to one.
            if (descriptions != null) {
                descriptionList = PythonStringListConverter.ToStringArrayOrSingle(
                    descriptions, "descriptions");
                if (descriptionList.Length != nameList.Length) {
                    throw new PythonAPIException(
                        "The argument 'descriptions' must contain " + nameList.Length
                        + " items, one for every name.");
                }
            }

            // Two names differing only by case would replace each other in the dictionary.
            HashSet<string> seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < nameList.Length; ++i) {
                // Each name gets only the format and reserved-word checks and no existing-name
                // check, since the whole table is replaced.
                ValidateNameFormat(nameList[i], "names", null);
                ValidateNameNotReserved(nameList[i], "names");
                if (!seenNames.Add(nameList[i])) {
                    throw new PythonAPIException(
                        "The parameter '" + nameList[i] + "' is given more than once.");
                }
            }

            // Resolving every equation first names one that cannot be evaluated.
            OrderedDictionary<string, object> savedParameters =
                MyNCalc.ExistingParameters;
            EquationParameter[] parameters = new EquationParameter[nameList.Length];
            try {
                List<KeyValuePair<string, string>> nameEquations =
                    new List<KeyValuePair<string, string>>();
                for (int i = 0; i < nameList.Length; ++i) {
                    nameEquations.Add(new KeyValuePair<string, string>(
                        nameList[i], equationList[i].Equation));
                }
                Dictionary<string, double> ignoredValues;
                // The given list is evaluated as a whole, with only the model's property
                // parameters beside it. An equation may therefore use another name in the list but
                // not a current parameter that the list leaves out.
                Dictionary<string, string> errors = EquationParameterResolver.Evaluate(
                    nameEquations,
                    _modelResolver.GetModel().GetPropertyParameters(),
                    out ignoredValues);
                if (errors.Count > 0) {
                    // GetFirstError reports the failing name that comes first in the given order.
                    throw new PythonAPIException(GetFirstError(nameList, errors));
                }
                for (int i = 0; i < nameList.Length; ++i) {
                    parameters[i] = new EquationParameter();
                    parameters[i].Name = nameList[i];
                    parameters[i].EquationStr = equationList[i];
                    // An empty description leaves that parameter's Description at its default. For
                    // example, descriptions ['Plate thickness', ''] sets the first and not the
                    // second.
                    if (descriptionList != null && 0 < descriptionList[i].Length) {
                        parameters[i].Description = descriptionList[i];
                    }
                }
            } finally {
                MyNCalc.ExistingParameters = savedParameters;
            }

            EnsureCommandsAvailable();
            // The gateway receives the table as one array, only after every name and equation has
            // passed.
            _modelGateway.SetParameters(parameters);
        }

        public void Rename(EquationParameter parameter, string newName)
        {
            // The current equation text is passed as the value, so Build evaluates it again under
            // the new name, and the null description keeps the old one.
            Replace(parameter.Name, newName, parameter.EquationStr.Equation, null, "new_name");
        }

        public void ImportFromFile(string fileName)
        {
            // The file name is turned into a full path first, so the existence check, the error
            // message and the import all use that same path.
            string fullFileName = ResolveFileName(fileName);
            if (!File.Exists(fullFileName)) {
                throw new PythonAPIException("The parameters file '" + fullFileName + "' does not exist.");
            }
            EnsureCommandsAvailable();
            // The trial import raises with the file's name before the gateway records anything.
            CheckParametersFile(_modelResolver.GetModel(), fullFileName);
            _modelGateway.ImportParameters(fullFileName);
        }

        // Imports the file into a scratch collection, so a file that cannot be read or
        // evaluated is refused here instead of failing in the manager.
        public static void CheckParametersFile(FeModel model, string fullFileName)
        {
            try {
                EquationParameterCollection scratch = new EquationParameterCollection();
                // The scratch collection belongs to no model, so a failed read leaves the model's
                // parameters as they were. The property parameters are supplied so that equations
                // using them can be evaluated.
                scratch.ImportFromFile(
                    fullFileName, false, model.GetPropertyParameters());
            }
            catch (Exception e)
                when (e is CaeException || e is IOException || e is UnauthorizedAccessException)
            {
                // Only these three exception types become a Python error naming the file; any
                // other exception passes through unchanged.
                throw new PythonAPIException(
                    "The parameters file '" + fullFileName + "' cannot be imported: " + e.Message);
            }
        }

        public void ExportToFile(string fileName)
        {
            string fullFileName = ResolveFileName(fileName);
            string folder = Path.GetDirectoryName(fullFileName);
            // A null or empty directory part skips the check; only a named folder that is missing
            // is refused.
            if (folder != null && folder.Length > 0 && !Directory.Exists(folder)) {
                throw new PythonAPIException("The directory '" + folder + "' does not exist.");
            }
            EnsureCommandsAvailable();
            _modelGateway.ExportParameters(fullFileName);
        }

        // Builds a parameter with its equation. With 'allowedExistingName', that name
        // may be used even though it already exists, as on rename.
        private EquationParameter Build(string name, string nameArgumentName,
            object value, string allowedExistingName)
        {
            ValidateName(name, nameArgumentName, allowedExistingName);
            // The value is converted only after the name passes, so a bad name is reported before
            // a bad value.
            EquationString equation = PythonValueConverter.ToEquationString(value, "value");
            EquationParameter parameter = new EquationParameter();
            parameter.Name = name;
            SetEquation(parameter, equation, allowedExistingName);
            return parameter;
        }

        // Assigns the equation after evaluating it against the parameters the model
        // defines and the model's property parameters.
        private void SetEquation(EquationParameter parameter, EquationString equation,
            string replacedName)
        {
            // The model's equations, minus the replaced name and plus this one, are evaluated
            // together so the new equation can use other parameters. Leaving out the replaced name
            // means an equation cannot lean on its own old entry. For example, replacing t with
            // 't*2' leaves no other t to resolve from.
            List<KeyValuePair<string, string>> equations = GetEquations(
                replacedName == null ? new string[0] : new[] { replacedName });
            equations.Add(new KeyValuePair<string, string>(parameter.Name, equation.Equation));
            OrderedDictionary<string, object> savedParameters = MyNCalc.ExistingParameters;
            Dictionary<string, double> ignoredValues;
            string error;
            Dictionary<string, string> errors;
            try {
                errors = EquationParameterResolver.Evaluate(
                    equations,
                    _modelResolver.GetModel().GetPropertyParameters(),
                    out ignoredValues);
            } finally {
                MyNCalc.ExistingParameters = savedParameters;
            }
            // Only an error for this parameter is refused here; errors in other parameters are
            // left to RefuseBrokenParameters.
            if (errors.TryGetValue(parameter.Name, out error)) {
                throw new PythonAPIException(
                    "The argument 'value' of the parameter '" + parameter.Name
                    + "' cannot be evaluated: " + error);
            }
            // Assigning EquationStr can throw on its own, and that failure gets the same message
            // form as an evaluation error.
            try {
                parameter.EquationStr = equation;
            } catch (Exception e) {
                throw new PythonAPIException(
                    "The argument 'value' of the parameter '" + parameter.Name
                    + "' cannot be evaluated: " + e.Message);
            }
        }

        // Every parameter equation the model holds, without the parameters being changed.
        private List<KeyValuePair<string, string>> GetEquations(string[] excludedNames)
        {
            List<KeyValuePair<string, string>> equations = new List<KeyValuePair<string, string>>();
            // Exclusion uses PythonNameComparer, not plain equality. Entries with no EquationStr
            // are left out.
            foreach (string name in GetNames()) {
                if (PythonNameComparer.Contains(excludedNames, name)) continue;
                EquationParameter parameter = GetParameter(name);
                if (parameter != null && parameter.EquationStr != null) {
                    equations.Add(new KeyValuePair<string, string>(name, parameter.EquationStr.Equation));
                }
            }
            return equations;
        }

        // Refuses the change when it would leave a parameter unable to be evaluated that
        // could be evaluated before.
        private void RefuseBrokenParameters(List<KeyValuePair<string, string>> resultingEquations,
            string argumentName, string change)
        {
            // The baseline is the current table, so parameters that already fail do not block a
            // change; only names that fail afterwards and not before count.
            Dictionary<string, string> errorsBefore = EvaluateEquations(GetEquations(new string[0]));
            Dictionary<string, string> errorsAfter = EvaluateEquations(resultingEquations);

            List<string> brokenNames = new List<string>();
            foreach (KeyValuePair<string, string> pair in errorsAfter) {
                if (!errorsBefore.ContainsKey(pair.Key)) brokenNames.Add(pair.Key);
            }
            if (brokenNames.Count == 0) return;

            // Every broken name is listed, but only the first one's evaluation error is quoted.
            throw new PythonAPIException(
                "The argument '" + argumentName + "' " + change
                + " a parameter that the parameters '" + string.Join("', '", brokenNames)
                + "' depend on, so they could no longer be evaluated: "
                + errorsAfter[brokenNames[0]]
                + " Change them first, or give the whole table to set_all.");
        }

        private Dictionary<string, string> EvaluateEquations(
            List<KeyValuePair<string, string>> nameEquations)
        {
            OrderedDictionary<string, object> savedParameters = MyNCalc.ExistingParameters;
            try {
                Dictionary<string, double> ignoredValues;
                return EquationParameterResolver.Evaluate(
                    nameEquations,
                    _modelResolver.GetModel().GetPropertyParameters(),
                    out ignoredValues);
            } finally {
                MyNCalc.ExistingParameters = savedParameters;
            }
        }

        // Names the first unevaluable parameter in the order the names were given, so
        // a refusal names the same parameter whatever Dictionary orders its keys by.
        private static string GetFirstError(string[] parameterNames,
            Dictionary<string, string> errors)
        {
            // For example, names ['a', 'b', 'c'] with errors for c and b give the message for b.
            foreach (string name in parameterNames) {
                string error;
                if (errors.TryGetValue(name, out error)) {
                    return "The parameter '" + name + "' cannot be evaluated: " + error;
                }
            }
            // Reached only when errors holds none of the given names.
            return "The parameters cannot be evaluated.";
        }

        // Any refusal names the argument the name was given in. 'allowedExistingName' is
        // the name of the parameter a replace renames, which a new name may match.
        private void ValidateName(string name, string argumentName, string allowedExistingName)
        {
            ValidateNameFormat(name, argumentName, allowedExistingName);
            // A name matching the parameter being replaced ends the check before the reserved and
            // duplicate tests, since that name is the parameter's own.
            if (allowedExistingName != null
                && PythonNameComparer.AreSame(name, allowedExistingName)) {
                return;
            }
            ValidateNameNotReserved(name, argumentName);
            foreach (string existingName in GetNames()) {
                if (PythonNameComparer.AreSame(name, existingName)) {
                    throw new PythonAPIException("The parameter '" + name + "' already exists.");
                }
            }
        }

        // A parameter name neither starts with a digit nor is a name that equations reserve.
        private void ValidateNameNotReserved(string name, string argumentName)
        {
            // Both callers run ValidateNameFormat before this, so the name's format has already
            // been checked when its first character is read.
            if (char.IsDigit(name[0])) {
                throw new PythonAPIException(
                    "The argument '" + argumentName + "' must not start with a digit.");
            }
            // Reserved names are MyNCalc's list plus the model's property parameter names,
            // compared ignoring case, so 'Pi' and 'PI' are refused alike if either is reserved.
            foreach (string reserved in MyNCalc.GetReservedParameterNames().Concat(
                         _modelResolver.GetModel().GetPropertyParameters().Keys)) {
                if (string.Equals(name, reserved, StringComparison.OrdinalIgnoreCase)) {
                    throw new PythonAPIException(
                        "The argument '" + argumentName + "' names '" + name
                        + "', which is reserved in equations.");
                }
            }
        }

        private static void ValidateNameFormat(string name, string argumentName,
            string allowedExistingName)
        {
            PythonNameComparer.ValidateFormat(name, argumentName, allowedExistingName);
            // The hyphen is refused on top of the shared PythonNameComparer format check.
            if (name.Contains("-")) {
                throw new PythonAPIException(
                    "The argument '" + argumentName
                    + "' must not contain the hyphen character, because a parameter name is"
                    + " used inside equations.");
            }
        }

        private string ResolveFileName(string fileName)
        {
            return _fileNameResolver.GetFullFileName(fileName, "file_name");
        }

        private void EnsureCommandsAvailable()
        {
            // Every change method runs its input checks before this call, except ImportFromFile,
            // whose trial import runs after it; so without a gateway, bad input is usually still
            // reported as such first.
            if (_modelGateway == null) {
                throw new PythonAPIException(
                    "Model changes are not available in this Python API context.");
            }
        }
    }
}
