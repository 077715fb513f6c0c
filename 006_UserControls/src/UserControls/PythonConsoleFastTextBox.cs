/*
 * A FastColoredTextBox that gives its PythonConsoleTextBox owner the first look at key and mouse
 * events and the last word on selection changes.
 */
using System.Windows.Forms;
using FastColoredTextBoxNS;

namespace UserControls
{
    // The text box of the Python console: hands keys, mouse and selection to PythonConsoleTextBox first
    internal class PythonConsoleFastTextBox : FastColoredTextBox
    {
        private readonly PythonConsoleTextBox _owner;

        public PythonConsoleFastTextBox(PythonConsoleTextBox owner)
        {
            _owner = owner;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // When the owner returns true the key is consumed and the base editor never sees it;
            // otherwise normal editing runs.
            if (_owner.ProcessKeyDown(e))
            {
                return;
            }

            base.OnKeyDown(e);
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            // The owner sees every key press, but the base handling always follows.
            _owner.ProcessKeyPress(e);
            base.OnKeyPress(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            _owner.ProcessMouseDown(e);
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            _owner.ProcessMouseUp(e);
            base.OnMouseUp(e);
        }

        public override void OnSelectionChanged()
        {
            // Base first, so the owner works with the selection after the base class has handled
            // the change.
            base.OnSelectionChanged();
            _owner.ProcessSelectionChanged();
        }
    }
}
