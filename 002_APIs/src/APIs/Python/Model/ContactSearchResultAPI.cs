/*
 * Holds the outcome of one contact search: the pair type, the search distance, the found
 * MasterSlaveItem list, and one FoundContactPairAPI per item, built in the constructor in the same
 * order. The result works as a Python sequence through __len__ and __getitem__, which accept
 * negative indices, and as a C# IReadOnlyList. add checks its arguments against the pair type and
 * then passes every stored item, with the stored distance, to ContactPairService to create model
 * items. The model does not change until add is called, so a result can be inspected first.
 */
using System.Collections;
using System.Collections.Generic;
using CaeMesh;
using CaeModel;

namespace APIs.Python.Model
{
    public class ContactSearchResultAPI : BaseAPI, IReadOnlyList<FoundContactPairAPI>
    {
        private readonly ContactPairService _service;
        private readonly ContactSearchPairTypeEnum _pairType;
        private readonly double _distance;
        private readonly List<MasterSlaveItem> _masterSlaveItems;
        private readonly FoundContactPairAPI[] _pairs;

        /// <summary>
        /// Count serves the IReadOnlyList interface and count serves Python; both report the number
        /// of wrapped pairs.
        /// </summary>
        public int Count => _pairs.Length;

        [PythonAPI("The type of the pairs the search looked for: Tie or Contact.", Returns = "str")]
        public string pair_type => _pairType.ToString();

        [PythonAPI("The number of pairs found.", Returns = "int")]
        public int count => _pairs.Length;

        public FoundContactPairAPI this[int index]
        {
            get
            {
                // A negative index counts from the end, as in Python. With 3 pairs, index -1 gives
                // 2, while -4 gives -1 and throws.
                int resolvedIndex = index < 0 ? _pairs.Length + index : index;

                if (resolvedIndex < 0 || resolvedIndex >= _pairs.Length)
                    throw new PythonAPIException("The index " + index + " is out of range for a search result of " + _pairs.Length + " pairs.");

                return _pairs[resolvedIndex];
            }
        }

        internal ContactSearchResultAPI(ContactPairService service, ContactSearchPairTypeEnum pairType, double distance, List<MasterSlaveItem> masterSlaveItems)
        {
            _service = service;
            _pairType = pairType;
            _distance = distance;
            // A null list is treated as empty, so the result can still be measured and its add
            // returns an empty list.
            _masterSlaveItems = masterSlaveItems ?? new List<MasterSlaveItem>();
            _pairs = new FoundContactPairAPI[_masterSlaveItems.Count];

            for (int i=0; i<_pairs.Length; i++)
                _pairs[i] = new FoundContactPairAPI(service, _masterSlaveItems[i]);
        }

        public int __len__()
        {
            return _pairs.Length;
        }

        public FoundContactPairAPI __getitem__(int index)
        {
            return this[index];
        }

        [PythonAPI("Adds every pair found using command history, the way OK of the Search Contact Pairs dialog adds them, and returns the names of what it added. A tie is added with the search distance as its position tolerance, and an unresolved one as a surface holding its faces. A contact pair needs surface_interaction_name and is added with the search distance as its adjustment size. adjust is False unless given. method is NodeToSurface or SurfaceToSurface, the default, as the dialog offers; surface_interaction_name and method are refused for ties.", Arguments = "adjust: bool = False, surface_interaction_name: str = None, method: str = 'SurfaceToSurface'", Returns = "StringList", Example = "pmx.model.contact_pairs.search(0.01).add()")]
        public StringListAPI add(object adjust = null, object surface_interaction_name = null, object method = null)
        {
            bool adjustUnresolved = PythonValueConverter.ToBoolOrDefault(adjust, false, nameof(adjust));
            string surfaceInteractionName = null;
            // SurfaceToSurface is the default method for Contact searches. A Tie search passes the
            // unused method and a null interaction to the gateway.
            ContactPairMethod contactPairMethod = ContactPairMethod.SurfaceToSurface;

            if (_pairType == ContactSearchPairTypeEnum.Tie)
            {
                if (surface_interaction_name != null)
                    throw new PythonAPIException("A tie has no surface interaction. Leave out 'surface_interaction_name', or search with pair_type='Contact'.");

                if (method != null)
                    throw new PythonAPIException("A tie has no contact method. Leave out 'method', or search with pair_type='Contact'.");
            }
            else
            {
                if (surface_interaction_name == null)
                    throw new PythonAPIException("A contact pair needs a surface interaction. Give 'surface_interaction_name'.");

                surfaceInteractionName = _service.ResolveSurfaceInteractionName(surface_interaction_name);

                if (method != null)
                {
                    // Only the NodeToSurface and SurfaceToSurface names are passed to the enum
                    // conversion as the accepted values.
                    string[] searchMethods = new string[] { ContactPairMethod.NodeToSurface.ToString(), ContactPairMethod.SurfaceToSurface.ToString() };
                    contactPairMethod = PythonValueConverter.ToEnum<ContactPairMethod>(PythonValueConverter.ToText(method, nameof(method), false), nameof(method), searchMethods);

                    if (contactPairMethod != ContactPairMethod.NodeToSurface && contactPairMethod != ContactPairMethod.SurfaceToSurface)
                        throw new PythonAPIException("The search adds contact pairs with the NodeToSurface or the SurfaceToSurface method, as the dialog does, not " + contactPairMethod.ToString() + ". Change the method of a pair afterwards with contact_pairs.replace.");
                }
            }

            // A search that found nothing adds nothing.
            if (_masterSlaveItems.Count == 0)
                return new StringListAPI(new string[0]);

            // The tie flag is derived from the stored pair type, and the stored search distance is
            // passed on together with the adjustment choice.
            return new StringListAPI(_service.AddSearched(_masterSlaveItems, _pairType == ContactSearchPairTypeEnum.Tie, adjustUnresolved, _distance, surfaceInteractionName, contactPairMethod));
        }

        public IEnumerator<FoundContactPairAPI> GetEnumerator()
        {
            // The cast gives the array's generic enumerator, which the typed GetEnumerator must
            // return.
            return ((IEnumerable<FoundContactPairAPI>)_pairs).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _pairs.GetEnumerator();
        }

        public override string ToString()
        {
            return "ContactSearchResult(pair_type=" + StringListAPI.ToDisplayString(pair_type) + ", count=" + _pairs.Length + ")";
        }
    }
}
