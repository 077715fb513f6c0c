/*
 * Holds a name and value with an Active flag that starts true; DeepClone copies all three into a
 * new instance.
 */
using System;

namespace CaeJob
{
    /// <summary>
    /// An environment variable the solver process is started with.
    /// </summary>
    [Serializable]
    public class EnvironmentVariable
    {
        #region Fields

        private string _name;
        private string _value;
        private bool _active;

        #endregion

        #region Properties

        public string Name { get { return _name; } set { _name = value; } }
        public string Value { get { return _value; } set { _value = value; } }
        public bool Active { get { return _active; } set { _active = value; } }

        #endregion

        #region Constructors

        public EnvironmentVariable(string name, string value)
        {
            _name = name;
            _value = value;
            _active = true;
        }

        #endregion

        #region Methods

        public EnvironmentVariable DeepClone()
        {
            // The constructor always sets Active to true, so the flag is copied afterwards; the
            // strings can be shared because .NET strings are immutable.
            return new EnvironmentVariable(_name, _value) { Active = _active };
        }

        #endregion
    }
}
