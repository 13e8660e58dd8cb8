/*
 * Builds the main window of a desktop tool for a USB card reader: a converter page that turns each
 * scanned UID into a fixed-length number and types it into the previously active window, two pages
 * that read and write the output configuration of two reader families over HID, and a diagnostics
 * page with a device list and log. Every device exchange goes through Transact, which tries the
 * listed HID interfaces in turn and hands each raw report to a protocol parser; the page methods
 * only build payloads and interpret the parsed replies. One shared Rule is loaded from an ini file
 * next to the executable and edited through the converter controls. It feeds every preview and
 * tooltip, so a rule change runs UpdateRulePreview, which refreshes both reader pages. Log writes
 * each message to the diagnostics textbox and mirrors it in the status bar, so both controls must
 * exist before anything logs.
 */
using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Collections.Generic;
using System.IO;

namespace GarnoVex {

// Ventana principal: navegación lateral, páginas (conversor, lector marca blanca,
// lector ZKTeco y diagnóstico) y barra de estado.
internal class MainForm : Form {
    const string Version = "v0.6";
    /// <summary>
    /// The ini file sits in the executable's directory; LoadIni and SaveIni read and rewrite only
    /// its rule= line.
    /// </summary>
    static readonly string Ini = Path.Combine(Application.StartupPath, "GarnoVex.ini");
    /// <summary>
    /// ZkNames and ZkInfo are parallel arrays of eight entries. Position i is the title and tooltip
    /// of zkTiles[i], the example case in ZkExample, and the flag byte cfg[i] that ZkGet reads and
    /// ZkSetFromUi writes.
    /// </summary>
    static readonly string[] ZkNames = { "10 dígitos decimal", "8 caracteres hexadecimal", "8 dígitos decimal", "00 + 8 dígitos decimal", "2H4D + 2H4D", "8 bytes hexadecimal", "10 dígitos decimal · 0x88", "8 caracteres hex · 0x88" };
    static readonly string[] ZkInfo = {
        "Decimal de 10 dígitos con 4 bytes del UID (los primeros o los últimos, según la opción de abajo). Con DESFire recorta el número.",
        "Hexadecimal de 8 caracteres con 4 bytes del UID. Con DESFire recorta el número.",
        "Decimal de 8 dígitos con 3 de esos 4 bytes (estilo Wiegand 26). Con DESFire recorta el número.",
        "Igual que el anterior con «00» delante (10 dígitos).",
        "Dos bloques de 2 caracteres hex + 4 dígitos decimales. Formato antiguo; sin ejemplo fiable.",
        "Hexadecimal de 16 caracteres (8 bytes). Con un UID de 7 bytes el lector tiene que rellenar un byte: el relleno exacto se confirma pasando una tarjeta. Es el más parecido a lo que envía el KR610D.",
        "Como «10 dígitos decimal», pero saltando el byte 0x88 de cascada que llevan algunos UID de 7 bytes. Es el formato de fábrica.",
        "Como «8 caracteres hexadecimal», saltando el byte 0x88 de cascada.",
    };

    /// <summary>
    /// Current conversion rule, shared by the converter, the previews and the tooltips. LoadIni and
    /// DetectRule replace it wholesale, while UiToRule edits it in place.
    /// </summary>
    Rule rule = new Rule();
    /// <summary>
    /// Handle of the last foreground window that is not this form, kept fresh by fgTimer. OnScanned
    /// types the converted number there, and skips typing while this is still zero.
    /// </summary>
    IntPtr lastExternal = IntPtr.Zero;
    Timer fgTimer;
    Panel content;
    Label status;
    Label devStatus;
    TextBox log;
    ComboBox devs;
    readonly List<NavItem> nav = new List<NavItem>();
    readonly List<Control> pages = new List<Control>();
    /// <summary>
    /// Set only while ZkReadUid runs a polling read, so ZkCmd and Transact do not log every request
    /// and reply every 400 ms; send and read errors from Transact are still logged.
    /// </summary>
    bool quiet;

    // --- conversor ---
    ScanBox scan;
    Label outNum;
    Label rulePreview;
    TextBox txtPairs;
    Field padVal, digits;
    Toggle tType, tEnterOut, tClip;
    Toggle tRev;
    Segmented segPad;
    /// <summary>
    /// True while RuleToUi writes the rule into the controls, so the change handlers that call
    /// UiToRule return instead of reading half-updated controls back into the rule.
    /// </summary>
    bool loadingRule;

    // --- lector marca blanca ---
    List<WlFormat> wlFormats;
    /// <summary>
    /// Code relies on tile order in wlGroup: index 0 is the 19-digit tile, 1 to 15 are wlFormats in
    /// list order, and the manual-code tile comes last. WlFormatCode, WlRead and UpdateWlPreview
    /// all shift by one for this.
    /// </summary>
    readonly TileGroup wlGroup = new TileGroup();
    Tile wlKr19;
    Tile wlManualTile;
    Field wlManual;
    Field wlId;
    Field wlUser;
    Toggle wlSemi, wlQ, wlComma, wlEnter, wlUserOn;
    Segmented wlBuzz;
    Label wlPreview;
    Label wlPreviewNote;
    Label wlTestPhys, wlTestWin;
    TestBox wlTest;

    // --- lector ZKTeco ---
    readonly TileGroup zkGroup = new TileGroup();
    /// <summary>
    /// zkTiles[i] corresponds to ZkNames[i]; in zkGroup they sit after zkKr19, so the group index
    /// minus one gives the format index.
    /// </summary>
    readonly List<Tile> zkTiles = new List<Tile>();
    Tile zkKr19;
    Toggle zkSemiBefore, zkSemiMiddle, zkQ, zkEnter;
    Segmented zkOrder, zkBytes;
    Label zkPreview, zkPreviewNote;
    Field zkRaw;
    Label zkUidLabel;
    Toggle zkPoll;
    Timer pollTimer;
    /// <summary>
    /// Hex of the last UID that ZkReadUid logged. It is cleared when no card is present or polling
    /// is toggled, so the same card is logged again after it has been lifted and put back.
    /// </summary>
    string lastUid = "";

    /// <summary>
    /// Order matters here: the status label must exist before Log runs, and log must exist before
    /// BuildDiag places it on its card. The rule is loaded and pushed into the controls only after
    /// every page is built, because RuleToUi and the preview updates touch controls on all pages.
    /// </summary>
    public MainForm(int startPage) {
        Text = "Draravo · Lector USB";
        Size = new Size(1200, 840);
        MinimumSize = new Size(1000, 660);
        StartPosition = FormStartPosition.CenterScreen;
        Font = Theme.Base;
        BackColor = Theme.Light;
        AutoScaleMode = AutoScaleMode.Dpi;

        // The Fill panel is added first and the edge panels after it. WinForms docks the controls
        // added later first, so the status bar, header, stripe and navigation take their edges and
        // content gets the remaining area.
        content = new Panel();
        content.Dock = DockStyle.Fill;
        content.BackColor = Theme.Light;
        Controls.Add(content);
        Controls.Add(BuildNav());
        Panel stripe = new Panel();
        stripe.Dock = DockStyle.Top;
        stripe.Height = 3;
        stripe.BackColor = Theme.Red;
        Controls.Add(stripe);
        Controls.Add(BuildHeader());
        Controls.Add(BuildStatusBar());

        log = new TextBox();
        log.Multiline = true;
        log.ScrollBars = ScrollBars.Both;
        log.WordWrap = false;
        log.Font = Theme.MonoSmall;
        log.ReadOnly = true;
        log.BackColor = Color.White;
        log.BorderStyle = BorderStyle.FixedSingle;

        // Page order must match the names in BuildNav and the indexes used by ShowPage, by
        // GoToConverter (page 0) and by the --page argument.
        pages.Add(Page("Conversor a 19 dígitos",
            "Convierte la lectura del lector USB al número de 19 dígitos que usa el KR610D y lo escribe en ZKBio CVSecurity.",
            BuildConverter()));
        pages.Add(Page("Lector marca blanca",
            "Sustituye a «Reader Software V1.0». Lee y graba el formato de salida del lector, incluidos los códigos que el software original no muestra.",
            BuildWhiteLabel()));
        pages.Add(Page("Lector ZKTeco CR20M / CR20MD",
            "Sustituye a «USB CardIussuer» de ZKTeco. Mismas opciones que el original, más edición en crudo de los parámetros.",
            BuildZk()));
        pages.Add(Page("Diagnóstico", "Dispositivos detectados y registro de todo lo que se envía y recibe del lector.",
            BuildDiag()));
        // All pages share the content panel and start hidden; ShowPage reveals the one at the
        // requested index, with pages[i] paired to nav[i].
        foreach (Control p in pages) { p.Visible = false; content.Controls.Add(p); }

        LoadIni();
        RuleToUi();
        UpdateWlPreview();
        UpdateZkPreview();

        // registra cada 200 ms la última ventana externa activa: ahí se escribe el número de 19 dígitos
        fgTimer = new Timer(); fgTimer.Interval = 200;
        // Because this form's own handle is skipped, the value points at the window that was
        // active just before the user clicked into the scan box. Any exception from the native
        // call stops the timer for good and leaves the last value in place.
        fgTimer.Tick += delegate {
            try {
                IntPtr fg = Native.GetForegroundWindow();
                if (fg != IntPtr.Zero && fg != Handle) lastExternal = fg;
            } catch { fgTimer.Stop(); }
        };
        fgTimer.Start();

        // Device search and the first page selection wait until the form is shown, so FindDevices
        // logs into controls that are on screen and ShowPage(0) can focus the scan box.
        Shown += delegate { FindDevices(false); ShowPage(startPage); };
    }

    /// <summary>
    /// Header bar with brand text, a device status label and a search button. The pos handler
    /// right-aligns the button and puts the status label to its left; it runs on every resize and
    /// once when the handle is created, so the first layout uses the real width.
    /// </summary>
    Control BuildHeader() {
        Panel h = new Panel();
        h.Dock = DockStyle.Top;
        h.Height = 66;
        h.BackColor = Theme.Dark;
        Label brand = new Label();
        brand.Text = "DRARAVO";
        brand.Font = new Font(Theme.Family, 13, FontStyle.Bold);
        brand.ForeColor = Color.White;
        brand.AutoSize = true;
        brand.Location = new Point(24, 11);
        Label sub = new Label();
        sub.Text = "Lector USB de sobremesa · configuración y conversor";
        sub.Font = Theme.Small; sub.ForeColor = Color.FromArgb(180, 180, 188);
        sub.AutoSize = true; sub.Location = new Point(25, 38);
        h.Controls.Add(brand); h.Controls.Add(sub);

        devStatus = new Label();
        devStatus.AutoSize = false; devStatus.Size = new Size(240, 24);
        devStatus.TextAlign = ContentAlignment.MiddleRight;
        devStatus.Font = Theme.Base;
        devStatus.BackColor = Theme.Dark;
        Btn b = new Btn("Buscar lector", false); b.OnDark = true;
        b.Click += delegate { FindDevices(false); };
        h.Controls.Add(devStatus);
        h.Controls.Add(b);
        EventHandler pos = delegate {
            b.Location = new Point(h.Width - b.Width - 22, (h.Height - b.Height) / 2);
            devStatus.Location = new Point(b.Left - devStatus.Width - 14, (h.Height - devStatus.Height) / 2);
        };
        h.Resize += pos;
        h.HandleCreated += pos;
        return h;
    }

    /// <summary>
    /// The local panel named nav hides the field of the same name, hence this.nav for the list.
    /// Items are created from last to first and each is inserted at list index 0, so this.nav ends
    /// up in names order and nav[i] matches pages[i]. The idx copy gives each click handler its own
    /// index rather than the shared loop variable.
    /// </summary>
    Control BuildNav() {
        Panel nav = new Panel();
        nav.Dock = DockStyle.Left;
        nav.Width = 232;
        nav.BackColor = Color.White;
        nav.Padding = new Padding(0, 16, 0, 0);
        nav.Paint += delegate(object s, PaintEventArgs e) {
            using (Pen p = new Pen(Theme.Border)) e.Graphics.DrawLine(p, nav.Width - 1, 0, nav.Width - 1, nav.Height);
        };
        string[] names = { "Conversor a 19 dígitos", "Lector marca blanca", "Lector ZKTeco", "Diagnóstico" };
        for (int i = names.Length - 1; i >= 0; i--) {
            NavItem it = new NavItem(names[i]);
            int idx = i;
            it.Click += delegate { ShowPage(idx); };
            nav.Controls.Add(it);
            this.nav.Insert(0, it);
        }
        Label ver = new Label();
        ver.Text = Version + " · uso interno";
        ver.ForeColor = Theme.Gray; ver.Font = Theme.Small;
        ver.Dock = DockStyle.Bottom; ver.Height = 32; ver.Padding = new Padding(24, 0, 0, 0);
        nav.Controls.Add(ver);
        return nav;
    }

    /// <summary>
    /// Status bar whose label shows the most recent Log message without its timestamp; the Paint
    /// handler draws a one-pixel top border.
    /// </summary>
    Control BuildStatusBar() {
        Panel s = new Panel();
        s.Dock = DockStyle.Bottom;
        s.Height = 28; s.BackColor = Color.White;
        s.Paint += delegate(object o, PaintEventArgs e) {
            using (Pen p = new Pen(Theme.Border)) e.Graphics.DrawLine(p, 0, 0, s.Width, 0);
        };
        status = new Label();
        status.Dock = DockStyle.Fill;
        status.TextAlign = ContentAlignment.MiddleLeft;
        status.Padding = new Padding(12, 0, 0, 0);
        status.ForeColor = Theme.Gray;
        status.Font = Theme.Small;
        s.Controls.Add(status);
        return s;
    }

    // Página con título, subtítulo y contenido, con desplazamiento.
    Control Page(string title, string subtitle, Control body) {
        // The column sits at a fixed offset inside an auto-scrolling panel and sizes itself to its
        // contents, so the panel scrolls whenever a page body is taller than the window.
        Panel p = new Panel();
        p.Dock = DockStyle.Fill;
        p.AutoScroll = true;
        p.BackColor = Theme.Light;
        FlowLayoutPanel col = Stack();
        col.Location = new Point(30, 20);
        col.Padding = new Padding(0, 0, 0, 24);
        Label t = UiKit.Text(title, Theme.Text, Theme.H1, 0);
        t.Margin = new Padding(0, 0, 0, 2);
        Label st = UiKit.Text(subtitle, Theme.Gray, Theme.Sub, 880);
        st.Margin = new Padding(0, 0, 0, 18);
        col.Controls.Add(t);
        col.Controls.Add(st);
        col.Controls.Add(body);
        p.Controls.Add(col);
        return p;
    }

    /// <summary>
    /// Shows page i and marks nav item i as selected, hiding and deselecting the rest; each nav
    /// item is invalidated so its selected look repaints. Only the converter page (0) moves focus,
    /// to the scan box, so a card can be swiped right away.
    /// </summary>
    void ShowPage(int i) {
        for (int p = 0; p < pages.Count; p++) { pages[p].Visible = (p == i); nav[p].Selected = (p == i); nav[p].Invalidate(); }
        if (i == 0 && scan != null) scan.Focus();
    }

    /// <summary>
    /// Vertical, non-wrapping, auto-sizing column with no margin; Side below is the horizontal
    /// counterpart built on UiKit.Row.
    /// </summary>
    static FlowLayoutPanel Stack(params Control[] cs) {
        FlowLayoutPanel f = new FlowLayoutPanel();
        f.FlowDirection = FlowDirection.TopDown;
        f.WrapContents = false;
        f.AutoSize = true;
        f.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        f.BackColor = Color.Transparent;
        f.Margin = Padding.Empty;
        f.Controls.AddRange(cs);
        return f;
    }
    static FlowLayoutPanel Side(params Control[] cs) {
        FlowLayoutPanel f = UiKit.Row(cs);
        f.Margin = Padding.Empty;
        return f;
    }
    static Control WithInfo(Control c, string info) {
        return UiKit.Row(c, new InfoIcon(info));
    }
    /// <summary>
    /// Puts a label at least 110 pixels wide in front of a row of controls, so labelled rows on the
    /// same card line up their inputs.
    /// </summary>
    static FlowLayoutPanel Labeled(string label, params Control[] cs) {
        Label l = UiKit.Text(label, Theme.Text, Theme.Base, 0);
        l.Margin = new Padding(0, 10, 10, 0);
        l.MinimumSize = new Size(110, 0);
        List<Control> all = new List<Control>() { l };
        all.AddRange(cs);
        return UiKit.Row(all.ToArray());
    }

    /// <summary>
    /// Each message goes into the log textbox with a millisecond timestamp, and into the status bar
    /// without one.
    /// </summary>
    void Log(string s) {
        string line = DateTime.Now.ToString("HH:mm:ss.fff") + "  " + s;
        log.AppendText(line + "\r\n");
        status.Text = s;
    }

    // --- Conversor: tarjeta + caja de lectura + resultado ---
    // El resultado se escribe en la ventana que estaba activa (CVSecurity en el navegador).
    Control BuildConverter() {
        // Builds three cards: the reading card with the scan box, result and output toggles, the
        // rule editor, and the rule detector. Each rule control calls UiToRule(false) on change,
        // which only updates the rule in memory and the previews; only «Guardar regla» passes true
        // and writes the ini file.
        Card c = new Card("Lectura");
        c.Controls.Add(UiKit.Text("Haz clic en la caja y pasa la tarjeta por el lector USB. El número convertido se escribe solo en la ventana que tenías activa (CVSecurity).", Theme.Gray, Theme.Base, 840));
        scan = new ScanBox();
        scan.Scanned += OnScanned;
        Field raw = new Field(scan, "", 380, Theme.MonoBig);
        Label arrow = UiKit.Text("→", Theme.Gray, new Font(Theme.Family, 18), 0);
        arrow.Margin = new Padding(6, 6, 8, 0);
        outNum = new Label(); outNum.Text = "—"; outNum.Font = Theme.MonoBig; outNum.ForeColor = Theme.RedDark; outNum.AutoSize = true; outNum.Margin = new Padding(0, 12, 12, 0);
        Btn copy = new Btn("Copiar", false); copy.Margin = new Padding(0, 8, 0, 0);
        // The dash is the placeholder shown before the first scan, so nothing is copied until a
        // number exists; clipboard failures are swallowed.
        copy.Click += delegate { if (outNum.Text != "—") { try { Clipboard.SetText(outNum.Text); Log("Copiado al portapapeles."); } catch {} } };
        InfoIcon caja = new InfoIcon("Caja de lectura.\nLee la tecla física que envía el lector, no el carácter, así que la distribución de teclado (francés, español…) no altera la lectura: ni A↔Q ni 1↔&.");
        caja.Margin = new Padding(6, 16, 8, 0);
        FlowLayoutPanel res = UiKit.Row(raw, caja, arrow, outNum, copy);
        c.Controls.Add(res);
        c.Controls.Add(UiKit.Gap(6));
        tType = new Toggle("Escribir el número en la ventana anterior"); tType.Checked = true;
        tEnterOut = new Toggle("Pulsar Enter después");
        tClip  = new Toggle("Copiar al portapapeles"); tClip.Checked = true;
        c.Controls.Add(UiKit.Row(
            WithInfo(tType, "Al leer una tarjeta, el programa vuelve a la ventana que estaba activa (por ejemplo, el campo «Número de tarjeta» de CVSecurity en el navegador) y escribe allí el número."), UiKit.Gap(12),
            WithInfo(tEnterOut, "Pulsa Enter después de escribir el número. Útil si el formulario lo pide para validar el campo."), UiKit.Gap(12),
            WithInfo(tClip, "Deja el número en el portapapeles para pegarlo con Ctrl+V.")));

        // --- Regla ---
        Card rc = new Card("Regla de conversión");
        tRev = new Toggle("Invertir el orden de bytes del UID");
        rc.Controls.Add(WithInfo(tRev, "Da la vuelta al UID antes de convertirlo.\nEjemplo: 04 A1 B2 C3 D4 E5 F6 pasa a F6 E5 D4 C3 B2 A1 04.\nLo ajusta solo el botón «Deducir regla»."));
        segPad = new Segmented(new string[] { "Ninguno", "Delante", "Detrás" }, 86);
        rc.Controls.Add(Labeled("Byte extra", segPad, new InfoIcon("El KR610D trabaja con 8 bytes y el UID DESFire tiene 7. El byte que falta se añade delante o detrás.")));
        padVal = new Field(null, "00", 56, Theme.Mono);
        rc.Controls.Add(Labeled("Valor (hex)", padVal, new InfoIcon("Valor del byte añadido. Normalmente 00.")));
        digits = new Field(null, "19", 56, Theme.Mono);
        rc.Controls.Add(Labeled("Dígitos", digits, new InfoIcon("Longitud del número final. Con 19 se rellenan ceros a la izquierda hasta 19 dígitos. Con 0 se deja tal cual.")));
        rulePreview = UiKit.Text("", Theme.Text, Theme.Mono, 440);
        rulePreview.Margin = new Padding(0, 12, 0, 8);
        rc.Controls.Add(rulePreview);
        Btn save = new Btn("Guardar regla", true);
        save.Click += delegate { UiToRule(true); };
        rc.Controls.Add(save);
        tRev.CheckedChanged += delegate { UiToRule(false); };
        segPad.Changed += delegate { UiToRule(false); };
        padVal.Box.TextChanged += delegate { UiToRule(false); };
        digits.Box.TextChanged += delegate { UiToRule(false); };

        // --- Detección con tarjetas reales ---
        Card dc = new Card("Deducir la regla con tarjetas reales");
        dc.Controls.Add(UiKit.Text("Una tarjeta por línea:  lectura del lector USB ; número que muestra CVSecurity con el KR610D", Theme.Gray, Theme.Base, 350));
        txtPairs = new TextBox();
        txtPairs.Multiline = true;
        txtPairs.ScrollBars = ScrollBars.Vertical;
        Field pf = new Field(txtPairs, "04A1B2C3D4E5F6 ; 1234567890123456789", 350, Theme.Mono);
        pf.Height = 150;
        dc.Controls.Add(pf);
        Btn det = new Btn("Deducir regla", true);
        det.Click += delegate { DetectRule(); };
        InfoIcon detInfo = new InfoIcon("Prueba todas las combinaciones (orden de bytes, byte extra delante o detrás y su valor) y se queda con la que encaja en todas las tarjetas. Con 3 o más tarjetas el resultado es fiable.");
        detInfo.Margin = new Padding(6, 14, 0, 0);
        dc.Controls.Add(UiKit.Row(det, detInfo));

        return Stack(c, Side(rc, dc));
    }

    /// <summary>
    /// Pushes the current rule into the controls. loadingRule silences the change handlers during
    /// the four assignments, then a single UpdateRulePreview refreshes the rule text and both
    /// reader previews.
    /// </summary>
    void RuleToUi() {
        loadingRule = true;
        tRev.Checked = rule.InputReverse;
        segPad.Index = rule.PadPos;
        padVal.Value = rule.PadVal.ToString("X2");
        digits.Value = rule.Digits.ToString();
        loadingRule = false;
        UpdateRulePreview();
    }

    /// <summary>
    /// Reads the controls back into rule. An empty hex field means 00; a non-hex value or one above
    /// FF makes Convert.ToByte throw, and the catch shows a message in the preview instead. Digits
    /// are clamped to 0..25 and fall back to 0 when they do not parse: «30» gives 25, «-3» gives 0,
    /// «abc» gives 0. Fields assigned before an exception keep their new values.
    /// </summary>
    void UiToRule(bool save) {
        if (loadingRule) return;
        try {
            rule.InputReverse = tRev.Checked;
            rule.PadPos = segPad.Index;
            rule.PadVal = Convert.ToByte(padVal.Value.Trim().Length == 0 ? "0" : padVal.Value.Trim(), 16);
            int d; rule.Digits = int.TryParse(digits.Value.Trim(), out d) ? Math.Max(0, Math.Min(25, d)) : 0;
            UpdateRulePreview();
            if (save) { SaveIni(); Log("Regla guardada: " + rule.Describe()); }
        } catch { rulePreview.Text = "Valor hex no válido."; }
    }

    /// <summary>
    /// Regenerates the sample line from the current rule, then refreshes both reader previews,
    /// whose 19-digit tiles also show the rule's result.
    /// </summary>
    void UpdateRulePreview() {
        rulePreview.Text = "Ejemplo:  " + Sample.H(Sample.Uid) + "  →  " + Conv.Apply(rule, Sample.Uid) + "\n" + rule.Describe();
        UpdateWlPreview();
        UpdateZkPreview();
    }

    /// <summary>
    /// Parses each non-blank line into a UID and the expected number, logging and skipping bad
    /// lines, then asks Conv.Detect for the rules that fit all pairs. With no match it logs each
    /// expected number in hex as well, for manual comparison; otherwise the first candidate becomes
    /// the rule, is saved and is pushed to the controls.
    /// </summary>
    void DetectRule() {
        // una tarjeta por línea: <lectura>;<número>
        List<KeyValuePair<byte[], string>> pairs = new List<KeyValuePair<byte[], string>>();
        foreach (string line in txtPairs.Lines) {
            if (line.Trim().Length == 0) continue;
            // A semicolon, tab or comma separates the two fields and empty entries are dropped, so
            // «A;;B» still yields two parts; anything after the second part is ignored.
            string[] parts = line.Split(new char[] { ';', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2) { Log("Línea ignorada (falta ';'): " + line); continue; }
            string err;
            byte[] u = Conv.ParseUid(parts[0], out err);
            if (u == null) { Log("Lectura no válida «" + parts[0].Trim() + "»: " + err); continue; }
            pairs.Add(new KeyValuePair<byte[], string>(u, parts[1].Trim()));
        }
        if (pairs.Count == 0) { Log("No hay parejas válidas."); return; }

        List<Rule> sols = Conv.Detect(pairs);
        if (sols.Count == 0) {
            Log("Ninguna regla simple encaja con las " + pairs.Count + " tarjetas. Copia el registro (Diagnóstico) y pásalo para analizarlo.");
            foreach (KeyValuePair<byte[], string> pr in pairs) {
                System.Numerics.BigInteger n;
                if (System.Numerics.BigInteger.TryParse(pr.Value, out n)) Log("   UID " + Sample.H(pr.Key) + "  →  KR610D " + pr.Value + "  =  hex " + n.ToString("X"));
            }
            return;
        }
        Log(sols.Count + " regla(s) compatibles:");
        foreach (Rule r in sols) Log("   " + r.Describe());
        // With one or two cards several rules can still fit, and sols[0] is applied whatever their
        // number.
        if (pairs.Count < 3) Log("   Atención: con menos de 3 tarjetas la regla puede no ser única.");
        rule = sols[0];
        SaveIni();
        RuleToUi();
        Log("Regla aplicada y guardada: " + rule.Describe());
    }

    /// <summary>
    /// Handles one scan from the scan box. It keeps only hex digits, uppercased, so «04a1 b2:c3»
    /// becomes «04A1B2C3», parses that as a UID, applies the rule and shows the number. If typing
    /// is on and an external window is known, it brings that window forward, waits 150 ms for the
    /// switch, sends the keystrokes, waits 100 ms and takes focus back. These sleeps run on the UI
    /// thread, so the form does not respond during them.
    /// </summary>
    void OnScanned(string raw) {
        // los caracteres que no son hex sobran
        StringBuilder sb = new StringBuilder();
        foreach (char ch in raw) if (Uri.IsHexDigit(ch)) sb.Append(char.ToUpperInvariant(ch));
        string hex = sb.ToString();
        string err;
        byte[] u = Conv.ParseUid(hex, out err);
        if (u == null) { Log("Lectura «" + raw + "» no válida: " + err); scan.Reset(); return; }
        string num = Conv.Apply(rule, u);
        outNum.Text = num;
        Log("Lectura " + raw + "  (UID " + Sample.H(u) + ")  →  " + num);
        // A clipboard failure, for example while another process holds it, is ignored, so typing
        // still goes ahead.
        if (tClip.Checked) { try { Clipboard.SetText(num); } catch {} }
        if (tType.Checked && lastExternal != IntPtr.Zero) {
            Native.SetForegroundWindow(lastExternal);
            System.Threading.Thread.Sleep(150);
            TypeUnicode(num + (tEnterOut.Checked ? "\r" : ""));
            System.Threading.Thread.Sleep(100);
            Native.SetForegroundWindow(Handle);
            scan.Focus();
        }
        // Reset also runs on the parse-failure path above, so every swipe starts from an empty
        // box.
        scan.Reset();
    }

    // escribe texto en la ventana activa como si se tecleara (Unicode)
    static void TypeUnicode(string s) {
        // Each character becomes a key-down and key-up pair sent as Unicode input, so the target
        // window gets the character whatever its keyboard layout. A carriage return is sent as
        // virtual key 13, the Enter key, rather than as text. All events go out in a single
        // SendInput call.
        List<Native.INPUT> l = new List<Native.INPUT>();
        foreach (char c in s) {
            if (c == '\r') { l.Add(Key(13, '\0', 0)); l.Add(Key(13, '\0', Native.KEYEVENTF_KEYUP)); }
            else { l.Add(Key(0, c, Native.KEYEVENTF_UNICODE)); l.Add(Key(0, c, Native.KEYEVENTF_UNICODE | Native.KEYEVENTF_KEYUP)); }
        }
        Native.SendInput((uint)l.Count, l.ToArray(), System.Runtime.InteropServices.Marshal.SizeOf(typeof(Native.INPUT)));
    }
    /// <summary>
    /// Builds one keyboard INPUT: vk is the virtual-key code (0 for Unicode input) and sc goes into
    /// wScan, which carries the UTF-16 code unit when KEYEVENTF_UNICODE is set.
    /// </summary>
    static Native.INPUT Key(ushort vk, char sc, uint flags) {
        Native.INPUT i = new Native.INPUT();
        i.type = Native.INPUT_KEYBOARD;
        i.u.ki = new Native.KEYBDINPUT();
        i.u.ki.wVk = vk; i.u.ki.wScan = sc; i.u.ki.dwFlags = flags;
        return i;
    }

    /// <summary>
    /// Tooltip for the 19-digit tiles on both reader pages. readerFormat names the format the
    /// reader is left in, and the embedded example uses the current rule, so the preview updates
    /// set the tip again each time they run.
    /// </summary>
    string Kr19Tip(string readerFormat) {
        return "19 dígitos (KR610D) · vía conversor\nEl lector no tiene un formato propio de 19 dígitos. Con esta opción, «Grabar» deja el lector en «" + readerFormat + "» con Enter y activa el conversor de este programa, que transforma cada lectura en el número de 19 dígitos del KR610D y lo escribe en CVSecurity.\nPega: el programa tiene que estar abierto en el PC mientras se dan de alta tarjetas.\n\nEjemplo con la tarjeta 04 A1 B2 C3 D4 E5 F6 y la regla actual:\n" + Conv.Apply(rule, Sample.Uid) + "\n" + rule.Describe();
    }
    /// <summary>
    /// Logs the message, switches to the converter page and repeats the message in a modal box;
    /// focus returns to the scan box once the box is dismissed.
    /// </summary>
    void GoToConverter(string msg) {
        Log(msg);
        ShowPage(0);
        MessageBox.Show(this,
            msg + "\n\nDeja este programa abierto en la pantalla «Conversor a 19 dígitos» mientras se dan de alta tarjetas en CVSecurity.",
            "19 dígitos (KR610D)", MessageBoxButtons.OK, MessageBoxIcon.Information);
        scan.Focus();
    }

    // --- Marca blanca: lee y graba el formato de salida del lector ---
    Control BuildWhiteLabel() {
        // wlFormats pairs each format code with a name, a tooltip and a preview delegate computed
        // from the sample UID. A null delegate means there is no example, and the tile then says
        // the result is seen by swiping a card. List order, not the code values, fixes the tile
        // order that WlFormatCode and WlRead rely on.
        byte[] u = Sample.Uid;
        wlFormats = new List<WlFormat>() {
            new WlFormat(0x01, "14 no. in HEX (7 byte)", "UID completo de 7 bytes en hexadecimal. Recomendado para usar con el conversor: no pierde información.", delegate { return Sample.H(u); }),
            new WlFormat(0x02, "14 no. in HEX reverse (7 byte)", "UID completo de 7 bytes en hexadecimal, con los bytes en orden inverso.", delegate { return Sample.H(Sample.Rev(u)); }),
            new WlFormat(0x06, "18 no. in D", "UID completo de 7 bytes en decimal, con ceros a la izquierda hasta 18 dígitos (según el nombre; se confirma con la caja de prueba).", delegate { return Sample.D(u, 18); }),
            new WlFormat(0x05, "13 no. in D", "Decimal de 13 dígitos con 5 bytes (formato habitual de tarjetas EM de 125 kHz). Con DESFire (UID de 7 bytes) recorta el número: no sirve para este sistema.", delegate { byte[] f = Sample.Take(u, 0, 5); return Sample.D(f, 13); }),
            new WlFormat(0x07, "10 no. in HEX", "Hexadecimal de 10 caracteres con 5 bytes (formato EM de 125 kHz). Con DESFire (UID de 7 bytes) recorta el número: no sirve para este sistema.", delegate { byte[] f = Sample.Take(u, 0, 5); return Sample.H(f); }),
            new WlFormat(0x0F, "10 no. in D (four byte)", "Decimal de 10 dígitos con 4 bytes del UID. Con DESFire (UID de 7 bytes) recorta el número: no sirve para este sistema.", delegate { byte[] f = Sample.Take(u, 0, 4); return Sample.D(f, 10); }),
            new WlFormat(0x0A, "10 no. in D reverse", "Decimal de 10 dígitos con 4 bytes en orden inverso. Con DESFire (UID de 7 bytes) recorta el número: no sirve para este sistema.", delegate { byte[] f = Sample.Rev(Sample.Take(u, 0, 4)); return Sample.D(f, 10); }),
            new WlFormat(0x0C, "8 no. in HEX", "Hexadecimal de 8 caracteres (4 bytes). Con DESFire (UID de 7 bytes) recorta el número: no sirve para este sistema.", delegate { byte[] f = Sample.Take(u, 0, 4); return Sample.H(f); }),
            new WlFormat(0x03, "8 no. in HEX reverse", "Hexadecimal de 8 caracteres (4 bytes) en orden inverso. Con DESFire (UID de 7 bytes) recorta el número: no sirve para este sistema.", delegate { byte[] f = Sample.Rev(Sample.Take(u, 0, 4)); return Sample.H(f); }),
            new WlFormat(0x0B, "8 no. in D (last 3 bytes)", "Decimal de 8 dígitos con los 3 últimos de esos 4 bytes (estilo Wiegand 26 sin código de instalación). Con DESFire (UID de 7 bytes) recorta el número: no sirve para este sistema.", delegate { byte[] f = Sample.Take(u, 0, 4); return Sample.D(Sample.Take(f, 1, 3), 8); }),
            new WlFormat(0x0D, "00+8 no. in D (last 3 bytes)", "Igual que el anterior con «00» delante (10 dígitos). Con DESFire (UID de 7 bytes) recorta el número: no sirve para este sistema.", delegate { byte[] f = Sample.Take(u, 0, 4); return "00" + Sample.D(Sample.Take(f, 1, 3), 8); }),
            new WlFormat(0x0E, "8 no. in D (last 4 bytes) · 0E", "Decimal de 8 dígitos. El software original lo describe como «The card last 3bytes»; el resultado exacto se confirma pasando una tarjeta. Con DESFire (UID de 7 bytes) recorta el número: no sirve para este sistema.", null),
            new WlFormat(0x09, "8 no. in D (last 4 bytes) · 09", "Segunda variante de 8 dígitos decimales. El fabricante no documenta la diferencia con la 0E; se confirma pasando una tarjeta. Con DESFire (UID de 7 bytes) recorta el número: no sirve para este sistema.", null),
            new WlFormat(0x08, "5 no. in D", "Decimal de 5 dígitos con los 2 últimos bytes (número de tarjeta de Wiegand 26). Con DESFire (UID de 7 bytes) recorta el número: no sirve para este sistema.", delegate { byte[] f = Sample.Take(u, 0, 4); return Sample.D(Sample.Take(f, 2, 2), 5); }),
            new WlFormat(0x00, "2H4D + 2H4D", "Dos bloques de 2 caracteres hex + 4 dígitos decimales. Formato antiguo de algunos sistemas; sin ejemplo fiable. Con DESFire (UID de 7 bytes) recorta el número: no sirve para este sistema.", null),
        };

        Card c = new Card("Formato de salida");
        c.Controls.Add(UiKit.Text("Debajo de cada formato, lo que saldría con una tarjeta de ejemplo. Pasa el ratón por la «i» para más detalle.", Theme.Gray, Theme.Base, 0));
        // The 19-digit tile is added to the group first so it gets group index 0; it is also the
        // default selection set at the end of this method.
        wlKr19 = wlGroup.Add(new Tile("19 dígitos (KR610D) · vía conversor",
            "Lector en 14 HEX + conversor → " + Conv.Apply(rule, Sample.Uid), Kr19Tip("14 no. in HEX (7 byte)"), 836, true));
        c.Controls.Add(wlKr19);
        List<Control> tiles = new List<Control>();
        foreach (WlFormat f in wlFormats) {
            string ex = f.Example != null ? f.Example() : null;
            // Each tooltip shows the code as two hex digits, so it can be matched against the
            // values logged by writes and reads.
            Tile t = wlGroup.Add(new Tile(f.Name, ex ?? "se ve al pasar una tarjeta", f.Name + "  (código " + f.Code.ToString("X2") + ")\n" + f.Info + "\n\nEjemplo con la tarjeta 04 A1 B2 C3 D4 E5 F6:\n" + (ex ?? "sin ejemplo: se ve al pasar una tarjeta"), 272, false));
            tiles.Add(t);
        }
        c.Controls.Add(UiKit.Grid(3, tiles));
        wlManualTile = wlGroup.Add(new Tile("Código manual (hex)", "formatos ocultos: 04, 10, 11…",
            "Formatos ocultos.\nEl software original usa los códigos 00-03 y 05-0F. El 04 y los 10 en adelante no aparecen en pantalla, pero el firmware podría tenerlos.\nGraba uno, pasa una tarjeta por la caja de prueba y mira qué sale. Al terminar, vuelve a grabar un formato conocido.", 272, false));
        wlManual = new Field(null, "04", 60, Theme.Mono);
        wlManual.Margin = new Padding(0, 12, 10, 0);
        Btn next = new Btn("Probar siguiente código", false);
        next.Margin = new Padding(0, 10, 0, 0);
        // Moves the manual code to the next value that is not a listed format and writes it
        // straight away: from «04», codes 05 to 0F are all listed, so it jumps to «10». A non-hex
        // field makes Convert.ToByte throw, and the error is logged.
        next.Click += delegate {
            try {
                byte v = Convert.ToByte(wlManual.Value.Trim(), 16);
                do { v++; } while (wlFormats.Exists(delegate(WlFormat x) { return x.Code == v; }));
                wlManual.Value = v.ToString("X2");
                wlGroup.Select(wlManualTile); WlSet();
            } catch (Exception ex) { Log("Código no válido: " + ex.Message); }
        };
        c.Controls.Add(UiKit.Row(wlManualTile, wlManual, next));
        wlManual.Box.TextChanged += delegate { UpdateWlPreview(); };
        // Group changes and manual-code edits only redraw the preview; nothing is sent until
        // «Grabar» or the next-code button.
        wlGroup.Changed += UpdateWlPreview;

        Card opt = new Card("Opciones");
        wlSemi = new Toggle("Añadir «;» delante");
        wlQ = new Toggle("Añadir «?» al final");
        wlComma = new Toggle("Añadir «,» en medio");
        wlEnter = new Toggle("Añadir «Enter» al final"); wlEnter.Checked = true;
        opt.Controls.Add(WithInfo(wlSemi, "Añade un punto y coma delante del número.\nEjemplo: ;04A1B2C3D4E5F6"));
        opt.Controls.Add(WithInfo(wlQ, "Añade un signo de interrogación al final.\nEjemplo: 04A1B2C3D4E5F6?"));
        opt.Controls.Add(WithInfo(wlComma, "Inserta una coma en mitad del número (la posición exacta depende del formato).\nEjemplo: 04A1B2C,3D4E5F6"));
        opt.Controls.Add(WithInfo(wlEnter, "Pulsa Enter al terminar cada lectura. Necesario para el conversor y para la mayoría de programas."));
        wlBuzz = new Segmented(new string[] { "Fuerte", "Suave" }, 80);
        opt.Controls.Add(Labeled("Zumbador", wlBuzz, new InfoIcon("Volumen del pitido al leer una tarjeta.")));
        wlUserOn = new Toggle("Byte de usuario");
        wlUser = new Field(null, "2B", 56, Theme.Mono);
        opt.Controls.Add(UiKit.Row(wlUserOn, wlUser, new InfoIcon("El software original envía este byte al lector junto con la configuración. El fabricante no documenta qué hace: déjalo desactivado salvo que se pida.")));
        wlId = new Field(null, "00", 56, Theme.Mono);
        opt.Controls.Add(Labeled("ID del lector", wlId, new InfoIcon("Dirección del lector en hexadecimal. Es 00 salvo que alguien la haya cambiado.")));
        foreach (Toggle t in new Toggle[] { wlSemi, wlQ, wlComma, wlEnter })
            t.CheckedChanged += delegate { UpdateWlPreview(); };

        Card pc = new Card("Vista previa y prueba");
        pc.Controls.Add(UiKit.Text("Lo que escribirá el lector con la tarjeta 04 A1 B2 C3 D4 E5 F6:", Theme.Gray, Theme.Base, 420));
        wlPreview = UiKit.Text("", Theme.RedDark, Theme.MonoBig, 440);
        pc.Controls.Add(wlPreview);
        wlPreviewNote = UiKit.Text("", Theme.Gray, Theme.Small, 420);
        pc.Controls.Add(wlPreviewNote);
        pc.Controls.Add(UiKit.Gap(10));
        pc.Controls.Add(UiKit.Text("Caja de prueba · pasa aquí una tarjeta después de grabar", Theme.Text, Theme.Bold, 420));
        wlTest = new TestBox();
        Field tf = new Field(wlTest, "", 420, Theme.Mono);
        pc.Controls.Add(tf);
        wlTestPhys = UiKit.Text("", Theme.Text, Theme.Mono, 420);
        wlTestWin = UiKit.Text("", Theme.Gray, Theme.Small, 420);
        pc.Controls.Add(wlTestPhys);
        pc.Controls.Add(wlTestWin);
        // The test box reports both the physical keys and the text Windows produced; comparing the
        // two shows whether the keyboard layout changed any character.
        wlTest.Scanned += delegate(string phys, string win) {
            wlTestPhys.Text = "Lector: " + phys + "  (" + phys.Length + " caracteres)";
            wlTestWin.Text = (phys == win) ? "Windows lo ha escrito igual." : "Windows escribió «" + win + "»: la distribución del teclado cambia algún carácter.";
            Log("Prueba · lector envió «" + phys + "» (" + phys.Length + " car.) · Windows escribió «" + win + "»");
        };

        Card run = new Card(null);
        Btn set = new Btn("Grabar en el lector", true);
        set.Click += delegate { WlSet(); };
        Btn rd = new Btn("Leer configuración", false);
        rd.Click += delegate { WlRead(); };
        InfoIcon runInfo = new InfoIcon("«Leer» muestra lo que tiene grabado el lector ahora. «Grabar» envía el formato y las opciones de esta pantalla.");
        runInfo.Margin = new Padding(6, 14, 0, 0);
        run.Controls.Add(UiKit.Row(set, rd, runInfo));

        wlGroup.Select(wlKr19);
        return Stack(c, Side(opt, pc), run);
    }
    /// <summary>
    /// Returns early until its labels exist, because the rule and tile handlers can fire while the
    /// page is still being built. It refreshes the 19-digit tile's subtitle and tip, then shows
    /// either the converter output or the selected format's example with the chosen options; the
    /// middle-semicolon option belongs to the other page and is passed as false.
    /// </summary>
    void UpdateWlPreview() {
        if (wlPreview == null || wlPreviewNote == null) return;
        if (wlKr19 != null) { wlKr19.SetSub("Lector en 14 HEX + conversor → " + Conv.Apply(rule, Sample.Uid)); wlKr19.SetTip(Kr19Tip("14 no. in HEX (7 byte)")); }
        if (wlGroup.Is(wlKr19)) {
            wlPreview.Text = Conv.Apply(rule, Sample.Uid) + " ⏎";
            wlPreviewNote.Text = "Lo escribe el conversor en CVSecurity. El lector saca 04A1B2C3D4E5F6 ⏎.";
            return;
        }
        wlPreviewNote.Text = "Orientativo hasta confirmarlo con una tarjeta real.";
        // The group index minus one maps into wlFormats. The 19-digit tile (index 0) has been
        // handled above, and the manual tile falls past the end of the list, which leaves ex null.
        int idx = wlGroup.Index - 1; string ex = null;
        if (idx >= 0 && idx < wlFormats.Count && wlFormats[idx].Example != null) ex = wlFormats[idx].Example();
        wlPreview.Text = ex == null ? "(se ve al pasar una tarjeta)" : Sample.WithOptions(ex, wlSemi.Checked, false, wlQ.Checked, wlComma.Checked, wlEnter.Checked);
    }
    /// <summary>
    /// An index from 1 to 15 gives a listed code. Any other index, in practice the manual tile,
    /// parses the manual field as hex, which throws on bad input; WlSet catches that.
    /// </summary>
    byte WlFormatCode() { int i = wlGroup.Index - 1; return (i >= 0 && i < wlFormats.Count) ? wlFormats[i].Code : Convert.ToByte(wlManual.Value.Trim(), 16); }

    /// <summary>
    /// The 19-digit choice always writes format 01 and forces the semicolon, question mark and
    /// comma options off and Enter on, so the screen shows what is sent. The payload is nine bytes:
    /// 82, the format code, four option flags, the buzzer flag (1 for loud), a fixed 01, and the
    /// user byte or 00. For the 19-digit choice with a loud buzzer and the user byte off, that is
    /// 82 01 00 00 00 01 01 01 00. A first reply byte of 00 counts as success.
    /// </summary>
    void WlSet() {
        try {
            bool kr19 = wlGroup.Is(wlKr19);
            byte code = kr19 ? (byte)0x01 : WlFormatCode();
            if (kr19) {
                wlSemi.Checked = false; wlQ.Checked = false; wlComma.Checked = false; wlEnter.Checked = true;
            }
            byte ub = wlUserOn.Checked ? Convert.ToByte(wlUser.Value.Trim(), 16) : (byte)0;
            byte[] cfg = new byte[] { 0x82, code, B(wlSemi), B(wlQ), B(wlComma), B(wlEnter), (wlBuzz.Index == 0) ? (byte)1 : (byte)0, 0x01, ub };
            Log("Marca blanca · grabar: formato " + code.ToString("X2") + ", ';' " + B(wlSemi) + ", '?' " + B(wlQ) + ", ',' " + B(wlComma) + ", Enter " + B(wlEnter) + ", zumbador " + (wlBuzz.Index == 0 ? "fuerte" : "suave"));
            // The reader ID field is parsed as hex and passed with the payload to ProtoWL.Frame; a
            // bad ID throws and is logged by the catch.
            byte[] e = Transact(ProtoWL.Frame(Convert.ToByte(wlId.Value.Trim(), 16), cfg), ProtoWL.Parse, "Marca blanca · grabar");
            if (e == null)
                Log("El lector no responde (protocolo marca blanca).");
            else if (e.Length > 0 && e[0] == 0x00 && kr19)
                GoToConverter("Lector grabado en «14 no. in HEX (7 byte)» con Enter. Conversor a 19 dígitos activado.");
            else if (e.Length > 0 && e[0] == 0x00)
                Log("Formato " + code.ToString("X2") + " grabado. Respuesta: " + Hex.Of(e) + ". Pasa una tarjeta por la caja de prueba para comprobarlo.");
            else
                Log("El lector respondió con error: " + Hex.Of(e));
        } catch (Exception ex) { Log("Error: " + ex.Message); }
    }
    /// <summary>
    /// Sends the single byte 83 and needs at least seven reply bytes: byte 2 is the format code and
    /// bytes 3 to 6 are the semicolon, question mark, comma and Enter flags. A listed code selects
    /// its tile at group index i+1, and an unlisted one goes into the manual field and selects the
    /// manual tile. Only these five bytes update the controls.
    /// </summary>
    void WlRead() {
        try {
            byte[] e = Transact(ProtoWL.Frame(Convert.ToByte(wlId.Value.Trim(), 16), new byte[] { 0x83 }), ProtoWL.Parse, "Marca blanca · leer");
            if (e == null) { Log("El lector no responde (protocolo marca blanca)."); return; }
            Log("Marca blanca · datos leídos: " + Hex.Of(e));
            if (e.Length <= 6) { Log("Respuesta corta, no se puede interpretar."); return; }
            byte fmt = e[2];
            int i = wlFormats.FindIndex(delegate(WlFormat x) { return x.Code == fmt; });
            if (i >= 0) wlGroup.Select(wlGroup.Items[i + 1]);
            else { wlManual.Value = fmt.ToString("X2"); wlGroup.Select(wlManualTile); }
            wlSemi.Checked = e[3] != 0;
            wlQ.Checked = e[4] != 0;
            wlComma.Checked = e[5] != 0;
            wlEnter.Checked = e[6] != 0;
            Log("Configuración leída: formato " + fmt.ToString("X2") + (i >= 0 ? " (" + wlFormats[i].Name + ")" : " (no está en el software original)") + ", ';' " + e[3] + ", '?' " + e[4] + ", ',' " + e[5] + ", Enter " + e[6]);
        } catch (Exception ex) { Log("Error: " + ex.Message); }
    }
    /// <summary>
    /// Turns a toggle into the 0/1 flag byte used in both reader payloads.
    /// </summary>
    static byte B(Toggle t) { return t.Checked ? (byte)1 : (byte)0; }

    // --- ZKTeco CR20M / CR20MD ---
    string ZkExample(int idx) {
        // Computes the sample output for format idx under the current Order and Bytes choices:
        // offset 0 or 3 takes the first or last four bytes of the sample UID, which are reversed
        // when Order is «Inverso». The variants at 6 and 7 preview like 0 and 1, case 5 shows the
        // whole UID plus a note for the extra byte, and case 4 returns null. The null checks let
        // it run before the segmented controls exist.
        byte[] u = Sample.Uid;
        bool fix4 = zkBytes != null && zkBytes.Index == 1;
        bool rv = zkOrder != null && zkOrder.Index == 1;
        byte[] f4 = fix4 ? Sample.Take(u, 3, 4) : Sample.Take(u, 0, 4);
        if (rv) f4 = Sample.Rev(f4);
        switch (idx) {
            case 0: case 6: return Sample.D(f4, 10);
            case 1: case 7: return Sample.H(f4);
            case 2: return Sample.D(Sample.Take(f4, 1, 3), 8);
            case 3: return "00" + Sample.D(Sample.Take(f4, 1, 3), 8);
            case 5: return Sample.H(rv ? Sample.Rev(u) : u) + " + 1 byte";
            default: return null;
        }
    }

    /// <summary>
    /// Same layout as the white-label page: the 19-digit tile first at group index 0, one tile per
    /// ZkNames entry in a three-column grid, options and preview side by side, action buttons, the
    /// command test card and the raw editor. Every option change runs UpdateZkPreview, which also
    /// rewrites each tile's subtitle, because the examples depend on Order and Bytes.
    /// </summary>
    Control BuildZk() {
        Card c = new Card("Formato de salida");
        c.Controls.Add(UiKit.Text("Debajo de cada formato, lo que saldría con una tarjeta de ejemplo y las opciones actuales.", Theme.Gray, Theme.Base, 0));
        zkKr19 = zkGroup.Add(new Tile("19 dígitos (KR610D) · vía conversor",
            "Lector en 8 bytes HEX + conversor → " + Conv.Apply(rule, Sample.Uid), Kr19Tip("8 bytes hexadecimal"), 836, true));
        c.Controls.Add(zkKr19);
        List<Control> tl = new List<Control>();
        for (int i = 0; i < ZkNames.Length; i++) {
            Tile t = zkGroup.Add(new Tile(ZkNames[i], "", ZkNames[i] + "\n" + ZkInfo[i], 272, false));
            zkTiles.Add(t);
            tl.Add(t);
        }
        c.Controls.Add(UiKit.Grid(3, tl));
        zkGroup.Changed += UpdateZkPreview;
        Card opt = new Card("Opciones");
        zkSemiBefore = new Toggle("Añadir «;» delante");
        zkSemiMiddle = new Toggle("Añadir «;» en medio");
        zkQ = new Toggle("Añadir «?» al final");
        zkEnter = new Toggle("Añadir «Enter» al final"); zkEnter.Checked = true;
        opt.Controls.Add(WithInfo(zkSemiBefore, "Añade un punto y coma delante del número."));
        opt.Controls.Add(WithInfo(zkSemiMiddle, "Inserta un punto y coma en mitad del número."));
        opt.Controls.Add(WithInfo(zkQ, "Añade un signo de interrogación al final."));
        opt.Controls.Add(WithInfo(zkEnter, "Pulsa Enter al terminar cada lectura. Necesario para el conversor y para la mayoría de programas."));
        zkOrder = new Segmented(new string[] { "Normal", "Inverso" }, 86);
        opt.Controls.Add(Labeled("Orden", zkOrder, new InfoIcon("Orden de los bytes en la salida.\nEjemplo con 4 bytes: 04A1B2C3 (normal) o C3B2A104 (inverso).")));
        zkBytes = new Segmented(new string[] { "Primeros 4", "Últimos 4" }, 96);
        opt.Controls.Add(Labeled("Bytes", zkBytes, new InfoIcon("En los formatos de 4 bytes, qué parte del UID de 7 bytes se usa.\nEjemplo: 04A1B2C3 (primeros) o C3D4E5F6 (últimos).")));
        foreach (Toggle t in new Toggle[] { zkSemiBefore, zkSemiMiddle, zkQ, zkEnter })
            t.CheckedChanged += delegate { UpdateZkPreview(); };
        zkOrder.Changed += delegate { UpdateZkPreview(); };
        zkBytes.Changed += delegate { UpdateZkPreview(); };
        Card pc = new Card("Vista previa");
        pc.Controls.Add(UiKit.Text("Lo que escribirá el lector con la tarjeta 04 A1 B2 C3 D4 E5 F6:", Theme.Gray, Theme.Base, 420));
        zkPreview = UiKit.Text("", Theme.RedDark, Theme.MonoBig, 440);
        pc.Controls.Add(zkPreview);
        zkPreviewNote = UiKit.Text("", Theme.Gray, Theme.Small, 420);
        pc.Controls.Add(zkPreviewNote);
        Card run = new Card(null);
        Btn set = new Btn("Grabar en el lector", true);
        set.Click += delegate { ZkSetFromUi(); };
        Btn rd = new Btn("Leer configuración", false);
        rd.Click += delegate { ZkGet(); };
        Btn fac = new Btn("Valores de fábrica", false);
        fac.Click += delegate { ZkFactory(); };
        InfoIcon facInfo = new InfoIcon("«Valores de fábrica» hace lo mismo que el botón FactoryDefault del software de ZKTeco: 10 dígitos decimal (compat. 0x88), orden inverso, primeros 4 bytes y Enter al final. Lo graba directamente en el lector.");
        facInfo.Margin = new Padding(6, 14, 0, 0);
        run.Controls.Add(UiKit.Row(set, rd, fac, facInfo));

        Card raw = new Card("Avanzado · parámetros en crudo");
        raw.Controls.Add(UiKit.Text("Tras «Leer configuración» aparecen aquí todos los bytes que devuelve el lector. El software original usa 14; si salen más, pueden ser opciones ocultas.", Theme.Gray, Theme.Base, 840));
        zkRaw = new Field(null, "", 620, Theme.Mono);
        Btn rawG = new Btn("Grabar crudo", false);
        // Sends the hex in the raw field as the whole configuration payload, skipping the 14-byte
        // layout built by ZkSetFromUi, so any length goes to ZkSet as typed.
        rawG.Click += delegate {
            try { ZkSet(Hex.Parse(zkRaw.Value)); }
            catch (Exception ex) { Log("Hex no válido: " + ex.Message); }
        };
        InfoIcon rawInfo = new InfoIcon("Bytes 0-7: un indicador por formato (solo uno a 01).\n8: «;» delante · 9: «;» en medio · 10: «?» al final · 11: Enter · 12: 01 = orden normal · 13: 01 = primeros 4 bytes.\nÚsalo solo para pruebas.");
        rawInfo.Margin = new Padding(6, 14, 0, 0);
        raw.Controls.Add(UiKit.Row(zkRaw, rawG, rawInfo));

        zkGroup.Select(zkKr19);
        return Stack(c, Side(opt, pc), run, BuildZkCommand(), raw);
    }

    /// <summary>
    /// Test card that sends single commands through ZkCmd: reading and setting the mode, one-shot
    /// and continuous UID reads, a few fixed commands, and a free command byte with optional hex
    /// data. Continuous reading is a 400 ms timer that calls ZkReadUid(true).
    /// </summary>
    Control BuildZkCommand() {
        Card c = new Card("Pruebas · modo comando");
        c.Controls.Add(UiKit.Text("Para el programa en segundo plano: comprobar si el PC puede leer la tarjeta directamente y si el lector deja de teclear en un modo concreto.", Theme.Gray, Theme.Base, 840));
        Btn readMode = new Btn("Leer modo", false);
        readMode.Click += delegate { ZkCmd(0x0A, new byte[0], "ZKTeco · leer modo"); };
        Btn mode0 = new Btn("Poner modo 0", false);
        mode0.Click += delegate { ZkCmd(0x09, new byte[] { 0 }, "ZKTeco · modo 0"); };
        Btn mode1 = new Btn("Poner modo 1", false);
        mode1.Click += delegate { ZkCmd(0x09, new byte[] { 1 }, "ZKTeco · modo 1"); };
        InfoIcon modeInfo = new InfoIcon("Modo de trabajo del lector (comando 09 de ZKTeco). En uno de los dos modos el lector debería dejar de escribir solo al pasar la tarjeta. Pruébalo con el Bloc de notas: pon un modo, pasa la tarjeta y mira si escribe.");
        modeInfo.Margin = new Padding(6, 14, 0, 0);
        c.Controls.Add(UiKit.Row(readMode, mode0, mode1, modeInfo));

        Btn rd = new Btn("Leer UID", true);
        rd.Click += delegate { ZkReadUid(false); };
        zkPoll = new Toggle("Lectura continua");
        InfoIcon uidInfo = new InfoIcon("Pide al lector el UID de la tarjeta que tiene encima (comando 0C de ZKTeco). Con «Lectura continua» lo pregunta cada 0,4 s y avisa cuando cambia. Así es como trabajaría el programa en segundo plano.");
        uidInfo.Margin = new Padding(6, 14, 0, 0);
        FlowLayoutPanel pollRow = UiKit.Row(zkPoll);
        pollRow.Margin = new Padding(6, 6, 0, 0);
        c.Controls.Add(UiKit.Row(rd, pollRow, uidInfo));
        zkUidLabel = UiKit.Text("UID: —", Theme.Text, Theme.Mono, 840);
        c.Controls.Add(zkUidLabel);
        c.Controls.Add(UiKit.Gap(8));
        c.Controls.Add(UiKit.Text("Más comandos del lector (sacados de ICReader.dll de ZKTeco)", Theme.Text, Theme.Bold, 840));
        Btn beep = new Btn("Pitido", false);
        beep.Click += delegate { ZkCmd(0x11, new byte[] { 5, 1 }, "ZKTeco · pitido"); };
        Btn open = new Btn("Abrir antena", false);
        open.Click += delegate { ZkCmd(0x0D, new byte[0], "ZKTeco · abrir antena"); };
        Btn close = new Btn("Cerrar antena", false);
        close.Click += delegate { ZkCmd(0x0E, new byte[0], "ZKTeco · cerrar antena"); };
        Btn cpu = new Btn("UID tarjeta CPU A", false);
        cpu.Click += delegate { ZkCmd(0x50, new byte[0], "ZKTeco · UID CPU tipo A (50)"); };
        Btn sup = new Btn("Tarjetas soportadas", false);
        sup.Click += delegate { ZkCmd(0x14, new byte[0], "ZKTeco · tarjetas soportadas (14)"); };
        InfoIcon moreInfo = new InfoIcon("«Pitido» sirve para comprobar que el lector obedece (debe pitar). La DESFire es una tarjeta «CPU tipo A»: si «Leer UID» no la ve, prueba «UID tarjeta CPU A». En modo comando puede que haya que abrir antes la antena.");
        moreInfo.Margin = new Padding(6, 14, 0, 0);
        c.Controls.Add(UiKit.Row(beep, open, close, cpu, sup, moreInfo));
        Field rawCmd = new Field(null, "0C", 56, Theme.Mono);
        Field rawData = new Field(null, "", 260, Theme.Mono);
        Btn send = new Btn("Enviar", false);
        send.Click += delegate {
            // The command field is parsed as one hex byte and empty data sends no payload; a parse
            // failure in either field is logged as invalid hex.
            try { ZkCmd(Convert.ToByte(rawCmd.Value.Trim(), 16), rawData.Value.Trim().Length == 0 ? new byte[0] : Hex.Parse(rawData.Value), "ZKTeco · comando " + rawCmd.Value.Trim().ToUpperInvariant()); }
            catch (Exception ex) { Log("Hex no válido: " + ex.Message); }
        };
        InfoIcon sendInfo = new InfoIcon("Envía cualquier comando al lector. Solo para pruebas guiadas.");
        sendInfo.Margin = new Padding(6, 14, 0, 0);
        c.Controls.Add(UiKit.Row(Labeled("Comando / datos", rawCmd, rawData), send, sendInfo));
        pollTimer = new Timer(); pollTimer.Interval = 400;
        pollTimer.Tick += delegate { ZkReadUid(true); };
        // Toggling clears lastUid, so the first read after polling starts logs the card even if it
        // was seen before.
        zkPoll.CheckedChanged += delegate {
            lastUid = "";
            if (zkPoll.Checked) pollTimer.Start(); else pollTimer.Stop();
        };
        return c;
    }

    // Envía un comando y muestra la respuesta en bruto en el registro.
    byte[] ZkCmd(byte cmd, byte[] data, string what) {
        // Frames cmd and data for address 00, runs the frame through Transact, and logs the first
        // reply byte as status and the rest as data unless quiet is set. Returns the parsed reply,
        // or null.
        byte[] r = Transact(ProtoZK.Frame(0x00, cmd, data), ProtoZK.Parse, what);
        if (!quiet) Log(r == null ? what + ": sin respuesta." : what + ": estado " + r[0].ToString("X2") + (r.Length > 1 ? ", datos " + Hex.Of(r, 1, r.Length - 1) : ""));
        return r;
    }

    // Lee el UID de la tarjeta encima del lector (comando 0C).
    // Respuesta: estado, tipo y a continuación el UID.
    void ZkReadUid(bool polling) {
        // The reply is a status byte, a card-type byte and the UID; a status other than 00, or
        // fewer than three bytes, counts as no card. Seven-byte UIDs also show the rule applied to
        // the UID and to its reverse. While polling, quiet hides per-request logs, a UID is logged
        // only when its hex differs from lastUid, and a missing reply unticks the toggle, which
        // stops the timer. The finally block always restores quiet.
        quiet = polling;
        try {
            byte[] r = ZkCmd(0x0C, new byte[0], "ZKTeco · leer UID");
            if (r == null) {
                if (polling) { zkPoll.Checked = false; Log("Lectura continua parada: el lector no responde."); }
                return;
            }
            if (r[0] != 0 || r.Length < 3) { zkUidLabel.Text = "UID: sin tarjeta (estado " + r[0].ToString("X2") + ")"; lastUid = ""; return; }
            byte type = r[1];
            byte[] uid = new byte[r.Length - 2];
            Array.Copy(r, 2, uid, 0, uid.Length);
            string h = Sample.H(uid);
            string conv = uid.Length == 7
                ? Conv.Apply(rule, uid) + "  (normal)  ·  " + Conv.Apply(rule, Sample.Rev(uid)) + "  (invertido)"
                : "—";
            zkUidLabel.Text = "UID: " + Hex.Of(uid) + "   tipo " + type.ToString("X2") + "\nRegla actual → " + conv;
            if (h != lastUid) { Log("UID leído por comando: " + Hex.Of(uid) + " (tipo " + type.ToString("X2") + ", " + uid.Length + " bytes)"); lastUid = h; }
        } finally { quiet = false; }
    }

    /// <summary>
    /// Position in ZkNames, or -1 for the 19-digit tile.
    /// </summary>
    int ZkFormatIndex() { return zkGroup.Index - 1; }

    /// <summary>
    /// Returns early until the controls it reads exist. It rewrites every format tile's subtitle
    /// and tip from ZkExample with the current options, refreshes the 19-digit tile from the rule,
    /// then fills the preview with either the converter output or the selected format plus options;
    /// the comma option belongs to the other page and is passed as false.
    /// </summary>
    void UpdateZkPreview() {
        if (zkPreview == null || zkOrder == null || zkPreviewNote == null) return;
        for (int i = 0; i < zkTiles.Count; i++) {
            string ex = ZkExample(i);
            zkTiles[i].SetSub(ex ?? "se ve al pasar una tarjeta");
            zkTiles[i].SetTip(ZkNames[i] + "\n" + ZkInfo[i] + "\n\nEjemplo con la tarjeta 04 A1 B2 C3 D4 E5 F6 y las opciones actuales:\n" + (ex ?? "sin ejemplo: se ve al pasar una tarjeta"));
        }
        if (zkKr19 != null) { zkKr19.SetSub("Lector en 8 bytes HEX + conversor → " + Conv.Apply(rule, Sample.Uid)); zkKr19.SetTip(Kr19Tip("8 bytes hexadecimal")); }
        if (zkGroup.Is(zkKr19)) {
            zkPreview.Text = Conv.Apply(rule, Sample.Uid) + " ⏎";
            zkPreviewNote.Text = "Lo escribe el conversor en CVSecurity. El lector saca el UID en 16 caracteres hex ⏎.";
            return;
        }
        zkPreviewNote.Text = "Orientativo hasta confirmarlo con una tarjeta real.";
        int i2 = ZkFormatIndex();
        string ex2 = i2 >= 0 ? ZkExample(i2) : null;
        zkPreview.Text = ex2 == null ? "(se ve al pasar una tarjeta)"
            : Sample.WithOptions(ex2, zkSemiBefore.Checked, zkSemiMiddle.Checked, zkQ.Checked, false, zkEnter.Checked);
    }

    /// <summary>
    /// Sends command 09 with value 1 before each configuration read or write, the same request as
    /// the «Poner modo 1» button. Any reply other than status 00 is logged and makes the caller
    /// stop.
    /// </summary>
    bool ZkWorkmode() {
        byte[] chk = Transact(ProtoZK.Frame(0x00, 0x09, new byte[] { 1 }), ProtoZK.Parse, "ZKTeco · modo de trabajo");
        if (chk == null || chk[0] != 0x00) {
            Log("El lector no responde al protocolo ZKTeco" + (chk == null ? "." : " (estado " + chk[0].ToString("X2") + ")."));
            return false;
        }
        return true;
    }
    /// <summary>
    /// Reads the configuration with command 13 and strips the status byte. Bytes 0 to 7 are the
    /// format flags, and each one equal to 1 selects its tile, so if several are set the last one
    /// wins. Options are applied only when at least 14 bytes come back; byte 12 equal to 1 means
    /// normal order, and byte 13 equal to 1 means the first four bytes. Every returned byte,
    /// including any past 14, appears in the raw field.
    /// </summary>
    void ZkGet() {
        try {
            if (!ZkWorkmode()) return;
            byte[] e = Transact(ProtoZK.Frame(0x00, 0x13, new byte[0]), ProtoZK.Parse, "ZKTeco · leer");
            if (e == null || e[0] != 0x00) { Log("ZKTeco: error leyendo la configuración."); return; }
            byte[] cfg = new byte[e.Length - 1];
            Array.Copy(e, 1, cfg, 0, cfg.Length);
            zkRaw.Value = Hex.Of(cfg);
            for (int i = 0; i < 8 && i < cfg.Length; i++)
                if (cfg[i] == 1) zkGroup.Select(zkTiles[i]);
            if (cfg.Length >= 14) {
                zkSemiBefore.Checked = cfg[8] == 1;
                zkSemiMiddle.Checked = cfg[9] == 1;
                zkQ.Checked = cfg[10] == 1;
                zkEnter.Checked = cfg[11] == 1;
                zkOrder.Index = (cfg[12] == 1) ? 0 : 1;
                zkBytes.Index = (cfg[13] == 1) ? 0 : 1;
            }
            Log("ZKTeco: configuración leída (" + cfg.Length + " bytes" + (cfg.Length > 14 ? ", más de los 14 que usa el software original" : "") + "): " + Hex.Of(cfg));
        } catch (Exception ex) { Log("Error: " + ex.Message); }
    }
    /// <summary>
    /// Builds the 14-byte payload laid out in the raw editor's tooltip: one format flag, four
    /// option flags, then order and byte choice. The 19-digit choice forces format 5, Enter, normal
    /// order and the first bytes, giving 00 00 00 00 00 01 00 00 00 00 00 01 01 01, and moves to
    /// the converter only if the write succeeded.
    /// </summary>
    void ZkSetFromUi() {
        byte[] cfg = new byte[14];
        if (zkGroup.Is(zkKr19)) {
            // El 19 dígitos lo hace el conversor: el lector sale en 8 bytes HEX + Enter.
            zkSemiBefore.Checked = false; zkSemiMiddle.Checked = false; zkQ.Checked = false;
            zkEnter.Checked = true; zkOrder.Index = 0; zkBytes.Index = 0;
            cfg[5] = 1; cfg[11] = 1; cfg[12] = 1; cfg[13] = 1;
            if (ZkSet(cfg)) GoToConverter("Lector grabado en «8 bytes hexadecimal» con Enter. Conversor a 19 dígitos activado.");
            return;
        }
        int i = ZkFormatIndex();
        if (i >= 0 && i < 8) cfg[i] = 1;
        cfg[8] = B(zkSemiBefore); cfg[9] = B(zkSemiMiddle); cfg[10] = B(zkQ); cfg[11] = B(zkEnter);
        cfg[12] = (zkOrder.Index == 0) ? (byte)1 : (byte)0;
        cfg[13] = (zkBytes.Index == 0) ? (byte)1 : (byte)0;
        ZkSet(cfg);
    }
    /// <summary>
    /// Sets the controls to format 6, reversed order, the first four bytes and Enter only, then
    /// writes through ZkSetFromUi. The payload is 00 00 00 00 00 00 01 00 00 00 00 01 00 01, and
    /// the screen matches what the reader holds.
    /// </summary>
    void ZkFactory() {
        zkGroup.Select(zkTiles[6]);
        zkOrder.Index = 1; zkBytes.Index = 0;
        zkSemiBefore.Checked = false; zkSemiMiddle.Checked = false; zkQ.Checked = false; zkEnter.Checked = true;
        ZkSetFromUi();
    }
    /// <summary>
    /// Writes d as the configuration with command 12 after the work-mode step, and returns true
    /// only when the reply's status byte is 00. Exceptions are logged and reported as false.
    /// </summary>
    bool ZkSet(byte[] d) {
        try {
            if (!ZkWorkmode()) return false;
            byte[] e = Transact(ProtoZK.Frame(0x00, 0x12, d), ProtoZK.Parse, "ZKTeco · grabar");
            bool ok = e != null && e[0] == 0x00;
            Log(ok ? "ZKTeco: configuración grabada (" + Hex.Of(d) + "). Pasa una tarjeta para comprobarla." : "ZKTeco: error al grabar" + (e == null ? "." : " (estado " + e[0].ToString("X2") + ")."));
            return ok;
        } catch (Exception ex) { Log("Error: " + ex.Message); return false; }
    }

    // --- Diagnóstico: dispositivos detectados y registro completo ---
    Control BuildDiag() {
        // The device combo box holds the HidDevice objects filled in by FindDevices, and its
        // selection is what Transact tries first. The shared log textbox is sized and placed here,
        // so it must already exist when this runs.
        Card c = new Card("Dispositivo");
        devs = new ComboBox();
        devs.DropDownStyle = ComboBoxStyle.DropDownList;
        devs.Width = 660;
        devs.Font = Theme.Base;
        devs.FlatStyle = FlatStyle.Flat;
        Btn find = new Btn("Buscar lector", true);
        find.Click += delegate { FindDevices(false); };
        Btn all = new Btn("Ver todos los HID", false);
        all.Click += delegate { FindDevices(true); };
        InfoIcon findInfo = new InfoIcon("«Buscar lector» localiza los lectores compatibles (VID FFFF o 0416, PID 0035). «Ver todos los HID» lista todos los dispositivos USB HID, útil si el lector tiene otro identificador.");
        findInfo.Margin = new Padding(6, 14, 0, 0);
        c.Controls.Add(devs);
        c.Controls.Add(UiKit.Row(find, all, findInfo));
        Card lc = new Card("Registro");
        log.Size = new Size(840, 360);
        lc.Controls.Add(log);
        Btn cp = new Btn("Copiar registro", false);
        cp.Click += delegate { try { Clipboard.SetText(log.Text); Log("Registro copiado al portapapeles."); } catch {} };
        Btn cl = new Btn("Vaciar", false);
        cl.Click += delegate { log.Clear(); };
        lc.Controls.Add(UiKit.Row(cp, cl));
        return Stack(c, lc);
    }

    /// <summary>
    /// Reads the ini line by line and lets each rule= line replace the rule, so the last one wins.
    /// A missing file, or an error before any rule line loads, leaves the default rule from the
    /// field initializer.
    /// </summary>
    void LoadIni() {
        try {
            if (!File.Exists(Ini)) return;
            foreach (string line in File.ReadAllLines(Ini)) {
                if (line.StartsWith("rule=")) rule = Rule.Load(line.Substring(5));
            }
        } catch {}
    }
    /// <summary>
    /// Rewrites the whole file with only the current rule, so no other lines in it survive;
    /// failures are logged, not thrown.
    /// </summary>
    void SaveIni() {
        try { File.WriteAllText(Ini, "rule=" + rule.Save() + "\r\n"); }
        catch (Exception ex) { Log("No se pudo guardar la configuración: " + ex.Message); }
    }

    // --- dispositivos ---
    void FindDevices(bool any) {
        // Disposes the previous entries before clearing the list, then fills it with compatible
        // readers or, when any is set, with every HID interface. The first entry with a non-zero
        // FeatureLen wins the selection over index 0. The header says connected only if some
        // listed device has PID 35 hex, even when every HID device was listed.
        foreach (object o in devs.Items) ((HidDevice)o).Dispose();
        devs.Items.Clear();
        try {
            List<HidDevice> l = HidDevice.Find(any);
            foreach (HidDevice d in l) devs.Items.Add(d);
            Log(l.Count + " interfaz(es) HID" + (any ? " en total" : " de lector compatible"));
            foreach (HidDevice d in l) Log("   " + d);
            // Index 0 is selected first, so a list without feature-capable entries still has a
            // selection.
            if (devs.Items.Count > 0) devs.SelectedIndex = 0;
            // prefiere el que soporta feature report, si existe
            for (int i = 0; i < devs.Items.Count; i++)
                if (((HidDevice)devs.Items[i]).FeatureLen > 0) { devs.SelectedIndex = i; break; }
        } catch (Exception ex) { Log("No se pudo buscar el lector: " + ex.Message); }
        bool lector = false;
        foreach (object o in devs.Items) { HidDevice d = (HidDevice)o; if (d.Pid == 0x35) lector = true; }
        devStatus.Text = lector ? "●  Lector conectado" : "●  Sin lector";
        devStatus.ForeColor = lector ? Color.FromArgb(110, 215, 150) : Color.FromArgb(240, 130, 140);
    }

    // Prueba cada interfaz disponible hasta que responde algo reconocible.
    byte[] Transact(byte[] frame, Func<byte[], byte[]> parse, string what) {
        // Builds the try order: the selected device if it has a feature report, then the other
        // feature-capable devices, then the rest. For each, it writes the frame and polls up to
        // six reads, the first after 300 ms and each later one after 150 ms, so one device can
        // take about 1.05 s. The first reply the parse function accepts is returned; a failed read
        // moves on to the next device, and null means none answered. The wait cursor is reset in
        // finally.
        List<HidDevice> order = new List<HidDevice>();
        if (devs.SelectedItem != null && ((HidDevice)devs.SelectedItem).FeatureLen > 0) order.Add((HidDevice)devs.SelectedItem);
        foreach (object o in devs.Items) if (!order.Contains((HidDevice)o) && ((HidDevice)o).FeatureLen > 0) order.Add((HidDevice)o);
        foreach (object o in devs.Items) if (!order.Contains((HidDevice)o)) order.Add((HidDevice)o);   // por si el lector no lo anuncia
        // An empty list means FindDevices found nothing; no frame is sent.
        if (order.Count == 0) { Log("No hay lector conectado. Pulsa «Buscar lector»."); return null; }
        Cursor = Cursors.WaitCursor;
        try {
            foreach (HidDevice d in order) {
                if (!quiet) Log(what + "  TX → " + Hex.Of(frame));
                if (!d.Write(frame)) { Log("   No se pudo enviar (error " + System.Runtime.InteropServices.Marshal.GetLastWin32Error() + ")"); continue; }
                for (int k = 0; k < 6; k++) {
                    System.Threading.Thread.Sleep(k == 0 ? 300 : 150);
                    byte[] r = d.Read();
                    if (r == null) { Log("   No se pudo leer la respuesta (error " + System.Runtime.InteropServices.Marshal.GetLastWin32Error() + ")"); break; }
                    byte[] res = parse(r);
                    if (res != null) {
                        if (!quiet) Log(what + "  RX ← " + Hex.Of(r, 0, Math.Min(r.Length, 48)));
                        // Selecting the device that answered puts it first in line for the next
                        // exchange.
                        devs.SelectedItem = d;
                        return res;
                    }
                    if (k == 5) Log("   Respuesta no reconocida: " + Hex.Of(r, 0, Math.Min(r.Length, 48)));
                }
            }
            return null;
        } finally { Cursor = Cursors.Default; }
    }

    /// <summary>
    /// Reads «--page N» and «--height N» pairs. The loop stops before the last argument, so a flag
    /// without a value is ignored, and a value that fails to parse sets its target to 0. A positive
    /// height overrides the form's height after construction. UI-thread exceptions go through
    /// ThreadException and others through UnhandledException, both ending in Fatal; construction
    /// errors are caught directly.
    /// </summary>
    [STAThread]
    static void Main(string[] args) {
        int startPage = 0, height = 0;
        for (int i = 0; i < args.Length - 1; i++) {
            if (args[i] == "--page") int.TryParse(args[i + 1], out startPage);
            if (args[i] == "--height") int.TryParse(args[i + 1], out height);
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += delegate(object s, System.Threading.ThreadExceptionEventArgs e) { Fatal(e.Exception); };
        AppDomain.CurrentDomain.UnhandledException += delegate(object s, UnhandledExceptionEventArgs e) { Fatal(e.ExceptionObject as Exception); };
        try {
            MainForm f = new MainForm(startPage);
            if (height > 0) f.Height = height;
            Application.Run(f);
        } catch (Exception ex) { Fatal(ex); }
    }

    // Deja el registro del error en un fichero para poder diagnosticar sin consola.
    static void Fatal(Exception ex) {
        // Writes the time, OS, runtime version, bitness and exception text to GarnoVex_error.txt,
        // both in the temp folder and next to the executable. Each write has its own try, so one
        // failure does not stop the other, and the message box then shows the temp path. A null
        // exception, which the as-cast in the AppDomain handler can produce, gives an empty
        // message.
        string log = DateTime.Now + "\r\n" + Environment.OSVersion + "  .NET " + Environment.Version + "  " + (IntPtr.Size * 8) + " bits\r\n" + ex;
        string tmp = Path.Combine(Path.GetTempPath(), "GarnoVex_error.txt");
        try { File.WriteAllText(tmp, log); } catch {}
        try { File.WriteAllText(Path.Combine(Application.StartupPath, "GarnoVex_error.txt"), log); } catch {}
        MessageBox.Show("GarnoVex ha tenido un error.\n\n" + (ex == null ? "" : ex.Message) +
            "\n\nDetalle guardado en:\n" + tmp, "GarnoVex", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
}
}
