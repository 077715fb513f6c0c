/*
 * Shared base for the field item services: it holds the model resolver, selection service and
 * gateway that a subclass passes in, and gives each subclass the same name, dimension and
 * selection checks. A subclass supplies its item type wording and its current item names, which
 * ValidateNewName uses for its duplicate check and error text. The gateway may be null, so
 * InitialConditionService calls EnsureCommandsAvailable before each gateway call and fails with a
 * clear message instead.
 */
using CaeModel;
using PythonModel = CaeModel.FeModel;

namespace APIs.Python.Model
{
    internal abstract class FieldItemService
    {
        private readonly ModelResolver _modelResolver;
        private readonly SelectionService _selectionService;
        private readonly IPythonModelGateway _modelGateway;

        protected ModelResolver ModelResolver
        {
            get { return _modelResolver; }
        }

        protected SelectionService SelectionService
        {
            get { return _selectionService; }
        }

        protected IPythonModelGateway ModelGateway
        {
            get { return _modelGateway; }
        }

        protected abstract string ItemTypeName { get; }

        protected abstract string[] GetItemNames();

        protected FieldItemService(
            ModelResolver modelResolver, SelectionService selectionService, IPythonModelGateway modelGateway)
        {
            _modelResolver = modelResolver;
            _selectionService = selectionService;
            _modelGateway = modelGateway;
        }

        /// <summary>
        /// Any model space other than ThreeD and Undefined counts as two dimensional, so an
        /// undefined space is treated like 3D.
        /// </summary>
        public bool GetIsTwoDimensional()
        {
            PythonModel model = _modelResolver.GetModel();
            ModelSpaceEnum modelSpace = model.Properties.ModelSpace;
            return modelSpace != ModelSpaceEnum.ThreeD && modelSpace != ModelSpaceEnum.Undefined;
        }

        /// <summary>
        /// allowedExistingName is the item's current name when renaming or replacing, so keeping
        /// that name does not clash with the item itself; pass null for a new item, where any match
        /// with an existing name throws.
        /// </summary>
        public void ValidateNewName(string name, string allowedExistingName)
        {
            PythonNameComparer.ValidateFormat(name, "name", allowedExistingName);
            if (allowedExistingName != null && PythonNameComparer.AreSame(name, allowedExistingName))
            {
                return;
            }
            foreach (string existingName in GetItemNames())
            {
                if (PythonNameComparer.AreSame(name, existingName))
                {
                    throw new PythonAPIException("The " + ItemTypeName + " '" + name + "' already exists.");
                }
            }
        }

        /// <summary>
        /// Compiles a selection for the model view, for a target such as geometry, nodes or elements.
        /// </summary>
        public SelectionCompilation CompileModelSelection(SelectionAPI selection, string target)
        {
            if (selection == null) throw new PythonAPIException("The argument 'selection' must not be None.");
            return _selectionService.CompileForView(selection, "femodel", target);
        }

        public void EnsureCommandsAvailable()
        {
            if (_modelGateway == null)
            {
                throw new PythonAPIException("Model changes are not available in this Python API context.");
            }
        }
    }
}
