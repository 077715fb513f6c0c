/*
 * Defines five data field kinds, implicitly numbered zero through four in order.
 */
namespace vtkControl
{
    public enum DataFieldType
    {
        Static,
        Frequency,
        FrequencySensitivity,
        Buckling,
        LastIterations
    }
}
