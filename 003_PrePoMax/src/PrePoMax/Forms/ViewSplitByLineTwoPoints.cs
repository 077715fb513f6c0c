/*
 * Property-grid view over a SplitByLineTwoPoints. It shows how many points have been picked and
 * lets the user read and edit the coordinates of the two points the line runs through. X1, Y1 and
 * Z1 map to Points[0], and X2, Y2 and Z2 map to Points[1], each to component 0, 1 or 2, and they
 * write into those arrays in place. The feature's Points must therefore hold at least two rows of
 * three values before the grid reads any coordinate. The Points row is built from NumberOfPoints
 * by CountToString and has an empty setter.
 */
using System;
using System.ComponentModel;
using CaeGlobals;
using CaeMesh;
using DynamicTypeDescriptor;

namespace PrePoMax.Forms
{
    /// <summary>
    /// Its GeometryFeatureTypes entry is shell-only, so it appears in the list only for the Shell
    /// split type. CreateView in that table still builds this view for an existing feature of this
    /// kind under any split type.
    /// </summary>
    [Serializable]
    public class ViewSplitByLineTwoPoints : ViewGeometryFeature
    {
        // Variables                                                                                                                
        private SplitByLineTwoPoints _splitByLineTwoPoints;
        // Properties                                                                                                               
        [Category("Splitter")]
        [OrderedDisplayName(0, 10, "Points")]
        [Description("Select two points the splitting line runs through. Hold the Shift key to select both in one operation. " +
                     "A vertex gives its own position and a circular edge gives its center. " +
                     "The line does not end at the points: it is continued past them to the boundary of every selected " +
                     "surface, so it splits each surface it crosses from edge to edge. " +
                     "It is drawn on the surface itself, so on a curved surface it follows the surface and is not a straight line in space.")]
        [Id(1, 2)]
        public string SplitterSelection { get { return CountToString(_splitByLineTwoPoints.NumberOfPoints, "point"); } set { } }
        //
        [Category("First point")]
        [OrderedDisplayName(0, 10, "X")]
        [Description("X coordinate of the first point.")]
        [TypeConverter(typeof(StringLengthConverter))]
        [Id(1, 3)]
        public double X1 { get { return _splitByLineTwoPoints.Points[0][0]; } set { _splitByLineTwoPoints.Points[0][0] = value; } }
        //
        [Category("First point")]
        [OrderedDisplayName(1, 10, "Y")]
        [Description("Y coordinate of the first point.")]
        [TypeConverter(typeof(StringLengthConverter))]
        [Id(2, 3)]
        public double Y1 { get { return _splitByLineTwoPoints.Points[0][1]; } set { _splitByLineTwoPoints.Points[0][1] = value; } }
        //
        [Category("First point")]
        [OrderedDisplayName(2, 10, "Z")]
        [Description("Z coordinate of the first point.")]
        [TypeConverter(typeof(StringLengthConverter))]
        [Id(3, 3)]
        public double Z1 { get { return _splitByLineTwoPoints.Points[0][2]; } set { _splitByLineTwoPoints.Points[0][2] = value; } }
        //
        [Category("Second point")]
        [OrderedDisplayName(0, 10, "X")]
        [Description("X coordinate of the second point.")]
        [TypeConverter(typeof(StringLengthConverter))]
        [Id(1, 4)]
        public double X2 { get { return _splitByLineTwoPoints.Points[1][0]; } set { _splitByLineTwoPoints.Points[1][0] = value; } }
        //
        [Category("Second point")]
        [OrderedDisplayName(1, 10, "Y")]
        [Description("Y coordinate of the second point.")]
        [TypeConverter(typeof(StringLengthConverter))]
        [Id(2, 4)]
        public double Y2 { get { return _splitByLineTwoPoints.Points[1][1]; } set { _splitByLineTwoPoints.Points[1][1] = value; } }
        //
        [Category("Second point")]
        [OrderedDisplayName(2, 10, "Z")]
        [Description("Z coordinate of the second point.")]
        [TypeConverter(typeof(StringLengthConverter))]
        [Id(3, 4)]
        public double Z2 { get { return _splitByLineTwoPoints.Points[1][2]; } set { _splitByLineTwoPoints.Points[1][2] = value; } }

        // Constructors                                                                                                             
        public ViewSplitByLineTwoPoints(SplitByLineTwoPoints splitByLineTwoPoints)
        {
            // Keeps the passed object itself rather than a copy, so property edits land on
            // whatever object the caller supplied.
            _splitByLineTwoPoints = splitByLineTwoPoints;

            // _dctd is assigned before UpdateVisibility is called, so visibility code that reads
            // it finds it set.
            _dctd = ProviderInstaller.Install(this);

            // This class does not override UpdateVisibility, so the base version runs.
            UpdateVisibility();
        }
        public override GeometryFeature GetBase()
        {
            // GeometryFeatureTypes.GetIndex matches the runtime type of this return value to find
            // the list entry.
            return _splitByLineTwoPoints;
        }
    }
}
