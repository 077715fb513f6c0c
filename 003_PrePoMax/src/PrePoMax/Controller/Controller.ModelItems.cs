/*
 * Adds, replaces, renames and acts on the model's named items through one string-keyed collection
 * layer. The public Command methods wrap a request in a command object and hand it to the command
 * list. AddModelItem, ReplaceModelItem, RenameModelItem, ModelItemsAction, MoveSteps and
 * ReplaceStepControls do the work on the model. GetModelItemCollection maps a collection name,
 * plus a step name for items held per step, to a ModelItemCollection of delegates over the
 * matching dictionary or step list, so the same code serves every kind. Each change ends in
 * UpdateAfterModelItemsChanged, which marks the model changed, drops unused selection regions and
 * checks validity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CaeGlobals;
using CaeMesh;
using CaeModel;
using PrePoMax.Commands;

namespace PrePoMax
{
    public partial class Controller
    {
        // The model items of one collection, whatever the type of their dictionary
        private class ModelItemCollection
        {
            /// <summary>
            /// Names in the order kept by the wrapped collection.
            /// </summary>
            public Func<IEnumerable<string>> GetNames;
            /// <summary>
            /// Returns null for a missing name instead of throwing.
            /// </summary>
            public Func<string, NamedClass> Get;
            public Action<NamedClass> Add;
            /// <summary>
            /// Takes the old name and the item; the item's own name becomes the new key.
            /// </summary>
            public Action<string, NamedClass> Replace;
            public Action<string> Remove;
            /// <summary>
            /// The wrapped dictionary itself; null for steps.
            /// </summary>
            public IOrderedDictionaryItemLayout<string> Layout;
        }


        #region Commands  ##########################################################################################################

        public void AddModelItemCommand(string collection, string stepName, NamedClass item, bool copyBoundaryConditionsAndLoads)
        {
            _commands.AddAndExecute(new CAddModelItem(collection, stepName, item, copyBoundaryConditionsAndLoads));
        }
        public void ReplaceModelItemCommand(string collection, string stepName, string oldItemName, NamedClass item)
        {
            _commands.AddAndExecute(new CReplaceModelItem(collection, stepName, oldItemName, item));
        }
        public void ModelItemsActionCommand(string collection, string stepName, string[] itemNames, ModelItemsActionEnum action)
        {
            // The one step name is repeated for every item, since CModelItemsAction takes a step
            // name per item.
            string[] stepNames = itemNames.Select(name => stepName).ToArray();
            _commands.AddAndExecute(new CModelItemsAction(collection, stepNames, itemNames, action));
        }
        public void RenameModelItemCommand(NamedClass item, string newName, string stepName)
        {
            // Finds the collection from the item, and the step holding it when stepName is null.
            string collection = GetModelItemCollectionName(item, ref stepName);
            _commands.AddAndExecute(new CRenameModelItem(collection, stepName, item.Name, newName));
        }
        // The items may belong to different collections; each is activated or deactivated in its own
        public void ActivateDeactivateModelItemsCommand(NamedClass[] items, bool activate, string[] stepNames)
        {
            ModelItemsActionEnum action = activate ? ModelItemsActionEnum.Activate : ModelItemsActionEnum.Deactivate;
            // When stepNames is given, it lines up with items by index; null lets each item's step
            // be looked up.
            var groups = items.Select((item, i) =>
            {
                string stepName = stepNames == null ? null : stepNames[i];
                string collection = GetModelItemCollectionName(item, ref stepName);
                return Tuple.Create(collection, stepName, item.Name);
            }).GroupBy(entry => entry.Item1);
            foreach (var group in groups)
            {
                _commands.AddAndExecute(new CModelItemsAction(group.Key, group.Select(entry => entry.Item2).ToArray(),
                                                              group.Select(entry => entry.Item3).ToArray(), action));
            }
        }
        public void MoveStepsCommand(string[] stepNames, int targetIndex)
        {
            _commands.AddAndExecute(new CMoveSteps(stepNames, targetIndex));
        }
        public void ReplaceStepControlsCommand(string stepName, StepControls stepControls)
        {
            _commands.AddAndExecute(new CReplaceStepControls(stepName, stepControls));
        }

        #endregion  ################################################################################################################

        #region Model items  #######################################################################################################

        public void AddModelItem(string collection, string stepName, NamedClass item, bool copyBoundaryConditionsAndLoads)
        {
            ModelItemCollection items = GetModelItemCollection(collection, stepName);
            // A name the collection already holds is refused before anything changes; the message
            // shows the collection name with spaces for underscores.
            if (items.Get(item.Name) != null)
                throw new CaeException("The item '" + item.Name + "' already exists in the " + collection.Replace('_', ' ') + ".");
            //
            // The boundary conditions, loads and defined fields of the last step that the new step supports
            if (item is Step step && copyBoundaryConditionsAndLoads && _model.StepCollection.StepsList.Count > 0)
            {
                // The last step is taken before the new one is added, so it is the step the new
                // one will follow.
                Step lastStep = _model.StepCollection.StepsList.Last();
                foreach (BoundaryCondition boundaryCondition in lastStep.BoundaryConditions.Values)
                {
                    // Each item is cloned so the steps do not share objects; names the new step
                    // already holds are kept as they are.
                    if (step.IsBoundaryConditionSupported(boundaryCondition) && !step.BoundaryConditions.ContainsKey(boundaryCondition.Name))
                        step.BoundaryConditions.Add(boundaryCondition.Name, boundaryCondition.DeepClone());
                }
                foreach (Load load in lastStep.Loads.Values)
                {
                    if (step.IsLoadSupported(load) && !step.Loads.ContainsKey(load.Name))
                        step.Loads.Add(load.Name, load.DeepClone());
                }
                foreach (DefinedField definedField in lastStep.DefinedFields.Values)
                {
                    if (step.IsDefinedFieldSupported(definedField) && !step.DefinedFields.ContainsKey(definedField.Name))
                        step.DefinedFields.Add(definedField.Name, definedField.DeepClone());
                }
            }
            // The item is added first, then recomputed from the mesh, and only then is the model
            // marked changed and checked.
            items.Add(item);
            UpdateModelItem(item);
            UpdateAfterModelItemsChanged();
        }
        public void ReplaceModelItem(string collection, string stepName, string oldItemName, NamedClass item)
        {
            ModelItemCollection items = GetModelItemCollection(collection, stepName);
            // The old item must exist; a new name that differs only in letter case skips the clash
            // check.
            NamedClass oldItem = GetExistingModelItem(items, collection, oldItemName);
            if (!string.Equals(oldItemName, item.Name, StringComparison.OrdinalIgnoreCase) && items.Get(item.Name) != null)
                throw new CaeException("The item '" + item.Name + "' already exists in the " + collection.Replace('_', ' ') + ".");
            // A replaced step keeps the items of the old one
            if (item is Step step && oldItem is Step oldStep)
            {
                // The old step's items are added to the new step under names it lacks, as the same
                // objects rather than clones.
                CopyStepItems(oldStep, step);
            }
            items.Replace(oldItem.Name, item);
            // Names that differ only in case still count as different here, so references follow a
            // case change too.
            if (oldItem.Name != item.Name) RenameModelItemReferences(collection, oldItem.Name, item.Name);
            UpdateModelItem(item);
            UpdateAfterModelItemsChanged();
        }
        public void RenameModelItem(string collection, string stepName, string oldItemName, string newItemName)
        {
            ModelItemCollection items = GetModelItemCollection(collection, stepName);
            NamedClass item = GetExistingModelItem(items, collection, oldItemName);
            if (!string.Equals(oldItemName, newItemName, StringComparison.OrdinalIgnoreCase) && items.Get(newItemName) != null)
                throw new CaeException("The item '" + newItemName + "' already exists in the " + collection.Replace('_', ' ') + ".");
            string oldName = item.Name;
            // The name is set on the item before Replace, since Replace keys the item by its own
            // name.
            item.Name = newItemName;
            items.Replace(oldName, item);
            // References are renamed only for materials, surface interactions and amplitudes.
            RenameModelItemReferences(collection, oldName, newItemName);
            UpdateAfterModelItemsChanged();
        }
        public void ModelItemsAction(string collection, string[] stepNames, string[] itemNames, ModelItemsActionEnum action)
        {
            if (action == ModelItemsActionEnum.MergeByMasterSlave)
            {
                // Merging works within one collection, taken with the first step name, or with
                // null when there is none.
                MergeByMasterSlave(GetModelItemCollection(collection, stepNames.FirstOrDefault()), collection, itemNames);
            }
            else if (action == ModelItemsActionEnum.ConvertToMeshParts)
            {
                // Element sets become mesh parts, and the sets are then removed by name.
                _model.Mesh.CreatePartsFromElementSets(itemNames, out BasePart[] modifiedParts, out BasePart[] newParts);
                foreach (string name in itemNames) _model.Mesh.ElementSets.Remove(name);
            }
            else
            {
                // Item names and step names go together by index. Each item is looked up just
                // before its action and throws if missing, so items handled before a failing one
                // stay changed.
                for (int i = 0; i < itemNames.Length; i++)
                {
                    ModelItemCollection items = GetModelItemCollection(collection, stepNames[i]);
                    NamedClass item = GetExistingModelItem(items, collection, itemNames[i]);
                    ModelItemAction(items, collection, stepNames[i], item, action);
                }
            }
            UpdateAfterModelItemsChanged();
        }
        private void ModelItemAction(ModelItemCollection items, string collection, string stepName, NamedClass item,
                                     ModelItemsActionEnum action)
        {
            switch (action)
            {
                case ModelItemsActionEnum.Duplicate:
                    NamedClass copy = item.DeepClone();
                    // The clone gets a free copy name in the same collection.
                    copy.Name = GetModelItemCopyName(items.GetNames(), item.Name);
                    items.Add(copy);
                    UpdateModelItem(copy);
                    break;
                case ModelItemsActionEnum.Remove:
                    items.Remove(item.Name);
                    break;
                case ModelItemsActionEnum.Hide:
                case ModelItemsActionEnum.Show:
                    // Hide and Show share one branch; the flag is true only for Show.
                    item.Visible = action == ModelItemsActionEnum.Show;
                    break;
                case ModelItemsActionEnum.Activate:
                case ModelItemsActionEnum.Deactivate:
                    item.Active = action == ModelItemsActionEnum.Activate;
                    break;
                case ModelItemsActionEnum.Propagate:
                    PropagateStepItem(collection, stepName, item);
                    break;
                case ModelItemsActionEnum.SwapMasterSlave:
                    // Items without master and slave regions are left as they are.
                    if (item is IMasterSlaveMultiRegion masterSlave) SwapMasterSlave(masterSlave);
                    break;
                default:
                    // Any action not listed here throws, including merge and convert, which
                    // ModelItemsAction handles before this point.
                    throw new NotSupportedException(action.ToString());
            }
        }
        public void MoveSteps(string[] stepNames, int targetIndex)
        {
            List<Step> steps = _model.StepCollection.StepsList;
            // Each named step must exist, or an exception is thrown before the list changes.
            Step[] moved = stepNames.Select(name => (Step)GetExistingModelItem(GetModelItemCollection("steps", null),
                                                                                    "steps", name)).ToArray();
            foreach (Step step in moved) steps.Remove(step);
            // The target index counts in the list after the moved steps are taken out and is
            // capped at its end; e.g. moving S1 of S1, S2, S3, S4 to 2 gives S2, S3, S1, S4.
            steps.InsertRange(Math.Min(targetIndex, steps.Count), moved);
            UpdateAfterModelItemsChanged();
        }
        public void ReplaceStepControls(string stepName, StepControls stepControls)
        {
            Step step = (Step)GetExistingModelItem(GetModelItemCollection("steps", null), "steps", stepName);
            step.StepControls = stepControls;
            UpdateAfterModelItemsChanged();
        }
        // The items that follow the mesh are computed from it
        private void UpdateModelItem(NamedClass item)
        {
            // Selection regions are updated even when there is no mesh.
            _model.UpdateSelectionRegions(item);
            FeMesh mesh = _model.Mesh;
            if (mesh == null) return;
            if (item is FeNodeSet nodeSet)
            {
                mesh.UpdateNodeSetCenterOfGravity(nodeSet);
            }
            else if (item is FeSurface surface)
            {
                // A surface from a selection that has no element faces yet takes its creation ids
                // as face ids before the mesh rebuilds it.
                if (surface.CreatedFrom == FeSurfaceCreatedFrom.Selection && surface.ElementFaces.Count == 0 &&
                    surface.CreationIds != null) surface.FaceIds = surface.CreationIds;
                mesh.UpdateSurface(surface);
            }
            else if (item is CoordinateSystem coordinateSystem)
            {
                mesh.UpdateCoordinateSystem(coordinateSystem);
            }
            else if (item is FeReferencePoint referencePoint)
            {
                mesh.UpdateReferencePoint(referencePoint);
            }
        }
        // When the mesh changes, the items computed from it are computed again
        private void UpdateMeshBasedItems()
        {
            FeMesh mesh = _model.Mesh;
            if (mesh == null) return;
            // Every node set, surface, coordinate system and reference point of the mesh is
            // updated again.
            foreach (NamedClass item in mesh.NodeSets.Values.Cast<NamedClass>().Concat(mesh.Surfaces.Values)
                                            .Concat(mesh.CoordinateSystems.Values).Concat(mesh.ReferencePoints.Values))
                UpdateModelItem(item);
        }
        private void UpdateAfterModelItemsChanged()
        {
            _modelChanged = true;
            // Selection regions no longer used by any item are dropped before the validity check.
            _model.RemoveUnusedSelectionRegions();
            CheckAndUpdateModelValidity(true);
        }
        // Copies the item into the steps that follow its step and support it, in place of an item of the same name
        private void PropagateStepItem(string collection, string stepName, NamedClass item)
        {
            List<Step> steps = _model.StepCollection.StepsList;
            // Step names are matched ignoring case.
            int index = steps.FindIndex(step => string.Equals(step.Name, stepName, StringComparison.OrdinalIgnoreCase));
            foreach (Step step in steps.Skip(index + 1))
            {
                // Boundary conditions, loads and defined fields go only into steps that support
                // them; other items go into every following step.
                if (item is BoundaryCondition boundaryCondition && !step.IsBoundaryConditionSupported(boundaryCondition)) continue;
                if (item is Load load && !step.IsLoadSupported(load)) continue;
                if (item is DefinedField definedField && !step.IsDefinedFieldSupported(definedField)) continue;
                ModelItemCollection items = GetModelItemCollection(collection, step.Name);
                // Each step gets its own clone, which replaces an item of the same name.
                if (items.Get(item.Name) != null) items.Replace(item.Name, item.DeepClone());
                else items.Add(item.DeepClone());
            }
        }
        private static void SwapMasterSlave(IMasterSlaveMultiRegion item)
        {
            // The master name, type, creation ids and creation data are held in temporaries, so
            // both sides swap as whole sets.
            string regionName = item.MasterRegionName;
            RegionTypeEnum regionType = item.MasterRegionType;
            int[] creationIds = item.MasterCreationIds;
            Selection creationData = item.MasterCreationData;
            item.MasterRegionName = item.SlaveRegionName;
            item.MasterRegionType = item.SlaveRegionType;
            item.MasterCreationIds = item.SlaveCreationIds;
            item.MasterCreationData = item.SlaveCreationData;
            item.SlaveRegionName = regionName;
            item.SlaveRegionType = regionType;
            item.SlaveCreationIds = creationIds;
            item.SlaveCreationData = creationData;
        }
        // Of the named items of the same kind that share the master and the slave region, the first one is kept
        private void MergeByMasterSlave(ModelItemCollection items, string collection, string[] itemNames)
        {
            NamedClass[] namedItems = itemNames.Select(name => GetExistingModelItem(items, collection, name)).ToArray();
            // Every named item must implement IMasterSlaveMultiRegion or the cast throws. The key
            // joins the type name, the surface interaction of a contact pair, and the master and
            // slave names in upper case, so names that differ only in case match.
            var groups = namedItems.GroupBy(item =>
            {
                IMasterSlaveMultiRegion masterSlave = (IMasterSlaveMultiRegion)item;
                string interaction = item is ContactPair contactPair ? contactPair.SurfaceInteractionName : "";
                return item.GetType().Name + "|" + interaction + "|" + masterSlave.MasterRegionName?.ToUpperInvariant() +
                       "|" + masterSlave.SlaveRegionName?.ToUpperInvariant();
            });
            foreach (var group in groups)
            {
                // Groups keep the order of itemNames, so the first named item of each group
                // survives; e.g. ties T1 and T2 both from S1 to s2 leave T1. Swapped master and
                // slave give a different key and are not merged.
                foreach (NamedClass item in group.Skip(1)) items.Remove(item.Name);
            }
        }
        // The items the target step does not hold already
        private static void CopyStepItems(Step source, Step target)
        {
            CopyMissingItems(source.BoundaryConditions, target.BoundaryConditions);
            CopyMissingItems(source.Loads, target.Loads);
            CopyMissingItems(source.DefinedFields, target.DefinedFields);
            CopyMissingItems(source.FieldOutputs, target.FieldOutputs);
            CopyMissingItems(source.HistoryOutputs, target.HistoryOutputs);
        }
        private static void CopyMissingItems<T>(OrderedDictionary<string, T> source, OrderedDictionary<string, T> target)
        {
            foreach (var entry in source)
            {
                // Keys already in the target win; source values are added as the same objects.
                if (!target.ContainsKey(entry.Key)) target.Add(entry.Key, entry.Value);
            }
        }
        // The items that name a renamed material, surface interaction or amplitude name the new name
        private void RenameModelItemReferences(string collection, string oldName, string newName)
        {
            // Matches the old name ignoring case and leaves all other names unchanged.
            Func<string, string> rename = name => string.Equals(name, oldName, StringComparison.OrdinalIgnoreCase) ? newName : name;
            if (collection == "materials")
            {
                foreach (Section section in _model.Sections.Values)
                {
                    // Only solid and shell sections have their material name renamed here.
                    if (section is SolidSection solidSection) solidSection.MaterialName = rename(solidSection.MaterialName);
                    else if (section is ShellSection shellSection) shellSection.MaterialName = rename(shellSection.MaterialName);
                }
            }
            else if (collection == "surface_interactions")
            {
                foreach (ContactPair contactPair in _model.ContactPairs.Values)
                    contactPair.SurfaceInteractionName = rename(contactPair.SurfaceInteractionName);
            }
            else if (collection == "amplitudes")
            {
                foreach (Step step in _model.StepCollection.StepsList)
                {
                    // Amplitude names are renamed in the boundary conditions and loads of every
                    // step.
                    foreach (BoundaryCondition boundaryCondition in step.BoundaryConditions.Values)
                        boundaryCondition.AmplitudeName = rename(boundaryCondition.AmplitudeName);
                    foreach (Load load in step.Loads.Values) load.AmplitudeName = rename(load.AmplitudeName);
                }
            }
        }
        private static string GetModelItemCopyName(IEnumerable<string> existingNames, string name)
        {
            HashSet<string> names = new HashSet<string>(existingNames, StringComparer.OrdinalIgnoreCase);
            string copyName = name + "-Copy";
            int count = 1;
            while (names.Contains(copyName)) copyName = name + "-Copy" + count++;
            return copyName;
        }

        #endregion  ################################################################################################################

        #region Collections  #######################################################################################################

        private static NamedClass GetExistingModelItem(ModelItemCollection items, string collection, string itemName)
        {
            // A null name counts as missing and throws just like an unknown one.
            NamedClass item = itemName == null ? null : items.Get(itemName);
            if (item == null)
                throw new CaeException("The item '" + itemName + "' does not exist in the " + collection.Replace('_', ' ') + ".");
            return item;
        }
        // The collection of the item as the commands name it; the step name of a step item is found when not given
        private string GetModelItemCollectionName(NamedClass item, ref string stepName)
        {
            if (item is Step) return "steps";
            if (item is EquationParameter) return "parameters";
            // A part counts as a geometry part only when that exact object is in the geometry;
            // other parts fall through to the type-based name.
            if (item is BasePart part && _model.Geometry != null && _model.Geometry.Parts.Values.Contains(part))
                return "geometry_parts";
            // All other items are named by their type through the Python gateway's tree item type
            // names.
            string collection = PrePoMax.Python.ControllerPythonModelGateway.GetTreeItemTypeName(item.GetType());
            if (stepName == null && IsStepCollection(collection))
            {
                foreach (Step step in _model.StepCollection.StepsList)
                {
                    // The item is matched by reference, so only the step holding this very object
                    // matches.
                    if (GetModelItemCollection(collection, step.Name).Get(item.Name) == item)
                    {
                        stepName = step.Name;
                        break;
                    }
                }
            }
            return collection;
        }
        private static bool IsStepCollection(string collection)
        {
            return collection == "boundary_conditions" || collection == "loads" || collection == "defined_fields" ||
                   collection == "field_outputs" || collection == "history_outputs";
        }
        private ModelItemCollection GetModelItemCollection(string collection, string stepName)
        {
            if (IsStepCollection(collection))
            {
                // Per-step collections need an existing step.
                Step step = _model.StepCollection.GetStep(stepName);
                if (step == null) throw new CaeException("The step '" + stepName + "' does not exist.");
                switch (collection)
                {
                    case "boundary_conditions": return ToModelItemCollection(step.BoundaryConditions);
                    case "loads": return ToModelItemCollection(step.Loads);
                    case "defined_fields": return ToModelItemCollection(step.DefinedFields);
                    case "field_outputs": return ToModelItemCollection(step.FieldOutputs);
                    default: return ToModelItemCollection(step.HistoryOutputs);
                }
            }
            switch (collection)
            {
                case "steps": return GetStepItemCollection();
                case "parameters": return ToModelItemCollection(_model.Parameters);
                case "materials": return ToModelItemCollection(_model.Materials);
                case "sections": return ToModelItemCollection(_model.Sections);
                case "material_orientations": return ToModelItemCollection(_model.MaterialOrientations);
                case "constraints": return ToModelItemCollection(_model.Constraints);
                case "surface_interactions": return ToModelItemCollection(_model.SurfaceInteractions);
                case "contact_pairs": return ToModelItemCollection(_model.ContactPairs);
                case "amplitudes": return ToModelItemCollection(_model.Amplitudes);
                case "distributions": return ToModelItemCollection(_model.Distributions);
                case "initial_conditions": return ToModelItemCollection(_model.InitialConditions);
                case "jobs": return ToModelItemCollection(_jobs);
                // Geometry parts and mesh setup items come from the geometry, the other mesh
                // collections from the mesh; GetModelMesh throws when the one asked for is
                // missing.
                case "geometry_parts": return ToModelItemCollection(GetModelMesh(true).Parts);
                case "mesh_setup_items": return ToModelItemCollection(GetModelMesh(true).MeshSetupItems);
                case "parts": return ToModelItemCollection(GetModelMesh(false).Parts);
                case "node_sets": return ToModelItemCollection(GetModelMesh(false).NodeSets);
                case "element_sets": return ToModelItemCollection(GetModelMesh(false).ElementSets);
                case "surfaces": return ToModelItemCollection(GetModelMesh(false).Surfaces);
                case "reference_points": return ToModelItemCollection(GetModelMesh(false).ReferencePoints);
                case "coordinate_systems": return ToModelItemCollection(GetModelMesh(false).CoordinateSystems);
                default: throw new NotSupportedException("The model has no collection named " + collection + ".");
            }
        }
        private FeMesh GetModelMesh(bool geometry)
        {
            FeMesh mesh = geometry ? _model.Geometry : _model.Mesh;
            if (mesh == null) throw new CaeException(geometry ? "The model has no geometry." : "The model has no mesh.");
            return mesh;
        }
        private static ModelItemCollection ToModelItemCollection<T>(OrderedDictionary<string, T> dictionary)
            where T : NamedClass
        {
            // The delegates act on the dictionary itself, so every change reaches the model at
            // once; Replace swaps the old key for the item's current name.
            return new ModelItemCollection()
            {
                GetNames = () => dictionary.Keys,
                Get = name => dictionary.TryGetValue(name, out T item) ? item : null,
                Add = item => dictionary.Add(item.Name, (T)item),
                Replace = (oldName, item) => dictionary.Replace(oldName, item.Name, (T)item),
                Remove = name => dictionary.Remove(name),
                Layout = dictionary
            };
        }
        private ModelItemCollection GetStepItemCollection()
        {
            List<Step> steps = _model.StepCollection.StepsList;
            // Steps are found by name ignoring case; Replace and Remove expect the name to exist,
            // which the callers here check first with GetExistingModelItem or Get.
            Func<string, int> indexOf = name => steps.FindIndex(step => string.Equals(step.Name, name, StringComparison.OrdinalIgnoreCase));
            return new ModelItemCollection()
            {
                GetNames = () => steps.Select(step => step.Name),
                Get = name => _model.StepCollection.GetStep(name),
                Add = item => _model.StepCollection.AddStep((Step)item),
                Replace = (oldName, item) => steps[indexOf(oldName)] = (Step)item,
                Remove = name => steps.RemoveAt(indexOf(name)),
                Layout = null
            };
        }

        #endregion  ################################################################################################################
    }
}
