using System;
using System.Linq;

namespace CaeMesh
{
    // The CalculiX element types of each element kind; the zero value None marks a kind the part does not contain.

    [Serializable] public enum FeElementTypeLinearTria { None, S3, M3D3, CPS3, CPE3, CAX3 }
    [Serializable] public enum FeElementTypeParabolicTria { None, S6, M3D6, CPS6, CPE6, CAX6 }
    [Serializable] public enum FeElementTypeLinearQuad { None, S4, S4R, M3D4, M3D4R, CPS4, CPS4R, CPE4, CPE4R, CAX4, CAX4R }
    [Serializable] public enum FeElementTypeParabolicQuad { None, S8, S8R, M3D8, M3D8R, CPS8, CPS8R, CPE8, CPE8R, CAX8, CAX8R }
    [Serializable] public enum FeElementTypeLinearTetra { None, C3D4 }
    [Serializable] public enum FeElementTypeParabolicTetra { None, C3D10 }
    [Serializable] public enum FeElementTypeLinearWedge { None, C3D6 }
    [Serializable] public enum FeElementTypeParabolicWedge { None, C3D15 }
    [Serializable] public enum FeElementTypeLinearHexa { None, C3D8, C3D8R, C3D8I }
    [Serializable] public enum FeElementTypeParabolicHexa { None, C3D20, C3D20R }
    [Serializable] public enum FeElementTypeLinearBeam { None, B31, B31R, T3D2 }
    [Serializable] public enum FeElementTypeParabolicBeam { None, B32, B32R, T3D3 }

    /// <summary>
    /// The element kinds: the element class, the enumeration of its CalculiX element types and the default type.
    /// </summary>
    public static class ElementKinds
    {
        public static readonly Type[] ElementClasses =
        {
            typeof(LinearTriangleElement), typeof(ParabolicTriangleElement), typeof(LinearQuadrilateralElement),
            typeof(ParabolicQuadrilateralElement), typeof(LinearTetraElement), typeof(ParabolicTetraElement),
            typeof(LinearWedgeElement), typeof(ParabolicWedgeElement), typeof(LinearHexaElement),
            typeof(ParabolicHexaElement), typeof(LinearBeamElement), typeof(ParabolicBeamElement)
        };
        public static readonly Enum[] Defaults =
        {
            FeElementTypeLinearTria.S3, FeElementTypeParabolicTria.S6, FeElementTypeLinearQuad.S4,
            FeElementTypeParabolicQuad.S8, FeElementTypeLinearTetra.C3D4, FeElementTypeParabolicTetra.C3D10,
            FeElementTypeLinearWedge.C3D6, FeElementTypeParabolicWedge.C3D15, FeElementTypeLinearHexa.C3D8,
            FeElementTypeParabolicHexa.C3D20R, FeElementTypeLinearBeam.B31, FeElementTypeParabolicBeam.B32
        };

        public static int GetKindIndex(Type elementClass)
        {
            return Array.IndexOf(ElementClasses, elementClass);
        }
        public static int GetKindIndexFromEnumType(Type enumType)
        {
            for (int i = 0; i < Defaults.Length; i++)
            {
                if (Defaults[i].GetType() == enumType) return i;
            }
            return -1;
        }
        /// <summary>
        /// The element type enums of a part with the element classes: the default type of each kind it contains,
        /// None for the others.
        /// </summary>
        public static Enum[] GetDefaultElementTypeEnums(Type[] elementClasses)
        {
            Enum[] enums = new Enum[ElementClasses.Length];
            for (int i = 0; i < enums.Length; i++)
            {
                enums[i] = elementClasses != null && elementClasses.Contains(ElementClasses[i]) ?
                           Defaults[i] : (Enum)Enum.ToObject(Defaults[i].GetType(), 0);
            }
            return enums;
        }
    }
}
