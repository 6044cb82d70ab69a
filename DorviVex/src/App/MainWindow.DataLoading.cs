/*
 * Loads the data directory at startup, meaning key settings, venue, show and effect library, and
 * builds the patch runtime, module bus and audio sink from them. It also switches, creates and
 * renames venues and answers the starter automation commands. LoadData picks a venue and a show,
 * then lets the show's declared venue name override that choice. An unreadable show, venue or
 * effect file is copied aside and replaced by a default state, so the window still opens. Changing
 * venue rebuilds the bus, the DMX engine and the patch UI. Shows find their venue by name, so
 * renaming rewrites every saved show that used the old name.
 */
using System.IO;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Render;

namespace DorviVex.App;

public partial class MainWindow : Window
{
    /// <summary>Automation hook for the starter commands: welcome screen,
    /// wizards, first steps and generated first shows.</summary>
    private string AutomateStarter(string[] a)
    {
        // Each command returns a short status string: "ok…" on success, "err…" otherwise. The
        // welcome, venuewizard and firstshowdialog cases are queued with BeginInvoke, so "ok" is
        // returned before those dialogs run.
        switch (a[0])
        {
            case "welcome":
                Dispatcher.BeginInvoke(() => OnWelcome(this, new RoutedEventArgs()));
                return "ok";
            case "venuewizard":
                Dispatcher.BeginInvoke(RunVenueWizard);
                return "ok";
            case "firststeps":
                OpenFirstSteps();
                // Replies with the list of first steps already done, joined by commas.
                return "ok " + string.Join(",", keySettings!.FirstStepsDone);
            case "aishowwin":
                OnAiShow(this, new RoutedEventArgs());
                return aiShowWindow != null ? "ok" : "err";
            case "aishowui":
                // The remaining arguments are forwarded to the open AI-show window. With no
                // window, the error text says the window is closed.
                return aiShowWindow?.Automate(a.Skip(1).ToArray()) ?? "err fenêtre fermée";
            case "wizard":
                // Forwards to the first open first-show wizard window, if there is one.
                var w = Application.Current.Windows.OfType<FirstShowWizard>().FirstOrDefault();
                return w == null ? "err assistant fermé" : w.Automate(a.Skip(1).ToArray());
            case "firstshowdialog":
                Dispatcher.BeginInvoke(() => RunFirstShow(false));
                return "ok";
            case "firstshow":
            {
                // firstshow <small|club|current> <calm|energetic|festive> <audio...>
                if (a.Length < 4) return "err firstshow <small|club|current> <calm|energetic|festive> <audio>";
                // Prefers a freshly located data directory and falls back to DataDir.
                string data = DataLocator.FindDataDir() ?? DataDir;
                if (data == null) return "err firstshow <small|club|current> <calm|energetic|festive> <audio>";
                // Any word other than calm or festive gives the energetic mood.
                var mood = a[2] switch { "calm" => Starter.Mood.Calm, "festive" => Starter.Mood.Festive, _ => Starter.Mood.Energetic };
                // All words after the mood are rejoined with spaces, so an audio path that
                // contains spaces survives argument splitting.
                string audio = string.Join(' ', a.Skip(3));
                if (!File.Exists(audio)) return "err fichier audio introuvable";
                var an = AudioAnalysis.Analyze(audio);
                var plan = new FirstShowWizard.Plan { Mood = mood, Songs = { (audio, an) } };
                // a[1] is the venue choice (small, club or current). The last flag is true when
                // the UI language is French.
                var (path, summary) = FirstShowWizard.Generate(data, venuePath, Loc.Current == "fr", a[1], plan);
                OpenCreatedShow(path);
                // Reports the analysed tempo rounded to a whole number, for example 127.6 BPM is
                // reported as 128, followed by the path and the summary.
                return $"ok {Math.Round(an.Bpm)} {path} | {summary}";
            }
            // Builds a theatre show from the default cue list instead of audio. It is opened with
            // OpenShowFile and added to the recent shows, not passed to OpenCreatedShow.
            case "theatreshow":
            {
                if (a.Length < 2) return "err theatreshow <small|club|theatre|current>";
                string data = DataLocator.FindDataDir() ?? DataDir;
                if (data == null) return "err theatreshow <small|club|theatre|current>";
                // No songs are given here; the plan carries the Theatre flag and the starter's
                // default cues.
                var plan = new FirstShowWizard.Plan { Theatre = true, Cues = Starter.DefaultCues() };
                var (path, summary) = FirstShowWizard.Generate(data, venuePath, Loc.Current == "fr", a[1], plan);
                OpenShowFile(path);
                AddRecentShow(path);
                return "ok " + path + " | " + summary;
            }
            default: return "err";
        }
    }

    /// <summary>
    /// Recomputed on every read: the "trajectoires" subfolder of the located data directory, or
    /// null when no data directory is found.
    /// </summary>
    private string? TrajDir
    {
        get
        {
            string? d = DataLocator.FindDataDir();
            return d == null ? null : Path.Combine(d, "trajectoires");
        }
    }
    // Groups of the edited state: in effect-edit mode, the effect's snapshot;
    // otherwise, the selection's Final scene.
    private List<GroupState>? EditGroups() => editingEffect?.Scene.Groups ?? Selected?.Final.Groups;

    /// <summary>
    /// Folder of the current venue file. With no venue, the current directory's full path is used,
    /// and "." is the last fallback.
    /// </summary>
    private string VenueDir => Path.GetDirectoryName(Path.GetFullPath(venuePath ?? ".")) ?? ".";

    /// <summary>
    /// Every checkbox registered for a target is set together, so the same target shown in several
    /// places stays consistent. An unknown target is ignored.
    /// </summary>
    private void SetChecked(string target, bool on)
    {
        if (targetChecks.TryGetValue(target, out var checks))
            foreach (var cb in checks) cb.IsChecked = on;
    }

    /// <summary>
    /// Only the first registered checkbox is read. An unknown target or an empty list counts as
    /// unchecked.
    /// </summary>
    private bool GetChecked(string target) =>
        targetChecks.TryGetValue(target, out var checks) && checks.Count > 0 && checks[0].IsChecked == true;

    /// <summary>
    /// A single pass: each group whose children are all checked, and which is not checked itself,
    /// gets checked and added to selectedTargets. The cascading flag is true only during this pass.
    /// </summary>
    private void SyncParentChecks()
    {
        cascading = true;
        foreach (var (group, children) in childrenOfGroup)
            if (children.Count > 0 && children.All(GetChecked) && !GetChecked(group))
            {
                SetChecked(group, true);
                selectedTargets.Add(group);
            }
        cascading = false;
    }

    /// <summary>
    /// Iterates over a copy of selectedTargets. For each selected key, every tree item of every
    /// group containing it is expanded. Only the first selected key that has a tree item is
    /// scrolled into view.
    /// </summary>
    private void ExpandSelectionInTree()
    {
        bool first = true;
        foreach (string key in selectedTargets.ToList())
        {
            if (groupsOfFixture.TryGetValue(key, out var group))
                foreach (string g in group)
                    if (treeItemOf.TryGetValue(g, out var items))
                        foreach (var it in items) it.IsExpanded = true;
            if (first && treeItemOf.TryGetValue(key, out var own) && own.Count > 0)
            {
                own[0].BringIntoView();
                first = false;
            }
        }
    }

    /// <summary>A bank that lacks only the scene slot gets it at load.</summary>
    private static bool AddSceneSlot(Dictionary<string, string> slots)
    {
        // Example: if DefaultAssign has N slots, a bank with N−1 entries, no SlotScene key and no
        // "scene" value gets SlotScene = scene. Any other count, or a scene already present,
        // leaves the bank unchanged and returns false.
        if (slots.Count != DefaultAssign.Count - 1 || slots.ContainsKey("SlotScene")
            || slots.ContainsValue("scene"))
            return false;
        slots["SlotScene"] = "scene";
        return true;
    }

    /// <summary>The .ico for every window in the app: the file shipped next
    /// to the exe. Null when it is absent.</summary>
    public static System.Windows.Media.ImageSource? AppIcon
    {
        get
        {
            // The icon is loaded once and cached. If the file is missing, the cache stays null and
            // the file is checked again on the next read. A load error is swallowed and the result
            // stays null.
            if (appIconCache == null)
                try
                {
                    string ico = Path.Combine(AppContext.BaseDirectory, "dorvivex.ico");
                    if (File.Exists(ico))
                        appIconCache = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri(ico));
                }
                catch { }
            return appIconCache;
        }
    }

    /// <summary>
    /// Null when nothing is selected or when the list index falls outside the show's steps.
    /// </summary>
    private ShowStep? Selected =>
        StepList.SelectedIndex >= 0 && StepList.SelectedIndex < show!.Steps.Count
            ? show.Steps[StepList.SelectedIndex] : null;

    /// <summary>
    /// Order matters: key settings, then venue candidates, then the show, then the venue the show
    /// names, then the patch, then effects. The UI builders at the end all read the resulting show
    /// and patch.
    /// </summary>
    private void LoadData()
    {
        try
        {
            string? data = DataLocator.FindDataDir();
            keySettings = KeySettings.Load(data);
            if (!string.IsNullOrWhiteSpace(keySettings.FixtureLibraryUrl))
                FixtureLibraryWindow.UpdateUrl = keySettings.FixtureLibraryUrl;

            if (data != null)
            {
                // Venue files are sorted case-insensitively, so "the first venue" is the first one
                // in that order.
                var venues = Directory.EnumerateFiles(data, "*.venue.json")
                                      .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
                // LastVenue from the settings wins when it matches a listed file, compared
                // case-insensitively; otherwise the first venue is used, or null when there are
                // none.
                venuePath = venues.FirstOrDefault(v => string.Equals(v, keySettings.LastVenue, StringComparison.OrdinalIgnoreCase))
                            ?? venues.FirstOrDefault();
                // Uses the first recent show whose file still exists; otherwise FirstLaunchShow
                // decides.
                showPath = keySettings.RecentShows.FirstOrDefault(File.Exists) ?? FirstLaunchShow(data);

                if (showPath != null)
                    // A show corrupted by hand (edit error, truncated save…)
                    // must not prevent DorviVex from opening: we set the file
                    // aside (never modified), and open a new empty show instead.
                    try { show = JsonStore.Load<Show>(showPath); }
                    catch (Exception ex)
                    {
                        string kept = SetAsideUnreadable(showPath);
                        MessageBox.Show(Loc.T(
                            "Le show « {0} » est illisible ({1}).\n\nUne copie a été mise de côté : {2}\nUn nouveau show vide est ouvert à la place, sous un autre nom : le fichier d'origine n'est pas modifié.",
                            Path.GetFileName(showPath), ex.Message, Path.GetFileName(kept)),
                            "DorviVex", MessageBoxButton.OK, MessageBoxImage.Warning);
                        // The replacement show gets a unique file name, so a later save cannot
                        // overwrite the unreadable original.
                        show = new Show { Name = Loc.T("Nouveau spectacle"), SpeechLanguage = NewShowSpeechLanguage() };
                        show.Steps.Add(new ShowStep { Name = Loc.T("Scène 1") });
                        showPath = UniqueShowPath(data, Loc.T("Nouveau spectacle"));
                    }
                else
                {
                    show = new Show { Name = Loc.T("Nouveau spectacle"), SpeechLanguage = NewShowSpeechLanguage() };
                    show.Steps.Add(new ShowStep { Name = Loc.T("Scène 1") });
                    // With no show at all, the plain default name is used without a uniqueness
                    // check.
                    showPath = Path.Combine(data, "Nouveau spectacle.show.json");
                }

                // Venue: the one the show declares by name (a show opened on
                // another venue's patch would move its fixtures onto it),
                // otherwise the last venue used, otherwise the first one.
                string? byNameVenue = FindVenueForShow(data, show.Venue);
                if (byNameVenue != null) venuePath = byNameVenue;
                // With no venue file, an empty one-universe venue rooted at "." is used.
                try { patch = venuePath == null ? new PatchRuntime(new Venue { Name = "(vide)", Universes = 1 }, ".") : PatchRuntime.Load(venuePath); }
                catch (Exception ex)
                {
                    // Same principle as the corrupted show: one illegible
                    // venue file must not prevent DorviVex from opening.
                    string kept = SetAsideUnreadable(venuePath);
                    MessageBox.Show(Loc.T(
                        "La salle « {0} » est illisible ({1}).\n\nUne copie a été mise de côté : {2}\nDorviVex s'ouvre sans salle ; le fichier d'origine n'est pas modifié.",
                        Path.GetFileName(venuePath), ex.Message, Path.GetFileName(kept)),
                        "DorviVex", MessageBoxButton.OK, MessageBoxImage.Warning);
                    // Clearing venuePath means later venue-dependent actions (rename, group
                    // delete) return early.
                    venuePath = null;
                    patch = new PatchRuntime(new Venue { Name = "(vide)", Universes = 1 }, ".");
                }
                // A show with no declared venue adopts the loaded venue's name.
                if (string.IsNullOrEmpty(show.Venue)) show.Venue = patch.Venue.Name;

                effectsPath = Path.Combine(data, "effects.json");
                // A missing effects file keeps the current library. An unreadable one is only
                // logged, with no dialog.
                if (File.Exists(effectsPath))
                    try { effectLibrary = JsonStore.Load<EffectLibrary>(effectsPath); }
                    catch (Exception ex)
                    {
                        string kept = SetAsideUnreadable(effectsPath);
                        AppLog.Warn("effets", Loc.T("Bibliothèque d'effets illisible ({0}) : copie mise de côté ({1}).",
                            ex.Message, Path.GetFileName(kept)));
                    }
            }
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, Loc.T("Chargement des données")); }

        // Reached when no data directory was found, or when the outer catch fired before a patch
        // was built.
        if (patch == null)
        {
            MessageBox.Show(Loc.T("Aucun dossier data trouvé — éditeur sans patch."), "DorviVex");
            patch = new PatchRuntime(new Venue { Name = "(vide)", Universes = 1 }, ".");
        }

        ShowTitle.Text = Loc.T("{0} @ {1}", string.IsNullOrEmpty(show!.Name) ? Loc.T("Nouveau show") : show.Name, patch.Venue.Name);
        BuildAudioAndBus();
        // settingsPath stays unset without a data directory, so venue switches then skip saving
        // settings.
        if (DataLocator.FindDataDir() is { } dd) settingsPath = Path.Combine(dd, "dorvivex.settings.json");
        BuildLangMenu();
        LocUi.Localize(this);
        EnsureVideoPlayer(force: false);
        SendMediaDir();
        SetupMediaWatcher();
        BuildStepList();
        GroupsList.Items.Clear();
        foreach (var g in patch.Venue.Groups) GroupsList.Items.Add(g.Name);
        BuildMediaList();
        RefreshEffectsList();
        BuildSimFilters();
        BuildVenueMenu();
    }

    /// <summary>
    /// Disposes the previous sink and bus first, so this can be called again on a venue switch.
    /// </summary>
    private void BuildAudioAndBus()
    {
        audioSink?.Dispose();
        moduleBus?.Dispose();

        // Bus modules: if the patch does not declare the holofan module, we
        // declare it here with its default pipe.
        var decls = new List<DorviVex.Core.Files.ModuleDecl>(patch.Venue.Modules);
        // The holofan module is added only when no declared module has that name, compared
        // case-insensitively.
        if (decls.All(m => !m.Name.Equals("holofan", StringComparison.OrdinalIgnoreCase)))
            decls.Add(new DorviVex.Core.Files.ModuleDecl { Name = "holofan", Transport = "pipe", PipeName = "ppholofan", Framing = "raw" });
        // Mask controllers aimed at by the patch: each module named by a mask
        // and not yet declared gets the mask-control pipe.
        foreach (string name in patch.Venue.Masks.Select(m => m.Module).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase))
            if (!decls.Any(m => m.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                decls.Add(new DorviVex.Core.Files.ModuleDecl { Name = name, Transport = "pipe", PipeName = "maskctl", Framing = "raw" });
        moduleBus = new ModuleBus(decls);
        // ppip and callboard messages start their server on first use, so a server can come up
        // even when the venue did not trigger it below.
        moduleBus.RegisterHandler("ppip", p => { EnsurePpipServer(); ppipServer?.Dispatch(p); });
        moduleBus.RegisterHandler("callboard", p => { EnsureCallboardServer(); callboardServer?.Dispatch(p); });
        RegisterSpeechCue();
        BuildRobotHub();
        EnsureMaskCtl();
        BuildPlugHub();

        // PPIP: started when the venue declares screens of kind "ip".
        // A patch with no IP panel opens no local server.
        if (patch.Venue.Screens.Any(s => s.Kind.Equals("ip", StringComparison.OrdinalIgnoreCase)))
            EnsurePpipServer();
        // Callboard: started when the venue declares monitors.
        if (patch.Venue.Monitors.Count > 0)
            EnsureCallboardServer();
        // Layouts are passed only if a callboard server exists at this point.
        callboardServer?.SetLayouts(patch.Venue.MonitorLayouts, playbackJson: null);

        moduleBus.SetReceiver("video", OnVideoPipeMessage);

        // The sink sends through the new bus, which is why it is created after the bus and its
        // handlers.
        audioSink = new AudioSink(moduleBus, Dispatcher, MediaDirForShow);
        audioSink.SetVolume(keySettings!.VolumeLeft, keySettings.VolumeRight);
        audioSink.VolumeChanged += (vl, vr) =>
        {
            if (AVolL == null || AVolR == null) return;
            // volSyncing is true only while the sliders are written from the sink, so slider
            // handlers can tell these changes apart from user input. For example, vl = 0.5 sets
            // AVolL to 50 and the label to "G 50 %".
            volSyncing = true;
            AVolL.Value = vl * 100; AVolR.Value = vr * 100;
            volSyncing = false;
            ALLabel.Text = Loc.T("G {0:0} %", vl * 100);
            ARLabel.Text = Loc.T("D {0:0} %", vr * 100);
        };
    }

    /// <summary>Copies a corrupted file aside (the original is never
    /// modified) before DorviVex opens on a default state.</summary>
    private static string SetAsideUnreadable(string path)
    {
        // The copy name is the original path plus a local timestamp to the second. It is returned
        // even when the copy fails, because that error is ignored.
        string kept = path + ".illisible-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
        try { File.Copy(path, kept); } catch { }
        return kept;
    }

    /// <summary>An unused show name in the data directory (NAME 2, 3… when
    /// the plain name is taken).</summary>
    private static string UniqueShowPath(string dir, string name)
    {
        // Example: if "Nouveau spectacle.show.json" exists, "Nouveau spectacle 2.show.json" is
        // tried next, then 3, and so on until a free name is found.
        string p = Path.Combine(dir, name + ".show.json");
        int n = 2;
        while (File.Exists(p))
        {
            p = Path.Combine(dir, $"{name} {n}.show.json");
            n++;
        }
        return p;
    }

    /// <summary>True, after a message, if another venue file (other than the
    /// edited one) already declares that name: shows find their venue by
    /// name.</summary>
    private bool VenueNameTaken(string dataDir, string name, string? exceptPath)
    {
        // Names are compared trimmed and case-insensitively. Unreadable venue files are skipped,
        // and the excluded path is compared by full path.
        string wanted = name.Trim();
        foreach (var pth in Directory.EnumerateFiles(dataDir, "*.venue.json"))
        {
            if (exceptPath != null && string.Equals(Path.GetFullPath(pth), Path.GetFullPath(exceptPath), StringComparison.OrdinalIgnoreCase))
                continue;
            try
            {
                if (!string.Equals(JsonStore.Load<Venue>(pth).Name?.Trim(), wanted, StringComparison.OrdinalIgnoreCase))
                    continue;
            }
            catch { continue; }
            // Only the first conflicting file is reported.
            MessageBox.Show(this, Loc.T(
                "Une salle s'appelle déjà « {0} » ({1}). Choisissez un autre nom : les shows retrouvent leur salle par son nom.",
                wanted, Path.GetFileName(pth)),
                "DorviVex", MessageBoxButton.OK, MessageBoxImage.Information);
            return true;
        }
        return false;
    }

    internal static string? FindVenuePathByName(string dataDir, string name)
    {
        // Returns the first venue file, in enumeration order, whose name matches
        // case-insensitively. The name is not trimmed here.
        if (string.IsNullOrWhiteSpace(name)) return null;
        foreach (var pth in Directory.EnumerateFiles(dataDir, "*.venue.json"))
            try
            {
                if (string.Equals(JsonStore.Load<Venue>(pth).Name, name, StringComparison.OrdinalIgnoreCase))
                    return pth;
            }
            catch { /* illegible venue file: skipped */ }
        return null;
    }

    /// <summary>The venue whose name a show designates: the venue file
    /// declaring that name, else DATA/NAME.venue.json when that file exists.
    /// No match → null (the last venue used stays).</summary>
    internal static string? FindVenueForShow(string dataDir, string name)
    {
        // For example, the name "Club" with no file declaring it still resolves to
        // DATA/Club.venue.json when that file exists.
        string? byName = FindVenuePathByName(dataDir, name);
        if (byName != null) return byName;
        if (string.IsNullOrWhiteSpace(name)) return null;
        string naming = Path.Combine(dataDir, name.Trim() + ".venue.json");
        return File.Exists(naming) ? naming : null;
    }

    private void SwitchVenue(string path)
    {
        // Selecting the active venue path again does nothing.
        if (string.Equals(path, venuePath, StringComparison.OrdinalIgnoreCase)) return;
        PatchRuntime next;
        // The patch is loaded before any state changes, so a load failure leaves the current venue
        // fully in place.
        try { next = PatchRuntime.Load(path); }
        catch (Exception ex) { MessageBox.Show(ex.Message, Loc.T("Changement de salle")); return; }
        patch = next;
        venuePath = path;
        keySettings!.LastVenue = path;
        // A failure to save the settings is ignored; the switch continues.
        if (settingsPath != null) try { JsonStore.Save(settingsPath, keySettings, false); } catch { }

        // Outputs and buses follow the patch: modules and servers are
        // declared by the venue.
        engine?.Dispose();
        engine = null;
        BuildAudioAndBus();
        try { StartEngine(); }
        catch (Exception ex) { MessageBox.Show(ex.Message, Loc.T("Sortie DMX")); }

        // With no show name, the title falls back to the show's file name.
        ShowTitle.Text = Loc.T("{0} @ {1}", string.IsNullOrEmpty(show!.Name) ? Path.GetFileName(showPath!) : show.Name, patch.Venue.Name);
        ReloadPatchUi();
        Recompile();
        BuildSimFilters();
        RefreshSim();
        BuildVenueMenu();
        // show.Venue is not changed here. The show is only marked dirty when it names a different
        // venue, so saving it then records a mismatch to resolve.
        if (!string.Equals(show!.Venue, patch.Venue.Name, StringComparison.OrdinalIgnoreCase))
            MarkDirty();
        UpdateWindowTitle();
        AppLog.Info("salle", Loc.T("Salle active : {0} ({1})", patch.Venue.Name, Path.GetFileName(path)));
        // Undo history is cleared last, after every rebuild.
        ResetHistory();
    }

    // ── Venue menu ──────────────────────────────────────────────────────
    private void BuildVenueMenu()
    {
        // Does nothing until the menu exists. Each venue file gets a checkable item, checked when
        // its path equals venuePath (compared case-insensitively). Unreadable files show their
        // file name.
        if (VenueMenu == null) return;
        VenueMenu.Items.Clear();
        string? data = DataLocator.FindDataDir();
        if (data != null)
            foreach (var f in Directory.EnumerateFiles(data, "*.venue.json").OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                string path = f;
                string name;
                try { name = JsonStore.Load<Venue>(f).Name; } catch { name = Path.GetFileName(f); }
                var item = new MenuItem
                {
                    Header = name,
                    IsCheckable = true,
                    IsChecked = string.Equals(f, venuePath, StringComparison.OrdinalIgnoreCase),
                    ToolTip = Path.GetFileName(f),
                };
                item.Click += (_, _) => SwitchVenue(path);
                VenueMenu.Items.Add(item);
            }
        VenueMenu.Items.Add(new Separator());
        var create = new MenuItem { Header = Loc.T("Nouvelle salle…") };
        create.Click += OnNewVenue;
        VenueMenu.Items.Add(create);
    }

    // New venue: a venue file from scratch, named after its display name,
    // with one universe and the fixture library.
    private void OnNewVenue(object sender, RoutedEventArgs e)
    {
        string? data = DataLocator.FindDataDir();
        if (data == null) return;
        string? name = PromptText(Loc.T("Nouvelle salle"), Loc.T("Nom de la salle :"), "");
        if (string.IsNullOrWhiteSpace(name) || VenueNameTaken(data, name, null)) return;
        // The file name is built from the display name: lower-cased, every non-letter or non-digit
        // becomes '-', runs of dashes collapse, and outer dashes are trimmed. For example, "Le
        // Grand Hall!" gives "le-grand-hall". A name with no letters or digits gives "salle".
        string fileBase = System.Text.RegularExpressions.Regex.Replace(
            new string(name.ToLowerInvariant().Select(ch => char.IsLetterOrDigit(ch) ? ch : '-').ToArray()), "-{2,}", "-").Trim('-');
        if (fileBase.Length == 0) fileBase = "salle";
        string path = Path.Combine(data, fileBase + ".venue.json");
        // An existing file with that base is never overwritten, even if its venue has a different
        // display name.
        if (File.Exists(path))
        {
            MessageBox.Show(Loc.T("Le fichier {0} existe déjà.", Path.GetFileName(path)), Loc.T("Nouvelle salle"));
            return;
        }
        var v = new Venue
        {
            Name = name.Trim(),
            Universes = 1,
            RoomSize = new[] { 12.0, 18, 6 },
            FixtureLibraries = new List<string> { "fixtures" },
        };
        // The new venue is saved with a backup and then opened through SwitchVenue, which rebuilds
        // the bus, engine and UI.
        try { JsonStore.Save(path, v, backup: true); }
        catch (Exception ex) { MessageBox.Show(ex.Message, Loc.T("Nouvelle salle")); return; }
        AppLog.Info("salle", Loc.T("Salle créée : {0} ({1})", v.Name, Path.GetFileName(path)));
        SwitchVenue(path);
    }

    private void OnRenameVenue(object sender, RoutedEventArgs e)
    {
        if (patch == null || venuePath == null) return;
        string old = patch.Venue.Name;
        string? name = PromptText(Loc.T("Renommer la salle"),
                                  Loc.T("Nouveau nom (actuel : {0}) :", old), "");
        // The comparison with the old name is trimmed and case-sensitive, so a change of case
        // alone counts as a rename.
        if (string.IsNullOrWhiteSpace(name) || name.Trim().Equals(old, StringComparison.Ordinal)) return;
        string? data = DataLocator.FindDataDir();
        // The current venue file is excluded from the duplicate check.
        if (data != null && VenueNameTaken(data, name, venuePath)) return;
        // The name is changed on a clone, so patch.Venue is only replaced through ApplyVenue.
        var v = JsonStore.Clone(patch.Venue);
        v.Name = name.Trim();
        ApplyVenue(v);

        // Shows designate their venue by name: the saved shows that used the
        // old name follow on disk, and so does the open show.
        int synced = 0;
        // Saved shows that name the old venue (case-insensitively) are rewritten with a backup.
        // Unreadable or unsavable shows are skipped silently and are not counted.
        if (data != null)
            foreach (var pth in Directory.EnumerateFiles(data, "*.show.json"))
                try
                {
                    var s = JsonStore.Load<Show>(pth);
                    if (string.Equals(s.Venue, old, StringComparison.OrdinalIgnoreCase))
                    {
                        s.Venue = v.Name;
                        JsonStore.Save(pth, s, backup: true);
                        synced++;
                    }
                }
                catch { }
        // The open show is updated in memory only; it is not saved here.
        show!.Venue = v.Name;
        BuildVenueMenu();
        AppLog.Info("salle", Loc.T("Salle renommée : « {0} » → « {1} » ({2} show(s) mis à jour)",
            old, v.Name, synced));
    }
}
