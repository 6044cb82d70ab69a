/*
 * Converts objects to and from JSON with web defaults (camel-case names), indented output and null
 * properties left out. Load reads a file and Save writes one. Save first writes a temporary file
 * with write-through. If a target file exists, Save can copy it into an autosave folder and trim
 * that folder to the newest copies, then puts the temporary file in its place. Clone makes a deep
 * copy by a JSON round trip, and ToJson and FromJson use the same settings without indentation.
 */
using System.Text.Json;

namespace DorviVex.Core.Files;

public static class JsonStore
{
    static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Only properties the serializer writes and reads survive the copy. A null result throws
    /// rather than being returned.
    /// </summary>
    public static T Clone<T>(T obj)
    {
        var json = JsonSerializer.Serialize(obj, Options);
        return JsonSerializer.Deserialize<T>(json, Options) ?? throw new InvalidDataException("Clone failed");
    }

    /// <summary>
    /// Copies Options, so naming and null handling match and only indentation differs.
    /// </summary>
    static readonly JsonSerializerOptions Compact = new(Options) { WriteIndented = false };

    /// <summary>Compact JSON for objects travelling inside another JSON document.</summary>
    public static string ToJson<T>(T obj) => JsonSerializer.Serialize(obj, Compact);

    public static T FromJson<T>(string json) =>
        JsonSerializer.Deserialize<T>(json, Compact) ?? throw new InvalidDataException("Empty JSON");

    public static T Load<T>(string path)
    {
        var json = File.ReadAllText(path);
        return JsonSerializer.Deserialize<T>(json, Options)
               ?? throw new InvalidDataException($"Empty or invalid file: {path}");
    }

    /// <summary>Atomic save: write temp, flush, then replace (FR-003).</summary>
    public static void Save<T>(string path, T obj, bool autosave = true)
    {
        var json = JsonSerializer.Serialize(obj, Options);
        string tmp = path + ".tmp";
        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        {
            var bytes = new System.Text.UTF8Encoding(false).GetBytes(json);
            fs.Write(bytes, 0, bytes.Length);
            fs.Flush(true);
        }

        if (File.Exists(path))
        {
            if (autosave)
            {
                string dir = System.IO.Path.GetDirectoryName(path) ?? ".";
                string autoDir = System.IO.Path.Combine(dir, "autosave");
                Directory.CreateDirectory(autoDir);
                // Local time to the second. Two saves within the same second give the same name,
                // and the overwrite flag lets the second copy replace the first.
                string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
                string name = System.IO.Path.GetFileNameWithoutExtension(path);
                string ext = System.IO.Path.GetExtension(path);
                File.Copy(path, System.IO.Path.Combine(autoDir, $"{name}-{stamp}{ext}"), true);
                PruneAutosave(autoDir, name, ext);
            }
            try
            {
                // Passing null keeps no backup of the replaced file; when autosave is on, the copy
                // above already holds the previous contents.
                File.Replace(tmp, path, null);
            }
            catch (IOException) when (!File.Exists(path) && File.Exists(tmp))
            {
                // Silent cloud sync (iCloud / OneDrive) can delete the target between
                // the exists-check and Replace. Fall back to Move. IOException only,
                // never UnauthorizedAccess (= locked, FR-009) nor a disk-full failure.
                File.Move(tmp, path);
            }
        }
        else
        {
            File.Move(tmp, path);
        }
    }

    /// <summary>
    /// Number of newest autosave copies kept for each file name and extension.
    /// </summary>
    public const int AutosaveKeep = 50;

    static void PruneAutosave(string dir, string stem, string ext)
    {
        try
        {
            // Zero-padded timestamp: ordinal name order is chronological, so file
            // times are not needed.
            var files = Directory.EnumerateFiles(dir, stem + "-????????-??????" + ext)
                .OrderByDescending(f => System.IO.Path.GetFileName(f), StringComparer.Ordinal)
                .ToList()
                .Skip(AutosaveKeep);
            foreach (string f in files)
            {
                // Delete failures are ignored, and the outer catch ignores enumeration failures,
                // so pruning never makes Save fail.
                try { File.Delete(f); } catch { }
            }
        }
        catch { }
    }
}
