namespace DorviVex.Core.Files;

public static class PathCase
{
    // Windows and macOS resolve paths case-insensitively, but a bundle copied from Windows to a
    // case-sensitive volume keeps its original casing ("Shows" stays "Shows"). Walk the path and
    // match each component case-insensitively against what's actually on disk.
    public static string Resolve(string path)
    {
        if (string.IsNullOrEmpty(path) || OperatingSystem.IsWindows()) return path;
        try
        {
            if (File.Exists(path) || Directory.Exists(path)) return path;
            var full = Path.GetFullPath(path);
            var root = Path.GetPathRoot(full) ?? "";
            var cur = root;
            foreach (var part in full.Substring(root.Length).Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
            {
                var candidate = Path.Combine(cur, part);
                if (!File.Exists(candidate) && !Directory.Exists(candidate))
                {
                    if (!Directory.Exists(cur)) return path;
                    var match = Directory.EnumerateFileSystemEntries(cur)
                                         .FirstOrDefault(e => string.Equals(Path.GetFileName(e), part, StringComparison.OrdinalIgnoreCase));
                    if (match is null) return path;
                    candidate = match;
                }
                cur = candidate;
            }
            return cur;
        }
        catch { return path; }
    }
}
