using System;
using System.Collections.Generic;
using System.Linq;
using CaeGlobals;
using CaeMesh;

namespace CaeModel
{
    /// <summary>
    /// The model: the geometry and the mesh with the model items, steps and parameters built on them.
    /// </summary>
    [Serializable]
    public partial class FeModel
    {
        // Variables                                                                                                                
        private string _name;
        private FeMesh _geometry;
        private FeMesh _mesh;
        private ModelProperties _properties;
        private UnitSystem _unitSystem;
        private OrderedDictionary<string, Material> _materials;
        private OrderedDictionary<string, Section> _sections;
        private OrderedDictionary<string, MaterialOrientation> _materialOrientations;
        private OrderedDictionary<string, Constraint> _constraints;
        private OrderedDictionary<string, SurfaceInteraction> _surfaceInteractions;
        private OrderedDictionary<string, ContactPair> _contactPairs;
        private OrderedDictionary<string, Amplitude> _amplitudes;
        private OrderedDictionary<string, Distribution> _distributions;
        private OrderedDictionary<string, InitialCondition> _initialConditions;
        private EquationParameterCollection _parameters;
        private StepCollection _stepCollection;
        private OrderedDictionary<int[], CalculixUserKeyword> _calculixUserKeywords;
        private List<CalculixKeywordOverride> _calculixKeywordOverrides;


        // Properties                                                                                                               
        public string Name { get { return _name; } set { _name = value; } }
        public FeMesh Geometry { get { return _geometry; } set { _geometry = value; } }
        public FeMesh Mesh { get { return _mesh; } set { _mesh = value; } }
        public ModelProperties Properties { get { return _properties; } set { _properties = value; } }
        public UnitSystem UnitSystem { get { return _unitSystem; } set { _unitSystem = value; } }
        public OrderedDictionary<string, Material> Materials { get { return _materials; } }
        public OrderedDictionary<string, Section> Sections { get { return _sections; } }
        public OrderedDictionary<string, MaterialOrientation> MaterialOrientations { get { return _materialOrientations; } }
        public OrderedDictionary<string, Constraint> Constraints { get { return _constraints; } }
        public OrderedDictionary<string, SurfaceInteraction> SurfaceInteractions { get { return _surfaceInteractions; } }
        public OrderedDictionary<string, ContactPair> ContactPairs { get { return _contactPairs; } }
        public OrderedDictionary<string, Amplitude> Amplitudes { get { return _amplitudes; } }
        public OrderedDictionary<string, Distribution> Distributions { get { return _distributions; } }
        public OrderedDictionary<string, InitialCondition> InitialConditions { get { return _initialConditions; } }
        public EquationParameterCollection Parameters { get { return _parameters; } }
        public StepCollection StepCollection { get { return _stepCollection; } }
        public OrderedDictionary<int[], CalculixUserKeyword> CalculixUserKeywords
        {
            get { return _calculixUserKeywords; }
            set { _calculixUserKeywords = value; }
        }
        public List<CalculixKeywordOverride> CalculixKeywordOverrides
        {
            get { return _calculixKeywordOverrides; }
            set { _calculixKeywordOverrides = value; }
        }


        // Constructors                                                                                                             
        public FeModel(string name)
            : this(name, UnitSystemType.Undefined)
        {
        }
        public FeModel(string name, UnitSystemType unitSystemType)
        {
            StringComparer comparer = StringComparer.OrdinalIgnoreCase;
            _name = name;
            _geometry = null;
            _mesh = null;
            _properties = new ModelProperties();
            _unitSystem = new UnitSystem(unitSystemType);
            _materials = new OrderedDictionary<string, Material>("Materials", comparer);
            _sections = new OrderedDictionary<string, Section>("Sections", comparer);
            _materialOrientations = new OrderedDictionary<string, MaterialOrientation>("Material orientations", comparer);
            _constraints = new OrderedDictionary<string, Constraint>("Constraints", comparer);
            _surfaceInteractions = new OrderedDictionary<string, SurfaceInteraction>("Surface interactions", comparer);
            _contactPairs = new OrderedDictionary<string, ContactPair>("Contact pairs", comparer);
            _amplitudes = new OrderedDictionary<string, Amplitude>("Amplitudes", comparer);
            _distributions = new OrderedDictionary<string, Distribution>("Distributions", comparer);
            _initialConditions = new OrderedDictionary<string, InitialCondition>("Initial conditions", comparer);
            _parameters = new EquationParameterCollection();
            _stepCollection = new StepCollection();
            _calculixUserKeywords = new OrderedDictionary<int[], CalculixUserKeyword>("Keywords");
            _calculixKeywordOverrides = new List<CalculixKeywordOverride>();
        }


        // Methods                                                                                                                  
        /// <summary>
        /// The physical constants of the model properties as the parameters equations may use.
        /// </summary>
        public Dictionary<string, double> GetPropertyParameters()
        {
            Dictionary<string, double> parameters = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            parameters.Add("AbsoluteZero", _properties.AbsoluteZero);
            parameters.Add("StefanBoltzmann", _properties.StefanBoltzmann);
            parameters.Add("NewtonGravity", _properties.NewtonGravity);
            return parameters;
        }
        /// <summary>
        /// Evaluates the parameters with the property parameters into the parameters the equations of the values are
        /// evaluated with (MyNCalc), so a value given as an equation of a parameter follows the parameter.
        /// </summary>
        public void UpdateNCalcParameters()
        {
            List<KeyValuePair<string, string>> nameEquations = _parameters.Values.Select(parameter =>
                new KeyValuePair<string, string>(parameter.Name, parameter.EquationStr.Equation)).ToList();
            EquationParameterResolver.Evaluate(nameEquations, GetPropertyParameters(), out _);
        }
        /// <summary>
        /// The names of the parts of the geometry, their sub-parts and the parts of the mesh, regardless of case.
        /// </summary>
        public HashSet<string> GetReservedPartNames()
        {
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (FeMesh mesh in new FeMesh[] { _geometry, _mesh })
            {
                if (mesh == null) continue;
                foreach (BasePart part in mesh.Parts.Values)
                {
                    names.Add(part.Name);
                    if (part is CompoundGeometryPart compound && compound.SubPartNames != null)
                        names.UnionWith(compound.SubPartNames);
                }
            }
            return names;
        }
        /// <summary>
        /// The names of the parts and of the part groups of the geometry and the mesh, regardless of case, without the
        /// name of the group with the given id.
        /// </summary>
        public HashSet<string> GetPartAndPartGroupNames(Guid groupId)
        {
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (FeMesh mesh in new FeMesh[] { _geometry, _mesh })
            {
                if (mesh == null) continue;
                names.UnionWith(mesh.Parts.Keys);
                AddGroupNames(mesh.Parts.GetItemLayoutSnapshot().Nodes, groupId, names);
            }
            return names;
        }
        private static void AddGroupNames(IEnumerable<OrderedDictionaryItemNode<string>> nodes, Guid groupId,
                                          HashSet<string> names)
        {
            foreach (OrderedDictionaryItemNode<string> node in nodes)
            {
                if (!node.IsGroup) continue;
                if (node.Id != groupId) names.Add(node.Name);
                AddGroupNames(node.Children, groupId, names);
            }
        }
        /// <summary>
        /// Keeps the part ids from being given to the parts added to the geometry and the mesh until they are
        /// released.
        /// </summary>
        public void HoldPartIds(int[] partIds)
        {
            foreach (FeMesh mesh in new FeMesh[] { _geometry, _mesh })
            {
                if (mesh == null) continue;
                if (mesh.HeldPartIds == null) mesh.HeldPartIds = new HashSet<int>();
                mesh.HeldPartIds.UnionWith(partIds);
            }
        }
        public void ReleaseHeldPartIds()
        {
            foreach (FeMesh mesh in new FeMesh[] { _geometry, _mesh })
            {
                if (mesh != null) mesh.HeldPartIds = null;
            }
        }
        /// <summary>
        /// The ids of the parts of the geometry and the mesh, and the held ids.
        /// </summary>
        public HashSet<int> GetReservedPartIds()
        {
            HashSet<int> partIds = new HashSet<int>();
            foreach (FeMesh mesh in new FeMesh[] { _geometry, _mesh })
            {
                if (mesh == null) continue;
                partIds.UnionWith(mesh.Parts.Values.Select(part => part.PartId));
                if (mesh.HeldPartIds != null) partIds.UnionWith(mesh.HeldPartIds);
            }
            return partIds;
        }
        /// <summary>
        /// The compound part of the geometry that holds the sub-part, or null.
        /// </summary>
        public CompoundGeometryPart GetCompoundPartOfSubPart(string subPartName)
        {
            if (_geometry == null) return null;
            foreach (BasePart part in _geometry.Parts.Values)
            {
                if (part is CompoundGeometryPart compound && compound.SubPartNames != null &&
                    compound.SubPartNames.Contains(subPartName, StringComparer.OrdinalIgnoreCase)) return compound;
            }
            return null;
        }
        /// <summary>
        /// The ids of the mesh elements of the region: a part, an element set or a selection of elements.
        /// </summary>
        public int[] GetElementIdsOfRegion(IMultiRegion region)
        {
            if (_mesh == null) return new int[0];
            if (region.RegionType == RegionTypeEnum.PartName &&
                _mesh.Parts.TryGetValue(region.RegionName, out BasePart part)) return part.Labels;
            else if (region.RegionType == RegionTypeEnum.ElementSetName &&
                     _mesh.ElementSets.TryGetValue(region.RegionName, out FeElementSet elementSet))
                return elementSet.Labels;
            else if (region.RegionType == RegionTypeEnum.Selection && region.CreationIds != null)
                return region.CreationIds.Where(id => _mesh.Elements.ContainsKey(id)).ToArray();
            return new int[0];
        }
        /// <summary>
        /// Null when the elements can take a composite shell section, which the solver offers for the parabolic shell
        /// elements (S8R and S6) only, else the reason they cannot.
        /// </summary>
        public string GetCompositeShellElementTypeError(int[] elementIds)
        {
            int numOfOthers = 0;
            foreach (int elementId in elementIds)
            {
                if (_mesh == null || !_mesh.Elements.TryGetValue(elementId, out FeElement element) ||
                    !(element is ParabolicQuadrilateralElement || element is ParabolicTriangleElement)) numOfOthers++;
            }
            if (numOfOthers == 0) return null;
            return "A composite shell section takes parabolic shell elements (S8R, S6) only, and the region holds " +
                   numOfOthers + " other elements.";
        }
        /// <summary>
        /// The mass of the part, and its inertia matrix about the center of mass as [Ixx, Iyy, Izz, Ixy, Iyz, Izx],
        /// from the density of the material of the section the part is given: the volume of a solid part, the area times
        /// the thickness of a shell part. Returns false, with the reasons in warnings, when they cannot be computed.
        /// </summary>
        public bool TryComputePartMassProperties(BasePart part, out double mass, out double[] volumeInertia,
                                                 out string[] warnings)
        {
            mass = 0;
            volumeInertia = null;
            List<string> messages = new List<string>();
            Section section = GetSectionOfPart(part);
            double density = double.NaN;
            if (section == null) messages.Add("The part '" + part.Name + "' is not given a section.");
            else if (section.MaterialName == null || !_materials.TryGetValue(section.MaterialName, out Material material))
                messages.Add("The section '" + section.Name + "' of the part '" + part.Name + "' has no material.");
            else
            {
                foreach (MaterialProperty property in material.Properties)
                {
                    if (property is Density densityProperty) density = densityProperty.DensityTemp[0][0].Value;
                    else if (property is ElasticWithDensity withDensity) density = withDensity.Density.Value;
                }
                if (double.IsNaN(density)) messages.Add("The material '" + material.Name + "' has no density.");
            }
            //
            MassProperties properties = _mesh.ComputeMassProperties(part);
            double measure = double.NaN;
            if (part.PartType == PartType.Solid) measure = properties.Volume;
            else if (part.PartType == PartType.Shell && section != null) measure = properties.Area * section.Thickness.Value;
            if (double.IsNaN(measure) || measure <= 0)
                messages.Add("The volume of the part '" + part.Name + "' cannot be computed.");
            //
            warnings = messages.ToArray();
            if (messages.Count > 0) return false;
            //
            mass = density * measure;
            if (properties.InertiaMatrixCG != null)
            {
                double[][] inertia = properties.InertiaMatrixCG;
                volumeInertia = new double[] { inertia[0][0], inertia[1][1], inertia[2][2], inertia[0][1], inertia[1][2],
                                               inertia[2][0] }.Select(value => value * density).ToArray();
            }
            return true;
        }
        /// <summary>
        /// Adds the nodes, elements and parts of a generated mesh to the mesh of the model, which is created if there is
        /// none; the node-element connectivity is updated when asked.
        /// </summary>
        public void ImportGeneratedMesh(FeMesh mesh, bool updateNodeIdElementIds)
        {
            if (_mesh == null) _mesh = new FeMesh(MeshRepresentation.Mesh);
            _mesh.AddMesh(mesh);
            if (updateNodeIdElementIds) _mesh.UpdateNodeIdElementIds();
        }
        /// <summary>
        /// Gives the parts of a mesh generated from the geometry part what the mesh file does not hold: the color and
        /// the element types chosen for the geometry part, to the mesh parts named as the geometry part or as one of its
        /// sub-parts.
        /// </summary>
        public void TransferMissingGeometryDataToMesh(GeometryPart geometryPart, FeMesh mesh)
        {
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { geometryPart.Name };
            if (geometryPart is CompoundGeometryPart compound && compound.SubPartNames != null)
                names.UnionWith(compound.SubPartNames);
            //
            foreach (BasePart part in mesh.Parts.Values)
            {
                if (!names.Contains(part.Name)) continue;
                //
                BasePart source = geometryPart;
                if (_geometry != null && _geometry.Parts.TryGetValue(part.Name, out BasePart subPart)) source = subPart;
                part.Color = source.Color;
                part.SetElementTypeEnums(source.GetElementTypeEnums());
            }
        }
        /// <summary>
        /// Sets the element types of the mesh parts the model space does not offer to the ones it offers: the shell
        /// elements of a three dimensional model, the plane stress, plane strain or axisymmetric elements of a two
        /// dimensional one. With resetToDefaults every element type is set to the one the model space offers first.
        /// </summary>
        public void UpdateMeshPartsElementTypes(bool resetToDefaults)
        {
            if (_mesh == null) return;
            //
            Dictionary<Type, HashSet<string>> unavailable = _properties.ModelSpace.GetUnavailableElementTypeNames();
            foreach (BasePart part in _mesh.Parts.Values)
            {
                Enum[] elementTypes = part.GetElementTypeEnums();
                for (int i = 0; i < elementTypes.Length; i++)
                {
                    Type enumType = elementTypes[i].GetType();
                    if (Convert.ToInt32(elementTypes[i]) == 0) continue;
                    if (!resetToDefaults && !unavailable[enumType].Contains(elementTypes[i].ToString())) continue;
                    //
                    Enum defaultType = ElementKinds.Defaults[i];
                    if (unavailable[enumType].Contains(defaultType.ToString()))
                    {
                        string name = Enum.GetNames(enumType).Skip(1).FirstOrDefault(n => !unavailable[enumType].Contains(n));
                        defaultType = name == null ? null : (Enum)Enum.Parse(enumType, name);
                    }
                    if (defaultType != null) elementTypes[i] = defaultType;
                }
                part.SetElementTypeEnums(elementTypes);
            }
        }
        private Section GetSectionOfPart(BasePart part)
        {
            HashSet<int> partElementIds = new HashSet<int>(part.Labels);
            foreach (Section section in _sections.Values)
            {
                if (section.RegionType == RegionTypeEnum.PartName &&
                    string.Equals(section.RegionName, part.Name, StringComparison.OrdinalIgnoreCase)) return section;
                if (section is MassSection) continue;
                int[] elementIds = GetElementIdsOfRegion(section);
                if (elementIds.Length > 0 && partElementIds.IsSubsetOf(elementIds)) return section;
            }
            return null;
        }
    }
}
