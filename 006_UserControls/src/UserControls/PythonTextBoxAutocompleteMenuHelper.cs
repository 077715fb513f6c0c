/*
 * Builds and feeds the autocomplete menu for a FastColoredTextBox and turns key events into typed
 * characters. Create sets the menu up once with a word-character search pattern and a blue focus
 * color. ShowPrepared then fills it with caller-supplied completions and opens it, and
 * ClearAutocompleteItems empties it. Items are PythonAutocompleteItem objects whose colors follow
 * the menu's focused item. TryGetKeyChar asks user32 which character a key press produces under
 * the current layout, and falls back to a fixed Shift+9 rule where user32 is absent.
 */
using FastColoredTextBoxNS;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace UserControls
{
    internal static class PythonTextBoxAutocompleteMenuHelper
    {
        private static readonly Color SelectionBackColor = Color.FromArgb(0, 120, 215);
        private static readonly Color SelectionForeColor = Color.White;
        /// <summary>
        /// Map type for MapVirtualKey that turns a virtual-key code into a scan code.
        /// </summary>
        private const uint MapvkVkToVsc = 0x0;

        [DllImport("user32.dll")]
        private static extern bool GetKeyboardState(byte[] keyState);

        [DllImport("user32.dll")]
        private static extern uint MapVirtualKey(uint code, uint mapType);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int ToUnicode(
            uint virtualKeyCode,
            uint scanCode,
            byte[] keyState,
            [Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder receivingBuffer,
            int bufferSize,
            uint flags);

        public static AutocompleteMenu Create(FastColoredTextBox textBox)
        {
            AutocompleteMenu menu = new AutocompleteMenu(textBox);
            menu.SearchPattern = @"[\w]";
            menu.MinFragmentLength = 0;
            menu.AllowTabKey = true;
            menu.AppearInterval = 600000;
            menu.Font = textBox.Font;
            menu.MinimumSize = new Size(220, 0);
            menu.MaximumSize = new Size(500, 180);

            menu.SelectedColor = SelectionBackColor;
            menu.HoveredColor = SelectionBackColor;
            menu.Items.SelectedColor = SelectionBackColor;
            menu.Items.HoveredColor = SelectionBackColor;
            // Item colors are computed from the focused item each time they are read, so the list
            // is redrawn whenever focus moves.
            menu.Items.FocussedItemIndexChanged += delegate
            {
                menu.Items.Invalidate();
            };

            return menu;
        }

        public static bool ShowPrepared(AutocompleteMenu menu, IEnumerable<string> completions)
        {
            List<AutocompleteItem> items = CreateAutocompleteItems(completions);
            // An empty list closes the menu rather than showing it empty, and also clears stale
            // items left from an earlier call.
            if (items.Count == 0)
            {
                menu.Close();
                menu.Items.SetAutocompleteItems(items);
                return false;
            }

            menu.Items.SetAutocompleteItems(items);
            menu.Show(true);
            menu.Items.Invalidate();
            // The result is the menu's visibility after Show, not merely whether there were items.
            return menu.Visible;
        }

        public static void ClearAutocompleteItems(AutocompleteMenu menu)
        {
            menu.Items.SetAutocompleteItems(new List<AutocompleteItem>());
        }

        public static bool TryGetKeyChar(KeyEventArgs e, out char character)
        {
            character = '\0';

            byte[] keyboardState = new byte[256];
            try
            {
                if (!GetKeyboardState(keyboardState))
                    return false;
            }
            catch (System.Exception ex) when (ex is System.DllNotFoundException || ex is System.EntryPointNotFoundException)
            {
                // No user32 (Mono on Linux): '(' is Shift+9 as on a US keyboard
                character = e.Shift && e.KeyCode == Keys.D9 ? '(' : '\0';
                return character != '\0';
            }

            // The high bit 0x80 marks a key as pressed; the event's modifiers are set over the
            // fetched state so ToUnicode sees the same key combination.
            if (e.Shift)
                keyboardState[(int)Keys.ShiftKey] = 0x80;
            if (e.Control)
                keyboardState[(int)Keys.ControlKey] = 0x80;
            if (e.Alt)
                keyboardState[(int)Keys.Menu] = 0x80;

            StringBuilder buffer = new StringBuilder(8);
            uint scanCode = MapVirtualKey((uint)e.KeyCode, MapvkVkToVsc);
            // ToUnicode writes the produced characters into the buffer; a negative result means a
            // dead key and zero means no character, and both are treated as no character below.
            int result = ToUnicode(
                (uint)e.KeyCode,
                scanCode,
                keyboardState,
                buffer,
                buffer.Capacity,
                0);

            if (result <= 0 || buffer.Length == 0)
                return false;

            // Only the first character is kept, even when the key produced more.
            character = buffer[0];
            return true;
        }

        private static List<AutocompleteItem> CreateAutocompleteItems(IEnumerable<string> completions)
        {
            List<AutocompleteItem> items = new List<AutocompleteItem>();
            if (completions == null)
                return items;

            foreach (string completion in completions)
                items.Add(new PythonAutocompleteItem(completion));

            return items;
        }

        /// <summary>
        /// Item whose back and fore colors depend only on whether it is the menu's focused item;
        /// the setters ignore assigned values, so the library cannot change them.
        /// </summary>
        private class PythonAutocompleteItem : AutocompleteItem
        {
            public PythonAutocompleteItem(string text)
                : base(text)
            {
            }

            public override Color BackColor
            {
                get
                {
                    if (Parent != null && Parent.Items.FocussedItem == this)
                        return SelectionBackColor;
                    return Color.Transparent;
                }
                set
                {
                }
            }

            public override Color ForeColor
            {
                get
                {
                    if (Parent != null && Parent.Items.FocussedItem == this)
                        return SelectionForeColor;
                    return Color.Transparent;
                }
                set
                {
                }
            }
        }
    }
}
