/*
 * Declares selection limit options; None is listed first, so it is the enum's default value.
 */
using CaeGlobals;
using CaeMesh;
using CaeModel;

namespace APIs.Python
{
    public enum SelectionLimitToEnum
    {
        None,
        FirstPart,
        FirstGeometryType,
        FirstMesherType
    }
}
