using System;
using System.Collections.Generic;

namespace CaeModel
{
    /// <summary>
    /// A keyword of the solver input with the keywords nested in it.
    /// </summary>
    [Serializable]
    public abstract class CalculixKeyword
    {
        // Variables                                                                                                                
        protected List<CalculixKeyword> _keywords;


        // Properties                                                                                                               
        public List<CalculixKeyword> Keywords { get { return _keywords; } }


        // Constructors                                                                                                             
        public CalculixKeyword()
        {
            _keywords = new List<CalculixKeyword>();
        }


        // Methods                                                                                                                  
        /// <summary>
        /// The keyword line(s) with their line ends.
        /// </summary>
        public abstract string GetKeywordString();
        /// <summary>
        /// The data lines with their line ends.
        /// </summary>
        public abstract string GetDataString();
    }

    /// <summary>
    /// A keyword the user inserts into the solver input as text.
    /// </summary>
    [Serializable]
    public class CalculixUserKeyword : CalculixKeyword
    {
        // Properties                                                                                                               
        public string Data { get; set; }


        // Constructors                                                                                                             
        public CalculixUserKeyword(string data)
        {
            Data = data;
        }


        // Methods                                                                                                                  
        public override string GetKeywordString()
        {
            return Data + Environment.NewLine;
        }
        public override string GetDataString()
        {
            return "";
        }
    }

    /// <summary>
    /// A user edit of the generated keyword at the index path: its text replaced by Data, or the keyword disabled.
    /// The original signature is the generated keyword the edit was made on; an edit whose keyword changed is
    /// suppressed.
    /// </summary>
    [Serializable]
    public class CalculixKeywordOverride
    {
        // Variables                                                                                                                
        private int[] _indices;
        private string _originalSignature;
        private bool _suppressed;


        // Properties                                                                                                               
        public int[] Indices { get { return _indices; } }
        public string OriginalSignature { get { return _originalSignature; } }
        public string Data { get; set; }
        public bool Disabled { get; set; }
        public bool IsSuppressed { get { return _suppressed; } }


        // Constructors                                                                                                             
        public CalculixKeywordOverride(int[] indices, string originalSignature)
        {
            _indices = (int[])indices.Clone();
            _originalSignature = originalSignature;
            _suppressed = false;
            Data = null;
            Disabled = false;
        }


        // Methods                                                                                                                  
        public void Suppress()
        {
            _suppressed = true;
        }
        public bool HasSameIndices(int[] indices)
        {
            if (indices == null || indices.Length != _indices.Length) return false;
            for (int i = 0; i < indices.Length; i++)
            {
                if (indices[i] != _indices[i]) return false;
            }
            return true;
        }
    }
}
