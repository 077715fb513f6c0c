using System;
using System.Linq;

namespace CaeMesh
{
    /// <summary>
    /// A part of a finite element mesh.
    /// </summary>
    [Serializable]
    public class MeshPart : BasePart
    {
        public MeshPart(string name, int partId, int[] nodeLabels, int[] elementLabels, Type[] elementTypes)
            : base(name, partId, nodeLabels, elementLabels, elementTypes)
        {
        }
    }

    /// <summary>
    /// A part of the mesh of results.
    /// </summary>
    [Serializable]
    public class ResultPart : BasePart
    {
        public ResultPart(string name, int partId, int[] nodeLabels, int[] elementLabels, Type[] elementTypes)
            : base(name, partId, nodeLabels, elementLabels, elementTypes)
        {
        }
    }

    /// <summary>
    /// A part of the geometry: a tessellated surface, imported from a CAD or a surface mesh file.
    /// </summary>
    [Serializable]
    public class GeometryPart : BasePart
    {
        #region Fields

        private string _cadFileData;

        #endregion

        #region Properties

        /// <summary>The CAD (BREP) contents of the part, if it was imported from a CAD file.</summary>
        public string CADFileData { get { return _cadFileData; } set { _cadFileData = value; } }
        public override bool IsCADPart { get { return _cadFileData != null; } }

        #endregion

        #region Constructors

        public GeometryPart(string name, int partId, int[] nodeLabels, int[] elementLabels, Type[] elementTypes)
            : base(name, partId, nodeLabels, elementLabels, elementTypes)
        {
            _cadFileData = null;
        }

        #endregion
    }

    /// <summary>
    /// A geometry part made of several sub-parts that are meshed together.
    /// </summary>
    [Serializable]
    public class CompoundGeometryPart : GeometryPart
    {
        #region Fields

        private string[] _subPartNames;
        private string[] _cellSubPartNames;
        private string[] _createdFromPartNames;
        private Guid _linkedGroupId;

        #endregion

        #region Properties

        /// <summary>The names of the cells (solids) of the compound.</summary>
        public string[] SubPartNames { get { return _subPartNames; } set { _subPartNames = value; } }
        /// <summary>
        /// For each cell (parallel to SubPartNames) the name of the sub-part of a split the cell belongs to; null if
        /// the cells are not grouped into sub-parts.
        /// </summary>
        public string[] CellSubPartNames { get { return _cellSubPartNames; } set { _cellSubPartNames = value; } }
        public bool HasCellSubParts { get { return _cellSubPartNames != null; } }
        /// <summary>The names of the parts the compound was created from.</summary>
        public string[] CreatedFromPartNames { get { return _createdFromPartNames; } set { _createdFromPartNames = value; } }
        /// <summary>The id of the group of the mesh parts made from the cells; Guid.Empty if none.</summary>
        public Guid LinkedGroupId { get { return _linkedGroupId; } set { _linkedGroupId = value; } }

        #endregion

        #region Constructors

        public CompoundGeometryPart(string name, int partId, int[] nodeLabels, int[] elementLabels, Type[] elementTypes,
                                    string[] subPartNames)
            : base(name, partId, nodeLabels, elementLabels, elementTypes)
        {
            _partType = PartType.Compound;
            _subPartNames = subPartNames;
            _cellSubPartNames = null;
            _createdFromPartNames = null;
            _linkedGroupId = Guid.Empty;
        }

        #endregion

        #region Methods

        /// <summary>
        /// The names of the sub-parts of the split, in the order of their first cell.
        /// </summary>
        public string[] GetSplitSubPartNames()
        {
            return _cellSubPartNames == null ? new string[0] : _cellSubPartNames.Distinct().ToArray();
        }
        /// <summary>
        /// The names of the cells of the sub-part of the split.
        /// </summary>
        public string[] GetCellNames(string subPartName)
        {
            if (_cellSubPartNames == null) return new string[0];
            return _subPartNames.Where((name, index) => _cellSubPartNames[index] == subPartName).ToArray();
        }
        public override BasePart DeepCopy()
        {
            CompoundGeometryPart copy = (CompoundGeometryPart)base.DeepCopy();
            copy._subPartNames = _subPartNames?.ToArray();
            copy._cellSubPartNames = _cellSubPartNames?.ToArray();
            copy._createdFromPartNames = _createdFromPartNames?.ToArray();
            return copy;
        }

        #endregion
    }
}
