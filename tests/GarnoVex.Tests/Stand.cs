using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

// What the tests share: a fresh stand-in state folder and user folders, and ways to reach into
// the programs' windows.
static class Stand
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "garnovex-tests-" + System.Diagnostics.Process.GetCurrentProcess().Id);
    public static readonly string State = Path.Combine(Root, "win32stub");

    static Stand()
    {
        Environment.SetEnvironmentVariable("WIN32STUB", State);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
    }

    // A reader with factory settings, no card, nothing typed yet.
    public static void Fresh()
    {
        if (Directory.Exists(State)) Directory.Delete(State, true);
        Directory.CreateDirectory(State);
    }

    public static void Put(string file, string text) { File.WriteAllText(Path.Combine(State, file), text); }
    public static void Drop(string file) { File.Delete(Path.Combine(State, file)); }

    public static string Typed()
    {
        string f = Path.Combine(State, "typed.txt");
        return File.Exists(f) ? File.ReadAllText(f) : "";
    }

    // Runs the message loop until cond holds or ms pass.
    public static bool Until(Func<bool> cond, int ms)
    {
        DateTime end = DateTime.Now.AddMilliseconds(ms);
        while (!cond())
        {
            if (DateTime.Now > end) return false;
            Application.DoEvents();
            Thread.Sleep(10);
        }
        return true;
    }

    public static void Pump(int ms) { Until(() => false, ms); }

    const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    public static T Get<T>(object o, string name) { return (T)o.GetType().GetField(name, All).GetValue(o); }

    public static object Call(object o, string name, params object[] args) { return o.GetType().GetMethod(name, All).Invoke(o, args); }

    // Presses keys on a control as the keyboard does (the key-down event).
    public static void Type(Control c, params Keys[] keys)
    {
        foreach (Keys k in keys) typeof(Control).GetMethod("OnKeyDown", All).Invoke(c, new object[] { new KeyEventArgs(k) });
    }

    // Clicks the control under root whose text is text.
    public static void Click(Control root, string text)
    {
        foreach (Control c in Tree(root))
            if (c.Text == text) { typeof(Control).GetMethod("OnClick", All).Invoke(c, new object[] { EventArgs.Empty }); return; }
        throw new ArgumentException("no control «" + text + "»");
    }

    public static System.Collections.Generic.IEnumerable<Control> Tree(Control c)
    {
        yield return c;
        foreach (Control k in c.Controls) foreach (Control x in Tree(k)) yield return x;
    }

    // Closes every message box that opens while action runs, and returns the last one's caption.
    public static string Dismissing(Action action)
    {
        string seen = null;
        System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 50 };
        t.Tick += delegate
        {
            foreach (Form f in Application.OpenForms)
                if (f.GetType().Name.Contains("MessageBox")) { seen = f.Text; f.Close(); break; }
        };
        t.Start();
        try { action(); } finally { t.Stop(); t.Dispose(); }
        return seen;
    }
}
