// MacLyres — tout ce qui touche aux lyres côté Mac : calibrer (fenêtre d'essai),
// importer et exporter les calibrations en .ini, et gérer les trajectoires.
//
// Une trajectoire, c'est une suite d'images-clés sur un axe de temps. Chaque
// image-clé prend un instantané des lyres cochées dans la chaise artiste.
// L'éditeur de trajectoires montre l'image-clé choisie, ou un aperçu à
// n'importe quel instant, et permet de déposer la trajectoire sur une
// timeline de la scène sélectionnée.
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Render;
using System.IO;

namespace DorviVex.Mac;

/// <summary>
/// Sets up moving heads from the Mac window: it runs a one-head calibration test window, reads and
/// writes calibration .ini files, and manages the trajectory library and its editor. The session
/// and the selected scene index are read through the injected delegates each time they are needed,
/// so every entry point returns early when no session is loaded. While a trajectory is open,
/// keyScene, previewOut and calibOut are mirrored into the session, and Adopted must be called
/// after a session swap to push them again and move the KeyEdited subscription. EnterTrajectoryMode
/// and EndTrajectoryMode bracket an editing session, and each editor callback first checks that
/// editingTraj is still its own trajectory. A pan sequence sampled over the whole trajectory is
/// cached for zone previews and dropped after key edits, saves, session changes and editor
/// switches.
/// </summary>
public sealed class MacLyres
{
    private readonly Window owner;
    /// <summary>
    /// Called on every use, so the class always sees the session loaded at that moment; null means
    /// no show is open.
    /// </summary>
    private readonly Func<ShowSession?> session;
    /// <summary>
    /// Index of the selected scene in Show.Steps; it can be out of range, so every caller
    /// bounds-checks it before use.
    /// </summary>
    private readonly Func<int> step;
    private readonly Action<string> report;
    /// <summary>
    /// Tells the host that displayed state changed; raised after calibration commits, imports,
    /// insertions and editor entry or exit.
    /// </summary>
    private readonly Action changed;

    /// <summary>Appelé quand l'éditeur de trajectoires prend la main : éteint
    /// un autre mode d'édition actif avant d'ouvrir l'éditeur.</summary>
    public Action? EndEffectMode;

    /// <summary>Remonte la <see cref="ZoneField"/> de l'image-clé choisie dans
    /// l'éditeur, pour la montrer dans l'onglet Zone.
    /// <c>null</c> quand l'image ne porte pas de zone.</summary>
    public Action<ZoneField?>? KeyZoneShown;

    // Fenêtre d'essai de la calibration en cours.
    private CalibrationWindow? calibWin;

    /// <summary>
    /// Non-null exactly between EnterTrajectoryMode and EndTrajectoryMode; editor callbacks compare
    /// against this reference to ignore events from a window that is already closed.
    /// </summary>
    private Trajectory? editingTraj;
    private TrajectoryEditorWindow? trajEditor;
    /// <summary>
    /// Scene index whose track names were handed to the open editor, and those names.
    /// </summary>
    private int trajStep = -1;
    private List<string> trajTracks = new();
    /// <summary>
    /// Session whose KeyEdited event currently feeds OnKeyEdited, kept so Adopted can unsubscribe
    /// it before hooking the next one.
    /// </summary>
    private ShowSession? hooked;
    /// <summary>
    /// Trajectory the cached pan sequence was built for; set to null to force a rebuild on the next
    /// zone preview.
    /// </summary>
    private Trajectory? trajPanFor;

    /// <summary>La bibliothèque de trajectoires a changé (création, import,
    /// suppression) : la colonne de droite de l'Assistant doit se rafraîchir.</summary>
    public event Action? LibraryChanged;
    /// <summary>
    /// Sample times of the cached pan sequence, one per frame.
    /// </summary>
    private double[] trajPanTimes = Array.Empty<double>();
    /// <summary>
    /// Pan value per frame for each group or fixture id, looked up ignoring case.
    /// </summary>
    private readonly Dictionary<string, double[]> trajPanSeq = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Only stores the delegates; nothing is read from the session until a method runs.
    /// </summary>
    public MacLyres(Window owner, Func<ShowSession?> session, Func<int> step, Action<string> report,
                    Action changed)
    {
        this.owner = owner;
        this.session = session;
        this.step = step;
        this.report = report;
        this.changed = changed;
    }

    public bool EditingTrajectory => editingTraj != null;

    /// <summary>Vrai quand l'éditeur de trajectoires joue déjà son propre
    /// aperçu — pour que la barre de transport principale ne l'écrase pas
    /// avec son bouton Play.</summary>
    public bool IsPlaying => trajEditor?.IsPlaying ?? false;

    /// Rebranche la mécanique lyres sur une session tout juste chargée
    /// (Nouveau / Ouvrir / Enregistrer sous).
    public void Adopted(ShowSession s)
    {
        // Unhooking first means edits in the old session stop reaching OnKeyEdited, and adopting
        // the same session twice does not subscribe it twice.
        if (hooked != null) hooked.KeyEdited -= OnKeyEdited;
        hooked = s;
        s.KeyEdited += OnKeyEdited;
        // Pushes the current key scene, targets and label so the new session shows the same editor
        // state; the label is set only while a key is shown.
        s.KeyScene = keyScene;
        s.KeyTargets = editingTraj?.Targets ?? new List<string>();
        s.KeyLabel = keyScene != null ? editingTraj?.Name : null;
        // The cached pans were computed against the previous patch, so they are dropped.
        trajPanFor = null;
        s.SetTrajectoryPreview(previewOut);
        s.SetCalibrationPreview(calibOut);
    }

    // ------------------ Lyres ------------------

    // Les lyres du patch couvertes par les lignes cochées : une ligne peut être
    // une lyre seule ou un groupe entier qui la contient.
    private List<PatchedFixture> HeadsOf(ShowSession s, IReadOnlyCollection<string> picked)
    {
        // Real removes the "*" row and duplicates; the set ignores case, so ids and group names
        // match however they are spelled.
        var wanted = new HashSet<string>(Real(picked), StringComparer.OrdinalIgnoreCase);
        var heads = new List<PatchedFixture>();
        // Walks the patch in its own order and adds each mover once, even when it is picked both
        // directly and through a group; fixtures that are not movers are skipped. Example: picking
        // group G holding L1 and L2, plus L1 itself, gives [L1, L2].
        foreach (var fx in s.Patch.Venue.Fixtures)
            if (s.IsMover(fx)
                && (wanted.Contains(fx.Id)
                    || s.Patch.Venue.Groups.Any(g =>
                        wanted.Contains(g.Name) && g.Fixtures.Contains(fx.Id, StringComparer.OrdinalIgnoreCase))))
                heads.Add(fx);
        return heads;
    }

    // Fenêtre d'essai de calibration : une seule lyre à la fois. La géométrie
    // et la salle sont retenues au lancement ; si la salle change entre-temps,
    // rien n'est enregistré.
    public void Calibrate(IReadOnlyCollection<string> picked)
    {
        var s = session();
        if (s == null) return;
        var heads = HeadsOf(s, picked);
        // Exactly one head is required; zero heads and several heads each get their own status
        // message.
        if (heads.Count != 1)
        {
            report(heads.Count == 0
                ? Loc.T("Calibrer : sélectionnez une lyre")
                : Loc.T("Calibrer : une seule lyre à la fois"));
            return;
        }
        var head = heads[0];
        // The definition supplies the pan and tilt ranges used later by HeadAimAngles.
        s.Patch.Definitions.TryGetValue(head.Definition, out var hdef);
        // Position and geometry are captured now, so the window keeps aiming with the values it
        // started with even if the patch changes meanwhile.
        var pos = head.Position;
        var geo = s.Geometry();
        // Only one calibration window exists at a time; the previous one is closed before the new
        // one is built.
        calibWin?.Close();
        // The venue path at launch lets AimHead and CommitCalibration refuse to act once another
        // venue is loaded.
        var calVenuePath = s.VenuePath;
        var gst = HeadState(s);
        (double, double)? start = gst is { Pan: { } gp, Tilt: { } gt } ? (gp, gt) : null;

        // The window does everything through these callbacks: reading the current aim, aiming the
        // head, computing geometric angles for a pattern step, and committing the result.
        var win = new CalibrationWindow(
            head.Name, head.Calibration, start,
            CurrentAim,
            AimHead,
            HeadAimAngles,
            CommitCalibration);
        calibWin = win;
        win.Closed += (_, _) =>
        {
            // If the old window's Closed event arrives after calibWin points to a newer window,
            // this guard stops it from clearing the newer window's preview.
            if (!ReferenceEquals(calibWin, win))
                return; // déjà remplacée par une autre fenêtre
            calibWin = null;
            calibOut = null;
            session()?.SetCalibrationPreview(null);
        };
        win.Show(owner);

        // Le point visé par l'étape i du cycle de calage.
        (double, double, double) HeadAimPattern(int i)
        {
            // The first two geometry fields are not used. Steps 0 to 3 are the four corners at
            // height: x or x + y across, 0 or yLyre in depth; steps 4 and 5 repeat the two front
            // corners halfway between stage and height, e.g. stage 0 and height 2 give z = 1. Any
            // index other than 0 to 4 returns the last point.
            var (_, _, stage, x, y, yLyre, height) = geo;
            switch (i)
            {
                case 0: return (x, 0, height);
                case 1: return (x + y, 0, height);
                case 2: return (x, yLyre, height);
                case 3: return (x + y, yLyre, height);
                case 4: return (x, 0, (stage + height) / 2);
                default: return (x + y, 0, (stage + height) / 2);
            }
        }

        // Both paths go through GetFullPath and are compared ignoring case, so a relative and an
        // absolute spelling of the same file count as the same venue.
        bool SameVenue(ShowSession x)
            => string.Equals(Path.GetFullPath(x.VenuePath), Path.GetFullPath(calVenuePath),
                StringComparison.OrdinalIgnoreCase);

        // L'état de la lyre dans l'image-clé ouverte, sinon dans la scène sélectionnée.
        GroupState? HeadState(ShowSession x)
        {
            // The open trajectory key wins; otherwise the selected scene's final state is used, or
            // nothing when the step index is out of range.
            var sc = keyScene;
            if (sc == null)
            {
                int si = step();
                sc = si >= 0 && si < x.Show.Steps.Count ? x.Show.Steps[si].Final : null;
            }
            // Null when the head has no group state in that scene.
            return sc?.Groups.FirstOrDefault(g => string.Equals(g.Group, head.Id, StringComparison.OrdinalIgnoreCase));
        }

        (double, double)? CurrentAim()
        {
            // Reports an aim only while a key is open and both pan and tilt are set; without a key
            // the window has no current aim to read back.
            if (keyScene == null || session() is not { } x) return null;
            return HeadState(x) is { Pan: { } cp, Tilt: { } ct } ? (cp, ct) : null;
        }

        // Pose la lyre à (pan, tilt) : dans l'image-clé ouverte, sinon dans
        // l'aperçu de calibration.
        void AimHead(double p, double t)
        {
            var x = session();
            if (x == null || !SameVenue(x)) return;
            // With a key open, the key itself is changed: a missing state for the head is created,
            // pan and tilt are set, the dimmer is set to 1 only if it was unset, and any position
            // palette is cleared so the explicit angles apply.
            if (keyScene != null)
            {
                var gs = keyScene.Groups.FirstOrDefault(g =>
                    string.Equals(g.Group, head.Id, StringComparison.OrdinalIgnoreCase));
                if (gs == null)
                {
                    gs = new GroupState { Group = head.Id };
                    keyScene.Groups.Add(gs);
                }
                gs.Pan = p;
                gs.Tilt = t;
                gs.Dimmer ??= 1;
                gs.PositionPalette = null;
                x.AddHeadDefaults(gs);
                // Routed through OnKeyEdited like any other key edit, so the editor is marked
                // dirty and the pan cache reset; the manual overlay is then pushed to show the
                // change.
                OnKeyEdited("calibration", null);
                x.PushManualOverlay();
                return;
            }
            // Without a key the selected scene is left untouched: a clone of the head's state, or
            // a fresh one, becomes a one-group calibration preview.
            var cur = HeadState(x);
            var aim = cur == null ? new GroupState { Group = head.Id } : JsonStore.Clone(cur);
            aim.Group = head.Id;
            aim.Pan = p;
            aim.Tilt = t;
            aim.Dimmer ??= 1;
            aim.PositionPalette = null;
            x.AddHeadDefaults(aim);
            // calibOut is kept so Adopted can push the same preview to a newly loaded session.
            calibOut = new SceneState { Groups = new List<GroupState> { aim } };
            x.SetCalibrationPreview(calibOut);
        }

        // (pan, tilt) géométriques de la lyre vers le point de l'étape i.
        (double, double) HeadAimAngles(int i)
        {
            // Converts the pattern point into angles from the head's position, pan and tilt
            // ranges, upright flag and yaw.
            var (ax, ay, az) = HeadAimPattern(i);
            return LyreAim.AimAt(pos, ax, ay, hdef!.PanMaxDeg, hdef.TiltMaxDeg, az, null,
                head.Upright, FixtureAim.YawOf(head));
        }

        // Enregistre le résultat dans la lyre du patch courant, à condition que
        // la salle soit toujours celle du lancement.
        async Task CommitCalibration(LyreCalibration? cal)
        {
            // The fixture is looked up again by id in the current patch, because the session may
            // have been reloaded since launch and head may belong to the old patch.
            var x = session();
            var live = x != null && SameVenue(x)
                ? x.Patch.Venue.Fixtures.FirstOrDefault(f =>
                    string.Equals(f.Id, head.Id, StringComparison.OrdinalIgnoreCase))
                : null;
            if (x == null || live == null)
            {
                await MacDialogs.Info(owner,
                    Loc.T("La salle a changé pendant le calibrage de « {0} » : il n'a pas été enregistré. Recommencez le calibrage sur la salle chargée.", head.Name),
                    "Calibrage", MacIcon.Warning);
                return;
            }
            // Both the live fixture and the captured head receive the result; a null cal clears
            // the calibration, which the log below calls a return to the geometric model.
            live.Calibration = cal;
            head.Calibration = cal;
            // A failed save is shown to the user, but the log entry and change notification still
            // follow and the calibration stays in memory.
            try { x.SaveVenueNow(); }
            catch (Exception ex) { await MacDialogs.Info(owner, ex.Message, "Calibrage", MacIcon.Info); }
            AppLog.Info("salle", cal == null
                ? Loc.T("{0} : calibrage supprimé (modèle géométrique)", head.Name)
                : Loc.T("{0} : calibrage enregistré{1}", head.Name,
                    cal.WallOk ? Loc.T(" (avec mur du fond)") : ""));
            changed();
        }
    }

    // ------------------ Calibrer en masse ------------------

    // Importe un fichier de calibrations .ini. Les lyres du groupe « Lyres »
    // servent de repli pour associer les entrées du fichier.
    public async Task ImportCalibrations(bool ppshow = false)
    {
        var s = session();
        if (s == null) return;
        // The cast works because an Avalonia Window is a TopLevel and exposes the storage
        // provider.
        var pick = await owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = ppshow ? Loc.T("Importer lyrescal.ini") : Loc.T("Importer les calibrations des lyres"),
            AllowMultiple = false,
            FileTypeFilter = ppshow
                ? new[] { new FilePickerFileType("Calibration ppshow") { Patterns = new[] { "*.ini" } } }
                : new[] { new FilePickerFileType("Calibrations") { Patterns = new[] { "*.ini" } },
                          new FilePickerFileType("*.*") { Patterns = new[] { "*" } } }
        });
        // Cancelling the picker, or picking an item with no local path, ends the import silently.
        if (pick.Count == 0 || pick[0].TryGetLocalPath() is not { } path) return;

        var title = ppshow ? Loc.T("Import calibration") : Loc.T("Import des calibrations");
        // Fixture ids of the group named "Lyres", used to match file entries; null when no such
        // group exists, which ppshow mode turns into an empty list.
        var fallback = s.Patch.Venue.Groups.FirstOrDefault(g => g.Name.Equals("Lyres",
            StringComparison.OrdinalIgnoreCase))?.Fixtures;
        // Travail sur une copie de la salle : le patch n'est touché qu'une fois
        // l'import réussi.
        var venue = JsonStore.Clone(s.Patch.Venue);
        int n;
        // n is the number of calibrations applied to the copy; any read or parse exception is
        // reported and leaves the live patch unchanged.
        try { n = LyreAim.ImportLyrescalIni(path, venue, ppshow ? fallback ?? new List<string>() : fallback); }
        catch (Exception ex)
        {
            await MacDialogs.Info(owner, ex.Message, title, MacIcon.Info);
            return;
        }
        // Zero matches stop only the general import; a ppshow import carries on and reports 0.
        if (n == 0 && !ppshow)
        {
            await MacDialogs.Info(owner, Loc.T("Aucune calibration reconnue dans ce fichier."), title, MacIcon.Info);
            return;
        }
        // Les calibrations importées entrent dans le patch courant puis sont
        // enregistrées tout de suite.
        foreach (var fx in s.Patch.Venue.Fixtures)
            if (venue.Fixtures.FirstOrDefault(f => string.Equals(f.Id, fx.Id,
                    StringComparison.OrdinalIgnoreCase)) is { } src)
                fx.Calibration = src.Calibration;
        // If the save fails, the message is shown and the change notification and reports are
        // skipped, although the patch already holds the imported calibrations.
        try { s.SaveVenueNow(); }
        catch (Exception ex)
        {
            await MacDialogs.Info(owner, ex.Message, title, MacIcon.Info);
            return;
        }
        changed();
        // A ppshow import confirms with a dialog and a general one writes to the log; both end
        // with the same status line.
        if (ppshow)
            await MacDialogs.Info(owner, Loc.T("{0} calibration(s) importée(s) et enregistrée(s) dans le patch.",
                n), "DorviVex", MacIcon.Info);
        else
            AppLog.Info("salle", Loc.T("{0} calibration(s) importée(s) depuis {1}",
                n, Path.GetFileName(path)));
        report(Loc.T("{0} calibration(s) importée(s) depuis {1}",
            n, Path.GetFileName(path)));
    }

    public async Task ExportCalibrations()
    {
        var s = session();
        if (s == null) return;
        // The data directory is used as the picker's starting folder.
        var data = DataLocator.FindDataDir();
        var dlg = new FilePickerSaveOptions
        {
            Title = Loc.T("Exporter les calibrations des lyres"),
            SuggestedFileName = "calibrations.ini",
            DefaultExtension = "ini",
            SuggestedStartLocation = await UserData.PickerStart(owner.StorageProvider, data),
            FileTypeChoices = new[] { new FilePickerFileType("Calibrations") { Patterns = new[] { "*.ini" } } }
        };
        var file = await owner.StorageProvider.SaveFilePickerAsync(dlg);
        var path = file?.TryGetLocalPath();
        if (path == null) return;
        try
        {
            // Writes from the live patch; n is the number of calibrations written, and messages
            // show only the file name.
            int n = LyreAim.ExportLyrescalIni(s.Patch.Venue, path);
            AppLog.Info("salle", Loc.T("{0} calibration(s) exportée(s) vers {1}", n, Path.GetFileName(path)));
            report(Loc.T("{0} calibration(s) exportée(s) vers {1}", n, Path.GetFileName(path)));
        }
        catch (Exception ex)
        {
            await MacDialogs.Info(owner, ex.Message, Loc.T("Export des calibrations"), MacIcon.Info);
        }
    }

    // ------------------ Trajectoires ------------------

    public List<string> TrajectoryNames()
    {
        var s = session();
        if (s == null) return new List<string>();
        // Sorted ignoring case for the library column; empty when no session is loaded.
        return Trajectory.ListNames(s.TrajDir).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// "*" is a pseudo-row and never a target; names differing only in case collapse to the first
    /// one seen.
    /// </summary>
    private static List<string> Real(IEnumerable<string> picked)
        => picked.Where(t => t != "*").Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    // Nom de fichier utilisable tel quel — on l'utilise aussi comme libellé
    // visible, on se contente de retirer les caractères interdits.
    private static string Clean(string name)
        => string.Concat(name.Trim().Split(Path.GetInvalidFileNameChars()));

    /// <summary>Les cibles d'une trajectoire : les groupes cochés, puis les
    /// autres lignes cochées qui ne sont ni un de ces groupes ni une lyre
    /// contenue dans l'un d'eux.</summary>
    private static List<string> EffectiveTargets(ShowSession s, IReadOnlyCollection<string> picked)
    {
        // Picked groups come first, in patch order; then every picked row that is neither one of
        // those groups nor a member of one. Example: picking group G holding L1 and L2, plus L1
        // and L3, gives [G, L3].
        var groups = s.Patch.Venue.Groups.Where(g => picked.Contains(g.Name, StringComparer.OrdinalIgnoreCase)).ToList();
        var list = groups.Select(g => g.Name).ToList();
        foreach (var t in picked)
            if (!groups.Any(g => g.Name.Equals(t, StringComparison.OrdinalIgnoreCase))
                && !groups.Any(g => g.Fixtures.Contains(t, StringComparer.OrdinalIgnoreCase)))
                list.Add(t);
        return list;
    }

    public async Task CreateTrajectory(IReadOnlyCollection<string> pickedIn)
    {
        var s = session();
        if (s == null) return;
        // Without a real picked row there is nothing to snapshot, so the user is told to pick and
        // place the heads first.
        var picked = Real(pickedIn);
        if (picked.Count == 0)
        {
            await MacDialogs.Info(owner,
                Loc.T("Cochez d'abord les lyres (ou groupes) de la trajectoire et placez-les : ")
                + Loc.T("leur état devient la première image clé."),
                "DorviVex", MacIcon.Info);
            return;
        }
        var dir = s.TrajDir;
        var name = await MacDialogs.Prompt(owner, Loc.T("Nouvelle trajectoire"),
            Loc.T("Nom de la trajectoire :"), "");
        if (string.IsNullOrWhiteSpace(name)) return;
        name = Clean(name);
        // A name made up only of forbidden characters is empty after cleaning and is dropped
        // silently.
        if (name.Length == 0) return;
        // An existing trajectory file is never overwritten.
        if (File.Exists(Trajectory.PathFor(dir, name)))
        {
            await MacDialogs.Info(owner, Loc.T("Une trajectoire porte déjà ce nom."),
                "DorviVex", MacIcon.Info);
            return;
        }
        var targets = EffectiveTargets(s, picked);
        // Première image-clé : l'état de chaque cible dans la scène
        // sélectionnée, sinon dans la première scène qui la contient.
        int si = step();
        var state = new SceneState();
        foreach (var t in targets)
        {
            // Lookup order: the selected scene's final state, then the first scene in show order
            // that has this target; prev is null when no scene has it.
            var prev = (si >= 0 && si < s.Show.Steps.Count
                    ? s.Show.Steps[si].Final.Groups.FirstOrDefault(g =>
                        string.Equals(g.Group, t, StringComparison.OrdinalIgnoreCase))
                    : null)
                ?? s.Show.Steps.SelectMany(st => st.Final.Groups)
                    .FirstOrDefault(g => string.Equals(g.Group, t, StringComparison.OrdinalIgnoreCase));
            // Head defaults are added only to targets that have a position.
            bool hasPosition = s.HasPosition(t);
            var gs = GroupState.CaptureForBlock(prev, t, hasPosition, false);
            if (hasPosition) s.AddHeadDefaults(gs);
            state.Groups.Add(gs);
        }
        // The new trajectory has a single key at time 0 holding that snapshot.
        var traj = new Trajectory { Name = name, Targets = targets };
        traj.Keys.Add(new TrajectoryKey { Time = 0, State = state });
        try
        {
            // The directory is created on demand; a failure stops here, before the library is
            // refreshed or the editor opens.
            Directory.CreateDirectory(dir);
            JsonStore.Save(Trajectory.PathFor(dir, name), traj);
        }
        catch (Exception ex)
        {
            await MacDialogs.Info(owner, ex.Message, "DorviVex", MacIcon.Info);
            return;
        }
        LibraryChanged?.Invoke();
        EnterTrajectoryMode(traj);
    }

    public async Task EditTrajectory(string name)
    {
        var s = session();
        if (s == null) return;
        // An unreadable file is reported and no editor is opened.
        if (Trajectory.TryLoad(s.TrajDir, name) is not { } traj)
        {
            await MacDialogs.Info(owner, Loc.T("Trajectoire illisible."), "DorviVex", MacIcon.Info);
            return;
        }
        EnterTrajectoryMode(traj);
    }

    /// <summary>Enregistre une copie de la trajectoire sous un nouveau nom :
    /// l'originale reste telle quelle. Demande le nom de la copie (proposé
    /// « (copie) » après le nom d'origine) ; annuler ne change rien.
    /// Retourne le nom de la copie, ou <c>null</c> si rien n'est enregistré
    /// (annulation, nom vide ou identique).</summary>
    public async Task<string?> DuplicateTrajectory(string name)
    {
        var s = session();
        if (s == null) return null;
        var dir = s.TrajDir;
        var proposal = name + " (copie)";
        var newName = await MacDialogs.Prompt(owner,
            Loc.T("Dupliquer la trajectoire"),
            Loc.T("Nom de la copie de « {0} » :", name), proposal);
        // Cancelling, a name that is empty after cleaning, or the original name ignoring case all
        // return null without a message.
        if (string.IsNullOrWhiteSpace(newName)) return null;
        newName = Clean(newName);
        if (newName.Length == 0 || newName.Equals(name, StringComparison.OrdinalIgnoreCase)) return null;
        // The name clash is checked before the source is loaded, so it is reported even when the
        // source cannot be read.
        if (File.Exists(Trajectory.PathFor(dir, newName)))
        {
            await MacDialogs.Info(owner, Loc.T("Une trajectoire porte déjà ce nom."),
                "DorviVex", MacIcon.Info);
            return null;
        }
        if (Trajectory.TryLoad(dir, name) is not { } traj)
        {
            await MacDialogs.Info(owner, Loc.T("Trajectoire illisible."), "DorviVex", MacIcon.Info);
            return null;
        }
        // Only the name changes; keys and targets are saved exactly as loaded.
        traj.Name = newName;
        try { JsonStore.Save(Trajectory.PathFor(dir, newName), traj); }
        catch (Exception ex)
        {
            await MacDialogs.Info(owner, ex.Message, Loc.T("Duplication"), MacIcon.Info);
            return null;
        }
        AppLog.Info("trajectoire", Loc.T("« {0} » dupliquée en « {1} »", name, newName));
        LibraryChanged?.Invoke();
        return newName;
    }

    /// <summary>Supprime le fichier de la bibliothèque après confirmation : les
    /// blocs déjà posés sur des timelines gardent leur nom de référence mais
    /// ne joueront plus rien tant qu'une trajectoire du même nom n'est pas
    /// recréée.</summary>
    public async Task<bool> DeleteTrajectory(string name)
    {
        var s = session();
        if (s == null) return false;
        // Declining returns false and changes nothing.
        if (!await MacDialogs.Confirm(owner,
            Loc.T("Supprimer la trajectoire « {0} » ?\n\nLe fichier est effacé définitivement. ", name)
            + Loc.T("Les blocs déjà posés sur une timeline resteront mais ne joueront plus rien."),
            Loc.T("Supprimer la trajectoire"), MacIcon.Warning)) return false;
        // The names are compared ignoring case, the same way file names are matched.
        if (editingTraj is { } editing && editing.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            CloseEditor(); // sinon son prochain bouton Enregistrer recrée le fichier
        // If the delete fails, false is returned, though the editor has already been closed by
        // then.
        try { File.Delete(Trajectory.PathFor(s.TrajDir, name)); }
        catch (Exception ex) { await MacDialogs.Info(owner, ex.Message, Loc.T("Suppression"), MacIcon.Info); return false; }
        AppLog.Info("trajectoire", Loc.T("« {0} » supprimée", name));
        LibraryChanged?.Invoke();
        // The show is recompiled after the file is gone, so the timeline is rebuilt without it.
        s.Recompile();
        return true;
    }

    /// <summary>Ouvre dans l'éditeur la trajectoire référencée par un bloc de
    /// timeline. Retourne <c>false</c> si le bloc n'en référence pas ou si
    /// elle est introuvable.</summary>
    public async Task<bool> OpenTrajectoryOf(TimelineItem item)
    {
        var name = item.Ref;
        // An empty reference or a missing session returns false without a message; only a missing
        // or unreadable file is reported.
        if (string.IsNullOrEmpty(name) || session() is not { } s) return false;
        if (Trajectory.TryLoad(s.TrajDir, name) is not { } traj)
        {
            await MacDialogs.Info(owner, Loc.T("Trajectoire « {0} » introuvable ou illisible.", name),
                "DorviVex", MacIcon.Info);
            return false;
        }
        EnterTrajectoryMode(traj);
        return true;
    }

    // ------------------ Éditeur de trajectoire ------------------

    // Image-clé montrée, aperçu de trajectoire et aperçu de calibration,
    // transmis à la session.
    private SceneState? keyScene;
    /// <summary>
    /// previewOut and calibOut are kept so Adopted and InsertTrajectoryItem can push them to the
    /// session again.
    /// </summary>
    private SceneState? previewOut;
    private SceneState? calibOut;

    /// <summary>
    /// Keeps the field and the session in step; targets fall back to an empty list, and the label
    /// is cleared whenever no key is shown.
    /// </summary>
    private void SetKeyScene(SceneState? sc)
    {
        keyScene = sc;
        if (session() is { } s)
        {
            s.KeyScene = sc;
            s.KeyTargets = editingTraj?.Targets ?? new List<string>();
            s.KeyLabel = sc != null ? editingTraj?.Name : null;
        }
    }

    private void SetPreview(SceneState? sc) { previewOut = sc; session()?.SetTrajectoryPreview(sc); }

    private void EnterTrajectoryMode(Trajectory traj)
    {
        if (editingTraj != null) // une autre trajectoire est déjà ouverte : on la ferme d'abord
        {
            // prev tells afterwards whether closing the window already ended its editing session
            // through the close callback.
            var prev = editingTraj;
            trajEditor?.Close(); // déclenche EndTrajectoryMode via OnClosed si pas déjà passé par là
            if (editingTraj == prev) EndTrajectoryMode(prev);
        }
        // Without a session nothing opens, even though the previous editor has already been
        // closed.
        if (session() is not { } s) return;
        EndEffectMode?.Invoke(); // l'éditeur de trajectoires prend la main sur l'état des lyres
        editingTraj = traj;
        // The cached pans belong to whatever trajectory was open before, so they are dropped.
        trajPanFor = null;
        // The first key is shown; a trajectory without keys shows an empty scene.
        SetKeyScene(traj.Keys.Count > 0 ? traj.Keys[0].State : new SceneState());
        SetPreview(keyScene);
        // Track names of the selected scene are handed to the window, which passes the chosen
        // track index back to InsertTrajectoryItem.
        trajStep = step();
        var tracks = trajTracks = s.TrackNames(trajStep);
        // Callbacks in order: key selected, preview at a time, save, insert on a track, closed.
        trajEditor = new TrajectoryEditorWindow(traj, tracks, key =>
        {
            if (!ReferenceEquals(editingTraj, traj)) return;
            trajPanFor = null;
            // The key's own State object becomes keyScene, so edits change the key directly and
            // OnKeyEdited can find the key by reference.
            SetKeyScene(key.State);
            SetPreview(key.State);
            KeyZoneShown?.Invoke(key.Zone);
            // The time is formatted to two decimals, e.g. a key at 1.5 s shows "t = 1.50 s".
            trajEditor?.SetMode(Loc.T("MODE TRAJECTOIRE — « {0} » — clé à t = {1:0.00} s", traj.Name, key.Time)
                                + (key.Zone != null ? " (zone)" : ""));
            changed();
        }, (scene, t) =>
        {
            // Aperçu à n'importe quel instant, pas seulement sur une clé : quand
            // une zone est active, la scène est couverte par la zone et le pan
            // suit la séquence précalculée de la trajectoire.
            if (!ReferenceEquals(editingTraj, traj)) return;
            if (session() is not { } q) return;
            // The zone active at time t; without one, the sampled scene is shown as the editor
            // passed it.
            var zone = traj.SampleZone(t);
            if (zone != null)
            {
                // The zone fills the scene for the trajectory's targets; then only groups that
                // already have a pan and have an entry in the cached sequence get the cached
                // value.
                ZonePlanner.Cover(q.Patch, zone, traj.Targets, null, scene, out _);
                EnsureTrajPanSeq(q, traj);
                foreach (var gs in scene.Groups)
                    if (gs.Pan.HasValue && TrajPanAt(gs.Group, t) is { } pan)
                        gs.Pan = pan;
            }
            SetKeyScene(scene);
            SetPreview(scene);
            trajEditor?.SetMode(
                Loc.T("MODE TRAJECTOIRE — « {0} » — aperçu à t = {1:0.00} s (pas une clé)", traj.Name, t));
        }, () => SaveTrajectory(traj), trackIdx => InsertTrajectoryItem(traj, trackIdx),
            () => EndTrajectoryMode(traj));
        trajEditor.Show(owner);
        changed();
    }

    /// <summary>Toute modification de l'image-clé remonte ici : une zone posée
    /// est rattachée à l'image-clé montrée, et l'éditeur est marqué comme
    /// modifié.</summary>
    private void OnKeyEdited(string tool, ZoneField? zone)
    {
        // Ignored when no trajectory is open.
        if (editingTraj is not { } traj) return;
        // Any edit makes the cached pan sequence out of date.
        trajPanFor = null;
        // The key is found by reference to the shown scene; while a non-key preview is shown no
        // key matches and the zone is not stored.
        if (zone != null && traj.Keys.FirstOrDefault(k => ReferenceEquals(k.State, keyScene)) is { } key)
        {
            key.Zone = zone;
            trajEditor?.SetMode(Loc.T("MODE TRAJECTOIRE — « {0} » — clé à t = {1:0.00} s", traj.Name, key.Time)
                                + " (zone)");
        }
        // Marked dirty so the editor knows there is something to save.
        trajEditor?.MarkDirty();
    }

    private async Task<bool> SaveTrajectory(Trajectory traj)
    {
        if (session() is not { } s) return false;
        var dir = s.TrajDir;
        // Number of timeline blocks that name this trajectory; when there are any, the user
        // chooses how to save.
        int usage = s.TrajectoryUsageCount(traj.Name);
        if (usage > 0)
        {
            var ans = await MacDialogs.Ask3(owner,
                Loc.T("« {0} » est utilisée par {1} bloc(s) sur des timelines.\n\n", traj.Name, usage)
                + Loc.T("• Oui — remplacer la trajectoire partout (tous ces blocs changent)\n")
                + Loc.T("• Non — enregistrer sous un NOUVEAU nom (l'originale reste intacte)\n")
                + "• Annuler — ne rien enregistrer",
                Loc.T("Trajectoire déjà utilisée"), MacIcon.Warning);
            // Ask3 gives true for replacing everywhere, false for a new name and null for cancel.
            if (ans is null) return false;
            if (ans == false) // Non → enregistrer sous un nouveau nom
            {
                var name = await MacDialogs.Prompt(owner, Loc.T("Enregistrer sous"),
                    Loc.T("Nouveau nom de la trajectoire :"), traj.Name + " (copie)");
                // The new name gets the same cleaning and no-overwrite check as at creation; any
                // refusal returns false and keeps the old name.
                if (string.IsNullOrWhiteSpace(name)) return false;
                name = Clean(name);
                if (name.Length == 0) return false;
                if (File.Exists(Trajectory.PathFor(dir, name)))
                {
                    await MacDialogs.Info(owner, Loc.T("Une trajectoire porte déjà ce nom."),
                        "DorviVex", MacIcon.Info);
                    return false;
                }
                // The open trajectory is renamed, so this save and later ones from the same editor
                // go to the new file and the original file stays as it was.
                traj.Name = name;
                trajEditor?.SetTitle(Loc.T("Trajectoire — {0}", name));
            }
        }
        try
        {
            Directory.CreateDirectory(dir);
            // Saved under traj.Name, which is still the original name when the user chose to
            // replace.
            JsonStore.Save(Trajectory.PathFor(dir, traj.Name), traj);
        }
        catch (Exception ex) { await MacDialogs.Info(owner, ex.Message, Loc.T("Trajectoire"), MacIcon.Info); return false; }
        AppLog.Info("trajectoire", Loc.T("« {0} » enregistrée : {1} clé(s), {2:0.0} s",
            traj.Name, traj.Keys.Count, traj.Duration));
        // Clearing the pan cache and recompiling lets previews and timeline blocks pick up the
        // saved keys.
        trajPanFor = null;
        LibraryChanged?.Invoke();
        s.Recompile();
        return true;
    }

    /// <summary>
    /// These forwarders do nothing when no editor is open.
    /// </summary>
    public void AddKeyAtEnd(double gap = 2)
        => trajEditor?.AddKeyAtEnd(gap);
    public void Play() => trajEditor?.Play();
    public void Rewind() => trajEditor?.Rewind();

    public void CloseEditor()
    {
        // t keeps the trajectory to end even if the window's close callback ends it first.
        var t = editingTraj;
        if (t == null) return;
        trajEditor?.Close(); // déclenche EndTrajectoryMode via OnClosed si pas déjà passé par là
        if (editingTraj == t) EndTrajectoryMode(t);
    }

    private void EndTrajectoryMode(Trajectory traj)
    {
        if (!ReferenceEquals(editingTraj, traj)) return; // déjà fermé (double déclenchement possible avec Close())
        // Clearing both references first makes any later callback from the closed window fail its
        // guard.
        trajEditor = null;
        editingTraj = null;
        // The session stops showing a key and a trajectory preview.
        SetKeyScene(null);
        SetPreview(null);
        LibraryChanged?.Invoke();
        session()?.Recompile();
        changed();
    }

    // ------------------ Intégration timeline ------------------

    /// <summary>Dépose la trajectoire dans la scène sélectionnée, sur la piste
    /// choisie, à l'instant du playhead si cette scène est en cours (0 sinon).
    /// La durée du bloc est celle de la trajectoire.</summary>
    private async void InsertTrajectoryItem(Trajectory traj, int trackIdx)
    {
        if (session() is not { } s) return;
        int sc = step();
        // A valid selected scene is required; otherwise the user is told to pick one.
        if (sc < 0 || sc >= s.Show.Steps.Count)
        { await MacDialogs.Info(owner, Loc.T("Sélectionnez d'abord une scène."), "DorviVex", MacIcon.Info); return; }
        // The track index refers to the track list of the scene selected when the editor opened;
        // another scene takes it only if its tracks are the same.
        if (sc != trajStep && !s.TrackNames(sc).SequenceEqual(trajTracks))
        { await MacDialogs.Info(owner, Loc.T("La scène sélectionnée a changé depuis l'ouverture de l'éditeur : rouvrez-le pour choisir une piste de cette scène."), "DorviVex", MacIcon.Info); return; }
        double position = 0;
        // The playhead is used only when the engine is playing the selected scene, rounded to a
        // tenth of a second: 12.34 s gives 123.4, rounded to 123, so 12.3 s.
        var stats = s.Engine.Snapshot();
        if (stats.CurrentStep == sc)
            position = Math.Round(stats.SecondsInStep * 10) / 10.0;
        // A null track means nothing was inserted, so nothing is logged.
        var track = s.InsertTrajectoryBlock(sc, trackIdx, traj, position);
        if (track == null) return;
        AppLog.Info("trajectoire", Loc.T("« {0} » insérée sur « {1} » à {2:0.0} s", traj.Name, track, position));
        // The trajectory preview is pushed again after the insertion.
        s.SetTrajectoryPreview(previewOut);
        changed();
    }

    // ------------------ Panoramique d'une trajectoire ------------------

    private void EnsureTrajPanSeq(ShowSession s, Trajectory traj)
    {
        // Rebuilt only when trajPanFor differs or the last build produced no pans, so a build with
        // no zones is redone on the next call.
        if (ReferenceEquals(trajPanFor, traj) && trajPanSeq.Count > 0) return;
        trajPanFor = traj;
        trajPanSeq.Clear();
        // Frames are 0.04 s apart, and the duration is at least one frame. Example: a duration of
        // 0.1 gives ceil(2.5) + 1 = 4 frames.
        double dur = Math.Max(0.04, traj.Duration);
        int nFrames = (int)Math.Ceiling(dur / 0.04) + 1;
        trajPanTimes = new double[nFrames];
        var states = new SceneState[nFrames];
        var zoned = new List<(ZoneField, SceneState)>();
        for (int k = 0; k < nFrames; k++)
        {
            // Math.Min clamps the last frame to the end: in the 0.1 s example the times are 0,
            // 0.04, 0.08 and 0.1 rather than 0.12.
            double t = Math.Min(dur, k * 0.04);
            trajPanTimes[k] = t;
            states[k] = traj.Sample(t);
            var zf = traj.SampleZone(t);
            // zoned holds the same SceneState objects as states, so whatever CoverSequence writes
            // into them is read back from states below.
            if (zf != null) zoned.Add((zf, states[k]));
        }
        // With no zone anywhere the sequence stays empty and TrajPanAt returns null for every
        // group.
        if (zoned.Count == 0) return;
        ZonePlanner.CoverSequence(s.Patch, zoned, traj.Targets);
        // An array is allocated for every group that has a pan in any frame; frames where that
        // group has no pan keep 0.
        foreach (var sc in states)
            foreach (var gs in sc.Groups)
                if (gs.Pan != null && !trajPanSeq.ContainsKey(gs.Group))
                    trajPanSeq[gs.Group] = new double[nFrames];
        for (int k = 0; k < nFrames; k++)
            foreach (var gs in states[k].Groups)
                if (gs.Pan is { } p && trajPanSeq.TryGetValue(gs.Group, out var arr))
                    arr[k] = p;
    }

    private double? TrajPanAt(string fixtureId, double t)
    {
        // Null when the group has no sequence, so the caller keeps the pan it already has.
        if (!trajPanSeq.TryGetValue(fixtureId, out var arr) || arr.Length == 0) return null;
        // The nearest frame comes from rounding t / 0.04, clamped to the array: t = 0.05 gives
        // 1.25, rounded to 1, the frame at 0.04 s; any t past the end gives the last frame.
        int idx = trajPanTimes.Length == 0 ? 0
            : Math.Clamp((int)Math.Round(t / 0.04), 0, arr.Length - 1);
        return arr[idx];
    }

}
