using System;
using System.Drawing;
using System.Windows.Forms;

namespace PrePoMax
{
    public partial class FrmMain : Form
    {
        // Variables                                                                                                                
        private readonly Controller _controller;
        private readonly TextBox _outputTextBox;


        // Properties                                                                                                               
        public Controller Controller { get { return _controller; } }


        // Constructors                                                                                                             
        public FrmMain()
        {
            Text = "PrePoMax";
            Size = new Size(1200, 800);
            StartPosition = FormStartPosition.CenterScreen;
            //
            _outputTextBox = new TextBox();
            _outputTextBox.Name = "outputTextBox";
            _outputTextBox.Multiline = true;
            _outputTextBox.ReadOnly = true;
            _outputTextBox.ScrollBars = ScrollBars.Vertical;
            _outputTextBox.Dock = DockStyle.Bottom;
            _outputTextBox.Height = 160;
            Controls.Add(_outputTextBox);
            //
            _controller = new Controller(this);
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
