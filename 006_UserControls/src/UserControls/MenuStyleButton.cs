using System.Drawing;
using System.Windows.Forms;

namespace UserControls
{
    // A flat tool button of a panel that lights up under the mouse as a menu item does
    public class MenuStyleButton : Button
    {
        #region Constructor
        public MenuStyleButton()
        {
            this.FlatStyle = FlatStyle.Flat;
            this.FlatAppearance.MouseOverBackColor = SystemColors.GradientInactiveCaption;
        }
        #endregion
    }
}
