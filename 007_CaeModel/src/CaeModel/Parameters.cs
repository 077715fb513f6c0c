using System;
using System.Collections.Generic;
using System.IO;
using CaeGlobals;

namespace CaeModel
{
    /// <summary>
    /// A named parameter that equations of values may use; its equation may use other parameters. Setting the
    /// equation evaluates it with the existing parameters (MyNCalc) and throws a CaeException if it cannot be
    /// evaluated; the value is evaluated each time it is read.
    /// </summary>
    [Serializable]
    public class EquationParameter : NamedClass
    {
        // Variables                                                                                                                
        private EquationContainer _equation;
        private string _description;


        // Properties                                                                                                               
        public EquationContainer Equation { get { return _equation; } }
        public EquationString EquationStr
        {
            get { return _equation.Equation; }
            set { _equation.Equation = value; }
        }
        public double Value { get { return _equation.Value; } }
        public string Description { get { return _description; } set { _description = value; } }


        // Constructors                                                                                                             
        public EquationParameter()
            : base()
        {
            _equation = EquationValues.Create(0);
            _description = "";
        }
    }

    /// <summary>
    /// The parameters of a model by name, compared regardless of case.
    /// </summary>
    [Serializable]
    public class EquationParameterCollection : OrderedDictionary<string, EquationParameter>
    {
        // Constructors                                                                                                             
        public EquationParameterCollection()
            : base("Parameters", StringComparer.OrdinalIgnoreCase)
        {
        }


        // Methods                                                                                                                  
        /// <summary>
        /// Imports a parameters file (.pmp): a line "name = equation" or "name = equation # description" per
        /// parameter; empty lines and lines starting with # are skipped. The parameters are evaluated together with
        /// the ones held and the property parameters, and added; a parameter held under the same name is replaced when
        /// replaceExisting is set, else the file is refused. A line that cannot be read or evaluated refuses the
        /// whole file and nothing is imported.
        /// </summary>
        public void ImportFromFile(string fileName, bool replaceExisting, IDictionary<string, double> propertyParameters)
        {
            List<string[]> imported = new List<string[]>();
            Dictionary<string, int> lineNumbers = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            string[] lines = File.ReadAllLines(fileName);
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                //
                string error = null;
                string description = "";
                int commentIndex = line.IndexOf('#');
                if (commentIndex >= 0)
                {
                    description = line.Substring(commentIndex + 1).Trim();
                    line = line.Substring(0, commentIndex).Trim();
                }
                int equalsIndex = line.IndexOf('=');
                string name = equalsIndex > 0 ? line.Substring(0, equalsIndex).Trim() : null;
                string equation = equalsIndex > 0 ? line.Substring(equalsIndex + 1).Trim() : null;
                if (name == null || equation.Length == 0) error = "it is not of the form 'name = equation'";
                else if ((error = NamedClass.CheckNameError(name, null)) != null) { }
                else if (lineNumbers.ContainsKey(name)) error = "the parameter '" + name + "' is defined twice";
                else if (!replaceExisting && ContainsKey(name)) error = "the parameter '" + name + "' already exists";
                if (error != null) throw new CaeException(GetLineError(fileName, i + 1, error));
                //
                if (!double.TryParse(equation, System.Globalization.NumberStyles.Float,
                                     System.Globalization.CultureInfo.InvariantCulture, out _) &&
                    !equation.StartsWith("=")) equation = "=" + equation;
                imported.Add(new string[] { name, equation, description });
                lineNumbers.Add(name, i + 1);
            }
            // Evaluate the imported parameters with the ones held
            List<KeyValuePair<string, string>> nameEquations = new List<KeyValuePair<string, string>>();
            foreach (EquationParameter parameter in Values)
            {
                if (!lineNumbers.ContainsKey(parameter.Name))
                    nameEquations.Add(new KeyValuePair<string, string>(parameter.Name, parameter.EquationStr.Equation));
            }
            foreach (string[] item in imported) nameEquations.Add(new KeyValuePair<string, string>(item[0], item[1]));
            //
            List<EquationParameter> parameters = new List<EquationParameter>();
            OrderedDictionary<string, object> existingParameters = MyNCalc.ExistingParameters;
            try
            {
                Dictionary<string, string> errors = EquationParameterResolver.Evaluate(nameEquations, propertyParameters,
                                                                                       out _);
                foreach (string[] item in imported)
                {
                    if (errors.TryGetValue(item[0], out string error))
                        throw new CaeException(GetLineError(fileName, lineNumbers[item[0]], error));
                    // The evaluated parameters are the existing ones here
                    EquationParameter parameter = new EquationParameter();
                    parameter.Name = item[0];
                    parameter.EquationStr = new EquationString(item[1]);
                    parameter.Description = item[2];
                    parameters.Add(parameter);
                }
            }
            finally
            {
                MyNCalc.ExistingParameters = existingParameters;
            }
            //
            foreach (EquationParameter parameter in parameters)
            {
                if (ContainsKey(parameter.Name)) Remove(parameter.Name);
                Add(parameter.Name, parameter);
            }
        }
        private static string GetLineError(string fileName, int lineNumber, string error)
        {
            return "The line " + lineNumber + " of the parameters file '" + fileName + "' cannot be imported: " + error +
                   (error.EndsWith(".") ? "" : ".");
        }
    }
}
