/*
 * Keeps one table of the splitter kinds offered in the geometry feature list, and answers list
 * questions against it: how many entries a split type offers, each entry's display name, a new
 * view for a picked index, a view for an existing feature, and the index of a view. The list for a
 * split type is the whole table when the split type is Shell. For any other split type it is the
 * table without the ShellOnly entries, so the same index can mean a different kind in the two
 * lists. Callers must pass the same SplitTypeEnum to Count, GetDisplayName, CreateDefaultView and
 * GetIndex, or the indices will not line up.
 */
using System;
using System.Linq;
using CaeGlobals;
using CaeMesh;

namespace PrePoMax.Forms
{
    // Everything that differs per splitter type as it appears in the list of geometry features
    class GeometryFeatureType
    {
        public string DisplayName;
        /// <summary>
        /// Matched by exact equality against a feature's runtime type, so a subclass of a listed
        /// type finds no entry.
        /// </summary>
        public Type ItemType;          // The type of the geometry feature
        /// <summary>
        /// When true, the entry is dropped from the list for every split type except Shell.
        /// </summary>
        public bool ShellOnly;         // Only meaningful for shell and beam geometry
        public Func<ViewGeometryFeature> CreateDefaultView;
        /// <summary>
        /// Only receives features whose runtime type equals ItemType, so the casts inside the table
        /// entries hold. Each entry builds its view on the result of DeepClone, not on the passed
        /// feature itself.
        /// </summary>
        public Func<GeometryFeature, ViewGeometryFeature> CreateView;
    }

    // The single place that knows the splitter types, their order, their names and how to create
    // their views
    static class GeometryFeatureTypes
    {
        /// <summary>
        /// Array order is the display order and defines the indices. The first entry is shell-only,
        /// so index 0 is Line through Two Points for Shell but Plane by Three Points for any other
        /// split type.
        /// </summary>
        static readonly GeometryFeatureType[] _all = new GeometryFeatureType[]
        {
            new GeometryFeatureType()
            {
                DisplayName = "Line through Two Points",
                ItemType = typeof(SplitByLineTwoPoints),
                ShellOnly = true,
                CreateDefaultView = () => new ViewSplitByLineTwoPoints(new SplitByLineTwoPoints()),
                CreateView = item => new ViewSplitByLineTwoPoints(((SplitByLineTwoPoints)item).DeepClone()),
            },
            new GeometryFeatureType()
            {
                DisplayName = "Plane by Three Points",
                ItemType = typeof(SplitByPlaneThreePoints),
                CreateDefaultView = () => new ViewSplitByPlaneThreePoints(new SplitByPlaneThreePoints()),
                CreateView = item => new ViewSplitByPlaneThreePoints(((SplitByPlaneThreePoints)item).DeepClone()),
            },
            new GeometryFeatureType()
            {
                DisplayName = "Plane by Point and Normal",
                ItemType = typeof(SplitByPointAndNormal),
                CreateDefaultView = () => new ViewSplitByPointAndNormal(new SplitByPointAndNormal()),
                CreateView = item => new ViewSplitByPointAndNormal(((SplitByPointAndNormal)item).DeepClone()),
            },
            new GeometryFeatureType()
            {
                DisplayName = "Extend Face",
                ItemType = typeof(SplitByExtendedFace),
                CreateDefaultView = () => new ViewSplitByExtendedFace(new SplitByExtendedFace()),
                CreateView = item => new ViewSplitByExtendedFace(((SplitByExtendedFace)item).DeepClone()),
            },
            new GeometryFeatureType()
            {
                DisplayName = "Extrude Edge",
                ItemType = typeof(SplitByExtrudedEdges),
                CreateDefaultView = () => new ViewSplitByExtrudedEdges(new SplitByExtrudedEdges()),
                CreateView = item => new ViewSplitByExtrudedEdges(((SplitByExtrudedEdges)item).DeepClone()),
            },
        };

        static GeometryFeatureType[] GetTypes(SplitTypeEnum splitType)
        {
            // Shell returns the shared table itself; any other split type builds a new filtered
            // array on every call.
            if (splitType == SplitTypeEnum.Shell)
                return _all;
            else
                return _all.Where(entry => !entry.ShellOnly).ToArray();
        }

        public static int Count(SplitTypeEnum splitType)
        {
            // With the table as it stands, Shell gives 5 and any other split type gives 4.
            return GetTypes(splitType).Length;
        }

        public static string GetDisplayName(SplitTypeEnum splitType, int index)
        {
            // An index outside 0 to Count - 1 throws IndexOutOfRangeException from the array
            // access.
            return GetTypes(splitType)[index].DisplayName;
        }

        public static ViewGeometryFeature CreateDefaultView(SplitTypeEnum splitType, int index)
        {
            return GetTypes(splitType)[index].CreateDefaultView();
        }

        public static ViewGeometryFeature CreateView(GeometryFeature geometryFeature)
        {
            // Searches the whole table whatever the split type, so a feature of a shell-only kind
            // still gets a view.
            foreach (GeometryFeatureType entry in _all)
                if (entry.ItemType == geometryFeature.GetType())
                    return entry.CreateView(geometryFeature);
            throw new NotSupportedException("GeometryFeatureTypeException");
        }

        // Index within the types that are offered for the given splitter
        public static int GetIndex(SplitTypeEnum splitType, ViewGeometryFeature viewGeometryFeature)
        {
            GeometryFeatureType[] types = GetTypes(splitType);
            // Compares the type of the wrapped feature, not the view's own type. A kind filtered
            // out for this split type throws just as an unknown kind does.
            Type itemType = viewGeometryFeature.GetBase().GetType();
            for (int i = 0; i < types.Length; i++)
                if (types[i].ItemType == itemType)
                    return i;
            throw new NotSupportedException("GeometryFeatureTypeException");
        }
    }
}
