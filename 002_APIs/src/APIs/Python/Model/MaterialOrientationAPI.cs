/*
 * Exposes one material orientation of the model to Python scripts as read-only properties. The
 * wrapper holds only the orientation's name and its service, and Resolve looks the orientation up
 * through the service on every property read, ToString call and get_equations call. The properties
 * return stored values directly, with enums turned into their names. get_equations reads the
 * rotation angle's entered expression instead of its evaluated number.
 */
using System.Collections.Generic;
using CaeGlobals;
using CaeModel;

namespace APIs.Python.Model
{
    /// <summary>
    /// A material orientation of a model.
    /// </summary>
    public class MaterialOrientationAPI : BaseAPI
    {
        /// <summary>
        /// Only the name is stored, so every access goes through Resolve, and the result depends on
        /// what the service holds under this name at that moment.
        /// </summary>
        private readonly string _materialOrientationName;
        private readonly MaterialOrientationService _service;

        [PythonAPI("The material orientation name.", Returns = "str")]
        public string name { get { return Resolve().Name; } }

        [PythonAPI("The name of the region the orientation is applied to.", Returns = "str")]
        public string region_name { get { return Resolve().RegionName; } }

        [PythonAPI("The region type the orientation is applied to.", Returns = "str")]
        public string region_type { get { return Resolve().RegionType.ToString(); } }

        [PythonAPI("The name of the coordinate system whose axis is projected, Global for the global one.", Returns = "str")]
        public string coordinate_system_name { get { return Resolve().CoordinateSystemName; } }

        [PythonAPI("The axis of the coordinate system that becomes the material axis 1: X, Y or Z.", Returns = "str")]
        public string reference_axis { get { return Resolve().ReferenceAxis.ToString(); } }

        [PythonAPI("The angle in degrees that turns the projected axis about the shell normal.", Returns = "float")]
        public double rotation_angle_deg { get { return Resolve().RotationAngle.Value; } }

        [PythonAPI("The density of the material axes symbols as a percentage of the full density.", Returns = "int")]
        public int symbol_density { get { return Resolve().SymbolDensity; } }

        [PythonAPI("True when the orientation is active.", Returns = "bool")]
        public bool active { get { return Resolve().Active; } }

        [PythonAPI("True when the orientation resolved during the last regeneration.", Returns = "bool")]
        public bool valid { get { return Resolve().Valid; } }

        internal MaterialOrientationAPI(string materialOrientationName, MaterialOrientationService service)
        {
            _materialOrientationName = materialOrientationName;
            _service = service;
        }

        [PythonAPI("Returns the expression the rotation angle was entered with, without evaluating it, under rotation_angle_deg. Only a value entered as an expression is returned, with its leading equals sign; a value entered as a plain number is left out, and the property of the same name returns it as a number.",
            Returns = "dict[str, str]")]
        public Dictionary<string, string> get_equations()
        {
            // Maps the Python property name to the model value name it is read from. Here
            // rotation_angle_deg reads rotation_angle, so an entered expression shows up under the
            // name the scripts use for the property.
            return ModelItemValueReader.GetScalarEquations(Resolve(), new Dictionary<string, string[]>
            {
                { "rotation_angle_deg", new string[] { "rotation_angle" } }
            });
        }

        public override string ToString()
        {
            MaterialOrientation orientation = Resolve();
            return "MaterialOrientation(name=" + StringListAPI.ToDisplayString(orientation.Name)
                + ", region=" + StringListAPI.ToDisplayString(orientation.RegionName)
                + ", reference_axis=" + orientation.ReferenceAxis.ToString() + ")";
        }

        /// <summary>
        /// Every public member funnels through here; a failed lookup surfaces from whichever member
        /// called it.
        /// </summary>
        private MaterialOrientation Resolve()
        {
            return _service.ResolveMaterialOrientation(_materialOrientationName);
        }
    }
}
