using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace GarnoVex
{
    /// <summary>
    /// The driver's settings: one key=value line each in settings.ini, in the user's
    /// application-data folder. A missing file, a missing key or a bad value keeps the default.
    /// </summary>
    internal class Settings
    {
        public bool Active = true;
        public string Lang = "es";
        // "kr610d": the reader types HEX and the driver converts it; "native": the reader's own format.
        public string Mode = "kr610d";
        public Rule Rule = new Rule();
        // A reader types a key every few ms, a person about every 120 ms.
        public int GapMs = 50;
        // Scan code that starts a reading: 0x27 is ';'.
        public uint Sentinel = 0x27;
        // Readings of 14 (7-byte UID) and 16 characters (88 + UID).
        public int MinLen = 14, MaxLen = 16;
        public bool LogReadings;
        public bool Enter = true;

        public bool Kr19 { get { return Mode == "kr610d"; } }

        static string FilePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ElsaFenUidDriver", "settings.ini"); }
        }

        public static Settings Load()
        {
            Settings s = new Settings();
            string[] lines;
            try { lines = File.ReadAllLines(FilePath); }
            catch { return s; }
            foreach (string line in lines)
            {
                // Split at the first '=' only.
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                string v = line.Substring(eq + 1).Trim();
                switch (line.Substring(0, eq).Trim().ToLowerInvariant())
                {
                    case "active": s.Active = Flag(v, s.Active); break;
                    case "lang": s.Lang = v; break;
                    case "mode": s.Mode = v; break;
                    case "rule": try { s.Rule = Rule.Load(v); } catch { } break;
                    case "gapms": s.GapMs = Num(v, s.GapMs); break;
                    case "sentinel":
                        // Hex, with or without 0x.
                        try { s.Sentinel = Convert.ToUInt32(v, 16); } catch { }
                        break;
                    case "minlen": s.MinLen = Num(v, s.MinLen); break;
                    case "maxlen": s.MaxLen = Num(v, s.MaxLen); break;
                    case "logreadings": s.LogReadings = Flag(v, s.LogReadings); break;
                    case "enter": s.Enter = Flag(v, s.Enter); break;
                }
            }
            return s;
        }

        static bool Flag(string v, bool def)
        {
            bool b;
            return bool.TryParse(v, out b) ? b : def;
        }

        static int Num(string v, int def)
        {
            int n;
            return int.TryParse(v, out n) ? n : def;
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllLines(FilePath, new string[]
                {
                    "active=" + (Active ? "true" : "false"),
                    "lang=" + Lang,
                    "mode=" + Mode,
                    "rule=" + Rule.Save(),
                    "gapms=" + GapMs,
                    "sentinel=0x" + Sentinel.ToString("X2"),
                    "minlen=" + MinLen,
                    "maxlen=" + MaxLen,
                    "logreadings=" + (LogReadings ? "true" : "false"),
                    "enter=" + (Enter ? "true" : "false")
                });
            }
            catch (Exception ex) { AppInfo.Log("No se pudo guardar la configuración: " + ex.Message); }
        }
    }

    /// <summary>Where the driver lives, its log, icons, autostart and reader parameters.</summary>
    static class AppInfo
    {
        public const string ProductName = "ElsaFen UID Reader Driver";
        // Per user, so no administrator rights are needed.
        public static readonly string InstallDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "ElsaFenUidDriver");
        public static readonly string InstalledExe = Path.Combine(InstallDir, "ElsaFenUidDriver.exe");
        public static readonly string LogFile = Path.Combine(InstallDir, "ElsaFenUidDriver.log");
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run", RunName = "ElsaFenUidDriver";
        static readonly object logLock = new object();

        /// <summary>Appends a time-stamped line. Called from timer and pool threads; never throws.</summary>
        public static void Log(string text)
        {
            lock (logLock)
            {
                try
                {
                    Directory.CreateDirectory(InstallDir);
                    File.AppendAllText(LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text + Environment.NewLine, Encoding.UTF8);
                }
                catch { }
            }
        }

        /// <summary>Red while active, gray while paused.</summary>
        public static Icon AppIcon(bool active)
        {
            // A one-entry 32-bit ICO is built in memory, so the Icon owns its data (Icon.FromHandle
            // would leak the handle on Windows) and Mono reads it too.
            const int s = 32, mask = s * s / 8;
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            // ICONDIR, then the single ICONDIRENTRY.
            w.Write((short)0); w.Write((short)1); w.Write((short)1);
            w.Write((byte)s); w.Write((byte)s); w.Write((short)0);
            w.Write((short)1); w.Write((short)32); w.Write(40 + s * s * 4 + mask); w.Write(22);
            // BITMAPINFOHEADER: the height counts the colour rows and the mask rows.
            w.Write(40); w.Write(s); w.Write(s * 2); w.Write((short)1); w.Write((short)32);
            w.Write(0); w.Write(s * s * 4 + mask); w.Write(0L); w.Write(0L);
            using (Bitmap b = Draw(s, active ? Theme.Red : Theme.Gray))
                for (int y = s - 1; y >= 0; y--)
                    for (int x = 0; x < s; x++) w.Write(b.GetPixel(x, y).ToArgb());
            // An empty AND mask: the alpha channel does the transparency.
            w.Write(new byte[mask]);
            ms.Position = 0;
            return new Icon(ms);
        }

        public static Image Logo()
        {
            return Draw(112, Theme.Red);
        }

        // A white card with a stripe on a coloured disc.
        static Bitmap Draw(int s, Color c)
        {
            Bitmap b = new Bitmap(s, s);
            using (Graphics g = Graphics.FromImage(b))
            using (SolidBrush br = new SolidBrush(c))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.FillEllipse(br, 0, 0, s - 1, s - 1);
                float w = s * 0.56f, h = s * 0.38f, x = (s - w) / 2, y = (s - h) / 2;
                g.FillRectangle(Brushes.White, x, y, w, h);
                g.FillRectangle(br, x, y + h * 0.22f, w, h * 0.2f);
            }
            return b;
        }

        /// <summary>The current user's Run value, pointing at the installed exe.</summary>
        public static bool Autostart
        {
            get
            {
                try
                {
                    using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey))
                        return k != null && k.GetValue(RunName) != null;
                }
                catch { return false; }
            }
            set
            {
                try
                {
                    using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey))
                    {
                        if (value) k.SetValue(RunName, "\"" + InstalledExe + "\"");
                        else k.DeleteValue(RunName, false);
                    }
                }
                catch (Exception ex) { Log("No se pudo cambiar el inicio con Windows: " + ex.Message); }
            }
        }

        public static string Sha256(string path)
        {
            try
            {
                using (SHA256 h = SHA256.Create())
                using (FileStream f = File.OpenRead(path))
                    return BitConverter.ToString(h.ComputeHash(f)).Replace("-", "");
            }
            catch { return "—"; }
        }

        /// <summary>
        /// KR610D mode: format 5 "8 bytes hexadecimal", ';' before, Enter, normal order, first four
        /// bytes.
        /// </summary>
        public static byte[] ReaderParams()
        {
            return new byte[] { 0, 0, 0, 0, 0, 1, 0, 0, 1, 0, 0, 1, 1, 1 };
        }
    }

    /// <summary>Texts of the driver in Spanish and English.</summary>
    static class L
    {
        public static string Lang = "es";
        public static readonly string[] Codes = { "es", "en" };
        public static readonly string[] Names = { "Español", "English" };

        // Key, Spanish, English.
        static readonly string[] Texts =
        {
            "tray.hex", "Último HEX: {0}", "Last HEX: {0}",
            "tray.dec", "Último número: {0}", "Last number: {0}",
            "tray.copy", "Clic para copiar", "Click to copy",
            "tray.active", "Activo", "Active",
            "tray.auto", "Iniciar con Windows", "Start with Windows",
            "tray.lang", "Idioma", "Language",
            "tray.config", "Configuración…", "Settings…",
            "tray.info", "Información…", "Information…",
            "tray.exit", "Salir", "Exit",
            "st.active", "activo", "active",
            "st.paused", "en pausa", "paused",
            "st.reader", "lector conectado", "reader connected",
            "st.noreader", "sin lector", "no reader",

            "info.title", "{0} · Información", "{0} · Information",
            "version", "Versión {0}", "Version {0}",
            "k.compat", "Compatible con", "Compatible with",
            "k.mode", "Modo", "Mode",
            "k.reader", "Lector", "Reader",
            "k.cards", "Tarjetas", "Cards",
            "k.system", "Sistema", "System",
            "k.security", "Seguridad", "Security",
            "k.folder", "Carpeta", "Folder",
            "mode.kr19", "19 dígitos (KR610D)", "19 digits (KR610D)",
            "mode.native", "Formato del lector (sin conversión)", "Reader's format (no conversion)",
            "v.reader", "ElsaFen CR20MD/CR20E por USB, configurado por el driver al conectarlo", "ElsaFen CR20MD/CR20E over USB, set up by the driver when plugged in",
            "v.reader.native", "ElsaFen CR20MD/CR20E por USB, con su propio formato (no se modifica)", "ElsaFen CR20MD/CR20E over USB, in its own format (left unchanged)",
            "v.cards", "MIFARE DESFire y otras tarjetas con UID de 7 bytes", "MIFARE DESFire and other cards with a 7-byte UID",
            "v.security", "Solo local: sin conexión a Internet ni permisos de administrador", "Local only: no Internet connection, no administrator rights",
            "status", "Estado: {0}", "Status: {0}",
            "status.reader", "lector conectado", "reader connected",
            "status.noreader", "lector no conectado", "no reader connected",
            "last.hex", "Última lectura (HEX)", "Last reading (HEX)",
            "last.dec", "Último número", "Last number",
            "openlog", "Abrir registro", "Open log",
            "close", "Cerrar", "Close",
            "ok", "Aceptar", "OK",

            "cfg.title", "{0} · Configuración", "{0} · Settings",
            "cfg.formats", "Formato de salida", "Output format",
            "cfg.kr19.note", "El lector envía el UID en hexadecimal y el driver escribe el número de 19 dígitos del KR610D.", "The reader sends the UID in hexadecimal and the driver types the KR610D's 19-digit number.",
            "cfg.advanced", "Otros formatos del lector", "Other reader formats",
            "cfg.options", "Opciones", "Options",
            // Tile i writes format flag byte i; f9 is the KR610D tile.
            "f0", "10 dígitos decimal", "10 decimal digits",
            "f0.note", "El lector escribe él mismo 4 bytes del UID en decimal; el driver no convierte nada.", "The reader itself types 4 bytes of the UID in decimal; the driver converts nothing.",
            "f1", "8 caracteres hexadecimal", "8 hexadecimal characters",
            "f2", "8 dígitos decimal", "8 decimal digits",
            "f3", "00 + 8 dígitos decimal", "00 + 8 decimal digits",
            "f4", "2H4D + 2H4D", "2H4D + 2H4D",
            "f5", "8 bytes hexadecimal", "8 bytes hexadecimal",
            "f6", "10 dígitos decimal · 0x88", "10 decimal digits · 0x88",
            "f7", "8 caracteres hex · 0x88", "8 hex characters · 0x88",
            "f9", "19 dígitos (KR610D)", "19 digits (KR610D)",
            "o.semi", "Añadir «;» delante", "Add ';' before",
            "o.semimid", "Añadir «;» en medio", "Add ';' in the middle",
            "o.q", "Añadir «?» al final", "Add '?' at the end",
            "o.enter", "Añadir «Enter» al final", "Add Enter at the end",
            "o.order", "Orden", "Order",
            "o.normal", "Normal", "Normal",
            "o.reverse", "Inverso", "Reversed",
            "o.bytes", "Bytes", "Bytes",
            "o.first", "Primeros 4", "First 4",
            "o.last", "Últimos 4", "Last 4",
            "o.kr19info", "En este modo el lector se graba en «8 bytes hexadecimal» con «;» delante y Enter al final; no hay opciones que elegir.", "In this mode the reader is set to \"8 bytes hexadecimal\" with ';' before and Enter at the end; there are no options to choose.",
            "btn.factory", "Valores de fábrica", "Factory values",
            "btn.read", "Leer del lector", "Read from reader",
            "btn.save", "Grabar", "Save",
            "msg.noreader", "No hay ningún lector conectado.", "No reader is connected.",
            "msg.noresp", "El lector no responde.", "The reader does not answer.",
            "msg.error", "No se pudo grabar en el lector.", "Could not write to the reader.",
            "msg.saved", "Grabado en el lector.", "Written to the reader.",
            "msg.read", "Configuración leída del lector.", "Settings read from the reader.",
            "msg.factory", "Valores de fábrica cargados; pulsa «Grabar» para enviarlos al lector.", "Factory values loaded; press Save to write them to the reader.",
            "popup.title", "Tarjeta no compatible", "Incompatible card",
            "popup.text", "La lectura no tiene el formato del modo 19 dígitos: la tarjeta no tiene un UID de 7 bytes o el lector está en otro formato. No se ha convertido.", "The reading is not in the 19-digit mode's format: the card has no 7-byte UID or the reader is in another format. It was not converted.",

            "inst.title", "Instalar {0}", "Install {0}",
            "inst.text", "Se instalará solo para este usuario, sin permisos de administrador, en:\n{0}\n\nSe iniciará con Windows y quedará en la bandeja del sistema.", "It will be installed for this user only, without administrator rights, in:\n{0}\n\nIt will start with Windows and stay in the system tray.",
            "inst.install", "Instalar", "Install",
            "inst.cancel", "Cancelar", "Cancel",
            "inst.error", "No se pudo instalar: {0}", "Installation failed: {0}",
            "uninst.done", "{0} se ha desinstalado.", "{0} has been uninstalled."
        };

        static readonly Dictionary<string, string[]> map = new Dictionary<string, string[]>();

        static L()
        {
            for (int i = 0; i + 2 < Texts.Length; i += 3) map[Texts[i]] = new string[] { Texts[i + 1], Texts[i + 2] };
        }

        /// <summary>The text in the current language; a missing key gives the key itself.</summary>
        public static string T(string key)
        {
            string[] t;
            if (key == null || !map.TryGetValue(key, out t)) return key;
            int i = Array.IndexOf(Codes, Lang);
            return t[i < 0 ? 0 : i];
        }

        public static string F(string key, params object[] args)
        {
            return string.Format(T(key), args);
        }
    }

    /// <summary>
    /// Shown when the exe runs from anywhere but its installed place: closes a running agent,
    /// copies the exe, turns autostart on, registers the uninstall entry and starts the agent.
    /// </summary>
    internal class Installer : Form
    {
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ElsaFenUidDriver";

        public Installer()
        {
            L.Lang = Settings.Load().Lang;
            Text = L.F("inst.title", AppInfo.ProductName);
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen; BackColor = Color.White; Font = Theme.Base;
            Icon = AppInfo.AppIcon(true); ShowInTaskbar = true;
            AutoScaleMode = AutoScaleMode.None;

            int m = Lay.S(28), W = Lay.S(520), fw = W - 2 * m;
            int y = Lay.Header(this, L.F("version", "2.39"));
            string text = L.F("inst.text", AppInfo.InstallDir);
            Label info = new Label { Text = text, ForeColor = Theme.Text, Bounds = new Rectangle(m, y, fw, Lay.H(text, Theme.Base, fw) + 4) };
            y = info.Bottom + Lay.S(20);

            Btn install = new Btn(L.T("inst.install"), true);
            Btn cancel = new Btn(L.T("inst.cancel"), false);
            install.Location = new Point(W - m - install.Width, y);
            cancel.Location = new Point(install.Left - Lay.S(10) - cancel.Width, y);
            install.Click += delegate { Install(); };
            cancel.Click += delegate { Close(); };
            Controls.AddRange(new Control[] { info, install, cancel });
            ClientSize = new Size(W, y + install.Height + Lay.S(22));
        }

        void Install()
        {
            Cursor = Cursors.WaitCursor;
            try
            {
                CloseAgent();
                Directory.CreateDirectory(AppInfo.InstallDir);
                // The old agent can hold its exe for a moment after the signal: retry for about 5 s.
                for (int i = 0; ; i++)
                {
                    try { File.Copy(Application.ExecutablePath, AppInfo.InstalledExe, true); break; }
                    catch (Exception) when (i < 20) { Thread.Sleep(250); }
                }
                AppInfo.Autostart = true;
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(UninstallKey))
                {
                    k.SetValue("DisplayName", AppInfo.ProductName);
                    k.SetValue("DisplayVersion", "2.39");
                    k.SetValue("UninstallString", "\"" + AppInfo.InstalledExe + "\" --uninstall");
                }
                AppInfo.Log("Instalado v2.39 en " + AppInfo.InstallDir);
                Process.Start(AppInfo.InstalledExe, "--config");
                Close();
            }
            catch (Exception ex)
            {
                Cursor = Cursors.Default;
                MessageBox.Show(this, L.F("inst.error", ex.Message), AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>Signals the running agent to exit; no agent, no event.</summary>
        static void CloseAgent()
        {
            try
            {
                using (EventWaitHandle e = EventWaitHandle.OpenExisting("ZKTecoUIDReaderDriver_salir"))
                    e.Set();
            }
            catch { }
        }

        /// <summary>--uninstall: closes the agent, removes autostart, the uninstall entry and the files.</summary>
        public static void Uninstall()
        {
            L.Lang = Settings.Load().Lang;
            CloseAgent();
            AppInfo.Autostart = false;
            try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false); } catch { }
            // Gives the agent a moment to end before its files go.
            Thread.Sleep(500);
            bool gone;
            try
            {
                if (Directory.Exists(AppInfo.InstallDir)) Directory.Delete(AppInfo.InstallDir, true);
                gone = true;
            }
            catch { gone = false; }
            MessageBox.Show(L.F("uninst.done", AppInfo.ProductName), AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Windows cannot delete the running exe, which is this one: a hidden cmd deletes the
            // folder a few seconds after this process has ended.
            if (!gone)
            {
                try
                {
                    Process.Start(new ProcessStartInfo("cmd.exe", "/c ping localhost -n 4 > nul & rd /s /q \"" + AppInfo.InstallDir + "\"")
                    {
                        UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden
                    });
                }
                catch { }
            }
        }
    }
}
