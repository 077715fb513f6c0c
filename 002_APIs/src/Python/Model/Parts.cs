using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Text;
using CaeGlobals;
using CaeMesh;
using CaeModel;

namespace APIs.Python.Model
{
    /// <summary>
    /// The operations shared by the mesh parts and the geometry parts. This implements the part verbs once
    /// and asks the concrete part services for the kernel side: the mesh holding the parts and the kernel
    /// part commands. Argument checks, vectors, edge angles, element types and selections are handled here.
    /// </summary>
    internal abstract class PartService
    {
        private readonly ModelResolver _modelResolver;
        private readonly SelectionService _selectionService;
        private readonly IPythonMeshGateway _meshGateway;
        private readonly IPythonModelGateway _modelGateway;

        protected PartService(ModelResolver modelResolver, SelectionService selectionService,
            IPythonMeshGateway meshGateway, IPythonModelGateway modelGateway)
        {
            _modelResolver = modelResolver;
            _selectionService = selectionService;
            _meshGateway = meshGateway;
            _modelGateway = modelGateway;
        }

        /// <summary>The view of the model tree the selections are compiled for.</summary>
        protected abstract string ViewName { get; }

        /// <summary>The mesh the parts are resolved in, or null while there is none.</summary>
        protected abstract FeMesh GetMeshOrNull();

        /// <summary>The properties of the named part.</summary>
        protected abstract PartProperties GetPartProperties(string partName);

        /// <summary>Replaces the properties of a part using command history.</summary>
        protected abstract void ReplacePartProperties(string oldPartName, PartProperties properties);

        protected abstract void SetColorForParts(string[] partNames, Color color);
        protected abstract void ResetColorForParts(string[] partNames);
        protected abstract void SetTransparencyForParts(string[] partNames, byte alpha);
        protected abstract void HideParts(string[] partNames);
        protected abstract void ShowParts(string[] partNames);
        protected abstract void RemoveParts(string[] partNames);
        protected abstract void TranslateParts(string[] partNames, double[] translateVector, int numberOfCopies);
        protected abstract void RotateParts(string[] partNames, double[] rotateCenter, double[] rotateAxis,
            double rotateAngle, int numberOfCopies);
        protected abstract void MirrorParts(string[] partNames, double[] mirrorPoint, double[] mirrorDirection,
            bool copy);
        protected abstract void ScaleParts(string[] partNames, double[] scaleCenter, double[] scaleFactors,
            bool copy);

        protected IPythonMeshGateway MeshGateway => _meshGateway;
        protected IPythonModelGateway ModelGateway => _modelGateway;
        protected SelectionService SelectionService => _selectionService;
        protected ModelResolver ModelResolver => _modelResolver;

        public string[] GetNames()
        {
            FeMesh mesh = GetMeshOrNull();
            // With no mesh the view simply has no parts. GetPart likewise returns null here
            // instead of throwing; only the Resolve methods throw.
            if (mesh == null) return new string[0];
            return mesh.Parts.Keys.ToArray();
        }

        public BasePart GetPart(string partName)
        {
            FeMesh mesh = GetMeshOrNull();
            if (mesh == null || partName == null) return null;
            BasePart part;
            return mesh.Parts.TryGetValue(partName, out part) ? part : null;
        }

        public BasePart ResolvePart(string partName)
        {
            BasePart part = GetPart(partName);
            if (part == null) throw new PythonAPIException("The part '" + partName + "' does not exist.");
            return part;
        }

        /// <summary>The mesh the parts are resolved in, refusing a view without a mesh.</summary>
        public FeMesh ResolveMesh()
        {
            FeMesh mesh = GetMeshOrNull();
            if (mesh == null) throw new PythonAPIException("There is no mesh in this view.");
            return mesh;
        }

        public void SetColor(string[] partNames, object color)
        {
            Color partColor = PythonColorConverter.ToPartColor(color, "color");
            // The arguments are converted before commands are checked, so a bad color is reported
            // even where model changes are not available. The other verbs keep the same order.
            EnsureCommandsAvailable();
            SetColorForParts(partNames, partColor);
        }

        public void ResetColor(string[] partNames)
        {
            EnsureCommandsAvailable();
            ResetColorForParts(partNames);
        }

        public void SetOpacity(string[] partNames, object opacity)
        {
            byte alpha = PythonColorConverter.ToPartAlpha(opacity, "opacity");
            EnsureCommandsAvailable();
            SetTransparencyForParts(partNames, alpha);
        }

        public void Hide(string[] partNames)
        {
            EnsureCommandsAvailable();
            HideParts(partNames);
        }

        public void Show(string[] partNames)
        {
            EnsureCommandsAvailable();
            ShowParts(partNames);
        }

        public void Remove(string[] partNames)
        {
            EnsureCommandsAvailable();
            RemoveParts(partNames);
        }

        /// <summary>Activates or deactivates the given items using command history.</summary>
        public void SetActive(NamedClass[] items, bool active)
        {
            EnsureCommandsAvailable();
            // One name entry is passed per item, each of them null.
            _modelGateway.ActivateDeactivateItems(items, active, new string[items.Length]);
        }

        public void Rename(string partName, string newName)
        {
            BasePart part = ResolvePart(partName);
            ValidateNewName(newName, partName, "new_name");

            PartProperties properties = part.GetProperties();
            properties.Name = newName;
            EnsureCommandsAvailable();
            // The part is replaced under its stored name, taken from the resolved part rather than
            // from the text passed in.
            ReplacePartProperties(part.Name, properties);
        }

        /// <summary>The element type names a part can take, read off the element type fields of the part properties.</summary>
        public StringListAPI GetElementTypeNames()
        {
            List<string> names = new List<string>();
            foreach (FieldInfo field in typeof(PartProperties).GetFields())
            {
                if (IsElementTypeField(field)) names.Add(ToPythonName(field.Name));
            }
            // Sorting ignoring case keeps the list independent of the field order reflection
            // returns.
            names.Sort(StringComparer.OrdinalIgnoreCase);
            return new StringListAPI(names.ToArray());
        }

        /// <summary>
        /// The element types of a part as a map of the element type name to the value the part holds for
        /// it, in the form SetElementType and ReplaceProperties take them. Only the element kinds the part
        /// contains are listed.
        /// </summary>
        public Dictionary<string, string> GetElementTypes(string partName)
        {
            PartProperties properties = GetPartProperties(ResolvePart(partName).Name);
            Dictionary<string, string> types = new Dictionary<string, string>();
            foreach (FieldInfo field in typeof(PartProperties).GetFields())
            {
                // Kinds the part does not contain hold zero and are left out, so the keys are
                // exactly the kinds SetElementType can set on this part.
                if (!IsElementTypeField(field) || !IsElementKindPresent(field, properties)) continue;
                types.Add(ToPythonName(field.Name), field.GetValue(properties).ToString());
            }
            return types;
        }

        /// <summary>
        /// Replaces the properties of a part using command history. A property that is not given is kept.
        /// </summary>
        public void ReplaceProperties(string oldPartName, string name, object color, object elementTypes)
        {
            // From here on the stored name of the part is used, both to read the properties and
            // for the replace command.
            oldPartName = ResolvePart(oldPartName).Name;
            PartProperties properties = GetPartProperties(oldPartName);
            // Reflection writes go through this one boxed object, and the result is unboxed from
            // it at the end. That way the changes survive even if PartProperties is a value type,
            // where SetValue on the local itself would change only a temporary copy.
            object boxedProperties = properties;

            if (name != null)
            {
                ValidateNewName(name, oldPartName, "name");
                // Name is a property of PartProperties, while Color and the element types are
                // fields, hence GetProperty here and GetField below.
                typeof(PartProperties).GetProperty("Name").SetValue(boxedProperties, name, null);
            }

            if (color != null)
            {
                typeof(PartProperties).GetField("Color").SetValue(boxedProperties,
                    PythonColorConverter.ToPartColor(color, "color"));
            }

            if (elementTypes != null)
            {
                OrderedDictionary<string, string> types = PythonDictionaryConverter.ToStringStringDictionary(
                    elementTypes, "element_types");
                foreach (KeyValuePair<string, string> type in types)
                {
                    FieldInfo field = ResolveElementTypeField(type.Key);
                    object value = ParseElementTypeValue(field, type.Key, type.Value);
                    RefuseElementTypeOfAnotherModelSpace(field, type.Key, value);
                    EnsureElementKindPresent(oldPartName, properties, field, type.Key);
                    // A refused entry throws before ReplacePartProperties, so a partly applied map
                    // never reaches the part. The values set are never zero, so the presence
                    // checks of later entries come out the same whatever earlier entries wrote.
                    field.SetValue(boxedProperties, value);
                }
            }

            EnsureCommandsAvailable();
            ReplacePartProperties(oldPartName, (PartProperties)boxedProperties);
        }

        /// <summary>Sets one element type of the named parts using command history.</summary>
        public void SetElementType(string[] partNames, string elementType, string value)
        {
            if (elementType == null || elementType.Trim().Length == 0)
                throw new PythonAPIException("The argument 'element_type' must not be empty.");
            if (value == null || value.Trim().Length == 0)
                throw new PythonAPIException("The argument 'value' must not be empty.");

            FieldInfo field = ResolveElementTypeField(elementType);
            object parsedValue = ParseElementTypeValue(field, elementType, value);
            RefuseElementTypeOfAnotherModelSpace(field, elementType, parsedValue);

            // Every part is checked before any part changes. One part lacking the element kind
            // refuses the whole call and leaves all parts as they were. After that, each part gets
            // its own replace command.
            foreach (string partName in partNames)
            {
                EnsureElementKindPresent(partName, GetPartProperties(partName), field, elementType);
            }

            EnsureCommandsAvailable();
            foreach (string partName in partNames)
            {
                // This is held as object for the same reason as in ReplaceProperties: the field is
                // set on this box, and the box is what gets passed on. Each part is read afresh,
                // so its other properties are kept.
                object properties = GetPartProperties(partName);
                field.SetValue(properties, parsedValue);
                ReplacePartProperties(partName, (PartProperties)properties);
            }
        }

        public void Translate(string[] partNames, object translateVector, int numberOfCopies)
        {
            double[] vector = ToVector(translateVector, "translate_vector");
            ValidateNumberOfCopies(numberOfCopies);
            EnsureTransformable(partNames, "translate");
            EnsureCommandsAvailable();
            TranslateParts(partNames, vector, ToCommandNumberOfCopies(numberOfCopies));
        }

        public void Rotate(string[] partNames, object rotateCenter, object rotateAxis, object rotateAngle,
            int numberOfCopies)
        {
            double[] center = ToVector(rotateCenter, "rotate_center");
            double[] axis = ToDirection(rotateAxis, "rotate_axis");
            double angle = PythonValueConverter.ToFiniteDouble(rotateAngle, "rotate_angle_deg");
            ValidateNumberOfCopies(numberOfCopies);
            EnsureTransformable(partNames, "rotate");
            EnsureCommandsAvailable();
            // The command takes radians. For example, 90 degrees becomes pi / 2, about 1.5708.
            RotateParts(partNames, center, axis, angle * Math.PI / 180.0, ToCommandNumberOfCopies(numberOfCopies));
        }

        public void Mirror(string[] partNames, object mirrorPoint, object mirrorDirection, bool copy)
        {
            double[] point = ToVector(mirrorPoint, "mirror_point");
            double[] direction = ToDirection(mirrorDirection, "mirror_direction");
            EnsureTransformable(partNames, "mirror");
            EnsureCommandsAvailable();
            MirrorParts(partNames, point, direction, copy);
        }

        public void Scale(string[] partNames, object scaleCenter, object scaleFactors, bool copy)
        {
            double[] center = ToVector(scaleCenter, "scale_center");
            double[] factors = ToVector(scaleFactors, "scale_factors");
            EnsureTransformable(partNames, "scale");
            EnsureCommandsAvailable();
            ScaleParts(partNames, center, factors, copy);
        }

        /// <summary>Builds the CaeMesh geometry selection the part features take.</summary>
        public GeometrySelection BuildGeometrySelection(SelectionAPI selection, string argumentName)
        {
            // Part features take their selection from the geometry target only.
            return BuildGeometrySelection(selection, argumentName, "geometry");
        }

        /// <summary>
        /// Builds the CaeMesh geometry selection a feature takes, compiled for the view of this service.
        /// </summary>
        public GeometrySelection BuildGeometrySelection(SelectionAPI selection, string argumentName,
            params string[] targets)
        {
            if (selection == null)
                throw new PythonAPIException("The argument '" + argumentName + "' must not be None.");

            // The selection is compiled for the view of the concrete service, so each kind of part
            // gets ids from its own view.
            SelectionCompilation compiled = _selectionService.CompileForView(selection, ViewName, targets);
            return new GeometrySelection("Selection", compiled.Ids, compiled.Selection);
        }

        public double[] ToVector(object value, string argumentName)
        {
            double[] values = PythonDoubleListConverter.ToDoubleArray(value, argumentName);
            // A null result from the converter is refused like a wrong length. Exactly three
            // components are required, so [1, 2] and [1, 2, 3, 4] are both refused.
            if (values == null || values.Length != 3)
                throw new PythonAPIException("The argument '" + argumentName + "' must contain 3 values.");
            for (int i = 0; i < values.Length; i++)
            {
                // NaN and both infinities are refused, and the message names the component, as in
                // translate_vector[1].
                if (double.IsNaN(values[i]) || double.IsInfinity(values[i]))
                    throw new PythonAPIException("The argument '" + argumentName + "[" + i + "]' must be finite.");
            }
            return values;
        }

        /// <summary>Resolves the argument into the existing part names, refusing names that do not resolve.</summary>
        public string[] ResolveNames(object partNames)
        {
            return ResolveNames(partNames, "part_names");
        }

        public string[] ResolveNames(object value, string argumentName)
        {
            string[] names = PythonStringListConverter.ToStringArrayOrSingle(value, argumentName);
            // A single string is taken as a list of one name. An empty list is refused before any
            // lookup.
            if (names == null || names.Length == 0)
                throw new PythonAPIException("The argument '" + argumentName + "' must not be empty.");
            // Repeated names are refused before any name is resolved.
            PythonNameComparer.RefuseRepeated(names, argumentName);

            string[] resolved = new string[names.Length];
            for (int i = 0; i < names.Length; i++)
                resolved[i] = ResolvePart(names[i]).Name;
            return resolved;
        }

        public void EnsureCommandsAvailable()
        {
            // Only the mesh gateway is tested. Every verb that changes the model calls this before
            // its first command.
            if (_meshGateway == null)
                throw new PythonAPIException("Model changes are not available in this Python API context.");
        }

        /// <summary>
        /// Checks whether the parts may be moved, mirrored or scaled. All parts are accepted unless a
        /// derived service refuses them.
        /// </summary>
        protected virtual void EnsureTransformable(string[] partNames, string transformName)
        {
        }

        private static void ValidateNumberOfCopies(int numberOfCopies)
        {
            if (numberOfCopies < 0)
                throw new PythonAPIException("The argument 'number_of_copies' must not be negative.");
        }

        /// <summary>
        /// The API takes 0 copies for moving the parts themselves, which the kernel commands take as -1.
        /// </summary>
        private static int ToCommandNumberOfCopies(int numberOfCopies)
        {
            // Example: 0 becomes -1 and the parts themselves move, while 3 stays 3 and three
            // copies are made.
            return numberOfCopies == 0 ? -1 : numberOfCopies;
        }

        protected static double ToEdgeAngle(object edgeAngle)
        {
            double value = PythonValueConverter.ToFiniteDouble(edgeAngle, "edge_angle_deg");
            // Both ends are allowed: 0 and 90 pass, while -0.1 and 90.1 are refused.
            if (value < 0 || value > 90)
                throw new PythonAPIException("The argument 'edge_angle_deg' must be between 0 and 90 degrees.");
            return value;
        }

        private double[] ToDirection(object value, string argumentName)
        {
            double[] vector = ToVector(value, argumentName);
            // Only an exact zero vector is refused. Any other vector, however short, is passed on
            // as given.
            if (vector[0] == 0 && vector[1] == 0 && vector[2] == 0)
                throw new PythonAPIException("The argument '" + argumentName + "' must not be a zero vector.");
            return vector;
        }

        /// <summary>
        /// The element types are fields of PartProperties, found by their field name with the word Type cut
        /// off and the rest folded into snake case.
        /// </summary>
        private static FieldInfo ResolveElementTypeField(string elementType)
        {
            foreach (FieldInfo field in typeof(PartProperties).GetFields())
            {
                if (IsElementTypeField(field) &&
                    string.Equals(ToPythonName(field.Name), elementType.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return field;
                }
            }
            throw new PythonAPIException("The element type '" + elementType +
                "' does not exist. Use get_element_type_names() to list the supported names.");
        }

        /// <summary>
        /// An element type field, never the part type, which is an enumeration too but names what the part
        /// is rather than what its elements are.
        /// </summary>
        private static bool IsElementTypeField(FieldInfo field)
        {
            // The enum test and the name test together decide which fields the API exposes. An
            // enum field whose name ends in Type becomes an element type with no change here.
            return field.FieldType.IsEnum && field.Name.EndsWith("Type") && field.Name != "PartType";
        }

        /// <summary>
        /// Whether a part contains the element kind of an element type field, which is the case when the
        /// part holds a value other than zero for it.
        /// </summary>
        private static bool IsElementKindPresent(FieldInfo field, PartProperties properties)
        {
            // A part holds zero for an element kind it does not contain. For the same reason
            // ParseElementTypeValue never accepts zero as a choice.
            return Convert.ToInt32(field.GetValue(properties)) != 0;
        }

        /// <summary>
        /// Refuses an element type a part does not contain, naming the element types it has instead.
        /// </summary>
        private static void EnsureElementKindPresent(string partName, PartProperties properties, FieldInfo field,
            string elementType)
        {
            if (IsElementKindPresent(field, properties)) return;

            List<string> present = new List<string>();
            foreach (FieldInfo other in typeof(PartProperties).GetFields())
            {
                if (IsElementTypeField(other) && IsElementKindPresent(other, properties))
                    present.Add(ToPythonName(other.Name));
            }
            // The message lists the kinds the part does contain, or says it has none, so the
            // caller can pick a name that works.
            string message = "The part '" + partName + "' contains no " + elementType.Trim() +
                " elements, so their element type cannot be set. ";
            message += present.Count == 0
                ? "The part contains no elements that take an element type."
                : "The part contains " + string.Join(", ", present) + " elements.";
            throw new PythonAPIException(message);
        }

        /// <summary>
        /// Refuses an element type value that the model space of the model does not offer.
        /// </summary>
        private void RefuseElementTypeOfAnotherModelSpace(FieldInfo field, string elementType, object parsed)
        {
            ModelSpaceEnum modelSpace = _modelResolver.GetModel().Properties.ModelSpace;
            HashSet<string> unavailable;
            // The unavailable names are keyed by the enum type of the field and compared with the
            // enum name of the parsed value. An enum type without an entry allows every value.
            if (modelSpace.GetUnavailableElementTypeNames().TryGetValue(field.FieldType, out unavailable) &&
                unavailable.Contains(parsed.ToString()))
            {
                throw new PythonAPIException("The value '" + parsed + "' of the element type '" + elementType +
                    "' cannot be used in a " + modelSpace + " model, as the dialog does not offer it there.");
            }
        }

        /// <summary>The value the element type is parsed into, refusing a value the element type does not have.</summary>
        private static object ParseElementTypeValue(FieldInfo field, string elementType, string value)
        {
            object parsed = null;
            // Only enum names are compared, trimmed and ignoring case, so a numeric string is
            // never accepted. The loop does not stop at the first match, so if two names differ
            // only by case the last one wins.
            foreach (string name in Enum.GetNames(field.FieldType))
            {
                if (string.Equals(name, value.Trim(), StringComparison.OrdinalIgnoreCase))
                    parsed = Enum.Parse(field.FieldType, name);
            }

            // The zero value of an element type is not a valid choice.
            if (parsed == null || Convert.ToInt32(parsed) == 0)
            {
                List<string> possible = new List<string>();
                foreach (object option in Enum.GetValues(field.FieldType))
                {
                    if (Convert.ToInt32(option) != 0) possible.Add(option.ToString());
                }
                throw new PythonAPIException("The value '" + value + "' is not supported for the element type '" +
                    elementType + "'. Possible values are " + string.Join(", ", possible) + ".");
            }

            return parsed;
        }

        private static string ToPythonName(string fieldName)
        {
            // Example: LinearTetraType loses Type to give LinearTetra, and an underscore before
            // each later capital gives linear_tetra. Capitals in a row are split one by one, so
            // ABCType would give a_b_c.
            string name = fieldName.EndsWith("Type") ? fieldName.Substring(0, fieldName.Length - 4) : fieldName;
            StringBuilder result = new StringBuilder();
            for (int i = 0; i < name.Length; i++)
            {
                if (i > 0 && char.IsUpper(name[i])) result.Append('_');
                result.Append(char.ToLowerInvariant(name[i]));
            }
            return result.ToString();
        }

        /// <summary>
        /// A part may be renamed to a free name or back to its own name.
        /// </summary>
        private void ValidateNewName(string name, string allowedExistingName, string argumentName)
        {
            PythonNameComparer.ValidateFormat(name, argumentName, allowedExistingName);
            // A rename to the part's own name returns here, skipping the collision check, which
            // would otherwise find the part itself.
            if (PythonNameComparer.AreSame(name, allowedExistingName)) return;

            // A name collides with any entity name of the mesh.
            foreach (string other in _modelResolver.GetAllMeshEntityNames())
            {
                if (PythonNameComparer.AreSame(name, other))
                    throw new PythonAPIException("The name '" + name + "' is already used by another model item.");
            }
        }
    }

    /// <summary>The scripting side of a part container, sharing the part verbs of the part service.</summary>
    public abstract class PartsAPI<TPartAPI> : ModelItemsAPI<BasePart, TPartAPI>
    {
        private readonly PartService _service;

        internal PartsAPI(string itemTypeName, PartService service) : base(itemTypeName)
        {
            _service = service;
        }

        [PythonAPI(
            "Hides the named parts using command history.",
            Arguments = "part_names: list[str] or str",
            Returns = "None")]
        public void hide(object part_names)
        {
            // Names are resolved first, so an unknown or repeated name is refused before the
            // service runs any command. The other verbs below do the same.
            _service.Hide(_service.ResolveNames(part_names));
        }

        [PythonAPI(
            "Shows the named parts using command history.",
            Arguments = "part_names: list[str] or str",
            Returns = "None")]
        public void show(object part_names)
        {
            _service.Show(_service.ResolveNames(part_names));
        }

        [PythonAPI(
            "Sets the color of the named parts. The color is [R, G, B] or [R, G, B, A] with channels from 0 to " +
            "255, or a .NET color name such as 'Red'. As in the dialog, an alpha below 25 is refused, so a part " +
            "never becomes invisible.",
            Arguments = "part_names: list[str] or str, color: list[int] or str",
            Returns = "None",
            Example = "parts.set_color('Solid-1', [255, 0, 0])")]
        public void set_color(object part_names, object color)
        {
            _service.SetColor(_service.ResolveNames(part_names), color);
        }

        [PythonAPI(
            "Resets the color of the named parts to the default.",
            Arguments = "part_names: list[str] or str",
            Returns = "None")]
        public void reset_color(object part_names)
        {
            _service.ResetColor(_service.ResolveNames(part_names));
        }

        [PythonAPI(
            "Sets the opacity of the named parts, the alpha channel of their color, as an integer from 25, the " +
            "most transparent value the dialog allows, to 255 for opaque.",
            Arguments = "part_names: list[str] or str, opacity: int",
            Returns = "None",
            Example = "parts.set_opacity('Solid-1', 128)")]
        public void set_opacity(object part_names, object opacity)
        {
            _service.SetOpacity(_service.ResolveNames(part_names), opacity);
        }

        [PythonAPI(
            "Replaces the properties of a part using command history. A property that is not given is kept. " +
            "The element types are a map of the element type name to its value, the way get_element_types " +
            "names them. An element kind the part does not contain is refused, and so is a color with an alpha " +
            "below 25.",
            Arguments = "old_name: str, name: str = None, color: list[int] or str = None, " +
                "element_types: dict[str, str] = None",
            Returns = "None",
            Example = "parts.replace_properties('Solid-1', name='Bracket', element_types={'linear_tetra': 'C3D4'})")]
        public void replace_properties(object old_name, object name = null, object color = null,
            object element_types = null)
        {
            string oldName = PythonValueConverter.ToText(old_name, "old_name", false);
            // The old name is required, while name may be None, which keeps the current name.
            string newName = PythonValueConverter.ToText(name, "name", true);
            _service.ReplaceProperties(oldName, newName, color, element_types);
        }

        [PythonAPI(
            "Returns the supported element type names, for example linear_tetra.",
            Returns = "StringList")]
        public StringListAPI get_element_type_names()
        {
            return _service.GetElementTypeNames();
        }

        [PythonAPI(
            "Returns the element types of a part as a map of the element type name to its value, in the form " +
            "set_element_type and replace_properties take them. Only the element kinds the part contains are " +
            "listed.",
            Arguments = "part_name: str",
            Returns = "dict[str, str]",
            Example = "types = parts.get_element_types('Solid-1')  # {'linear_tetra': 'C3D4', ...}")]
        public Dictionary<string, string> get_element_types(object part_name)
        {
            string partName = PythonValueConverter.ToText(part_name, "part_name", false);
            return _service.GetElementTypes(partName);
        }

        [PythonAPI(
            "Sets one element type of the named parts using command history. An element kind a part does not " +
            "contain is refused.",
            Arguments = "part_names: list[str] or str, element_type: str, value: str",
            Returns = "None",
            Example = "parts.set_element_type('Solid-1', 'linear_tetra', 'C3D4')")]
        public void set_element_type(object part_names, object element_type, object value)
        {
            string elementType = PythonValueConverter.ToText(element_type, "element_type", false);
            string typeValue = PythonValueConverter.ToText(value, "value", false);
            _service.SetElementType(_service.ResolveNames(part_names), elementType, typeValue);
        }

        [PythonAPI(
            "Translates the named parts using command history. A number of copies of 0 moves the parts, and a " +
            "larger number keeps them and creates that many copies, copy k translated k times. The vector " +
            "components must be finite. A move takes the stored picks made on the parts along; a mesh part " +
            "meshed again from its geometry part takes them back, and a geometry part keeps the mesh setup " +
            "items defined on it. Rotate, mirror and scale do the same.",
            Arguments = "part_names: list[str] or str, translate_vector: list[float], number_of_copies: int = 0",
            Returns = "None",
            Example = "pmx.model.parts.translate('Solid-1', [0, 0, 10])")]
        public void translate(object part_names, object translate_vector, object number_of_copies = null)
        {
            // A missing number_of_copies counts as 0, which moves the parts instead of copying
            // them.
            int copies = PythonValueConverter.ToIntOrDefault(number_of_copies, 0, "number_of_copies");
            _service.Translate(_service.ResolveNames(part_names), translate_vector, copies);
        }

        [PythonAPI(
            "Rotates the named parts around an axis using command history. The angle is in degrees and right " +
            "handed about the axis. A number of copies of 0 moves the parts, and a larger number keeps them " +
            "and creates that many copies, copy k rotated k times. The center and the angle must be finite.",
            Arguments = "part_names: list[str] or str, rotate_center: list[float], rotate_axis: list[float], " +
                "rotate_angle_deg: float, number_of_copies: int = 0",
            Returns = "None",
            Example = "pmx.model.geometry.parts.rotate('Solid-1', [0, 0, 0], [0, 0, 1], 90)")]
        public void rotate(object part_names, object rotate_center, object rotate_axis, object rotate_angle_deg,
            object number_of_copies = null)
        {
            int copies = PythonValueConverter.ToIntOrDefault(number_of_copies, 0, "number_of_copies");
            _service.Rotate(_service.ResolveNames(part_names), rotate_center, rotate_axis, rotate_angle_deg, copies);
        }

        [PythonAPI(
            "Mirrors the named parts over the plane through a point with the given normal using command " +
            "history. With copy the parts are kept and a mirrored copy is created. The point must be finite.",
            Arguments = "part_names: list[str] or str, mirror_point: list[float], mirror_direction: list[float], " +
                "copy: bool = False",
            Returns = "None")]
        public void mirror(object part_names, object mirror_point, object mirror_direction, object copy = null)
        {
            // A missing copy counts as false, so the parts themselves are mirrored.
            bool copies = PythonValueConverter.ToBoolOrDefault(copy, false, "copy");
            _service.Mirror(_service.ResolveNames(part_names), mirror_point, mirror_direction, copies);
        }

        [PythonAPI(
            "Scales the named parts using command history. The center and the factors must be finite.",
            Arguments = "part_names: list[str] or str, scale_center: list[float], scale_factors: list[float], " +
                "copy: bool = False",
            Returns = "None")]
        public void scale(object part_names, object scale_center, object scale_factors, object copy = null)
        {
            bool copies = PythonValueConverter.ToBoolOrDefault(copy, false, "copy");
            _service.Scale(_service.ResolveNames(part_names), scale_center, scale_factors, copies);
        }

        // ---- the item collection protocol -------------------------------------------------------------

        protected override string[] GetItemNames()
        {
            return _service.GetNames();
        }

        protected override BasePart GetItem(string name)
        {
            return _service.GetPart(name);
        }

        protected override void RemoveItems(string[] names)
        {
            _service.Remove(names);
        }

        protected override void RenameItem(BasePart item, string newName)
        {
            // The rename goes by the stored name of the item, not by any name typed by the caller.
            _service.Rename(item.Name, newName);
        }
    }

    /// <summary>
    /// Lets the region applier, which works on IMultiRegion, write the master or the slave side of a
    /// master slave item.
    /// </summary>
    internal static class MasterSlaveRegionApplier
    {
        public static void ApplyMaster(IMasterSlaveMultiRegion item, object region, string argumentName,
            string target, SelectionService selectionService, ModelResolver modelResolver)
        {
            // A single target is wrapped into a list of one and takes the path for several
            // targets.
            ApplyMaster(item, region, argumentName, new[] { target }, selectionService, modelResolver);
        }

        /// <summary>
        /// As ApplyMaster, but the master may be taken from any of several targets.
        /// </summary>
        public static void ApplyMaster(IMasterSlaveMultiRegion item, object region, string argumentName,
            string[] targets, SelectionService selectionService, ModelResolver modelResolver)
        {
            RegionApplier.Apply(new MasterSide(item), region, argumentName, targets, selectionService,
                modelResolver);
        }

        public static void ApplySlave(IMasterSlaveMultiRegion item, object region, string argumentName,
            string target, SelectionService selectionService, ModelResolver modelResolver)
        {
            // The slave side is applied with a single target only.
            RegionApplier.Apply(new SlaveSide(item), region, argumentName, target, selectionService,
                modelResolver);
        }

        /// <summary>
        /// Each property reads and writes the master fields of the item directly, so whatever the
        /// region applier sets lands on the item, with no copy to write back.
        /// </summary>
        private class MasterSide : IMultiRegion
        {
            private readonly IMasterSlaveMultiRegion _item;
            public MasterSide(IMasterSlaveMultiRegion item) { _item = item; }
            public string RegionName
            {
                get { return _item.MasterRegionName; }
                set { _item.MasterRegionName = value; }
            }
            public RegionTypeEnum RegionType
            {
                get { return _item.MasterRegionType; }
                set { _item.MasterRegionType = value; }
            }
            public int[] CreationIds
            {
                get { return _item.MasterCreationIds; }
                set { _item.MasterCreationIds = value; }
            }
            public Selection CreationData
            {
                get { return _item.MasterCreationData; }
                set { _item.MasterCreationData = value; }
            }
        }

        /// <summary>
        /// The same adapter over the slave fields.
        /// </summary>
        private class SlaveSide : IMultiRegion
        {
            private readonly IMasterSlaveMultiRegion _item;
            public SlaveSide(IMasterSlaveMultiRegion item) { _item = item; }
            public string RegionName
            {
                get { return _item.SlaveRegionName; }
                set { _item.SlaveRegionName = value; }
            }
            public RegionTypeEnum RegionType
            {
                get { return _item.SlaveRegionType; }
                set { _item.SlaveRegionType = value; }
            }
            public int[] CreationIds
            {
                get { return _item.SlaveCreationIds; }
                set { _item.SlaveCreationIds = value; }
            }
            public Selection CreationData
            {
                get { return _item.SlaveCreationData; }
                set { _item.SlaveCreationData = value; }
            }
        }
    }
}
