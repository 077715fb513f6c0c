/*
 * Serves the Python surface collection over the mesh's surfaces. A new or replacing surface is
 * built either from a compiled selection or from a node set name. The surface type is either
 * parsed from text or kept: Element for a new surface, the old type on replace. Each change method
 * validates names, refuses internal surfaces and builds the FeSurface before
 * EnsureCommandsAvailable and the gateway call, so argument errors are raised even where model
 * changes are not available.
 */
using System;
using System.Linq;
using CaeMesh;
using CaeGlobals;

namespace APIs.Python.Model
{
    internal class SurfaceService : RegionService
    {
        public SurfaceService(ModelResolver modelResolver, SelectionService selectionService,
            IPythonModelGateway modelGateway)
            : base(modelResolver, selectionService, modelGateway)
        {
        }

        public string[] GetNames()
        {
            FeMesh mesh = GetMeshOrNull();
            // With no mesh the collection reads as having no surfaces instead of failing.
            return mesh == null ? new string[0] : mesh.Surfaces.Keys.ToArray();
        }

        public FeSurface GetSurface(string name)
        {
            FeMesh mesh = GetMeshOrNull();
            FeSurface surface;
            // Null for no mesh, a null name or no match; ResolveSurface turns that result into an
            // error.
            return mesh != null && name != null && mesh.Surfaces.TryGetValue(name, out surface)
                ? surface
                : null;
        }

        public FeSurface ResolveSurface(string name)
        {
            FeSurface surface = GetSurface(name);
            if (surface == null)
            {
                throw new PythonAPIException("The surface '" + name + "' does not exist.");
            }
            return surface;
        }

        public void Add(string name, SelectionAPI selection, string surfaceType)
        {
            ValidateNewName(name, null);
            // The type text is parsed before the surface is built, so a bad surface_type is
            // reported before the selection is compiled. Without a type the surface is Element.
            FeSurfaceType type = ToSurfaceType(surfaceType, FeSurfaceType.Element);
            FeSurface surface = BuildFromSelection(name, selection);
            // BuildFromSelection leaves the type unset, so it is assigned here after construction;
            // AddFromNodeSet does the same.
            surface.Type = type;
            EnsureCommandsAvailable();
            ModelGateway.AddSurface(surface);
        }

        public void AddFromNodeSet(string name, string nodeSetName, string surfaceType)
        {
            ValidateNewName(name, null);
            FeSurfaceType type = ToSurfaceType(surfaceType, FeSurfaceType.Element);
            // Null as the existing surface means only a node set present in the mesh is accepted
            // when adding.
            FeSurface surface = BuildFromNodeSet(name, nodeSetName, null);
            surface.Type = type;
            EnsureCommandsAvailable();
            ModelGateway.AddSurface(surface);
        }

        /// <summary>
        /// Replaces by a selection. Without a selection, a surface created from a selection is kept
        /// with its own selection.
        /// </summary>
        public void Replace(string oldName, string name, SelectionAPI selection, string surfaceType)
        {
            FeSurface surface = ResolveSurface(oldName);
            RefuseInternal(surface, "surface", "replaced");
            string newName = name == null ? surface.Name : name;
            ValidateNewName(newName, surface.Name);
            // A missing surface_type keeps the surface's current type, unlike Add, where it falls
            // back to Element.
            FeSurfaceType type = ToSurfaceType(surfaceType, surface.Type);
            FeSurface replacement;
            if (selection == null)
            {
                // Reusing the surface needs both a Selection origin and stored CreationData, so a
                // surface made from a node set or without creation data is refused. Otherwise the
                // copy constructor carries its definition under the new name.
                if (surface.CreatedFrom != FeSurfaceCreatedFrom.Selection || surface.CreationData == null)
                {
                    throw new PythonAPIException("The argument 'selection' must be given, because the " +
                        "surface is not created from a selection.");
                }
                replacement = new FeSurface(surface);
                replacement.Name = newName;
            }
            else
            {
                replacement = BuildFromSelection(newName, selection);
            }
            // The type is applied in both branches, so even a surface that keeps its own selection
            // can change type.
            replacement.Type = type;
            EnsureCommandsAvailable();
            ModelGateway.ReplaceSurface(surface.Name, replacement);
        }

        public void ReplaceFromNodeSet(string oldName, string name, string nodeSetName, string surfaceType)
        {
            FeSurface surface = ResolveSurface(oldName);
            RefuseInternal(surface, "surface", "replaced");
            string newName = name == null ? surface.Name : name;
            ValidateNewName(newName, surface.Name);
            FeSurfaceType type = ToSurfaceType(surfaceType, surface.Type);
            // With no node_set_name the surface must already come from a node set, and that stored
            // name is reused. GetKeptNodeSetName refuses the call otherwise.
            string usedNodeSetName = nodeSetName != null ? nodeSetName : GetKeptNodeSetName(surface);
            // The old surface is passed so that its own node set name is still accepted after that
            // set has been renamed or removed.
            FeSurface replacement = BuildFromNodeSet(newName, usedNodeSetName, surface);
            replacement.Type = type;
            EnsureCommandsAvailable();
            ModelGateway.ReplaceSurface(surface.Name, replacement);
        }

        public void Duplicate(string[] names)
        {
            foreach (string duplicatedName in names)
            {
                // The whole batch is checked before any change, so one internal surface refuses
                // them all. Unknown names pass this check and are left to the gateway.
                RefuseInternal(GetSurface(duplicatedName), "surface", "duplicated");
            }
            EnsureCommandsAvailable();
            ModelGateway.DuplicateSurfaces(names);
        }

        public void Remove(string[] names)
        {
            foreach (string removedName in names)
            {
                RefuseInternal(GetSurface(removedName), "surface", "removed");
            }
            EnsureCommandsAvailable();
            ModelGateway.RemoveSurfaces(names);
        }

        public void Rename(NamedClass item, string newName)
        {
            RefuseInternal(item, "surface", "renamed");
            ValidateNewName(newName, item.Name);
            EnsureCommandsAvailable();
            ModelGateway.RenameModelItem(item, newName, null);
        }

        private FeSurface BuildFromSelection(string name, SelectionAPI selection)
        {
            SelectionCompilation compilation = CompileModelSelection(selection, "surfaces");
            // The ids and the compiled selection both go into the constructor. CreatedFrom is
            // marked Selection, which is what Replace without a selection requires.
            return new FeSurface(name, compilation.Ids, compilation.Selection)
            {
                CreatedFrom = FeSurfaceCreatedFrom.Selection
            };
        }

        private static FeSurfaceType ToSurfaceType(string surfaceType, FeSurfaceType keptType)
        {
            // Null keeps keptType. Any other text is converted by ToEnum, with surface_type as the
            // argument name for its messages.
            return surfaceType == null ? keptType
                : PythonValueConverter.ToEnum<FeSurfaceType>(surfaceType, "surface_type");
        }

        private static string GetKeptNodeSetName(FeSurface surface)
        {
            if (surface.CreatedFrom != FeSurfaceCreatedFrom.NodeSet ||
                surface.CreatedFromNodeSetName == null)
            {
                throw new PythonAPIException("The argument 'node_set_name' must be given, because the " +
                    "surface is not created from a node set.");
            }
            return surface.CreatedFromNodeSetName;
        }

        private FeSurface BuildFromNodeSet(string name, string nodeSetName, FeSurface existing)
        {
            // A whitespace-only name such as "  " trims to length 0 and is refused as empty.
            if (nodeSetName == null || nodeSetName.Trim().Length == 0)
            {
                throw new PythonAPIException("The argument 'node_set_name' must not be empty.");
            }
            FeMesh mesh = GetMeshOrNull();
            FeNodeSet nodeSet = null;
            string existingNodeSetName;
            // A node set present in the mesh is checked first. If it is internal it is refused;
            // otherwise the set's own Name is recorded.
            if (mesh != null && mesh.NodeSets.TryGetValue(nodeSetName, out nodeSet))
            {
                RefuseInternalArgument(nodeSet, "node set", "node_set_name");
                existingNodeSetName = nodeSet.Name;
            }
            else if (existing != null && existing.CreatedFrom == FeSurfaceCreatedFrom.NodeSet &&
                     PythonNameComparer.AreSame(nodeSetName, existing.CreatedFromNodeSetName))
            {
                existingNodeSetName = existing.CreatedFromNodeSetName;
            }
            else
            {
                // Any other unknown name is an error, and so is every unknown name when adding.
                throw new PythonAPIException("The node set '" + nodeSetName + "' does not exist.");
            }
            // The surface is made from the node set name alone; no ids are resolved here.
            return new FeSurface(name, existingNodeSetName)
            {
                CreatedFrom = FeSurfaceCreatedFrom.NodeSet
            };
        }
    }
}
