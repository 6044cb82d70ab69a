namespace DorviVex.Core.Files;

using System.IO;

/// <summary>
/// What the project .zip contains: every file under the data folder, except
/// the autosave slots, the editor UI layout, hidden dot-files, zip files at
/// the top level and the archive being written. A venue file that lives
/// outside the data folder is added too, with its palettes.json and the
/// files of its relative fixture library folders.
/// </summary>
public static class ProjectArchive
{
    /// <summary>
    /// The files to bundle, as (AbsolutePath, ZipEntryName) pairs. Zip entry
    /// names are unique, compared case-insensitively.
    /// </summary>
    public static List<(string File, string Rel)> Entries(string dataDir, string? venuePath, Venue? venue, string? excludeZipFull = null)
    {
        var list = new List<(string, string)>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var ex = excludeZipFull == null ? null : Path.GetFullPath(excludeZipFull);

        if (Directory.Exists(dataDir))
        {
            foreach (var p in Directory.EnumerateFiles(dataDir, "*", SearchOption.AllDirectories))
            {
                var rel = Path.GetRelativePath(dataDir, p).Replace('\\', '/');
                var skip = rel.StartsWith("autosave", StringComparison.OrdinalIgnoreCase)
                    || rel.Equals("dorvivex.ui.json", StringComparison.OrdinalIgnoreCase)
                    || Path.GetFileName(rel).StartsWith('.')
                    || (ex != null && string.Equals(Path.GetFullPath(p), ex, StringComparison.OrdinalIgnoreCase))
                    || (!rel.Contains('/') && rel.EndsWith(".zip", StringComparison.OrdinalIgnoreCase));   // a zip at the top level is an archive, not the show
                if (skip) continue;
                if (!seen.Add(rel)) continue;                          // no duplicate zip names
                list.Add((p, rel));
            }
        }

        // A venue outside the data folder: the venue file, its palettes.json
        // and the venue's own fixture libraries.
        if (venuePath != null && File.Exists(venuePath))
        {
            var vdir = Path.GetDirectoryName(Path.GetFullPath(venuePath));
            if (vdir != null && !SameDir(vdir, dataDir))
            {
                Add(list, seen, venuePath, Path.GetFileName(venuePath));

                var pal = Path.Combine(vdir, "palettes.json");      // the venue's colour palette
                if (File.Exists(pal)) Add(list, seen, pal, "palettes.json");

                foreach (var lib in venue?.FixtureLibraries ?? new List<string>())
                {
                    if (Path.IsPathRooted(lib)) continue;           // absolute paths are not bundled
                    var dir = Path.Combine(vdir, lib);              // relative to the venue's folder
                    if (!Directory.Exists(dir)) continue;
                    foreach (var p in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                    {
                        if (Path.GetFileName(p).StartsWith('.')) continue;
                        Add(list, seen, p, Path.GetRelativePath(vdir, p).Replace('\\', '/'));
                    }
                }
            }
        }
        return list;
    }

    private static void Add(List<(string, string)> list, HashSet<string> seen, string file, string rel)
    {
        rel = rel.Replace('\\', '/');
        if (seen.Add(rel)) list.Add((file, rel));
    }

    /// <summary>
    /// Same folder: path normalisation only, no symlink resolution;
    /// case-insensitive on Windows.
    /// </summary>
    private static bool SameDir(string a, string b)
        => string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)), Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
}
