/*
 * Exposes a solver environment variable to Python as a detached object with read-only name, value
 * and active properties. The wrapped EnvironmentVariable is kept by reference, and each property
 * reads from it directly. GetVariableCopy gives the application a DeepClone of it. The protected
 * overrides supply the value table, type name, maker name and part description that
 * DetachedPartAPI declares.
 */
using System.Collections.Generic;
using CaeJob;

namespace APIs.Python
{
    /// <summary>
    /// A detached solver environment variable, made by pmx.create.environment_variable or read from an analysis.
    /// </summary>
    public class EnvironmentVariableAPI : DetachedPartAPI
    {
        #region Fields

        /// <summary>
        /// readonly keeps the same variable for the wrapper's lifetime, but its contents are not
        /// frozen by this field.
        /// </summary>
        private readonly EnvironmentVariable _variable;

        #endregion

        #region Properties

        [PythonAPI("The name of the variable.", Returns = "str")]
        public string name { get { return _variable.Name; } }

        [PythonAPI("The value of the variable.", Returns = "str")]
        public string value { get { return _variable.Value; } }

        [PythonAPI("True when the variable is set for the solver.", Returns = "bool")]
        public bool active { get { return _variable.Active; } }

        #endregion

        #region Constructors

        /// <summary>
        /// Internal, so Python code cannot call this constructor directly.
        /// </summary>
        internal EnvironmentVariableAPI(EnvironmentVariable variable)
        {
            _variable = variable;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Hands out DeepClone's result rather than the wrapped instance.
        /// </summary>
        internal EnvironmentVariable GetVariableCopy()
        {
            return _variable.DeepClone();
        }

        /// <summary>
        /// The keys match the Python property names, and the values are read at call time, so they
        /// reflect the variable's current state.
        /// </summary>
        protected override Dictionary<string, object> GetValues()
        {
            return new Dictionary<string, object>
            {
                { "name", _variable.Name },
                { "value", _variable.Value },
                { "active", _variable.Active }
            };
        }

        protected override string GetTypeName()
        {
            return "EnvironmentVariable";
        }

        protected override string GetMakerName()
        {
            // Matches the environment_variable maker named in the class summary.
            return "environment_variable";
        }

        protected override string GetPartDescription()
        {
            return "solver environment variable";
        }

        #endregion
    }
}
