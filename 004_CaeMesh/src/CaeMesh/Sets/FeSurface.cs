/*
 * Defines surfaces made of element faces or of nodes, and the integer code for one element face.
 * The constructors record how a surface was made. The plain one gives an element surface from a
 * selection, and the node-set one gives a node surface. The copy constructor, also used by
 * DeepCopy, duplicates the arrays, the selection and the face map. GetFaceId packs an element id
 * and a face name into one int, and GetElementIdFromFaceId and GetFaceNameFromFaceId unpack it.
 */
using CaeGlobals;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CaeMesh
{
    [Serializable]
    public enum FeSurfaceType
    {
        Node,
        Element
    }

    [Serializable]
    public enum FeSurfaceCreatedFrom
    {
        Selection,
        NodeSet,
        Faces
    }

    /// <summary>
    /// A surface of nodes or of element faces. An element surface is written as element sets, one for each face
    /// name (S1, S2, ...) of its elements.
    /// </summary>
    [Serializable]
    public class FeSurface : NamedClass
    {
        #region Fields

        private FeSurfaceType _type;
        private FeSurfaceCreatedFrom _createdFrom;
        private string _nodeSetName;
        private string _createdFromNodeSetName;
        private int[] _faceIds;
        private int[] _creationIds;
        private Selection _creationData;
        private double _area;
        /// <summary>
        /// Element set name for each face name; AddElementFace adds or replaces entries.
        /// </summary>
        private Dictionary<FeFaceName, string> _elementFaces;

        #endregion

        #region Properties

        public FeSurfaceType Type { get { return _type; } set { _type = value; } }
        public FeSurfaceCreatedFrom CreatedFrom { get { return _createdFrom; } set { _createdFrom = value; } }
        /// <summary>The node set holding the nodes of the surface.</summary>
        public string NodeSetName { get { return _nodeSetName; } set { _nodeSetName = value; } }
        /// <summary>The node set the surface was created from.</summary>
        public string CreatedFromNodeSetName { get { return _createdFromNodeSetName; } set { _createdFromNodeSetName = value; } }
        /// <summary>The element face ids: element id * 10 + face index (S1 = 0).</summary>
        public int[] FaceIds { get { return _faceIds; } set { _faceIds = value; } }
        public int[] CreationIds { get { return _creationIds; } set { _creationIds = value; } }
        public Selection CreationData { get { return _creationData; } set { _creationData = value; } }
        public double Area { get { return _area; } set { _area = value; } }
        /// <summary>The element set of each face name of an element surface.</summary>
        public Dictionary<FeFaceName, string> ElementFaces { get { return _elementFaces; } set { _elementFaces = value; } }

        #endregion

        #region Constructors

        /// <summary>
        /// Defaults: element type, created from a selection, empty face map.
        /// </summary>
        public FeSurface(string name)
            : base(name)
        {
            _type = FeSurfaceType.Element;
            _createdFrom = FeSurfaceCreatedFrom.Selection;
            _elementFaces = new Dictionary<FeFaceName, string>();
        }
        public FeSurface(string name, int[] creationIds, Selection creationData)
            : this(name)
        {
            _createdFrom = FeSurfaceCreatedFrom.Selection;
            _creationIds = creationIds;
            _creationData = creationData;
        }
        /// <summary>
        /// Switches the defaults to a node surface made from the named node set.
        /// </summary>
        public FeSurface(string name, string createdFromNodeSetName)
            : this(name)
        {
            _type = FeSurfaceType.Node;
            _createdFrom = FeSurfaceCreatedFrom.NodeSet;
            _createdFromNodeSetName = createdFromNodeSetName;
        }
        public FeSurface(FeSurface surface)
            : base(surface.Name)
        {
            // base(surface.Name) passes only the name, so the inherited NamedClass flags are
            // copied here.
            _active = surface._active;
            _visible = surface._visible;
            _valid = surface._valid;
            _internal = surface._internal;
            _type = surface._type;
            _createdFrom = surface._createdFrom;
            _nodeSetName = surface._nodeSetName;
            _createdFromNodeSetName = surface._createdFromNodeSetName;
            _faceIds = surface._faceIds?.ToArray();
            _creationIds = surface._creationIds?.ToArray();
            _creationData = surface._creationData?.DeepCopy(true, true);
            _area = surface._area;
            // A new dictionary with the same entries; the keys are enum values and the values are
            // strings, so no deeper copy is needed.
            _elementFaces = new Dictionary<FeFaceName, string>(surface._elementFaces);
        }

        #endregion

        #region Methods

        public static int GetFaceId(int elementId, FeFaceName faceName)
        {
            // E.g. element 25 with face value 2 gives 25 * 10 + 2 = 252; decoding works only for
            // face values 0 to 9.
            return elementId * 10 + (int)faceName;
        }
        public static int GetElementIdFromFaceId(int faceId)
        {
            // Integer division drops the face digit: 252 / 10 = 25.
            return faceId / 10;
        }
        public static FeFaceName GetFaceNameFromFaceId(int faceId)
        {
            // Takes the last decimal digit: 252 % 10 = 2.
            return (FeFaceName)(faceId % 10);
        }
        public void AddElementFace(FeFaceName faceName, string elementSetName)
        {
            // Assigning through the indexer gives an existing face name the new set name instead
            // of throwing.
            _elementFaces[faceName] = elementSetName;
        }
        public FeSurface DeepCopy()
        {
            return new FeSurface(this);
        }

        #endregion
    }
}
