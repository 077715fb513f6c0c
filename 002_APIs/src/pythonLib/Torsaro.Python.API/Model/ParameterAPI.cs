/*
 * Presents one parameter to Python as a handle that holds only the parameter's name. Each getter
 * resolves the parameter through ParameterService on every read, so the name, equation, evaluated
 * value and description come from the model's current table. ResolveParameter raises when that
 * name no longer exists.
 */
using CaeGlobals;
using CaeModel;

namespace APIs.Python.Model
{
    public class ParameterAPI : BaseAPI
    {
        private readonly string _parameterName;
        private readonly ParameterService _service;

        internal ParameterAPI(string parameterName, ParameterService service)
        {
            _parameterName = parameterName;
            _service = service;
        }

        [PythonAPI(
            "The parameter name.",
            Returns = "str")]
        public string name
        {
            get { return _service.ResolveParameter(_parameterName).Name; }
        }

        [PythonAPI(
            "The parameter value or equation as it was entered.",
            Returns = "str")]
        public string equation
        {
            get { return _service.ResolveParameter(_parameterName).EquationStr.Equation; }
        }

        [PythonAPI(
            "The evaluated parameter value.",
            Returns = "float")]
        public double value
        {
            get { return _service.ResolveParameter(_parameterName).Value; }
        }

        [PythonAPI(
            "The parameter description.",
            Returns = "str")]
        public string description
        {
            get { return _service.ResolveParameter(_parameterName).Description; }
        }

        public override string ToString()
        {
            // The name shown is the stored one, while equation, value and description each resolve
            // the parameter separately. Printing a handle whose parameter has been removed
            // therefore raises from the first of those getters.
            return "Parameter(name=" + StringListAPI.ToDisplayString(_parameterName)
                + ", equation=" + StringListAPI.ToDisplayString(equation)
                + ", value=" + value.ToString()
                + ", description=" + StringListAPI.ToDisplayString(description) + ")";
        }
    }
}
