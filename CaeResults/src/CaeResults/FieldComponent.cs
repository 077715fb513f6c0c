using System;

namespace CaeResults
{
    /// <summary>
    /// The values of one component of a field, one per node in the node order of the results.
    /// </summary>
    [Serializable]
    public class FieldComponent
    {
        // Variables                                                                                                                
        private string _name;
        private float[] _values;
        private float[] _imaginaryValues;


        // Properties                                                                                                               
        public string Name { get { return _name; } set { _name = value; } }
        public float[] Values { get { return _values; } set { _values = value; } }
        public float[] ImaginaryValues { get { return _imaginaryValues; } set { _imaginaryValues = value; } }


        // Constructors                                                                                                             
        public FieldComponent(string name, float[] values)
        {
            _name = name;
            _values = values;
            _imaginaryValues = null;
        }
    }
}
