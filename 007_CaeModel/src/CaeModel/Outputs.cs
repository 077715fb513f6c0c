/*
 * Defines what the solver writes as results: bit-flag enums name the nodal, element, contact and
 * section variables, and output classes pair a set of flags with a name and, for history output, a
 * region. Field outputs cover the whole model and carry only switches; history outputs inherit a
 * region from MultiRegionNamedClass and add a totals setting. The nodal, element and section
 * history constructors start with a null region of type Selection, while contact history is tied
 * to a contact pair name with region type None.
 */
using System;
using CaeGlobals;

namespace CaeModel
{
    /// <summary>
    /// Each member is a distinct power of two, so several variables combine with |; for example RF
    /// | U | NT is 1 + 2 + 16 = 19, and a test such as (Variables &amp; U) != 0 picks one out.
    /// </summary>
    [Flags]
    [Serializable]
    public enum NodalFieldVariable
    {
        RF = 1,
        U = 2,
        PU = 4,
        V = 8,
        NT = 16,
        PNT = 32,
        RFL = 64
    }

    [Flags]
    [Serializable]
    public enum ElementFieldVariable
    {
        S = 1,
        PHS = 2,
        E = 4,
        ME = 8,
        PEEQ = 16,
        ENER = 32,
        HFL = 64,
        ERR = 128,
        HER = 256,
        ZZS = 512,
        SDV = 1024
    }

    [Flags]
    [Serializable]
    public enum ContactFieldVariable
    {
        CDIS = 1,
        CSTR = 2,
        CELS = 4,
        PCON = 8
    }

    /// <summary>
    /// The bit values differ from the field enum of the same name: V is 4 here but 8 in
    /// NodalFieldVariable, so values must not be cast from one enum to the other.
    /// </summary>
    [Flags]
    [Serializable]
    public enum NodalHistoryVariable
    {
        RF = 1,
        U = 2,
        V = 4,
        NT = 8,
        RFL = 16
    }

    /// <summary>
    /// Most shared names have other bit values than in ElementFieldVariable; only S, ENER and SDV
    /// match, so convert between the two by name.
    /// </summary>
    [Flags]
    [Serializable]
    public enum ElementHistoryVariable
    {
        S = 1,
        E = 2,
        ME = 4,
        PEEQ = 8,
        HFL = 16,
        ENER = 32,
        ELSE = 64,
        ELKE = 128,
        EVOL = 256,
        EBHE = 512,
        SDV = 1024
    }

    /// <summary>
    /// CDIS, CSTR and CELS have the same bits as in ContactFieldVariable; CNUM and CF exist only
    /// here.
    /// </summary>
    [Flags]
    [Serializable]
    public enum ContactHistoryVariable
    {
        CDIS = 1,
        CSTR = 2,
        CELS = 4,
        CNUM = 8,
        CF = 16
    }

    /// <summary>
    /// Flags for section results; all three set give 7.
    /// </summary>
    [Flags]
    [Serializable]
    public enum SectionHistoryVariableEnum
    {
        SOF = 1,
        SOM = 2,
        SOAREA = 4
    }

    /// <summary>
    /// How element results of a two dimensional model are written: as the solver writes them (Default), as
    /// two dimensional results, or as three dimensional ones.
    /// </summary>
    [Serializable]
    public enum ElementFieldOutputOutputEnum
    {
        Default,
        TwoD,
        ThreeD
    }

    /// <summary>
    /// Read by HistoryOutput.TotalsType, which starts at No.
    /// </summary>
    [Serializable]
    public enum TotalsTypeEnum
    {
        Yes,
        Only,
        No
    }

    /// <summary>
    /// Results written to the results file for the whole model: in the global system when Global is set, for
    /// the last iterations of a diverging increment and for the contact elements when asked.
    /// </summary>
    [Serializable]
    public abstract class FieldOutput : NamedClass
    {
        // Properties                                                                                                               
        public bool Global { get; set; }
        public bool LastIterations { get; set; }
        public bool ContactElements { get; set; }


        // Constructors                                                                                                             
        public FieldOutput(string name)
            : base(name)
        {
            // New field outputs write in the global system, skip the last iterations of diverging
            // increments and leave out contact elements until these switches change.
            Global = true;
            LastIterations = false;
            ContactElements = false;
        }
    }

    [Serializable]
    public class NodalFieldOutput : FieldOutput
    {
        // Properties                                                                                                               
        public NodalFieldVariable Variables { get; set; }


        // Constructors                                                                                                             
        public NodalFieldOutput(string name, NodalFieldVariable variables)
            : base(name)
        {
            // Stores the flag combination as given; zero, meaning no variable, isn't rejected.
            Variables = variables;
        }
    }

    [Serializable]
    public class ElementFieldOutput : FieldOutput
    {
        // Properties                                                                                                               
        public ElementFieldVariable Variables { get; set; }
        public ElementFieldOutputOutputEnum Output { get; set; }


        // Constructors                                                                                                             
        public ElementFieldOutput(string name, ElementFieldVariable variables)
            : base(name)
        {
            Variables = variables;
            // Starts at Default; only the Output property, not the constructor, can pick TwoD or
            // ThreeD.
            Output = ElementFieldOutputOutputEnum.Default;
        }
    }

    [Serializable]
    public class ContactFieldOutput : FieldOutput
    {
        // Properties                                                                                                               
        public ContactFieldVariable Variables { get; set; }


        // Constructors                                                                                                             
        public ContactFieldOutput(string name, ContactFieldVariable variables)
            : base(name)
        {
            Variables = variables;
        }
    }

    /// <summary>
    /// Results of a region written to the data file; nodal totals are written with or instead of the node values
    /// as TotalsType says.
    /// </summary>
    [Serializable]
    public abstract class HistoryOutput : MultiRegionNamedClass
    {
        // Properties                                                                                                               
        public bool Global { get; set; }
        public TotalsTypeEnum TotalsType { get; set; }


        // Constructors                                                                                                             
        public HistoryOutput(string name, string regionName, RegionTypeEnum regionType)
            : base(name, regionName, regionType)
        {
            // History output starts in the global system and writes no totals.
            Global = true;
            TotalsType = TotalsTypeEnum.No;
        }
    }

    [Serializable]
    public class NodalHistoryOutput : HistoryOutput
    {
        // Properties                                                                                                               
        public NodalHistoryVariable Variables { get; set; }


        // Constructors                                                                                                             
        public NodalHistoryOutput(string name, NodalHistoryVariable variables)
            : base(name, null, RegionTypeEnum.Selection)
        {
            // The base constructor leaves the region name null with type Selection, so the region
            // must be set through the inherited properties before it names anything.
            Variables = variables;
        }
    }

    [Serializable]
    public class ElementHistoryOutput : HistoryOutput
    {
        // Properties                                                                                                               
        public ElementHistoryVariable Variables { get; set; }


        // Constructors                                                                                                             
        public ElementHistoryOutput(string name, ElementHistoryVariable variables)
            : base(name, null, RegionTypeEnum.Selection)
        {
            // Same starting region as the nodal history output: a null name with Selection type.
            Variables = variables;
        }
    }

    /// <summary>
    /// Contact results of a contact pair, named by RegionName.
    /// </summary>
    [Serializable]
    public class ContactHistoryOutput : HistoryOutput
    {
        // Properties                                                                                                               
        public ContactHistoryVariable Variables { get; set; }


        // Constructors                                                                                                             
        public ContactHistoryOutput(string name, ContactHistoryVariable variables, string contactPairName)
            : base(name, contactPairName, RegionTypeEnum.None)
        {
            // The region name holds the contact pair name, and RegionTypeEnum.None marks that it
            // isn't a node or element set.
            Variables = variables;
        }
    }

    /// <summary>
    /// The forces, moments and area of a section surface.
    /// </summary>
    [Serializable]
    public class SectionHistoryOutput : HistoryOutput
    {
        // Properties                                                                                                               
        public SectionHistoryVariableEnum Variables { get; set; }


        // Constructors                                                                                                             
        public SectionHistoryOutput(string name, SectionHistoryVariableEnum variables)
            : base(name, null, RegionTypeEnum.Selection)
        {
            // Starts like the nodal history output, with a null region of type Selection, and the
            // chosen section flags.
            Variables = variables;
        }
    }
}
