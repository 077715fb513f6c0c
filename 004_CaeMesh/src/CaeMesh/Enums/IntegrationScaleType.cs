using System;

namespace CaeMesh
{
    /// <summary>
    /// How a line or volume integral of results is scaled: in the global model space, or by the thickness
    /// of the cross-section of a two-dimensional model.
    /// </summary>
    [Serializable]
    public enum IntegrationScaleType
    {
        Global,
        Thickness
    }
}
