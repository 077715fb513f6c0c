/*
 * Draws each button image at run time as one or two characters in a given color on a 16 by 16
 * pixel bitmap. Every property getter calls Glyph, which makes a new bitmap on each call. Callers
 * therefore own and dispose what they get, and two reads of the same property never return the
 * same object.
 */
using System.Drawing;

namespace UserControls.Properties
{
    // The images of the controls. The project holds no image files: each is drawn as a plain glyph of what its button does.
    internal static class Resources
    {
        #region Images
        internal static Bitmap Close { get { return Glyph("×", Color.Black); } }
        internal static Bitmap Close_White { get { return Glyph("×", Color.White); } }
        internal static Bitmap Help { get { return Glyph("?", Color.RoyalBlue); } }
        internal static Bitmap New { get { return Glyph("+", Color.Black); } }
        internal static Bitmap Open { get { return Glyph("O", Color.DarkGoldenrod); } }
        internal static Bitmap Save { get { return Glyph("S", Color.RoyalBlue); } }
        internal static Bitmap Save_as { get { return Glyph("S…", Color.RoyalBlue); } }
        internal static Bitmap Undo { get { return Glyph("↶", Color.Black); } }
        internal static Bitmap Redo { get { return Glyph("↷", Color.Black); } }
        internal static Bitmap Run { get { return Glyph("▶", Color.ForestGreen); } }
        internal static Bitmap RunSelection { get { return Glyph("▷", Color.ForestGreen); } }
        internal static Bitmap RecordAndRun { get { return Glyph("●", Color.Firebrick); } }
        #endregion

        private static Bitmap Glyph(string text, Color color)
        {
            // The bitmap goes to the caller and is not disposed here; only the graphics, font,
            // brush and format are disposed when their using blocks end.
            Bitmap bitmap = new Bitmap(16, 16);
            // Two-character text such as the save-as glyph is drawn at 7 points instead of 9 so it
            // fits the 16 pixel width. The centered format places the text in the middle both
            // across and down.
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (Font font = new Font(FontFamily.GenericSansSerif, text.Length > 1 ? 7f : 9f, FontStyle.Bold, GraphicsUnit.Point))
            using (Brush brush = new SolidBrush(color))
            using (StringFormat format = new StringFormat() { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                graphics.DrawString(text, font, brush, new RectangleF(0, 0, 16, 16), format);
            }
            return bitmap;
        }
    }
}
