using CaeGlobals;
using System;
using System.Runtime.Serialization;

namespace CaeMesh
{
    /// <summary>
    /// Offsets the selected surfaces of the geometry.
    /// </summary>
    [Serializable]
    public class FaceOffset : ISerializable
    {
        /// <summary>
        /// This class is not a GeometryFeature, so its CheckValidity is a separate method rather
        /// than an override.
        /// </summary>
        private int[] _creationIds;
        private CaeGlobals.Selection _creationData;
        private double _offset;

        public int[] CreationIds
        {
            get { return _creationIds; }
            set { _creationIds = value; }
        }

        public CaeGlobals.Selection CreationData
        {
            get { return _creationData; }
            set { _creationData = value; }
        }

        public double Offset
        {
            get { return _offset; }
            set { _offset = value; }
        }


        public FaceOffset()
        {
            _creationIds = null;
            _creationData = null;
            _offset = 0;
        }


        /// <summary>
        /// The deserialization constructor.
        /// </summary>
        /// <param name="info">Serialized data.</param> 
        /// <param name="context">The source and destination of a serialized 
        /// stream.</param> 
        public FaceOffset(SerializationInfo info, StreamingContext context)
        {
            // Entries are matched by name and unknown names are skipped. A missing entry leaves
            // null ids or a zero offset.
            SerializationInfoEnumerator enumerator = info.GetEnumerator();
            while (enumerator.MoveNext())
            {
                SerializationEntry entry = enumerator.Current;
                switch (entry.Name)
                {
                    case "_creationIds":
                        _creationIds = (int[])entry.Value;
                        break;
                    case "_creationData":
                        _creationData = (CaeGlobals.Selection)entry.Value;
                        break;
                    case "_offset":
                        _offset = (double)entry.Value;
                        break;
                }
            }
        }


        /// <summary>
        /// By default this function returns null, which means that the geometry feature 
        /// is valid. If it returns a string the g.f. is not valid.
        /// </summary>
        /// <returns>Geometry feature invalid reason.</returns>
        public string CheckValidity()
        {
            // Only the selection is checked. Any offset, including zero or a negative value,
            // passes.
            if (_creationIds == null || _creationIds.Length == 0)
            {
                return "Select at least one surface to offset.";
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
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // The keys must match the case labels in the deserialization constructor, or the value
            // is lost on load.
            info.AddValue("_creationIds", _creationIds, typeof(int[]));
            info.AddValue("_creationData", _creationData, typeof(CaeGlobals.Selection));
            info.AddValue("_offset", _offset, typeof(double));
        }
    }
}
