/*
 * Three WinForms dialogs share one layout pattern: each constructor places controls top to bottom
 * by advancing a running y offset, then sets ClientSize from the final y. InfoForm lists static
 * details and the executable's SHA-256, and polls the Agent's reader presence once a second. Its
 * two "last" value labels are filled only through SetLast, which another caller supplies.
 * ConfigForm reads the reader's 14-byte parameter block through Agent when first shown and maps it
 * onto format tiles, toggles and segmented choices. Save rebuilds the block from those controls
 * and writes it back. IncompatiblePopup is a warning box that closes itself after a few seconds.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Media;
using System.Windows.Forms;
using Microsoft.Win32;

namespace GarnoVex
{
    /// <summary>Ventana de información: estado del lector, versión y SHA-256 del ejecutable.</summary>
    internal class InfoForm : Form
    {
        /// <summary>
        /// lastHex and lastDec keep the value labels built by MkLast, so SetLast can replace their
        /// text later; state is the reader status line rewritten by RefreshState.
        /// </summary>
        private readonly Label lastHex, lastDec, state;
        private readonly Agent agent;
        /// <summary>
        /// m is the side margin, W the fixed client width and keyW the width of the key column;
        /// keyW is assigned once in the constructor.
        /// </summary>
        private readonly int m = Lay.S(28), keyW, W = Lay.S(600);

        public InfoForm(Agent agent, Settings cfg)
        {
            this.agent = agent;
            Text = L.F("info.title", "ElsaFen UID Reader Driver");
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen; BackColor = Color.White; Font = Theme.Base;
            Icon = AppInfo.AppIcon(true); ShowInTaskbar = true;
            AutoScaleMode = AutoScaleMode.None;

            // Every key shown in a row must be in this list, because keyW is sized to fit the
            // widest of them plus padding; a longer key left out would be clipped.
            string[] keys = { L.T("k.compat"), L.T("k.mode"), L.T("k.reader"), L.T("k.cards"), L.T("k.system"), L.T("k.security"), L.T("k.folder"), "SHA-256", L.T("last.hex"), L.T("last.dec") };
            int kw = 0;
            foreach (string k in keys) kw = Math.Max(kw, Lay.W(k, Theme.Base));
            keyW = kw + Lay.S(16);

            // Lay.Header returns the y below the header, and the separator line is drawn slightly
            // above that point.
            int y = Lay.Header(this, L.F("version", "2.39") + "  ·  © 2026 ElsaFen");
            int fw = W - 2 * m;
            var sep = new Panel { Bounds = new Rectangle(m, y - Lay.S(4), fw, 1), BackColor = Theme.Border };
            Controls.Add(sep);
            y += Lay.S(10);

            y = Row(L.T("k.compat"), "ZKBio CVSecurity", y);
            y = Row(L.T("k.mode"), L.T(cfg.Kr19 ? "mode.kr19" : "mode.native"), y);
            y = Row(L.T("k.reader"), L.T(cfg.Kr19 ? "v.reader" : "v.reader.native"), y);
            y = Row(L.T("k.cards"), L.T("v.cards"), y);
            y = Row(L.T("k.system"), "Windows 10/11 · .NET Framework 4", y);
            y = Row(L.T("k.security"), L.T("v.security"), y);
            y = Row(L.T("k.folder"), AppInfo.InstallDir, y);
            string hash = AppInfo.Sha256(Application.ExecutablePath);
            // A SHA-256 hex digest is 64 characters, so it is split into two lines of 32; any
            // other length, such as an error text, is shown unchanged.
            if (hash.Length == 64) hash = hash.Substring(0, 32) + "\n" + hash.Substring(32);
            y = Row("SHA-256", hash, y, Theme.MonoSmall);

            // The status label sits just under the last row, and y then advances by one text line
            // so the next separator clears it.
            state = new Label { AutoSize = true, Location = new Point(m, y + Lay.S(4)), ForeColor = Theme.Gray };
            Controls.Add(state);
            y += Theme.Base.Height + Lay.S(16);

            var sep2 = new Panel { Bounds = new Rectangle(m, y, fw, 1), BackColor = Theme.Border };
            Controls.Add(sep2);
            y += Lay.S(12);

            lastHex = MkLast(L.T("last.hex"), ref y);
            lastDec = MkLast(L.T("last.dec"), ref y);

            y += Lay.S(14);
            var log = new Btn(L.T("openlog"), false) { Location = new Point(m, y) };
            // The log button opens the log file in Notepad; the path is quoted so spaces in it
            // survive, and any failure to start the process is silently ignored.
            log.Click += delegate
            {
                try { Process.Start("notepad.exe", "\"" + AppInfo.LogFile + "\""); } catch { }
            };
            var close = new Btn(L.T("close"), true);
            // The close button is aligned to the right margin using its own measured width.
            close.Location = new Point(W - close.Width - m, y);
            close.Click += delegate { Close(); };
            Controls.Add(log); Controls.Add(close);
            // The height is taken from the running y, so adding or removing rows resizes the
            // window automatically.
            ClientSize = new Size(W, y + close.Height + Lay.S(22));

            // Reader presence is polled every second while the window is open; RefreshState is
            // also called once immediately so the label is not blank for the first second.
            var timer = new Timer { Interval = 1000 };
            timer.Tick += delegate { RefreshState(); };
            timer.Start();
            RefreshState();
            // Stopping and disposing on close ends the polling when the window goes away.
            FormClosed += delegate { timer.Stop(); timer.Dispose(); };
        }

        private int Row(string k, string v, int y) { return Row(k, v, y, Theme.Base); }

        /// <summary>
        /// Lays out one key/value pair and returns the y for the next row. The value is measured at
        /// the remaining width, so long text wraps and the row grows. For example, a two-line hash
        /// taller than a key line moves y by the hash height plus the gap rather than by one line.
        /// </summary>
        private int Row(string k, string v, int y, Font vf)
        {
            int vw = W - 2 * m - keyW;
            var kl = new Label { Text = k, ForeColor = Theme.Gray, Bounds = new Rectangle(m, y, keyW, Theme.Base.Height + 4) };
            int h = Lay.H(v, vf, vw);
            var vl = new Label { Text = v, Font = vf, ForeColor = Theme.Text, Bounds = new Rectangle(m + keyW, y, vw, h + 2) };
            Controls.Add(kl); Controls.Add(vl);
            return y + Math.Max(Theme.Base.Height + 4, h) + Lay.S(7);
        }

        /// <summary>
        /// Adds a key label and a monospace value label that starts as a dash, advances y by
        /// reference, and returns the value label so SetLast can update it.
        /// </summary>
        private Label MkLast(string k, ref int y)
        {
            var kl = new Label { Text = k, ForeColor = Theme.Gray, Bounds = new Rectangle(m, y, keyW, Theme.Mono.Height + 4) };
            var vl = new Label { Text = "—", Font = Theme.Mono, ForeColor = Theme.RedDark, Bounds = new Rectangle(m + keyW, y, W - 2 * m - keyW, Theme.Mono.Height + 4) };
            Controls.Add(kl); Controls.Add(vl);
            y += Theme.Mono.Height + Lay.S(10);
            return vl;
        }

        private void RefreshState()
        {
            state.Text = L.F("status", agent.ReaderPresent ? L.T("status.reader") : L.T("status.noreader"));
        }

        /// <summary>
        /// Public entry point that updates the last hex and decimal values shown; it only sets
        /// label text.
        /// </summary>
        public void SetLast(string hex, string dec)
        {
            lastHex.Text = hex; lastDec.Text = dec;
        }
    }

    /// <summary>Dialogo de configuracion de parametros del lector.</summary>
    internal class ConfigForm : Form
    {
        private readonly Agent agent;
        /// <summary>
        /// One TileGroup holds all nine format tiles, so the primary tile, the special tile and the
        /// seven advanced tiles behave as a single choice.
        /// </summary>
        private readonly TileGroup formats = new TileGroup();
        /// <summary>
        /// fmt[0] sits in the main area and fmt[1] through fmt[7] sit in the collapsible advanced
        /// block; the index of a tile is its byte position in the parameter block.
        /// </summary>
        private readonly Tile[] fmt = new Tile[8];
        private readonly Tile kr19;
        private readonly Toggle oSemi, oMid, oQ, oEnter;
        private readonly Segmented order, bytes;
        private readonly Panel opts;
        private readonly Label kr19Info, status;
        private readonly Btn save, read, factory;
        /// <summary>
        /// busy blocks a second read or save from starting while one is still in progress.
        /// </summary>
        private bool busy;
        private Label advHead;
        private Panel adv;
        /// <summary>
        /// advH is the height of the advanced block and advTop its y position; SetAdvanced moves
        /// every control at or below advTop by advH.
        /// </summary>
        private int advH, advTop;
        private bool advOpen;
        private readonly int m = Lay.S(28), W = Lay.S(640);

        public ConfigForm(Agent agent)
        {
            this.agent = agent;
            Text = L.F("cfg.title", "ElsaFen UID Reader Driver");
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen; BackColor = Color.White; Font = Theme.Base;
            Icon = AppInfo.AppIcon(true); ShowInTaskbar = true;
            AutoScaleMode = AutoScaleMode.None;

            int fw = W - 2 * m, gap = Lay.S(10);
            int y = Lay.Header(this, L.F("version", "2.39") + "  ·  ElsaFen CR20MD/CR20E");

            var sep = new Panel { Bounds = new Rectangle(m, y - Lay.S(4), fw, 1), BackColor = Theme.Border };
            Controls.Add(sep);
            y += Lay.S(10);

            y = Section(L.T("cfg.formats"), y);
            fmt[0] = formats.Add(new Tile(L.T("f0"), L.T("f0.note"), null, fw, false));
            fmt[0].SubFont = Theme.Small;
            fmt[0].Location = new Point(m, y); Controls.Add(fmt[0]);
            y += fmt[0].Height + gap;

            kr19 = formats.Add(new Tile(L.T("f9"), L.T("cfg.kr19.note"), null, fw, true));
            kr19.SubFont = Theme.Small;
            kr19.Location = new Point(m, y); Controls.Add(kr19);
            y += kr19.Height + gap + Lay.S(6);

            // Bloque avanzado (colapsado por defecto)
            advHead = new Label();
            advHead.Font = Theme.Bold;
            advHead.ForeColor = Theme.Text;
            advHead.AutoSize = true;
            advHead.Cursor = Cursors.Hand;
            advHead.Location = new Point(m, y);
            Controls.Add(advHead);
            advHead.Click += delegate { SetAdvanced(!advOpen); };
            y += Theme.Bold.Height + Lay.S(8);

            adv = new Panel { BackColor = Color.White };
            int tw = (fw - gap) / 2;
            for (int i = 1; i < 8; i++)
            {
                fmt[i] = formats.Add(new Tile(L.T("f" + i), null, null, tw, false));
                // The tiles form a two-column grid: i=1 and i=2 fill row 0, i=3 and i=4 fill row
                // 1, and i=7 is alone in column 0 of row 3. advH therefore covers four rows.
                fmt[i].Location = new Point(((i - 1) % 2) * (tw + gap), ((i - 1) / 2) * (fmt[i].Height + gap));
                adv.Controls.Add(fmt[i]);
            }
            advH = 4 * (fmt[1].Height + gap) + Lay.S(6);
            adv.Bounds = new Rectangle(m, y, fw, advH);
            Controls.Add(adv);
            adv.Visible = false;
            advTop = y;
            // The layout is first built as if the advanced block were open; the collapse at the
            // end of the constructor pulls everything below it back up.
            y += advH;

            y = Section(L.T("cfg.options"), y);
            opts = new Panel { BackColor = Color.White };
            oSemi = new Toggle(L.T("o.semi"));
            oMid = new Toggle(L.T("o.semimid"));
            oQ = new Toggle(L.T("o.q"));
            oEnter = new Toggle(L.T("o.enter"));
            int col2 = fw / 2;
            int oy = 0;
            oSemi.Location = new Point(0, oy); oMid.Location = new Point(col2, oy); oy += oSemi.Height + Lay.S(6);
            oQ.Location = new Point(0, oy); oEnter.Location = new Point(col2, oy); oy += oQ.Height + Lay.S(12);

            string[] orderNames = { L.T("o.normal"), L.T("o.reverse") };
            string[] bytesNames = { L.T("o.first"), L.T("o.last") };
            int segw = 0;
            // Both segmented controls use the widest of their four captions in bold plus padding,
            // so every segment has the same width.
            foreach (string s in new[] { orderNames[0], orderNames[1], bytesNames[0], bytesNames[1] }) segw = Math.Max(segw, Lay.W(s, Theme.Bold) + Lay.S(24));
            var orderLabel = Lbl(L.T("o.order")); var bytesLabel = Lbl(L.T("o.bytes"));
            order = new Segmented(orderNames, segw); bytes = new Segmented(bytesNames, segw);
            int lw = Math.Max(Lay.W(orderLabel.Text, Theme.Base), Lay.W(bytesLabel.Text, Theme.Base)) + Lay.S(12);
            // Each caption is vertically centred against its segmented control.
            orderLabel.Location = new Point(0, oy + (order.Height - orderLabel.Height) / 2);
            order.Location = new Point(lw, oy);
            bytesLabel.Location = new Point(col2, oy + (bytes.Height - bytesLabel.Height) / 2);
            bytes.Location = new Point(col2 + lw, oy);
            oy += order.Height;
            opts.Controls.AddRange(new Control[] { oSemi, oMid, oQ, oEnter, orderLabel, order, bytesLabel, bytes });
            opts.Bounds = new Rectangle(m, y, fw, oy);
            Controls.Add(opts);

            // kr19Info takes the same position as the options panel; UpdateMode shows exactly one
            // of the two.
            kr19Info = new Label { Text = L.T("o.kr19info"), ForeColor = Theme.Gray, Bounds = new Rectangle(m, y, fw, Lay.H(L.T("o.kr19info"), Theme.Base, fw) + 4) };
            Controls.Add(kr19Info);
            y += oy + Lay.S(16);

            var sep2 = new Panel { Bounds = new Rectangle(m, y, fw, 1), BackColor = Theme.Border };
            Controls.Add(sep2);
            y += Lay.S(12);

            status = new Label { Bounds = new Rectangle(m, y, fw, Theme.Base.Height + 6), ForeColor = Theme.Gray };
            Controls.Add(status);
            y += status.Height + Lay.S(8);

            factory = new Btn(L.T("btn.factory"), false);
            read = new Btn(L.T("btn.read"), false);
            save = new Btn(L.T("btn.save"), true);
            factory.Location = new Point(m, y);
            read.Location = new Point(factory.Right + Lay.S(10), y);
            save.Location = new Point(W - m - save.Width, y);
            Controls.AddRange(new Control[] { factory, read, save });
            ClientSize = new Size(W, y + save.Height + Lay.S(22));

            // Setting advOpen to true first makes SetAdvanced(false) run its collapse branch,
            // which shifts the lower controls up and shrinks the window; with false already set,
            // the early return would leave a gap.
            advOpen = true;
            SetAdvanced(false);
            formats.Changed += UpdateMode;
            factory.Click += delegate { ShowParams(Factory()); SetStatus(L.T("msg.factory"), false); };
            read.Click += delegate { DoRead(); };
            save.Click += delegate { DoSave(); };

            // The tile matching the saved mode is preselected; once the form is shown, DoRead
            // replaces this with the reader's actual parameters.
            formats.Select(agent.Cfg.Kr19 ? kr19 : fmt[0]);
            Shown += delegate { DoRead(); };
        }

        /// <summary>
        /// The header arrow is refreshed on every call, but layout changes only when the state
        /// really flips. Controls below advTop move by plus or minus advH, and the window height
        /// changes by the same amount. SuspendLayout and ResumeLayout batch these moves into one
        /// layout pass.
        /// </summary>
        private void SetAdvanced(bool open)
        {
            advHead.Text = (open ? "▾  " : "▸  ") + L.T("cfg.advanced");
            if (open == advOpen) return;
            advOpen = open;
            int d = open ? advH : -advH;
            SuspendLayout();
            foreach (Control c in Controls) if (c != adv && c.Top >= advTop) c.Top += d;
            adv.Visible = open;
            ClientSize = new Size(ClientSize.Width, ClientSize.Height + d);
            ResumeLayout();
        }

        private int Section(string t, int y)
        {
            var l = new Label { Text = t, Font = Theme.Bold, ForeColor = Theme.Text, AutoSize = true, Location = new Point(m, y) };
            Controls.Add(l);
            return y + Theme.Bold.Height + Lay.S(8);
        }

        private static Label Lbl(string t) { return new Label { Text = t, ForeColor = Theme.Gray, AutoSize = true }; }

        /// <summary>
        /// When the special tile is selected, the format options have no effect, so they are hidden
        /// and the explanatory label is shown instead.
        /// </summary>
        private void UpdateMode()
        {
            bool k = formats.Is(kr19);
            opts.Visible = !k;
            kr19Info.Visible = k;
        }

        /// <summary>Parametros de fabrica del lector CR20MD/CR20E.</summary>
        private static byte[] Factory()
        {
            // This block is read by ShowParams, using the same 14-byte layout that Build writes.
            return new byte[] { 0, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 1 };
        }

        /// <summary>
        /// Encodes the controls into 14 bytes: 0–7 set a single 1 at the chosen format index, 8–11
        /// are the four toggles, and 12 and 13 are 1 when the first segment is chosen. For example,
        /// fmt[3] with only Enter on gives p[3]=1, p[11]=1, plus p[12] and p[13] from the segments.
        /// </summary>
        private byte[] Build()
        {
            if (formats.Is(kr19)) return AppInfo.ReaderParams();
            byte[] p = new byte[14];
            int sel = 0;
            // If no tile is checked, sel stays 0; if more than one were checked, the last one
            // wins.
            for (int i = 0; i < 8; i++) if (fmt[i].Checked) sel = i;
            p[sel] = 1;
            p[8] = (byte)(oSemi.Checked ? 1 : 0);
            p[9] = (byte)(oMid.Checked ? 1 : 0);
            p[10] = (byte)(oQ.Checked ? 1 : 0);
            p[11] = (byte)(oEnter.Checked ? 1 : 0);
            p[12] = (byte)(order.Index == 0 ? 1 : 0);
            p[13] = (byte)(bytes.Index == 0 ? 1 : 0);
            return p;
        }

        private void ShowParams(byte[] p)
        {
            // The block is treated as the special mode only if all 14 bytes match ReaderParams and
            // the saved config is in that mode; otherwise it is decoded as an ordinary format. p
            // must hold at least 14 bytes.
            byte[] kr = AppInfo.ReaderParams();
            bool isKr = true;
            for (int i = 0; i < 14; i++) if (p[i] != kr[i]) { isKr = false; break; }
            if (isKr && agent.Cfg.Kr19) { formats.Select(kr19); return; }
            int sel = 0;
            // The format is the first nonzero byte among 0–7; if all are zero, fmt[0] is selected.
            for (int i = 0; i < 8; i++) if (p[i] != 0) { sel = i; break; }
            formats.Select(fmt[sel]);
            if (sel > 0) SetAdvanced(true); // abre el bloque si ya hay un formato marcado
            oSemi.Checked = p[8] != 0;
            oMid.Checked = p[9] != 0;
            oQ.Checked = p[10] != 0;
            oEnter.Checked = p[11] != 0;
            // This reverses Build's mapping: a nonzero byte selects segment 0, and zero selects
            // segment 1.
            order.Index = p[12] != 0 ? 0 : 1;
            bytes.Index = p[13] != 0 ? 0 : 1;
        }

        private void SetStatus(string t, bool ok)
        {
            status.Text = t;
            // Success messages are drawn in the accent colour and everything else in gray.
            status.ForeColor = ok ? Theme.RedDark : Theme.Gray;
        }

        /// <summary>
        /// Disables all three action buttons and shows the wait cursor while an Agent call is
        /// pending.
        /// </summary>
        private void Busy(bool b)
        {
            busy = b;
            factory.Enabled = read.Enabled = save.Enabled = !b;
            Cursor = b ? Cursors.WaitCursor : Cursors.Default;
        }

        private void DoRead()
        {
            if (busy) return;
            Busy(true); SetStatus("…", false);
            agent.ReadParams(delegate(byte[] p, string err)
            {
                // The callback may arrive after the dialog has closed, so it does nothing once the
                // form is disposed.
                if (IsDisposed) return;
                Busy(false);
                if (p != null) { ShowParams(p); SetStatus(L.T("msg.read"), true); }
                else SetStatus(L.T(err), false);
            });
        }

        private void DoSave()
        {
            if (busy) return;
            Busy(true); SetStatus("…", false);
            // The mode is captured before the asynchronous write, so the success text reports the
            // mode that was actually saved even if the selection changes in the meantime.
            bool kr = formats.Is(kr19);
            agent.WriteParams(kr, Build(), delegate(string msg)
            {
                if (IsDisposed) return;
                Busy(false);
                // The message key is translated for display, and "msg.saved" is the only result
                // treated as success.
                SetStatus(L.T(msg) + (msg == "msg.saved" ? "  ·  " + L.T("k.mode") + ": " + L.T(kr ? "mode.kr19" : "mode.native") : ""), msg == "msg.saved");
                if (msg == "msg.saved")
                {
                    // After a successful save, the dialog closes itself after 1.5 seconds; the
                    // one-shot timer stops and disposes itself first and skips Close if the form
                    // is already gone.
                    var t = new Timer { Interval = 1500 };
                    t.Tick += delegate { t.Stop(); t.Dispose(); if (!IsDisposed) Close(); };
                    t.Start();
                }
            });
        }
    }

    /// <summary>Aviso de lector incompatible.</summary>
    internal class IncompatiblePopup : Form
    {
        /// <summary>
        /// The popup appears without taking focus away from the active window.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }
        /// <summary>
        /// ExStyle gets one extra extended window style bit added to the flags from the base class.
        /// </summary>
        protected override CreateParams CreateParams { get { CreateParams cp = base.CreateParams; cp.ExStyle |= 0x00000008; return cp; } }

        public IncompatiblePopup()
        {
            Text = "ElsaFen UID Reader Driver";
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            ShowInTaskbar = false; StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White; Font = Theme.Base; Icon = AppInfo.AppIcon(true);
            AutoScaleMode = AutoScaleMode.None;

            int pad = Lay.S(24), W = Lay.S(440), icon = Lay.S(36);
            var ibox = new PictureBox { Image = SystemIcons.Warning.ToBitmap(), SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(pad, pad, icon, icon) };
            int tx = pad + icon + Lay.S(14), tw = W - tx - pad;
            var tl = new Label { Text = L.T("popup.title"), Font = Theme.CardTitle, ForeColor = Theme.Text, Bounds = new Rectangle(tx, pad - Lay.S(2), tw, Theme.CardTitle.Height + 4) };
            string body = L.T("popup.text");
            var bl = new Label { Text = body, ForeColor = Theme.Text, Bounds = new Rectangle(tx, tl.Bottom + Lay.S(6), tw, Lay.H(body, Theme.Base, tw) + 4) };
            // The button row starts below whichever is taller, the icon or the wrapped body text.
            int by = Math.Max(ibox.Bottom, bl.Bottom) + Lay.S(18);
            var ok = new Btn(L.T("ok"), true);
            ok.Location = new Point(W - pad - ok.Width, by);
            ok.Click += delegate { Close(); };
            Controls.AddRange(new Control[] { ibox, tl, bl, ok });
            ClientSize = new Size(W, by + ok.Height + Lay.S(18));

            // The popup closes itself after six seconds unless OK is pressed first; the timer is
            // disposed when the form closes.
            var timer = new Timer { Interval = 6000 };
            timer.Tick += delegate { timer.Stop(); Close(); };
            timer.Start();
            FormClosed += delegate { timer.Dispose(); };
            SystemSounds.Exclamation.Play();
        }
    }
}
