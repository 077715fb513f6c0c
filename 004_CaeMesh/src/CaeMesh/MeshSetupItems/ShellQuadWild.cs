/*
 * Holds the options of a QuadWild quadrilateral remeshing of shell parts and reports QuadWild as
 * its mesher. The options are the mesher of the starting triangulation, the flow profile and
 * alpha, switches for preview, smoothing, file keeping and debugging, singularity and patch count
 * search settings, a boundary layer mode, and the same transfinite settings that NetgenMesh holds.
 * The copy constructor lets the base copy the name, flags and selection, then copies every option.
 * Nothing here checks ranges.
 */
using System;

namespace CaeMesh
{
    /// <summary>
    /// Remeshes the selected shell parts into quadrilaterals with QuadWild: the triangulation it
    /// starts from, the flow profile and the options of its stages.
    /// </summary>
    [Serializable]
    public class ShellQuadWild : MeshSetupItem
    {
        // Variables                                                                                                                
        private bool _preview;
        private bool _smooth;
        /// <summary>
        /// The setter accepts any double, so keeping alpha within the 0 to 1 range given in its
        /// property comment is up to the caller. The default is 0.02.
        /// </summary>
        private double _alpha;
        /// <summary>
        /// Typed as MesherTypeEnum, so any mesher value can be stored here. New items start with
        /// Gmsh.
        /// </summary>
        private MesherTypeEnum _triangulationMesher;
        private QuadWildFlowProfileEnum _flowProfile;
        private bool _keepFilesOnFailure;
        private bool _debugVisualization;
        private bool _oldAlgorithm;
        private bool _pinEdgeNodes;
        private bool _edgeRotations;
        private double _singularityPosition;
        private int _countSearch;
        /// <summary>
        /// The enum values follow QuadWild's boundary_layer numbers, so Off is 0, which is also the
        /// default.
        /// </summary>
        private QuadWildBoundaryLayerEnum _boundaryLayer;
        private TransfiniteThreeSidedEnum _transfiniteThreeSided;
        private bool _transfiniteFourSided;
        private double _transfiniteAngleDeg;


        // Properties                                                                                                               
        public override MesherTypeEnum MesherType { get { return MesherTypeEnum.QuadWild; } }
        /// <summary>
        /// True if only the triangulation given to QuadWild is imported.
        /// </summary>
        public bool Preview { get { return _preview; } set { _preview = value; } }
        public bool Smooth { get { return _smooth; } set { _smooth = value; } }
        /// <summary>
        /// The QuadWild alpha between 0 and 1: the weight of the singularity regularity against the isometry.
        /// </summary>
        public double Alpha { get { return _alpha; } set { _alpha = value; } }
        public MesherTypeEnum TriangulationMesher { get { return _triangulationMesher; } set { _triangulationMesher = value; } }
        public QuadWildFlowProfileEnum FlowProfile { get { return _flowProfile; } set { _flowProfile = value; } }
        public bool KeepFilesOnFailure { get { return _keepFilesOnFailure; } set { _keepFilesOnFailure = value; } }
        public bool DebugVisualization { get { return _debugVisualization; } set { _debugVisualization = value; } }
        public bool OldAlgorithm { get { return _oldAlgorithm; } set { _oldAlgorithm = value; } }
        public bool PinEdgeNodes { get { return _pinEdgeNodes; } set { _pinEdgeNodes = value; } }
        public bool EdgeRotations { get { return _edgeRotations; } set { _edgeRotations = value; } }
        public double SingularityPosition { get { return _singularityPosition; } set { _singularityPosition = value; } }
        /// <summary>
        /// The number of search rounds of the patch counts; 0 does not search.
        /// </summary>
        public int CountSearch { get { return _countSearch; } set { _countSearch = value; } }
        public QuadWildBoundaryLayerEnum BoundaryLayer { get { return _boundaryLayer; } set { _boundaryLayer = value; } }
        public TransfiniteThreeSidedEnum TransfiniteThreeSided { get { return _transfiniteThreeSided; } set { _transfiniteThreeSided = value; } }
        /// <summary>
        /// Derived on each read from TransfiniteThreeSided: true for every mode except No. It has
        /// no setter.
        /// </summary>
        public bool IsTransfiniteThreeSided { get { return _transfiniteThreeSided != TransfiniteThreeSidedEnum.No; } }
        public bool TransfiniteFourSided { get { return _transfiniteFourSided; } set { _transfiniteFourSided = value; } }
        public double TransfiniteAngleDeg { get { return _transfiniteAngleDeg; } set { _transfiniteAngleDeg = value; } }


        // Constructors                                                                                                             
        public ShellQuadWild(string name)
            : base(name)
        {
            // The defaults give a full remesh rather than a preview, smoothing on, the Align flow
            // profile, no boundary layer, and every file keeping, debug and alternative algorithm
            // switch off.
            _preview = false;
            _smooth = true;
            _alpha = 0.02;
            _triangulationMesher = MesherTypeEnum.Gmsh;
            _flowProfile = QuadWildFlowProfileEnum.Align;
            _keepFilesOnFailure = false;
            _debugVisualization = false;
            _oldAlgorithm = false;
            _pinEdgeNodes = false;
            _edgeRotations = false;
            // The singularity position starts at 0. Count search also starts at 0, which by the
            // CountSearch comment means no search.
            _singularityPosition = 0;
            _countSearch = 0;
            _boundaryLayer = QuadWildBoundaryLayerEnum.Off;
            _transfiniteThreeSided = TransfiniteThreeSidedEnum.No;
            _transfiniteFourSided = false;
            // The transfinite defaults match NetgenMesh: three sided off, four sided off and 135
            // degrees.
            _transfiniteAngleDeg = 135;
        }
        public ShellQuadWild(ShellQuadWild shellQuadWild)
            : base(shellQuadWild)
        {
            // All sixteen options are copied by assignment. An option added to the class needs a
            // line here as well as a default in the name constructor, or copies get its zero
            // value.
            _preview = shellQuadWild._preview;
            _smooth = shellQuadWild._smooth;
            _alpha = shellQuadWild._alpha;
            _triangulationMesher = shellQuadWild._triangulationMesher;
            _flowProfile = shellQuadWild._flowProfile;
            _keepFilesOnFailure = shellQuadWild._keepFilesOnFailure;
            _debugVisualization = shellQuadWild._debugVisualization;
            _oldAlgorithm = shellQuadWild._oldAlgorithm;
            _pinEdgeNodes = shellQuadWild._pinEdgeNodes;
            _edgeRotations = shellQuadWild._edgeRotations;
            _singularityPosition = shellQuadWild._singularityPosition;
            _countSearch = shellQuadWild._countSearch;
            _boundaryLayer = shellQuadWild._boundaryLayer;
            _transfiniteThreeSided = shellQuadWild._transfiniteThreeSided;
            _transfiniteFourSided = shellQuadWild._transfiniteFourSided;
            _transfiniteAngleDeg = shellQuadWild._transfiniteAngleDeg;
        }
    }
}
