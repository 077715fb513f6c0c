using System;
using System.Drawing;
using System.Windows.Forms;
using CaeGlobals;

namespace UserControls
{
    // The base of the dialogs that edit an item in a property grid, with OK, Apply and Cancel buttons.
    // A derived dialog fills the grid in OnPrepareForm and applies it in OnApply; a CaeException
    // "BreakOnApply" thrown from OnApply keeps the dialog open
    public class FrmProperties : Form
    {
        // Variables                                                                                                                
        protected GroupBox gbProperties;
        protected PropertyGrid propertyGrid;
        protected Button btnOK;
        protected Button btnApply;
        protected Button btnCancel;
        protected bool _propertyItemChanged;


        // Constructors                                                                                                             
        // The width factor sets the width of the dialog: the grid shows the property names beside their values
        public FrmProperties(double widthFactor)
        {
            gbProperties = new GroupBox();
            propertyGrid = new PropertyGrid();
            btnOK = new Button();
            btnApply = new Button();
            btnCancel = new Button();
            //
            gbProperties.SuspendLayout();
            SuspendLayout();
            //
            gbProperties.Text = "Data";
            gbProperties.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            gbProperties.Location = new Point(12, 12);
            gbProperties.Size = new Size(310, 350);
            gbProperties.Controls.Add(propertyGrid);
            //
            propertyGrid.Dock = DockStyle.Fill;
            propertyGrid.ToolbarVisible = false;
            propertyGrid.HelpVisible = true;
            propertyGrid.PropertySort = PropertySort.Categorized;
            propertyGrid.PropertyValueChanged += (sender, e) =>
            {
                _propertyItemChanged = true;
                // A changed value can show or hide other properties
                propertyGrid.Refresh();
            };
            //
            btnOK.Text = "OK";
            btnApply.Text = "Apply";
            btnCancel.Text = "Cancel";
            Button[] buttons = new Button[] { btnOK, btnApply, btnCancel };
            for (int i = 0; i < buttons.Length; i++)
            {
                buttons[i].Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                buttons[i].Size = new Size(75, 23);
                buttons[i].Location = new Point(85 + i * 81, 376);
            }
            btnOK.Click += (sender, e) => { if (Apply(false)) Hide(); };
            btnApply.Click += (sender, e) => Apply(false);
            btnCancel.Click += (sender, e) => Hide();
            //
            ClientSize = new Size((int)(209 * widthFactor), 411);
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Controls.Add(gbProperties);
            Controls.AddRange(buttons);
            AcceptButton = btnOK;
            CancelButton = btnCancel;
            gbProperties.ResumeLayout(false);
            ResumeLayout(false);
        }


        // Methods                                                                                                                  
        // Prepares the dialog to edit the item; false when there is nothing to edit
        public bool PrepareForm(string stepName, string itemToEditName)
        {
            return OnPrepareForm(stepName, itemToEditName);
        }
        protected virtual bool OnPrepareForm(string stepName, string itemToEditName)
        {
            return true;
        }
        protected virtual void OnApply(bool onOkAddNew)
        {
        }
        // Applies the grid; false when the derived dialog broke off
        private bool Apply(bool onOkAddNew)
        {
            try
            {
                OnApply(onOkAddNew);
                _propertyItemChanged = false;
                return true;
            }
            catch (CaeException ex)
            {
                if (ex.Message != "BreakOnApply") MessageBoxes.ShowError(ex.Message);
                return false;
            }
        }
    }
}
