using CaeGlobals;
using System;
using System.Drawing;
using System.Linq;

namespace CaeMesh
{
    [Serializable]
    public abstract class BasePart : FeGroup
    {
        #region Fields

        protected int _partId;
        protected PartType _partType;
        protected int[] _nodeLabels;
        protected Type[] _elementTypes;
        protected int[] _elementTypeValues;    // the values of the element type enums of ElementKinds
        protected VisualizationData _visualization;
        protected BoundingBox _boundingBox;
        protected double[] _offset;
        protected Color _color;
        protected MassProperties _massProperties;
        protected GeometryMetadata _geometryMetadata;
        protected bool _smoothShaded;

        #endregion

        #region Properties

        public int PartId { get { return _partId; } set { _partId = value; } }
        public PartType PartType { get { return _partType; } set { _partType = value; } }
        /// <summary>The ids of the nodes of the part.</summary>
        public int[] NodeLabels { get { return _nodeLabels; } set { _nodeLabels = value; } }
        /// <summary>The element classes of the elements of the part.</summary>
        public Type[] ElementTypes
        {
            get { return _elementTypes; }
            set
            {
                Enum[] previous = _elementTypeValues == null ? null : GetElementTypeEnums();
                _elementTypes = value;
                _elementTypeValues = ElementKinds.GetDefaultElementTypeEnums(value).Select(Convert.ToInt32).ToArray();
                if (previous != null) SetElementTypeEnums(previous);
            }
        }
        public VisualizationData Visualization { get { return _visualization; } set { _visualization = value; } }
        public BoundingBox BoundingBox { get { return _boundingBox; } set { _boundingBox = value; } }
        /// <summary>The translation of the part in the exploded view; null if none.</summary>
        public double[] Offset { get { return _offset; } set { _offset = value; } }
        public Color Color { get { return _color; } set { _color = value; } }
        public MassProperties MassProperties { get { return _massProperties; } set { _massProperties = value; } }
        /// <summary>The metadata of the geometry items of the part, if the imported file had any.</summary>
        public GeometryMetadata GeometryMetadata { get { return _geometryMetadata; } set { _geometryMetadata = value; } }
        /// <summary>The part is drawn with the normals averaged at the nodes.</summary>
        public bool SmoothShaded { get { return _smoothShaded; } set { _smoothShaded = value; } }
        public virtual bool IsCADPart { get { return false; } }

        #endregion

        #region Constructors

        public BasePart(string name, int partId, int[] nodeLabels, int[] elementLabels, Type[] elementTypes)
            : base(name, elementLabels)
        {
            _partId = partId;
            _nodeLabels = nodeLabels;
            _elementTypes = elementTypes;
            _elementTypeValues = ElementKinds.GetDefaultElementTypeEnums(elementTypes).Select(Convert.ToInt32).ToArray();
            _partType = GetPartTypeFromElementTypes(elementTypes);
            _visualization = new VisualizationData();
            _boundingBox = new BoundingBox();
            _offset = null;
            _color = Color.Gray;
            _massProperties = new MassProperties();
        }

        #endregion

        #region Methods

        public static PartType GetPartTypeFromElementTypes(Type[] elementTypes)
        {
            if (elementTypes == null || elementTypes.Length == 0) return PartType.Unknown;
            bool solid = elementTypes.Any(type => typeof(FeElement3D).IsAssignableFrom(type));
            bool shell = elementTypes.Any(type => typeof(FeElement2D).IsAssignableFrom(type));
            bool wire = elementTypes.Any(type => typeof(FeElement1D).IsAssignableFrom(type));
            if (solid && !shell && !wire) return PartType.Solid;
            if (shell && !solid && !wire) return PartType.Shell;
            if (wire && !solid && !shell) return PartType.Wire;
            return PartType.Unknown;
        }
        /// <summary>
        /// The CalculiX element type of each element kind (see ElementKinds), None for the kinds the part lacks.
        /// </summary>
        public Enum[] GetElementTypeEnums()
        {
            return _elementTypeValues.Select((value, index) => (Enum)Enum.ToObject(ElementKinds.Defaults[index].GetType(), value))
                                     .ToArray();
        }
        /// <summary>
        /// Sets the element types of the kinds the part contains; the others are ignored.
        /// </summary>
        public void SetElementTypeEnums(Enum[] elementTypeEnums)
        {
            foreach (Enum value in elementTypeEnums)
            {
                int index = ElementKinds.GetKindIndexFromEnumType(value.GetType());
                if (index >= 0 && _elementTypeValues[index] != 0 && Convert.ToInt32(value) != 0)
                    _elementTypeValues[index] = Convert.ToInt32(value);
            }
        }
        /// <summary>
        /// The CalculiX element type name of the elements of the class in this part, e.g. C3D8.
        /// </summary>
        public string GetElementTypeName(Type elementClass)
        {
            int index = ElementKinds.GetKindIndex(elementClass);
            return index < 0 ? null : GetElementTypeEnums()[index].ToString();
        }
        /// <summary>
        /// Reorders the faces of the visualization: the new face i is the old face newOrder[i].
        /// </summary>
        public void RenumberVisualizationSurfaces(int[] newOrder)
        {
            _visualization.RenumberSurfaces(newOrder);
        }
        public virtual PartProperties GetProperties()
        {
            return new PartProperties(this);
        }
        public virtual void SetProperties(PartProperties properties)
        {
            Name = properties.Name;
            _color = properties.Color;
            SetElementTypeEnums(properties.GetElementTypeEnums());
        }
        public virtual BasePart DeepCopy()
        {
            BasePart copy = (BasePart)MemberwiseClone();
            copy._nodeLabels = _nodeLabels?.ToArray();
            copy._labels = _labels?.ToArray();
            copy._elementTypes = _elementTypes?.ToArray();
            copy._elementTypeValues = _elementTypeValues?.ToArray();
            copy._visualization = _visualization?.DeepCopy();
            if (_boundingBox != null)
            {
                copy._boundingBox = new BoundingBox();
                copy._boundingBox.IncludeBox(_boundingBox);
            }
            copy._offset = _offset?.ToArray();
            copy._massProperties = _massProperties?.DeepCopy();
            copy._geometryMetadata = _geometryMetadata?.DeepCopy();
            return copy;
        }
        public override string ToString()
        {
            return Name + " (" + _partType + ", id " + _partId + ")";
        }

        #endregion
    }
}
