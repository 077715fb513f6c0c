using System.Drawing;

namespace UserControls.Properties
{
    // The images of the controls. The first commit holds none: each is a blank placeholder bitmap.
    internal static class Resources
    {
        #region Images
        internal static Bitmap Close { get { return Blank(); } }
        internal static Bitmap Close_White { get { return Blank(); } }
        internal static Bitmap Help { get { return Blank(); } }
        internal static Bitmap New { get { return Blank(); } }
        internal static Bitmap Open { get { return Blank(); } }
        internal static Bitmap Save { get { return Blank(); } }
        internal static Bitmap Save_as { get { return Blank(); } }
        internal static Bitmap Undo { get { return Blank(); } }
        internal static Bitmap Redo { get { return Blank(); } }
        internal static Bitmap Run { get { return Blank(); } }
        internal static Bitmap RunSelection { get { return Blank(); } }
        internal static Bitmap RecordAndRun { get { return Blank(); } }
        #endregion

        private static Bitmap Blank()
        {
            return new Bitmap(16, 16);
        }
    }
}
