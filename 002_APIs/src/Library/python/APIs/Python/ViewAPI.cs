/*
 * Declares the option sets for exploded views, standard view orientations and result display
 * types; each enum uses implicit values from 0 in listed order.
 */
using CaeGlobals;
using CaeMesh;

namespace APIs.Python
{ 
    #region Enums
    
    public enum ViewExplodedAxesEnum
    {
        XYZ,X,Y,Z,XY,XZ,YZ
    }
    
    public enum ViewExplodedMethodEnum
    {
        Disassembly,AssemblyCenter,CenterPoint
    }

    public enum ViewOrientationEnum
    {
        Front,Back,Top,Bottom,Left,Right, Isometric,IsometricNegative, Normal,Vertical
    }

    public enum ViewResultTypeEnum
    {
        Undeformed,
        Deformed,
        ColorContours,
        VectorPlot,
        TensorPlot
    }

    #endregion
}
