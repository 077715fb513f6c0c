/*
 * Holds the settings of a sweep mesh on top of the gmsh settings of its base class, plus the block
 * data found for the selection. The 2D algorithm also chooses the source mesher: QuadWild selects
 * QuadWild, any gmsh algorithm selects gmsh, and the QuadWild fields sit beside it. The Block and
 * LayerGroup arrays hold surface id groups, layer edge groups and arrow and axis vectors as jagged
 * arrays, and their setters take them as given. CopyFrom copies the gmsh settings through the base
 * and then every field here.
 */
using System;

namespace CaeMesh
{
    /// <summary>
    /// Sweeps the selected solids: the source surfaces are meshed by gmsh or QuadWild and the mesh
    /// is swept along the side surfaces to the targets. The sweep blocks found for the selection
    /// are kept with the item, for their display.
    /// </summary>
    [Serializable]
    public class SweepMesh : GmshSetupItem
    {
        // Variables                                                                                                                
        private int _numberOfGlobalSmoothSteps;
        private SweepAlgorithmMesh2DEnum _sweepAlgorithmMesh2D;
        private SweepSourceTypeEnum _sourceType;
        private QuadWildFlowProfileEnum _quadWildFlowProfile;
        private double _quadWildAlpha;
        private bool _quadWildSmooth;
        private bool _quadWildFallbackToGmsh;
        private SweepSymmetryEnum _symmetry;
        /// <summary>
        /// The block arrays stay null after the name constructor until a caller assigns them.
        /// </summary>
        private int[][] _blockSourceSurfaceIds;
        private int[][] _blockSideSurfaceIds;
        private int[][] _blockTargetSurfaceIds;
        private int[][][] _layerGroupEdgeIds;
        private double[][] _blockArrowStarts;
        private double[][] _blockArrowDirections;
        private double[][] _blockRevolveAxes;


        // Properties                                                                                                               
        public int NumberOfGlobalSmoothSteps { get { return _numberOfGlobalSmoothSteps; } set { _numberOfGlobalSmoothSteps = value; } }
        public SweepAlgorithmMesh2DEnum SweepAlgorithmMesh2D { get { return _sweepAlgorithmMesh2D; } set { _sweepAlgorithmMesh2D = value; } }
        public SweepSourceMesherEnum SourceMesher
        {
            get
            {
                // Derived on each read and has no field of its own. QuadWild gives QUADWILD, and
                // every other value, including the default FrontalDelaunayForQuads, gives GMSH. To
                // change the source mesher, set SweepAlgorithmMesh2D.
                return _sweepAlgorithmMesh2D == SweepAlgorithmMesh2DEnum.QuadWild ? SweepSourceMesherEnum.QUADWILD
                                                                                   : SweepSourceMesherEnum.GMSH;
            }
        }
        public SweepSourceTypeEnum SourceType { get { return _sourceType; } set { _sourceType = value; } }
        public QuadWildFlowProfileEnum QuadWildFlowProfile { get { return _quadWildFlowProfile; } set { _quadWildFlowProfile = value; } }
        public double QuadWildAlpha { get { return _quadWildAlpha; } set { _quadWildAlpha = value; } }
        public bool QuadWildSmooth { get { return _quadWildSmooth; } set { _quadWildSmooth = value; } }
        /// <summary>
        /// True if a QuadWild source mesh below the quality limit is replaced by the gmsh mesh.
        /// </summary>
        public bool QuadWildFallbackToGmsh { get { return _quadWildFallbackToGmsh; } set { _quadWildFallbackToGmsh = value; } }
        /// <summary>
        /// Symmetry has two values, so HasSymmetry is true for Automatic, which is the default, and
        /// false only for Off.
        /// </summary>
        public SweepSymmetryEnum Symmetry { get { return _symmetry; } set { _symmetry = value; } }
        /// <summary>
        /// True if the mirror symmetry of a compound is used to sweep it one symmetric piece at a time.
        /// </summary>
        public bool HasSymmetry { get { return _symmetry != SweepSymmetryEnum.Off; } }
        public int[][] BlockSourceSurfaceIds { get { return _blockSourceSurfaceIds; } set { _blockSourceSurfaceIds = value; } }
        public int[][] BlockSideSurfaceIds { get { return _blockSideSurfaceIds; } set { _blockSideSurfaceIds = value; } }
        public int[][] BlockTargetSurfaceIds { get { return _blockTargetSurfaceIds; } set { _blockTargetSurfaceIds = value; } }
        public int[][][] LayerGroupEdgeIds { get { return _layerGroupEdgeIds; } set { _layerGroupEdgeIds = value; } }
        public double[][] BlockArrowStarts { get { return _blockArrowStarts; } set { _blockArrowStarts = value; } }
        public double[][] BlockArrowDirections { get { return _blockArrowDirections; } set { _blockArrowDirections = value; } }
        public double[][] BlockRevolveAxes { get { return _blockRevolveAxes; } set { _blockRevolveAxes = value; } }


        // Constructors                                                                                                             
        public SweepMesh(string name)
            : base(name)
        {
            // These two fields belong to the base gmsh item. The sweep overwrites whatever the
            // base constructor set with Blossom recombination and no first order shell
            // optimization.
            _algorithmRecombine = GmshAlgorithmRecombineEnum.BLOSSOM;
            _optimizeFirstOrderShell = GmshOptimizeFirstOrderShellEnum.None;
            _numberOfGlobalSmoothSteps = 0;
            // Sources default to gmsh's FrontalDelaunayForQuads algorithm, zero global smoothing
            // steps and selection by geometry.
            _sweepAlgorithmMesh2D = SweepAlgorithmMesh2DEnum.FrontalDelaunayForQuads;
            _sourceType = SweepSourceTypeEnum.GEOMETRY;
            _quadWildFlowProfile = QuadWildFlowProfileEnum.Align;
            _quadWildAlpha = 0.02;
            _quadWildSmooth = true;
            // The QuadWild values start with the same 0.02 alpha, Align profile and smoothing as a
            // new ShellQuadWild. The gmsh fallback starts on and symmetry starts on Automatic.
            _quadWildFallbackToGmsh = true;
            _symmetry = SweepSymmetryEnum.Automatic;
        }


        // Methods                                                                                                                  
        public void CopyFrom(SweepMesh sweepMesh)
        {
            // The base copy handles the gmsh settings and whatever base fields it includes. The
            // values below are the sweep's own.
            CopyGmshSetupItemFrom(sweepMesh);
            _numberOfGlobalSmoothSteps = sweepMesh._numberOfGlobalSmoothSteps;
            _sweepAlgorithmMesh2D = sweepMesh._sweepAlgorithmMesh2D;
            _sourceType = sweepMesh._sourceType;
            _quadWildFlowProfile = sweepMesh._quadWildFlowProfile;
            _quadWildAlpha = sweepMesh._quadWildAlpha;
            _quadWildSmooth = sweepMesh._quadWildSmooth;
            _quadWildFallbackToGmsh = sweepMesh._quadWildFallbackToGmsh;
            _symmetry = sweepMesh._symmetry;
            // The block arrays are assigned by reference, so after CopyFrom both items share the
            // same arrays, and writing into an element of one shows in the other. Assigning a new
            // array to either property breaks that link.
            _blockSourceSurfaceIds = sweepMesh._blockSourceSurfaceIds;
            _blockSideSurfaceIds = sweepMesh._blockSideSurfaceIds;
            _blockTargetSurfaceIds = sweepMesh._blockTargetSurfaceIds;
            _layerGroupEdgeIds = sweepMesh._layerGroupEdgeIds;
            _blockArrowStarts = sweepMesh._blockArrowStarts;
            _blockArrowDirections = sweepMesh._blockArrowDirections;
            _blockRevolveAxes = sweepMesh._blockRevolveAxes;
        }
    }
}
