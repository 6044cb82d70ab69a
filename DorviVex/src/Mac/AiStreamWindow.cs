/*
 * Runs a four-step workflow in one window. The operator picks and analyses a music file, chooses
 * which visible patched fixtures take part, builds a text request from the analysis, that
 * selection and optional intentions, then imports a returned .DmxStreaming file and turns it into
 * a new show step. The analysis result and its path are the shared state read by request building,
 * naming and scene creation. The imported file path and its checked length carry an import over to
 * AddScene. A request can only be built after a successful analysis, and a scene can only be added
 * after an import whose check reported it usable.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Render;
using System.Linq;

namespace DorviVex.Mac;

/// <summary>
/// Liaison, côté IA, d'une scène DMX : le logiciel prépare la consigne (le patch réel, la musique
/// analysée, les intentions), l'opérateur la donne à un chat IA et ajoute ensuite le fichier
/// .DmxStreaming rendu en scène du show. Sélection des projecteurs par groupe, nom de fichier dérivé
/// du son, vérification à l'arrivée avec corrections automatiques.
/// </summary>
public sealed class AiStreamWindow : Window
{
    /// <summary>
    /// Static brushes shared by every instance. Warn marks problems in audioInfo and status, and
    /// Muted marks normal progress text.
    /// </summary>
    private static readonly IBrush Fg = new SolidColorBrush(Color.FromRgb(232, 232, 238));
    private static readonly IBrush Muted = new SolidColorBrush(Color.FromRgb(154, 154, 165));
    private static readonly IBrush Warn = new SolidColorBrush(Color.FromRgb(250, 199, 117));
    private static readonly IBrush Panel = new SolidColorBrush(Color.FromRgb(30, 30, 36));

    /// <summary>
    /// Lowercase extensions with two uses: filtering the show media folder, after lowercasing each
    /// file's extension, and building the "*.ext" patterns of the audio file picker.
    /// </summary>
    private static readonly string[] AudioExt = [".wav", ".mp3", ".m4a", ".aac", ".wma", ".flac", ".aif", ".aiff"];

    /// <summary>
    /// Taken from the session once at construction and never replaced afterwards.
    /// </summary>
    private readonly PatchRuntime patch;
    private readonly Show show;
    private readonly string mediaDir;
    /// <summary>
    /// Receives each finished step, so the window never inserts steps into the show itself.
    /// </summary>
    private readonly Action<ShowStep> addStep;

    private readonly ComboBox audioBox;
    private readonly TextBlock audioInfo;
    private readonly StackPanel fixtureList;
    /// <summary>
    /// Holds one pair per visible patched fixture, in patch order. The checkbox state is the only
    /// record of the selection, and it is read by SelectedIds and the group buttons.
    /// </summary>
    private readonly List<(CheckBox Check, PatchedFixture Fixture)> checks = new();
    private readonly TextBlock countText;
    private readonly TextBox intentions;
    private readonly TextBlock status;
    private readonly Button copyBtn, saveBtn, importBtn, addBtn;

    /// <summary>
    /// analysis and analysedPath are cleared together when an analysis starts and set together only
    /// when it succeeds, so a non-null analysis always matches analysedPath.
    /// </summary>
    private AudioAnalysis? analysis;
    /// <summary>
    /// Set while SelectAudio changes the combo box, so that the SelectionChanged handler does not
    /// start a second analysis of the same file.
    /// </summary>
    private bool quietSelect;
    private string? analysedPath;
    /// <summary>
    /// Incremented by each analysis, so that only the most recent one publishes its result.
    /// </summary>
    private int analyseGen;
    /// <summary>
    /// Set only after a check reports the imported stream usable. importedSeconds is the length
    /// that check reported, and it becomes the DMX item duration.
    /// </summary>
    private string? importedFile;
    private double importedSeconds;

    public AiStreamWindow(ShowSession session, Action<ShowStep> addStep)
    {
        // The controls are created first because the handlers and the UpdateCount call below refer
        // to them.
        audioBox = new ComboBox { MinWidth = 300 };
        audioInfo = new TextBlock { Foreground = Muted, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
        fixtureList = new StackPanel();
        countText = new TextBlock { Foreground = Muted, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
        intentions = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 70 };
        status = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Muted, Margin = new Thickness(0, 8, 0, 0) };
        copyBtn = new Button { Content = Loc.T("Copier la consigne"), Padding = new Thickness(10, 3) };
        saveBtn = new Button { Content = Loc.T("Enregistrer la consigne…"), Padding = new Thickness(10, 3), Margin = new Thickness(8, 0, 0, 0) };
        importBtn = new Button { Content = Loc.T("Importer le stream…"), Padding = new Thickness(10, 3) };
        addBtn = new Button { Content = Loc.T("Ajouter une scène avec ce stream"), Padding = new Thickness(10, 3), Margin = new Thickness(8, 0, 0, 0), IsEnabled = false };

        patch = session.Patch;
        show = session.Show;
        mediaDir = session.MediaDir;
        this.addStep = addStep;

        Title = Loc.T("DorviVex {0} — Stream DMX par une IA", DorviVex.App.AppInfo.Version);
        Width = 640;
        Height = 760;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(20, 20, 24));

        var root = new DockPanel { Margin = new Thickness(16) };

        var top = new StackPanel();
        DockPanel.SetDock(top, Dock.Top);
        top.Children.Add(new TextBlock
        {
            Text = Loc.T("DorviVex prépare une consigne décrivant la salle, les projecteurs choisis et la musique (tempo, temps, sections). ")
                 + Loc.T("Collez-la dans un chat IA capable d'exécuter du Python (ChatGPT, Claude, Gemini…), ajoutez-y vos idées si besoin, ")
                 + Loc.T("puis importez ici le fichier .DmxStreaming qu'il vous rend : il est vérifié, corrigé si nécessaire et placé dans une nouvelle scène avec la musique."),
            Foreground = Muted, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10)
        });

        top.Children.Add(Title1(Loc.T("1. Musique")));
        var audioRow = new StackPanel { Orientation = Orientation.Horizontal };
        audioRow.Children.Add(audioBox);
        var browse = new Button { Content = Loc.T("Parcourir…"), Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(8, 2) };
        browse.Click += async (_, _) => await BrowseAudio();
        audioRow.Children.Add(browse);
        top.Children.Add(audioRow);
        top.Children.Add(audioInfo);

        // Musiques déjà dans les médias du show.
        if (Directory.Exists(mediaDir))
        {
            // Only files directly inside the media folder are listed, sorted by full path. The
            // item shows just the file name, while Tag keeps the full path that Analyse receives.
            foreach (string f in Directory.EnumerateFiles(mediaDir)
                .Where(f => AudioExt.Contains(Path.GetExtension(f).ToLowerInvariant())).OrderBy(f => f))
                audioBox.Items.Add(new ComboBoxItem { Content = Path.GetFileName(f), Tag = f });
        }
        audioBox.SelectionChanged += async (_, _) =>
        {
            // Skips selections made by SelectAudio, which runs the analysis itself, and items
            // whose Tag is not a string path.
            if (!quietSelect && audioBox.SelectedItem is ComboBoxItem c && c.Tag is string path)
                await Analyse(path);
        };

        top.Children.Add(Title1(Loc.T("2. Projecteurs concernés")));
        var quick = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
        var all = new Button { Content = Loc.T("Toutes"), Padding = new Thickness(8, 1), Margin = new Thickness(0, 0, 4, 4) };
        var none = new Button { Content = Loc.T("Aucune"), Padding = new Thickness(8, 1), Margin = new Thickness(0, 0, 4, 4) };
        all.Click += (_, _) => { foreach (var c in checks) c.Check.IsChecked = true; };
        none.Click += (_, _) => { foreach (var c in checks) c.Check.IsChecked = false; };
        quick.Children.Add(all);
        quick.Children.Add(none);
        foreach (FixtureGroup f in patch.Venue.Groups)
        {
            var b = new Button { Content = f.Name, Padding = new Thickness(8, 1), Margin = new Thickness(0, 0, 4, 4) };
            ToolTip.SetTip(b, Loc.T("Ajouter ou retirer ce groupe"));
            // Member ids are matched ignoring case. Ids of invisible fixtures have no checkbox, so
            // the button does not affect them.
            var members = new HashSet<string>(f.Fixtures, StringComparer.OrdinalIgnoreCase);
            b.Click += (_, _) =>
            {
                var inGroup = checks.Where(c => members.Contains(c.Fixture.Id)).ToList();
                // If every visible member is already checked, the group is cleared; otherwise all
                // of it is checked. With 3 members of which 2 are checked, go is true and all 3
                // become checked. An empty match makes All() true and go false, so nothing
                // changes.
                bool go = !inGroup.All(c => c.Check.IsChecked == true);
                foreach (var c in inGroup) c.Check.IsChecked = go;
            };
            quick.Children.Add(b);
        }
        quick.Children.Add(countText);
        top.Children.Add(quick);

        // Bas de fenêtre : intentions, sortie de la consigne, retour de l'IA, fermeture.
        var bottom = new StackPanel();
        // Top and bottom are docked, so the ScrollViewer added last fills the height left over
        // with the fixture list.
        DockPanel.SetDock(bottom, Dock.Bottom);
        bottom.Children.Add(Title1(Loc.T("3. Intentions (facultatif)")));
        bottom.Children.Add(intentions);

        var sortie = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        copyBtn.Click += async (_, _) => await CopyRequest();
        saveBtn.Click += async (_, _) => await SaveRequest();
        sortie.Children.Add(copyBtn);
        sortie.Children.Add(saveBtn);
        bottom.Children.Add(sortie);

        var retour = new Border { Background = Panel, Padding = new Thickness(10), Margin = new Thickness(0, 12, 0, 0), CornerRadius = new CornerRadius(6) };
        var retourPanel = new StackPanel();
        retourPanel.Children.Add(new TextBlock { Text = Loc.T("4. Retour de l'IA"), Foreground = Fg, FontWeight = FontWeight.SemiBold });
        var ligne = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        importBtn.Click += async (_, _) => await ImportDialog();
        addBtn.Click += (_, _) => AddScene();
        ligne.Children.Add(importBtn);
        ligne.Children.Add(addBtn);
        retourPanel.Children.Add(ligne);
        retour.Child = retourPanel;
        bottom.Children.Add(retour);

        bottom.Children.Add(status);

        // IsCancel lets Escape trigger this button, which closes the window the same way a click
        // does.
        var close = new Button { Content = Loc.T("Fermer"), MinWidth = 80, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0), IsCancel = true };
        close.Click += (_, _) => Close();
        bottom.Children.Add(close);

        // Projecteurs visibles du patch, tous cochés au départ.
        foreach (PatchedFixture f in patch.Venue.Fixtures.Where(f => !f.Invisible))
        {
            // Every visible fixture starts checked, and each change refreshes the counter.
            var cb = new CheckBox { Content = f.Id + "   " + f.Name, IsChecked = true, Foreground = Fg, Margin = new Thickness(0, 1, 0, 1) };
            cb.IsCheckedChanged += (_, _) => UpdateCount();
            checks.Add((cb, f));
            fixtureList.Children.Add(cb);
        }
        UpdateCount();

        root.Children.Add(top);
        root.Children.Add(bottom);
        // Added after both docked panels because the DockPanel gives its last child the remaining
        // space.
        root.Children.Add(new ScrollViewer
        {
            Content = fixtureList,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
        });
        Content = root;

        // Selecting the first media file here raises SelectionChanged, which starts its analysis
        // once the window is fully built.
        if (audioBox.Items.Count > 0)
            audioBox.SelectedIndex = 0;
    }

    private static TextBlock Title1(string s) => new()
    {
        Text = s,
        Foreground = Fg,
        FontWeight = FontWeight.SemiBold,
        Margin = new Thickness(0, 10, 0, 4)
    };

    /// <summary>
    /// Counts checked boxes against all visible fixtures, for example 5 of 12.
    /// </summary>
    private void UpdateCount() => countText.Text = Loc.T("{0} sur {1}", checks.Count(c => c.Check.IsChecked == true), checks.Count);

    /// <summary>
    /// Ids come out in patch order, not in the order they were ticked.
    /// </summary>
    private List<string> SelectedIds() => checks.Where(c => c.Check.IsChecked == true).Select(c => c.Fixture.Id).ToList();

    private async Task BrowseAudio()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType(Loc.T("Audio")) { Patterns = AudioExt.Select(e => "*" + e).ToArray() }
            ]
        });
        // A cancelled picker, or a file without a local path, leaves the list unchanged.
        if (files.Count == 0 || files[0].TryGetLocalPath() is not { } path)
            return;
        // Adds a new entry on every browse, even for a path already listed. Selecting it raises
        // SelectionChanged, which runs Analyse.
        var item = new ComboBoxItem { Content = Path.GetFileName(path), Tag = path };
        audioBox.Items.Add(item);
        audioBox.SelectedItem = item;
    }

    /// <summary>Analyse le son choisi (métronome, sections). Selection manuelle ou code : la même analyse.</summary>
    private async Task Analyse(string path)
    {
        // Old results are dropped first, so a failed analysis cannot leave the previous track's
        // data behind for the request or the scene.
        analysis = null;
        analysedPath = null;
        audioInfo.Foreground = Muted;
        audioInfo.Text = Loc.T("Analyse de la musique…");
        // Copy and save stay disabled while decoding runs and are re-enabled in finally by the
        // latest analysis. After a failure they still refuse, because BuildRequest finds analysis null.
        copyBtn.IsEnabled = saveBtn.IsEnabled = false;
        int gen = ++analyseGen;
        try
        {
            // Decoding runs on the thread pool so the window stays responsive. The assignments
            // after the await run back on the UI context.
            AudioAnalysis a = await System.Threading.Tasks.Task.Run(() => MacAudioDecode.Analyze(path));
            if (gen != analyseGen)
                return;
            analysis = a;
            analysedPath = path;
            audioInfo.Text = Loc.T("{0:0.0} s, {1:0} BPM, {2} temps, {3} mesures, {4} sections, {5} accents.",
                a.Duration, a.Bpm, a.Beats.Count, a.Downbeats.Count, a.Sections.Count, a.Hits.Count);
        }
        catch (Exception ex)
        {
            if (gen != analyseGen)
                return;
            audioInfo.Foreground = Warn;
            audioInfo.Text = Loc.T("Lecture impossible : {0}", ex.Message);
        }
        finally
        {
            if (gen == analyseGen)
                copyBtn.IsEnabled = saveBtn.IsEnabled = true;
        }
    }

    /// <summary>Nom de base du stream : celui du son s'il y en a un, sûr pour un nom de fichier, sinon celui du show.</summary>
    private string RequestName()
        => MediaName(analysedPath is null ? show.Name : Path.GetFileNameWithoutExtension(analysedPath)) + "-ia";

    /// <summary>
    /// Builds an ASCII, lowercase, dash-separated base name. RequestName then appends "-ia", so the
    /// 40-character cap applies to the base only. For "Été 2!", FormD splits É and é into base
    /// letters plus combining accents, and the accents are dropped. The remaining characters "Ete
    /// 2!" map to "ete-2-", repeated dashes collapse, and the trim gives "ete-2", so the request
    /// name is "ete-2-ia".
    /// </summary>
    private static string MediaName(string s)
    {
        var sb = new System.Text.StringBuilder();
        // Characters that are not ASCII letters or digits become '-'. This includes non-ASCII
        // letters that FormD does not split into a base letter and a mark.
        foreach (char c in s.Normalize(System.Text.NormalizationForm.FormD))
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(char.IsLetterOrDigit(c) && c < 128 ? char.ToLowerInvariant(c) : '-');
        string r = System.Text.RegularExpressions.Regex.Replace(sb.ToString(), "-+", "-").Trim('-');
        // A name with no usable characters becomes "show", and longer results are cut to their
        // first 40 characters.
        return r.Length == 0 ? "show" : (r.Length <= 40 ? r : r[..40]);
    }

    /// <summary>
    /// Returns null with a warning in status when there is no analysis or no fixture is checked.
    /// Otherwise it overwrites status with the request size, and copy and save then append their
    /// own line to it.
    /// </summary>
    private string? BuildRequest()
    {
        if (analysis is null)
        {
            status.Foreground = Warn;
            status.Text = Loc.T("Choisissez d'abord la musique.");
            return null;
        }
        var ids = SelectedIds();
        if (ids.Count == 0)
        {
            status.Foreground = Warn;
            status.Text = Loc.T("Aucun projecteur sélectionné.");
            return null;
        }
        // The rig is rebuilt from the current checkboxes on every call, so the request reflects
        // the selection at the moment of copying or saving.
        AiRig rig = AiRig.Build(patch, ids);
        string text = AiStreamPrompt.Build(patch, rig, analysis, new AiStreamPrompt.Options
        {
            Name = RequestName(),
            Intentions = intentions.Text ?? "",
            ShowTitle = show.Name
        });
        status.Foreground = Muted;
        // rig.Skipped holds ids left out of the rig. They are listed so the operator sees that the
        // request covers fewer fixtures than were checked.
        status.Text = Loc.T("Consigne : {0} caractères, {1} projecteurs, {2} canaux.", text.Length, rig.Fixtures.Count, rig.ChannelMap.Count)
                     + (rig.Skipped.Count > 0 ? " " + Loc.T("Ignorés (définition introuvable ou adresse hors univers) : {0}.", string.Join(", ", rig.Skipped)) : "");
        return text;
    }

    private async Task CopyRequest()
    {
        string? text = BuildRequest();
        if (text is null)
            return;
        try
        {
            // A missing clipboard is raised as an exception so it takes the same warning path as a
            // failed copy.
            if (Clipboard is not { } cb)
                throw new InvalidOperationException(Loc.T("Presse-papiers indisponible."));
            await cb.SetTextAsync(text);
            // Appended after a newline so the summary written by BuildRequest stays visible.
            status.Text += "\n" + Loc.T("Copiée : collez-la dans le chat IA. S'il refuse un message aussi long, enregistrez-la et joignez le fichier.");
        }
        catch (Exception ex)
        {
            status.Foreground = Warn;
            status.Text = ex.Message;
        }
    }

    private async Task SaveRequest()
    {
        string? text = BuildRequest();
        if (text is null)
            return;
        // The suggested name reuses RequestName, for example "ete-2-ia-consigne.md".
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            SuggestedFileName = RequestName() + "-consigne.md",
            DefaultExtension = "md",
            FileTypeChoices =
            [
                new FilePickerFileType("Markdown") { Patterns = ["*.md"] },
                new FilePickerFileType(Loc.T("Texte")) { Patterns = ["*.txt"] }
            ]
        });
        if (file?.TryGetLocalPath() is not { } path)
            return;
        try
        {
            // Replaces any existing file at the chosen path.
            File.WriteAllText(path, text);
            status.Text += "\n" + Loc.T("Enregistrée : {0}", path);
        }
        catch (Exception ex)
        {
            status.Foreground = Warn;
            status.Text = ex.Message;
        }
    }

    /// <summary>Choisit dans l'explorateur le stream rendu par l'IA : il est vérifié puis copié dans les médias du show.</summary>
    private async Task ImportDialog()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("DMX streaming") { Patterns = ["*.DmxStreaming"] }]
        });
        if (files.Count == 0 || files[0].TryGetLocalPath() is not { } path)
            return;
        await Import(path);
    }

    /// <summary>
    /// The check uses the fixtures checked at this moment, which should match those the request was
    /// built from. Any earlier import is discarded first, so a failed or refused import leaves the
    /// add button disabled.
    /// </summary>
    public async Task Import(string path)
    {
        importedFile = null;
        addBtn.IsEnabled = false;
        List<string> ids = SelectedIds();
        if (ids.Count == 0)
        {
            status.Foreground = Warn;
            status.Text = Loc.T("Aucun projecteur sélectionné.");
            return;
        }
        // For "mix.DmxStreaming" when a file of that name is already in the media folder, the loop
        // tries mix-2, mix-3 and so on until it finds a free name. A source already at the target
        // path also counts as taken, so the destination handed to the check is never the input
        // file itself. Full paths are compared ignoring case.
        Directory.CreateDirectory(mediaDir);
        string baseName = Path.GetFileNameWithoutExtension(path);
        string outPath = Path.Combine(mediaDir, baseName + ".DmxStreaming");
        int n = 2;
        while (File.Exists(outPath) || string.Equals(Path.GetFullPath(outPath), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))
        {
            outPath = Path.Combine(mediaDir, $"{baseName}-{n}.DmxStreaming");
            n++;
        }
        status.Foreground = Muted;
        status.Text = Loc.T("Vérification du stream…");
        importBtn.IsEnabled = false;
        try
        {
            AiRig rig = AiRig.Build(patch, ids);
            // Passes the analysed music length when there is one, and null when no analysis
            // succeeded.
            double? secs = analysis?.Duration;
            // The check runs off the UI thread and is given the source, the rig and the
            // destination. Its report alone decides whether the import goes on.
            AiStreamCheck.Report report = await System.Threading.Tasks.Task.Run(() => AiStreamCheck.Check(rig, path, secs, outPath));
            // A usable stream that still has warnings is shown in the warning colour.
            status.Foreground = report.Usable && report.Warnings.Count == 0 ? Muted : Warn;
            status.Text = AiStreamCheck.Summary(report);
            if (!report.Usable)
            {
                // outPath was handed to the check as its destination, so an unusable result has
                // that file removed. An error while deleting is ignored so the report stays on
                // screen.
                try { File.Delete(outPath); } catch { }
                return;
            }
            importedFile = outPath;
            importedSeconds = report.Seconds;
            status.Text += "\n" + Loc.T("Copie vérifiée : {0}", Path.GetFileName(outPath));
            addBtn.IsEnabled = true;
        }
        catch (Exception ex)
        {
            status.Foreground = Warn;
            status.Text = ex.Message;
        }
        finally
        {
            // The import button comes back in every case, including exceptions.
            importBtn.IsEnabled = true;
        }
    }

    /// <summary>
    /// Ajoute au show une scène : une piste DMX au minutage du stream et, si un son a été analysé,
    /// une piste audio avec cette musique. Retourne true si la scène est créée.
    /// </summary>
    public bool AddScene()
    {
        // Without a usable import there is nothing to add, so the method returns false.
        if (importedFile is null)
            return false;
        // The step is named after the analysed music when there is one, and otherwise after the
        // imported stream file.
        var step = new ShowStep { Name = Loc.T("IA : {0}", analysedPath is null ? Path.GetFileNameWithoutExtension(importedFile) : Path.GetFileNameWithoutExtension(analysedPath)) };
        // The DMX item starts at 0 and lasts the checked stream length rounded to hundredths, so
        // 183.456 s gives 183.46. Ref holds only the file name, since the checked copy already
        // sits in the media folder.
        step.Tracks.Add(new Track
        {
            Name = "DMX IA",
            Items = { new TimelineItem { Type = "dmx", Start = 0, Duration = System.Math.Round(importedSeconds, 2), Ref = Path.GetFileName(importedFile) } }
        });
        if (analysedPath is not null)
        {
            string name = Path.GetFileName(analysedPath);
            string audioTarget = Path.Combine(mediaDir, name);
            try
            {
                // The music is copied into the media folder unless it already is that file or a
                // file of that name exists there. In every case the step then refers to it by name
                // only.
                if (!string.Equals(Path.GetFullPath(analysedPath), Path.GetFullPath(audioTarget), StringComparison.OrdinalIgnoreCase) && !File.Exists(audioTarget))
                    File.Copy(analysedPath, audioTarget);
            }
            catch (Exception ex)
            {
                status.Foreground = Warn;
                status.Text = ex.Message;
                // A failed copy returns before addStep, so no partly built step reaches the show.
                return false;
            }
            // The audio item lasts the analysed music length rounded to hundredths, independently
            // of the DMX item length.
            step.Tracks.Add(new Track { Name = Loc.T("Son"), Items = { new TimelineItem { Type = "media", Start = 0, Duration = System.Math.Round(analysis?.Duration ?? importedSeconds, 2), Ref = name } } });
        }
        addStep(step);
        status.Text += "\n" + Loc.T("Scène « {0} » ajoutée au show.", step.Name);
        // Disabled after adding so that one click adds exactly one step.
        addBtn.IsEnabled = false;
        return true;
    }

    /// <summary>Choisit un son par son nom (médias du show) ou son chemin, et l'analyse.</summary>
    public async System.Threading.Tasks.Task SelectAudio(string nameOrPath)
    {
        // Matches either the displayed file name or the full path kept in Tag, ignoring case; the
        // first match wins.
        foreach (ComboBoxItem c in audioBox.Items.OfType<ComboBoxItem>())
        {
            if (string.Equals(c.Content as string, nameOrPath, StringComparison.OrdinalIgnoreCase)
                || string.Equals(c.Tag as string, nameOrPath, StringComparison.OrdinalIgnoreCase))
            {
                // quietSelect brackets the selection change so the handler skips it, leaving this
                // method to await the only analysis itself.
                quietSelect = true;
                audioBox.SelectedItem = c;
                quietSelect = false;
                await Analyse((string)c.Tag!);
                return;
            }
        }
        // A name that matches no entry and is not an existing file leaves the selection and status
        // untouched.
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
    /// Gives the same result as the buttons, with the same status updates and the same null cases.
    /// </summary>
    public string? RequestText() => BuildRequest();
    public string StatusText => status.Text ?? "";
}
