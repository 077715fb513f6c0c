/*
 * Names the unit systems, with Undefined and unitless choices.
 */
using System;

namespace CaeGlobals
{
    [Serializable]
    public enum UnitSystemType
    {
        Undefined,
        M_KG_S_C,
        MM_TON_S_C,
        M_TON_S_C,
        IN_LB_S_F,
        UNIT_LESS
    }
}
