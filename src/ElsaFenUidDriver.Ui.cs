using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
namespace GarnoVex
{
    // ---- modern controls ----
    class Toggle : Painted
    {
        bool on;
        public event EventHandler CheckedChanged;
        public Toggle(string text)
        {
            Text = text; Cursor = Cursors.Hand; Margin = new Padding(0, 4, 0, 4);
            Size = new Size(TextRenderer.MeasureText(text, Theme.Base).Width + Theme.S(52),
                Math.Max(Theme.S(28), Theme.Base.Height + 6));
            Click += delegate { Checked = !Checked; };
        }
        public bool Checked
        {
            get { return on; }
            set
            {
                // Clicks and code both go through this setter, and CheckedChanged fires only when
                // the value actually flips.
                if (on != value) { on = value; Invalidate(); if (CheckedChanged != null) CheckedChanged(this, EventArgs.Empty); }
            }
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Smooth(g);
            float k = Theme.K;
            float tw = 36 * k, th = 20 * k, y = (Height - th) / 2;
            using (GraphicsPath p = Theme.Round(new RectangleF(1, y, tw, th), th / 2))
            using (SolidBrush br = new SolidBrush(on ? Theme.Red : (hover ? Color.FromArgb(185, 185, 192) : Color.FromArgb(200, 200, 207))))
                g.FillPath(br, p);
            using (SolidBrush w = new SolidBrush(Color.White))
                g.FillEllipse(w, on ? 1 + (tw - th) + 2 * k : 1 + 2 * k, y + 2 * k, th - 4 * k, th - 4 * k);
            int x = Theme.S(46);
            TextRenderer.DrawText(g, Text, Theme.Base, new Rectangle(x, 0, Width - x, Height),
                Theme.Text, TextFormatFlags.VerticalCenter);
        }
    }
    class Segmented : Painted
    {
        string[] items; int sel;
        int segW;
        public event Action Changed;
        public Segmented(string[] items, int segW)
        {
            this.items = items; this.segW = segW;
            Cursor = Cursors.Hand; Margin = new Padding(0, 4, 8, 4);
            // Two extra pixels leave room for the one-pixel border on each side, so segment i
            // spans x = 1 + i*segW.
            Size = new Size(segW * items.Length + 2, Theme.S(32));
            MouseClick += delegate(object s, MouseEventArgs e)
            { Index = Math.Min(items.Length - 1, Math.Max(0, (e.X - 1) / segW)); };
        }
        public int Index
        {
            get { return sel; }
            // Changed fires only on a real change, and setting the current index does nothing.
            set { if (sel != value) { sel = value; Invalidate(); if (Changed != null) Changed(); } }
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Smooth(g);
            // Half-pixel offsets keep the one-pixel outline sharp under smoothing.
            RectangleF outer = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            using (GraphicsPath p = Theme.Round(outer, 7))
            {
                g.FillPath(Brushes.White, p);
                using (Pen pen = new Pen(Theme.BorderStrong)) g.DrawPath(pen, p);
            }
            RectangleF sr = new RectangleF(1 + sel * segW + 2, 3, segW - 4, Height - 7);
            using (GraphicsPath p = Theme.Round(sr, 5))
            using (SolidBrush b = new SolidBrush(Theme.Red)) g.FillPath(b, p);
            for (int i = 0; i < items.Length; i++)
                TextRenderer.DrawText(g, items[i], i == sel ? Theme.Bold : Theme.Base,
                    new Rectangle(1 + i * segW, 0, segW, Height),
                    i == sel ? Color.White : Theme.Text,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
    // A TextBox seated in a white border that turns red on focus.
    class Field : Panel
    {
        public readonly TextBox Box;
        bool focus;
        public Field(TextBox inner, string text, int width, Font font)
        {
            Box = inner ?? new TextBox();
            Box.BorderStyle = BorderStyle.None; Box.Font = font; Box.Text = text; Box.BackColor = Color.White;
            BackColor = Color.White; Padding = new Padding(9, 7, 9, 5);
            // The height is the font height plus 12 of vertical padding, plus a little slack for
            // the TextBox.
            Margin = new Padding(0, 3, 8, 3); Size = new Size(width, font.Height + 15);
            Box.Dock = DockStyle.Fill; Controls.Add(Box);
            SetStyle(ControlStyles.ResizeRedraw, true);
            Box.GotFocus += delegate { focus = true; Invalidate(); };
            Box.LostFocus += delegate { focus = false; Invalidate(); };
            Click += delegate { Box.Focus(); };
        }
        public string Value { get { return Box.Text; } set { Box.Text = value; } }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            int w = focus ? 2 : 1;
            using (Pen p = new Pen(focus ? Theme.Red : Theme.BorderStrong, w))
                e.Graphics.DrawRectangle(p, w / 2, w / 2, Width - w, Height - w);
        }
    }
    // ---- surfaces ----
    class Card : FlowLayoutPanel
    {
        public Card(string title)
        {
            FlowDirection = FlowDirection.TopDown; WrapContents = false; AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink; BackColor = Color.White;
            Padding = new Padding(20, 16, 20, 18); Margin = new Padding(0, 0, 16, 16);
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
            // A null title adds no heading label.
            if (title != null) { Label t = UiKit.Text(title, Theme.Text, Theme.CardTitle, 0); t.Margin = new Padding(0, 0, 0, 12); Controls.Add(t); }
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (Pen p = new Pen(Theme.Border)) e.Graphics.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
        }
    }
    class NavItem : Painted
    {
        public bool Selected;
        public NavItem(string text) { Text = text; Height = 46; Dock = DockStyle.Top; Cursor = Cursors.Hand; BackColor = Color.White; }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Selected ? Theme.Light : (hover ? Color.FromArgb(248, 248, 250) : Color.White));
            // The selection bar is 4 pixels wide and inset 8 pixels from the top and bottom.
            if (Selected) using (SolidBrush b = new SolidBrush(Theme.Red)) g.FillRectangle(b, 0, 8, 4, Height - 16);
            TextRenderer.DrawText(g, Text, Selected ? Theme.Bold : Theme.Base, new Rectangle(24, 0, Width - 28, Height),
                Selected ? Theme.Text : Theme.Gray, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        }
    }

    // ---- shared code ----
    static class UiKit
    {
        public static FlowLayoutPanel Row(params Control[] cs)
        {
            FlowLayoutPanel r = new FlowLayoutPanel();
            r.FlowDirection = FlowDirection.LeftToRight; r.WrapContents = false; r.AutoSize = true;
            r.AutoSizeMode = AutoSizeMode.GrowAndShrink; r.Margin = new Padding(0, 1, 0, 1);
            r.BackColor = Color.Transparent;
            r.Controls.AddRange(cs);
            return r;
        }
        // Horizontal flow that wraps once it reaches maxW.
        public static FlowLayoutPanel Wrap(int maxW, params Control[] cs)
        {
            FlowLayoutPanel r = Row(cs);
            r.WrapContents = true;
            // A height of 0 leaves the height unbounded, so only the width limits the row.
            r.MaximumSize = new Size(maxW, 0);
            return r;
        }
        public static Label Text(string t, Color c, Font f, int maxW)
        {
            Label l = new Label();
            l.Text = t; l.ForeColor = c; l.Font = f; l.AutoSize = true;
            l.Margin = new Padding(0, 6, 8, 4); l.BackColor = Color.Transparent;
            // With a positive maxW the label wraps at that width. With 0 it grows on one line.
            if (maxW > 0) l.MaximumSize = new Size(maxW, 0);
            return l;
        }
        // Fixed-column grid, every column and row sized from its content.
        public static TableLayoutPanel Grid(int cols, List<Control> cs)
        {
            TableLayoutPanel t = new TableLayoutPanel();
            t.ColumnCount = cols; t.AutoSize = true; t.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            t.BackColor = Color.Transparent; t.Margin = Padding.Empty; t.Padding = Padding.Empty;
            for (int i = 0; i < cols; i++) t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            // Ceiling division: 7 controls in 3 columns need 3 rows. An empty list gives 0 rows.
            t.RowCount = (cs.Count + cols - 1) / cols;
            for (int i = 0; i < t.RowCount; i++) t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // Controls fill row by row, so index 4 in 3 columns lands at column 1, row 1.
            for (int i = 0; i < cs.Count; i++) t.Controls.Add(cs[i], i % cols, i / cols);
            return t;
        }
        /// <summary>
        /// The panel is square, so it spaces equally in a vertical or a horizontal flow.
        /// </summary>
        public static Control Gap(int h) { return new Panel { Size = new Size(h, h), Margin = Padding.Empty }; }
    }

    static class Sample
    {
        public const string UidText = "04 A1 B2 C3 D4 E5 F6";
        /// <summary>
        /// Array.Copy throws when start + n runs past the end of b.
        /// </summary>
        public static byte[] Take(byte[] b, int start, int n)
        {
            byte[] o = new byte[n]; Array.Copy(b, start, o, 0, n); return o;
        }
        /// <summary>
        /// The array is cloned so that reversing never alters the caller's array, such as the
        /// shared Uid.
        /// </summary>
        public static byte[] Rev(byte[] b) { byte[] o = (byte[])b.Clone(); Array.Reverse(o); return o; }
        public static string H(byte[] b) { return Hex.Of(b).Replace(" ", ""); }
        /// <summary>
        /// PadLeft only widens; a number longer than digits is kept whole.
        /// </summary>
        public static string D(byte[] b, int digits) { return Conv.FromBytes(b).ToString().PadLeft(digits, '0'); }
        // The per-reader wrapping marks applied on top of a built sample.
        public static string WithOptions(string s, bool semiBefore, bool semiMiddle, bool qEnd, bool commaMiddle, bool enter)
        {
            if (s == null) return null;
            // The middle mark goes in first, so it splits the bare sample rather than one that
            // already has a prefix. Odd lengths split before the centre, so 7 characters become 3
            // + mark + 4. When both flags are set, the comma wins.
            if (commaMiddle || semiMiddle) s = s.Substring(0, s.Length / 2) + (commaMiddle ? "," : ";") + s.Substring(s.Length / 2);
            if (semiBefore) s = ";" + s;
            if (qEnd) s = s + "?";
            if (enter) s = s + " \u23ce";
            return s;
        }
        // The sample UID, 7 bytes.
        public static readonly byte[] Uid = new byte[] { 0x04, 0xA1, 0xB2, 0xC3, 0xD4, 0xE5, 0xF6 };
    }

    // One output format as offered to a reader.
    class WlFormat
    {
        public byte Code;
        public string Name;
        public string Info;
        public Func<string> Example;
        public WlFormat(byte c, string n, string i, Func<string> ex)
        {
            Code = c; Name = n; Info = i; Example = ex;
        }
    }
}
