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
        private readonly Panel _viewport;           // stands in for the VTK viewport (vtkControl)
        private readonly UserControls.PythonPanel _pythonPanel;
        private readonly StatusStrip _statusStrip;
        private readonly ToolStripStatusLabel _stateLabel;
        private readonly MenuStrip _menuStrip;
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
            _viewport.BackColor = Color.FromArgb(96, 112, 136);
            _viewport.Paint += Viewport_Paint;
            Controls.Add(_viewport);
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
            Controls.Add(_modelTree);
            //
            _outputTextBox = new UserControls.OutputTextBox();
            _outputTextBox.Name = "outputTextBox";
            _outputTextBox.ReadOnly = true;
            _outputTextBox.Dock = DockStyle.Bottom;
            _outputTextBox.Height = 160;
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
        public void WriteDataToOutput(string data)
        {
            InvokeIfRequired(() => _outputTextBox.AppendText((data ?? "") + Environment.NewLine));
        }
        public void WriteErrorToOutput(string data)
        {
            WriteDataToOutput("Error: " + data);
        }
        public void InvokeIfRequired(Action action)
        {
            if (InvokeRequired) Invoke(action);
            else action();
        }
    }
}
