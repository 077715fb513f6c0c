/*
 * Exposes integration-based history outputs to Python in two forms: a draft that keeps the chosen
 * settings in readonly fields, and a view of an existing output that is looked up by name again on
 * every property read. The draft turns its settings into a `ResultHistoryOutputFromIntegration`
 * when `CreateHistoryOutput` is called. It also reports which kind of mesh entity its region must
 * be picked from, based on the integration type. Both forms return None for the field and
 * components of a Geometry result, and report a thickness only when the cross section is
 * Thickness.
 */
using CaeGlobals;
using CaeMesh;
using CaeResults;

namespace APIs.Python
{
    /// <summary>
    /// The Python API for a history output defined by integrating a field,
    /// a magnitude or a geometric entity over a line, a surface or a volume.
    /// </summary>
    public class ResultHistoryOutputFromIntegrationDraftAPI : ResultHistoryOutputDraftAPI
    {
        private readonly IntegralTypeEnum _integralType;
        private readonly IntegralResultEnum _integralResult;
        private readonly string _fieldName;
        private readonly string[] _componentNames;
        private readonly string _deformationVariableName;
        /// <summary>
        /// `_unit` is the only draft setting that can change after construction;
        /// `CreateHistoryOutput` reads it when called, so a value set through `unit` before then is
        /// the one the created output gets.
        /// </summary>
        private string _unit;
        private readonly IntegrationScaleType _crossSection;
        private readonly double _thickness;

        [PythonAPI("The integration type: Line, Surface or Volume.", Returns = "str")]
        public string integral_type { get { return _integralType.ToString(); } }

        [PythonAPI("The integral result: Geometry, Field or FieldByGeometry.", Returns = "str")]
        public string integral_result { get { return _integralResult.ToString(); } }

        [PythonAPI("The source result field name, or None for the Geometry integral_result.", Returns = "str or None")]
        public string field_name { get { return _integralResult == IntegralResultEnum.Geometry ? null : _fieldName; } }

        [PythonAPI("The selected field component names, or None for the Geometry integral_result.", Returns = "StringList or None")]
        public StringListAPI component_names { get { return _integralResult == IntegralResultEnum.Geometry ? null : new StringListAPI(_componentNames); } }

        [PythonAPI("The deformation the region follows: Displacements, Forces, SurfaceNormals, WearDepths, MeshDeformation, DispDef or DispDefDepth.", Returns = "str")]
        public string deformation_variable_name { get { return PythonDeformationVariable.ToApiName(_deformationVariableName); } }

        [PythonAPI("The user-defined result unit.", Returns = "str")]
        public string unit { get { return _unit; } set { _unit = value; } }

        [PythonAPI("The out-of-plane cross section scaling for 2D output: None, Thickness or Axisymmetric.", Returns = "str")]
        public string cross_section { get { return _crossSection.ToString(); } }

        [PythonAPI("The out-of-plane thickness, or None when cross_section is not Thickness.", Returns = "float or None")]
        public double? thickness { get { return _crossSection == IntegrationScaleType.Thickness ? _thickness : (double?)null; } }

        internal ResultHistoryOutputFromIntegrationDraftAPI(
            string name, IntegralTypeEnum integralType, IntegralResultEnum integralResult, string fieldName, 
            string[] componentNames, object region, string deformationVariableName, string unit,
            IntegrationScaleType crossSection, double thickness)
            : base(name, region)
        {
            _integralType = integralType;
            _integralResult = integralResult;
            // A null field name or component list becomes "" or an empty array.
            // `CreateHistoryOutput` and `ToString`, which reads `_componentNames.Length`,
            // therefore never see null.
            _fieldName = fieldName ?? "";
            _componentNames = componentNames ?? new string[0];
            _deformationVariableName = deformationVariableName;
            _unit = unit;
            _crossSection = crossSection;
            _thickness = thickness;
        }

        protected override ResultHistoryOutput CreateHistoryOutput()
        {
            // No region is given here: an empty region name and `RegionTypeEnum.None` are passed.
            // The region object lives only in the base draft, which received it through the base
            // constructor.
            ResultHistoryOutput historyOutput = new ResultHistoryOutputFromIntegration(
                name, _integralType, "", RegionTypeEnum.None, _fieldName, _componentNames, _deformationVariableName);
            // The settings that the constructor does not take are set through the concrete type.
            // Thickness is copied even when the cross section is not Thickness.
            ResultHistoryOutputFromIntegration value = (ResultHistoryOutputFromIntegration)historyOutput;
            value.IntegralResult = _integralResult;
            value.Unit = _unit;
            value.CrossSection = _crossSection;
            value.Thickness = _thickness;
            return historyOutput;
        }

        protected override string GetRequiredTarget()
        {
            // Line maps to "edges" and Surface to "surfaces"; any other type, Volume included,
            // falls through to "elements".
            if (_integralType == IntegralTypeEnum.Line) return "edges";
            if (_integralType == IntegralTypeEnum.Surface) return "surfaces";
            return "elements";
        }

        public override string ToString()
        {
            // `field_name` goes through the property, so a Geometry draft shows null rather than
            // its stored name. Only the count of components is printed, not their names.
            return "HistoryOutputFromIntegrationDraft(name=" + StringListAPI.ToDisplayString(name)
                + ", integral_type=" + StringListAPI.ToDisplayString(integral_type)
                + ", field_name=" + StringListAPI.ToDisplayString(field_name)
                + ", components=" + _componentNames.Length + ")";
        }
    }

    /// <summary>
    /// The Python API for an opened history output defined by integrating a field,
    /// a magnitude or a geometric entity over a line, a surface or a volume.
    /// </summary>
    public class ResultHistoryOutputFromIntegrationAPI : ResultHistoryOutputAPI
    {
        [PythonAPI("The integration type: Line, Surface or Volume.", Returns = "str")]
        public string integral_type { get { return ResolveFromIntegration().IntegralType.ToString(); } }

        [PythonAPI("The integral result: Geometry, Field or FieldByGeometry.", Returns = "str")]
        public string integral_result { get { return ResolveFromIntegration().IntegralResult.ToString(); } }

        [PythonAPI("The source result field name, or None for the Geometry integral_result.", Returns = "str or None")]
        public string field_name
        {
            get
            {
                // One resolved object serves both the Geometry check and the returned value, so
                // they cannot disagree.
                ResultHistoryOutputFromIntegration value = ResolveFromIntegration();
                return value.IntegralResult == IntegralResultEnum.Geometry ? null : value.FieldName;
            }
        }

        [PythonAPI("The selected field component names, or None for the Geometry integral_result.", Returns = "StringList or None")]
        public StringListAPI component_names
        {
            get
            {
                ResultHistoryOutputFromIntegration value = ResolveFromIntegration();
                return value.IntegralResult == IntegralResultEnum.Geometry ? null : new StringListAPI(value.ComponentNames);
            }
        }

        [PythonAPI("The region type: Selection, ElementSetName or SurfaceName.", Returns = "str")]
        public string region_type { get { return ResolveFromIntegration().RegionType.ToString(); } }

        [PythonAPI("The region name, or None when the region is a selection.", Returns = "str or None")]
        public string region_name { get { return FormatRegionName(ResolveFromIntegration()); } }

        [PythonAPI("The deformation the region follows: Displacements, Forces, SurfaceNormals, WearDepths, MeshDeformation, DispDef or DispDefDepth.", Returns = "str")]
        public string deformation_variable_name { get { return PythonDeformationVariable.ToApiName(ResolveFromIntegration().DeformationVariableName); } }

        [PythonAPI("The user-defined result unit.", Returns = "str")]
        public string unit { get { return ResolveFromIntegration().Unit; } }

        [PythonAPI("The out-of-plane cross section scaling for 2D output: None, Thickness or Axisymmetric.", Returns = "str")]
        public string cross_section { get { return ResolveFromIntegration().CrossSection.ToString(); } }

        [PythonAPI("The out-of-plane thickness, or None when cross_section is not Thickness.", Returns = "float or None")]
        public double? thickness { get { ResultHistoryOutputFromIntegration value = ResolveFromIntegration(); return value.CrossSection == IntegrationScaleType.Thickness ? value.Thickness : (double?)null; } }

        internal ResultHistoryOutputFromIntegrationAPI(string resultName, string historyOutputName,
            ResultHistoryOutputDataService resultHistoryService) : base(resultName, historyOutputName, resultHistoryService) { }

        private ResultHistoryOutputFromIntegration ResolveFromIntegration()
        {
            // A null from `Resolve` and an output of another type both fail the `as` cast and
            // raise the same exception, naming the history output.
            ResultHistoryOutputFromIntegration historyOutput = Resolve() as ResultHistoryOutputFromIntegration;
            if (historyOutput == null) throw new PythonAPIException("The history output '" + _historyOutputName + "' is not a From Integration history output.");
            return historyOutput;
        }

        public override string ToString()
        {
            // The type is checked first, so a wrong type fails with the explicit message before
            // any part of the string is built. The properties below resolve again.
            ResolveFromIntegration();
            return "HistoryOutputFromIntegration(name=" + StringListAPI.ToDisplayString(_historyOutputName)
                + ", integral_type=" + StringListAPI.ToDisplayString(integral_type)
                + ", integral_result=" + StringListAPI.ToDisplayString(integral_result)
                + ", field_name=" + StringListAPI.ToDisplayString(field_name) + ")";
        }
    }
}
