// Stand-in for Eto.Forms' controls (the part SelroRo calls), each handing on to a Windows Forms control.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Eto.Drawing;
using sd = System.Drawing;
using swf = System.Windows.Forms;

namespace Eto.Forms
{
    public class Control
    {
        static readonly swf.ToolTip Tips = new swf.ToolTip();
        internal readonly swf.Control Native;
        internal int ExplicitWidth = -1, ExplicitHeight = -1;
        bool _visible = true;

        internal Control(swf.Control native)
        {
            Native = native;
            native.Tag = this;
            native.MouseDown += (s, e) => Bubble(e, c => c.MouseDown);
            native.MouseMove += (s, e) => Bubble(e, c => c.MouseMove);
            native.MouseUp += (s, e) => Bubble(e, c => c.MouseUp);
            // Every key other than Escape reaches KeyDown as Keys.None here, whereas Eto reports
            // the key that was pressed.
            native.KeyDown += (s, e) => KeyDown?.Invoke(this, new KeyEventArgs(e.KeyCode == swf.Keys.Escape ? Keys.Escape : Keys.None));
            if (native is swf.Form form) form.Deactivate += (s, e) => LostFocus?.Invoke(this, EventArgs.Empty);
            else native.LostFocus += (s, e) => LostFocus?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>The Windows Forms control behind this one.</summary>
        public object ControlObject => Native;

        public event EventHandler<MouseEventArgs> MouseDown, MouseMove, MouseUp;
        public event EventHandler<KeyEventArgs> KeyDown;
        public event EventHandler<EventArgs> LostFocus;

        public int Width
        {
            get => Native.Width;
            set { ExplicitWidth = value; Native.Width = value; Relayout(); }
        }

        public int Height
        {
            get => Native.Height;
            set { ExplicitHeight = value; Native.Height = value; Relayout(); }
        }

        public Size Size
        {
            get => new Size(Native.Width, Native.Height);
            set { Width = value.Width; Height = value.Height; }
        }

        public bool Visible
        {
            get => _visible;
            set { _visible = value; Native.Visible = value; Relayout(); }
        }

        public bool Enabled { get => Native.Enabled; set => Native.Enabled = value; }
        public Color BackgroundColor { set => Native.BackColor = value.ToSD(); }
        public string ToolTip { set => Tips.SetToolTip(Native, value); }
        public void Invalidate() => Native.Invalidate();

        /// <summary>
        /// A mouse event reaches the control under the mouse, then each control that holds it up to
        /// its window, as Eto's mouse events bubble on Rhino's platform.
        /// </summary>
        void Bubble(swf.MouseEventArgs e, Func<Control, EventHandler<MouseEventArgs>> handler)
        {
            var point = e.Location;
            for (var native = Native; native != null; native = native.Parent)
            {
                if (native.Tag is Control control) handler(control)?.Invoke(control, new MouseEventArgs(e.Button, point));
                if (native is swf.Form) break;
                point.Offset(native.Left, native.Top);
            }
        }

        /// <summary>
        /// Lays out again each layout that holds this control, from its window down, so that a change of
        /// natural size is measured afresh at every level, as Eto does when a control is shown, hidden or
        /// changed.
        /// </summary>
        internal void Relayout()
        {
            var holders = new Stack<swf.Control>();
            for (var native = Native; native != null; native = native.Parent)
                holders.Push(native);
            while (holders.Count > 0) holders.Pop().PerformLayout();
        }

        /// <summary>The natural size at the given width (0: unconstrained).</summary>
        internal virtual sd.Size Preferred(int availableWidth) => Native.GetPreferredSize(new sd.Size(availableWidth, 0));

        /// <summary>The natural size with the width and height that the code set taking precedence.</summary>
        internal sd.Size Measure(int availableWidth)
        {
            var size = Preferred(ExplicitWidth >= 0 ? ExplicitWidth : availableWidth);
            return new sd.Size(ExplicitWidth >= 0 ? ExplicitWidth : size.Width, ExplicitHeight >= 0 ? ExplicitHeight : size.Height);
        }

        internal static swf.IWin32Window OwnerOf(Control control)
            => control?.Native as swf.Form ?? control?.Native.FindForm();
    }

    /// <summary>A Windows Forms panel whose children are placed by the Eto layout that owns it.</summary>
    sealed class LayoutHost : swf.Panel
    {
        internal Action<sd.Rectangle> Arrange;
        protected override void OnLayout(swf.LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            Arrange?.Invoke(ClientRectangle);
        }
    }

    public class TextControl : Control
    {
        internal TextControl(swf.Control native) : base(native) { }
        public string Text { get => Native.Text; set { Native.Text = value; Relayout(); } }
        public Color TextColor { set => Native.ForeColor = value.ToSD(); }
        public Font Font { set { Native.Font = value.Native; Relayout(); } }
    }

    public class Label : TextControl
    {
        public Label() : base(new swf.Label { AutoSize = false }) { }
        public WrapMode Wrap { get; set; } = WrapMode.Word;
        public VerticalAlignment VerticalAlignment
        {
            // Only Center changes the placement here: Top and Bottom both put the text at the top,
            // and the text is always set left-aligned. In Eto, Bottom puts the text at the bottom,
            // and the horizontal alignment is set on its own.
            set => ((swf.Label)Native).TextAlign = value == VerticalAlignment.Center ? sd.ContentAlignment.MiddleLeft : sd.ContentAlignment.TopLeft;
        }

        internal override sd.Size Preferred(int availableWidth)
        {
            // Character wrapping is measured as word wrapping here. The Windows Forms label draws
            // its text wrapped at words whatever Wrap says, so Wrap changes only the measured
            // size. Eto instead wraps at characters for Character and keeps one line for None.
            var wrap = Wrap != WrapMode.None && availableWidth > 0;
            var size = swf.TextRenderer.MeasureText(Native.Text, Native.Font,
                wrap ? new sd.Size(availableWidth, int.MaxValue) : sd.Size.Empty,
                wrap ? swf.TextFormatFlags.WordBreak : swf.TextFormatFlags.SingleLine);
            return new sd.Size(size.Width + 4, size.Height + 2);
        }
    }

    public class Button : TextControl
    {
        public Button() : base(new swf.Button { FlatStyle = swf.FlatStyle.Flat })
        {
            Native.Click += (s, e) => Click?.Invoke(this, e);
        }
        public event EventHandler<EventArgs> Click;

        internal override sd.Size Preferred(int availableWidth)
        {
            var text = swf.TextRenderer.MeasureText(Native.Text, Native.Font);
            return new sd.Size(text.Width + 16, text.Height + 8);
        }
    }

    public class TextBox : TextControl
    {
        public TextBox() : base(new swf.TextBox { BorderStyle = swf.BorderStyle.FixedSingle }) { }
        internal override sd.Size Preferred(int availableWidth) => new sd.Size(100, Native.PreferredSize.Height);
    }

    public class TextArea : TextControl
    {
        public TextArea() : base(new swf.TextBox { Multiline = true, ScrollBars = swf.ScrollBars.Vertical, BorderStyle = swf.BorderStyle.FixedSingle }) { }
        public bool Wrap { set => ((swf.TextBox)Native).WordWrap = value; }
        internal override sd.Size Preferred(int availableWidth) => new sd.Size(100, 60);
    }

    public class CheckBox : Control
    {
        swf.CheckBox Box => (swf.CheckBox)Native;
        public CheckBox() : base(new swf.CheckBox { AutoSize = true })
        {
            Box.CheckStateChanged += (s, e) => CheckedChanged?.Invoke(this, e);
        }
        public bool ThreeState { set => Box.ThreeState = value; }
        public bool? Checked
        {
            get => Box.CheckState == swf.CheckState.Indeterminate ? (bool?)null : Box.Checked;
            set => Box.CheckState = value == null ? swf.CheckState.Indeterminate : value.Value ? swf.CheckState.Checked : swf.CheckState.Unchecked;
        }
        public event EventHandler<EventArgs> CheckedChanged;
    }

    public class ListItem
    {
        public string Text { get; set; }
    }

    public class ListItemCollection
    {
        readonly swf.ComboBox.ObjectCollection _items;
        internal ListItemCollection(swf.ComboBox.ObjectCollection items) { _items = items; }
        public int Count => _items.Count;
        /// <summary>
        /// A new ListItem is built on every read, so setting its Text leaves the drop-down as it
        /// was, whereas Eto hands back the item that the collection stores.
        /// </summary>
        public ListItem this[int index] => new ListItem { Text = (string)_items[index] };
        public void Add(string text) => _items.Add(text);
        public void Clear() => _items.Clear();
    }

    public class DropDown : TextControl
    {
        swf.ComboBox Combo => (swf.ComboBox)Native;
        public DropDown() : base(new swf.ComboBox { DropDownStyle = swf.ComboBoxStyle.DropDownList, FlatStyle = swf.FlatStyle.Flat })
        {
            Items = new ListItemCollection(Combo.Items);
            Combo.SelectedIndexChanged += (s, e) => SelectedIndexChanged?.Invoke(this, e);
        }
        public ListItemCollection Items { get; }
        public int SelectedIndex { get => Combo.SelectedIndex; set => Combo.SelectedIndex = value; }
        public event EventHandler<EventArgs> SelectedIndexChanged;
    }

    public class ProgressBar : Control
    {
        swf.ProgressBar Bar => (swf.ProgressBar)Native;
        public ProgressBar() : base(new swf.ProgressBar()) { }
        public int MinValue { set => Bar.Minimum = value; }
        public int MaxValue { set => Bar.Maximum = value; }
        public int Value { get => Bar.Value; set => Bar.Value = value; }
    }

    public class ImageView : Control
    {
        public ImageView() : base(new swf.PictureBox { SizeMode = swf.PictureBoxSizeMode.Zoom }) { }
        /// <summary>
        /// Assigning null throws here, because value.Native is read, whereas Eto accepts null and
        /// shows no image.
        /// </summary>
        public Image Image { set => ((swf.PictureBox)Native).Image = value.Native; }
    }

    /// <summary>A control that the code paints itself through the Paint event.</summary>
    public class Drawable : Control
    {
        sealed class Canvas : swf.Control
        {
            public Canvas() { DoubleBuffered = true; ResizeRedraw = true; }
        }

        public Drawable() : base(new Canvas())
        {
            Native.Paint += (s, e) => Paint?.Invoke(this, new PaintEventArgs(new Graphics(e.Graphics)));
        }
        public event EventHandler<PaintEventArgs> Paint;
    }

    public class Panel : Control
    {
        internal Control _content;
        Padding _padding;

        public Panel() : this(new LayoutHost()) { }
        internal Panel(LayoutHost host) : base(host) { host.Arrange = Arrange; }

        public Padding Padding { set { _padding = value; Relayout(); } }

        public Control Content
        {
            set
            {
                if (_content != null) Native.Controls.Remove(_content.Native);
                _content = value;
                if (value != null) Native.Controls.Add(value.Native);
                Relayout();
            }
        }

        internal override sd.Size Preferred(int availableWidth)
        {
            if (_content == null || !_content.Visible) return sd.Size.Empty;
            var size = _content.Measure(availableWidth > 0 ? Math.Max(1, availableWidth - _padding.Horizontal) : 0);
            return new sd.Size(size.Width + _padding.Horizontal, size.Height + _padding.Vertical);
        }

        internal virtual void Arrange(sd.Rectangle client)
        {
            _content?.Native.SetBounds(client.X + _padding.Left, client.Y + _padding.Top,
                Math.Max(0, client.Width - _padding.Horizontal), Math.Max(0, client.Height - _padding.Vertical));
        }
    }

    /// <summary>A panel whose content keeps the panel's width and scrolls when it is taller.</summary>
    public class Scrollable : Panel
    {
        public Scrollable() : base(new LayoutHost { AutoScroll = true }) { }

        public BorderType Border
        {
            set => ((LayoutHost)Native).BorderStyle = value == BorderType.None ? swf.BorderStyle.None : swf.BorderStyle.FixedSingle;
        }

        internal override void Arrange(sd.Rectangle client)
        {
            if (_content == null) return;
            // Room is left for the vertical scroll bar before it shows, so that no horizontal one is needed.
            int width = client.Width;
            if (!((LayoutHost)Native).VerticalScroll.Visible && _content.Measure(width).Height > client.Height)
                width -= swf.SystemInformation.VerticalScrollBarWidth;
            int height = Math.Max(client.Height, _content.Measure(width).Height);
            var scroll = ((LayoutHost)Native).AutoScrollPosition;
            _content.Native.SetBounds(scroll.X, scroll.Y, width, height);
        }
    }

    public class TabPage : Control
    {
        public TabPage() : base(new swf.TabPage()) { }
        public string Text { set => Native.Text = value; }
        public Control Content
        {
            // A second assignment adds the new control beside the earlier one instead of replacing
            // it, and null throws. Eto's TabPage.Content replaces the old content with the new.
            set { value.Native.Dock = swf.DockStyle.Fill; Native.Controls.Add(value.Native); }
        }
    }

    public class TabControl : Control
    {
        public TabControl() : base(new swf.TabControl()) { Pages = new PageCollection(this); }
        public Collection<TabPage> Pages { get; }

        /// <summary>
        /// Only insertion reaches the Windows Forms tabs. Removing, replacing or clearing pages
        /// changes this list alone, and the tabs stay on screen, unlike Eto, where these changes
        /// update the tab control.
        /// </summary>
        sealed class PageCollection : Collection<TabPage>
        {
            readonly TabControl _owner;
            internal PageCollection(TabControl owner) { _owner = owner; }
            protected override void InsertItem(int index, TabPage item)
            {
                base.InsertItem(index, item);
                ((swf.TabControl)_owner.Native).TabPages.Insert(index, (swf.TabPage)item.Native);
            }
        }
    }
}
