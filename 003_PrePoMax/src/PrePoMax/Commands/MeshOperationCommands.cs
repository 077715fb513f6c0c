/*
 * Serializable commands wrap six mesh operations so each can be run on a Controller: merging
 * coincident nodes, remeshing elements, creating a boundary layer, splitting a part mesh with a
 * surface, thickening a shell mesh and updating nodal coordinates from a file. Every constructor
 * stores its arguments, and Execute forwards them to the Controller method of the same name and
 * returns true. GetCommandString logs a few chosen fields. None of these types exposes public
 * properties, and none applies DeepClone, so parameter objects reach the Controller exactly as
 * stored.
 */
using System;
using CaeMesh;

namespace PrePoMax.Commands
{
    /// <summary>
    /// The whole parameter object goes to the Controller, but only its Tolerance is read for the
    /// log line.
    /// </summary>
    [Serializable]
    class CMergeCoincidentNodes : Command
    {
        // Variables                                                                                                                
        private MergeCoincidentNodes _mergeCoincidentNodes;


        // Constructors                                                                                                             
        public CMergeCoincidentNodes(MergeCoincidentNodes mergeCoincidentNodes)
            : base("Merge coincident nodes")
        {
            _mergeCoincidentNodes = mergeCoincidentNodes;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            // Returns true unconditionally. Failure can only show up as an exception thrown by
            // MergeCoincidentNodes.
            receiver.MergeCoincidentNodes(_mergeCoincidentNodes);
            return true;
        }
        public override string GetCommandString()
        {
            // double.ToString uses the current culture, so a tolerance of 0.001 may print as
            // "0,001" where a comma is the decimal separator.
            return base.GetCommandString() + _mergeCoincidentNodes.Tolerance.ToString();
        }
    }
    /// <summary>
    /// Remeshes elements using the given parameter object, which is forwarded as stored.
    /// </summary>
    [Serializable]
    class CRemeshElements : Command
    {
        // Variables                                                                                                                
        private RemeshingParameters _remeshingParameters;


        // Constructors                                                                                                             
        public CRemeshElements(RemeshingParameters remeshingParameters)
            : base("Remesh elements")
        {
            _remeshingParameters = remeshingParameters;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            receiver.RemeshElements(_remeshingParameters);
            return true;
        }
        public override string GetCommandString()
        {
            // Logs MaxH then Hausdorff. For example, 2 and 0.01 give the base text plus "2, 0.01".
            return base.GetCommandString() + _remeshingParameters.MaxH.ToString() + ", " + _remeshingParameters.Hausdorff.ToString();
        }
    }
    /// <summary>
    /// The geometry selection is forwarded but never logged. Only the thickness appears in the
    /// command string.
    /// </summary>
    [Serializable]
    class CCreateBoundaryLayer : Command
    {
        // Variables                                                                                                                
        private GeometrySelection _geometrySelection;
        private double _thickness;


        // Constructors                                                                                                             
        public CCreateBoundaryLayer(GeometrySelection geometrySelection, double thickness)
            : base("Create boundary layer")
        {
            _geometrySelection = geometrySelection;
            _thickness = thickness;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            // Selection and thickness are passed in the same order as the constructor takes them.
            receiver.CreateBoundaryLayer(_geometrySelection, _thickness);
            return true;
        }
        public override string GetCommandString()
        {
            return base.GetCommandString() + _thickness.ToString();
        }
    }
    /// <summary>
    /// Forwards the whole split data object, and logs only the two region names taken from it.
    /// </summary>
    [Serializable]
    class CSplitPartMeshUsingSurface : Command
    {
        // Variables                                                                                                                
        private SplitPartMeshData _splitPartMeshData;


        // Constructors                                                                                                             
        public CSplitPartMeshUsingSurface(SplitPartMeshData splitPartMeshData)
            : base("Split part mesh using surface")
        {
            _splitPartMeshData = splitPartMeshData;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            receiver.SplitPartMeshUsingSurface(_splitPartMeshData);
            return true;
        }
        public override string GetCommandString()
        {
            // For example, master region "M" and slave region "S" log the base text plus "M, S".
            return base.GetCommandString() + _splitPartMeshData.MasterRegionName + ", " + _splitPartMeshData.SlaveRegionName;
        }
    }
    /// <summary>
    /// Thickens the named shell parts. All five settings travel together to one Controller call.
    /// </summary>
    [Serializable]
    class CThickenShellMesh : Command
    {
        // Variables                                                                                                                
        private string[] _partNames;
        private double _thickness;
        private int _numberOfLayers;
        private double _offset;
        private bool _keepModelEdges;


        // Constructors                                                                                                             
        public CThickenShellMesh(string[] partNames, double thickness, int numberOfLayers, double offset, bool keepModelEdges)
            : base("Thicken shell mesh")
        {
            _partNames = partNames;
            _thickness = thickness;
            _numberOfLayers = numberOfLayers;
            _offset = offset;
            _keepModelEdges = keepModelEdges;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            // Argument order matches the constructor: names, thickness, layer count, offset, then
            // the edge flag.
            receiver.ThickenShellMesh(_partNames, _thickness, _numberOfLayers, _offset, _keepModelEdges);
            return true;
        }
        public override string GetCommandString()
        {
            // For example, thickness 2, 3 layers, offset 0 and false log the formatted names
            // followed by ", 2, 3, 0, False".
            return base.GetCommandString() + GetArrayAsString(_partNames) + ", " + _thickness.ToString() + ", " + _numberOfLayers.ToString() + ", " + _offset.ToString() + ", " + _keepModelEdges.ToString();
        }
    }
    /// <summary>
    /// The constructor only stores the file name. Nothing touches the file until Execute hands the
    /// name to the Controller.
    /// </summary>
    [Serializable]
    class CUpdateNodalCoordinatesFromFile : Command
    {
        // Variables                                                                                                                
        private string _fileName;


        // Constructors                                                                                                             
        public CUpdateNodalCoordinatesFromFile(string fileName)
            : base("Update nodal coordinates")
        {
            _fileName = fileName;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            receiver.UpdateNodalCoordinatesFromFile(_fileName);
            return true;
        }
        public override string GetCommandString()
        {
            // The file name is appended as given, so a full path appears in full in the log line.
            return base.GetCommandString() + _fileName;
        }
    }
}
