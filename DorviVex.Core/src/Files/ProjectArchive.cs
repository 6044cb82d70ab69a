/*
 * Builds the ordered list of (source file, archive path) pairs for a project archive without
 * writing anything itself. Entries adds candidates in a fixed order: the show file, the effect and
 * palette libraries beside it, the media folder, the trajectories from ReferencedTrajectories,
 * then the venue and its outside libraries. Each candidate passes a local filter that drops
 * missing files and the excluded path, then Add, which keeps only the first file claiming each
 * archive path. That order decides precedence: a palettes.json beside the show wins over one
 * beside the venue. The second Entries overload packs a whole data folder instead (the WPF
 * edition's project .zip), skipping autosaves, the UI layout, dot-files and top-level zips.
 */
using System.IO;
using System.Text.Json;

namespace DorviVex.Core.Files;

/// <summary>
/// Assembles the project archive: the .dorvivex, the show.vmap plus its venue folder, the media, and
/// only the trajectories the show actually uses.
/// Or, from a data folder, what the project .zip contains: every file under the data folder, except
/// the autosave slots, the editor UI layout, hidden dot-files, zip files at
/// the top level and the archive being written. A venue file that lives
/// outside the data folder is added too, with its palettes.json and the
/// files of its relative fixture library folders.
/// </summary>
public static class ProjectArchive {
    /// Each entry is (source file, path inside the archive, separators '/').
    public static List<(string file, string rel)> Entries(string showPath, string venuePath, Venue? venue,
        string? mediaDir, string? trajDir, Show show, string? excludeZipFull = null) {
        var list = new List<(string, string)>();
        // Keys are archive paths compared case-insensitively, so "medias/A.png" and "medias/a.png"
        // collide and the later one is dropped.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Normalized once so the comparison in AddFile matches any relative spelling of the
        // excluded path.
        string? exclude = excludeZipFull is null ? null : Path.GetFullPath(excludeZipFull);
        string showDir = Path.GetDirectoryName(Path.GetFullPath(showPath)) ?? ".";

        void AddFile(string path, string rel) {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
            if (exclude != null && string.Equals(Path.GetFullPath(path), exclude, StringComparison.OrdinalIgnoreCase)) return;
            Add(list, seen, path, rel);
        }

        AddFile(showPath, Path.GetFileName(showPath));
        AddFile(Path.Combine(showDir, "effects.json"), "effects.json");   // user library of effects, in the project tree
        AddFile(Path.Combine(showDir, "palettes.json"), "palettes.json"); // user library of palettes, in the project tree
        if (!string.IsNullOrEmpty(mediaDir) && Directory.Exists(mediaDir)) {
            // Trimming matters because GetFileName of "C:/proj/Media/" is empty; trimmed, it gives
            // "Media", so "C:/proj/Media/sub/a.png" becomes "medias/Media/sub/a.png".
            string dest = "medias/" + Path.GetFileName(Path.TrimEndingDirectorySeparator(mediaDir));
            foreach (string f in Directory.EnumerateFiles(mediaDir, "*", SearchOption.AllDirectories)) {
                // Only the file name is tested, so files inside dot-prefixed subfolders are still
                // packed.
                if (Path.GetFileName(f).StartsWith('.')) continue;
                AddFile(f, dest + "/" + Path.GetRelativePath(mediaDir, f).Replace('\\', '/'));
            }
        }
        // Trajectories: only those used by the show, listed by normalized reference.
        foreach (string reference in trajDir is null ? [] : ReferencedTrajectories(show)) {
            // AddFile skips a reference whose file does not exist, so an unresolved trajectory
            // yields no entry instead of an error.
            AddFile(Trajectory.PathFor(trajDir, reference), "trajectoires/" + reference + ".traj.json");
        }
        if (venuePath != null && File.Exists(venuePath)) {
            AddFile(venuePath, Path.GetFileName(venuePath));
            string? venueDir = Path.GetDirectoryName(Path.GetFullPath(venuePath));
            // When the venue shares the show folder, its palettes.json was already added earlier.
            if (venueDir != null && !SameDir(venueDir, showDir)) {
                // Rarely, the venue and palette libraries live outside the .dorvivex folder: transport them
                // with their own layout (relative to their folder, not flattened), otherwise the reopening
                // resolves them relative to the new .dorvivex folder and fails.
                AddFile(Path.Combine(venueDir, "palettes.json"), "palettes.json");
                foreach (string lib in venue?.FixtureLibraries ?? new()) {
                    if (Path.IsPathRooted(lib)) continue;  // an absolute path stays absolute on the reopening side
                    string libFull = Path.Combine(venueDir, lib);
                    if (!Directory.Exists(libFull)) continue;
                    foreach (string f in Directory.EnumerateFiles(libFull, "*", SearchOption.AllDirectories)) {
                        if (Path.GetFileName(f).StartsWith('.')) continue;
                        string libRel = Path.GetRelativePath(venueDir, f).Replace('\\', '/');
                        if (libRel.StartsWith("../")) continue;  // outside the venue folder: no place inside the archive
                        AddFile(f, libRel);
                    }
                }
            }
        }
        return list;
    }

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
                        var libRel = Path.GetRelativePath(vdir, p).Replace('\\', '/');
                        if (libRel.StartsWith("../")) continue;  // outside the venue folder: no place inside the archive
                        Add(list, seen, p, libRel);
                    }
                }
            }
        }
        return list;
    }

    /// <summary>
    /// Gathers Ref values of "trajectory" items across every step and track, trimmed and
    /// deduplicated case-insensitively with the first spelling kept: " Orbit " then "orbit" gives
    /// just "Orbit".
    /// </summary>
    public static IEnumerable<string> ReferencedTrajectories(Show show) =>
        show.Steps.SelectMany(s => s.Tracks).SelectMany(t => t.Items)
            .Where(it => it.Type.Equals("trajectory", StringComparison.OrdinalIgnoreCase)
                      && !string.IsNullOrWhiteSpace(it.Ref))
            .Select(it => it.Ref.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase);

    private static void Add(List<(string file, string rel)> list, HashSet<string> seen, string file, string rel) {
        // Separators are unified before deduplication so the same path written with backslashes is
        // not counted twice.
        rel = rel.Replace('\\', '/');
        if (seen.Add(rel)) list.Add((file, rel));
    }

    /// <summary>
    /// Same folder: path normalisation only, no symlink resolution;
    /// trailing separators are trimmed so "C:\a\" equals "C:\a"; case is ignored only on Windows.
    /// </summary>
    private static bool SameDir(string a, string b) =>
        string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)),
                      Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)),
                      OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
}
