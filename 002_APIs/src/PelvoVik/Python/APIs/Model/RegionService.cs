using System.Linq;
using System.Collections.Generic;
using CaeMesh;
using CaeGlobals;
using CaeModel;

namespace APIs.Python.Model
{
    /// <summary>
    /// The parts of a Model region service the node sets, element sets, surfaces, reference points
    /// and coordinate systems share: the resolver and the mesh, the names they may take, the
    /// internal refusal, and the check that model changes are available.
    /// </summary>
    internal abstract class RegionService
    {
        private readonly ModelResolver _modelResolver;
        private readonly SelectionService _selectionService;
        private readonly IPythonModelGateway _modelGateway;

        protected ModelResolver ModelResolver
        {
            get { return _modelResolver; }
        }

        protected IPythonModelGateway ModelGateway
        {
            get { return _modelGateway; }
        }

        protected RegionService(ModelResolver modelResolver, SelectionService selectionService,
            IPythonModelGateway modelGateway)
        {
            _modelResolver = modelResolver;
            _selectionService = selectionService;
            _modelGateway = modelGateway;
        }

        protected FeMesh GetMeshOrNull()
        {
            // The model is fetched from the resolver on every call, so the mesh is always the
            // current model's mesh. It may be null, and callers check for that.
            return _modelResolver.GetModel().Mesh;
        }

        protected bool GetIsTwoDimensional()
        {
            ModelSpaceEnum modelSpace = _modelResolver.GetModel().Properties.ModelSpace;
            // Any space other than ThreeD and Undefined counts as two-dimensional, so an undefined
            // space gives false.
            return modelSpace != ModelSpaceEnum.ThreeD && modelSpace != ModelSpaceEnum.Undefined;
        }

        protected SelectionCompilation CompileModelSelection(SelectionAPI selection, string target)
        {
            if (selection == null)
            {
                throw new PythonAPIException("The argument 'selection' must not be None.");
            }
            // Selections are compiled against the "femodel" view. target names what the ids stand
            // for, such as "nodes" or "surfaces".
            return _selectionService.CompileForView(selection, "femodel", target);
        }

        /// <summary>
        /// Additional characters a name may hold. None by default.
        /// </summary>
        protected virtual HashSet<char> GetAdditionalNameCharacters()
        {
            return null;
        }

        /// <summary>
        /// Validates a name against the characters the dialog accepts and against every mesh entity
        /// name. The name of the region being renamed or replaced is allowed.
        /// </summary>
        protected void ValidateNewName(string name, string allowedExistingName)
        {
            // The format is checked first, so a malformed name fails before the duplicate scan.
            PythonNameComparer.ValidateFormat(name, "name", allowedExistingName,
                GetAdditionalNameCharacters());
            // A replace or rename that keeps the region's own name, in any form AreSame matches,
            // is not refused for that name.
            if (allowedExistingName != null && PythonNameComparer.AreSame(name, allowedExistingName))
            {
                return;
            }
            // A new name must differ from every mesh entity name, not only from names of the same
            // kind.
            foreach (string existingName in _modelResolver.GetAllMeshEntityNames())
            {
                if (PythonNameComparer.AreSame(name, existingName))
                {
                    throw new PythonAPIException("The name '" + name +
                        "' is already used by another model item.");
                }
            }
        }

        /// <summary>
        /// Refuses a region created internally for another model item. Returns silently when the
        /// region is not internal.
        /// </summary>
        protected static void RefuseInternal(NamedClass region, string regionDescription, string action)
        {
            // A null region passes, so a name that did not resolve is not refused here.
            if (region != null && region.Internal)
            {
                throw new PythonAPIException("The " + regionDescription + " '" + region.Name +
                    "' is internal: it belongs to the model item that made it from a selection, so it " +
                    "cannot be " + action + ". Change the region of that item instead.");
            }
        }

        protected static void RefuseInternalArgument(NamedClass region, string regionDescription,
            string argumentName)
        {
            if (region != null && region.Internal)
            {
                throw new PythonAPIException("The argument '" + argumentName + "' names the " +
                    regionDescription + " '" + region.Name + "', which is internal: it belongs to the " +
                    "model item that made it from a selection, and the dialog does not offer it. Give a " +
                    regionDescription + " the model tree shows.");
            }
        }

        protected void EnsureCommandsAvailable()
        {
            // A null gateway means model changes are unavailable. Reads do not use the gateway, so
            // they still work.
            if (_modelGateway == null)
            {
                throw new PythonAPIException("Model changes are not available in this Python API context.");
            }
        }
    }
}
