/*
 * Serializable commands add, replace, rename and act on named model items. Others reorder steps
 * and set step controls, parameters, model properties and CalculiX keywords. The rest create a
 * model, import and open files, export the model or results, and arrange the tree. The generic
 * model item commands address their target by a collection string plus an optional step name, and
 * build their description from that string. Six commands call DeepClone both when constructed and
 * in Execute: adding and replacing items, step controls, parameters, model properties and
 * keywords. The other commands store and forward their arguments as given. Execute always returns
 * true.
 */
using System;
using System.Collections.Generic;
using CaeGlobals;
using CaeMesh;
using CaeModel;
using FileInOut.Output;

namespace PrePoMax.Commands
{
    // The commands of the model items name the collection as pmx.model.tree names it ("materials", "loads", ...),
    // or "steps", "parameters", "geometry_parts"; the items of a step name their step
    public enum ModelItemsActionEnum
    {
        /// <summary>
        /// Each name prefixes the collection in CModelItemsAction's description. For example, Hide
        /// with "geometry_parts" gives "Hide geometry parts".
        /// </summary>
        Duplicate,
        Remove,
        Hide,
        Show,
        Activate,
        Deactivate,
        Propagate,
        SwapMasterSlave,
        MergeByMasterSlave,
        ConvertToMeshParts
    }
    /// <summary>
    /// The item is typed as NamedClass, so one command covers every collection. The collection
    /// string and step name say where it belongs.
    /// </summary>
    [Serializable]
    public class CAddModelItem : Command
    {
        // Variables                                                                                                                
        private string _collection;
        private string _stepName;
        private NamedClass _item;
        /// <summary>
        /// Forwarded unchanged to AddModelItem, but never reflected in the log line.
        /// </summary>
        private bool _copyBoundaryConditionsAndLoads;


        // Properties                                                                                                               
        public string Collection { get { return _collection; } }
        public string StepName { get { return _stepName; } }
        public NamedClass Item { get { return _item; } }
        public bool CopyBoundaryConditionsAndLoads { get { return _copyBoundaryConditionsAndLoads; } }


        // Constructors                                                                                                             
        public CAddModelItem(string collection, string stepName, NamedClass item, bool copyBoundaryConditionsAndLoads)
            : base("Add " + collection.Replace('_', ' ').TrimEnd('s'))
        {
            // The base description was built from this same string. Underscores become spaces,
            // then every trailing 's' is removed: "geometry_parts" gives "Add geometry part",
            // "materials" gives "Add material" and "steps" gives "Add step".
            _collection = collection;
            _stepName = stepName;
            // Stores the DeepClone result rather than the caller's item.
            _item = item.DeepClone();
            _copyBoundaryConditionsAndLoads = copyBoundaryConditionsAndLoads;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            // DeepClone runs again on every execution, so _item itself is never given to the
            // Controller.
            receiver.AddModelItem(_collection, _stepName, _item.DeepClone(), _copyBoundaryConditionsAndLoads);
            return true;
        }
        public override string GetCommandString()
        {
            // A null step name adds nothing, so items outside steps log as the name alone. For
            // example, step "Step-1" with item "Load-1" gives the base text plus "Step-1, Load-1".
            return base.GetCommandString() + (_stepName == null ? "" : _stepName + ", ") + _item.Name;
        }
    }
    /// <summary>
    /// Uses the same collection and step addressing as the add command, plus the old item name. Its
    /// description is "Edit " plus the same derivation, so "loads" gives "Edit load".
    /// </summary>
    [Serializable]
    public class CReplaceModelItem : Command
    {
        // Variables                                                                                                                
        private string _collection;
        private string _stepName;
        private string _oldItemName;
        private NamedClass _item;


        // Properties                                                                                                               
        public string Collection { get { return _collection; } }
        public string StepName { get { return _stepName; } }
        public string OldItemName { get { return _oldItemName; } }
        public NamedClass Item { get { return _item; } }


        // Constructors                                                                                                             
        public CReplaceModelItem(string collection, string stepName, string oldItemName, NamedClass item)
            : base("Edit " + collection.Replace('_', ' ').TrimEnd('s'))
        {
            _collection = collection;
            _stepName = stepName;
            _oldItemName = oldItemName;
            // Stores a DeepClone result. The new item may carry a different Name from
            // _oldItemName.
            _item = item.DeepClone();
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            // The old name and a fresh DeepClone result are passed together in one call.
            receiver.ReplaceModelItem(_collection, _stepName, _oldItemName, _item.DeepClone());
            return true;
        }
        public override string GetCommandString()
        {
            // For example, a null step, old name "Mat-1" and an item named "Steel" log the base
            // text plus "Mat-1, Steel".
            return base.GetCommandString() + (_stepName == null ? "" : _stepName + ", ") + _oldItemName + ", " + _item.Name;
        }
    }
    /// <summary>
    /// Applies one ModelItemsActionEnum action to many items of one collection. Unlike the add and
    /// edit commands, the description keeps the plural, so Remove with "boundary_conditions" gives
    /// "Remove boundary conditions".
    /// </summary>
    [Serializable]
    public class CModelItemsAction : Command
    {
        // Variables                                                                                                                
        private string _collection;
        /// <summary>
        /// Forwarded as given, alongside _itemNames. No length check between the two arrays is made
        /// here.
        /// </summary>
        private string[] _stepNames;
        private string[] _itemNames;
        private ModelItemsActionEnum _action;


        // Properties                                                                                                               
        public string Collection { get { return _collection; } }
        // One step name for each item name; null entries for the items outside the steps
        public string[] StepNames { get { return _stepNames; } }
        public string[] ItemNames { get { return _itemNames; } }
        public ModelItemsActionEnum Action { get { return _action; } }


        // Constructors                                                                                                             
        public CModelItemsAction(string collection, string[] stepNames, string[] itemNames, ModelItemsActionEnum action)
            : base(action + " " + collection.Replace('_', ' '))
        {
            _collection = collection;
            _stepNames = stepNames;
            _itemNames = itemNames;
            _action = action;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            // All arrays and the action go to one Controller call. How each action is carried out
            // is decided there.
            receiver.ModelItemsAction(_collection, _stepNames, _itemNames, _action);
            return true;
        }
        public override string GetCommandString()
        {
            // Step names are left out. The action only shows through the description given to the
            // base constructor.
            return base.GetCommandString() + GetArrayAsString(_itemNames);
        }
    }
    /// <summary>
    /// The description is the fixed text "Rename", so neither the collection nor the step shows in
    /// it.
    /// </summary>
    [Serializable]
    public class CRenameModelItem : Command
    {
        // Variables                                                                                                                
        private string _collection;
        private string _stepName;
        private string _oldItemName;
        private string _newItemName;


        // Properties                                                                                                               
        public string Collection { get { return _collection; } }
        public string StepName { get { return _stepName; } }
        public string OldItemName { get { return _oldItemName; } }
        public string NewItemName { get { return _newItemName; } }


        // Constructors                                                                                                             
        public CRenameModelItem(string collection, string stepName, string oldItemName, string newItemName)
            : base("Rename")
        {
            _collection = collection;
            _stepName = stepName;
            _oldItemName = oldItemName;
            _newItemName = newItemName;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            // Collection and step name locate the item, and the two names give its old and new
            // identity.
            receiver.RenameModelItem(_collection, _stepName, _oldItemName, _newItemName);
            return true;
        }
        public override string GetCommandString()
        {
            // Only the two names are logged. For example, "Load-1" to "Force" gives the base text
            // plus "Load-1, Force".
            return base.GetCommandString() + _oldItemName + ", " + _newItemName;
        }
    }
    /// <summary>
    /// Moves several steps together to one target index.
    /// </summary>
    [Serializable]
    public class CMoveSteps : Command
    {
        // Variables                                                                                                                
        private string[] _stepNames;
        private int _targetIndex;


        // Properties                                                                                                               
        public string[] StepNames { get { return _stepNames; } }
        public int TargetIndex { get { return _targetIndex; } }


        // Constructors                                                                                                             
        public CMoveSteps(string[] stepNames, int targetIndex)
            : base("Move steps")
        {
            _stepNames = stepNames;
            // Stored as given. The index is not range-checked here.
            _targetIndex = targetIndex;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            receiver.MoveSteps(_stepNames, _targetIndex);
            return true;
        }
        public override string GetCommandString()
        {
            // The int is concatenated as text. For example, one step and target index 0 give the
            // formatted names followed by ", 0".
            return base.GetCommandString() + GetArrayAsString(_stepNames) + ", " + _targetIndex;
        }
    }
    /// <summary>
    /// Replaces the controls of one step addressed by name. The controls are cloned when stored and
    /// again in Execute.
    /// </summary>
    [Serializable]
    public class CReplaceStepControls : Command
    {
        // Variables                                                                                                                
        private string _stepName;
        private StepControls _stepControls;


        // Properties                                                                                                               
        public string StepName { get { return _stepName; } }
        public StepControls StepControls { get { return _stepControls; } }


        // Constructors                                                                                                             
        public CReplaceStepControls(string stepName, StepControls stepControls)
            : base("Edit step controls")
        {
            _stepName = stepName;
            _stepControls = stepControls.DeepClone();
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            // A fresh DeepClone result per execution keeps _stepControls out of the Controller's
            // hands.
            receiver.ReplaceStepControls(_stepName, _stepControls.DeepClone());
            return true;
        }
        public override string GetCommandString()
        {
            // Logs only the step name, not the contents of the controls.
            return base.GetCommandString() + _stepName;
        }
    }
    /// <summary>
    /// Sends the whole parameter array in one call, instead of one command per parameter.
    /// </summary>
    [Serializable]
    public class CSetParameters : Command
    {
        // Variables                                                                                                                
        private EquationParameter[] _parameters;


        // Properties                                                                                                               
        public EquationParameter[] Parameters { get { return _parameters; } }


        // Constructors                                                                                                             
        public CSetParameters(EquationParameter[] parameters)
            : base("Set parameters")
        {
            // DeepClone is applied to the whole array, and Execute applies it again.
            _parameters = parameters.DeepClone();
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            receiver.SetParameters(_parameters.DeepClone());
            return true;
        }
        public override string GetCommandString()
        {
            // Logs the count only. For example, three parameters give the base text plus "3", and
            // an empty array gives "0".
            return base.GetCommandString() + _parameters.Length;
        }
    }
    /// <summary>
    /// One type serves both a new model and later edits. A non-null unit system selects "Set new
    /// model properties", and null selects "Edit model properties".
    /// </summary>
    [Serializable]
    public class CSetModelProperties : Command
    {
        // Variables                                                                                                                
        private string _modelName;
        private ModelProperties _properties;
        private UnitSystemType? _unitSystemType;


        // Properties                                                                                                               
        public string ModelName { get { return _modelName; } }
        public ModelProperties Properties { get { return _properties; } }
        // Set for new model properties only
        public UnitSystemType? UnitSystemType { get { return _unitSystemType; } }


        // Constructors                                                                                                             
        public CSetModelProperties(string modelName, ModelProperties properties, UnitSystemType? unitSystemType)
            : base(unitSystemType == null ? "Edit model properties" : "Set new model properties")
        {
            _modelName = modelName;
            _properties = properties.DeepClone();
            _unitSystemType = unitSystemType;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            // The nullable unit system is forwarded as is, so the Controller sees null for an
            // edit.
            receiver.SetModelProperties(_modelName, _properties.DeepClone(), _unitSystemType);
            return true;
        }
        public override string GetCommandString()
        {
            // A null model name prints as an empty string. For example, a null name and null unit
            // system give the base text plus ", " and the ModelSpace value.
            return base.GetCommandString() + (_modelName ?? "") + ", " + _properties.ModelSpace +
                   (_unitSystemType == null ? "" : ", " + _unitSystemType);
        }
    }
    /// <summary>
    /// The description depends on overrides: null gives "Set CalculiX user keywords", and anything
    /// else gives "Edit CalculiX keywords".
    /// </summary>
    [Serializable]
    public class CSetCalculixKeywords : Command
    {
        // Variables                                                                                                                
        private OrderedDictionary<int[], CalculixUserKeyword> _userKeywords;
        private List<CalculixKeywordOverride> _overrides;


        // Properties                                                                                                               
        public OrderedDictionary<int[], CalculixUserKeyword> UserKeywords { get { return _userKeywords; } }
        // Null when only the user keywords are set
        public List<CalculixKeywordOverride> Overrides { get { return _overrides; } }


        // Constructors                                                                                                             
        public CSetCalculixKeywords(OrderedDictionary<int[], CalculixUserKeyword> userKeywords,
                                    List<CalculixKeywordOverride> overrides)
            : base(overrides == null ? "Set CalculiX user keywords" : "Edit CalculiX keywords")
        {
            _userKeywords = userKeywords.DeepClone();
            _overrides = overrides.DeepClone();
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            // Both collections are cloned again on each execution before being handed over.
            receiver.SetCalculixKeywords(_userKeywords.DeepClone(), _overrides.DeepClone());
            return true;
        }
        public override string GetCommandString()
        {
            // A null dictionary logs 0, otherwise its Count, so 4 keywords give the base text plus
            // "4". Overrides are never counted.
            return base.GetCommandString() + (_userKeywords == null ? 0 : _userKeywords.Count);
        }
    }
    /// <summary>
    /// Creates a model from a model space and a unit system, both enums stored as given.
    /// </summary>
    [Serializable]
    public class CNewModel : Command
    {
        // Variables                                                                                                                
        private ModelSpaceEnum _modelSpace;
        private UnitSystemType _unitSystemType;


        // Properties                                                                                                               
        public ModelSpaceEnum ModelSpace { get { return _modelSpace; } }
        public UnitSystemType UnitSystemType { get { return _unitSystemType; } }


        // Constructors                                                                                                             
        public CNewModel(ModelSpaceEnum modelSpace, UnitSystemType unitSystemType)
            : base("New model")
        {
            _modelSpace = modelSpace;
            _unitSystemType = unitSystemType;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            receiver.NewModel(_modelSpace, _unitSystemType);
            return true;
        }
        public override string GetCommandString()
        {
            // Enum values print by name, separated by ", ".
            return base.GetCommandString() + _modelSpace + ", " + _unitSystemType;
        }
    }
    /// <summary>
    /// Imports a file. The only-materials flag is forwarded but not logged.
    /// </summary>
    [Serializable]
    public class CImportFile : Command
    {
        // Variables                                                                                                                
        private string _fileName;
        private bool _onlyMaterials;


        // Properties                                                                                                               
        public string FileName { get { return _fileName; } }
        public bool OnlyMaterials { get { return _onlyMaterials; } }


        // Constructors                                                                                                             
        public CImportFile(string fileName, bool onlyMaterials)
            : base("Import file")
        {
            _fileName = fileName;
            _onlyMaterials = onlyMaterials;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            // Both values go to ImportFile in constructor order.
            receiver.ImportFile(_fileName, _onlyMaterials);
            return true;
        }
        public override string GetCommandString()
        {
            return base.GetCommandString() + _fileName;
        }
    }
    /// <summary>
    /// Execute calls OpenFile, not ImportFile, with the stored name.
    /// </summary>
    [Serializable]
    public class COpenResultFile : Command
    {
        // Variables                                                                                                                
        private string _fileName;


        // Properties                                                                                                               
        public string FileName { get { return _fileName; } }


        // Constructors                                                                                                             
        public COpenResultFile(string fileName)
            : base("Open results")
        {
            _fileName = fileName;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            receiver.OpenFile(_fileName);
            return true;
        }
        public override string GetCommandString()
        {
            return base.GetCommandString() + _fileName;
        }
    }
    /// <summary>
    /// Each name appears in CExportModel's description, so ThreeMf gives "Export ThreeMf".
    /// </summary>
    public enum ModelExportTypeEnum
    {
        Calculix,
        Abaqus,
        ThreeMf,
        Geometry,
        Mesh,
        Parameters
    }
    /// <summary>
    /// Carries the settings for every export type at once. All of them go to ExportModel whatever
    /// _exportType is, and only the file name is logged.
    /// </summary>
    [Serializable]
    public class CExportModel : Command
    {
        // Variables                                                                                                                
        private ModelExportTypeEnum _exportType;
        private string _fileName;
        private string[] _partNames;
        private GeometryExportFormatEnum _geometryFormat;
        private MeshExportFormatEnum _meshFormat;
        /// <summary>
        /// Forwarded unchanged with the other settings.
        /// </summary>
        private double _edgeThicknessRatio;


        // Properties                                                                                                               
        public ModelExportTypeEnum ExportType { get { return _exportType; } }
        public string FileName { get { return _fileName; } }
        public string[] PartNames { get { return _partNames; } }
        public GeometryExportFormatEnum GeometryFormat { get { return _geometryFormat; } }
        public MeshExportFormatEnum MeshFormat { get { return _meshFormat; } }
        public double EdgeThicknessRatio { get { return _edgeThicknessRatio; } }


        // Constructors                                                                                                             
        public CExportModel(ModelExportTypeEnum exportType, string fileName, string[] partNames,
                            GeometryExportFormatEnum geometryFormat, MeshExportFormatEnum meshFormat, double edgeThicknessRatio)
            : base("Export " + exportType)
        {
            _exportType = exportType;
            _fileName = fileName;
            _partNames = partNames;
            _geometryFormat = geometryFormat;
            _meshFormat = meshFormat;
            _edgeThicknessRatio = edgeThicknessRatio;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            // The argument order matches the constructor, so a new setting must be added in the
            // same place on both sides.
            receiver.ExportModel(_exportType, _fileName, _partNames, _geometryFormat, _meshFormat, _edgeThicknessRatio);
            return true;
        }
        public override string GetCommandString()
        {
            return base.GetCommandString() + _fileName;
        }
    }
    /// <summary>
    /// Exports one result for one step and increment. Part names, format, ids and deformation
    /// factor are forwarded but not logged.
    /// </summary>
    [Serializable]
    public class CExportResults : Command
    {
        // Variables                                                                                                                
        private string[] _partNames;
        private string _fileName;
        private ResultsExportFormatEnum _format;
        private string _resultName;
        private int _stepId;
        private int _incrementId;
        /// <summary>
        /// Stored as a float, not a double, and passed through unchanged.
        /// </summary>
        private float _deformationFactor;


        // Properties                                                                                                               
        public string[] PartNames { get { return _partNames; } }
        public string FileName { get { return _fileName; } }
        public ResultsExportFormatEnum Format { get { return _format; } }
        public string ResultName { get { return _resultName; } }
        public int StepId { get { return _stepId; } }
        public int IncrementId { get { return _incrementId; } }
        public float DeformationFactor { get { return _deformationFactor; } }


        // Constructors                                                                                                             
        public CExportResults(string[] partNames, string fileName, ResultsExportFormatEnum format, string resultName,
                              int stepId, int incrementId, float deformationFactor)
            : base("Export results")
        {
            _partNames = partNames;
            _fileName = fileName;
            _format = format;
            _resultName = resultName;
            _stepId = stepId;
            _incrementId = incrementId;
            _deformationFactor = deformationFactor;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            receiver.ExportResults(_partNames, _fileName, _format, _resultName, _stepId, _incrementId, _deformationFactor);
            return true;
        }
        public override string GetCommandString()
        {
            // For example, result "DISP" written to "out.vtk" logs the base text plus "DISP,
            // out.vtk".
            return base.GetCommandString() + _resultName + ", " + _fileName;
        }
    }
    /// <summary>
    /// Imports parameters from the named file when executed, not when constructed.
    /// </summary>
    [Serializable]
    public class CImportParameters : Command
    {
        // Variables                                                                                                                
        private string _fileName;


        // Properties                                                                                                               
        public string FileName { get { return _fileName; } }


        // Constructors                                                                                                             
        public CImportParameters(string fileName)
            : base("Import parameters")
        {
            _fileName = fileName;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            receiver.ImportParameters(_fileName);
            return true;
        }
        public override string GetCommandString()
        {
            return base.GetCommandString() + _fileName;
        }
    }
    /// <summary>
    /// Both layouts are stored and forwarded without DeepClone, unlike the six cloning commands
    /// above.
    /// </summary>
    [Serializable]
    public class CSetTreeLayout : Command
    {
        // Variables                                                                                                                
        private string _view;
        private string _itemType;
        private string _parentName;
        private OrderedDictionaryItemLayout<string> _layout;
        private OrderedDictionaryItemLayout<string> _linkedLayout;


        // Properties                                                                                                               
        public string View { get { return _view; } }
        public string ItemType { get { return _itemType; } }
        public string ParentName { get { return _parentName; } }
        public OrderedDictionaryItemLayout<string> Layout { get { return _layout; } }
        // The layout of the parts of the other view (geometry and femodel are linked); null for one layout
        public OrderedDictionaryItemLayout<string> LinkedLayout { get { return _linkedLayout; } }


        // Constructors                                                                                                             
        public CSetTreeLayout(string view, string itemType, string parentName, OrderedDictionaryItemLayout<string> layout,
                              OrderedDictionaryItemLayout<string> linkedLayout)
            : base("Organize tree")
        {
            _view = view;
            _itemType = itemType;
            _parentName = parentName;
            // Kept by reference, so changes the caller makes to this object afterwards reach
            // Execute.
            _layout = layout;
            _linkedLayout = linkedLayout;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            // All five values go to SetTreeLayout, including a null linked layout when only one
            // view is affected.
            receiver.SetTreeLayout(_view, _itemType, _parentName, _layout, _linkedLayout);
            return true;
        }
        public override string GetCommandString()
        {
            // A null parent name is omitted. Otherwise it is appended after the item type, giving
            // the view, item type and parent separated by ", ".
            return base.GetCommandString() + _view + ", " + _itemType + (_parentName == null ? "" : ", " + _parentName);
        }
    }
}
