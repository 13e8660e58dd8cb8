using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text;
using System.Windows.Forms;
namespace GarnoVex
{
    // ---- theme ----
    static class Theme
    {
        // Screen DPI over 96: 1 at 100 %, 1.5 at 150 %.
        public static readonly float K = Dpi();
        public static int S(int px) { return (int)Math.Round(px * K); }

        // Fonts are in points, so they follow the DPI by themselves. A missing family (under Mono)
        // falls back to the generic one, so the monospaced fonts stay monospaced.
        public static readonly string Family = Pick("Segoe UI", FontFamily.GenericSansSerif);
        static readonly string MonoFamily = Pick("Consolas", FontFamily.GenericMonospace);
        public static readonly Font Base = new Font(Family, 9.75f);
        public static readonly Font Bold = new Font(Family, 9.75f, FontStyle.Bold);
        public static readonly Font Small = new Font(Family, 8.25f);
        public static readonly Font Sub = new Font(Family, 10.5f);
        public static readonly Font H1 = new Font(Family, 17f, FontStyle.Bold);
        public static readonly Font CardTitle = new Font(Family, 11.25f, FontStyle.Bold);
        public static readonly Font Mono = new Font(MonoFamily, 10.5f);
        public static readonly Font MonoSmall = new Font(MonoFamily, 9f);
        public static readonly Font MonoBig = new Font(MonoFamily, 14f);

        // A red brand on white and light-gray surfaces, under a dark header.
        public static readonly Color Text = Color.FromArgb(32, 33, 38);
        public static readonly Color Gray = Color.FromArgb(108, 110, 118);
        public static readonly Color Red = Color.FromArgb(200, 16, 46);
        public static readonly Color RedDark = Color.FromArgb(150, 10, 32);
        public static readonly Color Light = Color.FromArgb(243, 244, 246);
        public static readonly Color Dark = Color.FromArgb(30, 32, 38);
        public static readonly Color Border = Color.FromArgb(224, 225, 230);
        public static readonly Color BorderStrong = Color.FromArgb(196, 198, 205);

        // A rectangle with round corners; the radius is capped at half the shorter side.
        public static GraphicsPath Round(RectangleF r, float radius)
        {
            GraphicsPath p = new GraphicsPath();
            float d = Math.Min(radius * 2, Math.Min(r.Width, r.Height));
            if (d <= 0) { p.AddRectangle(r); return p; }
            p.AddArc(r.X, r.Y, d, d, 180, 90);
            p.AddArc(r.Right - d, r.Y, d, d, 270, 90);
            p.AddArc(r.Right - d, r.Bottom - d, d, d, 0, 90);
            p.AddArc(r.X, r.Bottom - d, d, d, 90, 90);
            p.CloseFigure();
            return p;
        }

        static float Dpi()
        {
            // Without a display (tests without X) the design size is kept.
            try { using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) return g.DpiX / 96f; }
            catch { return 1f; }
        }

        static string Pick(string name, FontFamily alt)
        {
            try { using (new FontFamily(name)) return name; }
            catch (ArgumentException) { return alt.Name; }
        }
    }

    // ---- base of the owner-drawn controls ----
    class Painted : Control
    {
        protected bool hover;
        public Painted()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
            // Clicks don't take the focus from the reading box.
            SetStyle(ControlStyles.Selectable, false);
        }
        // A quick second click counts as a click too, as on a Windows button.
        protected override void OnDoubleClick(EventArgs e) { OnClick(e); base.OnDoubleClick(e); }
        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected void Smooth(Graphics g) { g.SmoothingMode = SmoothingMode.AntiAlias; }
    }

    // A rounded button sized from its text: primary is filled red, the other outlined.
    class Btn : Painted
    {
        readonly bool primary;
        bool dark;
        public Btn(string text, bool primary)
        {
            this.primary = primary;
            Text = text; Cursor = Cursors.Hand; Margin = new Padding(0, 4, 8, 4);
            Size = new Size(TextRenderer.MeasureText(text, Theme.Bold).Width + Theme.S(32),
                Math.Max(Theme.S(34), Theme.Bold.Height + Theme.S(14)));
        }
        // Colours for the dark header.
        public bool OnDark
        {
            get { return dark; }
            set { dark = value; Invalidate(); }
        }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Smooth(g);
            bool on = Enabled, hot = on && hover;
            Color fill, line, ink;
            if (primary) { fill = !on ? Color.FromArgb(228, 160, 170) : (hot ? Theme.RedDark : Theme.Red); line = fill; ink = Color.White; }
            else if (dark) { fill = hot ? Color.FromArgb(68, 70, 80) : Color.FromArgb(48, 50, 58); line = Color.FromArgb(96, 98, 108); ink = on ? Color.White : Theme.Gray; }
            else { fill = hot ? Theme.Light : Color.White; line = on ? Theme.BorderStrong : Theme.Border; ink = on ? Theme.Text : Color.FromArgb(170, 171, 178); }
            using (GraphicsPath p = Theme.Round(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 6 * Theme.K))
            {
                using (SolidBrush b = new SolidBrush(fill)) g.FillPath(b, p);
                using (Pen pen = new Pen(line)) g.DrawPath(pen, p);
            }
            TextRenderer.DrawText(g, Text, Theme.Bold, ClientRectangle, ink,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
        }
    }

    // A small round "i" that shows its text as a tooltip.
    class InfoIcon : Painted
    {
        readonly ToolTip tip = new ToolTip { AutoPopDelay = 30000, InitialDelay = 200, ReshowDelay = 100, ShowAlways = true };
        public InfoIcon(string text)
        {
            Size = new Size(Theme.S(18), Theme.S(18)); Margin = new Padding(2, 7, 8, 0); Cursor = Cursors.Help;
            Text = text;
        }
        // Setting Text changes the tooltip.
        protected override void OnTextChanged(EventArgs e) { tip.SetToolTip(this, Wrap(Text ?? "", 64)); base.OnTextChanged(e); }
        protected override void Dispose(bool disposing) { if (disposing) tip.Dispose(); base.Dispose(disposing); }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Smooth(g);
            Color c = hover ? Theme.Red : Theme.Gray;
            using (SolidBrush b = new SolidBrush(Color.White)) g.FillEllipse(b, 0.5f, 0.5f, Width - 2f, Height - 2f);
            using (Pen p = new Pen(c, Theme.K)) g.DrawEllipse(p, 0.5f, 0.5f, Width - 2f, Height - 2f);
            TextRenderer.DrawText(g, "i", Theme.Bold, new Rectangle(0, 0, Width - 1, Height - 1), c,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
        // A tooltip doesn't wrap by itself: long lines are broken at spaces.
        static string Wrap(string s, int max)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string line in s.Split('\n'))
            {
                int n = 0;
                foreach (string w in line.Split(' '))
                {
                    if (n > 0 && n + 1 + w.Length > max) { sb.Append('\n'); n = 0; }
                    else if (n > 0) { sb.Append(' '); n++; }
                    sb.Append(w); n += w.Length;
                }
                sb.Append('\n');
            }
            return sb.ToString().TrimEnd('\n');
        }
    }

    // ---- selectable tiles ----
    // A format choice: radio dot, title and sub text, with an optional "i" in the top-right
    // corner. The accent tile (KR610D) has a red bar and a red title.
    class Tile : Painted
    {
        string title, sub;
        bool accent, on;
        Font subFont = Theme.MonoSmall;
        InfoIcon info;
        public Tile(string title, string sub, string tip, int width, bool accent)
        {
            this.title = title; this.sub = sub; this.accent = accent;
            Cursor = Cursors.Hand; Margin = new Padding(0, 0, Theme.S(10), Theme.S(10));
            BackColor = Color.White; Width = width;
            SetTip(tip);
        }
        // Set by the TileGroup.
        public bool Checked
        {
            get { return on; }
            set { if (on != value) { on = value; BackColor = on ? Color.FromArgb(253, 240, 242) : Color.White; Invalidate(); } }
        }
        public Font SubFont
        {
            get { return subFont; }
            set { subFont = value; Fit(); Invalidate(); }
        }
        public void SetSub(string s) { sub = s; Fit(); Invalidate(); }
        // A null tip removes the "i".
        public void SetTip(string tip)
        {
            if (tip == null && info != null) { Controls.Remove(info); info.Dispose(); info = null; }
            else if (tip != null && info == null)
            {
                info = new InfoIcon(tip);
                info.Location = new Point(Width - info.Width - Theme.S(7), Theme.S(9));
                info.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                info.Click += delegate { OnClick(EventArgs.Empty); };
                Controls.Add(info);
            }
            else if (tip != null) info.Text = tip;
            Fit();
        }
        // Text starts right of the radio dot and the title stops short of the "i"; the title
        // keeps one line, so tiles of a row line up, and the sub text wraps.
        int TextX { get { return Theme.S(34); } }
        int TitleWidth { get { return Width - TextX - (info != null ? Theme.S(30) : Theme.S(12)); } }
        int SubHeight()
        {
            if (sub == null) return 0;
            Size box = new Size(Width - TextX - Theme.S(12), 10000);
            return Theme.S(3) + Math.Max(subFont.Height, TextRenderer.MeasureText(sub, subFont, box, TextFormatFlags.WordBreak).Height);
        }
        void Fit()
        {
            int h = Theme.S(10) + Theme.Bold.Height + SubHeight() + Theme.S(11);
            if (Height != h) Height = h;
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Smooth(g);
            int y = Theme.S(10), d = Theme.S(16), rx = Theme.S(10), th = Theme.Bold.Height;
            if (accent) using (SolidBrush b = new SolidBrush(Theme.Red)) g.FillRectangle(b, 0, 0, Theme.S(4), Height);
            // Radio dot, centred on the title line.
            float dy = y + (th - d) / 2f;
            using (SolidBrush w = new SolidBrush(Color.White)) g.FillEllipse(w, rx, dy, d, d);
            using (Pen p = new Pen(on ? Theme.Red : (hover ? Theme.Gray : Theme.BorderStrong), 1.5f * Theme.K)) g.DrawEllipse(p, rx, dy, d, d);
            if (on) using (SolidBrush r = new SolidBrush(Theme.Red)) g.FillEllipse(r, rx + d / 4f, dy + d / 4f, d / 2f, d / 2f);
            // A title too long for its line shrinks down to 80 %, then ends in an ellipsis.
            Font f = Theme.Bold;
            for (float pt = f.Size - 0.25f; pt >= Theme.Bold.Size * 0.8f && TextRenderer.MeasureText(title, f).Width > TitleWidth; pt -= 0.25f)
            {
                if (f != Theme.Bold) f.Dispose();
                f = new Font(Theme.Family, pt, FontStyle.Bold);
            }
            TextRenderer.DrawText(g, title, f, new Rectangle(TextX, y, TitleWidth, th), accent ? Theme.RedDark : Theme.Text,
                TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
            if (f != Theme.Bold) f.Dispose();
            if (sub != null)
                TextRenderer.DrawText(g, sub, subFont, new Rectangle(TextX, y + th + Theme.S(3), Width - TextX - Theme.S(12), Height),
                    Theme.Gray, TextFormatFlags.WordBreak);
            // A two-pixel red outline marks the selected tile.
            int bw = on ? 2 : 1;
            using (Pen p = new Pen(on ? Theme.Red : (hover ? Theme.BorderStrong : Theme.Border), bw))
                g.DrawRectangle(p, bw / 2, bw / 2, Width - bw, Height - bw);
        }
    }
    // One selected tile at a time among those added.
    class TileGroup
    {
        public readonly List<Tile> Items = new List<Tile>();
        public event Action Changed;
        public Tile Add(Tile t)
        {
            Items.Add(t);
            t.Click += delegate { Select(t); };
            return t;
        }
        // Changed fires only when the selection really moves.
        public void Select(Tile t)
        {
            if (t == null || t.Checked || !Items.Contains(t)) return;
            foreach (Tile x in Items) x.Checked = x == t;
            if (Changed != null) Changed();
        }
        public bool Is(Tile t) { return t != null && t.Checked && Items.Contains(t); }
        // Position of the selected tile in add order, -1 for none.
        public int Index { get { return Items.FindIndex(delegate(Tile x) { return x.Checked; }); } }
    }

    // ---- physical-key boxes ----
    // Takes the key's position, not the character the layout makes of it, so a reader typing as
    // a US keyboard reads the same on any layout (DESIGN.md "Physical keys").
    class ScanBox : TextBox
    {
        public event Action<string> Scanned;
        protected override bool IsInputKey(Keys k) { return (k & Keys.KeyCode) == Keys.Enter || base.IsInputKey(k); }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                if (Scanned != null) Scanned(Text);
                return;
            }
            char c = Physical(e);
            // The character goes at the end and the key's own one is dropped.
            if (c != '\0') { AppendText(c.ToString()); e.SuppressKeyPress = true; return; }
            base.OnKeyDown(e);
        }
        public void Reset() { Clear(); }
        // The US character at the key's position, '\0' for keys without one or with Ctrl or Alt
        // held (shortcuts keep working).
        public static char Physical(KeyEventArgs e)
        {
            if (e.Control || e.Alt) return '\0';
            uint scan = Native.MapVirtualKey((uint)e.KeyCode, 0);
            return KeyMap.Physical((int)scan, e.Shift);
        }
    }
    // Types normally and keeps the physical characters aside; Enter hands both over.
    class TestBox : TextBox
    {
        readonly StringBuilder phys = new StringBuilder();
        public event Action<string, string> Scanned;
        protected override bool IsInputKey(Keys k) { return (k & Keys.KeyCode) == Keys.Enter || base.IsInputKey(k); }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                string p = phys.ToString(), typed = Text;
                if (Scanned != null) Scanned(p, typed);
                Clear();
                return;
            }
            if (e.KeyCode == Keys.Back && phys.Length > 0) phys.Length--;
            char c = ScanBox.Physical(e);
            if (c != '\0') phys.Append(c);
            base.OnKeyDown(e);
        }
        // An emptied box starts a new reading.
        protected override void OnTextChanged(EventArgs e) { if (TextLength == 0) phys.Length = 0; base.OnTextChanged(e); }
    }
}
