/*
 * Describes the order of an ordered dictionary's items as a tree. A node is an item holding a key,
 * or a group holding an id, a name and child nodes, and a node is a group exactly when its child
 * list exists. A layout deep-copies the node tree it is built from, so later edits to that tree do
 * not reach it. The interface declares how a dictionary takes and applies such layouts and
 * creates, renames, removes and moves groups and items.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CaeGlobals
{
    /// <summary>
    /// A node of the item layout of an ordered dictionary: an item, named by its key, or a group of nodes.
    /// </summary>
    [Serializable]
    public class OrderedDictionaryItemNode<TKey>
    {
        // Variables                                                                                                                
        private TKey _key;
        /// <summary>
        /// This stays Guid.Empty for items; only CreateGroup and Copy set it.
        /// </summary>
        private Guid _id;
        private string _name;
        /// <summary>
        /// Null marks an item, and a list, possibly empty, marks a group; IsItem and IsGroup read
        /// only this field.
        /// </summary>
        private List<OrderedDictionaryItemNode<TKey>> _children;


        // Properties                                                                                                               
        public bool IsItem { get { return _children == null; } }
        public bool IsGroup { get { return _children != null; } }
        public TKey Key { get { return _key; } set { _key = value; } }
        public Guid Id { get { return _id; } }
        public string Name { get { return _name; } set { _name = value; } }
        /// <summary>
        /// The list itself is returned, so callers can add or remove a group's children in place;
        /// for an item it is null.
        /// </summary>
        public IList<OrderedDictionaryItemNode<TKey>> Children { get { return _children; } }


        // Constructors                                                                                                             
        private OrderedDictionaryItemNode()
        {
        }


        // Methods                                                                                                                  
        public static OrderedDictionaryItemNode<TKey> CreateItem(TKey key)
        {
            return new OrderedDictionaryItemNode<TKey>() { _key = key };
        }
        public static OrderedDictionaryItemNode<TKey> CreateGroup(Guid id, string name)
        {
            return new OrderedDictionaryItemNode<TKey>()
            {
                _id = id,
                _name = name,
                _children = new List<OrderedDictionaryItemNode<TKey>>()
            };
        }
        public OrderedDictionaryItemNode<TKey> Copy()
        {
            OrderedDictionaryItemNode<TKey> copy = new OrderedDictionaryItemNode<TKey>()
            {
                _key = _key,
                _id = _id,
                _name = _name
            };
            // Copies the whole subtree recursively. The key is assigned rather than cloned, so a
            // reference-type key is shared by the copy and the original.
            if (_children != null) copy._children = _children.Select(child => child.Copy()).ToList();
            return copy;
        }
    }

    /// <summary>
    /// The item layout of an ordered dictionary: its items and groups of items, in order.
    /// </summary>
    [Serializable]
    public class OrderedDictionaryItemLayout<TKey>
    {
        // Variables                                                                                                                
        private List<OrderedDictionaryItemNode<TKey>> _nodes;


        // Properties                                                                                                               
        public IList<OrderedDictionaryItemNode<TKey>> Nodes { get { return _nodes; } }


        // Constructors                                                                                                             
        public OrderedDictionaryItemLayout(IEnumerable<OrderedDictionaryItemNode<TKey>> nodes)
        {
            // Copying each node keeps the layout independent of the given nodes, both their later
            // edits and their lists of children.
            _nodes = nodes.Select(node => node.Copy()).ToList();
        }
    }

    public interface IOrderedDictionaryItemLayout<TKey>
    {
        IEqualityComparer<TKey> Comparer { get; }
        ICollection<TKey> Keys { get; }
        bool ContainsKey(TKey key);
        OrderedDictionaryItemLayout<TKey> GetItemLayoutSnapshot();
        void SetItemLayout(OrderedDictionaryItemLayout<TKey> layout);
        void RestoreItemLayout(OrderedDictionaryItemLayout<TKey> layout);
        /// <summary>
        /// This overload returns the id of the new group, while the next one is given the id to
        /// use.
        /// </summary>
        Guid CreateGroup(string groupName, Guid? parentGroupId, int index);
        void CreateGroup(Guid groupId, string groupName, Guid? parentGroupId, int index);
        void RenameGroup(Guid groupId, string groupName);
        void RemoveGroup(Guid groupId);
        void MoveItems(IEnumerable<TKey> keys, Guid? targetGroupId, int index);
        void MoveGroup(Guid groupId, Guid? targetGroupId, int index);
    }
}
