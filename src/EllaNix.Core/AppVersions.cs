namespace EllaNix.Core;

public static class AppVersions
{
    /// <summary>Later by value: parts a version leaves out count as 0, so 1.2 equals 1.2.0. A null
    /// candidate is never newer.</summary>
    public static bool IsNewer(Version? candidate, Version? current) =>
        candidate is not null && (current is null || Full(candidate) > Full(current));

    // Version itself ranks 1.2 below 1.2.0, since a missing part is -1.
    private static Version Full(Version v) =>
        new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
}
