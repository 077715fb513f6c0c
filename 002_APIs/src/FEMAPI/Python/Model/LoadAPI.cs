/*
 * Exposes one load of a step to Python as a facade that holds only the step name, the load name
 * and the load service, and looks the load up again on every read through Resolve. A load that has
 * been removed or renamed therefore makes each property and method throw the service's "does not
 * exist" error, not return stale data. The item type comes from an exact-type table. The
 * type-specific values are described by a map from argument names to the settings read for them,
 * which get_value_names, get_value and get_equations all build on.
 */
using System;
using System.Collections.Generic;
using CaeGlobals;
using CaeModel;

namespace APIs.Python.Model
{
    /// <summary>
    /// Facade for one load of a step, handed out by StepAPI.get_load.
    /// </summary>
    public class LoadAPI : BaseAPI
    {
        /// <summary>
        /// Only names are kept, never the Load object, so each access sees whatever item the step
        /// holds under this name at that moment.
        /// </summary>
        private readonly string _stepName;
        private readonly string _loadName;
        private readonly LoadService _service;

        /// <summary>
        /// Read from the resolved item rather than returning the stored lookup name.
        /// </summary>
        [PythonAPI("The load name.", Returns = "str")]
        public string name
        { get { return Resolve().Name; } }

        [PythonAPI("The name of the step the load belongs to.", Returns = "str")]
        public string step_name
        { get { return _stepName; } }

        /// <summary>
        /// Throws through GetItemType for a load whose runtime type has no add_* method.
        /// </summary>
        [PythonAPI("The load type, named after the add_* method that makes it without the add_ "
                 + "prefix, for example concentrated_force or pressure.", Returns = "str")]
        public string item_type
        { get { return GetItemType(Resolve()); } }

        [PythonAPI("True when the load is written to the solver input file.", Returns = "bool")]
        public bool active
        { get { return Resolve().Active; } }

        [PythonAPI("True when the load symbols are drawn.", Returns = "bool")]
        public bool visible
        { get { return Resolve().Visible; } }

        [PythonAPI("True when the load resolved during the last regeneration: its region, distribution, "
                 + "amplitudes, coordinate system and equations, and the model space it needs.", Returns = "bool")]
        public bool valid
        { get { return Resolve().Valid; } }

        [PythonAPI("The region type, for example NodeSetName or SurfaceName.", Returns = "str")]
        public string region_type
        { get { return Resolve().RegionType.ToString(); } }

        [PythonAPI("The name of the region the load is applied to.", Returns = "str")]
        public string region_name
        { get { return Resolve().RegionName; } }

        [PythonAPI("The amplitude name.", Returns = "str")]
        public string amplitude_name
        { get { return Resolve().AmplitudeName; } }

        [PythonAPI("The coordinate system name.", Returns = "str")]
        public string coordinate_system_name
        { get { return Resolve().CoordinateSystemName; } }

        /// <summary>
        /// The color is converted to channel values on each read, so changing the returned list
        /// does not change the load.
        /// </summary>
        [PythonAPI("The symbol color as a list [R, G, B, A] of channel values, which the color argument takes back.",
                   Returns = "list[int]")]
        public object color
        { get { return PythonColorConverter.ToChannels(Resolve().Color); } }

        internal LoadAPI(string stepName, string loadName, LoadService service)
        {
            _stepName = stepName;
            _loadName = loadName;
            _service = service;
        }

        /// <summary>The Python name of the type of a load, the name of the add_* method that makes it.</summary>
        internal static string GetItemType(Load load)
        {
            string itemType;
            // The lookup uses the exact runtime type. A subclass of a listed type is not found and
            // reaches the throw below, even though the is-checks elsewhere in this class would
            // accept it.
            if (ItemTypes.TryGetValue(load.GetType(), out itemType))
                return itemType;
            throw new PythonAPIException("The load '" + load.Name + "' is a " + load.GetType().Name
                                       + ", which no add_* method of the Python API makes.");
        }

        /// <summary>
        /// The specific settings a load of a given type has, matched with the arguments that set them,
        /// in the order a replace_* method takes them. A setting the type does not have is left out.
        /// </summary>
        private static Dictionary<string, string[]> GetArgumentValueNames(Load load)
        {
            // A new map is built on every call, because which entries exist depends on the load's
            // current state, such as its distribution, pre-tension type or complex flag.
            Dictionary<string, string[]> names = new Dictionary<string, string[]>();
            // A concentrated force and gravity share the argument names f1 to f3, as their Apply
            // methods in the factory do.
            if (load is CLoad || load is GravityLoad)
            {
                ModelItemValueReader.AddArguments(names, new[] { "f1", "f2", "f3" });
            }
            else if (load is MomentLoad)
            {
                ModelItemValueReader.AddArguments(names, new[] { "m1", "m2", "m3" });
            }
            else if (load is DLoad)
            {
                ModelItemValueReader.AddArguments(names, new[] { "magnitude", "distribution_name" });
            }
            else if (load is HydrostaticPressure)
            {
                // A vector argument maps to its three component names, so get_value can return it
                // as one list, for example first_point as [x1, y1, z1].
                names.Add("first_point", new[] { "x1", "y1", "z1" });
                names.Add("second_point", new[] { "x2", "y2", "z2" });
                names.Add("direction", new[] { "n1", "n2", "n3" });
                ModelItemValueReader.AddArguments(names, new[] { "first_point_pressure", "second_point_pressure" });
                names.Add("cutoff", new[] { "hydrostatic_pressure_cutoff" });
            }
            else if (load is ImportedPressure)
            {
                ModelItemValueReader.AddArguments(names, new[] { "file_name", "pressure_time", "pressure_variable_name",
                                                                 "interpolator_type", "magnitude_factor", "geometry_scale_factor" });
            }
            else if (load is STLoad)
            {
                STLoad stLoad = (STLoad)load;
                // The same test as ApplySurfaceTraction. With the distribution "Constant" the keys
                // are f1, f2, f3 and distribution_name; with any other distribution they are p1,
                // p2, p3 and distribution_name. Only the set the factory accepts in that state is
                // read back.
                if (PythonNameComparer.AreSame(stLoad.DistributionName, "Constant"))
                    ModelItemValueReader.AddArguments(names, new[] { "f1", "f2", "f3" });
                else
                    ModelItemValueReader.AddArguments(names, new[] { "p1", "p2", "p3" });
                // distribution_name is listed for both cases, after the force components.
                ModelItemValueReader.AddArguments(names, new[] { "distribution_name" });
            }
            else if (load is CentrifLoad)
            {
                names.Add("axis_point", new[] { "x", "y", "z" });
                names.Add("axis_direction", new[] { "n1", "n2", "n3" });
                ModelItemValueReader.AddArguments(names, new[] { "rotational_speed" });
            }
            else if (load is PreTensionLoad)
            {
                PreTensionLoad preTension = (PreTensionLoad)load;
                bool displacement = preTension.Type == PreTensionLoadType.Displacement;
                // The key stays "magnitude" while the setting read switches with the type, because
                // ApplyPreTension stores magnitude in the container of the current type.
                names.Add("magnitude", new[] { displacement ? "displacement_magnitude" : "force_magnitude" });
                // The direction is listed only while the surface normal is not used, matching
                // get_value's promise that it is read back only when auto_direction is False.
                if (!preTension.AutoComputeDirection)
                    names.Add("direction", new[] { "x", "y", "z" });
                // The argument names differ from the setting names here: tension_type reads type,
                // and auto_direction reads auto_compute_direction.
                names.Add("tension_type", new[] { "type" });
                names.Add("auto_direction", new[] { "auto_compute_direction" });
            }
            else if (load is CFlux)
            {
                ModelItemValueReader.AddArguments(names, new[] { "magnitude", "add_flux" });
            }
            else if (load is ShellEdgeLoad || load is DFlux || load is BodyFlux)
            {
                ModelItemValueReader.AddArguments(names, new[] { "magnitude" });
            }
            else if (load is FilmHeatTransfer)
            {
                ModelItemValueReader.AddArguments(names, new[] { "sink_temperature", "film_coefficient",
                                                                 "coefficient_amplitude_name" });
            }
            else if (load is RadiationHeatTransfer)
            {
                RadiationHeatTransfer radiation = (RadiationHeatTransfer)load;
                ModelItemValueReader.AddArguments(names, new[] { "sink_temperature", "emissivity", "cavity_radiation" });
                // cavity_name is listed only while cavity radiation is on, and it sits between
                // cavity_radiation and emissivity_amplitude_name.
                if (radiation.CavityRadiation)
                    ModelItemValueReader.AddArguments(names, new[] { "cavity_name" });
                ModelItemValueReader.AddArguments(names, new[] { "emissivity_amplitude_name" });
            }
            // The phase is added last for every type, after the type's own arguments.
            if (TakesPhase(load))
                ModelItemValueReader.AddArguments(names, new[] { "phase_deg" });
            return names;
        }

        /// <summary>True for a load of a steady state dynamics step, whose values are complex pairs.</summary>
        internal static bool TakesPhase(Load load)
        {
            // A pre-tension is excluded even in a complex step, so it never lists phase_deg.
            return load.Complex && !(load is PreTensionLoad);
        }

        /// <summary>True for a load whose add_* method takes a coordinate system name.</summary>
        internal static bool TakesCoordinateSystem(Load load)
        {
            // Uses is-checks, so subclasses of the two types also count.
            return load is CLoad || load is STLoad;
        }

        private static Dictionary<string, object> GetValues(Load load)
        {
            // The values are read with the same map that lists the names, so names and values stay
            // matched.
            return ModelItemValueReader.GetValues(load, GetArgumentValueNames(load));
        }

        [PythonAPI("Returns the names of the values that are specific to this load type: the names of the "
                 + "replace_* arguments that set them, and nothing else, so the values go back into the "
                 + "replace_* method of the load.", Returns = "StringList")]
        public
        StringListAPI get_value_names()
        {
            // The list holds the keys of the values actually read, not the raw map.
            return new StringListAPI(GetValues(Resolve()).Keys);
        }

        [PythonAPI("Returns a value that is specific to this load type by the name of the add_* argument "
                 + "that sets it, for example f1 or magnitude; a vector argument such as axis_point returns "
                 + "its components as a list. A value the argument would refuse in the state the load is in "
                 + "is not read back: phase_deg only for a complex load of a steady_state_dynamics step, a "
                 + "surface traction's f1 to f3 only without a distribution and p1 to p3 only with one, a "
                 + "pre-tension's direction only when auto_direction is False, and cavity_name only with "
                 + "cavity_radiation. Use get_value_names to list them.",
                   Arguments = "name: str", Returns = "float, int, bool, str or list[float]")]
        public
        object get_value(object name)
        {
            string valueName = PythonValueConverter.ToText(name, "name", false);
            Load load = Resolve();
            // The label passed to the reader is built from the item type, for example "pressure
            // load" for a DLoad.
            return ModelItemValueReader.GetValue(GetValues(load), valueName, GetItemType(load) + " load");
        }

        [PythonAPI("Returns the expressions the load was entered with, without evaluating them, under the "
                 + "names get_value uses. Only a value entered as an expression is returned, with its leading "
                 + "equals sign; a value entered as a plain number is left out, and get_value returns it as a "
                 + "number. A vector argument such as axis_point with an expression in any component is "
                 + "returned as a list, its plain components as numbers.",
                   Returns = "dict[str, str or list]")]
        public
        Dictionary<string, object> get_equations()
        {
            Load load = Resolve();
            // Uses the same argument map as get_value, so an equation is reported under the name
            // get_value would use.
            return ModelItemValueReader.GetEquations(load, GetArgumentValueNames(load));
        }

        public override string ToString()
        {
            Load load = Resolve();
            // Also resolves the load, so even printing a facade of a removed load throws.
            return "Load(name=" + StringListAPI.ToDisplayString(load.Name)
                 + ", type=" + GetItemType(load) + ", step=" + StringListAPI.ToDisplayString(_stepName) + ")";
        }

        private CaeModel.Load Resolve()
        {
            // The stored step and load names are used as given; the service throws when the step
            // has no such item.
            return _service.ResolveItem(_stepName, _loadName);
        }

        /// <summary>
        /// Fifteen exact types, each mapped to the name after add_ of the method that makes it. A
        /// load type missing here cannot be named, printed or read through this class.
        /// </summary>
        private static readonly Dictionary<Type, string> ItemTypes = new Dictionary<Type, string>
        {
            { typeof(CLoad), "concentrated_force" },
            { typeof(MomentLoad), "moment" },
            { typeof(DLoad), "pressure" },
            { typeof(HydrostaticPressure), "hydrostatic_pressure" },
            { typeof(ImportedPressure), "imported_pressure" },
            { typeof(STLoad), "surface_traction" },
            { typeof(ShellEdgeLoad), "shell_edge_load" },
            { typeof(GravityLoad), "gravity" },
            { typeof(CentrifLoad), "centrifugal" },
            { typeof(PreTensionLoad), "pre_tension" },
            { typeof(CFlux), "concentrated_flux" },
            { typeof(DFlux), "surface_flux" },
            { typeof(BodyFlux), "body_flux" },
            { typeof(FilmHeatTransfer), "film_heat_transfer" },
            { typeof(RadiationHeatTransfer), "radiation_heat_transfer" }
        };
    }
}
