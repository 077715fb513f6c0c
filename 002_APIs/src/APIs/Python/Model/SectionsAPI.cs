/*
 * Gives Python scripts the model's sections as a collection that can add, replace, list,
 * duplicate, remove and rename them. Each add_ method converts its arguments and validates the new
 * name. It then builds a section with a Selection region type and placeholder values, applies any
 * optional values, and hands the section to AddSection, which sets the region and then adds it.
 * Each replace_ method works on the object _service.Clone returns and checks its exact type. It
 * applies only the arguments that were given, and Replace then sets the name, material and region
 * before passing the result to _service.Replace. The base ModelItemsAPI reaches the stored
 * sections only through the protected overrides, each of which forwards to SectionService.
 */
using System;
using System.Collections.Generic;
using Py = Python.Runtime.Py;
using PyObject = Python.Runtime.PyObject;
using PyString = Python.Runtime.PyString;
using CaeGlobals;
using CaeModel;

namespace APIs.Python.Model
{
    /// <summary>
    /// The sections of a model.
    /// </summary>
    public class SectionsAPI : ModelItemsAPI<Section, SectionAPI>
    {
        /// <summary>
        /// Appended to every replace_ method's help text, so the rule about kept references appears
        /// once for all six.
        /// </summary>
        private const string KeptReferenceNote =
            " A reference a rename or a remove took away is kept when it is" +
            " not given or is given by the name the section holds, and the" +
            " section stays invalid.";

        /// <summary>
        /// Every lookup, validation and model change in this class is forwarded to this service.
        /// </summary>
        private readonly SectionService _service;

        internal SectionsAPI(SectionService service)
            : base("section")
        {
            _service = service;
        }

        [PythonAPI("Adds a solid section using command history. The region is a selection or a named region; the selection target is elements or parts, as the dialog picks them. As the dialog does, a region that is not made of solid parts or solid elements - in a 2D model, of the parts of the mesh - is refused, on an add and on the section a replace ends with. The thickness is used only in a 2D model, so it is refused in a 3D one; it must be larger than 0, and a 2D section that is not given one gets 1.",
            Arguments = "name: str, material_name: str, region: Selection or Region, thickness: float = None",
            Returns = "Section",
            Example = "pmx.model.sections.add_solid('Sec-1', 'Steel', selection)")]
        public SectionAPI add_solid(object name, object material_name, object region, object thickness = null)
        {
            // The last argument is false for these required names. The replace methods pass true
            // for their optional name and material_name.
            string sectionName = PythonValueConverter.ToText(name, "name", false);
            string materialName = PythonValueConverter.ToText(material_name, "material_name", false);
            // The second argument is null because nothing is being replaced. Replace passes the
            // old name in that place.
            _service.ValidateNewName(sectionName, null);
            // The section starts with no region name, a Selection region type and a thickness of
            // 1, which stays the thickness when none is given. The real region is applied later in
            // AddSection.
            SolidSection section = new SolidSection(sectionName,
                _service.GetStoredMaterialName(materialName), null,
                RegionTypeEnum.Selection, 1, _service.GetIsTwoDimensional());
            // A thickness that is refused throws here, before AddSection, so nothing reaches the
            // model.
            ApplySolidThickness(section, thickness);
            AddSection(section, region, "elements");
            // The indexer looks the section up again by name and returns a wrapper for the section
            // the service now holds.
            return this[sectionName];
        }

        [PythonAPI("Adds a shell section using command history. The region is a selection or a named region; the selection target is elements or parts. As the dialog does, a region that is not made of shell parts or shell elements is refused, on an add and on the section a replace ends with, and a 2D model takes the section on a selection only. The offset of the shell mid surface from the selected geometry is given in shell thicknesses. The thickness must be larger than 0.",
            Arguments = "name: str, material_name: str, region: Selection or Region, thickness: float = 1, offset: float = 0",
            Returns = "Section")]
        public SectionAPI add_shell(object name, object material_name, object region, object thickness = null, object offset = null)
        {
            string sectionName = PythonValueConverter.ToText(name, "name", false);
            string materialName = PythonValueConverter.ToText(material_name, "material_name", false);
            _service.ValidateNewName(sectionName, null);
            ShellSection section = new ShellSection(sectionName,
                _service.GetStoredMaterialName(materialName), null,
                RegionTypeEnum.Selection, 1, _service.GetIsTwoDimensional());
            // Both values are applied only when given. Otherwise the constructor's thickness of 1
            // and its offset stay in place.
            ApplyThickness(section, thickness);
            ApplyOffset(section.Offset, offset);
            AddSection(section, region, "elements");
            return this[sectionName];
        }

        [PythonAPI("Adds a composite shell section using command history. The region is a selection or a named region; the selection target is elements or parts. Every row of layers is [thickness, material_name, angle_deg]: layer 1 lies on the side opposite to the shell normal and the layers stack along the normal. The angle turns the material axis 1 of the element about the normal, from the material orientation that covers the element, or from the solver default, the projected global x axis. A symmetric layup is completed by its mirror image. As the dialog does, the region must be made of shell parts or shell elements, and CalculiX takes a composite shell of S8R and S6 elements only. The offset is given in total thicknesses. A thickness or an angle may be an equation string.",
            Arguments = "name: str, region: Selection or Region, layers: list[list], offset: float = 0, symmetric: bool = False",
            Returns = "Section",
            Example = "pmx.model.sections.add_composite_shell('Laminate', selection, [[0.25, 'Ply', 0], [0.25, 'Ply', 90]], symmetric=True)")]
        public SectionAPI add_composite_shell(object name, object region, object layers,
            object offset = null, object symmetric = null)
        {
            string sectionName = PythonValueConverter.ToText(name, "name", false);
            _service.ValidateNewName(sectionName, null);
            // There is no section-level material, since each layer names its own. ToLayers throws
            // on a bad row before any region is applied or anything is added.
            CompositeShellSection section = new CompositeShellSection(sectionName, null,
                RegionTypeEnum.Selection, ToLayers(layers), _service.GetIsTwoDimensional());
            ApplyOffset(section.Offset, offset);
            // Left at the constructor's value when the argument is not given.
            if (symmetric != null)
                section.Symmetric = PythonValueConverter.ToBool(symmetric, "symmetric");
            AddSection(section, region, "elements");
            return this[sectionName];
        }

        [PythonAPI("Adds a membrane section using command history. The region is a selection or a named region; the selection target is elements or parts. As the dialog does, a region that is not made of shell parts or shell elements is refused, on an add and on the section a replace ends with, and a 2D model takes the section on a selection only. The offset of the membrane mid surface from the selected geometry is given in membrane thicknesses. The thickness must be larger than 0.",
            Arguments = "name: str, material_name: str, region: Selection or Region, thickness: float = 1, offset: float = 0",
            Returns = "Section")]
        public SectionAPI add_membrane(object name, object material_name, object region, object thickness = null, object offset = null)
        {
            string sectionName = PythonValueConverter.ToText(name, "name", false);
            string materialName = PythonValueConverter.ToText(material_name, "material_name", false);
            _service.ValidateNewName(sectionName, null);
            MembraneSection section = new MembraneSection(sectionName,
                _service.GetStoredMaterialName(materialName), null,
                RegionTypeEnum.Selection, 1, _service.GetIsTwoDimensional());
            ApplyThickness(section, thickness);
            ApplyOffset(section.Offset, offset);
            AddSection(section, region, "elements");
            return this[sectionName];
        }

        [PythonAPI("Adds a point mass section using command history. The region is a selection or a named region; the selection target is nodes. As the dialog does, a 2D model takes the section on a selection only. The mass must be zero or larger.",
            Arguments = "name: str, region: Selection or Region, mass: float",
            Returns = "Section")]
        public SectionAPI add_point_mass(object name, object region, object mass)
        {
            string sectionName = PythonValueConverter.ToText(name, "name", false);
            _service.ValidateNewName(sectionName, null);
            // The mass starts at 0 and is then replaced by the checked value from ToMass.
            PointMassSection section = new PointMassSection(sectionName, null,
                RegionTypeEnum.Selection, 0, _service.GetIsTwoDimensional());
            PythonModelArgumentCheck.SetEquation(section.Mass, ToMass(mass, section.Mass), "mass");
            // Point masses sit on nodes, so the region is applied with the nodes target.
            AddSection(section, region, "nodes");
            return this[sectionName];
        }

        [PythonAPI("Adds a distributed mass section using command history. The region is a selection or a named region; the selection target is surfaces. The mass must be zero or larger.",
            Arguments = "name: str, region: Selection or Region, mass: float",
            Returns = "Section")]
        public SectionAPI add_distributed_mass(object name, object region, object mass)
        {
            string sectionName = PythonValueConverter.ToText(name, "name", false);
            _service.ValidateNewName(sectionName, null);
            DistributedMassSection section = new DistributedMassSection(sectionName, null,
                RegionTypeEnum.Selection, 0, _service.GetIsTwoDimensional());
            PythonModelArgumentCheck.SetEquation(section.Mass, ToMass(mass, section.Mass), "mass");
            // A distributed mass is applied to a region whose target is surfaces.
            AddSection(section, region, "surfaces");
            return this[sectionName];
        }

        [PythonAPI("Replaces a solid section, keeping every value that is not given." + KeptReferenceNote,
            Arguments = "old_name: str, name: str = None, material_name: str = None, region: Selection or Region = None, thickness: float = None",
            Returns = "Section")]
        public SectionAPI replace_solid(object old_name, object name = null,
            object material_name = null, object region = null, object thickness = null)
        {
            string oldName = PythonValueConverter.ToText(old_name, "old_name", false);
            string sectionName = PythonValueConverter.ToText(name, "name", true);
            string materialName = PythonValueConverter.ToText(material_name, "material_name", true);
            // Throws if the stored section is not exactly a SolidSection. The changes below are
            // made on the clone, and they reach the model only through _service.Replace at the end
            // of Replace.
            SolidSection section = Clone<SolidSection>(oldName, "solid");
            // A null thickness keeps the clone's thickness. A given thickness is still refused in
            // a 3D model.
            ApplySolidThickness(section, thickness);
            return Replace(oldName, sectionName, materialName, region, section, "elements");
        }

        [PythonAPI("Replaces a shell section, keeping every value that is not given." + KeptReferenceNote,
            Arguments = "old_name: str, name: str = None, material_name: str = None, region: Selection or Region = None, thickness: float = None, offset: float = None",
            Returns = "Section")]
        public SectionAPI replace_shell(object old_name, object name = null,
            object material_name = null, object region = null,
            object thickness = null, object offset = null)
        {
            string oldName = PythonValueConverter.ToText(old_name, "old_name", false);
            string sectionName = PythonValueConverter.ToText(name, "name", true);
            string materialName = PythonValueConverter.ToText(material_name, "material_name", true);
            ShellSection section = Clone<ShellSection>(oldName, "shell");
            ApplyThickness(section, thickness);
            // When offset is not given, the clone's own equation is set back unchanged. Otherwise
            // the new value is converted and set.
            PythonModelArgumentCheck.SetEquation(section.Offset, ToEquationOrKeep(offset, section.Offset, "offset"), "offset");
            return Replace(oldName, sectionName, materialName, region, section, "elements");
        }

        [PythonAPI("Replaces a composite shell section, keeping every value that is not given. layers replaces all layers at once." + KeptReferenceNote,
            Arguments = "old_name: str, name: str = None, region: Selection or Region = None, layers: list[list] = None, offset: float = None, symmetric: bool = None",
            Returns = "Section")]
        public SectionAPI replace_composite_shell(object old_name, object name = null,
            object region = null, object layers = null,
            object offset = null, object symmetric = null)
        {
            string oldName = PythonValueConverter.ToText(old_name, "old_name", false);
            string sectionName = PythonValueConverter.ToText(name, "name", true);
            CompositeShellSection section = Clone<CompositeShellSection>(oldName, "composite_shell");
            // A given list replaces every layer. Single layers cannot be edited here.
            if (layers != null)
                section.Layers = ToLayers(layers);
            PythonModelArgumentCheck.SetEquation(section.Offset, ToEquationOrKeep(offset, section.Offset, "offset"), "offset");
            if (symmetric != null)
                section.Symmetric = PythonValueConverter.ToBool(symmetric, "symmetric");
            // The material is null because a composite section keeps its materials per layer.
            // Replace then leaves the material alone.
            return Replace(oldName, sectionName, null, region, section, "elements");
        }

        [PythonAPI("Replaces a membrane section, keeping every value that is not given." + KeptReferenceNote,
            Arguments = "old_name: str, name: str = None, material_name: str = None, region: Selection or Region = None, thickness: float = None, offset: float = None",
            Returns = "Section")]
        public SectionAPI replace_membrane(object old_name, object name = null,
            object material_name = null, object region = null,
            object thickness = null, object offset = null)
        {
            string oldName = PythonValueConverter.ToText(old_name, "old_name", false);
            string sectionName = PythonValueConverter.ToText(name, "name", true);
            string materialName = PythonValueConverter.ToText(material_name, "material_name", true);
            MembraneSection section = Clone<MembraneSection>(oldName, "membrane");
            ApplyThickness(section, thickness);
            PythonModelArgumentCheck.SetEquation(section.Offset, ToEquationOrKeep(offset, section.Offset, "offset"), "offset");
            return Replace(oldName, sectionName, materialName, region, section, "elements");
        }

        [PythonAPI("Replaces a point mass section, keeping every value that is not given." + KeptReferenceNote,
            Arguments = "old_name: str, name: str = None, region: Selection or Region = None, mass: float = None",
            Returns = "Section")]
        public SectionAPI replace_point_mass(object old_name, object name = null,
            object region = null, object mass = null)
        {
            string oldName = PythonValueConverter.ToText(old_name, "old_name", false);
            string sectionName = PythonValueConverter.ToText(name, "name", true);
            PointMassSection section = Clone<PointMassSection>(oldName, "point_mass");
            // Without a mass the cloned mass stays as it was. With one, it passes the same
            // zero-or-larger check as add_point_mass.
            if (mass != null)
                PythonModelArgumentCheck.SetEquation(section.Mass, ToMass(mass, section.Mass), "mass");
            return Replace(oldName, sectionName, null, region, section, "nodes");
        }

        [PythonAPI("Replaces a distributed mass section, keeping every value that is not given." + KeptReferenceNote,
            Arguments = "old_name: str, name: str = None, region: Selection or Region = None, mass: float = None",
            Returns = "Section")]
        public SectionAPI replace_distributed_mass(object old_name, object name = null,
            object region = null, object mass = null)
        {
            string oldName = PythonValueConverter.ToText(old_name, "old_name", false);
            string sectionName = PythonValueConverter.ToText(name, "name", true);
            DistributedMassSection section = Clone<DistributedMassSection>(oldName, "distributed_mass");
            if (mass != null)
                PythonModelArgumentCheck.SetEquation(section.Mass, ToMass(mass, section.Mass), "mass");
            return Replace(oldName, sectionName, null, region, section, "surfaces");
        }

        /// <summary>
        /// This and the following overrides are the hooks through which ModelItemsAPI lists, finds,
        /// wraps, duplicates, removes and renames sections. Each one forwards straight to the
        /// service.
        /// </summary>
        protected override string[] GetItemNames()
        {
            return _service.GetNames();
        }

        protected override Section GetItem(string name)
        {
            return _service.GetSection(name);
        }

        protected override SectionAPI CreateItemAPI(string name)
        {
            // The wrapper gets the name and the service, not the section itself.
            return new SectionAPI(name, _service);
        }

        protected override void DuplicateItems(string[] names)
        {
            _service.Duplicate(names);
        }

        protected override void RemoveItems(string[] names)
        {
            _service.Remove(names);
        }

        protected override void RenameItem(Section item, string newName)
        {
            _service.Rename(item, newName);
        }

        public override string ToString()
        {
            // Gives, for example, Sections(count=2, names=...), with the list formatted by
            // StringListAPI.
            string[] names = GetItemNames();
            return "Sections(count=" + names.Length + ", names="
                + new StringListAPI(names).ToString() + ")";
        }

        private void AddSection(Section section, object region, string target)
        {
            // The region is set on the section object before it is handed to Add, so the section
            // is added with its region already in place.
            _service.ApplyRegion(section, region, target);
            _service.Add(section);
        }

        private TSection Clone<TSection>(string oldName, string itemType) where TSection : Section
        {
            // The exact type comparison refuses a section whose type only derives from TSection,
            // even though the cast below would succeed. The message names the add_ method that
            // fits the stored section, taken from SectionAPI.GetItemType.
            Section clone = _service.Clone(oldName);
            // An exact type check keeps a derived section type from slipping
            // through.
            if (clone.GetType() != typeof(TSection))
                throw new PythonAPIException("The section '" + oldName + "' is made by add_"
                    + SectionAPI.GetItemType(clone) + ", so replace_" + itemType + " cannot"
                    + " replace it. Remove it and add the new type instead.");
            return (TSection)clone;
        }

        private SectionAPI Replace(string oldName, string name, string materialName,
            object region, Section section, string target)
        {
            // A name that is not given falls back to the clone's own name. The old name goes to
            // ValidateNewName, where the add methods pass null.
            string sectionName = name == null ? section.Name : name;
            _service.ValidateNewName(sectionName, oldName);
            // A kept missing material reference is left unchanged.
            if (materialName != null && !_service.IsKeptMissingMaterial(section, materialName))
                section.MaterialName = _service.GetStoredMaterialName(materialName);
            // The replaced section takes the new name.
            section.Name = sectionName;
            // The same kept-reference rule holds for the region. A region that is not given leaves
            // the clone's region as it is.
            if (region != null && !_service.IsKeptMissingRegion(section, region))
                _service.ApplyRegion(section, region, target);
            // Only this call changes the model. Any exception raised before it leaves the stored
            // section untouched.
            _service.Replace(oldName, section);
            // The lookup uses the final name, which is the new one after a rename.
            return this[sectionName];
        }

        private static EquationString ToEquationOrKeep(object value, EquationContainer current, string argumentName)
        {
            // A null value returns the current equation, so setting it again keeps the stored
            // expression.
            return value == null ? current.Equation : PythonValueConverter.ToEquationString(value, argumentName);
        }

        private static void ApplyThickness(Section section, object thickness)
        {
            // A thickness that is not given keeps the section's current value.
            if (thickness == null)
                return;
            EquationString equation = PythonValueConverter.ToEquationString(thickness, "thickness");
            // The value check runs before the equation is set.
            if (!(PythonModelArgumentCheck.Evaluate(section.Thickness, equation, "thickness") > 0))
                throw new PythonAPIException("The argument 'thickness' must be larger than 0.");
            PythonModelArgumentCheck.SetEquation(section.Thickness, equation, "thickness");
        }

        // The solid thickness is 2D-only input.
        private static void ApplySolidThickness(SolidSection section, object thickness)
        {
            // A null thickness passes in any model, and ApplyThickness then returns at once. Any
            // given thickness on a 3D solid throws.
            if (thickness != null && !section.TwoD)
                throw new PythonAPIException("The argument 'thickness' applies to a solid section only in a 2D"
                    + " model; a 3D solid section has no thickness.");
            ApplyThickness(section, thickness);
        }

        private static EquationString ToMass(object mass, EquationContainer current)
        {
            // The expression is evaluated against the current mass container. For example, 0 is
            // accepted and -1 is refused.
            EquationString equation = PythonValueConverter.ToEquationString(mass, "mass");
            if (PythonModelArgumentCheck.Evaluate(current, equation, "mass") < 0)
                throw new PythonAPIException("The argument 'mass' must be zero or larger.");
            return equation;
        }

        private List<CompositeLayer> ToLayers(object layers)
        {
            // Both managed collections and Python objects are first reduced to plain arrays of
            // cells.
            List<object[]> rows = ToRows(layers, "layers");
            // An empty list is refused, so a composite section always gets at least one layer.
            if (rows.Count == 0)
                throw new PythonAPIException("The argument 'layers' must contain at least one layer.");
            List<CompositeLayer> result = new List<CompositeLayer>();
            for (int i = 0; i < rows.Count; i++)
            {
                // Messages name the offending row, for example layers[2].
                string argument = "layers[" + i + "]";
                // Each row must have exactly three cells, in the order thickness, material name,
                // angle.
                if (rows[i].Length != 3)
                    throw new PythonAPIException("The argument '" + argument + "' must be [thickness, material_name, angle_deg].");
                // The material cell must arrive as a managed string. Any other cell, such as a
                // number, is refused.
                string material = rows[i][1] as string;
                if (material == null)
                    throw new PythonAPIException("The material of '" + argument + "' must be a material name.");
                // The layer is built with a thickness and angle of 0. Both are then set from the
                // row's first and third cells, each converted to an equation string.
                CompositeLayer layer = new CompositeLayer(_service.GetStoredMaterialName(material, argument), 0, 0);
                PythonModelArgumentCheck.SetEquation(layer.Thickness,
                    PythonValueConverter.ToEquationString(rows[i][0], argument), argument);
                PythonModelArgumentCheck.SetEquation(layer.Angle,
                    PythonValueConverter.ToEquationString(rows[i][2], argument), argument);
                result.Add(layer);
            }
            return result;
        }

        private static List<object[]> ToRows(object value, string argumentName)
        {
            // A string is refused even though it is enumerable, because its characters would
            // otherwise be read as rows.
            if (value == null || value is string)
                throw new PythonAPIException("The argument '" + argumentName + "' must be a list of rows.");
            List<object[]> result = new List<object[]>();
            // A managed enumerable of enumerables is read directly. A Python
            // list cannot be enumerated as managed objects, so its rows are
            // indexed instead.
            PyObject pyValue = value as PyObject;
            if (pyValue == null)
            {
                // Any other managed enumerable is read row by row.
                if (!(value is System.Collections.IEnumerable rows))
                    throw new PythonAPIException("The argument '" + argumentName + "' must be a list of rows.");
                foreach (object row in rows)
                {
                    // Each row must itself be an enumerable that is not a string.
                    if (!(row is System.Collections.IEnumerable cells) || row is string)
                        throw new PythonAPIException("The argument '" + argumentName + "' must be a list of rows.");
                    List<object> values = new List<object>();
                    foreach (object cell in cells)
                        values.Add(cell);
                    result.Add(values.ToArray());
                }
                return result;
            }
            // All Python object calls below run while this thread holds the interpreter lock.
            using (Py.GIL())
            {
                if (pyValue.IsNone() || PyString.IsStringType(pyValue))
                    throw new PythonAPIException("The argument '" + argumentName + "' must be a list of rows.");
                // Calling Python's built-in list turns any iterable, such as a tuple, into a list
                // that supports Length and GetItem. This covers both the outer value and each row.
                using (PyObject builtins = Py.Import("builtins"))
                using (PyObject pyList = builtins.GetAttr("list"))
                using (PyObject rows = pyList.Invoke(pyValue))
                {
                    for (int i = 0; i < rows.Length(); i++)
                    {
                        // Each row and each cell is disposed as soon as it has been read.
                        using (PyObject row = rows.GetItem(i))
                        {
                            // None or a string as a row is refused, and the message names the
                            // row's index.
                            if (row.IsNone() || PyString.IsStringType(row))
                                throw new PythonAPIException("The argument '" + argumentName + "[" + i + "]' must be a list.");
                            using (PyObject cells = pyList.Invoke(row))
                            {
                                object[] values = new object[cells.Length()];
                                for (int j = 0; j < values.Length; j++)
                                {
                                    using (PyObject cell = cells.GetItem(j))
                                        values[j] = cell.IsNone() ? null : cell.AsManagedObject(typeof(object));
                                }
                                result.Add(values);
                            }
                        }
                    }
                }
            }
            return result;
        }

        private static void ApplyOffset(EquationContainer sectionOffset, object offset)
        {
            // An offset that is not given keeps the constructor's value. A given one is passed to
            // SetEquation as it arrived, while the replace methods convert it to an EquationString
            // first.
            if (offset == null)
                return;
            PythonModelArgumentCheck.SetEquation(sectionOffset, offset, "offset");
        }
    }
}
