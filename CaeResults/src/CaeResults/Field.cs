/*
 * Holds the named components of one nodal field, each a FieldComponent stored by its name in a
 * dictionary created with an ordinal ignore-case comparer, kept in the order they were added.
 * Components come in either as a bare value array or as ready-made objects, and are read back by
 * name or as a list of names. The field counts as complex once any component carries imaginary
 * values.
 */
using CaeGlobals;
using System;
using System.Linq;

namespace CaeResults
{
    /// <summary>
    /// A nodal field of one increment (DISP, STRESS, ...) with its components.
    /// </summary>
    [Serializable]
    public class Field
    {
        // Variables                                                                                                                
        private string _name;
        private DataTypeEnum _dataType;
        private OrderedDictionary<string, FieldComponent> _components;


        // Properties                                                                                                               
        public string Name { get { return _name; } set { _name = value; } }
        public DataTypeEnum DataType { get { return _dataType; } set { _dataType = value; } }
        public OrderedDictionary<string, FieldComponent> Components { get { return _components; } }
        /// <summary>
        /// True once any one component has a non-null ImaginaryValues; components built by
        /// AddComponent(name, values) start with null, so a field made only of those is real.
        /// </summary>
        public bool Complex { get { return _components.Values.Any(component => component.ImaginaryValues != null); } }


        // Constructors                                                                                                             
        public Field(string name, DataTypeEnum dataType = DataTypeEnum.Scalar)
        {
            _name = name;
            _dataType = dataType;
            _components = new OrderedDictionary<string, FieldComponent>("Components", StringComparer.OrdinalIgnoreCase);
        }


        // Methods                                                                                                                  
        public void AddComponent(string name, float[] values)
        {
            _components.Add(name, new FieldComponent(name, values));
        }
        public void AddComponent(FieldComponent component)
        {
            _components.Add(component.Name, component);
        }
        public bool ContainsComponent(string name)
        {
            // A null name returns false here without reaching the dictionary.
            return name != null && _components.ContainsKey(name);
        }
        public string[] GetComponentNames()
        {
            return _components.Keys.ToArray();
        }
        public float[] GetComponentValues(string name)
        {
            // Returns the component's own array, not a copy, so writing into it changes the field.
            return _components[name].Values;
        }
        public void RemoveComponent(string name)
        {
            _components.Remove(name);
        }
    }
}
