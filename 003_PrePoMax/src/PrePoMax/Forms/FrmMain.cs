/*
 * The window is built in code: a viewport fills the centre with an XY plot hidden over it, the
 * Python panel docks right, the model tree left and the output below, and a menu strip and status
 * strip are added. Each control's events are wired to handlers in the other parts of this partial
 * class. The controller is created only after every control exists, and the tree is generated at
 * once from it. WriteDataToOutput chooses the direct or the posted output path by thread.
 * InvokeIfRequired runs an action on the window's thread and waits for it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PrePoMax
{
    public partial class FrmMain : Form
    {
        // Variables                                                                                                                
        private readonly Controller _controller;
        private readonly UserControls.OutputTextBox _outputTextBox;
        private readonly TreeView _modelTree;
        /// <summary>
        /// The XY plot sits inside this panel, and captures are drawn from it.
        /// </summary>
        private readonly Panel _viewport;           // stands in for the VTK viewport (vtkControl)
        private readonly UserControls.PythonPanel _pythonPanel;
        private readonly UserControls.XYPlot _xyPlot;
        private readonly StatusStrip _statusStrip;
        private readonly ToolStripStatusLabel _stateLabel;
        private readonly MenuStrip _menuStrip;
        /// <summary>
        /// This stays null until the first capture, and the same dialog is reused after that.
        /// </summary>
        private Forms.FrmCaptureViewport _frmCaptureViewport;


        // Properties                                                                                                               
        public Controller Controller { get { return _controller; } }


        // Constructors                                                                                                             
        public FrmMain()
        {
            Text = "PrePoMax";
            Size = new Size(1200, 800);
            StartPosition = FormStartPosition.CenterScreen;
            //
            _viewport = new Panel();
            _viewport.Name = "viewport";
            _viewport.Dock = DockStyle.Fill;
            // A transparent capture removes exactly this colour from the picture.
            _viewport.BackColor = Color.FromArgb(96, 112, 136);
            _viewport.Paint += Viewport_Paint;
            // WinForms docks the control added last first, so adding the Fill viewport first
            // leaves it only the space the docked panels do not take.
            Controls.Add(_viewport);
            //
            _xyPlot = new UserControls.XYPlot();
            _xyPlot.Name = "xyPlot";
            _xyPlot.Dock = DockStyle.Fill;
            // The plot stays hidden until a history field is selected in the tree; its close
            // button hides it again.
            _xyPlot.Visible = false;
            _xyPlot.CloseButtonPressedEvent += plot => plot.Visible = false;
            // As a child of the viewport, the plot covers only the viewport area.
            _viewport.Controls.Add(_xyPlot);
            //
            _pythonPanel = new UserControls.PythonPanel();
            _pythonPanel.Name = "pythonPanel";
            _pythonPanel.Dock = DockStyle.Right;
            _pythonPanel.Width = 420;
            _pythonPanel.ExecuteCommand += PythonPanel_ExecuteCommand;
            _pythonPanel.ExecuteScript += PythonPanel_ExecuteScript;
            _pythonPanel.RecordAndExecuteScript += PythonPanel_RecordAndExecuteScript;
            _pythonPanel.AutocompleteRequested += PythonPanel_AutocompleteRequested;
            _pythonPanel.CloseButtonPressedEvent += (sender, e) => _pythonPanel.Visible = false;
            Controls.Add(_pythonPanel);
            //
            _modelTree = new TreeView();
            _modelTree.Name = "modelTree";
            _modelTree.Dock = DockStyle.Left;
            _modelTree.Width = 260;
            _modelTree.AfterSelect += ModelTree_AfterSelect;
            Controls.Add(_modelTree);
            //
            _outputTextBox = new UserControls.OutputTextBox();
            _outputTextBox.Name = "outputTextBox";
            _outputTextBox.ReadOnly = true;
            _outputTextBox.Dock = DockStyle.Bottom;
            _outputTextBox.Height = 160;
            // Lines are scanned for links by FindOutputLinks, and a clicked link is opened by
            // OutputTextBox_LinkClicked.
            _outputTextBox.LinkFinder = FindOutputLinks;
            _outputTextBox.LinkClicked += OutputTextBox_LinkClicked;
            Controls.Add(_outputTextBox);
            //
            _menuStrip = new MenuStrip();
            ToolStripMenuItem viewMenu = new ToolStripMenuItem("View");
            viewMenu.DropDownItems.Add("Capture Viewport...", null, (sender, e) => ShowCaptureViewport());
            ToolStripMenuItem pythonMenu = new ToolStripMenuItem("Python Panel", null,
                                                                 (sender, e) => _pythonPanel.Visible = !_pythonPanel.Visible);
            viewMenu.DropDownItems.Add(pythonMenu);
            _menuStrip.Items.Add(viewMenu);
            Controls.Add(_menuStrip);
            // Setting MainMenuStrip gives the form this strip as its main menu, for keyboard menu
            // access.
            MainMenuStrip = _menuStrip;
            //
            _stateLabel = new ToolStripStatusLabel("Ready");
            _statusStrip = new StatusStrip();
            _statusStrip.Items.Add(_stateLabel);
            Controls.Add(_statusStrip);
            //
            _controller = new Controller(this);
            RegenerateTree();
        }


        // Methods                                                                                                                  
        // From another thread the text is posted: the window's thread may be waiting for that thread, as for a job's output
        public void WriteDataToOutput(string data)
        {
            // Null data is written as an empty line. On another thread the text goes through
            // PostOutputText, which batches it into one post; on the window's thread it is
            // appended at once.
            if (InvokeRequired) PostOutputText((data ?? "") + Environment.NewLine);
            else AppendOutputText((data ?? "") + Environment.NewLine);
        }
        public void WriteErrorToOutput(string data)
        {
            // An error is an ordinary output line with an "Error: " prefix.
            WriteDataToOutput("Error: " + data);
        }
        // Without a window manager nothing gives the window's focused control its keyboard back when a form of it closes
        public void GiveKeyboardBack()
        {
            Control control = this;
            while (control is ContainerControl container && container.ActiveControl != null) control = container.ActiveControl;
            // If nothing inside is active, the loop never moves and the form itself takes the
            // focus.
            control.Focus();
        }
        public void InvokeIfRequired(Action action)
        {
            // Invoke blocks until the action has run on the window's thread, and an exception it
            // throws reaches the caller, so a caller returns only after the work is done.
            if (InvokeRequired) Invoke(action);
            else action();
        }
    }
}
