/*
 * Exposes the model's initial conditions to Python as a collection. The add_* methods build a new
 * item and the replace_* methods edit a clone of an existing one; both end in the service, which
 * validates the result and sends it to the gateway. ModelItemsAPI calls back through the overrides
 * below for names, lookup, wrappers, duplicate, activate, remove and rename, each passed on to the
 * service. The private helpers share the argument rules between add and replace, above all the 2D
 * rule that out of plane components evaluate to zero and the sign check on the rotational speed.
 */
using System;
using CaeGlobals;
using CaeModel;
using PythonModel = CaeModel.FeModel;

namespace APIs.Python.Model
{
    /// <summary>
    /// Generic wrapper for the initial conditions container of a Python model.
    /// </summary>
    public class InitialConditionsAPI : ModelItemsAPI<InitialCondition, InitialConditionAPI>
    {
        private readonly InitialConditionService _service;

        internal InitialConditionsAPI(InitialConditionService service)
            : base("initial condition")
        {
            _service = service;
        }

        /// <summary>
        /// Shared by every add and replace, so all three types accept the same selection targets.
        /// </summary>
        private static readonly string[] NodeTargets = new[] { "nodes", "geometry" };

        [PythonAPI(
            "Adds an initial temperature using command history. The region is a selection or a named region; " +
            "the selection target is geometry, as the dialog picks it, or nodes. A distribution scales the " +
            "temperature over the region. color is the symbol color, given as [R, G, B], [R, G, B, A] or a " +
            "color name, as every initial condition takes it.",
            Arguments = "name: str, region: Selection or Region, temperature: float, distribution_name: str = None, color: list[int] or str = None",
            Returns = "InitialCondition",
            Example = "pmx.model.initial_conditions.add_temperature('IC-1', selection, 20)")]
        public InitialConditionAPI add_temperature(object name, object region, object temperature, object distribution_name = null, object color = null)
        {
            // The name is converted and checked for duplicates before anything is built, so a
            // taken name fails before the region is applied.
            string itemName = PythonValueConverter.ToText(name, "name", false);
            _service.ValidateNewName(itemName, null);
            // Built with placeholder region and value arguments that the calls below replace; the
            // 2D flag is read from the model now and later drives ToInPlane.
            InitialTemperature initialCondition = new InitialTemperature(
                itemName, null, RegionTypeEnum.UnknownType, 0, _service.GetIsTwoDimensional());
            PythonModelArgumentCheck.SetEquation(initialCondition.Temperature, temperature, "temperature");
            _service.ApplyRegion(initialCondition, region, NodeTargets);
            // Without distribution_name the constructor's default stays; with it, the name must be
            // Constant or an existing Scalar distribution.
            if (distribution_name != null)
            {
                initialCondition.DistributionName = _service.ResolveScalarDistributionName(distribution_name);
            }
            ApplyColor(initialCondition, color);
            // No gateway command is issued before this call, so an error in any earlier step adds
            // nothing to the model.
            _service.Add(initialCondition);
            // Looks the new item up by name through the collection indexer and returns its
            // wrapper.
            return this[itemName];
        }

        [PythonAPI(
            "Adds an initial translational velocity using command history. The selection target is geometry, " +
            "as the dialog picks it, or nodes. At least one of v1, v2 and v3 must be nonzero, and in a 2D " +
            "model v3 must be zero.",
            Arguments = "name: str, region: Selection or Region, v1: float, v2: float, v3: float, color: list[int] or str = None",
            Returns = "InitialCondition")]
        public InitialConditionAPI add_translational_velocity(object name, object region, object v1, object v2, object v3, object color = null)
        {
            string itemName = PythonValueConverter.ToText(name, "name", false);
            _service.ValidateNewName(itemName, null);
            InitialTranslationalVelocity initialCondition = new InitialTranslationalVelocity(
                itemName, null, RegionTypeEnum.UnknownType, 0, 0, 0, _service.GetIsTwoDimensional(), false);
            PythonModelArgumentCheck.SetEquation(initialCondition.V1, v1, "v1");
            PythonModelArgumentCheck.SetEquation(initialCondition.V2, v2, "v2");
            // v3 is converted on its own so ToInPlane can evaluate it first: in a 2D model a
            // nonzero v3 throws, for example v3 = 0.5 raises 'The argument 'v3' must be zero in a
            // 2D model'. The case where every component is zero is left to the service's check in
            // Add.
            PythonModelArgumentCheck.SetEquation(initialCondition.V3,
                ToInPlane(initialCondition, initialCondition.V3,
                    PythonValueConverter.ToEquationString(v3, "v3"), "v3", null), "v3");
            _service.ApplyRegion(initialCondition, region, NodeTargets);
            ApplyColor(initialCondition, color);
            _service.Add(initialCondition);
            return this[itemName];
        }

        [PythonAPI(
            "Adds an initial angular velocity using command history. The axis is given by a point and a " +
            "non-zero direction. The region is a selection or a named region; the selection target is " +
            "geometry, as the dialog picks it, or nodes. The rotational_speed is in rad/s and must be larger " +
            "than 0. In a 2D model the third value of axis_point and the first two of axis_direction must be " +
            "zero.",
            Arguments = "name: str, region: Selection or Region, axis_point: list[float], axis_direction: list[float], rotational_speed: float, color: list[int] or str = None",
            Returns = "InitialCondition")]
        public InitialConditionAPI add_angular_velocity(object name, object region, object axis_point, object axis_direction, object rotational_speed, object color = null)
        {
            string itemName = PythonValueConverter.ToText(name, "name", false);
            _service.ValidateNewName(itemName, null);
            // Both vectors are converted to three equations each before the item is built.
            EquationString[] point = PythonValueConverter.ToEquationArray(axis_point, "axis_point", 3);
            EquationString[] direction = PythonValueConverter.ToEquationArray(axis_direction, "axis_direction", 3);
            InitialAngularVelocity initialCondition = new InitialAngularVelocity(
                itemName, null, RegionTypeEnum.UnknownType, _service.GetIsTwoDimensional());
            // The point, then the direction, then the speed are set on the new item, each through
            // the 2D and sign checks of the helpers below.
            ApplyAxisPoint(initialCondition, point);
            ApplyAxisDirection(initialCondition, direction);
            PythonModelArgumentCheck.SetEquation(initialCondition.RotationalSpeed,
                ToRotationalSpeed(initialCondition, rotational_speed), "rotational_speed");
            _service.ApplyRegion(initialCondition, region, NodeTargets);
            ApplyColor(initialCondition, color);
            _service.Add(initialCondition);
            return this[itemName];
        }

        [PythonAPI(
            "Replaces an initial temperature, keeping every value that is not given.",
            Arguments = "old_name: str, name: str = None, region: Selection or Region = None, temperature: float = None, distribution_name: str = None, color: list[int] or str = None",
            Returns = "InitialCondition")]
        public InitialConditionAPI replace_temperature(object old_name, object name = null, object region = null, object temperature = null, object distribution_name = null, object color = null)
        {
            string oldName = PythonValueConverter.ToText(old_name, "old_name", false);
            // name may be None, in which case ApplyReplacedName keeps the old name.
            string newName = PythonValueConverter.ToText(name, "name", true);
            // Works on a clone of the existing item, which must itself be an initial temperature;
            // each argument left as None keeps the clone's value.
            InitialTemperature initialCondition = _service.Clone<InitialTemperature>(oldName, "temperature");
            // Name, region and color are applied before the type specific values; the name is
            // validated first, so a taken name fails before the region is applied.
            ApplyReplacedName(initialCondition, oldName, newName, region, color);
            if (temperature != null)
            {
                PythonModelArgumentCheck.SetEquation(initialCondition.Temperature, temperature, "temperature");
            }
            if (distribution_name != null)
            {
                initialCondition.DistributionName = _service.ResolveScalarDistributionName(distribution_name);
            }
            // Only here does the change reach the service, which validates the merged item and
            // replaces the stored one.
            return Replace(oldName, initialCondition);
        }

        [PythonAPI(
            "Replaces an initial translational velocity, keeping every value that is not given.",
            Arguments = "old_name: str, name: str = None, region: Selection or Region = None, v1: float = None, v2: float = None, v3: float = None, color: list[int] or str = None",
            Returns = "InitialCondition")]
        public InitialConditionAPI replace_translational_velocity(object old_name, object name = null, object region = null, object v1 = null, object v2 = null, object v3 = null, object color = null)
        {
            string oldName = PythonValueConverter.ToText(old_name, "old_name", false);
            string newName = PythonValueConverter.ToText(name, "name", true);
            InitialTranslationalVelocity initialCondition = _service.Clone<InitialTranslationalVelocity>(
                oldName, "translational_velocity");
            ApplyReplacedName(initialCondition, oldName, newName, region, color);
            if (v1 != null) PythonModelArgumentCheck.SetEquation(initialCondition.V1, v1, "v1");
            if (v2 != null) PythonModelArgumentCheck.SetEquation(initialCondition.V2, v2, "v2");
            // v3 goes through the same 2D check as in add_translational_velocity, using the 2D
            // flag the clone carries over from the existing item.
            if (v3 != null)
            {
                PythonModelArgumentCheck.SetEquation(initialCondition.V3,
                    ToInPlane(initialCondition, initialCondition.V3,
                        PythonValueConverter.ToEquationString(v3, "v3"), "v3", null), "v3");
            }
            return Replace(oldName, initialCondition);
        }

        [PythonAPI(
            "Replaces an initial angular velocity, keeping every value that is not given. The " +
            "rotational_speed is in rad/s.",
            Arguments = "old_name: str, name: str = None, region: Selection or Region = None, axis_point: list[float] = None, axis_direction: list[float] = None, rotational_speed: float = None, color: list[int] or str = None",
            Returns = "InitialCondition")]
        public InitialConditionAPI replace_angular_velocity(object old_name, object name = null, object region = null, object axis_point = null, object axis_direction = null, object rotational_speed = null, object color = null)
        {
            string oldName = PythonValueConverter.ToText(old_name, "old_name", false);
            string newName = PythonValueConverter.ToText(name, "name", true);
            InitialAngularVelocity initialCondition = _service.Clone<InitialAngularVelocity>(
                oldName, "angular_velocity");
            ApplyReplacedName(initialCondition, oldName, newName, region, color);
            // Each vector is replaced as a whole, so giving axis_point sets all three components.
            if (axis_point != null) ApplyAxisPoint(initialCondition,
                PythonValueConverter.ToEquationArray(axis_point, "axis_point", 3));
            if (axis_direction != null) ApplyAxisDirection(initialCondition,
                PythonValueConverter.ToEquationArray(axis_direction, "axis_direction", 3));
            if (rotational_speed != null)
            {
                // A new speed is checked for sign here; zero is only caught later by the service
                // when Replace runs.
                PythonModelArgumentCheck.SetEquation(initialCondition.RotationalSpeed,
                    ToRotationalSpeed(initialCondition, rotational_speed), "rotational_speed");
            }
            return Replace(oldName, initialCondition);
        }

        [PythonAPI(
            "Hides the named initial conditions using command history.",
            Arguments = "names: list[str] or str",
            Returns = "None")]
        public void hide(object names)
        {
            // ResolveNames, from the base class, turns the argument into a name array for the
            // service.
            _service.Hide(ResolveNames(names, "names"));
        }

        [PythonAPI(
            "Shows the named initial conditions using command history.",
            Arguments = "names: list[str] or str",
            Returns = "None")]
        public void show(object names)
        {
            _service.Show(ResolveNames(names, "names"));
        }

        protected override string[] GetItemNames()
        {
            return _service.GetNames();
        }

        /// <summary>
        /// Returns null for an unknown name, as GetInitialCondition does, instead of throwing.
        /// </summary>
        protected override InitialCondition GetItem(string name)
        {
            return _service.GetInitialCondition(name);
        }

        protected override InitialConditionAPI CreateItemAPI(string name)
        {
            // The wrapper holds just the name and the service, so it reads the model afresh on
            // each access.
            return new InitialConditionAPI(name, _service);
        }

        protected override void DuplicateItems(string[] names)
        {
            _service.Duplicate(names);
        }

        protected override void SetItemsActive(InitialCondition[] items, bool active)
        {
            _service.SetActive(items, active);
        }

        protected override void RemoveItems(string[] names)
        {
            _service.Remove(names);
        }

        protected override void RenameItem(InitialCondition item, string newName)
        {
            // The service validates the new name against the others, allowing the item's current
            // one.
            _service.Rename(item, newName);
        }

        public override string ToString()
        {
            // Reads the names once, so the count and the list agree.
            string[] names = GetItemNames();
            return "InitialConditions(count=" + names.Length + ", names=" + new StringListAPI(names) + ")";
        }

        /// <summary>
        /// Validates the new name, renames the item, applies a new region when one is given, and sets its
        /// color when one is given.
        /// </summary>
        private void ApplyReplacedName(InitialCondition item, string oldName, string name, object region, object color)
        {
            // A None name keeps the clone's name; validating with oldName as the allowed name lets
            // a replace keep its own name without a duplicate error, while any other existing name
            // still throws.
            string newName = name == null ? item.Name : name;
            _service.ValidateNewName(newName, oldName);
            item.Name = newName;
            // The region is applied after the rename and only when given; otherwise the clone
            // keeps the region it was copied with.
            if (region != null) _service.ApplyRegion(item, region, NodeTargets);
            ApplyColor(item, color);
        }

        /// <summary>
        /// Sets the symbol color, as the color argument gives it, when it is given.
        /// </summary>
        private static void ApplyColor(InitialCondition item, object color)
        {
            if (color != null) item.Color = PythonColorConverter.ToColor(color, "color");
        }

        /// <summary>
        /// Applies a replace and returns the new item.
        /// </summary>
        private InitialConditionAPI Replace(string oldName, InitialCondition item)
        {
            _service.Replace(oldName, item);
            // The wrapper is looked up by the item's name after the replace, which is the new name
            // when one was given.
            return this[item.Name];
        }

        private static void ApplyAxisPoint(InitialAngularVelocity item, EquationString[] point)
        {
            // ToInPlane restricts only the third component, so in a 2D model z must evaluate to 0
            // while x and y are free.
            PythonModelArgumentCheck.SetEquation(item.X, point[0], "axis_point[0]");
            PythonModelArgumentCheck.SetEquation(item.Y, point[1], "axis_point[1]");
            PythonModelArgumentCheck.SetEquation(item.Z,
                ToInPlane(item, item.Z, point[2], "axis_point", "third"), "axis_point[2]");
        }

        private static void ApplyAxisDirection(InitialAngularVelocity item, EquationString[] direction)
        {
            // In a 2D model the first two direction components must evaluate to 0, which leaves
            // the axis along the third one; for example [1, 0, 0] raises 'The first value of the
            // argument 'axis_direction' must be zero in a 2D model'.
            PythonModelArgumentCheck.SetEquation(item.N1,
                ToInPlane(item, item.N1, direction[0], "axis_direction", "first"), "axis_direction[0]");
            PythonModelArgumentCheck.SetEquation(item.N2,
                ToInPlane(item, item.N2, direction[1], "axis_direction", "second"), "axis_direction[1]");
            PythonModelArgumentCheck.SetEquation(item.N3, direction[2], "axis_direction[2]");
            // Runs after all three are set, so the new direction is checked as a whole; the
            // service checks the three components again in EnsureDefined.
            PythonModelArgumentCheck.CheckNonZeroDirection(new[] { item.N1, item.N2, item.N3 }, "axis_direction");
        }

        /// <summary>
        /// A 2D model has no out of plane direction, so the component must be zero there.
        /// </summary>
        private static EquationString ToInPlane(InitialCondition item, EquationContainer container, EquationString equation, string argumentName, string component)
        {
            // In 3D the equation is returned without evaluating it, so no check or evaluation
            // error can arise here.
            if (!item.TwoD)
            {
                return equation;
            }
            // The equation is evaluated through the item's own container, so an expression counts
            // when its value is 0, not only a literal 0; the equation returned is the one given,
            // unevaluated.
            if (PythonModelArgumentCheck.Evaluate(container, equation, argumentName) != 0d)
            {
                // A null component gives the wording 'The argument 'v3'', and a component such as
                // 'third' gives 'The third value of the argument 'axis_point''.
                throw new PythonAPIException(
                    (component == null ? "The argument '" + argumentName + "'" :
                        "The " + component + " value of the argument '" + argumentName + "'") +
                    " must be zero in a 2D model, which has no out of plane direction.");
            }
            return equation;
        }

        private static EquationString ToRotationalSpeed(InitialAngularVelocity item, object rotationalSpeed)
        {
            // Converted once and evaluated against the item's speed container; the returned
            // equation is what gets stored.
            EquationString equation = PythonValueConverter.ToEquationString(rotationalSpeed, "rotational_speed");
            // Only negative values fail here, so 0 passes; for example rotational_speed = -1
            // throws now, while 0 is rejected later by the service with 'Rotational speed must not
            // be equal to 0'.
            if (PythonModelArgumentCheck.Evaluate(item.RotationalSpeed, equation, "rotational_speed") < 0d)
            {
                throw new PythonAPIException("The argument 'rotational_speed' must not be negative.");
            }
            return equation;
        }
    }
}
