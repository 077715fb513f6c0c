using System;
using CaeGlobals;
using CaeMesh;

namespace CaeModel
{
    /// <summary>
    /// The material axes of the region: the axes of the coordinate system, with the reference axis projected onto
    /// shell elements and the axes rotated about the element normal by the rotation angle in degrees.
    /// </summary>
    [Serializable]
    public class MaterialOrientation : MultiRegionNamedClass
    {
        // Properties                                                                                                               
        public string CoordinateSystemName { get; set; }
        public MaterialOrientationAxisEnum ReferenceAxis { get; set; }
        public EquationContainer RotationAngle { get; set; }
        public int SymbolDensity { get; set; }


        // Constructors                                                                                                             
        public MaterialOrientation(string name, string regionName, RegionTypeEnum regionType)
            : base(name, regionName, regionType)
        {
            CoordinateSystemName = "Global";
            ReferenceAxis = MaterialOrientationAxisEnum.OrientVec1;
            RotationAngle = EquationValues.Create(0);
            SymbolDensity = 50;
        }
    }
}
