using System.Text.Json;

namespace EllaNix.Core;

/// <summary>One app of the suite, as the catalogue shipped inside this library describes it.</summary>
public sealed class CatalogApp
{
    /// <summary>The feed key, the link id and the installer's name.</summary>
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    /// <summary>The licence product prefix that its keys carry; paid apps only.</summary>
    public string? Prefix { get; init; }
    /// <summary>The program file: Open starts it, the Running badge watches for it.</summary>
    public string Exe { get; init; } = "";
    public string Web { get; init; } = "";
    /// <summary>Hex colours of the avatar and of the New badge.</summary>
    public string Accent { get; init; } = "";
    public string Tint { get; init; } = "";
    /// <summary>A file in the hub's Icons resources; null keeps the letter avatar.</summary>
    public string? Icon { get; init; }
    /// <summary>photo, video, audio, docs or tools: the keys behind cat_*.</summary>
    public string Category { get; init; } = "";
    public bool IsPaid { get; init; }
    /// <summary>The last day the New badge shows.</summary>
    public DateTime? NewUntil { get; init; }
    /// <summary>Language code (as in Strings.Languages) → description.</summary>
    public Dictionary<string, string> Desc { get; init; } = new();
    /// <summary>Language code → what Pro unlocks.</summary>
    public Dictionary<string, string[]> Pro { get; init; } = new();

    // A language the catalogue lacks falls back to English.
    public string Description(string lang) =>
        Desc.TryGetValue(lang, out var d) ? d : Desc.GetValueOrDefault("en", "");

    public IReadOnlyList<string> ProFeatures(string lang) =>
        Pro.TryGetValue(lang, out var f) ? f : Pro.GetValueOrDefault("en", []);

    public bool IsNew(DateTime today) => today.Date <= NewUntil;

    /// <summary>The suite's apps, from the embedded catalog.json.</summary>
    public static IReadOnlyList<CatalogApp> Load()
    {
        using var s = typeof(CatalogApp).Assembly.GetManifestResourceStream("EllaNix.Core.catalog.json")!;
        return JsonSerializer.Deserialize<CatalogApp[]>(s, JsonSerializerOptions.Web)!;
    }
}
