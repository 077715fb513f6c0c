using CaeGlobals;
using System;
using System.Runtime.Serialization;

namespace CaeMesh
{
    /// <summary>
    /// Extends the selected faces of a region into a splitting tool and cut 
    /// the geometry with this tool.
    /// </summary>
    [Serializable]
    public class SplitByExtendedFace : GeometryFeature
    {
        /// <summary>
        /// The geometry type of every selected face, in the selection
        /// order. 
        /// </summary>
        private GeomFaceType[] _faceTypes;

        /// <summary>
        /// The offset by which every selected face is extended.
        /// </summary>
        private double _offset;

        /// <summary>
        /// The geometry type of every selected face, in the selection 
        /// order. 
        /// </summary>
        public GeomFaceType[] FaceTypes
        {
            get { return _faceTypes; }
            set { _faceTypes = value; }
        }

        /// <summary>
        /// The offset by which every selected face is extended.
        /// </summary>
        public double Offset
        {
            get { return _offset; }
            set { _offset = value; }
        }


        public override SplitGeometryToolTypeEnum ToolType { get { return SplitGeometryToolTypeEnum.ExtendFace; } }

        public override string DisplayName { get { return "Extend face"; } }


        public SplitByExtendedFace() : base()
        {
            _faceTypes = null;
            _offset = 0;
        }


        /// <summary>
        /// The deserialization constructor.
        /// </summary>
        /// <param name="info">Serialized data.</param> 
        /// <param name="context">The source and destination of a serialized 
        /// stream.</param> 
        public SplitByExtendedFace(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            // Entries are matched by name and unknown names are skipped. A missing entry leaves
            // its field at the type default (null face types, zero offset), because the
            // parameterless constructor does not run here.
            SerializationInfoEnumerator enumerator = info.GetEnumerator();
            while (enumerator.MoveNext())
            {
                SerializationEntry entry = enumerator.Current;
                switch (entry.Name)
                {
                    case "_faceTypes":
                        _faceTypes = (GeomFaceType[])entry.Value;
                        break;
                    case "_offset":
                        _offset = (double)entry.Value;
                        break;
                }
            }
        }


        /// <summary>
        /// True if the geometry type of a face can be extended past its 
        /// boundary. 
        /// </summary>
        /// <param name="faceType">The geometry type of a face.</param>
        public static bool CanBeExtended(GeomFaceType faceType)
        {
            // Only these five surface types count as extendable. Every other face type is kept in
            // the selection but adds nothing to the tool.
            return faceType == GeomFaceType.Plane || faceType == GeomFaceType.Cylinder ||
                   faceType == GeomFaceType.Cone || faceType == GeomFaceType.Sphere ||
                   faceType == GeomFaceType.Torus;
        }

        /// <summary>
        /// True if the face at the index of the face types is extended. 
        /// </summary>
        /// <param name="index">The index of the face.</param>
        public bool IsExtended(int index)
        {
            // A null type array or an out-of-range index, including a negative one, gives false
            // instead of throwing.
            return _faceTypes != null && index >= 0 && index < _faceTypes.Length && CanBeExtended(_faceTypes[index]);
        }

        /// <summary>
        /// The number of extended faces.
        /// </summary>
        public int GetNumberOfExtendedFaces()
        {
            // With no face types the count is 0, so CheckValidity reports that no face can be
            // extended.
            if (_faceTypes == null) { return 0; }
            int n = 0;
            for (int i = 0; i < _faceTypes.Length; i++)
            {
                if (CanBeExtended(_faceTypes[i])) { n++; }
            }
            return n;
        }


        public override void ClearSplitterSelection()
        {
            base.ClearSplitterSelection();
            // The face types describe the selected faces, so they are dropped together with the
            // splitter ids. The offset is a setting, not a selection, so it is kept.
            _faceTypes = null;
        }


        /// <summary>
        /// By default this function returns null, which means that the geometry feature 
        /// is valid. If it returns a string the g.f. is not valid.
        /// </summary>
        /// <returns>Geometry feature invalid reason.</returns>
        public override string CheckValidity()
        {
            // The empty-selection check comes first, so its message wins over the "none can be
            // extended" message when nothing is selected.
            if (_splitterIds == null || _splitterIds.Length == 0)
            {
                return "Select at least one face to extend into the splitting tool.";
            }
            if (GetNumberOfExtendedFaces() == 0)
            {
                return "None of the selected faces can be extended past its boundary.";
            }
            return null;
        }


        /// <summary>
        /// This function is required for serialization.
        /// Populates a System.Runtime.Serialization.SerializationInfo 
        /// with the data needed to serialize 
        /// the target object.
        /// </summary>
        /// <param name="info">The System.Runtime.Serialization.SerializationInfo 
        /// to populate with data.</param>
        /// <param name="context">The destination (see System.Runtime.Serialization.StreamingContext) 
        /// for this serialization.</param>
        /// <exception cref="System.Security.SecurityException">The caller does not 
        /// have the required permission</exception>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            // The keys must match the case labels in the deserialization constructor, or the value
            // is lost on load.
            info.AddValue("_faceTypes", _faceTypes, typeof(GeomFaceType[]));
            info.AddValue("_offset", _offset, typeof(double));
        }
    }
}
