/*
 * Exposes the model's distributions as a Python collection, with add and replace methods for the
 * equation based and the file based kinds. Each method converts its text arguments here and leaves
 * the others as raw objects. DistributionService then builds and checks the new or replacement
 * object, which is handed to Add or Replace, and a DistributionAPI is returned from the indexer.
 * The ModelItemsAPI overrides route the base class's listing, lookup, duplicate, remove and rename
 * calls to the same service.
 */
using CaeGlobals;
using CaeModel;

namespace APIs.Python.Model
{
    public class DistributionsAPI : ModelItemsAPI<Distribution, DistributionAPI>
    {
        private readonly DistributionService _service;

        internal DistributionsAPI(DistributionService service) : base("distribution")
        {
            _service = service;
        }

        [PythonAPI("Adds a distribution defined by an equation using command history. " +
                   "Give one equation string for the magnitude, or three for the three " +
                   "directions. The coordinate system, Global by default, is the one x, y " +
                   "and z are measured in; its name is matched regardless of case.",
            Arguments = "name: str, equation: str or list[str], coordinate_system_name: str = None",
            Returns = "Distribution",
            Example = "pmx.model.distributions.add_from_equation('D-1', 'x + y')")]
        public DistributionAPI add_from_equation(object name, object equation,
            object coordinate_system_name = null)
        {
            // name is required: the false third argument to ToText rejects None, while optional
            // text arguments pass true.
            string newName = PythonValueConverter.ToText(name, "name", false);
            // Building fully comes before adding, so an invalid equation or coordinate system
            // throws before the gateway is reached.
            _service.Add(_service.BuildFromEquation(newName, equation, coordinate_system_name));
            return this[newName];
        }

        [PythonAPI("Adds a distribution read from a point cloud file using command history. " +
                   "The interpolator type is ClosestPoint, Gauss or Shepard, and the scale " +
                   "and the translate vectors place the cloud on the model. The coordinate " +
                   "system is Global by default, and its name is matched regardless of case.",
            Arguments = "name: str, file_name: str, interpolator_type: str = None, interpolator_radius: float = None, scale: list[float] = None, translate: list[float] = None, coordinate_system_name: str = None",
            Returns = "Distribution")]
        public DistributionAPI add_from_file(object name, object file_name,
            object interpolator_type = null, object interpolator_radius = null,
            object scale = null, object translate = null, object coordinate_system_name = null)
        {
            string newName = PythonValueConverter.ToText(name, "name", false);
            // file_name is required when adding but optional when replacing, where None keeps the
            // original file.
            string fileName = PythonValueConverter.ToText(file_name, "file_name", false);
            string interpolator = PythonValueConverter.ToText(interpolator_type, "interpolator_type", true);
            // interpolator_radius, scale, translate and coordinate_system_name stay raw objects
            // here; the service converts them, passing each its Python argument name.
            _service.Add(_service.BuildFromFile(newName, fileName, interpolator,
                interpolator_radius, scale, translate, coordinate_system_name));
            return this[newName];
        }

        [PythonAPI("Replaces an existing equation based distribution using command history, " +
                   "keeping every value that is not given. A distribution read from a file " +
                   "is refused; remove it and add the equation based one instead.",
            Arguments = "old_name: str, name: str = None, equation: str or list[str] = None, coordinate_system_name: str = None",
            Returns = "Distribution")]
        public DistributionAPI replace_from_equation(object old_name, object name = null,
            object equation = null, object coordinate_system_name = null)
        {
            // A missing old_name is reported by the service when it resolves the name, not here.
            string oldName = PythonValueConverter.ToText(old_name, "old_name", false);
            string replacementName = PythonValueConverter.ToText(name, "name", true);
            // The replacement is built and checked first; Replace then resolves old_name again to
            // pass the stored name to the gateway.
            Distribution replacement = _service.BuildReplacementFromEquation(oldName,
                replacementName, equation, coordinate_system_name);
            _service.Replace(oldName, replacement);
            // replacement.Name is the new name if one was given and the original's otherwise, so
            // the returned wrapper points at the item as it is now named.
            return this[replacement.Name];
        }

        [PythonAPI("Replaces a file based distribution using command history, keeping every " +
                   "value that is not given. An equation based distribution is refused; " +
                   "remove it and add the file based one instead.",
            Arguments = "old_name: str, name: str = None, file_name: str = None, interpolator_type: str = None, interpolator_radius: float = None, scale: list[float] = None, translate: list[float] = None, coordinate_system_name: str = None",
            Returns = "Distribution")]
        public DistributionAPI replace_from_file(object old_name, object name = null,
            object file_name = null, object interpolator_type = null,
            object interpolator_radius = null, object scale = null, object translate = null,
            object coordinate_system_name = null)
        {
            string oldName = PythonValueConverter.ToText(old_name, "old_name", false);
            string replacementName = PythonValueConverter.ToText(name, "name", true);
            string fileName = PythonValueConverter.ToText(file_name, "file_name", true);
            string interpolator = PythonValueConverter.ToText(interpolator_type, "interpolator_type", true);
            // The service refuses an old_name that is not a DistributionFromFile before its file,
            // interpolator, scale and translate arguments are converted.
            Distribution replacement = _service.BuildReplacementFromFile(oldName, replacementName,
                fileName, interpolator, interpolator_radius, scale, translate,
                coordinate_system_name);
            _service.Replace(oldName, replacement);
            return this[replacement.Name];
        }

        protected override string[] GetItemNames()
        {
            return _service.GetNames();
        }

        protected override Distribution GetItem(string name)
        {
            return _service.GetDistribution(name);
        }

        protected override DistributionAPI CreateItemAPI(string name)
        {
            // Each wrapper holds only the name and the shared service.
            return new DistributionAPI(name, _service);
        }

        protected override void DuplicateItems(string[] names)
        {
            _service.Duplicate(names);
        }

        protected override void RemoveItems(string[] names)
        {
            _service.Remove(names);
        }

        protected override void RenameItem(Distribution item, string newName)
        {
            _service.Rename(item, newName);
        }

        public override string ToString()
        {
            string[] names = GetItemNames();
            // The count and the names come from one fresh GetItemNames call.
            return "Distributions(count=" + names.Length + ", names=" + new StringListAPI(names) + ")";
        }
    }
}
