using System.IO;

namespace Evnevia.Shared;

// Cross-process license file in %APPDATA%\Evnevia\license.dat (override path for tests).
// Own per-app licenses stay where they are; the shared SUITE/ALL license lives here so one
// activation unlocks every app on the machine.
//
//   Read()         -> trimmed contents, or null if absent/unreadable
//   Write(key)     -> writes the trimmed key, creating the directory
//   Delete()       -> removes the file, swallowing errors
//   IsUnlocked(...)-> true if either the app's own file or the shared file holds a key the
//                     verify delegate accepts
internal static class SharedLicense
{
    /// <summary>
    /// Roaming AppData, unlike the crash logs, so one file serves every app for this user.
    /// </summary>
    internal static string DefaultPath => Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
        "Evnevia", "license.dat");

    internal static string Read(string path = null)
    {
        try
        {
            // A null path means the shared file. If ownLicensePath is null, IsUnlocked reads the
            // shared file twice.
            path ??= DefaultPath;
            if (!File.Exists(path))
            {
                return null;
            }
            var info = new FileInfo(path);
            // The size is checked before reading, so a large stray file is never loaded.
            if (info.Length > 4096)
            {
                return null; // a license key is ~150 chars; this is not one
            }
            string trimmed = File.ReadAllText(path).Trim();
            // An empty or whitespace-only file counts as no license.
            return trimmed.Length == 0 ? null : trimmed;
        }
        catch
        {
            return null;
        }
    }

    internal static void Write(string key, string path = null)
    {
        // Unlike Read and Delete, IO errors and a null key propagate to the caller.
        path ??= DefaultPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, key.Trim());
    }

    internal static void Delete(string path = null)
    {
        try { File.Delete(path ?? DefaultPath); } catch { }
    }

    internal static bool IsUnlocked(string ownLicensePath, System.Func<string, bool> verify, string sharedPath = null)
    {
        // The app's own license wins. The shared file is consulted only when the own key is absent
        // or rejected.
        string own = Read(ownLicensePath);
        if (own != null && verify(own))
        {
            return true;
        }
        string shared = Read(sharedPath);
        return shared != null && verify(shared);
    }
}
