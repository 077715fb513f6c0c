/*
 * Gives Python a read-only view of one material, kept as the material's name and a
 * MaterialService. Every attribute resolves the material by that name again, so the view follows
 * later changes to the model instead of holding a snapshot. get_properties is the one member that
 * builds copies: it wraps the properties of the DeepClone result and returns them as a Python list
 * that materials.replace can take back.
 */
using CaeGlobals;
using CaeModel;
using System.Linq;

namespace APIs.Python.Model
{
    public class MaterialAPI : BaseAPI
    {
        private readonly string _materialName;
        private readonly MaterialService _service;

        internal MaterialAPI(string materialName, MaterialService service)
        {
            _materialName = materialName;
            _service = service;
        }

        [PythonAPI(
            "The material name.",
            Returns = "str")]
        public string name
        {
            // Because the material is resolved on each access, two reads in a row can see
            // different states if the model changes between them.
            get { return _service.ResolveMaterial(_materialName).Name; }
        }

        [PythonAPI(
            "The material description.",
            Returns = "str")]
        public string description
        {
            get { return _service.ResolveMaterial(_materialName).Description; }
        }

        [PythonAPI(
            "True when the material is written to the solver input file.",
            Returns = "bool")]
        public bool active
        {
            get { return _service.ResolveMaterial(_materialName).Active; }
        }

        [PythonAPI(
            "True when the material resolved during the last regeneration: the equations of its properties.",
            Returns = "bool")]
        public bool valid
        {
            get { return _service.ResolveMaterial(_materialName).Valid; }
        }

        [PythonAPI(
            "Whether every material-property row is temperature dependent.",
            Returns = "bool")]
        public bool temperature_dependent
        {
            get { return _service.ResolveMaterial(_materialName).TemperatureDependent; }
        }

        [PythonAPI(
            "The number of material properties.",
            Returns = "int")]
        public int property_count
        {
            get { return _service.ResolveMaterial(_materialName).Properties.Count; }
        }

        [PythonAPI(
            "Returns the types of the material properties, named after the pmx.create method that makes each, for example elastic or density.",
            Returns = "StringList")]
        public StringListAPI get_property_types()
        {
            // Maps each property through MaterialPropertyAPI.GetPropertyType in the order the
            // material's Properties hold them.
            return new StringListAPI(_service.ResolveMaterial(_materialName).Properties
                .Select(property => MaterialPropertyAPI.GetPropertyType(property)).ToArray());
        }

        [PythonAPI(
            "Returns detached copies of the material properties. Their values, value tables included, are read with get_values, and the list can be passed straight back to materials.replace.",
            Returns = "list[MaterialProperty]",
            Example = "pmx.model.materials.replace('Steel', properties=pmx.model.materials['Steel'].get_properties())")]
        public object get_properties()
        {
            // The wrappers are built over the properties of the object DeepClone returns, not over
            // the resolved material itself.
            MaterialPropertyAPI[] copies = _service.ResolveMaterial(_materialName).DeepClone().Properties
                .Select(property => new MaterialPropertyAPI(property)).ToArray();
            return PythonListConverter.ToPythonList(copies);
        }

        public override string ToString()
        {
            // Resolves once and uses that same material for both the name and the count.
            Material material = _service.ResolveMaterial(_materialName);
            return "Material(name=" + StringListAPI.ToDisplayString(material.Name)
                + ", properties=" + material.Properties.Count + ")";
        }
    }
}
