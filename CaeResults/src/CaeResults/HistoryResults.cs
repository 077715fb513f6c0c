/*
 * Stores history output as a four-level tree: named sets hold fields, fields hold components, and
 * each component holds named entries whose Time and Values lists pair one time with one value per
 * index. Each level creates a missing child on request through a GetOrAdd method, so a reader can
 * fill the tree name by name, while the top level replaces a whole set when one of the same name
 * is added. HistoryResultData names a set, field and component, and GetComponent walks the tree
 * with those three names. HistoryResultFilter turns a component into a new, smaller one by taking
 * a minimum, maximum, sum or average across entries or across time.
 */
using CaeGlobals;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CaeResults
{
    /// <summary>
    /// The history outputs of the results: sets of fields of components, each component holding entries (one per node,
    /// element integration point, ...) of values in time.
    /// </summary>
    [Serializable]
    public class HistoryResults : NamedClass
    {
        // Variables                                                                                                                
        private OrderedDictionary<string, HistoryResultSet> _sets;


        // Properties                                                                                                               
        public OrderedDictionary<string, HistoryResultSet> Sets { get { return _sets; } }


        // Constructors                                                                                                             
        public HistoryResults(string name)
            : base(name)
        {
            _sets = new OrderedDictionary<string, HistoryResultSet>("Sets", StringComparer.OrdinalIgnoreCase);
        }


        // Methods                                                                                                                  
        public void AddOrReplaceSet(HistoryResultSet set)
        {
            // Checking first makes a set whose name is already present replace the stored one
            // rather than be added a second time.
            if (_sets.ContainsKey(set.Name)) _sets[set.Name] = set;
            else _sets.Add(set.Name, set);
        }
        public HistoryResultComponent GetComponent(HistoryResultData data)
        {
            HistoryResultSet set;
            HistoryResultField field;
            HistoryResultComponent component;
            // Each name is checked for null before its lookup, and each lookup must succeed. A
            // null data object, a null name, or a name missing at any of the three levels yields
            // null instead of an exception.
            if (data != null && data.SetName != null && _sets.TryGetValue(data.SetName, out set) &&
                data.FieldName != null && set.Fields.TryGetValue(data.FieldName, out field) &&
                data.ComponentName != null && field.Components.TryGetValue(data.ComponentName, out component))
                return component;
            return null;
        }
    }

    [Serializable]
    public class HistoryResultSet : NamedClass
    {
        // Variables                                                                                                                
        private OrderedDictionary<string, HistoryResultField> _fields;
        private bool _harmonic;


        // Properties                                                                                                               
        public OrderedDictionary<string, HistoryResultField> Fields { get { return _fields; } }
        public bool Harmonic { get { return _harmonic; } set { _harmonic = value; } }


        // Constructors                                                                                                             
        public HistoryResultSet(string name)
            : base(name)
        {
            _fields = new OrderedDictionary<string, HistoryResultField>("Fields", StringComparer.OrdinalIgnoreCase);
            _harmonic = false;
        }


        // Methods                                                                                                                  
        public HistoryResultField GetOrAddField(string name)
        {
            HistoryResultField field;
            // A missing field is created empty and stored, so repeated calls with the same name
            // return the same instance.
            if (!_fields.TryGetValue(name, out field))
            {
                field = new HistoryResultField(name);
                _fields.Add(name, field);
            }
            return field;
        }
    }

    [Serializable]
    public class HistoryResultField : NamedClass
    {
        // Variables                                                                                                                
        private OrderedDictionary<string, HistoryResultComponent> _components;


        // Properties                                                                                                               
        public OrderedDictionary<string, HistoryResultComponent> Components { get { return _components; } }


        // Constructors                                                                                                             
        public HistoryResultField(string name)
            : base(name)
        {
            _components = new OrderedDictionary<string, HistoryResultComponent>("Components", StringComparer.OrdinalIgnoreCase);
        }


        // Methods                                                                                                                  
        public HistoryResultComponent GetOrAddComponent(string name, string unit = null)
        {
            HistoryResultComponent component;
            // The unit is applied only when the component is created; if the component already
            // exists, its stored unit is kept and the argument is ignored.
            if (!_components.TryGetValue(name, out component))
            {
                component = new HistoryResultComponent(name) { Unit = unit };
                _components.Add(name, component);
            }
            return component;
        }
    }

    [Serializable]
    public class HistoryResultComponent : NamedClass
    {
        // Variables                                                                                                                
        private string _unit;
        private OrderedDictionary<string, HistoryResultEntries> _entries;


        // Properties                                                                                                               
        public string Unit { get { return _unit; } set { _unit = value; } }
        public OrderedDictionary<string, HistoryResultEntries> Entries { get { return _entries; } }


        // Constructors                                                                                                             
        public HistoryResultComponent(string name)
            : base(name)
        {
            _unit = null;
            _entries = new OrderedDictionary<string, HistoryResultEntries>("Entries", StringComparer.OrdinalIgnoreCase);
        }


        // Methods                                                                                                                  
        public HistoryResultEntries GetOrAddEntries(string name)
        {
            HistoryResultEntries entries;
            // This uses the same get-or-create pattern as for fields. New entries start with no
            // unit and empty lists.
            if (!_entries.TryGetValue(name, out entries))
            {
                entries = new HistoryResultEntries(name);
                _entries.Add(name, entries);
            }
            return entries;
        }
    }

    /// <summary>
    /// The values of one entry (a node, an integration point, a total) in time.
    /// </summary>
    [Serializable]
    public class HistoryResultEntries : NamedClass
    {
        // Variables                                                                                                                
        private string _unit;
        private List<double> _time;
        private List<double> _values;


        // Properties                                                                                                               
        public string Unit { get { return _unit; } set { _unit = value; } }
        public List<double> Time { get { return _time; } }
        public List<double> Values { get { return _values; } }


        // Constructors                                                                                                             
        public HistoryResultEntries(string name)
            : base(name)
        {
            _unit = null;
            _time = new List<double>();
            _values = new List<double>();
        }


        // Methods                                                                                                                  
        public void Add(double time, double value)
        {
            // Apply reads Time and Values by the same index, so both lists must grow together,
            // index i of one pairing with index i of the other.
            _time.Add(time);
            _values.Add(value);
        }
    }

    /// <summary>
    /// Names one component of one field of one history set.
    /// </summary>
    [Serializable]
    public class HistoryResultData
    {
        // Variables                                                                                                                
        private string _setName;
        private string _fieldName;
        private string _componentName;


        // Properties                                                                                                               
        public string SetName { get { return _setName; } set { _setName = value; } }
        public string FieldName { get { return _fieldName; } set { _fieldName = value; } }
        public string ComponentName { get { return _componentName; } set { _componentName = value; } }


        // Constructors                                                                                                             
        public HistoryResultData(string setName, string fieldName, string componentName)
        {
            _setName = setName;
            _fieldName = fieldName;
            _componentName = componentName;
        }


        // Methods                                                                                                                  
        public string GetDisplayName()
        {
            // Joins the three names with dots: set N1, field DISP and component U2 give
            // N1.DISP.U2.
            return _setName + "." + _fieldName + "." + _componentName;
        }
        public override string ToString()
        {
            return GetDisplayName();
        }
    }

    /// <summary>
    /// Reduces the table of a history component (a row per time, a column per entry): a Minimum or Maximum filter returns
    /// a Row (the extreme of each entry over time, at its time) or a Column (the extreme of the entries at each time); a
    /// Sum or Average filter operates on the Rows (the entries at each time) or the Columns (each entry over time).
    /// </summary>
    [Serializable]
    public class HistoryResultFilter
    {
        // Variables                                                                                                                
        public const string Row = "Row";
        public const string Column = "Column";
        public const string Rows = "Rows";
        public const string Columns = "Columns";
        //
        private HistoryResultFilterTypeEnum _type;
        private string _option;


        // Properties                                                                                                               
        public HistoryResultFilterTypeEnum Type { get { return _type; } set { _type = value; } }
        /// <summary>
        /// Row and Column are the options read for Minimum and Maximum, and Rows and Columns those
        /// read for Sum and Average. Any other option, null included, falls to the across-entries
        /// case in Apply.
        /// </summary>
        public string Option { get { return _option; } set { _option = value; } }


        // Constructors                                                                                                             
        public HistoryResultFilter()
        {
            _type = HistoryResultFilterTypeEnum.None;
            _option = null;
        }


        // Methods                                                                                                                  
        public HistoryResultComponent Apply(HistoryResultComponent component)
        {
            // No filter, or a component without entries, returns the given instance itself rather
            // than a copy.
            if (_type == HistoryResultFilterTypeEnum.None || component.Entries.Count == 0) return component;
            //
            bool minMax = _type == HistoryResultFilterTypeEnum.Minimum || _type == HistoryResultFilterTypeEnum.Maximum;
            // True means one result value per time, reduced across all entries; false means one
            // result per entry, reduced over its times. For Minimum or Maximum only Row gives
            // false, and for Sum or Average only Columns gives false.
            bool overEntries = minMax ? _option != Row : _option != Columns;
            HistoryResultEntries[] entries = component.Entries.Values.ToArray();
            // The result is a new component with the same name and unit, and the source is left
            // unchanged.
            HistoryResultComponent filtered = new HistoryResultComponent(component.Name) { Unit = component.Unit };
            if (overEntries)
            {
                // A single entry, named after the filter type such as Maximum, collects the
                // result. Times come from the first entry, so every entry needs a value at each of
                // its indices. Example: times 0 and 1, entry A with values 1 and 5, entry B with 3
                // and 2, and Maximum give 3 at time 0 and 5 at time 1.
                HistoryResultEntries result = filtered.GetOrAddEntries(_type.ToString());
                List<double> time = entries[0].Time;
                for (int i = 0; i < time.Count; i++) result.Add(time[i], Reduce(entries.Select(entry => entry.Values[i]).ToList()));
            }
            else
            {
                foreach (HistoryResultEntries entry in entries)
                {
                    // For Minimum or Maximum the time is that of the first index holding the
                    // extreme; for Sum or Average it is the entry's last time. Example: times 0, 1
                    // and 2 with values 1, 5 and 4 give 5 at time 1 for Maximum and 10 at time 2
                    // for Sum.
                    double value = Reduce(entry.Values);
                    int index = minMax ? entry.Values.IndexOf(value) : entry.Values.Count - 1;
                    filtered.GetOrAddEntries(entry.Name).Add(entry.Time[index], value);
                }
            }
            return filtered;
        }
        private double Reduce(List<double> values)
        {
            // Min, Max and Average throw InvalidOperationException on an empty list, so each
            // reduced list needs at least one value for those filters; Sum returns 0.
            switch (_type)
            {
                case HistoryResultFilterTypeEnum.Minimum: return values.Min();
                case HistoryResultFilterTypeEnum.Maximum: return values.Max();
                case HistoryResultFilterTypeEnum.Sum: return values.Sum();
                case HistoryResultFilterTypeEnum.Average: return values.Average();
                // Apply returns early for None, so this is reached only for a type the switch does
                // not list.
                default: throw new NotSupportedException();
            }
        }
    }
}
