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

        #endregion

        #region Properties

        public string[] SubPartNames { get { return _subPartNames; } set { _subPartNames = value; } }

        #endregion

        #region Constructors

        public CompoundGeometryPart(string name, int partId, int[] nodeLabels, int[] elementLabels, Type[] elementTypes,
                                    string[] subPartNames)
            : base(name, partId, nodeLabels, elementLabels, elementTypes)
        {
            _partType = PartType.Compound;
            _subPartNames = subPartNames;
        }

        #endregion

        #region Methods

        public override BasePart DeepCopy()
        {
            CompoundGeometryPart copy = (CompoundGeometryPart)base.DeepCopy();
            copy._subPartNames = _subPartNames?.ToArray();
            return copy;
        }

        #endregion
    }
}
