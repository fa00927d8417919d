using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml.Linq;

// Stand-in for Windows PowerShell's Appx cmdlets (the setup's powershell.exe under Wine).
// Does the two commands that TuneNestSetup sends after -Command, nothing else.
internal class Program
{
    private static int Main(string[] args)
    {
        string command = string.Join(" ", args.SkipWhile(a => a != "-Command").Skip(1));
        string apps = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WindowsApps");
        // The quoted arguments, '' standing for '.
        string[] quoted = Regex.Matches(command, "'((?:[^']|'')*)'").Select(m => m.Groups[1].Value.Replace("''", "'")).ToArray();
        try
        {
            if (Regex.IsMatch(command, "^Get-AppxPackage -Name '.*' \\| Remove-AppxPackage$"))
            {
                // Delete every installed folder <Name>_<Version> of that name; none is no error.
                foreach (string dir in Directory.Exists(apps) ? Directory.GetDirectories(apps, quoted[0] + "_*") : [])
                {
                    Directory.Delete(dir, true);
                }
                return 0;
            }
            if (!command.StartsWith("Add-AppxPackage -Path '"))
            {
                throw new NotSupportedException("Not supported by this stand-in: " + command);
            }
            // The app, then each dependency: unpack into WindowsApps\<Name>_<Version> from its manifest's Identity.
            foreach (string path in quoted)
            {
                using ZipArchive zip = ZipFile.OpenRead(path);
                using Stream manifest = zip.GetEntry("AppxManifest.xml")?.Open() ?? throw new InvalidDataException(path + " has no AppxManifest.xml.");
                XElement root = XDocument.Load(manifest).Root!;
                XElement identity = root.Element(root.Name.Namespace + "Identity")!;
                zip.ExtractToDirectory(Path.Combine(apps, identity.Attribute("Name")!.Value + "_" + identity.Attribute("Version")!.Value), true);
            }
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }
}
