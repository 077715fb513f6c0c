/*
 * Property-grid view over a SplitByPlaneThreePoints. It shows a read-only count of picked points,
 * the coordinates of the three points that fix the plane, and an offset of the plane along its
 * normal. The nine coordinate properties map to Points[0], Points[1] and Points[2], using
 * component 0, 1 and 2 for X, Y and Z. They write into those arrays in place, so the feature must
 * hold three rows of three values before any coordinate is read. Offset reads and writes the
 * feature's own Offset. No property keeps a copy, so the grid always reads the feature's current
 * values.
 */
using System;
using System.ComponentModel;
using CaeGlobals;
using CaeMesh;
using DynamicTypeDescriptor;

namespace PrePoMax.Forms
{
    /// <summary>
    /// Its GeometryFeatureTypes entry is not shell-only, so it is offered for every split type. It
    /// sits at index 1 in the Shell list and at index 0 in any other list.
    /// </summary>
    [Serializable]
    public class ViewSplitByPlaneThreePoints : ViewGeometryFeature
    {
        // Variables                                                                                                                
        private SplitByPlaneThreePoints _splitByPlaneThreePoints;
        // Properties                                                                                                               
        [Category("Splitter")]
        [OrderedDisplayName(0, 10, "Points")]
        [Description("Select three points that define the splitting plane. Hold the Shift key to select all three in one operation. " +
                     "A vertex gives its own position and a circular edge gives its center.")]
        [Id(1, 2)]
        public string SplitterSelection { get { return CountToString(_splitByPlaneThreePoints.NumberOfPoints, "point"); } set { } }
        //
        [Category("First point")]
        [OrderedDisplayName(0, 10, "X")]
        [Description("X coordinate of the first point.")]
        [TypeConverter(typeof(StringLengthConverter))]
        [Id(1, 3)]
        public double X1 { get { return _splitByPlaneThreePoints.Points[0][0]; } set { _splitByPlaneThreePoints.Points[0][0] = value; } }
        //
        [Category("First point")]
        [OrderedDisplayName(1, 10, "Y")]
        [Description("Y coordinate of the first point.")]
        [TypeConverter(typeof(StringLengthConverter))]
        [Id(2, 3)]
        public double Y1 { get { return _splitByPlaneThreePoints.Points[0][1]; } set { _splitByPlaneThreePoints.Points[0][1] = value; } }
        //
        [Category("First point")]
        [OrderedDisplayName(2, 10, "Z")]
        [Description("Z coordinate of the first point.")]
        [TypeConverter(typeof(StringLengthConverter))]
        [Id(3, 3)]
        public double Z1 { get { return _splitByPlaneThreePoints.Points[0][2]; } set { _splitByPlaneThreePoints.Points[0][2] = value; } }
        //
        [Category("Second point")]
        [OrderedDisplayName(0, 10, "X")]
        [Description("X coordinate of the second point.")]
        [TypeConverter(typeof(StringLengthConverter))]
        [Id(1, 4)]
        public double X2 { get { return _splitByPlaneThreePoints.Points[1][0]; } set { _splitByPlaneThreePoints.Points[1][0] = value; } }
        //
        [Category("Second point")]
        [OrderedDisplayName(1, 10, "Y")]
        [Description("Y coordinate of the second point.")]
        [TypeConverter(typeof(StringLengthConverter))]
        [Id(2, 4)]
        public double Y2 { get { return _splitByPlaneThreePoints.Points[1][1]; } set { _splitByPlaneThreePoints.Points[1][1] = value; } }
        //
        [Category("Second point")]
        [OrderedDisplayName(2, 10, "Z")]
        [Description("Z coordinate of the second point.")]
        [TypeConverter(typeof(StringLengthConverter))]
        [Id(3, 4)]
        public double Z2 { get { return _splitByPlaneThreePoints.Points[1][2]; } set { _splitByPlaneThreePoints.Points[1][2] = value; } }
        //
        [Category("Third point")]
        [OrderedDisplayName(0, 10, "X")]
        [Description("X coordinate of the third point.")]
        [TypeConverter(typeof(StringLengthConverter))]
        [Id(1, 5)]
        public double X3 { get { return _splitByPlaneThreePoints.Points[2][0]; } set { _splitByPlaneThreePoints.Points[2][0] = value; } }
        //
        [Category("Third point")]
        [OrderedDisplayName(1, 10, "Y")]
        [Description("Y coordinate of the third point.")]
        [TypeConverter(typeof(StringLengthConverter))]
        [Id(2, 5)]
        public double Y3 { get { return _splitByPlaneThreePoints.Points[2][1]; } set { _splitByPlaneThreePoints.Points[2][1] = value; } }
        //
        [Category("Third point")]
        [OrderedDisplayName(2, 10, "Z")]
        [Description("Z coordinate of the third point.")]
        [TypeConverter(typeof(StringLengthConverter))]
        [Id(3, 5)]
        public double Z3 { get { return _splitByPlaneThreePoints.Points[2][2]; } set { _splitByPlaneThreePoints.Points[2][2] = value; } }
        //
        [Category("Plane")]
        [OrderedDisplayName(0, 10, "Offset")]
        [Description("Enter the distance the splitting plane is moved along its normal. A positive value moves it the way the arrow on the " +
                     "plane points, a negative value the other way.")]
        [TypeConverter(typeof(StringLengthConverter))]
        [Id(1, 6)]
        public double Offset { get { return _splitByPlaneThreePoints.Offset; } set { _splitByPlaneThreePoints.Offset = value; } }

        // Constructors                                                                                                             
        public ViewSplitByPlaneThreePoints(SplitByPlaneThreePoints splitByPlaneThreePoints)
        {
            // Keeps the passed object itself. GeometryFeatureTypes passes either a newly made
            // feature or a DeepClone result, and property edits land on that object.
            _splitByPlaneThreePoints = splitByPlaneThreePoints;

            // _dctd is assigned before UpdateVisibility is called, so visibility code that reads
            // it finds it set.
            _dctd = ProviderInstaller.Install(this);

            // No override of UpdateVisibility exists in this class, so the base version decides
            // what is shown.
            UpdateVisibility();
        }
        public override GeometryFeature GetBase()
        {
            // GeometryFeatureTypes.GetIndex matches the runtime type of this object, not of the
            // view, to find its position in the list.
            return _splitByPlaneThreePoints;
        }
    }
}
