/*
 * Serializable history commands for edits to geometry parts: finding edges by angle on geometry or
 * model parts, flipping STL surface normals, deleting STL faces and repairing geometry. Each
 * command stores its arguments, passes them unchanged to the matching Controller method in Execute
 * and returns true. Unlike the CAD commands these classes expose no properties, so their stored
 * arguments are reached only through Execute and GetCommandString.
 */
using System;
using CaeMesh;

namespace PrePoMax.Commands
{
    /// <summary>
    /// This class and the next differ only in the controller method they call. Both use the name
    /// "Find edges by angle", so a history listing does not tell them apart.
    /// </summary>
    [Serializable]
    class CFindEdgesByAngleForGeometryParts : Command
    {
        // Variables                                                                                                                
        private string[] _partNames;
        /// <summary>
        /// The angle is stored and forwarded as given, without a range check.
        /// </summary>
        private double _edgeAngle;


        // Constructors                                                                                                             
        public CFindEdgesByAngleForGeometryParts(string[] partNames, double edgeAngle)
            : base("Find edges by angle")
        {
            _partNames = partNames;
            _edgeAngle = edgeAngle;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            // This calls the geometry-part variant of edge finding.
            receiver.FindEdgesByAngleForGeometryParts(_partNames, _edgeAngle);
            return true;
        }
        public override string GetCommandString()
        {
            // double.ToString() uses the current culture, so the decimal separator in this text
            // can vary between machines.
            return base.GetCommandString() + GetArrayAsString(_partNames) + ", " + _edgeAngle.ToString();
        }
    }
    /// <summary>
    /// Runs the same angle-based edge finding on model parts instead of geometry parts.
    /// </summary>
    [Serializable]
    class CFindEdgesByAngleForModelParts : Command
    {
        // Variables                                                                                                                
        private string[] _partNames;
        private double _edgeAngle;


        // Constructors                                                                                                             
        public CFindEdgesByAngleForModelParts(string[] partNames, double edgeAngle)
            : base("Find edges by angle")
        {
            _partNames = partNames;
            _edgeAngle = edgeAngle;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            // This calls the model-part variant of edge finding.
            receiver.FindEdgesByAngleForModelParts(_partNames, _edgeAngle);
            return true;
        }
        public override string GetCommandString()
        {
            // Same text format as the geometry variant, so only Execute distinguishes them.
            return base.GetCommandString() + GetArrayAsString(_partNames) + ", " + _edgeAngle.ToString();
        }
    }
    /// <summary>
    /// Reverses the surface normals of the named STL parts.
    /// </summary>
    [Serializable]
    class CFlipStlPartSurfacesNormal : Command
    {
        // Variables                                                                                                                
        private string[] _partNames;


        // Constructors                                                                                                             
        public CFlipStlPartSurfacesNormal(string[] partNames)
            : base("Flip stl part surfaces normal")
        {
            // The caller's array is kept by reference, not copied.
            _partNames = partNames;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            // Replaying this command flips the normals once more, so running it twice gives back
            // the starting orientation only if the controller flips each time.
            receiver.FlipStlPartSurfacesNormal(_partNames);
            return true;
        }
        public override string GetCommandString()
        {
            return base.GetCommandString() + GetArrayAsString(_partNames);
        }
    }
    /// <summary>
    /// Deletes the selected faces of STL parts.
    /// </summary>
    [Serializable]
    class CDeleteStlPartFaces : Command
    {
        // Variables                                                                                                                
        private GeometrySelection _geometrySelection;


        // Constructors                                                                                                             
        public CDeleteStlPartFaces(GeometrySelection geometrySelection)
            : base("Delete stl part faces")
        {
            // The selection object is kept by reference and replayed as it stands at that time.
            _geometrySelection = geometrySelection;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            receiver.DeleteStlPartFaces(_geometrySelection);
            return true;
        }
        public override string GetCommandString()
        {
            // Only the selection's Name is shown, not the faces it holds.
            return base.GetCommandString() + _geometrySelection.Name;
        }
    }
    /// <summary>
    /// Repairs the named geometry parts with stored repair settings.
    /// </summary>
    [Serializable]
    class CRepairGeometry : Command
    {
        // Variables                                                                                                                
        private string[] _partNames;
        /// <summary>
        /// The repair settings object goes to the controller as a whole.
        /// </summary>
        private GeometryRepair _geometryRepair;


        // Constructors                                                                                                             
        public CRepairGeometry(string[] partNames, GeometryRepair geometryRepair)
            : base("Repair geometry")
        {
            _partNames = partNames;
            _geometryRepair = geometryRepair;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            // The same settings apply to every listed part.
            receiver.RepairGeometry(_partNames, _geometryRepair);
            return true;
        }
        public override string GetCommandString()
        {
            // The repair settings are not written into the command string, only the part names.
            return base.GetCommandString() + GetArrayAsString(_partNames);
        }
    }
}
