/*
 * Holds the global size and option values of a Netgen mesh, reports Netgen as its mesher and
 * implements ISerializable by hand. Each meshing value is kept in five places that must agree:
 * Reset sets the defaults, CopyFrom copies, Equals compares, GetObjectData writes each value under
 * its field name, and the serialization constructor reads those names back. The reading
 * constructor calls Reset first, so a stream that lacks some entries still gives usable defaults.
 * Name, flags and selection go along with copies and streams but are left out of Equals.
 */
using CaeGlobals;
using System;
using System.Runtime.Serialization;

namespace CaeMesh
{
    /// <summary>
    /// The sizes and options of the Netgen mesh of the selected parts. Gmsh, Mmg and the local mesh
    /// sizes use their maximum and minimum size too.
    /// </summary>
    [Serializable]
    public class MeshingParameters : MeshSetupItem, ISerializable
    {
        // Variables                                                                                                                
        private double _maxH;
        private double _minH;
        private double _grading;
        private double _elementsPerEdge;
        private double _elementsPerCurve;
        private bool _secondOrder;
        private bool _midsideNodesOnGeometry;
        /// <summary>
        /// The absolute MaxH/MinH pair and the FactorMax/FactorMin pair are both kept whatever this
        /// flag is, so switching it brings back the earlier values of the other pair.
        /// </summary>
        private bool _relativeSize;
        private double _factorMax;
        private double _factorMin;
        private bool _splitCompoundMesh;
        private bool _mergeCompoundParts;
        private bool _mergeCells;
        private bool _advancedView;


        // Properties                                                                                                               
        public override MesherTypeEnum MesherType { get { return MesherTypeEnum.Netgen; } }
        public double MaxH { get { return _maxH; } set { _maxH = value; } }
        public double MinH { get { return _minH; } set { _minH = value; } }
        public double Grading { get { return _grading; } set { _grading = value; } }
        public double ElementsPerEdge { get { return _elementsPerEdge; } set { _elementsPerEdge = value; } }
        public double ElementsPerCurve { get { return _elementsPerCurve; } set { _elementsPerCurve = value; } }
        public bool SecondOrder { get { return _secondOrder; } set { _secondOrder = value; } }
        public bool MidsideNodesOnGeometry { get { return _midsideNodesOnGeometry; } set { _midsideNodesOnGeometry = value; } }
        /// <summary>
        /// True if the Netgen mesh is sized by the factors times the bounding box diagonal of each part.
        /// </summary>
        public bool RelativeSize { get { return _relativeSize; } set { _relativeSize = value; } }
        /// <summary>
        /// The default factors of 0.1 and 0.001 keep the maximum one hundred times the minimum.
        /// </summary>
        public double FactorMax { get { return _factorMax; } set { _factorMax = value; } }
        public double FactorMin { get { return _factorMin; } set { _factorMin = value; } }
        public bool SplitCompoundMesh { get { return _splitCompoundMesh; } set { _splitCompoundMesh = value; } }
        public bool MergeCompoundParts { get { return _mergeCompoundParts; } set { _mergeCompoundParts = value; } }
        public bool MergeCells { get { return _mergeCells; } set { _mergeCells = value; } }
        public bool AdvancedView { get { return _advancedView; } set { _advancedView = value; } }


        // Constructors                                                                                                             
        public MeshingParameters(string name)
            : base(name)
        {
            // Reset fills every meshing value. The base constructor has already left the ids and
            // the selection null.
            Reset();
        }
        public MeshingParameters(MeshingParameters meshingParameters)
            : base(meshingParameters)
        {
            // base(meshingParameters) has already copied the name, flags and selection, and
            // CopyFrom copies them once more before the meshing values.
            CopyFrom(meshingParameters);
        }
        /// <summary>
        /// Serialization constructor: the placeholder name given to the base is replaced whenever
        /// the stream holds a _name entry.
        /// </summary>
        public MeshingParameters(SerializationInfo info, StreamingContext context)
            : base("Meshing_Parameters")
        {
            // Defaults are set before reading, so any value absent from the stream keeps its Reset
            // value instead of zero or false.
            Reset();
            foreach (SerializationEntry entry in info)
            {
                // Entry names not listed here are skipped without error. Each cast unboxes
                // exactly, so an entry stored as another type, such as an int under _maxH, throws
                // InvalidCastException.
                switch (entry.Name)
                {
                    case "_name": _name = (string)entry.Value; break;
                    case "_active": _active = (bool)entry.Value; break;
                    case "_visible": _visible = (bool)entry.Value; break;
                    case "_valid": _valid = (bool)entry.Value; break;
                    case "_internal": _internal = (bool)entry.Value; break;
                    case "_creationIds": _creationIds = (int[])entry.Value; break;
                    case "_creationData": _creationData = (Selection)entry.Value; break;
                    case "_maxH": _maxH = (double)entry.Value; break;
                    case "_minH": _minH = (double)entry.Value; break;
                    case "_grading": _grading = (double)entry.Value; break;
                    case "_elementsPerEdge": _elementsPerEdge = (double)entry.Value; break;
                    case "_elementsPerCurve": _elementsPerCurve = (double)entry.Value; break;
                    case "_secondOrder": _secondOrder = (bool)entry.Value; break;
                    case "_midsideNodesOnGeometry": _midsideNodesOnGeometry = (bool)entry.Value; break;
                    case "_relativeSize": _relativeSize = (bool)entry.Value; break;
                    case "_factorMax": _factorMax = (double)entry.Value; break;
                    case "_factorMin": _factorMin = (double)entry.Value; break;
                    case "_splitCompoundMesh": _splitCompoundMesh = (bool)entry.Value; break;
                    case "_mergeCompoundParts": _mergeCompoundParts = (bool)entry.Value; break;
                    case "_mergeCells": _mergeCells = (bool)entry.Value; break;
                    case "_advancedView": _advancedView = (bool)entry.Value; break;
                }
            }
        }


        // Methods                                                                                                                  
        public virtual void Reset()
        {
            // Only the meshing values are reset; name, flags, ids and selection stay as they are.
            // Reset is virtual and is called from constructors, so an override runs before the
            // derived constructor body has set its own fields. The defaults give a maximum size of
            // 1000, no minimum and a grading of 0.3.
            _maxH = 1000;
            _minH = 0;
            _grading = 0.3;
            _elementsPerEdge = 2;
            _elementsPerCurve = 2;
            _secondOrder = true;
            _midsideNodesOnGeometry = false;
            _relativeSize = false;
            _factorMax = 0.1;
            _factorMin = 0.001;
            _splitCompoundMesh = false;
            _mergeCompoundParts = false;
            _mergeCells = false;
            _advancedView = false;
        }
        /// <summary>
        /// Copies the name, the selection and the meshing values of the given parameters.
        /// </summary>
        public void CopyFrom(MeshingParameters meshingParameters)
        {
            // Copies the base fields first, with a fresh ids array and a fresh selection, then
            // each meshing value. A new field must be added here, in Reset, in Equals and in both
            // serialization members.
            CopyMeshSetupItemFrom(meshingParameters);
            _maxH = meshingParameters._maxH;
            _minH = meshingParameters._minH;
            _grading = meshingParameters._grading;
            _elementsPerEdge = meshingParameters._elementsPerEdge;
            _elementsPerCurve = meshingParameters._elementsPerCurve;
            _secondOrder = meshingParameters._secondOrder;
            _midsideNodesOnGeometry = meshingParameters._midsideNodesOnGeometry;
            _relativeSize = meshingParameters._relativeSize;
            _factorMax = meshingParameters._factorMax;
            _factorMin = meshingParameters._factorMin;
            _splitCompoundMesh = meshingParameters._splitCompoundMesh;
            _mergeCompoundParts = meshingParameters._mergeCompoundParts;
            _mergeCells = meshingParameters._mergeCells;
            _advancedView = meshingParameters._advancedView;
        }
        /// <summary>
        /// True if the two parameters mesh alike: all meshing values are equal.
        /// </summary>
        public static bool Equals(MeshingParameters first, MeshingParameters second)
        {
            // When either argument is null, the result is true only if both are null. Otherwise
            // the name, flags and selection are ignored.
            if (first == null || second == null) return first == second;
            // Doubles are compared exactly, so a MaxH of 0.1 + 0.2 does not equal a MaxH of 0.3.
            // AdvancedView is compared as well, so two parameters that differ only in it are
            // unequal.
            return first._maxH == second._maxH && first._minH == second._minH && first._grading == second._grading &&
                   first._elementsPerEdge == second._elementsPerEdge && first._elementsPerCurve == second._elementsPerCurve &&
                   first._secondOrder == second._secondOrder &&
                   first._midsideNodesOnGeometry == second._midsideNodesOnGeometry &&
                   first._relativeSize == second._relativeSize && first._factorMax == second._factorMax &&
                   first._factorMin == second._factorMin && first._splitCompoundMesh == second._splitCompoundMesh &&
                   first._mergeCompoundParts == second._mergeCompoundParts && first._mergeCells == second._mergeCells &&
                   first._advancedView == second._advancedView;
        }
        // ISerialization
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Each name written here must match a case in the serialization constructor. Otherwise
            // that value comes back on reading as its Reset default or as the constructor's
            // starting value.
            info.AddValue("_name", _name, typeof(string));
            info.AddValue("_active", _active, typeof(bool));
            info.AddValue("_visible", _visible, typeof(bool));
            info.AddValue("_valid", _valid, typeof(bool));
            info.AddValue("_internal", _internal, typeof(bool));
            info.AddValue("_creationIds", _creationIds, typeof(int[]));
            info.AddValue("_creationData", _creationData, typeof(Selection));
            info.AddValue("_maxH", _maxH, typeof(double));
            info.AddValue("_minH", _minH, typeof(double));
            info.AddValue("_grading", _grading, typeof(double));
            info.AddValue("_elementsPerEdge", _elementsPerEdge, typeof(double));
            info.AddValue("_elementsPerCurve", _elementsPerCurve, typeof(double));
            info.AddValue("_secondOrder", _secondOrder, typeof(bool));
            info.AddValue("_midsideNodesOnGeometry", _midsideNodesOnGeometry, typeof(bool));
            info.AddValue("_relativeSize", _relativeSize, typeof(bool));
            info.AddValue("_factorMax", _factorMax, typeof(double));
            info.AddValue("_factorMin", _factorMin, typeof(double));
            info.AddValue("_splitCompoundMesh", _splitCompoundMesh, typeof(bool));
            info.AddValue("_mergeCompoundParts", _mergeCompoundParts, typeof(bool));
            info.AddValue("_mergeCells", _mergeCells, typeof(bool));
            info.AddValue("_advancedView", _advancedView, typeof(bool));
        }
    }
}
