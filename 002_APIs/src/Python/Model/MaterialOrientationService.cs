/*
 * Looks up, validates and submits the material orientations of the open model for the Python
 * collection API. Reads go through the ModelResolver, which fetches the current model on every
 * call, so names and lookups always reflect the model as it is at that moment. Every change first
 * checks that a model gateway exists and is then passed to IPythonModelGateway; Add, and Replace
 * in most cases, also require the region to be shell parts or shell elements of a 3D mesh. Callers
 * build a new orientation or clone an existing one, set its coordinate system and region through
 * the Apply methods, and then submit it with Add or Replace.
 */
using CaeGlobals;
using CaeMesh;
using CaeModel;
using System.Linq;

namespace APIs.Python.Model
{
    internal class MaterialOrientationService
    {
        private readonly ModelResolver _modelResolver;
        private readonly SelectionService _selectionService;
        /// <summary>
        /// May be null; every changing method calls EnsureCommandsAvailable before using it, while
        /// the read methods only go through the resolver.
        /// </summary>
        private readonly IPythonModelGateway _modelGateway;

        public MaterialOrientationService(ModelResolver modelResolver, SelectionService selectionService, IPythonModelGateway modelGateway)
        {
            _modelResolver = modelResolver;
            _selectionService = selectionService;
            _modelGateway = modelGateway;
        }

        /// <summary>
        /// Copies the keys into a new array, so later changes to the model do not alter a list the
        /// caller is already iterating.
        /// </summary>
        public string[] GetNames() => _modelResolver.GetModel().MaterialOrientations.Keys.ToArray();

        /// <summary>
        /// Exact key lookup only. A null or unknown name gives null rather than an exception, which
        /// lets the collection base class go on to its PythonNameComparer search.
        /// </summary>
        public MaterialOrientation GetMaterialOrientation(string name)
        {
            if (name == null)
                return null;
            return _modelResolver.GetModel().MaterialOrientations.TryGetValue(name, out var materialOrientation)
                ? materialOrientation
                : null;
        }

        /// <summary>
        /// Uses the same exact lookup as GetMaterialOrientation, without the PythonNameComparer
        /// fallback of the collection indexer, and turns a miss into a PythonAPIException.
        /// </summary>
        public MaterialOrientation ResolveMaterialOrientation(string name)
        {
            MaterialOrientation materialOrientation = GetMaterialOrientation(name);
            if (materialOrientation == null)
                throw new PythonAPIException("The material orientation '" + name + "' does not exist.");
            return materialOrientation;
        }

        /// <summary>
        /// With allowedExistingName null, every existing name is checked. With a value, a name
        /// matching it by AreSame returns early, so replace and rename can keep an item's own name,
        /// while a clash with any other item is refused.
        /// </summary>
        public void ValidateNewName(string name, string allowedExistingName)
        {
            PythonNameComparer.ValidateFormat(name, "name", allowedExistingName);
            if (allowedExistingName != null && PythonNameComparer.AreSame(name, allowedExistingName))
                return;
            foreach (var existingName in GetNames())
            {
                if (PythonNameComparer.AreSame(name, existingName))
                    throw new PythonAPIException("The material orientation '" + name + "' already exists.");
            }
        }

        /// <summary>
        /// A null argument leaves the current value unchanged. That is the constructor default for
        /// add and the cloned value for replace. A name matching "Global" is stored as exactly
        /// "Global". Any other name is stored with the mesh's own spelling of the key, so later
        /// exact ContainsKey lookups succeed. A model without a mesh can only use Global.
        /// </summary>
        public void ApplyCoordinateSystemName(MaterialOrientation materialOrientation, object coordinateSystemName)
        {
            if (coordinateSystemName == null)
                return;
            if (!(coordinateSystemName is string name))
                throw new PythonAPIException("The argument 'coordinate_system_name' must be a string.");
            if (PythonNameComparer.AreSame(name, "Global"))
            {
                materialOrientation.CoordinateSystemName = "Global";
                return;
            }
            FeMesh mesh = _modelResolver.GetModel().Mesh;
            if (mesh != null)
            {
                foreach (var existingName in mesh.CoordinateSystems.Keys)
                {
                    if (PythonNameComparer.AreSame(existingName, name))
                    {
                        materialOrientation.CoordinateSystemName = existingName;
                        return;
                    }
                }
            }
            throw new PythonAPIException("The coordinate system '" + name + "' given as 'coordinate_system_name' does not exist.");
        }

        /// <summary>
        /// True only when the caller repeats the name the orientation already holds, that name is
        /// not Global, and the coordinate system has since vanished from the mesh or there is no
        /// mesh. For example, if the orientation holds 'CS-1' and CS-1 was removed, replace with
        /// coordinate_system_name='CS-1' keeps it instead of failing in ApplyCoordinateSystemName.
        /// </summary>
        public bool IsKeptMissingCoordinateSystem(MaterialOrientation materialOrientation, object coordinateSystemName)
        {
            if (!(coordinateSystemName is string name) || !PythonNameComparer.AreSame(name, materialOrientation.CoordinateSystemName))
                return false;
            FeMesh mesh = _modelResolver.GetModel().Mesh;
            return materialOrientation.CoordinateSystemName != "Global"
                && (mesh == null || !mesh.CoordinateSystems.ContainsKey(materialOrientation.CoordinateSystemName));
        }

        /// <summary>
        /// Requires a RegionAPI of the same region type whose name matches the stored RegionName by
        /// AreSame, and whose part or element set no longer exists. A Selection is never treated as
        /// kept, because IsMissingRegion returns false for it.
        /// </summary>
        public bool IsKeptMissingRegion(MaterialOrientation materialOrientation, object region)
        {
            if (!(region is RegionAPI regionAPI) || regionAPI.RegionType != materialOrientation.RegionType)
                return false;
            return PythonNameComparer.AreSame(regionAPI.name, materialOrientation.RegionName) && IsMissingRegion(materialOrientation);
        }

        public void ApplyRegion(MaterialOrientation materialOrientation, object region)
        {
            // Only elements and parts are allowed as selection targets. Whether they are shells is
            // checked later, in Add or Replace.
            RegionApplier.Apply(materialOrientation, region, "region", new string[] { "elements", "parts" }, _selectionService, _modelResolver);
        }

        public void Add(MaterialOrientation materialOrientation)
        {
            // The shell check runs before the gateway check, so a non-shell region is reported
            // even where model changes are unavailable.
            EnsureShellRegion(materialOrientation);
            EnsureCommandsAvailable();
            _modelGateway.AddMaterialOrientation(materialOrientation);
        }

        public void Replace(string oldName, MaterialOrientation materialOrientation)
        {
            MaterialOrientation oldMaterialOrientation = ResolveMaterialOrientation(oldName);
            string resolvedOldName = oldMaterialOrientation.Name;
            // The region counts as unchanged only when its type and name are equal by ordinal
            // comparison and it is missing. In that case the shell check is skipped, because
            // IsShellRegion would return false for a part or set that no longer exists and refuse
            // the replace.
            if (!(materialOrientation.RegionType == oldMaterialOrientation.RegionType
                && materialOrientation.RegionName == oldMaterialOrientation.RegionName
                && IsMissingRegion(materialOrientation)))
            {
                EnsureShellRegion(materialOrientation);
            }
            EnsureCommandsAvailable();
            // The stored spelling of the old name is passed, not the caller's text.
            _modelGateway.ReplaceMaterialOrientation(resolvedOldName, materialOrientation);
        }

        public MaterialOrientation Clone(string name)
        {
            // The deep copy lets the caller edit fields without touching the stored item until the
            // gateway replaces it.
            MaterialOrientation clone = ResolveMaterialOrientation(name).DeepClone();
            // Any clone that carries CreationData is switched to a Selection region. IsShellRegion
            // then checks its creation ids, and IsMissingRegion treats it as present.
            if (clone.CreationData != null)
                clone.RegionType = RegionTypeEnum.Selection;
            return clone;
        }

        public void Duplicate(string[] names)
        {
            EnsureCommandsAvailable();
            _modelGateway.DuplicateMaterialOrientations(names);
        }

        public void Remove(string[] names)
        {
            EnsureCommandsAvailable();
            _modelGateway.RemoveMaterialOrientations(names);
        }

        public void Rename(NamedClass item, string newName)
        {
            ValidateNewName(newName, item.Name);
            EnsureCommandsAvailable();
            _modelGateway.RenameModelItem(item, newName, null);
        }

        public void SetActive(MaterialOrientation[] items, bool active)
        {
            EnsureCommandsAvailable();
            // A new array of nulls, one for each item, is passed as the third argument.
            _modelGateway.ActivateDeactivateItems(items, active, new string[items.Length]);
        }

        private void EnsureShellRegion(MaterialOrientation materialOrientation)
        {
            if (!IsShellRegion(materialOrientation))
                throw new PythonAPIException("A material orientation applies to shell elements only. Give in 'region' shell parts or shell elements.");
        }

        /// <summary>
        /// Returns false without a mesh or outside a 3D model space. A part must exist and be a
        /// shell part. An element set must exist and all its elements must be shells. A Selection
        /// must have creation ids: part picks are checked part by part, and other picks as element
        /// ids. Any other region type is refused. An empty id list passes, because neither loop
        /// finds a failing entry.
        /// </summary>
        private bool IsShellRegion(MaterialOrientation materialOrientation)
        {
            FeModel model = _modelResolver.GetModel();
            FeMesh mesh = model.Mesh;
            if (mesh == null || model.Properties.ModelSpace != ModelSpaceEnum.ThreeD)
                return false;
            if (materialOrientation.RegionType == RegionTypeEnum.PartName)
            {
                return mesh.Parts.TryGetValue(materialOrientation.RegionName, out var part) && part.PartType == PartType.Shell;
            }
            if (materialOrientation.RegionType == RegionTypeEnum.ElementSetName)
            {
                if (!mesh.ElementSets.ContainsKey(materialOrientation.RegionName))
                    return false;
                return AreShellElements(mesh, model.GetElementIdsOfRegion(materialOrientation));
            }
            if (materialOrientation.RegionType == RegionTypeEnum.Selection)
            {
                if (materialOrientation.CreationIds == null)
                    return false;
                if (materialOrientation.CreationData != null && materialOrientation.CreationData.SelectItem == vtkSelectItem.Part)
                {
                    foreach (var creationId in materialOrientation.CreationIds)
                    {
                        // Index 2 of the decoded geometry id is used as the part id.
                        int[] itemTypePartIds = FeMesh.GetItemTypePartIdsFromGeometryId(creationId);
                        BasePart part = mesh.GetPartFromId(itemTypePartIds[2]);
                        if (part == null || part.PartType != PartType.Shell)
                            return false;
                    }
                    return true;
                }
                return AreShellElements(mesh, materialOrientation.CreationIds);
            }
            return false;
        }

        /// <summary>
        /// Fails on the first id that is not in the mesh or not a shell element, and returns true
        /// for an empty array.
        /// </summary>
        private static bool AreShellElements(FeMesh mesh, int[] elementIds)
        {
            foreach (var elementId in elementIds)
            {
                if (!mesh.Elements.TryGetValue(elementId, out var element) || !MaterialOrientationCalculator.IsShellElement(element))
                    return false;
            }
            return true;
        }
        /// <summary>
        /// A Selection or an unnamed region never counts as missing. Without a mesh, every named
        /// region is missing. A part or element set is missing when its key is absent, and any
        /// other region type returns false.
        /// </summary>
        private bool IsMissingRegion(MaterialOrientation materialOrientation)
        {
            if (materialOrientation.RegionType == RegionTypeEnum.Selection || materialOrientation.RegionName == null)
                return false;
            FeMesh mesh = _modelResolver.GetModel().Mesh;
            if (mesh == null)
                return true;
            if (materialOrientation.RegionType == RegionTypeEnum.PartName)
                return !mesh.Parts.ContainsKey(materialOrientation.RegionName);
            return materialOrientation.RegionType == RegionTypeEnum.ElementSetName && !mesh.ElementSets.ContainsKey(materialOrientation.RegionName);
        }

        private void EnsureCommandsAvailable()
        {
            if (_modelGateway == null)
                throw new PythonAPIException("Model changes are not available in this Python API context.");
        }
    }
}
