using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorviVex.Core.Qlc;

/// <summary>
/// QLC+ fixture library on disk. Files live in three subtrees so the community stream and the user's own files can never collide.
///   online/…   community library, replaced by the updater
///   imported/… anything the user imported
///   custom/…   fixtures built in-app
/// Loading walks the library root first, then these in that order, and the last definition of a key wins, so a user's own
/// file overrides a shipped or online one with the same key.
/// </summary>
public static class FixtureLibrary
{
    public const string OnlineFolder = "online", ImportedFolder = "imported", CustomFolder = "custom";
    // a real QXF is a few KB; this stops a redirect or a misconfigured mirror from handing the updater something unbounded
    private const long MaxFileSize = 4L * 1024 * 1024;

    // memoised parses keyed by path and rejected unless the write time still matches.
    private static readonly Dictionary<string, (DateTime At, QlcFixtureDef Def)> scanCache = new(StringComparer.OrdinalIgnoreCase);

    // -------------------------------------------------------------------------------------------------------- loading

    public sealed record Entry(string Key, string Path, Source Source, QlcFixtureDef Def, bool Hidden);

    public enum Source { Shipped, Online, Imported, Custom }

    public static Source SourceOf(string libDir, string file)
    {
        var rel = Path.GetRelativePath(libDir, file);
        return rel.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)[0].ToLowerInvariant() switch
        {
            OnlineFolder   => Source.Online,
            ImportedFolder => Source.Imported,
            CustomFolder   => Source.Custom,
            _              => Source.Shipped,   // files laid straight in the library root, the way QLC+ ships them
        };
    }

    /// <summary>Every .qxf under the library, lowest priority first (shipped, online, imported, custom), then by path.
    /// Public so other code can walk the very same order. <see cref="Scan"/> resolves them by key and marks all but the
    /// winner as hidden.</summary>
    public static IEnumerable<string> EnumerateByPriority(string libDir) =>
        Directory.EnumerateFiles(libDir, "*.qxf", SearchOption.AllDirectories)
                 .Select(f => (path: f, src: SourceOf(libDir, f)))
                 .OrderBy(p => p.src)                      // shipped first, custom last
                 .ThenBy(p => p.path, StringComparer.OrdinalIgnoreCase)
                 .Select(p => p.path);

    /// <summary>
    /// Reads the whole library. Bad files are counted, not thrown: one corrupt import must not make the others disappear.
    /// The display list keeps EVERY definition (online/shipped/imported/custom), marking lower-priority ones as
    /// <see cref="Entry.Hidden"/>.
    /// </summary>
    public static List<Entry> Scan(string libDir)
    {
        var all = new List<Entry>();
        if (!Directory.Exists(libDir)) return all;

        int bad = 0; string? firstBad = null;
        foreach (var path in EnumerateByPriority(libDir))
        {
            try
            {
                var when = File.GetLastWriteTimeUtc(path);
                QlcFixtureDef def;
                lock (scanCache)
                {
                    if (scanCache.TryGetValue(path, out var hit) && hit.At == when) def = hit.Def;
                    else scanCache[path] = (when, def = QlcFixtureDef.Load(path));
                }
                all.Add(new Entry(def.Key, path, SourceOf(libDir, path), def, Hidden: false));
            }
            catch (Exception ex)
            {
                bad++;
                firstBad ??= $"{Path.GetFileName(path)} : {ex.GetType().Name} {ex.Message}";
            }
        }

        // One note for the whole library rather than one per broken file; the detail on its own would never be seen.
        if (bad > 0) AppLog.Warn("fixtures", Loc.T("{0} définition(s) illisible(s), dont {1}", bad, firstBad ?? ""));

        // winner per key, then flag the rest as overridden in place
        var winner = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < all.Count; i++) winner[all[i].Key] = i;
        for (int i = 0; i < all.Count; i++) if (winner[all[i].Key] != i) all[i] = all[i] with { Hidden = true };
        return all;
    }

    /// <summary>Saves a definition under the given folder of the library, in a subfolder named after its manufacturer.
    /// </summary>
    public static string Save(QlcFixtureDef def, string libDir, string folder, string author)
    {
        var dir = Path.Combine(libDir, folder, Safe(def.Manufacturer, "Import"));
        return FxtImport.SaveAsQxf(def, dir, author);
    }

    public static string Safe(string s, string fallback)
    {
        var clean = new string(s.Select(c => char.IsLetterOrDigit(c) || c is ' ' or '-' or '.' or '_' ? c : '-').ToArray()).Trim(' ', '.', '-');
        return clean.Length == 0 ? fallback : clean;
    }

    // ----------------------------------------------------------------------------------------------------- index.json

    public sealed class IndexFile
    {
        [JsonPropertyName("version")] public int Version { get; set; } = 1;
        [JsonPropertyName("updated")] public string Updated { get; set; } = "";
        [JsonPropertyName("files")]   public List<IndexEntry> Files { get; set; } = new();
    }

    public sealed class IndexEntry
    {
        [JsonPropertyName("size")]   public long Size { get; set; }
        [JsonPropertyName("path")]   public string Path { get; set; } = "";   // relative to the library root, forward slashes
        [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
        [JsonPropertyName("key")]    public string Key { get; set; } = "";    // definition key, reported in the change list
    }

    /// <summary>Builds the manifest served by the library site: every .qxf under it, with a checksum and the key it defines.</summary>
    public static IndexFile BuildIndex(string dir)
    {
        var idx = new IndexFile { Updated = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") };
        foreach (var path in Directory.EnumerateFiles(dir, "*.qxf", SearchOption.AllDirectories)
                                      .OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            var bytes = File.ReadAllBytes(path);
            string key = "";
            try { key = QlcFixtureDef.Load(path).Key; } catch { continue; }   // an unparseable file is not "online library" material
            idx.Files.Add(new IndexEntry
            {
                Path   = Path.GetRelativePath(dir, path).Replace('\\', '/'),
                Sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
                Size   = bytes.Length,
                Key    = key,
            });
        }
        return idx;
    }

    public static string IndexJson(IndexFile idx) =>
        JsonSerializer.Serialize(idx, new JsonSerializerOptions { WriteIndented = true });

    /// <summary>Refuses any path that is not a plain relative .qxf, so a manifest cannot walk outside the library.</summary>
    public static bool SafeRelative(string p)
    {
        if (p.Length == 0 || p.Length > 200 || !p.EndsWith(".qxf", StringComparison.OrdinalIgnoreCase)) return false;
        if (p.StartsWith('/') || p.Contains('\\') || p.Contains(':')) return false;
        foreach (var seg in p.Split('/'))
            if (seg.Length == 0 || seg == "." || seg == ".." || seg.StartsWith('.')) return false;
        return p.All(c => char.IsLetterOrDigit(c) || c is ' ' or '-' or '_' or '+' or '.' or '/' or '(' or ')' or '&' or '\'');
    }

    // ------------------------------------------------------------------------------------------------------- update

    public sealed record UpdateResult(int Listed, int Added, int Updated, int Unchanged, int Removed, List<string> Errors, List<string> Changed);

    /// <summary>
    /// Mirrors the community library into <c>root/online</c>. Adds what is missing, replaces what changed, removes online
    /// files the manifest no longer carries. Nothing outside <c>online</c> is ever touched, and a failed download leaves the
    /// previous copy in place.
    ///
    /// <c>progress</c> gets the file being worked on; <c>ct</c> aborts the run (a partial run keeps what it has,
    /// which is all downloaded so far, so it can simply be run again).
    /// </summary>
    public static async Task<UpdateResult> UpdateAsync(string baseUrl, string libDir, HttpClient http,
        IProgress<string>? progress = null, CancellationToken ct = default)
    {
        baseUrl = baseUrl.TrimEnd('/') + "/";
        var errors = new List<string>(); var changed = new List<string>();

        progress?.Report("index.json");
        var idx = JsonSerializer.Deserialize<IndexFile>(await http.GetStringAsync(baseUrl + "index.json", ct))
                  ?? throw new InvalidDataException("empty index");

        var root = Path.Combine(libDir, OnlineFolder);
        Directory.CreateDirectory(root);
        var rootFull = Path.GetFullPath(root) + Path.DirectorySeparatorChar;

        int added = 0, updated = 0, same = 0, removed = 0;
        var listed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var e in idx.Files)
        {
            ct.ThrowIfCancellationRequested();
            if (!SafeRelative(e.Path) || e.Size > MaxFileSize || e.Sha256.Length != 64) { errors.Add(e.Path + ": rejected"); continue; }

            var local = Path.GetFullPath(Path.Combine(root, e.Path.Replace('/', Path.DirectorySeparatorChar)));
            if (!local.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)) { errors.Add(e.Path + ": rejected"); continue; }
            listed.Add(local);

            var exists = File.Exists(local);
            if (exists && Hash(File.ReadAllBytes(local)) == e.Sha256.ToLowerInvariant()) { same++; continue; }

            progress?.Report(e.Path);
            try
            {
                var url = baseUrl + string.Join('/', e.Path.Split('/').Select(Uri.EscapeDataString));
                var data = await http.GetByteArrayAsync(url, ct);
                if (data.Length > MaxFileSize || Hash(data) != e.Sha256.ToLowerInvariant()) { errors.Add(e.Path + ": checksum"); continue; }

                Directory.CreateDirectory(Path.GetDirectoryName(local)!);
                var tmp = local + ".download";
                await File.WriteAllBytesAsync(tmp, data, ct);
                try { QlcFixtureDef.Load(tmp); } catch (Exception ex) { File.Delete(tmp); errors.Add(e.Path + ": " + ex.Message); continue; }
                File.Move(tmp, local, true);

                if (exists) updated++; else added++;
                changed.Add(e.Key.Length > 0 ? e.Key : e.Path);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) { errors.Add(e.Path + ": " + ex.Message); }
        }

        // Remove online files the manifest no longer carries. Only ever inside online/, so imports are never at risk.
        foreach (var path in Directory.EnumerateFiles(root, "*.qxf", SearchOption.AllDirectories).ToList())
            if (!listed.Contains(Path.GetFullPath(path)))
            {
                try { File.Delete(path); removed++; } catch { }
            }

        return new UpdateResult(idx.Files.Count, added, updated, same, removed, errors, changed);
    }

    private static string Hash(byte[] b) => Convert.ToHexString(SHA256.HashData(b)).ToLowerInvariant();
}
