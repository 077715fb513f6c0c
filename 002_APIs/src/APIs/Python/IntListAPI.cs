/*
 * Gives Python scripts two read-only sequence types that act like Python lists through __len__,
 * __getitem__ and iteration. IntListAPI copies integers into a private array and offers negative
 * indexing, membership tests, conversion to a plain Python list, and a shortened text form for
 * long lists. NumericArrayAPI wraps a one-dimensional array, a rectangular two-dimensional array,
 * or a jagged array of rows. Indexing a two-dimensional array gives a new NumericArrayAPI for that
 * row, and tolist and ToFullString recurse through those rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace APIs.Python
{
    /// <summary>
    /// A read-only list of IDs or indices, returned where numpy is missing or an ID list is asked for.
    /// </summary>
    public class IntListAPI : BaseAPI, IReadOnlyList<int>
    {
        #region Fields

        /// <summary>
        /// Lists longer than this are shortened by ToString; ToFullString always prints every item.
        /// </summary>
        private const int CompactItemLimit = 8;
        /// <summary>
        /// The number of items kept at each end of the shortened text.
        /// </summary>
        private const int EdgeItemCount = 3;
        private readonly int[] _items;

        #endregion

        #region Properties

        /// <summary>
        /// Count serves IReadOnlyList; the lowercase count gives the same value to Python.
        /// </summary>
        public int Count => _items.Length;

        [PythonAPI("The number of integers in the list.", Returns = "int")]
        public int count => _items.Length;

        public int this[int index]
        {
            get
            {
                // Python-style negative index: on a list of 5, -1 maps to 4, and -6 maps to -1 and
                // throws.
                int actualIndex = index < 0 ? _items.Length + index : index;
                if (actualIndex < 0 || actualIndex >= _items.Length)
                    throw new PythonAPIException("The index " + index + " is out of range for a list of " + _items.Length + " integers.");
                return _items[actualIndex];
            }
        }

        #endregion

        #region Constructors

        public IntListAPI(IEnumerable<int> items)
        {
            // ToArray copies the input, so later changes to the source do not show here; null
            // gives an empty list.
            _items = items != null ? items.ToArray() : new int[0];
        }

        #endregion

        #region Methods

        public int __len__()
        {
            return _items.Length;
        }

        public int __getitem__(int index)
        {
            return this[index];
        }

        public bool __contains__(object item)
        {
            return contains(item);
        }

        [PythonAPI("Returns true if the list contains the specified integer.", Arguments = "item: int", Returns = "bool")]
        public bool contains(object item)
        {
            // The Python object is converted to int before a linear scan of the items.
            int value = PythonValueConverter.ToInt(item, "item");
            return _items.Contains(value);
        }

        [PythonAPI("Returns a copy of the integers as a plain Python list.", Returns = "list[int]")]
        public object to_array()
        {
            // Each int is boxed into an object array before it is passed to the converter.
            return PythonListConverter.ToPythonList(_items.Cast<object>().ToArray());
        }

        internal int[] ToArray()
        {
            // Returns a new array, so callers cannot change the stored items.
            return _items.ToArray();
        }

        public IEnumerator<int> GetEnumerator()
        {
            return ((IEnumerable<int>)_items).GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        public override string ToString()
        {
            return FormatItems(true);
        }

        protected override string ToFullString()
        {
            return FormatItems(false);
        }

        private string FormatItems(bool compact)
        {
            Func<int, string> format = item => item.ToString(CultureInfo.InvariantCulture);
            // For example, ten items 1 to 10 in compact form give '[1, 2, 3, ..., 8, 9, 10]';
            // lists of eight or fewer items always print in full.
            if (!compact || _items.Length <= CompactItemLimit)
                return "[" + string.Join(", ", _items.Select(format)) + "]";
            //
            return "[" + string.Join(", ", _items.Take(EdgeItemCount).Select(format)) + ", ..., " +
                   string.Join(", ", _items.Skip(_items.Length - EdgeItemCount).Select(format)) + "]";
        }

        #endregion
    }

    /// <summary>
    /// A numeric array of one or two dimensions, returned in place of a numpy.ndarray when numpy is not installed.
    /// </summary>
    public class NumericArrayAPI : BaseAPI, IReadOnlyList<object>
    {
        #region Fields

        /// <summary>
        /// Either a jagged array of rows (Array[]) or a regular array whose Rank gives its
        /// dimensions.
        /// </summary>
        private readonly Array _values;

        #endregion

        #region Properties

        [PythonAPI("The length of every dimension of the array.", Returns = "tuple[int, ...]")]
        public int[] shape
        {
            get
            {
                // A jagged array takes its column count from the first row only; rows of lengths 3
                // and 2 give (2, 3), and an empty array or a null first row gives 0 columns.
                if (_values is Array[] rows)
                    return new int[] { rows.Length, rows.Length == 0 || rows[0] == null ? 0 : rows[0].Length };
                int[] lengths = new int[_values.Rank];
                for (int i = 0; i < lengths.Length; i++) lengths[i] = _values.GetLength(i);
                return lengths;
            }
        }

        public int Count => __len__();

        public object this[int index] => __getitem__(index);

        #endregion

        #region Constructors

        public NumericArrayAPI(Array values)
        {
            // null becomes an empty one-dimensional double array, so shape is (0) and the length
            // is 0.
            _values = values ?? new double[0];
        }

        #endregion

        #region Methods

        public int __len__()
        {
            // Gives the number of rows for two dimensions, or the number of elements for one
            // dimension.
            return shape[0];
        }

        public object __getitem__(int index)
        {
            int length = __len__();
            // Negative indices count from the end, as in IntListAPI.
            int actualIndex = index < 0 ? length + index : index;
            if (actualIndex < 0 || actualIndex >= length)
                throw new PythonAPIException("The index " + index + " is out of range for an array of " + length + " rows.");
            //
            if (_values is Array[] rows)
                return new NumericArrayAPI(rows[actualIndex]);
            // A one-dimensional array returns the boxed element itself, not a wrapper.
            if (_values.Rank == 1)
                return _values.GetValue(actualIndex);
            // A rectangular row is copied out and converted to double, so an int[,] row comes back
            // as doubles, while a jagged row is wrapped as it is.
            object[] row = new object[_values.GetLength(1)];
            for (int i = 0; i < row.Length; i++) row[i] = _values.GetValue(actualIndex, i);
            return new NumericArrayAPI(row.Select(value => Convert.ToDouble(value, CultureInfo.InvariantCulture)).ToArray());
        }

        [PythonAPI("Returns the values as a plain Python list, a list of rows for a two-dimensional array.", Returns = "list")]
        public object tolist()
        {
            int length = __len__();
            object[] items = new object[length];
            for (int i = 0; i < length; i++)
            {
                object item = __getitem__(i);
                // Rows become nested plain lists, one level per dimension.
                items[i] = item is NumericArrayAPI row ? row.tolist() : item;
            }
            return PythonListConverter.ToPythonList(items);
        }

        public IEnumerator<object> GetEnumerator()
        {
            // Each pass calls __getitem__ again, so every row yielded is a new wrapper object.
            for (int i = 0; i < __len__(); i++) yield return __getitem__(i);
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public override string ToString()
        {
            // Shows only the shape, for example 'NumericArray(shape=(2, 3))'.
            return "NumericArray(shape=(" + string.Join(", ", shape) + "))";
        }

        protected override string ToFullString()
        {
            int length = __len__();
            string[] items = new string[length];
            for (int i = 0; i < length; i++)
            {
                object item = __getitem__(i);
                // Numbers are written in invariant format, and nested rows are written in full.
                items[i] = item is NumericArrayAPI row ? row.ToFullString() : Convert.ToString(item, CultureInfo.InvariantCulture);
            }
            return "[" + string.Join(", ", items) + "]";
        }

        #endregion
    }
}
