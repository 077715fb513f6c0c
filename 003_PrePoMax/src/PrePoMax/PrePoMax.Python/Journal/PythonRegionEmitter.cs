using System;
using CaeGlobals;
using CaeMesh;

namespace PrePoMax.Python.Journal
{
    /// <summary>
    /// Emits what an item points at: the selection it carries, or else a reference to its
    /// named region.
    /// </summary>
    public static class PythonRegionEmitter
    {
        /// <summary>
        /// One API expression for what an item points at: its selection when it carries one,
        /// otherwise a reference to the named region.
        /// </summary>
        public static string Emit(PythonJournalWriter writer, string regionName, RegionTypeEnum regionType,
            Selection creationData)
        {
            // A non-empty selection wins over the region name, because the item can be rebuilt
            // from the selection directly.
            if (creationData != null && creationData.Nodes != null && creationData.Nodes.Count > 0)
                return PythonSelectionEmitter.Emit(writer, creationData);

            // An internal region has no name the script could refer to, so only a selection could
            // rebuild it.
            if (IsInternal(regionName))
                throw new NotSupportedException("the item points at the internal region '" + regionName +
                    "' but carries no selection to rebuild it from");

            // An unknown or absent region type, or a missing name, leaves nothing to refer to.
            if (regionType == RegionTypeEnum.UnknownType || regionType == RegionTypeEnum.None ||
                string.IsNullOrEmpty(regionName))
                throw new NotSupportedException("the item carries neither a named region nor a selection");

            return PythonJournalWriter.Join("pmx.create.region",
                PythonValueFormatter.Text(regionType.ToString()),
                PythonValueFormatter.Text(regionName));
        }

        /// <summary>
        /// Emit's answer, or nothing on a replace whose named region an earlier command of the
        /// journal removed.
        /// </summary>
        public static string EmitKept(PythonJournalWriter writer, string regionName, RegionTypeEnum regionType,
            Selection creationData, bool replace)
        {
            // Only a replace checks for removals. An add always emits its region.
            if (replace && IsRemoved(writer, regionName, regionType, creationData))
                return null;
            return Emit(writer, regionName, regionType, creationData);
        }

        /// <summary>
        /// True when the item carries no selection and the journal has removed the named region
        /// it refers to.
        /// </summary>
        public static bool IsRemoved(PythonJournalWriter writer, string regionName,
            RegionTypeEnum regionType, Selection creationData)
        {
            // An item that carries a selection does not depend on a named region, so that region's
            // removal never drops it.
            if (creationData != null && creationData.Nodes != null && creationData.Nodes.Count > 0)
                return false;
            return writer.IsRemoved(GetCollection(regionType), regionName);
        }

        /// <summary>
        /// The collection a named region of this type is stored in, and therefore the collection
        /// whose removal can leave references to it dangling.
        /// </summary>
        private static string GetCollection(RegionTypeEnum regionType)
        {
            switch (regionType)
            {
                case RegionTypeEnum.NodeSetName:
                    return "pmx.model.node_sets";
                case RegionTypeEnum.ElementSetName:
                    return "pmx.model.element_sets";
                case RegionTypeEnum.SurfaceName:
                    return "pmx.model.surfaces";
                case RegionTypeEnum.ReferencePointName:
                    return "pmx.model.reference_points";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Rejects a selection of anything other than parts, which has no API form, before a
        /// caller writes any of its arguments.
        /// </summary>
        public static void RefuseSelectionOtherThanParts(Selection creationData, string regionDescription)
        {
            // An empty selection passes, and the caller falls back to the named region.
            if (creationData == null || creationData.Nodes == null || creationData.Nodes.Count == 0)
                return;
            if (creationData.SelectItem == vtkSelectItem.Part)
                return;
            throw new NotSupportedException(regionDescription + " was recorded as a selection of " +
                creationData.SelectItem.ToString() + " items, which only an older API took; the API takes " +
                "the parts the dialog picks, so the selection has no API form");
        }

        public static bool IsInternal(string regionName)
        {
            // Any name that begins with the internal selection name counts as internal. A null
            // name never does.
            return regionName != null &&
                regionName.StartsWith(CaeMesh.Globals.InternalSelectionName);
        }
    }
}
