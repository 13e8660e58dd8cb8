using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using GarnoVex;
using Xunit;

// GarnoVex's jobs, through MainForm as Main makes it, against the stand-in.
public class GarnoVexTests : IDisposable
{
    MainForm f;

    public GarnoVexTests()
    {
        Stand.Fresh();
        Open(3);
    }

    void Open(int page)
    {
        if (f != null) f.Dispose();
        f = new MainForm(page);
        f.Show();
        Stand.Pump(300);
    }

    public void Dispose()
    {
        f.Dispose();
        File.Delete(Ini);
    }

    static string Ini { get { return (string)typeof(MainForm).GetField("Ini", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null); } }
    string Log { get { return Stand.Get<TextBox>(f, "log").Text; } }
    Control Page(int i) { return Stand.Get<List<Control>>(f, "pages")[i]; }
    T Get<T>(string name) { return Stand.Get<T>(f, name); }
    // The reader's 14 parameters as the stand-in keeps them.
    string Params { get { return Hex.Of(Hex.Parse(File.ReadAllText(Path.Combine(Stand.State, "params")))); } }

    [Fact]
    public void StartOpensTheChosenPageAndErrorsAreWrittenDown()
    {
        Assert.True(Page(3).Visible);
        Assert.False(Page(0).Visible);
        Assert.True(Get<List<NavItem>>("nav")[3].Selected);
        Assert.Equal("Draravo · Lector USB", f.Text);
        Assert.Equal("GarnoVex", Stand.Dismissing(() => typeof(MainForm).GetMethod("Fatal", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new Exception("prueba de fallo") })));
        foreach (string dir in new[] { Path.GetTempPath(), Application.StartupPath })
        {
            Assert.Contains("prueba de fallo", File.ReadAllText(Path.Combine(dir, "GarnoVex_error.txt")));
            File.Delete(Path.Combine(dir, "GarnoVex_error.txt"));
        }
    }

    [Fact]
    public void ConverterTypesTheNumberIntoThePreviousWindow()
    {
        ScanBox scan = Get<ScanBox>("scan");
        Stand.Type(scan, Keys.D0, Keys.D4, Keys.A, Keys.D1, Keys.B, Keys.D2, Keys.C, Keys.D3, Keys.D, Keys.D4, Keys.E, Keys.D5, Keys.F, Keys.D6, Keys.Enter);
        Assert.Equal("0001303689068602870", Get<Label>("outNum").Text);
        Assert.Equal("0001303689068602870", Stand.Typed());
        Assert.Contains("Lectura 04a1b2c3d4e5f6", Log);
        Assert.Equal("", scan.Text);
        Stand.Type(scan, Keys.D1, Keys.Z, Keys.Enter);
        Assert.Contains("Lectura «1z» no válida", Log);
        Assert.Equal("", scan.Text);
    }

    [Fact]
    public void RuleChangesTheExampleAndIsSavedForTheNextStart()
    {
        Get<Toggle>("tRev").Checked = true;
        Get<Segmented>("segPad").Index = 1;
        Get<Field>("padVal").Value = "ab";
        Assert.Contains(Conv.Apply(new Rule { InputReverse = true, PadPos = 1, PadVal = 0xAB }, Sample.Uid), Get<Label>("rulePreview").Text);
        Stand.Click(Page(0), "Guardar regla");
        Assert.Equal("rule=1;1;AB;19", File.ReadAllText(Ini).Trim());
        Open(0);
        Assert.Equal("1;1;AB;19", Stand.Get<Rule>(f, "rule").Save());
        Assert.Equal("AB", Get<Field>("padVal").Value);
        Get<Field>("padVal").Value = "XY";
        Assert.Equal("Valor hex no válido.", Get<Label>("rulePreview").Text);
    }

    [Fact]
    public void DeducesTheRuleFromRealPairs()
    {
        Rule want = new Rule { PadPos = 2, PadVal = 0x00 };
        string[] uids = { "04A1B2C3D4E5F6", "04112233445566", "880400000000007F" };
        string text = "sin separador\r\n04ZZ ; 1\r\n";
        foreach (string u in uids) { string err; text += u + " ; " + Conv.Apply(want, Conv.ParseUid(u, out err)) + "\r\n"; }
        Get<TextBox>("txtPairs").Text = text;
        Stand.Click(Page(0), "Deducir regla");
        Assert.Contains("Línea ignorada (falta ';'): sin separador", Log);
        Assert.Contains("Lectura no válida «04ZZ»", Log);
        Assert.Contains("Regla aplicada y guardada: " + want.Describe(), Log);
        Assert.Equal(2, Get<Segmented>("segPad").Index);
        Assert.Contains("rule=0;2;00;19", File.ReadAllText(Ini));
        Get<TextBox>("txtPairs").Text = "04A1B2C3D4E5F6 ; 1234567890123456789";
        Stand.Click(Page(0), "Deducir regla");
        Assert.Contains("Ninguna regla simple encaja", Log);
        Assert.Contains("=  hex 112210F47DE98115", Log);
    }

    [Fact]
    public void WhiteLabelWritesAndReadsTheFormat()
    {
        TileGroup g = Get<TileGroup>("wlGroup");
        g.Select(g.Items[2]);
        Get<Toggle>("wlSemi").Checked = true;
        Stand.Click(Page(1), "Grabar en el lector");
        Assert.Contains("Formato 02 grabado", Log);
        g.Select(g.Items[5]);
        Get<Toggle>("wlSemi").Checked = false;
        Stand.Click(Page(1), "Leer configuración");
        Assert.Equal(2, g.Index);
        Assert.True(Get<Toggle>("wlSemi").Checked);
        Get<Field>("wlManual").Value = "04";
        Stand.Click(Page(1), "Probar siguiente código");
        Assert.Equal("10", Get<Field>("wlManual").Value);
        Stand.Click(Page(1), "Leer configuración");
        Assert.True(g.Is(Get<Tile>("wlManualTile")));
        TestBox test = Get<TestBox>("wlTest");
        Stand.Type(test, Keys.A);
        test.Text = "q";
        Stand.Type(test, Keys.Enter);
        Assert.Contains("Windows escribió «q»", Get<Label>("wlTestWin").Text);
        g.Select(Get<Tile>("wlKr19"));
        Assert.Equal("19 dígitos (KR610D)", Stand.Dismissing(() => Stand.Click(Page(1), "Grabar en el lector")));
        Assert.Contains("«14 no. in HEX (7 byte)» con Enter. Conversor a 19 dígitos activado", Log);
        Assert.True(Page(0).Visible);
    }

    [Fact]
    public void ZktecoWritesReadsAndResetsTheParameters()
    {
        Get<TileGroup>("zkGroup").Select(Get<List<Tile>>("zkTiles")[1]);
        Get<Toggle>("zkSemiBefore").Checked = true;
        Get<Segmented>("zkOrder").Index = 1;
        Assert.Equal(";C3B2A104 \u23ce", Get<Label>("zkPreview").Text);
        Stand.Click(Page(2), "Grabar en el lector");
        Assert.Equal("00 01 00 00 00 00 00 00 01 00 00 01 00 01", Params);
        Get<TileGroup>("zkGroup").Select(Get<List<Tile>>("zkTiles")[4]);
        Get<Segmented>("zkOrder").Index = 0;
        Stand.Click(Page(2), "Leer configuración");
        Assert.Equal(2, Get<TileGroup>("zkGroup").Index);
        Assert.Equal(1, Get<Segmented>("zkOrder").Index);
        Assert.Equal("00 01 00 00 00 00 00 00 01 00 00 01 00 01", Get<Field>("zkRaw").Value);
        Stand.Click(Page(2), "Valores de fábrica");
        Assert.Equal("00 00 00 00 00 00 01 00 00 00 00 01 00 01", Params);
        Get<Field>("zkRaw").Value = "00 0";
        Stand.Click(Page(2), "Grabar crudo");
        Assert.Contains("Hex no válido", Log);
        Get<TileGroup>("zkGroup").Select(Get<TileGroup>("zkGroup").Items[0]);
        Stand.Dismissing(() => Stand.Click(Page(2), "Grabar en el lector"));
        Assert.Equal("00 00 00 00 00 01 00 00 00 00 00 01 01 01", Params);
        Assert.True(Page(0).Visible);
    }

    [Fact]
    public void CommandModeAnswersEveryButtonAndPollsTheUid()
    {
        Control p = Page(2);
        Stand.Click(p, "Poner modo 0");
        Stand.Click(p, "Leer modo");
        Assert.Contains("ZKTeco · leer modo: estado 00, datos 00", Log);
        foreach (string b in new[] { "Pitido", "Abrir antena", "Cerrar antena", "Tarjetas soportadas" })
        {
            Stand.Click(p, b);
            Assert.Contains(": estado 00", Log.TrimEnd().Substring(Log.TrimEnd().LastIndexOf('\n')));
        }
        Stand.Click(p, "Leer UID");
        Assert.Contains("sin tarjeta", Get<Label>("zkUidLabel").Text);
        Stand.Put("card", "04A1B2C3D4E5F6");
        Stand.Click(p, "UID tarjeta CPU A");
        Assert.Contains("UID CPU tipo A (50): estado 00, datos 04 A1 B2 C3 D4 E5 F6", Log);
        Field cmd = null;
        foreach (Control c in Stand.Tree(p)) if (c is Field && ((Field)c).Value == "0C") cmd = (Field)c;
        Field data = (Field)cmd.Parent.Controls[cmd.Parent.Controls.IndexOf(cmd) + 1];
        data.Value = "1";
        Stand.Click(p, "Enviar");
        Assert.Contains("Hex no válido", Log);
        cmd.Value = "7F"; data.Value = "";
        Stand.Click(p, "Enviar");
        Assert.Matches("comando 7F: estado (0[1-9A-F]|[1-9A-F][0-9A-F])", Log);
        Get<Toggle>("zkPoll").Checked = true;
        Assert.True(Stand.Until(() => Log.Contains("UID leído por comando: 04 A1 B2 C3 D4 E5 F6 (tipo 01, 7 bytes)"), 3000));
        Stand.Put("unplugged", "");
        Assert.True(Stand.Until(() => !Get<Toggle>("zkPoll").Checked, 5000));
        Assert.Contains("Lectura continua parada: el lector no responde.", Log);
    }
    [Fact]
    public void DiagnosticsListsTheReaderAndTheHeaderFollowsIt()
    {
        ComboBox devs = Get<ComboBox>("devs");
        Label header = Get<Label>("devStatus");
        Stand.Put("unplugged", "");
        Stand.Click(Page(3), "Buscar lector");
        Assert.Contains("0 interfaz(es) HID de lector compatible", Log);
        Assert.Empty(devs.Items);
        Assert.Equal("●  Sin lector", header.Text);
        Stand.Click(Page(2), "Pitido");
        Assert.Contains("No hay lector conectado. Pulsa «Buscar lector».", Log);
        Stand.Drop("unplugged");
        Stand.Click(Page(3), "Buscar lector");
        Assert.Equal("●  Lector conectado", header.Text);
        Assert.Equal(2, devs.Items.Count);
        Assert.Contains("   VID FFFF  PID 0035  feature 64  ", Log);
        Assert.StartsWith("VID FFFF  PID 0035  feature 64", devs.SelectedItem.ToString());
        Stand.Click(Page(3), "Ver todos los HID");
        Assert.Contains("3 interfaz(es) HID en total", Log);
        Assert.Contains("   VID 1234  PID 5678  feature 0  ", Log);
        Stand.Click(Page(2), "Pitido");
        Assert.Contains("ZKTeco · pitido  TX → 02 00 03 11 05 01 16 03", Log);
        Assert.Contains("ZKTeco · pitido  RX ← 00 02 00 01 00 01 03", Log);
        Stand.Click(Page(3), "Copiar registro");
        Assert.Contains("RX ← 00 02 00 01 00 01 03", Clipboard.GetText());
        Stand.Click(Page(3), "Vaciar");
        Assert.Equal("", Log);
    }
}
