/*
 * Backs the Capture Viewport dialog. On preparation it shows a settings wrapper in the property
 * grid, building that wrapper from the Form_GetDefaultProperties delegate the first time only. On
 * apply it passes the edited settings to the Form_Capture delegate. Because the wrapper is kept in
 * a field, settings edited in one opening of the form appear again in the next. Both delegates
 * must be assigned before the form is prepared.
 */
using PrePoMax.Properties;
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CaeGlobals;

namespace PrePoMax.Forms
{ 
    class FrmCaptureViewport : UserControls.FrmProperties, IFormBase
    {
        // Variables                                                                                                                
        private ViewCaptureViewportProperties _viewCaptureViewportProperties;
        // Stored Members                                                                                                           
        public Func<CaptureViewportProperties> Form_GetDefaultProperties;
        public Func<CaptureViewportProperties, bool> Form_Capture;

        // Constructors                                                                                                             
        public FrmCaptureViewport()
            : base(1.6) 
        {
            InitializeComponent();

            // Starting at null makes the first GetProperties call build the wrapper from the
            // defaults delegate. Later calls reuse the same wrapper.
            _viewCaptureViewportProperties = null;                                                                             
        }
        private void InitializeComponent()
        {
            this.gbProperties.SuspendLayout();
            this.SuspendLayout();
            // 
            // FrmCaptureViewport
            // 
            this.ClientSize = new System.Drawing.Size(334, 411);
            this.Name = "FrmCaptureViewport";
            this.Text = "Capture Viewport";
            this.gbProperties.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        // Form overrides                                                                                                           
        protected override bool OnPrepareForm(string stepName, string itemToEditName)                                          
        {                                                                                                                          
            _propertyItemChanged = false;

            // The grid is detached before GetProperties runs, because that call may replace the
            // wrapper on its first use.
            propertyGrid.SelectedObject = null;
            GetProperties();
            propertyGrid.SelectedObject = _viewCaptureViewportProperties;

            propertyGrid.Select();

            return true;
        }
        protected override void OnApply(bool onOkAddNew)                                                                       
        {
            // The grid's selected object is the wrapper that OnPrepareForm assigned, so reading it
            // back gives the edited settings.
            _viewCaptureViewportProperties = (ViewCaptureViewportProperties)propertyGrid.SelectedObject;

            // Form_Capture receives the wrapped CaptureViewportProperties rather than the view
            // wrapper. A false result raises a CaeException with the message BreakOnApply instead
            // of letting the apply return normally.
            if (!Form_Capture(_viewCaptureViewportProperties.GetBase()))
            {
                throw new CaeException("BreakOnApply");                                                                        
            }
        }

        /// <summary>
        /// Builds the wrapper lazily and returns the wrapped settings object, so the caller and the
        /// grid share one instance.
        /// </summary>
        public CaptureViewportProperties GetProperties()
        {
            if (_viewCaptureViewportProperties == null)
            {
                _viewCaptureViewportProperties = new ViewCaptureViewportProperties(Form_GetDefaultProperties());
            }
            return _viewCaptureViewportProperties.GetBase();
        }

        #region IFormBase Members

        /// <summary>
        /// These explicit IFormBase members forward to the Form's own Visible, Show and Location.
        /// </summary>
        bool IFormBase.Visible
        {
            get { return this.Visible; }
            set { this.Visible = value; }
        }
        void IFormBase.Show()
        {
            base.Show();
        }
        Point IFormBase.Location
        {
            get { return this.Location; }
            set { this.Location = value; }
        }

        #endregion
    }
}
