/*
 * Runs a Windows Forms tray agent that watches keystrokes through a low-level keyboard hook. When
 * keystrokes from a card reader arrive as hex digits, it swallows them and types a converted
 * decimal number in their place. Any other keystrokes are replayed unchanged. The hook, the 15 ms
 * abort timer and all form and menu work run on the UI thread; CheckReader, ReadParams and
 * WriteParams run on pool threads and hand results back through `ui.Post`. All HID traffic is
 * serialised through `HidLock`, and injected input is tagged with `LL.Magic` so the hook skips its
 * own output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace GarnoVex
{
    /// <summary>
    /// Lives for the whole run. `Main` passes it to `Application.Run`, and it ends when
    /// `ExitThread` is called from the menu or from the named exit event.
    /// </summary>
    internal class Agent : ApplicationContext
    {
        /// <summary>
        /// Keeps the hook delegate referenced for as long as the native hook may call it, so the
        /// garbage collector cannot collect it.
        /// </summary>
        readonly LL.Proc proc;
        readonly Settings cfg = Settings.Load();
        readonly NotifyIcon tray = new NotifyIcon();
        readonly SynchronizationContext ui;
        IntPtr hook = IntPtr.Zero;
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        /// <summary>
        /// Device paths already checked or configured by CheckReader. A path leaves the set when
        /// its device disappears, so a reader that is plugged in again is handled anew.
        /// </summary>
        readonly HashSet<string> configured = new HashSet<string>();
        System.Threading.Timer readerTimer;
        /// <summary>
        /// Set to 1 while CheckReader is running; it keeps overlapping timer callbacks from running
        /// a second poll at the same time.
        /// </summary>
        int readerBusy;

        /// <summary>
        /// Written by CheckReader on a pool thread and read on the UI thread by UpdateTray.
        /// </summary>
        public volatile bool ReaderPresent;
        bool capturing;
        bool shift;
        int lastTick;
        readonly List<KeyEvt> buf = new List<KeyEvt>();
        /// <summary>
        /// Scan codes whose key-down was swallowed, so the matching key-up must be swallowed too
        /// when it arrives later.
        /// </summary>
        readonly HashSet<uint> swallowUps = new HashSet<uint>();
        readonly StringBuilder chars = new StringBuilder();
        ToolStripMenuItem miActive;
        ToolStripMenuItem miHex, miDec;
        string lastHex = "", lastDec = "";
        readonly Icon iconOn = AppInfo.AppIcon(true), iconOff = AppInfo.AppIcon(false);

        public static readonly object HidLock = new object();
        EventWaitHandle exitEvent;

        public Agent()
        {
            // The hook must be installed on a thread that pumps messages; here that is the UI
            // thread that later runs `Application.Run`.
            proc = HookProc;
            // Falls back to a new Windows Forms context when none is installed yet. Every
            // `ui.Post` in this class relies on it to reach the UI thread.
            ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();

            using (Process p = Process.GetCurrentProcess())
            using (ProcessModule m = p.MainModule)
                hook = LL.SetWindowsHookEx(LL.WH_KEYBOARD_LL, proc, LL.GetModuleHandle(m.ModuleName), 0);
            // If the hook fails, the agent still runs with its tray and reader polling but never
            // converts readings.
            if (hook == IntPtr.Zero)
                AppInfo.Log("ERROR: no se pudo activar la recepción del lector (" + Marshal.GetLastWin32Error() + ")");
            else
                AppInfo.Log("Iniciado v2.39. " + cfg.Rule.Describe());

            // Handle only measures gaps when the next key arrives. This tick aborts a capture that
            // simply stops, e.g. when GapMs is 50 and no key follows for 60 ms, so the held keys
            // are replayed instead of staying swallowed.
            timer.Interval = 15;
            timer.Tick += delegate
            {
                if (capturing && Environment.TickCount - lastTick > cfg.GapMs) Abort();
            };
            timer.Start();

            L.Lang = cfg.Lang;
            tray.ContextMenuStrip = new ContextMenuStrip();
            tray.Visible = true;
            tray.DoubleClick += delegate { ShowInfo(); };
            BuildMenu();
            UpdateTray();

            // Posted rather than called directly, so the form opens once the message loop is
            // running.
            if (OpenConfigAtStart) ui.Post(delegate { ShowConfig(); }, null);

            // Poll the reader so a reader that was connected *before* the agent started is
            // recognised too.
            readerTimer = new System.Threading.Timer(delegate { CheckReader(); }, null, 500, 3000);

            // Another process can signal this event so that the agent closes completely.
            exitEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "ZKTecoUIDReaderDriver_salir");
            // Blocks a background thread on the named event; any process that sets it makes the
            // agent exit on the UI thread. Errors while waiting are ignored.
            new Thread(delegate()
            {
                try
                {
                    exitEvent.WaitOne();
                    ui.Post(delegate { ExitThread(); }, null);
                }
                catch { }
            }) { IsBackground = true }.Start();
        }

        public Settings Cfg { get { return cfg; } }

        // ----- menu -----
        void BuildMenu()
        {
            ContextMenuStrip m = tray.ContextMenuStrip;
            m.Items.Clear();
            ToolStripMenuItem title = new ToolStripMenuItem(AppInfo.ProductName + " 2.39");
            title.Enabled = false;
            title.Font = new Font(title.Font, FontStyle.Bold);

            // Captions are rebuilt from the last reading each time the menu is rebuilt; an em dash
            // stands in when nothing has been read yet.
            miHex = new ToolStripMenuItem(L.F("tray.hex", lastHex.Length > 0 ? lastHex : "—"), null, delegate { CopyLast(lastHex); });
            miDec = new ToolStripMenuItem(L.F("tray.dec", lastDec.Length > 0 ? lastDec : "—"), null, delegate { CopyLast(lastDec); });
            miHex.ToolTipText = miDec.ToolTipText = L.T("tray.copy");
            // Toggling is saved at once and changes the tray icon; Handle reads `cfg.Active` on
            // every key to decide whether to start a capture.
            miActive = new ToolStripMenuItem(L.T("tray.active"), null, delegate
            {
                cfg.Active = !cfg.Active;
                miActive.Checked = cfg.Active;
                cfg.Save();
                UpdateTray();
                AppInfo.Log(cfg.Active ? "Activado por el usuario." : "Pausado por el usuario.");
            });
            miActive.Checked = cfg.Active;
            ToolStripMenuItem miAuto = new ToolStripMenuItem(L.T("tray.auto"));
            miAuto.Checked = AppInfo.Autostart;
            miAuto.Click += delegate { AppInfo.Autostart = !AppInfo.Autostart; miAuto.Checked = AppInfo.Autostart; };

            ToolStripMenuItem miLang = new ToolStripMenuItem(L.T("tray.lang"));
            for (int i = 0; i < L.Codes.Length; i++)
            {
                string code = L.Codes[i];
                // `code` is copied from the loop index into a local so each menu item's delegate
                // keeps its own language code.
                ToolStripMenuItem it = new ToolStripMenuItem(L.Names[i], null, delegate
                {
                    cfg.Lang = code;
                    L.Lang = code;
                    cfg.Save();
                    BuildMenu();
                    UpdateTray();
                    // Open forms are closed so they are built again in the new language the next
                    // time they are shown.
                    if (info != null && !info.IsDisposed) info.Close();
                    if (config != null && !config.IsDisposed) config.Close();
                });
                it.Checked = (L.Lang == code);
                miLang.DropDownItems.Add(it);
            }

            m.Items.Add(title);
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(miHex);
            m.Items.Add(miDec);
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(miActive);
            m.Items.Add(miAuto);
            m.Items.Add(miLang);
            m.Items.Add(new ToolStripMenuItem(L.T("tray.config"), null, delegate { ShowConfig(); }));
            m.Items.Add(new ToolStripMenuItem(L.T("tray.info"), null, delegate { ShowInfo(); }));
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(new ToolStripMenuItem(L.T("tray.exit"), null, delegate { ExitThread(); }));
        }

        /// <summary>
        /// Keeps the tray icon and tooltip in step with the Active flag and the reader presence.
        /// </summary>
        void UpdateTray()
        {
            tray.Icon = cfg.Active ? iconOn : iconOff;
            string s = AppInfo.ProductName + " · " + L.T(cfg.Active ? "st.active" : "st.paused")
                       + " · " + L.T(ReaderPresent ? "st.reader" : "st.noreader");
            // NotifyIcon rejects tooltip text longer than 63 characters, so longer text is cut.
            tray.Text = s.Length > 63 ? s.Substring(0, 63) : s;
        }

        void CopyLast(string s)
        {
            // Any clipboard failure is ignored; the copy is just skipped.
            if (s.Length > 0) { try { Clipboard.SetText(s); } catch { } }
        }

        InfoForm info;
        ConfigForm config;

        void ShowInfo()
        {
            // Only one info form exists at a time; it is created again once it has been closed and
            // disposed.
            if (info == null || info.IsDisposed) info = new InfoForm(this, cfg);
            if (lastHex.Length > 0) info.SetLast(lastHex, lastDec);
            info.Show();
            info.Activate();
        }

        void ShowConfig()
        {
            if (config == null || config.IsDisposed) config = new ConfigForm(this);
            config.Show();
            config.Activate();
        }

        // ---------------------------------------------------------------- reader
        IncompatiblePopup popup;

        void CheckReader()
        {
            // If a poll is still running, this tick is skipped instead of queuing behind it.
            if (Interlocked.Exchange(ref readerBusy, 1) == 1) return;
            // Shares HidLock with ReadParams and WriteParams so their command frames never
            // interleave with the poll's.
            Monitor.Enter(HidLock);
            List<HidDevice> devs = null;
            try
            {
                devs = HidDevice.Find(false);
                HashSet<string> present = new HashSet<string>();
                foreach (HidDevice d in devs)
                {
                    // Only devices with a feature report length above zero count as readers; the
                    // rest are ignored and never enter `present`.
                    if (d.FeatureLen <= 0) continue;
                    present.Add(d.Path);
                    if (configured.Contains(d.Path)) continue;
                    if (!cfg.Kr19)
                    {
                        AppInfo.Log("Lector conectado (modo formato del lector, no se modifica).");
                        configured.Add(d.Path);
                        continue;
                    }
                    // In the 19-digit mode each new reader is sent 09 with payload 1, then 13. It
                    // is written with command 12 only when the 14 bytes it returns differ from
                    // these parameters.
                    byte[] p = AppInfo.ReaderParams();
                    // Command 13 is only sent after command 09 was answered. A device that answers
                    // neither is still added to the set, so it is not queried on every poll.
                    byte[] sel = Send(d, ProtoZK.Frame(0, 0x09, new byte[] { 1 }));
                    byte[] got = sel == null ? null : Send(d, ProtoZK.Frame(0, 0x13, new byte[0]));
                    if (got == null)
                    {
                        AppInfo.Log("Lector conectado que no responde al protocolo ZKTeco.");
                        configured.Add(d.Path);
                        continue;
                    }
                    // A match needs status byte 0, at least 15 bytes, and bytes 1–14 equal to
                    // p[0]–p[13].
                    bool same = got[0] == 0 && got.Length >= 15;
                    if (same)
                        for (int i = 0; i < 14; i++) if (got[i + 1] != p[i]) { same = false; break; }
                    if (!same)
                    {
                        byte[] r = Send(d, ProtoZK.Frame(0, 0x12, p));
                        AppInfo.Log(r != null && r[0] == 0 ? "Lector conectado y configurado." : "El lector no aceptó la configuración.");
                    }
                    else
                        AppInfo.Log("Lector conectado (ya estaba configurado).");
                    configured.Add(d.Path);
                }
                // Drops paths that were not seen in this poll, so an unplugged reader is checked
                // again when it returns.
                configured.RemoveWhere(delegate(string s) { return !present.Contains(s); });
                bool was = ReaderPresent;
                ReaderPresent = present.Count > 0;
                // The tray is refreshed only when presence changes, and only through the UI
                // thread.
                if (was != ReaderPresent) { ui.Post(delegate { UpdateTray(); }, null); if (!ReaderPresent) AppInfo.Log("Lector desconectado."); }
            }
            catch (Exception ex) { AppInfo.Log("Error con el lector: " + ex.Message); }
            finally
            {
                // The handles are closed even when a reader fails in the middle of the poll.
                if (devs != null) foreach (HidDevice d in devs) d.Dispose();
                Monitor.Exit(HidLock); Interlocked.Exchange(ref readerBusy, 0);
            }
        }

        /// <summary>
        /// Returns every HID device with a feature report and disposes the rest; the caller owns
        /// and must dispose the returned list.
        /// </summary>
        static List<HidDevice> Readers()
        {
            List<HidDevice> all = HidDevice.Find(false), r = new List<HidDevice>();
            foreach (HidDevice d in all) { if (d.FeatureLen > 0) r.Add(d); else d.Dispose(); }
            return r;
        }

        /// <summary>Reads the post-processing parameters from the connected reader.</summary>
        public void ReadParams(Action<byte[], string> done)
        {
            // Runs off the UI thread because each Send can block for about a second. `done`
            // receives either 14 parameter bytes or a message key, never both.
            ThreadPool.QueueUserWorkItem(delegate
            {
                byte[] res = null; string err = null;
                lock (HidLock)
                {
                    List<HidDevice> rs = null;
                    try
                    {
                        rs = Readers();
                        if (rs.Count == 0) { err = "msg.noreader"; }
                        else
                        {
                            HidDevice d = rs[0];
                            byte[] sel = Send(d, ProtoZK.Frame(0, 0x09, new byte[] { 1 }));
                            byte[] got = sel == null ? null : Send(d, ProtoZK.Frame(0, 0x13, new byte[0]));
                            // Only the first reader is queried; bytes 1–14 of the answer become
                            // the result.
                            if (got != null && got[0] == 0 && got.Length >= 15) { res = new byte[14]; Array.Copy(got, 1, res, 0, 14); }
                            else err = "msg.noresp";
                        }
                    }
                    catch (Exception ex) { err = "msg.noresp"; AppInfo.Log("Error al leer el lector: " + ex.Message); }
                    finally { if (rs != null) foreach (HidDevice d in rs) d.Dispose(); }
                }
                // The callback always runs on the UI thread, on success and on failure.
                ui.Post(delegate { done(res, err); }, null);
            });
        }

        /// <summary>Writes the chosen parameters to the reader.</summary>
        public void WriteParams(bool kr19, byte[] p, Action<string> done)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                string msg;
                lock (HidLock)
                {
                    List<HidDevice> rs = null;
                    try
                    {
                        rs = Readers();
                        int ok = 0;
                        foreach (HidDevice d in rs)
                        {
                            // Every reader gets 09 and then 12 with the new parameters; `ok`
                            // counts the readers that answered with status 0.
                            byte[] sel = Send(d, ProtoZK.Frame(0, 0x09, new byte[] { 1 }));
                            byte[] x = sel == null ? null : Send(d, ProtoZK.Frame(0, 0x12, p));
                            if (x != null && x[0] == 0) ok++;
                        }
                        if (rs.Count == 0) msg = "msg.noreader";
                        else if (ok == 0) msg = "msg.error";
                        else
                        {
                            // The mode is saved only when at least one reader answered command 12
                            // with status 0.
                            cfg.Mode = kr19 ? "kr610d" : "native";
                            cfg.Save();
                            // Clearing the set makes the next poll check every reader again under
                            // the new mode.
                            configured.Clear();
                            msg = "msg.saved";
                            AppInfo.Log(kr19 ? "Configuración grabada: 19 dígitos (KR610D), conversión activa."
                                             : "Configuración grabada: formato del lector " + Hex.Of(p) + ", conversión desactivada.");
                        }
                    }
                    catch (Exception ex) { msg = "msg.error"; AppInfo.Log("Error al grabar el lector: " + ex.Message); }
                    finally { if (rs != null) foreach (HidDevice d in rs) d.Dispose(); }
                }
                ui.Post(delegate { done(msg); }, null);
            });
        }

        /// <summary>
        /// Writes one frame and polls for a reply up to 6 times, first after 300 ms and then every
        /// 150 ms, about 1050 ms at most. It returns the first reply ProtoZK.Parse accepts, and
        /// null on a failed write or read or when nothing parses.
        /// </summary>
        static byte[] Send(HidDevice d, byte[] frame)
        {
            if (!d.Write(frame)) return null;
            // Byte 0 of a returned answer is what every caller checks as the status.
            for (int t = 0; t < 6; t++)
            {
                Thread.Sleep(t == 0 ? 300 : 150);
                byte[] rep = d.Read();
                if (rep == null) return null;
                byte[] ans = ProtoZK.Parse(rep);
                if (ans != null) return ans;
            }
            return null;
        }

        // ---------------------------------------------------------------- hook
        IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam)
        {
            // Negative codes must go straight to the next hook without being processed.
            if (nCode < 0) return LL.CallNextHookEx(hook, nCode, wParam, lParam);
            LL.KBD kb = (LL.KBD)Marshal.PtrToStructure(lParam, typeof(LL.KBD));
            // Skips events this agent injected itself (tagged with `LL.Magic`) and any other
            // injected input, so replayed and typed keys are never captured again.
            if (kb.dwExtraInfo == LL.Magic || (kb.flags & LL.LLKHF_INJECTED) != 0)
                return LL.CallNextHookEx(hook, nCode, wParam, lParam);
            int msg = wParam.ToInt32();
            KeyEvt e = new KeyEvt
            {
                Vk = kb.vkCode, Scan = kb.scanCode, Flags = kb.flags, Up = (msg == LL.WM_KEYUP || msg == LL.WM_SYSKEYUP), Tick = Environment.TickCount
            };
            // Returning 1 suppresses the key for other applications; otherwise the event continues
            // down the hook chain.
            return Handle(e) ? (IntPtr)1 : LL.CallNextHookEx(hook, nCode, wParam, lParam);
        }

        bool Handle(KeyEvt e)
        {
            // Swallowed key-up from an aborted capture.
            if (e.Up && swallowUps.Remove(e.Scan)) return true;

            // A capture starts only on a key-down of the configured sentinel scan code while
            // Active and the 19-digit mode are on and shift is not held.
            if (!capturing)
            {
                if (!cfg.Active || !cfg.Kr19 || e.Up) return false;
                if (e.Scan != cfg.Sentinel || KeyMap.Shift()) return false;
                capturing = true;
                buf.Clear(); chars.Length = 0; shift = false;
                lastTick = e.Tick;
                buf.Add(e);
                return true; // key-down of the sentinel is swallowed
            }

            // A real typist is far slower than a reader: if the gap is too long this
            // was not the reader.
            if (e.Tick - lastTick > cfg.GapMs) { Abort(); return Handle(e); }
            lastTick = e.Tick;
            buf.Add(e);

            uint sc = e.Scan;
            // The code treats 0x2A and 0x36 as the two shift keys. It tracks their state for
            // KeyMap.Physical and swallows them, since they stay in `buf` for replay.
            if (sc == 0x2A || sc == 0x36) { shift = !e.Up; return true; }
            if (e.Up) return true;

            // Scan code 0x1C, or 0x35 while shift is held, ends the reading.
            if (sc == 0x1C || (sc == 0x35 && shift))
            {
                Finish();
                return true;
            }
            char c = KeyMap.Physical((int)sc, shift);
            // Digits are stored upper-case. A run longer than MaxLen + 2 aborts, e.g. with MaxLen
            // 16 the nineteenth digit aborts and all keys are replayed.
            if (c != '\0' && Uri.IsHexDigit(c)) { chars.Append(char.ToUpperInvariant(c)); if (chars.Length > cfg.MaxLen + 2) Abort(); return true; }
            Abort();
            return true;
        }

        void Finish()
        {
            capturing = false;
            string raw = chars.ToString(); chars.Length = 0;
            // Scan codes left in swallowUps are those pressed during the capture whose key-up has
            // not arrived yet; those later ups are swallowed.
            foreach (KeyEvt k in buf) if (!k.Up) swallowUps.Add(k.Scan);
            foreach (KeyEvt k in buf) if (k.Up) swallowUps.Remove(k.Scan);

            // Readings in another format than the expected ones are not compatible with
            // the 19-digit mode: nothing is converted and a warning is shown.
            if (raw.Length >= 8 && raw.Length <= cfg.MaxLen && !(raw.Length == 16 && raw.StartsWith("88")))
            {
                // Only lengths from 8 to MaxLen are filtered here. A 16-digit reading starting
                // with "88" and a 14-digit reading go on to parsing; e.g. a 10-digit reading shows
                // the popup and its keys are dropped.
                if (raw.Length != 14)
                {
                    buf.Clear();
                    ui.Post(delegate { ShowIncompatible(); }, null);
                    AppInfo.Log(cfg.LogReadings ? "Tarjeta no compatible con el modo 19 dígitos: " + raw
                               : "Tarjeta no compatible con el modo 19 dígitos (" + raw.Length + " caracteres).");
                    return;
                }
            }

            string kind = null;
            // Lengths outside MinLen–MaxLen are not parsed; they are replayed like an unrecognised
            // reading.
            byte[] uid = raw.Length >= cfg.MinLen && raw.Length <= cfg.MaxLen ? Conv.ParseUid(raw, out kind) : null;
            if (uid == null)
            {
                ReplayBuffer();
                AppInfo.Log("Lectura no reconocida (" + (kind == null ? raw.Length + " caracteres" : kind) + "), se deja pasar.");
                return;
            }
            buf.Clear();
            // The conversion result is typed on the UI thread, with Enter added when `cfg.Enter`
            // is set, and is also kept for the tray menu and the info form.
            string dec = Conv.Apply(cfg.Rule, uid);
            ui.Post(delegate
            {
                TypeText(dec + (cfg.Enter ? "\r" : ""));
                lastHex = raw; lastDec = dec;
                miHex.Text = L.F("tray.hex", raw);
                miDec.Text = L.F("tray.dec", dec);
                if (info != null && !info.IsDisposed) info.SetLast(raw, dec);
            }, null);
            AppInfo.Log(cfg.LogReadings ? "Lectura " + raw + " → " + dec : "Lectura convertida.");
        }

        void ShowIncompatible()
        {
            if (popup != null && !popup.IsDisposed) popup.Close();
            popup = new IncompatiblePopup();
            popup.Show();
        }

        void Abort()
        {
            if (!capturing) return;
            capturing = false;
            chars.Length = 0;
            ReplayBuffer();
        }

        void ReplayBuffer()
        {
            // A copy is needed because `buf` is cleared now and reused by the next capture before
            // the posted replay runs.
            List<KeyEvt> copy = new List<KeyEvt>(buf);
            buf.Clear();
            // only ups of keys that are still down must pass on normally
            HashSet<uint> down = new HashSet<uint>();
            // After this loop `down` holds the keys whose last event in the buffer was a key-down.
            foreach (KeyEvt e in copy) { if (!e.Up) down.Add(e.Scan); else down.Remove(e.Scan); }
            // Those keys' real key-ups must reach applications, so they are taken out of
            // swallowUps.
            foreach (uint s in down) swallowUps.Remove(s);
            ui.Post(delegate { Replay(copy); }, null);
        }

        static void Replay(List<KeyEvt> evs)
        {
            List<Native.INPUT> a = new List<Native.INPUT>();
            foreach (KeyEvt e in evs)
            {
                Native.INPUT i = new Native.INPUT();
                i.type = Native.INPUT_KEYBOARD;
                i.u.ki.wVk = (ushort)e.Vk;
                i.u.ki.wScan = (ushort)e.Scan;
                i.u.ki.dwFlags = (e.Up ? Native.KEYEVENTF_KEYUP : 0) | ((e.Flags & LL.LLKHF_EXTENDED) != 0 ? Native.KEYEVENTF_EXTENDEDKEY : 0);
                // This tag is what HookProc checks to let the replayed keys pass untouched.
                i.u.ki.dwExtraInfo = LL.Magic;
                a.Add(i);
            }
            // Sends all events in one SendInput call so they stay in their original order.
            if (a.Count > 0) Native.SendInput((uint)a.Count, a.ToArray(), Marshal.SizeOf(typeof(Native.INPUT)));
        }

        static void TypeText(string s)
        {
            List<Native.INPUT> a = new List<Native.INPUT>();
            foreach (char c in s)
            {
                // A carriage return is sent as a virtual-key down and up; every other character
                // goes as a Unicode down/up pair, so the keyboard layout does not matter.
                if (c == '\r') { a.Add(K(0x0D, 0, 0)); a.Add(K(0x0D, 0, Native.KEYEVENTF_KEYUP)); continue; }
                a.Add(K(0, c, Native.KEYEVENTF_UNICODE));
                a.Add(K(0, c, Native.KEYEVENTF_UNICODE | Native.KEYEVENTF_KEYUP));
            }
            Native.SendInput((uint)a.Count, a.ToArray(), Marshal.SizeOf(typeof(Native.INPUT)));
        }

        /// <summary>
        /// Builds one keyboard input carrying the `LL.Magic` tag; `ch` is placed in the scan field,
        /// where Unicode events carry their character.
        /// </summary>
        static Native.INPUT K(ushort vk, int ch, uint flags)
        {
            Native.INPUT i = new Native.INPUT();
            i.type = Native.INPUT_KEYBOARD; i.u.ki.wVk = vk; i.u.ki.wScan = (ushort)ch; i.u.ki.dwFlags = flags; i.u.ki.dwExtraInfo = LL.Magic;
            return i;
        }

        /// <summary>
        /// Removes the hook and stops polling before hiding the tray icon.
        /// </summary>
        protected override void ExitThreadCore()
        {
            if (hook != IntPtr.Zero) LL.UnhookWindowsHookEx(hook);
            if (readerTimer != null) readerTimer.Dispose();
            tray.Visible = false;
            tray.Dispose();
            AppInfo.Log("Cerrado.");
            base.ExitThreadCore();
        }

        // ---------------------------------------------------------------- entry
        public static bool OpenConfigAtStart;

        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.ThreadException += delegate(object s, ThreadExceptionEventArgs e)
            {
                AppInfo.Log("ERROR " + e.Exception.Message);
            };

            // `--uninstall` runs the uninstaller and exits without starting the agent.
            if (Array.IndexOf(args, "--uninstall") >= 0) { Installer.Uninstall(); return; }

            // Not started from the installed location: runs the installer.
            if (!string.Equals(Path.GetFullPath(Application.ExecutablePath), Path.GetFullPath(AppInfo.InstalledExe), StringComparison.OrdinalIgnoreCase))
            { Application.Run(new Installer()); return; }

            // The named mutex keeps one agent per session; a second start returns at once.
            bool running = false;
            using (Mutex m = new Mutex(true, "ZKTecoUIDReaderDriver_unico", out running))
            {
                if (!running) return;
                // Must be set before `new Agent()`, because the constructor reads it.
                OpenConfigAtStart = Array.IndexOf(args, "--config") >= 0;

                Application.Run(new Agent());
            }
        }
    }

    /// <summary>
    /// Layout helpers used to build forms at the current DPI.
    /// </summary>
    static class Lay
    {
        /// <summary>Scales a pixel value from the 96-dpi design to the current system DPI.</summary>
        public static int S(int px)
        {
            return Theme.S(px);
        }

        public static int H(string text, Font f, int width)
        {
            // Returns the height of word-wrapped text at a fixed width; 10000 serves as an
            // unbounded height.
            return TextRenderer.MeasureText(text, f, new Size(width, 10000), TextFormatFlags.WordBreak).Height;
        }

        public static int W(string text, Font f)
        {
            return TextRenderer.MeasureText(text, f).Width;
        }

        /// <summary>
        /// Places the logo, product name and version at the top left of `parent` and returns the
        /// y-coordinate where the next content can start.
        /// </summary>
        public static int Header(Control parent, string version)
        {
            int p = S(28), logo = S(56);
            PictureBox pb = new PictureBox { Image = AppInfo.Logo(), SizeMode = PictureBoxSizeMode.Zoom };
            pb.SetBounds(p, p, logo, logo);
            Font f = new Font(Theme.Family, Theme.H1.Size * 0.8f, FontStyle.Bold);
            Label t = new Label { Text = AppInfo.ProductName, Font = f, ForeColor = Theme.Text, AutoSize = true, Location = new Point(p + logo + S(14), p - S(4)) };
            Label v = new Label { Text = version, ForeColor = Theme.Gray, AutoSize = true, Location = new Point(p + logo + S(16), t.Top + f.Height + S(2)) };
            parent.Controls.AddRange(new Control[] { pb, t, v });
            // Takes the lower of the logo's bottom and the version label's bottom, plus a gap.
            // When S returns values unchanged, the logo ends at 84 and the result is at least 100.
            return Math.Max(p + logo, v.Top + Theme.Base.Height) + S(16);
        }
    }
}
