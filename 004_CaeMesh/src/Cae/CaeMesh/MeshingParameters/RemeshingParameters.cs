/*
 * Holds the settings for remeshing a named region of faces: the region and its type, a Hausdorff
 * value and whether model edges are kept, on top of the meshing parameters copied at construction.
 * The four fields are written to serialization by name and read back by the serialization
 * constructor. Reset returns them to the constructor's defaults and clears the region.
 */
using CaeGlobals;
using System;
using System.Runtime.Serialization;

namespace CaeMesh
{
    [Serializable]
    public class RemeshingParameters : MeshingParameters, IMultiRegion, ISerializable
    {
        // IMultiRefion

        RegionTypeEnum _regionType;
        public RegionTypeEnum RegionType
        {
            get { return _regionType; }
            set { _regionType = value; }
        }

        // Remeshing (Faces only)

        string _regionName;
        public string RegionName
        {
            get { return _regionName; }
            set { _regionName = value; }
        }

        double _hausdorff;
        public double Hausdorff
        {
            get { return _hausdorff; }
            set
            {
                // Zero and negative values are refused, so a value set through this property is
                // always positive; the constructor and deserialization write the field directly
                // without this check.
                if (value <= 0)
                {
                    string message = "The value must be larger than 0.";
                    throw new Exception(message);
                }
                _hausdorff = value;
            }
        }

        bool _keepModelEdges;
        public bool KeepModelEdges
        {
            get { return _keepModelEdges; }
            set { _keepModelEdges = value; }
        }

        // Constructors

        public RemeshingParameters(string regionName, RegionTypeEnum regionType,
                                   MeshingParameters meshingParameters)
            : base(meshingParameters)
        {
            _regionName = regionName;
            _regionType = regionType;
            // Defaults shared with Reset: a Hausdorff value of 0.01 and model edges kept.
            _hausdorff = 0.01;
            _keepModelEdges = true;
        }

        // Serialization

        public RemeshingParameters(SerializationInfo info, StreamingContext context) :
                                 base(info, context)
        {
            // Entries are matched by name, so their order does not matter, and names not listed
            // here, such as those of the base class, fall through. A field whose entry is absent
            // keeps the language default (null, 0 or false), not the constructor's defaults.
            foreach (SerializationEntry entry in info)
            {
                switch (entry.Name)
                {
                    // IMultiRefion
                    case "_regionType":
                        _regionType = (RegionTypeEnum)entry.Value;
                        break;
                    // Remeshing
                    case "_regionName":
                        _regionName = (string)entry.Value;
                        break;
                    case "_hausdorff":
                        _hausdorff = (double)entry.Value;
                        break;
                    case "_keepModelEdges":
                        _keepModelEdges = (bool)entry.Value;
                        break;
                }
            }
        }

        // Methods

        public override void Reset()
        {
            // The base settings are reset first. The Hausdorff value and the edge flag then return
            // to the constructor's values.
            base.Reset();
            _regionName = null;
            _regionType = (RegionTypeEnum)(-1);
            _hausdorff = 0.01;
            _keepModelEdges = true;
        }

        public new void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // These keys must match the case labels of the serialization constructor, or a saved
            // value is skipped on reading.
            base.GetObjectData(info, context);
            info.AddValue("_regionType", _regionType, typeof(RegionTypeEnum));
            info.AddValue("_regionName", _regionName, typeof(string));
            info.AddValue("_hausdorff", _hausdorff, typeof(double));
            info.AddValue("_keepModelEdges", _keepModelEdges, typeof(bool));
        }
    }
}
