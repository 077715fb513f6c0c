/*
 * Checks the arguments of Python API calls that create, open, import, save and export models, and
 * that read or change model properties, then hands the checked values to a model gateway. Each
 * changing method converts and checks all its arguments first and throws PythonAPIException with
 * the Python argument name, then calls EnsureCommandsAvailable, and makes its one gateway call
 * last, so a refused call reaches no gateway. Property changes work on a deep clone of the current
 * properties, and the whole clone goes to ReplaceModelProperties. Model, geometry and mesh reads
 * go through the model resolver, loaded results through the result resolver, and the work
 * directory and running analysis through the job gateway, which may be null.
 */
using System;
using System.IO;

namespace APIs.Python.Model
{
    internal class DocumentService
    {
        /// <summary>
        /// Entries are lower case with a leading dot because they are matched against the
        /// lower-cased result of Path.GetExtension, and the error message in ImportFile lists them
        /// in this order.
        /// </summary>
        private static readonly string[] ImportFileExtensions =
            { ".stp", ".step", ".igs", ".iges", ".brep", ".stl", ".unv", ".vol", ".inp", ".mesh", ".obj", ".pmp" };

        /// <summary>
        /// Used without a null check, so it must be given.
        /// </summary>
        private readonly ModelResolver _modelResolver;
        /// <summary>
        /// May be null; EnsureCommandsAvailable refuses any change in that case, while methods that
        /// only read do not touch it.
        /// </summary>
        private readonly IPythonModelGateway _modelGateway;
        /// <summary>
        /// May be null; each use checks for null and treats it as no loaded result.
        /// </summary>
        private readonly ResultResolver _resultResolver;
        /// <summary>
        /// May be null; the work directory is then taken as unknown and the work directory check of
        /// geometry export is skipped.
        /// </summary>
        private readonly IPythonJobGateway _jobGateway;
        /// <summary>
        /// Used without a null check; every file argument, read or written, is turned into a full
        /// path through it.
        /// </summary>
        private readonly PythonFileNameResolver _fileNameResolver;

        public DocumentService(ModelResolver modelResolver, IPythonModelGateway modelGateway,
            ResultResolver resultResolver, IPythonJobGateway jobGateway, PythonFileNameResolver fileNameResolver)
        {
            _modelResolver = modelResolver;
            _modelGateway = modelGateway;
            _resultResolver = resultResolver;
            _jobGateway = jobGateway;
            _fileNameResolver = fileNameResolver;
        }

        /// <summary>
        /// Both names are converted before the gateway and job checks, so a misspelt or 'Undefined'
        /// value fails before a running analysis or unsaved changes are looked at.
        /// </summary>
        public void NewModel(string modelSpace, string unitSystem, bool discardChanges)
        {
            CaeModel.ModelSpaceEnum modelSpaceEnum = ToModelSpace(modelSpace);
            CaeGlobals.UnitSystemType unitSystemType = ToUnitSystem(unitSystem);
            EnsureCommandsAvailable();
            EnsureModelCanBeReplaced("Creating a new model", discardChanges);
            _modelGateway.NewModel(modelSpaceEnum, unitSystemType);
        }

        /// <summary>
        /// The extension is lower-cased, so 'Model.PMX' counts as '.pmx'.
        /// </summary>
        public void OpenFile(string fileName, bool discardChanges)
        {
            string openPath = ResolveExistingFileName(fileName, "file_name");
            string extension = Path.GetExtension(openPath).ToLowerInvariant();
            // Result files are refused first with a message naming pmx.results.open, ahead of the
            // generic message below.
            if (IsResultFileExtension(extension))
            {
                throw new PythonAPIException("The file '" + fileName +
                    "' is a result file, which pmx.results.open opens beside the current model.");
            }
            if (extension != ".pmx" && extension != ".pmh")
            {
                throw new PythonAPIException("The argument 'file_name' must name a .pmx or .pmh file.");
            }
            EnsureCommandsAvailable();
            EnsureModelCanBeReplaced("Opening a file", discardChanges);
            _modelGateway.OpenFile(openPath);
        }

        /// <summary>
        /// Unlike OpenFile it does not call EnsureModelCanBeReplaced, so unsaved changes, a
        /// recorded script or a running analysis do not block it; it ends in the same gateway
        /// OpenFile call.
        /// </summary>
        public void OpenResultFile(string fileName)
        {
            string openPath = ResolveExistingFileName(fileName, "file_name");
            string extension = Path.GetExtension(openPath).ToLowerInvariant();
            // Model files are refused with a message naming pmx.open, ahead of the generic
            // extension check.
            if (extension == ".pmx" || extension == ".pmh")
            {
                throw new PythonAPIException("The file '" + fileName +
                    "' is a model file, which replaces the command history and is opened by pmx.open.");
            }
            if (!IsResultFileExtension(extension))
            {
                throw new PythonAPIException("The argument 'file_name' must name a .frd, .dat, .odb or .foam file.");
            }
            EnsureCommandsAvailable();
            _modelGateway.OpenFile(openPath);
        }

        private static bool IsResultFileExtension(string extension)
        {
            return extension == ".frd" || extension == ".dat" || extension == ".odb" || extension == ".foam";
        }

        /// <summary>
        /// The file must exist and its extension must be in ImportFileExtensions; only_materials is
        /// taken only with '.inp', so 'part.stl' with only_materials=True is refused before the
        /// model is read.
        /// </summary>
        public void ImportFile(string fileName, bool onlyMaterials)
        {
            string importPath = ResolveExistingFileName(fileName, "file_name");
            string extension = Path.GetExtension(importPath).ToLowerInvariant();
            if (Array.IndexOf(ImportFileExtensions, extension) < 0)
            {
                throw new PythonAPIException("The argument 'file_name' must name a file of a type the import takes: " +
                    string.Join(", ", ImportFileExtensions) + ", but '" + fileName + "' was given.");
            }
            if (onlyMaterials && extension != ".inp")
            {
                throw new PythonAPIException("The argument 'only_materials' applies only to an .inp file, but '" +
                    fileName + "' was given.");
            }
            EnsureCommandsAvailable();
            CaeModel.FeModel currentModel = _modelResolver.GetModel();
            // Either value being Undefined means no model was created yet, so the import is
            // refused until both are set.
            if (currentModel.Properties.ModelSpace == CaeModel.ModelSpaceEnum.Undefined
                || currentModel.UnitSystem.UnitSystemType == CaeGlobals.UnitSystemType.Undefined)
            {
                throw new PythonAPIException("There is no model to import into. First create a new model. " +
                    "Create it with pmx.new_model(model_space, unit_system), or set pmx.model.properties.model_space and unit_system.");
            }
            if (extension == ".pmp")
            {
                // A parameters file is checked against the current model before the gateway
                // import.
                ParameterService.CheckParametersFile(currentModel, importPath);
            }
            _modelGateway.ImportFile(importPath, onlyMaterials);
        }

        /// <summary>
        /// The name is resolved as an output path only; its extension is not checked here.
        /// </summary>
        public void SaveToPmx(string fileName)
        {
            string savePath = ResolveOutputFileName(fileName, "file_name");
            EnsureCommandsAvailable();
            _modelGateway.SaveToPmx(savePath);
        }

        public void ExportToCalculix(string fileName)
        {
            EnsureCommandsAvailable();
            _modelGateway.ExportToCalculix(ResolveOutputFileName(fileName, "file_name"));
        }

        public void ExportToAbaqus(string fileName)
        {
            EnsureCommandsAvailable();
            _modelGateway.ExportToAbaqus(ResolveOutputFileName(fileName, "file_name"));
        }

        /// <summary>
        /// A null ratio means 1; a given ratio must convert to a finite number above zero, so 0 or
        /// -0.5 is refused.
        /// </summary>
        public void ExportTo3mf(string fileName, object edgeThicknessRatio)
        {
            double ratio;
            if (edgeThicknessRatio == null)
            {
                ratio = 1;
            }
            else
            {
                ratio = PythonValueConverter.ToFiniteDouble(edgeThicknessRatio, "edge_thickness_ratio");
                if (ratio <= 0)
                {
                    throw new PythonAPIException("The argument 'edge_thickness_ratio' must be larger than zero.");
                }
            }
            EnsureCommandsAvailable();
            _modelGateway.ExportTo3mf(ResolveOutputFileName(fileName, "file_name"), ratio);
        }

        /// <summary>
        /// Part names and the output path are resolved first; a given format wins over the file
        /// extension, so 'parts.stp' with no format exports as STP.
        /// </summary>
        public void ExportGeometry(object partNames, string fileName, string format)
        {
            FileInOut.Output.GeometryExportFormatEnum exportFormat = default;
            string[] names = ResolveGeometryPartNames(partNames);
            string fullName = ResolveOutputFileName(fileName, "file_name");
            if (format != null)
            {
                exportFormat = PythonValueConverter.ToEnum<FileInOut.Output.GeometryExportFormatEnum>(format, "format");
            }
            else if (!FileInOut.Output.ExportFormatTools.TryGetGeometryFormat(fullName, out exportFormat))
            {
                throw new PythonAPIException("The extension of the file '" + fullName +
                    "' names no geometry export format. Use .stp, .brep, .stl or .mesh, or give the argument 'format'.");
            }
            // STP, BREP and IGES need every named geometry part to be a CAD part.
            switch (exportFormat)
            {
                case FileInOut.Output.GeometryExportFormatEnum.STP:
                case FileInOut.Output.GeometryExportFormatEnum.BREP:
                case FileInOut.Output.GeometryExportFormatEnum.IGES:
                    EnsureCadPartNames(names, exportFormat);
                    break;
            }
            // STP, BREP and STL need an existing work directory, IGES does not.
            switch (exportFormat)
            {
                case FileInOut.Output.GeometryExportFormatEnum.STP:
                case FileInOut.Output.GeometryExportFormatEnum.BREP:
                case FileInOut.Output.GeometryExportFormatEnum.STL:
                    EnsureWorkDirectoryExists();
                    break;
            }
            if (exportFormat == FileInOut.Output.GeometryExportFormatEnum.MMG)
            {
                // The named parts are looked up in the geometry by the names
                // ResolveGeometryPartNames returned, and only solid and shell parts pass.
                EnsureMmgPartNames(_modelResolver.GetGeometry(), names);
            }
            EnsureCommandsAvailable();
            _modelGateway.ExportGeometry(names, fullName, exportFormat);
        }

        /// <summary>
        /// Part names are resolved against the mesh, not the geometry, and the format is taken as
        /// in ExportGeometry.
        /// </summary>
        public void ExportMesh(object partNames, string fileName, string format)
        {
            string[] names = ResolveModelPartNames(partNames);
            string fullName = ResolveOutputFileName(fileName, "file_name");
            FileInOut.Output.MeshExportFormatEnum exportFormat = default;
            if (format != null)
            {
                exportFormat = PythonValueConverter.ToEnum<FileInOut.Output.MeshExportFormatEnum>(format, "format");
            }
            else if (!FileInOut.Output.ExportFormatTools.TryGetMeshFormat(fullName, out exportFormat))
            {
                throw new PythonAPIException("The extension of the file '" + fullName +
                    "' names no mesh export format. Use .inp, .msh, .mesh or .stl, or give the argument 'format'.");
            }

            if (exportFormat == FileInOut.Output.MeshExportFormatEnum.MMG)
            {
                EnsureMmgPartNames(_modelResolver.GetMesh(), names);
            }
            EnsureCommandsAvailable();
            _modelGateway.ExportMesh(names, fullName, exportFormat);
        }

        /// <summary>
        /// Only the format is chosen here; BBInp goes to the Abaqus export and any other model
        /// format to the CalculiX export.
        /// </summary>
        public void ExportModel(string fileName, string format)
        {
            string fullName = ResolveOutputFileName(fileName, "file_name");
            FileInOut.Output.ModelExportFormatEnum exportFormat = default;
            if (format != null)
            {
                exportFormat = PythonValueConverter.ToEnum<FileInOut.Output.ModelExportFormatEnum>(format, "format");
            }
            else if (!FileInOut.Output.ExportFormatTools.TryGetModelFormat(fullName, out exportFormat))
            {
                throw new PythonAPIException("The extension of the file '" + fullName +
                    "' names no model export format. Use .inp, or give the argument 'format'.");
            }
            EnsureCommandsAvailable();
            if (exportFormat == FileInOut.Output.ModelExportFormatEnum.BBInp)
            {
                _modelGateway.ExportToAbaqus(fullName);
            }
            else
            {
                _modelGateway.ExportToCalculix(fullName);
            }
        }

        /// <summary>
        /// Without result_name the current result's mesh is used and resultFile stays null for the
        /// gateway; with it the loaded result is looked up and its file name passed on. Step,
        /// increment and deformation factor stay null when not given.
        /// </summary>
        public void ExportResults(object partNames, string fileName, string format, string resultName,
            object stepId, object incrementId, object deformationFactor)
        {
            string resultFile = null;
            CaeMesh.FeMesh resultMesh;
            if (resultName == null)
            {
                resultMesh = GetCurrentResultMesh();
            }
            else
            {
                // A null result resolver gives the same error as a name that is not loaded.
                resultFile = _resultResolver == null ? null : _resultResolver.FindResultName(resultName);
                if (resultFile == null)
                {
                    throw new PythonAPIException("The result '" + resultName +
                        "' is not loaded. The argument 'result_name' takes the name pmx.results.get_names() lists, " +
                        "or the file name of one loaded result.");
                }
                // Only reached with a non-null resultFile, which needs a non-null result resolver.
                resultMesh = _resultResolver.ResolveResult(resultFile).Mesh;
            }
            // Part names are checked against the chosen result's mesh, so names of the model mesh
            // that the result lacks fail here.
            string[] names = PythonModelArgumentCheck.ToStoredPartNames(resultMesh,
                ToPartNames(partNames), "result");
            int? step = stepId == null
                ? (int?)null
                : PythonValueConverter.ToInt(stepId, "step_id");
            int? increment = incrementId == null
                ? (int?)null
                : PythonValueConverter.ToInt(incrementId, "increment_id");
            float? factor = null;
            if (deformationFactor != null)
            {
                double value = PythonValueConverter.ToFiniteDouble(deformationFactor, "deformation_factor");
                // A finite double can still overflow a float: 1e39 passes ToFiniteDouble but casts
                // to infinity and is refused, while 1e38 fits and is stored.
                if (double.IsInfinity((float)value))
                {
                    throw new PythonAPIException("The argument 'deformation_factor' must be within the range of a " +
                        "single precision float, about 3.4e38: " +
                        value.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".");
                }
                factor = (float)value;
            }
            // The output path is resolved only after every value argument has been checked.
            string fullName = ResolveOutputFileName(fileName, "file_name");
            FileInOut.Output.ResultsExportFormatEnum exportFormat = default;
            if (format != null)
            {
                exportFormat = PythonValueConverter.ToEnum<FileInOut.Output.ResultsExportFormatEnum>(format, "format");
            }
            else if (!FileInOut.Output.ExportFormatTools.TryGetResultsFormat(fullName, out exportFormat))
            {
                throw new PythonAPIException("The extension of the file '" + fullName +
                    "' names no results export format. Use .inp or .stl, or give the argument 'format'.");
            }
            EnsureCommandsAvailable();
            _modelGateway.ExportResults(names, fullName, exportFormat, resultFile, step, increment, factor);
        }

        public string GetModelType()
        {
            return _modelResolver.GetModel().Properties.ModelType.ToString();
        }

        /// <summary>
        /// Returns null for any model type other than Submodel; otherwise the stored name,
        /// shortened to its bare file name when it lies directly in the work directory.
        /// </summary>
        public string GetGlobalResultsFileName()
        {
            CaeModel.ModelProperties properties = _modelResolver.GetModel().Properties;
            // Undefined unless the model type is a Submodel.
            if (properties.ModelType != CaeModel.ModelType.Submodel)
            {
                return null;
            }
            string fileName = properties.GlobalResultsFileName;
            string workDirectory = _jobGateway == null ? null : _jobGateway.GetWorkDirectory();
            // Without a stored name or a known work directory the stored value is returned as it
            // is.
            if (fileName == null || workDirectory == null)
            {
                return fileName;
            }
            // Only a path inside the work directory is shortened to the bare name.
            try
            {
                // A relative name is already taken relative to the work directory and is returned
                // unchanged.
                if (!Path.IsPathRooted(fileName))
                {
                    return fileName;
                }
                char[] separators = new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
                // Both sides are made full and stripped of trailing separators, so 'C:\work\' and
                // 'C:\work' compare equal; with that work directory 'C:\work\global.frd' returns
                // 'global.frd'.
                string directory = Path.GetFullPath(Path.GetDirectoryName(fileName)).TrimEnd(separators);
                string parent = Path.GetFullPath(workDirectory).TrimEnd(separators);
                string fileNameOnly = Path.GetFileName(fileName);
                // The bare name must also pass the same check as a name given to
                // global_results_file_name, otherwise the full path is returned.
                if (string.Equals(directory, parent, StringComparison.OrdinalIgnoreCase)
                    && fileNameOnly.Length > 0 && IsGlobalResultsFileNameWithoutPath(fileNameOnly))
                {
                    return fileNameOnly;
                }
            }
            catch (Exception e) when (e is ArgumentException || e is NotSupportedException || e is PathTooLongException)
            {
                // A path the Path methods cannot handle is returned unchanged instead of failing
                // the read.
                return fileName;
            }
            return fileName;
        }

        public string GetSlipWearResults()
        {
            // Null for any model type other than SlipWearModel.
            CaeModel.ModelProperties properties = GetSlipWearProperties();
            return properties == null ? null : properties.SlipWearResults.ToString();
        }

        public object GetBdmRemeshing()
        {
            CaeModel.ModelProperties properties = GetSlipWearProperties();
            return properties == null ? null : (object)properties.BdmRemeshing;
        }

        public object GetNumberOfCycles()
        {
            CaeModel.ModelProperties properties = GetSlipWearProperties();
            // The stored value is cast to int for Python.
            return properties == null ? null : (object)(int)properties.NumberOfCycles.Value;
        }

        public object GetCyclesIncrement()
        {
            CaeModel.ModelProperties properties = GetSlipWearProperties();
            return properties == null ? null : (object)(int)properties.CyclesIncrement.Value;
        }

        public object GetNumberOfSmoothingSteps()
        {
            CaeModel.ModelProperties properties = GetSlipWearProperties();
            return properties == null ? null : (object)(int)properties.NumOfSmoothingSteps.Value;
        }

        /// <summary>
        /// Shared by the slip wear getters, so each of them returns null for other model types.
        /// </summary>
        private CaeModel.ModelProperties GetSlipWearProperties()
        {
            CaeModel.ModelProperties properties = _modelResolver.GetModel().Properties;
            // Undefined unless the model type is a SlipWearModel.
            return properties.ModelType == CaeModel.ModelType.SlipWearModel ? properties : null;
        }

        /// <summary>
        /// The keys are the Python argument names; a slip wear value held as a plain number is left
        /// out, and other model types give an empty dictionary.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, string> GetPropertyEquations()
        {
            CaeModel.ModelProperties properties = _modelResolver.GetModel().Properties;
            var equations = new System.Collections.Generic.Dictionary<string, string>();
            // Only the cycle counts and smoothing steps of a slip wear model can hold an equation.
            if (properties.ModelType != CaeModel.ModelType.SlipWearModel)
            {
                return equations;
            }
            AddEquation(equations, "number_of_cycles", properties.NumberOfCycles);
            AddEquation(equations, "cycles_increment", properties.CyclesIncrement);
            AddEquation(equations, "number_of_smoothing_steps", properties.NumOfSmoothingSteps);
            return equations;
        }

        /// <summary>
        /// The value is evaluated against the container only to check the minimum; the equation
        /// itself is returned, so text such as '2*5' is stored as given and is checked as 10.
        /// Callers use minimum 1 for the cycle values and 0 for smoothing steps.
        /// </summary>
        private static CaeGlobals.EquationString ToCount(CaeGlobals.EquationContainer container, object value,
            int minimum, string argumentName)
        {
            CaeGlobals.EquationString equation = PythonValueConverter.ToEquationString(value, argumentName);
            int number = (int)PythonModelArgumentCheck.Evaluate(container, equation, argumentName);
            if (number < minimum)
            {
                throw new PythonAPIException("The argument '" + argumentName + "' must be " + minimum.ToString() + " or larger.");
            }
            return equation;
        }

        private static void AddEquation(System.Collections.Generic.Dictionary<string, string> equations,
            string name, CaeGlobals.EquationContainer equation)
        {
            // A null container or one holding a plain value adds nothing.
            if (equation != null && equation.IsEquation())
            {
                equations[name] = equation.String;
            }
        }

        public object GetAbsoluteZero()
        {
            // An infinite stored constant marks it as undefined and reads as null.
            return FromUndefined(_modelResolver.GetModel().Properties.AbsoluteZero);
        }

        public object GetStefanBoltzmann()
        {
            return FromUndefined(_modelResolver.GetModel().Properties.StefanBoltzmann);
        }

        public object GetNewtonGravity()
        {
            return FromUndefined(_modelResolver.GetModel().Properties.NewtonGravity);
        }

        /// <summary>
        /// Every argument left null keeps its current value, except that constants are cleared when
        /// clear_undefined_constants is set. All checks run on a deep clone, so a refused argument
        /// leaves the model as it was.
        /// </summary>
        public void UpdateProperties(string name, string modelSpace, string modelType, string globalResultsFileName,
            string slipWearResults, object numberOfCycles, object cyclesIncrement, object numOfSmoothingSteps,
            object bdmRemeshing, object absoluteZero, object stefanBoltzmann, object newtonGravity,
            bool clearUndefinedConstants)
        {
            CaeModel.FeModel model = _modelResolver.GetModel();
            CaeModel.ModelProperties properties = CaeGlobals.ExtensionMethods.DeepClone(model.Properties);
            // Kept to detect a switch into Submodel, which needs the global results file checked
            // even when no new name is given.
            CaeModel.ModelType originalModelType = properties.ModelType;

            // The name is only validated here; it is applied through the gateway call at the end.
            if (name != null)
            {
                ValidateModelName(name);
            }
            // The model type is set before the other values are checked against it.
            if (modelSpace != null)
            {
                // A replace keeps the model space within the 2D spaces or within the 3D spaces.
                properties.ModelSpace = ToReplacedModelSpace(properties.ModelSpace, modelSpace);
            }
            if (modelType != null)
            {
                properties.ModelType = PythonValueConverter.ToEnum<CaeModel.ModelType>(modelType, "model_type");
            }
            // Checked against the new model type, so switching to Submodel while giving
            // number_of_cycles is refused.
            RefuseUnusedProperties(properties.ModelType, globalResultsFileName, slipWearResults,
                numberOfCycles, cyclesIncrement, numOfSmoothingSteps, bdmRemeshing);
            if (globalResultsFileName != null)
            {
                // Only the form of the name is checked here; whether the file exists is checked in
                // EnsureDefined.
                ValidateGlobalResultsFileName(globalResultsFileName);
                properties.GlobalResultsFileName = globalResultsFileName;
            }
            if (slipWearResults != null)
            {
                properties.SlipWearResults = PythonValueConverter.ToEnum<CaeResults.SlipWearResultsEnum>(
                    slipWearResults, "slip_wear_results");
            }
            if (numberOfCycles != null)
            {
                PythonModelArgumentCheck.SetEquation(properties.NumberOfCycles,
                    ToCount(properties.NumberOfCycles, numberOfCycles, 1, "number_of_cycles"), "number_of_cycles");
            }
            if (cyclesIncrement != null)
            {
                PythonModelArgumentCheck.SetEquation(properties.CyclesIncrement,
                    ToCount(properties.CyclesIncrement, cyclesIncrement, 1, "cycles_increment"), "cycles_increment");
            }
            if (numOfSmoothingSteps != null)
            {
                PythonModelArgumentCheck.SetEquation(properties.NumOfSmoothingSteps,
                    ToCount(properties.NumOfSmoothingSteps, numOfSmoothingSteps, 0, "number_of_smoothing_steps"), "number_of_smoothing_steps");
            }
            if (bdmRemeshing != null)
            {
                properties.BdmRemeshing = PythonValueConverter.ToBool(bdmRemeshing, "bdm_remeshing");
            }
            // A given constant must be finite; one not given is kept, or cleared with clear_undefined_constants.
            properties.AbsoluteZero = ToConstant(absoluteZero, properties.AbsoluteZero, clearUndefinedConstants, "absolute_zero");
            properties.StefanBoltzmann = ToConstant(stefanBoltzmann, properties.StefanBoltzmann, clearUndefinedConstants, "stefan_boltzmann");
            properties.NewtonGravity = ToConstant(newtonGravity, properties.NewtonGravity, clearUndefinedConstants, "newton_gravity");

            // For example, changing a Static model to Submodel without a new name still tests the
            // stored name, while a model that was already a Submodel and gets no new name is not
            // tested.
            bool checkGlobalResultsFile = globalResultsFileName != null
                || (properties.ModelType == CaeModel.ModelType.Submodel && originalModelType != CaeModel.ModelType.Submodel);
            EnsureDefined(properties, checkGlobalResultsFile);
            EnsureCommandsAvailable();
            _modelGateway.ReplaceModelProperties(name == null ? model.Name : name, properties);
        }

        /// <summary>
        /// A null value stores positive infinity, which FromUndefined reads back as null.
        /// </summary>
        public void SetPhysicalConstant(string argumentName, object value)
        {
            CaeModel.FeModel model = _modelResolver.GetModel();
            CaeModel.ModelProperties properties = CaeGlobals.ExtensionMethods.DeepClone(model.Properties);
            double constant = value == null
                ? double.PositiveInfinity
                : PythonValueConverter.ToFiniteDouble(value, argumentName);
            if (argumentName == "absolute_zero")
            {
                properties.AbsoluteZero = constant;
            }
            else if (argumentName == "stefan_boltzmann")
            {
                properties.StefanBoltzmann = constant;
            }
            else if (argumentName == "newton_gravity")
            {
                properties.NewtonGravity = constant;
            }
            else
            {
                // An unknown constant name is thrown as ArgumentException, not PythonAPIException.
                throw new ArgumentException("The physical constant '" + argumentName + "' is unknown.");
            }
            // The global results file is not tested, but a slip wear model's cycle counts must
            // still divide evenly.
            EnsureDefined(properties, false);
            EnsureCommandsAvailable();
            _modelGateway.ReplaceModelProperties(model.Name, properties);
        }

        public string GetModelSpace()
        {
            return _modelResolver.GetModel().Properties.ModelSpace.ToString();
        }

        public string GetUnitSystem()
        {
            return _modelResolver.GetModel().UnitSystem.UnitSystemType.ToString();
        }

        /// <summary>
        /// A null argument keeps the current value. A model space or unit system that is still
        /// Undefined can be set freely; a defined one is held once the model has content.
        /// </summary>
        public void SetModelSpaceAndUnitSystem(string modelSpace, string unitSystem)
        {
            CaeModel.FeModel model = _modelResolver.GetModel();
            CaeModel.ModelSpaceEnum newModelSpace = modelSpace == null ? model.Properties.ModelSpace
                : ToModelSpace(modelSpace);
            CaeModel.ModelSpaceEnum currentModelSpace = model.Properties.ModelSpace;
            // The model space can change only while the current one is Undefined or neither
            // geometry nor mesh has nodes.
            if (newModelSpace != currentModelSpace
                && currentModelSpace != CaeModel.ModelSpaceEnum.Undefined
                && (HasNodes(model.Geometry) || HasNodes(model.Mesh)))
            {
                throw new PythonAPIException("The property 'model_space' sets the model space of a new model, "
                    + "and this model already has a geometry or a mesh. Change it with "
                    + "pmx.model.properties.replace(model_space=...), which updates the element types.");
            }
            // Checked whenever a 2D space is given, even an unchanged one; an empty geometry or
            // mesh counts as lying in the x-y plane.
            if (modelSpace != null && CaeModel.ExtensionMethods.IsTwoD(newModelSpace)
                && (IsNotInXyPlane(model.Geometry) || IsNotInXyPlane(model.Mesh)))
            {
                throw new PythonAPIException("Use of the 2D model space is not possible. "
                    + "The geometry or the mesh do not contain 2D geometry in x-y plane. "
                    + "The property 'model_space' takes " + newModelSpace + " only for a model in the x-y plane.");
            }
            CaeGlobals.UnitSystemType newUnitSystem = unitSystem == null ? model.UnitSystem.UnitSystemType
                : ToUnitSystem(unitSystem);
            CaeGlobals.UnitSystemType currentUnitSystem = model.UnitSystem.UnitSystemType;
            // A change is also allowed while the model space is still Undefined, even if the model
            // holds content.
            if (newUnitSystem != currentUnitSystem
                && currentUnitSystem != CaeGlobals.UnitSystemType.Undefined
                && currentModelSpace != CaeModel.ModelSpaceEnum.Undefined
                && HasContent(model))
            {
                throw new PythonAPIException("The property 'unit_system' sets the unit system of a new model, and " +
                    "this model already holds a geometry, a mesh or model items, whose values would be read in " +
                    newUnitSystem + " instead of " + currentUnitSystem + " without being converted. " +
                    "Start a model in that unit system with pmx.new_model(model_space, unit_system) instead.");
            }
            EnsureCommandsAvailable();
            _modelGateway.SetNewModelProperties(newModelSpace, newUnitSystem);
        }

        public string GetModelName()
        {
            return _modelResolver.GetModel().Name;
        }

        /// <summary>
        /// The current properties are cloned and passed on with the new name, so only the name
        /// changes; EnsureDefined still checks a slip wear model's cycle counts.
        /// </summary>
        public void SetModelName(string name)
        {
            ValidateModelName(name);
            CaeModel.ModelProperties properties = CaeGlobals.ExtensionMethods.DeepClone(
                _modelResolver.GetModel().Properties);
            EnsureDefined(properties, false);
            EnsureCommandsAvailable();
            _modelGateway.ReplaceModelProperties(name, properties);
        }

        private static void ValidateModelName(string name)
        {
            // Trim removes any whitespace, so a name of only spaces or tabs counts as empty.
            if (name == null || name.Trim().Length == 0)
            {
                throw new PythonAPIException("The argument 'name' must not be empty.");
            }
            // A name with leading or trailing whitespace is refused rather than trimmed.
            if (name.Trim().Length != name.Length)
            {
                throw new PythonAPIException("The argument 'name' must not start or end with a space: '" + name + "'.");
            }
        }

        private static void RefuseUnusedProperties(CaeModel.ModelType modelType, string globalResultsFileName,
            string slipWearResults, object numberOfCycles, object cyclesIncrement, object numOfSmoothingSteps,
            object bdmRemeshing)
        {
            // The global results file name belongs to a Submodel only, the slip wear values to a SlipWearModel only.
            if (modelType != CaeModel.ModelType.Submodel && globalResultsFileName != null)
            {
                throw new PythonAPIException("The argument 'global_results_file_name' applies only to a Submodel, but the model type is " + modelType + ".");
            }
            // A SlipWearModel takes all five slip wear values; any other type refuses each one
            // that is given, naming the first non-null one in this order.
            if (modelType == CaeModel.ModelType.SlipWearModel)
            {
                return;
            }
            string[] names = new string[] { "slip_wear_results", "number_of_cycles", "cycles_increment",
                "number_of_smoothing_steps", "bdm_remeshing" };
            object[] values = new object[] { slipWearResults, numberOfCycles, cyclesIncrement, numOfSmoothingSteps,
                bdmRemeshing };
            for (int i = 0; i < values.Length; i++)
            {
                if (values[i] != null)
                {
                    throw new PythonAPIException("The argument '" + names[i] + "' applies only to a SlipWearModel, but the model type is " + modelType + ".");
                }
            }
        }

        private static void ValidateGlobalResultsFileName(string globalResultsFileName)
        {
            // An empty name is refused before the form check, which an empty string would pass.
            if (globalResultsFileName.Length == 0)
            {
                throw new PythonAPIException("The argument 'global_results_file_name' must not be empty; a submodel needs an existing global results file.");
            }
            if (!IsGlobalResultsFileNameWithoutPath(globalResultsFileName))
            {
                throw new PythonAPIException("Enter the global results file name (.frd) without path. The results file name must not contain any special characters. Give in 'global_results_file_name' the name of a file in the work directory: '" + globalResultsFileName + "'.");
            }
        }

        private static bool IsGlobalResultsFileNameWithoutPath(string globalResultsFileName)
        {
            // A name with a space, a colon or either slash is refused, as is one that
            // CaeGlobals.ExtensionMethods.ToUTF8 changes.
            return !globalResultsFileName.Contains(" ")
                && !globalResultsFileName.Contains(":")
                && !globalResultsFileName.Contains("\\")
                && !globalResultsFileName.Contains("/")
                && CaeGlobals.ExtensionMethods.ToUTF8(globalResultsFileName) == globalResultsFileName;
        }

        /// <summary>
        /// For a Submodel only the global results file is checked; for a SlipWearModel the cycle
        /// counts must divide evenly; other types pass.
        /// </summary>
        private void EnsureDefined(CaeModel.ModelProperties properties, bool checkGlobalResultsFile)
        {
            if (properties.ModelType == CaeModel.ModelType.Submodel)
            {
                // Only a new file name is tested; a submodel already holding one keeps it.
                if (!checkGlobalResultsFile)
                {
                    return;
                }
                string name = properties.GlobalResultsFileName == null ? "" : properties.GlobalResultsFileName;
                // Without a work directory the name is combined with an empty path and tested
                // relative to the current directory.
                string workDirectory = _jobGateway == null ? null : _jobGateway.GetWorkDirectory();
                string path;
                try
                {
                    // Path.Combine can throw ArgumentException on invalid path characters, which
                    // is passed on as an argument error.
                    path = Path.Combine(workDirectory == null ? "" : workDirectory, name);
                }
                catch (ArgumentException e)
                {
                    throw new PythonAPIException("The argument 'global_results_file_name' is invalid: " + e.Message);
                }
                if (!File.Exists(path))
                {
                    throw new PythonAPIException("The selected global results file " + path +
                        " does not exist. Give in 'global_results_file_name' the name of a file in the work directory.");
                }
                return;
            }
            // For example, 10 cycles with an increment of 5 pass, while 10 with an increment of 3
            // are refused.
            if (properties.ModelType == CaeModel.ModelType.SlipWearModel
                && properties.NumberOfCycles.Value % properties.CyclesIncrement.Value != 0)
            {
                throw new PythonAPIException("The number of slip wear cycles must be a multiple of the cycles increment. " +
                    "Give a 'number_of_cycles' that 'cycles_increment' divides.");
            }
        }

        private static bool HasNodes(CaeMesh.FeMesh mesh)
        {
            // A null mesh counts as having no nodes.
            return mesh != null && mesh.Nodes.Count > 0;
        }

        private static bool IsNotInXyPlane(CaeMesh.FeMesh mesh)
        {
            // An empty or null mesh never counts as lying outside the x-y plane.
            return HasNodes(mesh) && !mesh.BoundingBox.Is2D();
        }

        /// <summary>
        /// Any nodes or any model item counts as content, which stops a unit system change since
        /// the values would not be converted.
        /// </summary>
        private static bool HasContent(CaeModel.FeModel model)
        {
            return HasNodes(model.Geometry) || HasNodes(model.Mesh)
                || model.Materials.Count > 0 || model.Sections.Count > 0 || model.MaterialOrientations.Count > 0
                || model.Constraints.Count > 0 || model.SurfaceInteractions.Count > 0 || model.ContactPairs.Count > 0
                || model.Distributions.Count > 0 || model.Amplitudes.Count > 0 || model.InitialConditions.Count > 0
                || model.StepCollection.StepsList.Count > 0;
        }

        /// <summary>
        /// For example, PlaneStress to Axisymmetric is allowed, while a 2D space to a 3D space is
        /// refused.
        /// </summary>
        private static CaeModel.ModelSpaceEnum ToReplacedModelSpace(CaeModel.ModelSpaceEnum current, string modelSpace)
        {
            CaeModel.ModelSpaceEnum newModelSpace = ToModelSpace(modelSpace);
            // A replace changes the model space only among the 2D spaces or only among the 3D spaces.
            if (CaeModel.ExtensionMethods.IsTwoD(newModelSpace) != CaeModel.ExtensionMethods.IsTwoD(current))
            {
                throw new PythonAPIException("The argument 'model_space' cannot change the model space from " + current + " to " + newModelSpace + ": a replace changes it only between the 2D spaces PlaneStress, PlaneStrain and Axisymmetric, as the dialog does.");
            }
            return newModelSpace;
        }

        private static CaeModel.ModelSpaceEnum ToModelSpace(string modelSpace)
        {
            // 'Undefined' is a valid enum name, so it is refused separately.
            CaeModel.ModelSpaceEnum value = PythonValueConverter.ToEnum<CaeModel.ModelSpaceEnum>(modelSpace, "model_space");
            if (value == CaeModel.ModelSpaceEnum.Undefined)
            {
                throw new PythonAPIException("The argument 'model_space' must name a model space; 'Undefined' cannot be set.");
            }
            return value;
        }

        private static CaeGlobals.UnitSystemType ToUnitSystem(string unitSystem)
        {
            CaeGlobals.UnitSystemType value = PythonValueConverter.ToEnum<CaeGlobals.UnitSystemType>(unitSystem, "unit_system");
            if (value == CaeGlobals.UnitSystemType.Undefined)
            {
                throw new PythonAPIException("The argument 'unit_system' must name a unit system; 'Undefined' cannot be set.");
            }
            return value;
        }

        private static object FromUndefined(double value)
        {
            // Positive and negative infinity both read as undefined.
            return double.IsInfinity(value) ? (object)null : value;
        }

        /// <summary>
        /// A given value must be finite; a missing one is kept, or set to positive infinity to mark
        /// it undefined when clearWhenNotGiven is set.
        /// </summary>
        private static double ToConstant(object value, double current, bool clearWhenNotGiven, string argumentName)
        {
            if (value == null)
            {
                return clearWhenNotGiven ? double.PositiveInfinity : current;
            }
            return PythonValueConverter.ToFiniteDouble(value, argumentName);
        }

        private string[] ToPartNames(object partNames)
        {
            // Takes one name or a list of names; names that are empty or only whitespace are
            // refused, but repeated names are not checked here.
            string[] names = PythonStringListConverter.ToStringArrayOrSingle(partNames, "part_names");
            if (names == null || names.Length == 0)
            {
                throw new PythonAPIException("The argument 'part_names' must not be empty.");
            }
            for (int i = 0; i < names.Length; i++)
            {
                if (names[i] == null || names[i].Trim().Length == 0)
                {
                    throw new PythonAPIException("The argument 'part_names' contains an empty name.");
                }
            }
            return names;
        }

        // The named geometry parts must exist and carry CAD data for a CAD format.
        private void EnsureCadPartNames(string[] names, FileInOut.Output.GeometryExportFormatEnum format)
        {
            // A missing part and a part without CAD data give different messages.
            CaeMesh.FeMesh geometry = _modelResolver.GetGeometry();
            foreach (string name in names)
            {
                if (!geometry.Parts.TryGetValue(name, out CaeMesh.BasePart part))
                {
                    throw new PythonAPIException("The geometry part '" + name + "' does not exist.");
                }
                if (!(part is CaeMesh.GeometryPart geometryPart) || !geometryPart.IsCADPart)
                {
                    throw new PythonAPIException("The part " + name + " is not a CAD part and cannot be exported to a "
                        + FileInOut.Output.ExportFormatTools.GetExtension(format)
                        + " file. The argument 'part_names' must name parts with CAD data for this format.");
                }
            }
        }

        // Only solid and shell parts can be exported to an Mmg file.
        private static void EnsureMmgPartNames(CaeMesh.FeMesh mesh, string[] names)
        {
            foreach (string name in names)
            {
                // The names were resolved against this same mesh, so the lookup indexes it
                // directly.
                CaeMesh.PartType type = mesh.Parts[name].PartType;
                if (type != CaeMesh.PartType.Solid && type != CaeMesh.PartType.Shell)
                {
                    throw new PythonAPIException("The part " + name
                        + " is of the type " + type + " and cannot be exported to an Mmg .mesh file. Only solid and "
                        + "shell parts can. The argument 'part_names' must name only those for this format.");
                }
            }
        }

        private void EnsureWorkDirectoryExists()
        {
            // Without a job gateway the check is skipped and the export goes ahead.
            if (_jobGateway == null)
            {
                return;
            }
            string workDirectory = _jobGateway.GetWorkDirectory();
            if (workDirectory == null || !Directory.Exists(workDirectory))
            {
                throw new PythonAPIException("The work directory does not exist. Set an existing work directory in "
                    + "the application settings before this export.");
            }
        }

        private string[] ResolveGeometryPartNames(object partNames)
        {
            string[] names = ToPartNames(partNames);
            return PythonModelArgumentCheck.ToStoredPartNames(_modelResolver.GetGeometry(), names, "geometry");
        }

        private string[] ResolveModelPartNames(object partNames)
        {
            string[] names = ToPartNames(partNames);
            return PythonModelArgumentCheck.ToStoredPartNames(_modelResolver.GetMesh(), names, "mesh");
        }

        private CaeMesh.FeMesh GetCurrentResultMesh()
        {
            // A null result resolver is treated as no current result.
            CaeMesh.FeMesh mesh = _resultResolver == null ? null : _resultResolver.GetCurrentResultMeshOrNull();
            if (mesh == null)
            {
                throw new PythonAPIException("No current result is selected.");
            }
            return mesh;
        }

        /// <summary>
        /// The name is resolved the same way as an output name, then must name an existing file.
        /// </summary>
        private string ResolveExistingFileName(string fileName, string argumentName)
        {
            string fullName = ResolveOutputFileName(fileName, argumentName);
            if (!File.Exists(fullName))
            {
                throw new PythonAPIException("The file '" + fullName + "' does not exist.");
            }
            return fullName;
        }

        private string ResolveOutputFileName(string fileName, string argumentName)
        {
            return _fileNameResolver.GetOutputFileName(fileName, argumentName);
        }

        /// <summary>
        /// Checked in order: a running analysis, a recorded script, then unsaved changes;
        /// discard_changes waives only the last.
        /// </summary>
        private void EnsureModelCanBeReplaced(string operation, bool discardChanges)
        {
            JobService.EnsureNoAnalysisRunning(_jobGateway, operation);
            if (_modelGateway.IsInsideRecordedScript())
            {
                throw new PythonAPIException(operation
                    + " replaces the command history and is not available inside a recorded script. Use the -f command line switch to open the file "
                    + "before the script runs, or call this from the Python console.");
            }
            if (!discardChanges && _modelGateway.HasUnsavedChangesOfUser())
            {
                throw new PythonAPIException(operation
                    + " replaces the model, which has unsaved changes. Save it with pmx.save(file_name) first, or pass discard_changes=True once the user has agreed to lose them.");
            }
        }

        private void EnsureCommandsAvailable()
        {
            // Every changing method calls this right before its gateway call, so a missing gateway
            // fails after the argument checks.
            if (_modelGateway == null)
            {
                throw new PythonAPIException("Model changes are not available in this Python API context.");
            }
        }
    }
}
