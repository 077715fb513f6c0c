/*
 * Holds the controller's state (model, settings, jobs, results, annotations, view, selection,
 * mesher runners and the outputs of the last meshing and geometry operations) and sets it up. The
 * constructor loads the settings file and applies the work directory from the command line. It
 * then creates the collections and runners, applies the settings and calls New, which empties the
 * model, results, annotations, selection and commands. The window may be null; redraws skip it and
 * output goes to the console instead. The static constructor hooks ReadGeneratedMeshFile into
 * FeModel, so files written by meshers are read by their extension.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CaeGlobals;
using CaeJob;
using CaeMesh;
using CaeModel;
using CaeResults;
using PrePoMax.Commands;
using PrePoMax.Settings;

namespace PrePoMax
{
    public partial class Controller
    {
        // Variables                                                                                                                
        private readonly FrmMain _form;
        /// <summary>
        /// Replaced by a new empty model on each call to New.
        /// </summary>
        private FeModel _model;
        private SettingsContainer _settings;
        private AutomationSettings _automationSettings;
        private CommandsCollection _commands;
        private JobRunner _jobRunner;
        private OrderedDictionary<string, AnalysisJob> _jobs;
        private ResultsCollection _results;
        private AnnotationContainer _annotations;
        /// <summary>
        /// Starts at Geometry and selects which view's annotations AnnotationContainer uses.
        /// </summary>
        private ViewGeometryModelResults _currentView;
        private ViewResultsTypeEnum _viewResultsType;
        /// <summary>
        /// Null until a field is chosen; New resets it, and node annotations add no value while it
        /// is null.
        /// </summary>
        private FieldData _currentFieldData;
        private string _openedFileName;
        private bool _modelChanged;
        private Selection _selection;
        private bool _batchRegenerationMode;
        private HashSet<string> _partNamesWithoutResultRepresentation;
        // Meshing
        private NetgenMesherRunner _netgenRunner;
        private MmgMesherRunner _mmgRunner;
        private GmshMesherRunner _gmshRunner;
        /// <summary>
        /// These start as empty arrays rather than null, so properties read before the first
        /// meshing return no names or errors.
        /// </summary>
        private string[] _lastMeshedPartNames;
        private string[] _lastMeshedModelPartNames;
        private string[] _lastMeshingErrors;
        private string[] _lastInvertedElementPartNames;
        // Geometry operations
        private Dictionary<string, int> _lastGeometryOperationCounts;
        private bool _repairGeometryPreviewDrawn;


        // Properties                                                                                                               
        // The main window; null in a session without a window.
        public FrmMain Form { get { return _form; } }
        public FeModel Model { get { return _model; } }
        /// <summary>
        /// Assigning settings applies them at once: the mesher timeout and, in the results view, a
        /// redraw.
        /// </summary>
        public SettingsContainer Settings
        {
            get { return _settings; }
            set
            {
                _settings = value;
                ApplySettings();
            }
        }
        public AutomationSettings AutomationSettings { get { return _automationSettings; } }
        public JobRunner JobRunner { get { return _jobRunner; } }
        public AnnotationContainer Annotations { get { return _annotations; } }
        public string OpenedFileName { get { return _openedFileName; } set { _openedFileName = value; } }
        public bool ModelChanged { get { return _modelChanged; } set { _modelChanged = value; } }
        public ResultsCollection Results { get { return _results; } }
        /// <summary>
        /// Null when no result is current; otherwise the result with the current name.
        /// </summary>
        public FeResults CurrentResult
        {
            get
            {
                string name = _results.GetCurrentResultName();
                return name == null ? null : _results.GetResult(name);
            }
        }
        public FieldData CurrentFieldData { get { return _currentFieldData; } set { _currentFieldData = value; } }
        public ViewResultsTypeEnum ViewResultsType { get { return _viewResultsType; } set { _viewResultsType = value; } }
        public string[] LastMeshedPartNames { get { return _lastMeshedPartNames; } }
        public string[] LastMeshingErrors { get { return _lastMeshingErrors; } }
        public Dictionary<string, int> LastGeometryOperationCounts { get { return _lastGeometryOperationCounts; } }


        // Constructors                                                                                                             
        static Controller()
        {
            // Runs once before the first Controller is created, so FeModel can read mesher output
            // files from the start.
            FeModel.GeneratedMeshFileReader = ReadGeneratedMeshFile;
        }
        public Controller(FrmMain form)
        {
            _form = form;
            SettingsFile settingsFile = SettingsFile.Load();
            _settings = settingsFile.Settings;
            // The work directory given at start replaces the one loaded from the settings file for
            // this session.
            if (Program.WorkDirectory != null) _settings.General.WorkDirectory = Program.WorkDirectory;       // -w DIR
            _automationSettings = settingsFile.Automation;
            _commands = new CommandsCollection(this);
            _jobRunner = new JobRunner();
            _jobs = new OrderedDictionary<string, AnalysisJob>("Jobs", StringComparer.OrdinalIgnoreCase);
            _results = new ResultsCollection();
            // The container stores this controller and reads its CurrentView, DisplayedMesh and
            // Form only when annotations are added or looked up.
            _annotations = new AnnotationContainer(this);
            _currentView = ViewGeometryModelResults.Geometry;
            _viewResultsType = ViewResultsTypeEnum.ColorContours;
            _selection = new Selection();
            _partNamesWithoutResultRepresentation = new HashSet<string>();
            //
            _netgenRunner = new NetgenMesherRunner(this);
            _mmgRunner = new MmgMesherRunner(this);
            _gmshRunner = new GmshMesherRunner(this);
            _lastMeshedPartNames = new string[0];
            _lastMeshedModelPartNames = new string[0];
            _lastMeshingErrors = new string[0];
            _lastInvertedElementPartNames = new string[0];
            _lastGeometryOperationCounts = new Dictionary<string, int>();
            // Runs after _jobRunner exists, which it sets; _currentView is Geometry here, so no
            // redraw is asked for.
            ApplySettings();
            //
            New();
        }


        // Methods                                                                                                                  
        // A new empty model
        public void New()
        {
            _model = new FeModel("Model-1");
            _model.UpdateNCalcParameters();
            _results.Clear();
            _currentFieldData = null;
            _openedFileName = null;
            _modelChanged = false;
            // Annotations of all views are dropped, not only those of the current view.
            _annotations.Clear();
            _selection.Clear();
            _commands.Clear();
        }
        private void ApplySettings()
        {
            // The time limit is in minutes: 5 gives 5 * 60 * 1000 = 300000 ms.
            _jobRunner.TimeoutMilliseconds = (int)(_settings.Meshing.MesherTimeLimit * 60 * 1000);
            // Only the results view is redrawn, and only when a window exists.
            if (_currentView == ViewGeometryModelResults.Results) _form?.RedrawResults();
        }
        // Reads the mesh file a mesher wrote; the readers give no material names of the elements
        private static FeMesh ReadGeneratedMeshFile(string fileName, Dictionary<int, string> elementIdMaterialName)
        {
            // The extension is lowercased, so "MESH.INP" is read by the inp reader.
            string extension = System.IO.Path.GetExtension(fileName).ToLowerInvariant();
            if (extension == ".inp") return FileInOut.Input.InpFileReader.Read(fileName);
            else if (extension == ".vol") return FileInOut.Input.VolFileReader.Read(fileName, MeshRepresentation.Mesh);
            else if (extension == ".mesh") return FileInOut.Input.MmgFileReader.Read(fileName, MeshRepresentation.Mesh);
            else if (extension == ".obj") return FileInOut.Input.ObjFileReader.Read(fileName, false);
            else throw new CaeException("The mesh file " + fileName + " cannot be read.");
        }
        // Writes to the output pane of the window, or to the console in a session without a window
        public void WriteDataToOutput(string data)
        {
            // Every line goes either to the window or to the console, never to both.
            if (_form != null) _form.WriteDataToOutput(data);
            else Console.WriteLine(data);
        }
    }
}
