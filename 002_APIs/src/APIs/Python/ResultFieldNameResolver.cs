using System;
using CaeResults;

namespace APIs.Python
{
    /// <summary>
    /// Finds the name a field or a field component is stored under in a result; names are matched regardless of case.
    /// </summary>
    internal static class ResultFieldNameResolver
    {
        #region Methods

        // Returns null when the result has no such field
        public static string GetStoredFieldName(FeResults result, string fieldName)
        {
            return Find(result.GetAllFieldNames(), fieldName);
        }

        // Returns null when the field has no such component
        public static string GetStoredComponentName(FeResults result, string storedFieldName, string componentName)
        {
            return Find(result.GetFieldComponentNames(storedFieldName), componentName);
        }

        private static string Find(string[] names, string name)
        {
            if (names == null || name == null)
                return null;
            foreach (string storedName in names)
            {
                if (string.Equals(storedName, name, StringComparison.OrdinalIgnoreCase))
                    return storedName;
            }
            return null;
        }

        #endregion
    }
}
