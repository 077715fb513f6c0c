// Replacement for the DynamicTypeDescriptor library (a property-grid helper), written from the calls
// PrePoMax makes: the attributes that order the names and the categories a property grid shows.
using System;
using System.ComponentModel;

namespace DynamicTypeDescriptor
{
    // The display name of a property, with leading tabs so that the alphabetical sort of a property
    // grid keeps the given order: index 0 of count 10 sorts first
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class OrderedDisplayNameAttribute : DisplayNameAttribute
    {
        // Properties                                                                                                               
        public int Index { get; }
        public int Count { get; }


        // Constructors                                                                                                             
        public OrderedDisplayNameAttribute(int index, int count, string displayName)
            : base(new string('\t', Math.Max(0, count - index)) + displayName)
        {
            Index = index;
            Count = count;
        }
    }

    // The place of a property in its category and the place of its category among the others
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class IdAttribute : Attribute
    {
        // Properties                                                                                                               
        public int PropertyId { get; }
        public int CategoryId { get; }


        // Constructors                                                                                                             
        public IdAttribute(int propertyId, int categoryId)
        {
            PropertyId = propertyId;
            CategoryId = categoryId;
        }
    }
}
