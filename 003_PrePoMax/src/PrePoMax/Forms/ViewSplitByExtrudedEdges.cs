/*
 * Property-grid view over a SplitByExtrudedEdges that sets the swept edges, the sweep direction
 * and the sweep length. Each property reads or writes the wrapped feature directly; Dx, Dy and Dz
 * write single elements of the feature's Direction array in place. The DirectionType and
 * LengthType setters store the new mode first and then call UpdateVisibility, which reads the mode
 * back from the feature and shows or hides the dependent rows. The constructor installs the
 * descriptor before the first visibility pass.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using CaeGlobals;
using CaeMesh;
using DynamicTypeDescriptor;

namespace PrePoMax.Forms
{
    /// <summary>
    /// Edge and direction selections are display strings with empty setters; the enums, the three
    /// direction components, Length and BothDirections are the editable values.
    /// </summary>
    [Serializable]
    public class ViewSplitByExtrudedEdges : ViewGeometryFeature
    {
        // Variables                                                                                                                
        private SplitByExtrudedEdges _splitByExtrudedEdges;
        // Properties                                                                                                               
        [Category("Splitter")]
        [OrderedDisplayName(0, 10, "Edges")]
        [Description("Select the edges that are swept into the splitting tool. Hold the Shift key to select a chain of edges in one operation.")]
        [Id(1, 2)]
        public string SplitterSelection { get { return SelectionToString(_splitByExtrudedEdges.SplitterIds, "edge"); } set { } }
        //
        [Category("Direction")]
        [OrderedDisplayName(0, 10, "Defined by")]
        [Description("Select how the sweep direction is defined: by picking the geometry that gives it, or by entering its components.")]
        [Id(1, 3)]
        public SplitExtrusionDirectionTypeEnum DirectionType { get { return _splitByExtrudedEdges.DirectionType; } set { _splitByExtrudedEdges.DirectionType = value; UpdateVisibility(); } }
        //
        [Category("Direction")]
        [OrderedDisplayName(1, 10, "Selection")]
        [Description("Select the geometry that gives the sweep direction. One item gives the direction it carries: a straight edge the way it runs, " +
                     "a planar face its normal, a cylindrical or conical face its axis. Hold the Shift key to select a planar face and a straight edge " +
                     "together, which gives the direction that lies in the face and crosses the edge.")]
        [Id(2, 3)]
        public string DirectionSelection { get { return SelectionToString(_splitByExtrudedEdges.DirectionIds, "item"); } set { } }
        //
        [Category("Direction")]
        [OrderedDisplayName(2, 10, "Dx")]
        [Description("X component of the sweep direction.")]
        [Id(3, 3)]
        public double Dx { get { return _splitByExtrudedEdges.Direction[0]; } set { _splitByExtrudedEdges.Direction[0] = value; } }
        //
        [Category("Direction")]
        [OrderedDisplayName(3, 10, "Dy")]
        [Description("Y component of the sweep direction.")]
        [Id(4, 3)]
        public double Dy { get { return _splitByExtrudedEdges.Direction[1]; } set { _splitByExtrudedEdges.Direction[1] = value; } }
        //
        [Category("Direction")]
        [OrderedDisplayName(4, 10, "Dz")]
        [Description("Z component of the sweep direction.")]
        [Id(5, 3)]
        public double Dz { get { return _splitByExtrudedEdges.Direction[2]; } set { _splitByExtrudedEdges.Direction[2] = value; } }
        //
        [Category("Length")]
        [OrderedDisplayName(0, 10, "Defined by")]
        [Description("Select how far the edges are swept. Through the region sizes the sweep from the bounding box of the parts being split, " +
                     "so that it reaches past all of them.")]
        [Id(1, 4)]
        public SplitExtrusionLengthTypeEnum LengthType { get { return _splitByExtrudedEdges.LengthType; } set { _splitByExtrudedEdges.LengthType = value; UpdateVisibility(); } }
        //
        [Category("Length")]
        [OrderedDisplayName(1, 10, "Length")]
        [Description("Enter the sweep length.")]
        [TypeConverter(typeof(StringLengthConverter))]
        [Id(2, 4)]
        public double Length { get { return _splitByExtrudedEdges.Length; } set { _splitByExtrudedEdges.Length = value; } }
        //
        [Category("Length")]
        [OrderedDisplayName(2, 10, "Both directions")]
        [Description("Sweep the edges in both directions instead of only along the direction.")]
        [Id(3, 4)]
        public bool BothDirections { get { return _splitByExtrudedEdges.BothDirections; } set { _splitByExtrudedEdges.BothDirections = value; } }

        // Constructors                                                                                                             
        public ViewSplitByExtrudedEdges(SplitByExtrudedEdges splitByExtrudedEdges)
        {
            _splitByExtrudedEdges = splitByExtrudedEdges;

            // Must precede UpdateVisibility below, because the override looks up properties
            // through _dctd.
            _dctd = ProviderInstaller.Install(this);

            UpdateVisibility();
        }
        public override GeometryFeature GetBase()
        {
            return _splitByExtrudedEdges;
        }
        public override void UpdateVisibility()
        {
            // Only Selected and Vector are checked. Any other DirectionType hides the selection
            // and all three components.
            bool selected = _splitByExtrudedEdges.DirectionType == SplitExtrusionDirectionTypeEnum.Selected;
            bool custom = _splitByExtrudedEdges.DirectionType == SplitExtrusionDirectionTypeEnum.Vector;

            // Shown only in Selected mode.
            _dctd.GetProperty(DirectionSelectionName).SetIsBrowsable(selected);
            // Selected mode shows both the selection and the components, Vector mode shows only
            // the components. Example: switching from Selected to Vector hides DirectionSelection
            // while Dx, Dy and Dz stay visible.
            _dctd.GetProperty(nameof(Dx)).SetIsBrowsable(selected || custom);
            _dctd.GetProperty(nameof(Dy)).SetIsBrowsable(selected || custom);
            _dctd.GetProperty(nameof(Dz)).SetIsBrowsable(selected || custom);
            // Length is browsable only when LengthType is Value. In other modes the stored Length
            // is kept but hidden. This method does not touch BothDirections.
            _dctd.GetProperty(nameof(Length)).SetIsBrowsable(_splitByExtrudedEdges.LengthType == SplitExtrusionLengthTypeEnum.Value);
        }
    }
}
