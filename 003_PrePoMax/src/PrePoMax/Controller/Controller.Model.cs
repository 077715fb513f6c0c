/*
 * Keeps the model's validity flags and its tree groups in step with edits.
 * CheckAndUpdateModelValidity sets the Valid flag on mesh setup items, node sets, element sets and
 * surfaces, then on the model's region items, and rebuilds the tree. The tree-group helpers read a
 * layout snapshot of an ordered dictionary to find groups by id or by name, create missing groups,
 * and find the group that holds the last of some items. Group placement of new items is done in
 * two calls: capture the existing names before items are added, then move every name that was not
 * captured into the group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CaeGlobals;
using CaeMesh;
using CaeModel;

namespace PrePoMax
{
    public partial class Controller
    {
        #region Update  ############################################################################################################

        public void FeModelUpdate(UpdateType updateType)
        {
            // This check runs before the form test, so the flags are updated even without a form;
            // here an empty selection counts as invalid.
            if (updateType.HasFlag(UpdateType.Check)) CheckAndUpdateModelValidity(false);
            if (_form == null) return;
            if (updateType.HasFlag(UpdateType.ResetCamera)) _form.SetZoomToFit(false);
            // One results redraw serves both the model drawing and the symbol redraw.
            if (updateType.HasFlag(UpdateType.DrawModel) || updateType.HasFlag(UpdateType.RedrawSymbols))
                _form.RedrawResults();
        }
        private void UpdateAfterPartsChanged()
        {
            _modelChanged = true;
            UpdateMeshBasedItems();
            _form?.RegenerateTree();
        }
        // The items that are defined on the geometry follow the geometry: they are checked again
        private void UpdateGeometryBasedItems(bool checkMeshJob, bool checkMeshItems)
        {
            // Unlike the check in FeModelUpdate, empty selections count as valid here.
            if (checkMeshItems) CheckAndUpdateModelValidity(true);
            _form?.RegenerateTree();
        }
        // The mesh setup items are valid while the parts they are defined on exist; the sets of the mesh are valid
        // while their nodes and elements exist, the model items while the regions they name exist and are valid
        public void CheckAndUpdateModelValidity(bool emptySelectionsAreOK)
        {
            _model.UpdateNCalcParameters();
            //
            HashSet<int> geometryPartIds = new HashSet<int>(_model.Geometry == null ? new int[0] :
                                                            _model.Geometry.Parts.Values.Select(part => part.PartId));
            if (_model.Geometry != null)
            {
                foreach (MeshSetupItem item in _model.Geometry.MeshSetupItems.Values)
                {
                    // Only the part id, index 2 of the decoded geometry id, is checked; e.g. ids
                    // on parts 3 and 7 against geometry part ids {3, 5} make the item invalid, a
                    // null array is always invalid, and an empty array is valid only when
                    // emptySelectionsAreOK.
                    item.Valid = item.CreationIds != null &&
                                 (item.CreationIds.Length > 0 || emptySelectionsAreOK) &&
                                 item.CreationIds.All(id => geometryPartIds.Contains(FeMesh.GetItemTypePartIdsFromGeometryId(id)[2]));
                }
            }
            FeMesh mesh = _model.Mesh;
            if (mesh != null)
            {
                foreach (FeNodeSet nodeSet in mesh.NodeSets.Values)
                    nodeSet.Valid = AreLabelsValid(nodeSet.Labels, mesh.Nodes.ContainsKey, emptySelectionsAreOK);
                // Element sets created from parts hold part ids as labels, so they are checked
                // against these ids rather than against element labels.
                HashSet<int> partIds = new HashSet<int>(mesh.Parts.Values.Select(part => part.PartId));
                foreach (FeElementSet elementSet in mesh.ElementSets.Values)
                    elementSet.Valid = AreLabelsValid(elementSet.Labels, elementSet.CreatedFromParts ? (Func<int, bool>)partIds.Contains :
                                                      mesh.Elements.ContainsKey, emptySelectionsAreOK);
                // A surface is valid while the faces of its selection exist, one made from sets while they are valid
                foreach (FeSurface surface in mesh.Surfaces.Values)
                {
                    // A surface made from a node set takes that set's flag, and a null set name is
                    // looked up as an empty key; otherwise surfaces with element faces need every
                    // named element set to exist and be valid; the rest map their face ids to
                    // element ids and check that those elements exist.
                    if (surface.CreatedFrom == FeSurfaceCreatedFrom.NodeSet)
                        surface.Valid = mesh.NodeSets.TryGetValue(surface.CreatedFromNodeSetName ?? "", out FeNodeSet nodeSet) && nodeSet.Valid;
                    else if (surface.ElementFaces.Count > 0)
                        surface.Valid = surface.ElementFaces.Values.All(name => mesh.ElementSets.TryGetValue(name, out FeElementSet elementSet) &&
                                                                                elementSet.Valid);
                    else surface.Valid = AreLabelsValid(surface.FaceIds?.Select(FeSurface.GetElementIdFromFaceId).ToArray(),
                                                        mesh.Elements.ContainsKey, emptySelectionsAreOK);
                }
            }
            // Runs after the sets and surfaces have their new flags.
            _model.UpdateRegionItemsValidity();
            _form?.RegenerateTree();
        }
        private static bool AreLabelsValid(int[] labels, Func<int, bool> exists, bool emptySelectionsAreOK)
        {
            // A null or empty label array gives the flag itself; e.g. no labels with
            // emptySelectionsAreOK false is invalid.
            if (labels == null || labels.Length == 0) return emptySelectionsAreOK;
            return labels.All(exists);
        }

        #endregion  ################################################################################################################

        #region Parts  #############################################################################################################

        private GeometryPart GetGeometryPart(string partName)
        {
            BasePart part;
            // A part of another BasePart type also gives null through the as cast.
            if (_model.Geometry != null && _model.Geometry.Parts.TryGetValue(partName, out part)) return part as GeometryPart;
            return null;
        }
        // The id of a sub part of a split compound part: the id of its first cell
        private int GetSplitSubPartId(CompoundGeometryPart compoundPart, string subPartName)
        {
            string cellName = compoundPart.GetCellNames(subPartName).FirstOrDefault();
            GeometryPart cell = cellName == null ? null : GetGeometryPart(cellName);
            // Gives -1 when the sub part has no cells or its first cell is not a geometry part.
            return cell == null ? -1 : cell.PartId;
        }

        #endregion  ################################################################################################################

        #region Tree groups  #######################################################################################################

        // The group of the model parts with the id, created under the parent group when it does not exist; a group
        // without an id is found by its name
        private Guid? EnsureModelPartGroup(Guid groupId, string groupName, Guid? parentGroupId)
        {
            // The snapshot is used only for lookups; groups are created through the Parts
            // dictionary.
            OrderedDictionaryItemLayout<string> layout = _model.Mesh.Parts.GetItemLayoutSnapshot();
            if (groupId != Guid.Empty)
            {
                // A group with this id is created only when it is missing anywhere in the tree, so
                // repeated calls add no duplicates; the name and parent are used only on creation.
                if (GetOrderedDictionaryGroupNode(layout.Nodes, groupId) == null)
                    _model.Mesh.Parts.CreateGroup(groupId, groupName, parentGroupId, -1);
                return groupId;
            }
            // Without an id, the group is searched only among the parent's children, or at the top
            // level for a null parent; an unknown parent id gives no siblings and leads to
            // creation.
            IList<OrderedDictionaryItemNode<string>> siblings = parentGroupId == null ? layout.Nodes :
                GetOrderedDictionaryGroupNode(layout.Nodes, parentGroupId.Value)?.Children;
            // Names match ignoring case and the first match in layout order wins.
            OrderedDictionaryItemNode<string> group = siblings?.FirstOrDefault(node => node.IsGroup &&
                string.Equals(node.Name, groupName, StringComparison.OrdinalIgnoreCase));
            if (group != null) return group.Id;
            return _model.Mesh.Parts.CreateGroup(groupName, parentGroupId, -1);
        }
        private static OrderedDictionaryItemNode<string> GetOrderedDictionaryGroupNode(
            IEnumerable<OrderedDictionaryItemNode<string>> nodes, Guid groupId)
        {
            foreach (var node in nodes)
            {
                // Item nodes are skipped; the search is depth first, so the first match in layout
                // order is returned.
                if (!node.IsGroup) continue;
                if (node.Id == groupId) return node;
                var found = GetOrderedDictionaryGroupNode(node.Children, groupId);
                if (found != null) return found;
            }
            return null;
        }
        // Moves the items to the end of the group, or of the top level for null
        private static void MoveOrderedDictionaryItemsToGroup(IOrderedDictionaryItemLayout<string> dictionary,
                                                              IEnumerable<string> itemNames, Guid? groupId)
        {
            // Names the dictionary does not hold are dropped, and nothing is moved when none
            // remain.
            string[] names = itemNames.Where(dictionary.ContainsKey).ToArray();
            if (names.Length > 0) dictionary.MoveItems(names, groupId, -1);
        }
        private static void MoveOrderedDictionaryItemsToParent(IOrderedDictionaryItemLayout<string> dictionary,
                                                               IEnumerable<string> itemNames, Guid? parentGroupId)
        {
            MoveOrderedDictionaryItemsToGroup(dictionary, itemNames, parentGroupId);
        }
        // The group of the last of the items in the layout; null when it is at the top level
        private static Guid? GetLastOrderedDictionaryItemParentGroupId(IOrderedDictionaryItemLayout<string> dictionary,
                                                                       IEnumerable<string> itemNames)
        {
            Guid? parentGroupId = null;
            // The set uses the dictionary's comparer, so membership matches the dictionary's key
            // equality.
            HashSet<string> names = new HashSet<string>(itemNames, dictionary.Comparer);
            // Every matching item overwrites the result, so the last in layout order wins; e.g.
            // item A in group G1 followed by item B at the top level gives null.
            FindLastItemParent(dictionary.GetItemLayoutSnapshot().Nodes, null, names, ref parentGroupId);
            return parentGroupId;
        }
        private static void FindLastItemParent(IEnumerable<OrderedDictionaryItemNode<string>> nodes, Guid? groupId,
                                               HashSet<string> names, ref Guid? parentGroupId)
        {
            foreach (var node in nodes)
            {
                // Children are searched with their group's id as the group, so a match records its
                // nearest enclosing group.
                if (node.IsItem) { if (names.Contains(node.Key)) parentGroupId = groupId; }
                else FindLastItemParent(node.Children, node.Id, names, ref parentGroupId);
            }
        }
        // The names the dictionary holds before items are added; the added ones are then moved into the group
        private static HashSet<string> CaptureOrderedDictionaryItemNamesForGroupPlacement(
            IOrderedDictionaryItemLayout<string> dictionary, Guid? groupId)
        {
            // A copy of the keys is taken, so items added later are not in it.
            return new HashSet<string>(dictionary.Keys, dictionary.Comparer);
        }
        private static void MoveAddedOrderedDictionaryItemsToGroup(IOrderedDictionaryItemLayout<string> dictionary,
                                                                   HashSet<string> reservedNames, Guid? groupId)
        {
            // With a null group, the added items stay where they were added.
            if (groupId == null) return;
            // Every key that was not captured counts as added; e.g. captured {A, B} and keys {A,
            // B, C} move only C.
            MoveOrderedDictionaryItemsToGroup(dictionary, dictionary.Keys.Where(name => !reservedNames.Contains(name)).ToArray(),
                                              groupId);
        }

        #endregion  ################################################################################################################
    }
}
