/*
 * Defines the enums that describe a selection: the kind of item selected, the way items are
 * picked, the operation a selection node applies, and the geometry selection mode. vtkSelectItem
 * is the type of Selection.SelectItem, vtkSelectOperation is held by every SelectionNode, and
 * GeometrySelectModeEnum is the mode stored by SelectionNodeIds.
 */
using System;

namespace CaeGlobals
{
    [Serializable]
    public enum vtkSelectItem
    {
        None,
        Node,
        Element,
        Edge,
        Surface,
        Part,
        Body,
        Geometry,
        GeometrySurface,
        FeAll
    }

    [Serializable]
    public enum vtkSelectBy
    {
        Nothing,
        Pick,
        Items,
        Node,
        Element,
        Edge,
        Surface,
        EdgeAngle,
        SurfaceAngle,
        Part,
        Geometry,
        GeometryVertex,
        GeometryEdge,
        GeometrySurface,
        GeometryEdgeAngle,
        GeometrySurfaceAngle,
        GeometryPart,
        ElementNodes,
        PreviousSelection,
        Cells,
        Feature,
        FeatureEdge,
        Component,
        ComponentByAngle,
        ComponentConnected,
        CurveAngleConnected,
        Direction,
        BoundingBoxList,
        SurroundingBox,
        CrossingPlane
    }

    [Serializable]
    public enum vtkSelectOperation
    {
        None,
        Add,
        Remove,
        And,
        /// <summary>
        /// SelectionNodeInvert always sets this operation in its constructor.
        /// </summary>
        Invert,
        Extend
    }

    [Serializable]
    public enum GeometrySelectModeEnum
    {
        SelectId,
        TopEntity
    }
}
