using System.Runtime.Versioning;
using Microsoft.Win32;

namespace EllaNix.Core;

/// <summary>What Windows records of an installed app: its version and its program file.</summary>
[SupportedOSPlatform("windows")]
public sealed record InstalledInfo(Version Version, string ExePath)
{
    /// <summary>The installer's uninstall entry, per user first, then per machine, in the 64-bit
    /// and then the 32-bit registry view; null when absent or unreadable.</summary>
    public static InstalledInfo? Of(CatalogApp app)
    {
        // A 32-bit installer records a per-machine install in the 32-bit view, which a 64-bit hub
        // does not see by default.
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var root = RegistryKey.OpenBaseKey(hive, view);
                using var key = root.OpenSubKey($@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{app.Id}_is1");
                if (key?.GetValue("DisplayVersion") is string v && Version.TryParse(v, out var version) &&
                    key.GetValue("InstallLocation") is string dir)
                    return new InstalledInfo(version, Path.Combine(dir, app.Exe));
            }
            catch (Exception) { /* unreadable counts as absent; the next hive or view may still have it */ }
        }
        return null;
    }
}
