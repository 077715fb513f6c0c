// A replacement for FastColoredTextBox (FastColoredTextBoxNS), written from the calls in UserControls:
// the completion list shown under the caret of a text box (an owner-drawn ListBox laid on the text box's form).
// The focus stays in the text box: typing goes on there, and the text box's arrows, Return, Tab and Escape
// move in the list, insert the focussed item and close it.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace FastColoredTextBoxNS
{
    public class AutocompleteMenu : Control
    {
        private readonly FastColoredTextBox _tb;

        public AutocompleteListView Items { get; }
        public string SearchPattern { get; set; } = @"[\w\.]";
        public int MinFragmentLength { get; set; } = 2;
        public bool AllowTabKey { get; set; }
        // The menu appears only when shown by its owner, AppearInterval is kept for it
        public int AppearInterval { get; set; } = 500;

        public Color SelectedColor
        {
            get { return Items.SelectedColor; }
            set { Items.SelectedColor = value; }
        }

        public Color HoveredColor
        {
            get { return Items.HoveredColor; }
            set { Items.HoveredColor = value; }
        }

        public override Font Font
        {
            get { return base.Font; }
            set
            {
                base.Font = value;
                if (Items != null) Items.Font = value;
            }
        }

        public AutocompleteMenu(FastColoredTextBox tb)
        {
            _tb = tb;
            Visible = false;
            TabStop = false;
            Items = new AutocompleteListView(this);
            Items.Dock = DockStyle.Fill;
            Controls.Add(Items);
            _tb.KeyDown += TextBox_KeyDown;
            _tb.LostFocus += TextBox_LostFocus;
        }

        public void Show(bool forced)
        {
            Form form = _tb.FindForm();
            // Every item in Items is listed unfiltered, and the fragment only decides, when not
            // forced, whether the list opens. FastColoredTextBox's menu instead shows only the
            // items that match the fragment before the caret.
            if (Items.Count == 0 || form == null || (!forced && GetFragment().Text.Length < MinFragmentLength))
            {
                Close();
                return;
            }
            //
            int width = MinimumSize.Width;
            foreach (AutocompleteItem item in Items.AllItems)
                width = Math.Max(width, TextRenderer.MeasureText(item.Text, Items.Font).Width + 20);
            if (MaximumSize.Width > 0) width = Math.Min(width, MaximumSize.Width);
            int height = Items.ItemHeight * Items.Count + 4;
            if (MaximumSize.Height > 0) height = Math.Min(height, MaximumSize.Height);
            // Under the caret, or above it when the form ends below
            Point caret = form.PointToClient(_tb.PointToScreen(_tb.PlaceToPoint(_tb.Selection.Start)));
            Point point = new Point(caret.X, caret.Y + _tb.CharHeight);
            if (point.Y + height > form.ClientSize.Height) point.Y = Math.Max(0, caret.Y - height);
            if (point.X + width > form.ClientSize.Width) point.X = Math.Max(0, form.ClientSize.Width - width);
            //
            if (Parent != form) form.Controls.Add(this);
            Bounds = new Rectangle(point, new Size(width, height));
            BringToFront();
            Visible = true;
            Items.FocussedItemIndex = 0;
        }

        public void Close()
        {
            Visible = false;
        }

        // Puts the focussed item in place of the word before the caret
        public void OnSelecting()
        {
            // Inserting the item raises no events here, whereas FastColoredTextBox's menu raises
            // Selecting, which a handler can cancel, and then Selected.
            AutocompleteItem item = Items.FocussedItem;
            if (item != null)
            {
                _tb.Selection = GetFragment();
                _tb.InsertText(item.Text);
            }
            Close();
            _tb.Focus();
        }

        private Range GetFragment()
        {
            int end = _tb.SelectionStart;
            int start = end;
            string text = _tb.Text;
            while (start > 0 && Regex.IsMatch(text[start - 1].ToString(), SearchPattern)) start--;
            return new Range(_tb, _tb.PositionToPlace(start), _tb.PositionToPlace(end));
        }

        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (!Visible) return;
            //
            int page = Math.Max(1, Items.ClientSize.Height / Math.Max(1, Items.ItemHeight));
            switch (e.KeyCode)
            {
                case Keys.Down: Items.FocussedItemIndex++; break;
                case Keys.Up: Items.FocussedItemIndex--; break;
                case Keys.PageDown: Items.FocussedItemIndex += page; break;
                case Keys.PageUp: Items.FocussedItemIndex -= page; break;
                case Keys.Return: OnSelecting(); break;
                case Keys.Tab:
                    if (!AllowTabKey) return;
                    OnSelecting();
                    break;
                case Keys.Escape: Close(); break;
                default: return;
            }
            e.Handled = e.SuppressKeyPress = true;
        }

        // The list closes when the focus leaves the text box for anything but the list itself
        private void TextBox_LostFocus(object sender, EventArgs e)
        {
            if (!Items.Focused) Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _tb.KeyDown -= TextBox_KeyDown;
                _tb.LostFocus -= TextBox_LostFocus;
            }
            base.Dispose(disposing);
        }
    }

    public class AutocompleteListView : ListBox
    {
        private readonly AutocompleteMenu _menu;
        private int _hoveredIndex = -1;

        public Color SelectedColor { get; set; } = Color.Orange;
        public Color HoveredColor { get; set; } = Color.Red;

        public event EventHandler FocussedItemIndexChanged;

        public int Count
        {
            get { return base.Items.Count; }
        }

        internal IEnumerable<AutocompleteItem> AllItems
        {
            get
            {
                foreach (object item in base.Items) yield return (AutocompleteItem)item;
            }
        }

        public int FocussedItemIndex
        {
            get { return SelectedIndex; }
            set
            {
                if (Count > 0) SelectedIndex = Math.Max(0, Math.Min(Count - 1, value));
            }
        }

        public AutocompleteItem FocussedItem
        {
            get { return SelectedItem as AutocompleteItem; }
        }

        internal AutocompleteListView(AutocompleteMenu menu)
        {
            _menu = menu;
            DrawMode = DrawMode.OwnerDrawFixed;
            BorderStyle = BorderStyle.None;
            IntegralHeight = false;
            TabStop = false;
            SetStyle(ControlStyles.Selectable, false);
        }

        public void SetAutocompleteItems(IEnumerable<AutocompleteItem> items)
        {
            BeginUpdate();
            base.Items.Clear();
            foreach (AutocompleteItem item in items)
            {
                item.Parent = _menu;
                base.Items.Add(item);
            }
            EndUpdate();
        }

        protected override void OnSelectedIndexChanged(EventArgs e)
        {
            base.OnSelectedIndexChanged(e);
            FocussedItemIndexChanged?.Invoke(this, e);
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            if (e.Index < 0 || e.Index >= Count) return;
            //
            AutocompleteItem item = (AutocompleteItem)base.Items[e.Index];
            Color backColor = item.BackColor;
            if (backColor == Color.Transparent)
                backColor = e.Index == SelectedIndex ? SelectedColor : e.Index == _hoveredIndex ? HoveredColor : BackColor;
            Color foreColor = item.ForeColor;
            if (foreColor == Color.Transparent) foreColor = e.Index == SelectedIndex ? Color.White : ForeColor;
            //
            using (SolidBrush brush = new SolidBrush(backColor)) e.Graphics.FillRectangle(brush, e.Bounds);
            TextRenderer.DrawText(e.Graphics, item.Text, Font, e.Bounds, foreColor,
                                  TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int index = IndexFromPoint(e.Location);
            if (index == _hoveredIndex) return;
            //
            _hoveredIndex = index;
            Invalidate();
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            _menu.OnSelecting();
        }
    }

    public class AutocompleteItem
    {
        public string Text { get; set; }
        public AutocompleteMenu Parent { get; internal set; }
        public virtual Color BackColor { get; set; } = Color.Transparent;
        public virtual Color ForeColor { get; set; } = Color.Transparent;

        public AutocompleteItem(string text)
        {
            Text = text;
        }

        public override string ToString()
        {
            return Text;
        }
    }
}
