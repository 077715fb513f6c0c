using System;
using System.Linq;
using System.Runtime.Serialization;

namespace CaeGlobals
{
    /// <summary>
    /// Binds the types of a model or history file as it is read: the program's own types and the numbers, texts, colors,
    /// collections and type names they hold. Any other type is refused before an object of it is made.
    /// </summary>
    public class ModelFileBinder : SerializationBinder
    {
        // Variables                                                                                                                
        private static readonly string[] _programAssemblyNames = { "CaeGlobals", "CaeMesh", "CaeModel", "CaeResults", "CaeJob",
                                                                   "FileInOut", "PrePoMax", "UserControls", "vtkControl" };
        private static readonly string[] _frameworkAssemblyNames = { "mscorlib", "System" };
        private static readonly string[] _frameworkTypeNames = { "System.Guid", "System.Nullable`1", "System.Type",
                                                                 "System.UnitySerializationHolder", "System.OrdinalComparer",
                                                                 "System.Drawing.Color" };


        // Methods                                                                                                                  
        public override Type BindToType(string assemblyName, string typeName)
        {
            Type type = Type.GetType(typeName + ", " + assemblyName);
            if (type == null || !IsAllowed(type))
                throw new CaeException("The type '" + typeName + "' is not one of a PrePoMax model or history file.");
            return type;
        }
        private static bool IsAllowed(Type type)
        {
            if (type.IsArray) return IsAllowed(type.GetElementType());
            if (type.IsGenericType && !type.IsGenericTypeDefinition)
                return IsAllowed(type.GetGenericTypeDefinition()) && type.GetGenericArguments().All(IsAllowed);
            string assemblyName = type.Assembly.GetName().Name;
            if (_programAssemblyNames.Contains(assemblyName) || type.IsPrimitive || type.IsEnum || type == typeof(string) ||
                _frameworkTypeNames.Contains(type.FullName)) return true;
            return _frameworkAssemblyNames.Contains(assemblyName) && type.Namespace == "System.Collections.Generic";
        }
    }
}
