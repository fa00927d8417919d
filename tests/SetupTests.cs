/*
 * Runs the setup through `script` in a pseudo-terminal, with PAYLOAD, WINEPREFIX and WINEBUILD
 * set, and asserts on its exit code and printed text. Most tests share one Wine prefix under the
 * test binaries, and the install test reads the installed folders and registry back out of it.
 * PayloadWith copies the payload and alters it so a test can feed in broken setup files. The
 * install test runs the setup twice to show that a second install clears files left in the earlier
 * app folder.
 */
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using Xunit;

// Starts the setup with stubs/run in a pseudo-terminal, as a user does, and reads what it prints.
public class SetupTests
{
    /// <summary>
    /// Four folders above the test binaries; Run starts every command there, so stubs/run must
    /// resolve from it.
    /// </summary>
    private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    private static readonly string Payload = Path.Combine(Root, "stubs/payload");
    // The tests' own Wine prefix (Windows 11), made by the first run.
    private static readonly string Prefix = Path.Combine(AppContext.BaseDirectory, "wine");

    private static (int Code, string Output) Run(string command, string payload, string prefix, string build = "22000")
    {
        // `-e` makes `script` return the child's exit code, which Run reports. `stty cols 300`
        // widens the terminal so long messages are not wrapped and can still match
        // Assert.Contains.
        var info = new ProcessStartInfo("script", ["-qec", "stty cols 300; " + command, "/dev/null"])
        { WorkingDirectory = Root, RedirectStandardInput = true, RedirectStandardOutput = true };
        info.Environment["PAYLOAD"] = payload;
        info.Environment["WINEPREFIX"] = prefix;
        info.Environment["WINEBUILD"] = build;
        using Process p = Process.Start(info)!;
        // Closing input means any read by the setup meets end of input instead of waiting.
        p.StandardInput.Close();
        // Reading all output before WaitForExit keeps a full pipe from blocking the child forever.
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output);
    }

    // A copy of stubs/payload, changed by edit.
    private static string PayloadWith(string name, Action<string> edit)
    {
        // Reruns reuse the same folder, and overwriting copies keeps them working.
        string dir = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, name)).FullName;
        foreach (string file in Directory.GetFiles(Payload))
        {
            File.Copy(file, Path.Combine(dir, Path.GetFileName(file)), true);
        }
        edit(dir);
        return dir;
    }

    [Fact]
    public void CheckReportsWhatTheSetupHolds()
    {
        var (code, output) = Run("stubs/run --check", Payload, Prefix);
        Assert.Equal(0, code);
        Assert.Contains("Check OK. App: TuneNest.App_1.0.0.0_x64.msix (0 MB), framework packages: 1, certificate: found.", output);
    }

    [Fact]
    public void CheckRefusesWindowsBefore1809()
    {
        // A prefix of its own, such as "wine17134", keeps this older build out of the shared
        // prefix.
        var (code, output) = Run("stubs/run --check", Payload, Prefix + "17134", "17134");
        Assert.Equal(1, code);
        Assert.Contains("TuneNest needs Windows 10 version 1809 (build 17763) or newer.", output);
    }

    [Fact]
    public void CheckFindsTheCertificateMissing()
    {
        string payload = PayloadWith("nocert", dir => File.Delete(Path.Combine(dir, "TuneNest-test.cer")));
        var (code, output) = Run("stubs/run --check", payload, Prefix);
        Assert.Equal(1, code);
        Assert.Contains("Setup files are missing. Please download the setup again.", output);
    }

    [Fact]
    public void InstallTrustsTheCertificateAndReplacesAnEarlierInstall()
    {
        var (code, output) = Run("stubs/run", Payload, Prefix);
        Assert.Equal(0, code);
        Assert.Contains("Done. TuneNest is installed.", output);
        string apps = Path.Combine(Prefix, "drive_c/Program Files/WindowsApps");
        string app = Path.Combine(apps, "34B44972-6EB5-4DFF-A61B-12B5F92E92DE_1.0.0.0");
        Assert.True(File.Exists(Path.Combine(app, "AppxManifest.xml")));
        Assert.True(Directory.Exists(Path.Combine(apps, "Microsoft.WindowsAppRuntime.1.6_6000.311.13.0")));
        string certificates = Run("WINEDEBUG=-all /usr/lib/wine/wine64 reg query 'HKLM\\Software\\Microsoft\\SystemCertificates\\TrustedPeople\\Certificates'", Payload, Prefix).Output;
        Assert.Contains(X509CertificateLoader.LoadCertificateFromFile(Path.Combine(Payload, "TuneNest-test.cer")).Thumbprint, certificates);

        // A marker file in the installed app folder; the second install must delete the folder, so
        // the marker must be gone.
        File.WriteAllText(Path.Combine(app, "earlier.txt"), "");
        Assert.Equal(0, Run("stubs/run", Payload, Prefix).Code);
        Assert.False(File.Exists(Path.Combine(app, "earlier.txt")));
    }

    [Fact]
    public void InstallReportsAFrameworkPackageThatIsNoPackage()
    {
        string payload = PayloadWith("baddep", dir => File.WriteAllText(Path.Combine(dir, "Microsoft.WindowsAppRuntime.1.6.msix"), "not a package"));
        var (code, output) = Run("stubs/run", payload, Prefix);
        Assert.Equal(1, code);
        // `[\s\S]*` lets the match span the line breaks between the two messages.
        Assert.Matches(@"Install failed:[\s\S]*Central Directory corrupt\.", output);
    }
}
