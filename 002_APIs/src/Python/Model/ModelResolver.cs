/*
 * Gives the Python services access to the open model through the gateway, turning a missing
 * gateway, model, mesh or geometry into a PythonAPIException with a specific message. Each call
 * fetches the model again, so nothing is cached between calls.
 */
using CaeMesh;
using CaeModel;
using System;

namespace APIs.Python.Model
{
    internal class ModelResolver
    {
        private readonly IPythonModelGateway _modelGateway;

        public IPythonModelGateway ModelGateway => _modelGateway;

        public ModelResolver(IPythonModelGateway modelGateway)
        {
            _modelGateway = modelGateway;
        }

        public void EnsureModelAvailable()
        {
            if (_modelGateway == null)
                throw new PythonAPIException("The model is not available in this Python API context.");
        }

        public FeModel GetModel()
        {
            EnsureModelAvailable();
            FeModel model = _modelGateway.GetModel();
            if (model == null)
                throw new PythonAPIException("No model is open.");
            return model;
        }

        public FeMesh GetMesh()
        {
            FeMesh mesh = GetModel().Mesh;
            if (mesh == null)
                throw new PythonAPIException("The model does not contain a mesh.");
            return mesh;
        }

        public FeMesh GetGeometry()
        {
            FeMesh geometry = GetModel().Geometry;
            if (geometry == null)
                throw new PythonAPIException("The model does not contain a geometry.");
            return geometry;
        }

        public string[] GetAllMeshEntityNames()
        {
            EnsureModelAvailable();
            string[] names = _modelGateway.GetAllMeshEntityNames();
            // A null result from the gateway becomes an empty array, so callers can iterate
            // without a null check.
            return names == null ? Array.Empty<string>() : names;
        }
    }
}
