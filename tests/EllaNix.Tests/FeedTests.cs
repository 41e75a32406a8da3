/*
 * Integration tests fetch the update feed and download an installer over real HTTP from a loopback
 * listener that serves the files in the test output's feed folder. The constructor starts the
 * listener on a free port and runs a background loop that answers each request. Each test points
 * the feed at the listener through an environment variable. Dispose clears that variable and
 * closes the listener, which ends the loop.
 */
using System.Net;
using System.Net.Sockets;
using EllaNix.Core;

namespace EllaNix.Tests;

/// <summary>The feed and an installer over HTTP from 127.0.0.1, served from stubs/feed.</summary>
public sealed class FeedTests : IDisposable
{
    private readonly HttpListener _server = new();
    /// <summary>
    /// Base URL with a trailing slash; the feed and installer URLs are built by appending file
    /// names to it.
    /// </summary>
    private readonly string _root;

    public FeedTests()
    {
        // Binding port 0 lets the OS pick a free port, and the probe is stopped so that
        // HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _root = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _server.Prefixes.Add(_root);
        _server.Start();
        var dir = Path.Combine(AppContext.BaseDirectory, "feed");
        // The loop is not awaited; it returns when GetContextAsync throws after Dispose closes the
        // listener.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = await _server.GetContextAsync(); }
                catch (Exception) { return; }
                // The URL path maps straight onto a file in the feed folder; any other path gets a
                // 404, which the second test expects to surface as HttpRequestException.
                var file = Path.Combine(dir, context.Request.Url!.AbsolutePath.TrimStart('/'));
                if (File.Exists(file))
                {
                    var bytes = File.ReadAllBytes(file);
                    // Setting the length before writing gives the client a known total for the
                    // body.
                    context.Response.ContentLength64 = bytes.Length;
                    context.Response.OutputStream.Write(bytes);
                }
                else context.Response.StatusCode = 404;
                // Close ends the response for 404s as well, so the client never waits on an open
                // request.
                context.Response.Close();
            }
        });
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("EVNEVIAHUB_FEED", null);
        _server.Close();
    }

    [Fact]
    public async Task Feed_GivesEveryAppsRelease_AndItsInstallerDownloads()
    {
        Environment.SetEnvironmentVariable("EVNEVIAHUB_FEED", _root + "feed.json");
        var feed = await UpdateFeed.FetchAsync();

        // Every catalogue app must have a release in the feed, keeping the feed and the catalogue
        // in step.
        Assert.All(CatalogApp.Load(), app => Assert.NotNull(feed[app.Id].Version));
        var lumen = feed["lumen"];
        Assert.Equal(new Version(1, 4, 0), lumen.Version);
        Assert.Equal(new Uri(_root + "lumen.exe"), lumen.Url);
        Assert.Equal("Faster export and a new crop by aspect ratio.", lumen.Notes["en"]);

        var reports = new List<double>();
        var dir = await BatchInstall.DownloadAsync(lumen.Url!, "lumen", new SyncProgress(reports.Add));
        Assert.Equal(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "feed", "lumen.exe")),
            File.ReadAllBytes(Path.Combine(dir, "lumen.exe")));
        // The last progress report must be exactly 1.0, and the saved bytes must match the served
        // file.
        Assert.Equal(1.0, reports[^1]);
        // A second download of the same app does not reuse the first folder.
        Assert.NotEqual(dir, await BatchInstall.DownloadAsync(lumen.Url!, "lumen", new SyncProgress(_ => { })));
    }

    [Fact]
    public async Task MissingFeedOrInstaller_Throws()
    {
        Environment.SetEnvironmentVariable("EVNEVIAHUB_FEED", _root + "none.json");
        await Assert.ThrowsAsync<HttpRequestException>(UpdateFeed.FetchAsync);
        await Assert.ThrowsAsync<HttpRequestException>(() =>
            BatchInstall.DownloadAsync(new Uri(_root + "none.exe"), "none", new SyncProgress(_ => { })));
    }

    // Progress<T> reports later on the thread pool; this one reports at once.
    private sealed class SyncProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
