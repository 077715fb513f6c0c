/*
 * Declares the serializable enumerations the result code uses to choose data types, step types,
 * views of complex results, filters, integrals, shell quantities, composite criteria,
 * interpolators and deformation scaling. It also adds one extension method: GetDisplayedName reads
 * the Description attribute of a LimitPlotBasedOnEnum value by reflection and falls back to the
 * member name when the member has none.
 */
using System;
using System.ComponentModel;

namespace CaeResults
{
    [Serializable]
    public enum DataTypeEnum
    {
        /// <summary>
        /// As the first member, None has the value 0 and is the default of any uninitialised field
        /// of this type.
        /// </summary>
        None,
        Scalar,
        Vector,
        Tensor
    }

    [Serializable]
    public enum StepTypeEnum
    {
        None,
        Static,
        Frequency,
        Buckling,
        Dynamic
    }

    [Serializable]
    public enum ComplexResultTypeEnum
    {
        Real,
        Imaginary,
        Magnitude,
        Phase,
        RealAtAngle,
        Max,
        AngleAtMax,
        Min,
        AngleAtMin
    }

    [Serializable]
    public enum OutputNodeCoordinatesEnum
    {
        Off,
        Undeformed,
        Deformed
    }

    [Serializable]
    public enum LimitPlotBasedOnEnum
    {
        /// <summary>
        /// These Description texts are what GetDisplayedName returns; the member names themselves
        /// remain the stored values.
        /// </summary>
        [Description("Parts")]
        Part,
        [Description("Element sets")]
        Elements,
        [Description("All elements")]
        AllElements
    }

    [Serializable]
    public enum FieldResultFilterTypeEnum
    {
        None,
        Median,
        AverageAtNodes,
        Smooth
    }

    [Serializable]
    public enum FieldResultFilterSourceTypeEnum
    {
        AllNodes,
        SurfaceNodes
    }

    [Serializable]
    public enum HistoryResultFilterTypeEnum
    {
        None,
        Minimum,
        Maximum,
        Sum,
        Average
    }

    [Serializable]
    public enum IntegralTypeEnum
    {
        Line,
        Surface,
        Volume
    }

    [Serializable]
    public enum IntegralResultEnum
    {
        Geometry,
        Field,
        FieldByGeometry
    }

    [Serializable]
    public enum ShellInPlaneQuantityEnum
    {
        Stress,
        Strain,
        PlaneStressFromStrain
    }

    [Serializable]
    public enum CompositeFailureCriterionEnum
    {
        MaxStress,
        TsaiHill,
        TsaiWu,
        Hashin
    }

    [Serializable]
    public enum SlipWearResultsEnum
    {
        All,
        LastIncrementOfEachStep,
        LastIncrement
    }

    [Serializable]
    public enum InterpolatorEnum
    {
        ClosestNode,
        ClosestPoint
    }

    [Serializable]
    public enum CloudInterpolatorEnum
    {
        ClosestPoint,
        Gauss,
        Shepard,
        ShepardStandard
    }

    [Serializable]
    public enum DeformationScaleFactorTypeEnum
    {
        Undeformed,
        TrueScale,
        Automatic,
        Automatic025,
        Automatic05,
        Automatic2,
        Automatic5,
        UserDefined
    }

    [Serializable]
    public enum UndeformedModelTypeEnum
    {
        None,
        WireframeBody,
        SolidBody
    }

    public static class ResultEnumExtensions
    {
        /// <summary>
        /// The name of the value as the dialogs show it (its Description).
        /// </summary>
        public static string GetDisplayedName(this LimitPlotBasedOnEnum value)
        {
            // The member is found by its name through reflection, and only attributes declared on
            // the member itself are read.
            DescriptionAttribute[] attributes = (DescriptionAttribute[])typeof(LimitPlotBasedOnEnum)
                .GetField(value.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false);
            // Elements gives "Element sets"; a member without a Description gives its own name.
            return attributes.Length > 0 ? attributes[0].Description : value.ToString();
        }
    }
}
