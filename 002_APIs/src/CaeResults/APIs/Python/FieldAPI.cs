/*
 * Exposes one result increment's field output to Python scripts as a chain of lightweight handles.
 * FieldsAPI resolves field names into FieldAPI handles, and each FieldAPI owns a
 * FieldComponentsAPI that resolves component names into FieldComponentAPI handles. The handles
 * hold only the result name, step ID, increment ID, field and component name, plus the shared
 * ResultDataService. Every listing, lookup or read is a fresh service call. The data objects
 * returned by reads (single-component data, whole-field matrix, extremes) are the reverse: they
 * are filled once in their constructors and then only report what they hold.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using CaeMesh;
using CaeResults;
using System.Runtime.CompilerServices;

namespace APIs.Python
{
    /// <summary>
    /// Handle for one field of one increment. It holds no values, only the keys the service needs,
    /// so creating one is cheap and data is read only when a method or string form asks for it.
    /// </summary>
    public class FieldAPI : BaseAPI
    {
        /// <summary>
        /// These four keys identify the field in the service. They come from FieldsAPI, which
        /// passes the name the service stored rather than the one the script typed.
        /// </summary>
        private readonly string _resultName;
        private readonly int _stepId;
        private readonly int _incrementId;
        private readonly string _fieldName;
        private readonly ResultDataService _dataService;
        /// <summary>
        /// Built once in the constructor, so every access to components returns the same handle.
        /// That handle still re-queries component names each time it is used.
        /// </summary>
        private readonly FieldComponentsAPI _components;

        [PythonAPI("The field name.", Returns = "str")]
        public string name => _fieldName;

        [PythonAPI("Components available for this field.", Returns = "FieldComponents")]
        public FieldComponentsAPI components => _components;

        internal FieldAPI(string resultName, int stepId, int incrementId, string fieldName, ResultDataService dataService)
		{
			_resultName = resultName;
			_stepId = stepId;
			_incrementId = incrementId;
            _fieldName = fieldName;
            _dataService = dataService;
			_components = new FieldComponentsAPI(_resultName, _stepId, _incrementId, _fieldName, _dataService);
		}

		[PythonAPI("Returns all components of this nodal field as one matrix.", Returns = "FieldMultiComponentData")]
		public FieldMultiComponentDataAPI get_data()
		{
			// All components are read in one service call; the component_names of the returned
			// object label its value columns.
			return _dataService.GetFieldData(_resultName, _stepId, _incrementId, _fieldName);
		}

        [PythonAPI("Returns the largest and the smallest value of one component of this field and the node IDs they " +
            "sit on. The scan happens in the application, so a peak is read without transferring the values it was found in.",
            Arguments = "component_name: str", Returns = "FieldExtremes",
            Example = "peak = increment.fields['STRESS'].get_extremes('MISES')" +
                      "\nprint(peak.max_value, peak.unit, peak.max_node_id)")]
        public FieldExtremesAPI get_extremes(object component_name)
        {
            // The component is not checked against the component list here, unlike the
            // FieldComponentsAPI indexer, so an unknown name is left to the service to handle.
            string componentName = PythonValueConverter.ToText(component_name, "component_name");
            return _dataService.GetExtremes(_resultName, _stepId, _incrementId, _fieldName, componentName);
        }

        public override string ToString()
        {
            // Component names are fetched each time the field is printed, which costs one service
            // query per print.
            string[] componentNames = _dataService.GetComponentNames(_resultName, _stepId, _incrementId, _fieldName);
            return "Field(name='" + _fieldName + "', components=" + new StringListAPI(componentNames).ToString() + ")";
        }

        protected override string ToFullString()
        {
            // Same text as ToString; the only difference is that the name list is rendered with
            // GetFullDisplayString instead of the StringListAPI ToString form.
            string[] componentNames = _dataService.GetComponentNames(_resultName, _stepId, _incrementId, _fieldName);
            return "Field(name='" + _fieldName + "', components=" + new StringListAPI(componentNames).GetFullDisplayString() + ")";
        }
    }

    /// <summary>
    /// Handle for one component of one field. FieldComponentsAPI's indexer builds it only after
    /// confirming the name is in the service's current component list.
    /// </summary>
    public class FieldComponentAPI : BaseAPI
    {
        private readonly string _resultName;
        private readonly int _stepId;
        private readonly int _incrementId;
        private readonly string _fieldName;
        private readonly string _componentName;
        private readonly ResultDataService _dataService;

		[PythonAPI("The component name.", Returns = "str")]
		public string name => _componentName;

		internal FieldComponentAPI(string resultName, int stepId, int incrementId, string fieldName, string componentName, ResultDataService dataService)
		{
			_resultName = resultName;
			_stepId = stepId;
			_incrementId = incrementId;
            _fieldName = fieldName;
            _componentName = componentName;
            _dataService = dataService;
		}

		[PythonAPI("Returns all nodal IDs and component values in one bulk extraction.", Returns = "FieldData")]
		public FieldDataAPI get_data()
		{
			// IDs and values come back together in one FieldDataAPI, which converts the values
			// once when it is built.
			return _dataService.GetComponentData(_resultName, _stepId, _incrementId, _fieldName, _componentName);
		}

		[PythonAPI("Returns the largest and the smallest value of this component and the node IDs they sit on. " +
            "The scan happens in the application, so a peak is read without transferring the values it was found in.", Returns = "FieldExtremes")]
		public FieldExtremesAPI get_extremes()
		{
            return _dataService.GetExtremes(_resultName, _stepId, _incrementId, _fieldName, _componentName);
		}

		[PythonAPI("Returns this component value for one node ID.", Arguments = "node_id: int", Returns = "float")]
		public float get_value(object node_id)
        {
            // node_id goes through ToInt before the lookup. Each call reads one node, so reading
            // many nodes this way costs one service call per node, where get_data reads them all
            // at once.
            return _dataService.GetNodalValue(_resultName, _stepId, _incrementId, _fieldName, _componentName, PythonValueConverter.ToInt(node_id, "node_id"));
        }

		public override string ToString()
        {
            // Shows only the stored component name, so unlike FieldAPI this needs no service call.
            return "FieldComponent(name='" + _componentName + "')";
        }
    }

    /// <summary>
    /// Live, read-only list of one field's components. It stores no names, so Count, indexing,
    /// enumeration, first, last and contains each fetch the current name array from the service.
    /// </summary>
    public class FieldComponentsAPI : BaseAPI, IReadOnlyList<FieldComponentAPI>
	{
        private readonly string _resultName;
        private readonly int _stepId;
        private readonly int _incrementId;
        private readonly string _fieldName;
        private readonly ResultDataService _dataService;

		internal FieldComponentsAPI(string resultName, int stepId, int incrementId, string fieldName, ResultDataService dataService)
		{
			_resultName = resultName;
			_stepId = stepId;
			_incrementId = incrementId;
            _fieldName = fieldName;
            _dataService = dataService;
		}

		/// <summary>
		/// Python-side indexing by name: the key is converted to text and passed to the string
		/// indexer, so a missing component raises the same PythonAPIException as indexing from C#.
		/// </summary>
		public FieldComponentAPI __getitem__(object componentName)
		{
			string name = PythonValueConverter.ToText(componentName, "name");
			return this[name];
		}

        public FieldComponentAPI this[string componentName]
        {
			get
			{
                // contains compares with exact string equality against the service's names, so a
                // name that differs only in case is rejected. When it matches, the handle keeps
                // the name exactly as given.
                if (contains(componentName) == false)
                    throw new PythonAPIException("The component '" + componentName + "' does not exist in field '" + _fieldName + "'.");
				return new FieldComponentAPI(_resultName, _stepId, _incrementId, _fieldName, componentName, _dataService);
			}
		}

		public int __len__()
        {
            // Not cached: every len() and every Count read is one service call.
            return _dataService.GetComponentNames(_resultName, _stepId, _incrementId, _fieldName).Length;
        }

		public int Count => __len__();

		/// <summary>
		/// Integer indexing accepts Python-style negative indices. With three components, index -1
		/// maps to 2, while -4 maps to -1 and fails the range check, as does index 3.
		/// </summary>
		FieldComponentAPI IReadOnlyList<FieldComponentAPI>.this[int index]
		{
			get
			{
				// The name array is fetched again for each index. The chosen name then goes
				// through the string indexer, which queries the service once more for its
				// existence check.
				string[] names = get_names().ToArray();
				int i = index < 0 ? names.Length + index : index;
				if (i < 0 || i >= names.Length)
					throw new PythonAPIException("The index " + index + " is out of range.");
				return this[names[i]];
			}
		}

		public System.Collections.Generic.IEnumerator<FieldComponentAPI> GetEnumerator()
		{
			// Names are copied to an array once before the loop, but each yielded handle still
			// passes the checking indexer. A name that vanishes from the service during iteration
			// therefore raises instead of being skipped.
			foreach (string componentName in get_names().ToArray())
				yield return this[componentName];
		}

		/// <summary>
		/// Non-generic enumeration delegates to the generic iterator, so both yield the same
		/// sequence.
		/// </summary>
		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		[PythonAPI("Returns component names available for this field.", Returns = "StringList")]
		public StringListAPI get_names()
		{
			// The service's array is wrapped as it is returned, and its order is the order that
			// first, last and integer indexing use.
			return new StringListAPI(_dataService.GetComponentNames(_resultName, _stepId, _incrementId, _fieldName));
        }

[PythonAPI("Returns the first component available for this field.", Returns = "FieldComponent")]
		public FieldComponentAPI first()
		{
			string[] names = _dataService.GetComponentNames(_resultName, _stepId, _incrementId, _fieldName);
			// An empty field raises a readable PythonAPIException here, instead of the
			// IndexOutOfRangeException that names[0] would throw.
			if (names.Length == 0)
				throw new PythonAPIException("The field components collection is empty.");
			return this[names[0]];
		}

		[PythonAPI("Returns the last component available for this field.", Returns = "FieldComponent")]
		public FieldComponentAPI last()
		{
			string[] names = _dataService.GetComponentNames(_resultName, _stepId, _incrementId, _fieldName);
			if (names.Length == 0)
				throw new PythonAPIException("The field components collection is empty.");
			// Picks the final entry: with three names this reads index 2, then goes through the
			// checking indexer.
			return this[names[names.Length - 1]];
		}

		[PythonAPI("Returns true if this field contains the specified component.", Arguments = "name: str", Returns = "bool")]
		public bool contains(object name)
		{
			// ToText is called with true as its third argument here, unlike the indexer path. The
			// result is compared case-sensitively with the service's names.
			string componentName = PythonValueConverter.ToText(name, "name", true);
			return _dataService.GetComponentNames(_resultName, _stepId, _incrementId, _fieldName).Contains(componentName);
		}

		public override string ToString()
		{
			string[] names = _dataService.GetComponentNames(_resultName, _stepId, _incrementId, _fieldName);
			// count and names are taken from the same fetched array, so the two always agree in
			// one printout.
			return "FieldComponents(count=" + names.Length + ", names=" + new StringListAPI(names).ToString() + ")";
		}

		protected override string ToFullString()
		{
			string[] names = _dataService.GetComponentNames(_resultName, _stepId, _incrementId, _fieldName);
			return "FieldComponents(count=" + names.Length + ", names=" + new StringListAPI(names).GetFullDisplayString() + ")";
		}
    }

	/// <summary>
	/// Result of a single-component read: ids and values are paired by position and fixed at
	/// construction.
	/// </summary>
	public class FieldDataAPI : BaseAPI
	{
		private readonly int _count;
        private readonly string _location;
        private readonly string _unit;
        private readonly IntListAPI _ids;
        private readonly object _values;

        [PythonAPI("The node IDs corresponding to the values array.", Returns = "IntList")]
        public IntListAPI ids => _ids;

        [PythonAPI("The scalar component values.", Returns = "numpy.ndarray or NumericArray")]
        public object values => _values;

        [PythonAPI("The field location. Field results are node-based in PrePoMax results.", Returns = "str")]
		public string location => _location;

		[PythonAPI("The result unit abbreviation.", Returns = "str")]
        public string unit => _unit;

        [PythonAPI("The number of values.", Returns = "int")]
		public int count => _count;

		internal FieldDataAPI(int[] ids, float[] values, string location, string unit)
		{
			// count follows the values array, not ids; a null values array gives 0.
			_count = values != null ? values.Length : 0;
            _location = location;
            _unit = unit;
            // Wrapped once here, so the ids property returns the same IntListAPI on every access.
            _ids = new IntListAPI(ids);
            // Converted once here; the values property hands back this same object each time
            // instead of converting again.
            _values = NumPyConverter.ToPythonArray(values);
		}


		public override string ToString()
		{
            return "FieldData(count=" + _count + ", location='" + _location + "', unit='" + _unit + "')";
		}
	}

    /// <summary>
    /// Snapshot of one component's smallest and largest value and the nodes they occur at; every
    /// member is fixed by the constructor.
    /// </summary>
    public class FieldExtremesAPI : BaseAPI
    {
        private readonly string _componentName;
        private readonly string _unit;
        private readonly float _minValue;
        private readonly int _minNodeId;
        private readonly float _maxValue;
        private readonly int _maxNodeId;

        [PythonAPI("The component the extremes were read from.", Returns = "str")]
        public string component_name => _componentName;

        [PythonAPI("The smallest component value.", Returns = "float")]
        public float min_value => _minValue;

        [PythonAPI("The ID of the node carrying the smallest value.", Returns = "int")]
        public int min_node_id => _minNodeId;

        [PythonAPI("The largest component value.", Returns = "float")]
        public float max_value => _maxValue;

        [PythonAPI("The ID of the node carrying the largest value.", Returns = "int")]
        public int max_node_id => _maxNodeId;

        [PythonAPI("The result unit abbreviation.", Returns = "str")]
        public string unit => _unit;

        /// <summary>
        /// Argument order is min value, min node, max value, max node, then unit. A swapped pair
        /// would pass compilation because the types match.
        /// </summary>
        internal FieldExtremesAPI(string componentName, float minValue, int minNodeId, float maxValue, int maxNodeId, string unit)
        {
            _componentName = componentName;
            _minValue = minValue;
            _minNodeId = minNodeId;
            _maxValue = maxValue;
            _maxNodeId = maxNodeId;
            _unit = unit;
        }

        public override string ToString()
        {
            // The floats are concatenated with default formatting, so the printed digits and
            // decimal separator follow the current culture.
            return "FieldExtremes(component='" + _componentName + "', min=" + _minValue + " at node " + _minNodeId +
                ", max=" + _maxValue + " at node " + _maxNodeId + ", unit='" + _unit + "')";
        }
    }

    /// <summary>
    /// Result of a whole-field read: a matrix whose rows follow ids and whose columns follow
    /// component_names.
    /// </summary>
    public class FieldMultiComponentDataAPI : BaseAPI
	{
		private readonly int _count;
        private readonly string _location;
        private readonly string _unit;
        private readonly IntListAPI _ids;
        private readonly object _values;
        private readonly StringListAPI _componentNames;

        [PythonAPI("The node IDs corresponding to the rows of the values matrix.", Returns = "IntList")]
        public IntListAPI ids => _ids;

        [PythonAPI("The field values with shape (node_count, component_count).", Returns = "numpy.ndarray or NumericArray")]
        public object values => _values;

        [PythonAPI("The component names corresponding to the value columns.", Returns = "StringList")]
        public StringListAPI component_names => _componentNames;

        [PythonAPI("The field location. Field results are node-based in PrePoMax results.", Returns = "str")]
		public string location => _location;

		[PythonAPI("The result unit abbreviation.", Returns = "str")]
        public string unit => _unit;

        [PythonAPI("The number of nodes.", Returns = "int")]
		public int count => _count;

		internal FieldMultiComponentDataAPI(int[] ids, float[,] values, string[] componentNames, string location, string unit)
		{
			// Here count comes from ids rather than from the two-dimensional values array; null
			// ids give 0.
			_count = ids != null ? ids.Length : 0;
            _location = location;
            _unit = unit;
            _ids = new IntListAPI(ids);
            // The 2D array is converted once, and the values property returns that converted
            // object.
            _values = NumPyConverter.ToPythonArray(values);
            _componentNames = new StringListAPI(componentNames);
		}


		public override string ToString()
		{
            return "FieldData(count=" + _count + ", components=" + _componentNames.Count + ", location='" + _location + "', unit='" + _unit + "')";
		}
	}

/// <summary>
/// Live list of the fields of one increment, keyed by result name, step ID and increment ID. Like
/// FieldComponentsAPI it stores no names and asks the service on each use.
/// </summary>
public class FieldsAPI : BaseAPI, IReadOnlyList<FieldAPI>
    {
        private readonly string _resultName;
        private readonly int _stepId;
        private readonly int _incrementId;
        private readonly ResultDataService _dataService;

        internal FieldsAPI(string resultName, int stepId, int incrementId, ResultDataService dataService)
        {
            _resultName = resultName;
            _stepId = stepId;
            _incrementId = incrementId;
            _dataService = dataService;
        }

        public FieldAPI __getitem__(object fieldName)
        {
            // Python-side indexing: the key is converted to text and resolved by the string
            // indexer below.
            string name = PythonValueConverter.ToText(fieldName, "name");
            return this[name];
        }

        public FieldAPI this[string fieldName]
        {
            get
            {
                // The service maps the requested name to the one it stores, or returns null when
                // nothing matches. The FieldAPI is built with the stored name, so all later calls
                // on it use the service's spelling.
                string stored = _dataService.GetStoredFieldName(_resultName, _stepId, _incrementId, fieldName);
                if (stored == null)
                    throw new PythonAPIException("The field '" + fieldName + "' does not exist for step " + _stepId +
                                                 ", increment " + _incrementId + ".");
                return new FieldAPI(_resultName, _stepId, _incrementId, stored, _dataService);
            }
        }

        public int __len__()
        {
            // Not cached: each len() and each Count read asks the service.
            return _dataService.GetFieldNames(_resultName, _stepId, _incrementId).Length;
        }

        public int Count => __len__();

        FieldAPI IReadOnlyList<FieldAPI>.this[int index]
        {
            get
            {
                string[] names = get_names().ToArray();
                // Same Python-style mapping as for components: with four fields, -1 maps to 3, and
                // -5 maps to -1, which is out of range.
                int i = index < 0 ? names.Length + index : index;
                if (i < 0 || i >= names.Length)
                    throw new PythonAPIException("The index " + index + " is out of range.");
                return this[names[i]];
            }
        }

        public System.Collections.Generic.IEnumerator<FieldAPI> GetEnumerator()
        {
            // Names are copied once, then each is resolved again through the string indexer. A
            // field that disappears mid-loop therefore raises instead of being skipped.
            foreach (string fieldName in get_names().ToArray())
                yield return this[fieldName];
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Lets Python's in operator use the same lookup as contains.
        /// </summary>
        public bool __contains__(object fieldName)
        {
            return contains(fieldName);
        }

        [PythonAPI("Returns field names available for this increment.", Returns = "StringList")]
        public StringListAPI get_names()
        {
            return new StringListAPI(_dataService.GetFieldNames(_resultName, _stepId, _incrementId));
        }

[PythonAPI("Returns the first field available for this increment.", Returns = "Field")]
        public FieldAPI first()
        {
            string[] names = _dataService.GetFieldNames(_resultName, _stepId, _incrementId);
            if (names.Length == 0)
                throw new PythonAPIException("The fields collection is empty.");
            return this[names[0]];
        }

        [PythonAPI("Returns the last field available for this increment.", Returns = "Field")]
        public FieldAPI last()
        {
            string[] names = _dataService.GetFieldNames(_resultName, _stepId, _incrementId);
            if (names.Length == 0)
                throw new PythonAPIException("The fields collection is empty.");
            return this[names[names.Length - 1]];
        }

		[PythonAPI("Returns true if this increment contains the specified field. A user-defined field output is found " +
			"regardless of case, as the result keys it.", Arguments = "name: str", Returns = "bool")]
		public bool contains(object name)
        {
			string fieldName = PythonValueConverter.ToText(name, "name", true);
			// Existence uses the same name resolution as the indexer rather than a comparison with
			// get_names. This way contains and indexing accept the same spellings.
			return _dataService.GetStoredFieldName(_resultName, _stepId, _incrementId, fieldName) != null;
		}

        public override string ToString()
        {
            // count and names come from one fetched array, so they describe the same moment.
            string[] names = _dataService.GetFieldNames(_resultName, _stepId, _incrementId);
            return "Fields(count=" + names.Length + ", names=" + new StringListAPI(names).ToString() + ")";
        }

        protected override string ToFullString()
        {
            string[] names = _dataService.GetFieldNames(_resultName, _stepId, _incrementId);
            return "Fields(count=" + names.Length + ", names=" + new StringListAPI(names).GetFullDisplayString() + ")";
        }
    }
}
