namespace DorviVex.Core.Files;

public static class DataLocator
{
    public static string? Override { get; set; }

    /// <summary>Resolves the venue data directory relative to the executable (FR-29).</summary>
    public static string? FindDataDir()
    {
        if (Override is not null && Directory.Exists(Override))
            return Override;
        // macOS bundle first: near matches must not shadow Resources/data when
        // the bundle is nested under a project's bin/Debug.
        string bundleData = System.IO.Path.GetFullPath(System.IO.Path.Combine(AppContext.BaseDirectory, "..", "Resources", "data"));
        if (Directory.Exists(bundleData) && Directory.EnumerateFiles(bundleData, "*.venue.json").Any())
            return bundleData;
        // Walk up from the base directory (the MSBuild post-build copy wins).
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            string candidate = System.IO.Path.Combine(dir.FullName, "data");
            if (Directory.Exists(candidate) && Directory.EnumerateFiles(candidate, "*.venue.json").Any())
                return candidate;
        }
        return null;
    }
}
