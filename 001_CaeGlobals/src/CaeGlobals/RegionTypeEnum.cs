/*
 * Names the ways a region can be given, from none or an unknown type through selections, named
 * sets, parts and user-defined regions.
 */
using System;

namespace CaeGlobals
{
    [Serializable]
    public enum RegionTypeEnum
    {
        None,
        UnknownType,
        Selection,
        NodeSetName,
        ElementSetName,
        SurfaceName,
        ReferencePointName,
        PartName,
        MassSection,
        Node,
        Element,
        Encompassed,
        RegionUserDefined
    }
}
