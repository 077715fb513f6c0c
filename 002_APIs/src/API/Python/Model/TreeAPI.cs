/*
 * Gives Python scripts a way to read and reorganize the groups of a model tree in the geometry,
 * femodel and results views. Most public methods take the same path: they convert the raw
 * arguments, canonicalize the view and item type, run Validate and resolve the step, then read a
 * snapshot of the collection's layout through ResolveLayout. Every check runs against that
 * snapshot before one gateway call applies the change. set_layout replays the requested layout on
 * a preview dictionary instead. For part groups it also mirrors renames into the parts tree of the
 * other of geometry and femodel. The only state shared between calls is the resolver.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CaeGlobals;
using CaeModel;
using CaeMesh;
using Python.Runtime;

namespace APIs.Python.Model {
    /// <summary>
    /// Holds nothing but the resolver, so each call works from a fresh layout snapshot. Every check
    /// throws before the single gateway call that changes the tree, which means a failed check
    /// issues no change at all.
    /// </summary>
    public class TreeAPI: BaseAPI {

        /// <summary>
        /// These are the canonical view names. ToView returns these very strings, so later code can
        /// test the view with plain == against the same literals.
        /// </summary>
        private static readonly string[] _views = new string[] { "geometry", "femodel", "results" };
        private readonly static string[] _geometryItemTypes = new string[] { "parts", "mesh_setup_items" };
        /// <summary>
        /// These collections belong to the model itself. GetItemTypes appends the step owned
        /// collections after them, giving 21 names for the femodel view.
        /// </summary>
        private readonly static string[] _modelItemTypes = new string[] {
            "parts", "node_sets", "element_sets", "surfaces", "reference_points",
            "coordinate_systems", "materials", "sections", "material_orientations",
            "constraints", "surface_interactions", "contact_pairs", "distributions",
            "amplitudes", "initial_conditions", "jobs"};
        /// <summary>
        /// These collections live inside a step. IsOwnedByStep matches against this list, which
        /// makes step_name mandatory in Validate and sends the name through StepService in
        /// ToStepName.
        /// </summary>
        private readonly static string[] _stepItemTypes = new string[] {
            "history_outputs", "field_outputs", "boundary_conditions", "loads", "defined_fields"};
        /// <summary>
        /// No results collection is step owned, so Validate refuses any step_name in the results
        /// view.
        /// </summary>
        private readonly static string[] _resultItemTypes = new string[] {
            "parts", "node_sets", "element_sets", "surfaces", "reference_points", "coordinate_systems"};
        /// <summary>
        /// Supplies the model, the gateway that reads and changes tree layouts, and the
        /// availability check that runs before layouts are read or changed.
        /// </summary>
        private readonly ModelResolver _modelResolver;

        internal TreeAPI(ModelResolver modelResolver) {
            _modelResolver = modelResolver;
        }

        #region Methods

        /// <summary>
        /// Resolves the view while ignoring case and surrounding spaces, then wraps that view's
        /// list of types. An unknown view throws instead of giving an empty list.
        /// </summary>
        [PythonAPI("Returns the collections that can be organized in a model tree view. The " +
            "view is 'geometry', 'femodel' or 'results'.",
            Arguments = "view: str", Returns = "StringList")]
        public StringListAPI get_item_types(object view) {
            //
            return new StringListAPI(GetItemTypes(ToView(PythonValueConverter.ToText(view,
                "view"))));
        }

        /// <summary>
        /// Checks run in a fixed order before anything changes. First come the argument forms and
        /// the step. Next is the group id, which is generated with Guid.NewGuid when absent and
        /// rejected if any node of the tree already carries it. Then the parent, the index against
        /// the parent's child count, and the name among sibling groups are checked. For part trees
        /// the name is also checked among part and part group names. The gateway receives the id
        /// and parent id as the caller's text.
        /// </summary>
        [PythonAPI("Adds a model tree group and optionally moves items into it. The view is " +
            "'geometry', 'femodel' or 'results'. It returns the group id, which is generated " +
            "when it is not given. A step owned collection also needs the name of the step that " +
            "owns it. A group name follows the rules of a model item name, and a group of the " +
            "geometry or the mesh parts also shares the names of the parts.",
            Arguments = "view: str, item_type: str, group_name: str, group_id: str = None, " +
                "parent_group_id: str = None, target_index: int = 0, " +
                "item_names: list[str] = None, step_name: str = None",
            Returns = "str",
            Example = "group = pmx.model.tree.add_group('femodel', 'parts', 'Housing')")]
        public string add_group(object view, object item_type, object group_name,
                object group_id = null, object parent_group_id = null, object target_index = null,
                object item_names = null, object step_name = null) {
            //
            string viewName = PythonValueConverter.ToText(view, "view");
            string itemType = PythonValueConverter.ToText(item_type, "item_type");
            string groupName = PythonValueConverter.ToText(group_name, "group_name");
            string groupId = PythonValueConverter.ToText(group_id, "group_id", true);
            string parentId = PythonValueConverter.ToText(parent_group_id, "parent_group_id",
                true);
            string stepName = PythonValueConverter.ToText(step_name, "step_name", true);
            // An absent target_index places the group first under its parent.
            int index = PythonValueConverter.ToIntOrDefault(target_index, 0, "target_index");
            // Only spelling and case are canonicalized here. An unknown type comes back unchanged,
            // so Validate can list the allowed types in its message.
            itemType = ToItemType(viewName, itemType);
            // Validate also rejects a blank group name and a negative index. It returns the
            // canonical view name, which is used from here on.
            string treeView = Validate(viewName, itemType, stepName, groupName, index);
            // For a step owned collection, the given name is replaced by the name of the step that
            // StepService resolves.
            stepName = ToStepName(treeView, itemType, stepName);
            ValidateGroupName(groupName);
            // The text kept here, not the parsed Guid, is what the gateway receives and what the
            // method returns. A caller's id therefore comes back exactly as it was written.
            string id = groupId == null ? Guid.NewGuid().ToString() : groupId;
            Guid createdId = ValidateGroupId(id, "group_id");
            Guid? parent = null;
            if (parentId != null)
                parent = ValidateGroupId(parentId, "parent_group_id");
            string[] names = ToNames(item_names, "item_names");
            IOrderedDictionaryItemLayout<string> layout = ResolveLayout(treeView, itemType, stepName);
            IList<OrderedDictionaryItemNode<string>> nodes = layout.GetItemLayoutSnapshot().Nodes;
            Guid? foundParent;
            IList<OrderedDictionaryItemNode<string>> foundSiblings;
            // A null parent makes the search cover the whole tree from the top level. Any node
            // with this id, whether item or group, counts as a clash.
            if (FindNode(nodes, createdId, null, out foundParent, out foundSiblings) != null)
                throw new PythonAPIException("The group id '" + id + "' already exists in the " +
                    itemType + " tree of the " + treeView + " view.");
            // With no parent, the top-level nodes are the siblings. A parent id that is missing or
            // that names an item throws here.
            IList<OrderedDictionaryItemNode<string>> siblings = GetGroupChildren(nodes, parent,
                "parent_group_id", treeView, itemType);
            // The index may equal the child count, which places the group last. With 3 children,
            // indexes 0 to 3 are allowed.
            CheckTargetIndex(index, siblings.Count);
            // The new group is not in the tree yet, so no sibling needs to be skipped. The
            // comparison ignores case and uses the trimmed name.
            CheckSiblingGroupName(siblings, groupName, Guid.Empty, itemType);
            // Only the parts trees of the geometry and femodel views also share names with parts
            // and part groups.
            CheckPartGroupName(treeView, itemType, createdId, groupName);
            // Each name is mapped to the key as the collection stores it. Unknown or repeated
            // names throw before the group is created.
            if (names != null)
                names = ToStoredItemNames(layout, names, "item_names", treeView, itemType);
            EnsureCommandsAvailable();
            _modelResolver.ModelGateway.ChangeTreeLayout("CreateGroup", treeView, itemType, stepName,
                names, null, id, parentId, index, groupName);
            return id;
        }

        /// <summary>
        /// Finds the group at any depth, then checks the new name only against the other groups
        /// under the same parent. Part trees add the check against part and part group names.
        /// </summary>
        [PythonAPI("Renames a model tree group. The view is 'geometry', 'femodel' or " +
            "'results'. A group name follows the rules of a model item name.",
            Arguments = "view: str, item_type: str, group_id: str, group_name: str, " +
                "step_name: str = None",
            Returns = "None")]
        public void rename_group(object view, object item_type, object group_id, object group_name,
                object step_name = null) {
            //
            string viewName = PythonValueConverter.ToText(view, "view");
            string itemType = PythonValueConverter.ToText(item_type, "item_type");
            string groupId = PythonValueConverter.ToText(group_id, "group_id");
            string groupName = PythonValueConverter.ToText(group_name, "group_name");
            string stepName = PythonValueConverter.ToText(step_name, "step_name", true);
            itemType = ToItemType(viewName, itemType);
            // Index 0 only satisfies the non-negative check, since a rename does not move the
            // group.
            string treeView = Validate(viewName, itemType, stepName, groupName, 0);
            stepName = ToStepName(treeView, itemType, stepName);
            ValidateGroupName(groupName);
            Guid createdId = ValidateGroupId(groupId, "group_id");
            IOrderedDictionaryItemLayout<string> layout = ResolveLayout(treeView, itemType, stepName);
            Guid? parent;
            IList<OrderedDictionaryItemNode<string>> siblings;
            ResolveGroup(layout.GetItemLayoutSnapshot().Nodes, createdId, "group_id", treeView,
                itemType, out parent, out siblings);
            // The group itself is skipped, so giving it its own name in a different case is not a
            // clash.
            CheckSiblingGroupName(siblings, groupName, createdId, itemType);
            CheckPartGroupName(treeView, itemType, createdId, groupName);
            EnsureCommandsAvailable();
            // A rename carries no position, so the index is -1 and no parent is passed.
            _modelResolver.ModelGateway.ChangeTreeLayout("RenameGroup", treeView, itemType, stepName,
                null, null, groupId, null, -1, groupName);
        }

        /// <summary>
        /// Every id is parsed and checked for repeats first. Each group must then exist, and
        /// removing it must not lift one of its child groups beside a sibling group of the same
        /// name. All ids go to the gateway in one change only after every group has passed.
        /// </summary>
        [PythonAPI("Removes model tree groups. The items they hold stay in the tree. The view " +
            "is 'geometry', 'femodel' or 'results'.",
            Arguments = "view: str, item_type: str, group_ids: list[str] or str, " +
                "step_name: str = None",
            Returns = "None")]
        public void remove_groups(object view, object item_type, object group_ids,
                object step_name = null) {
            //
            string viewName = PythonValueConverter.ToText(view, "view");
            string itemType = PythonValueConverter.ToText(item_type, "item_type");
            string stepName = PythonValueConverter.ToText(step_name, "step_name", true);
            itemType = ToItemType(viewName, itemType);
            string treeView = Validate(viewName, itemType, stepName, null, 0);
            stepName = ToStepName(treeView, itemType, stepName);
            // Accepts a list of ids or a single id string.
            string[] ids = ToNames(group_ids, "group_ids");
            if (ids == null || ids.Length == 0)
                throw new PythonAPIException("The argument 'group_ids' must not be empty.");
            // Repeats are detected on parsed Guids, so the same id written once in upper and once
            // in lower case hex is still a repeat.
            var seen = new HashSet<Guid>();
            foreach (string groupId in ids) {
                if (!seen.Add(ValidateGroupId(groupId, "group_ids")))
                    throw new PythonAPIException("The group id '" + groupId + "' is given more " +
                        "than once in 'group_ids'.");
            }
            // One snapshot serves every id, so each group is checked against the tree as it stands
            // before any removal.
            IList<OrderedDictionaryItemNode<string>> nodes = ResolveLayout(treeView, itemType,
                stepName).GetItemLayoutSnapshot().Nodes;
            foreach (string groupId in ids) {
                // This parse cannot fail, because every id already passed ValidateGroupId above.
                Guid id = Guid.Parse(groupId);
                Guid? parent;
                IList<OrderedDictionaryItemNode<string>> siblings;
                OrderedDictionaryItemNode<string> group = ResolveGroup(nodes, id, "group_ids",
                    treeView, itemType, out parent, out siblings);
                // Only child groups are compared, because items carry no group name. The
                // comparison ignores case, and the group being removed is skipped among its
                // siblings.
                foreach (OrderedDictionaryItemNode<string> child in group.Children) {
                    if (!child.IsGroup)
                        continue;
                    foreach (OrderedDictionaryItemNode<string> sibling in siblings) {
                        if (sibling.IsGroup && sibling.Id != id &&
                                string.Equals(sibling.Name, child.Name,
                                    StringComparison.OrdinalIgnoreCase))
                            throw new PythonAPIException("The group '" + group.Name +
                                "' cannot be removed, because its group '" + child.Name +
                                "' would then stand beside a group of the same name.");
                    }
                }
            }
            EnsureCommandsAvailable();
            _modelResolver.ModelGateway.ChangeTreeLayout("RemoveGroup", treeView, itemType, stepName,
                null, ids, null, null, -1, null);
        }

        /// <summary>
        /// Names are resolved to their stored keys. The target must be an existing group or the top
        /// level. The index is checked only against the target's entries that stay where they are.
        /// </summary>
        [PythonAPI("Moves model tree items into a group, or out of every group when no group " +
            "is given. The view is 'geometry', 'femodel' or 'results'.",
            Arguments = "view: str, item_type: str, item_names: list[str] or str, " +
                "target_group_id: str = None, target_index: int = 0, step_name: str = None",
            Returns = "None")]
        public void move_items(object view, object item_type, object item_names,
                object target_group_id = null, object target_index = null,
                object step_name = null) {
            //
            string viewName = PythonValueConverter.ToText(view, "view");
            string itemType = PythonValueConverter.ToText(item_type, "item_type");
            string targetId = PythonValueConverter.ToText(target_group_id, "target_group_id",
                true);
            string stepName = PythonValueConverter.ToText(step_name, "step_name", true);
            int targetIndex = PythonValueConverter.ToIntOrDefault(target_index, 0, "target_index");
            itemType = ToItemType(viewName, itemType);
            string treeView = Validate(viewName, itemType, stepName, null, targetIndex);
            stepName = ToStepName(treeView, itemType, stepName);
            // A single string is accepted as a list with one name.
            string[] names = ToNames(item_names, "item_names");
            if (names == null || names.Length == 0)
                throw new PythonAPIException("The argument 'item_names' must not be empty.");
            Guid? targetGroupId = null;
            if (targetId != null)
                targetGroupId = ValidateGroupId(targetId, "target_group_id");
            IOrderedDictionaryItemLayout<string> layout = ResolveLayout(treeView, itemType, stepName);
            names = ToStoredItemNames(layout, names, "item_names", treeView, itemType);
            // A target id that is missing or that names an item throws here.
            IList<OrderedDictionaryItemNode<string>> children = GetGroupChildren(
                layout.GetItemLayoutSnapshot().Nodes, targetGroupId, "target_group_id", treeView,
                itemType);
            // An item at the target must not count towards its index
            var moved = new HashSet<string>(names, layout.Comparer);
            // Counts every group and every item that is not being moved. For example, a target
            // holding items A and B and group G, with A being moved, gives 2, so target_index may
            // run from 0 to 2.
            int count = 0;
            foreach (OrderedDictionaryItemNode<string> node in children) {
                if (!node.IsItem || !moved.Contains(node.Key))
                    count++;
            }
            CheckTargetIndex(targetIndex, count);
            EnsureCommandsAvailable();
            // The target id goes to the gateway as the caller's text, and null when the items go
            // to the top level.
            _modelResolver.ModelGateway.ChangeTreeLayout("MoveItems", treeView, itemType, stepName,
                names, null, null, targetId, targetIndex, null);
        }

        /// <summary>
        /// A group may not go into itself or any group below it. Its name must be free among the
        /// target's groups. When it stays under the same parent, it is not counted towards the
        /// allowed index.
        /// </summary>
        [PythonAPI("Moves a model tree group into another group, or to the top level when no " +
            "group is given. The view is 'geometry', 'femodel' or 'results'.",
            Arguments = "view: str, item_type: str, group_id: str, " +
                "target_group_id: str = None, target_index: int = 0, step_name: str = None",
            Returns = "None")]
        public void move_group(object view, object item_type, object group_id,
                object target_group_id = null, object target_index = null,
                object step_name = null) {
            //
            string viewName = PythonValueConverter.ToText(view, "view");
            string itemType = PythonValueConverter.ToText(item_type, "item_type");
            string groupId = PythonValueConverter.ToText(group_id, "group_id");
            string targetId = PythonValueConverter.ToText(target_group_id, "target_group_id",
                true);
            string stepName = PythonValueConverter.ToText(step_name, "step_name", true);
            int targetIndex = PythonValueConverter.ToIntOrDefault(target_index, 0, "target_index");
            itemType = ToItemType(viewName, itemType);
            string treeView = Validate(viewName, itemType, stepName, null, targetIndex);
            stepName = ToStepName(treeView, itemType, stepName);
            Guid createdId = ValidateGroupId(groupId, "group_id");
            Guid? target = null;
            if (targetId != null)
                target = ValidateGroupId(targetId, "target_group_id");
            IOrderedDictionaryItemLayout<string> layout = ResolveLayout(treeView, itemType, stepName);
            IList<OrderedDictionaryItemNode<string>> nodes = layout.GetItemLayoutSnapshot().Nodes;
            Guid? oldParent;
            IList<OrderedDictionaryItemNode<string>> oldSiblings;
            // oldParent is null when the group sits at the top level.
            OrderedDictionaryItemNode<string> group = ResolveGroup(nodes, createdId, "group_id",
                treeView, itemType, out oldParent, out oldSiblings);
            // Searching only the group's own subtree shows whether the target lies below it. The
            // group's id is passed as the starting parent.
            if (target != null) {
                Guid? found;
                IList<OrderedDictionaryItemNode<string>> siblings;
                if (target.Value == createdId ||
                        FindNode(group.Children, target.Value, createdId, out found,
                        out siblings) != null)
                    throw new PythonAPIException("The group '" + group.Name +
                        "' cannot be moved into itself or into one of its own groups.");
            }
            IList<OrderedDictionaryItemNode<string>> targetSiblings = GetGroupChildren(nodes, target,
                "target_group_id", treeView, itemType);
            // The moved group is skipped, so a move within its own parent never clashes with its
            // own name.
            CheckSiblingGroupName(targetSiblings, group.Name, createdId, itemType);
            // True when both parents are the top level or both are the same group. In that case
            // the group is already among targetSiblings.
            bool sameParent = (oldParent == null) == (target == null) &&
                (target == null || oldParent.Value == target.Value);
            // For example, moving a group within a top level of 4 entries allows indexes 0 to 3,
            // while moving it in from elsewhere allows 0 to 4.
            CheckTargetIndex(targetIndex, targetSiblings.Count - (sameParent ? 1 : 0));
            EnsureCommandsAvailable();
            _modelResolver.ModelGateway.ChangeTreeLayout("MoveGroup", treeView, itemType, stepName,
                null, null, groupId, targetId, targetIndex, null);
        }

        // A group is a dictionary of the 'group_name', 'group_id' and 'items' keys
        [PythonAPI("Returns the whole layout of a collection in the form set_layout takes it: " +
            "a list whose entries are item names and groups, in tree order. A group is a dict " +
            "with the keys 'group_name', 'group_id' and 'items', the last one a list of the " +
            "same form. The view is 'geometry', 'femodel' or 'results'.",
            Arguments = "view: str, item_type: str, step_name: str = None",
            Returns = "list",
            Example = "layout = pmx.model.tree.get_layout('femodel', 'parts')")]
        public object get_layout(object view, object item_type, object step_name = null) {
            //
            string viewName = PythonValueConverter.ToText(view, "view");
            string itemType = PythonValueConverter.ToText(item_type, "item_type");
            string stepName = PythonValueConverter.ToText(step_name, "step_name", true);
            itemType = ToItemType(viewName, itemType);
            string treeView = Validate(viewName, itemType, stepName, null, 0);
            stepName = ToStepName(treeView, itemType, stepName);
            IOrderedDictionaryItemLayout<string> layout = ResolveLayout(treeView, itemType, stepName);
            // The Python list and dicts are built only while the GIL is held.
            using (Py.GIL())
                return ToPythonLayout(layout.GetItemLayoutSnapshot().Nodes);
        }

        /// <summary>
        /// Converts the layout into item names and TreeLayoutGroup entries, then checks it against
        /// the current collection. The names must exist and appear once, ids must be unique,
        /// sibling group names must differ, and no item may be left out. For part trees, it
        /// computes the renames to mirror into the other view and checks part group names as they
        /// will stand afterwards. A preview dictionary replays the layout, and its snapshot becomes
        /// the new layout.
        /// </summary>
        [PythonAPI("Sets the whole layout of a collection at once: its groups, their names and " +
            "ids, and the order of every item and group. The layout is a list whose entries " +
            "are item names and groups, as get_layout returns it; a group is a dict with the " +
            "keys 'group_name', 'group_id' and 'items', and a group given without an id gets a " +
            "new one. Every item of the collection must be named exactly once, and a list of " +
            "item names alone removes every group. Setting the layout the collection already " +
            "has records nothing. A part group of the geometry and the mesh that is renamed is " +
            "renamed in the other of the two views as well, as rename_group does, and group " +
            "names are checked against the names they carry once the layout is set, so two " +
            "groups may swap their names. The view is 'geometry', 'femodel' or 'results'.",
            Arguments = "view: str, item_type: str, layout: list, step_name: str = None",
            Returns = "None",
            Example = "pmx.model.tree.set_layout('femodel', 'parts', " +
                "['Solid-2', {'group_name': 'Housing', 'items': ['Solid-1']}])")]
        public void set_layout(object view, object item_type, object layout,
                object step_name = null) {
            //
            string viewName = PythonValueConverter.ToText(view, "view");
            string itemType = PythonValueConverter.ToText(item_type, "item_type");
            string stepName = PythonValueConverter.ToText(step_name, "step_name", true);
            itemType = ToItemType(viewName, itemType);
            string treeView = Validate(viewName, itemType, stepName, null, 0);
            stepName = ToStepName(treeView, itemType, stepName);
            if (layout == null)
                throw new PythonAPIException("The argument 'layout' must not be None.");
            List<object> entries = ToLayoutEntries(layout, "layout");
            IOrderedDictionaryItemLayout<string> currentLayout = ResolveLayout(treeView, itemType, stepName);
            // This snapshot is taken before any change. It tells which groups keep their old name
            // and which are renamed.
            OrderedDictionaryItemLayout<string> oldLayout = currentLayout.GetItemLayoutSnapshot();
            var names = new HashSet<string>(currentLayout.Comparer);
            var groupIds = new HashSet<Guid>();
            var groups = new List<TreeLayoutGroup>();
            // Fills names with every item named, and fills groupIds and groups with every group at
            // any depth in tree order. It throws on the first unknown or repeated entry.
            CheckLayoutEntries(currentLayout, entries, names, groupIds, groups, treeView, itemType);
            // Every left-out key is reported together in one message. A name given twice has
            // already thrown inside CheckLayoutEntries.
            var missing = new List<string>();
            foreach (string name in currentLayout.Keys) {
                if (!names.Contains(name))
                    missing.Add(name);
            }
            if (missing.Count > 0)
                throw new PythonAPIException("The argument 'layout' must name every item of " +
                    "the " + itemType + " collection exactly once, and it leaves out " +
                    string.Join(", ", missing) + ".");
            // Stays empty outside part trees, so other collections always take the first branch
            // below.
            Dictionary<Guid, string> linkedRenames = new Dictionary<Guid, string>();
            // Renames are computed first, because the name check reads the other view's groups
            // under the names they will have after them.
            if (treeView != "results" && itemType == "parts") {
                linkedRenames = GetLinkedPartGroupRenames(groups, oldLayout.Nodes, treeView);
                CheckPartGroupNames(groups, oldLayout.Nodes, treeView, linkedRenames);
            }
            // The preview starts with every key of the collection in its current order.
            // PlaceLayoutEntries rearranges it, and nothing reaches the gateway until the checks
            // and placement are done.
            var preview = new OrderedDictionary<string, object>("Tree layout", currentLayout.Comparer);
            foreach (string name in currentLayout.Keys)
                preview.Add(name, null);
            PlaceLayoutEntries(preview, entries, null);
            OrderedDictionaryItemLayout<string> newLayout = preview.GetItemLayoutSnapshot();
            EnsureCommandsAvailable();
            // Without renames, only this view changes. With renames, both part layouts are sent in
            // one call, the geometry layout first.
            if (linkedRenames.Count == 0) {
                _modelResolver.ModelGateway.SetTreeLayout(treeView, itemType, stepName, newLayout);
            }
            else {
                // The other view's current layout, with only the names of the renamed groups
                // changed.
                OrderedDictionaryItemLayout<string> linkedNewLayout = CreateRenamedLayout(
                    GetLinkedPartLayout(treeView), linkedRenames);
                if (treeView == "geometry")
                    _modelResolver.ModelGateway.SetLinkedPartTreeLayouts(newLayout,
                        linkedNewLayout);
                else
                    _modelResolver.ModelGateway.SetLinkedPartTreeLayouts(linkedNewLayout,
                        newLayout);
            }
        }

        public override string ToString() {
            return "Tree";
        }

        #endregion

        #region Helper methods

        /// <summary>
        /// ResolveLayout calls this before each read, and each mutator calls it again just before
        /// its change.
        /// </summary>
        private void EnsureCommandsAvailable() {
            _modelResolver.EnsureModelAvailable();
        }

        /// <summary>
        /// Matches after trimming and ignoring case, and returns the canonical entry, so ' FEModel
        /// ' gives 'femodel'. Null or any other text throws.
        /// </summary>
        private static string ToView(string view) {
            if (view != null) {
                foreach (string item in _views) {
                    if (string.Equals(item, view.Trim(), StringComparison.OrdinalIgnoreCase))
                        return item;
                }
            }
            throw new PythonAPIException("The argument 'view' must be 'geometry', 'femodel' " +
                "or 'results'.");
        }

        /// <summary>
        /// Calls ToView, so an invalid view throws here first. A null type passes through for
        /// Validate to reject, and an unmatched type is returned as given.
        /// </summary>
        private static string ToItemType(string view, string itemType) {
            if (itemType == null)
                return null;
            foreach (string item in GetItemTypes(ToView(view))) {
                if (string.Equals(item, itemType.Trim(), StringComparison.OrdinalIgnoreCase))
                    return item;
            }
            return itemType;
        }

        /// <summary>
        /// The results view and collections that are not step owned keep the given name unchanged.
        /// Otherwise the name of the step that StepService resolves is returned.
        /// </summary>
        private string ToStepName(string view, string itemType, string stepName) {
            if (view == "results" || !IsOwnedByStep(itemType))
                return stepName;
            return new StepService(_modelResolver,
                _modelResolver.ModelGateway).ResolveStep(stepName).Name;
        }

        /// <summary>
        /// Any view other than geometry and results yields the femodel list. That list is built
        /// anew on each call from the model types followed by the step types. Callers pass only
        /// canonical names from ToView.
        /// </summary>
        private static string[] GetItemTypes(string view) {
            if (view == "geometry")
                return _geometryItemTypes;
            if (view == "results")
                return _resultItemTypes;
            var itemTypes = new string[_modelItemTypes.Length + _stepItemTypes.Length];
            _modelItemTypes.CopyTo(itemTypes, 0);
            _stepItemTypes.CopyTo(itemTypes, _modelItemTypes.Length);
            return itemTypes;
        }

        /// <summary>
        /// An exact ordinal match, so the type must already be canonical.
        /// </summary>
        private static bool IsOwnedByStep(string itemType) {
            foreach (string item in _stepItemTypes) {
                if (item == itemType)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Checks in this order: the view, the item type within that view, and the step name, which
        /// is required for step owned types and forbidden otherwise. Then a non-blank group name
        /// when one is given, and a non-negative index. Passing null as the group name skips the
        /// name check.
        /// </summary>
        private static string Validate(string view, string itemType, string stepName,
                string groupName, int index) {
            string viewName = ToView(view);
            string[] itemTypes = GetItemTypes(viewName);
            bool exists = false;
            foreach (string item in itemTypes)
                exists |= item == itemType;
            if (!exists)
                throw new PythonAPIException("The argument 'item_type' must be one of " +
                    string.Join(", ", itemTypes) + " in the " + viewName + " view.");
            bool stepOwned = IsOwnedByStep(itemType);
            if (stepOwned) {
                // A blank step name counts as missing.
                if (stepName == null || stepName.Trim().Length == 0)
                    throw new PythonAPIException("The argument 'step_name' must name the step " +
                        "that owns the " + itemType + " collection.");
            }
            if (!stepOwned && stepName != null)
                throw new PythonAPIException("The argument 'step_name' is only used by a step " +
                    "owned collection, and the " + itemType + " collection is not one.");
            if (groupName != null && groupName.Trim().Length == 0)
                throw new PythonAPIException("The argument 'group_name' must not be empty.");
            if (index < 0)
                throw new PythonAPIException("The argument 'target_index' must not be negative.");
            return viewName;
        }

        /// <summary>
        /// For the model views, a step owned collection first needs its step to exist. The
        /// gateway's layout is then read, and a null layout throws with a reason chosen by the
        /// view.
        /// </summary>
        private IOrderedDictionaryItemLayout<string> ResolveLayout(string view, string itemType,
                string stepName) {
            EnsureCommandsAvailable();
            if (view != "results") {
                FeModel model = _modelResolver.GetModel();
                if (IsOwnedByStep(itemType) && model.StepCollection.GetStep(stepName) == null)
                    throw new PythonAPIException("The step '" + stepName + "' does not exist.");
            }
            IOrderedDictionaryItemLayout<string> layout =
                _modelResolver.ModelGateway.GetTreeLayout(view, itemType, stepName);
            if (layout == null) {
                string reason = view == "geometry" ? "the model has no geometry" :
                    view == "femodel" ? "the model has no mesh" : "no result is open";
                throw new PythonAPIException("The " + itemType + " collection of the " + view +
                    " view cannot be organized, because " + reason + ".");
            }
            return layout;
        }

        /// <summary>
        /// Takes any form that Guid.TryParse accepts. The empty Guid is refused as well.
        /// </summary>
        private static Guid ValidateGroupId(string value, string argumentName) {
            Guid id;
            if (!Guid.TryParse(value, out id))
                throw new PythonAPIException("The argument '" + argumentName + "' must be a " +
                    "group id.");
            if (id == Guid.Empty)
                throw new PythonAPIException("The argument '" + argumentName + "' must not be " +
                    "the empty group id '" + Guid.Empty.ToString() + "'.");
            return id;
        }

        /// <summary>
        /// A depth-first search in tree order that returns the first node with the id, item or
        /// group. parentId is the id of the group that owns nodes, and null for the top level. It
        /// comes back as the found node's parent, together with the list that holds the node. Both
        /// outputs are null when nothing is found.
        /// </summary>
        private static OrderedDictionaryItemNode<string> FindNode(
                IList<OrderedDictionaryItemNode<string>> nodes, Guid id, Guid? parentId,
                out Guid? nodeParentId, out IList<OrderedDictionaryItemNode<string>> siblings) {
            foreach (OrderedDictionaryItemNode<string> node in nodes) {
                if (node.Id == id) {
                    nodeParentId = parentId;
                    siblings = nodes;
                    return node;
                }
                // Only groups have children to descend into.
                if (node.IsGroup) {
                    OrderedDictionaryItemNode<string> found = FindNode(node.Children, id, node.Id,
                        out nodeParentId, out siblings);
                    if (found != null)
                        return found;
                }
            }
            nodeParentId = null;
            siblings = null;
            return null;
        }

        /// <summary>
        /// Works like FindNode, but a missing id or an id that names an item throws, using the
        /// argument name the caller gives.
        /// </summary>
        private static OrderedDictionaryItemNode<string> ResolveGroup(
                IList<OrderedDictionaryItemNode<string>> nodes, Guid groupId, string argumentName,
                string view, string itemType, out Guid? parentId,
                out IList<OrderedDictionaryItemNode<string>> siblings) {
            OrderedDictionaryItemNode<string> group = FindNode(nodes, groupId, null, out parentId,
                out siblings);
            if (group == null || !group.IsGroup)
                throw new PythonAPIException("The argument '" + argumentName + "' names the " +
                    "group '" + groupId.ToString() + "', which does not exist in the " + itemType +
                    " tree of the " + view + " view.");
            return group;
        }

        /// <summary>
        /// A null id stands for the top level and returns the given nodes. Otherwise the group must
        /// exist, and its children are returned.
        /// </summary>
        private static IList<OrderedDictionaryItemNode<string>> GetGroupChildren(
                IList<OrderedDictionaryItemNode<string>> nodes, Guid? groupId,
                string argumentName, string view, string itemType) {
            if (groupId == null)
                return nodes;
            Guid? parentId;
            IList<OrderedDictionaryItemNode<string>> siblings;
            return ResolveGroup(nodes, groupId.Value, argumentName, view, itemType, out parentId,
                out siblings).Children;
        }

        /// <summary>
        /// Only the upper bound is checked here, since Validate already rejects negative indexes.
        /// An index equal to count means after the last entry.
        /// </summary>
        private static void CheckTargetIndex(int index, int count) {
            if (index > count)
                throw new PythonAPIException("The argument 'target_index' is " +
                    index.ToString() + ", but the target holds " + count.ToString() +
                    " entries, so it must be at most " + count.ToString() + ".");
        }

        /// <summary>
        /// The given name is trimmed, but stored node names are compared as they are, ignoring
        /// case. The group with ignoredGroupId is skipped, so a group never clashes with itself.
        /// </summary>
        private static void CheckSiblingGroupName(IList<OrderedDictionaryItemNode<string>> siblings,
                string name, Guid ignoredGroupId, string itemType) {
            string exactName = name.Trim();
            foreach (OrderedDictionaryItemNode<string> node in siblings) {
                if (node.IsGroup && node.Id != ignoredGroupId &&
                        string.Equals(node.Name, exactName, StringComparison.OrdinalIgnoreCase))
                    throw new PythonAPIException("A group named '" + node.Name + "' already exists " +
                        "at that place in the " + itemType + " tree. Uppercase and lowercase " +
                        "letters are regarded as equal.");
            }
        }

        /// <summary>
        /// Null is rejected first, then the name must pass the same format check as a model item
        /// name.
        /// </summary>
        private static void ValidateGroupName(string name) {
            if (name == null)
                throw new PythonAPIException("The argument 'group_name' must not be None.");
            PythonNameComparer.ValidateFormat(name, "group_name");
        }

        /// <summary>
        /// Applies only to the parts collection of the geometry and femodel views. The trimmed name
        /// is looked up among the names the model returns for this group id.
        /// </summary>
        private void CheckPartGroupName(string view, string itemType, Guid groupId, string name) {
            if (view == "results" || itemType != "parts")
                return;
            string exactName = name.Trim();
            if (_modelResolver.GetModel().GetPartAndPartGroupNames(groupId).Contains(exactName))
                throw new PythonAPIException("The group name '" + exactName + "' is already the " +
                    "name of a part or of a part group. Uppercase and lowercase letters are " +
                    "regarded as equal.");
        }

        /// <summary>
        /// Each name must exist and appear once under the layout's own comparer. The matching key
        /// is then found by a linear scan of the keys, so the result holds the stored spelling. For
        /// example, under a case-insensitive comparer 'solid-1' becomes 'Solid-1'.
        /// </summary>
        private static string[] ToStoredItemNames(IOrderedDictionaryItemLayout<string> layout,
                string[] names, string argumentName, string view, string itemType) {
            var created = new HashSet<string>(layout.Comparer);
            string[] storedNames = new string[names.Length];
            for (int i = 0; i < names.Length; i++) {
                string name = names[i];
                if (!layout.ContainsKey(name))
                    throw new PythonAPIException("The argument '" + argumentName + "' names '" +
                        name + "', which does not exist in the " + itemType + " collection of " +
                        "the " + view + " view.");
                if (!created.Add(name))
                    throw new PythonAPIException("The argument '" + argumentName + "' names '" +
                        name + "' more than once.");
                foreach (string item in layout.Keys) {
                    if (layout.Comparer.Equals(item, name)) {
                        storedNames[i] = item;
                        break;
                    }
                }
            }
            return storedNames;
        }

        /// <summary>
        /// Null stays null so callers can tell an absent argument. Otherwise a list or a single
        /// string is accepted.
        /// </summary>
        private static string[] ToNames(object value, string argumentName) {
            if (value == null)
                return null;
            return PythonStringListConverter.ToStringArrayOrSingle(value, argumentName);
        }

        /// <summary>
        /// Items become str entries, and groups become dicts whose 'items' hold the same form,
        /// built by recursion. Each temporary wrapper is disposed after it is appended or set,
        /// because the list or dict holds its own reference. The caller must hold the GIL.
        /// </summary>
        private static PyList ToPythonLayout(IEnumerable<OrderedDictionaryItemNode<string>> nodes) {
            PyList list = new PyList();
            foreach (OrderedDictionaryItemNode<string> node in nodes) {
                if (node.IsItem) {
                    using (PyString item = new PyString(node.Key))
                        list.Append(item);
                    continue;
                }
                using (PyDict group = new PyDict()) {
                    using (PyString name = new PyString(node.Name))
                    using (PyString id = new PyString(node.Id.ToString())) {
                        using (PyList childNodes = ToPythonLayout(node.Children)) {
                            group.SetItem("group_name", name);
                            group.SetItem("group_id", id);
                            group.SetItem("items", childNodes);
                            list.Append(group);
                        }
                    }
                }
            }
            return list;
        }

        // A layout is a list whose entries are item names and groups, a group being a dict with
        // the 'group_name', 'group_id' and 'items' keys
        private static List<object> ToLayoutEntries(object value, string argumentName) {
            // A Python object is read under the GIL. Anything else is treated as a .NET
            // collection.
            PyObject pyValue = value as PyObject;
            if (pyValue == null)
                return ToManagedLayoutEntries(value, argumentName);
            // Errors already phrased for the caller pass through. Any other failure while reading
            // Python objects is rewrapped with the argument name.
            try {
                using (Py.GIL())
                    return ToPythonLayoutEntries(pyValue, argumentName);
            }
            catch (PythonAPIException) {
                throw;
            }
            catch (Exception exception) {
                throw new PythonAPIException("The argument '" + argumentName +
                    "' could not be read as a tree layout: " + exception.Message);
            }
        }

        /// <summary>
        /// Accepts a list or tuple. Each entry must be a str, read as an item name, or a dict,
        /// turned into a TreeLayoutGroup. Nested 'items' are read by recursion, so a value there
        /// that is not a list or tuple throws InvalidLayout.
        /// </summary>
        private static List<object> ToPythonLayoutEntries(PyObject value, string argumentName) {
            if (value.IsNone() || (!PyList.IsListType(value) && !PyTuple.IsTupleType(value)))
                throw InvalidLayout(argumentName);
            var entries = new List<object>();
            long count = value.Length();
            for (int i = 0; i < count; i++) {
                // Each entry wrapper is disposed once it has been read.
                using (PyObject entry = value[i]) {
                    if (PyString.IsStringType(entry)) {
                        entries.Add(entry.As<string>());
                        continue;
                    }
                    if (!PyDict.IsDictType(entry))
                        throw InvalidLayout(argumentName);
                    string name = null;
                    string groupId = null;
                    List<object> items = new List<object>();
                    using (PyDict group = new PyDict(entry)) {
                        using (PyObject keys = group.Keys()) {
                            long keyCount = keys.Length();
                            for (int j = 0; j < keyCount; j++) {
                                using (PyObject key = keys.GetItem(j))
                                using (PyObject keyValue = group.GetItem(key)) {
                                    // A key that is not a str, a 'group_name' that is not a str,
                                    // or any other key throws InvalidGroup. A dict without 'items'
                                    // becomes an empty group.
                                    string keyName = PyString.IsStringType(key) ?
                                        key.As<string>() : null;
                                    if (keyName == "group_name" && PyString.IsStringType(keyValue))
                                        name = keyValue.As<string>();
                                    else if (keyName == "group_id" && keyValue.IsNone())
                                        // An empty id is allocated the same as an absent one
                                        continue;
                                    else if (keyName == "group_id" && PyString.IsStringType(keyValue))
                                        groupId = keyValue.As<string>();
                                    else if (keyName == "items")
                                        items = ToPythonLayoutEntries(keyValue, argumentName);
                                    else
                                        throw InvalidGroup(argumentName, key.ToString());
                                }
                            }
                        }
                    }
                    // The group is built only after all its keys are read, so key order in the
                    // dict makes no difference.
                    entries.Add(CreateLayoutGroup(name, groupId, items, argumentName));
                }
            }
            return entries;
        }

        /// <summary>
        /// The .NET counterpart: any enumerable except a string or a dictionary counts as a layout.
        /// A null 'items' value falls through to InvalidGroup here, while a null 'group_id' is
        /// skipped.
        /// </summary>
        private static List<object> ToManagedLayoutEntries(object value, string argumentName) {
            IEnumerable entries = value as IEnumerable;
            // A string is itself enumerable, so it has to be excluded explicitly.
            if (!(value is IEnumerable) || value is string || value is IDictionary)
                throw InvalidLayout(argumentName);
            var group = new List<object>();
            foreach (object entry in entries) {
                if (entry is string) {
                    group.Add(entry);
                    continue;
                }
                IDictionary dictionary = entry as IDictionary;
                if (!(entry is IDictionary))
                    throw InvalidLayout(argumentName);
                string name = null;
                string groupId = null;
                List<object> items = new List<object>();
                foreach (DictionaryEntry item in dictionary) {
                    string key = item.Key as string;
                    if (key == "group_name" && item.Value is string)
                        name = (string)item.Value;
                    else if (key == "group_id" && item.Value == null)
                        // An empty id is allocated the same as an absent one
                        continue;
                    else if (key == "group_id" && item.Value is string)
                        groupId = (string)item.Value;
                    else if (key == "items" && item.Value != null)
                        items = ToManagedLayoutEntries(item.Value, argumentName);
                    else
                        throw InvalidGroup(argumentName, Convert.ToString(item.Key));
                }
                group.Add(CreateLayoutGroup(name, groupId, items, argumentName));
            }
            return group;
        }

        /// <summary>
        /// The name is required, must pass the model item name format, and is trimmed only after
        /// that check. A missing id gets a fresh Guid, which makes the group new to the tree.
        /// </summary>
        private static TreeLayoutGroup CreateLayoutGroup(string groupName, string groupId,
                List<object> items, string argumentName) {
            if (groupName == null)
                throw new PythonAPIException("A group in '" + argumentName + "' must carry its " +
                    "name as 'group_name'.");
            ValidateGroupName(groupName);
            Guid id = groupId == null ? Guid.NewGuid() : ValidateGroupId(groupId, "group_id");
            return new TreeLayoutGroup(groupName.Trim(), id, items);
        }

        /// <summary>
        /// Returned rather than thrown, so each call site reads as a throw statement.
        /// </summary>
        private static PythonAPIException InvalidLayout(string argumentName) {
            return new PythonAPIException("The argument '" + argumentName + "' must be a list " +
                "whose entries are item names and groups, a group being a dict with the keys " +
                "'group_name', 'group_id' and 'items'.");
        }

        private static PythonAPIException InvalidGroup(string argumentName, string key) {
            return new PythonAPIException("A group in '" + argumentName + "' takes 'group_name' " +
                "as a str, 'group_id' as a str or None and 'items' as a list, and the entry '" +
                key + "' is none of them.");
        }

        /// <summary>
        /// Walks the entries recursively. itemNames and groupIds span the whole layout, so an item
        /// named under two groups is a repeat. siblingNames is fresh at each level, so same-named
        /// groups may sit at different levels but not side by side. Each group is appended to
        /// groups before its contents, in tree order.
        /// </summary>
        private static void CheckLayoutEntries(IOrderedDictionaryItemLayout<string> dictionary,
                List<object> entries, HashSet<string> itemNames, HashSet<Guid> groupIds,
                List<TreeLayoutGroup> groups, string view, string itemType) {
            var siblingNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (object entry in entries) {
                string name = entry as string;
                if (name != null) {
                    if (!dictionary.ContainsKey(name))
                        throw new PythonAPIException("The argument 'layout' names '" + name +
                            "', which does not exist in the " + itemType + " collection of the " +
                            view + " view.");
                    if (!itemNames.Add(name))
                        throw new PythonAPIException("The argument 'layout' names '" + name +
                            "' more than once; names are compared regardless of case.");
                }
                else {
                    TreeLayoutGroup group = (TreeLayoutGroup)entry;
                    if (!groupIds.Add(group.Id))
                        throw new PythonAPIException("The group id '" + group.Id.ToString() +
                            "' is given more than once in 'layout'.");
                    if (!siblingNames.Add(group.Name))
                        throw new PythonAPIException("The argument 'layout' places two groups " +
                            "named '" + group.Name + "' side by side. Uppercase and lowercase " +
                            "letters are regarded as equal.");
                    groups.Add(group);
                    CheckLayoutEntries(dictionary, group.Entries, itemNames, groupIds, groups, view,
                        itemType);
                }
            }
        }

        /// <summary>
        /// Checks the part group names as they will stand after the layout and the linked renames
        /// are applied, so two groups may swap names. A group that keeps its exact name is exempt.
        /// Any other group may not share a name with another group of either view, with a part, or
        /// with a compound part linked to a different group.
        /// </summary>
        private void CheckPartGroupNames(List<TreeLayoutGroup> groups,
                IEnumerable<OrderedDictionaryItemNode<string>> oldNodes, string view,
                Dictionary<Guid, string> linkedRenames) {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // All part groups share one namespace, so no two may carry the same name anywhere in
            // the layout, whatever their level.
            foreach (TreeLayoutGroup group in groups) {
                if (!seen.Add(group.Name))
                    throw new PythonAPIException("The argument 'layout' names two part groups '" +
                        group.Name + "'. A part group shares the names of the parts and of the " +
                        "other part groups, and uppercase and lowercase letters are regarded as " +
                        "equal.");
            }
            var groupOwners = new Dictionary<string, HashSet<Guid>>(StringComparer.OrdinalIgnoreCase);
            var partNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var compoundPartGroups = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
            IOrderedDictionaryItemLayout<string> linkedLayout = GetLinkedPartLayout(view);
            // The other view's groups count under the names they will have after the linked
            // renames.
            if (linkedLayout != null) {
                AddFinalGroupNames(linkedLayout.GetItemLayoutSnapshot().Nodes, linkedRenames,
                    groupOwners);
            }
            // Owners are sets of ids, so a group that appears in both views under the same id
            // counts once.
            foreach (TreeLayoutGroup group in groups)
                AddOwner(groupOwners, group.Name, group.Id);
            AddPartNames(_modelResolver.GetModel(), partNames, compoundPartGroups);
            var oldNodeList = new List<OrderedDictionaryItemNode<string>>(oldNodes);
            foreach (TreeLayoutGroup group in groups) {
                Guid? oldParent;
                IList<OrderedDictionaryItemNode<string>> oldSiblings;
                OrderedDictionaryItemNode<string> old = FindNode(oldNodeList, group.Id, null,
                    out oldParent, out oldSiblings);
                // A group whose id already existed as a group with exactly the same name is left
                // alone. A new group, or any rename including a case-only one, is checked.
                if (old != null && old.IsGroup && old.Name == group.Name)
                    continue;
                HashSet<Guid> owners;
                // The name is shared when another id carries it. For example, group B in the other
                // view is still named 'Housing' while group A takes 'Housing' here.
                bool sharesName = groupOwners.TryGetValue(group.Name, out owners) &&
                    (owners.Count > 1 || !owners.Contains(group.Id));
                Guid compoundGroupId;
                // True when a compound geometry part has this group's name and is linked to a
                // different group.
                bool compound = compoundPartGroups.TryGetValue(group.Name, out compoundGroupId) &&
                    compoundGroupId != group.Id;
                // The compound-specific message is used only when no other group owns the name
                // already. Otherwise the general message below applies.
                if (compound && !sharesName)
                    throw new PythonAPIException("The group name '" + group.Name + "' is the " +
                        "name of the compound part of another part group, which takes the name " +
                        "of its group only after its group is renamed. Rename that group first, " +
                        "in a separate set_layout or with rename_group.");
                if (sharesName || compound || partNames.ContainsKey(group.Name))
                    throw new PythonAPIException("The group name '" + group.Name + "' is already " +
                        "the name of a part or of a part group. Uppercase and lowercase letters " +
                        "are regarded as equal.");
            }
        }

        /// <summary>
        /// Records every group at any depth under its rename when one is given, and under its
        /// current name otherwise.
        /// </summary>
        private static void AddFinalGroupNames(IEnumerable<OrderedDictionaryItemNode<string>> nodes,
                Dictionary<Guid, string> renames, Dictionary<string, HashSet<Guid>> groupOwners) {
            foreach (OrderedDictionaryItemNode<string> node in nodes) {
                if (!node.IsGroup)
                    continue;
                string name;
                if (!renames.TryGetValue(node.Id, out name))
                    name = node.Name;
                AddOwner(groupOwners, name, node.Id);
                AddFinalGroupNames(node.Children, renames, groupOwners);
            }
        }

        /// <summary>
        /// Creates the owner set the first time a name is met. Names are matched by the
        /// dictionary's own comparer.
        /// </summary>
        private static void AddOwner(Dictionary<string, HashSet<Guid>> groupOwners, string name,
                Guid groupId) {
            HashSet<Guid> owners;
            if (!groupOwners.TryGetValue(name, out owners)) {
                owners = new HashSet<Guid>();
                groupOwners.Add(name, owners);
            }
            owners.Add(groupId);
        }

        // The names of the geometry and the mesh parts, and the compound geometry parts that
        // are linked to a group
        private static void AddPartNames(FeModel model, Dictionary<string, string> partNames,
                Dictionary<string, Guid> compoundPartGroups) {
            // Names are set by index, so a name met twice adds nothing.
            if (model.Geometry != null && model.Geometry.Parts != null) {
                foreach (KeyValuePair<string, BasePart> entry in model.Geometry.Parts) {
                    CompoundGeometryPart compound = entry.Value as CompoundGeometryPart;
                    if (compound != null) {
                        foreach (string name in compound.GetSplitSubPartNames())
                            partNames[name] = name;
                        // A compound part linked to a group is kept out of partNames and recorded
                        // under that group instead. Its split sub part names still count as part
                        // names.
                        if (compound.LinkedGroupId != Guid.Empty) {
                            compoundPartGroups[entry.Key] = compound.LinkedGroupId;
                            continue;
                        }
                    }
                    partNames[entry.Key] = entry.Key;
                }
            }
            // Mesh part names join the same set, so a group name may clash with a part of either
            // view.
            if (model.Mesh != null && model.Mesh.Parts != null) {
                foreach (string name in model.Mesh.Parts.Keys)
                    partNames[name] = name;
            }
        }

        // A part group renamed in the view being changed is renamed in the other view too,
        // and only where that other view holds the group under another name
        private Dictionary<Guid, string> GetLinkedPartGroupRenames(List<TreeLayoutGroup> groups,
                IEnumerable<OrderedDictionaryItemNode<string>> oldNodes, string view) {
            // Starts empty and stays empty when the other view has no parts layout.
            var renames = new Dictionary<Guid, string>();
            IOrderedDictionaryItemLayout<string> linkedLayout = GetLinkedPartLayout(view);
            if (linkedLayout == null)
                return renames;
            var oldNodeList = new List<OrderedDictionaryItemNode<string>>(oldNodes);
            var linkedNodes = new List<OrderedDictionaryItemNode<string>>(
                linkedLayout.GetItemLayoutSnapshot().Nodes);
            foreach (TreeLayoutGroup group in groups) {
                Guid? oldParent;
                IList<OrderedDictionaryItemNode<string>> oldSiblings;
                OrderedDictionaryItemNode<string> old = FindNode(oldNodeList, group.Id, null,
                    out oldParent, out oldSiblings);
                // Groups that are new, or that keep their exact name, are not passed on to the
                // other view.
                if (old == null || !old.IsGroup || old.Name == group.Name)
                    continue;
                Guid? linkedParent;
                IList<OrderedDictionaryItemNode<string>> linkedSiblings;
                OrderedDictionaryItemNode<string> linked = FindNode(linkedNodes, group.Id, null,
                    out linkedParent, out linkedSiblings);
                // A rename is recorded only when the other view holds the group under a name other
                // than the new one.
                if (linked != null && linked.IsGroup && linked.Name != group.Name)
                    renames.Add(group.Id, group.Name);
            }
            return renames;
        }

        /// <summary>
        /// Returns null for results. Otherwise it returns whatever the gateway gives for the other
        /// view's parts, which may be null.
        /// </summary>
        private IOrderedDictionaryItemLayout<string> GetLinkedPartLayout(string view) {
            if (view == "results")
                return null;
            return _modelResolver.ModelGateway.GetTreeLayout(GetLinkedPartView(view), "parts",
                null);
        }

        /// <summary>
        /// Any view other than geometry maps to geometry. Callers pass only geometry or femodel.
        /// </summary>
        private static string GetLinkedPartView(string view) {
            return view == "geometry" ? "femodel" : "geometry";
        }

        // The layout of a linked view, with its groups renamed
        private static OrderedDictionaryItemLayout<string> CreateRenamedLayout(
                IOrderedDictionaryItemLayout<string> layout,
                Dictionary<Guid, string> renames) {
            // The copy receives every key and then the layout snapshot, so the renames act on the
            // copy and not on the other view's collection.
            var dictionary = new OrderedDictionary<string, object>("Linked part group layout",
                layout.Comparer);
            foreach (string key in layout.Keys)
                dictionary.Add(key, null);
            dictionary.SetItemLayout(layout.GetItemLayoutSnapshot());
            // Each group first takes its id as a temporary name and then the name it is meant
            // to have, so two groups may switch their names
            foreach (Guid groupId in renames.Keys)
                dictionary.RenameGroup(groupId, groupId.ToString());
            foreach (KeyValuePair<Guid, string> rename in renames)
                dictionary.RenameGroup(rename.Key, rename.Value);
            return dictionary.GetItemLayoutSnapshot();
        }

        /// <summary>
        /// Places the entries in list order, each at its own index among its parent's children. A
        /// group is filled right after it is created, so its id already exists as a parent for its
        /// contents. Items are placed only when their own entry is reached.
        /// </summary>
        private static void PlaceLayoutEntries(OrderedDictionary<string, object> preview,
                List<object> entries, Guid? parentGroupId) {
            for (int i = 0; i < entries.Count; i++) {
                string name = entries[i] as string;
                if (name != null)
                    preview.MoveItems(new string[] { name }, parentGroupId, i);
                else {
                    TreeLayoutGroup group = (TreeLayoutGroup)entries[i];
                    preview.CreateGroup(group.Id, group.Name, parentGroupId, i);
                    PlaceLayoutEntries(preview, group.Entries, group.Id);
                }
            }
        }

        #endregion
    }
}
