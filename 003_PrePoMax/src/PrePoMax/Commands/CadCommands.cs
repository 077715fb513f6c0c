/*
 * Each class records the arguments of one CAD or part operation so that it can be kept in the
 * model history and run again. Execute passes the stored arguments unchanged to the Controller
 * method of the same name and always returns true, so a failure can only show up as an exception
 * from the controller. GetCommandString adds a short argument summary to the time-and-name prefix
 * from Command, and some arguments are left out of it. Arguments are set once in the constructor.
 * The exceptions are CGroupSplitCells and CFuseBodies, which also store the name the controller
 * returns.
 */
using System;
using CaeGlobals;
using CaeMesh;

namespace PrePoMax.Commands
{
    // The CAD edits of geometry parts that the CAD kernel does, and the copies of parts made while they are transformed
    [Serializable]
    class CCopyAndTransformParts : Command
    {
        // Variables                                                                                                                
        private ViewGeometryModelResults _view;
        /// <summary>
        /// The caller's array is kept by reference, not copied, so changing it later changes what a
        /// replay uses.
        /// </summary>
        private string[] _partNames;
        /// <summary>
        /// The transformation matrix is passed to the controller as it is and is not shown in the
        /// command string.
        /// </summary>
        private double[][] _matrix;
        /// <summary>
        /// The number of copies is forwarded without any check in this class.
        /// </summary>
        private int _numberOfCopies;


        // Properties                                                                                                               
        public ViewGeometryModelResults View { get { return _view; } }
        public string[] PartNames { get { return _partNames; } }
        public double[][] Matrix { get { return _matrix; } }
        public int NumberOfCopies { get { return _numberOfCopies; } }


        // Constructors                                                                                                             
        public CCopyAndTransformParts(ViewGeometryModelResults view, string[] partNames, double[][] matrix, int numberOfCopies)
            : base("Copy and transform parts")
        {
            _view = view;
            _partNames = partNames;
            _matrix = matrix;
            _numberOfCopies = numberOfCopies;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            // The result is always true, so ReplayHistory never lists this command as failed
            // unless the controller throws.
            receiver.CopyAndTransformParts(_view, _partNames, _matrix, _numberOfCopies);
            return true;
        }
        public override string GetCommandString()
        {
            // The matrix is omitted, and an empty or null name list shows as nothing, so the
            // string reads as view, names and count, such as "..., [Part-1, Part-2], 3".
            return base.GetCommandString() + _view.ToString() + ", " + GetArrayAsString(_partNames) + ", " + _numberOfCopies;
        }
    }
    /// <summary>
    /// Merges the named parts into one compound part through the controller.
    /// </summary>
    [Serializable]
    class CCreateAndImportCompoundPart : Command
    {
        // Variables                                                                                                                
        private string[] _partNames;


        // Properties                                                                                                               
        public string[] PartNames { get { return _partNames; } }


        // Constructors                                                                                                             
        public CCreateAndImportCompoundPart(string[] partNames)
            : base("Create compound part")
        {
            // The part names are the only state; the controller decides what the new compound part
            // is called.
            _partNames = partNames;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            // Nothing the controller returns is stored, so the new part's name is not available
            // from this command.
            receiver.CreateAndImportCompoundPart(_partNames);
            return true;
        }
        public override string GetCommandString()
        {
            // GetArrayAsString returns "" for a null or empty array, so such a command string ends
            // right after the prefix.
            return base.GetCommandString() + GetArrayAsString(_partNames);
        }
    }
    /// <summary>
    /// Rebuilds existing compound parts, chosen by name, through the controller.
    /// </summary>
    [Serializable]
    class CRegenerateCompoundParts : Command
    {
        // Variables                                                                                                                
        private string[] _compoundPartNames;


        // Properties                                                                                                               
        public string[] CompoundPartNames { get { return _compoundPartNames; } }


        // Constructors                                                                                                             
        public CRegenerateCompoundParts(string[] compoundPartNames)
            : base("Regenerate compound parts")
        {
            // The names are expected to be compound parts; this class does not check that.
            _compoundPartNames = compoundPartNames;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            // Each replay regenerates the same named parts again.
            receiver.RegenerateCompoundParts(_compoundPartNames);
            return true;
        }
        public override string GetCommandString()
        {
            return base.GetCommandString() + GetArrayAsString(_compoundPartNames);
        }
    }
    /// <summary>
    /// Exchanges the geometries of two named parts.
    /// </summary>
    [Serializable]
    class CSwapPartGeometries : Command
    {
        // Variables                                                                                                                
        private string _partName1;
        private string _partName2;


        // Properties                                                                                                               
        public string PartName1 { get { return _partName1; } }
        public string PartName2 { get { return _partName2; } }


        // Constructors                                                                                                             
        public CSwapPartGeometries(string partName1, string partName2)
            : base("Swap part geometries")
        {
            // The two names are kept in the order given and are passed to the controller and shown
            // in that order.
            _partName1 = partName1;
            _partName2 = partName2;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            // No check here that the names differ or exist; that is left to the controller.
            receiver.SwapPartGeometries(_partName1, _partName2);
            return true;
        }
        public override string GetCommandString()
        {
            // The string lists both names, for example "Part-1, Part-2".
            return base.GetCommandString() + _partName1 + ", " + _partName2;
        }
    }
    /// <summary>
    /// Converts the named parts between shell and solid, in the direction set by the flag.
    /// </summary>
    [Serializable]
    class CConvertShellSolid : Command
    {
        // Variables                                                                                                                
        private string[] _partNames;
        /// <summary>
        /// True asks for solid, false for shell, as the command string also states.
        /// </summary>
        private bool _toSolid;


        // Properties                                                                                                               
        public string[] PartNames { get { return _partNames; } }
        public bool ToSolid { get { return _toSolid; } }


        // Constructors                                                                                                             
        public CConvertShellSolid(string[] partNames, bool toSolid)
            : base("Convert shell and solid")
        {
            _partNames = partNames;
            _toSolid = toSolid;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            // One flag covers all the listed parts, so a mixed conversion needs two commands.
            receiver.ConvertShellSolid(_partNames, _toSolid);
            return true;
        }
        public override string GetCommandString()
        {
            // The direction is written in words, so names {"Part-1"} with true read "[Part-1] to
            // solid".
            return base.GetCommandString() + GetArrayAsString(_partNames) + (_toSolid ? " to solid" : " to shell");
        }
    }
    /// <summary>
    /// Splits geometry using a stored geometry feature object.
    /// </summary>
    [Serializable]
    class CSplitGeometry : Command
    {
        // Variables                                                                                                                
        private GeometryFeature _geometryFeature;


        // Properties                                                                                                               
        public GeometryFeature GeometryFeature { get { return _geometryFeature; } }


        // Constructors                                                                                                             
        public CSplitGeometry(GeometryFeature geometryFeature)
            : base("Split geometry")
        {
            // The feature object is kept by reference, so what is replayed depends on the state of
            // that object.
            _geometryFeature = geometryFeature;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            // The whole feature is handed to the controller.
            receiver.SplitGeometry(_geometryFeature);
            return true;
        }
        public override string GetCommandString()
        {
            // Shows the feature's DisplayName, not its full settings.
            return base.GetCommandString() + _geometryFeature.DisplayName;
        }
    }
    /// <summary>
    /// Renames one sub part of a split compound part.
    /// </summary>
    [Serializable]
    class CRenameSplitSubPart : Command
    {
        // Variables                                                                                                                
        private string _compoundPartName;
        private string _oldSubPartName;
        private string _newSubPartName;


        // Properties                                                                                                               
        public string CompoundPartName { get { return _compoundPartName; } }
        public string OldSubPartName { get { return _oldSubPartName; } }
        public string NewSubPartName { get { return _newSubPartName; } }


        // Constructors                                                                                                             
        public CRenameSplitSubPart(string compoundPartName, string oldSubPartName, string newSubPartName)
            : base("Rename split sub part")
        {
            // The compound part name selects the part whose sub part is renamed, from the old name
            // to the new.
            _compoundPartName = compoundPartName;
            _oldSubPartName = oldSubPartName;
            _newSubPartName = newSubPartName;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            // All three names go to the controller in constructor order.
            receiver.RenameSplitSubPart(_compoundPartName, _oldSubPartName, _newSubPartName);
            return true;
        }
        public override string GetCommandString()
        {
            // The string lists compound part, old name and new name, in that order.
            return base.GetCommandString() + _compoundPartName + ", " + _oldSubPartName + ", " + _newSubPartName;
        }
    }
    /// <summary>
    /// Groups named split cells of a compound part into a sub part and keeps the group name the
    /// controller returns.
    /// </summary>
    [Serializable]
    class CGroupSplitCells : Command
    {
        // Variables                                                                                                                
        private string _compoundPartName;
        private string[] _cellNames;
        private string _subPartName;
        /// <summary>
        /// Null until Execute runs; it is set by Execute, not the constructor, and as a serialized
        /// field it is saved with the command.
        /// </summary>
        private string _groupName;


        // Properties                                                                                                               
        public string CompoundPartName { get { return _compoundPartName; } }
        public string[] CellNames { get { return _cellNames; } }
        public string SubPartName { get { return _subPartName; } }
        public string GroupName { get { return _groupName; } }


        // Constructors                                                                                                             
        public CGroupSplitCells(string compoundPartName, string[] cellNames, string subPartName)
            : base("Group split cells")
        {
            _compoundPartName = compoundPartName;
            _cellNames = cellNames;
            // The sub part name may be left for the controller to interpret; it is stored as
            // given.
            _subPartName = subPartName;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            // Each execution overwrites the stored name, so after a replay GroupName holds the
            // name from that replay.
            _groupName = receiver.GroupSplitCells(_compoundPartName, _cellNames, _subPartName);
            return true;
        }
        public override string GetCommandString()
        {
            // Only the compound part and cell names appear; the sub part and group names are not
            // shown.
            return base.GetCommandString() + _compoundPartName + ", " + GetArrayAsString(_cellNames);
        }
    }
    /// <summary>
    /// Fuses named bodies of a compound part and keeps the name of the fused result.
    /// </summary>
    [Serializable]
    class CFuseBodies : Command
    {
        // Variables                                                                                                                
        private string _compoundPartName;
        private string[] _bodyNames;
        /// <summary>
        /// Set only by Execute from the controller's return value, and null before the first run.
        /// </summary>
        private string _fusedName;


        // Properties                                                                                                               
        public string CompoundPartName { get { return _compoundPartName; } }
        public string[] BodyNames { get { return _bodyNames; } }
        public string FusedName { get { return _fusedName; } }


        // Constructors                                                                                                             
        public CFuseBodies(string compoundPartName, string[] bodyNames)
            : base("Fuse bodies")
        {
            _compoundPartName = compoundPartName;
            _bodyNames = bodyNames;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            // A replay replaces the fused name with whatever the controller returns that time.
            _fusedName = receiver.FuseBodies(_compoundPartName, _bodyNames);
            return true;
        }
        public override string GetCommandString()
        {
            // The fused name is not part of the command string, only the inputs.
            return base.GetCommandString() + _compoundPartName + ", " + GetArrayAsString(_bodyNames);
        }
    }
    /// <summary>
    /// Splits periodic faces of the named parts into a given number of faces.
    /// </summary>
    [Serializable]
    class CSplitPeriodicFaces : Command
    {
        // Variables                                                                                                                
        private string[] _partNames;
        /// <summary>
        /// The face count is passed on unchecked; zero or negative values reach the controller as
        /// they are.
        /// </summary>
        private int _numOfFaces;


        // Properties                                                                                                               
        public string[] PartNames { get { return _partNames; } }
        public int NumOfFaces { get { return _numOfFaces; } }


        // Constructors                                                                                                             
        public CSplitPeriodicFaces(string[] partNames, int numOfFaces)
            : base("Split periodic faces")
        {
            _partNames = partNames;
            _numOfFaces = numOfFaces;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            // All listed parts get the same face count.
            receiver.SplitPeriodicFaces(_partNames, _numOfFaces);
            return true;
        }
        public override string GetCommandString()
        {
            // Reads as names then count, such as "[Part-1], 4".
            return base.GetCommandString() + GetArrayAsString(_partNames) + ", " + _numOfFaces;
        }
    }
    /// <summary>
    /// Runs a CAD operation, chosen by name, on a face selection with one numeric value.
    /// </summary>
    [Serializable]
    class CCadFacesOperation : Command
    {
        // Variables                                                                                                                
        private string _operationName;
        private GeometrySelection _geometrySelection;
        /// <summary>
        /// The value's meaning depends on the operation named; this class only stores and forwards
        /// it.
        /// </summary>
        private double _value;


        // Properties                                                                                                               
        public string OperationName { get { return _operationName; } }
        public GeometrySelection GeometrySelection { get { return _geometrySelection; } }
        public double Value { get { return _value; } }


        // Constructors                                                                                                             
        public CCadFacesOperation(string operationName, GeometrySelection geometrySelection, double value)
            : base("CAD faces operation")
        {
            _operationName = operationName;
            _geometrySelection = geometrySelection;
            _value = value;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            // The operation name is passed as text, so which operation runs is decided by the
            // controller.
            receiver.CadFacesOperation(_operationName, _geometrySelection, _value);
            return true;
        }
        public override string GetCommandString()
        {
            // Shows the operation and the selection's Name; the numeric value is left out.
            return base.GetCommandString() + _operationName + ", " + _geometrySelection.Name;
        }
    }
}
