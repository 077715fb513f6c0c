using System;
using System.Collections.Generic;
using CaeMesh;

namespace CaeModel
{
    public static class ExtensionMethods
    {
        // Methods                                                                                                                  
        public static bool IsTwoD(this ModelSpaceEnum modelSpace)
        {
            return modelSpace == ModelSpaceEnum.PlaneStress || modelSpace == ModelSpaceEnum.PlaneStrain ||
                   modelSpace == ModelSpaceEnum.Axisymmetric;
        }
        /// <summary>
        /// The element type names, by the element type enumeration of PartProperties, that the model space does not
        /// offer: a three dimensional model has no plane and axisymmetric elements, a two dimensional one only the
        /// plane elements of its kind (CPS, CPE or CAX).
        /// </summary>
        public static Dictionary<Type, HashSet<string>> GetUnavailableElementTypeNames(this ModelSpaceEnum modelSpace)
        {
            string[] unavailablePrefixes;
            if (modelSpace == ModelSpaceEnum.ThreeD) unavailablePrefixes = new string[] { "CPS", "CPE", "CAX" };
            else if (modelSpace.IsTwoD())
            {
                string available = modelSpace == ModelSpaceEnum.PlaneStress ? "CPS" :
                                   modelSpace == ModelSpaceEnum.PlaneStrain ? "CPE" : "CAX";
                List<string> prefixes = new List<string> { "S", "M3D", "C3D", "B", "T3D", "CPS", "CPE", "CAX" };
                prefixes.Remove(available);
                unavailablePrefixes = prefixes.ToArray();
            }
            else unavailablePrefixes = new string[0];
            //
            Dictionary<Type, HashSet<string>> unavailable = new Dictionary<Type, HashSet<string>>();
            foreach (Enum defaultType in ElementKinds.Defaults)
            {
                HashSet<string> names = new HashSet<string>();
                foreach (string name in Enum.GetNames(defaultType.GetType()))
                {
                    foreach (string prefix in unavailablePrefixes)
                    {
                        if (name.StartsWith(prefix)) names.Add(name);
                    }
                }
                unavailable.Add(defaultType.GetType(), names);
            }
            return unavailable;
        }
    }
}
