/*
 * Drives a multi-step Avalonia window that collects a show type, a venue and either an ordered
 * song list with a mood or an editable cue list with optional sounds, then writes the venue and
 * show files. The step sequence in pages is fixed only when the first step is left. GoTo rebuilds
 * the single content area for whichever step index points at, reusing long-lived controls by
 * detaching them first. Moving onto the last step starts Create, which analyses songs off the UI
 * thread, fills a Plan and hands it to the static Generate, which can also run without the window.
 * The busy flag blocks navigation and closing while that work runs, and CreatedShow, Accepted and
 * WantsAi are left to be read after the window closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Qlc;
using DorviVex.Core.Render;
using static DorviVex.Core.Starter;
using Cue = DorviVex.Core.Starter.Cue;

namespace DorviVex.Mac;

/// <summary>The first-show wizard ("Create my first show"): show type →
/// venue → songs (+ mood) or cues table → creation. Music shows are
/// analysed with <see cref="MacAudioDecode.Analyze"/> on a background
/// thread and built by Starter.BuildMusical; plays are built by
/// Starter.BuildTheatre.</summary>
public sealed class FirstShowWizard : Window
{
    /// <summary>
    /// Everything Generate needs, held apart from the controls so generation can run on a
    /// background thread or without the window. Theatre selects whether Cues or Songs and Mood are
    /// used. Chain is only set when more than one song was given, and each song pairs its file path
    /// with its analysis result.
    /// </summary>
    public sealed class Plan
    {
        public bool Theatre, Chain;
        public string Name = "";
        public List<(string Path, AudioAnalysis Json)> Songs = new();
        public Mood Mood = Mood.Energetic;
        public List<Cue> Cues = new();
    }

    /// <summary>
    /// dataDir is where new venues and shows are written unless the current venue is reused.
    /// currentVenuePath may be null, and then no current-venue choice is offered. fr picks the
    /// French template names and is passed on to generation.
    /// </summary>
    private readonly string dataDir, currentVenuePath;
    private readonly bool preferCurrent, fr;
    /// <summary>
    /// The one content area whose Content each step replaces.
    /// </summary>
    private readonly ContentControl page = new() { MinHeight = 300 };
    private readonly TextBlock stepTitle = new() { FontSize = 22, FontWeight = FontWeight.SemiBold, Foreground = AccueilUi.Fg };
    private readonly TextBlock stepHint = new() { Foreground = AccueilUi.Muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 14), FontSize = 14 };
    private readonly Button back = new() { Margin = new Thickness(0, 0, 8, 0) };
    private readonly Button next = new() { FontWeight = FontWeight.SemiBold };
    /// <summary>
    /// Each list forms one radio group. The Tag of each button carries the value read back later: a
    /// string key for type and venue, a Mood value for the mood group.
    /// </summary>
    private readonly List<RadioButton> typeChoices = new(), venueChoices = new(), moodChoices = new();
    private readonly TextBox showName = new() { Width = 320, HorizontalAlignment = HorizontalAlignment.Left };
    /// <summary>
    /// Song file paths in show order; duplicates are allowed, and the list survives going back and
    /// forth between steps.
    /// </summary>
    private readonly List<string> songs = new();
    private readonly ListBox songList = new() { Height = 170 };
    private readonly CheckBox chain = new() { Margin = new Thickness(0, 10, 0, 0) };
    private readonly TextBlock songMsg = new() { Foreground = AccueilUi.Taken, Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Starts from a ready-made cue list that the cue step edits in place; the row editors write
    /// straight into these Cue objects.
    /// </summary>
    private readonly List<Cue> cues = Starter.DefaultCues();
    /// <summary>
    /// Keys are the Cue objects of cues. An entry for a deleted cue stays here but is never read,
    /// because Create only looks up cues still in the list.
    /// </summary>
    private readonly Dictionary<Cue, string> cueSounds = new();   // optional sound per cue (copied to the show's medias folder)
    private readonly StackPanel cueRows = new();
    private readonly TextBlock progress = new() { Foreground = AccueilUi.Fg, FontSize = 15, TextWrapping = TextWrapping.Wrap };
    /// <summary>The wizard's step sequence, recomputed from the show type when
    /// leaving the first step.</summary>
    private enum Page { Type, Venue, Songs, Mood, Cues, Done }
    /// <summary>
    /// Holds only the first step until the type is confirmed, which also keeps the step counter off
    /// the first visit to that step.
    /// </summary>
    private List<Page> pages = new() { Page.Type };
    /// <summary>
    /// Position within pages, not a Page value.
    /// </summary>
    private int index;
    /// <summary>
    /// True only while Create runs; navigation, the back button and closing all check it.
    /// </summary>
    private bool busy;

    /// <summary>Path of the .show.json the wizard created (null if cancelled).</summary>
    public string? CreatedShow { get; private set; }
    /// <summary>True when the user asked for "build with an AI".</summary>
    public bool WantsAi { get; private set; }
    /// <summary>
    /// Set only when the user confirms from the finished step after a show was created; any other
    /// way of closing leaves it false.
    /// </summary>
    public bool Accepted { get; private set; }

    /// <summary>
    /// The first type choice is checked at construction and a radio group can't be emptied by
    /// clicking, so one button is normally checked; First would throw otherwise.
    /// </summary>
    private bool Theatre => (string)typeChoices.First(r => r.IsChecked == true).Tag! == "theatre";
    private Page Current => pages[index];

    public FirstShowWizard(string dataDir, string? currentVenuePath, string? currentVenueName, bool preferCurrent)
    {
        this.dataDir = dataDir;
        this.currentVenuePath = currentVenuePath;
        this.preferCurrent = preferCurrent;
        fr = Loc.Current == "fr";
        AccueilUi.Dress(this, Loc.T("Créer mon premier show"));
        Width = 1000;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        // Dropped files go to AddSongs whatever step is showing, so songs can be collected before
        // the song step is reached.
        AccueilUi.AcceptFiles(this, AddSongs);

        // ── Step 1: what kind of show ────────────────────────────────────
        typeChoices.Add(Choice(Loc.T("Un spectacle musical"), Loc.T("Concert, danse, comédie musicale : on importe tout de suite les morceaux et DorviVex écrit la lumière sur chacun."), "music", "type"));
        typeChoices.Add(Choice(Loc.T("Une pièce de théâtre"), Loc.T("La lumière suit ce qui se passe sur scène : une liste de moments (jour, nuit, monologue…) que le régisseur déclenche par Go, avec des sons si besoin."), "theatre", "type"));
        typeChoices.Add(Choice(Loc.T("Avec une IA, à partir de mon texte"), Loc.T("Vous avez déjà un texte ou une conduite : une IA (ChatGPT, Gemini, Claude…) écrit le show — lumière, sons, robots, masques — et DorviVex vérifie tout avant de le créer."), "ai", "type"));
        typeChoices[0].IsChecked = true;

        // ── Step 2: venue ────────────────────────────────────────────────
        foreach (var t in Starter.Templates)
            venueChoices.Add(Choice(fr ? t.NameFr : t.NameEn, fr ? t.DescFr : t.DescEn, t.Key, "venue"));
        // The current-venue option needs both a path and a display name.
        if (currentVenuePath is not null && currentVenueName is not null)
            venueChoices.Add(Choice(Loc.T("Ma salle actuelle : {0}", currentVenueName), Loc.T("Les projecteurs déjà déclarés dans DorviVex."), "current", "venue"));

        // ── Step 3: mood ──────────────────────────────────────────────────
        moodChoices.Add(Choice(Loc.T("Calme"), Loc.T("Couleurs douces, fondus lents, mouvements amples."), Mood.Calm, "mood"));
        moodChoices.Add(Choice(Loc.T("Énergique"), Loc.T("Couleurs franches, changements nets, pulsations sur chaque temps."), Mood.Energetic, "mood"));
        moodChoices.Add(Choice(Loc.T("Festive"), Loc.T("Arc-en-ciel, couleurs qui tournent, ambiance de fête."), Mood.Festive, "mood"));
        // Index 1 is the energetic choice, matching Plan's default mood.
        moodChoices[1].IsChecked = true;   // default mood

        chain.Content = new TextBlock { Text = Loc.T("Enchaîner les morceaux tout seuls (sinon, Go entre chaque morceau)"), Foreground = AccueilUi.Fg };

        var stack = new StackPanel { Margin = new Thickness(24, 18, 24, 16) };
        stack.Children.Add(stepTitle);
        stack.Children.Add(stepHint);
        stack.Children.Add(page);

        var footer = new DockPanel { Margin = new Thickness(0, 16, 0, 0), LastChildFill = false };
        var cancel = new Button { Content = Loc.T("Annuler") };
        cancel.Click += (_, _) => Close();
        footer.Children.Add(cancel);
        DockPanel.SetDock(next, Dock.Right);
        DockPanel.SetDock(back, Dock.Right);
        footer.Children.Add(next);
        footer.Children.Add(back);
        stack.Children.Add(footer);

        back.Content = Loc.T("← Retour");
        // Back is ignored while busy and on the final step, so a running creation or a finished
        // show can't be left by stepping backwards.
        back.Click += (_, _) => { if (!busy && index > 0 && Current != Page.Done) GoTo(index - 1); };
        next.Click += async (_, _) => await Next();

        Content = stack;
        Closing += (_, e) => { if (busy) e.Cancel = true; };   // no abandoning a half-written show
        // Shows the first step; at this point pages holds only Type, so no counter prefix appears.
        GoTo(0);
    }

    // ---- step plumbing -----------------------------------------------------

    private RadioButton Choice(string title, string text, object tag, string group)
    {
        // Builds a radio button whose content is a bold title over a wrapped description. The tag
        // is what later code reads back, and the group name ties together the buttons of one list.
        var content = new StackPanel();
        content.Children.Add(new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeight.SemiBold, Foreground = AccueilUi.Fg });
        content.Children.Add(new TextBlock { Text = text, Foreground = AccueilUi.Muted, TextWrapping = TextWrapping.Wrap, MaxWidth = 860 });
        return new RadioButton
        {
            Content = content, Tag = tag, GroupName = group,
            Margin = new Thickness(0, 0, 0, 12), VerticalContentAlignment = VerticalAlignment.Top,
        };
    }

    /// <summary>Removes a control from its current Avalonia parent so it can be
    /// re-hosted elsewhere when a step's layout is rebuilt (each step recreates
    /// its container panel).</summary>
    private static T Detach<T>(T e) where T : Control
    {
        // Only these three parent kinds are handled; a control with no parent or another kind of
        // parent is returned unchanged.
        switch (e.Parent)
        {
            case Panel p: p.Children.Remove(e); break;
            case ContentControl cc: cc.Content = null; break;
            case Decorator d: d.Child = null; break;
        }
        return e;
    }

    private static StackPanel Stack(IEnumerable<Control> items)
    {
        // Places controls that may still be hosted by a previous step's panel into a fresh
        // vertical panel, detaching each one first.
        var s = new StackPanel();
        foreach (var i in items) s.Children.Add(Detach(i));
        return s;
    }

    private void GoTo(int i)
    {
        // Next's caption is reset to the default first, and only the mood, cue and final steps
        // override it below.
        index = i;
        // Hidden on the first step and on the final step.
        back.IsVisible = index > 0 && Current != Page.Done;
        next.Content = Loc.T("Suivant →");
        switch (Current)
        {
            case Page.Type:
                stepTitle.Text = Loc.T("Quel type de spectacle ?");
                stepHint.Text = Loc.T("La façon de construire la lumière n'est pas la même pour un concert et pour une pièce.");
                var typeRow = Stack(typeChoices);
                typeRow.Children.Add(new TextBlock { Text = Loc.T("Nom du spectacle (facultatif)"), Foreground = AccueilUi.Muted, Margin = new Thickness(0, 6, 0, 2) });
                // showName is the same control on every visit, so its text survives going back.
                typeRow.Children.Add(Detach(showName));
                page.Content = typeRow;
                break;
            case Page.Venue:
                stepTitle.Text = Loc.T("Où se passe le spectacle ?");
                stepHint.Text = Loc.T("Prenez une salle toute prête pour essayer : vous pourrez déclarer vos vrais projecteurs plus tard.");
                page.Content = Stack(venueChoices);
                break;
            case Page.Songs:
                stepTitle.Text = Loc.T("Quels morceaux ?");
                stepHint.Text = Loc.T("Ajoutez un ou plusieurs morceaux de votre ordinateur (mp3, wav, m4a, wma…), dans l'ordre du spectacle. Vous pouvez aussi les glisser sur cette fenêtre.");
                var songArea = new StackPanel();
                var songButtons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
                // Picker results go through AddSongs, which drops files that are missing or have
                // an unknown extension.
                songButtons.Children.Add(AccueilUi.Btn(Loc.T("Ajouter des morceaux…"), async () => AddSongs(await PickAudio(Loc.T("Musique"), true)), true));
                // The selected row's index matches songs because the list items are always rebuilt
                // from songs in order.
                songButtons.Children.Add(AccueilUi.Btn(Loc.T("Retirer"), () => { if (songList.SelectedIndex >= 0) { songs.RemoveAt(songList.SelectedIndex); RefreshSongs(); } }, false));
                songButtons.Children.Add(AccueilUi.Btn("↑", () => MoveSong(-1), false));
                songButtons.Children.Add(AccueilUi.Btn("↓", () => MoveSong(1), false));
                songArea.Children.Add(songButtons);
                songArea.Children.Add(Detach(songList));
                songArea.Children.Add(Detach(chain));
                songArea.Children.Add(Detach(songMsg));
                // Run here so the list and the chain box reflect songs added earlier, for example
                // by dropping files while another step was showing.
                RefreshSongs();
                page.Content = songArea;
                break;
            case Page.Mood:
                stepTitle.Text = Loc.T("Quelle ambiance ?");
                stepHint.Text = Loc.T("DorviVex suit la musique : les passages calmes restent doux, les refrains montent en puissance.");
                page.Content = Stack(moodChoices);
                next.Content = Loc.T("Créer le show ✨");
                break;
            case Page.Cues:
                stepTitle.Text = Loc.T("Les moments de la pièce");
                stepHint.Text = Loc.T("Une conduite type est déjà remplie : renommez, réordonnez, supprimez, ajoutez. Chaque moment devient une scène déclenchée par Go ; les lyres, s'il y en a, visent la zone choisie et se placent dans le noir.");
                page.Content = CuesEditor();
                next.Content = Loc.T("Créer le show ✨");
                break;
            case Page.Done:
                stepTitle.Text = Loc.T("Création du show");
                stepHint.Text = "";
                page.Content = Detach(progress);
                next.Content = Loc.T("Voir et écouter le show ▶");
                break;
        }
        // Example: index 2 among five steps puts "3/5  ·  " before the title; while only the first
        // step is known, there is no prefix.
        if (pages.Count > 1) stepTitle.Text = $"{index + 1}/{pages.Count}  ·  " + stepTitle.Text;
    }

    /// <summary>
    /// Returns local paths only: picked items that have no local file path are dropped, and a
    /// cancelled picker yields an empty list. The all-files filter is also offered, so callers
    /// still check extensions.
    /// </summary>
    private async Task<IEnumerable<string>> PickAudio(string label, bool many)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            AllowMultiple = many,
            FileTypeFilter = new[] { new FilePickerFileType(label) { Patterns = AudioPatterns }, FilePickerFileTypes.All },
        });
        return files.Select(f => f.TryGetLocalPath()).Where(p => p is not null).Cast<string>().ToList();
    }

    /// <summary>
    /// The same extensions as AudioExt, written as picker patterns.
    /// </summary>
    private static readonly string[] AudioPatterns = { "*.mp3", "*.wav", "*.m4a", "*.aac", "*.wma", "*.flac", "*.aif", "*.aiff" };

    private void AddSongs(IEnumerable<string> files)
    {
        // Skips paths that don't exist or whose extension isn't a known audio one; everything else
        // is appended, even a file already listed.
        foreach (var f in files.Where(File.Exists))
            if (AudioExt(f)) songs.Add(f);
        RefreshSongs();
    }

    /// <summary>
    /// Case-insensitive because the extension is lowered first, so "Song.MP3" passes; a file with
    /// no extension yields an empty string and fails.
    /// </summary>
    private static bool AudioExt(string f) => new[] { ".mp3", ".wav", ".m4a", ".aac", ".wma", ".flac", ".aif", ".aiff" }
        .Contains(Path.GetExtension(f).ToLowerInvariant());

    private void MoveSong(int d)
    {
        // Example: with three songs, moving the first up gives j = -1 and moving the last down
        // gives j = 3, so both return without change; with no selection i is -1 and nothing
        // happens.
        var i = songList.SelectedIndex; var j = i + d;
        if (i < 0 || j < 0 || j >= songs.Count) return;
        (songs[i], songs[j]) = (songs[j], songs[i]);
        RefreshSongs();
        // Refreshing replaced the items, so the selection is put back on the moved song to allow
        // repeated moves.
        songList.SelectedIndex = j;
    }

    private void RefreshSongs()
    {
        // Labels number positions from one, so the second song shows as "2.  ♫  " followed by its
        // file name; songs itself keeps full paths.
        songList.ItemsSource = songs.Select((s, i) => $"{i + 1}.  ♫  {Path.GetFileName(s)}").ToList();
        // Chaining only means something with two or more songs, matching Create, which forces
        // Chain off for a single song.
        chain.IsVisible = songs.Count > 1;
        // Clears the "add at least one song" warning whenever the list changes.
        songMsg.Text = "";
    }

    // ---- theatre cue sheet (editable rows) ---------------------------------

    private Control CuesEditor()
    {
        // The whole table is rebuilt after every add, delete or move: each row's buttons capture
        // their row index, so rows that were not rebuilt would act on the wrong cue.
        cueRows.Children.Clear();
        // The header uses the same column widths as the rows, so the titles line up with the
        // cells.
        var header = CueGrid();
        string[] titles = { Loc.T("Moment"), Loc.T("Ambiance"), Loc.T("Zone"), Loc.T("Fondu (s)"), Loc.T("Note pour le régisseur"), Loc.T("Son") };
        for (var c = 0; c < titles.Length; c++)
        {
            var cell = new TextBlock { Text = titles[c], Foreground = AccueilUi.Muted, Margin = new Thickness(2, 0, 2, 4) };
            Grid.SetColumn(cell, c);
            header.Children.Add(cell);
        }
        for (var i = 0; i < cues.Count; i++) cueRows.Children.Add(CueRow(i));
        var body = new StackPanel();
        body.Children.Add(header);
        // cueRows is reused, so it is detached from the scroll viewer of the previous rebuild
        // first.
        body.Children.Add(new ScrollViewer { MaxHeight = 380, Content = Detach(cueRows) });
        var add = AccueilUi.Btn(Loc.T("+ Moment"), () =>
        {
            // New cues are numbered after the new count, for example 5 when four cues exist; after
            // deletions, names can repeat.
            cues.Add(new Cue { Name = Loc.T("Scène {0}", cues.Count + 1), Ambience = Ambience.Day, Fade = 3 });
            page.Content = CuesEditor();
        }, false);
        add.Margin = new Thickness(0, 8, 0, 0);
        add.HorizontalAlignment = HorizontalAlignment.Left;
        body.Children.Add(add);
        return body;
    }

    private static Grid CueGrid()
    {
        var g = new Grid { Margin = new Thickness(0, 0, 0, 3) };
        // Seven fixed pixel columns: six under the header titles and a last one for the move and
        // delete buttons, 946 pixels in all.
        foreach (var w in new double[] { 190, 140, 125, 60, 225, 110, 96 }) g.ColumnDefinitions.Add(new ColumnDefinition(w, GridUnitType.Pixel));
        return g;
    }

    private Control CueRow(int i)
    {
        // Edits are written straight into this Cue as they happen, with no separate save step.
        var cue = cues[i];
        var g = CueGrid();
        void Cell(Control e, int col)
        {
            e.Margin = new Thickness(2, 0);
            Grid.SetColumn(e, col);
            g.Children.Add(e);
        }
        var name = new TextBox { Text = cue.Name };
        name.TextChanged += (_, _) => cue.Name = name.Text ?? "";
        Cell(name, 0);
        // If the cue's ambience isn't in Ambiences, the index is -1 and nothing shows as selected;
        // Math.Max maps a -1 selection to the first entry.
        var amb = new ComboBox { ItemsSource = Ambiences.Select(Starter.AmbienceName).ToList(), SelectedIndex = Array.IndexOf(Ambiences, cue.Ambience), HorizontalAlignment = HorizontalAlignment.Stretch };
        amb.SelectionChanged += (_, _) => cue.Ambience = Ambiences[Math.Max(0, amb.SelectedIndex)];
        Cell(amb, 1);
        var zone = new ComboBox { ItemsSource = Zones.Select(Starter.ZoneName).ToList(), SelectedIndex = Array.IndexOf(Zones, cue.Zone), HorizontalAlignment = HorizontalAlignment.Stretch };
        zone.SelectionChanged += (_, _) => cue.Zone = Zones[Math.Max(0, zone.SelectedIndex)];
        Cell(zone, 2);
        // Shown in the current culture, so 2.5 appears as "2,5" under French; the handler turns
        // commas into dots and parses with the invariant culture, so both forms round-trip.
        var fade = new TextBox { Text = cue.Fade.ToString("0.#"), HorizontalContentAlignment = HorizontalAlignment.Right };
        fade.TextChanged += (_, _) =>
        {
            // Text that doesn't parse, such as an empty box, keeps the previous fade. Parsed
            // values are clamped to 0–600 seconds, so 900 becomes 600 and -1 becomes 0.
            if (double.TryParse((fade.Text ?? "").Replace(',', '.'),
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var f))
                cue.Fade = Math.Clamp(f, 0, 600);
        };
        Cell(fade, 3);
        var note = new TextBox { Text = cue.Note };
        note.TextChanged += (_, _) => cue.Note = note.Text ?? "";
        Cell(note, 4);
        // Sound on Go (optional): one sound per cue.
        var snd = new Button { Content = cueSounds.TryGetValue(cue, out var s) ? "♪ " + Path.GetFileName(s) : Loc.T("Ajouter…"), Padding = new Thickness(4, 1), HorizontalAlignment = HorizontalAlignment.Stretch };
        ToolTip.SetTip(snd, Loc.T("Un son joué au début de ce moment (clic droit : retirer)"));
        snd.Click += async (_, _) =>
        {
            // Cancelling the picker keeps the current sound.
            var p = (await PickAudio(Loc.T("Son"), false)).FirstOrDefault();
            if (p is not null) { cueSounds[cue] = p; snd.Content = "♪ " + Path.GetFileName(p); }
        };
        var clearSnd = new MenuItem { Header = Loc.T("Retirer") };
        // Removing through the right-click menu restores the empty label.
        clearSnd.Click += (_, _) => { cueSounds.Remove(cue); snd.Content = Loc.T("Ajouter…"); };
        snd.ContextMenu = new ContextMenu { Items = { clearSnd } };
        Cell(snd, 5);
        var ops = new StackPanel { Orientation = Orientation.Horizontal };
        ops.Children.Add(Small("↑", () => MoveCue(i, -1)));
        ops.Children.Add(Small("↓", () => MoveCue(i, 1)));
        // Deleting shifts the later cues down, so the table is rebuilt to refresh the captured
        // indexes.
        ops.Children.Add(Small("✕", () => { cues.RemoveAt(i); page.Content = CuesEditor(); }));
        Cell(ops, 6);
        return g;
    }

    private static Button Small(string t, Action a)
    {
        var b = new Button { Content = t, Width = 30, Margin = new Thickness(1, 0), Padding = new Thickness(0, 4), HorizontalContentAlignment = HorizontalAlignment.Center };
        b.Click += (_, _) => a();
        return b;
    }

    private void MoveCue(int i, int d)
    {
        var j = i + d;
        // Example: moving the first cue up gives j = -1 and is ignored; the last cue can't move
        // down.
        if (j < 0 || j >= cues.Count) return;
        (cues[i], cues[j]) = (cues[j], cues[i]);
        page.Content = CuesEditor();
    }

    // ---- navigation and creation -------------------------------------------

    private async Task Next()
    {
        // A click during creation does nothing.
        if (busy) return;
        switch (Current)
        {
            case Page.Type:
                // The AI choice closes the window straight away with WantsAi set and CreatedShow
                // left null.
                if ((string)typeChoices.First(r => r.IsChecked == true).Tag! == "ai")
                {
                    WantsAi = true;
                    Close();
                    return;
                }
                // The sequence is rebuilt each time the first step is left, so going back and
                // switching between play and music swaps the steps that follow.
                pages = Theatre
                    ? new() { Page.Type, Page.Venue, Page.Cues, Page.Done }
                    : new() { Page.Type, Page.Venue, Page.Songs, Page.Mood, Page.Done };
                // Done before showing the venue step, so its choice reflects the type just picked.
                PreselectVenue();
                GoTo(1);
                return;
            case Page.Songs:
                // Stays on the step and shows a warning; RefreshSongs clears it once the list
                // changes.
                if (songs.Count == 0) { songMsg.Text = Loc.T("Ajoutez au moins un morceau."); return; }
                break;
            case Page.Cues:
                // An empty cue list silently keeps the user on the step.
                if (cues.Count == 0) return;
                break;
            case Page.Done:
                // Only after a successful creation; after a failure the button stays disabled and
                // the window can only be cancelled.
                if (CreatedShow is not null) { Accepted = true; Close(); }
                return;
        }
        // Steps without checks, such as venue and mood, simply advance; arriving on the final step
        // starts creation right away.
        GoTo(index + 1);
        if (Current == Page.Done) await Create();
    }

    /// <summary>A specific venue template — or the current rig — makes more
    /// sense than the generic fallback.</summary>
    private void PreselectVenue()
    {
        var chosen = venueChoices.FirstOrDefault(r => r.IsChecked == true);
        // A missing choice, or one of the two generic templates, counts as not really chosen and
        // may be replaced.
        var dflt = chosen is null || chosen.Tag is "small" or "theatre";
        var want = preferCurrent && venueChoices.Any(r => (string)r.Tag! == "current")
            ? "current" : (Theatre ? "theatre" : "small");
        // So a generic pick follows the show type, and preferCurrent always overrides. Example:
        // "small" picked for a music show, then a play chosen on going back, becomes "theatre";
        // another specific template is kept unless preferCurrent is set.
        if (dflt || preferCurrent) venueChoices.First(r => (string)r.Tag! == want).IsChecked = true;
    }

    private async Task Create()
    {
        busy = true;
        // Disabled until creation succeeds, so it can't start creation twice or confirm an
        // unfinished show.
        next.IsEnabled = false;
        try
        {
            // All control values are read here on the UI thread; the background tasks only see the
            // plan and plain values.
            var venueTag = (string)venueChoices.First(r => r.IsChecked == true).Tag!;
            var plan = new Plan { Theatre = Theatre, Name = (showName.Text ?? "").Trim() };
            if (plan.Theatre)
            {
                // Fresh Cue objects go into the plan, so Generate rewriting Sound to a media file
                // name changes only these copies, not the editor's list.
                plan.Cues = cues.Select(c => new Cue
                {
                    Name = c.Name, Ambience = c.Ambience, Zone = c.Zone, Fade = c.Fade, Note = c.Note,
                    Sound = cueSounds.TryGetValue(c, out var s) ? s : null,
                }).ToList();
                progress.Text = Loc.T("Écriture de la lumière…");
            }
            else
            {
                plan.Mood = (Mood)moodChoices.First(r => r.IsChecked == true).Tag!;
                // A ticked box is ignored with a single song, even if it was ticked while more
                // songs were listed.
                plan.Chain = chain.IsChecked == true && songs.Count > 1;
                for (var i = 0; i < songs.Count; i++)
                {
                    progress.Text = songs.Count == 1
                        ? Loc.T("Écoute du morceau : tempo, temps forts, couplets et refrains…")
                        : Loc.T("Écoute du morceau {0} sur {1} : tempo, temps forts, couplets et refrains…", i + 1, songs.Count);
                    var path = songs[i];
                    // Songs are analysed one at a time off the UI thread, with the progress text
                    // updated before each, so the window stays responsive; plan.Songs keeps the
                    // list order.
                    plan.Songs.Add((path, await Task.Run(() => MacAudioDecode.Analyze(path))));
                }
                progress.Text = Loc.T("Écriture de la lumière…");
            }
            // Venue and show writing also run off the UI thread; only the results are applied to
            // controls afterwards.
            var (showPath, info) = await Task.Run(() => Generate(dataDir, currentVenuePath, fr, venueTag, plan));
            CreatedShow = showPath;
            progress.Text = null;
            var done = AccueilUi.Inl(progress);
            done.Clear();
            done.Add(new Run(Loc.T("Votre show est prêt !")) { FontSize = 20, Foreground = AccueilUi.Accent, FontWeight = FontWeight.SemiBold });
            done.Add(new LineBreak());
            done.Add(new Run(info) { Foreground = AccueilUi.Muted });
            done.Add(new LineBreak());
            done.Add(new LineBreak());
            done.Add(new Run(plan.Theatre
                ? Loc.T("Ensuite, tout se modifie : sélectionnez une scène pour régler ses couleurs, ses niveaux, son fondu ou sa note de conduite.")
                : Loc.T("Ensuite, tout se modifie : cliquez sur un bloc de la timeline pour changer une couleur, un effet, un fondu."))
            { Foreground = AccueilUi.Muted });
            next.Content = plan.Theatre ? Loc.T("Voir le show ▶") : Loc.T("Voir et écouter le show ▶");
            next.IsEnabled = true;
        }
        catch (Exception ex)
        {
            // A failure leaves CreatedShow null and the next button disabled; the message is shown
            // and the full exception is logged, and the finally block clears busy so the window
            // can be closed.
            progress.Text = Loc.T("La création a échoué : {0}", ex.Message);
            AppLog.Error("premier show", ex.ToString());
        }
        finally { busy = false; }
    }

    // ---- generation (shared logic, also usable without the wizard UI) -------

    public static string? FindVenuePathByName(string dir, string name)
    {
        // Returns the first *.venue.json in the folder whose stored name matches
        // case-insensitively; a blank name or a missing folder gives null, and files that fail to
        // load are skipped.
        if (string.IsNullOrWhiteSpace(name) || !Directory.Exists(dir)) return null;
        foreach (var p in Directory.EnumerateFiles(dir, "*.venue.json"))
        {
            try { if (string.Equals(JsonStore.Load<Venue>(p).Name, name, StringComparison.OrdinalIgnoreCase)) return p; }
            catch { }
        }
        return null;
    }

    /// <summary>Creates the venue (unless reusing the current one or an existing
    /// same-named one) and the show, returns (showPath, human summary).</summary>
    public static (string Show, string Info) Generate(string dataDir, string? currentVenuePath, bool fr, string venueTag, Plan plan)
    {
        PatchRuntime runtime;
        // Reusing the current venue also moves output next to that venue's file, so the show and
        // its medias folder land beside it.
        if (venueTag == "current" && currentVenuePath is not null)
        {
            runtime = PatchRuntime.Load(currentVenuePath);
            dataDir = Path.GetDirectoryName(Path.GetFullPath(currentVenuePath)) ?? dataDir;
        }
        else
        {
            var template = Starter.BuildTemplate(venueTag, fr);
            // A venue already saved under the template's name is loaded instead of writing another
            // copy on every run.
            var existing = FindVenuePathByName(dataDir, template.Name);
            if (existing is not null)
                runtime = PatchRuntime.Load(existing);
            else
            {
                // Commas are stripped from the name before it is made file-safe, and Unique then
                // avoids overwriting an existing file.
                var vp = Unique(Path.Combine(dataDir, FixtureLibrary.Safe(template.Name.Replace(",", ""), "salle")), ".venue.json");
                runtime = Starter.Patch(template, dataDir);
                JsonStore.Save(vp, template);
            }
        }

        // Title: explicit name, else song name (one song), else a default.
        var title = plan.Name.Length switch
        {
            > 0 => plan.Name,
            _ => plan.Theatre ? Loc.T("Ma pièce") : plan.Songs.Count == 1 ? Path.GetFileNameWithoutExtension(plan.Songs[0].Path) : Loc.T("Mon spectacle"),
        };
        // The media folder is named after the show file minus its extension, so a show saved as "X
        // (2).show.json" gets "medias/X (2)" and never shares a folder with another show.
        var showPath = Unique(Path.Combine(dataDir, FixtureLibrary.Safe(title, "show")), ".show.json");
        var media = Path.Combine(dataDir, "medias", Path.GetFileName(showPath)[..^".show.json".Length]);
        Directory.CreateDirectory(media);

        // Copies a file into this show's medias folder and returns its name there.
        var copied = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string CopyToMedia(string src)
        {
            var full = Path.GetFullPath(src);
            if (copied.TryGetValue(full, out var known)) return known;
            var dest = Path.Combine(media, Path.GetFileName(src));
            // The copy is skipped when the source already is the destination, since copying a file
            // onto itself would fail; a file copied earlier for this show keeps its name and the
            // new one gets a numbered name, while any other existing file is overwritten. Only the
            // bare file name is returned for the show to store.
            if (!string.Equals(full, Path.GetFullPath(dest), StringComparison.OrdinalIgnoreCase))
            {
                if (copied.Values.Contains(Path.GetFileName(dest), StringComparer.OrdinalIgnoreCase))
                    dest = Unique(Path.Combine(media, Path.GetFileNameWithoutExtension(src)), Path.GetExtension(src));
                File.Copy(src, dest, true);
            }
            copied[full] = Path.GetFileName(dest);
            return Path.GetFileName(dest);
        }

        Show show;
        string info;
        Result r;
        if (plan.Theatre)
        {
            // Optional sounds: copied into this show's medias folder like songs, and
            // attached to the cue (played by Go).
            foreach (var c in plan.Cues)
                c.Sound = c.Sound is not null && File.Exists(c.Sound) ? CopyToMedia(c.Sound) : null;
            r = Starter.BuildTheatre(runtime, plan.Cues, title, fr);
            show = r.Show;
            info = Loc.T("{0} moments, chacun déclenché par Go (barre d'espace). La note de chaque moment s'affiche dans la conduite pour le régisseur.", plan.Cues.Count);
        }
        else
        {
            // Copy each song next to the show, then build one section per song.
            r = Starter.BuildMusical(plan.Songs.Select(s => new Song(s.Json, CopyToMedia(s.Path), Path.GetFileNameWithoutExtension(s.Path))).ToList(),
                runtime, plan.Mood, plan.Chain, title, fr);
            show = r.Show;
            // Example: songs of 200, 180 and 220 seconds total 600, shown as 10 minutes in the
            // summary.
            var total = plan.Songs.Sum(s => s.Json.Duration);
            info = plan.Songs.Count == 1
                ? Loc.T("{0} BPM, {1} parties, {2:0} secondes. Il démarre dès que vous cliquez ci-dessous ; à la fin, Go (barre d'espace) passe à la scène « Salut » pour les applaudissements.", Math.Round(plan.Songs[0].Json.Bpm), r.Sections, plan.Songs[0].Json.Duration)
                : Loc.T("{0} morceaux, une scène chacun, {1:0} minutes en tout. {2} Une scène « Salut » termine le spectacle.",
                    plan.Songs.Count, total / 60, plan.Chain ? Loc.T("Les morceaux s'enchaînent tout seuls.") : Loc.T("Go (barre d'espace) passe au morceau suivant."));
        }
        // Written only after the build succeeded, so a build failure leaves no show file.
        JsonStore.Save(showPath, show);
        AppLog.Info("premier show", Loc.T("Show « {0} » créé sur la salle « {1} » ({2} parties)", title, runtime.Venue.Name, r.Sections));
        return (showPath, info);
    }

    private static string Unique(string stem, string ext)
    {
        var p = stem + ext;
        // Tries the plain name first, then numbers from 2: "X.show.json", "X (2).show.json", "X
        // (3).show.json" and so on, until no file exists.
        for (var n = 2; File.Exists(p); n++) p = $"{stem} ({n}){ext}";
        return p;
    }
}
