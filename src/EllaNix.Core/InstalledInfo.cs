using System.Runtime.Versioning;
using Microsoft.Win32;

namespace EllaNix.Core;

/// <summary>What Windows records of an installed app: its version and its program file.</summary>
[SupportedOSPlatform("windows")]
public sealed record InstalledInfo(Version Version, string ExePath)
{
    /// <summary>The installer's uninstall entry, per user first, then per machine; null when absent
    /// or unreadable.</summary>
    public static InstalledInfo? Of(CatalogApp app)
    {
        foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            try
            {
                using var key = hive.OpenSubKey($@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{app.Id}_is1");
                if (key?.GetValue("DisplayVersion") is string v && Version.TryParse(v, out var version) &&
                    key.GetValue("InstallLocation") is string dir)
                    return new InstalledInfo(version, Path.Combine(dir, app.Exe));
            }
            catch (Exception) { /* unreadable counts as absent; the next hive may still have it */ }
        }
        return null;
    }
}
