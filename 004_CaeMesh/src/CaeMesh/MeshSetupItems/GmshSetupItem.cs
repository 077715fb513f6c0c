/*
 * Holds the gmsh-specific meshing settings for the derived setup items, on top of the common
 * settings of MeshSetupItem, and reports the mesher type as gmsh. The name constructor gives every
 * setting a default: frontal Delaunay in 2D, Delaunay in 3D, no recombination, no transfinite
 * faces, a 135 degree angle limit, gmsh optimization for first-order solids only, and no layer
 * counts. Copying goes through CopyGmshSetupItemFrom, which first copies the common settings and
 * then every gmsh field.
 */
using System;
using System.Linq;

namespace CaeMesh
{
    /// <summary>
    /// The base of the items meshed by gmsh: the algorithms, the recombination into quadrilaterals,
    /// the transfinite faces, the optimizations and the numbers of elements per layer.
    /// </summary>
    [Serializable]
    public abstract class GmshSetupItem : MeshSetupItem
    {
        // Variables                                                                                                                
        protected GmshAlgorithmMesh2DEnum _algorithmMesh2D;
        protected GmshAlgorithmMesh3DEnum _algorithmMesh3D;
        protected GmshAlgorithmRecombineEnum _algorithmRecombine;
        protected double _recombineMinQuality;
        protected TransfiniteThreeSidedEnum _transfiniteThreeSided;
        protected bool _transfiniteFourSided;
        protected double _transfiniteAngleDeg;
        protected GmshOptimizeFirstOrderShellEnum _optimizeFirstOrderShell;
        protected GmshOptimizeFirstOrderSolidEnum _optimizeFirstOrderSolid;
        protected GmshOptimizeHighOrderEnum _optimizeHighOrder;
        protected int[] _numOfElementsPerLayer;


        // Properties                                                                                                               
        public override MesherTypeEnum MesherType { get { return MesherTypeEnum.Gmsh; } }
        public GmshAlgorithmMesh2DEnum AlgorithmMesh2D { get { return _algorithmMesh2D; } set { _algorithmMesh2D = value; } }
        public GmshAlgorithmMesh3DEnum AlgorithmMesh3D { get { return _algorithmMesh3D; } set { _algorithmMesh3D = value; } }
        public GmshAlgorithmRecombineEnum AlgorithmRecombine { get { return _algorithmRecombine; } set { _algorithmRecombine = value; } }
        /// <summary>
        /// Quadrilaterals of a lower quality than this are not recombined.
        /// </summary>
        public double RecombineMinQuality { get { return _recombineMinQuality; } set { _recombineMinQuality = value; } }
        public TransfiniteThreeSidedEnum TransfiniteThreeSided { get { return _transfiniteThreeSided; } set { _transfiniteThreeSided = value; } }
        /// <summary>
        /// True for every three-sided choice except No, so callers can test for any three-sided
        /// transfinite mode without naming each enum value.
        /// </summary>
        public bool IsTransfiniteThreeSided { get { return _transfiniteThreeSided != TransfiniteThreeSidedEnum.No; } }
        public bool TransfiniteFourSided { get { return _transfiniteFourSided; } set { _transfiniteFourSided = value; } }
        /// <summary>
        /// A face is structured when all its corner angles lie between 180 minus this angle and this angle.
        /// </summary>
        public double TransfiniteAngleDeg { get { return _transfiniteAngleDeg; } set { _transfiniteAngleDeg = value; } }
        public GmshOptimizeFirstOrderShellEnum OptimizeFirstOrderShell { get { return _optimizeFirstOrderShell; } set { _optimizeFirstOrderShell = value; } }
        public GmshOptimizeFirstOrderSolidEnum OptimizeFirstOrderSolid { get { return _optimizeFirstOrderSolid; } set { _optimizeFirstOrderSolid = value; } }
        public GmshOptimizeHighOrderEnum OptimizeHighOrder { get { return _optimizeHighOrder; } set { _optimizeHighOrder = value; } }
        /// <summary>
        /// The numbers of elements of the layers of a swept or extruded mesh.
        /// </summary>
        public int[] NumOfElementsPerLayer { get { return _numOfElementsPerLayer; } set { _numOfElementsPerLayer = value; } }


        // Constructors                                                                                                             
        public GmshSetupItem(string name)
            : base(name)
        {
            _algorithmMesh2D = GmshAlgorithmMesh2DEnum.FrontalDelaunay;
            _algorithmMesh3D = GmshAlgorithmMesh3DEnum.Delaunay;
            _algorithmRecombine = GmshAlgorithmRecombineEnum.NONE;
            _recombineMinQuality = 0.01;
            _transfiniteThreeSided = TransfiniteThreeSidedEnum.No;
            _transfiniteFourSided = false;
            // With 135, a face counts as structured when all its corner angles lie between 45 and
            // 135 degrees, following the rule on TransfiniteAngleDeg.
            _transfiniteAngleDeg = 135;
            _optimizeFirstOrderShell = GmshOptimizeFirstOrderShellEnum.None;
            _optimizeFirstOrderSolid = GmshOptimizeFirstOrderSolidEnum.Gmsh;
            _optimizeHighOrder = GmshOptimizeHighOrderEnum.None;
            // Null means that no layer counts are set.
            _numOfElementsPerLayer = null;
        }
        public GmshSetupItem(GmshSetupItem gmshSetupItem)
            : base(gmshSetupItem)
        {
            // CopyGmshSetupItemFrom also runs CopyMeshSetupItemFrom, so the common settings are
            // taken from the source here as well as by the base constructor call.
            CopyGmshSetupItemFrom(gmshSetupItem);
        }


        // Methods                                                                                                                  
        protected void CopyGmshSetupItemFrom(GmshSetupItem gmshSetupItem)
        {
            // Copying the common settings inside this method lets a derived class copy its whole
            // inherited state with this one call.
            CopyMeshSetupItemFrom(gmshSetupItem);
            _algorithmMesh2D = gmshSetupItem._algorithmMesh2D;
            _algorithmMesh3D = gmshSetupItem._algorithmMesh3D;
            _algorithmRecombine = gmshSetupItem._algorithmRecombine;
            _recombineMinQuality = gmshSetupItem._recombineMinQuality;
            _transfiniteThreeSided = gmshSetupItem._transfiniteThreeSided;
            _transfiniteFourSided = gmshSetupItem._transfiniteFourSided;
            _transfiniteAngleDeg = gmshSetupItem._transfiniteAngleDeg;
            _optimizeFirstOrderShell = gmshSetupItem._optimizeFirstOrderShell;
            _optimizeFirstOrderSolid = gmshSetupItem._optimizeFirstOrderSolid;
            _optimizeHighOrder = gmshSetupItem._optimizeHighOrder;
            // The null-conditional copy keeps a null list null and otherwise gives the copy its
            // own array, so editing the layer counts of one item leaves the other unchanged; the
            // other fields are numbers, flags or enums and are copied directly.
            _numOfElementsPerLayer = gmshSetupItem._numOfElementsPerLayer?.ToArray();
        }
    }
}
