using System.Drawing;

namespace PrePoMax.Properties
{
    // Hand-written in place of the designer resources: the images of the program are blank placeholder bitmaps
    internal static class Resources
    {
        private static Bitmap CreateBlank(int size)
        {
            return new Bitmap(size, size);
        }
        // The icon of the capture viewport dialog and its menu item
        internal static Bitmap Capture { get { return CreateBlank(16); } }
    }
}
