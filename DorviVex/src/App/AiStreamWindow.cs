/*
 * A window that turns a piece of music and a set of checked fixtures into a text request for an
 * AI, then imports the .DmxStreaming file that comes back and adds it to the show as a new step.
 * Choosing a track runs AudioAnalysis on a worker thread, and a generation counter drops results
 * that a newer choice has overtaken. BuildRequest needs both a finished analysis and at least one
 * checked fixture. It feeds AiRig and AiStreamPrompt, and its result is copied or saved. Import
 * checks the returned file against a rig built from the current checks and writes a verified copy
 * into the media folder. AddScene turns that copy, plus the music, into a ShowStep passed to the
 * addStep callback.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Render;
using Microsoft.Win32;

namespace DorviVex.App;

// La fenêtre « Stream DMX par une IA ». Tout le principe est expliqué à l'utilisateur dans la
// fenêtre : pour chaque musique et chaque ensemble de projecteurs, DorviVex écrit une consigne
// autonome (description de l'installation + description analytique de la musique),
// l'utilisateur la colle dans l'IA de son choix, récupère le fichier .DmxStreaming, et le
// réimporte ici : il est vérifié, placé dans le dossier média du show cible, puis ajouté comme
// scène avec la musique.
public sealed class AiStreamWindow : Window
{
    static readonly Brush Fg = new SolidColorBrush(Color.FromRgb(232, 232, 238));
    static readonly Brush Muted = new SolidColorBrush(Color.FromRgb(154, 154, 165));
    static readonly Brush Warn = new SolidColorBrush(Color.FromRgb(250, 199, 117));
    static readonly Brush Panel = new SolidColorBrush(Color.FromRgb(30, 30, 36));

    /// <summary>
    /// Lowercase; file extensions are lowered before comparison. BrowseAudio's dialog filter lists
    /// the same formats.
    /// </summary>
    static readonly string[] AudioExt = { ".wav", ".mp3", ".m4a", ".aac", ".wma", ".flac" };

    readonly PatchRuntime patch;
    readonly Show show;
    readonly string mediaDir;
    readonly Action<ShowStep> addStep;
    readonly ComboBox audioBox;
    readonly TextBlock audioInfo;
    readonly StackPanel fixtureList;
    readonly List<(CheckBox Check, PatchedFixture Fixture)> checks = new();
    readonly TextBlock countText;
    readonly TextBox intentions;
    readonly TextBlock status;
    readonly Button copyBtn, saveBtn, importBtn, addBtn;

    AudioAnalysis? analysis;
    /// <summary>
    /// Set while SelectAudio changes the combo box itself, so the SelectionChanged handler does not
    /// start a second analysis alongside the one SelectAudio awaits.
    /// </summary>
    bool quietSelect;
    /// <summary>
    /// Also read by the finally block of Analyse: only the most recent run re-enables the export
    /// buttons.
    /// </summary>
    int analyseGen;                // numéro de la dernière analyse lancée
    string? analysedPath;          // musique analysée (nom sur la fiche, nom de la consigne, import)
    string? importedFile;          // fichier vérifié, copié dans le dossier média du show cible
    double importedSeconds;

    public AiStreamWindow(PatchRuntime patch, Show show, string mediaDir, Action<ShowStep> addStep)
    {
        this.patch = patch;
        this.show = show;
        this.mediaDir = mediaDir;
        this.addStep = addStep;

        Title = Loc.T("DorviVex {0} — Stream DMX par une IA", "2026.296");
        Width = 640;
        Height = 760;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(20, 20, 24));
        if (MainWindow.AppIcon is not null) Icon = MainWindow.AppIcon;

        var root = new DockPanel { Margin = new Thickness(16) };

        var head = new StackPanel();
        DockPanel.SetDock(head, Dock.Top);
        head.Children.Add(new TextBlock
        {
            Foreground = Muted,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10),
            // Le principe, expliqué à l'utilisateur.
            Text = Loc.T("DorviVex prépare une consigne décrivant la salle, les projecteurs choisis et la musique (tempo, temps, sections). ")
                 + Loc.T("Collez-la dans un chat IA capable d'exécuter du Python (ChatGPT, Claude, Gemini…), ajoutez-y vos idées si besoin, ")
                 + Loc.T("puis importez ici le fichier .DmxStreaming qu'il vous rend : il est vérifié, corrigé si nécessaire et placé dans une nouvelle scène avec la musique."),
        });

        // --- 1. Musique ---
        head.Children.Add(Title1(Loc.T("1. Musique")));
        var musicRow = new StackPanel { Orientation = Orientation.Horizontal };
        audioBox = new ComboBox { MinWidth = 300 };
        musicRow.Children.Add(audioBox);
        var browse = new Button { Content = Loc.T("Parcourir…"), Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(8, 2, 8, 2) };
        browse.Click += (_, _) => BrowseAudio();
        musicRow.Children.Add(browse);
        head.Children.Add(musicRow);
        audioInfo = new TextBlock { Foreground = Muted, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
        head.Children.Add(audioInfo);

        // Only files directly in the media folder are listed, sorted by path. Each item's Tag
        // carries the full path used for analysis and import.
        if (Directory.Exists(mediaDir))
            foreach (string f in Directory.EnumerateFiles(mediaDir)
                .Where(f => AudioExt.Contains(Path.GetExtension(f).ToLowerInvariant())).OrderBy(f => f))
                audioBox.Items.Add(new ComboBoxItem { Content = Path.GetFileName(f), Tag = f });
        // With quietSelect false, any selection, including the automatic first one in the
        // constructor, starts a new analysis. Analyse catches its own errors, so nothing escapes
        // this async handler.
        audioBox.SelectionChanged += async (_, _) =>
        {
            if (!quietSelect && audioBox.SelectedItem is ComboBoxItem { Tag: string p }) await Analyse(p);
        };

        // --- 2. Projecteurs ---
        head.Children.Add(Title1(Loc.T("2. Projecteurs concernés")));
        var group = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
        var all = new Button { Content = Loc.T("Toutes"), Padding = new Thickness(8, 1, 8, 1), Margin = new Thickness(0, 0, 4, 4) };
        var none = new Button { Content = Loc.T("Aucune"), Padding = new Thickness(8, 1, 8, 1), Margin = new Thickness(0, 0, 4, 4) };
        all.Click += (_, _) => { foreach (var c in checks) c.Check.IsChecked = true; };
        none.Click += (_, _) => { foreach (var c in checks) c.Check.IsChecked = false; };
        group.Children.Add(all);
        group.Children.Add(none);
        foreach (var g in patch.Venue.Groups)
        {
            var b = new Button { Content = g.Name, Padding = new Thickness(8, 1, 8, 1), Margin = new Thickness(0, 0, 4, 4), ToolTip = Loc.T("Ajouter ou retirer ce groupe") };
            var members = new HashSet<string>(g.Fixtures, StringComparer.OrdinalIgnoreCase);
            // Toggles the whole group. If every listed member is checked, all are unchecked;
            // otherwise all are checked. Example: 3 members with 2 checked become 3 checked, and a
            // second click unchecks all 3. Matching is on fixture id, ignoring case, and members
            // that are invisible fixtures have no checkbox.
            b.Click += (_, _) =>
            {
                var inGroup = checks.Where(c => members.Contains(c.Fixture.Id)).ToList();
                bool allSet = !inGroup.All(c => c.Check.IsChecked == true);
                foreach (var c in inGroup) c.Check.IsChecked = allSet;
            };
            group.Children.Add(b);
        }
        group.Children.Add(countText = new TextBlock { Foreground = Muted, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) });
        head.Children.Add(group);

        fixtureList = new StackPanel();
        // Invisible fixtures get no checkbox, so they can never be part of the request or the
        // import check. Every listed fixture starts checked.
        foreach (var f in patch.Venue.Fixtures.Where(f => !f.Invisible))
        {
            var ck = new CheckBox { Content = $"{f.Id}   {f.Name}", IsChecked = true, Foreground = Fg, Margin = new Thickness(0, 1, 0, 1) };
            ck.Checked += (_, _) => UpdateCount();
            ck.Unchecked += (_, _) => UpdateCount();
            checks.Add((ck, f));
            fixtureList.Children.Add(ck);
        }
        UpdateCount();

        // --- 3. Intentions + boutons d'export (pied de fenêtre) ---
        var footer = new StackPanel();
        DockPanel.SetDock(footer, Dock.Bottom);
        footer.Children.Add(Title1(Loc.T("3. Intentions (facultatif)")));
        intentions = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 70,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        footer.Children.Add(intentions);
        var exportRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        copyBtn = new Button { Content = Loc.T("Copier la consigne"), Padding = new Thickness(10, 3, 10, 3) };
        saveBtn = new Button { Content = Loc.T("Enregistrer la consigne…"), Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(8, 0, 0, 0) };
        copyBtn.Click += (_, _) => CopyRequest();
        saveBtn.Click += (_, _) => SaveRequest();
        exportRow.Children.Add(copyBtn);
        exportRow.Children.Add(saveBtn);
        footer.Children.Add(exportRow);

        // --- 4. Retour de l'IA ---
        var back = new Border { Background = Panel, CornerRadius = new CornerRadius(6), Padding = new Thickness(10), Margin = new Thickness(0, 12, 0, 0) };
        var backStack = new StackPanel();
        backStack.Children.Add(new TextBlock { Text = Loc.T("4. Retour de l'IA"), Foreground = Fg, FontWeight = FontWeights.SemiBold });
        var retRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        importBtn = new Button { Content = Loc.T("Importer le stream…"), Padding = new Thickness(10, 3, 10, 3) };
        addBtn = new Button { Content = Loc.T("Ajouter une scène avec ce stream"), Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(8, 0, 0, 0), IsEnabled = false };
        importBtn.Click += async (_, _) => await ImportDialog();
        addBtn.Click += (_, _) => AddScene();
        retRow.Children.Add(importBtn);
        retRow.Children.Add(addBtn);
        backStack.Children.Add(retRow);
        back.Child = backStack;
        footer.Children.Add(back);

        status = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Muted, Margin = new Thickness(0, 8, 0, 0) };
        footer.Children.Add(status);
        var close = new Button { Content = Loc.T("Fermer"), MinWidth = 80, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0), IsCancel = true };
        close.Click += (_, _) => Close();
        footer.Children.Add(close);

        root.Children.Add(head);
        root.Children.Add(footer);
        // Added last, so it fills the space between the docked header and footer; only the fixture
        // list scrolls.
        root.Children.Add(new ScrollViewer { Content = fixtureList, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;

        // Première musique du dossier, analysée tout de suite.
        if (audioBox.Items.Count > 0) audioBox.SelectedIndex = 0;
    }

    TextBlock Title1(string s) => new() { Text = s, Foreground = Fg, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 4) };

    void UpdateCount() => countText.Text = Loc.T("{0} sur {1}", checks.Count(c => c.Check.IsChecked == true), checks.Count);

    List<string> SelectedIds() => checks.Where(c => c.Check.IsChecked == true).Select(c => c.Fixture.Id).ToList();

    void BrowseAudio()
    {
        var dlg = new OpenFileDialog { Filter = Loc.T("Audio") + "|*.wav;*.mp3;*.m4a;*.aac;*.wma;*.flac" };
        if (dlg.ShowDialog(this) != true) return;
        var item = new ComboBoxItem { Content = Path.GetFileName(dlg.FileName), Tag = dlg.FileName };
        audioBox.Items.Add(item);
        audioBox.SelectedItem = item;
    }

    // Analyse de la musique (durée, BPM, temps, sections) : la description de la musique n'étant
    // donnée qu'à l'IA, elle doit correspondre au fichier copié dans le show cible.
    async Task Analyse(string path)
    {
        // analysis and analysedPath are cleared before the await, so while this runs BuildRequest
        // refuses ("choose the music first") and the export buttons are disabled.
        int gen = ++analyseGen;
        analysis = null;
        analysedPath = null;
        audioInfo.Foreground = Muted;
        audioInfo.Text = Loc.T("Analyse de la musique…");
        copyBtn.IsEnabled = saveBtn.IsEnabled = false;
        try
        {
            var a = await Task.Run(() => AudioAnalysis.Analyze(path));
            // A newer Analyse call has changed analyseGen during the await; this result is dropped
            // so it cannot replace the newer track's data.
            if (gen != analyseGen) return;
            analysis = a;
            analysedPath = path;
            audioInfo.Text = Loc.T("{0:0.0} s, {1:0} BPM, {2} temps, {3} mesures, {4} sections, {5} accents.",
                a.Duration, a.Bpm, a.Beats.Count, a.Downbeats.Count, a.Sections.Count, a.Hits.Count);
        }
        catch (Exception ex)
        {
            // After a failure, analysis stays null but the buttons are re-enabled, so a request
            // attempt reports the missing music instead of doing nothing.
            if (gen != analyseGen) return;
            audioInfo.Foreground = Warn;
            audioInfo.Text = Loc.T("Lecture impossible : {0}", ex.Message);
        }
        finally { if (gen == analyseGen) copyBtn.IsEnabled = saveBtn.IsEnabled = true; }
    }

    // Nom de média : dérivé de la musique, sinon du show. Sert à nommer la consigne.
    string RequestName() => MediaName(analysedPath is null ? show.Name : Path.GetFileNameWithoutExtension(analysedPath)) + "-ia";

    /// <summary>
    /// Builds a lowercase ASCII slug. FormD decomposition separates accents into non-spacing marks,
    /// which are dropped. Any other character that is not an ASCII letter or digit becomes '-',
    /// runs of '-' collapse, and ends are trimmed. Example: "Été Final" gives "ete-final", and
    /// RequestName adds "-ia". The result is cut to 40 characters, and an empty result becomes
    /// "show".
    /// </summary>
    static string MediaName(string s)
    {
        var sb = new System.Text.StringBuilder();
        string norm = s.Normalize(System.Text.NormalizationForm.FormD);
        foreach (char c in norm)
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(char.IsLetterOrDigit(c) && c < 128 ? char.ToLowerInvariant(c) : '-');
        string t = System.Text.RegularExpressions.Regex.Replace(sb.ToString(), "-+", "-").Trim('-');
        return t.Length == 0 ? "show" : (t.Length > 40 ? t[..40] : t);
    }

    // Consigne construite (audio + intentions), ou null si un préalable manque (musique, projecteurs).
    string? BuildRequest()
    {
        // Each refusal writes its reason into status and returns null. The copy and save actions
        // stop there.
        if (analysis is null) { status.Foreground = Warn; status.Text = Loc.T("Choisissez d'abord la musique."); return null; }
        var ids = SelectedIds();
        if (ids.Count == 0) { status.Foreground = Warn; status.Text = Loc.T("Aucun projecteur sélectionné."); return null; }

        var rig = AiRig.Build(patch, ids);
        string req = AiStreamPrompt.Build(patch, rig, analysis, new AiStreamPrompt.Options
        {
            Name = RequestName(),
            Intentions = intentions.Text,
            ShowTitle = show.Name,
        });
        status.Foreground = Muted;
        // Fixtures that AiRig could not place are named here, so the user sees which checked ones
        // are missing from the request.
        status.Text = Loc.T("Consigne : {0} caractères, {1} projecteurs, {2} canaux.", req.Length, rig.Fixtures.Count, rig.ChannelMap.Count)
            + (rig.Skipped.Count > 0 ? " " + Loc.T("Ignorés (définition introuvable ou adresse hors univers) : {0}.", string.Join(", ", rig.Skipped)) : "");
        return req;
    }

    void CopyRequest()
    {
        string? req = BuildRequest();
        if (req is null) return;
        // A clipboard failure is shown in status and skips the confirmation line.
        try { Clipboard.SetText(req); }
        catch (Exception ex) { status.Foreground = Warn; status.Text = ex.Message; return; }
        // Appended to the summary that BuildRequest just wrote into status.
        status.Text += "\n" + Loc.T("Copiée : collez-la dans le chat IA. S'il refuse un message aussi long, enregistrez-la et joignez le fichier.");
    }

    void SaveRequest()
    {
        string? req = BuildRequest();
        if (req is null) return;
        var dlg = new SaveFileDialog { Filter = "Markdown|*.md|" + Loc.T("Texte") + "|*.txt", FileName = RequestName() + "-consigne.md" };
        if (dlg.ShowDialog(this) != true) return;
        try { File.WriteAllText(dlg.FileName, req); }
        catch (Exception ex) { status.Foreground = Warn; status.Text = ex.Message; return; }
        status.Text += "\n" + Loc.T("Enregistrée : {0}", dlg.FileName);
    }

    async Task ImportDialog()
    {
        var dlg = new OpenFileDialog { Filter = "DMX streaming|*.DmxStreaming" };
        if (dlg.ShowDialog(this) != true) return;
        await Import(dlg.FileName);
    }

    // Import du fichier rendu par l'IA : validation, copie dans le dossier média du show cible
    // (nom sans collision), puis le bouton « Ajouter une scène ».
    public async Task Import(string path)
    {
        // Cleared before any check, so a failed or refused import cannot leave an earlier verified
        // file available to AddScene.
        importedFile = null;
        addBtn.IsEnabled = false;
        var ids = SelectedIds();
        // The stream is checked against the rig built from the fixtures checked now, so at least
        // one is required.
        if (ids.Count == 0) { status.Foreground = Warn; status.Text = Loc.T("Aucun projecteur sélectionné."); return; }

        Directory.CreateDirectory(mediaDir);
        string baseName = Path.GetFileNameWithoutExtension(path);
        string outPath = Path.Combine(mediaDir, baseName + ".DmxStreaming");
        // Picks a destination that neither exists nor is the source file itself, so re-importing a
        // file already in the media folder never writes over it. Example: with "show.DmxStreaming"
        // present, "show-2", then "show-3", is tried.
        for (int i = 2; File.Exists(outPath) || string.Equals(Path.GetFullPath(outPath), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase); i++)
            outPath = Path.Combine(mediaDir, $"{baseName}-{i}.DmxStreaming");

        status.Foreground = Muted;
        status.Text = Loc.T("Vérification du stream…");
        importBtn.IsEnabled = false;
        try
        {
            var rig = AiRig.Build(patch, ids);
            // Null when no analysis is available, in which case the check gets no music duration
            // to compare against.
            double? secs = analysis?.Duration;
            // The check runs on a worker thread and is given outPath as the destination of the
            // verified copy.
            var report = await Task.Run(() => AiStreamCheck.Check(rig, path, secs, outPath));
            status.Foreground = report.Usable && report.Warnings.Count == 0 ? Muted : Warn;
            status.Text = AiStreamCheck.Summary(report);
            if (!report.Usable)
            {
                // A file already written to outPath by a refused check is removed, so no unusable
                // copy stays in the media folder.
                try { File.Delete(outPath); } catch { }
                return;
            }
            importedFile = outPath;
            // The duration measured by the check becomes the length of the DMX item in AddScene.
            importedSeconds = report.Seconds;
            status.Text += "\n" + Loc.T("Copie vérifiée : {0}", Path.GetFileName(outPath));
            addBtn.IsEnabled = true;
        }
        catch (Exception ex) { status.Foreground = Warn; status.Text = ex.Message; }
        finally { importBtn.IsEnabled = true; }
    }

    // Ajoute une scène = une étape du show courant : piste DMX avec le stream importé (durée
    // mesurée) + piste son avec la musique. Le son est copié s'il est absent du dossier.
    public bool AddScene()
    {
        // Returns false when no verified import is pending.
        if (importedFile is null) return false;
        var step = new ShowStep
        {
            Name = Loc.T("IA : {0}", analysedPath is null ? Path.GetFileNameWithoutExtension(importedFile) : Path.GetFileNameWithoutExtension(analysedPath)),
        };
        step.Tracks.Add(new Track
        {
            Name = "DMX IA",
            Items = { new TimelineItem { Type = "dmx", Start = 0, Duration = Math.Round(importedSeconds, 2), Ref = Path.GetFileName(importedFile) } },
        });
        if (analysedPath is not null)
        {
            string audioName = Path.GetFileName(analysedPath);
            string audioDest = Path.Combine(mediaDir, audioName);
            // Copied only when the music is not already that file and no file of that name exists
            // there. An existing file with the same name is kept and referenced as it is.
            if (!string.Equals(Path.GetFullPath(analysedPath), Path.GetFullPath(audioDest), StringComparison.OrdinalIgnoreCase)
                && !File.Exists(audioDest))
                File.Copy(analysedPath, audioDest);
            step.Tracks.Add(new Track
            {
                Name = Loc.T("Son"),
                Items = { new TimelineItem { Type = "media", Start = 0, Duration = Math.Round(analysis?.Duration ?? importedSeconds, 2), Ref = audioName } },
            });
        }
        addStep(step);
        status.Text += "\n" + Loc.T("Scène « {0} » ajoutée au show.", step.Name);
        // Disabled after adding, so one click adds one step per import.
        addBtn.IsEnabled = false;
        return true;
    }

    // Tests : piloter la fenêtre sans passer par les dialogues de fichiers.
    public async Task SelectAudio(string nameOrPath)
    {
        // Matches either the displayed file name or the full path, ignoring case. The selection is
        // made under quietSelect and the analysis is awaited here, so the caller sees its result.
        // A path not in the list is added if the file exists. Otherwise nothing happens.
        foreach (ComboBoxItem i in audioBox.Items)
            if ((i.Content as string)?.Equals(nameOrPath, StringComparison.OrdinalIgnoreCase) == true
                || (i.Tag as string)?.Equals(nameOrPath, StringComparison.OrdinalIgnoreCase) == true)
            {
                quietSelect = true;
                audioBox.SelectedItem = i;
                quietSelect = false;
                await Analyse((string)i.Tag!);
                return;
            }
        if (File.Exists(nameOrPath))
        {
            var item = new ComboBoxItem { Content = Path.GetFileName(nameOrPath), Tag = nameOrPath };
            quietSelect = true;
            audioBox.Items.Add(item);
            audioBox.SelectedItem = item;
            quietSelect = false;
            await Analyse(nameOrPath);
        }
    }

    /// <summary>
    /// Same as BuildRequest, including the messages it writes into status.
    /// </summary>
    public string? RequestText() => BuildRequest();
    public string StatusText => status.Text;
}
