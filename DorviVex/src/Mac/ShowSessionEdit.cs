/*
 * Applies panel tools, effect editing, trajectory blocks, step moves and the palette library to
 * scenes. Each tool picks its target scene in one order: the KeyScene draft first, then the effect
 * being edited, then the step's stored final scene. A tool then either recompiles through Changed
 * or, for the draft, raises KeyEdited and refreshes the manual overlay. WritePalette stores a
 * palette's name in a scene entry along with copies of its values, so CommitPalettes can later
 * resync or detach those entries when the library changes. Selections go through EffectiveTargets,
 * so a fixture already covered by a chosen group is not set twice.
 */
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Qlc;
using DorviVex.Core.Render;
using DorviVex.Core.Assistant;
using System.Text.Json;
using static DorviVex.Core.Loc;

namespace DorviVex.Mac;

public sealed partial class ShowSession
{
    // ==================================================================
    //  Édition de scène et bibliothèque d'effets.
    // ==================================================================

    /// <summary>Clés de canaux de cellules couleur (« Red 1 », « Green 2 Dimmer »…).</summary>
    private static readonly System.Text.RegularExpressions.Regex CellChannelRx = new(@"^(Red|Green|Blue|White)\s*(\d+)(?:\s+Dimmer)?$", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>Effet en cours d'édition : le panel l'édite au lieu de la scène.</summary>
    public Effect? EditingEffect { get; private set; }

    /// <summary>Le panel touche autre chose que la scène rangée : un effet ou un intercalaire.</summary>
    public bool EditingSomethingElse => EditingEffect is not null || KeyScene is not null;

    /// <summary>
    /// Raised when effect editing starts or ends, or when the open effect is deleted.
    /// </summary>
    public event Action? EffectModeChanged;

    /// <summary>
    /// Tools write into the effect being edited when there is one, else into the step's final
    /// scene, which requires a valid step index.
    /// </summary>
    private SceneState ToolTarget(int step) =>
        EditingEffect?.Scene ?? Show.Steps[step].Final;

    /// <summary>Rend l'effet en cours d'édition par-dessus la scène compilée.</summary>
    private void PreviewEffect(IReadOnlyList<Step> compiled, int step)
    {
        var fx = EditingEffect;
        // Nothing is drawn without an open effect, or for a step outside the compiled list.
        if (fx is null || step < 0 || step >= compiled.Count) return;
        // Renders the effect into the compiled step's levels, so that step plays with the effect
        // on top.
        SceneRenderer.Render(Patch, fx.Scene, compiled[step].Levels, null, null);
    }

    /// <summary>Capture le réglage de la sélection comme effet.</summary>
    public string? CreateEffect(string name, int step, IReadOnlyCollection<string> targets)
    {
        name = name.Trim();
        // The returned messages are for the caller to show; null means the effect was created and
        // saved.
        if (name.Length == 0) return T("Nom de l'effet :");
        if (Effects.Find(name) is not null) return T("Un effet porte déjà ce nom.");
        if (step < 0 || step >= Show.Steps.Count) return T("Aucune scène sélectionnée.");
        // "*" takes every entry of the step's final scene; otherwise only entries whose group name
        // is in targets.
        bool all = targets.Contains("*");
        // Entries are cloned, so later scene edits don't change the effect.
        var entries = Show.Steps[step].Final.Groups.Where(g => all || targets.Contains(g.Group)).Select(g => JsonStore.Clone(g)).ToList();
        if (entries.Count == 0) return T("Cochez des groupes/fixtures et faites vos réglages, ") + T("puis créez l'effet.");
        var scene = new SceneState();
        scene.Groups.AddRange(entries);
        Effects.Effects.Add(new Effect { Name = name, Scene = scene });
        // The library is written to effects.json at once.
        SaveEffects();
        return null;
    }

    public void EditEffect(string name, int step)
    {
        var fx = Effects.Find(name);
        if (fx is null) return;
        // The effect object itself becomes the edit target, so tools change it in place until
        // EndEffectEdit saves it.
        EditingEffect = fx;
        EffectModeChanged?.Invoke();
        // Recompiles without marking the show dirty, since EditingEffect is now set.
        Changed(step);
    }

    /// <summary>Fin de l'édition d'un effet : on l'enregistre et on revient à la scène.</summary>
    public void EndEffectEdit(int step)
    {
        if (EditingEffect is null) return;
        // Cleared before Changed, so that call marks the show dirty again.
        EditingEffect = null;
        SaveEffects();
        EffectModeChanged?.Invoke();
        Changed(step);
    }

    public void DeleteEffect(string name, int step)
    {
        // Leaves edit mode first if the deleted effect is open; every effect with that name,
        // compared without case, is removed.
        if (EditingEffect?.Name.Equals(name, StringComparison.OrdinalIgnoreCase) == true) EditingEffect = null;
        Effects.Effects.RemoveAll(e => e.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        SaveEffects();
        EffectModeChanged?.Invoke();
        Changed(step);
    }

    public void SaveEffects()
    {
        // Save errors are logged, not thrown.
        try { JsonStore.Save(EffectsPath, Effects); }
        catch (Exception ex) { AppLog.Error("effets", ex.Message); }
    }

    /// <summary>La scène que le panel touche : le brouillon d'intercalaire s'il en a un, sinon l'effet en cours d'édition, sinon la scène rangée.</summary>
    public SceneState? EditScene(int step) =>
        KeyScene ?? EditingEffect?.Scene ?? (step >= 0 && step < Show.Steps.Count ? Show.Steps[step].Final : null);

    /// <summary>Recompile après un geste du panel ; un intercalaire rapporte le geste au lieu de recompiler.</summary>
    public void EditSceneChanged(int step, string what)
    {
        // The draft is not part of the compiled show, so the change is reported through KeyEdited
        // and shown through the manual overlay instead of recompiling.
        if (KeyScene is not null)
        {
            KeyEdited?.Invoke(what, null);
            PushManualOverlay();
            return;
        }
        Changed(step);
    }

    /// <summary>Scène d'un intercalaire en cours de réglage : le panel l'édite au lieu de la scène rangée.</summary>
    public SceneState? KeyScene { get; set; }
    public string? KeyLabel { get; set; }
    /// <summary>Les cibles de l'intercalaire : elles remplacent « tous » dans ses outils.</summary>
    public IReadOnlyList<string> KeyTargets { get; set; } = Array.Empty<string>();

    /// <summary>Un geste du panel a changé la scène de l'intercalaire (outil, zone éventuelle).</summary>
    public event Action<string, ZoneField?>? KeyEdited;

    /// <summary>Applique un outil du panel à la scène touchée et recompile s'il l'a changée.</summary>
    public string Apply(int step, string tool, object input)
    {
        if (step < 0 || step >= Show.Steps.Count) return T("Aucune scène sélectionnée.");
        // Serialising the input and reading it back turns any input object into named JSON values
        // for the tool.
        var args = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(JsonSerializer.Serialize(input))!;
        var tools = new SceneTools(Patch, ToolTarget(step));
        // Recompiles only when the tool reports no error and a change; the tool's UI text, when
        // set, is returned instead of the result.
        string result = tools.Execute(tool, args, out bool err);
        if (!err && tools.Changed) Changed(step);
        return tools.Ui ?? result;
    }

    /// <summary>
    /// Applique un outil du panel au brouillon de l'intercalaire ; cover_area rapporte en plus sa zone.
    /// </summary>
    public string ApplyToKey(string tool, object input)
    {
        if (KeyScene is not { } target) return T("Aucune scène sélectionnée.");
        // As in Apply, the input becomes JSON values. When the draft has targets, a targets array
        // containing "*" is then replaced by those targets.
        var args = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(JsonSerializer.Serialize(input))!;
        // « Tous » vise les cibles de l'intercalaire quand il en a.
        if (args.TryGetValue("targets", out var tgt) && tgt.ValueKind == JsonValueKind.Array && KeyTargets.Count > 0 &&
            tgt.EnumerateArray().Any(e => e.GetString() == "*")) args["targets"] = JsonSerializer.SerializeToElement(KeyTargets);
        // Reads a numeric argument clamped to 0..1, or the default when it is absent or not a
        // number.
        double N(string n, double d) => args.TryGetValue(n, out var v) && v.ValueKind == JsonValueKind.Number ? Math.Clamp(v.GetDouble(), 0, 1) : d;
        var tools = new SceneTools(Patch, target);
        string result = tools.Execute(tool, args, out bool err);
        result = tools.Ui ?? result;
        // Errors and tools that changed nothing return without notifying listeners.
        if (err || !tools.Changed) return result;
        ZoneField? geom = null;
        // For cover_area, the corners are converted to room coordinates and reported as a zone:
        // corners (1,2) and (5,4) give centre (3,3) with half-sizes 2 and 1.
        if (tool == "cover_area")
        {
            var (xa, ya) = tools.ToRoom(N("x_from", 0), N("y_from", 0));
            var (xb, yb) = tools.ToRoom(N("x_to", 1), N("y_to", 1));
            geom = new ZoneField { Cx = (xa + xb) / 2, Cy = (ya + yb) / 2, A = Math.Abs(xb - xa) / 2, B = Math.Abs(yb - ya) / 2, Angle = 0 };
        }
        KeyEdited?.Invoke(tool, geom);
        PushManualOverlay();
        return result;
    }

    /// <summary>Nombre de blocs qui référencent une trajectoire.</summary>
    public int TrajectoryUsageCount(string name) =>
        Show.Steps.SelectMany(s => s.Tracks).SelectMany(tk => tk.Items)
            .Count(it => it.Type == "trajectory" && string.Equals(it.Ref, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Noms des pistes de la scène demandée.</summary>
    public List<string> TrackNames(int step) =>
        step >= 0 && step < Show.Steps.Count ? Show.Steps[step].Tracks.Select((t, i) => string.IsNullOrEmpty(t.Name) ? T("Piste {0}", i + 1) : t.Name).ToList() : new List<string>();

    /// <summary>Dépose une trajectoire sur la piste demandée à l'instant donné.</summary>
    public string? InsertTrajectoryBlock(int step, int trackIdx, Trajectory traj, double start)
    {
        if (step < 0 || step >= Show.Steps.Count) return null;
        var section = Show.Steps[step];
        // A step without tracks gets one before the block is placed.
        if (section.Tracks.Count == 0) section.Tracks.Add(new Track { Name = T("Piste 1") });
        // An out-of-range track index is clamped to the first or last track.
        var track = section.Tracks[Math.Clamp(trackIdx, 0, section.Tracks.Count - 1)];
        // The block length is the trajectory length rounded up to a tenth, but at least 0.5 s:
        // 2.31 s gives 2.4, and 0.2 s gives 0.5.
        track.Items.Add(new TimelineItem { Type = "trajectory", Ref = traj.Name, Start = start, Duration = Math.Max(0.5, Math.Ceiling(Math.Max(0.04, traj.Duration) * 10) / 10) });
        Changed(step);
        return track.Name;
    }

    /// <summary>Aperçu d'une trajectoire en cours de réglage, composé par-dessus le manuel ; null le retire.</summary>
    public void SetTrajectoryPreview(SceneState? s) { trajPreview = s; PushManualOverlay(); }

    /// <summary>Aperçu de calibration, composé par-dessus le manuel ; null le retire.</summary>
    public void SetCalibrationPreview(SceneState? s) { calibPreview = s; PushManualOverlay(); }

    /// <summary>Compose les aperçus de trajectoire et de calibration dans la couche manuelle ; true s'il y en a.</summary>
    public bool AddLyresOverlay(byte[][] mask, byte[][] vals)
    {
        bool acted = false;
        // Both previews render into the overlay's mask and values; calibration is drawn after the
        // trajectory.
        if (trajPreview is { } s) { SceneRenderer.Render(Patch, s, vals, null, mask); acted = true; }
        if (calibPreview is { } c) { SceneRenderer.Render(Patch, c, vals, null, mask); acted = true; }
        return acted;
    }

    /// <summary>La fixture est placée et sa définition a un pan.</summary>
    public bool IsMover(PatchedFixture fx) =>
        fx.Position is { Length: >= 3 } && Patch.Definitions.TryGetValue(fx.Definition, out var def) && def.PanMaxDeg > 0;

    /// <summary>La cible a un canal de pan.</summary>
    public bool HasPosition(string target) =>
        Patch.Resolve(target).Any(fx => Patch.ModeOf(fx)?.IndexByPreset("PositionPan") is >= 0);

    /// <summary>Valeurs par défaut d'une tête (obturateur ouvert, vitesse pan/tilt au plus rapide), sans écraser un canal déjà réglé.</summary>
    public void AddHeadDefaults(GroupState gs)
    {
        // Existing channel values are kept, since TryAdd only fills gaps.
        gs.Channels ??= new Dictionary<string, int>();
        // Adds a shutter value of 255 under the key "Shutter".
        gs.Channels.TryAdd("Shutter", 255);
        foreach (var fx in Patch.Resolve(gs.Group))
        {
            var mode = Patch.ModeOf(fx);
            if (mode is null) continue;
            foreach (var mc in mode.Channels)
            {
                var ch = mc.Channel;
                // Speed channels are matched by preset and set to their fast end: 255 for
                // slow-to-fast, 0 for fast-to-slow.
                if (ch.Preset.Equals("SpeedPanTiltSlowFast", StringComparison.OrdinalIgnoreCase)) gs.Channels.TryAdd(ch.Name, 255);
                else if (ch.Preset.Equals("SpeedPanTiltFastSlow", StringComparison.OrdinalIgnoreCase)) gs.Channels.TryAdd(ch.Name, 0);
            }
        }
    }

    /// <summary>La géométrie de la salle et de la scène, avec valeurs par défaut.</summary>
    public (double Lx, double Ly, double Lz, double Sx, double Sw, double Sd, double H) Geometry()
    {
        var v = Patch.Venue;
        // The width needs at least two RoomSize values and falls back to 12 m, and the depth falls
        // back to 18 m. The height needs three values and falls back to 6 m.
        double lx = (v.RoomSize is { Length: >= 2 } rs) ? rs[0] : 12.0;
        double ly = (v.RoomSize is { Length: >= 2 } rs2) ? rs2[1] : 18.0;
        double lz = (v.RoomSize is { Length: >= 3 } rs3) ? rs3[2] : 6.0;
        double sd = v.StageDepth > 0 ? v.StageDepth : 4.5;
        // The stage start is clamped into the room, and the width is limited to what remains: a 12
        // m room, StageX 4 and StageWidth 10 give 8.
        double sx = Math.Clamp(v.StageX, 0.0, lx);
        double sw = (v.StageWidth > 0) ? Math.Min(v.StageWidth, lx - sx) : (lx - sx);
        // A negative stage height falls back to 0.6 m; zero is kept.
        double h = v.StageHeight >= 0 ? v.StageHeight : 0.6;
        return (lx, ly, lz, sx, sw, sd, h);
    }

    /// <summary>Déplace une scène dans la séquence et échange les renvois entre les deux places.</summary>
    public int MoveStep(int i, int delta)
    {
        int j = i + delta;
        // A move that would leave the list returns the original index unchanged.
        if (i < 0 || j < 0 || j >= Show.Steps.Count || i >= Show.Steps.Count) return i;
        // Swaps the two steps, and numeric jumps to either place are swapped as well so each still
        // targets the same scene: moving step 2 down turns goto 2 into 3 and goto 3 into 2.
        var tmp = Show.Steps[i]; Show.Steps[i] = Show.Steps[j]; Show.Steps[j] = tmp;
        foreach (var it in Show.Steps.SelectMany(s => s.Tracks).SelectMany(t => t.Items))
        {
            switch (it.Type)
            {
                case "goto": case "parallel": case "parallel-end":
                {
                    if (!int.TryParse(it.Ref, out int r)) break;
                    if (r == i) it.Ref = j.ToString();
                    else if (r == j) it.Ref = i.ToString();
                    break;
                }
            }
        }
        // Shows the moved step at its new place.
        Changed(j);
        return j;
    }

    /// <summary>Oublie les modifications non enregistrées du show et de la salle.</summary>
    public void ForgetEdits()
    {
        // Only clears the flags; the show and venue in memory keep their edits.
        showDirty = false;
        VenueDirty = false;
    }

    /// <summary>
    /// Returns the session's library; nothing is read from disk.
    /// </summary>
    public EffectLibrary LoadEffects() => Effects;

    // ---- Couleur/position/faisceau : bibliothèque de palettes ----

    /// <summary>Canal de faisceau : groupes Beam, Gobo, Prism ou preset Beam*.</summary>
    private static bool IsBeamChannel(QlcChannel ch) =>
        ch.Group is "Beam" or "Gobo" or "Prism" || ch.Preset.StartsWith("Beam", StringComparison.OrdinalIgnoreCase);

    /// <summary>Groupes de la scène que le panel touche ; null sans scène à toucher.</summary>
    private List<GroupState>? EditGroups(int step) =>
        EditScene(step)?.Groups;

    /// <summary>Le nom désigne un groupe de la salle.</summary>
    private bool IsGroup(string name) =>
        Patch.Venue.Groups.Any(g => g.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// La sélection résolue : « * » vaut chaque projecteur en service ; une fixture déjà couverte par un groupe choisi n'est pas reprise.
    /// </summary>
    private List<string> EffectiveTargets(IReadOnlyCollection<string> sel)
    {
        // Starts from the selection, or from every in-service fixture when the selection contains
        // "*", and first keeps only group names.
        var res = (sel.Contains("*") ? Patch.Venue.Fixtures.Where(f => !f.OutOfOrder).Select(f => f.Id) : sel).ToList();
        res = res.Where(IsGroup).ToList();
        // Then each non-group target is added unless one of the kept groups contains it: selecting
        // group Face (spot-1, spot-2) together with spot-1 and spot-9 gives Face and spot-9.
        foreach (var t in (sel.Contains("*") ? Patch.Venue.Fixtures.Where(f => !f.OutOfOrder).Select(f => f.Id) : sel))
            if (!IsGroup(t) && !Patch.Venue.Groups.Any(g => res.Contains(g.Name, StringComparer.OrdinalIgnoreCase) && g.Fixtures.Contains(t, StringComparer.OrdinalIgnoreCase)))
                res.Add(t);
        return res;
    }

    /// <summary>Fixtures désignées par la sélection, sans doublon.</summary>
    private IEnumerable<PatchedFixture> SelectedFixtures(IReadOnlyCollection<string> sel)
    {
        // A fixture reached through several targets is yielded once, in the order it is first met.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var target in EffectiveTargets(sel))
            foreach (var fx in Patch.Resolve(target))
                if (seen.Add(fx.Id)) yield return fx;
    }

    /// <summary>
    /// L'état résolu d'une fixture dans la scène : couleur, position et canaux, palettes comprises.
    /// </summary>
    private GroupState EffectiveState(int step, PatchedFixture fx)
    {
        var res = new GroupState { Group = fx.Id };
        var groups = EditGroups(step);
        // Outside a valid step the result is an empty state for the fixture.
        if (groups is null) return res;
        foreach (var gs in groups)
        {
            // Every entry covering the fixture is applied in scene order, so a later entry's
            // colour, pan, tilt or channel wins over an earlier one.
            if (!Patch.Resolve(gs.Group).Any(f => f.Id.Equals(fx.Id, StringComparison.OrdinalIgnoreCase))) continue;
            // Palette references are resolved to values for this fixture before merging.
            var s = Patch.Palettes.Resolve(gs, fx.Id);
            if (s.Rgb is { Length: 3 }) res.Rgb = s.Rgb;
            if (s.Pan is { } p) res.Pan = p;
            if (s.Tilt is { } t) res.Tilt = t;
            if (s.Channels is not null)
            {
                res.Channels ??= new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (var c in s.Channels) res.Channels[c.Key] = c.Value;
            }
        }
        return res;
    }

    /// <summary>Capture une palette depuis la sélection : couleur de la première fixture qui en a une, positions par fixture, ou canaux de faisceau.</summary>
    public (Palette? Pal, string Error) CapturePalette(int step, IReadOnlyCollection<string> sel, string kind, string name)
    {
        // Needs a valid step and a non-empty selection.
        if (EditGroups(step) is null || sel.Count == 0)
            return (null, T("Sélectionnez d'abord des projecteurs ou un groupe dans la scène."));
        var fxs = SelectedFixtures(sel).ToList();
        var p = new Palette { Name = name, Kind = kind };
        switch (kind)
        {
            case "color":
            {
                // The colour comes from the first selected fixture with a three-value colour, and
                // is copied so the palette does not share the array.
                var found = fxs.Select(f => EffectiveState(step, f).Rgb).FirstOrDefault(c => c is { Length: 3 });
                if (found is null) return (null, T("Aucun projecteur sélectionné n'a de couleur dans cette scène."));
                p.Rgb = (int[])found.Clone();
                break;
            }
            case "position":
                p.Positions = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
                foreach (var f in fxs)
                {
                    var s = EffectiveState(step, f);
                    // Only fixtures with both pan and tilt get a position.
                    if (s.Pan is { } pan && s.Tilt is { } tilt) p.Positions[f.Id] = new[] { pan, tilt };
                }
                if (p.Positions.Count == 0) return (null, T("Aucun projecteur sélectionné n'a de position (pan/tilt) dans cette scène."));
                // The palette's own pan and tilt are the averages: positions (10, 40) and (30, 60)
                // give 20 and 50.
                p.Pan = p.Positions.Values.Average(v => v[0]);
                p.Tilt = p.Positions.Values.Average(v => v[1]);
                break;
            default:
            {
                // Any other kind collects beam channels; when fixtures disagree on a channel, the
                // first fixture's value is kept.
                p.Channels = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (var f in fxs)
                {
                    var mode = Patch.ModeOf(f);
                    var s = EffectiveState(step, f);
                    if (mode is null || s.Channels is null) continue;
                    foreach (var mc in mode.Channels)
                        if (IsBeamChannel(mc.Channel) && s.Channels.TryGetValue(mc.Channel.Name, out int v)) p.Channels.TryAdd(mc.Channel.Name, v);
                }
                if (p.Channels.Count == 0) return (null, T("Aucun réglage de faisceau (zoom, focus, gobo, prisme, frost, iris) sur la sélection dans cette scène : réglez-les d'abord dans « Réglages spécifiques »."));
                break;
            }
        }
        return (p, "");
    }

    /// <summary>
    /// Écrit une palette dans une entrée de scène ; une couleur efface les clés couleur propres aux fixtures de l'entrée.
    /// </summary>
    private void WritePalette(GroupState gs, Palette p, string? fixtureForPosition, IEnumerable<GroupState>? entries = null)
    {
        switch (p.Kind)
        {
            // A colour palette needs exactly three values; otherwise the entry is left untouched.
            case "color" when p.Rgb is { Length: 3 }:
                RingColour.Keep(Patch, entries, gs);
                gs.ColorPalette = p.Name; gs.Rgb = (int[])p.Rgb.Clone();
                // Fixture-specific colour channels are removed so they can't override the palette
                // colour.
                ClearBeamColourKeys(gs);
                break;
            case "position":
            {
                // Looks up the position stored for the given fixture; when there is none, nothing
                // is written.
                var pos = p.PositionFor(fixtureForPosition ?? "");
                if (pos is null) return;
                gs.PositionPalette = p.Name; gs.Pan = pos.Value.Item1; gs.Tilt = pos.Value.Item2;
                break;
            }
            case "beam" when p.Channels is not null:
                gs.BeamPalette = p.Name;
                // Beam channels are merged into the entry: values with the same name are
                // overwritten, and the rest are kept.
                gs.Channels ??= new Dictionary<string, int>();
                foreach (var (k, v) in p.Channels) gs.Channels[k] = v;
                break;
        }
    }

    /// <summary>
    /// Retire de l'entrée les canaux couleur propres aux fixtures : cellules, couleurs du mode et macros couleur.
    /// </summary>
    private void ClearBeamColourKeys(GroupState gs)
    {
        var keys = gs.Channels;
        // There is nothing to clear on an entry without channels.
        if (keys is null || keys.Count == 0) return;
        var own = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Collects the names of own colour channels and colour macros from every fixture the entry
        // covers.
        foreach (var fx in Patch.Resolve(gs.Group))
        {
            var mode = Patch.ModeOf(fx);
            if (mode is null) continue;
            foreach (int i in VenueUi.OwnColourIndexes(mode)) own.Add(mode.Channels[i].Channel.Name);
            foreach (int i in FixtureReadback.ColourMacroIndexes(mode)) own.Add(mode.Channels[i].Channel.Name);
        }
        // Removes keys shaped like colour-cell channels, such as "Red 1" or "Green 2 Dimmer",
        // along with the collected names. The key list is copied first so removal doesn't disturb
        // the enumeration.
        foreach (var name in keys.Keys.Where(k => CellChannelRx.IsMatch(k) || own.Contains(k)).ToList())
            keys.Remove(name);
    }

    /// <summary>Applique une palette à la cible. Position : uniquement aux têtes. Retourne un message d'erreur, ou "" si c'est fait.</summary>
    public string? ApplyPalette(int step, IReadOnlyCollection<string> sel, Palette p)
    {
        var groups = EditGroups(step);
        if (groups is null || sel.Count == 0) return T("Sélectionnez d'abord des projecteurs ou un groupe dans la scène.");
        // Entrées de la scène passées à la couleur en anneau.
        bool all = step < 0 || step >= Show.Steps.Count || ReferenceEquals(Show.Steps[step].Final.Groups, groups);
        IEnumerable<GroupState> entries = all ? groups : Show.Steps[step].Final.Groups.Concat(groups);
        int done = 0;
        foreach (var target in EffectiveTargets(sel))
        {
            // Position palettes skip targets that have no pan channel.
            if (p.Kind == "position" && !HasPosition(target)) continue;
            var gs = groups.FirstOrDefault(g => string.Equals(g.Group, target, StringComparison.OrdinalIgnoreCase));
            // A target without an entry gets a new one at full dimmer.
            if (gs is null) { gs = new GroupState { Group = target, Dimmer = 1 }; groups.Add(gs); }
            // The target's first fixture selects which stored position applies.
            WritePalette(gs, p, Patch.Resolve(target).FirstOrDefault()?.Id, entries);
            // Positions also get head defaults: shutter open and pan/tilt at full speed.
            if (p.Kind == "position") AddHeadDefaults(gs);
            done++;
            // Le projecteur d'un groupe passe aussi explicitement par la palette.
            var fg = Patch.Venue.Groups.FirstOrDefault(g => g.Name.Equals(target, StringComparison.OrdinalIgnoreCase));
            if (fg is null) continue;
            foreach (var id in fg.Fixtures)
            {
                var fgs = groups.FirstOrDefault(g => string.Equals(g.Group, id, StringComparison.OrdinalIgnoreCase));
                if (fgs is null) continue;
                // Fixture entries inside a chosen group that set the same kind of value are
                // rewritten too, so they don't override the group's palette. For colour, entries
                // with no colour of their own only lose their own colour channels.
                bool has = p.Kind switch { "color" => fgs.Rgb is not null, "position" => fgs.Pan is not null || fgs.Tilt is not null, _ => fgs.Channels is not null && p.Channels is not null && p.Channels.Keys.Any(fgs.Channels.ContainsKey) };
                if (has) WritePalette(fgs, p, id, entries);
                else if (p.Kind == "color") ClearBeamColourKeys(fgs);
            }
        }
        // done counts the targets written; when it is zero nothing is recompiled and a message is
        // returned.
        if (done == 0) return T("Aucun projecteur sélectionné n'a de position (pan/tilt).");
        EditSceneChanged(step, "palette");
        return "";
    }

    /// <summary>Enregistre la bibliothèque de palettes et met à jour les scènes et effets qui y font référence.</summary>
    public string? CommitPalettes(PaletteLibrary lib)
    {
        // The library is saved first; on failure the error text is returned and no scene is
        // touched.
        try { lib.Save(Patch.BaseDir); }
        catch (Exception ex) { return ex.Message; }
        bool liveChanged = false;
        bool effectsChanged = false;
        foreach (var step in Show.Steps)
        {
            // Every stored scene entry and every item scene is resynced; effects have their own
            // flag because they live in effects.json.
            foreach (var gs in step.Final.Groups) syncPalette(gs, ref liveChanged);
            foreach (var it in step.Tracks.SelectMany(t => t.Items))
                if (it.Scene is not null) foreach (var gs in it.Scene.Groups) syncPalette(gs, ref liveChanged);
        }
        var effects = LoadEffects();
        if (effects is not null)
        {
            foreach (var fx in effects.Effects)
                foreach (var gs in fx.Scene.Groups) syncPalette(gs, ref effectsChanged);
            // Effects are written only when a sync changed one of them; a save failure is only
            // logged.
            if (effectsChanged)
                try { JsonStore.Save(EffectsPath, effects, false); } catch (Exception ex) { AppLog.Warn("effets", ex.Message); }
        }
        // The new library is installed before recompiling, so the compiled steps use it.
        Patch.Palettes = lib;
        // Changed marks the show dirty and redraws the current step; when no show entry changed, a
        // plain recompile is enough.
        if (liveChanged) Changed(Engine.Snapshot().CurrentStep);
        else Recompile();
        return null;

        // Looks at each palette kind the entry names.
        void syncPalette(GroupState gs, ref bool changed)
        {
            foreach (var kind in new[] { "color", "position", "beam" })
            {
                string? name = kind == "color" ? gs.ColorPalette : kind == "position" ? gs.PositionPalette : gs.BeamPalette;
                if (name is null) continue;
                var p = lib.Find(kind, name);
                // A palette no longer in the library loses its reference, but the values it wrote
                // stay in the entry.
                if (p is null)
                {
                    // Supprimée : la valeur propre survit.
                    if (kind == "color") gs.ColorPalette = null; else if (kind == "position") gs.PositionPalette = null; else gs.BeamPalette = null;
                    changed = true;
                }
                else if (kind != "color" || gs.Rgb is null || p.Rgb is null || !gs.Rgb.SequenceEqual(p.Rgb))
                {
                    // Remet la valeur à jour si la palette a changé.
                    string? fx = Patch.Resolve(gs.Group).FirstOrDefault()?.Id;
                    // A colour whose values already match is skipped, and other kinds are always
                    // rewritten. Comparing the entry's JSON before and after shows whether the
                    // rewrite changed anything.
                    string before = JsonSerializer.Serialize(gs);
                    WritePalette(gs, p, fx);
                    if (JsonSerializer.Serialize(gs) != before) changed = true;
                }
            }
        }
    }

    /// <summary>
    /// Counts uses in the show and in the given effects, or in the session's library when none is
    /// given.
    /// </summary>
    public int PaletteUses(Palette p, EffectLibrary? effects = null) =>
        PaletteLibrary.Uses(p, Show, effects ?? LoadEffects());

    /// <summary>Renommage validé : la référence est réécrite partout où elle est, effets compris.</summary>
    public void RenamePaletteRefs(string kind, string oldName, string newName)
    {
        var effects = LoadEffects();
        // Renames references in the show and in the session's effects; the effects are then saved,
        // and a failure is only logged.
        PaletteLibrary.Rename(kind, oldName, newName, Show, effects);
        if (effects is not null) try { JsonStore.Save(EffectsPath, effects, false); } catch (Exception ex) { AppLog.Warn("effets", ex.Message); }
        // The show is marked dirty but not recompiled here.
        Dirty = true;
    }
}
