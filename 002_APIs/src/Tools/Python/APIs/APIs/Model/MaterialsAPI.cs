using System;
using System.Collections.Generic;
using System.Linq;
using CaeGlobals;
using CaeModel;

namespace APIs.Python.Model
{
    /// <summary>
    /// Applies material changes to the current model.
    /// </summary>
    internal class MaterialService
    {
        /// <summary>
        /// The additional characters that are allowed in a model item name.
        /// </summary>
        private static readonly HashSet<char> _additionalNameCharacters = new HashSet<char> { '@' };

        private readonly ModelResolver _modelResolver;
        /// <summary>
        /// May be null; every change method then throws in EnsureCommandsAvailable, while the read
        /// methods still work.
        /// </summary>
        private readonly IPythonModelGateway _modelGateway;

        /// <summary>
        /// Initializes a new instance of the MaterialService class.
        /// </summary>
        /// <param name="modelResolver">Resolves the model in the component at execution time.</param>
        /// <param name="modelGateway">The gateway to the model commands.</param>
        public MaterialService(ModelResolver modelResolver, IPythonModelGateway modelGateway)
        {
            _modelResolver = modelResolver;
            _modelGateway = modelGateway;
        }

        /// <summary>
        /// Gets the names of the materials in the model, in the order they are stored.
        /// </summary>
        /// <returns>The names of the materials.</returns>
        public string[] GetNames()
        {
            // The model is resolved on every call, so the names reflect the model at the time of
            // the call.
            return _modelResolver.GetModel().Materials.Keys.ToArray();
        }

        /// <summary>
        /// Gets the material with the given name or null if it is not found.
        /// </summary>
        /// <param name="name">The name of the material.</param>
        /// <returns>The material or null if it is not found.</returns>
        public Material GetMaterial(string name)
        {
            // A null name counts as not found, so the dictionary is never asked for a null key.
            if (name == null)
            {
                return null;
            }

            Material material;
            if (!_modelResolver.GetModel().Materials.TryGetValue(name, out material))
            {
                return null;
            }
            return material;
        }

        /// <summary>
        /// Gets the material with the given name and throws an exception if it does not exist.
        /// </summary>
        /// <param name="name">The name of the material.</param>
        /// <returns>The material.</returns>
        public Material ResolveMaterial(string name)
        {
            Material material = GetMaterial(name);
            if (material == null)
            {
                // The name goes into the message as given; a null name shows as empty quotes.
                throw new PythonAPIException("The material '" + name + "' does not exist.");
            }
            return material;
        }

        /// <summary>
        /// Adds the material with the given properties to the model.
        /// </summary>
        /// <param name="name">The name of the material.</param>
        /// <param name="properties">The material properties, a MaterialProperty or a list of them.</param>
        /// <param name="description">The description of the material.</param>
        /// <param name="temperatureDependent">True if the material is temperature dependent.</param>
        public void Add(string name, object properties, string description, object temperatureDependent)
        {
            // The name is checked before the properties are built, so a bad or taken name is
            // reported first.
            ValidateName(name, allowedExistingName: null);
            Material material = Build(name, properties, description, temperatureDependent);

            // Checked only after the material is built, so argument errors surface even in a
            // context without model changes.
            EnsureCommandsAvailable();
            _modelGateway.AddMaterial(material);
        }

        /// <summary>
        /// Replaces the material with the given name with a new definition keeping the parts the call does not give.
        /// </summary>
        /// <param name="oldName">The name of the material to replace.</param>
        /// <param name="name">The new name of the material or null to keep the name.</param>
        /// <param name="properties">The new material properties or null to keep the existing properties.</param>
        /// <param name="description">The new description or null to keep the existing description.</param>
        /// <param name="temperatureDependent">The new value or null to keep the existing value.</param>
        /// <returns>The material with the new definition.</returns>
        public Material Replace(string oldName, string name, object properties, string description, object temperatureDependent)
        {
            // Works on a deep copy, so the stored material is not touched when a later check
            // throws; the gateway receives the copy.
            Material material = ResolveMaterial(oldName).DeepClone();
            // The gateway addresses the old material by this name even when the call renames the
            // copy.
            string storedName = material.Name;
            if (name != null)
            {
                // Passing the stored name lets a call keep the material's own name without it
                // counting as a duplicate.
                ValidateName(name, allowedExistingName: storedName);
                material.Name = name;
            }
            if (properties != null)
            {
                ApplyProperties(material, properties);
            }
            if (description != null)
            {
                material.Description = description;
            }
            if (temperatureDependent != null)
            {
                material.TemperatureDependent = PythonValueConverter.ToBool(temperatureDependent, "temperature_dependent");
            }
            // A call that changes only the name or the description skips the row check, so the
            // existing rows are kept as they are.
            if (properties != null || temperatureDependent != null)
            {
                CheckRowsAreUsed(material);
            }

            EnsureCommandsAvailable();
            _modelGateway.ReplaceMaterial(storedName, material);
            // The copy carries the new or the kept name, which MaterialsAPI.replace uses to look
            // up the result.
            return material;
        }

        /// <summary>
        /// Duplicates the materials with the given names.
        /// </summary>
        /// <param name="names">The names of the materials to duplicate.</param>
        public void Duplicate(string[] names)
        {
            EnsureCommandsAvailable();
            _modelGateway.DuplicateMaterials(names);
        }

        /// <summary>
        /// Removes the materials with the given names.
        /// </summary>
        /// <param name="names">The names of the materials to remove.</param>
        public void Remove(string[] names)
        {
            EnsureCommandsAvailable();
            _modelGateway.RemoveMaterials(names);
        }

        /// <summary>
        /// Activates or deactivates the given materials.
        /// </summary>
        /// <param name="items">The materials to activate or deactivate.</param>
        /// <param name="active">True to activate the materials.</param>
        public void SetActive(NamedClass[] items, bool active)
        {
            EnsureCommandsAvailable();
            // The third argument has one entry per item, every entry null.
            _modelGateway.ActivateDeactivateItems(items, active, new string[items.Length]);
        }

        /// <summary>
        /// Renames the given material.
        /// </summary>
        /// <param name="item">The material to rename.</param>
        /// <param name="newName">The new name of the material.</param>
        public void Rename(NamedClass item, string newName)
        {
            // The current name is allowed, so renaming a material to its own name passes the
            // duplicate check.
            ValidateName(newName, allowedExistingName: item.Name);
            EnsureCommandsAvailable();
            _modelGateway.RenameModelItem(item, newName, null);
        }

        /// <summary>
        /// Creates a material with the given name, properties, description and temperature dependency.
        /// </summary>
        /// <param name="name">The name of the material.</param>
        /// <param name="properties">The material properties, a MaterialProperty or a list of them.</param>
        /// <param name="description">The description of the material.</param>
        /// <param name="temperatureDependent">True if the material is temperature dependent.</param>
        /// <returns>The material.</returns>
        private Material Build(string name, object properties, string description, object temperatureDependent)
        {
            Material material = new Material(name);
            ApplyProperties(material, properties);
            if (description != null)
            {
                material.Description = description;
            }
            if (temperatureDependent != null)
            {
                material.TemperatureDependent = PythonValueConverter.ToBool(temperatureDependent, "temperature_dependent");
            }
            // Runs after the temperature flag is set, because the check depends on it.
            CheckRowsAreUsed(material);
            return material;
        }

        /// <summary>
        /// Replaces the properties of a material with the given properties.
        /// </summary>
        /// <param name="material">The material to change.</param>
        /// <param name="properties">The material properties, a MaterialProperty or a list of them.</param>
        private void ApplyProperties(Material material, object properties)
        {
            // The material takes copies of the properties and not the objects the user still holds.
            List<MaterialPropertyAPI> applied = PythonObjectListConverter.ToList<MaterialPropertyAPI>(
                properties, 
                "properties", 
                "a material property created by pmx.create or read from a material, or a list of them");
            // Checked before the properties are cleared, so an empty list never leaves the
            // material without properties.
            if (applied.Count == 0)
            {
                throw new PythonAPIException("The argument 'properties' must contain at least one material property.");
            }

            // The given list replaces every existing property; none of the previous ones is kept.
            material.Properties.Clear();
            // Exact runtime types are compared, so two properties of one class are refused, while
            // different classes pass this test even when related.
            HashSet<Type> propertyTypes = new HashSet<Type>();
            // Holds the first density-defining property, to name it in the error when a second one
            // arrives.
            MaterialProperty density = null;
            foreach (MaterialPropertyAPI property in applied)
            {
                MaterialProperty propertyCopy = property.GetPropertyCopy();
                Type propertyType = propertyCopy.GetType();
                if (!propertyTypes.Add(propertyType))
                {
                    throw new PythonAPIException(
                        "The argument 'properties' contains the " + MaterialPropertyAPI.GetPropertyType(propertyCopy) + " " +
                        "property more than once; a material holds one property of each type.");
                }
                if (propertyCopy is Density || propertyCopy is ElasticWithDensity)
                {
                    // Both define the density, and a material holds one density.
                    if (density != null)
                    {
                        throw new PythonAPIException(
                            "The argument 'properties' contains the " + MaterialPropertyAPI.GetPropertyType(density) + " " +
                            "and the " + MaterialPropertyAPI.GetPropertyType(propertyCopy) + " property, which both " +
                            "define the density; a material holds one density.");
                    }
                    density = propertyCopy;
                }
                PythonModelArgumentCheck.Apply(() => material.AddProperty(propertyCopy), "properties");
            }
        }

        /// <summary>
        /// Checks that a material which is not temperature dependent writes only row values.
        /// </summary>
        /// <remarks>
        /// Plastic is exempt: its rows define a curve, so only their temperatures are checked.
        /// </remarks>
        /// <param name="material">The material to check.</param>
        private static void CheckRowsAreUsed(Material material)
        {
            // A temperature-dependent material writes every row with its temperature, so there is
            // nothing to refuse.
            if (material.TemperatureDependent)
            {
                return;
            }
            foreach (MaterialProperty property in material.Properties)
            {
                string propertyType = MaterialPropertyAPI.GetPropertyType(property);
                if (property is Plastic plastic)
                {
                    // Plastic may hold any number of rows, but each row's temperature must still
                    // be 0; rows [[250, 0, 0], [300, 0.1, 0]] pass, while [[250, 0, 20]] is
                    // refused.
                    foreach (EquationContainer[] row in plastic.StressStrainTemp)
                    {
                        CheckTemperatureIsZero(row, propertyType);
                    }
                    continue;
                }
                // Property types without a table here are not checked.
                EquationContainer[][] table = GetSingleValuedTable(property);
                if (table == null)
                {
                    continue;
                }
                // For example, an elastic table with rows at 20 and 100 has length 2 and is
                // refused; a single row passes if its temperature is 0.
                if (table.Length > 1)
                {
                    throw new PythonAPIException(
                        "The " + propertyType + " property has " + table.Length + " rows, but a material that is not " +
                        "temperature dependent uses only the first one. Give temperature_dependent=True, or a single row.");
                }
                CheckTemperatureIsZero(table[0], propertyType);
            }
        }

        /// <summary>
        /// Checks that the temperature of a row is 0, which is all that a material that is not temperature dependent
        /// writes out.
        /// </summary>
        /// <param name="row">The row of the property, its columns with the temperature last.</param>
        /// <param name="propertyType">The name of the property type used in the error message.</param>
        private static void CheckTemperatureIsZero(EquationContainer[] row, string propertyType)
        {
            // The temperature is the last column; an empty row counts as temperature 0 and passes.
            double temperature = row.Length == 0 ? 0 : row[row.Length - 1].Value;
            // Compared exactly, so any non-zero value, however small, is refused.
            if (temperature != 0)
            {
                throw new PythonAPIException(
                    "The " + propertyType + " property has the temperature " + temperature.ToString(
                        System.Globalization.CultureInfo.InvariantCulture) + ", but a material that is not " +
                    "temperature dependent writes no temperature. Give temperature_dependent=True, or a temperature " +
                    "of 0.");
            }
        }

        /// <summary>
        /// Gets the table of a material property whose rows have as many columns as the dialog entry fields.
        /// </summary>
        /// <param name="property">The material property.</param>
        /// <returns>The table of the property or null if it has none.</returns>
        private static EquationContainer[][] GetSingleValuedTable(MaterialProperty property)
        {
            // Each case returns the table whose row count and last column are checked; a type not
            // tested here returns null and is skipped.
            if (property is Density density)
            {
                return density.DensityTemp;
            }
            if (property is Elastic elastic)
            {
                return elastic.YoungsPoissonsTemp;
            }
            if (property is ElasticEngineeringConstants engineeringConstants)
            {
                return engineeringConstants.EngineeringConstantsTemp;
            }
            if (property is ElasticLamina lamina)
            {
                return lamina.LaminaConstantsTemp;
            }
            if (property is SpecificHeat specificHeat)
            {
                return specificHeat.SpecificHeatTemp;
            }
            if (property is ThermalConductivity conductivity)
            {
                return conductivity.ThermalConductivityTemp;
            }
            if (property is ThermalExpansion expansion)
            {
                return expansion.ThermalExpansionTemp;
            }
            return null;
        }

        /// <summary>
        /// Validates the given name.
        /// </summary>
        /// <param name="name">The name of the item.</param>
        /// <param name="allowedExistingName">The name of an existing item that is ignored or null. This is used when the name does not change.</param>
        private void ValidateName(string name, string allowedExistingName)
        {
            // The format check runs before the early return, so even a name equal to the allowed
            // one must have a valid format.
            PythonNameComparer.ValidateFormat(name, "name", allowedExistingName, _additionalNameCharacters);
            // PythonNameComparer decides sameness here and in the loop below, not string equality.
            if (allowedExistingName != null && PythonNameComparer.AreSame(name, allowedExistingName))
            {
                return;
            }
            // Scans every name instead of a key lookup, so names the comparer treats as the same
            // collide even where they differ as dictionary keys.
            foreach (string existingName in GetNames())
            {
                if (PythonNameComparer.AreSame(name, existingName))
                {
                    throw new PythonAPIException("The material '" + name + "' already exists.");
                }
            }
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

    /// <summary>
    /// This class provides an interface to the materials in the model.
    /// </summary>
    public class MaterialsAPI : ModelItemsAPI<Material, MaterialAPI>
    {
        private readonly MaterialService _service;

        /// <summary>
        /// Initializes a new instance of the MaterialsAPI class.
        /// </summary>
        /// <param name="service">The service used to apply changes.</param>
        internal MaterialsAPI(MaterialService service)
            : base("material")
        {
            _service = service;
        }

        /// <summary>
        /// Adds a material to the model with the given properties.
        /// </summary>
        /// <param name="name">The name of the material.</param>
        /// <param name="properties">The material properties, a MaterialProperty or a list of them.</param>
        /// <param name="description">The description of the material.</param>
        /// <param name="temperature_dependent">True if the material is temperature dependent.</param>
        /// <returns>The material.</returns>
        [PythonAPI(
            "Adds a material using command history. The properties are created by pmx.create. Set " +
            "temperature_dependent to write the temperature column and every property row. A material that is not " +
            "temperature dependent writes only the first row of every property but plastic and no temperature, so a " +
            "property other than plastic with more than one row or a non-zero temperature is refused, naming " +
            "temperature_dependent. A second elastic property is refused, and so is a density together with " +
            "elastic_with_density, which holds the density.",
            Arguments = "name: str, properties: MaterialProperty or list[MaterialProperty], " +
                "description: str = None, temperature_dependent: bool = False",
            Returns = "Material",
            Example = "pmx.model.materials.add('Steel', [pmx.create.elastic(210000, 0.3)])")]
        public new MaterialAPI add(object name, object properties, object description = null, object temperature_dependent = null)
        {
            string itemName = PythonValueConverter.ToText(name, "name");
            string itemDescription = PythonValueConverter.ToText(description, "description", allowNone: true);
            // The temperature dependency is converted in the service only when given, so None means false.
            _service.Add(itemName, properties, itemDescription, temperature_dependent);
            // The new material is looked up by the name as given in the call.
            return this[itemName];
        }

        /// <summary>
        /// Replaces an existing material with a new definition keeping the parts the call does not give.
        /// </summary>
        /// <param name="old_name">The name of the material to replace.</param>
        /// <param name="name">The new name of the material or None to keep the name.</param>
        /// <param name="properties">The new material properties or None to keep the existing properties.</param>
        /// <param name="description">The new description or None to keep the existing description.</param>
        /// <param name="temperature_dependent">The new value or None to keep the existing value.</param>
        /// <returns>The material with the new definition.</returns>
        [PythonAPI(
            "Replaces an existing material using command history. A value that is not given keeps the value the " +
            "material already carries. When properties or temperature_dependent is given, the merged material is " +
            "checked the way add checks it.",
            Arguments = "old_name: str, name: str = None, properties: MaterialProperty or list[MaterialProperty] = None, " +
                "description: str = None, temperature_dependent: bool = None",
            Returns = "Material")]
        public MaterialAPI replace(object old_name, object name = null, object properties = null, object description = null, object temperature_dependent = null)
        {
            string oldName = PythonValueConverter.ToText(old_name, "old_name");
            string itemName = PythonValueConverter.ToText(name, "name", allowNone: true);
            string itemDescription = PythonValueConverter.ToText(description, "description", allowNone: true);
            Material material = _service.Replace(oldName, itemName, properties, itemDescription, temperature_dependent);
            // Looked up by the name the copy carries, which is either the new name or the kept
            // stored name.
            return this[material.Name];
        }

        /// <summary>
        /// Gets a set of additional characters that are allowed in the name.
        /// </summary>
        /// <returns>A set containing the additional characters that are allowed in the name.</returns>
        protected override HashSet<char> GetAdditionalNameCharacters()
        {
            // Same set as the service's _additionalNameCharacters used in ValidateName; keep the
            // two equal.
            return new HashSet<char> { '@' };
        }

        /// <summary>
        /// Gets the names of the model items.
        /// </summary>
        /// <returns>The names of the items.</returns>
        protected override string[] GetItemNames()
        {
            return _service.GetNames();
        }

        /// <summary>
        /// Gets the item with the given name.
        /// </summary>
        /// <param name="name">The name of the item.</param>
        /// <returns>The item or null if it is not found.</returns>
        protected override Material GetItem(string name)
        {
            return _service.GetMaterial(name);
        }

        /// <summary>
        /// Creates a material API object for the given material.
        /// </summary>
        /// <param name="name">The name of the material.</param>
        /// <returns>The API object for the material.</returns>
        protected override MaterialAPI CreateItemAPI(string name)
        {
            return new MaterialAPI(name, _service);
        }

        /// <summary>
        /// Duplicates the items with the given names.
        /// </summary>
        /// <param name="names">The names of the items to duplicate.</param>
        protected override void DuplicateItems(string[] names)
        {
            _service.Duplicate(names);
        }

        /// <summary>
        /// Sets whether the given items are active.
        /// </summary>
        /// <param name="items">The items to activate or deactivate.</param>
        /// <param name="active">Whether to activate the items.</param>
        protected override void SetItemsActive(Material[] items, bool active)
        {
            _service.SetActive(items, active);
        }

        /// <summary>
        /// Removes the items with the given names.
        /// </summary>
        /// <param name="names">The names of the items to remove.</param>
        protected override void RemoveItems(string[] names)
        {
            _service.Remove(names);
        }

        /// <summary>
        /// Renames the given model item.
        /// </summary>
        /// <param name="item">The item to rename.</param>
        /// <param name="newName">The new name.</param>
        protected override void RenameItem(Material item, string newName)
        {
            _service.Rename(item, newName);
        }

        /// <summary>
        /// Gets the string representation of materials.
        /// </summary>
        /// <returns>A string describing the materials.</returns>
        public override string ToString()
        {
            // The names are read once, so the count and the list come from the same snapshot.
            string[] names = GetItemNames();
            return "Materials(count=" + names.Length + ", names=" + new StringListAPI(names) + ")";
        }
    }
}
