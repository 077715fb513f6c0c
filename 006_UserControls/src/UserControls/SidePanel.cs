using System.Windows.Forms;

namespace UserControls
{
    // A panel docked at the side of the main window (the Python panel); Focused tells whether it holds the focus
    public class SidePanel : UserControl
    {
        #region Properties
        public new virtual bool Focused
        {
            get { return base.Focused; }
        }
        #endregion
    }
}
