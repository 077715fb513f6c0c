/*
 * Stores a Python region argument on an IMultiRegion model item. A SelectionAPI is compiled for
 * the 'femodel' view and kept as creation data and IDs, while a RegionAPI is looked up in the
 * model and kept by its stored name and region type. The two shorter Apply overloads both end in
 * the last one. A named region goes through these steps in order: target type checks, a lookup in
 * the mesh (or in the sections for MassSection), a refusal of internal items, and a refusal of
 * Node surfaces for loads. The item's region fields are written only after compilation or these
 * checks have finished.
 */
using System;
using System.Collections.Generic;
using CaeGlobals;
using CaeMesh;
using CaeModel;

namespace APIs.Python.Model
{
    /// <summary>
    /// Applies a region to a model item. A selection is compiled and stored as the item's creation data; a named
    /// region is checked and stored by its name and region type.
    /// </summary>
    internal static class RegionApplier
    {
        /// <summary>
        /// Applies a region accepted from a single target.
        /// </summary>
        public static void Apply(IMultiRegion item, object region, string argumentName, string target, SelectionService selectionService, ModelResolver modelResolver)
        {
            // Wraps the one target in an array so it serves as both the selection target and the
            // named region target.
            Apply(item, region, argumentName, new string[] { target }, selectionService, modelResolver);
        }

        /// <summary>
        /// Applies a region accepted from the given targets, both for a selection and for a named region.
        /// </summary>
        public static void Apply(IMultiRegion item, object region, string argumentName, string[] targets, SelectionService selectionService, ModelResolver modelResolver)
        {
            // The same targets are used for compiling a selection and for checking a named region.
            Apply(item, region, argumentName, targets, targets, selectionService, modelResolver);
        }

        /// <summary>
        /// Applies a region, compiling a selection for the selection targets and checking a named region against the
        /// named region targets.
        /// </summary>
        public static void Apply(IMultiRegion item, object region, string argumentName, string[] selectionTargets, string[] namedRegionTargets, SelectionService selectionService, ModelResolver modelResolver)
        {
            if (region == null)
                throw new PythonAPIException("The argument '" + argumentName + "' must not be None.");

            SelectionAPI selectionAPI = region as SelectionAPI;
            if (selectionAPI != null)
            {
                // Compilation runs before any field is written, so if it raises, the item keeps
                // its earlier region.
                SelectionCompilation selectionCompilation = selectionService.CompileForView(selectionAPI, "femodel", selectionTargets);
                item.RegionType = RegionTypeEnum.Selection;
                // Clearing the name here, and the creation data and IDs on the named path, keeps
                // the item from carrying a selection and a name at once; RegionType says which one
                // is in use.
                item.RegionName = null;
                item.CreationData = selectionCompilation.Selection;
                item.CreationIds = selectionCompilation.Ids;
                return;
            }

            RegionAPI regionAPI = region as RegionAPI;
            if (regionAPI == null)
                throw new PythonAPIException("The argument '" + argumentName + "' must be a selection created by a pmx.create.selection_* function, or a named region created by pmx.create.region.");

            // The name comes from the stored item rather than from the argument text, and every
            // check inside raises before the assignments below.
            string storedRegionName = GetStoredRegionName(regionAPI, argumentName, namedRegionTargets, modelResolver, item);
            item.RegionType = regionAPI.RegionType;
            item.RegionName = storedRegionName;
            item.CreationData = null;
            item.CreationIds = null;
        }

        private static string GetStoredRegionName(RegionAPI region, string argumentName, string[] targets, ModelResolver modelResolver, IMultiRegion item)
        {
            FeModel model = modelResolver.GetModel();

            // MassSection is handled first because it lives among the model's sections, not the
            // mesh. It therefore skips ValidateRegionType and the mesh check, and only gravity and
            // centrifugal loads accept it.
            if (region.RegionType == RegionTypeEnum.MassSection)
            {
                if (!(item is GravityLoad) && !(item is CentrifLoad))
                    throw new PythonAPIException("A MassSection region can only be used by a gravity load or by a centrifugal load.");
                return GetStoredMassSectionName(region, model);
            }

            ValidateRegionType(region.RegionType, argumentName, targets, item);

            FeMesh mesh = model.Mesh;
            if (mesh == null)
                throw new PythonAPIException("A named region needs a mesh, and the model has none.");

            NamedClass stored;
            // Each named type has its own mesh dictionary. Any other type, such as Selection,
            // reaches the default case and raises.
            switch (region.RegionType)
            {
                case RegionTypeEnum.NodeSetName:
                    stored = GetStored(mesh.NodeSets, region.name);
                    break;
                case RegionTypeEnum.ElementSetName:
                    stored = GetStored(mesh.ElementSets, region.name);
                    break;
                case RegionTypeEnum.SurfaceName:
                    stored = GetStored(mesh.Surfaces, region.name);
                    break;
                case RegionTypeEnum.ReferencePointName:
                    stored = GetStored(mesh.ReferencePoints, region.name);
                    break;
                case RegionTypeEnum.PartName:
                    stored = GetStored(mesh.Parts, region.name);
                    break;
                default:
                    throw new PythonAPIException("The region type " + region.RegionType + " cannot name a region. Possible values are NodeSetName, ElementSetName, SurfaceName, ReferencePointName, PartName and MassSection.");
            }

            if (stored == null)
                throw new PythonAPIException("The " + region.RegionType + " region '" + region.name + "' does not exist.");
            RefuseInternal(stored, region.RegionType, argumentName);
            FeSurface surface = stored as FeSurface;
            // Only loads refuse a Node surface; any other item accepts a surface of either type
            // here.
            if ((item is Load) && (surface != null) && (surface.Type == FeSurfaceType.Node))
                throw new PythonAPIException("The argument '" + argumentName + "' names the surface '" + surface.Name + "', which is a Node surface, but a load acts on an Element surface only.");
            return stored.Name;
        }

        /// <summary>
        /// Refuses an internal stored item, which a model item made from a selection.
        /// </summary>
        private static void RefuseInternal(NamedClass stored, RegionTypeEnum regionType, string argumentName)
        {
            // Both conditions must hold for a refusal: the item is flagged Internal and its name
            // starts with the internal prefix. An internal item without the prefix passes, and so
            // does a prefixed item that is not flagged.
            if (!stored.Internal || !stored.Name.StartsWith(CaeMesh.Globals.InternalName, StringComparison.Ordinal))
                return;
            throw new PythonAPIException("The argument '" + argumentName + "' names the " + regionType + " region '" + stored.Name + "', which is internal: it belongs to the model item that made it from a selection, and the dialog does not offer it. Give a selection, or a region the model tree shows.");
        }

        /// <summary>
        /// Returns null instead of throwing for an unknown name, which leaves the error message to
        /// the caller.
        /// </summary>
        private static NamedClass GetStored<T>(IDictionary<string, T> items, string name) where T : NamedClass
        {
            T item;
            return items.TryGetValue(name, out item) ? item : null;
        }

        /// <summary>
        /// Refuses a named region whose type the targets do not accept. Targets this does not know accept every type.
        /// </summary>
        private static void ValidateRegionType(RegionTypeEnum regionType, string argumentName, string[] targets, IMultiRegion item)
        {
            // Null means the targets set no restriction, so any region type that can name a region
            // is accepted.
            List<RegionTypeEnum> acceptedRegionTypes = GetAcceptedRegionTypes(targets, item);
            if ((acceptedRegionTypes == null) || acceptedRegionTypes.Contains(regionType))
                return;

            string[] acceptedRegionTypeNames = new string[acceptedRegionTypes.Count];
            for (int i = 0; i < acceptedRegionTypeNames.Length; i++)
                acceptedRegionTypeNames[i] = acceptedRegionTypes[i].ToString();
            throw new PythonAPIException("The argument '" + argumentName + "' accepts a selection or a " + string.Join(", ", acceptedRegionTypeNames) + " region, but a " + regionType + " region was given.");
        }

        /// <summary>
        /// Returns the region types the targets accept, or null when a target is unknown or none accepts a region type.
        /// </summary>
        private static List<RegionTypeEnum> GetAcceptedRegionTypes(string[] targets, IMultiRegion item)
        {
            // Collects the union of the types every target accepts. For a CLoad with targets
            // {"nodes", "surfaces"}, "nodes" adds NodeSetName and ReferencePointName but not
            // SurfaceName, and "surfaces" then adds SurfaceName.
            List<RegionTypeEnum> regionTypes = new List<RegionTypeEnum>();
            foreach (string target in targets)
            {
                switch (target)
                {
                    // "geometry" adds nothing, so targets of only "geometry" leave the list empty,
                    // and the result is null.
                    case "geometry":
                        break;
                    case "nodes":
                        AddOnce(regionTypes, RegionTypeEnum.NodeSetName);
                        if (AcceptsSurfaceForNodes(item))
                            AddOnce(regionTypes, RegionTypeEnum.SurfaceName);
                        if (AcceptsReferencePoint(item))
                            AddOnce(regionTypes, RegionTypeEnum.ReferencePointName);
                        break;
                    case "elements":
                        AddOnce(regionTypes, RegionTypeEnum.ElementSetName);
                        if (!(item is ElementHistoryOutput))
                            AddOnce(regionTypes, RegionTypeEnum.PartName);
                        break;
                    case "element_sets":
                        AddOnce(regionTypes, RegionTypeEnum.ElementSetName);
                        break;
                    case "parts":
                        AddOnce(regionTypes, RegionTypeEnum.PartName);
                        break;
                    case "surfaces":
                        AddOnce(regionTypes, RegionTypeEnum.SurfaceName);
                        break;
                    // One unrecognized target makes the whole result null, even if the other
                    // targets were recognized.
                    default:
                        return null;
                }
            }
            // An empty list is returned as null, so no accepted type means every type is accepted
            // rather than none.
            return (regionTypes.Count == 0) ? null : regionTypes;
        }

        /// <summary>
        /// Keeps duplicates out, so the error message lists each accepted type once.
        /// </summary>
        private static void AddOnce(List<RegionTypeEnum> regionTypes, RegionTypeEnum regionType)
        {
            if (!regionTypes.Contains(regionType))
                regionTypes.Add(regionType);
        }

        /// <summary>
        /// The listed item types refuse a surface through the "nodes" target; every other type
        /// accepts one.
        /// </summary>
        private static bool AcceptsSurfaceForNodes(IMultiRegion item)
        {
            return !((item is CLoad) || (item is MomentLoad) || (item is CFlux) || (item is PointSpring) || (item is PointMassSection));
        }

        /// <summary>
        /// Only the listed item types accept a reference point through the "nodes" target.
        /// </summary>
        private static bool AcceptsReferencePoint(IMultiRegion item)
        {
            return (item is BoundaryCondition) || (item is CLoad) || (item is MomentLoad) || (item is PointSpring) || (item is PointMassSection)
                   || (item is NodalHistoryOutput) || (item is InitialTranslationalVelocity) || (item is InitialAngularVelocity);
        }

        /// <summary>
        /// Looks up the model's sections by the region name and requires a MassSection; any other
        /// section type raises with the kind of section it is.
        /// </summary>
        private static string GetStoredMassSectionName(RegionAPI region, FeModel model)
        {
            Section section;
            if (!model.Sections.TryGetValue(region.name, out section))
                throw new PythonAPIException("The MassSection region '" + region.name + "' does not exist.");
            if (!(section is MassSection))
                throw new PythonAPIException("The section '" + region.name + "' is a " + SectionAPI.GetItemType(section) + " section and cannot be used as a MassSection region. Use a point mass or a distributed mass section.");
            return section.Name;
        }
    }
}
