/*
 * Lookup and venue-management helpers for simulator targeting, zone coverage, venue edits, venue
 * switching and venue files on disk. Shows reach their venue by its Name and not its path. Name
 * checks, lookups and renames therefore compare names without case, and a rename also rewrites the
 * shows on disk. ApplyVenue saves at once, rebuilds the runtime patch and reports whether routing
 * or universe changes need a full Rebuild. SwitchVenue always returns a new session.
 */
using System.Text.Json;
using DorviVex.App;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Render;
using static DorviVex.Core.Loc;

namespace DorviVex.Mac;

public sealed partial class ShowSession
{
    /// <summary>Le serveur prompter (null tant qu'il n'a pas démarré).</summary>
    public CallboardServer? PrompterServer => callboard;

    /// <summary>
    /// Les cibles d'un outil du panel depuis le simulateur : sans sélection du panel (ou « tous »), la sélection du plan, sinon tous ;
    /// avec une sélection du panel, elle plus la sélection du plan.
    /// </summary>
    public static IReadOnlyCollection<string> SimTargets(IEnumerable<string> panel, IReadOnlyCollection<string> planPick)
    {
        // With no panel pick, or with "*", the plan pick alone is used, or "*" when that is empty
        // too. Otherwise both picks are merged without duplicates: panel {"A"} with plan {"a","B"}
        // gives {"A","B"}.
        var fromPanel = panel.ToList();
        if (fromPanel.Count == 0 || fromPanel.Contains("*"))
            return planPick.Count > 0 ? planPick.ToList() : new List<string> { "*" };
        return fromPanel.Concat(planPick).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Met les lyres de la sélection en couverture au sol d'une zone ; « tous » vaut les cibles de l'intercalaire s'il y en a.
    /// </summary>
    public string CoverZoneField(int step, IReadOnlyCollection<string> targets, ZoneField zone, bool live)
    {
        // The step index only has to be valid when neither a draft nor an effect is being edited.
        bool k = KeyScene is not null;
        if (!k && EditingEffect is null && (step < 0 || step >= Show.Steps.Count))
            return T("Aucune scène sélectionnée.");
        var scene = KeyScene ?? ToolTarget(step);
        // An empty selection or "*" becomes the draft's targets when it has some, else every
        // fixture.
        IEnumerable<string> pick = targets;
        if (targets.Count == 0 || targets.Contains("*"))
            pick = k && KeyTargets.Count > 0 ? KeyTargets : Patch.Venue.Fixtures.Select(f => f.Id);
        // Keeps only in-service fixtures that have a 3D position and a definition with a pan
        // range.
        var ids = pick.SelectMany(id => id == "*" ? Patch.Venue.Fixtures : Patch.Resolve(id))
            .Where(f => !f.OutOfOrder && f.Position is { Length: >= 3 } && Patch.Definitions.TryGetValue(f.Definition, out var def) && def.PanMaxDeg > 0)
            .Select(f => f.Id).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (ids.Count == 0) return T("Zone : sélectionnez d'abord une ou plusieurs lyres");
        // The current pan of each entry is passed to ZonePlanner.Cover; when names repeat, the
        // later entry wins.
        var aim = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var g in scene.Groups)
            if (g.Pan is double a && g.Group is not null) aim[g.Group] = a;
        int n = ZonePlanner.Cover(Patch, zone, ids, aim, scene, out string bras, out int cols, out int rows);
        // Les têtes réglées passent en fin de scène.
        foreach (var id in ids)
        {
            // Each covered fixture's entry is moved to the end in id order, so it comes after any
            // group entry in scene order.
            var gs = scene.Groups.FirstOrDefault(g => string.Equals(g.Group, id, StringComparison.OrdinalIgnoreCase));
            if (gs is null) continue;
            scene.Groups.Remove(gs);
            scene.Groups.Add(gs);
        }
        // Draft changes go to KeyEdited with a copy of the zone; stored scenes and effects are
        // recompiled.
        if (k) { KeyEdited?.Invoke("cover_area", zone.Clone()); PushManualOverlay(); }
        else Changed(step);
        // Each part of the arm description is localised separately.
        string txt = string.Join(" + ", bras.Split(" + ").Select(s => T(s)));
        return live
            ? T("Zone ({0}) : {1} lyre(s) — centre {2:0.0} ; {3:0.0} m", txt, n, zone.Cx, zone.Cy)
            : T("Zone ({0}, {1}) : {2} lyre(s) sur {3:0.0} × {4:0.0} m ({5}×{6})", txt, T(zone.Ellipse ? "ellipse" : "rectangle"), n, 2 * zone.A, 2 * zone.B, cols, rows);
    }

    /// <summary>Un outil du panel depuis le simulateur : seule la première ligne du retour.</summary>
    public string ApplySimTool(int step, string tool, object input)
    {
        string result = KeyScene is not null ? ApplyToKey(tool, input) : Apply(step, tool, input);
        // Only the first line of the tool's reply is returned.
        return result.Split('\n', StringSplitOptions.None)[0];
    }

    /// <summary>Dossier de la salle.</summary>
    public string VenueDir => Path.GetDirectoryName(Path.GetFullPath(VenuePath)) ?? ".";

    /// <summary>Le dossier de la bibliothèque de fixtures de la salle ouverte.</summary>
    public string LibraryDir => VenueUi.LibraryDirFor(Patch.Venue, VenueDir);

    /// <summary>Les valeurs courantes de la salle : à comparer avant/après pour savoir s'il faut recompiler.</summary>
    public string VenueStamp() => JsonSerializer.Serialize(Patch.Venue);

    /// <summary>Prend une salle éditée et l'enregistre aussitôt ; true s'il faut reconstruire la session.</summary>
    public bool ApplyVenue(Venue edited)
    {
        int uniBefore = Patch.UniverseCount;
        // Connections are compared as serialised JSON, so a change in any field counts.
        bool routesChanged = JsonSerializer.Serialize(Patch.Venue.Connections) != JsonSerializer.Serialize(edited.Connections);
        JsonStore.Save(VenuePath, edited);
        // The edited venue replaces the one in the patch, and the steps are recompiled.
        RebuildPatch(edited);
        VenueDirty = false;
        AppLog.Info("salle", T("Salle enregistrée : {0} fixtures, {1} écran(s)", edited.Fixtures.Count, edited.Screens.Count));
        // True when the universe count changed, the routes changed, or the patch now needs more
        // universes than the engine was built with; each of these needs Rebuild.
        return Patch.UniverseCount != uniBefore || routesChanged || Patch.UniverseCount > EngineUniverses;
    }

    /// <summary>La bibliothèque de fixtures a changé : reparse, re-résout, recompile.</summary>
    public void ReloadDefinitions() => RebuildPatch(Patch.Venue);

    private void RebuildPatch(Venue v)
    {
        // The loaded palettes carry over into the new patch.
        var palettes = Patch.Palettes;
        Patch = new PatchRuntime(v, VenueDir) { Palettes = palettes };
        Engine.SetBlackoutKeep(Patch.BuildBlackoutKeep());
        Engine.SetChannelClass(Patch.BuildChannelClass(), Patch.BuildFinePairs());
        PushManualOverlay();
        Engine.SetSteps(ShowCompiler.Compile(Patch, Show, Effects, mediaDir, trajDir));
    }

    /// <summary>Routage des connexions de la salle, ou proposé selon les univers utilisés.</summary>
    public static List<UniverseRoute> RoutesOf(Venue v, Func<int, List<UniverseRoute>> fallbackRoutes)
    {
        if (v.Connections.Count > 0)
            return v.Connections.Select(r => r.Clone()).ToList();
        // Without connections, routes are proposed for the largest of the declared count, the
        // highest fixture universe + 1, and 1: declared 1 with fixtures up to universe 2 gives 3.
        int used = v.Fixtures.Count == 0 ? 1 : v.Fixtures.Max(f => f.Universe) + 1;
        return fallbackRoutes(Math.Max(1, Math.Max(v.Universes, used)));
    }

    /// <summary>Charge une autre salle pour ce show ; sauvegarder l'enregistre côté nouvelle salle.</summary>
    public ShowSession SwitchVenue(string path, Func<int, List<UniverseRoute>> fallbackRoutes)
    {
        var patch = PatchRuntime.Load(path);
        // The show is compiled against the new venue before the old session is disposed.
        var steps = ShowCompiler.Compile(patch, Show, Effects, mediaDir, trajDir);
        // The show becomes dirty when its venue name changes, so saving records the link to the
        // new venue.
        bool dirty = showDirty || !string.Equals(Show.Venue, patch.Venue.Name, StringComparison.OrdinalIgnoreCase);
        Show.Venue = patch.Venue.Name;
        Dispose();
        // Unsaved venue edits from the old session are not carried over.
        var next = new ShowSession(ShowPath, path, Show, patch, steps, mediaDir, trajDir, fallbackRoutes, Effects) { showDirty = dirty };
        AppLog.Info("salle", T("Salle active : {0} ({1})", patch.Venue.Name, Path.GetFileName(path)));
        return next;
    }

    /// <summary>Les salles (*.venue.json) du dossier, triées par nom de fichier.</summary>
    public static List<(string Path, string Name)> VenueFiles(string dir)
    {
        var files = new List<(string Path, string Name)>();
        if (!Directory.Exists(dir)) return files;
        foreach (var f in Directory.EnumerateFiles(dir, "*.venue.json").OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
        {
            string name;
            // A venue that fails to load is listed under its file name.
            try { name = JsonStore.Load<Venue>(f).Name; } catch { name = Path.GetFileName(f); }
            files.Add((f, name));
        }
        return files;
    }

    /// <summary>La salle dont le nom JSON est name, ou null — les shows se relient à leur salle par son nom.</summary>
    public static string? FindVenuePathByName(string dir, string name)
    {
        // Files that fail to load are skipped; the first name match wins.
        if (string.IsNullOrWhiteSpace(name) || !Directory.Exists(dir)) return null;
        foreach (var f in Directory.EnumerateFiles(dir, "*.venue.json"))
            try { if (string.Equals(JsonStore.Load<Venue>(f).Name, name, StringComparison.OrdinalIgnoreCase)) return f; } catch { }
        return null;
    }

    /// <summary>Message si le nom de salle est déjà pris, sinon null. exceptPath désigne la salle qu'on est en train de sauvegarder.</summary>
    public static string? VenueNameTaken(string dir, string name, string? exceptPath)
    {
        string n = name.Trim();
        if (!Directory.Exists(dir)) return null;
        foreach (var f in Directory.EnumerateFiles(dir, "*.venue.json"))
        {
            // The file being saved is skipped, so a venue may keep its own name.
            if (exceptPath is not null && string.Equals(Path.GetFullPath(f), Path.GetFullPath(exceptPath), StringComparison.OrdinalIgnoreCase)) continue;
            // Names are compared trimmed and without case.
            try { if (string.Equals(JsonStore.Load<Venue>(f).Name?.Trim(), n, StringComparison.OrdinalIgnoreCase)) return T("Une salle s'appelle déjà « {0} » ({1}). Choisissez un autre nom : les shows retrouvent leur salle par son nom.", n, Path.GetFileName(f)); }
            catch { }
        }
        return null;
    }

    /// <summary>Chemin de la nouvelle salle d'après son nom : slug alphanumérique.</summary>
    public static string VenueSlugPath(string dir, string name)
    {
        // Lowercases the name, turns every non-letter or non-digit into a dash, collapses runs of
        // dashes and trims them at both ends: "Salle des Fêtes 2" gives "salle-des-fêtes-2". An
        // empty result becomes "salle".
        string slug = System.Text.RegularExpressions.Regex.Replace(new string(name.ToLowerInvariant().Select(ch => char.IsLetterOrDigit(ch) ? ch : '-').ToArray()), "-{2,}", "-").Trim('-');
        if (slug.Length == 0) slug = "salle";
        return Path.Combine(dir, slug + ".venue.json");
    }

    /// <summary>Crée une salle vierge sur le disque ; c'est à l'appelant de l'ouvrir.</summary>
    public static Venue NewVenueFile(string path, string name)
    {
        // One universe, a 12 × 18 × 6 room and a "fixtures" library folder.
        var venue = new Venue { Name = name.Trim(), Universes = 1, RoomSize = new[] { 12.0, 18.0, 6.0 }, FixtureLibraries = new List<string> { "fixtures" } };
        JsonStore.Save(path, venue);
        AppLog.Info("salle", T("Salle créée : {0} ({1})", venue.Name, Path.GetFileName(path)));
        return venue;
    }

    /// <summary>Duplique la salle en cours sous un autre nom, sur disque, sans l'ouvrir.</summary>
    public void DuplicateVenueTo(string path, string name)
    {
        // Clones the venue in memory, so unsaved venue edits are part of the copy.
        var copy = JsonStore.Clone(Patch.Venue);
        copy.Name = name.Trim();
        JsonStore.Save(path, copy);
        AppLog.Info("salle", T("Salle dupliquée : « {0} » → « {1} » ({2})", Patch.Venue.Name, copy.Name, Path.GetFileName(path)));
    }

    /// <summary>Renomme la salle en cours — le nom est l'identité ; les shows du dossier qui la référencent par l'ancien nom sont mis à jour sur disque.</summary>
    public int RenameVenue(string name)
    {
        string old = Patch.Venue.Name;
        var edited = JsonStore.Clone(Patch.Venue);
        edited.Name = name.Trim();
        // The renamed venue is saved and the patch rebuilt before any show is updated.
        ApplyVenue(edited);
        // Only shows in the current show's folder are updated; files that fail to load or save are
        // skipped.
        int updated = 0;
        foreach (var f in Directory.EnumerateFiles(DataDir, "*.show.json"))
            try
            {
                var show = JsonStore.Load<Show>(f);
                if (string.Equals(show.Venue, old, StringComparison.OrdinalIgnoreCase))
                {
                    show.Venue = edited.Name;
                    JsonStore.Save(f, show);
                    updated++;
                }
            }
            catch { }
        // The open show is renamed in memory only; the show's dirty flag is not set here.
        Show.Venue = edited.Name;
        AppLog.Info("salle", T("Salle renommée : « {0} » → « {1} » ({2} show(s) mis à jour)", old, edited.Name, updated));
        return updated;
    }
}
