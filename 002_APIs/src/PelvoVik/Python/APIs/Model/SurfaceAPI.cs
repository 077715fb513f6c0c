/*
 * Python view of one surface, held only by its name. Every property and method resolves the
 * surface through the service on each access, so the values follow the current mesh. Once no
 * surface has that name, every access raises the service's does-not-exist error.
 */
using System;
using System.Linq;
using CaeMesh;
using CaeGlobals;

namespace APIs.Python.Model
{
    /// <summary>
    /// Exposes a surface of the model to Python.
    /// </summary>
    public class SurfaceAPI : BaseAPI
    {
        /// <summary>
        /// Fixed when the wrapper is made and never updated, so after a rename this wrapper still
        /// looks up the old name.
        /// </summary>
        private readonly string _surfaceName;
        private readonly SurfaceService _service;

        [PythonAPI("The surface name.", Returns = "str")]
        public string name
        {
            get { return _service.ResolveSurface(_surfaceName).Name; }
        }

        [PythonAPI("How the surface was created: Selection, NodeSet or Faces.", Returns = "str")]
        public string created_from
        {
            // The enum's member name is returned as the text, and surface_type is returned the
            // same way.
            get { return _service.ResolveSurface(_surfaceName).CreatedFrom.ToString(); }
        }

        [PythonAPI("The surface type: Element or Node.", Returns = "str")]
        public string surface_type
        {
            get { return _service.ResolveSurface(_surfaceName).Type.ToString(); }
        }

        [PythonAPI("The surface area.", Returns = "float")]
        public double area
        {
            get { return _service.ResolveSurface(_surfaceName).Area; }
        }

        [PythonAPI("The name of the node set the surface was created from, if any.", Returns = "str")]
        public string node_set_name
        {
            get { return _service.ResolveSurface(_surfaceName).CreatedFromNodeSetName; }
        }

        [PythonAPI("True when the surface resolved during the last regeneration.", Returns = "bool")]
        public bool valid
        {
            get { return _service.ResolveSurface(_surfaceName).Valid; }
        }

        [PythonAPI("True when the surface was created internally for another model item.", Returns = "bool")]
        public bool is_internal
        {
            get { return _service.ResolveSurface(_surfaceName).Internal; }
        }
        
        internal SurfaceAPI(string surfaceName, SurfaceService service)
        {
            _surfaceName = surfaceName;
            _service = service;
        }

        [PythonAPI("Returns the geometry face IDs of the surface.", Returns = "IntList")]
        public IntListAPI get_face_ids()
        {
            // A null FaceIds array is returned as an empty list rather than as None.
            int[] ids = _service.ResolveSurface(_surfaceName).FaceIds;
            return new IntListAPI(ids == null ? new int[0] : ids);
        }

        public override string ToString()
        {
            FeSurface surface = _service.ResolveSurface(_surfaceName);
            // The name goes through ToDisplayString, while created_from and area are joined with
            // their default ToString. The area's text therefore follows the current culture's
            // number format.
            return "Surface(name=" + StringListAPI.ToDisplayString(surface.Name) +
                ", created_from=" + surface.CreatedFrom + ", area=" + surface.Area + ")";
        }
    }
}
