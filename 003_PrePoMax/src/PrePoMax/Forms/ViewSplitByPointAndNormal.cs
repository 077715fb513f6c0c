/*
 * Property-grid view over a SplitByPointAndNormal. It shows the selected items as text, a point on
 * the splitting plane, the components of the plane's normal, and an offset along that normal. X, Y
 * and Z read and write Point[0], Point[1] and Point[2], and Nx, Ny and Nz read and write
 * Normal[0], Normal[1] and Normal[2], all in place on the feature's arrays. Offset forwards to the
 * feature's Offset. The point and the offset use StringLengthConverter, but the normal components
 * carry no converter, and nothing in this view rescales the normal.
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
    /// sits at index 2 in the Shell list and at index 1 in any other list.
    /// </summary>
    [Serializable]
    public class ViewSplitByPointAndNormal : ViewGeometryFeature
    {
        // Variables                                                                                                                
        private SplitByPointAndNormal _splitByPointAndNormal;
        // Properties                                                                                                               
        [Category("Splitter")]
        [OrderedDisplayName(0, 10, "Selection")]
        [Description("Select the geometry that defines the splitting plane. " +
                     "A vertex gives the point, a straight edge or a planar, cylindrical or conical face gives the normal, " +
                     "and a circular edge gives both at once.")]
        [Id(1, 2)]
        public string SplitterSelection { get { return SelectionToString(_splitByPointAndNormal.SplitterIds, "item"); } set { } }
        //
        [Category("Point")]
        [OrderedDisplayName(0, 10, "X")]
        [Description("X coordinate of the point on the splitting plane.")]
        [TypeConverter(typeof(StringLengthConverter))]
        [Id(1, 3)]
        public double X { get { return _splitByPointAndNormal.Point[0]; } set { _splitByPointAndNormal.Point[0] = value; } }
        //
        [Category("Point")]
        [OrderedDisplayName(1, 10, "Y")]
        [Description("Y coordinate of the point on the splitting plane.")]
        [TypeConverter(typeof(StringLengthConverter))]
        [Id(2, 3)]
        public double Y { get { return _splitByPointAndNormal.Point[1]; } set { _splitByPointAndNormal.Point[1] = value; } }
        //
        [Category("Point")]
        [OrderedDisplayName(2, 10, "Z")]
        [Description("Z coordinate of the point on the splitting plane.")]
        [TypeConverter(typeof(StringLengthConverter))]
        [Id(3, 3)]
        public double Z { get { return _splitByPointAndNormal.Point[2]; } set { _splitByPointAndNormal.Point[2] = value; } }
        //
        [Category("Normal")]
        [OrderedDisplayName(0, 10, "Nx")]
        [Description("X component of the splitting plane normal.")]
        [Id(1, 4)]
        public double Nx { get { return _splitByPointAndNormal.Normal[0]; } set { _splitByPointAndNormal.Normal[0] = value; } }
        //
        [Category("Normal")]
        [OrderedDisplayName(1, 10, "Ny")]
        [Description("Y component of the splitting plane normal.")]
        [Id(2, 4)]
        public double Ny { get { return _splitByPointAndNormal.Normal[1]; } set { _splitByPointAndNormal.Normal[1] = value; } }
        //
        [Category("Normal")]
        [OrderedDisplayName(2, 10, "Nz")]
        [Description("Z component of the splitting plane normal.")]
        [Id(3, 4)]
        public double Nz { get { return _splitByPointAndNormal.Normal[2]; } set { _splitByPointAndNormal.Normal[2] = value; } }
        //
        [Category("Plane")]
        [OrderedDisplayName(0, 10, "Offset")]
        [Description("Enter the distance the splitting plane is moved along its normal. A positive value moves it the way the arrow on the " +
                     "plane points, a negative value the other way.")]
        [TypeConverter(typeof(StringLengthConverter))]
        [Id(1, 5)]
        public double Offset { get { return _splitByPointAndNormal.Offset; } set { _splitByPointAndNormal.Offset = value; } }

        // Constructors                                                                                                             
        public ViewSplitByPointAndNormal(SplitByPointAndNormal splitByPointAndNormal)
        {
            // Keeps the passed object itself, so edits through the properties change that object's
            // Point and Normal arrays.
            _splitByPointAndNormal = splitByPointAndNormal;

            // _dctd is assigned before UpdateVisibility is called, so visibility code that reads
            // it finds it set.
            _dctd = ProviderInstaller.Install(this);

            // This class has no UpdateVisibility override, so the base version runs.
            UpdateVisibility();
        }
        public override GeometryFeature GetBase()
        {
            // GeometryFeatureTypes.GetIndex matches the runtime type of this return value against
            // its table.
            return _splitByPointAndNormal;
        }
    }
}
