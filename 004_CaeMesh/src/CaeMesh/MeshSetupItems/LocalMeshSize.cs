/*
 * Holds one local size setting for a selection: a type that says how the size is given, plus an
 * element size and an element count. Both numbers are stored whatever the type, so switching Type
 * never loses the other value. Nothing here checks them. The copy constructor lets the base copy
 * the name, flags and selection, then takes the three values.
 */
using System;

namespace CaeMesh
{
    /// <summary>
    /// A local mesh size of the selected geometry: an element size or a number of elements.
    /// </summary>
    [Serializable]
    public class LocalMeshSize : MeshSetupItem
    {
        // Variables                                                                                                                
        private LocalMeshSizeTypeEnum _type;
        private double _meshSize;
        private int _numOfElements;


        // Properties                                                                                                               
        public LocalMeshSizeTypeEnum Type { get { return _type; } set { _type = value; } }
        public double MeshSize { get { return _meshSize; } set { _meshSize = value; } }
        public int NumOfElements { get { return _numOfElements; } set { _numOfElements = value; } }


        // Constructors                                                                                                             
        public LocalMeshSize(string name)
            : base(name)
        {
            // New items size by element size, with both the size and the count set to 1.
            _type = LocalMeshSizeTypeEnum.ELEMENT_SIZE;
            _meshSize = 1;
            _numOfElements = 1;
        }
        public LocalMeshSize(LocalMeshSize localMeshSize)
            : base(localMeshSize)
        {
            _type = localMeshSize._type;
            _meshSize = localMeshSize._meshSize;
            _numOfElements = localMeshSize._numOfElements;
        }
    }
}
