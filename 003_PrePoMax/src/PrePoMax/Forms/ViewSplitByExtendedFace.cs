/*
 * Property-grid view over a SplitByExtendedFace. Each property reads or writes the wrapped feature
 * directly, and the constructor installs a dynamic type descriptor before the first visibility
 * pass. The face selection and the surface type are display strings whose setters do nothing, so
 * the grid cannot edit them; only Offset writes back to the feature.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using CaeGlobals;
using CaeMesh;
using DynamicTypeDescriptor;

namespace PrePoMax.Forms
{
    [Serializable]
    public class ViewSplitByExtendedFace : ViewGeometryFeature
    {
        // Variables                                                                                                                
        private SplitByExtendedFace _splitByExtendedFace;
        // Properties                                                                                                               
        [Category("Splitter")]
        [OrderedDisplayName(0, 10, "Face")]
        [Description("Select the faces whose surfaces are continued past their boundaries into the splitting tool. Hold the Shift key to " +
                     "select more than one. A face may lie on a part that is not being split.")]
        [Id(1, 2)]
        public string SplitterSelection { get { return SelectionToString(_splitByExtendedFace.SplitterIds, "face"); } set { } }
        //
        [Category("Splitter")]
        [OrderedDisplayName(1, 10, "Surface type")]
        [Description("The surfaces the picked faces lie on. Only a plane, a cylinder, a cone, a sphere and a torus continue past the face " +
                     "boundary; a face that lies on a spline patch is left out of the tool rather than stopping it, and gets no symbol.")]
        [ReadOnly(true)]
        [Id(2, 2)]
        public string SurfaceType
        {
            // Builds a summary from FaceTypes. Each type that SplitByExtendedFace.CanBeExtended
            // rejects is counted, and each accepted type is listed once by its name, in first-seen
            // order. Example: accepted types A, A, B plus one rejected type give "A, B - 1 face
            // left out".
            get
            {
                GeomFaceType[] types = _splitByExtendedFace.FaceTypes;
                // Null and empty are both reported as Empty.
                if (types == null || types.Length == 0)
                    return "Empty";

                List<string> names = new List<string>();
                int leftOut = 0;
                foreach (GeomFaceType type in types)
                {
                    // Duplicates are checked by the string form, so two faces of the same type add
                    // the name only once but each rejected face counts.
                    if (!SplitByExtendedFace.CanBeExtended(type))
                        leftOut++;
                    else if (!names.Contains(type.ToString()))
                        names.Add(type.ToString());
                }
                // Reached when every face type is rejected. The left-out count is not shown in
                // this case.
                if (names.Count == 0)
                    return "None can be extended";

                string result = string.Join(", ", names);
                // Chooses singular or plural wording; a count of zero adds nothing.
                if (leftOut == 1)
                    result += " - 1 face left out";
                else if (leftOut > 1)
                    result += " - " + leftOut.ToString() + " faces left out";
                return result;
            }
            set { }
        }
        //
        [Category("Splitter")]
        [OrderedDisplayName(2, 10, "Offset")]
        [Description("Enter the distance each continued surface is moved along its own normal before it cuts. A positive value moves it " +
                     "the way the arrow on its symbol points - a plane along its normal, while a cylinder, a cone, a sphere and a torus " +
                     "grow their radius - and a negative value the other way; an offset that would leave no surface at all takes the " +
                     "face out of the tool.")]
        [TypeConverter(typeof(StringLengthConverter))]
        [Id(3, 2)]
        public double Offset { get { return _splitByExtendedFace.Offset; } set { _splitByExtendedFace.Offset = value; } }

        // Constructors                                                                                                             
        public ViewSplitByExtendedFace(SplitByExtendedFace splitByExtendedFace)
        {
            _splitByExtendedFace = splitByExtendedFace;

            // _dctd is assigned before UpdateVisibility is called, so visibility code that reads
            // it finds it set.
            _dctd = ProviderInstaller.Install(this);

            UpdateVisibility();
        }
        public override GeometryFeature GetBase()
        {
            // Returns the same object that the properties write to.
            return _splitByExtendedFace;
        }
    }
}
