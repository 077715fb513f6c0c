// A replacement for FastColoredTextBox (FastColoredTextBoxNS), written from the calls in UserControls:
// the find and replace dialog of the text box.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace FastColoredTextBoxNS
{
    /// <summary>
    /// This one form serves both find and replace, and every match is ordinal and ignores case,
    /// with no match-case, whole-word or regular-expression choice; FastColoredTextBox itself has
    /// separate FindForm and ReplaceForm dialogs that offer those options as check boxes.
    /// </summary>
    internal class FindReplaceForm : Form
    {
        private readonly FastColoredTextBox _tb;
        private readonly TextBox _tbFind = new TextBox();
        private readonly TextBox _tbReplace = new TextBox();

        public FindReplaceForm(FastColoredTextBox tb, bool replace)
        {
            _tb = tb;
            Text = replace ? "Replace" : "Find";
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            ClientSize = new Size(360, replace ? 100 : 70);
            //
            AddLabel("Find:", 12);
            _tbFind.SetBounds(80, 10, 268, 20);
            _tbFind.Text = tb.SelectedText.Contains("\n") ? "" : tb.SelectedText;
            Controls.Add(_tbFind);
            int y = 40;
            if (replace)
            {
                AddLabel("Replace:", 42);
                _tbReplace.SetBounds(80, 40, 268, 20);
                Controls.Add(_tbReplace);
                y = 70;
                AddButton("Replace all", 12, y, (s, e) => ReplaceAll());
                AddButton("Replace", 97, y, (s, e) => { if (IsFoundSelected()) _tb.InsertText(_tbReplace.Text); FindNext(); });
            }
            AcceptButton = AddButton("Find next", 182, y, (s, e) => FindNext());
            CancelButton = AddButton("Close", 267, y, (s, e) => Close());
        }

        private void AddLabel(string text, int y)
        {
            Controls.Add(new Label() { Text = text, Location = new Point(12, y), AutoSize = true });
        }

        private Button AddButton(string text, int x, int y, EventHandler click)
        {
            Button button = new Button() { Text = text, Location = new Point(x, y), Width = 80 };
            button.Click += click;
            Controls.Add(button);
            return button;
        }

        private bool IsFoundSelected()
        {
            return _tbFind.Text.Length > 0 &&
                   string.Equals(_tb.SelectedText, _tbFind.Text, StringComparison.OrdinalIgnoreCase);
        }

        // Selects the next occurrence after the selection, from the start when none follows
        private bool FindNext()
        {
            string find = _tbFind.Text;
            if (find.Length == 0) return false;
            //
            string text = _tb.Text;
            int index = text.IndexOf(find, _tb.SelectionStart + _tb.SelectionLength, StringComparison.OrdinalIgnoreCase);
            if (index < 0) index = text.IndexOf(find, StringComparison.OrdinalIgnoreCase);
            if (index < 0)
            {
                MessageBox.Show(this, "Not found.", Text);
                return false;
            }
            _tb.Select(index, find.Length);
            _tb.DoSelectionVisible();
            return true;
        }

        private void ReplaceAll()
        {
            string find = _tbFind.Text;
            if (find.Length == 0) return;
            //
            _tb.BeginAutoUndo();
            try
            {
                int index = _tb.Text.IndexOf(find, StringComparison.OrdinalIgnoreCase);
                while (index >= 0)
                {
                    _tb.Select(index, find.Length);
                    _tb.InsertText(_tbReplace.Text);
                    index = _tb.Text.IndexOf(find, index + _tbReplace.Text.Length, StringComparison.OrdinalIgnoreCase);
                }
            }
            finally
            {
                _tb.EndAutoUndo();
            }
        }
    }
}
