/*
 * Builds a left sidebar of four stacked lists (venue groups, files in the show's media folder,
 * saved effects and fixed "other" events), and registers each list as a drag source for the
 * timeline. The panel holds no show data of its own: every action reads the current ShowSession
 * through the session delegate at call time, so a replaced or closed show is picked up on the next
 * Refresh. Refresh re-reads all lists, keeps a selection that still exists, and moves the
 * EffectModeChanged subscription to the current session. Actions that change something call into
 * the session first, then tell the host through TimelineChanged or VenueChanged.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using DorviVex.Core;
using DorviVex.Core.Render;
using System.Diagnostics;
namespace DorviVex.Mac;

/// <summary>
/// Single left sidebar, one vertical thread, no collapsible panels: each category is a clearly
/// labelled SECTION where what you select is what you can drag onto the timeline.
/// Order: Groupes, Médias, Effets, Autres.
/// </summary>
public sealed class LibraryPanel : StackPanel
{
    /// <summary>
    /// Called on every action instead of being cached; a null result makes each handler return
    /// without doing anything.
    /// </summary>
    readonly Func<ShowSession?> session;
    /// <summary>
    /// Negative means no scene; adding to the timeline and editing an effect refuse to run then,
    /// while effect creation and deletion pass the value on unchecked.
    /// </summary>
    readonly Func<int> step;
    readonly Func<string[]> targets;
    readonly Action<string> report;
    readonly Func<Window?> owner;
    /// <summary>
    /// All four lists hold plain name strings, so selection is saved and restored by comparing
    /// string values.
    /// </summary>
    readonly ListBox groups = new() { MaxHeight = 150 };
    readonly ListBox media = new() { Height = 200 };
    readonly ListBox effects = new() { Height = 140 };
    readonly ListBox others = new();
    /// <summary>
    /// Visible only while the session reports an effect being edited; OnEffectMode is the only
    /// place that switches it.
    /// </summary>
    readonly Border banner = new()
    {
        Padding = new Thickness(8, 6),
        CornerRadius = new CornerRadius(4),
        IsVisible = false,
        Background = new SolidColorBrush(Color.FromRgb(74, 46, 8))
    };
    readonly TextBlock bannerText = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Foreground = new SolidColorBrush(Color.FromRgb(250, 199, 117))
    };

    /// <summary>
    /// Host hooks set after construction; each is invoked with a null check, so leaving one unset
    /// simply skips that notification.
    /// </summary>
    public Action? TimelineChanged;
    public Action? BeforeEffectEdit;
    /// <summary>
    /// When set, this replaces the session's AddMedia call as the route a media path takes onto the
    /// timeline.
    /// </summary>
    public Func<string, Task>? AddToTimeline;
    /// <summary>
    /// Supplies the fixture ids for a new group; when unset, CreateGroup treats it as an empty
    /// selection and only shows a hint.
    /// </summary>
    public Func<IReadOnlyCollection<string>>? PlanSelection;
    public Action? VenueChanged;

    /// <summary>
    /// The session that currently has OnEffectMode attached, compared by reference in Refresh so
    /// the handler is removed from an old session and never attached twice.
    /// </summary>
    ShowSession? hooked;

    static TextBlock Caption(string t) => new()
    {
        Text = t, FontWeight = Avalonia.Media.FontWeight.SemiBold,
        Margin = new Thickness(0, 6, 0, 0)
    };

    // A coloured header (swatch + title + tooltip) — same colours as the timeline blocks
    static StackPanel Section(string title, string hex, string tip)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        var swatch = new Border
        {
            Width = 10, Height = 10, CornerRadius = new CornerRadius(2),
            Background = new SolidColorBrush(Color.Parse(hex)),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 6, 6, 0)
        };
        // The tooltip sits on the colour swatch only, not on the title text.
        ToolTip.SetTip(swatch, tip);
        panel.Children.Add(swatch);
        panel.Children.Add(Caption(title));
        return panel;
    }

    /// <param name="session">Provides the currently loaded show (null when nothing is loaded).</param>
    /// <param name="step">Provides the step currently being edited (-1 when none), for timeline additions.</param>
    /// <param name="targets">Provides the selected entities, for effect creation.</param>
    /// <param name="report">Surfaces a transient error message to the user.</param>
    /// <param name="owner">Returns the top window, for modal dialogs.</param>
    public LibraryPanel(
        Func<ShowSession?> session,
        Func<int> step,
        Func<string[]> targets,
        Action<string> report,
        Func<Window?> owner)
    {
        this.session = session;
        this.step = step;
        this.targets = targets;
        this.report = report;
        this.owner = owner;
        Spacing = 6;
        Margin = new Thickness(12);

        // Each section is built the same way: header, list, then buttons or menu entries that act
        // on that list's selected item.
        Children.Add(Section(Loc.T("Groupes"), "#6A5ACD", Loc.T("Couleur des blocs lumière sur la timeline")));
        Children.Add(groups);
        var addGroup = new Button { Content = Loc.T("+ groupe (sélection)"), Margin = new Thickness(0, 0, 4, 4) };
        ToolTip.SetTip(addGroup, Loc.T("Crée un groupe avec les fixtures sélectionnées"));
        addGroup.Click += async (_, _) => await CreateGroup();
        Children.Add(addGroup);
        var deleteGroup = new MenuItem { Header = Loc.T("Supprimer le groupe") };
        deleteGroup.Click += async (_, _) => await DeleteSelectedGroup();
        groups.ContextMenu = new ContextMenu { Items = { deleteGroup } };
        // Each list registers under its own drag format name; only the "others" list passes a
        // value as the third argument.
        TimelineDrag.HookSource(groups, "dsGroup", null);

        var mediaHeader = new DockPanel();
        var refresh = new Button { Content = "↻", Padding = new Thickness(8, 2) };
        ToolTip.SetTip(refresh, Loc.T("Rafraîchir la liste des médias"));
        // Only re-reads the folder and lists; files added outside the app appear after this.
        refresh.Click += (_, _) => Refresh();
        DockPanel.SetDock(refresh, Dock.Right);
        mediaHeader.Children.Add(refresh);
        mediaHeader.Children.Add(Section(Loc.T("Médias"), "#2F7BC7", Loc.T("Couleur des blocs média sur la timeline")));
        Children.Add(mediaHeader);
        Children.Add(media);

        var mediaButtons = new WrapPanel();
        var add = new Button { Content = Loc.T("Ajouter à la timeline"), Margin = new Thickness(0, 0, 4, 4) };
        add.Click += async (_, _) => await AddSelectedToTimeline();
        var import = new Button { Content = Loc.T("Importer des médias…"), Margin = new Thickness(0, 0, 4, 4) };
        ToolTip.SetTip(import, Loc.T("Copie un ou plusieurs fichiers dans le dossier médias du show"));
        import.Click += async (_, _) => await ImportMedia();
        mediaButtons.Children.Add(add);
        mediaButtons.Children.Add(import);
        var play = new Button { Content = "▶", Margin = new Thickness(0, 0, 4, 4) };
        ToolTip.SetTip(play, Loc.T("Écouter"));
        play.Click += (_, _) => TestPlay();
        var stop = new Button { Content = "■", Margin = new Thickness(0, 0, 4, 4) };
        stop.Click += (_, _) => TestStop();
        var open = new Button { Content = Loc.T("Ouvrir"), Margin = new Thickness(0, 0, 4, 4) };
        open.Click += (_, _) => OpenSelected();
        var delete = new Button { Content = Loc.T("Supprimer"), Margin = new Thickness(0, 0, 4, 4) };
        delete.Click += async (_, _) => await DeleteSelected();
        mediaButtons.Children.Add(play);
        mediaButtons.Children.Add(stop);
        mediaButtons.Children.Add(open);
        mediaButtons.Children.Add(delete);
        Children.Add(mediaButtons);
        // Double-tap runs the same path as the Add button, so with nothing selected it opens a
        // file picker instead.
        media.DoubleTapped += async (_, _) => await AddSelectedToTimeline();
        TimelineDrag.HookSource(media, "dsMedia", null);

        Children.Add(Section(Loc.T("Effets"), "#1D9E75", Loc.T("Couleur des blocs effet sur la timeline")));
        // Starts empty; OnEffectMode fills it with the name of the effect being edited.
        bannerText.Text = "";
        var endEdit = new Button { Content = Loc.T("Terminer l'édition"), Margin = new Thickness(0, 6, 0, 0) };
        // Does not hide the banner itself; the banner changes only when OnEffectMode next runs.
        endEdit.Click += (_, _) => session()?.EndEffectEdit(step());
        var bannerContent = new StackPanel();
        bannerContent.Children.Add(bannerText);
        bannerContent.Children.Add(endEdit);
        banner.Child = bannerContent;
        Children.Add(banner);
        Children.Add(effects);
        ToolTip.SetTip(effects, Loc.T("Enregistre la sélection et ses réglages comme effet nommé (double-clic = modifier un effet)"));

        var effectButtons = new WrapPanel();
        var addEffect = new Button { Content = Loc.T("+ effet (sélection)"), Margin = new Thickness(0, 0, 4, 4) };
        ToolTip.SetTip(addEffect, Loc.T("Enregistre la sélection et ses réglages comme effet nommé (double-clic = modifier un effet)"));
        addEffect.Click += async (_, _) => await CreateEffect();
        var editEffect = new Button { Content = Loc.T("Modifier l'effet"), Margin = new Thickness(0, 0, 4, 4) };
        editEffect.Click += (_, _) => EditSelectedEffect();
        var deleteEffect = new Button { Content = Loc.T("Supprimer l'effet"), Margin = new Thickness(0, 0, 4, 4) };
        deleteEffect.Click += async (_, _) => await DeleteSelectedEffect();
        effectButtons.Children.Add(addEffect);
        effectButtons.Children.Add(editEffect);
        effectButtons.Children.Add(deleteEffect);
        Children.Add(effectButtons);
        // Double-click, context menu and button all go through EditSelectedEffect, so the scene
        // check applies to each.
        effects.DoubleTapped += (_, _) => EditSelectedEffect();
        var editItem = new MenuItem { Header = Loc.T("Modifier l'effet") };
        editItem.Click += (_, _) => EditSelectedEffect();
        var deleteItem = new MenuItem { Header = Loc.T("Supprimer l'effet") };
        deleteItem.Click += async (_, _) => await DeleteSelectedEffect();
        effects.ContextMenu = new ContextMenu { Items = { editItem, deleteItem } };
        TimelineDrag.HookSource(effects, "dsEffect", null);

        Children.Add(Section(Loc.T("Autres"), "#C2408F", Loc.T("Couleur des événements « Autres » sur la timeline")));
        // Items are translated labels sorted in the current culture, so their order can differ
        // from the order of OtherKeys.
        others.ItemsSource = TimelineDrag.OtherKeys.Select(k => Loc.T(k))
            .OrderBy(o => o, StringComparer.CurrentCultureIgnoreCase).ToList();
        ToolTip.SetTip(others, Loc.T("Glissez sur une piste : événements instantanés"));
        Children.Add(others);
        TimelineDrag.HookSource(others, "dsOther", TimelineDrag.OtherKey);
    }

    /// <summary>
    /// Reloads every list from the current session; safe to call repeatedly and with no session
    /// loaded, in which case all lists become empty.
    /// </summary>
    public void Refresh()
    {
        var s = session();
        // Switching shows moves the effect-mode subscription: detach from the previous session,
        // then attach to the new one.
        if (!ReferenceEquals(s, hooked))
        {
            if (hooked is not null) hooked.EffectModeChanged -= OnEffectMode;
            hooked = s;
            if (s is not null) s.EffectModeChanged += OnEffectMode;
        }
        // Captured before ItemsSource is replaced and restored only if the file still exists;
        // after "a.wav" is deleted the list ends up with no selection.
        var selectedMedia = media.SelectedItem as string;
        // Hidden names starting with '.' and ".seq" files (any case) are dropped, the rest sorted
        // ignoring case: ".hidden", "show.SEQ", "intro.mp4", "Bass.wav" give ["Bass.wav",
        // "intro.mp4"]. A missing folder gives an empty list.
        var files = s is not null && Directory.Exists(s.MediaDir)
            ? Directory.EnumerateFiles(s.MediaDir).Select(Path.GetFileName)
                .Where(f => f is not null && !f.StartsWith('.') && !f.EndsWith(".seq", StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList()!
            : [];
        media.ItemsSource = files;
        if (selectedMedia is not null && files.Contains(selectedMedia)) media.SelectedItem = selectedMedia;
        effects.ItemsSource = s?.Effects.Effects.Select(e => e.Name).ToList() ?? [];
        RefreshGroups();
        // Called directly so the banner matches the new session even when no event has fired.
        OnEffectMode();
    }

    /// <summary>
    /// Same keep-selection pattern as the media list; restoring uses exact-case string matching.
    /// </summary>
    void RefreshGroups()
    {
        var current = groups.SelectedItem as string;
        var names = session()?.Patch.Venue.Groups.Select(g => g.Name).ToList() ?? [];
        groups.ItemsSource = names;
        if (current is not null && names.Contains(current)) groups.SelectedItem = current;
    }

    async Task CreateGroup()
    {
        // Needs both a show and a window, because every outcome is shown as a modal dialog.
        if (session() is not { } s || owner() is not { } w) return;
        var ids = PlanSelection?.Invoke() ?? [];
        if (ids.Count == 0)
        {
            await MacDialogs.Info(w, Loc.T("Sélectionnez d'abord les fixtures du futur groupe."), "DorviVex");
            return;
        }
        var name = await MacDialogs.Prompt(w, Loc.T("Nouveau groupe"),
            Loc.T("Nom du groupe ({0} fixtures) :", ids.Count), "");
        if (string.IsNullOrWhiteSpace(name)) return;
        // The typed name is trimmed and compared ignoring case against both group names and
        // fixture ids, so "front " is refused if a fixture "FRONT" exists.
        if (s.Patch.Venue.Groups.Any(g => g.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase))
            || s.Patch.Venue.Fixtures.Any(f => f.Id.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            await MacDialogs.Info(w, Loc.T("Ce nom existe déjà."), "DorviVex");
            return;
        }
        // A non-null result is an error message from the session, shown as is; null means the
        // group was created.
        var error = s.CreateGroup(name, ids);
        if (error is not null)
        {
            await MacDialogs.Info(w, error, "DorviVex");
            return;
        }
        RefreshGroups();
        // Selects by the trimmed name, the same form the duplicate check compares.
        groups.SelectedItem = name.Trim();
        // Raised only after a successful creation, never on cancel or error.
        VenueChanged?.Invoke();
    }

    async Task DeleteSelectedGroup()
    {
        if (session() is not { } s || groups.SelectedItem is not string name || owner() is not { } w) return;
        // The confirmation text is joined from three translated pieces.
        if (!await MacDialogs.Confirm(w,
            Loc.T("Supprimer le groupe « {0} » du patch de salle ?\n", name) +
            Loc.T("(Les fixtures restent, seules les entrées de show qui ") +
            Loc.T("visent ce groupe ne cibleront plus rien.)"))) return;
        // Same convention as CreateGroup: a returned string is an error to show, and nothing is
        // refreshed in that case.
        var error = s.DeleteGroup(name);
        if (error is not null)
        {
            await MacDialogs.Info(w, error, "DorviVex");
            return;
        }
        RefreshGroups();
        VenueChanged?.Invoke();
    }

    /// <summary>
    /// Runs from the session's EffectModeChanged event and at the end of Refresh; the banner
    /// follows EditingEffect, and the effect names are reloaded each time.
    /// </summary>
    void OnEffectMode()
    {
        var edited = session()?.EditingEffect;
        banner.IsVisible = edited is not null;
        if (edited is not null)
            bannerText.Text = Loc.T("MODE EFFET — « {0} » : les réglages modifient l'effet, pas la séquence", edited.Name);
        effects.ItemsSource = session()?.Effects.Effects.Select(e => e.Name).ToList() ?? [];
    }

    /// <summary>
    /// Null when no show is loaded or no file is selected; otherwise the file name joined to the
    /// show's media folder.
    /// </summary>
    string? SelectedMediaPath()
        => session() is { } s && media.SelectedItem is string f ? Path.Combine(s.MediaDir, f) : null;

    /// <summary>
    /// Checks run in order: a loaded show, then a chosen scene, then a source, which is the
    /// selected media file or, if none is selected, a single file picked from disk.
    /// </summary>
    async Task AddSelectedToTimeline()
    {
        var s = session();
        if (s is null) return;
        if (step() < 0) { report(Loc.T("Choisissez une scène")); return; }
        var path = SelectedMediaPath();
        if (path is null)
        {
            // No media selected: pick a machine-local file
            if (owner() is not { } w) return;
            var picked = await w.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                AllowMultiple = false,
                FileTypeFilter =
                [
                    new FilePickerFileType(Loc.T("Médias")) { Patterns = ["*.mp4", "*.avi", "*.mov", "*.mkv", "*.mp3", "*.wav", "*.flac", "*.m4a", "*.aiff"] },
                    new FilePickerFileType(Loc.T("Streaming DMX")) { Patterns = ["*.DmxStreaming", "*.bin", "*.dmx"] },
                    FilePickerFileTypes.All
                ]
            });
            // Returns quietly when the picker is cancelled or the chosen file has no local path.
            if (picked.Count == 0 || picked[0].TryGetLocalPath() is not { } p) return;
            path = p;
        }
        // An exception from either route is reported with the "Copie du média" prefix instead of
        // propagating.
        try
        {
            if (AddToTimeline is not null)
                await AddToTimeline(path);
            else
                await s.AddMedia(step(), path);
        }
        catch (Exception ex)
        { report(Loc.T("Copie du média") + " : " + ex.Message); }
        // Runs after failures too, so the lists and timeline always re-read the session's state.
        Refresh();
        TimelineChanged?.Invoke();
    }

    /// <summary>
    /// Copies any number of picked files into the show's media folder under their own file names.
    /// </summary>
    async Task ImportMedia()
    {
        if (session() is not { } s || owner() is not { } w) return;
        var picked = await w.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Loc.T("Importer des médias dans le show"),
            AllowMultiple = true,
            FileTypeFilter =
            [
                new FilePickerFileType(Loc.T("Médias")) { Patterns = ["*.mp4", "*.avi", "*.mov", "*.mkv", "*.mp3", "*.wav", "*.flac", "*.m4a", "*.aiff"] },
                new FilePickerFileType(Loc.T("Streaming DMX")) { Patterns = ["*.DmxStreaming", "*.bin", "*.dmx"] },
                FilePickerFileTypes.All
            ]
        });
        // Counts files that end up in the folder, including ones already there that were not
        // copied.
        var copied = 0;
        // Creates the folder when it is missing; this runs even if the picker was cancelled.
        Directory.CreateDirectory(s.MediaDir);
        foreach (var file in picked)
        {
            if (file.TryGetLocalPath() is not { } src) continue;
            try
            {
                // Only the file name is kept, so a file with the same name from another folder
                // overwrites the existing one.
                var dest = Path.Combine(s.MediaDir, Path.GetFileName(src));
                // Already in place (frequent when re-importing from the same folder) → never
                // self-copy
                if (!string.Equals(Path.GetFullPath(src), Path.GetFullPath(dest), StringComparison.OrdinalIgnoreCase))
                    File.Copy(src, dest, true);
                copied++;
            }
            catch (Exception ex)
            { await MacDialogs.Info(w, ex.Message, Loc.T("Copie du média"), MacIcon.Error); }
        }
        Refresh();
        // Only the last folder name of MediaDir is shown; the replace turns every backslash in the
        // final text into a slash, e.g. "2 média(s) importé(s) dans medias/<folder>".
        if (copied > 0)
            report(Loc.T("{0} média(s) importé(s) dans medias\\{1}",
                copied, Path.GetFileName(s.MediaDir)).Replace('\\', '/'));
    }

    /// <summary>
    /// Audio files go to the "audio" channel with extra pipe-separated fields, DMX files get no
    /// preview, and every other file goes to the "video" channel.
    /// </summary>
    void TestPlay()
    {
        if (session() is not { } s || media.SelectedItem is not string f) return;
        if (ShowCompiler.IsAudioFile(f))
            s.Audio.Send("audio", $"play:{f}|Test|0|0|0|0");
        else if (!ShowCompiler.IsDmxFile(f))
            s.Audio.Send("video", $"play:{f}");
    }

    /// <summary>
    /// Always stops all audio tracks; a selected non-audio file, DMX included, also gets a video
    /// stop.
    /// </summary>
    void TestStop()
    {
        if (session() is not { } s) return;
        s.Audio.Send("audio", "stoptrack:*");
        if (media.SelectedItem is string f && !ShowCompiler.IsAudioFile(f))
            s.Audio.Send("video", $"stop:{f}");
    }

    void OpenSelected()
    {
        // Does nothing without a show, a selection or an existing file.
        if (SelectedMediaPath() is not { } path || !File.Exists(path)) return;
        // When DeviceOpen.Try returns true, nothing else is opened; otherwise the operating
        // system's default handler opens the path.
        if (DeviceOpen.Try(path)) return;
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception e) { report(e.Message); }
    }

    /// <summary>
    /// Deletes the selected file from the media folder after confirmation.
    /// </summary>
    async Task DeleteSelected()
    {
        if (session() is not { } s || media.SelectedItem is not string name || owner() is not { } w) return;
        // Scans every scene, track and item for a "media" item whose Ref matches the name,
        // ignoring case; the result only adds a warning to the prompt and never blocks deletion.
        var used = s.Show.Steps.SelectMany(st => st.Tracks).SelectMany(t => t.Items)
            .Any(i => i.Type == "media" && string.Equals(i.Ref, name, StringComparison.OrdinalIgnoreCase));
        if (!await MacDialogs.Confirm(w,
            Loc.T("Supprimer « {0} » du dossier médias du show ?{1}", name,
                  used ? Loc.T("\nATTENTION : ce média est utilisé sur la timeline — les blocs passeront en erreur.") : "")))
            return;
        try
        {
            // Refresh and TimelineChanged run only if the delete succeeds; any exception goes to
            // an error dialog instead.
            File.Delete(Path.Combine(s.MediaDir, name));
            Refresh();
            TimelineChanged?.Invoke();
        }
        catch (Exception e)
        { await MacDialogs.Info(w, e.Message, Loc.T("Suppression du média"), MacIcon.Error); }
    }

    /// <summary>
    /// The session records the effect from the current scene and the targets delegate's selection,
    /// with the scene passed even when it is -1.
    /// </summary>
    async Task CreateEffect()
    {
        if (session() is not { } s || owner() is not { } w) return;
        var name = await MacDialogs.Prompt(w, Loc.T("Nouvel effet"), Loc.T("Nom de l'effet :"), "");
        if (string.IsNullOrWhiteSpace(name)) return;
        var err = s.CreateEffect(name, step(), targets());
        // A non-null result is an error message; on success the list is reloaded and the new
        // effect selected by its trimmed name.
        if (err is not null) { await MacDialogs.Info(w, err, null); return; }
        Refresh();
        effects.SelectedItem = name.Trim();
    }

    /// <summary>
    /// Requires a selected effect and a chosen scene; the banner appears later through
    /// EffectModeChanged, not here.
    /// </summary>
    void EditSelectedEffect()
    {
        if (session() is not { } s || effects.SelectedItem is not string name) return;
        if (step() < 0) { report(Loc.T("Choisissez une scène")); return; }
        // The host hook runs before the session enters effect editing.
        BeforeEffectEdit?.Invoke();
        s.EditEffect(name, step());
    }

    /// <summary>
    /// No error is returned by the session here, so the list is simply reloaded after the confirmed
    /// delete.
    /// </summary>
    async Task DeleteSelectedEffect()
    {
        if (session() is not { } s || effects.SelectedItem is not string name || owner() is not { } w) return;
        if (!await MacDialogs.Confirm(w, Loc.T("Supprimer l'effet « {0} » ?", name))) return;
        s.DeleteEffect(name, step());
        Refresh();
    }
}
