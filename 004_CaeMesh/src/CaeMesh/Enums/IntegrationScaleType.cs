using System;

namespace CaeMesh
{
    /// <summary>
    /// How a line or volume integral of results is scaled out of the plane of two-dimensional output: not at
    /// all (the global model space), by the thickness of the cross-section, or by the circumference of the
    /// revolution of an axisymmetric model.
    /// </summary>
    [Serializable]
    public enum IntegrationScaleType
    {
        Global,
        Thickness,
        Axisymmetric
    }
}
