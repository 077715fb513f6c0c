/*
 * Generic base for named collections of model items exposed to Python, giving list-like access by
 * name or by position (negative positions included), iteration, length and membership, plus batch
 * duplicate, remove, activate and deactivate and single rename. Subclasses supply the name list,
 * exact lookup, item views and the changes themselves. The base handles name resolution: an exact
 * GetItem first, then a PythonNameComparer scan, so every operation hands subclasses the stored
 * spelling. Nothing is cached: each call reads the names again, and item views are created per
 * access from a name.
 */
using CaeGlobals;
using CaeModel;
using System;
using System.Collections;
using System.Collections.Generic;

namespace APIs.Python.Model
{
    public abstract class ModelItemsAPI<TItem, TItemAPI> : BaseAPI, IReadOnlyList<TItemAPI> where TItem : NamedClass
    {
        private readonly string _itemTypeName;

        /// <summary>
        /// Computed on each access from a fresh name list.
        /// </summary>
        public int Count => GetItemNames().Length;

        protected ModelItemsAPI(string itemTypeName)
        {
            _itemTypeName = itemTypeName;
        }

        /// <summary>
        /// Converts the key to text and resolves it like get, so lookup goes by name.
        /// </summary>
        public TItemAPI __getitem__(object name) => this[PythonValueConverter.ToText(name, "name", false)];

        /// <summary>
        /// Creates the view from the stored item's name rather than the caller's spelling.
        /// </summary>
        public TItemAPI this[string name] => CreateItemAPI(ResolveItem(name).Name);

        TItemAPI IReadOnlyList<TItemAPI>.this[int index]
        {
            get
            {
                string[] names = GetItemNames();
                // Negative positions count from the end. With three names, -1 maps to 2, and -4
                // maps to -1 and is refused.
                int resolvedIndex = index < 0 ? names.Length + index : index;
                if (resolvedIndex < 0 || resolvedIndex >= names.Length)
                    throw new PythonAPIException("The " + _itemTypeName + " index " + index + " is out of range.");
                return CreateItemAPI(names[resolvedIndex]);
            }
        }

        /// <summary>
        /// Iterates the name array taken at the start and creates each view lazily as the loop
        /// advances.
        /// </summary>
        public IEnumerator<TItemAPI> GetEnumerator()
        {
            foreach (string name in GetItemNames())
                yield return CreateItemAPI(name);
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public int __len__() => GetItemNames().Length;

        [PythonAPI("Returns the names of the items in the collection.", Returns = "StringList")]
        public StringListAPI get_names() => new StringListAPI(GetItemNames());

        public bool __contains__(object name) => contains(name);

        [PythonAPI("Returns true if an item with the specified name exists. The name is compared regardless of case, the way the item is found by get and by indexing.", Arguments = "name: str", Returns = "bool")]
        public bool contains(object name)
        {
            // Passes true so a None name reaches the null check below and gives false instead of
            // an exception.
            string resolvedName = PythonValueConverter.ToText(name, "name", true);
            return resolvedName != null && FindItem(resolvedName) != null;
        }

        [PythonAPI("Returns the item with the specified name.", Arguments = "name: str")]
        public TItemAPI get(object name) => this[PythonValueConverter.ToText(name, "name", false)];

        [PythonAPI("Returns the first item in the collection.")]
        public TItemAPI first()
        {
            string[] names = GetItemNames();
            if (names.Length == 0)
                throw new PythonAPIException("The " + _itemTypeName + " collection is empty.");
            return this[names[0]];
        }

        [PythonAPI("Returns the last item in the collection.")]
        public TItemAPI last()
        {
            string[] names = GetItemNames();
            if (names.Length == 0)
                throw new PythonAPIException("The " + _itemTypeName + " collection is empty.");
            return this[names[names.Length - 1]];
        }

        [PythonAPI("Duplicates the named items using command history. A name given twice is refused.", Arguments = "names: list[str] or str", Returns = "None")]
        public void duplicate(object names)
        {
            // ResolveNames refuses empty and repeated input and resolves every name before the
            // subclass is called, so an unknown name stops the whole batch.
            DuplicateItems(ResolveNames(names, "names"));
        }

        [PythonAPI("Removes the named items using command history. A name given twice is refused.", Arguments = "names: list[str] or str", Returns = "None")]
        public void remove(object names)
        {
            RemoveItems(ResolveNames(names, "names"));
        }

        [PythonAPI("Activates the named items using command history. A name given twice is refused.", Arguments = "names: list[str] or str", Returns = "None")]
        public void activate(object names)
        {
            // All items are resolved before SetItemsActive is called, so an unknown name changes
            // none of them.
            SetItemsActive(ResolveItems(names), true);
        }

        [PythonAPI("Deactivates the named items using command history. A deactivated item is kept in the model but is not written to the solver input file. A name given twice is refused.", Arguments = "names: list[str] or str", Returns = "None")]
        public void deactivate(object names)
        {
            SetItemsActive(ResolveItems(names), false);
        }

        [PythonAPI("Renames an item using command history.", Arguments = "old_name: str, new_name: str", Returns = "None")]
        public void rename(object old_name, object new_name)
        {
            string oldName = PythonValueConverter.ToText(old_name, "old_name", false);
            string newName = PythonValueConverter.ToText(new_name, "new_name", false);
            TItem item = ResolveItem(oldName);
            // The current name is passed as allowed to the format check. Subclasses can permit
            // extra characters through GetAdditionalNameCharacters.
            PythonNameComparer.ValidateFormat(newName, "new_name", item.Name, GetAdditionalNameCharacters());
            // Only an ordinally identical name is a no-op. For example, renaming 'Ori-1' to
            // 'ori-1' still reaches RenameItem.
            if (string.Equals(item.Name, newName, StringComparison.Ordinal))
                return;
            RenameItem(item, newName);
        }

        public override string ToString()
        {
            string[] names = GetItemNames();
            return GetType().Name + "(count=" + names.Length + ", names=" + new StringListAPI(names) + ")";
        }

        protected abstract string[] GetItemNames();

        protected abstract TItem GetItem(string name);

        protected abstract TItemAPI CreateItemAPI(string name);

        /// <summary>
        /// Throws unless a subclass overrides it, so duplicating is available only where a
        /// collection opts in.
        /// </summary>
        protected virtual void DuplicateItems(string[] names) { throw new PythonAPIException("Duplicating a " + _itemTypeName + " is not supported."); }

        /// <summary>
        /// Null adds no characters to those the name format check allows.
        /// </summary>
        protected virtual HashSet<char> GetAdditionalNameCharacters() { return null; }

        /// <summary>
        /// Throws unless a subclass overrides it, so activation is available only where a
        /// collection opts in.
        /// </summary>
        protected virtual void SetItemsActive(TItem[] items, bool active) { throw new PythonAPIException("Activating and deactivating a " + _itemTypeName + " is not supported."); }

        protected abstract void RemoveItems(string[] names);

        protected abstract void RenameItem(TItem item, string newName);

        protected TItem ResolveItem(string name)
        {
            if (name == null)
                throw new PythonAPIException("The " + _itemTypeName + " name must not be None.");
            TItem item = FindItem(name);
            if (item == null)
                throw new PythonAPIException("The " + _itemTypeName + " '" + name + "' does not exist.");
            return item;
        }

        /// <summary>
        /// Returns null instead of throwing, which lets both contains and ResolveItem use it. When
        /// the exact lookup misses, every name is scanned, so the cost grows with the collection
        /// size.
        /// </summary>
        private TItem FindItem(string name)
        {
            TItem item = GetItem(name);
            if (item != null)
                return item;
            foreach (string existingName in GetItemNames())
            {
                if (PythonNameComparer.AreSame(existingName, name))
                    return GetItem(existingName);
            }
            return null;
        }

        protected TItem[] ResolveItems(object names)
        {
            string[] resolvedNames = ResolveNames(names, "names");
            TItem[] items = new TItem[resolvedNames.Length];
            for (int i = 0; i < resolvedNames.Length; i++)
                items[i] = ResolveItem(resolvedNames[i]);
            return items;
        }

        protected string[] ResolveNames(object names, string argumentName)
        {
            // Accepts a single string or a list of strings.
            string[] values = PythonStringListConverter.ToStringArrayOrSingle(names, argumentName);
            if (values == null || values.Length == 0)
                throw new PythonAPIException("The argument '" + argumentName + "' must not be empty.");
            // Repeats are refused before any name is resolved.
            PythonNameComparer.RefuseRepeated(values, argumentName);
            string[] resolvedNames = new string[values.Length];
            for (int i = 0; i < values.Length; i++)
                resolvedNames[i] = ResolveItem(values[i]).Name;
            return resolvedNames;
        }
    }
}
