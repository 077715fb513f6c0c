/*
 * Configures a structured gmsh mesh for solid parts. It adds to GmshSetupItem a flag for allowing
 * pyramid elements, and has a name constructor that sets defaults and a copy constructor that
 * copies the flag.
 */
using System;

namespace CaeMesh
{
    /// <summary>
    /// Meshes the selected solid parts with a structured (transfinite) gmsh mesh.
    /// </summary>
    [Serializable]
    public class TransfiniteMesh : GmshSetupItem
    {
        // Variables                                                                                                                
        private bool _allowPyramidElements;


        // Properties                                                                                                               
        public bool AllowPyramidElements { get { return _allowPyramidElements; } set { _allowPyramidElements = value; } }


        // Constructors                                                                                                             
        public TransfiniteMesh(string name)
            : base(name)
        {
            // The base constructor runs first, so this replaces the recombine algorithm it set
            // with SIMPLE. The copy constructor does not set the algorithm itself.
            _algorithmRecombine = GmshAlgorithmRecombineEnum.SIMPLE;
            _allowPyramidElements = false;
        }
        public TransfiniteMesh(TransfiniteMesh transfiniteMesh)
            : base(transfiniteMesh)
        {
            _allowPyramidElements = transfiniteMesh._allowPyramidElements;
        }
    }
}
