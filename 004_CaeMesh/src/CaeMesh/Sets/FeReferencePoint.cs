/*
 * Describes reference points: what their coordinates were made from, which directions they follow,
 * and the point itself with its two node ids. FeReferencePoint keeps x, y and z as
 * EquationContainers, along with the region and selection it was created from. Its reference and
 * rotational node ids stay -1 until assigned. DeepCopy clones the containers, arrays, motion and
 * selection, so the copy can be edited on its own.
 */
using CaeGlobals;
using System;
using System.Drawing;
using System.Linq;

namespace CaeMesh
{
    [Serializable]
    public enum FeReferencePointCreatedFrom
    {
        Coordinates,
        OnPoint,
        BetweenTwoPoints,
        CircleCenter,
        BoundingBoxCenter,
        CenterOfGravity
    }

    /// <summary>
    /// The translational directions in which a reference point follows the nodes it is connected to, e.g. the
    /// coupled directions of a kinematic coupling; a rigid body follows in all of them.
    /// </summary>
    [Serializable]
    public class FeReferencePointMotion
    {
        /// <summary>
        /// One flag per direction, indexed 0 to 2; all are true by default.
        /// </summary>
        public bool[] FollowedDirections { get; set; }

        public FeReferencePointMotion()
        {
            FollowedDirections = new bool[] { true, true, true };
        }

        public bool IsDirectionFollowed(int index)
        {
            // An index outside the array throws IndexOutOfRangeException.
            return FollowedDirections[index];
        }
    }

    /// <summary>
    /// A point with two nodes, a reference and a rotational node, used by rigid bodies and couplings.
    /// </summary>
    [Serializable]
    public class FeReferencePoint : NamedClass, IMultiRegion
    {
        #region Fields

        private EquationContainer _x;
        private EquationContainer _y;
        private EquationContainer _z;
        /// <summary>
        /// Set only by the constructors; true after the 2D constructor.
        /// </summary>
        private bool _twoD;
        private bool _nameVisible;
        private Color _color;
        private FeReferencePointCreatedFrom _createdFrom;
        private string _regionName;
        private RegionTypeEnum _regionType;
        private int[] _creationIds;
        private Selection _creationData;
        /// <summary>
        /// Ids of the two nodes; -1 until assigned.
        /// </summary>
        private int _refNodeId;
        private int _rotNodeId;
        private FeReferencePointMotion _motion;

        #endregion

        #region Properties

        public EquationContainer X { get { return _x; } set { _x = value; } }
        public EquationContainer Y { get { return _y; } set { _y = value; } }
        public EquationContainer Z { get { return _z; } set { _z = value; } }
        public bool TwoD { get { return _twoD; } }
        public bool NameVisible { get { return _nameVisible; } set { _nameVisible = value; } }
        public Color Color { get { return _color; } set { _color = value; } }
        public FeReferencePointCreatedFrom CreatedFrom { get { return _createdFrom; } set { _createdFrom = value; } }
        /// <summary>The region (node set, surface or part) the point was created from.</summary>
        public string RegionName { get { return _regionName; } set { _regionName = value; } }
        public RegionTypeEnum RegionType { get { return _regionType; } set { _regionType = value; } }
        public int[] CreationIds { get { return _creationIds; } set { _creationIds = value; } }
        public Selection CreationData { get { return _creationData; } set { _creationData = value; } }
        public int RefNodeId { get { return _refNodeId; } set { _refNodeId = value; } }
        public int RotNodeId { get { return _rotNodeId; } set { _rotNodeId = value; } }
        public FeReferencePointMotion Motion { get { return _motion; } set { _motion = value; } }
        /// <summary>
        /// Both ids must be positive, so with the -1 defaults this is false.
        /// </summary>
        public bool HasNodeIds { get { return _refNodeId > 0 && _rotNodeId > 0; } }

        #endregion

        #region Constructors

        /// <summary>
        /// Chains to the 3D constructor with z = 0, which sets _twoD to false; it becomes true only
        /// afterwards.
        /// </summary>
        public FeReferencePoint(string name, double x, double y)
            : this(name, x, y, 0)
        {
            _twoD = true;
        }
        public FeReferencePoint(string name, double x, double y, double z)
            : base(name)
        {
            // Each coordinate is an EquationContainer typed with StringLengthConverter.
            _x = new EquationContainer(typeof(StringLengthConverter), x);
            _y = new EquationContainer(typeof(StringLengthConverter), y);
            _z = new EquationContainer(typeof(StringLengthConverter), z);
            _twoD = false;
            _nameVisible = true;
            _color = Color.Black;
            _createdFrom = FeReferencePointCreatedFrom.Coordinates;
            _regionName = null;
            _regionType = RegionTypeEnum.None;
            _creationIds = null;
            _creationData = null;
            _refNodeId = -1;
            _rotNodeId = -1;
            // A new motion follows all three directions.
            _motion = new FeReferencePointMotion();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns a new array on each call.
        /// </summary>
        public double[] Coor()
        {
            return new double[] { _x.Value, _y.Value, _z.Value };
        }
        public FeReferencePoint DeepCopy()
        {
            // MemberwiseClone copies the value fields, Color included, and shares the strings; the
            // references that can change are replaced below.
            FeReferencePoint copy = (FeReferencePoint)MemberwiseClone();
            copy._x = _x.DeepClone();
            copy._y = _y.DeepClone();
            copy._z = _z.DeepClone();
            copy._creationIds = _creationIds?.ToArray();
            // A new motion with a copy of the flags, so editing the copy's directions leaves the
            // original unchanged; _motion must not be null here.
            copy._motion = new FeReferencePointMotion { FollowedDirections = _motion.FollowedDirections.ToArray() };
            copy._creationData = _creationData?.DeepCopy(true, true);
            return copy;
        }

        #endregion
    }
}
