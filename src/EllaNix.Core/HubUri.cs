namespace EllaNix.Core;

/// <summary>A evneviahub:// link: <c>evneviahub://app/&lt;id&gt;</c> shows an app,
/// <c>evneviahub://install/&lt;id&gt;</c> installs it.</summary>
public sealed record HubUri(string Action, string AppId)
{
    public const string Scheme = "evneviahub";

    /// <summary>The first argument that is a hub link, else null.</summary>
    public static string? FromArgs(IEnumerable<string> args) =>
        args.FirstOrDefault(a => a.StartsWith(Scheme + ":", StringComparison.OrdinalIgnoreCase));

    public static HubUri? Parse(string link)
    {
        const string start = Scheme + "://";
        if (!link.StartsWith(start, StringComparison.OrdinalIgnoreCase)) return null;
        var rest = link[start.Length..];
        // Browsers may hand the link on with a trailing slash.
        if (rest.EndsWith('/')) rest = rest[..^1];
        if (rest.Split('/') is not [var action, { Length: > 0 } id]) return null;
        action = action.ToLowerInvariant();
        return action is "app" or "install" ? new HubUri(action, id) : null;
    }
}
