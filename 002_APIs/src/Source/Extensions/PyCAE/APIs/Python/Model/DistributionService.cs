/*
 * Builds Distribution objects from Python arguments and hands finished ones to the model gateway.
 * The Build* methods check the name and return a new or replacement object without passing it to
 * the gateway; the caller then gives it to Add or Replace, which call EnsureCommandsAvailable
 * before the gateway. A replacement starts from a deep clone of the original, or from a fresh
 * equation object, and only the given arguments overwrite its values. A replacement must keep the
 * original's exact class. One that changes the DistributionType is refused while any initial
 * condition, boundary condition, load or defined field names the distribution. Coordinate system
 * names and file paths are resolved against the model's mesh and the file name resolver.
 */
using CaeGlobals;
using CaeMesh;
using CaeModel;
using CaeResults;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace APIs.Python.Model
{
    internal class DistributionService : FieldItemService
    {
        /// <summary>
        /// Turns the file_name argument into a full path before the existence check.
        /// </summary>
        private readonly PythonFileNameResolver _fileNameResolver;

        protected override string ItemTypeName { get { return "distribution"; } }

        public DistributionService(ModelResolver modelResolver,
            SelectionService selectionService, IPythonModelGateway modelGateway,
            PythonFileNameResolver fileNameResolver)
            : base(modelResolver, selectionService, modelGateway)
        {
            _fileNameResolver = fileNameResolver;
        }

        public string[] GetNames()
        {
            return ModelResolver.GetModel().Distributions.Keys.ToArray();
        }

        public Distribution GetDistribution(string name)
        {
            // A null name is treated as not found instead of being passed to the dictionary
            // lookup.
            if (name == null) return null;
            Distribution distribution;
            return ModelResolver.GetModel().Distributions.TryGetValue(name, out distribution)
                ? distribution : null;
        }

        public Distribution ResolveDistribution(string name)
        {
            Distribution distribution = GetDistribution(name);
            if (distribution == null)
                throw new PythonAPIException("The distribution '" + name + "' does not exist.");
            return distribution;
        }

        public Distribution BuildFromEquation(string name, object equation, object coordinateSystemName)
        {
            ValidateNewName(name, null);
            // The coordinate system is applied once the object exists; with None the new
            // distribution keeps the one its constructor gives.
            Distribution distribution = CreateFromEquation(name, equation);
            ApplyCoordinateSystemName(distribution, coordinateSystemName);
            return distribution;
        }

        public Distribution BuildReplacementFromEquation(string oldName, string name,
            object equation, object coordinateSystemName)
        {
            Distribution original = ResolveDistribution(oldName);
            EnsureReplaceable(oldName, original, typeof(DistributionFromEquation),
                "from_equation");
            string newName = name == null ? original.Name : name;
            ValidateNewName(newName, original.Name);

            Distribution replacement;
            if (equation == null)
            {
                // Every value an argument does not give keeps the original one, so
                // leaving the equation out changes nothing but the name or the
                // coordinate system.
                replacement = original.DeepClone();
            }
            else
                replacement = CreateFromEquation(newName, equation);
            // Set on both paths: a freshly created object already has newName, but a clone still
            // has the original one.
            replacement.Name = newName;
            // A fresh equation object does not carry the original's coordinate system, so it is
            // copied over first; a given coordinate_system_name then overrides it.
            replacement.CoordinateSystemName = original.CoordinateSystemName;
            ApplyCoordinateSystemName(replacement, coordinateSystemName);
            // Compared after the new equation is built, so only a change of DistributionType needs
            // the usage scan; a rename or a coordinate system change alone never triggers it.
            if (replacement.DistributionType != original.DistributionType)
                EnsureUnused(original, "change it from a " + original.DistributionType +
                    " to a " + replacement.DistributionType + " distribution");
            return replacement;
        }

        private static void EnsureReplaceable(string name, Distribution distribution,
            System.Type replacedType, string itemType)
        {
            // An exact class match, not an is check, so a subclass of the replaced type is refused
            // too; the message names the add_ method that made the distribution.
            if (distribution.GetType() != replacedType)
                throw new PythonAPIException("The distribution '" + name + "' is made by " +
                    "add_" + DistributionAPI.GetItemType(distribution) + ", so " +
                    "replace_" + itemType +
                    " cannot replace it. Remove it and add the new type instead.");
        }

        private void EnsureUnused(Distribution distribution, string change)
        {
            List<string> users = new List<string>();
            FeModel model = ModelResolver.GetModel();
            // Initial conditions sit on the model, not in a step, so their label has no step
            // suffix.
            foreach (InitialCondition condition in model.InitialConditions.Values)
                AddUser(users, condition as IDistribution, distribution,
                    "initial condition " + condition.Name);
            // Every step is scanned, and each user found goes into one list so the error names all
            // of them, for example 'load Load-1 in step Step-1, defined field F-1 in step Step-2'.
            foreach (Step step in model.StepCollection.StepsList)
            {
                string owner = " in step " + step.Name;
                foreach (BoundaryCondition condition in step.BoundaryConditions.Values)
                    AddUser(users, condition as IDistribution, distribution,
                        "boundary condition " + condition.Name + owner);
                foreach (Load load in step.Loads.Values)
                    AddUser(users, load as IDistribution, distribution,
                        "load " + load.Name + owner);
                foreach (DefinedField field in step.DefinedFields.Values)
                    AddUser(users, field as IDistribution, distribution,
                        "defined field " + field.Name + owner);
            }
            if (users.Count > 0)
                throw new PythonAPIException("The distribution '" + distribution.Name +
                    "' is used by the " + string.Join(", ", users) + ", so the " +
                    "replacement cannot " + change + ".");
        }

        private static void AddUser(List<string> users, IDistribution user,
            Distribution distribution, string label)
        {
            // Items that do not implement IDistribution arrive as null from the as cast and are
            // skipped.
            if (user != null && PythonNameComparer.AreSame(user.DistributionName,
                distribution.Name))
                users.Add(label);
        }

        private static Distribution CreateFromEquation(string name, object equation)
        {
            // A plain string is one equation; anything else must convert to a string list of
            // exactly three, so 'x + y' and ['x', '0', '0'] are accepted while ['x', 'y'] throws.
            string singleEquation = equation as string;
            if (singleEquation != null)
                return new DistributionFromEquation(name, ToEquationText(singleEquation));

            string[] equations = PythonStringListConverter.ToStringArray(equation, "equation");
            if (equations == null || equations.Length != 3)
                throw new PythonAPIException("The argument 'equation' must be one equation " +
                    "string, or three equation strings, one per direction.");
            return new DistributionFromEquation(name, ToEquationText(equations[0]),
                ToEquationText(equations[1]), ToEquationText(equations[2]));
        }

        private static string ToEquationText(string equation)
        {
            // Only the equation text of the converted EquationString is kept.
            return PythonValueConverter.ToEquationString(equation, "equation").Equation;
        }

        public Distribution BuildFromFile(string name, string fileName,
            string interpolatorType, object interpolatorRadius, object scale, object translate,
            object coordinateSystemName)
        {
            ValidateNewName(name, null);
            DistributionFromFile distribution = new DistributionFromFile(name);
            // The file is imported before the interpolator, radius, scale and translate values are
            // applied, so a file that does not exist throws before those arguments are converted.
            ImportFile(distribution, fileName);
            ApplyMappedValues(distribution, interpolatorType, interpolatorRadius,
                scale, translate);
            ApplyCoordinateSystemName(distribution, coordinateSystemName);
            return distribution;
        }

        public Distribution BuildReplacementFromFile(string oldName, string name, string fileName,
            string interpolatorType, object interpolatorRadius, object scale, object translate,
            object coordinateSystemName)
        {
            Distribution original = ResolveDistribution(oldName);
            EnsureReplaceable(oldName, original, typeof(DistributionFromFile),
                "from_file");
            // This cast follows EnsureReplaceable, which has already refused any class other than
            // DistributionFromFile.
            DistributionFromFile file = (DistributionFromFile)original;
            string newName = name == null ? file.Name : name;
            ValidateNewName(newName, file.Name);

            // Every value an argument does not give is the one the original distribution
            // has, so omitting everything beyond the name is a plain rename.
            DistributionFromFile replacement = file.DeepClone();
            replacement.Name = newName;
            if (fileName != null)
            {
                ImportFile(replacement, fileName);
                // The type is compared right after the import, so the usage check runs only when
                // file_name is given.
                if (replacement.DistributionType != file.DistributionType)
                    EnsureUnused(file, "change it from a " + file.DistributionType +
                        " to a " + replacement.DistributionType + " distribution");
            }
            ApplyMappedValues(replacement, interpolatorType, interpolatorRadius,
                scale, translate);
            // The clone already has the original coordinate system, so None keeps it.
            ApplyCoordinateSystemName(replacement, coordinateSystemName);
            return replacement;
        }

        public void Add(Distribution distribution)
        {
            EnsureCommandsAvailable();
            ModelGateway.AddDistribution(distribution);
        }

        private void ApplyCoordinateSystemName(Distribution distribution, object coordinateSystemName)
        {
            // None leaves the distribution's current coordinate system as it is.
            if (coordinateSystemName == null) return;
            string name = coordinateSystemName as string;
            if (name == null)
                throw new PythonAPIException("The argument 'coordinate_system_name' must " +
                    "be a string.");

            // Global is matched without looking at the mesh and is stored under that exact
            // spelling, so it works even for a model with no mesh.
            if (PythonNameComparer.AreSame(name, "Global"))
            {
                distribution.CoordinateSystemName = "Global";
                return;
            }

            FeMesh mesh = ModelResolver.GetModel().Mesh;
            if (mesh == null)
                throw new PythonAPIException("The coordinate system '" + name +
                    "' given as 'coordinate_system_name' does not exist, because the model " +
                    "has no mesh; only 'Global' can be given.");
            foreach (string csName in mesh.CoordinateSystems.Keys)
            {
                if (PythonNameComparer.AreSame(csName, name))
                {
                    // Stores the mesh's own spelling of the matching key, not the argument's.
                    distribution.CoordinateSystemName = csName;
                    return;
                }
            }
            throw new PythonAPIException("The coordinate system '" + name +
                "' given as 'coordinate_system_name' does not exist.");
        }

        private static void ApplyMappedValues(DistributionFromFile distribution,
            string interpolatorType, object interpolatorRadius, object scale, object translate)
        {
            // The type is set before the radius check, so the check sees the new type when one is
            // given and the kept one otherwise; replace_from_file with interpolator_type='Gauss'
            // and a radius passes even if the original was ClosestPoint.
            if (interpolatorType != null)
                distribution.InterpolatorType = PythonValueConverter.ToEnum<CloudInterpolatorEnum>(
                    interpolatorType, "interpolator_type");
            // A radius given with ClosestPoint throws; the extra clause in the message appears
            // only when interpolator_type was not given.
            if (interpolatorRadius != null &&
                distribution.InterpolatorType == CloudInterpolatorEnum.ClosestPoint)
                throw new PythonAPIException("The argument 'interpolator_radius' is not " +
                    "used with interpolator_type='ClosestPoint'" + (interpolatorType == null
                        ? ", which the distribution keeps," : "") + " as it has no radius. " +
                    "Give interpolator_type='Gauss' or 'Shepard' to use it.");
            if (interpolatorRadius != null)
                PythonModelArgumentCheck.SetEquation(distribution.InterpolatorRadius,
                    interpolatorRadius, "interpolator_radius");
            if (scale != null)
            {
                // ToEquationArray is asked for exactly three components, which are written to the
                // x, y and z fields in that order.
                EquationString[] values = PythonValueConverter.ToEquationArray(scale, "scale", 3);
                PythonModelArgumentCheck.SetEquations(new[]
                {
                    distribution.ScaleX, distribution.ScaleY, distribution.ScaleZ
                }, values, "scale");
            }
            if (translate != null)
            {
                EquationString[] values = PythonValueConverter.ToEquationArray(translate,
                    "translate", 3);
                PythonModelArgumentCheck.SetEquations(new[]
                {
                    distribution.TranslateX, distribution.TranslateY, distribution.TranslateZ
                }, values, "translate");
            }
        }

        private void ImportFile(DistributionFromFile distribution, string fileName)
        {
            string fullFileName = ResolveDistributionFileName(fileName);
            PythonModelArgumentCheck.Apply(() => distribution.FileName = fullFileName, "file_name");
        }

        private string ResolveDistributionFileName(string fileName)
        {
            string fullFileName = _fileNameResolver.GetFullFileName(fileName, "file_name");
            // The check uses the resolved full path, and the error shows that path, not the text
            // as given.
            if (!File.Exists(fullFileName))
                throw new PythonAPIException("The distribution file '" + fullFileName +
                    "' does not exist.");
            return fullFileName;
        }

        public Distribution Clone(string name)
        {
            return ResolveDistribution(name).DeepClone();
        }

        public void Replace(string oldName, Distribution distribution)
        {
            // Resolved again so the gateway receives the stored spelling of the name, and a
            // missing old name throws before EnsureCommandsAvailable.
            Distribution original = ResolveDistribution(oldName);
            EnsureCommandsAvailable();
            ModelGateway.ReplaceDistribution(original.Name, distribution);
        }

        public void Duplicate(string[] names)
        {
            EnsureCommandsAvailable();
            ModelGateway.DuplicateDistributions(names);
        }

        public void Remove(string[] names)
        {
            EnsureCommandsAvailable();
            ModelGateway.RemoveDistributions(names);
        }

        public void Rename(NamedClass item, string newName)
        {
            ValidateNewName(newName, item.Name);
            EnsureCommandsAvailable();
            ModelGateway.RenameModelItem(item, newName, null);
        }

        protected override string[] GetItemNames()
        {
            return GetNames();
        }
    }
}
