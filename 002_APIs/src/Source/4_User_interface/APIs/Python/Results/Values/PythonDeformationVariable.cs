using System;
using System.Collections.Generic;

namespace APIs.Python {
    public static class PythonDeformationVariable {
        // The naming the API uses for deformation variables is one choice; what CAE calls them is another. The results ask the
        // latter, so the API's name is translated in both directions: on input when a deformation is given, on output when the
        // result of the CAE computation must be matched against one of these names.
        private static readonly Dictionary<DeformationVariableEnum, string> ModelNames=new Dictionary<DeformationVariableEnum, string>{
            {DeformationVariableEnum.Displacements,"Displacements"},
            {DeformationVariableEnum.Forces,"Forces"},
            {DeformationVariableEnum.SurfaceNormals,"Surface Normals"},
            {DeformationVariableEnum.WearDepths,"Wear Depths"},
            {DeformationVariableEnum.MeshDeformation,"Mesh Deformation"},
            {DeformationVariableEnum.DispDef,"Disp&Def"},
            {DeformationVariableEnum.DispDefDepth,"Disp&Def&Depth"}
        };

        /// <summary>
        /// Parses the API name into the enum and maps it to the model name. Every enum value needs
        /// an entry in ModelNames for the indexer to succeed.
        /// </summary>
        internal static string ToModelName(string value, string argumentName) {
            DeformationVariableEnum deformationVariable=PythonValueConverter.ToEnum<DeformationVariableEnum>(value,argumentName);
            string modelName=ModelNames[deformationVariable];
            // A valid enum value is still rejected when FeResults does not list its model name as
            // a possible deformation output.
            if(!CaeResults.FeResults.GetPossibleDeformationFieldOutputNamesMap().ContainsKey(modelName)) {
                throw new PythonAPIException("The value '" + value + "' of the argument '" + argumentName + "' is not a deformation the results know.");
            }
            return modelName;
        }

        public static string ToApiName(string modelName) {
            if(modelName == null) {
                return null;
            }

            // The match ignores case, so "disp&def" returns "DispDef".
            foreach(KeyValuePair<DeformationVariableEnum,string> modelName1 in ModelNames) {
                if(String.Equals(modelName1.Value,modelName,StringComparison.OrdinalIgnoreCase)) {
                    return modelName1.Key.ToString();
                }
            }

            // Model names with no match are returned unchanged rather than rejected.
            return modelName;
        }
    }
}
