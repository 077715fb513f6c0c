/*
 * Plain enumerations for the spatial setting of a model, its kind of analysis and the state of a
 * degree of freedom, each marked serializable.
 */
using System;

namespace CaeModel
{
    [Serializable]
    public enum ModelSpaceEnum
    {
        Undefined,
        ThreeD,
        PlaneStress,
        PlaneStrain,
        Axisymmetric
    }

    [Serializable]
    public enum ModelType
    {
        GeneralModel,
        Submodel,
        SlipWearModel
    }

    [Serializable]
    public enum DOFType
    {
        FREE,
        FIX,
        ZERO,
        PRESCRIBED
    }
}
