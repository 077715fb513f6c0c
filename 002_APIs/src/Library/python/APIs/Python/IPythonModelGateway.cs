/*
 * Declares the model-side operations that are addressed by name. These cover creating, opening,
 * importing, saving and exporting models, and reading and changing tree layouts and CalculiX
 * keyword editor state. They also manage parameters, amplitudes, distributions, initial
 * conditions, materials, sections, constraints, interactions, sets, surfaces, reference points,
 * steps and coordinate systems. Items that belong to a step, such as boundary conditions, loads,
 * outputs and defined fields, are addressed by step name first and item names second. Replace
 * members pair an old name with a new object, and bulk members take string arrays.
 */
using System.Collections.Generic;
using CaeGlobals;
using CaeMesh;
using CaeModel;
using FileInOut.Output;
using FileInOut.Output.Calculix;

namespace APIs.Python
{
    /// <summary>
    /// Members are grouped into regions by model area. Most regions repeat the same add, replace,
    /// duplicate and remove pattern, adding hide and show where relevant.
    /// </summary>
    public interface IPythonModelGateway
    {
        #region Model

        /// <summary>
        /// Gives the caller the FeModel object itself rather than one named item.
        /// </summary>
        FeModel GetModel();

        /// <summary>
        /// Returns only names, as one flat string array.
        /// </summary>
        string[] GetAllMeshEntityNames();

        /// <summary>
        /// Being inside a recorded script and rerunning one are separate queries, each returning
        /// its own bool.
        /// </summary>
        bool IsInsideRecordedScript();

        bool IsRerunningRecordedScript();

        bool HasUnsavedChangesOfUser();

        /// <summary>
        /// Unlike RenameResultItem and RenameJob, it also takes a step name, matching the members
        /// below that address step-owned items by step name.
        /// </summary>
        void RenameModelItem(NamedClass item, string newName, string stepName);

        /// <summary>
        /// Make hidden.
        /// </summary>
        void ActivateDeactivateItems(NamedClass[] items, bool activate, string[] stepNames);

        /// <summary>
        /// Returns the mesh type of one part as a string rather than an enum.
        /// </summary>
        string GetRecognizedMeshType(string partName);

        /// <summary>
        /// Takes the same two arguments as SetNewModelProperties: a model space and a unit system.
        /// </summary>
        void NewModel(ModelSpaceEnum modelSpace, UnitSystemType unitSystemType);

        void OpenFile(string fileName);

        /// <summary>
        /// Beside the path, a single bool is the only import option exposed here.
        /// </summary>
        void ImportFile(string fileName, bool onlyMaterials);

        void SaveToPmx(string fileName);

        void ExportToCalculix(string fileName);

        void ExportToAbaqus(string fileName);

        /// <summary>
        /// Unlike the PMX, CalculiX and Abaqus exports, which take only a path, this one also takes
        /// an edgeThicknessRatio.
        /// </summary>
        void ExportTo3mf(string fileName, double edgeThicknessRatio);

        /// <summary>
        /// Geometry and mesh export share one shape: the part names to include, a target path and a
        /// format enum.
        /// </summary>
        void ExportGeometry(string[] partNames, string fileName, GeometryExportFormatEnum format);

        void ExportMesh(string[] partNames, string fileName, MeshExportFormatEnum format);

        /// <summary>
        /// stepId, incrementId and deformationFactor are nullable, so a caller may pass null for
        /// any of them; what null selects is left to the implementation.
        /// </summary>
        void ExportResults(string[] partNames, string fileName, ResultsExportFormatEnum format,
            string resultName, int? stepId, int? incrementId, float? deformationFactor);

        void SetNewModelProperties(ModelSpaceEnum modelSpace, UnitSystemType unitSystemType);

        /// <summary>
        /// The new model name is passed separately from the ModelProperties object.
        /// </summary>
        void ReplaceModelProperties(string newModelName, ModelProperties newModelProperties);

        /// <summary>
        /// Returns the tree layout of the requested view, item type, and parent name,
        /// or null when there is no stored layout.
        /// </summary>
        IOrderedDictionaryItemLayout<string> GetTreeLayout(string view, string itemType,
            string parentName);

        /// <summary>
        /// Folder actions; the user instanced layout of the item is updated.
        /// </summary>
        void ChangeTreeLayout(string action, string view, string itemType, string parentName,
            string[] itemNames, string[] groupIds, string groupId, string targetGroupId,
            int targetIndex, string groupName);

        /// <summary>
        /// Sets a whole layout at once, whereas ChangeTreeLayout applies one folder action. It
        /// takes the concrete OrderedDictionaryItemLayout, while GetTreeLayout returns the
        /// IOrderedDictionaryItemLayout interface.
        /// </summary>
        void SetTreeLayout(string view, string itemType, string parentName,
            OrderedDictionaryItemLayout<string> layout);

        /// <summary>
        /// Takes the geometry and the model part layouts together in one call.
        /// </summary>
        void SetLinkedPartTreeLayouts(OrderedDictionaryItemLayout<string> geometryLayout,
            OrderedDictionaryItemLayout<string> modelLayout);

        #endregion

        #region Calculix keyword editor

        /// <summary>
        /// Snapshot of the generated CalculiX keywords to populate a keyword editor.
        /// </summary>
        List<CalculixKeyword> GetCalculixModelKeywords();

        /// <summary>
        /// Replace all user specified keywords; historized for undo/redo.
        /// </summary>
        void SetCalculixUserKeywords(
            OrderedDictionary<int[], CalculixUserKeyword> keywords);

        /// <summary>
        /// Replace all user specified keywords and keyword overrides; historized for
        /// undo/redo.
        /// </summary>
        void SetCalculixKeywordEditorState(
            OrderedDictionary<int[], CalculixUserKeyword> keywords,
            List<CalculixKeywordOverride> overrides);

        #endregion

        #region Parameters

        /// <summary>
        /// Parameters are EquationParameter objects; add, replace and remove exist, but there is no
        /// duplicate member.
        /// </summary>
        void AddParameter(EquationParameter parameter);

        /// <summary>
        /// The old name identifies the existing parameter, and the new object is given alongside
        /// it; every Replace member in this interface uses this pairing.
        /// </summary>
        void ReplaceParameter(string oldParameterName, EquationParameter parameter);

        void RemoveParameters(string[] parameterNames);

        /// <summary>
        /// Takes a full array of parameters, unlike AddParameter and ReplaceParameter, which handle
        /// one at a time.
        /// </summary>
        void SetParameters(EquationParameter[] parameters);

        /// <summary>
        /// Parameters are the only model items here with their own file import and export members.
        /// </summary>
        void ImportParameters(string fileName);

        void ExportParameters(string fileName);

        #endregion

        #region Amplitudes

        void AddAmplitude(Amplitude amplitude);

        void ReplaceAmplitude(string oldAmplitudeName, Amplitude amplitude);

        /// <summary>
        /// Duplicate members take names only and no new names are passed, so naming of the copies
        /// rests with the implementation.
        /// </summary>
        void DuplicateAmplitudes(string[] amplitudeNames);

        void RemoveAmplitudes(string[] amplitudeNames);

        #endregion

        #region Distributions

        void AddDistribution(Distribution distribution);

        void ReplaceDistribution(string oldDistributionName, Distribution distribution);

        void DuplicateDistributions(string[] distributionNames);

        void RemoveDistributions(string[] distributionNames);

        #endregion

        #region Initial conditions

        void AddInitialCondition(InitialCondition initialCondition);

        void ReplaceInitialCondition(string oldInitialConditionName, InitialCondition initialCondition);

        void DuplicateInitialConditions(string[] initialConditionNames);

        void RemoveInitialConditions(string[] initialConditionNames);

        /// <summary>
        /// Initial conditions have hide and show members, which amplitudes, distributions and
        /// materials lack.
        /// </summary>
        void HideInitialConditions(string[] initialConditionNames);

        void ShowInitialConditions(string[] initialConditionNames);

        #endregion

        #region Materials

        void AddMaterial(Material material);

        void ReplaceMaterial(string oldMaterialName, Material material);

        void DuplicateMaterials(string[] materialNames);

        void RemoveMaterials(string[] materialNames);

        // Sections

        void AddSection(Section section);

        void ReplaceSection(string oldSectionName, Section section);

        void DuplicateSections(string[] sectionNames);

        void RemoveSections(string[] sectionNames);

        // Material orientations

        void AddMaterialOrientation(MaterialOrientation materialOrientation);

        void ReplaceMaterialOrientation(string oldMaterialOrientationName, MaterialOrientation materialOrientation);

        void DuplicateMaterialOrientations(string[] materialOrientationNames);

        void RemoveMaterialOrientations(string[] materialOrientationNames);

        #endregion

        #region Contraints

        /// <summary>
        /// Constraints add swap, merge, hide and show to the common add, replace, duplicate and
        /// remove set.
        /// </summary>
        void AddConstraint(Constraint constraint);

        void ReplaceConstraint(string oldConstraintName, Constraint constraint);

        void DuplicateConstraints(string[] constraintNames);

        /// <summary>
        /// Swap and merge by master and slave are offered for constraints and, with the same shape,
        /// for contact pairs.
        /// </summary>
        void SwapMasterSlaveConstraints(string[] constraintNames);

        void MergeByMasterSlaveConstraints(string[] constraintNames);

        void RemoveConstraints(string[] constraintNames);

        /// <summary>
        /// Make hidden.
        /// </summary>
        void HideConstraints(string[] constraintNames);

        /// <summary>
        /// Make visible.
        /// </summary>
        void ShowConstraints(string[] constraintNames);

        #endregion

        #region Interactions

        // Surface interactions

        void AddSurfaceInteraction(SurfaceInteraction surfaceInteraction);

        /// <summary>
        /// Surface interactions lack hide and show members, while the contact pairs below have
        /// them.
        /// </summary>
        void ReplaceSurfaceInteraction(string oldSurfaceInteractionName, SurfaceInteraction surfaceInteraction);

        void DuplicateSurfaceInteractions(string[] surfaceInteractionNames);

        void RemoveSurfaceInteractions(string[] surfaceInteractionNames);

        // Contact pairs

        void AddContactPair(ContactPair contactPair);

        void ReplaceContactPair(string oldContactPairName, ContactPair contactPair);

        void DuplicateContactPairs(string[] contactPairNames);

        void SwapMasterSlaveContactPairs(string[] contactPairNames);

        void MergeByMasterSlaveContactPairs(string[] contactPairNames);

        void RemoveContactPairs(string[] contactPairNames);

        /// <summary>
        /// Make hidden.
        /// </summary>
        void HideContactPairs(string[] contactPairNames);

        /// <summary>
        /// Make visible.
        /// </summary>
        void ShowContactPairs(string[] contactPairNames);

        /// <summary>
        /// Searches using a distance, an angle in degrees, a geometry filter and a grouping option.
        /// The returned list has the type AddSearchedContactPairs accepts, so results can be
        /// inspected before pairs are added.
        /// </summary>
        List<MasterSlaveItem> SearchContactPairs(double distance, double angleDeg,
            CaeMesh.ContactSearchNamespace.GeometryFilterEnum filter,
            GroupContactPairsByEnum groupBy, bool tryToResolve);

        /// <summary>
        /// One set of options applies to every item in the list: tie, adjust, distance, surface
        /// interaction name and method. A string array is returned.
        /// </summary>
        string[] AddSearchedContactPairs(List<MasterSlaveItem> masterSlaveItems, bool tie,
            bool adjust, double distance, string surfaceInteractionName, ContactPairMethod method);

        #endregion

        #region Node, element sets and surfaces

        /// <summary>
        /// Node sets, element sets and surfaces each follow add, replace, duplicate and remove,
        /// with no hide or show members.
        /// </summary>
        void AddNodeSet(FeNodeSet nodeSet);

        void ReplaceNodeSet(string oldNodeSetName, FeNodeSet nodeSet);

        void DuplicateNodeSets(string[] nodeSetNames);

        void RemoveNodeSets(string[] nodeSetNames);

        // Element sets

        void AddElementSet(FeElementSet elementSet);

        void ReplaceElementSet(string oldElementSetName, FeElementSet elementSet);

        void DuplicateElementSets(string[] elementSetNames);

        void RemoveElementSets(string[] elementSetNames);

        /// <summary>
        /// The only set member that turns sets into another item kind, mesh parts.
        /// </summary>
        void ConvertElementSetsToMeshParts(string[] elementSetNames);

        // Surfaces

        void AddSurface(FeSurface surface);

        void ReplaceSurface(string oldSurfaceName, FeSurface surface);

        void DuplicateSurfaces(string[] surfaceNames);

        void RemoveSurfaces(string[] surfaceNames);

        #endregion

        #region Model reference points

        void AddModelReferencePoint(FeReferencePoint referencePoint);

        void ReplaceModelReferencePoint(string oldReferencePointName, FeReferencePoint referencePoint);

        void DuplicateModelReferencePoints(string[] referencePointNames);

        void RemoveModelReferencePoints(string[] referencePointNames);

        /// <summary>
        /// Make hidden.
        /// </summary>
        void HideModelReferencePoints(string[] referencePointNames);

        /// <summary>
        /// Make visible.
        /// </summary>
        void ShowModelReferencePoints(string[] referencePointNames);

        #endregion

        #region Steps

        /// <summary>
        /// Returns the default <see cref="SolverTypeEnum"/> that can handle the current
        /// <see cref="Step"/> types; returns <see cref="SolverTypeEnum.None"/> if no
        /// type can handle them.
        /// </summary>
        SolverTypeEnum GetDefaultSolverType();

        /// <summary>
        /// Returns an empty string if there are no cyclic symmetry modes errors, (some
        /// node belongs to more than one volume), otherwise it returns the error
        /// string.
        /// </summary>
        string GetCyclicSymmetryModesError(FrequencyStep step);

        /// <summary>
        /// Whether boundary conditions and loads are copied is chosen per call through the bool
        /// argument.
        /// </summary>
        void AddStep(Step step, bool copyBoundaryConditionsAndLoads);

        void ReplaceStep(string oldStepName, Step step);

        void DuplicateSteps(string[] stepNames);

        void RemoveSteps(string[] stepNames);

        /// <summary>
        /// Besides the step names, it takes targetIndex, an int position in the step sequence.
        /// </summary>
        void MoveSteps(string[] stepNames, int targetIndex);

        // Step output

        void ReplaceStepControls(string stepName, StepControls stepControls);

        // Boundary conditions

        void AddBoundaryCondition(string stepName, BoundaryCondition boundaryCondition);

        /// <summary>
        /// Step-owned items are addressed by step name first, then by item name or names; one step
        /// name covers the whole array.
        /// </summary>
        void ReplaceBoundaryCondition(string stepName, string oldBoundaryConditionName, BoundaryCondition boundaryCondition);

        void DuplicateBoundaryConditions(string stepName, string[] boundaryConditionNames);

        /// <summary>
        /// Propagate members take one item name rather than an array. They exist for boundary
        /// conditions, loads, field outputs, history outputs and defined fields.
        /// </summary>
        void PropagateBoundaryCondition(string stepName, string boundaryConditionName);

        void RemoveBoundaryConditions(string stepName, string[] boundaryConditionNames);

        /// <summary>
        /// Make hidden.
        /// </summary>
        void HideBoundaryConditions(string stepName, string[] boundaryConditionNames);

        /// <summary>
        /// Make visible.
        /// </summary>
        void ShowBoundaryConditions(string stepName, string[] boundaryConditionNames);

        // Loads

        void AddLoad(string stepName, Load load);

        void ReplaceLoad(string stepName, string oldLoadName, Load load);

        void DuplicateLoads(string stepName, string[] loadNames);
        
        void PropagateLoad(string stepName, string loadName);

        void RemoveLoads(string stepName, string[] loadNames);

        /// <summary>
        /// Make hidden.
        /// </summary>
        void HideLoads(string stepName, string[] loadNames);

        /// <summary>
        /// Make visible.
        /// </summary>
        void ShowLoads(string stepName, string[] loadNames);

        // Fiel output

        void AddFieldOutput(string stepName, FieldOutput fieldOutput);

        void ReplaceFieldOutput(string stepName, string oldFieldOutputName, FieldOutput fieldOutput);

        void DuplicateFieldOutputs(string stepName, string[] fieldOutputNames);

        void PropagateFieldOutput(string stepName, string fieldOutputName);

        void RemoveFieldOutputs(string stepName, string[] fieldOutputNames);

        // History output

        void AddHistoryOutput(string stepName, HistoryOutput historyOutput);

        void ReplaceHistoryOutput(string stepName, string oldHistoryOutputName, HistoryOutput historyOutput);

        void DuplicateHistoryOutputs(string stepName, string[] historyOutputNames);

        void PropagateHistoryOutput(string stepName, string historyOutputName);

        void RemoveHistoryOutputs(string stepName, string[] historyOutputNames);

        // Defined field

        void AddDefinedField(string stepName, DefinedField definedField);

        void ReplaceDefinedField(string stepName, string oldDefinedFieldName, DefinedField definedField);

        void DuplicateDefinedFields(string stepName, string[] definedFieldNames);

        void PropagateDefinedField(string stepName, string definedFieldName);

        void RemoveDefinedFields(string stepName, string[] definedFieldNames);

        /// <summary>
        /// Make hidden.
        /// </summary>
        void HideDefinedFields(string stepName, string[] definedFieldNames);

        /// <summary>
        /// Make visible.
        /// </summary>
        void ShowDefinedFields(string stepName, string[] definedFieldNames);

        #endregion

        #region Coordinate systems

        void AddModelCoordinateSystem(CoordinateSystem coordinateSystem);

        /// <summary>
        /// Model coordinate systems have the same member set as the result coordinate systems of
        /// IPythonCommandGateway, under Model names.
        /// </summary>
        void ReplaceModelCoordinateSystem(string oldCoordinateSystemName, CoordinateSystem coordinateSystem);

        void DuplicateModelCoordinateSystems(string[] coordinateSystemNames);

        void RemoveModelCoordinateSystems(string[] coordinateSystemNames);

        /// <summary>
        /// Make hidden.
        /// </summary>
        void HideModelCoordinateSystems(string[] coordinateSystemNames);

        /// <summary>
        /// Make visible.
        /// </summary>
        void ShowModelCoordinateSystems(string[] coordinateSystemNames);

        #endregion
    }
}
