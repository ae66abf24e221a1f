/*
 * Makes sure a per-executable registry setting for Conquer.exe is in place, then starts the game.
 * Main first checks that the game file exists. It then asks DepConfigured and HasStaleLayer
 * whether setup is needed. If so, it writes the setting directly when already an administrator, or
 * relaunches itself elevated with "--setup-dep", whose branch writes the same value and calls
 * NormalizeLayers before exiting. Registry failures are swallowed throughout, so the final
 * DepConfigured recheck is the only signal that setup worked.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class LegendsLauncher
{
    /// <summary>
    /// This key lives under HKLM, so writing it needs administrator rights, which is why setup may
    /// have to elevate.
    /// </summary>
    private const string IFEO = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\Conquer.exe";
    /// <summary>
    /// Values under this key are named by the full game path, and both the HKLM and HKCU copies are
    /// inspected.
    /// </summary>
    private const string LAYERS = @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";

    // REG_BINARY for "MitigationOptions": DEP mitigation explicitly Always OFF.
    private static readonly byte[] DEP_OFF = new byte[] { 0x22, 0, 0, 0, 0, 0, 0, 0 };

    [STAThread]
    private static int Main(string[] args)
    {
        string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        // Setting the working directory to the launcher's folder makes relative paths resolve next
        // to Conquer.exe however the launcher was started.
        Directory.SetCurrentDirectory(dir);
        string game = Path.Combine(dir, "Conquer.exe");

        // ---- Elevated setup mode: write the IFEO key, then exit ----
        if (args.Length > 0 && args[0] == "--setup-dep")
        {
            // The 0 or 1 returned here is the elevated child's exit code; the parent never reads
            // it and rechecks the registry instead.
            try
            {
                using (RegistryKey k = Registry.LocalMachine.CreateSubKey(IFEO))
                {
                    k.SetValue("MitigationOptions", DEP_OFF, RegistryValueKind.Binary);
                }
                NormalizeLayers();
                return 0;
            }
            catch
            {
                return 1;
            }
        }

        if (!File.Exists(game))
        {
            MessageBox.Show(
                "Conquer.exe was not found next to this launcher.\n\nExtract the whole client folder, then run this from inside it.",
                "Conquer Legends", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }

        // ---- Ensure the DEP exemption exists (self-elevate if needed) ----
        if (!DepConfigured() || HasStaleLayer())
        {
            // Errors from both calls below are discarded, so success is judged only by the
            // DepConfigured check further down.
            if (IsAdmin())
            {
                TryWriteKey();          // no prompt when already elevated
                NormalizeLayers();
            }
            else
            {
                // UAC prompt happens only here.
                try
                {
                    // Relaunches this same executable with the setup flag; shell execute with the
                    // "runas" verb requests elevation, and WaitForExit makes the recheck below see
                    // the child's writes.
                    ProcessStartInfo psi = new ProcessStartInfo(
                        Assembly.GetExecutingAssembly().Location, "--setup-dep");
                    psi.UseShellExecute = true;
                    psi.Verb = "runas";
                    Process p = Process.Start(psi);
                    p.WaitForExit();
                }
                catch
                {
                    // User declined the UAC prompt – continue without it.
                }
            }

            // Rechecked whichever path ran; a stale layer alone never triggers this warning once
            // the setting is present.
            if (!DepConfigured())
            {
                DialogResult r = MessageBox.Show(
                    "The one-time compatibility setting (disable DEP for Conquer.exe) was not applied.\n\n" +
                    "The game will likely crash on startup until it is. Launch anyway?",
                    "Conquer Legends", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (r != DialogResult.Yes)
                    return 1;
            }
        }

        // ---- Launch the game ----
        try
        {
            ProcessStartInfo si = new ProcessStartInfo(game);
            si.Arguments = "blacknull";
            si.WorkingDirectory = dir;
            si.UseShellExecute = true;
            // The launcher returns as soon as the game process starts and does not wait for it to
            // exit.
            Process.Start(si);
            return 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not start Conquer.exe:\n\n" + ex.Message,
                "Conquer Legends", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    /// <summary>
    /// Returns true when either hive holds a string value for the game containing any listed token,
    /// matched after upper-casing; e.g. "~ RunAsInvoker" matches. Unreadable keys are skipped, and
    /// a non-string value counts as absent.
    /// </summary>
    private static bool HasStaleLayer()
    {
        RegistryKey[] roots = new RegistryKey[] { Registry.LocalMachine, Registry.CurrentUser };
        foreach (RegistryKey root in roots)
        {
            try
            {
                using (RegistryKey k = root.OpenSubKey(LAYERS))
                {
                    string v = k == null ? null : k.GetValue(ExePath()) as string;
                    if (v != null)
                    {
                        string u = v.ToUpperInvariant();
                        if (u.Contains("WINXP") || u.Contains("WINVISTA") || u.Contains("WIN7")
                            || u.Contains("WIN8") || u.Contains("RUNASINVOKER")
                            || u.Contains("DISABLENX"))
                            return true;
                    }
                }
            }
            catch { }
        }
        return false;
    }

    /// <summary>
    /// Strips compatibility-layer entries for the game, but keeps
    /// the "~ DWM8And16BitMitigation" one.
    /// </summary>
    private static void NormalizeLayers()
    {
        RegistryKey[] roots = new RegistryKey[] { Registry.LocalMachine, Registry.CurrentUser };
        foreach (RegistryKey root in roots)
        {
            try
            {
                // The key is opened writable; a missing key or value just moves on to the next
                // hive.
                using (RegistryKey k = root.OpenSubKey(LAYERS, true))
                {
                    if (k == null) continue;
                    string v = k.GetValue(ExePath()) as string;
                    if (v == null) continue;
                    // A value mentioning the DWM entry is replaced by that entry alone, e.g. "~
                    // WINXPSP3 DWM8And16BitMitigation" becomes "~ DWM8And16BitMitigation"; any
                    // other value is deleted.
                    if (v.ToUpperInvariant().Contains("DWM8AND16BITMITIGATION"))
                        k.SetValue(ExePath(), "~ DWM8And16BitMitigation", RegistryValueKind.String);
                    else
                        k.DeleteValue(ExePath(), false);
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Built from the assembly location in the same way as the game path in Main, so both name the
    /// same file.
    /// </summary>
    private static string ExePath()
    {
        return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Conquer.exe");
    }

    private static bool DepConfigured()
    {
        try
        {
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(IFEO))
            {
                if (k == null) return false;
                byte[] v = k.GetValue("MitigationOptions") as byte[];
                // Only the low two bits of the first byte are tested: DEP_OFF starts with 0x22,
                // and 0x22 & 0x03 = 0x02, so the launcher's own value passes, while missing, empty
                // or non-binary values fail.
                return v != null && v.Length >= 1 && (v[0] & 0x03) == 0x02;
            }
        }
        catch { return false; }
    }

    /// <summary>
    /// Same write as the setup branch, but without NormalizeLayers and with errors discarded.
    /// </summary>
    private static void TryWriteKey()
    {
        try
        {
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(IFEO))
            {
                k.SetValue("MitigationOptions", DEP_OFF, RegistryValueKind.Binary);
            }
        }
        catch { }
    }

    /// <summary>
    /// Any failure is reported as not administrator, which sends Main down the elevation path.
    /// </summary>
    private static bool IsAdmin()
    {
        try
        {
            using (WindowsIdentity id = WindowsIdentity.GetCurrent())
            {
                WindowsPrincipal p = new WindowsPrincipal(id);
                return p.IsInRole(WindowsBuiltInRole.Administrator);
            }
        }
        catch { return false; }
    }
}
