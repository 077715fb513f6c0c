// A replacement for FastColoredTextBox (FastColoredTextBoxNS), written from the calls in UserControls:
// the enums and event arguments the controls use.
using System;

namespace FastColoredTextBoxNS
{
    public enum WordWrapMode
    {
        WordWrapControlWidth
    }

    public enum Language
    {
        Custom
    }

    public class TextChangedEventArgs : EventArgs
    {
        public Range ChangedRange { get; private set; }

        public TextChangedEventArgs(Range changedRange)
        {
            ChangedRange = changedRange;
        }
    }

    public class TextChangingEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }
}
