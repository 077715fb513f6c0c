using System.Collections.Generic;
using System.Linq;
using CaeGlobals;
using CaeMesh;

namespace APIs.Python.Model {
    /// <summary>Resolves the named element sets of the mesh and owns the validation that the element set methods share.</summary>
    internal class ElementSetService : RegionService {
        public ElementSetService(ModelResolver modelResolver, SelectionService selectionService, IPythonModelGateway modelGateway)
            : base(modelResolver, selectionService, modelGateway) { }

        /// <summary>
        /// Element set names may also contain '@', on top of the characters the base class allows.
        /// ElementSetsAPI allows the same character, so the two sets must stay in step.
        /// </summary>
        protected override HashSet<char> GetAdditionalNameCharacters() {
            return new HashSet<char>(new[] { '@' });
        }

        /// <summary>The names of the model element sets, visible and internal ones alike, hidden ones included.</summary>
        public string[] GetNames() {
            FeMesh mesh = GetMeshOrNull();
            // With no mesh this returns an empty array rather than null, so callers can always
            // iterate.
            return mesh == null ? new string[0] : mesh.ElementSets.Keys.ToArray();
        }

        /// <summary>Returns the named element set, or null when no element sets exist or none matches.</summary>
        public FeElementSet GetElementSet(string name) {
            FeMesh mesh = GetMeshOrNull();
            if (mesh != null && name != null) {
                FeElementSet elementSet;
                if (mesh.ElementSets.TryGetValue(name, out elementSet)) return elementSet;
            }
            return null;
        }

        /// <summary>Returns the named element set and throws a PythonAPIException when it does not exist.</summary>
        public FeElementSet ResolveElementSet(string name) {
            FeElementSet elementSet = GetElementSet(name);
            if (elementSet == null) throw new PythonAPIException("The element set '" + name + "' does not exist.");
            return elementSet;
        }

        /// <summary>The ids of the elements of an element set.</summary>
        /// <remarks>A mesh part based element set stores part ids, so its elements are gathered through the parts themselves.</remarks>
        public int[] GetElementIds(FeElementSet elementSet) {
            // A set without labels has no elements, whichever way it was created.
            if (elementSet.Labels == null) return new int[0];
            //a static element set stores its elements in the element set itself
            if (elementSet.CreatedFromParts == false) return elementSet.Labels;
            //a mesh part based element set stores its part ids, so the elements are gathered from the parts
            FeMesh mesh = GetMeshOrNull();
            // A HashSet drops elements that appear in more than one part. The result is sorted
            // ascending, so parts {3, 1} and {1, 2} give [1, 2, 3].
            var ids = new HashSet<int>();
            foreach (int partId in elementSet.Labels) {
                // Without a mesh, or when a part id no longer resolves, that part adds nothing
                // instead of throwing.
                BasePart part = mesh == null ? null : mesh.GetPartFromId(partId);
                if (part != null && part.Labels != null) ids.UnionWith(part.Labels);
            }
            return ids.OrderBy(id => id).ToArray();
        }

        /// <summary>Adds an element set from an element selection, recording it as command history.</summary>
        public void Add(string name, SelectionAPI selection) {
            // The name is checked before the selection is compiled. All checks run before the
            // gateway call, so a failure records nothing.
            ValidateNewName(name, null);
            FeElementSet elementSet = Build(name, selection);
            EnsureCommandsAvailable();
            ModelGateway.AddElementSet(elementSet);
        }

        /// <summary>Replaces an element set from an element selection, recording it as command history.</summary>
        /// <remarks>Without a selection the kept element set is cloned under the new name.</remarks>
        public void Replace(string oldName, string name, SelectionAPI selection) {
            FeElementSet oldElementSet = ResolveElementSet(oldName);
            RefuseInternal(oldElementSet, "element set", "replaced");
            // A null name keeps the current name.
            string newName = name ?? oldElementSet.Name;
            ValidateNewName(newName, oldElementSet.Name);
            FeElementSet elementSet;
            if (selection == null) {
                // Cloning is only allowed for a set that carries creation data. Otherwise the
                // caller must give a selection.
                if (oldElementSet.CreationData == null) {
                    throw new PythonAPIException("The argument 'selection' must be given, because the element set '" + oldElementSet.Name +
                        "' was not created from a selection.");
                }
                elementSet = oldElementSet.DeepClone();
                elementSet.Name = newName;
            }
            else elementSet = Build(newName, selection);
            EnsureCommandsAvailable();
            // The stored name of the resolved set is used, not the argument as it was typed.
            ModelGateway.ReplaceElementSet(oldElementSet.Name, elementSet);
        }

        /// <summary>Duplicates named element sets as command history.</summary>
        public void Duplicate(string[] names) {
            // Every name is checked before anything is recorded, so one refused set stops the
            // whole batch.
            foreach (string name in names) RefuseInternal(GetElementSet(name), "element set", "duplicated");
            EnsureCommandsAvailable();
            ModelGateway.DuplicateElementSets(names);
        }

        /// <summary>Removes named element sets or folders as command history.</summary>
        public void Remove(string[] names) {
            foreach (string name in names) RefuseInternal(GetElementSet(name), "element set", "removed");
            EnsureCommandsAvailable();
            ModelGateway.RemoveElementSets(names);
        }

        /// <summary>Renames an element set as command history.</summary>
        public void Rename(NamedClass item, string newName) {
            RefuseInternal(item, "element set", "renamed");
            ValidateNewName(newName, item.Name);
            EnsureCommandsAvailable();
            ModelGateway.RenameModelItem(item, newName, null);
        }

        /// <summary>Converts named element sets into mesh parts as command history.</summary>
        public void ConvertToMeshParts(string[] names) {
            foreach (string name in names) RefuseInternal(GetElementSet(name), "element set", "converted to mesh parts");
            EnsureCommandsAvailable();
            ModelGateway.ConvertElementSetsToMeshParts(names);
        }

        private FeElementSet Build(string name, SelectionAPI selection) {
            SelectionCompilation compilation = CompileModelSelection(selection, "elements");
            // The compiled ids serve both as the element labels and as the creation ids.
            return new FeElementSet(name, compilation.Ids, false) { CreationData = compilation.Selection, CreationIds = compilation.Ids };
        }
    }
}
