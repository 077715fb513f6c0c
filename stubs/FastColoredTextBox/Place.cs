// A replacement for FastColoredTextBox (FastColoredTextBoxNS), written from the calls in UserControls:
// a place in the text, a character index in a line.
namespace FastColoredTextBoxNS
{
    public struct Place
    {
        public int iChar;
        public int iLine;

        public static readonly Place Empty = new Place();

        public Place(int iChar, int iLine)
        {
            this.iChar = iChar;
            this.iLine = iLine;
        }

        public static bool operator ==(Place p1, Place p2)
        {
            return p1.iChar == p2.iChar && p1.iLine == p2.iLine;
        }

        public static bool operator !=(Place p1, Place p2)
        {
            return !(p1 == p2);
        }

        public override bool Equals(object obj)
        {
            return obj is Place place && place == this;
        }

        public override int GetHashCode()
        {
            return iChar ^ (iLine << 16);
        }
    }
}
