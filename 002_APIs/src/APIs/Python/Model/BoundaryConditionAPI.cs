/*
 * Exposes one boundary condition of a step to Python scripts and reads its type-specific values
 * back out. Each property and method looks the live object up again through the service, so a
 * wrapper reflects later edits and replacements in the step. The type name comes from the
 * ItemTypes table. Each type has its own list of argument names, which ModelItemValueReader uses
 * to read values and equations. For a displacement rotation, the fixed and free degrees of freedom
 * are added to the values as lists, and the entries under their own names are set to None.
 */
using System;
using System.Collections.Generic;
using CaeModel;

namespace APIs.Python.Model
{
    public class BoundaryConditionAPI : BaseAPI
    {
        /// <summary>
        /// Only the names are stored, not the object, so every access goes through Resolve and sees
        /// whatever the step currently holds under this name.
        /// </summary>
        private readonly string _stepName;
        private readonly string _boundaryConditionName;
        private readonly BoundaryConditionService _service;

        [PythonAPI("The boundary condition name.", Returns = "str")]
        public string name => Resolve().Name;

        [PythonAPI("The name of the step the boundary condition belongs to.", Returns = "str")]
        public string step_name => _stepName;

        [PythonAPI("The boundary condition type, named after the add_* method that makes it without the add_ prefix, for example fixed or displacement_rotation.", Returns = "str")]
        public string item_type => GetItemType(Resolve());

        [PythonAPI("True when the boundary condition is written to the solver input file.", Returns = "bool")]
        public bool active => Resolve().Active;

        [PythonAPI("True when the boundary condition symbols are drawn.", Returns = "bool")]
        public bool visible => Resolve().Visible;

        [PythonAPI("True when the boundary condition resolved during the last regeneration: its region, distribution, amplitude, coordinate system and equations.", Returns = "bool")]
        public bool valid => Resolve().Valid;

        [PythonAPI("The region type, for example Selection or NodeSetName.", Returns = "str")]
        public string region_type => Resolve().RegionType.ToString();

        [PythonAPI("The name of the region the boundary condition is applied to.", Returns = "str")]
        public string region_name => Resolve().RegionName;

        [PythonAPI("The amplitude name.", Returns = "str")]
        public string amplitude_name => Resolve().AmplitudeName;

        [PythonAPI("The coordinate system name.", Returns = "str")]
        public string coordinate_system_name => Resolve().CoordinateSystemName;

        [PythonAPI("The symbol color as a list [R, G, B, A] of channel values, which the color argument takes back.", Returns = "list[int]")]
        public object color => PythonColorConverter.ToChannels(Resolve().Color);

        internal BoundaryConditionAPI(string stepName, string boundaryConditionName, BoundaryConditionService service)
        {
            _stepName = stepName;
            _boundaryConditionName = boundaryConditionName;
            _service = service;
        }

        internal static string GetItemType(BoundaryCondition boundaryCondition)
        {
            // The lookup matches the exact runtime type, so a subclass of a listed type is not
            // found and throws here.
            if (ItemTypes.TryGetValue(boundaryCondition.GetType(), out string itemType))
                return itemType;

            throw new PythonAPIException("The boundary condition '" + boundaryCondition.Name + "' is a " +
                boundaryCondition.GetType().Name + ", which no add_* method of the Python API makes.");
        }

        private static bool TakesPhase(BoundaryCondition boundaryCondition)
        {
            // phase_deg is offered back only when both hold: a displacement rotation and a complex
            // boundary condition.
            return boundaryCondition is DisplacementRotation && boundaryCondition.Complex;
        }

        private static Dictionary<string, string[]> GetArgumentValueNames(BoundaryCondition boundaryCondition)
        {
            Dictionary<string, string[]> argumentValueNames = new Dictionary<string, string[]>();
            // A fixed boundary condition matches no branch, so it gets an empty list and, never
            // taking phase_deg, has no type-specific values at all.
            if (boundaryCondition is DisplacementRotation)
                ModelItemValueReader.AddArguments(argumentValueNames, "u1", "u2", "u3", "ur1", "ur2", "ur3", "distribution_name");
            else if (boundaryCondition is SubmodelBC)
                ModelItemValueReader.AddArguments(argumentValueNames, "step_id", "u1", "u2", "u3", "ur1", "ur2", "ur3");
            else if (boundaryCondition is TemperatureBC)
                ModelItemValueReader.AddArguments(argumentValueNames, "temperature", "distribution_name");
            // phase_deg is appended after the type's own names, so it is listed last.
            if (TakesPhase(boundaryCondition))
                ModelItemValueReader.AddArguments(argumentValueNames, "phase_deg");
            return argumentValueNames;
        }

        /// <summary>
        /// Reads the values of the boundary condition and, for a displacement rotation, adds its
        /// fixed and free degrees of freedom.
        /// </summary>
        private static Dictionary<string, object> GetValues(BoundaryCondition boundaryCondition)
        {
            Dictionary<string, object> values = ModelItemValueReader.GetValues(boundaryCondition,
                GetArgumentValueNames(boundaryCondition));
            // The degree-of-freedom lists are added after reading, so they overwrite the None-free
            // values read for those directions and add two extra keys.
            if (boundaryCondition is DisplacementRotation displacementRotation)
            {
                // FIX runs before FREE; each call sets only the entries of its own type to None,
                // and prescribed directions keep their read values.
                values["fixed_dofs"] = GetDegreesOfFreedom(displacementRotation, DOFType.FIX, values);
                values["free_dofs"] = GetDegreesOfFreedom(displacementRotation, DOFType.FREE, values);
            }
            return values;
        }

        /// <summary>
        /// Returns the degrees of freedom of the displacement rotation having the given DOF type,
        /// and sets the value under each one's own name to None.
        /// </summary>
        private static object GetDegreesOfFreedom(DisplacementRotation boundaryCondition, DOFType dofType,
            Dictionary<string, object> values)
        {
            List<object> degreesOfFreedom = new List<object>();
            // Enum.GetValues returns members in order of their underlying value, so the list keeps
            // that order.
            foreach (DegreeOfFreedomEnum degreeOfFreedom in Enum.GetValues(typeof(DegreeOfFreedomEnum)))
            {
                // GetDofType takes a 1-based direction, while the enum values start from zero; the
                // member with value 0 is checked as direction 1.
                if (boundaryCondition.GetDofType((int)degreeOfFreedom + 1) != dofType)
                    continue;
                degreesOfFreedom.Add(degreeOfFreedom.ToString());
                // The key is the lowercased member name, so a member whose name lowercases to u1
                // clears values["u1"].
                values[degreeOfFreedom.ToString().ToLowerInvariant()] = null;
            }
            return PythonListConverter.ToPythonList(degreesOfFreedom.ToArray());
        }

        [PythonAPI("Returns the names of the values that are specific to this boundary condition type: the names of the replace_* arguments that set them, and nothing else, so the values go back into the replace_* method of the boundary condition.",
            Returns = "StringList")]
        public StringListAPI get_value_names() => new StringListAPI(GetValues(Resolve()).Keys);

        [PythonAPI("Returns a value that is specific to this boundary condition type by the name of the add_* argument that sets it, for example u1. phase_deg is read back only for a displacement rotation of a steady_state_dynamics step, which is complex and takes it. A displacement rotation lists its fixed degrees of freedom under fixed_dofs and its unconstrained ones under free_dofs, the argument replace_displacement_rotation takes, and both read back as None under their own name. Use get_value_names to list them.",
            Arguments = "name: str", Returns = "float, int, bool, str or list[str]")]
        public object get_value(object name)
        {
            string valueName = PythonValueConverter.ToText(name, "name", false);
            BoundaryCondition boundaryCondition = Resolve();
            // The last argument labels the item in messages, for example "temperature boundary
            // condition".
            return ModelItemValueReader.GetValue(GetValues(boundaryCondition), valueName,
                GetItemType(boundaryCondition) + " boundary condition");
        }

        [PythonAPI("Returns the expressions the boundary condition was entered with, without evaluating them, under the names get_value uses, for example u1 or phase_deg. Only a value entered as an expression is returned, with its leading equals sign; a value entered as a plain number is left out, and get_value returns it as a number.",
            Returns = "dict[str, str]")]
        public Dictionary<string, string> get_equations()
        {
            BoundaryCondition boundaryCondition = Resolve();
            // Only the argument-name list is passed, so fixed_dofs and free_dofs never appear
            // among the equations.
            return ModelItemValueReader.GetScalarEquations(boundaryCondition, GetArgumentValueNames(boundaryCondition));
        }

        public override string ToString()
        {
            BoundaryCondition boundaryCondition = Resolve();
            return "BoundaryCondition(name=" + StringListAPI.ToDisplayString(boundaryCondition.Name) +
                ", type=" + GetItemType(boundaryCondition) + ", step=" + StringListAPI.ToDisplayString(_stepName) + ")";
        }

        private BoundaryCondition Resolve() => _service.ResolveItem(_stepName, _boundaryConditionName);

        /// <summary>
        /// Every type that can be added needs an entry here. Otherwise GetItemType throws, and so
        /// do ToString, get_value and the service's error messages that call it.
        /// </summary>
        private static readonly Dictionary<Type, string> ItemTypes = new Dictionary<Type, string>
        {
            { typeof(FixedBC), "fixed" },
            { typeof(DisplacementRotation), "displacement_rotation" },
            { typeof(SubmodelBC), "submodel" },
            { typeof(TemperatureBC), "temperature" },
        };
    }
}
