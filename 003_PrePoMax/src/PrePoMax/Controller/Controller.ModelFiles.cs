/*
 * Handles opening, importing, exporting and saving the controller's model and result files, and
 * setting model properties, parameters, CalculiX keywords and tree layouts. Each public method
 * ending in Command wraps its arguments in a command object and hands it to
 * _commands.AddAndExecute; the other public methods change _model, _results and the form directly.
 * Opening and importing choose by the lower-cased file extension, and exporting chooses by export
 * type, before calling the matching file reader or writer and writing a line to the output.
 * _batchRegenerationMode is set only around OpenFile in RegenerateFile, and it makes a replayed
 * history stop at its first failed command. A tree layout change is first made on the live layout
 * to get its result, then undone and applied again through a command that holds the resulting
 * layout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Runtime.Serialization.Formatters.Binary;
using CaeGlobals;
using CaeMesh;
using CaeModel;
using CaeResults;
using FileInOut.Input;
using FileInOut.Output;
using FileInOut.Output.Calculix;
using PrePoMax.Commands;

namespace PrePoMax
{
    public partial class Controller
    {
        #region Commands  ##########################################################################################################

        public void NewModelCommand(ModelSpaceEnum modelSpace, UnitSystemType unitSystemType)
        {
            _commands.AddAndExecute(new CNewModel(modelSpace, unitSystemType));
        }
        // A result file is opened beside the model and recorded; a model file replaces the history
        public void OpenFileCommand(string fileName)
        {
            // The extension is lower-cased before the check, so "Model.PMX" also opens as a model;
            // every other extension, including one no reader handles, becomes a COpenResultFile
            // command.
            string extension = Path.GetExtension(fileName).ToLowerInvariant();
            // Model and history files go straight to OpenFile rather than through _commands, so
            // opening them is not itself added as a command.
            if (extension == ".pmx" || extension == ".pmh") OpenFile(fileName);
            else _commands.AddAndExecute(new COpenResultFile(fileName));
        }
        public void ImportFileCommand(string fileName, bool onlyMaterials)
        {
            _commands.AddAndExecute(new CImportFile(fileName, onlyMaterials));
        }
        public void ExportModelCommand(ModelExportTypeEnum exportType, string fileName, string[] partNames,
                                       GeometryExportFormatEnum geometryFormat, MeshExportFormatEnum meshFormat,
                                       double edgeThicknessRatio)
        {
            _commands.AddAndExecute(new CExportModel(exportType, fileName, partNames, geometryFormat, meshFormat,
                                                     edgeThicknessRatio));
        }
        // The export records the result, the increment and the deformation factor it uses: the ones the view shows
        // unless given
        public void ExportResultsCommand(string[] partNames, string fileName, ResultsExportFormatEnum format, string resultName,
                                         int? stepId, int? incrementId, float? deformationFactor)
        {
            // With no name given, the current result is used; if no result is current, the name
            // stays null and the throw below follows.
            if (resultName == null) resultName = _results.GetCurrentResultName();
            FeResults results = resultName == null ? null : _results.GetResult(resultName);
            if (results == null) throw new CaeException("There are no results to export.");
            //
            if (stepId == null || incrementId == null)
            {
                // The view's step and increment are used only when the export is of the result on
                // show, because _currentFieldData belongs to the current result.
                if (_currentFieldData != null && resultName == _results.GetCurrentResultName())
                {
                    stepId = stepId ?? _currentFieldData.StepId;
                    incrementId = incrementId ?? _currentFieldData.StepIncrementId;
                }
                else
                {
                    // Otherwise the last step and its last increment are chosen: for increments
                    // {1:[1,2], 3:[1,4,6]} this gives step 3, increment 6. With no increments both
                    // become 0, and a given step that has no increments gets increment 0.
                    Dictionary<int, int[]> increments = results.GetAllExistingIncrementIds();
                    stepId = stepId ?? (increments.Count == 0 ? 0 : increments.Keys.Max());
                    incrementId = incrementId ?? (increments.TryGetValue(stepId.Value, out int[] ids) && ids.Length > 0 ?
                                                  ids.Max() : 0);
                }
            }
            // With no form the factor is 1, so the exported mesh is moved by the full
            // displacement.
            if (deformationFactor == null) deformationFactor = _form == null ? 1 : _form.GetDeformationFactor();
            // The resolved values are stored in the command, so running it again exports the same
            // step, increment and factor whatever the view shows at that time.
            _commands.AddAndExecute(new CExportResults(partNames, fileName, format, resultName, stepId.Value,
                                                       incrementId.Value, deformationFactor.Value));
        }
        public void SetModelPropertiesCommand(string modelName, ModelProperties properties, UnitSystemType? unitSystemType)
        {
            _commands.AddAndExecute(new CSetModelProperties(modelName, properties, unitSystemType));
        }
        public void SetParametersCommand(EquationParameter[] parameters)
        {
            _commands.AddAndExecute(new CSetParameters(parameters));
        }
        public void ImportParametersCommand(string fileName)
        {
            _commands.AddAndExecute(new CImportParameters(fileName));
        }
        public void SetCalculixKeywordsCommand(OrderedDictionary<int[], CalculixUserKeyword> userKeywords,
                                               List<CalculixKeywordOverride> overrides)
        {
            _commands.AddAndExecute(new CSetCalculixKeywords(userKeywords, overrides));
        }
        public void SetTreeLayoutCommand(string view, string itemType, string parentName,
                                         OrderedDictionaryItemLayout<string> layout,
                                         OrderedDictionaryItemLayout<string> linkedLayout)
        {
            _commands.AddAndExecute(new CSetTreeLayout(view, itemType, parentName, layout, linkedLayout));
        }

        #endregion  ################################################################################################################

        #region Files  #############################################################################################################

        public void NewModel(ModelSpaceEnum modelSpace, UnitSystemType unitSystemType)
        {
            // The model space and unit system are set on the model that New() leaves in _model,
            // and the tree is rebuilt only after both are set.
            New();
            _model.Properties.ModelSpace = modelSpace;
            _model.UnitSystem = new UnitSystem(unitSystemType);
            _form?.RegenerateTree();
            UpdateAutomationState();
        }
        // A .pmx model is opened with its history; a .pmh history is run again on a new model;
        // a result file is opened beside the model
        public void OpenFile(string fileName)
        {
            string extension = Path.GetExtension(fileName).ToLowerInvariant();
            if (extension == ".pmx")
            {
                // The whole file is read before New(), so a file that fails to read throws while
                // the current model is still in place.
                FeModel model = PmxFileReader.Read(fileName, out object history);
                New();
                // In batch regeneration the stored model is discarded and the history is run again
                // from the new model, so the outcome comes from the commands rather than the saved
                // state; ReplayHistory throws on the first failed command.
                if (_batchRegenerationMode) ReplayHistory((List<Command>)history);
                else
                {
                    // Otherwise the saved model is used as it is, and the history is only
                    // installed without being run.
                    _model = model;
                    _commands.SetHistory((List<Command>)history);
                }
                _openedFileName = fileName;
                CheckAndUpdateModelValidity(true);
            }
            else if (extension == ".pmh")
            {
                List<Command> history;
                using (FileStream stream = File.OpenRead(fileName))
                    history = (List<Command>)new BinaryFormatter { Binder = new ModelFileBinder() }.Deserialize(stream);
                New();
                ReplayHistory(history);
                // A history file is not a model file, so there is no opened file to save back to,
                // and the replayed model counts as unchanged.
                _openedFileName = null;
                _modelChanged = false;
            }
            else if (extension == ".frd")
            {
                FeResults results = FrdFileReader.Read(fileName);
                // A .dat file of the same name beside the .frd adds its history to the results;
                // without one, the results open with no history.
                string datFileName = Path.ChangeExtension(fileName, ".dat");
                if (File.Exists(datFileName)) results.SetHistory(DatFileReader.Read(datFileName));
                string name = Path.GetFileNameWithoutExtension(fileName);
                // Results are keyed by the file name without its extension, so "runs/job.frd" is
                // added as "job".
                _results.Add(name, results);
                _results.SetCurrentResult(name);
                SetDefaultFieldData(results);
                CurrentView = ViewGeometryModelResults.Results;
                _form?.SetZoomToFit(false);
            }
            else if (extension == ".dat")
            {
                // The history goes to the results of the .frd file of the same name, read when they are not loaded
                string name = Path.GetFileNameWithoutExtension(fileName);
                string frdFileName = Path.ChangeExtension(fileName, ".frd");
                // Results already loaded under that name get the history, and only when none are
                // found is the .frd beside the .dat read.
                FeResults results = _results.GetResult(_results.FindResultName(name));
                if (results == null && File.Exists(frdFileName)) results = FrdFileReader.Read(frdFileName);
                if (results == null)
                    throw new CaeException("The file '" + fileName + "' cannot be opened without the file " + frdFileName + ".");
                results.SetHistory(DatFileReader.Read(fileName));
                // A result that was found keeps its existing name; a freshly read one is named
                // after the file.
                string resultName = _results.FindResultName(name) ?? name;
                _results.Add(resultName, results);
                _results.SetCurrentResult(resultName);
                SetDefaultFieldData(results);
                CurrentView = ViewGeometryModelResults.Results;
            }
            else throw new CaeException("The file '" + fileName + "' cannot be opened: the " + extension +
                                        " files are not read.");
            UpdateAutomationState();
            WriteDataToOutput("The file " + fileName + " was opened.");
        }
        // A batch regeneration (-r): the history of the .pmx or .pmh file runs again on a new model, and the first command
        // that fails, or a meshing error, ends it with its error
        public void RegenerateFile(string fileName)
        {
            // OpenFile and ReplayHistory read this flag. The finally clears it even when the
            // replay throws, so later interactive opens are not treated as batch runs.
            _batchRegenerationMode = true;
            try
            {
                OpenFile(fileName);
            }
            finally
            {
                _batchRegenerationMode = false;
            }
        }
        private void ReplayHistory(List<Command> history)
        {
            // The commands that failed are returned. Outside batch mode they do not stop the open
            // here.
            List<Command> failed = _commands.ReplayHistory(history);
            if (_batchRegenerationMode && failed.Count > 0)
            {
                // For a failed Python script command, the script's own error text is appended
                // after the failed command's string.
                string error = failed[0] is CRunPythonScript script && script.Result != null ? " " + script.Result.Error : "";
                throw new CaeException("The command '" + failed[0].GetCommandString() + "' failed." + error);
            }
        }
        // The session file of the automation server names the model file, and the window's indicator shows the state
        private void UpdateAutomationState()
        {
            // Only a form that has an automation server is updated; runs without a form or server
            // skip this step.
            if (_form == null || _form.RpcServer == null) return;
            _form.RpcServer.UpdateSessionFile();
            _form.RpcServer.NotifyStateChanged();
        }
        // Geometry files go to the geometry, mesh files to the mesh; an .inp file brings its model items along
        public void ImportFile(string fileName, bool onlyMaterials)
        {
            string extension = Path.GetExtension(fileName).ToLowerInvariant();
            switch (extension)
            {
                case ".inp":
                    ImportInpFile(fileName, onlyMaterials);
                    break;
                case ".pmp":
                    ImportParameters(fileName);
                    break;
                case ".stl":
                    ImportStlFile(fileName);
                    break;
                case ".brep":
                case ".step":
                case ".stp":
                case ".iges":
                case ".igs":
                    ImportCadFile(fileName);
                    break;
                case ".obj":
                    // OBJ files are read with true and added to the geometry; the other mesh
                    // formats are read as meshes and added to the FE mesh.
                    ImportMesh(ObjFileReader.Read(fileName, true), true);
                    break;
                case ".unv":
                    ImportMesh(UnvFileReader.Read(fileName, MeshRepresentation.Mesh), false);
                    break;
                case ".vol":
                    ImportMesh(VolFileReader.Read(fileName, MeshRepresentation.Mesh), false);
                    break;
                case ".mesh":
                    ImportMesh(MmgFileReader.Read(fileName, MeshRepresentation.Mesh), false);
                    break;
                default:
                    throw new CaeException("The file '" + fileName + "' cannot be imported: the " + extension +
                                           " files are not read.");
            }
            WriteDataToOutput("The file " + fileName + " was imported.");
        }
        private void ImportMesh(FeMesh mesh, bool geometry)
        {
            if (geometry)
            {
                // The first import becomes the geometry or the mesh, and later ones are merged
                // into it with AddMesh.
                if (_model.Geometry == null) _model.Geometry = mesh;
                else _model.Geometry.AddMesh(mesh);
            }
            else
            {
                if (_model.Mesh == null) _model.Mesh = mesh;
                else _model.Mesh.AddMesh(mesh);
                // The element types of the mesh parts are updated after every mesh import,
                // including merges.
                _model.UpdateMeshPartsElementTypes(false);
            }
            UpdateAfterPartsChanged();
            // An imported mesh is shown in the FE Model view, as opened results are in the Results view
            if (!geometry)
            {
                CurrentView = ViewGeometryModelResults.Model;
                _form?.SetZoomToFit(false);
            }
        }
        private void ImportInpFile(string fileName, bool onlyMaterials)
        {
            // Reader errors are written out only as warnings, and the import goes on with what was
            // read.
            FeModel imported = InpFileReader.ReadModel(fileName, out List<string> errors);
            foreach (string error in errors) WriteDataToOutput("Warning: " + error);
            //
            List<string> skipped = new List<string>();
            // Materials are merged in every case, including when only materials are imported.
            AddImportedItems(_model.Materials, imported.Materials, skipped);
            if (!onlyMaterials)
            {
                // The mesh goes in through ImportMesh, so it is merged and shown in the same way
                // as an imported mesh file.
                if (imported.Mesh != null) ImportMesh(imported.Mesh, false);
                AddImportedItems(_model.Sections, imported.Sections, skipped);
                AddImportedItems(_model.Constraints, imported.Constraints, skipped);
                AddImportedItems(_model.SurfaceInteractions, imported.SurfaceInteractions, skipped);
                AddImportedItems(_model.ContactPairs, imported.ContactPairs, skipped);
                AddImportedItems(_model.Amplitudes, imported.Amplitudes, skipped);
                AddImportedItems(_model.InitialConditions, imported.InitialConditions, skipped);
                foreach (Step step in imported.StepCollection.StepsList)
                {
                    // Steps are matched by name like the other items: a step whose name already
                    // exists is skipped, not merged.
                    if (_model.StepCollection.GetStep(step.Name) == null) _model.StepCollection.AddStep(step);
                    else skipped.Add(step.Name);
                }
            }
            // Existing items are never overwritten; for example, importing materials Steel and Alu
            // into a model that has Steel adds Alu and warns about Steel.
            if (skipped.Count > 0)
                WriteDataToOutput("Warning: the items " + string.Join(", ", skipped) + " exist and were not imported.");
            UpdateAfterModelItemsChanged();
        }
        private static void AddImportedItems<T>(OrderedDictionary<string, T> target, OrderedDictionary<string, T> source,
                                                List<string> skipped)
        {
            foreach (var entry in source)
            {
                if (target.ContainsKey(entry.Key)) skipped.Add(entry.Key);
                else target.Add(entry.Key, entry.Value);
            }
        }
        public void SaveToPmx(string fileName)
        {
            // The model and the full command list are written together, the pair that OpenFile
            // reads back from a .pmx file.
            PmxFileWriter.Write(fileName, _model, _commands.GetCommands());
            _openedFileName = fileName;
            // After saving, the model counts as unchanged and the saved file becomes the opened
            // file.
            _modelChanged = false;
            UpdateAutomationState();
            WriteDataToOutput("The model was saved to " + fileName + ".");
        }
        public void ExportModel(ModelExportTypeEnum exportType, string fileName, string[] partNames,
                                GeometryExportFormatEnum geometryFormat, MeshExportFormatEnum meshFormat,
                                double edgeThicknessRatio)
        {
            switch (exportType)
            {
                case ModelExportTypeEnum.Calculix:
                    // Both CalculiX and Abaqus exports go through the CalculiX writer and differ
                    // only by the format passed to it.
                    CalculixFileWriter.Write(fileName, _model, ModelExportFormatEnum.Calculix);
                    break;
                case ModelExportTypeEnum.Abaqus:
                    CalculixFileWriter.Write(fileName, _model, ModelExportFormatEnum.Abaqus);
                    break;
                case ModelExportTypeEnum.Mesh:
                    MeshFileWriter.Write(fileName, GetModelMesh(false), partNames, meshFormat);
                    break;
                case ModelExportTypeEnum.Geometry:
                    // STL and MMG geometry are written from the geometry's mesh by MeshFileWriter,
                    // while BREP and STP need the parts' CAD data; any other format throws.
                    if (geometryFormat == GeometryExportFormatEnum.STL)
                        MeshFileWriter.Write(fileName, GetModelMesh(true), partNames, MeshExportFormatEnum.STL);
                    else if (geometryFormat == GeometryExportFormatEnum.MMG)
                        MeshFileWriter.Write(fileName, GetModelMesh(true), partNames, MeshExportFormatEnum.MMG);
                    else if (geometryFormat == GeometryExportFormatEnum.BREP || geometryFormat == GeometryExportFormatEnum.STP)
                        ExportCadGeometry(fileName, partNames, geometryFormat);
                    else throw new CaeException("The geometry cannot be exported to " + geometryFormat +
                                                ": gmsh, which writes the CAD geometry, writes STEP and BREP only.");
                    break;
                case ModelExportTypeEnum.Parameters:
                    ExportParameters(fileName);
                    break;
                case ModelExportTypeEnum.ThreeMf:
                    ExportTo3mf(fileName, edgeThicknessRatio);
                    break;
                default:
                    throw new NotSupportedException(exportType.ToString());
            }
            WriteDataToOutput("The model was exported to " + fileName + ".");
        }

        // A CAD part holds its BREP: a single part is written as it is, several parts and STEP by gmsh from their BREPs
        private void ExportCadGeometry(string fileName, string[] partNames, GeometryExportFormatEnum format)
        {
            // Each name is resolved to its geometry part through GetGeometryPart, in the given
            // order.
            GeometryPart[] parts = partNames.Select(GetGeometryPart).ToArray();
            // A BREP export of a single part is the only case written directly, because the part's
            // CADFileData is already BREP text.
            if (format == GeometryExportFormatEnum.BREP && parts.Length == 1)
            {
                File.WriteAllText(fileName, parts[0].CADFileData);
                return;
            }
            //
            // The intermediate files are written to a folder of their own in the work directory, removed after
            string directory = Path.Combine(_settings.GetWorkDirectory(), "Export_" + Guid.NewGuid().ToString("N"));
            // Each export gets a new GUID folder, so two exports never share their intermediate
            // files.
            Directory.CreateDirectory(directory);
            try
            {
                // The script loads each part's BREP with the OpenCASCADE kernel, and -0 makes gmsh
                // write the model and exit without meshing.
                StringBuilder script = new StringBuilder("SetFactory(\"OpenCASCADE\");\n");
                foreach (GeometryPart part in parts)
                {
                    string brepFileName = Path.Combine(directory, part.Name + ".brep");
                    // Each part's BREP text is written to the folder and merged into the script by
                    // its full path.
                    File.WriteAllText(brepFileName, part.CADFileData);
                    script.Append("Merge \"" + brepFileName + "\";\n");
                }
                // For an export to "out.stp" the script is "out.stp.geo" and gmsh writes
                // "out.stp.geo.step", which is then copied to the target.
                string scriptFileName = Path.Combine(directory, Path.GetFileName(fileName) + ".geo");
                File.WriteAllText(scriptFileName, script.ToString());
                // gmsh takes the format from the extension of its output file: it writes one of the format's extension
                string gmshFileName = scriptFileName + (format == GeometryExportFormatEnum.STP ? ".step" : ".brep");
                string argument = "\"" + scriptFileName + "\" -0 -format " + (format == GeometryExportFormatEnum.STP ? "step" : "brep") +
                                  " -o \"" + gmshFileName + "\"";
                RunGeometryTool("Gmsh export", MesherRunnerTools.FindExecutable("gmsh"), argument, gmshFileName);
                // The gmsh output replaces any existing target file before the folder is removed.
                File.Copy(gmshFileName, fileName, true);
            }
            finally
            {
                // The folder is deleted in the finally, also when gmsh fails or a write throws.
                Directory.Delete(directory, true);
            }
        }
        // The parts of the result in their deformed shape: the displacements times the factor are added to the nodes
        public void ExportResults(string[] partNames, string fileName, ResultsExportFormatEnum format, string resultName,
                                  int stepId, int incrementId, float deformationFactor)
        {
            FeResults results = _results.GetResult(resultName);
            if (results == null) throw new CaeException("The result '" + resultName + "' is not loaded.");
            // The mesh is deep-cloned, so moving its nodes leaves the mesh of the loaded results
            // unchanged.
            FeMesh mesh = results.Mesh.DeepClone();
            //
            if (deformationFactor != 0 && results.GetFieldNames(stepId, incrementId).Contains("DISP"))
            {
                string[] components = { "U1", "U2", "U3" };
                // One array is built for each component, each holding its values in the order of
                // the node ids passed, so index i in all three arrays belongs to the same node.
                float[][] values = components.Select(component => new FieldData("DISP", component, stepId, incrementId))
                                             .Select(fieldData => results.GetValues(fieldData, mesh.Nodes.Keys.ToArray()))
                                             .ToArray();
                int i = 0;
                // The keys are taken in the same order as above. The ToArray copy also lets the
                // loop store each node back into mesh.Nodes while iterating.
                foreach (int nodeId in mesh.Nodes.Keys.ToArray())
                {
                    FeNode node = mesh.Nodes[nodeId];
                    // A NaN displacement counts as zero, so that node keeps its position; with
                    // factor 2 and U1 = 0.5, X moves by 1.
                    node.X += deformationFactor * (float.IsNaN(values[0][i]) ? 0 : values[0][i]);
                    node.Y += deformationFactor * (float.IsNaN(values[1][i]) ? 0 : values[1][i]);
                    node.Z += deformationFactor * (float.IsNaN(values[2][i]) ? 0 : values[2][i]);
                    mesh.Nodes[nodeId] = node;
                    i++;
                }
            }
            // The STL results format is written as STL, and every other format as a CalculiX mesh.
            MeshExportFormatEnum meshFormat = format == ResultsExportFormatEnum.STL ? MeshExportFormatEnum.STL :
                                                                                      MeshExportFormatEnum.Calculix;
            MeshFileWriter.Write(fileName, mesh, partNames, meshFormat);
            WriteDataToOutput("The results were exported to " + fileName + ".");
        }

        #endregion  ################################################################################################################

        #region Model properties and parameters  ###################################################################################

        // A unit system type is given for the properties of a new model; the element types follow the model space
        public void SetModelProperties(string modelName, ModelProperties properties, UnitSystemType? unitSystemType)
        {
            // The model space is compared before the properties are replaced, since the old value
            // is gone afterwards.
            bool modelSpaceChanged = _model.Properties.ModelSpace != properties.ModelSpace;
            if (modelName != null) _model.Name = modelName;
            _model.Properties = properties;
            // A null unitSystemType keeps the current unit system.
            if (unitSystemType != null) _model.UnitSystem = new UnitSystem(unitSystemType.Value);
            // Element types are updated only when the model space changed and a mesh exists.
            if (modelSpaceChanged && _model.Mesh != null) _model.UpdateMeshPartsElementTypes(true);
            UpdateAfterModelItemsChanged();
        }
        public void SetParameters(EquationParameter[] parameters)
        {
            // The given list replaces all parameters, so a parameter missing from it is removed.
            _model.Parameters.Clear();
            foreach (EquationParameter parameter in parameters) _model.Parameters.Add(parameter.Name, parameter);
            UpdateAfterModelItemsChanged();
        }
        public void ImportParameters(string fileName)
        {
            // The model's property parameters are passed to the import together with the file.
            _model.Parameters.ImportFromFile(fileName, false, _model.GetPropertyParameters());
            UpdateAfterModelItemsChanged();
        }
        // A line "name = equation # description" for each parameter, as ImportParameters reads them
        public void ExportParameters(string fileName)
        {
            List<string> lines = new List<string>();
            foreach (EquationParameter parameter in _model.Parameters.Values)
            {
                // Leading '=' signs of the equation are dropped, so a parameter w with "=a*2"
                // writes "w = a*2".
                string line = parameter.Name + " = " + parameter.EquationStr.Equation.TrimStart('=');
                // The description is appended only when it is not empty.
                if (!string.IsNullOrEmpty(parameter.Description)) line += " # " + parameter.Description;
                lines.Add(line);
            }
            File.WriteAllLines(fileName, lines);
        }
        public void SetCalculixKeywords(OrderedDictionary<int[], CalculixUserKeyword> userKeywords,
                                        List<CalculixKeywordOverride> overrides)
        {
            _model.CalculixUserKeywords = userKeywords;
            // Null overrides keep the current overrides, while the user keywords are always
            // replaced.
            if (overrides != null) _model.CalculixKeywordOverrides = overrides;
            // The model is marked as changed directly, since no model update follows this change.
            _modelChanged = true;
        }
        public List<CalculixKeyword> GetCalculixModelKeywords()
        {
            return CalculixFileWriter.GetModelKeywords(_model);
        }

        #endregion  ################################################################################################################

        #region Tree layout  #######################################################################################################

        // The layout of an item type of the view ("geometry", "femodel" or "results"); null when there is none
        public IOrderedDictionaryItemLayout<string> GetTreeLayout(string view, string itemType, string parentName)
        {
            // Results layouts come from the current result's mesh; with no result or an unknown
            // item type, there is no layout.
            if (view == "results")
            {
                FeMesh mesh = CurrentResult?.Mesh;
                if (mesh == null) return null;
                switch (itemType)
                {
                    case "parts": return mesh.Parts;
                    case "node_sets": return mesh.NodeSets;
                    case "element_sets": return mesh.ElementSets;
                    case "surfaces": return mesh.Surfaces;
                    case "reference_points": return mesh.ReferencePoints;
                    case "coordinate_systems": return mesh.CoordinateSystems;
                    default: return null;
                }
            }
            if (view == "geometry")
            {
                if (_model.Geometry == null) return null;
                // In the geometry view, "parts" gives the geometry parts and every other item type
                // gives the mesh setup items.
                return itemType == "parts" ? (IOrderedDictionaryItemLayout<string>)_model.Geometry.Parts :
                                             _model.Geometry.MeshSetupItems;
            }
            // In the femodel view these item types belong to the mesh, so a model without a mesh
            // has no layout for them; other item types come from GetModelItemCollection.
            bool onMesh = itemType == "parts" || itemType == "node_sets" || itemType == "element_sets" ||
                          itemType == "surfaces" || itemType == "reference_points" || itemType == "coordinate_systems";
            if (onMesh && _model.Mesh == null) return null;
            return GetModelItemCollection(itemType, parentName).Layout;
        }
        // Changes the layout and records the layout it leads to
        public void ChangeTreeLayoutCommand(string action, string view, string itemType, string parentName,
                                            string[] itemNames, string[] groupIds, string groupId, string targetGroupId,
                                            int targetIndex, string groupName)
        {
            IOrderedDictionaryItemLayout<string> layout = GetTreeLayout(view, itemType, parentName);
            if (layout == null) throw new CaeException("The " + itemType + " of the " + view + " view have no layout.");
            // The layout before the change is kept so that it can be restored.
            OrderedDictionaryItemLayout<string> oldLayout = layout.GetItemLayoutSnapshot();
            // A null target group id is passed on as a null target.
            Guid? target = targetGroupId == null ? (Guid?)null : Guid.Parse(targetGroupId);
            try
            {
                switch (action)
                {
                    case "CreateGroup":
                        Guid id = Guid.Parse(groupId);
                        layout.CreateGroup(id, groupName, target, targetIndex);
                        // Items named at creation are moved into the new group at index -1.
                        if (itemNames != null && itemNames.Length > 0) layout.MoveItems(itemNames, id, -1);
                        break;
                    case "RenameGroup":
                        layout.RenameGroup(Guid.Parse(groupId), groupName);
                        break;
                    case "RemoveGroup":
                        // The listed groups are removed in order; if any id fails, the catch
                        // restores the whole layout.
                        foreach (string removedId in groupIds) layout.RemoveGroup(Guid.Parse(removedId));
                        break;
                    case "MoveItems":
                        layout.MoveItems(itemNames, target, targetIndex);
                        break;
                    case "MoveGroup":
                        layout.MoveGroup(Guid.Parse(groupId), target, targetIndex);
                        break;
                    default:
                        throw new NotSupportedException("The tree has no action " + action + ".");
                }
            }
            catch
            {
                // Any failure puts back the layout from before the change and rethrows.
                layout.RestoreItemLayout(oldLayout);
                throw;
            }
            // The change is made only to learn the resulting layout: that layout is taken, the old
            // one is restored, and the new one is applied through a command, so the history holds
            // the layout itself and a replay gives the same tree.
            OrderedDictionaryItemLayout<string> newLayout = layout.GetItemLayoutSnapshot();
            layout.RestoreItemLayout(oldLayout);
            SetTreeLayoutCommand(view, itemType, parentName, newLayout, null);
        }
        // The linked layout is the one of the parts of the other view: geometry and femodel parts share their groups
        public void SetTreeLayout(string view, string itemType, string parentName, OrderedDictionaryItemLayout<string> layout,
                                  OrderedDictionaryItemLayout<string> linkedLayout)
        {
            // The given layout replaces the whole item layout for the view's item type.
            GetTreeLayout(view, itemType, parentName).SetItemLayout(layout);
            if (linkedLayout != null)
                GetTreeLayout(view == "geometry" ? "femodel" : "geometry", "parts", null).SetItemLayout(linkedLayout);
            _modelChanged = true;
            // The tree is rebuilt so that it shows the new grouping.
            _form?.RegenerateTree();
        }

        #endregion  ################################################################################################################
    }
}
