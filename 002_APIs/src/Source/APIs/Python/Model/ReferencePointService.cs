/*
 * Builds and checks reference points before handing them to the model gateway as command history.
 * Each add starts from a fresh point at the origin and each replace from a deep clone of the
 * existing point under a validated name. Both then fill the point from one of three sources:
 * coordinates, a node selection, or a node set or surface region. Each source setter records its
 * CreatedFrom mode and then calls ClearOtherKinds, so fields of the other sources do not survive.
 * Display values and node ids are applied after the source, and EnsureCommandsAvailable and the
 * gateway call come last, after every argument check has passed.
 */
using System;
using System.Linq;
using CaeGlobals;
using CaeMesh;

namespace APIs.Python.Model {
    /// <summary>Resolves the model reference points and owns the validation all of their methods share.</summary>
    internal class ReferencePointService : RegionService {
        public ReferencePointService(ModelResolver modelResolver, SelectionService selectionService, IPythonModelGateway modelGateway)
            : base(modelResolver, selectionService, modelGateway) { }

        /// <summary>The names of the model reference points.</summary>
        public string[] GetNames() {
            FeMesh mesh = GetMeshOrNull();
            return mesh == null ? new string[0] : mesh.ReferencePoints.Keys.ToArray();
        }

        /// <summary>Returns the named reference point, or null when no reference points exist or none matches.</summary>
        public FeReferencePoint GetReferencePoint(string name) {
            FeMesh mesh = GetMeshOrNull();
            if (mesh != null && name != null) {
                FeReferencePoint referencePoint;
                if (mesh.ReferencePoints.TryGetValue(name, out referencePoint)) return referencePoint;
            }
            return null;
        }

        /// <summary>Returns the named reference point and throws a PythonAPIException when it does not exist.</summary>
        public FeReferencePoint ResolveReferencePoint(string name) {
            FeReferencePoint referencePoint = GetReferencePoint(name);
            if (referencePoint == null) throw new PythonAPIException("The reference point '" + name + "' does not exist.");
            return referencePoint;
        }

        /// <summary>Adds a reference point at coordinates, recording it as command history.</summary>
        /// <remarks>When node_id and rotation_node_id are not given they are assigned to continue the mesh node ids.</remarks>
        public void Add(string name, object coordinates, object nameVisible, object color, object nodeId, object rotationNodeId) {
            // The name is checked first, so a rejected name fails before any coordinates or colors
            // are converted.
            ValidateNewName(name, null);
            FeReferencePoint referencePoint = Build(name, coordinates);
            ApplyDisplayValues(referencePoint, nameVisible, color);
            // Null because nothing is being replaced; the replace methods pass the old name here
            // instead.
            ApplyNodeIds(referencePoint, nodeId, rotationNodeId, null);
            EnsureCommandsAvailable();
            ModelGateway.AddModelReferencePoint(referencePoint);
        }

        /// <summary>Adds a reference point from a selection of nodes, recording it as command history.</summary>
        public void AddFromSelection(string name, string createdFrom, SelectionAPI selection, object nameVisible, object color, object nodeId, object rotationNodeId) {
            ValidateNewName(name, null);
            // The point starts at the origin; ApplySelection sets the mode and the node selection
            // but no coordinates.
            FeReferencePoint referencePoint = CreateReferencePoint(name);
            ApplySelection(referencePoint, createdFrom, selection);
            ApplyDisplayValues(referencePoint, nameVisible, color);
            ApplyNodeIds(referencePoint, nodeId, rotationNodeId, null);
            EnsureCommandsAvailable();
            ModelGateway.AddModelReferencePoint(referencePoint);
        }

        /// <summary>Adds a reference point from a node set or surface, recording it as command history.</summary>
        public void AddFromRegion(string name, string createdFrom, string regionType, string regionName, object nameVisible, object color, object nodeId, object rotationNodeId) {
            ValidateNewName(name, null);
            FeReferencePoint referencePoint = CreateReferencePoint(name);
            ApplyRegion(referencePoint, createdFrom, regionType, regionName);
            ApplyDisplayValues(referencePoint, nameVisible, color);
            ApplyNodeIds(referencePoint, nodeId, rotationNodeId, null);
            EnsureCommandsAvailable();
            ModelGateway.AddModelReferencePoint(referencePoint);
        }

        /// <summary>Replaces a reference point, keeping the arguments that are not given, as command history.</summary>
        public void Replace(string oldName, string name, object coordinates, object nameVisible, object color, object nodeId, object rotationNodeId) {
            // Resolving first throws for an unknown old name, and the point's own Name is then
            // used for the clone and the gateway call.
            oldName = ResolveReferencePoint(oldName).Name;
            FeReferencePoint referencePoint = CloneForReplace(oldName, name);
            // A null coordinates argument keeps the cloned source, whatever its mode; a given one
            // switches the point to Coordinates mode and clears its selection or region data.
            if (coordinates != null) ApplyCoordinates(referencePoint, coordinates);
            ApplyDisplayValues(referencePoint, nameVisible, color);
            ApplyNodeIds(referencePoint, nodeId, rotationNodeId, oldName);
            EnsureCommandsAvailable();
            ModelGateway.ReplaceModelReferencePoint(oldName, referencePoint);
        }

        /// <summary>Replaces a reference point from a selection, keeping the arguments that are not given, as command history.</summary>
        public void ReplaceFromSelection(string oldName, string name, string createdFrom, SelectionAPI selection, object nameVisible, object color, object nodeId, object rotationNodeId) {
            oldName = ResolveReferencePoint(oldName).Name;
            FeReferencePoint referencePoint = CloneForReplace(oldName, name);
            // Without created_from the cloned mode is kept, but a point defined by coordinates has
            // no selection to fall back on and is refused.
            string newCreatedFrom = createdFrom ?? GetKeptCreatedFrom(referencePoint, "created_from");
            // With no selection, the cloned CreationData and CreationIds are reused and rechecked
            // against the chosen mode; for example, switching an OnPoint point to BetweenTwoPoints
            // fails because its kept selection holds one id, not two.
            if (selection == null) ApplyKeptSelection(referencePoint, newCreatedFrom);
            else ApplySelection(referencePoint, newCreatedFrom, selection);
            ApplyDisplayValues(referencePoint, nameVisible, color);
            ApplyNodeIds(referencePoint, nodeId, rotationNodeId, oldName);
            EnsureCommandsAvailable();
            ModelGateway.ReplaceModelReferencePoint(oldName, referencePoint);
        }

        /// <summary>Replaces a reference point from a node set or surface, keeping the arguments that are not given, as command history.</summary>
        public void ReplaceFromRegion(string oldName, string name, string createdFrom, string regionType, string regionName, object nameVisible, object color, object nodeId, object rotationNodeId) {
            oldName = ResolveReferencePoint(oldName).Name;
            FeReferencePoint referencePoint = CloneForReplace(oldName, name);
            string newCreatedFrom = createdFrom ?? GetKeptCreatedFrom(referencePoint, "created_from");
            // Each missing region argument is taken from the clone; GetKeptRegionType and
            // GetKeptRegionName throw when the point has no region source.
            string newRegionType = regionType ?? GetKeptRegionType(referencePoint);
            string newRegionName = regionName ?? GetKeptRegionName(referencePoint);
            ApplyRegion(referencePoint, newCreatedFrom, newRegionType, newRegionName);
            ApplyDisplayValues(referencePoint, nameVisible, color);
            ApplyNodeIds(referencePoint, nodeId, rotationNodeId, oldName);
            EnsureCommandsAvailable();
            ModelGateway.ReplaceModelReferencePoint(oldName, referencePoint);
        }

        /// <summary>Duplicates named reference points as command history.</summary>
        public void Duplicate(string[] names) {
            EnsureCommandsAvailable();
            ModelGateway.DuplicateModelReferencePoints(names);
        }

        /// <summary>Removes named reference points as command history.</summary>
        public void Remove(string[] names) {
            EnsureCommandsAvailable();
            ModelGateway.RemoveModelReferencePoints(names);
        }

        /// <summary>Hides named reference points as command history.</summary>
        public void Hide(string[] names) {
            EnsureCommandsAvailable();
            ModelGateway.HideModelReferencePoints(names);
        }

        /// <summary>Shows named reference points as command history.</summary>
        public void Show(string[] names) {
            EnsureCommandsAvailable();
            ModelGateway.ShowModelReferencePoints(names);
        }

        /// <summary>Renames a reference point as command history.</summary>
        public void Rename(NamedClass item, string newName) {
            // Only the new name is validated here; the gateway's generic RenameModelItem performs
            // the rename.
            ValidateNewName(newName, item.Name);
            EnsureCommandsAvailable();
            ModelGateway.RenameModelItem(item, newName, null);
        }

        private FeReferencePoint Build(string name, object coordinates) {
            FeReferencePoint referencePoint = CreateReferencePoint(name);
            ApplyCoordinates(referencePoint, coordinates);
            return referencePoint;
        }

        private FeReferencePoint CreateReferencePoint(string name) {
            // A 2D model gets the two-coordinate constructor; ApplyCoordinates later reads the
            // point's TwoD flag to refuse a nonzero z.
            return GetIsTwoDimensional() ? new FeReferencePoint(name, 0, 0) : new FeReferencePoint(name, 0, 0, 0);
        }

        /// <summary>Prepares the reference point a replace builds from, keeping every field the new name does not touch, under
        /// an accepted name.</summary>
        private FeReferencePoint CloneForReplace(string oldName, string name) {
            // Works on the DeepClone result rather than the stored point, which is left for the
            // gateway's replace call.
            FeReferencePoint source = ResolveReferencePoint(oldName);
            string newName = name ?? source.Name;
            // The current name is passed as the one being replaced, as Rename does, while adds
            // pass null.
            ValidateNewName(newName, source.Name);
            FeReferencePoint referencePoint = source.DeepClone();
            referencePoint.Name = newName;
            return referencePoint;
        }

        private static void ApplyDisplayValues(FeReferencePoint referencePoint, object nameVisible, object color) {
            // Only given values overwrite; null keeps the new point's default or, on replace, the
            // clone's value.
            if (nameVisible != null) referencePoint.NameVisible = PythonValueConverter.ToBool(nameVisible, "name_visible");
            if (color != null) referencePoint.Color = PythonColorConverter.ToColor(color, "color");
        }

        /// <summary>Applies the given node ids and refuses ids an existing model item already uses.</summary>
        private void ApplyNodeIds(FeReferencePoint referencePoint, object nodeId, object rotationNodeId, string referencePointToReplaceName) {
            FeMesh mesh = GetMeshOrNull();
            // Without a mesh, no ids are assigned or checked, and the point keeps whatever ids it
            // already has.
            if (mesh == null) return;
            // A missing argument falls back to the id the point already carries, which on replace
            // is the cloned one.
            int refNodeId = nodeId == null ? referencePoint.RefNodeId : PythonValueConverter.ToInt(nodeId, "node_id");
            int rotNodeId = rotationNodeId == null ? referencePoint.RotNodeId : PythonValueConverter.ToInt(rotationNodeId, "rotation_node_id");
            // Only a point without node ids gets automatic ones. Each missing id continues past
            // the largest of the mesh's node ids (reference points included) and the two ids in
            // hand. With a mesh maximum of 100, no ids given and defaults not above 100, node_id
            // becomes 101 and rotation_node_id 102. With node_id=150 and no rotation_node_id, the
            // rotation node becomes 151.
            if (!referencePoint.HasNodeIds) {
                int nextId = Math.Max(mesh.GetMaxNodeIdWithReferencePoints(), Math.Max(refNodeId, rotNodeId)) + 1;
                if (nodeId == null) refNodeId = nextId++;
                if (rotationNodeId == null) rotNodeId = nextId;
            }
            // These checks run after auto-assignment, so they catch explicit values such as
            // node_id=5 with rotation_node_id=5, as well as ids kept from a clone.
            if (refNodeId <= 0) throw new PythonAPIException("The argument 'node_id' must be positive.");
            if (rotNodeId <= 0) throw new PythonAPIException("The argument 'rotation_node_id' must be positive.");
            if (refNodeId == rotNodeId) throw new PythonAPIException("The arguments 'node_id' and 'rotation_node_id' must differ.");
            // The ids are written to the point before the mesh check, because
            // CheckReferencePointNodeIds receives the point itself together with the name of the
            // point being replaced, which is null for adds.
            referencePoint.RefNodeId = refNodeId;
            referencePoint.RotNodeId = rotNodeId;
            try {
                mesh.CheckReferencePointNodeIds(referencePoint, referencePointToReplaceName);
            }
            catch (CaeException ex) {
                // Rewraps the mesh's CaeException with the same message, so Python callers see one
                // exception type.
                throw new PythonAPIException(ex.Message);
            }
        }

        private static void ApplyCoordinates(FeReferencePoint referencePoint, object coordinates) {
            // Three values are required even in 2D, where the third must evaluate to zero: [1, 2,
            // 0] is accepted and [1, 2, 0.5] is refused.
            EquationString[] equations = PythonValueConverter.ToEquationArray(coordinates, "coordinates", 3);
            //a 2D reference point stores no third coordinate
            if (referencePoint.TwoD && PythonModelArgumentCheck.Evaluate(referencePoint.Z, equations[2], "coordinates") != 0) {
                throw new PythonAPIException("The z value of the argument 'coordinates' must be zero in a 2D model, which has " +
                    "no out of plane direction.");
            }
            // The mode is set before ClearOtherKinds, which reads it to decide which source fields
            // to drop.
            referencePoint.CreatedFrom = FeReferencePointCreatedFrom.Coordinates;
            // Values are written only after the 2D check has passed, so a refused z also leaves X
            // and Y unchanged.
            PythonModelArgumentCheck.SetEquations(new[] { referencePoint.X, referencePoint.Y, referencePoint.Z }, equations, "coordinates");
            ClearOtherKinds(referencePoint);
        }

        private void ApplySelection(FeReferencePoint referencePoint, string createdFrom, SelectionAPI selection) {
            // The allowed created_from names come from PythonEnumVocabulary for
            // add_from_selection, and the explicit mode check below still refuses any other enum
            // value.
            string[] validValues = PythonEnumVocabulary.GetNarrowedValues(null, "add_from_selection", "created_from");
            FeReferencePointCreatedFrom mode = PythonValueConverter.ToEnum<FeReferencePointCreatedFrom>(createdFrom, "created_from", validValues);
            if (mode != FeReferencePointCreatedFrom.OnPoint && mode != FeReferencePointCreatedFrom.BetweenTwoPoints &&
                mode != FeReferencePointCreatedFrom.CircleCenter) {
                throw new PythonAPIException("The argument 'created_from' must be OnPoint, BetweenTwoPoints or CircleCenter when " +
                    "a selection is given.");
            }
            // The compiled node ids must match the mode in count: OnPoint 1, BetweenTwoPoints 2,
            // CircleCenter 3, so a circle center built from two nodes throws.
            SelectionCompilation compilation = CompileModelSelection(selection, "nodes");
            int expectedCount = mode == FeReferencePointCreatedFrom.BetweenTwoPoints ? 2 :
                (mode == FeReferencePointCreatedFrom.OnPoint ? 1 : 3);
            if (compilation.Ids.Length != expectedCount) {
                throw new PythonAPIException("The mode " + mode + " needs exactly " + expectedCount + " selected points, but " +
                    compilation.Ids.Length + " were given.");
            }
            referencePoint.CreatedFrom = mode;
            // The compiled Selection and its ids are stored together, so ApplyKeptSelection can
            // reuse and recount them on a later replace.
            referencePoint.CreationData = compilation.Selection;
            referencePoint.CreationIds = compilation.Ids;
            ClearOtherKinds(referencePoint);
        }

        private void ApplyRegion(FeReferencePoint referencePoint, string createdFrom, string regionType, string regionName) {
            string[] createdFromValues = PythonEnumVocabulary.GetNarrowedValues(null, "add_from_region", "created_from");
            FeReferencePointCreatedFrom mode = PythonValueConverter.ToEnum<FeReferencePointCreatedFrom>(createdFrom, "created_from", createdFromValues);
            if (mode != FeReferencePointCreatedFrom.CenterOfGravity && mode != FeReferencePointCreatedFrom.BoundingBoxCenter) {
                throw new PythonAPIException("The argument 'created_from' must be CenterOfGravity or BoundingBoxCenter when a region is given.");
            }
            string[] regionTypeValues = PythonEnumVocabulary.GetNarrowedValues(null, "add_from_region", "region_type");
            RegionTypeEnum region = PythonValueConverter.ToEnum<RegionTypeEnum>(regionType, "region_type", regionTypeValues);
            if (region != RegionTypeEnum.NodeSetName && region != RegionTypeEnum.SurfaceName) {
                throw new PythonAPIException("The argument 'region_type' must be NodeSetName or SurfaceName.");
            }
            // Null, empty or whitespace-only names are refused before any lookup.
            if (regionName == null || regionName.Trim().Length == 0) throw new PythonAPIException("The argument 'region_name' must not be empty.");
            // Can return a spelling other than regionName: the one the mesh or the point stores,
            // which is the name the point then keeps.
            string storedName = GetStoredRegionName(region, regionName, referencePoint);
            referencePoint.CreatedFrom = mode;
            referencePoint.RegionType = region;
            referencePoint.RegionName = storedName;
            ClearOtherKinds(referencePoint);
        }

        /// <summary>The kept created from mode, checked not to be coordinates.</summary>
        private static string GetKeptCreatedFrom(FeReferencePoint referencePoint, string argumentName) {
            // Only Coordinates is refused here; a region mode is returned as well and is then
            // rejected by the mode checks of the selection setters.
            if (referencePoint.CreatedFrom == FeReferencePointCreatedFrom.Coordinates) {
                throw new PythonAPIException("The argument '" + argumentName + "' must be given, because the reference point " +
                    "is defined by coordinates.");
            }
            return referencePoint.CreatedFrom.ToString();
        }

        /// <summary>The kept region type, checked to be a region source.</summary>
        private static string GetKeptRegionType(FeReferencePoint referencePoint) {
            // A region mode with a null RegionName counts as having no region, since
            // ClearOtherKinds nulls it for every other mode.
            if (!IsRegionKind(referencePoint.CreatedFrom) || referencePoint.RegionName == null) {
                throw new PythonAPIException("The argument 'region_type' must be given, because the reference point is not " +
                    "defined by a region.");
            }
            return referencePoint.RegionType.ToString();
        }

        /// <summary>The kept region name, checked to be a region source.</summary>
        private static string GetKeptRegionName(FeReferencePoint referencePoint) {
            if (!IsRegionKind(referencePoint.CreatedFrom) || referencePoint.RegionName == null) {
                throw new PythonAPIException("The argument 'region_name' must be given, because the reference point is not " +
                    "defined by a region.");
            }
            return referencePoint.RegionName;
        }

        /// <summary>Keeps the selection of a selection source reference point under a given mode.</summary>
        private static void ApplyKeptSelection(FeReferencePoint referencePoint, string createdFrom) {
            string[] validValues = PythonEnumVocabulary.GetNarrowedValues(null, "add_from_selection", "created_from");
            FeReferencePointCreatedFrom mode = PythonValueConverter.ToEnum<FeReferencePointCreatedFrom>(createdFrom, "created_from", validValues);
            if (mode != FeReferencePointCreatedFrom.OnPoint && mode != FeReferencePointCreatedFrom.BetweenTwoPoints &&
                mode != FeReferencePointCreatedFrom.CircleCenter) {
                throw new PythonAPIException("The argument 'created_from' must be OnPoint, BetweenTwoPoints or CircleCenter when " +
                    "a selection is kept.");
            }
            // The kept data is read from the clone, and the IsSelectionKind test below uses the
            // clone's old mode, not the requested one.
            Selection selection = referencePoint.CreationData;
            int[] ids = referencePoint.CreationIds;
            if (!IsSelectionKind(referencePoint.CreatedFrom) || selection == null || ids == null || ids.Length == 0) {
                throw new PythonAPIException("The argument 'selection' must be given, because the reference point is not " +
                    "defined by a selection.");
            }
            // The kept ids are recounted against the new mode with the same counts that
            // ApplySelection uses for fresh ones.
            int expectedCount = mode == FeReferencePointCreatedFrom.BetweenTwoPoints ? 2 :
                (mode == FeReferencePointCreatedFrom.OnPoint ? 1 : 3);
            if (ids.Length != expectedCount) {
                throw new PythonAPIException("The mode " + mode + " needs exactly " + expectedCount + " selected points, but the kept " +
                    "selection has " + ids.Length + ".");
            }
            // CreationData and CreationIds are reassigned unchanged; ClearOtherKinds then drops
            // any region data.
            referencePoint.CreatedFrom = mode;
            referencePoint.CreationData = selection;
            referencePoint.CreationIds = ids;
            ClearOtherKinds(referencePoint);
        }

        /// <summary>Clears the source fields of the modes that are not the kept one.</summary>
        private static void ClearOtherKinds(FeReferencePoint referencePoint) {
            // Selection and region fields are cleared independently, so Coordinates mode clears
            // both.
            if (!IsSelectionKind(referencePoint.CreatedFrom)) {
                referencePoint.CreationData = null;
                referencePoint.CreationIds = null;
            }
            if (!IsRegionKind(referencePoint.CreatedFrom)) {
                referencePoint.RegionName = null;
                // NodeSetName is the reset value, so a point without a region still reads
                // NodeSetName, and only RegionName shows whether a region is set.
                referencePoint.RegionType = RegionTypeEnum.NodeSetName;
            }
        }

        private static bool IsSelectionKind(FeReferencePointCreatedFrom mode) {
            return mode == FeReferencePointCreatedFrom.OnPoint || mode == FeReferencePointCreatedFrom.BetweenTwoPoints ||
                mode == FeReferencePointCreatedFrom.CircleCenter;
        }

        private static bool IsRegionKind(FeReferencePointCreatedFrom mode) {
            return mode == FeReferencePointCreatedFrom.CenterOfGravity || mode == FeReferencePointCreatedFrom.BoundingBoxCenter;
        }

        /// <summary>Returns the stored name of a node set or surface, refusing one internal to the model.</summary>
        private string GetStoredRegionName(RegionTypeEnum region, string regionName, FeReferencePoint referencePoint) {
            FeMesh mesh = GetMeshOrNull();
            NamedClass item = null;
            if (mesh != null) {
                if (region == RegionTypeEnum.NodeSetName) {
                    FeNodeSet nodeSet;
                    // A region type other than these two finds nothing, but ApplyRegion has
                    // already refused such types.
                    if (mesh.NodeSets.TryGetValue(regionName, out nodeSet)) item = nodeSet;
                }
                else {
                    FeSurface surface;
                    if (region == RegionTypeEnum.SurfaceName && mesh.Surfaces.TryGetValue(regionName, out surface)) item = surface;
                }
            }
            //a region the reference point already refers to keeps its stored name
            if (item == null && IsRegionKind(referencePoint.CreatedFrom) && referencePoint.RegionType == region &&
                PythonNameComparer.AreSame(regionName, referencePoint.RegionName)) {
                // So a replace that keeps its region still succeeds when that node set or surface
                // is not found in the mesh under that name, for example ReplaceFromRegion called
                // without region_name.
                return referencePoint.RegionName;
            }
            if (item == null) {
                throw new PythonAPIException("The " + region + " '" + regionName + "' does not exist.");
            }
            // A found item must not be internal to the model, and the refusal names region_name as
            // the offending argument.
            RefuseInternalArgument(item, region == RegionTypeEnum.NodeSetName ? "node set" : "surface", "region_name");
            // Returns the item's own Name rather than the argument as typed.
            return item.Name;
        }
    }
}
