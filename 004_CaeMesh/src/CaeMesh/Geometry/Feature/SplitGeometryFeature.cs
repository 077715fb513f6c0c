using CaeGlobals;
using System;
using System.Linq;
using System.Runtime.Serialization;

namespace CaeMesh
{
    /// <summary>
    /// The base of every geometry feature that cuts the geometry by a tool.
    /// </summary>
    [Serializable]
    public abstract class GeometryFeature : ISerializable
    {
        /// <summary>
        /// Derived classes must call base(info, context) and base.GetObjectData, or these fields
        /// are lost on save and load.
        /// </summary>
        protected RegionTypeEnum _regionType;
        protected SplitTypeEnum _splitType;
        protected string[] _partNames;
        protected int[] _creationIds;
        protected CaeGlobals.Selection _creationData;
        protected int[] _splitterIds;
        protected CaeGlobals.Selection _splitterData;
        protected double _fuzzyValue;
        protected SplitToolSymbol _toolSymbol;

        public abstract SplitGeometryToolTypeEnum ToolType { get; }

        public abstract string DisplayName { get; }

        public RegionTypeEnum RegionType
        {
            get { return _regionType; }
            set { _regionType = value; }
        }

        public SplitTypeEnum SplitType
        {
            get { return _splitType; }
            set { _splitType = value; }
        }

        public string[] PartNames
        {
            get { return _partNames; }
            set { _partNames = value; }
        }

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

        public int[] SplitterIds
        {
            get { return _splitterIds; }
            set { _splitterIds = value; }
        }

        public CaeGlobals.Selection SplitterData
        {
            get { return _splitterData; }
            set { _splitterData = value; }
        }

        public double FuzzyValue
        {
            get { return _fuzzyValue; }
            set 
            { 
                _fuzzyValue = value;
                // A negative fuzzy value is clamped to 0, so -0.1 is stored as 0. Deserialization
                // assigns the field directly and does not clamp.
                if (_fuzzyValue < 0) { _fuzzyValue = 0; }
            }
        }

        public SplitToolSymbol ToolSymbol
        {
            get { return _toolSymbol; }
            set { _toolSymbol = value; }
        }


        public GeometryFeature()
        {
            // A new feature defaults to a user-defined region split as a solid. Some derived types
            // change the split type after this runs.
            _regionType = RegionTypeEnum.RegionUserDefined;
            _splitType = SplitTypeEnum.Solid;
            _partNames = null;
            _creationIds = null;
            _creationData = null;
            _splitterIds = null;
            _splitterData = null;
            _fuzzyValue = 0;
            _toolSymbol = null;
        }


        /// <summary>
        /// The deserialization constructor.
        /// </summary>
        /// <param name="info">Serialized data.</param> 
        /// <param name="context">The source and destination of a serialized 
        /// stream.</param> 
        public GeometryFeature(SerializationInfo info, StreamingContext context)
        {
            // Only base entries are read here and the others are skipped. Derived constructors
            // enumerate the same data again for their own fields. Missing entries leave the type
            // default.
            SerializationInfoEnumerator enumerator = info.GetEnumerator();
            while (enumerator.MoveNext())
            {
                SerializationEntry entry = enumerator.Current;
                switch (entry.Name)
                {
                    case "_regionType":
                        _regionType = (RegionTypeEnum)entry.Value;
                        break;
                    case "_splitType":
                        _splitType = (SplitTypeEnum)entry.Value;
                        break;
                    case "_partNames":
                        _partNames = (string[])entry.Value;
                        break;
                    case "_creationIds":
                        _creationIds = (int[])entry.Value;
                        break;
                    case "_creationData":
                        _creationData = (CaeGlobals.Selection)entry.Value;
                        break;
                    case "_splitterIds":
                        _splitterIds = (int[])entry.Value;
                        break;
                    case "_splitterData":
                        _splitterData = (CaeGlobals.Selection)entry.Value;
                        break;
                    case "_fuzzyValue":
                        _fuzzyValue = (double)entry.Value;
                        break;
                    case "_toolSymbol":
                        _toolSymbol = (SplitToolSymbol)entry.Value;
                        break;
                }
            }
        }


        /// <summary>
        /// Copies the region definition of the given feature into this feature.
        /// </summary>
        /// <param name="geometryFeature">The geometry feature whose region 
        /// definition is copied.</param>
        public void CopyRegionFrom(GeometryFeature geometryFeature)
        {
            // The argument must not be null. Only the region settings are copied; the splitter and
            // tool symbol stay unchanged. The arrays are copied with ToArray, so later edits to
            // either feature do not affect the other. A null source value gives null.
            _regionType = geometryFeature.RegionType;
            _splitType = geometryFeature.SplitType;
            _partNames = geometryFeature.PartNames?.ToArray();
            _creationIds = geometryFeature.CreationIds?.ToArray();
            _creationData = geometryFeature.CreationData?.DeepCopy(true, false);
            _fuzzyValue = geometryFeature.FuzzyValue;
        }

        /// <summary>
        /// Clears the selected region of the geometry.
        /// </summary>
        public void ClearRegionSelection()
        {
            // The region type, split type, part names and fuzzy value are kept; only the picked
            // region is cleared.
            _creationIds = null;
            _creationData = null;
        }

        /// <summary>
        /// Clears the selected splitter of the geometry.
        /// </summary>
        public virtual void ClearSplitterSelection()
        {
            // Overrides call this first and then clear their own selection-derived data.
            _splitterIds = null;
            _splitterData = null;
        }


        /// <summary>
        /// By default this function returns null, which means that the geometry feature 
        /// is valid. If it returns a string the g.f. is not valid.
        /// </summary>
        /// <returns>Geometry feature invalid reason.</returns>
        public abstract string CheckValidity();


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
        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // The keys must match the case labels in the deserialization constructor.
            info.AddValue("_regionType", _regionType, typeof(RegionTypeEnum));
            info.AddValue("_splitType", _splitType, typeof(SplitTypeEnum));
            info.AddValue("_partNames", _partNames, typeof(string[]));
            info.AddValue("_creationIds", _creationIds, typeof(int[]));
            info.AddValue("_creationData", _creationData, typeof(CaeGlobals.Selection));
            info.AddValue("_splitterIds", _splitterIds, typeof(int[]));
            info.AddValue("_splitterData", _splitterData, typeof(CaeGlobals.Selection));
            info.AddValue("_fuzzyValue", _fuzzyValue, typeof(double));
            info.AddValue("_toolSymbol", _toolSymbol, typeof(SplitToolSymbol));
        }
    }
}
