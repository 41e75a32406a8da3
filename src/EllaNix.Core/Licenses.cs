using Evnevia.Shared;

namespace EllaNix.Core;

/// <summary>Which licence file a key went to, or that it was refused.</summary>
public enum Activation { Refused, AllAccess, App }

/// <summary>Pro for the hub: the same key files the apps read, checked offline.</summary>
public static class Licenses
{
    /// <summary>An app's own licence file, beside the shared one in roaming AppData.</summary>
    public static string OwnPath(CatalogApp app) =>
        Path.Combine(Path.GetDirectoryName(SharedLicense.DefaultPath)!, app.Id, "license.dat");

    // Verify wants the key upper-case and whole; a pasted key may be lower-case or broken over lines.
    private static string Normalize(string key) =>
        string.Concat(key.Where(c => !char.IsWhiteSpace(c))).ToUpperInvariant();

    public static bool IsPro(CatalogApp app) =>
        app.IsPaid && SharedLicense.IsUnlocked(OwnPath(app), key => LicenseSignature.Verify(Normalize(key), app.Prefix!));

    /// <summary>An All-Access key goes to the shared file, an app's key to that app's own file;
    /// anything else is refused and nothing is written. IO errors reach the caller.</summary>
    public static Activation Activate(string key, IEnumerable<CatalogApp> apps)
    {
        var k = Normalize(key);
        if (LicenseSignature.Verify(k, "ALL"))
        {
            SharedLicense.Write(k);
            return Activation.AllAccess;
        }
        var app = apps.FirstOrDefault(a => a.IsPaid && LicenseSignature.Verify(k, a.Prefix!));
        if (app is null) return Activation.Refused;
        SharedLicense.Write(k, OwnPath(app));
        return Activation.App;
    }
}
