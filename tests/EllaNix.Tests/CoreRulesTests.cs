/*
 * Unit tests pin down the core rules: picking and parsing hub links, comparing versions, who may
 * clear a tile's status message, completeness of the shipped catalogue and its language fallback,
 * the cutoff for the new badge, and the exit code passed back by the batch install helper. Each
 * test builds its own inputs, so the tests share no state and can run in any order. Only the last
 * one touches the file system, through a temporary folder holding an executable shell script.
 */
using System.Runtime.Versioning;
using EllaNix.Core;

namespace EllaNix.Tests;

public class CoreRulesTests
{
    [Fact]
    public void FromArgs_PicksTheFirstHubLink()
    {
        // The first argument with the hub scheme wins, whatever its letter case, and it comes back
        // unchanged; plain flags and later links are ignored.
        Assert.Equal("EvneviaHub://app/lumen", HubUri.FromArgs(["--tray", "EvneviaHub://app/lumen", "evneviahub://app/strih"]));
        // An https link does not use the hub scheme, so with no hub link present the result is
        // null.
        Assert.Null(HubUri.FromArgs(["--tray", "https://evnevia.com"]));
    }

    /// <summary>
    /// The scheme matches in any case, the action comes back lowercased and one trailing slash is
    /// dropped.
    /// </summary>
    [Theory]
    [InlineData("evneviahub://app/lumen", "app", "lumen")]
    [InlineData("EVNEVIAHUB://Install/strih/", "install", "strih")]
    public void Parse_ReadsActionAndApp(string link, string action, string appId) =>
        Assert.Equal(new HubUri(action, appId), HubUri.Parse(link));

    /// <summary>
    /// Null for another scheme, a missing double slash, an empty app id, an action other than app
    /// or install, and a third path segment.
    /// </summary>
    [Theory]
    [InlineData("https://app/lumen")]
    [InlineData("evneviahub:app/lumen")]
    [InlineData("evneviahub://app/")]
    [InlineData("evneviahub://open/lumen")]
    [InlineData("evneviahub://app/lumen/extra")]
    public void Parse_RefusesOtherLinks(string link) => Assert.Null(HubUri.Parse(link));

    [Fact]
    public void IsNewer_ComparesByValue()
    {
        // Missing components count as zero here, so 1.2 and 1.2.0 are equal both ways, unlike
        // Version's own ordering, which puts an absent build below 0.
        Assert.False(AppVersions.IsNewer(new Version(1, 2), new Version(1, 2, 0)));
        Assert.False(AppVersions.IsNewer(new Version(1, 2, 0), new Version(1, 2)));
        // Components compare as numbers: 10 beats 9, though "1.10" sorts before "1.9.9" as text.
        Assert.True(AppVersions.IsNewer(new Version(1, 10), new Version(1, 9, 9)));
        Assert.True(AppVersions.IsNewer(new Version(1, 2, 0, 1), new Version(1, 2)));
        // No installed version means nothing is newer.
        Assert.False(AppVersions.IsNewer(null, new Version(1, 0)));
    }

    [Fact]
    public void TileStatus_ClearsOnlyItsOwnMessage()
    {
        // Set returns a token for its message, and Clear removes the message only when given the
        // current token, so a late clear from an earlier step cannot wipe a newer error.
        var status = new TileStatus();
        // A translator that gives a format for the error key and passes every other key through.
        Func<string, string> t = key => key == "st_err_failed" ? "failed ({0})" : key;
        var old = status.Set("st_download", false, 40);
        var current = status.Set("st_err_failed", true, 5);
        Assert.NotEqual(old, current);

        // The download's token went stale when the error replaced it, so Clear refuses and the
        // error text stays formatted with its number 5.
        Assert.False(status.Clear(old));
        Assert.Equal("failed (5)", status.Text(t));
        Assert.True(status.IsError);

        Assert.True(status.Clear(current));
        Assert.True(status.IsEmpty);
        Assert.False(status.IsError);
        Assert.Equal("", status.Text(t));
        // A second clear with the same token fails as well, because the message is already gone.
        Assert.False(status.Clear(current));
    }

    [Fact]
    public void Catalogue_HasEveryTextInEveryLanguage()
    {
        var apps = CatalogApp.Load();
        Assert.Equal(apps.Count, apps.Select(a => a.Id).Distinct().Count());
        Assert.Contains(apps, a => !a.IsPaid);
        Assert.True(apps.Count(a => a.IsPaid) >= 2);
        // Every language in Strings.Languages needs a description, and a paid app also needs a
        // prefix and a non-empty feature list in each language.
        foreach (var app in apps)
        {
            Assert.All(Strings.Languages, lang => Assert.True(app.Desc.ContainsKey(lang), $"{app.Id} {lang}"));
            if (app.IsPaid)
            {
                Assert.False(string.IsNullOrEmpty(app.Prefix));
                Assert.All(Strings.Languages, lang => Assert.NotEmpty(app.ProFeatures(lang)));
            }
        }
    }

    [Fact]
    public void Catalogue_FallsBackToEnglish()
    {
        // Description and ProFeatures fall back to English for a missing language; with no Pro
        // entries at all the feature list is empty rather than null.
        var app = new CatalogApp
        {
            Desc = new() { ["en"] = "Edits photos", ["de"] = "Bearbeitet Fotos" },
            Pro = new() { ["en"] = ["RAW"] },
        };
        Assert.Equal("Bearbeitet Fotos", app.Description("de"));
        Assert.Equal("Edits photos", app.Description("sk"));
        Assert.Equal(["RAW"], app.ProFeatures("cz"));
        Assert.Empty(new CatalogApp().ProFeatures("en"));
    }

    [Fact]
    public void IsNew_UntilItsLastDay()
    {
        // The whole last day counts, so its evening is still new and the following midnight is
        // not; an app without NewUntil is never new.
        var app = new CatalogApp { NewUntil = new DateTime(2027, 3, 31) };
        Assert.True(app.IsNew(new DateTime(2027, 3, 31, 18, 0, 0)));
        Assert.False(app.IsNew(new DateTime(2027, 4, 1)));
        Assert.False(new CatalogApp().IsNew(new DateTime(2027, 3, 1)));
    }

    [Fact, UnsupportedOSPlatform("windows")] // the stand-in installer is a POSIX script
    public void RunHelper_ReturnsTheInstallersExitCode()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var installer = Path.Combine(dir, "lumen.exe");
        // Exits 3 when called silently, as the helper must call it; 9 otherwise.
        File.WriteAllText(installer, "#!/bin/sh\n[ \"$*\" = \"/VERYSILENT /SUPPRESSMSGBOXES /NORESTART\" ] && exit 3\nexit 9\n");
        // Without the execute bit the helper could not start the script.
        File.SetUnixFileMode(installer, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        // The helper runs the app's .exe from the folder; the script exits 3 only for exactly the
        // silent switch string, so 3 proves both the arguments and that the exit code is passed
        // through.
        Assert.Equal(3, BatchInstall.RunHelper("lumen", dir));
        // With no installer for that app in the folder, the result is some non-zero code.
        Assert.NotEqual(0, BatchInstall.RunHelper("strih", dir));
    }
}
