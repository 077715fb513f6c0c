using System;
using System.Collections.Generic;

namespace APIs.Python.Model
{
    /// <summary>
    /// A folder of the stored tree layout, with its entries in view order. Used to read a
    /// layout back; setting a layout is done with a plain OrderedDictionaryItemLayout.
    /// </summary>
    internal class TreeLayoutGroup
    {
        private readonly string _name;
        private readonly Guid _id;
        /// <summary>
        /// Holds strings and nested groups together, so readers must test each entry's type.
        /// </summary>
        private readonly List<object> _entries;

        public string Name { get { return _name; } }

        public Guid Id { get { return _id; } }

        /// <summary>
        /// The new item names in view order, and TreeLayoutGroups for subfolders.
        /// </summary>
        public List<object> Entries { get { return _entries; } }

        public TreeLayoutGroup(string name, Guid id, List<object> entries)
        {
            _name = name;
            _id = id;
            // The list is stored as given, not copied, so changes made by the caller show through
            // Entries.
            _entries = entries;
        }
    }
}
