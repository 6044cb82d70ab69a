/*
 * Loads a venue's patch, attaches a fixture definition and mode to each patched fixture, and turns
 * the result into per-universe 512-channel tables for the show engine. The constructor fills defs
 * in stages: it matches keys by name in the venue's libraries, then in the shipped library, then
 * repairs renamed keys, and only then parses every library file. After that it indexes fixtures by
 * id and by group. ParseCached is shared by all instances and by the parallel loops, so its cache
 * is locked. The Build methods and AddManualOverlay each read the same rule: a 1-based Address
 * mapped onto a 0–511 index, with channels outside that range dropped.
 */
using DorviVex.Core.Files;
using DorviVex.Core.Qlc;

namespace DorviVex.Core.Render;

/// <summary>Runtime fixture table loaded from a venue: flattened patch plus resolved fixture definitions and modes.</summary>
public sealed class PatchRuntime
{
    /// <summary>
    /// Definitions resolved for this venue, keyed case-insensitively by definition key; a later
    /// file with the same key replaces an earlier one.
    /// </summary>
    private readonly Dictionary<string, QlcFixtureDef> defs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Fixture index by id; with duplicate ids the last fixture in the patch wins.
    /// </summary>
    private readonly Dictionary<string, PatchedFixture> byId = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<PatchedFixture>> byGroup = new(StringComparer.OrdinalIgnoreCase);

    public Venue Venue { get; }
    public string BaseDir { get; }
    public IReadOnlyDictionary<string, QlcFixtureDef> Definitions => defs;
    /// <summary>
    /// At least 1, and at least the highest patched universe plus one, even when the venue declares
    /// fewer universes.
    /// </summary>
    public int UniverseCount { get; }
    /// <summary>Colour palettes of the venue (the PATCH palette library), or null when the venue has none.</summary>
    public PaletteLibrary? Palettes { get; set; }

    public PatchRuntime(Venue venue, string venueDir)
    {
        Venue = venue;
        BaseDir = venueDir;
        // Loaded once at construction; later changes to the venue folder are not picked up.
        Palettes = PaletteLibrary.Load(venueDir);
        // Example: fixtures on universes 0 and 2 with Universes = 2 give maxUniverse 3, so
        // UniverseCount is 3. An empty patch gives 1.
        int maxUniverse = venue.Fixtures.Count == 0 ? 1 : venue.Fixtures.Max(f => f.Universe) + 1;
        UniverseCount = Math.Max(1, Math.Max(venue.Universes, maxUniverse));

        // Definition keys the venue actually uses.
        var wanted = new HashSet<string>(
            venue.Fixtures.Select(f => f.Definition).Where(k => !string.IsNullOrEmpty(k)),
            StringComparer.OrdinalIgnoreCase);

        // ALL parsed definitions, kept per source file so renamed keys can be repaired afterwards.
        var seen = new List<(string File, QlcFixtureDef Def)>();

        // Relative library paths are resolved against the venue folder, and folders that do not
        // exist are dropped without a warning.
        var libDirs = venue.FixtureLibraries
            .Select(lib => Path.IsPathRooted(lib) ? lib : Path.Combine(venueDir, lib))
            .Where(Directory.Exists).ToList();

        // Pass 1 — resolve venue keys to library files through qlc/FixturesMap.xml when present,
        // and otherwise through the file name ("<folder> <stem>" or "<stem>").
        var remaining = ResolveByName(libDirs, wanted, defs, seen);

        // Definitions the venue's own folders could not provide are looked up in the fixture
        // library shipped with DorviVex, and noted in the journal.
        if (remaining.Count > 0)
        {
            // The shipped library is only consulted for keys still missing, and is skipped when
            // the venue already lists that folder.
            var dataDir = DorviVex.Core.Files.DataLocator.FindDataDir();
            var shipped = dataDir == null ? null : Path.Combine(dataDir, "fixtures");
            if (shipped != null && Directory.Exists(shipped) &&
                libDirs.All(l => !SameDir(l, shipped)))
            {
                // Adding it first to libDirs lets pass 2 scan it too, with the venue's own
                // libraries enumerated after it so their definitions win on a shared key.
                libDirs.Insert(0, shipped);
                // The keys resolved by the shipped library are the set before minus the set after.
                // Example: remaining {A, B} with {B} still missing gives a warning counting 1.
                var unresolved = new HashSet<string>(remaining, StringComparer.OrdinalIgnoreCase);
                remaining = ResolveByName([shipped], remaining, defs, seen);
                unresolved.ExceptWith(remaining);
                if (unresolved.Count > 0)
                    AppLog.Warn("salle", Loc.T("{0} définition(s) de projecteurs absente(s) du dossier de la salle, prise(s) dans la bibliothèque de DorviVex : {1}", unresolved.Count, venueDir));
            }
        }
        // Running the repair here lets a renamed key found among the files already parsed avoid
        // the full parse below.
        RepairRenamedDefinitions(venue, seen);

        // Pass 2 — unresolved keys: fall back to parsing every file of the libraries.
        if (venue.Fixtures.Any(f => !string.IsNullOrEmpty(f.Definition) && !defs.ContainsKey(f.Definition)))
        {
            foreach (var lib in libDirs)
            {
                foreach (var file in FixtureLibrary.EnumerateByPriority(lib))
                {
                    // Every file is loaded into defs, not only the wanted ones, so a file
                    // enumerated later overrides an earlier one with the same key.
                    try { var d = ParseCached(file); defs[d.Key] = d; seen.Add((file, d)); }
                    catch { /* Skip malformed.*/ }
                }
            }
            // Repeated because pass 2 added many more files to seen.
            RepairRenamedDefinitions(venue, seen);
        }

        WarnUnresolved(venue);

        foreach (var f in venue.Fixtures) byId[f.Id] = f;
        foreach (var g in venue.Groups)
            byGroup[g.Name] = g.Fixtures.Where(byId.ContainsKey).Select(id => byId[id]).ToList();
    }

    /// <summary>
    /// Loads the library definitions matching the wanted keys into <paramref name="defs"/>.
    /// <para/>
    /// Files listed in a library's qlc/FixturesMap.xml are indexed under their mapped
    /// manufacturer and model; the other files under "folder stem" and "stem". Wanted keys are
    /// matched by slug first; when keys remain, every unmapped file is parsed.
    /// </summary>
    /// <returns>The keys still unresolved.</returns>
    private static HashSet<string> ResolveByName(
        IReadOnlyList<string> libDirs, HashSet<string> wanted,
        Dictionary<string, QlcFixtureDef> defs, List<(string File, QlcFixtureDef Def)> seen)
    {
        // A copy, so the caller's set is never changed; with nothing wanted it returns at once,
        // empty.
        var remaining = new HashSet<string>(wanted, StringComparer.OrdinalIgnoreCase);
        if (wanted.Count == 0) return remaining;
        // Keys already in defs on entry (from earlier libraries) are not replaced.
        var known = new HashSet<string>(defs.Keys, StringComparer.OrdinalIgnoreCase);

        // Slug -> candidate files.
        var bySlug = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        var unmapped = new List<string>();
        // Guards against adding the same file twice in a row to one slug. Example: when the folder
        // name has no letters or digits, the "folder stem" slug and the "stem" slug are equal.
        void AddCandidate(string slug, string f)
        {
            if (!bySlug.TryGetValue(slug, out var l)) bySlug[slug] = l = [];
            if (l.Count == 0 || l[^1] != f) l.Add(f);
        }

        foreach (var lib in libDirs)
        {
            // Stems are indexed per library, so a map entry only reaches files of its own library.
            var files = FixtureLibrary.EnumerateByPriority(lib).ToList();
            // File stem -> files carrying it.
            var modelDirs = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in files)
            {
                var mk = Path.GetFileNameWithoutExtension(f);
                if (!modelDirs.TryGetValue(mk, out var l)) modelDirs[mk] = l = [];
                l.Add(f);
            }
            var mapped = new HashSet<string>(StringComparer.Ordinal);
            var mapPath = Path.Combine(lib, "qlc", "FixturesMap.xml");
            if (File.Exists(mapPath))
            {
                try
                {
                    foreach (var m in System.Xml.Linq.XDocument.Load(mapPath).Descendants()
                                 .Where(e => e.Name.LocalName == "M"))
                    {
                        var mfr = (string?)m.Attribute("n") ?? "";
                        foreach (var f in m.Elements().Where(e => e.Name.LocalName == "F"))
                        {
                            var q = (string?)f.Attribute("n") ?? "";
                            var model = (string?)f.Attribute("m") ?? "";
                            // A map entry names a file stem. Entries whose stem has no file are
                            // skipped. Every file carrying that stem gets the
                            // manufacturer-plus-model slug and is marked mapped.
                            if (q.Length == 0 || !modelDirs.TryGetValue(q, out var files2)) continue;
                            var mkey = Slug(mfr + " " + model);
                            foreach (var g in files2) { AddCandidate(mkey, g); mapped.Add(g); }
                        }
                    }
                }
                catch { /* Unreadable map: the name fallback still applies.*/ }
            }
            foreach (var file in files)
            {
                // Mapped files are indexed only under their mapped name, never under their folder
                // or stem.
                if (mapped.Contains(file)) continue;
                var model = Path.GetFileNameWithoutExtension(file);
                var mfr = Path.GetFileName(Path.GetDirectoryName(file)) ?? "";
                AddCandidate(Slug(mfr + " " + model), file);
                AddCandidate(Slug(model), file);
                unmapped.Add(file);
            }
        }
        // Keys matched by slug: parse their candidate files.
        foreach (var key in wanted)
        {
            // A '/' in a key becomes a space before slugging. Example: "Maker/Spot 250" becomes
            // "maker-spot-250", which matches a file Spot 250 in a folder Maker.
            if (!bySlug.TryGetValue(Slug(key.Replace('/', ' ')), out var files)) continue;
            foreach (var file in files)
            {
                // Every candidate file is loaded into defs. The key only leaves remaining when the
                // parsed definition's own key equals it, so a slug hit with a different internal
                // key still leads to the full scan.
                try { var d = ParseCached(file); if (!known.Contains(d.Key)) defs[d.Key] = d; seen.Add((file, d)); if (string.Equals(d.Key, key, StringComparison.OrdinalIgnoreCase)) remaining.Remove(key); }
                catch { /* Same, not fatal.*/ }
            }
        }
        // Unmapped files parsed in parallel, results applied in enumeration order.
        if (remaining.Count > 0 && unmapped.Count > 0)
        {
            // Each slot is written by one index only, and D stays null for a file that failed to
            // parse.
            var parsed = new (string F, QlcFixtureDef? D)[unmapped.Count];
            System.Threading.Tasks.Parallel.For(0, unmapped.Count,
                i => { try { parsed[i] = (unmapped[i], ParseCached(unmapped[i])); } catch { parsed[i] = (unmapped[i], null); } });
            // Applying results in enumeration order keeps the winner of a duplicate key the same
            // as in a sequential parse.
            foreach (var (file, d) in parsed)
            {
                if (d == null) continue;
                if (!known.Contains(d.Key)) defs[d.Key] = d;
                seen.Add((file, d));
                remaining.Remove(d.Key);
            }
        }
        return remaining;
    }

    /// <summary>Cache of parsed definitions, keyed by file path and guarded by its last write time (avoids re-parsing library files on every venue load).</summary>
    private static readonly Dictionary<string, (DateTime T, QlcFixtureDef? Def)> defCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Parsing runs outside the lock, so parallel callers do not wait on each other; two threads
    /// may parse the same file, and the last store wins. A failing Load caches nothing and throws
    /// to the caller.
    /// </summary>
    private static QlcFixtureDef ParseCached(string file)
    {
        // The timestamp is read before parsing, so an edit made during the parse leaves an older
        // time cached and triggers a reparse next time.
        var t = File.GetLastWriteTimeUtc(file);
        lock (defCache) if (defCache.TryGetValue(file, out var e) && e.T == t) return e.Def!;
        var d = QlcFixtureDef.Load(file);
        lock (defCache) defCache[file] = (t, d);
        return d;
    }

    /// <summary>Normalises a name for key and file-name matching (lower case, alphanumeric).</summary>
    private static string Slug(string s) =>
        string.Join("-", new string(s.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : ' ').ToArray())
            .Split(' ', StringSplitOptions.RemoveEmptyEntries));

    /// <summary>All fixture definitions known to the venue's library folders (for the editor catalogue).</summary>
    public IReadOnlyDictionary<string, QlcFixtureDef> FullLibrary()
    {
        // Built once per instance and then reused, so files added or edited later are not shown.
        if (fullLibrary != null) return fullLibrary;
        var d = new Dictionary<string, QlcFixtureDef>(StringComparer.OrdinalIgnoreCase);
        foreach (var lib in Venue.FixtureLibraries)
        {
            var path = Path.IsPathRooted(lib) ? lib : Path.Combine(BaseDir, lib);
            if (!Directory.Exists(path)) continue;
            // Parse the whole catalogue in parallel (thousands of .qxf files),
            // preserving file priority on key collisions.
            var files = FixtureLibrary.EnumerateByPriority(path).ToList();
            var parsed = new QlcFixtureDef?[files.Count];
            // Each file's result goes into its own slot, then the results are merged in order, so
            // later files override earlier ones and later libraries override earlier libraries.
            System.Threading.Tasks.Parallel.For(0, files.Count, i =>
            {
                try { parsed[i] = ParseCached(files[i]); } catch { /* Malformed file: skip.*/ }
            });
            for (int i = 0; i < files.Count; i++)
                if (parsed[i] is { } def) d[def.Key] = def;
        }
        // Definitions resolved for this venue are only added under keys the catalogue lacks. This
        // covers keys taken from the shipped library when it is not among the venue's libraries.
        foreach (var kv in defs) d.TryAdd(kv.Key, kv.Value);
        return fullLibrary = d;
    }
    private IReadOnlyDictionary<string, QlcFixtureDef>? fullLibrary;

    /// <summary>Logs the fixture definitions that could not be found (a journal entry).</summary>
    private void WarnUnresolved(Venue venue)
    {
        // One entry per missing key, compared case-insensitively. Example: seven fixtures on one
        // key list the first five ids followed by "…".
        var missing = venue.Fixtures
            .Where(f => !string.IsNullOrEmpty(f.Definition) && !defs.ContainsKey(f.Definition))
            .GroupBy(f => f.Definition, StringComparer.OrdinalIgnoreCase).ToList();
        if (missing.Count > 0)
            AppLog.Warn("salle", Loc.T("Définition introuvable, ces projecteurs n'émettront rien (choisissez leur modèle dans l'éditeur de salle) : {0}",
                string.Join(" ; ", missing.Select(g => $"« {g.Key} » ({string.Join(", ", g.Select(f => f.Id).Take(5))}{(g.Count() > 5 ? "…" : "")})"))));
    }

    /// <summary>Restores the link of venue fixtures whose stored key no longer matches a loaded
    /// definition: the key is looked up by normalised file name among every parsed file, and the
    /// fixtures take the key of the definition found. The venue keeps the repaired key once saved.</summary>
    private void RepairRenamedDefinitions(Venue venue, List<(string File, QlcFixtureDef Def)> seen)
    {
        // Checks whether any fixture still names a key absent from defs.
        var orphaned = venue.Fixtures
            .Where(f => !string.IsNullOrEmpty(f.Definition) && !defs.ContainsKey(f.Definition)).ToList();
        if (orphaned.Count == 0) return;
        // Slugs are already lower case, so the default ordinal comparer is enough; a later file in
        // seen replaces an earlier one with the same slugged stem.
        var byFileName = new Dictionary<string, QlcFixtureDef>();
        // Keyed by slugged file name: several fixtures may carry different keys of the same model.
        foreach (var (file, d) in seen)
            byFileName[Slug(Path.GetFileNameWithoutExtension(file))] = d;
        // A snapshot of distinct keys, because the loop below rewrites Definition on the same
        // fixtures.
        foreach (var key in orphaned.Select(f => f.Definition).Distinct(StringComparer.OrdinalIgnoreCase).ToList())
        {
            // Matches on the file stem only, not on the folder, so the key's slug must equal the
            // slug of a file name.
            if (!byFileName.TryGetValue(Slug(key.Replace('/', ' ')), out var def)) continue;
            // When a definition with that key is already loaded, that instance is kept, so every
            // fixture ends up pointing at the one entry in defs.
            if (!defs.TryGetValue(def.Key, out var existing)) defs[def.Key] = existing = def;
            foreach (var f in orphaned.Where(f => string.Equals(f.Definition, key, StringComparison.OrdinalIgnoreCase)))
                f.Definition = existing.Key;
            AppLog.Warn("salle", Loc.T("Définition « {0} » retrouvée sous son nouveau nom « {1} » : enregistrez la salle pour garder la correction", key, existing.Key));
        }
    }

    /// <summary>
    /// Both paths are made absolute and trailing separators trimmed; the comparison ignores case on
    /// Windows only.
    /// </summary>
    private static bool SameDir(string a, string b) =>
        string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    /// <summary>
    /// The venue folder is the directory of the file's full path, or "." when there is none.
    /// </summary>
    public static PatchRuntime Load(string venuePath) =>
        new(JsonStore.Load<Venue>(venuePath), Path.GetDirectoryName(Path.GetFullPath(venuePath)) ?? ".");

    /// <summary>Fixtures of a group by group name, falling back to a single fixture id.</summary>
    public IEnumerable<PatchedFixture> Resolve(string groupOrId)
    {
        // A group name takes precedence over a fixture id that is spelled the same way.
        if (byGroup.TryGetValue(groupOrId, out var g)) return g;
        if (byId.TryGetValue(groupOrId, out var f)) return [f];
        return [];
    }

    /// <summary>
    /// Null when the fixture's definition was never resolved.
    /// </summary>
    public QlcMode? ModeOf(PatchedFixture fx) =>
        defs.TryGetValue(fx.Definition, out var d) ? d.FindMode(fx.Mode) : null;

    // Channel classes for one patched fixture.
    public const byte ClassIntensity = 0;  // Intensity channels.
    /// <summary>
    /// Unpatched channels keep the default byte 0, which equals ClassIntensity.
    /// </summary>
    public const byte ClassContinuous = 1; // Pan/tilt, zoom, focus, iris, frost.
    public const byte ClassDiscrete = 2;   // Colours, gobos, mode macros.

    /// <summary>Per-universe channel-class map (512 bytes each) of every patched fixture channel.</summary>
    public byte[][] BuildChannelClass()
    {
        // Each universe gets its own zeroed 512-byte array.
        var classes = new byte[UniverseCount][];
        for (int i = 0; i < classes.Length; i++) classes[i] = new byte[512];
        foreach (var fx in Venue.Fixtures)
        {
            var mode = ModeOf(fx);
            // Fixtures with an unknown mode or a universe outside the table are skipped.
            if (mode is null || fx.Universe < 0 || fx.Universe >= classes.Length) continue;
            // Address is 1-based, so address 1 maps to index 0. Example: address 510 with four
            // channels writes indexes 509–511, and the fourth channel is dropped.
            int baseCh = fx.Address - 1;
            for (int c = 0; c < mode.Channels.Count && baseCh + c < 512; c++)
            {
                if (baseCh + c < 0) continue;
                var mc = mode.Channels[c];
                // A fine channel takes the class of the channel it refines, so both bytes of a
                // 16-bit value share one class; an out-of-range FineFor falls back to the channel
                // itself.
                var head = mc.FineFor >= 0 && mc.FineFor < mode.Channels.Count
                    ? mode.Channels[mc.FineFor].Channel : mc.Channel;
                classes[fx.Universe][baseCh + c] = ClassOf(head);
            }
        }
        return classes;
    }

    /// <summary>
    /// The tests run in order and the first match wins, so an Intensity preset is intensity
    /// whatever its group.
    /// </summary>
    private static byte ClassOf(QlcChannel ch)
    {
        var grp = ch.Group;
        var preset = ch.Preset;
        if (preset.StartsWith("Intensity", StringComparison.OrdinalIgnoreCase) ||
            grp.Equals("Intensity", StringComparison.OrdinalIgnoreCase))
            return ClassIntensity;
        if (grp.Equals("Pan", StringComparison.OrdinalIgnoreCase) ||
            grp.Equals("Tilt", StringComparison.OrdinalIgnoreCase) ||
            preset.StartsWith("PositionPan", StringComparison.OrdinalIgnoreCase) ||
            preset.StartsWith("PositionTilt", StringComparison.OrdinalIgnoreCase) ||
            preset.StartsWith("BeamZoom", StringComparison.OrdinalIgnoreCase) ||
            preset.StartsWith("BeamFocus", StringComparison.OrdinalIgnoreCase) ||
            preset.StartsWith("BeamIris", StringComparison.OrdinalIgnoreCase) ||
            preset.StartsWith("BeamFrost", StringComparison.OrdinalIgnoreCase))
            return ClassContinuous;
        if (grp.Equals("Beam", StringComparison.OrdinalIgnoreCase))
        {
            if (preset.Contains("Zoom", StringComparison.OrdinalIgnoreCase) ||
                preset.Contains("Focus", StringComparison.OrdinalIgnoreCase) ||
                preset.Contains("Iris", StringComparison.OrdinalIgnoreCase) ||
                preset.Contains("Frost", StringComparison.OrdinalIgnoreCase))
                return ClassContinuous;
        }
        // A Colour channel with at most two capabilities counts as continuous; one with more falls
        // through to discrete.
        if (grp.Equals("Colour", StringComparison.OrdinalIgnoreCase) && ch.Capabilities.Count <= 2)
            return ClassContinuous;
        return ClassDiscrete;    // Colour mixing, gobos, mode macros.
    }

    /// <summary>
    /// Blackout mask of the channels of fixtures set to 'hold': blackout zeroes the frame,
    /// but these channels keep their levels.
    /// </summary>
    public byte[][] BuildBlackoutKeep()
    {
        // Each universe gets a zeroed 512-entry array.
        var keep = new byte[UniverseCount][];
        for (int i = 0; i < keep.Length; i++) keep[i] = new byte[512];
        foreach (var fx in Venue.Fixtures)
        {
            // Fixtures not set to "hold" leave their channels at 0.
            if (!string.Equals(fx.OnUnmentioned, "hold", StringComparison.OrdinalIgnoreCase)) continue;
            var mode = ModeOf(fx);
            if (mode == null || fx.Universe < 0 || fx.Universe >= keep.Length) continue;
            int baseCh = fx.Address - 1;
            for (int c = 0; c < mode.Channels.Count && baseCh + c < 512; c++)
            {
                if (baseCh + c < 0) continue;
                // The whole channel footprint of the mode is kept, with the same range rules as
                // BuildChannelClass.
                keep[fx.Universe][baseCh + c] = 1;
            }
        }
        return keep;
    }

    /// <summary>Overlays the manual per-fixture levels onto a merged frame (mask/vals): for every
    /// manual, non-'auto' fixture, each channel takes its manual level.</summary>
    public bool AddManualOverlay(byte[][] mask, byte[][] vals)
    {
        bool any = false;
        // Only universes present in both arrays are touched. The inner arrays are indexed up to
        // 511, so they must hold 512 entries.
        int limit = Math.Min(mask.Length, vals.Length);
        foreach (var fx in Venue.Fixtures)
        {
            if (!fx.Manual || fx.ManualAuto) continue;
            var levels = fx.ManualLevels;
            // A fixture with no levels is skipped; the number of levels decides how many channels
            // are written, whatever its mode says.
            if (levels == null || fx.Universe < 0 || fx.Universe >= limit) continue;
            int baseCh = fx.Address - 1;
            // The range checks sit in the loop condition, so a fixture whose first channel would
            // fall below index 0 writes nothing at all, unlike the builders that skip single
            // channels.
            for (int c = 0; c < levels.Length && baseCh + c >= 0 && baseCh + c < 512; c++)
            {
                mask[fx.Universe][baseCh + c] = 1;
                // Levels are clamped. Example: 300 becomes 255 and -5 becomes 0. Fixtures later in
                // the patch overwrite overlapping channels.
                vals[fx.Universe][baseCh + c] = (byte)Math.Clamp(levels[c], 0, 255);
                any = true;
            }
        }
        return any;
    }

    /// <summary>Channel pairing map per universe: [coarseAbs]=fineAbs+1, [fineAbs]=-(coarseAbs+1); 0 = not paired.</summary>
    public int[][] BuildFinePairs()
    {
        // The +1 and -1 offsets let absolute channel 0 be stored while 0 keeps meaning "unpaired".
        // To decode, a positive v gives the partner v-1, and a negative v gives -v-1.
        var pairs = new int[UniverseCount][];
        for (int i = 0; i < pairs.Length; i++) pairs[i] = new int[512];
        foreach (var fx in Venue.Fixtures)
        {
            var mode = ModeOf(fx);
            if (mode is null || fx.Universe < 0 || fx.Universe >= pairs.Length) continue;
            int baseCh = fx.Address - 1;
            for (int c = 0; c < mode.Channels.Count; c++)
            {
                // FineFor is read from the mode channel at index c: it is the index of the channel
                // that c refines, and a channel pointing at itself is ignored.
                var coarse = mode.Channels[c].FineFor;
                if (coarse < 0 || coarse >= mode.Channels.Count || coarse == c) continue;
                int fineAbs = baseCh + coarse;
                int finAbs = baseCh + c;
                if (fineAbs < 0 || finAbs < 0 || fineAbs >= 512 || finAbs >= 512) continue;
                // Example: address 10 with channel 1 refining channel 0 gives base 9, so entry 9
                // holds 11 and entry 10 holds -10.
                pairs[fx.Universe][fineAbs] = finAbs + 1;
                pairs[fx.Universe][finAbs] = -(fineAbs + 1);
            }
        }
        return pairs;
    }
}
