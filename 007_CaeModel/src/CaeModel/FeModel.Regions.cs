/*
 * Turns the selections of model items into named regions of the mesh and keeps those regions and
 * the items in step with each other. UpdateSelectionRegions builds an internal node set, element
 * set or surface from each selection's ids. It stores that region in the mesh dictionaries under a
 * prefixed name, which the item then holds. RemoveUnusedSelectionRegions later scans the same
 * items from GetRegionItems and deletes prefixed regions that no item names.
 * UpdateRegionItemsValidity marks each item by whether its named regions exist and are valid, so
 * it should follow the region updates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CaeGlobals;
using CaeMesh;

namespace CaeModel
{
    public partial class FeModel
    {
        // Methods                                                                                                                  
        /// <summary>
        /// The model items applied to regions: the sections, orientations, constraints, initial conditions, contact pairs
        /// and the items of the steps.
        /// </summary>
        public IEnumerable<NamedClass> GetRegionItems()
        {
            // The sequence is deferred, so the dictionaries of sections, orientations, constraints
            // and the rest are read when it is enumerated, not when it is returned.
            IEnumerable<NamedClass> items = _sections.Values.Cast<NamedClass>().Concat(_materialOrientations.Values)
                .Concat(_constraints.Values).Concat(_initialConditions.Values).Concat(_contactPairs.Values);
            // The step list is read now, and each step's items are appended in step order after
            // the model-level items.
            foreach (Step step in _stepCollection.StepsList)
            {
                items = items.Concat(step.BoundaryConditions.Values).Concat(step.Loads.Values).Concat(step.DefinedFields.Values)
                             .Concat(step.FieldOutputs.Values).Concat(step.HistoryOutputs.Values);
            }
            return items;
        }
        /// <summary>
        /// Makes the regions of an item given a selection: an internal node set, element set or surface of the selected
        /// ids, which the item's region then names. A geometry selection gives the nodes of the geometry. A reference
        /// point keeps its selection.
        /// </summary>
        public void UpdateSelectionRegions(NamedClass item)
        {
            // With no mesh there is nowhere to store a region, so the item's names are left
            // unchanged.
            if (_mesh == null || item is FeReferencePoint) return;
            // The two sides are handled independently: only a side whose type is Selection gets an
            // internal region, and the other side keeps the region it names.
            if (item is IMasterSlaveMultiRegion masterSlave)
            {
                if (masterSlave.MasterRegionType == RegionTypeEnum.Selection)
                    masterSlave.MasterRegionName = GetSelectionRegionName(item.Name, masterSlave.MasterRegionName,
                                                                          masterSlave.MasterCreationIds,
                                                                          masterSlave.MasterCreationData);
                if (masterSlave.SlaveRegionType == RegionTypeEnum.Selection)
                    masterSlave.SlaveRegionName = GetSelectionRegionName(item.Name, masterSlave.SlaveRegionName,
                                                                         masterSlave.SlaveCreationIds,
                                                                         masterSlave.SlaveCreationData);
            }
            else if (item is IMultiRegion region && region.RegionType == RegionTypeEnum.Selection)
            {
                // A region type other than Selection names an existing set, so its name is kept as
                // given.
                region.RegionName = GetSelectionRegionName(item.Name, region.RegionName, region.CreationIds,
                                                           region.CreationData);
            }
        }
        private string GetSelectionRegionName(string itemName, string regionName, int[] ids, Selection creationData)
        {
            // With no ids there is nothing to build, and the current name, possibly null, is
            // returned as it is.
            if (ids == null) return regionName;
            // The item keeps its internal region, made again from the ids
            if (regionName == null || !regionName.StartsWith(CaeMesh.Globals.InternalSelectionName))
            {
                int count = 1;
                // The counter rises until the candidate is free in node sets, element sets and
                // surfaces. For item Load1, if the candidate with 1 before _Load1 is taken, the
                // candidate with 2 is tried next.
                do regionName = CaeMesh.Globals.InternalSelectionName + count++ + "_" + itemName;
                while (_mesh.NodeSets.ContainsKey(regionName) || _mesh.ElementSets.ContainsKey(regionName) ||
                       _mesh.Surfaces.ContainsKey(regionName));
            }
            // The name may still hold the region of an earlier selection, possibly of another
            // kind. Clearing it from all three dictionaries lets the Add below succeed and lets a
            // selection change kind.
            RemoveRegion(regionName);
            //
            NamedClass internalRegion;
            // Without creation data the ids are read as node ids.
            vtkSelectItem selectItem = creationData == null ? vtkSelectItem.Node : creationData.SelectItem;
            if (selectItem == vtkSelectItem.Element || selectItem == vtkSelectItem.Part)
            {
                // The ids are copied, and the third argument records whether they came from a part
                // selection.
                FeElementSet elementSet = new FeElementSet(regionName, ids.ToArray(), selectItem == vtkSelectItem.Part);
                _mesh.ElementSets.Add(regionName, elementSet);
                internalRegion = elementSet;
            }
            else if (selectItem == vtkSelectItem.Surface)
            {
                FeSurface surface = new FeSurface(regionName, ids.ToArray(), creationData);
                // The face ids come from the same selection ids, and UpdateSurface is called
                // before the surface is stored.
                surface.FaceIds = ids.ToArray();
                _mesh.UpdateSurface(surface);
                _mesh.Surfaces.Add(regionName, surface);
                internalRegion = surface;
            }
            else
            {
                // Geometry ids are converted to the mesh node ids they cover, and any other kind,
                // including Node, is taken as node ids directly.
                int[] nodeIds = selectItem == vtkSelectItem.Geometry ?
                                _mesh.GetIdsFromGeometryIds(ids, vtkSelectItem.Node, false) : ids.ToArray();
                FeNodeSet nodeSet = new FeNodeSet(regionName, nodeIds);
                _mesh.UpdateNodeSetCenterOfGravity(nodeSet);
                _mesh.NodeSets.Add(regionName, nodeSet);
                internalRegion = nodeSet;
            }
            // Set on the stored object, so the region in the mesh dictionary carries the internal
            // flag.
            internalRegion.Internal = true;
            return regionName;
        }
        private void RemoveRegion(string regionName)
        {
            _mesh.NodeSets.Remove(regionName);
            _mesh.ElementSets.Remove(regionName);
            _mesh.Surfaces.Remove(regionName);
        }
        /// <summary>
        /// Removes the internal regions made from selections that no item names any more.
        /// </summary>
        public void RemoveUnusedSelectionRegions()
        {
            if (_mesh == null) return;
            HashSet<string> used = new HashSet<string>();
            foreach (NamedClass item in GetRegionItems())
            {
                if (item is IMasterSlaveMultiRegion masterSlave)
                {
                    used.Add(masterSlave.MasterRegionName ?? "");
                    used.Add(masterSlave.SlaveRegionName ?? "");
                }
                else if (item is IMultiRegion region) used.Add(region.RegionName ?? "");
            }
            // The keys are copied into an array first, because RemoveRegion changes these
            // dictionaries inside the loop.
            string[] names = _mesh.NodeSets.Keys.Concat(_mesh.ElementSets.Keys).Concat(_mesh.Surfaces.Keys).ToArray();
            foreach (string name in names)
            {
                // Only names starting with the internal prefix are removed, so sets named by the
                // user stay even when no item names them.
                if (name.StartsWith(CaeMesh.Globals.InternalSelectionName) && !used.Contains(name)) RemoveRegion(name);
            }
        }
        /// <summary>
        /// An item is valid while each region it names exists and is valid.
        /// </summary>
        public void UpdateRegionItemsValidity()
        {
            // Items implementing neither region interface keep their Valid flag unchanged.
            foreach (NamedClass item in GetRegionItems())
            {
                if (item is IMasterSlaveMultiRegion masterSlave)
                    item.Valid = IsRegionValid(masterSlave.MasterRegionType, masterSlave.MasterRegionName) &&
                                 IsRegionValid(masterSlave.SlaveRegionType, masterSlave.SlaveRegionName);
                else if (item is IMultiRegion region) item.Valid = IsRegionValid(region.RegionType, region.RegionName);
            }
        }
        private bool IsRegionValid(RegionTypeEnum regionType, string regionName)
        {
            // Region types outside this list name no mesh region and count as valid.
            if (!(regionType == RegionTypeEnum.Selection || regionType == RegionTypeEnum.NodeSetName ||
                  regionType == RegionTypeEnum.ElementSetName || regionType == RegionTypeEnum.SurfaceName ||
                  regionType == RegionTypeEnum.ReferencePointName || regionType == RegionTypeEnum.PartName ||
                  regionType == RegionTypeEnum.MassSection)) return true;
            if (regionName == null) return false;
            // A mass section region is checked against the sections, so it is decided before the
            // mesh is needed.
            if (regionType == RegionTypeEnum.MassSection) return _sections.ContainsKey(regionName);
            if (_mesh == null) return false;
            //
            NamedClass region = null;
            // A Selection name is looked up in node sets, then element sets, then surfaces,
            // matching any kind GetSelectionRegionName may have made.
            if ((regionType == RegionTypeEnum.NodeSetName || regionType == RegionTypeEnum.Selection) &&
                _mesh.NodeSets.TryGetValue(regionName, out FeNodeSet nodeSet)) region = nodeSet;
            else if ((regionType == RegionTypeEnum.ElementSetName || regionType == RegionTypeEnum.Selection) &&
                     _mesh.ElementSets.TryGetValue(regionName, out FeElementSet elementSet)) region = elementSet;
            else if ((regionType == RegionTypeEnum.SurfaceName || regionType == RegionTypeEnum.Selection) &&
                     _mesh.Surfaces.TryGetValue(regionName, out FeSurface surface)) region = surface;
            else if (regionType == RegionTypeEnum.ReferencePointName &&
                     _mesh.ReferencePoints.TryGetValue(regionName, out FeReferencePoint referencePoint)) region = referencePoint;
            else if (regionType == RegionTypeEnum.PartName && _mesh.Parts.TryGetValue(regionName, out BasePart part)) region = part;
            // A region that is found but is itself invalid makes the item invalid as well.
            return region != null && region.Valid;
        }
    }
}
