/*
 * Holds a selection as an ordered list of selection nodes, together with the view it belongs to,
 * the kind of item selected and the limits on what may be picked. Add appends nodes and Clear
 * removes them all. The list is handed out directly through Nodes, so callers share and can change
 * it. HasPickLimits reports whether any count limit or any first-part, first-type, first-mesher or
 * shell-edge restriction is on. DeepCopy copies every setting and lets the caller choose an empty
 * node list, a list that shares the nodes, or a list of cloned nodes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CaeGlobals
{
    [Serializable]
    public class Selection
    {
        // Variables                                                                                                                
        private List<SelectionNode> _nodes;
        /// <summary>
        /// Starts at -1 from the constructor until a view is set.
        /// </summary>
        private int _currentView;
        private vtkSelectItem _selectItem;
        /// <summary>
        /// The constructor sets -1; HasPickLimits treats a value as a limit only when it is above
        /// zero, so 0 and -1 both count as no limit there.
        /// </summary>
        private int _maxNumberOfGeometryIds;
        private int _maxNumberOfItemIds;
        private bool _limitSelectionToFirstPart;
        private bool _limitSelectionToFirstGeometryType;
        private bool _limitSelectionToFirstMesherType;
        private bool _limitSelectionToShellEdges;
        private bool _enableShellEdgeFaceSelection;


        // Properties                                                                                                               
        public List<SelectionNode> Nodes { get { return _nodes; } }
        public int CurrentView { get { return _currentView; } set { _currentView = value; } }
        public vtkSelectItem SelectItem { get { return _selectItem; } set { _selectItem = value; } }
        /// <summary>
        /// The largest number of geometry ids the selection holds; -1 is unlimited.
        /// </summary>
        public int MaxNumberOfGeometryIds
        {
            get { return _maxNumberOfGeometryIds; }
            set { _maxNumberOfGeometryIds = value; }
        }
        /// <summary>
        /// The largest number of items the selection holds; -1 is unlimited.
        /// </summary>
        public int MaxNumberOfItemIds { get { return _maxNumberOfItemIds; } set { _maxNumberOfItemIds = value; } }
        public bool LimitSelectionToFirstPart
        {
            get { return _limitSelectionToFirstPart; }
            set { _limitSelectionToFirstPart = value; }
        }
        public bool LimitSelectionToFirstGeometryType
        {
            get { return _limitSelectionToFirstGeometryType; }
            set { _limitSelectionToFirstGeometryType = value; }
        }
        public bool LimitSelectionToFirstMesherType
        {
            get { return _limitSelectionToFirstMesherType; }
            set { _limitSelectionToFirstMesherType = value; }
        }
        public bool LimitSelectionToShellEdges
        {
            get { return _limitSelectionToShellEdges; }
            set { _limitSelectionToShellEdges = value; }
        }
        /// <summary>
        /// Not one of the checks in HasPickLimits, so turning only this on leaves HasPickLimits
        /// false.
        /// </summary>
        public bool EnableShellEdgeFaceSelection
        {
            get { return _enableShellEdgeFaceSelection; }
            set { _enableShellEdgeFaceSelection = value; }
        }
        /// <summary>
        /// True if a limit applies to the items the selection takes, so its ids must be resolved by the application.
        /// </summary>
        public bool HasPickLimits
        {
            get
            {
                // Tests each setting separately, so one setting is enough; for example,
                // MaxNumberOfItemIds = 1 with all flags false still gives true.
                return (_maxNumberOfGeometryIds > 0 || _maxNumberOfItemIds > 0 || _limitSelectionToFirstPart ||
                        _limitSelectionToFirstGeometryType || _limitSelectionToFirstMesherType ||
                        _limitSelectionToShellEdges);
            }
        }


        // Constructors                                                                                                             
        public Selection()
        {
            // The bool limits keep their default of false, so a new selection has no pick limits
            // until a property is set.
            _nodes = new List<SelectionNode>();
            _currentView = -1;
            _selectItem = vtkSelectItem.None;
            _maxNumberOfGeometryIds = -1;
            _maxNumberOfItemIds = -1;
        }


        // Methods                                                                                                                  
        public void Add(SelectionNode node)
        {
            // Nodes keep the order in which they are added; null and duplicate nodes are not
            // checked.
            _nodes.Add(node);
        }
        public void Clear()
        {
            _nodes.Clear();
        }
        /// <summary>
        /// Copies the selection with its view, item and limits.
        /// </summary>
        /// <param name="copyNodes">Copy the selection nodes; otherwise the copy has none.</param>
        /// <param name="deepCopyNodes">Clone the copied nodes; otherwise the copy shares them.</param>
        public Selection DeepCopy(bool copyNodes, bool deepCopyNodes = false)
        {
            // MemberwiseClone copies every field, including the reference to _nodes, so the list
            // is replaced below; without that, the copy and this selection would add to and clear
            // the same list.
            Selection copy = (Selection)MemberwiseClone();
            // Three cases: no copy gives an empty list; deepCopyNodes gives a list of cloned
            // nodes; otherwise a new list holds the same node objects, so changing a node shows in
            // both selections.
            if (!copyNodes) copy._nodes = new List<SelectionNode>();
            else if (deepCopyNodes) copy._nodes = _nodes.Select(node => node.DeepClone()).ToList();
            else copy._nodes = new List<SelectionNode>(_nodes);
            return copy;
        }
    }
}
