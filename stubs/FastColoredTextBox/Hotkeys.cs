// A replacement for FastColoredTextBox (FastColoredTextBoxNS), written from the calls in UserControls:
// the key to action table of the text box.
using System.Collections.Generic;
using System.Windows.Forms;
using Key = System.Windows.Forms.Keys;

namespace FastColoredTextBoxNS
{
    public enum FCTBAction
    {
        GoLeft, GoLeftWithSelection, GoRight, GoRightWithSelection,
        GoUp, GoUpWithSelection, GoDown, GoDownWithSelection,
        GoHome, GoHomeWithSelection, GoEnd, GoEndWithSelection,
        GoPageUp, GoPageUpWithSelection, GoPageDown, GoPageDownWithSelection,
        GoFirstLine, GoFirstLineWithSelection, GoLastLine, GoLastLineWithSelection,
        GoWordLeft, GoWordLeftWithSelection, GoWordRight, GoWordRightWithSelection,
        SelectAll, Copy, Cut, Paste, Undo, Redo, DeleteCharLeft, DeleteCharRight
    }

    public class HotkeysMapping : Dictionary<Keys, FCTBAction>
    {
        /// <summary>
        /// The library's default table also binds keys this one lacks, such as Ctrl+F and Ctrl+H
        /// for its find and replace dialogs, actions that FCTBAction here does not have.
        /// </summary>
        public static HotkeysMapping CreateDefault()
        {
            HotkeysMapping mapping = new HotkeysMapping();
            mapping.AddMove(Key.Left, FCTBAction.GoLeft, FCTBAction.GoLeftWithSelection);
            mapping.AddMove(Key.Right, FCTBAction.GoRight, FCTBAction.GoRightWithSelection);
            mapping.AddMove(Key.Up, FCTBAction.GoUp, FCTBAction.GoUpWithSelection);
            mapping.AddMove(Key.Down, FCTBAction.GoDown, FCTBAction.GoDownWithSelection);
            mapping.AddMove(Key.Home, FCTBAction.GoHome, FCTBAction.GoHomeWithSelection);
            mapping.AddMove(Key.End, FCTBAction.GoEnd, FCTBAction.GoEndWithSelection);
            mapping.AddMove(Key.PageUp, FCTBAction.GoPageUp, FCTBAction.GoPageUpWithSelection);
            mapping.AddMove(Key.PageDown, FCTBAction.GoPageDown, FCTBAction.GoPageDownWithSelection);
            mapping.AddMove(Key.Control | Key.Home, FCTBAction.GoFirstLine, FCTBAction.GoFirstLineWithSelection);
            mapping.AddMove(Key.Control | Key.End, FCTBAction.GoLastLine, FCTBAction.GoLastLineWithSelection);
            mapping.AddMove(Key.Control | Key.Left, FCTBAction.GoWordLeft, FCTBAction.GoWordLeftWithSelection);
            mapping.AddMove(Key.Control | Key.Right, FCTBAction.GoWordRight, FCTBAction.GoWordRightWithSelection);
            mapping[Key.Control | Key.A] = FCTBAction.SelectAll;
            mapping[Key.Control | Key.C] = FCTBAction.Copy;
            mapping[Key.Control | Key.Insert] = FCTBAction.Copy;
            mapping[Key.Control | Key.X] = FCTBAction.Cut;
            mapping[Key.Shift | Key.Delete] = FCTBAction.Cut;
            mapping[Key.Control | Key.V] = FCTBAction.Paste;
            mapping[Key.Shift | Key.Insert] = FCTBAction.Paste;
            mapping[Key.Control | Key.Z] = FCTBAction.Undo;
            mapping[Key.Control | Key.Y] = FCTBAction.Redo;
            mapping[Key.Back] = FCTBAction.DeleteCharLeft;
            mapping[Key.Delete] = FCTBAction.DeleteCharRight;
            return mapping;
        }

        private void AddMove(Key keys, FCTBAction move, FCTBAction moveWithSelection)
        {
            this[keys] = move;
            this[keys | Key.Shift] = moveWithSelection;
        }
    }
}
