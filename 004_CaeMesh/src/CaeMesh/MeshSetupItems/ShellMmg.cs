/*
 * Holds the Mmg remeshing values of selected shell parts and reports Mmg as its mesher: an
 * absolute and a relative Hausdorff distance, a flag that chooses between them, and whether model
 * edges are kept. Both distances are stored whatever RelativeSize is.
 */
using System;

namespace CaeMesh
{
    /// <summary>
    /// Remeshes the selected shell parts with Mmg, to a Hausdorff distance from the geometry.
    /// </summary>
    [Serializable]
    public class ShellMmg : MeshSetupItem
    {
        // Variables                                                                                                                
        private bool _relativeSize;
        private double _relativeHausdorff;
        private double _hausdorff;
        private bool _keepModelEdges;


        // Properties                                                                                                               
        public override MesherTypeEnum MesherType { get { return MesherTypeEnum.Mmg; } }
        /// <summary>
        /// True if the Hausdorff distance is relative to the bounding box diagonal of each part.
        /// </summary>
        public bool RelativeSize { get { return _relativeSize; } set { _relativeSize = value; } }
        public double RelativeHausdorff { get { return _relativeHausdorff; } set { _relativeHausdorff = value; } }
        public double Hausdorff { get { return _hausdorff; } set { _hausdorff = value; } }
        public bool KeepModelEdges { get { return _keepModelEdges; } set { _keepModelEdges = value; } }


        // Constructors                                                                                                             
        public ShellMmg(string name)
            : base(name)
        {
            // The defaults use the absolute distance of 0.01 and keep model edges. The relative
            // distance starts at 0.001.
            _relativeSize = false;
            _relativeHausdorff = 0.001;
            _hausdorff = 0.01;
            _keepModelEdges = true;
        }
        public ShellMmg(ShellMmg shellMmg)
            : base(shellMmg)
        {
            // The base copy constructor has already copied the base fields. CopyFrom repeats that
            // step and then copies the four Mmg values.
            CopyFrom(shellMmg);
        }


        // Methods                                                                                                                  
        public void CopyFrom(ShellMmg shellMmg)
        {
            // When called on its own, CopyFrom also overwrites the name and selection, with a
            // fresh ids array and a fresh selection copy.
            CopyMeshSetupItemFrom(shellMmg);
            _relativeSize = shellMmg._relativeSize;
            _relativeHausdorff = shellMmg._relativeHausdorff;
            _hausdorff = shellMmg._hausdorff;
            _keepModelEdges = shellMmg._keepModelEdges;
        }
    }
}
