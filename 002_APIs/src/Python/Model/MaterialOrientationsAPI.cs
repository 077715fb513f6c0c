/*
 * Python collection of material orientations. add builds a new orientation and replace edits a
 * deep clone of an existing one. Listing, lookup, duplicate, remove, rename and activation come
 * from ModelItemsAPI through overrides that forward to MaterialOrientationService. Both add and
 * replace apply their arguments in the same order: name, coordinate system, reference axis,
 * rotation angle, symbol density and finally region. They then submit through the service and
 * return a view looked up again by the resolved name. An argument given as None leaves the
 * corresponding value unchanged.
 */
using CaeGlobals;
using CaeMesh;
using CaeModel;
using System;

namespace APIs.Python.Model
{
    public class MaterialOrientationsAPI : ModelItemsAPI<MaterialOrientation, MaterialOrientationAPI>
    {
        /// <summary>
        /// Appended to the replace documentation. It describes the IsKeptMissingCoordinateSystem
        /// and IsKeptMissingRegion checks that replace uses.
        /// </summary>
        private const string KeptReferenceNote = " A region or a coordinate system a rename or a remove took away is kept when it is not given or is given by the name the orientation holds, and the orientation stays invalid.";

        private readonly MaterialOrientationService _service;

        /// <summary>
        /// The item type name fills the base class messages, for example "The material orientation
        /// collection is empty."
        /// </summary>
        internal MaterialOrientationsAPI(MaterialOrientationService service) : base("material orientation")
        {
            _service = service;
        }

        [PythonAPI(
            "Adds a material orientation of shell elements using command history. The region is a selection or a named region "
            + "of shell parts or shell elements; the selection target is elements or parts. The reference_axis of the coordinate "
            + "system - X, Y or Z, defaulting to X - is projected onto every shell element at the point CalculiX uses, the centre of "
            + "a quadrilateral and the first node of a triangle, and becomes the material axis 1; axis 3 is the shell normal. An axis "
            + "closer than 0.1 degrees to the normal is replaced by the z axis of the coordinate system, or by its x axis when it is "
            + "the z axis. rotation_angle_deg turns axis 1 about the normal. The coordinate system defaults to Global. Where regions "
            + "overlap, the later active orientation applies, as a later section does. symbol_density is the density of the spatially "
            + "distributed material axes symbols as a percentage of the full density, which does not depend on the mesh size, from 0 "
            + "to 100; it defaults to 50.",
            Arguments = "name: str, region: Selection or Region, coordinate_system_name: str = None, reference_axis: str = None, "
            + "rotation_angle_deg: float = 0, symbol_density: int = 50",
            Returns = "MaterialOrientation",
            Example = "pmx.model.material_orientations.add('Ori-1', pmx.create.region('PartName', 'Plate'), reference_axis='X', rotation_angle_deg=30)")]
        public MaterialOrientationAPI add(object name, object region, object coordinate_system_name = null, object reference_axis = null, object rotation_angle_deg = null, object symbol_density = null)
        {
            // replace reads its optional name with true and then handles a null result; here the
            // flag is false.
            string resolvedName = PythonValueConverter.ToText(name, "name", false);
            _service.ValidateNewName(resolvedName, null);
            // Starts with no region name and a Selection region type; ApplyRegion sets the actual
            // region last.
            MaterialOrientation materialOrientation = new MaterialOrientation(resolvedName, null, RegionTypeEnum.Selection);
            _service.ApplyCoordinateSystemName(materialOrientation, coordinate_system_name);
            ApplyReferenceAxis(materialOrientation, reference_axis);
            ApplyRotationAngle(materialOrientation, rotation_angle_deg);
            ApplySymbolDensity(materialOrientation, symbol_density);
            // The region is applied after the other fields, so the shell check inside Add judges
            // the final region.
            _service.ApplyRegion(materialOrientation, region);
            _service.Add(materialOrientation);
            // Looks the item up again after the gateway has added it, so the view refers to the
            // stored orientation.
            return this[resolvedName];
        }

        [PythonAPI(
            "Replaces a material orientation, keeping every value that is not given." + KeptReferenceNote,
            Arguments = "old_name: str, name: str = None, region: Selection or Region = None, coordinate_system_name: str = None, "
            + "reference_axis: str = None, rotation_angle_deg: float = None, symbol_density: int = None",
            Returns = "MaterialOrientation")]
        public MaterialOrientationAPI replace(object old_name, object name = null, object region = null, object coordinate_system_name = null, object reference_axis = null, object rotation_angle_deg = null, object symbol_density = null)
        {
            string oldName = PythonValueConverter.ToText(old_name, "old_name", false);
            string newName = PythonValueConverter.ToText(name, "name", true);
            // All edits go to this clone. The stored item changes only when the service submits
            // the replacement.
            MaterialOrientation materialOrientation = _service.Clone(oldName);
            string resolvedName = newName ?? materialOrientation.Name;
            // The old name is allowed, so a replace that keeps its name, or changes only to a
            // spelling matching it by AreSame, is not refused as a duplicate.
            _service.ValidateNewName(resolvedName, oldName);
            materialOrientation.Name = resolvedName;
            // Without this check, repeating the name of a removed coordinate system would throw in
            // ApplyCoordinateSystemName.
            if (!_service.IsKeptMissingCoordinateSystem(materialOrientation, coordinate_system_name))
                _service.ApplyCoordinateSystemName(materialOrientation, coordinate_system_name);
            ApplyReferenceAxis(materialOrientation, reference_axis);
            ApplyRotationAngle(materialOrientation, rotation_angle_deg);
            ApplySymbolDensity(materialOrientation, symbol_density);
            // A null region keeps the cloned one. A repeated missing named region is also kept,
            // which lets Replace skip its shell check.
            if (region != null && !_service.IsKeptMissingRegion(materialOrientation, region))
                _service.ApplyRegion(materialOrientation, region);
            _service.Replace(oldName, materialOrientation);
            return this[resolvedName];
        }

        protected override string[] GetItemNames() => _service.GetNames();

        protected override MaterialOrientation GetItem(string name) => _service.GetMaterialOrientation(name);

        protected override MaterialOrientationAPI CreateItemAPI(string name) => new MaterialOrientationAPI(name, _service);

        protected override void DuplicateItems(string[] names) => _service.Duplicate(names);

        protected override void SetItemsActive(MaterialOrientation[] items, bool active) => _service.SetActive(items, active);

        protected override void RemoveItems(string[] names) => _service.Remove(names);

        protected override void RenameItem(MaterialOrientation item, string newName) => _service.Rename(item, newName);

        /// <summary>
        /// Replaces the base text, which would show the class name MaterialOrientationsAPI.
        /// </summary>
        public override string ToString()
        {
            string[] names = GetItemNames();
            return "MaterialOrientations(count=" + names.Length + ", names=" + new StringListAPI(names) + ")";
        }

        /// <summary>
        /// The letters X, Y and Z are matched regardless of case and cast to enum values 0, 1 and
        /// 2; any other text is parsed as an enum name. For example, 'y' becomes 'Y', index 1,
        /// giving (MaterialOrientationAxisEnum)1.
        /// </summary>
        private static void ApplyReferenceAxis(MaterialOrientation materialOrientation, object referenceAxis)
        {
            if (referenceAxis == null)
                return;
            string axis = PythonValueConverter.ToText(referenceAxis, "reference_axis", false);
            // The axes X, Y and Z of the coordinate system are its orientation vectors 1, 2 and 3
            int index = Array.IndexOf(new[] { "X", "Y", "Z" }, axis.ToUpperInvariant());
            if (index >= 0) materialOrientation.ReferenceAxis = (MaterialOrientationAxisEnum)index;
            else materialOrientation.ReferenceAxis = PythonValueConverter.ToEnum<MaterialOrientationAxisEnum>(axis, "reference_axis");
        }

        private static void ApplyRotationAngle(MaterialOrientation materialOrientation, object rotationAngleDeg)
        {
            if (rotationAngleDeg == null)
                return;
            // Writes into the existing RotationAngle object instead of assigning a new one.
            PythonModelArgumentCheck.SetEquation(materialOrientation.RotationAngle, rotationAngleDeg, "rotation_angle_deg");
        }

        private static void ApplySymbolDensity(MaterialOrientation materialOrientation, object symbolDensity)
        {
            if (symbolDensity == null)
                return;
            int value = PythonValueConverter.ToInt(symbolDensity, "symbol_density");
            // Both bounds are inclusive, so 0 and 100 are accepted and 101 is refused.
            if (value < 0 || value > 100)
                throw new PythonAPIException("The argument 'symbol_density' must be a percentage from 0 to 100.");
            materialOrientation.SymbolDensity = value;
        }
    }
}
