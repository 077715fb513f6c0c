/*
 * Looks up, validates and changes the mesh setup items of the current model's geometry on behalf
 * of the Python API. Edits go through the mesh gateway, and activation goes through the model
 * gateway. To add an item, PrepareItem first checks its name and turns the selection into
 * CreationData and CreationIds, and AddPreparedItem then checks that the item is properly defined
 * before the gateway stores it. Replace finds the stored item, checks the new name while allowing
 * the old one, and optionally applies a new selection and a callback before handing the item to
 * the gateway. Each method that changes the model first calls EnsureCommandsAvailable, while the
 * lookups only read the model from the resolver.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CaeGlobals;
using CaeMesh;

namespace APIs.Python.Model
{
    internal class MeshSetupItemService
    {
        private readonly ModelResolver _modelResolver;
        private readonly SelectionService _selectionService;
        /// <summary>
        /// May be null: then every model-changing method throws through EnsureCommandsAvailable,
        /// while GetNames, GetItem and ResolveItem still work.
        /// </summary>
        private readonly IPythonMeshGateway _meshGateway;
        private readonly IPythonModelGateway _modelGateway;

        public MeshSetupItemService(ModelResolver modelResolver,
                                    SelectionService selectionService,
                                    IPythonMeshGateway meshGateway,
                                    IPythonModelGateway modelGateway)
        {
            _modelResolver = modelResolver;
            _selectionService = selectionService;
            _meshGateway = meshGateway;
            _modelGateway = modelGateway;
        }

        /// <summary>
        /// Returns an empty array when the model has no geometry mesh, rather than null.
        /// </summary>
        public string[] GetNames()
        {
            var mesh = _modelResolver.GetModel().Geometry;
            if (mesh == null)
                return new string[0];

            return mesh.MeshSetupItems.Keys.ToArray();
        }

        /// <summary>
        /// Returns null when there is no geometry, when name is null or when the key is missing.
        /// The lookup uses the dictionary's own TryGetValue, not PythonNameComparer as ValidateName
        /// does.
        /// </summary>
        public MeshSetupItem GetItem(string name)
        {
            var mesh = _modelResolver.GetModel().Geometry;
            if (mesh == null || name == null)
                return null;

            MeshSetupItem item;
            return mesh.MeshSetupItems.TryGetValue(name, out item) ? item : null;
        }

        /// <summary>
        /// Throwing counterpart of GetItem, used wherever a missing item is an error for the Python
        /// caller.
        /// </summary>
        public MeshSetupItem ResolveItem(string name)
        {
            var item = GetItem(name);
            if (item == null)
                throw new PythonAPIException("The mesh setup item '" + name + "' does not exist.");

            return item;
        }

        /// <summary>
        /// Returns a new object built from the stored item, so a replace_ call can edit it before
        /// handing it to Replace. A type mismatch is refused, e.g. replace_shell_mmg on an item
        /// stored as NetgenMesh, because the gateway would otherwise swap one item kind for
        /// another.
        /// </summary>
        public TItem CloneItem<TItem>(string name) where TItem : MeshSetupItem
        {
            var item = ResolveItem(name);
            if (!(item is TItem))
                throw new PythonAPIException("The mesh setup item '" + name
                    + "' is made by add_" + MeshSetupItemAPI.GetItemType(item)
                    + ", so replace_" + MeshSetupItemAPI.GetItemType(typeof(TItem))
                    + " cannot replace it. Remove it and add the new type instead.");

            return (TItem)CloneItem(item);
        }

        public void ValidateNewName(string name)
        {
            ValidateName(name, null);
        }

        /// <summary>
        /// Dispatches on the runtime type to each type's copy constructor. SweepMesh is the
        /// exception: it is built from its name and then filled by CopyFrom. Any type not listed
        /// throws.
        /// </summary>
        private static MeshSetupItem CloneItem(MeshSetupItem item)
        {
            if (item is MeshingParameters) return new MeshingParameters((MeshingParameters)item);
            if (item is LocalMeshSize) return new LocalMeshSize((LocalMeshSize)item);
            if (item is ShellMmg) return new ShellMmg((ShellMmg)item);
            if (item is ThickenShellMesh) return new ThickenShellMesh((ThickenShellMesh)item);
            if (item is NetgenMesh) return new NetgenMesh((NetgenMesh)item);
            if (item is TetrahedralGmsh) return new TetrahedralGmsh((TetrahedralGmsh)item);
            if (item is ShellGmsh) return new ShellGmsh((ShellGmsh)item);
            if (item is TransfiniteMesh) return new TransfiniteMesh((TransfiniteMesh)item);
            if (item is SweepMesh)
            {
                var sweep = new SweepMesh(item.Name);
                sweep.CopyFrom((SweepMesh)item);
                return sweep;
            }
            if (item is ShellQuadWild) return new ShellQuadWild((ShellQuadWild)item);
            throw new PythonAPIException("The mesh setup item type '" + item.GetType().Name + "' cannot be cloned.");
        }

        /// <summary>
        /// The gateway builds the defaults for the given name, and a null result is turned into an
        /// error.
        /// </summary>
        public MeshingParameters CreateDefaultMeshingParameters(string name)
        {
            EnsureCommandsAvailable();
            var item = _meshGateway.GetDefaultMeshingParameters(name);
            if (item == null)
                throw new PythonAPIException("The default meshing parameters are not available.");

            return item;
        }

        public ShellMmg CreateDefaultShellMmg(string name)
        {
            return new ShellMmg(name);
        }

        /// <summary>
        /// Add is PrepareItem followed by AddPreparedItem. Callers can call the two separately to
        /// change the prepared item in between, e.g. with ApplyPartDefaults, once CreationIds are
        /// known.
        /// </summary>
        public void Add(MeshSetupItem item, string name, SelectionAPI selection)
        {
            PrepareItem(item, name, selection);
            AddPreparedItem(item);
        }

        public void PrepareItem(MeshSetupItem item, string name, SelectionAPI selection)
        {
            // The name must not match any existing item, since no existing name is allowed here.
            ValidateName(name, null);
            if (selection == null)
                throw new PythonAPIException("The argument 'selection' must not be None.");

            item.Name = name;
            ApplySelection(item, selection);
        }

        public void AddPreparedItem(MeshSetupItem item)
        {
            EnsureCommandsAvailable();
            EnsureModelCanHonour(item);
            _meshGateway.AddMeshSetupItem(item);
        }

        /// <summary>
        /// Overwrites the item's settings with the gateway's part defaults for its current
        /// selection. The user's AdvancedView and RelativeSize are kept by copying them into the
        /// defaults first. CreationIds and CreationData are saved and restored around CopyFrom so
        /// that the selection survives. When no defaults are available, the item is left unchanged.
        /// </summary>
        public void ApplyPartDefaults(MeshingParameters item)
        {
            EnsureCommandsAvailable();
            var defaults = _meshGateway.GetPartDefaultMeshingParameters(item.Name, item.CreationIds);
            if (defaults == null)
                return;

            defaults.AdvancedView = item.AdvancedView;
            defaults.RelativeSize = item.RelativeSize;

            var ids = item.CreationIds;
            var data = item.CreationData;
            item.CopyFrom(defaults);
            item.CreationIds = ids;
            item.CreationData = data;
        }

        /// <summary>
        /// Same scheme as the MeshingParameters overload, except that only RelativeSize is carried
        /// over into the defaults.
        /// </summary>
        public void ApplyPartDefaults(ShellMmg item)
        {
            EnsureCommandsAvailable();
            var defaults = _meshGateway.GetPartDefaultShellMmg(item.Name, item.CreationIds);
            if (defaults == null)
                return;

            defaults.RelativeSize = item.RelativeSize;

            var ids = item.CreationIds;
            var data = item.CreationData;
            item.CopyFrom(defaults);
            item.CreationIds = ids;
            item.CreationData = data;
        }

        /// <summary>
        /// Tells whether the item still equals the part defaults for its current selection,
        /// ignoring the fields the user keeps (AdvancedView, RelativeSize) by copying them into the
        /// defaults. The answer is true when no defaults exist and for every type other than
        /// MeshingParameters and ShellMmg.
        /// </summary>
        public bool HasPartDefaults(MeshSetupItem item)
        {
            EnsureCommandsAvailable();

            var meshing = item as MeshingParameters;
            if (meshing != null)
            {
                var defaults = _meshGateway.GetPartDefaultMeshingParameters(item.Name, item.CreationIds);
                if (defaults == null)
                    return true;

                defaults.AdvancedView = meshing.AdvancedView;
                defaults.RelativeSize = meshing.RelativeSize;
                return MeshingParameters.Equals(meshing, defaults);
            }

            var shellMmg = item as ShellMmg;
            if (shellMmg != null)
            {
                var defaults = _meshGateway.GetPartDefaultShellMmg(item.Name, item.CreationIds);
                if (defaults == null)
                    return true;

                defaults.RelativeSize = shellMmg.RelativeSize;
                return ShellMmg.Equals(shellMmg, defaults);
            }

            return true;
        }

        public void Replace(string oldName, MeshSetupItem item, string name, SelectionAPI selection)
        {
            Replace(oldName, item, name, selection, null);
        }

        public void Replace(string oldName,
                            MeshSetupItem item,
                            string name,
                            SelectionAPI selection,
                            Action<MeshSetupItem> afterSelectionChanged)
        {
            var existing = ResolveItem(oldName);
            // The stored item's name serves both as the name the new one may keep and as the key
            // passed to the gateway.
            var actualName = existing.Name;

            ValidateName(name, actualName);
            item.Name = name;
            if (selection != null)
            {
                // Checked before ApplySelection, so the comparison uses the old selection. If the
                // user had changed settings away from the defaults, the callback is dropped and
                // the new selection does not overwrite those values.
                if (afterSelectionChanged != null && !HasPartDefaults(item))
                    afterSelectionChanged = null;

                ApplySelection(item, selection);
                // Runs after the new selection is in place, so a callback such as
                // ApplyPartDefaults sees the new CreationIds.
                if (afterSelectionChanged != null)
                    afterSelectionChanged(item);
            }

            // Only the caller's item object has been changed so far; the stored item stays as it
            // is until the gateway call succeeds.
            EnsureCommandsAvailable();
            EnsureModelCanHonour(item);
            _meshGateway.ReplaceMeshSetupItem(actualName, item);
        }

        public void Duplicate(string[] names)
        {
            EnsureCommandsAvailable();
            _meshGateway.DuplicateMeshSetupItems(names);
        }

        public void Remove(string[] names)
        {
            EnsureCommandsAvailable();
            _meshGateway.RemoveMeshSetupItems(names);
        }

        public void SetActive(NamedClass[] items, bool active)
        {
            EnsureCommandsAvailable();
            // Passes one null entry per item as the third argument, so that array always matches
            // items in length.
            _modelGateway.ActivateDeactivateItems(items, active, new string[items.Length]);
        }

        public void Rename(MeshSetupItem item, string newName)
        {
            // The item's current name is allowed, so renaming to the same name, as judged by
            // AreSame, passes validation.
            ValidateName(newName, item.Name);
            EnsureCommandsAvailable();
            _meshGateway.RenameMeshSetupItem(item, newName);
        }

        public bool PreviewEdgeMesh(string name)
        {
            EnsureCommandsAvailable();
            return _meshGateway.PreviewEdgeMesh(ResolveItem(name));
        }

        public Dictionary<string, string> CreateMeshes(string[] partNames)
        {
            EnsureCommandsAvailable();
            return _meshGateway.CreateMeshes(partNames);
        }

        /// <summary>
        /// Accepts a single string or a list. It rejects empty input and repeated names, then maps
        /// each name to its stored part name in the geometry.
        /// </summary>
        public string[] ResolveMeshablePartNames(object partNames)
        {
            var names = PythonStringListConverter.ToStringArrayOrSingle(partNames, "part_names");
            if (names == null || names.Length == 0)
                throw new PythonAPIException("The argument 'part_names' must not be empty.");

            PythonNameComparer.RefuseRepeated(names, "part_names");

            return PythonModelArgumentCheck.ToStoredPartNames(_modelResolver.GetModel().Geometry, names, "geometry");
        }

        private void EnsureModelCanHonour(MeshSetupItem item)
        {
            // The gateway returns null when the item is fine; otherwise its message is added to
            // the exception text.
            var error = _meshGateway.IsMeshSetupItemProperlyDefined(item);
            if (error == null)
                return;

            throw new PythonAPIException("The mesh setup item '" + item.Name
                + "' cannot be defined on the selected geometry, so nothing was changed. " + error);
        }

        private void ApplySelection(MeshSetupItem item, SelectionAPI selection)
        {
            // The allowed selection targets depend on the item type; see GetSelectionTargets.
            var compiled = _selectionService.CompileForView(selection, "geometry", GetSelectionTargets(item));
            item.CreationData = compiled.Selection;
            item.CreationIds = compiled.Ids;

            if (compiled.Ids.Length != 0)
            {
                var sweep = item as SweepMesh;
                if (sweep != null)
                {
                    // Only the first id decides the sweep source: a part geometry id gives
                    // PARTS_MESH and anything else gives GEOMETRY. An empty selection leaves
                    // SourceType as it was.
                    bool isPartSelection = FeMesh.IsPartGeometryId(compiled.Ids[0]);
                    sweep.SourceType = isPartSelection ? SweepSourceTypeEnum.PARTS_MESH
                                                       : SweepSourceTypeEnum.GEOMETRY;
                }
            }
        }

        /// <summary>
        /// A LocalMeshSize of type GEOMETRY_CURVE may also select edges, and SweepMesh may select
        /// geometry surfaces or parts. All other types take parts or geometry.
        /// </summary>
        private static string[] GetSelectionTargets(MeshSetupItem item)
        {
            var localMeshSize = item as LocalMeshSize;
            if (localMeshSize != null)
            {
                if (localMeshSize.Type == LocalMeshSizeTypeEnum.GEOMETRY_CURVE)
                    return new[] { "edges", "geometry" };
                return new[] { "geometry" };
            }

            if (item is SweepMesh)
                return new[] { "geometry_surfaces", "parts", "geometry" };

            return new[] { "parts", "geometry" };
        }

        private void ValidateName(string name, string allowedExistingName)
        {
            // The format check runs first and receives the allowed existing name as well.
            PythonNameComparer.ValidateFormat(name, "name", allowedExistingName);

            // Keeping the allowed name skips the duplicate scan, which would otherwise find the
            // item itself.
            if (allowedExistingName != null && PythonNameComparer.AreSame(name, allowedExistingName))
                return;

            // Compares against every current name with AreSame, so a match by that comparer counts
            // as a duplicate even when the dictionary keys differ.
            foreach (var existingName in GetNames())
            {
                if (!PythonNameComparer.AreSame(name, existingName))
                    continue;

                throw new PythonAPIException("The mesh setup item '" + name + "' already exists.");
            }
        }

        private void EnsureCommandsAvailable()
        {
            if (_meshGateway == null)
                throw new PythonAPIException("Model changes are not available in this Python API context.");
        }
    }
}
