// Stand-in for Eto.Forms' StackLayout and DynamicLayout: they place Windows Forms controls as Eto does.
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Eto.Drawing;
using sd = System.Drawing;

namespace Eto.Forms
{
    public class StackLayoutItem
    {
        public StackLayoutItem(Control control, bool expand = false) { Control = control; Expand = expand; }
        public StackLayoutItem(Control control, HorizontalAlignment alignment, bool expand = false) : this(control, expand)
        {
            HorizontalAlignment = alignment;
        }

        public Control Control { get; }
        public bool Expand { get; }
        public HorizontalAlignment? HorizontalAlignment { get; }

        public static implicit operator StackLayoutItem(Control control) => new StackLayoutItem(control);
    }

    /// <summary>Places its items one after another, the expanding ones sharing the space left.</summary>
    public class StackLayout : Control
    {
        Padding _padding;
        int _spacing;

        public StackLayout() : base(new LayoutHost())
        {
            ((LayoutHost)Native).Arrange = Arrange;
            Items = new ItemCollection(this);
        }

        public Orientation Orientation { get; set; } = Orientation.Vertical;
        public HorizontalAlignment HorizontalContentAlignment { get; set; } = HorizontalAlignment.Left;
        public VerticalAlignment VerticalContentAlignment { get; set; } = VerticalAlignment.Top;
        public int Spacing { set { _spacing = value; Relayout(); } }
        public Padding Padding { set { _padding = value; Relayout(); } }
        public Collection<StackLayoutItem> Items { get; }

        bool Vertical => Orientation == Orientation.Vertical;

        StackLayoutItem[] Shown => Items.Where(i => i.Control == null || i.Control.Visible).ToArray();

        // Sizes are worked in (along, across) pairs: along the stack, and across it.
        sd.Size Natural(StackLayoutItem item, int across)
        {
            if (item.Control == null) return sd.Size.Empty;
            var size = item.Control.Measure(Vertical ? across : 0);
            return Vertical ? new sd.Size(size.Height, size.Width) : size;
        }

        internal override sd.Size Preferred(int availableWidth)
        {
            var shown = Shown;
            int across = Vertical && availableWidth > 0 ? Math.Max(1, availableWidth - _padding.Horizontal) : 0;
            var sizes = shown.Select(i => Natural(i, across)).ToArray();
            int along = sizes.Sum(s => s.Width) + _spacing * Math.Max(0, shown.Length - 1);
            int wide = sizes.Length == 0 ? 0 : sizes.Max(s => s.Height);
            return Vertical
                ? new sd.Size(wide + _padding.Horizontal, along + _padding.Vertical)
                : new sd.Size(along + _padding.Horizontal, wide + _padding.Vertical);
        }

        void Arrange(sd.Rectangle client)
        {
            var shown = Shown;
            int x0 = client.X + _padding.Left, y0 = client.Y + _padding.Top;
            int width = Math.Max(0, client.Width - _padding.Horizontal), height = Math.Max(0, client.Height - _padding.Vertical);
            int alongRoom = Vertical ? height : width, acrossRoom = Vertical ? width : height;
            var sizes = shown.Select(i => Natural(i, acrossRoom)).ToArray();
            int expanding = shown.Count(i => i.Expand);
            int fixedAlong = Enumerable.Range(0, shown.Length).Where(n => !shown[n].Expand).Sum(n => sizes[n].Width)
                             + _spacing * Math.Max(0, shown.Length - 1);
            int share = expanding == 0 ? 0 : Math.Max(0, alongRoom - fixedAlong) / expanding;
            int pos = 0;
            for (int n = 0; n < shown.Length; n++)
            {
                var item = shown[n];
                int along = item.Expand ? share : sizes[n].Width;
                int across = Math.Min(sizes[n].Height, acrossRoom), offset = 0;
                var align = Vertical ? (int)(item.HorizontalAlignment ?? HorizontalContentAlignment) : (int)VerticalContentAlignment;
                // Both alignment enums run start, centre, end, stretch.
                if (align == 3) across = acrossRoom;
                else if (align == 1) offset = (acrossRoom - across) / 2;
                else if (align == 2) offset = acrossRoom - across;
                if (item.Control != null)
                {
                    if (Vertical) item.Control.Native.SetBounds(x0 + offset, y0 + pos, across, along);
                    else item.Control.Native.SetBounds(x0 + pos, y0 + offset, along, across);
                }
                pos += along + _spacing;
            }
        }

        /// <summary>
        /// Only adding and clearing items update the Windows Forms children. Removing or replacing
        /// an item by index leaves the old control on the host, unlike Eto's StackLayout, which
        /// takes it out.
        /// </summary>
        sealed class ItemCollection : Collection<StackLayoutItem>
        {
            readonly StackLayout _owner;
            internal ItemCollection(StackLayout owner) { _owner = owner; }

            protected override void InsertItem(int index, StackLayoutItem item)
            {
                base.InsertItem(index, item);
                if (item.Control != null) _owner.Native.Controls.Add(item.Control.Native);
                _owner.Relayout();
            }

            protected override void ClearItems()
            {
                foreach (var item in this.Where(i => i.Control != null)) _owner.Native.Controls.Remove(item.Control.Native);
                base.ClearItems();
                _owner.Relayout();
            }
        }
    }

    /// <summary>
    /// Rows of controls: Add puts one control on a row of its own, AddRow several side by side.
    /// A null control is a space that stretches, a null row stretches down, and a row without one
    /// stretches its last control.
    /// </summary>
    public class DynamicLayout : Control
    {
        readonly StackLayout _rows;
        Size _spacing;

        public DynamicLayout() : this(new StackLayout { HorizontalContentAlignment = HorizontalAlignment.Stretch }) { }
        DynamicLayout(StackLayout rows) : base(rows.Native) { _rows = rows; }

        public Padding Padding { set => _rows.Padding = value; }
        public Size Spacing { set { _spacing = value; _rows.Spacing = value.Height; } }

        internal override sd.Size Preferred(int availableWidth) => _rows.Preferred(availableWidth);

        public void Add(Control control) => _rows.Items.Add(control);

        /// <summary>
        /// Each row here is a separate horizontal stack, so controls in successive rows do not line
        /// up in columns. Eto builds the rows of a vertical section into one table whose columns
        /// the rows share.
        /// </summary>
        public void AddRow(params Control[] controls)
        {
            if (controls == null) { _rows.Items.Add(new StackLayoutItem(null, true)); return; }
            var row = new StackLayout { Orientation = Orientation.Horizontal, Spacing = _spacing.Width,
                                        VerticalContentAlignment = VerticalAlignment.Stretch };
            bool spacer = controls.Contains(null);
            for (int i = 0; i < controls.Length; i++)
                row.Items.Add(new StackLayoutItem(controls[i], controls[i] == null || (!spacer && i == controls.Length - 1)));
            _rows.Items.Add(row);
        }
    }
}
