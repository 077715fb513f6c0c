/*
 * Gives Python scripts access to the loads of one analysis step. Each add_ method converts the
 * loose Python arguments and checks the new name. It then builds a new model load of the matching
 * type, attaches a region through the service and lets LoadFactory set the values specific to that
 * type. Each replace_ method instead starts from the object CloneForReplace returns and applies
 * only the arguments that were given. Both paths end in the private Add or Replace helpers, which
 * apply the shared amplitude, coordinate system, phase and color values, pass the load to the
 * service and return a wrapper looked up by the load's final name. The base collection hooks also
 * go to the same LoadService with this step's name, so every read and write goes through the one
 * service the class is given.
 */
using System.Collections.Generic;
using CaeModel;
using CaeGlobals;
using Python.Runtime;

namespace APIs.Python.Model
{
    /// <summary>
    /// Binds the generic step-item collection to the Load model type and the LoadAPI wrapper. The
    /// base constructor receives the item kind "load" and the step name, and StepName, the
    /// this[...] indexer and ResolveNames come from that base.
    /// </summary>
    public class LoadsAPI : StepItemsAPI<Load, LoadAPI>
    {
        /// <summary>
        /// The single selection target passed to ApplyRegion by the loads placed on nodes:
        /// concentrated force, moment and concentrated flux.
        /// </summary>
        private const string NodeTarget = "nodes";
        /// <summary>
        /// The single selection target for the loads placed on surfaces, which is most of the
        /// mechanical and thermal loads below.
        /// </summary>
        private const string SurfaceTarget = "surfaces";

        /// <summary>
        /// Gravity, centrifugal and body flux loads take a region through the ApplyRegion overload
        /// that accepts two target arrays: this one and ElementRegionTargets.
        /// </summary>
        private static readonly string[] PartTargets = new string[] { "parts" };
        /// <summary>
        /// The second target array of that ApplyRegion overload, always passed together with
        /// PartTargets.
        /// </summary>
        private static readonly string[] ElementRegionTargets = new string[] { "elements" };

        /// <summary>
        /// Every name check, region, lookup and change to the step goes through this service. The
        /// class never replaces it after construction.
        /// </summary>
        private readonly LoadService _service;

        /// <summary>
        /// Internal, so only code in this assembly can create the collection, with the step it
        /// represents and the service it shares with the LoadAPI wrappers it creates.
        /// </summary>
        internal LoadsAPI(string stepName, LoadService service)
            : base("load", stepName)
        {
            _service = service;
        }

        #region ---- factories ----

        /// <summary>
        /// Shows the add pattern the other factories repeat. The name is converted as required and
        /// checked with no old name before any object exists, so a bad name fails without side
        /// effects. The load is then built, given its node region, filled by LoadFactory and handed
        /// to Add with the shared arguments.
        /// </summary>
        [PythonAPI(
            "Adds a concentrated force using command history. At least one of f1, f2 "
            + "and f3 must be nonzero, as the dialog refuses a zero force. A two "
            + "dimensional model refuses a nonzero f3. The phase_deg applies only in a "
            + "steady_state_dynamics step, where a load is complex, and is refused "
            + "elsewhere; it is at least 0 and below 360 degrees. Only a concentrated "
            + "force and a surface traction take a coordinate_system_name other than "
            + "Global; the other loads refuse it. The selection target is nodes.",
            Arguments = "name: str, region: Selection or Region, f1: float = None, "
                        + "f2: float = None, f3: float = None, amplitude_name: str = None, "
                        + "coordinate_system_name: str = None, phase_deg: float = None, "
                        + "color: list[int] or str = None",
            Returns = "Load",
            Example = "step.loads.add_concentrated_force('Force-1', selection, f3=-1000)")]
        public LoadAPI add_concentrated_force(object name, object region, object f1 = null,
            object f2 = null, object f3 = null, object amplitude_name = null,
            object coordinate_system_name = null, object phase_deg = null,
            object color = null)
        {
            // The false flag is used wherever the name is required. The replace methods pass true
            // for the optional new name, and Replace reads a null result as keeping the old name.
            string newName = PythonValueConverter.ToText(name, "name", false);
            // The null third argument means there is no existing load to set aside. Replace passes
            // the old name in that position.
            _service.ValidateName(StepName, newName, null);

            // The force components start at 0 and LoadFactory sets them below. TwoD and Complex
            // ask the service for the current model and step at this moment, so the new load
            // carries those flags from the start.
            CLoad load = new CLoad(newName, null, RegionTypeEnum.Node, 0, 0, 0, TwoD(),
                Complex(), 0, false);
            // The region is attached before the force values, and both happen before Add, so a
            // refused region leaves the step untouched.
            _service.ApplyRegion(load, region, NodeTarget);
            LoadFactory.ApplyConcentratedForce(load, f1, f2, f3);
            return Add(load, amplitude_name, coordinate_system_name, phase_deg, color);
        }

        /// <summary>
        /// Shows the replace pattern the other replace_ methods repeat. The old name is required,
        /// the new one optional, and only the arguments that are not None are applied to the object
        /// CloneForReplace returns.
        /// </summary>
        [PythonAPI(
            "Replaces an existing concentrated force using command history.",
            Arguments = "old_name: str, name: str = None, and the arguments of add_concentrated_force",
            Returns = "Load")]
        public LoadAPI replace_concentrated_force(object old_name, object name = null,
            object region = null, object f1 = null, object f2 = null, object f3 = null,
            object amplitude_name = null, object coordinate_system_name = null,
            object phase_deg = null, object color = null)
        {
            // Both names are converted before any lookup, so a non-text argument is reported
            // before a missing load.
            string oldName = PythonValueConverter.ToText(old_name, "old_name", false);
            string newName = PythonValueConverter.ToText(name, "name", true);

            // The load is requested by its old name and the exact model type of this method. The
            // string argument differs for each load kind, and the edits below apply to the
            // returned object.
            CLoad load = _service.CloneForReplace<CLoad>(StepName, oldName, "concentrated_force");
            // With no region argument the region already on the load stays as it is.
            ApplyRegionIfGiven(load, region, NodeTarget);
            // LoadFactory is called even when f1, f2 and f3 are all None. How it treats None on a
            // replace is decided inside LoadFactory, and the same call serves the add path.
            LoadFactory.ApplyConcentratedForce(load, f1, f2, f3);
            return Replace(oldName, newName, load, amplitude_name, coordinate_system_name,
                phase_deg, color);
        }

        /// <summary>
        /// Same flow as add_concentrated_force, with moment components m1 to m3 and a MomentLoad on
        /// nodes.
        /// </summary>
        [PythonAPI(
            "Adds a moment using command history. At least one of m1, m2 and m3 must "
            + "be nonzero. A two dimensional model refuses a nonzero m1 or m2. The "
            + "selection target is nodes.",
            Arguments = "name: str, region: Selection or Region, m1: float = None, "
                        + "m2: float = None, m3: float = None, and the shared load arguments",
            Returns = "Load")]
        public LoadAPI add_moment(object name, object region, object m1 = null,
            object m2 = null, object m3 = null, object amplitude_name = null,
            object coordinate_system_name = null, object phase_deg = null,
            object color = null)
        {
            string newName = PythonValueConverter.ToText(name, "name", false);
            _service.ValidateName(StepName, newName, null);

            // The components start at 0 and LoadFactory.ApplyMoment sets them below. This
            // constructor has no trailing flag, unlike CLoad.
            MomentLoad load = new MomentLoad(newName, null, RegionTypeEnum.Node, 0, 0, 0,
                TwoD(), Complex(), 0);
            _service.ApplyRegion(load, region, NodeTarget);
            LoadFactory.ApplyMoment(load, m1, m2, m3);
            return Add(load, amplitude_name, coordinate_system_name, phase_deg, color);
        }

        /// <summary>
        /// Replace counterpart of add_moment. It follows the same clone, optional region, factory
        /// and Replace order.
        /// </summary>
        [PythonAPI(
            "Replaces an existing moment using command history.",
            Arguments = "old_name: str, name: str = None, and the arguments of add_moment",
            Returns = "Load")]
        public LoadAPI replace_moment(object old_name, object name = null,
            object region = null, object m1 = null, object m2 = null, object m3 = null,
            object amplitude_name = null, object coordinate_system_name = null,
            object phase_deg = null, object color = null)
        {
            string oldName = PythonValueConverter.ToText(old_name, "old_name", false);
            string newName = PythonValueConverter.ToText(name, "name", true);

            MomentLoad load = _service.CloneForReplace<MomentLoad>(StepName, oldName,
                "moment");
            ApplyRegionIfGiven(load, region, NodeTarget);
            LoadFactory.ApplyMoment(load, m1, m2, m3);
            return Replace(oldName, newName, load, amplitude_name, coordinate_system_name,
                phase_deg, color);
        }

        /// <summary>
        /// The pressure flow adds one required magnitude and an optional scalar distribution. The
        /// region target is surfaces.
        /// </summary>
        [PythonAPI(
            "Adds a pressure using command history. A magnitude of 0 is refused. The "
            + "selection target is surfaces.",
            Arguments = "name: str, region: Selection or Region, magnitude: float, "
                        + "distribution_name: str = None, and the shared load arguments",
            Returns = "Load",
            Example = "step.loads.add_pressure('Pressure-1', selection, 2.5)")]
        public LoadAPI add_pressure(object name, object region, object magnitude,
            object distribution_name = null, object amplitude_name = null,
            object coordinate_system_name = null, object phase_deg = null,
            object color = null)
        {
            string newName = PythonValueConverter.ToText(name, "name", false);
            _service.ValidateName(StepName, newName, null);
            // The Python signature gives magnitude no default, but a script can still pass None
            // explicitly. This check refuses that before the load is built, and the replace method
            // omits it because magnitude is optional there.
            RefuseNone(magnitude, "magnitude");

            // The magnitude starts at 0 and LoadFactory.ApplyPressure sets it.
            DLoad load = new DLoad(newName, null, RegionTypeEnum.Node, 0, TwoD(), Complex(),
                0, false);
            _service.ApplyRegion(load, region, SurfaceTarget);
            LoadFactory.ApplyPressure(load, magnitude);
            // The distribution is resolved only when given, and after the magnitude has been
            // applied. The text "a pressure" goes to the resolver along with the name. This is the
            // scalar resolver, while the surface traction uses ResolveDistributionName.
            if (distribution_name != null)
                load.DistributionName = _service.ResolveScalarDistributionName(
                    distribution_name, "a pressure");
            return Add(load, amplitude_name, coordinate_system_name, phase_deg, color);
        }

        /// <summary>
        /// Replace counterpart of add_pressure. Here magnitude may be None, so ApplyPressure
        /// receives whatever was passed.
        /// </summary>
        [PythonAPI(
            "Replaces an existing pressure using command history.",
            Arguments = "old_name: str, name: str = None, and the arguments of add_pressure with magnitude optional",
            Returns = "Load")]
        public LoadAPI replace_pressure(object old_name, object name = null,
            object region = null, object magnitude = null, object distribution_name = null,
            object amplitude_name = null, object coordinate_system_name = null,
            object phase_deg = null, object color = null)
        {
            string oldName = PythonValueConverter.ToText(old_name, "old_name", false);
            string newName = PythonValueConverter.ToText(name, "name", true);

            // The rest follows add_pressure, except that the region and distribution are touched
            // only when given.
            DLoad load = _service.CloneForReplace<DLoad>(StepName, oldName, "pressure");
            ApplyRegionIfGiven(load, region, SurfaceTarget);
            LoadFactory.ApplyPressure(load, magnitude);
            if (distribution_name != null)
                load.DistributionName = _service.ResolveScalarDistributionName(
                    distribution_name, "a pressure");
            return Replace(oldName, newName, load, amplitude_name, coordinate_system_name,
                phase_deg, color);
        }

        /// <summary>
        /// Builds a hydrostatic pressure whose points, direction, pressures and cutoff are all set
        /// by one LoadFactory call, after the surface region is attached.
        /// </summary>
        [PythonAPI(
            "Adds a hydrostatic pressure using command history. The pressure varies "
            + "linearly along the given non-zero direction between the two points. The "
            + "direction has no usable default, so it must be given, and the two points "
            + "must lie apart along it, as the dialog refuses otherwise. Possible "
            + "cutoff values are None, Positive and Negative. A two dimensional model "
            + "refuses a nonzero third component of a point or the direction. The "
            + "selection target is surfaces.",
            Arguments = "name: str, region: Selection or Region, first_point: list[float] = None, "
                        + "second_point: list[float] = None, direction: list[float] = None, "
                        + "first_point_pressure: float = None, second_point_pressure: float = None, "
                        + "cutoff: str = None, and the shared load arguments",
            Returns = "Load")]
        public LoadAPI add_hydrostatic_pressure(object name, object region,
            object first_point = null, object second_point = null, object direction = null,
            object first_point_pressure = null, object second_point_pressure = null,
            object cutoff = null, object amplitude_name = null,
            object coordinate_system_name = null, object phase_deg = null,
            object color = null)
        {
            string newName = PythonValueConverter.ToText(name, "name", false);
            _service.ValidateName(StepName, newName, null);

            // This constructor takes no numeric values. Everything specific to the load comes from
            // ApplyHydrostaticPressure below.
            HydrostaticPressure load = new HydrostaticPressure(newName, null, RegionTypeEnum.Node,
                TwoD(), Complex(), 0);
            _service.ApplyRegion(load, region, SurfaceTarget);
            // All six optional arguments go to the factory together, so one call can check them
            // against each other, for example the points against the direction.
            LoadFactory.ApplyHydrostaticPressure(load, first_point, second_point, direction,
                first_point_pressure, second_point_pressure, cutoff);
            return Add(load, amplitude_name, coordinate_system_name, phase_deg, color);
        }

        /// <summary>
        /// Replace counterpart of add_hydrostatic_pressure. It keeps the region when none is given
        /// and passes every other argument to the same factory call.
        /// </summary>
        [PythonAPI(
            "Replaces an existing hydrostatic pressure using command history.",
            Arguments = "old_name: str, name: str = None, and the arguments of add_hydrostatic_pressure",
            Returns = "Load")]
        public LoadAPI replace_hydrostatic_pressure(object old_name, object name = null,
            object region = null, object first_point = null, object second_point = null,
            object direction = null, object first_point_pressure = null,
            object second_point_pressure = null, object cutoff = null,
            object amplitude_name = null, object coordinate_system_name = null,
            object phase_deg = null, object color = null)
        {
            string oldName = PythonValueConverter.ToText(old_name, "old_name", false);
            string newName = PythonValueConverter.ToText(name, "name", true);

            HydrostaticPressure load = _service.CloneForReplace<HydrostaticPressure>(StepName,
                oldName, "hydrostatic_pressure");
            ApplyRegionIfGiven(load, region, SurfaceTarget);
            LoadFactory.ApplyHydrostaticPressure(load, first_point, second_point, direction,
                first_point_pressure, second_point_pressure, cutoff);
            return Replace(oldName, newName, load, amplitude_name, coordinate_system_name,
                phase_deg, color);
        }

        /// <summary>
        /// Builds a pressure read from an external case file. The file name is resolved first, and
        /// the time, variable, interpolator and scale factors are then set by the factory.
        /// </summary>
        [PythonAPI(
            "Adds an imported pressure using command history. The pressure is read from "
            + "an OpenFOAM case, named by its .foam file, and interpolated onto the "
            + "surface; the model reads the case on every model check. As the dialog "
            + "does, it refuses a case without results, a pressure_time the case does "
            + "not hold and a pressure_variable_name that is not a scalar field of that "
            + "time. The selection target is surfaces.",
            Arguments = "name: str, region: Selection or Region, file_name: str, "
                        + "pressure_time: str, pressure_variable_name: str, "
                        + "interpolator_type: str = None, magnitude_factor: float = None, "
                        + "geometry_scale_factor: float = None, and the shared load arguments",
            Returns = "Load")]
        public LoadAPI add_imported_pressure(object name, object region, object file_name,
            object pressure_time, object pressure_variable_name,
            object interpolator_type = null, object magnitude_factor = null,
            object geometry_scale_factor = null, object amplitude_name = null,
            object coordinate_system_name = null, object phase_deg = null,
            object color = null)
        {
            string newName = PythonValueConverter.ToText(name, "name", false);
            _service.ValidateName(StepName, newName, null);

            // The file and field values are not known at construction and are filled in by the
            // next two steps.
            ImportedPressure load = new ImportedPressure(newName, null, RegionTypeEnum.Node,
                TwoD(), Complex(), 0);
            _service.ApplyRegion(load, region, SurfaceTarget);
            // FileName is set before the factory call, so ApplyImportedPressure sees the new file
            // when it handles pressure_time and pressure_variable_name. Swapping the two lines
            // would hand it the previous file, or none.
            load.FileName = _service.ResolveExistingFileName(file_name, "file_name");
            LoadFactory.ApplyImportedPressure(load, pressure_time, pressure_variable_name,
                interpolator_type, magnitude_factor, geometry_scale_factor);
            return Add(load, amplitude_name, coordinate_system_name, phase_deg, color);
        }

        /// <summary>
        /// Replace counterpart of add_imported_pressure, with file_name optional.
        /// </summary>
        [PythonAPI(
            "Replaces an existing imported pressure using command history.",
            Arguments = "old_name: str, name: str = None, and the arguments of add_imported_pressure with file_name optional",
            Returns = "Load")]
        public LoadAPI replace_imported_pressure(object old_name, object name = null,
            object region = null, object file_name = null, object pressure_time = null,
            object pressure_variable_name = null, object interpolator_type = null,
            object magnitude_factor = null, object geometry_scale_factor = null,
            object amplitude_name = null, object coordinate_system_name = null,
            object phase_deg = null, object color = null)
        {
            string oldName = PythonValueConverter.ToText(old_name, "old_name", false);
            string newName = PythonValueConverter.ToText(name, "name", true);

            ImportedPressure load = _service.CloneForReplace<ImportedPressure>(StepName,
                oldName, "imported_pressure");
            ApplyRegionIfGiven(load, region, SurfaceTarget);
            // Without file_name the clone keeps its file, and the factory call below handles the
            // time and variable arguments with that kept file.
            if (file_name != null)
                load.FileName = _service.ResolveExistingFileName(file_name, "file_name");
            LoadFactory.ApplyImportedPressure(load, pressure_time, pressure_variable_name,
                interpolator_type, magnitude_factor, geometry_scale_factor);
            return Replace(oldName, newName, load, amplitude_name, coordinate_system_name,
                phase_deg, color);
        }

        /// <summary>
        /// Builds a surface traction, where the distribution decides which component group, force
        /// or force per area, the factory accepts.
        /// </summary>
        [PythonAPI(
            "Adds a surface traction using command history. Give the force components "
            + "f1 to f3 without a distribution, or the force per area components p1 to "
            + "p3 together with a distribution; the model writes only the group that "
            + "matches the distribution, so the other group is refused, on a replace "
            + "for the distribution the load carries after the call, and the group it "
            + "writes must have a nonzero component. A two dimensional model refuses a "
            + "nonzero f3 or p3. The selection target is surfaces.",
            Arguments = "name: str, region: Selection or Region, f1: float = None, "
                        + "f2: float = None, f3: float = None, p1: float = None, "
                        + "p2: float = None, p3: float = None, distribution_name: str = None, "
                        + "and the shared load arguments",
            Returns = "Load")]
        public LoadAPI add_surface_traction(object name, object region, object f1 = null,
            object f2 = null, object f3 = null, object p1 = null, object p2 = null,
            object p3 = null, object distribution_name = null, object amplitude_name = null,
            object coordinate_system_name = null, object phase_deg = null,
            object color = null)
        {
            string newName = PythonValueConverter.ToText(name, "name", false);
            _service.ValidateName(StepName, newName, null);

            // The three force components start at 0. LoadFactory.ApplySurfaceTraction sets either
            // them or the per-area components.
            STLoad load = new STLoad(newName, null, RegionTypeEnum.Node, 0, 0, 0, TwoD(),
                Complex(), 0);
            _service.ApplyRegion(load, region, SurfaceTarget);
            // The distribution must be set before the factory call, because the group that is
            // valid depends on it. Example: with a distribution set here, p1=5 passes this order
            // while f1=5 is checked against that same distribution. Reversing the lines would
            // check against no distribution on an add, or the old one on a replace.
            if (distribution_name != null)
                load.DistributionName = _service.ResolveDistributionName(distribution_name);
            LoadFactory.ApplySurfaceTraction(load, f1, f2, f3, p1, p2, p3);
            return Add(load, amplitude_name, coordinate_system_name, phase_deg, color);
        }

        /// <summary>
        /// Replace counterpart of add_surface_traction. Given no distribution_name, the clone's
        /// distribution is the one the factory checks the components against.
        /// </summary>
        [PythonAPI(
            "Replaces an existing surface traction using command history.",
            Arguments = "old_name: str, name: str = None, and the arguments of add_surface_traction",
            Returns = "Load")]
        public LoadAPI replace_surface_traction(object old_name, object name = null,
            object region = null, object f1 = null, object f2 = null, object f3 = null,
            object p1 = null, object p2 = null, object p3 = null,
            object distribution_name = null, object amplitude_name = null,
            object coordinate_system_name = null, object phase_deg = null,
            object color = null)
        {
            string oldName = PythonValueConverter.ToText(old_name, "old_name", false);
            string newName = PythonValueConverter.ToText(name, "name", true);

            STLoad load = _service.CloneForReplace<STLoad>(StepName, oldName,
                "surface_traction");
            ApplyRegionIfGiven(load, region, SurfaceTarget);
            // Same order as the add: the distribution first, then the components, so the check
            // uses the distribution the load carries after the call.
            if (distribution_name != null)
                load.DistributionName = _service.ResolveDistributionName(distribution_name);
            LoadFactory.ApplySurfaceTraction(load, f1, f2, f3, p1, p2, p3);
            return Replace(oldName, newName, load, amplitude_name, coordinate_system_name,
                phase_deg, color);
        }

        /// <summary>
        /// Builds a shell edge load on surfaces with one required magnitude. It is refused outright
        /// on a two-dimensional model.
        /// </summary>
        [PythonAPI(
            "Adds a shell edge load using command history. A magnitude of 0 is "
            + "refused. The selection target is surfaces.",
            Arguments = "name: str, region: Selection or Region, magnitude: float, "
                        + "and the shared load arguments",
            Returns = "Load")]
        public LoadAPI add_shell_edge_load(object name, object region, object magnitude,
            object amplitude_name = null, object coordinate_system_name = null,
            object phase_deg = null, object color = null)
        {
            string newName = PythonValueConverter.ToText(name, "name", false);
            _service.ValidateName(StepName, newName, null);
            // Both refusals run before anything is built, so a None magnitude or a two-dimensional
            // model leaves the step unchanged.
            RefuseNone(magnitude, "magnitude");
            // TwoD is asked here and again in the constructor below. Past this check it is false,
            // so the load is always built as three-dimensional.
            if (TwoD())
                throw new PythonAPIException("A shell edge load loads the edges of shell "
                    + "elements, which a two dimensional model does not have, as the dialog "
                    + "does not offer it there.");

            ShellEdgeLoad load = new ShellEdgeLoad(newName, null, RegionTypeEnum.Node, 0,
                TwoD(), Complex(), 0);
            _service.ApplyRegion(load, region, SurfaceTarget);
            LoadFactory.ApplyShellEdgeLoad(load, magnitude);
            return Add(load, amplitude_name, coordinate_system_name, phase_deg, color);
        }

        /// <summary>
        /// Replace counterpart of add_shell_edge_load, with magnitude optional.
        /// </summary>
        [PythonAPI(
            "Replaces an existing shell edge load using command history.",
            Arguments = "old_name: str, name: str = None, and the arguments of add_shell_edge_load with magnitude optional",
            Returns = "Load")]
        public LoadAPI replace_shell_edge_load(object old_name, object name = null,
            object region = null, object magnitude = null, object amplitude_name = null,
            object coordinate_system_name = null, object phase_deg = null,
            object color = null)
        {
            string oldName = PythonValueConverter.ToText(old_name, "old_name", false);
            string newName = PythonValueConverter.ToText(name, "name", true);

            // The rest matches the other replace methods: the clone, then the region only when
            // given, then the factory and Replace.
            ShellEdgeLoad load = _service.CloneForReplace<ShellEdgeLoad>(StepName, oldName,
                "shell_edge_load");
            ApplyRegionIfGiven(load, region, SurfaceTarget);
            LoadFactory.ApplyShellEdgeLoad(load, magnitude);
            return Replace(oldName, newName, load, amplitude_name, coordinate_system_name,
                phase_deg, color);
        }

        /// <summary>
        /// Builds a gravity load on parts. The components f1 to f3 are applied by
        /// LoadFactory.ApplyGravity.
        /// </summary>
        [PythonAPI(
            "Adds a gravity load using command history. At least one of f1, f2 and f3 "
            + "must be nonzero. A two dimensional model refuses a nonzero f3. The "
            + "selection target is parts, as the dialog picks them.",
            Arguments = "name: str, region: Selection or Region, f1: float = None, "
                        + "f2: float = None, f3: float = None, and the shared load arguments",
            Returns = "Load",
            Example = "step.loads.add_gravity('Gravity-1', part_selection, f3=-9810)")]
        public LoadAPI add_gravity(object name, object region, object f1 = null,
            object f2 = null, object f3 = null, object amplitude_name = null,
            object coordinate_system_name = null, object phase_deg = null,
            object color = null)
        {
            string newName = PythonValueConverter.ToText(name, "name", false);
            _service.ValidateName(StepName, newName, null);

            // GravityLoad takes no component values in its constructor, so all three come from the
            // factory call.
            GravityLoad load = new GravityLoad(newName, null, RegionTypeEnum.Node, TwoD(),
                Complex(), 0);
            // The two-array overload is used here, which ApplyRegionIfGiven cannot reach because
            // it takes a single target string.
            _service.ApplyRegion(load, region, PartTargets, ElementRegionTargets);
            LoadFactory.ApplyGravity(load, f1, f2, f3);
            return Add(load, amplitude_name, coordinate_system_name, phase_deg, color);
        }

        /// <summary>
        /// Replace counterpart of add_gravity.
        /// </summary>
        [PythonAPI(
            "Replaces an existing gravity load using command history.",
            Arguments = "old_name: str, name: str = None, and the arguments of add_gravity",
            Returns = "Load")]
        public LoadAPI replace_gravity(object old_name, object name = null,
            object region = null, object f1 = null, object f2 = null, object f3 = null,
            object amplitude_name = null, object coordinate_system_name = null,
            object phase_deg = null, object color = null)
        {
            string oldName = PythonValueConverter.ToText(old_name, "old_name", false);
            string newName = PythonValueConverter.ToText(name, "name", true);

            GravityLoad load = _service.CloneForReplace<GravityLoad>(StepName, oldName,
                "gravity");
            // The optional region is checked inline because this load needs the two-array
            // ApplyRegion overload.
            if (region != null)
                _service.ApplyRegion(load, region, PartTargets, ElementRegionTargets);
            LoadFactory.ApplyGravity(load, f1, f2, f3);
            return Replace(oldName, newName, load, amplitude_name, coordinate_system_name,
                phase_deg, color);
        }

        /// <summary>
        /// Builds a centrifugal load on parts. The axis point, axis direction and rotational speed
        /// are applied together by the factory.
        /// </summary>
        [PythonAPI(
            "Adds a centrifugal load using command history. The axis is given by a "
            + "point and a non-zero direction, and the rotational_speed is in rad/s and "
            + "must be larger than 0. Neither has a usable default, so a model that is "
            + "not axisymmetric needs axis_direction and every model needs "
            + "rotational_speed, as the dialog refuses a zero axis and a zero speed. An "
            + "axisymmetric model turns about its y axis, so there axis_point must be "
            + "[0, 0, 0] and axis_direction [0, 1, 0] when given. The selection target "
            + "is parts, as the dialog picks them.",
            Arguments = "name: str, region: Selection or Region, axis_point: list[float] = None, "
                        + "axis_direction: list[float] = None, rotational_speed: float = None, "
                        + "and the shared load arguments",
            Returns = "Load")]
        public LoadAPI add_centrifugal(object name, object region,
            object axis_point = null, object axis_direction = null,
            object rotational_speed = null, object amplitude_name = null,
            object coordinate_system_name = null, object phase_deg = null,
            object color = null)
        {
            string newName = PythonValueConverter.ToText(name, "name", false);
            _service.ValidateName(StepName, newName, null);

            // The axisymmetric flag is read from the service when the load is created and travels
            // with it. A replace works on the object CloneForReplace returns and does not read the
            // flag again.
            CentrifLoad load = new CentrifLoad(newName, null, RegionTypeEnum.Node, TwoD(),
                _service.GetIsAxisymmetric(), Complex(), 0);
            _service.ApplyRegion(load, region, PartTargets, ElementRegionTargets);
            // The three axis and speed arguments go to one factory call, which can see the load's
            // axisymmetric flag while it checks them.
            LoadFactory.ApplyCentrifugal(load, axis_point, axis_direction,
                rotational_speed);
            return Add(load, amplitude_name, coordinate_system_name, phase_deg, color);
        }

        /// <summary>
        /// Replace counterpart of add_centrifugal. Like gravity, it checks the region inline
        /// because of the two-array overload.
        /// </summary>
        [PythonAPI(
            "Replaces an existing centrifugal load using command history.",
            Arguments = "old_name: str, name: str = None, and the arguments of add_centrifugal",
            Returns = "Load")]
        public LoadAPI replace_centrifugal(object old_name, object name = null,
            object region = null, object axis_point = null, object axis_direction = null,
            object rotational_speed = null, object amplitude_name = null,
            object coordinate_system_name = null, object phase_deg = null,
            object color = null)
        {
            string oldName = PythonValueConverter.ToText(old_name, "old_name", false);
            string newName = PythonValueConverter.ToText(name, "name", true);

            CentrifLoad load = _service.CloneForReplace<CentrifLoad>(StepName, oldName,
                "centrifugal");
            if (region != null)
                _service.ApplyRegion(load, region, PartTargets, ElementRegionTargets);
            LoadFactory.ApplyCentrifugal(load, axis_point, axis_direction,
                rotational_speed);
            return Replace(oldName, newName, load, amplitude_name, coordinate_system_name,
                phase_deg, color);
        }

        /// <summary>
        /// Builds a pre-tension load on surfaces. The magnitude, direction, tension type and
        /// auto_direction are all applied by one factory call.
        /// </summary>
        [PythonAPI(
            "Adds a pre-tension load using command history. The direction is the "
            + "surface normal unless a non-zero one is given; auto_direction=True, the "
            + "default, cannot be combined with a direction, and auto_direction=False "
            + "needs one. Possible tension_type values are Force and Displacement; a "
            + "Force of 0 is refused, as the dialog refuses it. It needs a three "
            + "dimensional model, and refuses phase_deg, because the solver input "
            + "carries no phase for it. The selection target is surfaces.",
            Arguments = "name: str, region: Selection or Region, magnitude: float, direction: list[float] = None, tension_type: str = None, and the shared load arguments, then auto_direction: bool = None",
            Returns = "Load")]
        public LoadAPI add_pre_tension(object name, object region, object magnitude,
            object direction = null, object tension_type = null, object amplitude_name = null,
            object coordinate_system_name = null, object phase_deg = null,
            object color = null, object auto_direction = null)
        {
            string newName = PythonValueConverter.ToText(name, "name", false);
            _service.ValidateName(StepName, newName, null);
            RefuseNone(magnitude, "magnitude");

            // Unlike the mechanical loads above, this constructor gets no Complex() flag. Phase
            // handling is therefore left to the shared values applied in Add.
            PreTensionLoad load = new PreTensionLoad(newName, null, RegionTypeEnum.Node, 0, TwoD());
            _service.ApplyRegion(load, region, SurfaceTarget);
            // The direction, type and auto_direction switch are passed together, so the factory
            // can check them against each other and against the magnitude in one place.
            LoadFactory.ApplyPreTension(load, magnitude, direction, tension_type, auto_direction);
            return Add(load, amplitude_name, coordinate_system_name, phase_deg, color);
        }

        /// <summary>
        /// Replace counterpart of add_pre_tension. The magnitude is optional, and the rest of the
        /// flow matches the other surface replace methods.
        /// </summary>
        [PythonAPI(
            "Replaces an existing pre-tension load using command history, keeping every "
            + "value that is not given. A tension_type that changes the type needs the "
            + "magnitude as well, and auto_direction=True returns to the surface normal.",
            Arguments = "old_name: str, name: str = None, and the arguments of add_pre_tension with magnitude optional",
            Returns = "Load")]
        public LoadAPI replace_pre_tension(object old_name, object name = null,
            object region = null, object magnitude = null, object direction = null,
            object tension_type = null, object amplitude_name = null,
            object coordinate_system_name = null, object phase_deg = null,
            object color = null, object auto_direction = null)
        {
            string oldName = PythonValueConverter.ToText(old_name, "old_name", false);
            string newName = PythonValueConverter.ToText(name, "name", true);

            // After the clone, the region is applied only when given, and the factory receives all
            // four pre-tension arguments, None or not.
            PreTensionLoad load = _service.CloneForReplace<PreTensionLoad>(StepName, oldName, "pre_tension");
            ApplyRegionIfGiven(load, region, SurfaceTarget);
            LoadFactory.ApplyPreTension(load, magnitude, direction, tension_type, auto_direction);
            return Replace(oldName, newName, load, amplitude_name, coordinate_system_name,
                phase_deg, color);
        }

        /// <summary>
        /// Builds a thermal point flux on nodes with a required magnitude and an optional add_flux
        /// switch.
        /// </summary>
        [PythonAPI(
            "Adds a concentrated flux using command history. A thermal load is never "
            + "complex, so it refuses phase_deg. The selection target is nodes.",
            Arguments = "name: str, region: Selection or Region, magnitude: float, add_flux: bool = None, and the shared load arguments",
            Returns = "Load")]
        public LoadAPI add_concentrated_flux(object name, object region, object magnitude,
            object add_flux = null, object amplitude_name = null,
            object coordinate_system_name = null, object phase_deg = null,
            object color = null)
        {
            string newName = PythonValueConverter.ToText(name, "name", false);
            _service.ValidateName(StepName, newName, null);
            RefuseNone(magnitude, "magnitude");

            // The thermal constructors for CFlux, DFlux, BodyFlux and the heat transfer loads take
            // no Complex() flag, while the mechanical ones do.
            CFlux load = new CFlux(newName, null, RegionTypeEnum.Node, 0, TwoD());
            _service.ApplyRegion(load, region, NodeTarget);
            // add_flux may be None, and the factory receives it as given.
            LoadFactory.ApplyConcentratedFlux(load, magnitude, add_flux);
            return Add(load, amplitude_name, coordinate_system_name, phase_deg, color);
        }

        /// <summary>
        /// Replace counterpart of add_concentrated_flux, with magnitude optional.
        /// </summary>
        [PythonAPI(
            "Replaces an existing concentrated flux using command history.",
            Arguments = "old_name: str, name: str = None, and the arguments of add_concentrated_flux with magnitude optional",
            Returns = "Load")]
        public LoadAPI replace_concentrated_flux(object old_name, object name = null,
            object region = null, object magnitude = null, object add_flux = null,
            object amplitude_name = null, object coordinate_system_name = null,
            object phase_deg = null, object color = null)
        {
            string oldName = PythonValueConverter.ToText(old_name, "old_name", false);
            string newName = PythonValueConverter.ToText(name, "name", true);

            CFlux load = _service.CloneForReplace<CFlux>(StepName, oldName,
                "concentrated_flux");
            // A given region is attached to nodes, matching the add method's target.
            ApplyRegionIfGiven(load, region, NodeTarget);
            LoadFactory.ApplyConcentratedFlux(load, magnitude, add_flux);
            return Replace(oldName, newName, load, amplitude_name, coordinate_system_name,
                phase_deg, color);
        }

        /// <summary>
        /// Builds a thermal surface flux. It has the same shape as the concentrated flux without
        /// the add_flux switch.
        /// </summary>
        [PythonAPI(
            "Adds a surface flux using command history. The selection target is "
            + "surfaces.",
            Arguments = "name: str, region: Selection or Region, magnitude: float, and the shared load arguments",
            Returns = "Load")]
        public LoadAPI add_surface_flux(object name, object region, object magnitude,
            object amplitude_name = null, object coordinate_system_name = null,
            object phase_deg = null, object color = null)
        {
            string newName = PythonValueConverter.ToText(name, "name", false);
            _service.ValidateName(StepName, newName, null);
            RefuseNone(magnitude, "magnitude");

            // The magnitude starts at 0 and ApplySurfaceFlux sets it.
            DFlux load = new DFlux(newName, null, RegionTypeEnum.Node, 0, TwoD());
            _service.ApplyRegion(load, region, SurfaceTarget);
            LoadFactory.ApplySurfaceFlux(load, magnitude);
            return Add(load, amplitude_name, coordinate_system_name, phase_deg, color);
        }

        /// <summary>
        /// Replace counterpart of add_surface_flux, with magnitude optional.
        /// </summary>
        [PythonAPI(
            "Replaces an existing surface flux using command history.",
            Arguments = "old_name: str, name: str = None, and the arguments of add_surface_flux with magnitude optional",
            Returns = "Load")]
        public LoadAPI replace_surface_flux(object old_name, object name = null,
            object region = null, object magnitude = null, object amplitude_name = null,
            object coordinate_system_name = null, object phase_deg = null,
            object color = null)
        {
            string oldName = PythonValueConverter.ToText(old_name, "old_name", false);
            string newName = PythonValueConverter.ToText(name, "name", true);

            // The clone keeps its region and magnitude unless this call changes them through the
            // next two lines.
            DFlux load = _service.CloneForReplace<DFlux>(StepName, oldName, "surface_flux");
            ApplyRegionIfGiven(load, region, SurfaceTarget);
            LoadFactory.ApplySurfaceFlux(load, magnitude);
            return Replace(oldName, newName, load, amplitude_name, coordinate_system_name,
                phase_deg, color);
        }

        /// <summary>
        /// Builds a thermal body flux whose region goes through the parts and element-region
        /// targets.
        /// </summary>
        [PythonAPI(
            "Adds a body flux using command history. The selection target is parts, as "
            + "the dialog picks them.",
            Arguments = "name: str, region: Selection or Region, magnitude: float, and the shared load arguments",
            Returns = "Load")]
        public LoadAPI add_body_flux(object name, object region, object magnitude,
            object amplitude_name = null, object coordinate_system_name = null,
            object phase_deg = null, object color = null)
        {
            string newName = PythonValueConverter.ToText(name, "name", false);
            _service.ValidateName(StepName, newName, null);
            RefuseNone(magnitude, "magnitude");

            BodyFlux load = new BodyFlux(newName, null, RegionTypeEnum.Node, 0, TwoD());
            // This uses the same two-array ApplyRegion overload as gravity and centrifugal.
            _service.ApplyRegion(load, region, PartTargets, ElementRegionTargets);
            LoadFactory.ApplyBodyFlux(load, magnitude);
            return Add(load, amplitude_name, coordinate_system_name, phase_deg, color);
        }

        /// <summary>
        /// Replace counterpart of add_body_flux. Like the other part-target replaces, it checks the
        /// region inline.
        /// </summary>
        [PythonAPI(
            "Replaces an existing body flux using command history.",
            Arguments = "old_name: str, name: str = None, and the arguments of add_body_flux with magnitude optional",
            Returns = "Load")]
        public LoadAPI replace_body_flux(object old_name, object name = null,
            object region = null, object magnitude = null, object amplitude_name = null,
            object coordinate_system_name = null, object phase_deg = null,
            object color = null)
        {
            string oldName = PythonValueConverter.ToText(old_name, "old_name", false);
            string newName = PythonValueConverter.ToText(name, "name", true);

            BodyFlux load = _service.CloneForReplace<BodyFlux>(StepName, oldName,
                "body_flux");
            if (region != null)
                _service.ApplyRegion(load, region, PartTargets, ElementRegionTargets);
            LoadFactory.ApplyBodyFlux(load, magnitude);
            return Replace(oldName, newName, load, amplitude_name, coordinate_system_name,
                phase_deg, color);
        }

        /// <summary>
        /// Builds a film heat transfer load on surfaces with two required values and an optional
        /// amplitude for the film coefficient.
        /// </summary>
        [PythonAPI(
            "Adds a film heat transfer load using command history. The film coefficient "
            + "can carry its own amplitude. The selection target is surfaces.",
            Arguments = "name: str, region: Selection or Region, sink_temperature: float, film_coefficient: float, coefficient_amplitude_name: str = None, and the shared load arguments",
            Returns = "Load")]
        public LoadAPI add_film_heat_transfer(object name, object region,
            object sink_temperature, object film_coefficient,
            object coefficient_amplitude_name = null, object amplitude_name = null,
            object coordinate_system_name = null, object phase_deg = null,
            object color = null)
        {
            string newName = PythonValueConverter.ToText(name, "name", false);
            _service.ValidateName(StepName, newName, null);
            // Both values are refused as None before anything is built. The replace method leaves
            // them optional.
            RefuseNone(sink_temperature, "sink_temperature");
            RefuseNone(film_coefficient, "film_coefficient");

            FilmHeatTransfer load = new FilmHeatTransfer(newName, null, RegionTypeEnum.Node, 0,
                0, TwoD());
            _service.ApplyRegion(load, region, SurfaceTarget);
            LoadFactory.ApplyFilmHeatTransfer(load, sink_temperature, film_coefficient);
            // This amplitude is separate from amplitude_name, which Add applies through
            // ApplyCommonValues. It is set after the factory call, and only when given.
            if (coefficient_amplitude_name != null)
                load.CoefficientAmplitudeName = _service.ResolveAmplitudeName(
                    coefficient_amplitude_name, "coefficient_amplitude_name");
            return Add(load, amplitude_name, coordinate_system_name, phase_deg, color);
        }

        /// <summary>
        /// Replace counterpart of add_film_heat_transfer. The clone keeps its coefficient amplitude
        /// unless a new one is given.
        /// </summary>
        [PythonAPI(
            "Replaces an existing film heat transfer load using command history.",
            Arguments = "old_name: str, name: str = None, and the arguments of add_film_heat_transfer with the values optional",
            Returns = "Load")]
        public LoadAPI replace_film_heat_transfer(object old_name, object name = null,
            object region = null, object sink_temperature = null,
            object film_coefficient = null, object coefficient_amplitude_name = null,
            object amplitude_name = null, object coordinate_system_name = null,
            object phase_deg = null, object color = null)
        {
            string oldName = PythonValueConverter.ToText(old_name, "old_name", false);
            string newName = PythonValueConverter.ToText(name, "name", true);

            FilmHeatTransfer load = _service.CloneForReplace<FilmHeatTransfer>(StepName,
                oldName, "film_heat_transfer");
            // The region, values and coefficient amplitude are each changed only when the factory
            // or the null check lets them through. Common values follow in Replace.
            ApplyRegionIfGiven(load, region, SurfaceTarget);
            LoadFactory.ApplyFilmHeatTransfer(load, sink_temperature, film_coefficient);
            if (coefficient_amplitude_name != null)
                load.CoefficientAmplitudeName = _service.ResolveAmplitudeName(
                    coefficient_amplitude_name, "coefficient_amplitude_name");
            return Replace(oldName, newName, load, amplitude_name, coordinate_system_name,
                phase_deg, color);
        }

        /// <summary>
        /// Builds a radiation heat transfer load on surfaces. The cavity switch is set by the
        /// factory first, and the cavity name and emissivity amplitude are checked against it
        /// afterwards.
        /// </summary>
        [PythonAPI(
            "Adds a radiation heat transfer load using command history. The emissivity "
            + "is between 0 and 1 and can carry its own amplitude, and a cavity "
            + "radiation needs a cavity name of at most three characters, which the "
            + "solver limits it to. A cavity_name without cavity radiation is refused, "
            + "because the load would keep it unused; on a replace the check covers the "
            + "values the load keeps, while a kept cavity name stays when "
            + "cavity_radiation=False turns cavity radiation off. The selection target "
            + "is surfaces.",
            Arguments = "name: str, region: Selection or Region, sink_temperature: float, emissivity: float, cavity_radiation: bool = None, cavity_name: str = None, emissivity_amplitude_name: str = None, and the shared load arguments",
            Returns = "Load")]
        public LoadAPI add_radiation_heat_transfer(object name, object region,
            object sink_temperature, object emissivity, object cavity_radiation = null,
            object cavity_name = null, object emissivity_amplitude_name = null,
            object amplitude_name = null, object coordinate_system_name = null,
            object phase_deg = null, object color = null)
        {
            string newName = PythonValueConverter.ToText(name, "name", false);
            _service.ValidateName(StepName, newName, null);
            RefuseNone(sink_temperature, "sink_temperature");
            RefuseNone(emissivity, "emissivity");

            // The sink temperature and emissivity start at 0 and ApplyRadiationHeatTransfer sets
            // them.
            RadiationHeatTransfer load = new RadiationHeatTransfer(newName, null,
                RegionTypeEnum.Node, 0, 0, TwoD());
            _service.ApplyRegion(load, region, SurfaceTarget);
            // cavity_radiation must be applied before ApplyRadiationNames, which reads
            // load.CavityRadiation. Example: cavity_radiation=True with cavity_name='C1' passes
            // only because the switch is already on when the name is checked.
            LoadFactory.ApplyRadiationHeatTransfer(load, sink_temperature, emissivity,
                cavity_radiation);
            ApplyRadiationNames(load, cavity_name, emissivity_amplitude_name);
            return Add(load, amplitude_name, coordinate_system_name, phase_deg, color);
        }

        /// <summary>
        /// Replace counterpart of add_radiation_heat_transfer, with every value optional.
        /// </summary>
        [PythonAPI(
            "Replaces an existing radiation heat transfer load using command history.",
            Arguments = "old_name: str, name: str = None, and the arguments of add_radiation_heat_transfer with the values optional",
            Returns = "Load")]
        public LoadAPI replace_radiation_heat_transfer(object old_name, object name = null,
            object region = null, object sink_temperature = null, object emissivity = null,
            object cavity_radiation = null, object cavity_name = null,
            object emissivity_amplitude_name = null, object amplitude_name = null,
            object coordinate_system_name = null, object phase_deg = null,
            object color = null)
        {
            string oldName = PythonValueConverter.ToText(old_name, "old_name", false);
            string newName = PythonValueConverter.ToText(name, "name", true);

            RadiationHeatTransfer load = _service.CloneForReplace<RadiationHeatTransfer>(
                StepName, oldName, "radiation_heat_transfer");
            ApplyRegionIfGiven(load, region, SurfaceTarget);
            // Same order as the add. The switch is applied first, so a cavity_name in the same
            // call is checked against the switch it sets.
            LoadFactory.ApplyRadiationHeatTransfer(load, sink_temperature, emissivity,
                cavity_radiation);
            // The checks here cover the clone's kept values as well. Example: a stored load with
            // cavity radiation on and a cavity name, replaced with only emissivity=0.5, passes
            // because CavityName is still set.
            ApplyRadiationNames(load, cavity_name, emissivity_amplitude_name);
            return Replace(oldName, newName, load, amplitude_name, coordinate_system_name,
                phase_deg, color);
        }

        #endregion

        #region ---- propagation, symbols and collections ----

        /// <summary>
        /// Copies one named load forward through the service. Skipping the steps that do not
        /// support the load type is left to the service.
        /// </summary>
        [PythonAPI(
            "Copies the load to every following step using command history. A "
            + "following step that does not support the load type is skipped, as the "
            + "dialog does, so from the last step, or when no following step supports "
            + "it, nothing changes.",
            Arguments = "name: str",
            Returns = "None")]
        public void propagate(object name)
        {
            // The name is converted and required here. Lookup and propagation happen in the
            // service under this step's name.
            string checkedName = PythonValueConverter.ToText(name, "name", false);
            _service.Propagate(StepName, checkedName);
        }

        /// <summary>
        /// Hides the symbols of the named loads. The names go through the base ResolveNames, which
        /// accepts a list or a single string.
        /// </summary>
        [PythonAPI(
            "Hides the symbols of the named loads using command history.",
            Arguments = "names: list[str] or str",
            Returns = "None")]
        public void hide(object names)
        {
            // The service receives the resolved names together with this step's name.
            _service.Hide(StepName, ResolveNames(names, "names"));
        }

        /// <summary>
        /// Counterpart of hide, going through the same name resolution.
        /// </summary>
        [PythonAPI(
            "Shows the symbols of the named loads using command history.",
            Arguments = "names: list[str] or str",
            Returns = "None")]
        public void show(object names)
        {
            _service.Show(StepName, ResolveNames(names, "names"));
        }

        /// <summary>
        /// Base hook that lists the loads of this step. ToString and the base collection logic
        /// build on it.
        /// </summary>
        protected override string[] GetItemNames()
        {
            return _service.GetNames(StepName);
        }

        /// <summary>
        /// Base hook that looks up one load of this step by name through the service.
        /// </summary>
        protected override Load GetItem(string name)
        {
            return _service.GetItem(StepName, name);
        }

        /// <summary>
        /// Base hook that wraps a name in a LoadAPI bound to the same step and service. The
        /// this[...] indexer used by Add and Replace relies on it.
        /// </summary>
        protected override LoadAPI CreateItemAPI(string name)
        {
            return new LoadAPI(StepName, name, _service);
        }

        /// <summary>
        /// Base hook for duplicating loads, run entirely by the service.
        /// </summary>
        protected override void DuplicateItems(string[] names)
        {
            _service.Duplicate(StepName, names);
        }

        /// <summary>
        /// Base hook that takes load objects, not names, and switches them active or inactive in
        /// this step.
        /// </summary>
        protected override void SetItemsActive(Load[] items, bool active)
        {
            _service.SetActive(StepName, items, active);
        }

        /// <summary>
        /// Base hook that removes the named loads from this step.
        /// </summary>
        protected override void RemoveItems(string[] names)
        {
            _service.Remove(StepName, names);
        }

        /// <summary>
        /// Base hook for renaming. It receives the load object and the new name.
        /// </summary>
        protected override void RenameItem(Load item, string newName)
        {
            _service.Rename(StepName, item, newName);
        }

        /// <summary>
        /// Reads the names once, so the count and the listed names come from the same array and
        /// always agree. An empty step gives count=0.
        /// </summary>
        public override string ToString()
        {
            string[] names = GetItemNames();
            return "Loads(step=" + StringListAPI.ToDisplayString(StepName)
                + ", count=" + names.Length
                + ", names=" + new StringListAPI(names) + ")";
        }

        #endregion

        #region ---- helpers ----

        /// <summary>
        /// Asked on every call rather than cached, so each new load gets the model's dimension at
        /// the moment it is built.
        /// </summary>
        private bool TwoD()
        {
            return _service.GetIsTwoDimensional();
        }

        /// <summary>
        /// Depends on the step, so the same model can produce complex loads in one step and real
        /// loads in another.
        /// </summary>
        private bool Complex()
        {
            return _service.GetIsComplex(StepName);
        }

        /// <summary>
        /// Catches only None. Range and sign checks, such as a zero magnitude, are not made here.
        /// </summary>
        private static void RefuseNone(object value, string argumentName)
        {
            if (value == null)
                throw new PythonAPIException("The argument '" + argumentName + "' must "
                    + "not be None.");
        }

        /// <summary>
        /// Handles only the single-target loads. The part-target loads call the two-array overload
        /// directly instead.
        /// </summary>
        private void ApplyRegionIfGiven(Load load, object region, string target)
        {
            if (region != null)
                _service.ApplyRegion(load, region, target);
        }

        // The cavity name and the emissivity amplitude. A cavity name must be a string
        // of at most three characters and needs cavity radiation on; a cavity radiation
        // without a cavity name is refused. The switch turned off keeps a stored cavity
        // name in place.
        private void ApplyRadiationNames(RadiationHeatTransfer load, object cavityName,
            object emissivityAmplitudeName)
        {
            if (cavityName != null)
            {
                // The value is not converted, so a non-string Python value such as a number is
                // refused here rather than turned into text.
                string reportedCavityName = cavityName as string;
                if (reportedCavityName == null)
                    throw new PythonAPIException("The argument 'cavity_name' must be a "
                        + "string.");
                // Example: 'C1' is kept, while 'CAV1', with four characters, is refused before the
                // load changes.
                if (reportedCavityName.Length > 3)
                    throw new PythonAPIException("The argument 'cavity_name' must not be "
                        + "longer than three characters: '" + reportedCavityName + "'.");
                // This reads the switch the factory has just set, so the name is refused whenever
                // the switch ends up off after this call.
                if (!load.CavityRadiation)
                    throw new PythonAPIException("The argument 'cavity_name' applies only "
                        + "to a cavity radiation, which the load does not use. Give "
                        + "cavity_radiation=True as well, or leave cavity_name out.");
                // The name is stored only after all three checks pass. A refused name therefore
                // leaves the previous one in place.
                load.CavityName = reportedCavityName;
            }
            // This runs even without cavityName, so it also covers the values the load keeps on a
            // replace. Example: turning cavity_radiation on for a load with no stored name is
            // refused here.
            if (load.CavityRadiation && string.IsNullOrEmpty(load.CavityName))
                throw new PythonAPIException("A cavity radiation needs a cavity name. Give "
                    + "the argument 'cavity_name', or cavity_radiation=False.");
            // The emissivity amplitude is resolved only when given and only after the cavity
            // checks pass, so a refused cavity setting never reaches the amplitude lookup.
            if (emissivityAmplitudeName != null)
                load.EmissivityAmplitudeName = _service.ResolveAmplitudeName(
                    emissivityAmplitudeName, "emissivity_amplitude_name");
        }

        /// <summary>
        /// Completes an add. The shared values are applied before the load reaches the service, and
        /// the wrapper is looked up only afterwards, so the lookup finds the new load.
        /// </summary>
        private LoadAPI Add(Load load, object amplitudeName, object coordinateSystemName,
            object phaseDeg, object color)
        {
            // Amplitude, coordinate system, phase and color are applied here for every load type.
            // Any refusal happens before _service.Add.
            _service.ApplyCommonValues(load, amplitudeName, coordinateSystemName, phaseDeg, color);
            _service.Add(StepName, load);
            // The indexer is given load.Name, the name used in ValidateName and in the
            // constructor.
            return this[load.Name];
        }

        /// <summary>
        /// Completes a replace. It applies the shared values, optionally renames the edited load,
        /// then passes it to the service under the old name.
        /// </summary>
        private LoadAPI Replace(string oldName, string name, Load load,
            object amplitudeName, object coordinateSystemName, object phaseDeg, object color)
        {
            // Common values come first, so an invalid amplitude or color is reported before an
            // invalid new name.
            _service.ApplyCommonValues(load, amplitudeName, coordinateSystemName, phaseDeg, color);
            if (name != null)
            {
                // The old name goes in the third position, where Add passes null. The name is set
                // on the load only after this check passes.
                _service.ValidateName(StepName, name, oldName);
                load.Name = name;
            }
            // The service receives the old name to find the stored load, together with the edited
            // object that may now carry a new name.
            _service.Replace(StepName, oldName, load);
            // The wrapper is looked up by load.Name, which is the new name when one was given and
            // otherwise still the old one.
            return this[load.Name];
        }

        #endregion
    }
}
