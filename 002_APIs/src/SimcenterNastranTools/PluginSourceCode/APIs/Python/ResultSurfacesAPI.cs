/*
 * Exposes the user-visible surfaces of one result to Python as a read-only list with name lookup,
 * Python-style indexing, iteration and membership tests. Nothing is cached: each member fetches
 * the surface names for _resultName from MeshDataService again, and each surface object comes from
 * GetSurface by name. Unlike the parts collection, it offers no methods that change the mesh and
 * needs no command gateway.
 */
using System.Collections;
using System.Collections.Generic;

namespace APIs.Python
{
    public class ResultSurfacesAPI
        : BaseAPI, IReadOnlyList<ResultSurfaceAPI>
    {
        private readonly string _resultName;
        private readonly MeshDataService _meshService;

        internal ResultSurfacesAPI(
            string resultName,
            MeshDataService meshService)
        {
            _resultName = resultName;
            _meshService = meshService;
        }

        public ResultSurfaceAPI __getitem__(object surfaceName)
        {
            // The name is not matched against the surface list here; GetSurface decides what an
            // unknown name does.
            var name = PythonValueConverter.ToText(surfaceName, "name", false);
            return this[name];
        }

        public ResultSurfaceAPI this[string surfaceName]
        {
            get { return _meshService.GetSurface(_resultName, surfaceName); }
        }

        public int __len__()
        {
            return _meshService.GetSurfaceNames(_resultName).Length;
        }

        public int Count
        {
            get { return __len__(); }
        }

        ResultSurfaceAPI IReadOnlyList<ResultSurfaceAPI>.this[int index]
        {
            get
            {
                var names = get_names().ToArray();
                // Negative indexes count from the end. With surfaces [S1, S2], index -1 gives S2,
                // while 2 or -3 throw PythonAPIException.
                int actualIndex = index < 0 ? names.Length + index : index;
                if (actualIndex < 0 || actualIndex >= names.Length)
                {
                    throw new PythonAPIException(
                        "The index " + index + " is out of range.");
                }

                return this[names[actualIndex]];
            }
        }

        public IEnumerator<ResultSurfaceAPI> GetEnumerator()
        {
            // The names are taken once when enumeration starts, and each surface is fetched by
            // name as it is yielded.
            foreach (var name in get_names().ToArray())
            {
                yield return this[name];
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public bool __contains__(object surfaceName)
        {
            return contains(surfaceName);
        }

        [PythonAPI(
            "Returns user-visible result surface names.",
            Returns = "StringList")]
        public StringListAPI get_names()
        {
            return new StringListAPI(_meshService.GetSurfaceNames(_resultName));
        }

        [PythonAPI(
            "Returns the first result surface.",
            Returns = "Surface")]
        public ResultSurfaceAPI first()
        {
            // One fetch of the names serves both the emptiness check and the pick, so they cannot
            // disagree.
            var names = _meshService.GetSurfaceNames(_resultName);
            if (names.Length == 0)
            {
                throw new PythonAPIException("The surfaces collection is empty.");
            }

            return this[names[0]];
        }

        [PythonAPI(
            "Returns the last result surface.",
            Returns = "Surface")]
        public ResultSurfaceAPI last()
        {
            var names = _meshService.GetSurfaceNames(_resultName);
            if (names.Length == 0)
            {
                throw new PythonAPIException("The surfaces collection is empty.");
            }

            return this[names[names.Length - 1]];
        }

        [PythonAPI(
            "Returns true if the result contains the specified user-visible surface.",
            Arguments = "name: str",
            Returns = "bool")]
        public bool contains(object name)
        {
            // Matching uses PythonNameComparer over the current surface names rather than plain
            // string equality.
            var textValue = PythonValueConverter.ToText(name, "name", true);

            return PythonNameComparer.Contains(
                _meshService.GetSurfaceNames(_resultName),
                textValue);
        }

        /// <summary>
        /// Short display; ToFullString uses the list's full display string.
        /// </summary>
        public override string ToString()
        {
            var names = _meshService.GetSurfaceNames(_resultName);
            return "Surfaces(count=" + names.Length + ", names="
                   + new StringListAPI(names) + ")";
        }

        protected override string ToFullString()
        {
            var names = _meshService.GetSurfaceNames(_resultName);
            return "Surfaces(count=" + names.Length + ", names="
                   + new StringListAPI(names).GetFullDisplayString() + ")";
        }
    }
}
