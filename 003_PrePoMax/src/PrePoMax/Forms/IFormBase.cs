using System.Drawing;

namespace PrePoMax.Forms
{
    // A dialog of the main window that is shown beside it and kept for reuse
    public interface IFormBase
    {
        bool Visible { get; set; }
        Point Location { get; set; }
        void Show();
    }
}
