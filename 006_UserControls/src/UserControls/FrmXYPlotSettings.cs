/*
 * A modal dialog that edits a plot settings object in a property grid. ShowSettings stores the
 * settings and the apply callback, prepares the object and binds it to the grid. Every value
 * change then updates the property visibility, redraws the grid and calls the callback at once. OK
 * and Cancel only set the dialog result; restoring settings after Cancel is up to the caller. On
 * closing, focus goes back to the innermost active control of the owner.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace UserControls
{
    // The dialog that edits the settings of an XY plot or of one of its curves in a property grid; each
    // change is applied at once, Cancel lets the caller restore the settings it had
    public class FrmXYPlotSettings : Form
    {
        // Variables                                                                                                                
        private IXYPlotSettings _settings;
        /// <summary>
        /// May be null, in which case changes reach only the settings object.
        /// </summary>
        private Action _apply;
        private PropertyGrid propertyGrid;
        private Button btnOK;
        private Button btnCancel;


        // Constructors                                                                                                             
        public FrmXYPlotSettings()
        {
            InitializeComponent();
        }


        // Event handlers                                                                                                           
        private void propertyGrid_PropertyValueChanged(object s, PropertyValueChangedEventArgs e)
        {
            // Visibility is updated before Refresh, so the grid shows the newly shown or hidden
            // properties.
            _settings.UpdateVisibility();
            propertyGrid.Refresh();
            _apply?.Invoke();
        }


        // Methods                                                                                                                  
        public DialogResult ShowSettings(IWin32Window owner, IXYPlotSettings settings, string title, Action apply)
        {
            _settings = settings;
            _apply = apply;
            //
            Text = title;
            // Both calls run before the object is bound to the grid, so the grid first appears
            // with the prepared state.
            _settings.InstallProvider();
            _settings.UpdateVisibility();
            propertyGrid.SelectedObject = _settings;
            //
            return ShowDialog(owner);
        }
        // Without a window manager nothing gives the owner's focused control its keyboard back
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            Control control = Owner;
            while (control is ContainerControl container && container.ActiveControl != null) control = container.ActiveControl;
            control?.Focus();
        }
        private void InitializeComponent()
        {
            propertyGrid = new PropertyGrid();
            btnOK = new Button();
            btnCancel = new Button();
            SuspendLayout();
            //
            propertyGrid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            propertyGrid.Location = new Point(12, 12);
            propertyGrid.Name = "propertyGrid";
            propertyGrid.Size = new Size(360, 380);
            propertyGrid.ToolbarVisible = false;
            propertyGrid.PropertySort = PropertySort.Categorized;
            propertyGrid.PropertyValueChanged += propertyGrid_PropertyValueChanged;
            //
            btnOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnOK.DialogResult = DialogResult.OK;
            btnOK.Location = new Point(216, 402);
            btnOK.Name = "btnOK";
            btnOK.Size = new Size(75, 23);
            btnOK.Text = "OK";
            //
            btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.Location = new Point(297, 402);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new Size(75, 23);
            btnCancel.Text = "Cancel";
            //
            AcceptButton = btnOK;
            CancelButton = btnCancel;
            ClientSize = new Size(384, 437);
            Controls.Add(propertyGrid);
            Controls.Add(btnOK);
            Controls.Add(btnCancel);
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            MinimizeBox = false;
            MaximizeBox = false;
            Name = "FrmXYPlotSettings";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ResumeLayout(false);
        }
    }
}
