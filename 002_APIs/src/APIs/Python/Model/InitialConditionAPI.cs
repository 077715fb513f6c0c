/*
 * Wraps one initial condition for Python by name: it stores only that name and the service, and
 * each property or method looks the item up again through the service. The values therefore follow
 * the current model, and a wrapper whose name no longer exists raises 'does not exist'. The item
 * type text comes from a table keyed by exact runtime type, and the per-type argument map links
 * each add_* argument name to the value names that ModelItemValueReader reads for get_value_names,
 * get_value and get_equations.
 */
using System;
using System.Collections.Generic;
using CaeGlobals;
using CaeModel;

namespace APIs.Python.Model
{
    /// <summary>
    /// Represents an existing initial condition.
    /// </summary>
    public class InitialConditionAPI : BaseAPI
    {
        private readonly string _initialConditionName;
        private readonly InitialConditionService _service;

        /// <summary>
        /// Keyed by exact runtime type, so a subclass of one of these types is not matched and
        /// GetItemType throws for it.
        /// </summary>
        private static readonly Dictionary<Type, string> ItemTypes = new Dictionary<Type, string>
        {
            { typeof(InitialTemperature), "temperature" },
            { typeof(InitialTranslationalVelocity), "translational_velocity" },
            { typeof(InitialAngularVelocity), "angular_velocity" }
        };

        [PythonAPI("The initial condition name.", Returns = "str")]
        public string name
        {
            get { return Resolve().Name; }
        }

        [PythonAPI("The initial condition type, named after the add_* method that makes it without the add_ prefix, for example temperature or angular_velocity.", Returns = "str")]
        public string item_type
        {
            get { return GetItemType(Resolve()); }
        }

        [PythonAPI("The name of the region the initial condition is applied to.", Returns = "str")]
        public string region_name
        {
            get { return Resolve().RegionName; }
        }

        [PythonAPI("The region type the initial condition is applied to.", Returns = "str")]
        public string region_type
        {
            get { return Resolve().RegionType.ToString(); }
        }

        [PythonAPI("True when the initial condition is written to the solver input file.", Returns = "bool")]
        public bool active
        {
            get { return Resolve().Active; }
        }

        [PythonAPI("True when the initial condition is visible.", Returns = "bool")]
        public bool visible
        {
            get { return Resolve().Visible; }
        }

        [PythonAPI("The symbol color as a list [R, G, B, A] of channel values, which the color argument takes back.", Returns = "list[int]")]
        public object color
        {
            get { return PythonColorConverter.ToChannels(Resolve().Color); }
        }

        [PythonAPI("True when the initial condition resolved during the last regeneration.", Returns = "bool")]
        public bool valid
        {
            get { return Resolve().Valid; }
        }

        internal InitialConditionAPI(string initialConditionName, InitialConditionService service)
        {
            _initialConditionName = initialConditionName;
            _service = service;
        }

        /// <summary>
        /// Maps an item to the add_* suffix that creates it, which is also its replace_* suffix; a
        /// type outside the table throws rather than returning a placeholder, so item_type and
        /// ToString fail on such items.
        /// </summary>
        internal static string GetItemType(InitialCondition initialCondition)
        {
            string itemType;
            if (ItemTypes.TryGetValue(initialCondition.GetType(), out itemType))
            {
                return itemType;
            }
            throw new PythonAPIException("The initial condition '" + initialCondition.Name + "' is a " +
                initialCondition.GetType().Name + ", which no add_* method of the Python API makes.");
        }

        /// <summary>
        /// Each key is an add_* argument name and each value holds the value names behind it, so
        /// axis_point carries x, y and z. The scalar arguments go through
        /// ModelItemValueReader.AddArguments, and the two axis vectors are added directly with
        /// their three component names. An item of none of the three types gets an empty map.
        /// </summary>
        private static Dictionary<string, string[]> GetArgumentValueNames(InitialCondition initialCondition)
        {
            Dictionary<string, string[]> arguments = new Dictionary<string, string[]>();
            if (initialCondition is InitialTemperature)
            {
                ModelItemValueReader.AddArguments(arguments, "temperature", "distribution_name");
            }
            else if (initialCondition is InitialTranslationalVelocity)
            {
                ModelItemValueReader.AddArguments(arguments, "v1", "v2", "v3");
            }
            else if (initialCondition is InitialAngularVelocity)
            {
                arguments.Add("axis_point", new[] { "x", "y", "z" });
                arguments.Add("axis_direction", new[] { "n1", "n2", "n3" });
                ModelItemValueReader.AddArguments(arguments, "rotational_speed");
            }
            return arguments;
        }

        [PythonAPI(
            "Returns the names of the values that are specific to this initial condition type: the names " +
            "of the replace_* arguments that set them, and nothing else, so the values go back into the " +
            "replace_* method of the initial condition.",
            Returns = "StringList")]
        public StringListAPI get_value_names()
        {
            // Only the keys of the values read are returned, so the set of names follows what
            // GetValues yields for this map.
            InitialCondition initialCondition = Resolve();
            return new StringListAPI(ModelItemValueReader.GetValues(
                initialCondition, GetArgumentValueNames(initialCondition)).Keys);
        }

        [PythonAPI(
            "Returns a value that is specific to this initial condition type by the name of the add_* " +
            "argument that sets it, for example temperature or distribution_name; a vector argument such as " +
            "axis_point returns its components as a list. Use get_value_names to list them.",
            Arguments = "name: str",
            Returns = "float, int, bool, str or list[float]")]
        public object get_value(object name)
        {
            // The name is converted before the item is resolved, so a bad name argument is
            // reported even when the item is gone.
            string valueName = PythonValueConverter.ToText(name, "name", false);
            InitialCondition initialCondition = Resolve();
            // The third argument labels the item by its type, for example 'angular_velocity
            // initial condition', so GetItemType also throws here for a type outside the table.
            return ModelItemValueReader.GetValue(
                ModelItemValueReader.GetValues(initialCondition, GetArgumentValueNames(initialCondition)),
                valueName, GetItemType(initialCondition) + " initial condition");
        }

        [PythonAPI(
            "Returns the expressions the initial condition was entered with, without evaluating them, under " +
            "the names get_value uses. Only a value entered as an expression is returned, with its leading " +
            "equals sign; a value entered as a plain number is left out, and get_value returns it as a number. " +
            "A vector argument such as axis_point with an expression in any component is returned as a list, " +
            "its plain components as numbers.",
            Returns = "dict[str, str or list]")]
        public Dictionary<string, object> get_equations()
        {
            InitialCondition initialCondition = Resolve();
            // Uses the same argument map as get_value, so the names line up between the two.
            return ModelItemValueReader.GetEquations(initialCondition, GetArgumentValueNames(initialCondition));
        }

        public override string ToString()
        {
            // Resolves the item, so printing a wrapper whose name no longer exists raises instead
            // of showing stale text.
            InitialCondition initialCondition = Resolve();
            return "InitialCondition(name=" + StringListAPI.ToDisplayString(initialCondition.Name) +
                ", type=" + GetItemType(initialCondition) + ")";
        }

        private InitialCondition Resolve()
        {
            // The only path to the item; every member above goes through it.
            return _service.ResolveInitialCondition(_initialConditionName);
        }
    }
}
