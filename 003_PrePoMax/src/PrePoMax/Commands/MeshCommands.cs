/*
 * Serializable commands manage mesh setup items, mesh named parts, apply a PartsActionEnum action
 * to parts, edit part properties, transform parts and renumber the mesh, all through a Controller.
 * Each constructor stores its arguments. Execute forwards them to one Controller method and
 * returns true. GetCommandString appends selected fields to the base text. Only the add and
 * replace mesh setup item commands pass DeepClone results. The part commands forward their stored
 * objects and arrays directly. Some fields, such as the transform matrix and the part colour for
 * most actions, never appear in the logged string.
 */
using System;
using System.Drawing;
using CaeGlobals;
using CaeMesh;

namespace PrePoMax.Commands
{
    /// <summary>
    /// Adds one mesh setup item. The constructor stores the item as passed, and DeepClone is
    /// applied only when Execute runs.
    /// </summary>
    [Serializable]
    class CAddMeshSetupItem : Command
    {
        // Variables                                                                                                                
        private MeshSetupItem _meshSetupItem;


        // Properties                                                                                                                
        public MeshSetupItem MeshSetupItem { get { return _meshSetupItem; } }


        // Constructors                                                                                                             
        public CAddMeshSetupItem(MeshSetupItem meshSetupItem)
            : base("Add mesh setup item")
        {
            _meshSetupItem = meshSetupItem;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            // The Controller receives the DeepClone result, so _meshSetupItem itself is never
            // handed to it.
            receiver.AddMeshSetupItem(_meshSetupItem.DeepClone());
            return true;
        }
        public override string GetCommandString()
        {
            // Appends the item Name directly after the base text, with no separator.
            return base.GetCommandString() + _meshSetupItem.Name;
        }
    }
    /// <summary>
    /// Keys the replacement by the old name, so the new item may carry a different Name than the
    /// one it replaces.
    /// </summary>
    [Serializable]
    class CReplaceMeshSetupItem : Command
    {
        // Variables                                                                                                                
        private string _oldMeshSetupItemName;
        private MeshSetupItem _meshSetupItem;


        // Properties                                                                                                                
        public string OldMeshSetupItemName { get { return _oldMeshSetupItemName; } }
        public MeshSetupItem MeshSetupItem { get { return _meshSetupItem; } }


        // Constructors                                                                                                             
        public CReplaceMeshSetupItem(string oldMeshSetupItemName, MeshSetupItem meshSetupItem)
            : base("Edit mesh setup item")
        {
            _oldMeshSetupItemName = oldMeshSetupItemName;
            _meshSetupItem = meshSetupItem;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            // Old name and a DeepClone result go together in one call. The stored item stays with
            // the command.
            receiver.ReplaceMeshSetupItem(_oldMeshSetupItemName, _meshSetupItem.DeepClone());
            return true;
        }
        public override string GetCommandString()
        {
            // For example, old name "S1" and an item named "S2" log the base text plus "S1, S2".
            return base.GetCommandString() + _oldMeshSetupItemName + ", " + _meshSetupItem.Name;
        }
    }
    /// <summary>
    /// Carries names only. Duplicating the items is left entirely to
    /// Controller.DuplicateMeshSetupItems.
    /// </summary>
    [Serializable]
    class CDuplicateMeshSetupItems : Command
    {
        // Variables                                                                                                                
        private string[] _meshSetupItemNames;


        // Properties                                                                                                                
        public string[] MeshSetupItemNames { get { return _meshSetupItemNames; } }


        // Constructors                                                                                                             
        public CDuplicateMeshSetupItems(string[] meshSetupItemNames)
            : base("Duplicate mesh setup items")
        {
            // The array is stored by reference, so later changes to it by the caller change what
            // Execute forwards.
            _meshSetupItemNames = meshSetupItemNames;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            receiver.DuplicateMeshSetupItems(_meshSetupItemNames);
            return true;
        }
        public override string GetCommandString()
        {
            return base.GetCommandString() + GetArrayAsString(_meshSetupItemNames);
        }
    }
    /// <summary>
    /// Removes mesh setup items by name through the Controller.
    /// </summary>
    [Serializable]
    class CRemoveMeshSetupItems : Command
    {
        // Variables                                                                                                                
        private string[] _meshSetupItemNames;


        // Properties                                                                                                                
        public string[] MeshSetupItemNames { get { return _meshSetupItemNames; } }


        // Constructors                                                                                                             
        public CRemoveMeshSetupItems(string[] meshSetupItemNames)
            : base("Remove mesh setup items")
        {
            _meshSetupItemNames = meshSetupItemNames;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            // Whatever RemoveMeshSetupItems does with unknown names or an empty array, Execute
            // still returns true unless the call throws.
            receiver.RemoveMeshSetupItems(_meshSetupItemNames);
            return true;
        }
        public override string GetCommandString()
        {
            return base.GetCommandString() + GetArrayAsString(_meshSetupItemNames);
        }
    }
    /// <summary>
    /// Renames a mesh setup item using only the old and new strings.
    /// </summary>
    [Serializable]
    class CRenameMeshSetupItem : Command
    {
        // Variables                                                                                                                
        private string _oldMeshSetupItemName;
        private string _newName;


        // Properties                                                                                                                
        public string OldMeshSetupItemName { get { return _oldMeshSetupItemName; } }
        public string NewName { get { return _newName; } }


        // Constructors                                                                                                             
        public CRenameMeshSetupItem(string oldMeshSetupItemName, string newName)
            : base("Rename mesh setup item")
        {
            _oldMeshSetupItemName = oldMeshSetupItemName;
            _newName = newName;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            // Passes old name first, then new name.
            receiver.RenameMeshSetupItem(_oldMeshSetupItemName, _newName);
            return true;
        }
        public override string GetCommandString()
        {
            // For example, "S1" renamed to "S2" logs the base text plus "S1, S2".
            return base.GetCommandString() + _oldMeshSetupItemName + ", " + _newName;
        }
    }
    /// <summary>
    /// Meshes the named parts by calling CreateMeshesForCommand with the stored names.
    /// </summary>
    [Serializable]
    class CCreateMesh : Command
    {
        // Variables                                                                                                                
        private string[] _partNames;


        // Properties                                                                                                               
        public string[] PartNames { get { return _partNames; } }


        // Constructors                                                                                                             
        public CCreateMesh(string[] partNames)
            : base("Create mesh")
        {
            // Stored by reference, without a copy.
            _partNames = partNames;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            // Returns true regardless of how many of the named parts the Controller actually
            // meshes, unless the call throws.
            receiver.CreateMeshesForCommand(_partNames);
            return true;
        }
        public override string GetCommandString()
        {
            return base.GetCommandString() + GetArrayAsString(_partNames);
        }
    }
    /// <summary>
    /// One command type serves every PartsActionEnum action. Colour and alpha are stored and
    /// forwarded for all of them, whatever the action.
    /// </summary>
    [Serializable]
    class CPartsAction : Command
    {
        // Variables                                                                                                                
        private ViewGeometryModelResults _view;
        private PartsActionEnum _action;
        private string[] _partNames;
        /// <summary>
        /// Kept even when the action is neither SetColor nor SetTransparency. In that case it only
        /// travels to the Controller.
        /// </summary>
        private Color _color;
        /// <summary>
        /// A byte, so the stored value is always within 0 to 255.
        /// </summary>
        private byte _alpha;


        // Properties                                                                                                               
        public ViewGeometryModelResults View { get { return _view; } }
        public PartsActionEnum Action { get { return _action; } }
        public string[] PartNames { get { return _partNames; } }
        public Color Color { get { return _color; } }
        public byte Alpha { get { return _alpha; } }


        // Constructors                                                                                                             
        public CPartsAction(ViewGeometryModelResults view, PartsActionEnum action, string[] partNames, Color color, byte alpha)
            : base("Parts")
        {
            _view = view;
            _action = action;
            _partNames = partNames;
            _color = color;
            _alpha = alpha;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            receiver.PartsAction(_view, _action, _partNames, _color, _alpha);
            return true;
        }
        public override string GetCommandString()
        {
            // Chooses the action-specific suffix. SetColor adds ", " plus Color.ToString().
            // SetTransparency adds ", " plus the alpha, so 128 gives ", 128". Every other action
            // adds an empty string.
            string value = _action == PartsActionEnum.SetColor ? ", " + _color.ToString() :
                           _action == PartsActionEnum.SetTransparency ? ", " + _alpha.ToString() : "";
            // The order is view, action name, part names, then the suffix. For example,
            // SetTransparency with alpha 128 ends in the formatted names followed by ", 128".
            return base.GetCommandString() + _view.ToString() + ", " + _action.ToString() + ", " + GetArrayAsString(_partNames) + value;
        }
    }
    /// <summary>
    /// Edits one part in a given view. The properties object is stored and forwarded without
    /// DeepClone.
    /// </summary>
    [Serializable]
    class CReplacePartProperties : Command
    {
        // Variables                                                                                                                
        private ViewGeometryModelResults _view;
        private string _oldPartName;
        private PartProperties _properties;


        // Properties                                                                                                               
        public ViewGeometryModelResults View { get { return _view; } }
        public string OldPartName { get { return _oldPartName; } }
        public PartProperties Properties { get { return _properties; } }


        // Constructors                                                                                                             
        public CReplacePartProperties(ViewGeometryModelResults view, string oldPartName, PartProperties properties)
            : base("Edit part")
        {
            _view = view;
            _oldPartName = oldPartName;
            _properties = properties;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            // The old part name addresses the part, and the whole properties object is passed
            // along with it.
            receiver.ReplacePartProperties(_view, _oldPartName, _properties);
            return true;
        }
        public override string GetCommandString()
        {
            // Logs the old part name and _properties.Name, so a rename shows both names side by
            // side.
            return base.GetCommandString() + _view.ToString() + ", " + _oldPartName + ", " + _properties.Name;
        }
    }
    /// <summary>
    /// Applies one matrix to all the named parts in the chosen view.
    /// </summary>
    [Serializable]
    class CTransformParts : Command
    {
        // Variables                                                                                                                
        private ViewGeometryModelResults _view;
        private string[] _partNames;
        /// <summary>
        /// A jagged array of rows. Its shape is not checked here, and it is forwarded to
        /// TransformParts unchanged.
        /// </summary>
        private double[][] _matrix;


        // Properties                                                                                                               
        public ViewGeometryModelResults View { get { return _view; } }
        public string[] PartNames { get { return _partNames; } }
        public double[][] Matrix { get { return _matrix; } }


        // Constructors                                                                                                             
        public CTransformParts(ViewGeometryModelResults view, string[] partNames, double[][] matrix)
            : base("Transform parts")
        {
            _view = view;
            _partNames = partNames;
            _matrix = matrix;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            receiver.TransformParts(_view, _partNames, _matrix);
            return true;
        }
        public override string GetCommandString()
        {
            // The matrix is left out of the log line. Only the view and part names are written.
            return base.GetCommandString() + _view.ToString() + ", " + GetArrayAsString(_partNames);
        }
    }
    /// <summary>
    /// Exposes no properties. Both values are private and reach the outside only through Execute
    /// and the log line.
    /// </summary>
    [Serializable]
    class CRenumberMesh : Command
    {
        // Variables                                                                                                                
        private bool _nodes;
        private int _startId;


        // Constructors                                                                                                             
        public CRenumberMesh(bool nodes, int startId)
            : base("Renumber")
        {
            _nodes = nodes;
            _startId = startId;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            // Both values are forwarded unchanged. The start id is not range-checked here.
            receiver.RenumberMesh(_nodes, _startId);
            return true;
        }
        public override string GetCommandString()
        {
            // bool.ToString gives "True" or "False". For example, true with start id 1 logs the
            // base text plus "True, 1".
            return base.GetCommandString() + _nodes.ToString() + ", " + _startId.ToString();
        }
    }
}
