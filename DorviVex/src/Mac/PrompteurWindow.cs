/*
 * Builds a prompter control window in code and keeps it in step with the current show session,
 * which it reads again through a callback on every use. Fields on the window edit the show's
 * PrompterScript through Edit, which calls Changed to tell the session, restart voice following
 * and rebuild the screen preview from Prompter.Pages. The position, the blank state and the phone
 * count come from the session's Callboard server: a one-second timer resubscribes to it and
 * refreshes the status, and server events are posted back to the UI thread. A loading flag stops
 * control events raised while LoadFields fills the controls from writing back into the script.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using DorviVex.App;
using DorviVex.Core;
using DorviVex.Core.Files;
using Run = Avalonia.Controls.Documents.Run;

namespace DorviVex.Mac;

/// <summary>Éditeur et télécommande du prompteur : texte importé, personnages du répétiteur mis aux couleurs
/// des acteurs, réglages, lien pour les téléphones, aperçu des écrans, noir, suivi du show.</summary>
public sealed class PrompteurWindow : Window
{
    /// <summary>
    /// Read on each use, so a session that changes or becomes null is always seen; nothing here
    /// holds the session itself.
    /// </summary>
    private readonly Func<ShowSession?> getSession;
    private readonly PrompterVoiceHost voice;
    private readonly ConduiteSettings settings;
    private readonly TextBlock summary = new() { TextWrapping = Avalonia.Media.TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
    private readonly ComboBox zoneBox = new() { MinWidth = 180 };
    private readonly TextBox maxBox = new() { Width = 60 };
    private readonly CheckBox namesBox = new(), followBox = new(), voiceBox = new(), nextBox = new();
    private readonly TextBlock voiceStatus = new() { FontSize = 11, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        Margin = new Thickness(20, 2, 0, 0) };
    private readonly TextBox urlBox = new() { IsReadOnly = true };
    private readonly TextBlock status = new() { FontSize = 11, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
    private readonly TextBlock posText = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
    private readonly ListBox list = new();
    private readonly Button blankBtn = new();
    private readonly ComboBox micBox = new() { MinWidth = 260 };
    private readonly ComboBox langBox = new() { MinWidth = 260 };
    private Control? micRow, langRow;
    /// <summary>
    /// Screens of the current script, one per preview row, so a list index is also a screen index
    /// for PrompterGoto.
    /// </summary>
    private List<PrompterPage> pages = [];
    /// <summary>
    /// Preview row now highlighted, or -1; kept so RefreshPosition can clear the old highlight
    /// before setting a new one.
    /// </summary>
    private int shownIndex = -1;
    /// <summary>
    /// True while controls are filled from the script, so their change events do not write the
    /// values back.
    /// </summary>
    private bool loading;
    /// <summary>
    /// Set once the microphone list has been filled, so the selection made during filling is not
    /// saved as a user choice.
    /// </summary>
    private bool micFilled;
    /// <summary>
    /// Server whose PrompterChanged event this window is subscribed to, so it can unsubscribe when
    /// the session's server changes.
    /// </summary>
    private CallboardServer? listened;

    private static readonly IBrush Fg = B(232, 232, 238), Muted = B(154, 154, 165), PanelBg = B(30, 30, 34),
        Border1 = B(58, 58, 68), CurBg = B(42, 51, 77), Warn = B(255, 159, 69);

    private static IBrush B(byte r, byte g, byte b) => new SolidColorBrush(Color.FromRgb(r, g, b));

    private Show? CurShow => getSession()?.Show;

    /// <summary>
    /// Lays out settings at the top, remote buttons at the bottom and the preview in the remaining
    /// space, wires the events, fills the fields, then starts the refresh timer.
    /// </summary>
    public PrompteurWindow(Func<ShowSession?> getSession, PrompterVoiceHost voice, ConduiteSettings settings)
    {
        this.getSession = getSession;
        this.voice = voice;
        this.settings = settings;
        Title = Loc.T("DorviVex {0} — Prompteur", AppInfo.Version);
        Width = 640; Height = 720;
        Background = B(20, 20, 24);
        foreach (var t in new[] { maxBox, urlBox })
        {
            t.Background = PanelBg; t.Foreground = Fg; t.BorderBrush = Border1;
            t.VerticalContentAlignment = VerticalAlignment.Center;
        }
        var root = new DockPanel { Margin = new Thickness(12) };
        // ----- motif + réglages -----
        var top = new StackPanel();
        var motif = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        var importBtn = new Button { Content = Loc.T("Importer un texte…"), Padding = new Thickness(10, 3), Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        importBtn.Click += async (_, _) => await Import();
        var removeBtn = new Button { Content = Loc.T("Retirer"), Padding = new Thickness(10, 3), Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        removeBtn.Click += async (_, _) =>
        {
            // Asks for confirmation only when the show has a script.
            if (CurShow?.Prompter != null && await MacDialogs.Confirm(this, Loc.T("Retirer le texte du prompteur de ce show ?"), "DorviVex — " + Loc.T("Prompteur"), MacIcon.Question))
            {
                // Checked again because the session may have changed during the awaited dialog.
                if (CurShow != null) CurShow.Prompter = null;
                Changed();
                LoadFields();
            }
        };
        DockPanel.SetDock(removeBtn, Dock.Right);
        DockPanel.SetDock(importBtn, Dock.Right);
        motif.Children.Add(removeBtn);
        motif.Children.Add(importBtn);
        motif.Children.Add(summary);
        top.Children.Add(motif);
        top.Children.Add(new TextBlock
        {
            Text = Loc.T("Format du répétiteur : une réplique par « @NOM texte » (ou « NOM : texte » en début de ligne), ") +
                Loc.T("une ligne « # titre » pour chaque scène. Fichier texte UTF-8 ou ANSI."),
            Foreground = Muted, FontSize = 11, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8)
        });
        top.Children.Add(Row(Loc.T("Afficheur"), zoneBox, new TextBlock
        { Text = Loc.T("(Salle → Afficheurs backstage…)"), Foreground = Muted, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) }));
        top.Children.Add(Row(Loc.T("Caractères max par écran"), maxBox,
            new TextBlock { Text = Loc.T("(0 = la réplique entière ; les longues répliques sont coupées en fin de phrase)"), Foreground = Muted, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0), TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 300 }));
        namesBox.Content = Loc.T("Afficher le nom du personnage au-dessus du texte");
        followBox.Content = Loc.T("Suivre les scènes du show (une scène du texte « # Acte II » suit la scène DorviVex du même nom)");
        voiceBox.Content = Loc.T("Avancer à la voix : le micro des répliques suit le texte dit sur scène et passe à l'écran suivant");
        nextBox.Content = Loc.T("Montrer l'écran suivant en grisé sous l'écran en cours");
        // The microphone and language rows and the voice status go straight after the voice
        // checkbox, indented under it; UpdateVoiceStatus hides them while voice following is off.
        foreach (var c in new[] { namesBox, followBox, voiceBox, nextBox })
        {
            c.Foreground = Fg; c.Margin = new Thickness(0, 4, 0, 0);
            top.Children.Add(c);
            if (c == voiceBox)
            {
                micRow = Row(Loc.T("Micro des répliques"), micBox);
                micRow.Margin = new Thickness(20, 4, 0, 0);
                top.Children.Add(micRow);
                langRow = Row(Loc.T("Langue parlée"), langBox);
                langRow.Margin = new Thickness(20, 4, 0, 0);
                top.Children.Add(langRow);
                top.Children.Add(voiceStatus);
            }
        }
        top.Children.Add(new TextBlock { Text = Loc.T("Adresse à ouvrir sur le téléphone qui fait avancer le texte :"), Foreground = Muted, FontSize = 11, Margin = new Thickness(0, 10, 0, 2) });
        var urlRow = new DockPanel();
        var copyBtn = new Button { Content = Loc.T("Copier"), Padding = new Thickness(10, 2), Margin = new Thickness(6, 0, 0, 0) };
        copyBtn.Click += async (_, _) =>
        {
            // Any clipboard failure is ignored, and the URL text is left as it is.
            try { if (Clipboard is { } c) await c.SetTextAsync(urlBox.Text ?? ""); } catch { }
        };
        DockPanel.SetDock(copyBtn, Dock.Right);
        urlRow.Children.Add(copyBtn);
        urlRow.Children.Add(urlBox);
        top.Children.Add(urlRow);
        status.Margin = new Thickness(0, 4, 0, 8);
        top.Children.Add(status);
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        // ----- télécommande -----
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        var prev = new Button { Content = Loc.T("◀ Précédent"), Padding = new Thickness(14, 6) };
        // The remote buttons only send commands to the server; the label and highlight change when
        // the server raises PrompterChanged, and nothing happens while there is no server.
        prev.Click += (_, _) => getSession()?.Callboard?.PrompterMove(-1);
        blankBtn.Padding = new Thickness(14, 6);
        blankBtn.Margin = new Thickness(6, 0, 0, 0);
        blankBtn.Click += (_, _) => getSession()?.Callboard?.PrompterBlank();
        var next = new Button { Content = Loc.T("Suivant ▶"), Padding = new Thickness(22, 6), Margin = new Thickness(6, 0, 0, 0), FontWeight = FontWeight.SemiBold };
        next.Click += (_, _) => getSession()?.Callboard?.PrompterMove(+1);
        bar.Children.Add(prev);
        bar.Children.Add(blankBtn);
        bar.Children.Add(next);
        bar.Children.Add(posText);
        DockPanel.SetDock(bar, Dock.Bottom);
        root.Children.Add(bar);
        // ----- aperçu -----
        list.Background = PanelBg; list.Foreground = Fg; list.BorderBrush = Border1; list.BorderThickness = new Thickness(1);
        ScrollViewer.SetHorizontalScrollBarVisibility(list, Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled);
        ToolTip.SetTip(list, Loc.T("Double-clic : afficher cet écran"));
        list.DoubleTapped += (_, _) =>
        {
            // Works because BuildList adds exactly one row per page, in page order.
            if (list.SelectedIndex >= 0) getSession()?.Callboard?.PrompterGoto(list.SelectedIndex);
        };
        root.Children.Add(list);
        Content = root;
        // ----- événements -----
        void MaxChars() => Edit(p => p.MaxChars = int.TryParse((maxBox.Text ?? "").Trim(), out var n) && n >= 0 ? n : p.MaxChars, rebuild: true);
        // No selection stores an empty zone.
        zoneBox.SelectionChanged += (_, _) => Edit(p => p.Zone = zoneBox.SelectedItem as string ?? "");
        maxBox.LostFocus += (_, _) => MaxChars();
        maxBox.KeyDown += (_, e) => { if (e.Key == Key.Enter) MaxChars(); };
        namesBox.Click += (_, _) => Edit(p => p.ShowNames = namesBox.IsChecked == true);
        followBox.Click += (_, _) => Edit(p => p.FollowScenes = followBox.IsChecked == true);
        voiceBox.Click += (_, _) => Edit(p => p.VoiceFollow = voiceBox.IsChecked == true);
        nextBox.Click += (_, _) => Edit(p => p.ShowNext = nextBox.IsChecked == true);
        micBox.SelectionChanged += (_, _) =>
        {
            // Index 0 is the system-default entry and is stored as null.
            if (!micFilled || micBox.SelectedIndex < 0) return;
            string? mic = micBox.SelectedIndex == 0 ? null : micBox.SelectedItem as string;
            // Saving and restarting voice are skipped when the choice matches the stored
            // microphone.
            if (mic == settings.SpeechMic) return;
            settings.SpeechMic = mic;
            settings.Save();
            ConduiteSettings.MicChanged?.Invoke(mic);
            voice.Update(getSession(), settings.SpeechMic);
        };
        langBox.SelectionChanged += (_, _) =>
        {
            // Ignores the events raised while FillLanguages rebuilds the list, and items without a
            // string tag.
            if (loading || (langBox.SelectedItem as ComboBoxItem)?.Tag is not string code) return;
            var session = getSession();
            // Compares with the code SpeechModels.Get resolves for the show, so picking the
            // language already in use changes nothing.
            if (session == null || code == SpeechModels.Get(session.Show.SpeechLanguage).Code) return;
            session.Show.SpeechLanguage = code;
            session.PrompterEdited();
            voice.EnsureModel(code);
        };
        LoadFields();
        // Every second it resubscribes if the session's server changed and rewrites the connection
        // and voice status.
        var timer = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) => { Listen(); UpdateStatus(); };
        timer.Start();
        // Listen with stop set unsubscribes from the server, so a closed window gets no more
        // callbacks.
        Closed += (_, _) => { timer.Stop(); Listen(stop: true); };
    }

    /// <summary>
    /// LastChildFill is off so the field keeps its own width instead of stretching; the label
    /// column is fixed at 190 so the fields line up across rows.
    /// </summary>
    private static DockPanel Row(string label, Control field, Control? after = null)
    {
        var row = new DockPanel { Margin = new Thickness(0, 4, 0, 0), LastChildFill = false };
        var l = new TextBlock { Text = label, Width = 190, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(l, Dock.Left);
        DockPanel.SetDock(field, Dock.Left);
        row.Children.Add(l);
        row.Children.Add(field);
        if (after != null) { DockPanel.SetDock(after, Dock.Left); row.Children.Add(after); }
        return row;
    }

    // ----- serveur (rappels) -------------------------------------------------

    /// <summary>S'abonne aux changements de position du serveur des afficheurs (télécommande d'un
    /// téléphone, noir allumé depuis la fenêtre Acteurs) sans attendre le rafraîchissement.</summary>
    private void Listen(bool stop = false)
    {
        // When stopping, the target is null, which only drops the current subscription.
        var server = stop ? null : getSession()?.Callboard;
        // The timer calls this every second, so an unchanged server returns at once and is never
        // subscribed twice.
        if (ReferenceEquals(server, listened)) return;
        if (listened != null) listened.PrompterChanged -= OnServerMoved;
        listened = server;
        if (server != null) server.PrompterChanged += OnServerMoved;   // rappel venu d'un thread de réseau
        // Runs only when the server changed, so the display takes the new server's position, or
        // the zero state when there is no server.
        RefreshPosition();
    }

    /// <summary>
    /// The event may arrive on another thread, and Avalonia controls must only be touched on the UI
    /// thread.
    /// </summary>
    private void OnServerMoved() => Avalonia.Threading.Dispatcher.UIThread.Post(RefreshPosition);

    /// <summary>Une modification du texte : le prompteur relit ses fichiers, la voix suit le nouveau
    /// texte, et l'aperçu (ainsi que la liste des écrans, donc un saut de position) suit.</summary>
    private void Changed()
    {
        // The session is told first, then voice is restarted on the new text, and the pages are
        // recomputed so the preview and position agree with the edited script.
        getSession()?.PrompterEdited();
        voice.Update(getSession(), settings.SpeechMic);
        Listen();
        pages = CurShow?.Prompter is { } p ? Prompter.Pages(p) : [];
        BuildList();
        RefreshPosition();
    }

    /// <summary>Applique une modification des réglages du texte (ignorée pendant les rechargements de
    /// l'interface, grâce à <see cref="loading"/>) puis met le show et l'aperçu à jour.</summary>
    private void Edit(Action<PrompterScript> change, bool rebuild = false)
    {
        // Does nothing while the fields load or when the show has no script.
        if (loading || CurShow?.Prompter is not { } p) return;
        change(p);
        Changed();
        // Only MaxChars passes rebuild, so the summary and the box are refreshed after the screens
        // are split again.
        if (rebuild) LoadFields();
    }

    private static List<Avalonia.Platform.Storage.FilePickerFileType> Filters(string filter)
    {
        // Format Avalonia : « Libellé|*.ext;*.ext2|Libellé 2|... ».
        var parts = filter.Split('|');
        var types = new List<Avalonia.Platform.Storage.FilePickerFileType>();
        // Parts are read in label/pattern pairs, so a trailing label without patterns is dropped.
        // The import filter gives two types: "Texte (*.txt)" with "*.txt", and "Tous les fichiers
        // (*.*)" with "*", because "*.*" is turned into "*".
        for (int i = 0; i + 1 < parts.Length; i += 2)
            types.Add(new Avalonia.Platform.Storage.FilePickerFileType(parts[i])
            {
                Patterns = [.. parts[i + 1].Split(';').Select(x => x == "*.*" ? "*" : x)]
            });
        return types;
    }

    private async Task Import()
    {
        if (getSession() == null) return;
        var files = await StorageProvider.OpenFilePickerAsync(new()
        {
            Title = Loc.T("Texte du prompteur (format du répétiteur)"),
            AllowMultiple = false,
            FileTypeFilter = Filters(Loc.T("Texte (*.txt)|*.txt|Tous les fichiers (*.*)|*.*"))
        });
        // Nothing is done when the picker is cancelled or the file has no local path.
        if (files.Count == 0 || files[0].TryGetLocalPath() is not { } path) return;
        List<PrompterLine> lines;
        // Reading or parsing errors are shown as their message and the script is left unchanged.
        try { lines = Prompter.Parse(Prompter.ReadText(path)); }
        catch (Exception ex) { await MacDialogs.Info(this, ex.Message, "DorviVex — " + Loc.T("Prompteur")); return; }
        // A file with no recognised line is refused, so the current script is kept.
        if (lines.Count == 0)
        {
            await MacDialogs.Info(this, Loc.T("Aucune réplique trouvée. Chaque réplique doit commencer par « @NOM » ou par « NOM : » en début de ligne (nom en majuscules)."),
                "DorviVex — " + Loc.T("Prompteur"), MacIcon.Warning);
            return;
        }
        // The show is read again after the awaited picker, since the session may have closed
        // meanwhile.
        if (CurShow is not { } s) return;
        // Only the lines and title are replaced; a previous script passes on its settings,
        // otherwise the defaults are 160 characters, names and scene following on, voice and next
        // screen off.
        var keep = s.Prompter;
        s.Prompter = new PrompterScript
        {
            Title = Path.GetFileNameWithoutExtension(path),
            Zone = keep?.Zone ?? DefaultZone(),
            MaxChars = keep?.MaxChars ?? 160,
            ShowNames = keep?.ShowNames ?? true,
            FollowScenes = keep?.FollowScenes ?? true,
            VoiceFollow = keep?.VoiceFollow ?? false,
            ShowNext = keep?.ShowNext ?? false,
            Lines = lines
        };
        Changed();
        LoadFields();
        // Sent after Changed has rebuilt the pages, so the display starts on the first screen of
        // the new text.
        getSession()?.Callboard?.PrompterGoto(0);
        AppLog.Info("prompteur", Loc.T("Texte importé : {0} ({1} répliques)", s.Prompter.Title, lines.Count));
    }

    /// <summary>Premier afficheur backstage (ou le seul afficheur) : le prompteur y envoie son texte sans
    /// réglage par l'humain.</summary>
    private string DefaultZone()
    {
        var monitors = getSession()?.Patch.Venue.Monitors ?? [];
        // Picks the first monitor whose Prompter.Key contains "PROMPT"; failing that, a venue with
        // exactly one monitor gives that one, and any other count gives an empty zone.
        return monitors.FirstOrDefault(z => Prompter.Key(z).Contains("PROMPT")) ?? (monitors.Count == 1 ? monitors[0] : "");
    }

    private void LoadFields()
    {
        loading = true;
        var p = CurShow?.Prompter;
        var zones = getSession()?.Patch.Venue.Monitors.ToList() ?? [];
        // Matching ignores case, so a zone differing only in case is not added twice.
        if (p is { Zone.Length: > 0 } && !zones.Contains(p.Zone, StringComparer.OrdinalIgnoreCase))
            zones.Add(p.Zone);                          // zone réglée mais absente du lieu : on la garde lisible
        zoneBox.ItemsSource = zones;
        // Selects the list's own string rather than p.Zone, so a case difference still finds the
        // item.
        zoneBox.SelectedItem = p == null ? null : zones.FirstOrDefault(z => z.Equals(p.Zone, StringComparison.OrdinalIgnoreCase));
        maxBox.Text = p?.MaxChars.ToString() ?? "";
        namesBox.IsChecked = p?.ShowNames ?? true;
        followBox.IsChecked = p?.FollowScenes ?? true;
        voiceBox.IsChecked = p?.VoiceFollow ?? false;
        nextBox.IsChecked = p?.ShowNext ?? false;
        FillLanguages();
        // Without a script every setting is disabled, since Edit would ignore it anyway.
        foreach (var c in new Control[] { zoneBox, maxBox, namesBox, followBox, voiceBox, nextBox, langBox })
            c.IsEnabled = p != null;
        if (p == null) summary.Text = Loc.T("Aucun texte dans ce show.");
        else
        {
            // Counts every line carrying a scene, while the next count uses distinct scene keys
            // that match a step's Name or Label; a text with "# Acte I" twice and "# Acte II", in
            // a show holding only an "Acte I" step, gives 3 scenes and 1 found.
            int scenes = p.Lines.Count(l => l.Scene != null);
            var steps = CurShow!.Steps;
            int sceneOnShow = p.Lines.Where(l => l.Scene != null).Select(l => Prompter.Key(l.Scene!)).Distinct()
                .Count(k => steps.Any(s => Prompter.Key(s.Name) == k || (s.Label != null && Prompter.Key(s.Label) == k)));
            // Characters are counted by distinct Prompter.Key of the speaker, so spellings that
            // share a key count once.
            int people = p.Lines.Select(l => Prompter.Key(l.Who)).Distinct().Count();
            summary.Text = Loc.T("« {0} » : {1} répliques, {2} personnages, {3} scènes du texte ({4} trouvées dans le show).",
                p.Title, p.Lines.Count, people, scenes, sceneOnShow);
        }
        // Built from the machine's local address, a fixed port and the /prompteur path, to be
        // opened on the phones.
        urlBox.Text = "http://" + CallboardServer.LocalIp() + ":8091/prompteur";
        // Cleared before the preview is rebuilt; those steps do not set control values that would
        // call Edit.
        loading = false;
        pages = p == null ? [] : Prompter.Pages(p);
        BuildList();
        Listen();
        RefreshPosition();
        UpdateStatus();
    }

    // ----- aperçu ------------------------------------------------------------

    private void BuildList()
    {
        list.Items.Clear();
        // The old rows are gone, so no row is highlighted until RefreshPosition runs.
        shownIndex = -1;
        foreach (var pg in pages)
        {
            var row = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Thickness(2, 3) };
            var inl = new InlineCollection();
            if (pg.Scene != null)
                inl.Add(new Run("# " + pg.Scene + "\n") { Foreground = Muted, FontSize = 11 });   // changement de scène, avant l'écran
            if (pg.Who.Length > 0)
            {
                // A colour string Avalonia cannot parse falls back to the default text brush.
                var brush = Color.TryParse(pg.Color, out var col) ? new SolidColorBrush(col) : Fg;
                // Part above 1 marks a continuation screen of a long line that was split.
                inl.Add(new Run(pg.Who + (pg.Part > 1 ? Loc.T(" (suite)") : "") + "  ")
                { Foreground = brush, FontWeight = FontWeight.Bold });
            }
            inl.Add(new Run(pg.Text));
            row.Inlines = inl;
            list.Items.Add(new ListBoxItem { Content = row });
        }
    }

    /// <summary>Met l'affichage au diapason de la position du show :
    /// libellé, ligne en surbrillance, bouton NOIR.</summary>
    public void RefreshPosition()
    {
        // With no server the state is position 0, count 0, not blank.
        var (pos, top, blank) = getSession()?.Callboard?.PrompterState ?? (0, 0, false);
        blankBtn.Content = blank ? Loc.T("Rallumer le texte") : Loc.T("NOIR");
        // The position is clamped to the last page; with 10 pages and position 12 the label reads
        // "Écran 10 / 10".
        posText.Text = pages.Count == 0 ? ""
            : Loc.T("Écran {0} / {1}", Math.Min(pos, pages.Count - 1) + 1, pages.Count) + (blank ? Loc.T(" — noir") : "");
        // The old row is cleared first, so at most one row is ever highlighted.
        if (shownIndex >= 0 && shownIndex < list.Items.Count && list.Items[shownIndex] is ListBoxItem old)
            old.Background = Brushes.Transparent;
        // A row is highlighted only when the server's second value equals the preview's page count
        // and the position is within the rows, so a preview built from a different page list marks
        // nothing.
        shownIndex = top == pages.Count && pos < list.Items.Count ? pos : -1;
        if (shownIndex >= 0 && list.Items[shownIndex] is ListBoxItem cur)
        {
            cur.Background = CurBg;
            list.ScrollIntoView(shownIndex);
        }
    }

    /// <summary>
    /// Called by the timer and at the end of LoadFields; the voice status is updated on both paths.
    /// </summary>
    private void UpdateStatus()
    {
        var srv = getSession()?.Callboard;
        var p = CurShow?.Prompter;
        if (srv == null)
        {
            status.Text = Loc.T("Serveur des afficheurs arrêté : déclarez au moins un afficheur (Salle → Afficheurs backstage…) et importez un texte.");
            status.Foreground = Warn;
            UpdateVoiceStatus(p);
            return;
        }
        var lines = new List<string>();
        // Number of phones currently sending remote commands, as counted by the server.
        int phones = srv.PrompterControllers();
        lines.Add(phones == 0 ? Loc.T("Aucun téléphone connecté.") : Loc.T("{0} téléphone(s) connecté(s).", phones));
        if (p != null)
        {
            // The zone name is compared with the server's connected zones ignoring case, as in
            // LoadFields.
            if (p.Zone.Length == 0) lines.Add(Loc.T("Choisissez l'afficheur qui montre le texte."));
            else lines.Add(srv.ConnectedZones().Contains(p.Zone, StringComparer.OrdinalIgnoreCase)
                ? Loc.T("Écran « {0} » connecté.", p.Zone) : Loc.T("Écran « {0} » non connecté.", p.Zone));
        }
        status.Text = string.Join("  ", lines);
        status.Foreground = Muted;
        UpdateVoiceStatus(p);
    }

    /// <summary>Le choix des langues (déjà téléchargées ou à télécharger), sélectionné sur celle du show.</summary>
    private void FillLanguages()
    {
        // The previous flag is restored, so a call from inside LoadFields leaves loading set until
        // LoadFields itself clears it.
        bool was = loading;
        loading = true;
        langBox.Items.Clear();
        foreach (var lang in SpeechModels.All)
            langBox.Items.Add(new ComboBoxItem
            {
                Tag = lang.Code,
                Content = SpeechModels.Find(lang.Code) != null ? lang.Name
                    : Loc.T("{0} (à télécharger, {1} Mo)", lang.Name, lang.SizeMb)
            });
        // A show language not found in SpeechModels.All gives -1, which falls back to the first
        // entry.
        langBox.SelectedIndex = Math.Max(0, Array.FindIndex(SpeechModels.All, l => l.Code == SpeechModels.Get(CurShow?.SpeechLanguage).Code));
        loading = was;
    }

    private void FillMics(string? wanted)
    {
        micBox.Items.Clear();
        // The localised label's word "Windows" is replaced by the running system's name.
        micBox.Items.Add(Loc.T("Micro par défaut de Windows").Replace("Windows", HostOs.Name));
        var mics = voice.Microphones().ToList();
        foreach (var m in mics) micBox.Items.Add(m);
        // The match ignores case and is partial, and +1 skips the default entry: with microphones
        // "USB Mic" and "Built-in", wanted "usb" selects index 1.
        int sel = string.IsNullOrWhiteSpace(wanted) ? 0 : mics.FindIndex(n => n.Contains(wanted, StringComparison.OrdinalIgnoreCase)) + 1;
        // A saved name matching no device is added at the end and selected, so the choice stays
        // visible and is not replaced by the default.
        if (sel <= 0 && !string.IsNullOrWhiteSpace(wanted))
        {
            micBox.Items.Add(wanted);
            sel = micBox.Items.Count - 1;
        }
        micBox.SelectedIndex = sel;
        micFilled = true;
    }

    private void UpdateVoiceStatus(PrompterScript? p)
    {
        // The microphone row, language row and status are shown only while the script follows the
        // voice.
        bool on = p is { VoiceFollow: true };
        voiceStatus.IsVisible = on;
        if (micRow != null) micRow.IsVisible = on;
        if (langRow != null) langRow.IsVisible = on;
        // Le nom de la langue du « (à télécharger, N Mo) » disparaît au téléchargement : on remet la liste
        // au diapason.
        if (langBox.SelectedItem is ComboBoxItem li && li.Tag is string code && li.Content is string shown
            && SpeechModels.Find(code) != null && shown != SpeechModels.Get(code).Name)
            FillLanguages();
        // The microphone list is filled once, the first time voice following is on, and not again
        // on later ticks.
        if (!on) return;
        if (!micFilled) FillMics(settings.SpeechMic);
        // A reported problem is shown first; otherwise no microphone name means listening has not
        // started yet.
        if (voice.Problem is { } problem)
        {
            voiceStatus.Text = Loc.T("Écoute impossible : {0}", problem);
            voiceStatus.Foreground = Warn;
        }
        else if (voice.MicName is not { } name)
        {
            voiceStatus.Text = getSession()?.Callboard == null ? Loc.T("En attente du serveur des afficheurs.") : Loc.T("Démarrage de l'écoute…");
            voiceStatus.Foreground = Muted;
        }
        else
        {
            string heard = voice.Heard;
            voiceStatus.Text = Loc.T("Écoute : {0}", name) + (string.IsNullOrEmpty(heard) ? "" :
                "  —  « " + (heard.Length > 90 ? "…" + heard[^89..] : heard) + " »");
            voiceStatus.Foreground = Muted;
        }
    }
}
