/*
 * Runs a console setup that unpacks app packages and a certificate embedded in its own assembly,
 * trusts that certificate machine-wide, and installs the app through PowerShell. Main relaunches
 * itself elevated unless --check is given. It then checks the processor architecture and Windows
 * build, extracts resources named "payload/..." into a fresh temp folder, and locates the app
 * package, framework packages and certificate there. With --check it stops after reporting what it
 * found; otherwise it removes any earlier install, runs Add-AppxPackage and reports the result.
 * The finally block deletes the temp folder whenever the try block was entered.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;

// TuneNest self-extracting installer (test build).
// Unpacks the embedded app + dependencies, trusts the test certificate, and installs.
internal class Program
{
    private static int Main(string[] args)
    {
        Console.Title = "TuneNest Setup";
        // The flag matches case-insensitively, so "--CHECK" also counts; it skips elevation, the
        // key-press pause and every change to the machine.
        bool checkOnly = args.Contains("--check", StringComparer.OrdinalIgnoreCase);

        if (!checkOnly && !IsAdmin())
        {
            try
            {
                // Shell execute with "runas" shows the elevation prompt and starts a new copy of
                // this executable with no arguments, so the elevated copy does a full install.
                var p = Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true, Verb = "runas" });
                p?.WaitForExit();
                // The unelevated parent waits and passes on the elevated copy's exit code, or 1 if
                // no process object came back.
                return p?.ExitCode ?? 1;
            }
            catch (Win32Exception)
            {
                // Win32Exception is what Process.Start raises when the elevation prompt is
                // declined.
                Console.WriteLine("Administrator permission was not given, so nothing was installed.");
                Done(false);
                return 1;
            }
        }

        // A GUID in "N" form (32 hex digits) gives each run its own folder, so leftover folders
        // from earlier runs cannot collide.
        string temp = Path.Combine(Path.GetTempPath(), "TuneNestSetup_" + Guid.NewGuid().ToString("N"));
        try
        {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine("TuneNest setup (test build)");
            Console.ResetColor();
            var os = Environment.OSVersion.Version;
            Console.WriteLine($"Windows {os.Major}.{os.Minor} build {os.Build}, {RuntimeInformation.OSArchitecture}");
            // Real x64 (Intel/AMD), or Windows 11 on ARM (needs build 22000+ to run x64 apps).
            bool isX64 = RuntimeInformation.OSArchitecture == Architecture.X64;
            // Example: ARM64 at build 19045 leaves both flags false, so setup prints the mismatch
            // and exits with 1.
            bool isArm64Emulated = RuntimeInformation.OSArchitecture == Architecture.Arm64 && os.Build >= 22000;
            if (!isX64 && !isArm64Emulated)
            {
                Console.WriteLine("This test setup is for 64-bit Windows 10/11 (Intel, AMD, or Windows 11 on ARM). " +
                                  "This PC is " + RuntimeInformation.OSArchitecture + " with build " + os.Build + ".");
                Done(checkOnly);
                return 1;
            }
            if (isArm64Emulated)
            {
                Console.WriteLine("Windows 11 on ARM: TuneNest will run through Windows' x64 compatibility.");
            }
            // Only x64 can fail here, because ARM64 already needed build 22000; x64 at build 17134
            // stops with 1.
            if (os.Build < 17763)
            {
                Console.WriteLine("TuneNest needs Windows 10 version 1809 (build 17763) or newer.");
                Done(checkOnly);
                return 1;
            }

            Console.WriteLine("Unpacking files...");
            Directory.CreateDirectory(temp);
            Assembly asm = Assembly.GetExecutingAssembly();
            foreach (string name in asm.GetManifestResourceNames().Where(n => n.StartsWith("payload/")))
            {
                // The prefix is stripped, so "payload/a.msix" is written to the temp folder as
                // a.msix.
                string dest = Path.Combine(temp, name.Substring("payload/".Length));
                using Stream src = asm.GetManifestResourceStream(name)!;
                using FileStream dst = File.Create(dest);
                src.CopyTo(dst);
            }

            // Only the first matching app package is used, while any number of framework packages
            // is collected, including none.
            string? app = Directory.GetFiles(temp, "TuneNest.App_*.msix").FirstOrDefault();
            string[] deps = Directory.GetFiles(temp, "Microsoft.WindowsAppRuntime*.msix");
            string cert = Path.Combine(temp, "TuneNest-test.cer");
            if (app == null || !File.Exists(cert))
            {
                Console.WriteLine("Setup files are missing. Please download the setup again.");
                Done(checkOnly);
                return 1;
            }

            if (checkOnly)
            {
                // Size uses integer division, so 5,500,000 bytes shows as 5 MB. Returning here
                // skips Done, so check mode never waits for a key.
                Console.WriteLine($"Check OK. App: {Path.GetFileName(app)} ({new FileInfo(app).Length / (1024 * 1024)} MB), framework packages: {deps.Length}, certificate: found.");
                return 0;
            }

            Console.WriteLine("Trusting the TuneNest test certificate...");
            using (var store = new X509Store(StoreName.TrustedPeople, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadWrite);
                // Writing to the machine-wide TrustedPeople store needs administrator rights,
                // which is why Main elevates first.
                store.Add(new X509Certificate2(cert));
            }

            // Remove any earlier test install first (ignore errors if there is none).
            Console.WriteLine("Removing any earlier TuneNest test install...");
            var removeInfo = new ProcessStartInfo("powershell.exe",
                "-NoProfile -ExecutionPolicy Bypass -Command \"Get-AppxPackage -Name '34B44972-6EB5-4DFF-A61B-12B5F92E92DE' | Remove-AppxPackage\"")
            { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true, CreateNoWindow = true };
            // Both streams are drained before WaitForExit so a full output pipe cannot stall the
            // child; the text and exit code are discarded.
            using (var remove = Process.Start(removeInfo)!)
            {
                remove.StandardError.ReadToEnd();
                remove.StandardOutput.ReadToEnd();
                remove.WaitForExit();
            }

            Console.WriteLine("Installing TuneNest (about a minute)...");
            // Each path is single-quoted for PowerShell with inner quotes doubled, so
            // C:\it's\a.msix becomes 'C:\it''s\a.msix'; the quoted paths are joined with commas
            // into an array.
            string depArg = string.Join(",", deps.Select(d => "'" + d.Replace("'", "''") + "'"));
            string cmd = $"Add-AppxPackage -Path '{app.Replace("'", "''")}' -DependencyPath {depArg}";
            using var p = Process.Start(new ProcessStartInfo("powershell.exe",
                "-NoProfile -ExecutionPolicy Bypass -Command \"" + cmd + "\"")
            { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true, CreateNoWindow = true })!;
            // The error text is kept because it becomes the failure message below.
            string err = p.StandardError.ReadToEnd();
            p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode == 0)
            {
                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine("\nDone. TuneNest is installed. Open the Start menu and search for TuneNest.");
                Console.ResetColor();
                Console.WriteLine("To remove it later: Windows Settings > Apps > TuneNest > Uninstall.");
                Done(false);
                return 0;
            }
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine("\nInstall failed:");
            Console.ResetColor();
            Console.WriteLine(err.Trim());
            Console.WriteLine("\nPlease send this message (or a screenshot) back.");
            Done(false);
            return 1;
        }
        catch (Exception ex)
        {
            Console.WriteLine("\nSetup stopped: " + ex.Message);
            Done(checkOnly);
            return 1;
        }
        finally
        {
            // An IOException while deleting, such as a file still in use, is ignored, so cleanup
            // does not change the exit code.
            try { if (Directory.Exists(temp)) Directory.Delete(temp, true); } catch (IOException) { }
        }
    }

    private static void Done(bool check)
    {
        // In check mode there is no pause, so scripted runs finish on their own.
        if (check) return;
        Console.WriteLine();
        Console.Write("Press any key to close...");
        // ReadKey throws InvalidOperationException when input is redirected, so the pause is
        // skipped instead of ending the run.
        try { Console.ReadKey(true); } catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Returns true only when the current token is in the Administrators role; under UAC an
    /// unelevated administrator usually gets false, which triggers the relaunch.
    /// </summary>
    private static bool IsAdmin()
    {
        using var id = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
    }
}
