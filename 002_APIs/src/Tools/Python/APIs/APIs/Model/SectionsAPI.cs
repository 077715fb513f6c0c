using System;
using System.Collections.Generic;
using System.Linq;
using CaeGlobals;
using CaeMesh;
using CaeModel;

namespace APIs.Python.Model
{
    /// <summary>
    /// This class provides an interface to a section that exists in the model.
    /// </summary>
    public class SectionAPI : BaseAPI
    {
        /// <summary>
        /// Gets a dictionary that contains the command type of all the sections and their type names in the same order as the
        /// add_* methods of the SectionsAPI class.
        /// </summary>
        private static readonly Dictionary<Type, string> ItemTypes = new Dictionary<Type, string>
        {
            {typeof(SolidSection), "solid"},
            {typeof(ShellSection), "shell"},
            {typeof(CompositeShellSection), "composite_shell"},
            {typeof(MembraneSection), "membrane"},
            {typeof(PointMassSection), "point_mass"},
            {typeof(DistributedMassSection), "distributed_mass"}
        };

        /// <summary>
        /// Only the name is kept, and every member resolves the section again, so a removed or
        /// renamed section raises "does not exist" on the next read instead of giving stale values.
        /// </summary>
        private readonly string _sectionName;    // The name of the section.
        private readonly SectionService _service;    // The service used to apply changes.

        /// <summary>
        /// Returns the name of the section.
        /// </summary>
        [PythonAPI("The section name.", Returns = "str")]
        public string name
        {
            get { return _service.ResolveSection(_sectionName).Name; }
        }

        /// <summary>
        /// Returns the type of the section, named after the add_* method that makes this type without the add_ prefix.
        /// </summary>
        [PythonAPI("The section type, named after the add_* method that makes it without the add_ prefix, for example solid or shell.", 
            Returns = "str")]
        public string item_type
        {
            get { return GetItemType(_service.ResolveSection(_sectionName)); }
        }

        /// <summary>
        /// Returns the name of the material used by the section.
        /// </summary>
        [PythonAPI("The name of the material used by the section.", Returns = "str")]
        public string material_name
        {
            get { return _service.ResolveSection(_sectionName).MaterialName; }
        }

        /// <summary>
        /// Returns the name of the region the section is applied to.
        /// </summary>
        [PythonAPI("The name of the region the section is applied to.", Returns = "str")]
        public string region_name
        {
            get { return _service.ResolveSection(_sectionName).RegionName; }
        }

        /// <summary>
        /// Returns the type of the region the section is applied to.
        /// </summary>
        [PythonAPI("The region type the section is applied to.", Returns = "str")]
        public string region_type
        {
            // The enum member name as text, for example PartName or Selection.
            get { return _service.ResolveSection(_sectionName).RegionType.ToString(); }
        }

        /// <summary>
        /// Returns the thickness of the section or None if the section has no thickness, for example a point mass.
        /// </summary>
        [PythonAPI("The thickness of a shell or membrane section, or of a solid section in a 2D model, or None for a " +
             "section whose replace_* method takes no thickness.",
             Returns = "float or None")]
        public object thickness
        {
            get { return GetThickness(_service.ResolveSection(_sectionName)); }
        }

        /// <summary>
        /// Returns the offset of a shell or membrane section or None for another section.
        /// </summary>
        [PythonAPI("The offset of a shell or membrane section, in thicknesses, or None for another section.", 
             Returns = "float or None")]
        public object offset
        {
            get { return GetOffset(_service.ResolveSection(_sectionName)); }
        }

        /// <summary>
        /// Returns the mass of a point or distributed mass section or None for another section.
        /// </summary>
        [PythonAPI("The mass of a point mass or distributed mass section, or None for another section.", 
            Returns = "float or None")]
        public object mass
        {
            get
            {
                MassSection massSection = _service.ResolveSection(_sectionName) as MassSection;
                // The cast to object lets the conditional mix null with a double; a section that
                // is not a mass section gives None.
                return massSection == null ? null : (object)massSection.Mass.Value;
            }
        }

        /// <summary>
        /// Returns the layers of a composite shell section or None for another section.
        /// </summary>
        [PythonAPI("The layers of a composite shell section as [thickness, material_name, angle_deg] rows from " +
             "layer 1 up, a value entered as an expression read back as that expression, or None for another section.", 
             Returns = "list[list] or None")]
        public object layers
        {
            get
            {
                CompositeShellSection compositeSection = _service.ResolveSection(_sectionName) as CompositeShellSection;
                if (compositeSection == null)
                {
                    return null;
                }
                // Rows follow the order of the Layers list.
                object[] layers = new object[compositeSection.Layers.Count];
                for (int i = 0; i < layers.Length; i++)
                {
                    CompositeLayer layer = compositeSection.Layers[i];
                    // The material name is returned as the layer stores it, with no check that the
                    // material exists.
                    layers[i] = PythonListConverter.ToPythonList(new object[] { ToValue(layer.Thickness), layer.MaterialName, ToValue(layer.Angle) });
                }
                return PythonListConverter.ToPythonList(layers);
            }
        }

        /// <summary>
        /// Returns True when a composite shell section is completed by its mirror image or None for another section.
        /// </summary>
        [PythonAPI("True when a composite shell section is completed by its mirror image, or None for another section.", 
            Returns = "bool or None")]
        public object symmetric
        {
            get
            {
                CompositeShellSection compositeSection = _service.ResolveSection(_sectionName) as CompositeShellSection;
                // The cast to object lets the conditional mix null with a bool.
                return compositeSection == null ? null : (object)compositeSection.Symmetric;
            }
        }

        /// <summary>
        /// Returns True when the section resolved during the last regeneration.
        /// </summary>
        [PythonAPI("True when the section resolved during the last regeneration.", Returns = "bool")]
        public bool valid
        {
            get { return _service.ResolveSection(_sectionName).Valid; }
        }

        /// <summary>
        /// Initializes a new instance of the SectionAPI class.
        /// </summary>
        /// <param name="sectionName">The name of the section.</param>
        /// <param name="service">The service used to apply changes.</param>
        internal SectionAPI(string sectionName, SectionService service)
        {
            _sectionName = sectionName;
            _service = service;
        }

        /// <summary>
        /// Gets the type of a section, named after the add_* method that makes this type without the add_ prefix.
        /// </summary>
        /// <param name="section">The section.</param>
        /// <returns>The type of the section.</returns>
        internal static string GetItemType(Section section)
        {
            // Looked up by exact runtime type, so a section whose class is not a key here throws
            // rather than matching a base class.
            string itemType;
            if (ItemTypes.TryGetValue(section.GetType(), out itemType))
            {
                return itemType;
            }
            throw new PythonAPIException("The section '" + section.Name + "' is a " + section.GetType().Name + ", which no add_* method " +
                "of the Python API makes.");
        }

        /// <summary>
        /// Converts an equation container to a Python value, returning the expression text of an expression and the
        /// number of a number.
        /// </summary>
        /// <param name="value">The equation container.</param>
        /// <returns>The expression text or the number.</returns>
        private static object ToValue(EquationContainer value)
        {
            // Gives either text or a double, so one layer row can mix an expression and a number.
            return value.IsEquation() ? (object)value.String : value.Value;
        }

        /// <summary>
        /// Gets the thickness of a section or None if it has none.
        /// </summary>
        /// <param name="section">The section.</param>
        /// <returns>The thickness or None.</returns>
        private static object GetThickness(Section section)
        {
            if (section is CompositeShellSection compositeSection)
            {
                // A composite section reports the sum from GetTotalThickness, not its own
                // Thickness value.
                return compositeSection.GetTotalThickness();
            }
            if (!HasThickness(section))
            {
                return null;
            }
            // Reached only for shell, membrane and 2D solid sections.
            return section.Thickness.Value;
        }

        /// <summary>
        /// Returns True when a section has a thickness.
        /// </summary>
        /// <param name="section">The section.</param>
        /// <returns>True when the section has a thickness.</returns>
        private static bool HasThickness(Section section)
        {
            // A solid section counts as having a thickness only when its TwoD flag is set.
            return section is ShellSection || section is MembraneSection || (section is SolidSection solidSection && solidSection.TwoD);
        }

        /// <summary>
        /// Gets the offset of a shell or membrane section or None if the section has none.
        /// </summary>
        /// <param name="section">The section.</param>
        /// <returns>The offset or None.</returns>
        private static object GetOffset(Section section)
        {
            if (section is ShellSection shellSection)
            {
                return shellSection.Offset.Value;
            }
            if (section is MembraneSection membraneSection)
            {
                return membraneSection.Offset.Value;
            }
            return null;
        }

        /// <summary>
        /// Returns the expressions the section was entered with for its thickness, its offset and its mass, leaving out every value
        /// that was entered as a number, because its property reads it back as that number.
        /// </summary>
        /// <returns>The expression of every value the section was entered with as an expression, keyed by the name of the value.</returns>
        [PythonAPI("Returns the expressions the section was entered with, without evaluating them, under thickness, " +
            "offset and mass. Only a value entered as an expression is returned, with its leading equals sign; a " +
            "value entered as a plain number is left out, and the property of the same name returns it as a number.",
            Returns = "dict[str, str]")]
        public Dictionary<string, string> get_equations()
        {
            Section section = _service.ResolveSection(_sectionName);
            Dictionary<string, string[]> valueArguments;
            // A composite section asks only for the offset; its thickness is the layer total, not
            // one entered value.
            if (section is CompositeShellSection)
            {
                valueArguments = ModelItemValueReader.Arguments("offset");
            }
            else if (section is ShellSection || section is MembraneSection)
            {
                valueArguments = ModelItemValueReader.Arguments("thickness", "offset");
            }
            else if (section is MassSection)
            {
                valueArguments = ModelItemValueReader.Arguments("mass");
            }
            else if (HasThickness(section))
            {
                valueArguments = ModelItemValueReader.Arguments("thickness");
            }
            else
            {
                // Every other section type asks for no value.
                valueArguments = ModelItemValueReader.Arguments();
            }
            return ModelItemValueReader.GetScalarEquations(section, valueArguments);
        }

        /// <summary>
        /// Gets the string representation of the section.
        /// </summary>
        /// <returns>A string describing the section.</returns>
        public override string ToString()
        {
            // Resolved once, so the name, type and material in the text come from the same
            // section.
            Section section = _service.ResolveSection(_sectionName);
            return "Section(name=" + StringListAPI.ToDisplayString(section.Name) + ", type=" + GetItemType(section) + 
                ", material=" + StringListAPI.ToDisplayString(section.MaterialName) + ")";
        }
    }

    /// <summary>
    /// Applies section changes to the current model.
    /// </summary>
    internal class SectionService
    {
        private readonly ModelResolver _modelResolver;
        private readonly SelectionService _selectionService;
        /// <summary>
        /// May be null; changes then throw in EnsureCommandsAvailable while reads still work.
        /// </summary>
        private readonly IPythonModelGateway _modelGateway;

        /// <summary>
        /// Initializes a new instance of the SectionService class.
        /// </summary>
        /// <param name="modelResolver">Resolves the model in the component at execution time.</param>
        /// <param name="selectionService">Resolves stored selections of the model tree.</param>
        /// <param name="modelGateway">The gateway to the model commands.</param>
        public SectionService(ModelResolver modelResolver, SelectionService selectionService, IPythonModelGateway modelGateway)
        {
            _modelResolver = modelResolver;
            _selectionService = selectionService;
            _modelGateway = modelGateway;
        }

        /// <summary>
        /// Gets the names of the sections in the model, in the order they are stored.
        /// </summary>
        /// <returns>The names of the sections.</returns>
        public string[] GetNames()
        {
            return _modelResolver.GetModel().Sections.Keys.ToArray();
        }

        /// <summary>
        /// Gets the section with the given name or null if it is not found.
        /// </summary>
        /// <param name="name">The name of the section.</param>
        /// <returns>The section or null if it is not found.</returns>
        public Section GetSection(string name)
        {
            if (name == null)
            {
                return null;
            }

            Section section;
            if (!_modelResolver.GetModel().Sections.TryGetValue(name, out section))
            {
                return null;
            }
            return section;
        }

        /// <summary>
        /// Gets the section with the given name and throws an exception if it does not exist.
        /// </summary>
        /// <param name="name">The name of the section.</param>
        /// <returns>The section.</returns>
        public Section ResolveSection(string name)
        {
            Section section = GetSection(name);
            if (section == null)
            {
                throw new PythonAPIException("The section '" + name + "' does not exist.");
            }
            return section;
        }

        /// <summary>
        /// Gets True if the model space is defined and is not 3D.
        /// </summary>
        /// <returns>True if the model space is two-dimensional.</returns>
        public bool GetIsTwoDimensional()
        {
            ModelSpaceEnum modelSpace = _modelResolver.GetModel().Properties.ModelSpace;
            // An undefined model space is neither 2D nor 3D, so it gives false here.
            return modelSpace != ModelSpaceEnum.ThreeD && modelSpace != ModelSpaceEnum.Undefined;
        }

        /// <summary>
        /// Validates that the given name is not already used by another section.
        /// </summary>
        /// <param name="name">The name of the section.</param>
        /// <param name="allowedExistingName">The name of an existing section that is ignored or null.</param>
        public void ValidateNewName(string name, string allowedExistingName)
        {
            // Unlike material names, no additional characters are passed here.
            PythonNameComparer.ValidateFormat(name, "name", allowedExistingName);
            if (allowedExistingName != null && PythonNameComparer.AreSame(name, allowedExistingName))
            {
                return;
            }
            foreach (string existingName in GetNames())
            {
                if (PythonNameComparer.AreSame(name, existingName))
                {
                    throw new PythonAPIException("The section '" + name + "' already exists.");
                }
            }
        }

        /// <summary>
        /// Returns the stored name of the material with the given name, throwing an exception if it does not exist.
        /// </summary>
        /// <param name="materialName">The name of the material given in a call or the name of a material already
        /// referenced by a section.</param>
        /// <returns>The stored name of the material.</returns>
        public string GetStoredMaterialName(string materialName)
        {
            return GetStoredMaterialName(materialName, "material_name");
        }

        /// <summary>
        /// Returns the stored name of the material with the given name, throwing an exception that names the given
        /// argument if it does not exist.
        /// </summary>
        /// <param name="materialName">The name of the material.</param>
        /// <param name="argumentName">The name of the argument of the call for the error message.</param>
        /// <returns>The stored name of the material.</returns>
        public string GetStoredMaterialName(string materialName, string argumentName)
        {
            // A whitespace-only name is refused like an empty one, before any lookup.
            if (materialName == null || materialName.Trim().Length == 0)
            {
                throw new PythonAPIException("The argument '" + argumentName + "' must not name an empty material.");
            }
            Material material;
            if (!_modelResolver.GetModel().Materials.TryGetValue(materialName, out material))
            {
                throw new PythonAPIException("The material '" + materialName + "' given in '" + argumentName + "' does not exist.");
            }
            // Returns the name the material itself carries, so the section stores that name and
            // not the text of the call.
            return material.Name;
        }

        /// <summary>
        /// Returns True if the given material name is the material the section is already set to and that material
        /// does not exist.
        /// </summary>
        /// <param name="section">The section.</param>
        /// <param name="materialName">The material name given in the call.</param>
        /// <returns>True if the call keeps the missing material the section already points to.</returns>
        public bool IsKeptMissingMaterial(Section section, string materialName)
        {
            // True only when both hold: the name matches the section's current material, and that
            // material is no longer in the model.
            return PythonNameComparer.AreSame(materialName, section.MaterialName) && !_modelResolver.GetModel().Materials.ContainsKey(section.MaterialName);
        }

        /// <summary>
        /// Returns True if the given region is the missing region the section is already set to.
        /// </summary>
        /// <param name="section">The section.</param>
        /// <param name="region">The region given in the call.</param>
        /// <returns>True if the call keeps the missing region the section already points to.</returns>
        public bool IsKeptMissingRegion(Section section, object region)
        {
            // Only a RegionAPI can match; a name, a list or a dictionary is never treated as the
            // kept region.
            RegionAPI regionAPI = region as RegionAPI;
            return regionAPI != null && regionAPI.RegionType == section.RegionType && 
                PythonNameComparer.AreSame(regionAPI.name, section.RegionName) && IsMissingRegion(section);
        }

        /// <summary>
        /// Applies the given region to the given section.
        /// </summary>
        /// <param name="section">The section.</param>
        /// <param name="region">The RegionAPI, a BaseAPI, a name, a sequence of names or a selection dictionary.</param>
        /// <param name="target">The target the region is resolved for.</param>
        public void ApplyRegion(Section section, object region, string target)
        {
            // The target elements accepts parts too.
            string[] purposes = target == "elements" ? new[] { "elements", "parts" } : new[] { target };
            RegionApplier.Apply(section, region, "region", purposes, _selectionService, _modelResolver);
        }

        /// <summary>
        /// Adds the given section to the model.
        /// </summary>
        /// <param name="section">The section.</param>
        public void Add(Section section)
        {
            // Compatibility is checked before the gateway, so a bad region is reported even where
            // changes are not available.
            EnsureCompatibleRegion(section);
            EnsureCommandsAvailable();
            _modelGateway.AddSection(section);
        }

        /// <summary>
        /// Replaces the section with the given name with the given section keeping its name.
        /// </summary>
        /// <param name="oldName">The name of the section to replace.</param>
        /// <param name="section">The section with the new values and the same name and type.</param>
        public void Replace(string oldName, Section section)
        {
            Section oldSection = ResolveSection(oldName);
            // The gateway gets the name the stored section carries.
            string storedName = oldSection.Name;
            // A section that keeps the missing region it already points to is not checked for compatibility.
            if (!(section.RegionType == oldSection.RegionType && section.RegionName == oldSection.RegionName && IsMissingRegion(section)))
            {
                EnsureCompatibleRegion(section);
            }
            EnsureCommandsAvailable();
            _modelGateway.ReplaceSection(storedName, section);
        }

        /// <summary>
        /// Returns a copy of the section with the given name.
        /// </summary>
        /// <remarks>
        /// A copy that holds creation data is given the geometry region type.
        /// </remarks>
        /// <param name="name">The name of the section to copy.</param>
        /// <returns>The copy of the section.</returns>
        public Section Clone(string name)
        {
            Section section = ResolveSection(name).DeepClone();
            if (section.CreationData != null)
            {
                section.RegionType = RegionTypeEnum.Selection;
            }
            return section;
        }

        /// <summary>
        /// Duplicates the sections with the given names.
        /// </summary>
        /// <param name="names">The names of the sections to duplicate.</param>
        public void Duplicate(string[] names)
        {
            EnsureCommandsAvailable();
            _modelGateway.DuplicateSections(names);
        }

        /// <summary>
        /// Removes the sections with the given names.
        /// </summary>
        /// <param name="names">The names of the sections to remove.</param>
        public void Remove(string[] names)
        {
            EnsureCommandsAvailable();
            _modelGateway.RemoveSections(names);
        }

        /// <summary>
        /// Renames the given section.
        /// </summary>
        /// <param name="item">The section to rename.</param>
        /// <param name="newName">The new name of the section.</param>
        public void Rename(NamedClass item, string newName)
        {
            ValidateNewName(newName, item.Name);
            EnsureCommandsAvailable();
            _modelGateway.RenameModelItem(item, newName, null);
        }

        /// <summary>
        /// Throws an exception if the type of the given section and the region it is applied to are not compatible.
        /// </summary>
        /// <param name="section">The section.</param>
        private void EnsureCompatibleRegion(Section section)
        {
            // The composite element-type test runs only when the region itself is compatible; a
            // null error text means the elements can take the section.
            if (IsRegionCompatible(section))
            {
                if (section is CompositeShellSection)
                {
                    string typeError = _modelResolver.GetModel().GetCompositeShellElementTypeError(GetElementIds(section));
                    if (typeError != null)
                    {
                        throw new PythonAPIException(typeError + " The 'region' cannot take the section.");
                    }
                }
                return;
            }

            bool isTwoD = GetIsTwoDimensional();
            string reason;
            // Tested first because IsRegionCompatible is false for an undefined model space
            // whatever the region, so this reason takes precedence over the type-based ones.
            if (_modelResolver.GetModel().Properties.ModelSpace == ModelSpaceEnum.Undefined)
            {
                reason = "The model space is undefined; set pmx.model.properties.model_space first.";
            }
            else if (section is SolidSection && isTwoD)
            {
                reason = "Give in 'region' the parts of the 2D mesh or their elements.";
            }
            else if (section is SolidSection)
            {
                reason = "Give in 'region' solid parts or solid elements.";
            }
            else if (section is ShellSection || section is MembraneSection)
            {
                reason = isTwoD ? "In a 2D model the dialog takes this section on a selection only, so give a selection in 'region'." : "Give in 'region' shell parts or shell elements.";
            }
            else
            {
                // Reached by every section type other than solid, shell and membrane.
                reason = "In a 2D model the dialog takes this section on a selection only, so give a selection in 'region'.";
            }

            throw new PythonAPIException("The section type and the section region are not compatible. " + reason);
        }

        /// <summary>
        /// Returns True if the type of the given section and the region it is applied to are compatible.
        /// </summary>
        /// <param name="section">The section.</param>
        /// <returns>True if the section and the region are compatible.</returns>
        private bool IsRegionCompatible(Section section)
        {
            FeModel model = _modelResolver.GetModel();
            FeMesh mesh = model.Mesh;
            ModelSpaceEnum modelSpace = model.Properties.ModelSpace;
            bool isSolid = section is SolidSection;
            bool isShell = section is ShellSection || section is MembraneSection;
            // Without a mesh, no region is compatible.
            if (mesh == null)
            {
                return false;
            }
            else if (modelSpace == ModelSpaceEnum.ThreeD)
            {
                if (section.RegionType == RegionTypeEnum.PartName)
                {
                    if (!mesh.Parts.TryGetValue(section.RegionName, out BasePart part))
                    {
                        return false;
                    }
                    // In 3D, a solid section needs a solid part and a shell or membrane section
                    // needs a shell part; any other section type is refused on a part name.
                    return (isSolid && part.PartType == PartType.Solid) || (isShell && part.PartType == PartType.Shell);
                }
                else if (section.RegionType == RegionTypeEnum.ElementSetName)
                {
                    if (!mesh.ElementSets.TryGetValue(section.RegionName, out FeElementSet elementSet))
                    {
                        return false;
                    }
                    // An empty element set passes because no element breaks the rule; a label not
                    // found in the mesh fails.
                    return (isSolid && AreAllElementsOfType<FeElement3D>(mesh, elementSet.Labels)) 
                        || (isShell && AreAllElementsOfType<FeElement2D>(mesh, elementSet.Labels));
                }
                else if (section.RegionType == RegionTypeEnum.Selection)
                {
                    // A selection without creation ids yields no parts and is accepted; section
                    // types other than solid, shell and membrane pass for any part.
                    foreach (BasePart part in GetSelectedParts(mesh, section))
                    {
                        if (isSolid && part.PartType != PartType.Solid)
                        {
                            return false;
                        }
                        if (isShell && part.PartType != PartType.Shell)
                        {
                            return false;
                        }
                    }
                    return true;
                }
                else
                {
                    // Node set, surface and reference point names are accepted for every section
                    // type.
                    return section.RegionType == RegionTypeEnum.NodeSetName || section.RegionType == RegionTypeEnum.SurfaceName 
                        || section.RegionType == RegionTypeEnum.ReferencePointName;
                }
            }
            else if (model.Properties.ModelSpace.IsTwoD())
            {
                if (section.RegionType == RegionTypeEnum.PartName)
                {
                    if (!mesh.Parts.TryGetValue(section.RegionName, out BasePart part))
                    {
                        return false;
                    }
                    // In 2D, a solid section needs a part of type Shell, and a shell or membrane
                    // section is never accepted on a part name.
                    return isSolid && part.PartType == PartType.Shell;
                }
                else if (section.RegionType == RegionTypeEnum.ElementSetName)
                {
                    if (!mesh.ElementSets.TryGetValue(section.RegionName, out FeElementSet elementSet))
                    {
                        return false;
                    }
                    // Only a solid section is accepted, and only on 2D elements.
                    return isSolid && AreAllElementsOfType<FeElement2D>(mesh, elementSet.Labels);
                }
                else if (section.RegionType == RegionTypeEnum.Selection)
                {
                    // Only solid sections are tested here; other types pass any selection.
                    foreach (BasePart part in GetSelectedParts(mesh, section))
                    {
                        if (isSolid && part.PartType != PartType.Shell)
                        {
                            return false;
                        }
                    }
                    return true;
                }
                else
                {
                    // Of the named regions, only a surface is accepted in 2D.
                    return section.RegionType == RegionTypeEnum.SurfaceName;
                }
            }
            // Reached when the model space is neither 3D nor 2D, including undefined.
            return false;
        }

        /// <summary>
        /// Returns True if the region the section points to does not exist in the model.
        /// </summary>
        /// <remarks>
        /// A geometry region is never missing.
        /// </remarks>
        /// <param name="section">The section.</param>
        /// <returns>True if the region the section points to is missing.</returns>
        private bool IsMissingRegion(Section section)
        {
            // A selection, or a section with no region name, never counts as missing.
            if (section.RegionType == RegionTypeEnum.Selection || section.RegionName == null)
            {
                return false;
            }
            FeMesh mesh = _modelResolver.GetModel().Mesh;
            if (mesh == null)
            {
                // Without a mesh, every named region counts as missing.
                return true;
            }
            switch (section.RegionType)
            {
                case RegionTypeEnum.PartName:
                    return !mesh.Parts.ContainsKey(section.RegionName);
                case RegionTypeEnum.ElementSetName:
                    return !mesh.ElementSets.ContainsKey(section.RegionName);
                case RegionTypeEnum.NodeSetName:
                    return !mesh.NodeSets.ContainsKey(section.RegionName);
                case RegionTypeEnum.SurfaceName:
                    return !mesh.Surfaces.ContainsKey(section.RegionName);
                case RegionTypeEnum.ReferencePointName:
                    return !mesh.ReferencePoints.ContainsKey(section.RegionName);
                default:
                    // Region types not listed never count as missing.
                    return false;
            }
        }

        /// <summary>
        /// Gets the element ids of a section.
        /// </summary>
        /// <param name="section">The section.</param>
        /// <returns>Element ids of the section.</returns>
        private int[] GetElementIds(Section section)
        {
            FeModel model = _modelResolver.GetModel();
            if (section.RegionType == RegionTypeEnum.Selection)
            {
                // A part selection applies the section to all elements of the selected parts.
                if (section.CreationData != null && section.CreationData.SelectItem == vtkSelectItem.Part)
                {
                    List<int> elementIds = new List<int>();
                    foreach (BasePart part in GetSelectedParts(model.Mesh, section))
                    {
                        elementIds.AddRange(part.Labels);
                    }
                    return elementIds.ToArray();
                }
                // Any other selection holds element ids directly; no creation ids gives an empty
                // array.
                return section.CreationIds ?? new int[0];
            }
            // Named regions are resolved by the model.
            return model.GetElementIdsOfRegion(section);
        }

        /// <summary>
        /// Gets the parts the geometry of a section was selected with.
        /// </summary>
        /// <param name="mesh">The mesh of the model.</param>
        /// <param name="section">The section.</param>
        /// <returns>The parts of the section.</returns>
        private static HashSet<BasePart> GetSelectedParts(FeMesh mesh, Section section)
        {
            HashSet<BasePart> parts = new HashSet<BasePart>();
            if (section.CreationIds == null)
            {
                return parts;
            }
            // A part selection turns geometry ids into parts; otherwise the ids are element
            // labels, used only for solid, shell and membrane sections.
            bool selectPart = section.CreationData != null && section.CreationData.SelectItem == vtkSelectItem.Part;
            bool forSolidOrShell = section is SolidSection || section is ShellSection || section is MembraneSection;
            foreach (int itemId in section.CreationIds)
            {
                BasePart part = null;
                if (selectPart)
                {
                    part = mesh.GetPartFromId(FeMesh.GetItemTypePartIdsFromGeometryId(itemId)[2]);
                }
                else if (forSolidOrShell && mesh.Elements.TryGetValue(itemId, out FeElement element))
                {
                    part = mesh.GetPartFromId(element.PartId);
                }
                // Ids that resolve to no part are skipped, and the set keeps each part once
                // however many ids point into it.
                if (part != null)
                {
                    parts.Add(part);
                }
            }
            return parts;
        }

        /// <summary>
        /// Returns True if all elements with the given element ids are of the given type.
        /// </summary>
        /// <typeparam name="TElement">The element type.</typeparam>
        /// <param name="mesh">The mesh.</param>
        /// <param name="elementIds">The element ids.</param>
        /// <returns>True if all elements are of the given type.</returns>
        private static bool AreAllElementsOfType<TElement>(FeMesh mesh, int[] elementIds) where TElement : FeElement
        {
            foreach (int elementId in elementIds)
            {
                // A label missing from the mesh fails the test just as a wrong element type does.
                if (!mesh.Elements.TryGetValue(elementId, out FeElement element) || !(element is TElement))
                {
                    return false;
                }
            }
            // Also true for an empty id list.
            return true;
        }

        /// <summary>
        /// Ensures that model changes are available.
        /// </summary>
        private void EnsureCommandsAvailable()
        {
            if (_modelGateway == null)
            {
                throw new PythonAPIException("Model changes are not available in this Python API context.");
            }
        }
    }
}
