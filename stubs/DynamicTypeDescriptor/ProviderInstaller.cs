// Replacement for the DynamicTypeDescriptor library (a property-grid helper), written from the calls
// PrePoMax makes: ProviderInstaller.Install(instance) puts a DynamicCustomTypeDescriptor in front of
// one object, so that a property grid showing it sees the properties as the descriptor changes them.
using System;
using System.ComponentModel;

namespace DynamicTypeDescriptor
{
    public static class ProviderInstaller
    {
        // Methods                                                                                                                  
        public static DynamicCustomTypeDescriptor Install(object instance)
        {
            TypeDescriptionProvider parentProvider = TypeDescriptor.GetProvider(instance);
            ICustomTypeDescriptor parentDescriptor = parentProvider.GetTypeDescriptor(instance);
            DynamicCustomTypeDescriptor descriptor = new DynamicCustomTypeDescriptor(parentDescriptor, instance);
            //
            TypeDescriptor.AddProvider(new DynamicTypeDescriptionProvider(parentProvider, descriptor), instance);
            return descriptor;
        }
    }

    internal class DynamicTypeDescriptionProvider : TypeDescriptionProvider
    {
        // Variables                                                                                                                
        private readonly DynamicCustomTypeDescriptor _descriptor;


        // Constructors                                                                                                             
        public DynamicTypeDescriptionProvider(TypeDescriptionProvider parent, DynamicCustomTypeDescriptor descriptor)
            : base(parent)
        {
            _descriptor = descriptor;
        }


        // Methods                                                                                                                  
        public override ICustomTypeDescriptor GetTypeDescriptor(Type objectType, object instance)
        {
            if (instance != null && ReferenceEquals(instance, _descriptor.Instance)) return _descriptor;
            return base.GetTypeDescriptor(objectType, instance);
        }
    }
}
