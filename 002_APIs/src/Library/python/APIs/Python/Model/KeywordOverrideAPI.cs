/*
 * Holds one immutable keyword override record: an index path, replacement text, disabled and
 * suppressed flags, and a signature string. It shows these to Python as read-only properties. All
 * fields are set once in the internal constructor.
 */
namespace APIs.Python.Model
{
    /// <summary>
    /// A user override of one generated keyword. An override either replaces the data of
    /// the generated keyword (including its continuation lines) or disables that keyword,
    /// i.e. writes it as a comment.
    /// </summary>
    public class KeywordOverrideAPI : BaseAPI
    {
        #region Variables

        private readonly int[] _indices;
        private readonly string _data;
        private readonly bool _disabled;
        private readonly bool _suppressed;
        private readonly string _originalSignature;

        #endregion

        #region Properties

        /// <summary>
        /// Each read wraps the stored array in a new IntListAPI.
        /// </summary>
        [PythonAPI("The index path of the overridden keyword inside the generated keyword " +
            "tree.", Returns = "IntList")]
        public IntListAPI indices { get { return new IntListAPI(_indices); } }

        [PythonAPI("The replacement keyword text.", Returns = "str")]
        public string data { get { return _data; } }

        [PythonAPI("Whether the generated keyword is written as a comment.", Returns = "bool")]
        public bool disabled { get { return _disabled; } }

        [PythonAPI("Whether the override is suppressed by the command history.",
            Returns = "bool")]
        public bool suppressed { get { return _suppressed; } }

        [PythonAPI("The fingerprint of the generated keyword the override was made against.",
            Returns = "str")]
        public string original_signature { get { return _originalSignature; } }

        #endregion

        #region Constructor & destructor

        internal KeywordOverrideAPI(int[] indices, string data, bool disabled, bool suppressed,
            string originalSignature)
        {
            // A null index path becomes an empty array instead of throwing, unlike
            // KeywordEntryAPI; otherwise the array is cloned so the caller's later edits do not
            // leak in.
            _indices = indices == null ? new int[0] : (int[])indices.Clone();
            _data = data;
            _disabled = disabled;
            _suppressed = suppressed;
            _originalSignature = originalSignature;
        }

        #endregion

        #region Public methods

        public override string ToString()
        {
            // Only indices, disabled and data appear in the text, so two overrides that differ
            // only in suppressed or signature print the same. For example:
            // KeywordOverride(indices=[1, 0], disabled=False, data=...).
            return "KeywordOverride(indices=[" + string.Join(", ", _indices) +
                "], disabled=" + _disabled + ", data=" +
                StringListAPI.ToDisplayString(_data) + ")";
        }

        #endregion
    }
}
