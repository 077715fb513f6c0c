/*
 * Live Python collection of a result's user-visible node sets that stores no list of its own.
 * Every operation asks MeshDataService for the current names. Each element is produced by the
 * string indexer, which validates the set and wraps it in a new ResultNodeSetAPI. Python access
 * goes through __getitem__, __len__ and __contains__, while .NET callers get IReadOnlyList over
 * the same data.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Python.Runtime;

namespace APIs.Python
{
    public class ResultNodeSetsAPI : BaseAPI, IReadOnlyList<ResultNodeSetAPI>
    {
        private readonly string _resultName;
        private readonly MeshDataService _meshService;

        internal ResultNodeSetsAPI(string resultName, MeshDataService meshService)
        {
            _resultName = resultName;
            _meshService = meshService;
        }

        /// <summary>
        /// Python item access works by name only: the argument is converted to text, then the
        /// string indexer resolves it, and an unknown or internal name throws.
        /// </summary>
        public ResultNodeSetAPI __getitem__(object nodeSetName)
        {
            string name = PythonValueConverter.ToText(nodeSetName, "name", false);
            return this[name];
        }

        public ResultNodeSetAPI this[string nodeSetName] => _meshService.GetNodeSet(_resultName, nodeSetName);

        /// <summary>
        /// Returns the length of a freshly fetched name list; Count reuses it.
        /// </summary>
        public int __len__() => _meshService.GetNodeSetNames(_resultName).Length;

        public int Count => __len__();

        /// <summary>
        /// Integer access follows Python's negative indexing: with three names, -1 resolves to 2,
        /// while -4 resolves to -1 and throws.
        /// </summary>
        ResultNodeSetAPI IReadOnlyList<ResultNodeSetAPI>.this[int index]
        {
            get
            {
                // The name list is fetched once per access, so the range check and the lookup use
                // the same snapshot.
                string[] names = get_names().ToArray();
                int resolved = index < 0 ? names.Length + index : index;
                if (resolved < 0 || resolved >= names.Length)
                    throw new PythonAPIException("The index " + index + " is out of range.");
                return this[names[resolved]];
            }
        }

        /// <summary>
        /// Names are copied at the start, but each set is resolved only when reached, so a set
        /// removed during iteration throws at that point.
        /// </summary>
        public IEnumerator<ResultNodeSetAPI> GetEnumerator()
        {
            foreach (string name in get_names().ToArray())
                yield return this[name];
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public bool __contains__(object nodeSetName)
        {
            return contains(nodeSetName);
        }

        [PythonAPI("Returns user-visible result node set names.", Returns = "StringList")]
        public StringListAPI get_names()
        {
            return new StringListAPI(_meshService.GetNodeSetNames(_resultName));
        }

        [PythonAPI("Returns the first result node set.", Returns = "NodeSet")]
        public ResultNodeSetAPI first()
        {
            string[] names = _meshService.GetNodeSetNames(_resultName);
            if (names.Length == 0)
                throw new PythonAPIException("The node sets collection is empty.");
            return this[names[0]];
        }

        [PythonAPI("Returns the last result node set.", Returns = "NodeSet")]
        public ResultNodeSetAPI last()
        {
            string[] names = _meshService.GetNodeSetNames(_resultName);
            if (names.Length == 0)
                throw new PythonAPIException("The node sets collection is empty.");
            return this[names[names.Length - 1]];
        }

        /// <summary>
        /// The name is converted with a different flag than in __getitem__, and matching is left to
        /// PythonNameComparer over the current names.
        /// </summary>
        [PythonAPI("Returns true if the result contains the specified user-visible node set.", Arguments = "name: str", Returns = "bool")]
        public bool contains(object name)
        {
            string requestedName = PythonValueConverter.ToText(name, "name", true);
            return PythonNameComparer.Contains(_meshService.GetNodeSetNames(_resultName), requestedName);
        }

        public override string ToString()
        {
            string[] names = _meshService.GetNodeSetNames(_resultName);
            return "NodeSets(count=" + names.Length + ", names=" + new StringListAPI(names).ToString() + ")";
        }

        /// <summary>
        /// Same as ToString, except that the names are rendered through GetFullDisplayString.
        /// </summary>
        protected override string ToFullString()
        {
            string[] names = _meshService.GetNodeSetNames(_resultName);
            return "NodeSets(count=" + names.Length + ", names=" + new StringListAPI(names).GetFullDisplayString() + ")";
        }
    }
}
