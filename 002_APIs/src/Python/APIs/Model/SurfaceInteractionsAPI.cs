/*
 * Surface interaction collection for Python, built on ModelItemsAPI. The base class drives
 * listing, lookup, duplicate, remove and rename through the protected overrides, and each override
 * forwards to SurfaceInteractionService. add and replace convert the Python arguments and let the
 * service check and build the interaction. The service then sends it through the model gateway,
 * and the result is read back by name through the collection's indexer.
 */
using System.Collections.Generic;
using CaeGlobals;
using CaeModel;
using CaeResults;

namespace APIs.Python.Model
{
    public class SurfaceInteractionsAPI : ModelItemsAPI<SurfaceInteraction, SurfaceInteractionAPI>
    {
        /// <summary>
        /// The same service is also passed to each SurfaceInteractionAPI handle this collection
        /// creates.
        /// </summary>
        private readonly SurfaceInteractionService _service;

        internal SurfaceInteractionsAPI(SurfaceInteractionService service)
            : base("surface interaction")
        {
            _service = service;
        }

        [PythonAPI("Adds a surface interaction using command history. The properties are created by pmx.create. As the dialog does, the properties must hold a surface behavior, and a Tied surface behavior also a friction, which gives the stick slope.", Arguments = "name: str, properties: SurfaceInteractionProperty or list[SurfaceInteractionProperty]", Returns = "SurfaceInteraction", Example = "pmx.model.surface_interactions.add('SI-1', [pmx.create.surface_behavior('Hard'), pmx.create.friction(0.1)])")]
        public SurfaceInteractionAPI add(object name, object properties)
        {
            string surfaceInteractionName = PythonValueConverter.ToText(name, "name", false);
            // The name is checked with no existing name allowed, and before any property is
            // converted. A name another interaction already holds is therefore refused first.
            _service.ValidateName(surfaceInteractionName, null);
            // Build checks the properties for a surface behavior and for friction on a tied one.
            // Add raises if model changes are not available.
            _service.Add(_service.Build(surfaceInteractionName, properties));
            // The returned handle is looked up from the model after the add, not built from the
            // local object.
            return this[surfaceInteractionName];
        }

        [PythonAPI("Replaces an existing surface interaction using command history. A value that is not given keeps the value the surface interaction already carries; the properties, when given, replace the whole property list and are refused as on add. Every replace refuses an interaction left without a surface behavior, or a tied one without friction, as the dialog does on OK.", Arguments = "old_name: str, name: str = None, properties: SurfaceInteractionProperty or list[SurfaceInteractionProperty] = None", Returns = "SurfaceInteraction")]
        public SurfaceInteractionAPI replace(object old_name, object name = null, object properties = null)
        {
            string oldName = PythonValueConverter.ToText(old_name, "old_name", false);
            // The service treats a null name as keeping the current name.
            string surfaceInteractionName = PythonValueConverter.ToText(name, "name", true);
            SurfaceInteraction interaction = _service.Replace(oldName, surfaceInteractionName, properties);
            // Looked up by the interaction's final name, which is the new name if one was given,
            // because after a rename the old name no longer exists.
            return this[interaction.Name];
        }

        protected override string[] GetItemNames()
        {
            return _service.GetNames();
        }

        protected override SurfaceInteraction GetItem(string name)
        {
            // Returns null for an unknown or null name instead of throwing, which leaves the
            // decision to the base class.
            return _service.GetSurfaceInteraction(name);
        }

        protected override SurfaceInteractionAPI CreateItemAPI(string name)
        {
            // Creates a handle by name only; whether the name exists is checked when the handle is
            // used.
            return new SurfaceInteractionAPI(name, _service);
        }

        protected override void DuplicateItems(string[] names)
        {
            _service.Duplicate(names);
        }

        protected override void RemoveItems(string[] names)
        {
            _service.Remove(names);
        }

        protected override void RenameItem(SurfaceInteraction item, string newName)
        {
            // The service checks the new name, allowing the item's current name, before it renames
            // through command history.
            _service.Rename(item, newName);
        }

        public override string ToString()
        {
            // The count and the names come from the same call, so they always agree.
            string[] names = GetItemNames();
            return "SurfaceInteractions(count=" + names.Length + ", names=" + new StringListAPI(names).ToString() + ")";
        }
    }
}
