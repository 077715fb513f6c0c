// A replacement for FastColoredTextBox (FastColoredTextBoxNS), written from the calls in UserControls:
// the styles a range of text is shown with (colours and font style of the RichTextBox characters).
using System;
using System.Drawing;

namespace FastColoredTextBoxNS
{
    public abstract class Style : IDisposable
    {
        // Puts the look of the style over the look the character has so far
        internal abstract void Apply(ref Color foreColor, ref Color backColor, ref FontStyle fontStyle);

        internal static Color GetColor(Brush brush, Color color)
        {
            if (!(brush is SolidBrush solidBrush)) return color;
            //
            Color c = solidBrush.Color;
            if (c.A == 255) return c;
            // Blend a transparent colour over the colour below it
            return Color.FromArgb((c.R * c.A + color.R * (255 - c.A)) / 255,
                                  (c.G * c.A + color.G * (255 - c.A)) / 255,
                                  (c.B * c.A + color.B * (255 - c.A)) / 255);
        }

        public virtual void Dispose()
        {
            // The brushes belong to the caller (Brushes.* cannot be disposed)
        }
    }

    public class TextStyle : Style
    {
        public Brush ForeBrush { get; set; }
        public Brush BackgroundBrush { get; set; }
        public FontStyle FontStyle { get; set; }

        public TextStyle(Brush foreBrush, Brush backgroundBrush, FontStyle fontStyle)
        {
            ForeBrush = foreBrush;
            BackgroundBrush = backgroundBrush;
            FontStyle = fontStyle;
        }

        internal override void Apply(ref Color foreColor, ref Color backColor, ref FontStyle fontStyle)
        {
            foreColor = GetColor(ForeBrush, foreColor);
            backColor = GetColor(BackgroundBrush, backColor);
            fontStyle |= FontStyle;
        }
    }

    public class MarkerStyle : Style
    {
        public Brush BackgroundBrush { get; set; }

        public MarkerStyle(Brush backgroundBrush)
        {
            BackgroundBrush = backgroundBrush;
        }

        internal override void Apply(ref Color foreColor, ref Color backColor, ref FontStyle fontStyle)
        {
            backColor = GetColor(BackgroundBrush, backColor);
        }
    }
}
