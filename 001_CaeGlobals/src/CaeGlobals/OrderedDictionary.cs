/*
 * Keeps values by key together with a tree of item and group nodes that fixes their order. Three
 * structures are kept in step: _dictionary holds the values, _nodes holds the layout, and _keys is
 * the flat list of keys read from the layout depth first. Enumeration, Keys, Values and Count all
 * use _keys. Add and Remove change all three structures directly, while each method that moves or
 * renames items ends by rebuilding _keys with UpdateKeys. Groups are found by Guid at any depth
 * and items by the dictionary's comparer, so with a case-insensitive comparer "a" and "A" are the
 * same item.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace CaeGlobals
{
    /// <summary>
    /// A dictionary that keeps its items in order. The items may be arranged in groups (the item layout); the order of
    /// the items is the order in which the layout holds them.
    /// </summary>
    [Serializable]
    public class OrderedDictionary<TKey, TValue> : IDictionary<TKey, TValue>, IOrderedDictionaryItemLayout<TKey>
    {
        // Variables                                                                                                                
        private string _description;
        /// <summary>
        /// Holds the values; lookups, ContainsKey and every duplicate check go through its
        /// comparer.
        /// </summary>
        private Dictionary<TKey, TValue> _dictionary;
        /// <summary>
        /// The keys in layout order, depth first through the groups; each key of _dictionary
        /// appears here once.
        /// </summary>
        private List<TKey> _keys;
        /// <summary>
        /// The top-level nodes of the layout; a group node holds its own child list, and each item
        /// appears in exactly one list of the tree.
        /// </summary>
        private List<OrderedDictionaryItemNode<TKey>> _nodes;


        // Properties                                                                                                               
        public IEqualityComparer<TKey> Comparer { get { return _dictionary.Comparer; } }
        public int Count { get { return _keys.Count; } }
        public bool IsReadOnly { get { return false; } }
        public ICollection<TKey> Keys { get { return _keys.AsReadOnly(); } }
        /// <summary>
        /// A new list in layout order on each call, so later changes to the dictionary do not show
        /// in it.
        /// </summary>
        public ICollection<TValue> Values { get { return _keys.Select(key => _dictionary[key]).ToList().AsReadOnly(); } }
        public TValue this[TKey key]
        {
            get { return _dictionary[key]; }
            // Setting an existing key changes only its value and leaves its place in the layout; a
            // new key is added at the end of the top level.
            set
            {
                if (_dictionary.ContainsKey(key)) _dictionary[key] = value;
                else Add(key, value);
            }
        }


        // Constructors                                                                                                             
        public OrderedDictionary(string description)
            : this(description, null)
        {
        }
        public OrderedDictionary(string description, IEqualityComparer<TKey> comparer)
        {
            _description = description;
            // A null comparer makes the dictionary use the default equality of TKey.
            _dictionary = new Dictionary<TKey, TValue>(comparer);
            _keys = new List<TKey>();
            _nodes = new List<OrderedDictionaryItemNode<TKey>>();
        }


        // Methods                                                                                                                  
        public void Add(TKey key, TValue value)
        {
            // A duplicate throws before anything is changed, so the three structures stay in step.
            if (_dictionary.ContainsKey(key))
                throw new CaeException("The " + _description + " already contains an item named '" + key + "'.");
            //
            _dictionary.Add(key, value);
            _keys.Add(key);
            // The new item goes last at the top level, which is also the last place of the
            // depth-first order, so appending to _keys keeps it equal to the layout.
            _nodes.Add(OrderedDictionaryItemNode<TKey>.CreateItem(key));
        }
        public void Add(KeyValuePair<TKey, TValue> item)
        {
            Add(item.Key, item.Value);
        }
        public bool Remove(TKey key)
        {
            if (!_dictionary.TryGetValue(key, out TValue value)) return false;
            //
            TKey storedKey = _keys.First(k => Comparer.Equals(k, key));
            _dictionary.Remove(key);
            // List.Remove uses default equality, so the key is removed as stored: with a
            // case-insensitive comparer, Remove("A") finds and removes the stored "a".
            _keys.Remove(storedKey);
            // The item node is removed from whichever group holds it; that group stays even if it
            // becomes empty.
            RemoveItemNode(_nodes, key);
            return true;
        }
        public bool Remove(KeyValuePair<TKey, TValue> item)
        {
            return Remove(item.Key);
        }
        /// <summary>
        /// Replaces the item of the old key with the value under the new key, at the same place of the layout.
        /// </summary>
        public void Replace(TKey oldKey, TKey newKey, TValue newValue)
        {
            if (!_dictionary.ContainsKey(oldKey))
                throw new CaeException("The " + _description + " does not contain an item named '" + oldKey + "'.");
            // A new key equal to the old one under the comparer is allowed, so an item can be
            // renamed to another spelling of its own name, e.g. "a" to "A".
            if (!Comparer.Equals(oldKey, newKey) && _dictionary.ContainsKey(newKey))
                throw new CaeException("The " + _description + " already contains an item named '" + newKey + "'.");
            //
            _dictionary.Remove(oldKey);
            _dictionary.Add(newKey, newValue);
            // The node keeps its place in its group; only its key changes, and _keys is then
            // rebuilt from the layout.
            OrderedDictionaryItemNode<TKey> node = FindItemNode(_nodes, oldKey);
            node.Key = newKey;
            UpdateKeys();
        }
        public void Clear()
        {
            _dictionary.Clear();
            _keys.Clear();
            _nodes.Clear();
        }
        public bool ContainsKey(TKey key)
        {
            return _dictionary.ContainsKey(key);
        }
        /// <summary>
        /// True if the key is present and its value, if a named item, is valid.
        /// </summary>
        public bool ContainsValidKey(TKey key)
        {
            // A value that is a NamedClass counts only when its Valid is true; any other value
            // counts whenever the key is present.
            return _dictionary.TryGetValue(key, out TValue value) && (!(value is NamedClass namedClass) || namedClass.Valid);
        }
        public bool Contains(KeyValuePair<TKey, TValue> item)
        {
            return _dictionary.TryGetValue(item.Key, out TValue value) &&
                   EqualityComparer<TValue>.Default.Equals(value, item.Value);
        }
        public bool TryGetValue(TKey key, out TValue value)
        {
            return _dictionary.TryGetValue(key, out value);
        }
        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
        {
            foreach (KeyValuePair<TKey, TValue> entry in this) array[arrayIndex++] = entry;
        }
        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            // The keys are copied when enumeration starts, so reordering the layout while
            // enumerating does not disturb the loop over keys.
            foreach (TKey key in _keys.ToArray()) yield return new KeyValuePair<TKey, TValue>(key, _dictionary[key]);
        }
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        // Item layout
        public OrderedDictionaryItemLayout<TKey> GetItemLayoutSnapshot()
        {
            return new OrderedDictionaryItemLayout<TKey>(_nodes);
        }
        /// <summary>
        /// Sets the layout. An item the layout does not hold is kept at the end; a key of the layout that is not an item
        /// is left out.
        /// </summary>
        public void SetItemLayout(OrderedDictionaryItemLayout<TKey> layout)
        {
            // Records the items already placed, with the dictionary's comparer, so an item named
            // twice in the layout is kept only at its first place.
            HashSet<TKey> placed = new HashSet<TKey>(Comparer);
            // Example: with items a, b, c and a layout of group G holding c and x, followed by a,
            // the nodes become G[c], a, b and the keys c, a, b; x is dropped because it is not an
            // item.
            _nodes = CopyNodes(layout.Nodes, placed);
            foreach (TKey key in _keys)
            {
                if (!placed.Contains(key)) _nodes.Add(OrderedDictionaryItemNode<TKey>.CreateItem(key));
            }
            UpdateKeys();
        }
        /// <summary>
        /// Sets the layout the dictionary had, as SetItemLayout.
        /// </summary>
        public void RestoreItemLayout(OrderedDictionaryItemLayout<TKey> layout)
        {
            SetItemLayout(layout);
        }
        /// <summary>
        /// Creates an empty group with a new id and returns the id.
        /// </summary>
        public Guid CreateGroup(string groupName, Guid? parentGroupId, int index)
        {
            Guid groupId = Guid.NewGuid();
            CreateGroup(groupId, groupName, parentGroupId, index);
            return groupId;
        }
        /// <summary>
        /// Creates an empty group at the index of the children of the parent group, or of the top level for null.
        /// </summary>
        public void CreateGroup(Guid groupId, string groupName, Guid? parentGroupId, int index)
        {
            // Ids must be unique across the whole tree, since groups are looked up by id at any
            // depth.
            if (FindGroupNode(_nodes, groupId) != null)
                throw new CaeException("The " + _description + " already contains a group with the id '" + groupId + "'.");
            //
            IList<OrderedDictionaryItemNode<TKey>> siblings = GetChildren(parentGroupId);
            // A new group is empty, so _keys needs no rebuild.
            siblings.Insert(ClampIndex(index, siblings.Count), OrderedDictionaryItemNode<TKey>.CreateGroup(groupId, groupName));
        }
        public void RenameGroup(Guid groupId, string groupName)
        {
            GetGroup(groupId).Name = groupName;
        }
        /// <summary>
        /// Removes the group; its children take its place.
        /// </summary>
        public void RemoveGroup(Guid groupId)
        {
            OrderedDictionaryItemNode<TKey> group = GetGroup(groupId);
            IList<OrderedDictionaryItemNode<TKey>> siblings = FindParentList(_nodes, group);
            int index = siblings.IndexOf(group);
            siblings.RemoveAt(index);
            // The children keep their order and take the group's index, so the depth-first order
            // of the keys is unchanged; nested groups stay groups.
            for (int i = 0; i < group.Children.Count; i++) siblings.Insert(index + i, group.Children[i]);
            UpdateKeys();
        }
        /// <summary>
        /// Moves the items into the group, or to the top level for null, starting at the index of its children.
        /// </summary>
        public void MoveItems(IEnumerable<TKey> keys, Guid? targetGroupId, int index)
        {
            List<OrderedDictionaryItemNode<TKey>> moved = new List<OrderedDictionaryItemNode<TKey>>();
            // The target is looked up first, so a missing group throws before any node is moved.
            IList<OrderedDictionaryItemNode<TKey>> siblings = GetChildren(targetGroupId);
            // Every key is checked before any node is removed, so a missing or repeated key throws
            // and leaves the layout as it was.
            foreach (TKey key in keys)
            {
                OrderedDictionaryItemNode<TKey> node = FindItemNode(_nodes, key);
                if (node == null || moved.Contains(node))
                    throw new CaeException("The " + _description + " does not contain an item named '" + key + "'.");
                moved.Add(node);
            }
            // Nodes are taken out before the index is clamped and used, so the index counts the
            // siblings without the moved items: with siblings a, b, c, d, moving a to index 2
            // gives b, c, a, d.
            foreach (OrderedDictionaryItemNode<TKey> node in moved) FindParentList(_nodes, node).Remove(node);
            //
            index = ClampIndex(index, siblings.Count);
            // The moved items keep the order in which keys listed them.
            for (int i = 0; i < moved.Count; i++) siblings.Insert(index + i, moved[i]);
            UpdateKeys();
        }
        /// <summary>
        /// Moves the group into the target group, or to the top level for null, at the index of its children.
        /// </summary>
        public void MoveGroup(Guid groupId, Guid? targetGroupId, int index)
        {
            OrderedDictionaryItemNode<TKey> group = GetGroup(groupId);
            // Moving a group into itself or into a group inside it would detach it from the tree,
            // so both cases throw.
            if (targetGroupId != null &&
                (targetGroupId.Value == groupId || FindGroupNode(group.Children, targetGroupId.Value) != null))
                throw new CaeException("A group cannot be moved into itself.");
            //
            IList<OrderedDictionaryItemNode<TKey>> siblings = GetChildren(targetGroupId);
            // Removed before the insert, so the index counts the target's children without this
            // group.
            FindParentList(_nodes, group).Remove(group);
            siblings.Insert(ClampIndex(index, siblings.Count), group);
            UpdateKeys();
        }
        //
        private IList<OrderedDictionaryItemNode<TKey>> GetChildren(Guid? groupId)
        {
            if (groupId == null) return _nodes;
            return GetGroup(groupId.Value).Children;
        }
        private OrderedDictionaryItemNode<TKey> GetGroup(Guid groupId)
        {
            OrderedDictionaryItemNode<TKey> group = FindGroupNode(_nodes, groupId);
            if (group == null)
                throw new CaeException("The " + _description + " does not contain a group with the id '" + groupId + "'.");
            return group;
        }
        private static int ClampIndex(int index, int count)
        {
            // An index out of range appends: with 3 siblings, -1 or 5 both give 3.
            if (index < 0 || index > count) return count;
            return index;
        }
        private List<OrderedDictionaryItemNode<TKey>> CopyNodes(IEnumerable<OrderedDictionaryItemNode<TKey>> nodes,
                                                                HashSet<TKey> placed)
        {
            List<OrderedDictionaryItemNode<TKey>> copies = new List<OrderedDictionaryItemNode<TKey>>();
            foreach (OrderedDictionaryItemNode<TKey> node in nodes)
            {
                if (node.IsItem)
                {
                    // The key as stored in _keys is used, so the layout's spelling of a key does
                    // not replace the dictionary's.
                    TKey key = _keys.FirstOrDefault(k => Comparer.Equals(k, node.Key));
                    // A key that is not an item, or one already placed, is skipped.
                    if (_dictionary.ContainsKey(node.Key) && placed.Add(node.Key))
                        copies.Add(OrderedDictionaryItemNode<TKey>.CreateItem(key));
                }
                else
                {
                    // Groups are copied with their id and name even when none of their children
                    // remain.
                    OrderedDictionaryItemNode<TKey> group = OrderedDictionaryItemNode<TKey>.CreateGroup(node.Id, node.Name);
                    foreach (OrderedDictionaryItemNode<TKey> child in CopyNodes(node.Children, placed))
                        group.Children.Add(child);
                    copies.Add(group);
                }
            }
            return copies;
        }
        private void UpdateKeys()
        {
            // Rebuilds the flat order from the layout after nodes have been moved, renamed or
            // replaced.
            _keys.Clear();
            AddKeys(_nodes);
        }
        private void AddKeys(IEnumerable<OrderedDictionaryItemNode<TKey>> nodes)
        {
            foreach (OrderedDictionaryItemNode<TKey> node in nodes)
            {
                if (node.IsItem) _keys.Add(node.Key);
                else AddKeys(node.Children);
            }
        }
        private OrderedDictionaryItemNode<TKey> FindItemNode(IEnumerable<OrderedDictionaryItemNode<TKey>> nodes, TKey key)
        {
            foreach (OrderedDictionaryItemNode<TKey> node in nodes)
            {
                if (node.IsItem)
                {
                    // Items are matched with the dictionary's comparer, depth first.
                    if (Comparer.Equals(node.Key, key)) return node;
                }
                else
                {
                    OrderedDictionaryItemNode<TKey> found = FindItemNode(node.Children, key);
                    if (found != null) return found;
                }
            }
            return null;
        }
        private static OrderedDictionaryItemNode<TKey> FindGroupNode(IEnumerable<OrderedDictionaryItemNode<TKey>> nodes,
                                                                     Guid groupId)
        {
            foreach (OrderedDictionaryItemNode<TKey> node in nodes)
            {
                if (node.IsGroup)
                {
                    // Only groups are compared and entered; items have no id to match.
                    if (node.Id == groupId) return node;
                    OrderedDictionaryItemNode<TKey> found = FindGroupNode(node.Children, groupId);
                    if (found != null) return found;
                }
            }
            return null;
        }
        private static IList<OrderedDictionaryItemNode<TKey>> FindParentList(IList<OrderedDictionaryItemNode<TKey>> nodes,
                                                                             OrderedDictionaryItemNode<TKey> child)
        {
            // Returns the list that holds the node itself, the top level or a group's children, so
            // callers can remove or insert there; null if no list holds it.
            if (nodes.Contains(child)) return nodes;
            foreach (OrderedDictionaryItemNode<TKey> node in nodes)
            {
                if (node.IsGroup)
                {
                    IList<OrderedDictionaryItemNode<TKey>> found = FindParentList(node.Children, child);
                    if (found != null) return found;
                }
            }
            return null;
        }
        private void RemoveItemNode(IList<OrderedDictionaryItemNode<TKey>> nodes, TKey key)
        {
            OrderedDictionaryItemNode<TKey> node = FindItemNode(nodes, key);
            // A key with no node is ignored.
            if (node != null) FindParentList(nodes, node).Remove(node);
        }
    }
}
