/*
 * Runs the built launcher end to end and checks its effects. Each test gets a temporary root
 * holding the app folder, an HKLM store folder and a HOME whose .mono folder holds HKCU. Seed
 * writes registry values as Mono's values.xml files before a run, and Read reads them back
 * afterwards. Run starts the launcher through runuser, answers any message box with xdotool
 * keystrokes, and counts launcher Main entries in Mono's trace output, so a rerun with --setup-dep
 * shows as a second entry. Tests then check the exit code, the registry and the log the client
 * leaves.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

// Each test runs the built launcher as root (or nobody) under Mono in a fresh folder, with Mono's
// registry store (HKLM and HKCU) in fresh folders too. The tests of one class run one at a time,
// so the message box caption is never shared.
public class LauncherTests : IDisposable
{
    private const string Ifeo = "software/microsoft/windows nt/currentversion/image file execution options/conquer.exe";
    private const string Layers = "software/microsoft/windows nt/currentversion/appcompatflags/layers";
    private const string DepOff = "IgAAAAAAAAA="; // 22 00 00 00 00 00 00 00, as Mono stores REG_BINARY
    /// <summary>
    /// The test output folder, from which both LegendsLauncher.exe and the Conquer.exe copied by
    /// StandIn are taken.
    /// </summary>
    private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

    private readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    private readonly string app, home;
    /// <summary>
    /// Not readonly because BreakHklm repoints it; Hklm and Run read it at call time, so a break
    /// applies to every later run in the same test.
    /// </summary>
    private string registry;

    public LauncherTests()
    {
        app = Directory.CreateDirectory(Path.Combine(root, "app")).FullName;
        registry = Directory.CreateDirectory(Path.Combine(root, "reg")).FullName;
        home = Directory.CreateDirectory(Path.Combine(root, "home")).FullName;
        File.Copy(Path.Combine(Bin, "LegendsLauncher.exe"), Path.Combine(app, "LegendsLauncher.exe"));
    }

    public void Dispose()
    {
        // pkill -f matches whole command lines, so any launcher or client still running with a
        // path under root is killed before the folder goes.
        Sh("pkill", "-f " + root);
        Directory.Delete(root, true);
    }

    private string Hklm { get { return Path.Combine(registry, "LocalMachine"); } }
    /// <summary>
    /// HKCU lives under HOME rather than MONO_REGISTRY_PATH, which is why Run sets both variables.
    /// </summary>
    private string Hkcu { get { return Path.Combine(home, ".mono/registry/CurrentUser"); } }
    private string Client { get { return Path.Combine(app, "Conquer.exe"); } }
    private string Started { get { return Path.Combine(app, "started.log"); } }

    private void StandIn() { File.Copy(Path.Combine(Bin, "Conquer.exe"), Client); }

    private void BreakHklm()
    {
        // A file in place of a folder, so Mono cannot create key folders and every HKLM write
        // fails, while HKCU under home still works.
        registry = Path.Combine(root, "not-a-folder");
        File.WriteAllText(registry, "");
    }

    /// <summary>
    /// Replaces the whole values.xml, so the key ends up holding only this one value.
    /// </summary>
    private static void Seed(string store, string key, string name, string type, string value)
    {
        string dir = Directory.CreateDirectory(Path.Combine(store, key)).FullName;
        XElement values = new XElement("values",
            new XElement("value", new XAttribute("name", name), new XAttribute("type", type), value));
        File.WriteAllText(Path.Combine(dir, "values.xml"), values.ToString());
    }

    private static string Read(string store, string key, string name)
    {
        string file = Path.Combine(store, key, "values.xml");
        // Null when the key's file is missing or holds no value of that name; bytearray values
        // come back in the stored base64 form.
        return !File.Exists(file) ? null : XElement.Load(file).Elements("value")
            .Where(v => (string)v.Attribute("name") == name).Select(v => v.Value).FirstOrDefault();
    }

    private static int Sh(string file, string args)
    {
        Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false });
        p.WaitForExit();
        return p.ExitCode;
    }

    // Runs the launcher and answers the one message box expected with the keys given. Returns the
    // exit code and how many launcher processes ran (the first, plus a --setup-dep child).
    private Tuple<int, int> Run(string keys = null, string user = "root", string args = "")
    {
        // The trace option makes Mono print an ENTER line on each call of Main, including in a
        // child launcher that inherits this environment.
        Process p = Process.Start(new ProcessStartInfo("runuser", string.Format(
            "-u {0} -- env MONO_REGISTRY_PATH={1} HOME={2} MONO_ENV_OPTIONS=--trace=M:LegendsLauncher:Main mono {3}/LegendsLauncher.exe {4}",
            user, registry, home, app, args)) { UseShellExecute = false, RedirectStandardOutput = true });
        // Read asynchronously before keys are sent, so a full pipe can never stall the launcher
        // while the test waits on the window.
        var output = p.StandardOutput.ReadToEndAsync(); // ends once the client, which shares it, ends too
        if (keys != null)
            Assert.Equal(0, Sh("timeout", "20 xdotool search --sync --name \"Conquer Legends\" key --window %1 " + keys));
        Assert.True(p.WaitForExit(30000) && output.Wait(30000), "the launcher or the client did not end");
        return Tuple.Create(p.ExitCode, Regex.Matches(output.Result, "ENTER: LegendsLauncher:Main").Count);
    }

    [Fact]
    public void LaunchStartsClientWithBlacknullFromItsFolder()
    {
        StandIn();
        Seed(Hklm, Ifeo, "MitigationOptions", "bytearray", "Bg=="); // 06: low bits 10, not 0x22
        // Exit 0 with one Main entry: the launcher neither rewrites the value nor reruns itself.
        Assert.Equal(Tuple.Create(0, 1), Run());
        Assert.Equal("blacknull|" + app, File.ReadAllText(Started).Trim());
        Assert.Equal("Bg==", Read(Hklm, Ifeo, "MitigationOptions"));
    }

    [Fact]
    public void MissingClientShowsErrorBeforeAnySetup()
    {
        // Exit 1 after Return dismisses the error, and no MitigationOptions value is ever written.
        Assert.Equal(Tuple.Create(1, 1), Run("Return"));
        Assert.Null(Read(Hklm, Ifeo, "MitigationOptions"));
    }

    [Fact]
    public void AdministratorWritesDepValueItself()
    {
        StandIn();
        Seed(Hklm, Ifeo, "MitigationOptions", "bytearray", "AQ=="); // 01: does not count
        Assert.Equal(Tuple.Create(0, 1), Run());
        Assert.Equal(DepOff, Read(Hklm, Ifeo, "MitigationOptions"));
        Assert.True(File.Exists(Started));
    }

    [Fact]
    public void NonAdministratorRerunsItselfWithSetupDep()
    {
        StandIn();
        // Lets nobody write the app folder and the registry stores.
        Assert.Equal(0, Sh("chmod", "-R a+rwx " + root));
        // Two Main entries: the run as nobody plus its --setup-dep child, which writes DepOff.
        Assert.Equal(Tuple.Create(0, 2), Run(user: "nobody"));
        Assert.Equal(DepOff, Read(Hklm, Ifeo, "MitigationOptions"));
        Assert.True(File.Exists(Started));
    }

    [Fact]
    public void SetupDepWritesBothSettingsOrNeither()
    {
        StandIn();
        Seed(Hkcu, Layers, Client, "string", "~ WinXPSP3");
        Assert.Equal(Tuple.Create(0, 1), Run(args: "--setup-dep"));
        Assert.Equal(DepOff, Read(Hklm, Ifeo, "MitigationOptions"));
        Assert.Null(Read(Hkcu, Layers, Client));

        BreakHklm();
        Seed(Hkcu, Layers, Client, "string", "~ WinXPSP3");
        // With HKLM broken the run exits 1 and the HKCU layer is left as seeded, so neither
        // setting changed.
        Assert.Equal(Tuple.Create(1, 1), Run(args: "--setup-dep"));
        Assert.Equal("~ WinXPSP3", Read(Hkcu, Layers, Client));
        Assert.False(File.Exists(Started));
    }

    [Theory]
    [InlineData(true)]  // the stale value in HKLM, the other in HKCU
    [InlineData(false)] // the other way round
    public void StaleLayersAreCleanedEvenWithDepSet(bool staleInHklm)
    {
        StandIn();
        Seed(Hklm, Ifeo, "MitigationOptions", "bytearray", DepOff);
        Seed(staleInHklm ? Hklm : Hkcu, Layers, Client, "string", "~ winxpsp3");
        Seed(staleInHklm ? Hkcu : Hklm, Layers, Client, "string", "~ HIGHDPIAWARE DWM8And16BitMitigation");
        Assert.Equal(Tuple.Create(0, 1), Run());
        Assert.Null(Read(staleInHklm ? Hklm : Hkcu, Layers, Client));
        // For example, "~ HIGHDPIAWARE DWM8And16BitMitigation" is expected to come back as "~
        // DWM8And16BitMitigation".
        Assert.Equal("~ DWM8And16BitMitigation", Read(staleInHklm ? Hkcu : Hklm, Layers, Client));
        Assert.True(File.Exists(Started));
    }

    [Fact]
    public void OtherLayerTriggersNothingAndStays()
    {
        StandIn();
        Seed(Hklm, Ifeo, "MitigationOptions", "bytearray", DepOff);
        Seed(Hkcu, Layers, Client, "string", "~ HIGHDPIAWARE");
        Assert.Equal(Tuple.Create(0, 1), Run());
        Assert.Equal("~ HIGHDPIAWARE", Read(Hkcu, Layers, Client));
    }

    [Theory]
    [InlineData("Return", 0)]     // Yes: launch anyway
    [InlineData("Tab Return", 1)] // No
    public void DepNotAppliedWarnsAndAsks(string keys, int code)
    {
        StandIn();
        BreakHklm();
        // Return picks the first button, exiting 0 with the client started; Tab Return picks the
        // second, exiting 1 with no log.
        Assert.Equal(Tuple.Create(code, 1), Run(keys));
        Assert.Equal(code == 0, File.Exists(Started));
    }

    [Fact]
    public void ClientThatCannotStartShowsError()
    {
        // A text file at the client path, so starting it fails and the launcher must report an
        // error and exit 1.
        File.WriteAllText(Client, "not a program");
        Assert.Equal(Tuple.Create(1, 1), Run("Return"));
    }
}
