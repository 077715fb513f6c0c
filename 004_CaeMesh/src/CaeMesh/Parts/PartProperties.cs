/*
 * Moves part settings between a BasePart and an editor, and stores a part's mass properties.
 * PartProperties is a struct snapshot: its constructor reads the part's name, type, color and
 * twelve element-type enums by fixed index, and GetElementTypeEnums hands them back for
 * BasePart.SetProperties. MassProperties keeps the unit-density volume, area, center of mass and
 * two inertia matrices, and DeepCopy duplicates its arrays.
 */
using System;
using System.Drawing;

namespace CaeMesh
{
    /// <summary>
    /// The editable properties of a part: its name, color and the CalculiX element type of each element kind it
    /// contains (None for the kinds it lacks).
    /// </summary>
    [Serializable]
    public struct PartProperties
    {
        public PartType PartType;
        public Color Color;
        public FeElementTypeLinearTria LinearTriaType;
        public FeElementTypeParabolicTria ParabolicTriaType;
        public FeElementTypeLinearQuad LinearQuadType;
        public FeElementTypeParabolicQuad ParabolicQuadType;
        public FeElementTypeLinearTetra LinearTetraType;
        public FeElementTypeParabolicTetra ParabolicTetraType;
        public FeElementTypeLinearWedge LinearWedgeType;
        public FeElementTypeParabolicWedge ParabolicWedgeType;
        public FeElementTypeLinearHexa LinearHexaType;
        public FeElementTypeParabolicHexa ParabolicHexaType;
        public FeElementTypeLinearBeam LinearBeamType;
        public FeElementTypeParabolicBeam ParabolicBeamType;

        public string Name { get; set; }

        /// <summary>
        /// The this() call zeroes every field, including the backing field of Name, before any
        /// property is assigned in the struct constructor. Each cast needs the enum at that index
        /// to be of that field's enum type, or it throws InvalidCastException.
        /// </summary>
        public PartProperties(BasePart part)
            : this()
        {
            Name = part.Name;
            PartType = part.PartType;
            Color = part.Color;
            Enum[] enums = part.GetElementTypeEnums();
            LinearTriaType = (FeElementTypeLinearTria)enums[0];
            ParabolicTriaType = (FeElementTypeParabolicTria)enums[1];
            LinearQuadType = (FeElementTypeLinearQuad)enums[2];
            ParabolicQuadType = (FeElementTypeParabolicQuad)enums[3];
            LinearTetraType = (FeElementTypeLinearTetra)enums[4];
            ParabolicTetraType = (FeElementTypeParabolicTetra)enums[5];
            LinearWedgeType = (FeElementTypeLinearWedge)enums[6];
            ParabolicWedgeType = (FeElementTypeParabolicWedge)enums[7];
            LinearHexaType = (FeElementTypeLinearHexa)enums[8];
            ParabolicHexaType = (FeElementTypeParabolicHexa)enums[9];
            LinearBeamType = (FeElementTypeLinearBeam)enums[10];
            ParabolicBeamType = (FeElementTypeParabolicBeam)enums[11];
        }

        /// <summary>
        /// Lists the fields in the same order the constructor read them.
        /// BasePart.SetElementTypeEnums does not depend on this order: it finds each kind from the
        /// enum's runtime type, and it skips None (zero) values and kinds the part lacks.
        /// </summary>
        public Enum[] GetElementTypeEnums()
        {
            return new Enum[]
            {
                LinearTriaType, ParabolicTriaType, LinearQuadType, ParabolicQuadType, LinearTetraType, ParabolicTetraType,
                LinearWedgeType, ParabolicWedgeType, LinearHexaType, ParabolicHexaType, LinearBeamType, ParabolicBeamType
            };
        }
    }

    /// <summary>
    /// The mass properties of a part of unit density.
    /// </summary>
    [Serializable]
    public class MassProperties
    {
        public double Volume { get; set; }
        public double Area { get; set; }
        public double[] CenterOfMass { get; set; }
        /// <summary>The inertia matrix about the center of mass.</summary>
        public double[][] InertiaMatrixCG { get; set; }
        /// <summary>The inertia matrix about the origin.</summary>
        public double[][] InertiaMatrixOrigin { get; set; }

        /// <summary>
        /// MemberwiseClone copies Volume and Area, then the arrays are replaced by copies. Each
        /// matrix row is cloned on its own, so the copy shares no row with the original. Null
        /// arrays stay null, and matrix rows are expected to be non-null.
        /// </summary>
        public MassProperties DeepCopy()
        {
            MassProperties copy = (MassProperties)MemberwiseClone();
            copy.CenterOfMass = CenterOfMass?.Clone() as double[];
            copy.InertiaMatrixCG = InertiaMatrixCG == null ? null : Array.ConvertAll(InertiaMatrixCG, row => (double[])row.Clone());
            copy.InertiaMatrixOrigin = InertiaMatrixOrigin == null ? null : Array.ConvertAll(InertiaMatrixOrigin, row => (double[])row.Clone());
            return copy;
        }
    }
}
