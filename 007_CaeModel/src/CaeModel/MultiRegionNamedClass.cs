/*
 * Base for named model items that apply to one region: it stores the region's name and type given
 * at construction, plus creation ids and a selection that start out null. Subclasses pass their
 * region through this constructor, as the material orientation and the history outputs do. Both
 * region properties are virtual, so a subclass can change how they are read or set.
 */
using System;
using CaeGlobals;

namespace CaeModel
{
    /// <summary>
    /// A named model item applied to one region: a named set, surface, reference point or a selection.
    /// </summary>
    [Serializable]
    public abstract class MultiRegionNamedClass : NamedClass, IMultiRegion
    {
        // Variables                                                                                                                
        protected string _regionName;
        protected RegionTypeEnum _regionType;
        protected int[] _creationIds;
        protected Selection _creationData;


        // Properties                                                                                                               
        public virtual string RegionName { get { return _regionName; } set { _regionName = value; } }
        public virtual RegionTypeEnum RegionType { get { return _regionType; } set { _regionType = value; } }
        public int[] CreationIds { get { return _creationIds; } set { _creationIds = value; } }
        public Selection CreationData { get { return _creationData; } set { _creationData = value; } }


        // Constructors                                                                                                             
        public MultiRegionNamedClass(string name, string regionName, RegionTypeEnum regionType)
            : base(name)
        {
            _regionName = regionName;
            _regionType = regionType;
            // Null until set through CreationIds and CreationData; code reading them must allow
            // for null.
            _creationIds = null;
            _creationData = null;
        }
    }
}
