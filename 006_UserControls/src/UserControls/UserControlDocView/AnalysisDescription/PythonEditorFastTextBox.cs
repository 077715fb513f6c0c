/*
 * Subclasses the FastColoredTextBox editor so that keyboard and selection events reach the owning
 * PythonEditorTextBox. Key-down and command keys go to the owner first, and base handling is
 * skipped when it returns true; key presses and selection changes reach both.
 */
using System.Windows.Forms;
using FastColoredTextBoxNS;

namespace UserControls
{
    internal class PythonEditorFastTextBox : FastColoredTextBox
    {
        private readonly PythonEditorTextBox _owner;

        public PythonEditorFastTextBox(PythonEditorTextBox owner)
        {
            _owner = owner;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (_owner.ProcessKeyDown(e))
            {
                return;
            }

            base.OnKeyDown(e);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Returning true here marks the key as handled during WinForms message preprocessing.
            if (_owner.ProcessCommandKey(keyData))
            {
                return true;
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            _owner.ProcessKeyPress(e);
            base.OnKeyPress(e);
        }

        public override void OnSelectionChanged()
        {
            base.OnSelectionChanged();
            // Runs after the base call, so the owner sees the updated selection.
            _owner.ProcessSelectionChanged();
        }
    }
}
