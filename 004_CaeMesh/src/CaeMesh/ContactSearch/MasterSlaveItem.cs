using System;
using System.Collections.Generic;
using System.Linq;

namespace CaeMesh
{
    /// <summary>
    /// A contact pair found by the contact search: the geometry ids of the faces of its master and
    /// slave sides. An unresolved pair holds all its faces on the master side.
    /// </summary>
    public class MasterSlaveItem
    {
        // Variables                                                                                                                
        private string _name;
        private HashSet<int> _masterGeometryIds;
        private HashSet<int> _slaveGeometryIds;
        private bool _unresolved;


        // Properties                                                                                                               
        public string Name { get { return _name; } set { _name = value; } }
        public HashSet<int> MasterGeometryIds { get { return _masterGeometryIds; } }
        public HashSet<int> SlaveGeometryIds { get { return _slaveGeometryIds; } }
        public bool Unresolved { get { return _unresolved; } }
        /// <summary>
        /// The kind of the master and of the slave faces joined by a dash (Solid, Shell, Edge or Mixed); an
        /// unresolved pair names its one side.
        /// </summary>
        public string GeometryTypeName
        {
            get
            {
                string masterName = GetKindName(_masterGeometryIds);
                if (_unresolved || _slaveGeometryIds == null || _slaveGeometryIds.Count == 0) return masterName;
                return masterName + "-" + GetKindName(_slaveGeometryIds);
            }
        }


        // Constructors                                                                                                             
        public MasterSlaveItem(string name, HashSet<int> masterGeometryIds, HashSet<int> slaveGeometryIds, bool unresolved)
        {
            _name = name;
            _masterGeometryIds = masterGeometryIds;
            _slaveGeometryIds = slaveGeometryIds;
            _unresolved = unresolved;
        }


        // Methods                                                                                                                  
        private static string GetKindName(HashSet<int> geometryIds)
        {
            if (geometryIds == null || geometryIds.Count == 0) return "None";
            string[] names = geometryIds.Select(id => GetKindName((GeometryType)FeMesh.GetTypeIdFromGeometryId(id)))
                                        .Distinct().ToArray();
            return names.Length == 1 ? names[0] : "Mixed";
        }

        private static string GetKindName(GeometryType geometryType)
        {
            if (geometryType == GeometryType.SolidSurface) return "Solid";
            if (geometryType == GeometryType.ShellEdgeSurface) return "Edge";
            if (geometryType == GeometryType.ShellFrontSurface || geometryType == GeometryType.ShellBackSurface) return "Shell";
            return "Mixed";
        }
    }
}
