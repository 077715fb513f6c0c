/*
 * Gives Python a handle on one surface interaction. The handle stores only the interaction's name
 * and the service, and looks up the live model item again on every member access. It therefore
 * stays usable through model changes as long as that name exists, and raises PythonAPIException
 * once it does not. Property data is given out as type names or deep copies, so editing it does
 * not change the model.
 */
using System.Linq;
using CaeGlobals;
using CaeModel;
using CaeResults;

namespace APIs.Python.Model
{
    public class SurfaceInteractionAPI : BaseAPI
    {
        /// <summary>
        /// Fixed at construction; if the interaction is later renamed, this handle still looks up
        /// this name.
        /// </summary>
        private readonly string _surfaceInteractionName;
        private readonly SurfaceInteractionService _service;

        [PythonAPI("The surface interaction name.", Returns = "str")]
        public string name { get { return Resolve().Name; } }

        [PythonAPI("The number of surface interaction properties.", Returns = "int")]
        public int property_count { get { return Resolve().Properties.Count; } }

        internal SurfaceInteractionAPI(string surfaceInteractionName, SurfaceInteractionService service)
        {
            _surfaceInteractionName = surfaceInteractionName;
            _service = service;
        }

        [PythonAPI("Returns the types of the surface interaction properties, named after the pmx.create method that makes each, for example friction.", Returns = "StringList")]
        public StringListAPI get_property_types()
        {
            return new StringListAPI(Resolve().Properties
                .Select(property => SurfaceInteractionPropertyAPI.GetPropertyType(property))
                .ToArray());
        }

        [PythonAPI("Returns detached copies of the surface interaction properties. Their values are read with get_values, and the list can be passed straight back to surface_interactions.replace.", Returns = "list[SurfaceInteractionProperty]", Example = "pmx.model.surface_interactions.replace('SI-1', properties=pmx.model.surface_interactions['SI-1'].get_properties())")]
        public object get_properties()
        {
            // The whole interaction is cloned before the properties are wrapped. Edits to the
            // returned objects therefore reach the model only when they are passed to replace.
            SurfaceInteractionPropertyAPI[] properties = Resolve().DeepClone().Properties
                .Select(property => new SurfaceInteractionPropertyAPI(property))
                .ToArray();
            return PythonListConverter.ToPythonList(properties);
        }

        public override string ToString()
        {
            // Looked up once, so the name and the count come from the same item.
            SurfaceInteraction surfaceInteraction = Resolve();
            return "SurfaceInteraction(name=" + StringListAPI.ToDisplayString(surfaceInteraction.Name) +
                   ", properties=" + surfaceInteraction.Properties.Count + ")";
        }

        private SurfaceInteraction Resolve()
        {
            return _service.ResolveSurfaceInteraction(_surfaceInteractionName);
        }
    }
}
