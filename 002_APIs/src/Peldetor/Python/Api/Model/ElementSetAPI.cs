namespace APIs.Python.Model
{
    /// <summary>
    /// Provides read access to one model element set.
    /// </summary>
    public class ElementSetAPI : BaseAPI
    {
        /// <summary>
        /// Only the name is kept. Every member resolves the set again and throws once it is
        /// removed.
        /// </summary>
        private readonly string _elementSetName;
        private readonly ElementSetService _service;

        /// <summary>
        /// Gets the element set name.
        /// </summary>
        [PythonAPI("The element set name.", Returns = "str")]
        public string name
        {
            get
            {
                return _service.ResolveElementSet(_elementSetName).Name;
            }
        }

        /// <summary>
        /// Gets the number of elements in the element set.
        /// </summary>
        [PythonAPI("The number of elements in the element set.", Returns = "int")]
        public int count
        {
            get
            {
                // The count is the length of the full ID array, so each read builds that array
                // again.
                return _service.GetElementIds(_service.ResolveElementSet(_elementSetName)).Length;
            }
        }

        /// <summary>
        /// Gets whether the element set resolved during the last regeneration.
        /// </summary>
        [PythonAPI("True when the element set resolved during the last regeneration.", Returns = "bool")]
        public bool valid
        {
            get
            {
                // This reads the flag from the last regeneration, so a set changed since then
                // reports its old state until the model is regenerated.
                return _service.ResolveElementSet(_elementSetName).Valid;
            }
        }

        /// <summary>
        /// Gets whether the element set was created internally for another model item.
        /// </summary>
        [PythonAPI("True when the element set was created internally for another model item.", Returns = "bool")]
        public bool is_internal
        {
            get
            {
                return _service.ResolveElementSet(_elementSetName).Internal;
            }
        }

        internal ElementSetAPI(string elementSetName, ElementSetService service)
        {
            _elementSetName = elementSetName;
            _service = service;
        }

        /// <summary>
        /// Returns the element IDs of the element set.
        /// </summary>
        [PythonAPI("Returns the element IDs of the element set.", Returns = "IntList")]
        public IntListAPI get_element_ids()
        {
            return new IntListAPI(_service.GetElementIds(_service.ResolveElementSet(_elementSetName)));
        }

        public override string ToString()
        {
            // The stored name is shown as given, but count resolves the set, so printing a removed
            // set throws.
            return "ElementSet(name=" + StringListAPI.ToDisplayString(_elementSetName) + ", count=" + count + ")";
        }
    }
}
