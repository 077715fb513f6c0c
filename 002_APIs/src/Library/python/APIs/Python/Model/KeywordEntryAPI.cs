/*
 * Wraps one generated keyword as an immutable pair of an index path and its text, exposed to
 * Python through PythonAPI-tagged properties.
 */
namespace APIs.Python.Model
{
    /// <summary>
    /// A read-only item of the keyword editor tree: a node of the generated CalculiX
    /// keyword deck.
    /// </summary>
    public class KeywordEntryAPI : BaseAPI
    {
        #region Variables

        private readonly int[] _indices;
        private readonly string _data;

        #endregion

        #region Properties

        /// <summary>
        /// Each read wraps the stored array in a new IntListAPI.
        /// </summary>
        [PythonAPI("The index path of the keyword inside the generated keyword tree.",
            Returns = "IntList")]
        public IntListAPI indices { get { return new IntListAPI(_indices); } }

        [PythonAPI("The complete keyword text.", Returns = "str")]
        public string data { get { return _data; } }

        #endregion

        #region Constructor & destructor

        internal KeywordEntryAPI(int[] indices, string data)
        {
            // Clones the array so later edits to the caller's array do not change this entry; a
            // null indices throws here.
            _indices = (int[])indices.Clone();
            _data = data;
        }

        #endregion

        #region Public methods

        public override string ToString()
        {
            // Joins indices with commas and formats data with StringListAPI.ToDisplayString; for
            // example, {0, 2} gives KeywordEntry(indices=[0, 2], data=...).
            return "KeywordEntry(indices=[" + string.Join(", ", _indices) +
                "], data=" + StringListAPI.ToDisplayString(_data) + ")";
        }

        #endregion
    }
}
