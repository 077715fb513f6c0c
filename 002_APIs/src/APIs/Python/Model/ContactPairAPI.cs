/*
 * Gives Python scripts access to a model's contact pairs and turns script arguments into changes
 * on them. ContactPairAPI stores only a pair's name and looks the pair up again through
 * ContactPairService on every property read, so reads always show the current model state. Those
 * reads fail once no pair has that name. ContactPairService reads pairs from the model that
 * ModelResolver returns, and it checks and converts Python values onto a ContactPair object:
 * regions, method, small sliding, adjustment and colors. It passes finished pairs and bulk
 * operations to IPythonModelGateway. Callers build or clone a pair, apply the values to it, and
 * only then call Add or Replace, so a refused argument leaves the model unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CaeGlobals;
using CaeMesh;
using CaeMesh.ContactSearchNamespace;
using CaeModel;

namespace APIs.Python.Model
{
    public class ContactPairAPI : BaseAPI
    {
        /// <summary>
        /// The name is the only link to the model item, so after a rename through the gateway this
        /// handle no longer resolves and its members throw.
        /// </summary>
        private readonly string _contactPairName;
        private readonly ContactPairService _service;

        internal ContactPairAPI(string contactPairName, ContactPairService service)
        {
            _contactPairName = contactPairName;
            _service = service;
        }

        [PythonAPI("The contact pair name.", Returns = "str")]
        public string name => Resolve().Name;

        [PythonAPI("The name of the surface interaction the contact pair uses.", Returns = "str")]
        public string surface_interaction_name => Resolve().SurfaceInteractionName;

        [PythonAPI("The contact method: NodeToSurface, SurfaceToSurface, Mortar or Massless.", Returns = "str")]
        public string method => Resolve().Method.ToString();

        /// <summary>
        /// This uses the same rule as ApplyValues, so a SmallSliding flag still set on a pair with
        /// another method reads back False. Resolve throws rather than returning null, so the type
        /// pattern here only narrows the type.
        /// </summary>
        [PythonAPI("True when the small sliding formulation is used. Only the NodeToSurface method writes it, so it reads back False for any other method.", Returns = "bool")]
        public bool small_sliding => Resolve() is ContactPair surface && surface.Method == ContactPairMethod.NodeToSurface && surface.SmallSliding;

        [PythonAPI("True when the slave nodes are adjusted onto the master surface.", Returns = "bool")]
        public bool adjust => Resolve().Adjust;

        [PythonAPI("The adjustment size. It reads back as None while adjust is False, since the size is then not used, and for the Default size the dialog offers; the argument adjustment_size takes float('nan') to set it back to Default.", Returns = "float or None")]
        public object adjustment_size
        {
            // A NaN size stands for the Default size, and an unused size is hidden. For example,
            // Adjust true with size 0.5 returns 0.5, Adjust true with NaN returns None, and Adjust
            // false returns None whatever size is stored.
            get
            {
                ContactPair contactPair = Resolve();

                if (!contactPair.Adjust)
                    return null;

                double size = contactPair.AdjustmentSize;
                // The cast to object lets the conditional expression combine null with a boxed
                // double.
                return double.IsNaN(size) ? null : (object)size;
            }
        }

        [PythonAPI("True when the contact pair is written to the solver input file.", Returns = "bool")]
        public bool active => Resolve().Active;

        [PythonAPI("True when the contact pair symbols are drawn.", Returns = "bool")]
        public bool visible => Resolve().Visible;

        [PythonAPI("True when the contact pair resolved during the last regeneration: its surface interaction and its master and slave surfaces.", Returns = "bool")]
        public bool valid => Resolve().Valid;

        [PythonAPI("The region type of the master side.", Returns = "str")]
        public string master_region_type => Resolve().MasterRegionType.ToString();

        [PythonAPI("The region name of the master side.", Returns = "str")]
        public string master_region_name => Resolve().MasterRegionName;

        [PythonAPI("The region type of the slave side.", Returns = "str")]
        public string slave_region_type => Resolve().SlaveRegionType.ToString();

        [PythonAPI("The region name of the slave side.", Returns = "str")]
        public string slave_region_name => Resolve().SlaveRegionName;

        [PythonAPI("The master surface color as a list [R, G, B, A] of channel values, which the master_color argument takes back.", Returns = "list[int]")]
        public object master_color => PythonColorConverter.ToChannels(Resolve().MasterColor);

        [PythonAPI("The slave surface color as a list [R, G, B, A] of channel values, which the slave_color argument takes back.", Returns = "list[int]")]
        public object slave_color => PythonColorConverter.ToChannels(Resolve().SlaveColor);

        public override string ToString()
        {
            ContactPair contactPair = Resolve();
            // Each name goes through StringListAPI.ToDisplayString, so the text shows the names in
            // the same form other list displays use.
            return "ContactPair(name=" + StringListAPI.ToDisplayString(contactPair.Name) + ", master=" + StringListAPI.ToDisplayString(contactPair.MasterRegionName) + ", slave=" + StringListAPI.ToDisplayString(contactPair.SlaveRegionName) + ")";
        }

        /// <summary>
        /// Every property goes through this method, so a missing pair causes the PythonAPIException
        /// from ResolveContactPair rather than a null reference.
        /// </summary>
        private ContactPair Resolve()
        {
            return _service.ResolveContactPair(_contactPairName);
        }
    }

    internal class ContactPairService
    {
        private readonly ModelResolver _modelResolver;
        private readonly SelectionService _selectionService;
        private readonly SurfaceInteractionService _surfaceInteractionService;
        private readonly IPythonModelGateway _modelGateway;

        public ContactPairService(ModelResolver modelResolver, SelectionService selectionService, SurfaceInteractionService surfaceInteractionService, IPythonModelGateway modelGateway)
        {
            _modelResolver = modelResolver;
            _selectionService = selectionService;
            _surfaceInteractionService = surfaceInteractionService;
            _modelGateway = modelGateway;
        }

        /// <summary>
        /// The names come back in the order of the model's ContactPairs keys.
        /// </summary>
        public string[] GetNames()
        {
            return _modelResolver.GetModel().ContactPairs.Keys.ToArray();
        }

        public ContactPair GetContactPair(string name)
        {
            // A null name returns null before the dictionary lookup is reached.
            if (name == null)
                return null;

            return _modelResolver.GetModel().ContactPairs.TryGetValue(name, out ContactPair contactPair) ? contactPair : null;
        }

        /// <summary>
        /// This is the throwing form of GetContactPair, used wherever a missing pair is an error in
        /// the script.
        /// </summary>
        public ContactPair ResolveContactPair(string name)
        {
            ContactPair contactPair = GetContactPair(name);

            if (contactPair == null)
                throw new PythonAPIException("The contact pair '" + name + "' does not exist.");

            return contactPair;
        }

        // A copy the settings are applied to: on replace, before the item is removed,
        // so a setting that is not given keeps the value the old one had.
        public ContactPair CloneForReplace(string name)
        {
            // Because the clone is a deep copy, edits made before Replace do not touch the live
            // model item.
            ContactPair contactPair = ResolveContactPair(name).DeepClone();

            // A side that carries creation data is switched to the Selection region type, which is
            // the region type add gives new pairs.
            if (contactPair.MasterCreationData != null)
                contactPair.MasterRegionType = RegionTypeEnum.Selection;

            if (contactPair.SlaveCreationData != null)
                contactPair.SlaveRegionType = RegionTypeEnum.Selection;

            return contactPair;
        }

        public bool GetIsTwoDimensional()
        {
            ModelSpaceEnum modelSpace = _modelResolver.GetModel().Properties.ModelSpace;
            // An Undefined model space counts as not two-dimensional, and so does ThreeD.
            return modelSpace != ModelSpaceEnum.ThreeD && modelSpace != ModelSpaceEnum.Undefined;
        }

        /// <summary>
        /// The interaction must exist. The name returned is the one stored on the resolved
        /// interaction, not the argument text.
        /// </summary>
        public string ResolveSurfaceInteractionName(object surfaceInteractionName)
        {
            if (!(surfaceInteractionName is string name))
                throw new PythonAPIException("The argument 'surface_interaction_name' must be a string.");

            return _surfaceInteractionService.ResolveSurfaceInteraction(name).Name;
        }

        public void ApplyMaster(ContactPair contactPair, object region)
        {
            // The argument name given here is the one that appears in error messages, and both
            // sides take a surfaces selection.
            MasterSlaveRegionApplier.ApplyMaster(contactPair, region, "master_region", "surfaces", _selectionService, _modelResolver);
        }

        public void ApplySlave(ContactPair contactPair, object region)
        {
            MasterSlaveRegionApplier.ApplySlave(contactPair, region, "slave_region", "surfaces", _selectionService, _modelResolver);
        }

        /// <summary>
        /// A null argument keeps the pair's current value, so replace can pass every argument
        /// through unchanged.
        /// </summary>
        public void ApplyValues(ContactPair contactPair, object method, object smallSliding, object adjust, object adjustmentSize)
        {
            ContactPairMethod contactPairMethod = contactPair.Method;

            if (method != null)
                contactPairMethod = PythonValueConverter.ToEnum<ContactPairMethod>(AsString(method, "method"), "method");

            // Small Sliding is written for the NodeToSurface method only, so a pair with another
            // method would write none of it. The combination is refused rather than left out
            // without a word.
            bool? smallSlidingValue = null;

            if (smallSliding != null)
                smallSlidingValue = PythonValueConverter.ToBool(smallSliding, "small_sliding");

            // This must be read before Method is overwritten further down, because it describes
            // the pair as it was before the change.
            bool pairUsesSmallSliding = contactPair.Method == ContactPairMethod.NodeToSurface && contactPair.SmallSliding;

            if (contactPairMethod != ContactPairMethod.NodeToSurface)
            {
                // An explicit small_sliding=True with any method other than NodeToSurface is
                // refused.
                if (smallSlidingValue == true)
                    throw new PythonAPIException("The " + contactPairMethod.ToString() + " contact method does not support small sliding. Give method='NodeToSurface' together with 'small_sliding'.");

                // This case is switching a pair that uses small sliding to another method without
                // saying what happens to the flag. For example, a NodeToSurface pair with small
                // sliding plus method='Mortar' throws, while adding small_sliding=False passes.
                if (method != null && smallSlidingValue == null && pairUsesSmallSliding)
                    throw new PythonAPIException("The contact pair '" + contactPair.Name + "' uses small sliding, which the " + contactPairMethod.ToString() + " method does not support. Give small_sliding=False together with the method.");

                // Clearing the flag when the method changes means a later switch back to
                // NodeToSurface does not silently restore small sliding.
                if (smallSlidingValue == null && contactPairMethod != contactPair.Method)
                    smallSlidingValue = false;
            }

            contactPair.Method = contactPairMethod;

            if (smallSlidingValue != null)
                contactPair.SmallSliding = smallSlidingValue.Value;

            bool? adjustValue = null;

            if (adjust != null)
                adjustValue = PythonValueConverter.ToBool(adjust, "adjust");

            if (adjustmentSize != null)
            {
                double size = PythonValueConverter.ToDouble(adjustmentSize, "adjustment_size", true, true);

                // Giving a size implies adjustment, so giving a size together with adjust=False is
                // a contradiction.
                if (adjustValue == false)
                    throw new PythonAPIException("The argument 'adjustment_size' applies only when the slave nodes are adjusted. Leave it out together with adjust=False.");

                // NaN passes as Default. Otherwise -1 is refused, positive infinity is refused,
                // and 0 is accepted.
                if (!double.IsNaN(size) && (size < 0d || double.IsInfinity(size)))
                    throw new PythonAPIException("The argument 'adjustment_size' must be finite and zero or larger, or float('nan') for Default.");

                contactPair.AdjustmentSize = size;
                // A given size turns Adjust on even when the adjust argument was left out.
                contactPair.Adjust = true;
            }

            // This runs after the size block. adjust=True without a size only sets the flag, and
            // adjust=False clears it while keeping the stored size.
            if (adjustValue != null)
                contactPair.Adjust = adjustValue.Value;
        }

        /// <summary>
        /// A null color leaves that side's color as it is.
        /// </summary>
        public static void ApplyColors(ContactPair contactPair, object masterColor, object slaveColor)
        {
            if (masterColor != null)
                contactPair.MasterColor = PythonColorConverter.ToColor(masterColor, "master_color");

            if (slaveColor != null)
                contactPair.SlaveColor = PythonColorConverter.ToColor(slaveColor, "slave_color");
        }

        public void Add(ContactPair contactPair)
        {
            EnsureCommandsAvailable();
            _modelGateway.AddContactPair(contactPair);
        }

        public void Replace(string oldName, ContactPair contactPair)
        {
            // An unknown old name fails here, before the name check runs. The resolved name is the
            // stored one, so that is the name passed to the gateway.
            string resolvedOldName = ResolveContactPair(oldName).Name;
            // The old name is allowed, so a replace that keeps the name does not collide with the
            // pair being replaced.
            ValidateName(contactPair.Name, resolvedOldName);
            EnsureCommandsAvailable();
            _modelGateway.ReplaceContactPair(resolvedOldName, contactPair);
        }

        public void Duplicate(string[] names)
        {
            EnsureCommandsAvailable();
            _modelGateway.DuplicateContactPairs(names);
        }

        public void SwapMasterSlave(string[] names)
        {
            EnsureCommandsAvailable();
            _modelGateway.SwapMasterSlaveContactPairs(names);
        }

        public void MergeByMasterSlave(string[] names)
        {
            EnsureCommandsAvailable();
            _modelGateway.MergeByMasterSlaveContactPairs(names);
        }

        public void Remove(string[] names)
        {
            EnsureCommandsAvailable();
            _modelGateway.RemoveContactPairs(names);
        }

        public void Hide(string[] names)
        {
            EnsureCommandsAvailable();
            _modelGateway.HideContactPairs(names);
        }

        public void Show(string[] names)
        {
            EnsureCommandsAvailable();
            _modelGateway.ShowContactPairs(names);
        }

        /// <summary>
        /// The gateway check runs before the mesh is read, so in a read-only context the
        /// availability error is reported first.
        /// </summary>
        public List<MasterSlaveItem> Search(double distance, double angleDeg, GeometryFilterEnum filter, CaeMesh.GroupContactPairsByEnum groupBy, bool tryToResolve)
        {
            EnsureCommandsAvailable();

            // A model whose mesh has not been generated has no parts, so there is nothing to search.
            if (_modelResolver.GetMesh().Parts.Count == 0)
                throw new PythonAPIException("The model mesh has no parts to search. Generate the mesh first.");

            return _modelGateway.SearchContactPairs(distance, angleDeg, filter, groupBy, tryToResolve);
        }

        /// <summary>
        /// The gateway receives the raw search items together with the tie flag, the adjustment
        /// choice, the search distance, the interaction and the method.
        /// </summary>
        public string[] AddSearched(List<MasterSlaveItem> masterSlaveItems, bool tie, bool adjust, double distance, string surfaceInteractionName, ContactPairMethod method)
        {
            EnsureCommandsAvailable();
            return _modelGateway.AddSearchedContactPairs(masterSlaveItems, tie, adjust, distance, surfaceInteractionName, method);
        }

        // A surface selection holding the given geometry faces.
        public SelectionAPI CreateSurfaceSelection(HashSet<int> geometryIds)
        {
            // The selection is built from geometry ids with the SelectId operation on the femodel
            // surfaces.
            SelectionAPI selection = _selectionService.CreateByIds("femodel", "surfaces", "geometry", geometryIds.ToArray(), "SelectId");
            selection.configure(null, null, null, null, true);
            return selection;
        }

        public string[] GetPartNames(HashSet<int> geometryIds)
        {
            string[] partNames = _modelResolver.GetMesh().GetPartNamesFromGeometryIds(geometryIds.ToArray());
            // An ordinal sort returns the part names in a stable order regardless of the order the
            // mesh reports them in.
            Array.Sort(partNames, StringComparer.Ordinal);
            return partNames;
        }

        public void SetActive(NamedClass[] items, bool active)
        {
            EnsureCommandsAvailable();
            // The third argument is an array of the same length as items whose entries are all
            // null.
            _modelGateway.ActivateDeactivateItems(items, active, new string[items.Length]);
        }

        public void Rename(NamedClass item, string newName)
        {
            ValidateName(newName, item.Name);
            EnsureCommandsAvailable();
            _modelGateway.RenameModelItem(item, newName, null);
        }

        /// <summary>
        /// The format is checked first. Keeping the allowed existing name then passes, and any
        /// other match against an existing name throws. Matching uses PythonNameComparer, not plain
        /// string equality.
        /// </summary>
        public void ValidateName(string name, string allowedExistingName)
        {
            PythonNameComparer.ValidateFormat(name, "name", allowedExistingName);

            if (allowedExistingName != null && PythonNameComparer.AreSame(name, allowedExistingName))
                return;

            foreach (string existingName in GetNames())
            {
                if (PythonNameComparer.AreSame(name, existingName))
                    throw new PythonAPIException("The contact pair '" + name + "' already exists.");
            }
        }

        private static string AsString(object value, string argumentName)
        {
            // A non-string value, such as a number given for method, is refused here before any
            // enum conversion.
            if (!(value is string text))
                throw new PythonAPIException("The argument '" + argumentName + "' must be a string.");

            return text;
        }

        private void EnsureCommandsAvailable()
        {
            // Without a gateway, lookups and property reads still work, but every change throws
            // this exception.
            if (_modelGateway == null)
                throw new PythonAPIException("Model changes are not available in this Python API context.");
        }
    }
}
