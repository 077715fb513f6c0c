/*
 * Carries the model side of the Python API to the controller, where nearly every method hands its
 * arguments to a controller command. Model items go through three pairs of helpers that add an
 * item, replace one by its old name, or apply a ModelItemsActionEnum to several names. One helper
 * of each pair passes no step, for model-level items, and the other passes a step name, for items
 * inside a step. The collection names match those paired with item types in _treeItemTypeNames,
 * and its two static lookups translate between a type and that name. The few read methods look at
 * the controller's current model or its flags directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using APIs.Python;
using CaeGlobals;
using CaeJob;
using CaeMesh;
using CaeModel;
using CaeMesh.ContactSearchNamespace;
using FileInOut.Output;
using FileInOut.Output.Calculix;
using PrePoMax.Commands;

namespace PrePoMax.Python
{
    // The model side of the Python API on the controller.
    public partial class ControllerPythonModelGateway : IPythonModelGateway
    {
        // Variables                                                                                                                
        // The model tree's item types, as pmx.model.tree names them, by the model item type they hold.
        private static readonly Tuple<Type, string>[] _treeItemTypeNames = new Tuple<Type, string>[]
        {
            Tuple.Create(typeof(BasePart), "parts"),
            Tuple.Create(typeof(MeshSetupItem), "mesh_setup_items"),
            Tuple.Create(typeof(FeNodeSet), "node_sets"),
            Tuple.Create(typeof(FeElementSet), "element_sets"),
            Tuple.Create(typeof(FeSurface), "surfaces"),
            Tuple.Create(typeof(FeReferencePoint), "reference_points"),
            Tuple.Create(typeof(CoordinateSystem), "coordinate_systems"),
            Tuple.Create(typeof(Material), "materials"),
            Tuple.Create(typeof(Section), "sections"),
            Tuple.Create(typeof(MaterialOrientation), "material_orientations"),
            Tuple.Create(typeof(Constraint), "constraints"),
            Tuple.Create(typeof(SurfaceInteraction), "surface_interactions"),
            Tuple.Create(typeof(ContactPair), "contact_pairs"),
            Tuple.Create(typeof(Distribution), "distributions"),
            Tuple.Create(typeof(Amplitude), "amplitudes"),
            Tuple.Create(typeof(InitialCondition), "initial_conditions"),
            Tuple.Create(typeof(AnalysisJob), "jobs"),
            Tuple.Create(typeof(HistoryOutput), "history_outputs"),
            Tuple.Create(typeof(FieldOutput), "field_outputs"),
            Tuple.Create(typeof(BoundaryCondition), "boundary_conditions"),
            Tuple.Create(typeof(Load), "loads"),
            Tuple.Create(typeof(DefinedField), "defined_fields"),
        };
        /// <summary>
        /// Every call of this gateway goes to this controller; the gateway keeps no model state of
        /// its own.
        /// </summary>
        private readonly Controller _controller;


        // Constructors                                                                                                             
        public ControllerPythonModelGateway(Controller controller)
        {
            _controller = controller;
        }


        // Static methods                                                                                                           
        public static string GetTreeItemTypeName(Type itemType)
        {
            // The first entry whose type is the given type or a base of it wins, so the table's
            // order decides when a type derives from more than one listed type. A class derived
            // from Load gives loads, and BasePart covers every kind of part. A type none of them
            // covers throws NotSupportedException.
            foreach (Tuple<Type, string> entry in _treeItemTypeNames)
            {
                if (entry.Item1.IsAssignableFrom(itemType)) return entry.Item2;
            }
            throw new NotSupportedException("the model tree has no item type for " + itemType.Name);
        }
        public static Type GetTreeItemType(string itemTypeName)
        {
            // An exact, case-sensitive match on the name that returns the listed type, which may
            // be a base type: parts gives BasePart, not one particular kind of part. Any name not
            // in the table throws.
            foreach (Tuple<Type, string> entry in _treeItemTypeNames)
            {
                if (entry.Item2 == itemTypeName) return entry.Item1;
            }
            throw new NotSupportedException("the model tree has no item type " + itemTypeName);
        }


        // Methods                                                                                                                  
        #region Model  #############################################################################################################

        public FeModel GetModel()
        {
            // The controller's current model, read again at each call, so after a new or opened
            // model the next call returns that one.
            return _controller.Model;
        }
        // The names of the parts, sets, surfaces and reference points of the mesh and of the geometry parts
        public string[] GetAllMeshEntityNames()
        {
            // Mesh names are added only when a mesh exists, and geometry part names only when
            // geometry exists; with neither, the array is empty.
            List<string> names = new List<string>();
            FeMesh mesh = _controller.Model.Mesh;
            if (mesh != null)
            {
                // Collected in this order: mesh parts, node sets, element sets, surfaces,
                // reference points, then geometry parts.
                names.AddRange(mesh.Parts.Keys);
                names.AddRange(mesh.NodeSets.Keys);
                names.AddRange(mesh.ElementSets.Keys);
                names.AddRange(mesh.Surfaces.Keys);
                names.AddRange(mesh.ReferencePoints.Keys);
            }
            if (_controller.Model.Geometry != null) names.AddRange(_controller.Model.Geometry.Parts.Keys);
            // Duplicates are dropped ignoring letter case, so a name shared by a mesh part and a
            // geometry part, or two names that differ only in case, appear once.
            return names.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }
        // A recorded script runs with the recording of its commands suppressed
        public bool IsInsideRecordedScript()
        {
            return _controller.IsCommandRecordingSuppressed;
        }
        public bool IsRerunningRecordedScript()
        {
            // True only while recording is suppressed and the history is being replayed; a script
            // run anew with recording suppressed gives false here but true from
            // IsInsideRecordedScript.
            return _controller.IsCommandRecordingSuppressed && _controller.IsReplayingHistory;
        }
        // A session without a window has no user to lose the changes
        public bool HasUnsavedChangesOfUser()
        {
            // All three must hold: an unchanged model, a session without a form, or a hidden
            // window each give false. For example, a changed model in a hidden window gives false.
            return _controller.ModelChanged && _controller.Form != null && !_controller.Form.IsWindowHidden;
        }
        public void RenameModelItem(NamedClass item, string newName, string stepName)
        {
            // Renaming runs as a controller command, and the step name is passed through unchanged
            // for items that live in a step.
            _controller.RenameModelItemCommand(item, newName, stepName);
        }
        public void ActivateDeactivateItems(NamedClass[] items, bool activate, string[] stepNames)
        {
            // One call activates or deactivates all the given items together, with the step names
            // passed through as given.
            _controller.ActivateDeactivateModelItemsCommand(items, activate, stepNames);
        }
        // Without the recognition of the CAD solids: an stl based part meshes by tetrahedra when closed, a shell freely
        public string GetRecognizedMeshType(string partName)
        {
            BasePart part;
            // With no geometry, or no geometry part of this name, the answer is Unknown at once
            // and the controller is not asked; the lookup follows the key comparison of the
            // geometry's part dictionary.
            if (_controller.Model.Geometry == null || !_controller.Model.Geometry.Parts.TryGetValue(partName, out part))
                return "Unknown";
            // For a part that is found, the answer is whatever the controller's
            // GetRecognizedMeshType returns for it.
            return _controller.GetRecognizedMeshType(part);
        }
        public void NewModel(ModelSpaceEnum modelSpace, UnitSystemType unitSystemType)
        {
            // A new model, opening and importing each run as a controller command rather than by
            // changing the model here.
            _controller.NewModelCommand(modelSpace, unitSystemType);
        }
        public void OpenFile(string fileName)
        {
            _controller.OpenFileCommand(fileName);
        }
        public void ImportFile(string fileName, bool onlyMaterials)
        {
            _controller.ImportFileCommand(fileName, onlyMaterials);
        }
        public void SaveToPmx(string fileName)
        {
            // Saving calls the controller's SaveToPmx directly, not a command method like opening
            // and importing do.
            _controller.SaveToPmx(fileName);
        }
        public void ExportToCalculix(string fileName)
        {
            // The CalculiX and Abaqus exports go through Export with no part names, so both format
            // arguments stay at their defaults and the edge thickness ratio at zero.
            Export(ModelExportTypeEnum.Calculix, fileName, null);
        }
        public void ExportToAbaqus(string fileName)
        {
            Export(ModelExportTypeEnum.Abaqus, fileName, null);
        }
        public void ExportTo3mf(string fileName, double edgeThicknessRatio)
        {
            // Only the 3MF export passes an edge thickness ratio; the geometry and mesh format
            // slots stay at their defaults.
            _controller.ExportModelCommand(ModelExportTypeEnum.ThreeMf, fileName, null, default, default, edgeThicknessRatio);
        }
        public void ExportGeometry(string[] partNames, string fileName, GeometryExportFormatEnum format)
        {
            // The format fills the geometry format slot and the mesh format stays default;
            // ExportMesh fills the other slot, so the two argument positions must not be swapped.
            _controller.ExportModelCommand(ModelExportTypeEnum.Geometry, fileName, partNames, format, default, 0);
        }
        public void ExportMesh(string[] partNames, string fileName, MeshExportFormatEnum format)
        {
            _controller.ExportModelCommand(ModelExportTypeEnum.Mesh, fileName, partNames, default, format, 0);
        }
        public void ExportResults(string[] partNames, string fileName, ResultsExportFormatEnum format,
            string resultName, int? stepId, int? incrementId, float? deformationFactor)
        {
            // The step, increment and deformation factor are passed through as nullable values,
            // unchanged.
            _controller.ExportResultsCommand(partNames, fileName, format, resultName, stepId, incrementId, deformationFactor);
        }
        public void SetNewModelProperties(ModelSpaceEnum modelSpace, UnitSystemType unitSystemType)
        {
            // Changes only ModelSpace on a DeepClone of the current properties; the unit system
            // goes to the command as its own argument and the model name as null.
            ModelProperties properties = _controller.Model.Properties.DeepClone();
            properties.ModelSpace = modelSpace;
            _controller.SetModelPropertiesCommand(null, properties, unitSystemType);
        }
        public void ReplaceModelProperties(string newModelName, ModelProperties newModelProperties)
        {
            // Here the caller supplies the whole properties object and the name, and the
            // unit-system argument is null, the reverse of SetNewModelProperties.
            _controller.SetModelPropertiesCommand(newModelName, newModelProperties, null);
        }
        public IOrderedDictionaryItemLayout<string> GetTreeLayout(string view, string itemType, string parentName)
        {
            return _controller.GetTreeLayout(view, itemType, parentName);
        }
        public void ChangeTreeLayout(string action, string view, string itemType, string parentName,
            string[] itemNames, string[] groupIds, string groupId, string targetGroupId,
            int targetIndex, string groupName)
        {
            // Every tree layout change is one command whose action string picks the operation; all
            // the group and target arguments are passed through whatever the action.
            _controller.ChangeTreeLayoutCommand(action, view, itemType, parentName, itemNames, groupIds, groupId,
                                                targetGroupId, targetIndex, groupName);
        }
        public void SetTreeLayout(string view, string itemType, string parentName,
            OrderedDictionaryItemLayout<string> layout)
        {
            // Sets one layout; the second layout argument is null here and is filled only by
            // SetLinkedPartTreeLayouts.
            _controller.SetTreeLayoutCommand(view, itemType, parentName, layout, null);
        }
        public void SetLinkedPartTreeLayouts(OrderedDictionaryItemLayout<string> geometryLayout,
            OrderedDictionaryItemLayout<string> modelLayout)
        {
            // The geometry and model part trees are set in one command, with the view fixed to
            // geometry, the item type to parts and no parent.
            _controller.SetTreeLayoutCommand("geometry", "parts", null, geometryLayout, modelLayout);
        }
        private void Export(ModelExportTypeEnum exportType, string fileName, string[] partNames)
        {
            // Shared by the CalculiX, Abaqus and parameter exports, whose calls all pass null for
            // partNames.
            _controller.ExportModelCommand(exportType, fileName, partNames, default, default, 0);
        }

        #endregion  ################################################################################################################

        #region Calculix keyword editor  ###########################################################################################

        public List<CalculixKeyword> GetCalculixModelKeywords()
        {
            return _controller.GetCalculixModelKeywords();
        }
        public void SetCalculixUserKeywords(OrderedDictionary<int[], CalculixUserKeyword> keywords)
        {
            // Passes null for the overrides, while SetCalculixKeywordEditorState passes both the
            // keywords and the overrides through the same command.
            _controller.SetCalculixKeywordsCommand(keywords, null);
        }
        public void SetCalculixKeywordEditorState(OrderedDictionary<int[], CalculixUserKeyword> keywords,
            List<CalculixKeywordOverride> overrides)
        {
            _controller.SetCalculixKeywordsCommand(keywords, overrides);
        }

        #endregion  ################################################################################################################

        #region Parameters  ########################################################################################################

        public void AddParameter(EquationParameter parameter)
        {
            // Parameters use the same model-level helpers as the other items, under the collection
            // name parameters.
            Add("parameters", parameter);
        }
        public void ReplaceParameter(string oldParameterName, EquationParameter parameter)
        {
            Replace("parameters", oldParameterName, parameter);
        }
        public void RemoveParameters(string[] parameterNames)
        {
            Action("parameters", parameterNames, ModelItemsActionEnum.Remove);
        }
        /// <summary>
        /// The whole parameter list is set by its own controller command instead of item by item.
        /// </summary>
        public void SetParameters(EquationParameter[] parameters)
        {
            _controller.SetParametersCommand(parameters);
        }
        public void ImportParameters(string fileName)
        {
            _controller.ImportParametersCommand(fileName);
        }
        public void ExportParameters(string fileName)
        {
            // Parameters are exported through the same model export command, chosen by the
            // Parameters export type.
            Export(ModelExportTypeEnum.Parameters, fileName, null);
        }

        #endregion  ################################################################################################################

        #region Model items  #######################################################################################################

        // Amplitudes
        public void AddAmplitude(Amplitude amplitude) { Add("amplitudes", amplitude); }
        /// <summary>
        /// Each of these one-line methods only fixes the collection name and, for actions, the
        /// ModelItemsActionEnum value; the collection names are the ones _treeItemTypeNames pairs
        /// with their item types.
        /// </summary>
        public void ReplaceAmplitude(string oldAmplitudeName, Amplitude amplitude) { Replace("amplitudes", oldAmplitudeName, amplitude); }
        /// <summary>
        /// Duplicate and Remove take several names and act on all of them in one command.
        /// </summary>
        public void DuplicateAmplitudes(string[] amplitudeNames) { Action("amplitudes", amplitudeNames, ModelItemsActionEnum.Duplicate); }
        public void RemoveAmplitudes(string[] amplitudeNames) { Action("amplitudes", amplitudeNames, ModelItemsActionEnum.Remove); }
        // Distributions
        public void AddDistribution(Distribution distribution) { Add("distributions", distribution); }
        public void ReplaceDistribution(string oldDistributionName, Distribution distribution) { Replace("distributions", oldDistributionName, distribution); }
        public void DuplicateDistributions(string[] distributionNames) { Action("distributions", distributionNames, ModelItemsActionEnum.Duplicate); }
        public void RemoveDistributions(string[] distributionNames) { Action("distributions", distributionNames, ModelItemsActionEnum.Remove); }
        // Initial conditions
        public void AddInitialCondition(InitialCondition initialCondition) { Add("initial_conditions", initialCondition); }
        public void ReplaceInitialCondition(string oldInitialConditionName, InitialCondition initialCondition) { Replace("initial_conditions", oldInitialConditionName, initialCondition); }
        public void DuplicateInitialConditions(string[] initialConditionNames) { Action("initial_conditions", initialConditionNames, ModelItemsActionEnum.Duplicate); }
        public void RemoveInitialConditions(string[] initialConditionNames) { Action("initial_conditions", initialConditionNames, ModelItemsActionEnum.Remove); }
        /// <summary>
        /// Hide and Show exist here only for initial conditions, constraints, contact pairs,
        /// reference points, coordinate systems, boundary conditions, loads and defined fields.
        /// </summary>
        public void HideInitialConditions(string[] initialConditionNames) { Action("initial_conditions", initialConditionNames, ModelItemsActionEnum.Hide); }
        public void ShowInitialConditions(string[] initialConditionNames) { Action("initial_conditions", initialConditionNames, ModelItemsActionEnum.Show); }
        // Materials
        public void AddMaterial(Material material) { Add("materials", material); }
        public void ReplaceMaterial(string oldMaterialName, Material material) { Replace("materials", oldMaterialName, material); }
        public void DuplicateMaterials(string[] materialNames) { Action("materials", materialNames, ModelItemsActionEnum.Duplicate); }
        public void RemoveMaterials(string[] materialNames) { Action("materials", materialNames, ModelItemsActionEnum.Remove); }
        // Sections
        public void AddSection(Section section) { Add("sections", section); }
        public void ReplaceSection(string oldSectionName, Section section) { Replace("sections", oldSectionName, section); }
        public void DuplicateSections(string[] sectionNames) { Action("sections", sectionNames, ModelItemsActionEnum.Duplicate); }
        public void RemoveSections(string[] sectionNames) { Action("sections", sectionNames, ModelItemsActionEnum.Remove); }
        // Material orientations
        public void AddMaterialOrientation(MaterialOrientation materialOrientation) { Add("material_orientations", materialOrientation); }
        public void ReplaceMaterialOrientation(string oldMaterialOrientationName, MaterialOrientation materialOrientation) { Replace("material_orientations", oldMaterialOrientationName, materialOrientation); }
        public void DuplicateMaterialOrientations(string[] materialOrientationNames) { Action("material_orientations", materialOrientationNames, ModelItemsActionEnum.Duplicate); }
        public void RemoveMaterialOrientations(string[] materialOrientationNames) { Action("material_orientations", materialOrientationNames, ModelItemsActionEnum.Remove); }
        // Constraints
        public void AddConstraint(Constraint constraint) { Add("constraints", constraint); }
        public void ReplaceConstraint(string oldConstraintName, Constraint constraint) { Replace("constraints", oldConstraintName, constraint); }
        public void DuplicateConstraints(string[] constraintNames) { Action("constraints", constraintNames, ModelItemsActionEnum.Duplicate); }
        /// <summary>
        /// Swapping master and slave, and merging by master and slave, are offered only for
        /// constraints and contact pairs.
        /// </summary>
        public void SwapMasterSlaveConstraints(string[] constraintNames) { Action("constraints", constraintNames, ModelItemsActionEnum.SwapMasterSlave); }
        public void MergeByMasterSlaveConstraints(string[] constraintNames) { Action("constraints", constraintNames, ModelItemsActionEnum.MergeByMasterSlave); }
        public void RemoveConstraints(string[] constraintNames) { Action("constraints", constraintNames, ModelItemsActionEnum.Remove); }
        public void HideConstraints(string[] constraintNames) { Action("constraints", constraintNames, ModelItemsActionEnum.Hide); }
        public void ShowConstraints(string[] constraintNames) { Action("constraints", constraintNames, ModelItemsActionEnum.Show); }
        // Surface interactions
        public void AddSurfaceInteraction(SurfaceInteraction surfaceInteraction) { Add("surface_interactions", surfaceInteraction); }
        public void ReplaceSurfaceInteraction(string oldSurfaceInteractionName, SurfaceInteraction surfaceInteraction) { Replace("surface_interactions", oldSurfaceInteractionName, surfaceInteraction); }
        public void DuplicateSurfaceInteractions(string[] surfaceInteractionNames) { Action("surface_interactions", surfaceInteractionNames, ModelItemsActionEnum.Duplicate); }
        public void RemoveSurfaceInteractions(string[] surfaceInteractionNames) { Action("surface_interactions", surfaceInteractionNames, ModelItemsActionEnum.Remove); }
        // Contact pairs
        public void AddContactPair(ContactPair contactPair) { Add("contact_pairs", contactPair); }
        public void ReplaceContactPair(string oldContactPairName, ContactPair contactPair) { Replace("contact_pairs", oldContactPairName, contactPair); }
        public void DuplicateContactPairs(string[] contactPairNames) { Action("contact_pairs", contactPairNames, ModelItemsActionEnum.Duplicate); }
        public void SwapMasterSlaveContactPairs(string[] contactPairNames) { Action("contact_pairs", contactPairNames, ModelItemsActionEnum.SwapMasterSlave); }
        public void MergeByMasterSlaveContactPairs(string[] contactPairNames) { Action("contact_pairs", contactPairNames, ModelItemsActionEnum.MergeByMasterSlave); }
        public void RemoveContactPairs(string[] contactPairNames) { Action("contact_pairs", contactPairNames, ModelItemsActionEnum.Remove); }
        public void HideContactPairs(string[] contactPairNames) { Action("contact_pairs", contactPairNames, ModelItemsActionEnum.Hide); }
        public void ShowContactPairs(string[] contactPairNames) { Action("contact_pairs", contactPairNames, ModelItemsActionEnum.Show); }
        public List<MasterSlaveItem> SearchContactPairs(double distance, double angleDeg, GeometryFilterEnum filter,
            GroupContactPairsByEnum groupBy, bool tryToResolve)
        {
            // Returns the controller's master-slave items as a list; AddSearchedContactPairs takes
            // such a list back, together with tie, adjust, distance, interaction name and method,
            // and runs it as a command.
            return _controller.SearchContactPairs(distance, angleDeg, filter, groupBy, tryToResolve);
        }
        public string[] AddSearchedContactPairs(List<MasterSlaveItem> masterSlaveItems, bool tie,
            bool adjust, double distance, string surfaceInteractionName, ContactPairMethod method)
        {
            // The string array comes back from the command unchanged.
            return _controller.AddSearchedContactPairsCommand(masterSlaveItems, tie, adjust, distance, surfaceInteractionName,
                                                              method);
        }
        // Node sets
        public void AddNodeSet(FeNodeSet nodeSet) { Add("node_sets", nodeSet); }
        public void ReplaceNodeSet(string oldNodeSetName, FeNodeSet nodeSet) { Replace("node_sets", oldNodeSetName, nodeSet); }
        public void DuplicateNodeSets(string[] nodeSetNames) { Action("node_sets", nodeSetNames, ModelItemsActionEnum.Duplicate); }
        public void RemoveNodeSets(string[] nodeSetNames) { Action("node_sets", nodeSetNames, ModelItemsActionEnum.Remove); }
        // Element sets
        public void AddElementSet(FeElementSet elementSet) { Add("element_sets", elementSet); }
        public void ReplaceElementSet(string oldElementSetName, FeElementSet elementSet) { Replace("element_sets", oldElementSetName, elementSet); }
        public void DuplicateElementSets(string[] elementSetNames) { Action("element_sets", elementSetNames, ModelItemsActionEnum.Duplicate); }
        public void RemoveElementSets(string[] elementSetNames) { Action("element_sets", elementSetNames, ModelItemsActionEnum.Remove); }
        /// <summary>
        /// Converting to mesh parts is offered for element sets only.
        /// </summary>
        public void ConvertElementSetsToMeshParts(string[] elementSetNames) { Action("element_sets", elementSetNames, ModelItemsActionEnum.ConvertToMeshParts); }
        // Surfaces
        public void AddSurface(FeSurface surface) { Add("surfaces", surface); }
        public void ReplaceSurface(string oldSurfaceName, FeSurface surface) { Replace("surfaces", oldSurfaceName, surface); }
        public void DuplicateSurfaces(string[] surfaceNames) { Action("surfaces", surfaceNames, ModelItemsActionEnum.Duplicate); }
        public void RemoveSurfaces(string[] surfaceNames) { Action("surfaces", surfaceNames, ModelItemsActionEnum.Remove); }
        // Reference points
        public void AddModelReferencePoint(FeReferencePoint referencePoint) { Add("reference_points", referencePoint); }
        public void ReplaceModelReferencePoint(string oldReferencePointName, FeReferencePoint referencePoint) { Replace("reference_points", oldReferencePointName, referencePoint); }
        public void DuplicateModelReferencePoints(string[] referencePointNames) { Action("reference_points", referencePointNames, ModelItemsActionEnum.Duplicate); }
        public void RemoveModelReferencePoints(string[] referencePointNames) { Action("reference_points", referencePointNames, ModelItemsActionEnum.Remove); }
        public void HideModelReferencePoints(string[] referencePointNames) { Action("reference_points", referencePointNames, ModelItemsActionEnum.Hide); }
        public void ShowModelReferencePoints(string[] referencePointNames) { Action("reference_points", referencePointNames, ModelItemsActionEnum.Show); }
        // Coordinate systems
        public void AddModelCoordinateSystem(CoordinateSystem coordinateSystem) { Add("coordinate_systems", coordinateSystem); }
        public void ReplaceModelCoordinateSystem(string oldCoordinateSystemName, CoordinateSystem coordinateSystem) { Replace("coordinate_systems", oldCoordinateSystemName, coordinateSystem); }
        public void DuplicateModelCoordinateSystems(string[] coordinateSystemNames) { Action("coordinate_systems", coordinateSystemNames, ModelItemsActionEnum.Duplicate); }
        public void RemoveModelCoordinateSystems(string[] coordinateSystemNames) { Action("coordinate_systems", coordinateSystemNames, ModelItemsActionEnum.Remove); }
        public void HideModelCoordinateSystems(string[] coordinateSystemNames) { Action("coordinate_systems", coordinateSystemNames, ModelItemsActionEnum.Hide); }
        public void ShowModelCoordinateSystems(string[] coordinateSystemNames) { Action("coordinate_systems", coordinateSystemNames, ModelItemsActionEnum.Show); }
        //
        private void Add(string collection, NamedClass item)
        {
            // Model-level items are added with no step name and the copy flag false; only AddStep
            // passes that flag on from its own caller.
            _controller.AddModelItemCommand(collection, null, item, false);
        }
        private void Replace(string collection, string oldItemName, NamedClass item)
        {
            _controller.ReplaceModelItemCommand(collection, null, oldItemName, item);
        }
        private void Action(string collection, string[] itemNames, ModelItemsActionEnum action)
        {
            // One command for the whole name array and the chosen action, with no step.
            _controller.ModelItemsActionCommand(collection, null, itemNames, action);
        }

        #endregion  ################################################################################################################

        #region Steps  #############################################################################################################

        // The default solver handles every step type the model holds
        public SolverTypeEnum GetDefaultSolverType()
        {
            // Always Default, whatever steps the model holds; no step type is examined.
            return SolverTypeEnum.Default;
        }
        // The modes of a cyclic symmetric structure go up to half its number of sectors; null when they fit
        public string GetCyclicSymmetryModesError(FrequencyStep step)
        {
            // Only active CyclicSymmetry constraints are checked, each against the same step. The
            // first one that fails gives the message, and when none is active or all pass, the
            // answer is null.
            foreach (CyclicSymmetry cyclicSymmetry in _controller.Model.Constraints.Values.OfType<CyclicSymmetry>())
            {
                if (!cyclicSymmetry.Active) continue;
                // Integer division: 12 sectors give 6 and 7 sectors give 3. With 12 sectors, modes
                // 0 to 8 fail because 8 is above 6, and modes 5 to 2 fail because the minimum
                // exceeds the maximum.
                int maxMode = cyclicSymmetry.NumberOfSectors / 2;
                // A negative minimum fails however many sectors the constraint has.
                if (step.CyclicSymmetryModeMin < 0 || step.CyclicSymmetryModeMax > maxMode ||
                    step.CyclicSymmetryModeMin > step.CyclicSymmetryModeMax)
                    return "the cyclic symmetry '" + cyclicSymmetry.Name + "' has " + cyclicSymmetry.NumberOfSectors +
                           " sectors, so the modes must lie between 0 and " + maxMode + ".";
            }
            return null;
        }
        public void AddStep(Step step, bool copyBoundaryConditionsAndLoads)
        {
            // Steps are model-level items, so no step name is passed; this is the only caller that
            // sets the copy flag of AddModelItemCommand from its own argument.
            _controller.AddModelItemCommand("steps", null, step, copyBoundaryConditionsAndLoads);
        }
        /// <summary>
        /// Steps reuse the model-level Replace and Action helpers under the collection name steps.
        /// </summary>
        public void ReplaceStep(string oldStepName, Step step) { Replace("steps", oldStepName, step); }
        public void DuplicateSteps(string[] stepNames) { Action("steps", stepNames, ModelItemsActionEnum.Duplicate); }
        public void RemoveSteps(string[] stepNames) { Action("steps", stepNames, ModelItemsActionEnum.Remove); }
        public void MoveSteps(string[] stepNames, int targetIndex)
        {
            // Moving has its own command: the named steps and the target index are passed through
            // unchanged.
            _controller.MoveStepsCommand(stepNames, targetIndex);
        }
        public void ReplaceStepControls(string stepName, StepControls stepControls)
        {
            // Step controls are replaced by the step's name through their own command, not through
            // the item helpers.
            _controller.ReplaceStepControlsCommand(stepName, stepControls);
        }
        // Boundary conditions
        public void AddBoundaryCondition(string stepName, BoundaryCondition boundaryCondition) { AddToStep("boundary_conditions", stepName, boundaryCondition); }
        public void ReplaceBoundaryCondition(string stepName, string oldBoundaryConditionName, BoundaryCondition boundaryCondition) { ReplaceInStep("boundary_conditions", stepName, oldBoundaryConditionName, boundaryCondition); }
        public void DuplicateBoundaryConditions(string stepName, string[] boundaryConditionNames) { StepAction("boundary_conditions", stepName, boundaryConditionNames, ModelItemsActionEnum.Duplicate); }
        /// <summary>
        /// Propagation takes one name, which is wrapped in a one-element array for StepAction.
        /// </summary>
        public void PropagateBoundaryCondition(string stepName, string boundaryConditionName) { StepAction("boundary_conditions", stepName, new[] { boundaryConditionName }, ModelItemsActionEnum.Propagate); }
        public void RemoveBoundaryConditions(string stepName, string[] boundaryConditionNames) { StepAction("boundary_conditions", stepName, boundaryConditionNames, ModelItemsActionEnum.Remove); }
        public void HideBoundaryConditions(string stepName, string[] boundaryConditionNames) { StepAction("boundary_conditions", stepName, boundaryConditionNames, ModelItemsActionEnum.Hide); }
        public void ShowBoundaryConditions(string stepName, string[] boundaryConditionNames) { StepAction("boundary_conditions", stepName, boundaryConditionNames, ModelItemsActionEnum.Show); }
        // Loads
        public void AddLoad(string stepName, Load load) { AddToStep("loads", stepName, load); }
        public void ReplaceLoad(string stepName, string oldLoadName, Load load) { ReplaceInStep("loads", stepName, oldLoadName, load); }
        public void DuplicateLoads(string stepName, string[] loadNames) { StepAction("loads", stepName, loadNames, ModelItemsActionEnum.Duplicate); }
        public void PropagateLoad(string stepName, string loadName) { StepAction("loads", stepName, new[] { loadName }, ModelItemsActionEnum.Propagate); }
        public void RemoveLoads(string stepName, string[] loadNames) { StepAction("loads", stepName, loadNames, ModelItemsActionEnum.Remove); }
        public void HideLoads(string stepName, string[] loadNames) { StepAction("loads", stepName, loadNames, ModelItemsActionEnum.Hide); }
        public void ShowLoads(string stepName, string[] loadNames) { StepAction("loads", stepName, loadNames, ModelItemsActionEnum.Show); }
        // Field outputs
        public void AddFieldOutput(string stepName, FieldOutput fieldOutput) { AddToStep("field_outputs", stepName, fieldOutput); }
        public void ReplaceFieldOutput(string stepName, string oldFieldOutputName, FieldOutput fieldOutput) { ReplaceInStep("field_outputs", stepName, oldFieldOutputName, fieldOutput); }
        public void DuplicateFieldOutputs(string stepName, string[] fieldOutputNames) { StepAction("field_outputs", stepName, fieldOutputNames, ModelItemsActionEnum.Duplicate); }
        public void PropagateFieldOutput(string stepName, string fieldOutputName) { StepAction("field_outputs", stepName, new[] { fieldOutputName }, ModelItemsActionEnum.Propagate); }
        public void RemoveFieldOutputs(string stepName, string[] fieldOutputNames) { StepAction("field_outputs", stepName, fieldOutputNames, ModelItemsActionEnum.Remove); }
        // History outputs
        public void AddHistoryOutput(string stepName, HistoryOutput historyOutput) { AddToStep("history_outputs", stepName, historyOutput); }
        public void ReplaceHistoryOutput(string stepName, string oldHistoryOutputName, HistoryOutput historyOutput) { ReplaceInStep("history_outputs", stepName, oldHistoryOutputName, historyOutput); }
        public void DuplicateHistoryOutputs(string stepName, string[] historyOutputNames) { StepAction("history_outputs", stepName, historyOutputNames, ModelItemsActionEnum.Duplicate); }
        public void PropagateHistoryOutput(string stepName, string historyOutputName) { StepAction("history_outputs", stepName, new[] { historyOutputName }, ModelItemsActionEnum.Propagate); }
        public void RemoveHistoryOutputs(string stepName, string[] historyOutputNames) { StepAction("history_outputs", stepName, historyOutputNames, ModelItemsActionEnum.Remove); }
        // Defined fields
        public void AddDefinedField(string stepName, DefinedField definedField) { AddToStep("defined_fields", stepName, definedField); }
        public void ReplaceDefinedField(string stepName, string oldDefinedFieldName, DefinedField definedField) { ReplaceInStep("defined_fields", stepName, oldDefinedFieldName, definedField); }
        public void DuplicateDefinedFields(string stepName, string[] definedFieldNames) { StepAction("defined_fields", stepName, definedFieldNames, ModelItemsActionEnum.Duplicate); }
        public void PropagateDefinedField(string stepName, string definedFieldName) { StepAction("defined_fields", stepName, new[] { definedFieldName }, ModelItemsActionEnum.Propagate); }
        public void RemoveDefinedFields(string stepName, string[] definedFieldNames) { StepAction("defined_fields", stepName, definedFieldNames, ModelItemsActionEnum.Remove); }
        public void HideDefinedFields(string stepName, string[] definedFieldNames) { StepAction("defined_fields", stepName, definedFieldNames, ModelItemsActionEnum.Hide); }
        public void ShowDefinedFields(string stepName, string[] definedFieldNames) { StepAction("defined_fields", stepName, definedFieldNames, ModelItemsActionEnum.Show); }
        //
        private void AddToStep(string collection, string stepName, NamedClass item)
        {
            // The copy flag is false for every item added to a step.
            _controller.AddModelItemCommand(collection, stepName, item, false);
        }
        private void ReplaceInStep(string collection, string stepName, string oldItemName, NamedClass item)
        {
            _controller.ReplaceModelItemCommand(collection, stepName, oldItemName, item);
        }
        private void StepAction(string collection, string stepName, string[] itemNames, ModelItemsActionEnum action)
        {
            // The same command as Action, with the step name in place of null.
            _controller.ModelItemsActionCommand(collection, stepName, itemNames, action);
        }

        #endregion  ################################################################################################################
    }
}
