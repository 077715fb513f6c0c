using System;

namespace CaeMesh
{
    /// <summary>
    /// Thickens the shell mesh of the selected parts into layers of solid elements.
    /// </summary>
    [Serializable]
    public class ThickenShellMesh : MeshSetupItem
    {
        // Variables                                                                                                                
        private double _thickness;
        private int _numberOfLayers;
        private double _offset;
        private bool _keepModelEdges;


        // Properties                                                                                                               
        public double Thickness { get { return _thickness; } set { _thickness = value; } }
        public int NumberOfLayers { get { return _numberOfLayers; } set { _numberOfLayers = value; } }
        /// <summary>
        /// The offset of the solid layers from the shell mid-surface in the shell normal direction.
        /// </summary>
        public double Offset { get { return _offset; } set { _offset = value; } }
        public bool KeepModelEdges { get { return _keepModelEdges; } set { _keepModelEdges = value; } }


        // Constructors                                                                                                             
        public ThickenShellMesh(string name)
            : base(name)
        {
            _thickness = 1;
            _numberOfLayers = 1;
            _offset = 0;
            _keepModelEdges = false;
        }
        public ThickenShellMesh(ThickenShellMesh thickenShellMesh)
            : base(thickenShellMesh)
        {
            _thickness = thickenShellMesh._thickness;
            _numberOfLayers = thickenShellMesh._numberOfLayers;
            _offset = thickenShellMesh._offset;
            _keepModelEdges = thickenShellMesh._keepModelEdges;
        }
    }
}
