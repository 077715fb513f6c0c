using System;

namespace PrePoMax
{
    // The three views of the program: the geometry, the finite element model and the results
    public enum ViewGeometryModelResults
    {
        Geometry,
        Model,
        Results
    }

    // How the current results are drawn
    public enum ViewResultsTypeEnum
    {
        Undeformed,
        Deformed,
        ColorContours,
        VectorPlot,
        TensorPlot
    }

    // What a model update does; the values combine
    [Flags]
    public enum UpdateType
    {
        None = 0,
        Check = 1,
        DrawModel = 2,
        RedrawSymbols = 4,
        ResetCamera = 8
    }

    // Which selection of a geometry feature (splitter) is being picked
    public enum FeatureSelectionTargetEnum
    {
        Splitter,
        Point,
        Direction
    }

    // The exploded view: how the parts are pulled apart
    public enum ExplodedViewMethodEnum
    {
        Disassembly,
        AssemblyCenter,
        CenterPoint
    }

    // The exploded view: the axes along which the parts move
    public enum ExplodedViewDirectionEnum
    {
        XYZ,
        X,
        Y,
        Z,
        XY,
        XZ,
        YZ
    }
}
