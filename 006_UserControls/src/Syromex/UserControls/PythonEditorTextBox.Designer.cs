namespace UserControls
{
    partial class PythonEditorTextBox
    {
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (fastColoredTextBox != null)
                {
                    fastColoredTextBox.TextChanged -= PythonEditorTextBox_TextChanged;
                    fastColoredTextBox.TextChangedDelayed -= PythonEditorTextBox_TextChangedDelayed;
                    fastColoredTextBox.Leave -= PythonEditorTextBox_Leave;
                }

                SetPythonContext(null);
                syntaxHighlighter.Dispose();
                errorLineStyle.Dispose();
                matchingBracketStyle.Dispose();
                autocompleteMenu?.Dispose();
                fastColoredTextBox?.Dispose();
            }

            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // fastColoredTextBox
            // 
            this.fastColoredTextBox = new PythonEditorFastTextBox(this);
            this.fastColoredTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.fastColoredTextBox.Name = "fctbPythonEditor";
            this.fastColoredTextBox.TabIndex = 0;
            this.fastColoredTextBox.Text = "";
            // 
            // PythonEditorTextBox
            // 
            this.Name = "PythonEditorTextBox";
            this.Size = new System.Drawing.Size(400, 300);
            this.Controls.Add(this.fastColoredTextBox);
            this.ResumeLayout(false);
        }

        #endregion

        private PythonEditorFastTextBox fastColoredTextBox;
    }
}
