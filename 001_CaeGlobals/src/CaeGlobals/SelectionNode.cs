/*
 * Models the steps of a selection as nodes, each carrying a vtkSelectOperation such as Add, Remove
 * or Invert. The abstract base stores only that operation. SelectionNodeIds holds a list of item
 * ids or a select-all flag, and can mark the ids as geometry ids with a geometry select mode.
 * SelectionNodeInvert is a node with no data whose operation starts as Invert. SelectionNodeMouse
 * records a pick: the point, direction, plane parameters, part ids and offsets, an inside flag,
 * the select-by mode and an angle. Nodes of these kinds are collected in Selection.Nodes.
 */
using System;

namespace CaeGlobals
{
    [Serializable]
    public abstract class SelectionNode
    {
        // Variables                                                                                                                
        protected vtkSelectOperation _selectOperation;


        // Properties                                                                                                               
        public vtkSelectOperation SelectOperation
        {
            // The setter lets the operation change after construction, so a node's operation is
            // not fixed by its type.
            get { return _selectOperation; }
            set { _selectOperation = value; }
        }


        // Constructors                                                                                                             
        public SelectionNode(vtkSelectOperation selectOperation)
        {
            _selectOperation = selectOperation;
        }
    }

    [Serializable]
    public class SelectionNodeIds : SelectionNode
    {
        // Variables                                                                                                                
        private bool _selectAll;
        /// <summary>
        /// Stores the caller's array reference, not a copy, so later changes to that array show
        /// through ItemIds.
        /// </summary>
        private int[] _itemIds;
        private bool _geometryIds;
        private GeometrySelectModeEnum _geometrySelectMode;


        // Properties                                                                                                               
        public bool SelectAll { get { return _selectAll; } }
        public int[] ItemIds { get { return _itemIds; } }
        public bool IsGeometryBased { get { return _geometryIds; } }
        public GeometrySelectModeEnum GeometrySelectMode { get { return _geometrySelectMode; } }


        // Constructors                                                                                                             
        public SelectionNodeIds(vtkSelectOperation selectOperation, bool selectAll, int[] itemIds)
            : this(selectOperation, selectAll, itemIds, false, GeometrySelectModeEnum.SelectId)
        {
        }
        /// <summary>
        /// The three-argument constructor forwards here with geometryIds false and mode SelectId,
        /// so nodes made that way are never geometry-based.
        /// </summary>
        public SelectionNodeIds(vtkSelectOperation selectOperation, bool selectAll, int[] itemIds, bool geometryIds,
                                GeometrySelectModeEnum geometrySelectMode)
            : base(selectOperation)
        {
            _selectAll = selectAll;
            _itemIds = itemIds;
            _geometryIds = geometryIds;
            _geometrySelectMode = geometrySelectMode;
        }
    }

    /// <summary>
    /// Holds no data of its own; the base constructor gets Invert, though SelectOperation can still
    /// be set to another value afterwards.
    /// </summary>
    [Serializable]
    public class SelectionNodeInvert : SelectionNode
    {
        // Constructors                                                                                                             
        public SelectionNodeInvert()
            : base(vtkSelectOperation.Invert)
        {
        }
    }

    [Serializable]
    public class SelectionNodeMouse : SelectionNode
    {
        // Variables                                                                                                                
        private double[] _pickedPoint;
        private double[] _selectionDirection;
        /// <summary>
        /// A jagged array: each inner array is held by reference, like the other arrays in this
        /// class.
        /// </summary>
        private double[][] _planeParameters;
        private bool _completelyInside;
        private int[] _partIds;
        private double[][] _partOffsets;
        private vtkSelectBy _selectBy;
        private double _angle;
        private double _precision;
        /// <summary>
        /// The constructor does not set this field, so it starts false until the PartIdsGiven
        /// setter is used.
        /// </summary>
        private bool _partIdsGiven;


        // Properties                                                                                                               
        public double[] PickedPoint { get { return _pickedPoint; } }
        public double[] SelectionDirection { get { return _selectionDirection; } }
        public double[][] PlaneParameters { get { return _planeParameters; } }
        public bool CompletelyInside { get { return _completelyInside; } }
        public int[] PartIds { get { return _partIds; } }
        public double[][] PartOffsets { get { return _partOffsets; } }
        public vtkSelectBy SelectBy { get { return _selectBy; } set { _selectBy = value; } }
        public double Angle { get { return _angle; } }
        public double Precision { get { return _precision; } set { _precision = value; } }
        public bool PartIdsGiven { get { return _partIdsGiven; } set { _partIdsGiven = value; } }


        // Constructors                                                                                                             
        public SelectionNodeMouse(double[] pickedPoint, double[] selectionDirection, double[][] planeParameters,
                                  bool completelyInside, vtkSelectOperation selectOperation, int[] partIds,
                                  double[][] partOffsets, vtkSelectBy selectBy, double angle)
            : base(selectOperation)
        {
            // All arrays are stored as given, without copying, so the node and its caller share
            // them.
            _pickedPoint = pickedPoint;
            _selectionDirection = selectionDirection;
            _planeParameters = planeParameters;
            _completelyInside = completelyInside;
            _partIds = partIds;
            _partOffsets = partOffsets;
            _selectBy = selectBy;
            _angle = angle;
            // Precision is not a constructor argument; it starts at -1 until the Precision setter
            // is used.
            _precision = -1;
        }
    }
}
