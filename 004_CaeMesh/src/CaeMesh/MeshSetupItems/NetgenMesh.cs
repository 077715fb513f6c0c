/*
 * Holds the Netgen options of one selection and reports Netgen as its mesher: the optimization
 * step counts for the 2D and 3D stages, quad dominated shells, and the transfinite meshing of
 * three and four sided faces. The copy constructor lets the base copy the name, flags and
 * selection, then copies each option. No value is checked here.
 */
using System;

namespace CaeMesh
{
    /// <summary>
    /// Meshes the selected parts with Netgen: its optimization steps, quad dominated shells and
    /// the transfinite meshing of three and four sided faces.
    /// </summary>
    [Serializable]
    public class NetgenMesh : MeshSetupItem
    {
        // Variables                                                                                                                
        private int _optimizeSteps2D;
        private int _optimizeSteps3D;
        private bool _quadDominated;
        private TransfiniteThreeSidedEnum _transfiniteThreeSided;
        private bool _transfiniteFourSided;
        private double _transfiniteAngleDeg;


        // Properties                                                                                                               
        public override MesherTypeEnum MesherType { get { return MesherTypeEnum.Netgen; } }
        public int OptimizeSteps2D { get { return _optimizeSteps2D; } set { _optimizeSteps2D = value; } }
        public int OptimizeSteps3D { get { return _optimizeSteps3D; } set { _optimizeSteps3D = value; } }
        public bool QuadDominated { get { return _quadDominated; } set { _quadDominated = value; } }
        public TransfiniteThreeSidedEnum TransfiniteThreeSided { get { return _transfiniteThreeSided; } set { _transfiniteThreeSided = value; } }
        /// <summary>
        /// True for every TransfiniteThreeSided value except No, so a new item, which starts at No,
        /// reports false. It is derived on each read and cannot be set directly.
        /// </summary>
        public bool IsTransfiniteThreeSided { get { return _transfiniteThreeSided != TransfiniteThreeSidedEnum.No; } }
        public bool TransfiniteFourSided { get { return _transfiniteFourSided; } set { _transfiniteFourSided = value; } }
        /// <summary>
        /// A face is structured when all its corner angles lie between 180 minus this angle and this angle.
        /// </summary>
        public double TransfiniteAngleDeg { get { return _transfiniteAngleDeg; } set { _transfiniteAngleDeg = value; } }


        // Constructors                                                                                                             
        public NetgenMesh(string name)
            : base(name)
        {
            // New items run three optimization steps in each stage, keep triangles and leave
            // transfinite meshing off, with an angle limit of 135 degrees.
            _optimizeSteps2D = 3;
            _optimizeSteps3D = 3;
            _quadDominated = false;
            _transfiniteThreeSided = TransfiniteThreeSidedEnum.No;
            _transfiniteFourSided = false;
            _transfiniteAngleDeg = 135;
        }
        public NetgenMesh(NetgenMesh netgenMesh)
            : base(netgenMesh)
        {
            // Each option is copied by plain assignment. An option added to the class needs a line
            // here and a default in the name constructor.
            _optimizeSteps2D = netgenMesh._optimizeSteps2D;
            _optimizeSteps3D = netgenMesh._optimizeSteps3D;
            _quadDominated = netgenMesh._quadDominated;
            _transfiniteThreeSided = netgenMesh._transfiniteThreeSided;
            _transfiniteFourSided = netgenMesh._transfiniteFourSided;
            _transfiniteAngleDeg = netgenMesh._transfiniteAngleDeg;
        }
    }
}
