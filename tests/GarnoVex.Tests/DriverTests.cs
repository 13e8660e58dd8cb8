extern alias driver;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using driver::GarnoVex;
using Xunit;

// The tray driver's jobs, through the Agent and its windows as Main makes them,
// against the stand-in; then the error paths and branches they rest on.
public class DriverTests : IDisposable
{
    static readonly string Ini = Path.Combine(Stand.Root, "config", "ElsaFenUidDriver", "settings.ini"), Home = Path.Combine(Stand.Root, "home");
    Agent agent;

    static DriverTests()
    {
        // Mono keeps the registry under $HOME, read once at start: keep ours in the temp folder.
        typeof(Microsoft.Win32.Registry).Assembly.GetType("Microsoft.Win32.KeyHandler")
            .GetField("user_store", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, Path.Combine(Stand.Root, "registry"));
    }

    public DriverTests()
    {
        Stand.Fresh();
        if (File.Exists(Ini)) File.Delete(Ini);
        if (Directory.Exists(AppInfo.InstallDir)) Directory.Delete(AppInfo.InstallDir, true);
    }

    public void Dispose()
    {
        foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Close();
        if (agent == null) return;
        agent.ExitThread();
        Stand.Until(() => Stand.Get<int>(agent, "readerBusy") == 0, 5000);
    }

    // As Main starts it: no synchronization context yet.
    void Start(bool config = false)
    {
        SynchronizationContext.SetSynchronizationContext(null);
        Agent.OpenConfigAtStart = config;
        agent = new Agent();
    }

    // Shares writing: under Mono a reader that does not would make the agent's appends fail.
    static string Log { get { try { using (var r = new StreamReader(new FileStream(AppInfo.LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))) return r.ReadToEnd(); } catch (IOException) { return ""; } } }
    static string Params { get { return File.ReadAllText(Path.Combine(Stand.State, "params")).Trim(); } }
    static T Open<T>() where T : Form { return Application.OpenForms.OfType<T>().FirstOrDefault(); }
    static void Click(Control c) { Stand.Call(c, "OnClick", EventArgs.Empty); }
    static void Wait(Func<bool> cond, int ms = 8000) { Assert.True(Stand.Until(cond, ms), "log:\n" + Log + "typed:\n" + Stand.Typed()); }
    static void Configured() { Wait(() => Log.Contains("Lector conectado")); }
    NotifyIcon Tray { get { return Stand.Get<NotifyIcon>(agent, "tray"); } }
    System.Threading.Timer Poll { get { return Stand.Get<System.Threading.Timer>(agent, "readerTimer"); } }
    ToolStripMenuItem Item(string text)
    {
        return Tray.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().SelectMany(i => i.DropDownItems.OfType<ToolStripMenuItem>().Concat(new[] { i }))
            .FirstOrDefault(i => i.Text == text);
    }

    [Fact]
    public void InstallStartsTheAgentAndUninstallRemovesIt()
    {
        string bin = Path.GetDirectoryName(typeof(Agent).Assembly.Location), exe = AppInfo.InstalledExe;
        Process setup = Mono(bin, Path.Combine(bin, "ElsaFenUidDriver.exe")), remove = null;
        try
        {
            Wait(() => X.Click("Instalar"), 20000);
            Assert.True(setup.WaitForExit(10000));
            Wait(() => Log.Contains("Iniciado v2.39") && Log.Contains("Lector conectado"), 15000);
            Assert.Equal(File.ReadAllBytes(Path.Combine(bin, "ElsaFenUidDriver.exe")), File.ReadAllBytes(exe));
            Assert.Contains(Installed(), c => c.EndsWith(exe + "\0--config\0"));
            Assert.Equal("\"" + exe + "\"", Reg("run", "ElsaFenUidDriver"));
            Assert.Equal("\"" + exe + "\" --uninstall", Reg("uninstall/elsafenuiddriver", "UninstallString"));

            remove = Mono(bin, exe, "--uninstall");
            Wait(() => X.Click("OK"), 15000);
            Assert.True(remove.WaitForExit(10000));
            Assert.False(Directory.Exists(AppInfo.InstallDir));
            Assert.Null(Reg("run", "ElsaFenUidDriver"));
            Assert.Null(Reg("uninstall/elsafenuiddriver", "UninstallString"));
        }
        finally
        {
            // Under Mono the exit event stays inside its process: the installed agent is ended here.
            foreach (Process p in new[] { setup, remove }) if (p != null && !p.HasExited) p.Kill();
            foreach (string c in Installed()) Process.GetProcessById(int.Parse(c.Split('|')[0])).Kill();
        }
    }

    // The real exe under mono with the stand-in as stubs/run sets it, HOME in the temp folder.
    static Process Mono(string bin, params string[] args)
    {
        ProcessStartInfo i = new ProcessStartInfo("mono", "\"" + string.Join("\" \"", args) + "\"") { UseShellExecute = false };
        i.EnvironmentVariables["HOME"] = Home;
        i.EnvironmentVariables["LD_LIBRARY_PATH"] = bin;
        i.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(bin, "libuser32.so");
        return Process.Start(i);
    }

    // "pid|command line" of each process running the installed exe.
    static string[] Installed()
    {
        return Directory.GetDirectories("/proc").Select(d => { try { return Path.GetFileName(d) + "|" + File.ReadAllText(d + "/cmdline"); } catch { return ""; } })
            .Where(c => c.Contains(AppInfo.InstalledExe)).ToArray();
    }

    // A value the child processes wrote in Mono's registry (one values.xml per key).
    static string Reg(string key, string name)
    {
        string f = Path.Combine(Home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion", key, "values.xml");
        return File.Exists(f) ? XDocument.Load(f).Root.Elements().Where(e => (string)e.Attribute("name") == name).Select(e => e.Value).FirstOrDefault() : null;
    }

    [Fact]
    public void AgentStartsHookedWithTrayLogAndConfigWindow()
    {
        Start(true);
        Assert.NotEqual(IntPtr.Zero, Stand.Get<IntPtr>(agent, "hook"));
        Assert.Contains("Iniciado v2.39. UID en orden normal", Log);
        Assert.True(Tray.Visible);
        Assert.Equal("ElsaFen UID Reader Driver · activo · sin lector", Tray.Text);
        Assert.Equal("ElsaFen UID Reader Driver 2.39||Último HEX: —|Último número: —||Activo|Iniciar con Windows|Idioma|Configuración…|Información…||Salir",
            string.Join("|", Tray.ContextMenuStrip.Items.Cast<ToolStripItem>().Select(i => i.Text)));
        Assert.True(Item("Activo").Checked && Item("Español").Checked);
        Wait(() => Open<ConfigForm>() != null);
    }

    [Fact]
    public void PollSetsUpTheReaderAndFollowsPlugging()
    {
        Start();
        Wait(() => Tray.Text.EndsWith("· lector conectado"));
        Assert.Equal("00 00 00 00 00 01 00 00 01 00 00 01 01 01", Params);
        Assert.Contains("Lector conectado y configurado.", Log);
        Poll.Change(0, 200);
        Stand.Put("unplugged", "");
        Wait(() => Tray.Text.EndsWith("· sin lector"));
        Assert.Contains("Lector desconectado.", Log);
        Stand.Drop("unplugged");
        Wait(() => Tray.Text.EndsWith("· lector conectado") && Log.Contains("Lector conectado (ya estaba configurado)."));
    }

    [Fact]
    public void CardIsTypedAsTheNumberAndShownInMenuAndInfo()
    {
        Start();
        Configured();
        Stand.Call(agent, "ShowInfo");
        Stand.Put("card", "04A1B2C3D4E5F6");
        Wait(() => Stand.Typed() == "0001303689068602870\n" && Item("Último HEX: 8804A1B2C3D4E5F6") != null);
        // The open window follows the reading; one opened after it shows it too.
        for (int i = 0; i < 2; i++)
        {
            InfoForm info = Open<InfoForm>();
            Assert.Equal("8804A1B2C3D4E5F6", Stand.Get<Label>(info, "lastHex").Text);
            Assert.Equal("0001303689068602870", Stand.Get<Label>(info, "lastDec").Text);
            info.Close();
            Stand.Call(agent, "ShowInfo");
        }
        Item("Último número: 0001303689068602870").PerformClick();
        Assert.Equal("0001303689068602870", Clipboard.GetText());
    }

    [Fact]
    public void OtherTypingPassesUnchangedAndAnotherFormatWarns()
    {
        Start();
        Configured();
        // A person's ';' and digits are too slow for a reading; a reading with no end is given back.
        Stand.Put("keys", "ok;12\n");
        Wait(() => Stand.Typed() == "ok;12\n");
        Stand.Put("params", "00 00 00 00 00 01 00 00 01 00 00 00 01 01");
        Stand.Put("card", "04A1B2C3D4E5F6");
        Wait(() => Stand.Typed() == "ok;12\n;8804A1B2C3D4E5F6");
        // 10 decimal digits with ';' before and Enter.
        Stand.Put("params", "01 00 00 00 00 00 00 00 01 00 00 01 01 01");
        Stand.Put("card", "04A1B2C3D4E5F6");
        Wait(() => Open<IncompatiblePopup>() != null);
        Assert.Equal("ok;12\n;8804A1B2C3D4E5F6", Stand.Typed());
    }

    [Fact]
    public void MenuPausesSetsAutostartSwitchesLanguageAndExits()
    {
        Start();
        Item("Activo").PerformClick();
        Assert.Contains("active=false", File.ReadAllText(Ini));
        Assert.EndsWith("· en pausa · sin lector", Tray.Text);
        Item("Iniciar con Windows").PerformClick();
        Assert.True(AppInfo.Autostart && Item("Iniciar con Windows").Checked);
        Item("Iniciar con Windows").PerformClick();
        Assert.False(AppInfo.Autostart);
        Item("Información…").PerformClick();
        Item("Configuración…").PerformClick();
        Assert.True(Open<InfoForm>() != null && Open<ConfigForm>() != null);
        Item("English").PerformClick();
        Assert.Contains("lang=en", File.ReadAllText(Ini));
        Assert.EndsWith("· paused · no reader", Tray.Text);
        Assert.False(Item("Active").Checked);
        Wait(() => Open<InfoForm>() == null && Open<ConfigForm>() == null);
        Item("Information…").PerformClick();
        Assert.Equal("ElsaFen UID Reader Driver · Information", Open<InfoForm>().Text);
        Item("Exit").PerformClick();
        Assert.Contains("Cerrado.", Log);
        Assert.False(Tray.Visible);
    }

    [Fact]
    public void InfoWindowShowsModeFolderHashAndReaderState()
    {
        Stand.Put("unplugged", "");
        Start();
        Stand.Call(agent, "ShowInfo");
        InfoForm info = Open<InfoForm>();
        string all = "|" + string.Join("|", info.Controls.Cast<Control>().Select(c => c.Text)) + "|";
        string sha = BitConverter.ToString(SHA256.Create().ComputeHash(File.ReadAllBytes(Application.ExecutablePath))).Replace("-", "");
        Assert.Contains("|19 dígitos (KR610D)|", all);
        Assert.Contains("|" + AppInfo.InstallDir + "|", all);
        Assert.Contains("|" + sha.Substring(0, 32) + "\n" + sha.Substring(32) + "|", all);
        Label state = Stand.Get<Label>(info, "state");
        Assert.Equal("Estado: lector no conectado", state.Text);
        Stand.Drop("unplugged");
        Wait(() => state.Text == "Estado: lector conectado");
    }

    [Fact]
    public void ConfigReadsLoadsFactoryAndSavesNativeMode()
    {
        Start();
        Configured();
        Stand.Call(agent, "ShowConfig");
        ConfigForm cf = Open<ConfigForm>();
        Label status = Stand.Get<Label>(cf, "status");
        Wait(() => status.Text == "Configuración leída del lector.");
        Assert.True(Stand.Get<Tile>(cf, "kr19").Checked);
        Click(Stand.Get<Btn>(cf, "factory"));
        Tile[] fmt = Stand.Get<Tile[]>(cf, "fmt");
        Assert.True(fmt[6].Checked);
        Click(fmt[1]);
        Click(Stand.Get<Btn>(cf, "save"));
        Wait(() => status.Text.StartsWith("Grabado en el lector."));
        Assert.Equal("00 01 00 00 00 00 00 00 00 00 00 01 00 01", Params);
        Assert.Contains("mode=native", File.ReadAllText(Ini));
        // The next poll leaves the reader in its own format.
        Poll.Change(0, 3000);
        Wait(() => Log.Contains("Lector conectado (modo formato del lector, no se modifica)."));
    }

    [Fact]
    public void ConfigShowsNoAnswerAndNoReader()
    {
        Start();
        Configured();
        // The reader goes away between the read request (09 sets the mode) and its reply.
        string mode = Path.Combine(Stand.State, "mode");
        File.Delete(mode);
        new Thread(() => { if (SpinWait.SpinUntil(() => File.Exists(mode), 5000)) Stand.Put("unplugged", ""); }).Start();
        Stand.Call(agent, "ShowConfig");
        ConfigForm cf = Open<ConfigForm>();
        Label status = Stand.Get<Label>(cf, "status");
        Wait(() => status.Text == "El lector no responde.");
        Click(Stand.Get<Btn>(cf, "save"));
        Wait(() => status.Text == "No hay ningún lector conectado.");
        Assert.Equal("kr610d", agent.Cfg.Mode);
        status.Text = "";
        Click(Stand.Get<Btn>(cf, "read"));
        Wait(() => status.Text == "No hay ningún lector conectado.");
    }

    [Fact]
    public void TooLongNonHexAndShortReadingsAreReplayedUnchanged()
    {
        // With a 1 s gap typed keys count as reader speed, so the checks after the gap are reached.
        Directory.CreateDirectory(Path.GetDirectoryName(Ini));
        File.WriteAllText(Ini, "gapms=1000\n");
        Start();
        const string text = ";0123456789abcdef012;1g;12\n";
        Stand.Put("keys", text);
        Wait(() => Stand.Typed() == text);
        Assert.Contains("Lectura no reconocida (2 caracteres), se deja pasar.", Log);
    }
}

// Clicks a control of another process as a person would: Mono names each control's X window
// after its text, and the control takes the mouse in the window inside it.
static class X
{
    const string Lib = "libX11";
    [DllImport(Lib)] static extern IntPtr XOpenDisplay(IntPtr n);
    [DllImport(Lib)] static extern int XCloseDisplay(IntPtr d);
    [DllImport(Lib)] static extern IntPtr XDefaultRootWindow(IntPtr d);
    [DllImport(Lib)] static extern int XQueryTree(IntPtr d, IntPtr w, out IntPtr r, out IntPtr p, out IntPtr k, out int n);
    [DllImport(Lib)] static extern int XFetchName(IntPtr d, IntPtr w, out IntPtr s);
    [DllImport(Lib)] static extern int XFree(IntPtr p);
    [DllImport(Lib)] static extern int XGetWindowAttributes(IntPtr d, IntPtr w, IntPtr a);
    [DllImport(Lib)] static extern int XSendEvent(IntPtr d, IntPtr w, bool p, IntPtr m, IntPtr e);
    [DllImport(Lib)] static extern int XFlush(IntPtr d);

    public static bool Click(string name)
    {
        IntPtr d = XOpenDisplay(IntPtr.Zero), a = Marshal.AllocHGlobal(192), w = d == IntPtr.Zero ? d : Find(d, XDefaultRootWindow(d), name, a);
        int x = Marshal.ReadInt32(a, 8) / 2, y = Marshal.ReadInt32(a, 12) / 2;
        // XButtonEvent (64-bit): press, then release with button 1 held.
        for (int type = 4; w != IntPtr.Zero && type <= 5; type++)
        {
            int[] f = { 0, type, 16, 1, 64, x, 68, y, 80, type == 5 ? 0x100 : 0, 84, 1, 88, 1 };
            Marshal.Copy(new byte[192], 0, a, 192);
            for (int i = 0; i < f.Length; i += 2) Marshal.WriteInt32(a, f[i], f[i + 1]);
            Marshal.WriteIntPtr(a, 24, d); Marshal.WriteIntPtr(a, 32, w); Marshal.WriteIntPtr(a, 40, XDefaultRootWindow(d));
            XSendEvent(d, w, false, IntPtr.Zero, a);
        }
        if (d != IntPtr.Zero) { XFlush(d); XCloseDisplay(d); }
        Marshal.FreeHGlobal(a);
        return w != IntPtr.Zero;
    }

    // The window inside the viewable window named name, under w; a gets the named one's attributes.
    static IntPtr Find(IntPtr d, IntPtr w, string name, IntPtr a)
    {
        IntPtr s, r, p, k, found = IntPtr.Zero;
        int n;
        if (XQueryTree(d, w, out r, out p, out k, out n) == 0) return found;
        bool hit = XFetchName(d, w, out s) != 0 && Marshal.PtrToStringAnsi(s) == name && XGetWindowAttributes(d, w, a) != 0 && Marshal.ReadInt32(a, 92) == 2;
        XFree(s);
        for (int i = 0; i < n && found == IntPtr.Zero; i++) found = hit ? Marshal.ReadIntPtr(k) : Find(d, Marshal.ReadIntPtr(k, i * IntPtr.Size), name, a);
        XFree(k);
        return found;
    }
}
