using System.Text.Json;

namespace EllaNix.Core;

/// <summary>One app's newest release in the feed.</summary>
public sealed record FeedEntry(Version? Version, Uri? Url, Dictionary<string, string> Notes);

/// <summary>The update feed: <c>{ "&lt;appId&gt;": { "version", "url", "notes": { "&lt;lang&gt;": text } } }</c>.</summary>
public static class UpdateFeed
{
    public const string DefaultUrl = "https://evnevia.com/hub/feed.json";

    internal static readonly HttpClient Http = new();

    /// <summary>EVNEVIAHUB_FEED points the hub at another feed, e.g. one on this machine.</summary>
    public static Uri Url => new(Environment.GetEnvironmentVariable("EVNEVIAHUB_FEED") is { Length: > 0 } url
        ? url : DefaultUrl);

    private sealed record Raw(string? Version, string? Url, Dictionary<string, string>? Notes);

    /// <summary>The entries by app id; an installer's url may be relative to the feed.</summary>
    public static async Task<Dictionary<string, FeedEntry>> FetchAsync()
    {
        var feedUrl = Url;
        using var doc = JsonDocument.Parse(await Http.GetStringAsync(feedUrl));
        var feed = new Dictionary<string, FeedEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var app in doc.RootElement.EnumerateObject())
        {
            // Only objects are entries; a string beside them is a note for the reader.
            if (app.Value.ValueKind != JsonValueKind.Object) continue;
            var raw = app.Value.Deserialize<Raw>(JsonSerializerOptions.Web)!;
            feed[app.Name] = new FeedEntry(
                Version.TryParse(raw.Version, out var v) ? v : null,
                raw.Url is null ? null : new Uri(feedUrl, raw.Url),
                raw.Notes ?? new());
        }
        return feed;
    }
}
