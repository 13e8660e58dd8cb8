using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using GarnoVex;
using Xunit;

// GarnoVex's jobs (JOBS.md G1-G8), through MainForm as Main makes it, against the stand-in.
public class GarnoVexTests : IDisposable
{
    readonly MainForm f;

    public GarnoVexTests()
    {
        Stand.Fresh();
        f = new MainForm(3);
        f.Show();
        Stand.Pump(300);
    }

    public void Dispose() { f.Close(); f.Dispose(); }

    string Log { get { return Stand.Get<TextBox>(f, "log").Text; } }

    [Fact]
    public void G8DiagnosticsListsReadersAndAllHid()
    {
        ComboBox devs = Stand.Get<ComboBox>(f, "devs");
        Assert.True(devs.Items.Count == 2, Log);
        Assert.Contains("Lector conectado", Stand.Get<Label>(f, "devStatus").Text);
        Stand.Call(f, "FindDevices", true);
        Assert.Equal(3, devs.Items.Count);
        Assert.Contains("3 interfaz(es) HID en total", Log);
        Stand.Put("unplugged", "");
        Stand.Call(f, "FindDevices", false);
        Assert.Empty(devs.Items);
        Assert.Contains("Sin lector", Stand.Get<Label>(f, "devStatus").Text);
    }
}
