/*
 * Builds a WPF dialog that guides the user through making a show with an outside text generator.
 * Sound files are copied into a per-show media folder. A prompt built from the venue patch and
 * that folder's contents goes to the clipboard, and the pasted answer is parsed and checked before
 * it is saved. EnsureBase fixes the folder name once, from the show name, and adding files,
 * prompting, checking and creating all read that folder through MediaDir. Check stores its report
 * in last and enables the create button only when the report is Ok; any edit to the answer clears
 * both, and Automate drives the same steps from string commands.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Win32;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Qlc;
using DorviVex.Core.Render;

namespace DorviVex.App;

/// <summary>
/// AI show assembler: an AI (ChatGPT, Gemini, Claude, Le Chat…) writes the show
/// from your text or your conduct. You give DorviVex your audio files, copy the
/// instructions for the AI, paste its answer back, verify it, then create the show.
/// </summary>
public sealed class AiShowWindow : Window
{
    /// <summary>
    /// Accent marks success and the copy notice; Bad marks parse failures and errors in the report.
    /// </summary>
    private static readonly Brush Accent = new SolidColorBrush(Color.FromRgb(52, 225, 255));
    private static readonly Brush Bad = new SolidColorBrush(Color.FromRgb(255, 107, 107));

    private readonly PatchRuntime patch;
    private readonly string dataDir;
    private readonly Action<string> opened;
    /// <summary>
    /// Read once at construction, so the prompt and Build use the same language flag.
    /// </summary>
    private readonly bool fr = Loc.Current == "fr";
    private readonly TextBox name = new() { Width = 320, Padding = new Thickness(3) };
    private readonly ListBox files = new() { Height = 120 };
    private readonly TextBox answer = new()
    {
        Height = 170,
        AcceptsReturn = true,
        AcceptsTab = true,
        TextWrapping = TextWrapping.NoWrap,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
        FontFamily = new System.Windows.Media.FontFamily("Consolas"),
    };
    private readonly TextBlock copied = new() { Foreground = Accent, Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock report = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
    private readonly Button create = new() { Padding = new Thickness(18, 4, 18, 4), FontWeight = System.Windows.FontWeights.SemiBold, IsEnabled = false };
    /// <summary>
    /// Null until EnsureBase runs; after that it names both the media subfolder and the default
    /// show file name.
    /// </summary>
    private string? mediaBase;
    /// <summary>
    /// Result of the latest Check; set back to null whenever the answer text changes, and read by
    /// Create and Automate.
    /// </summary>
    private AiShow.Report? last;

    /// <summary>
    /// The null-forgiving operator only silences the warning: Path.Combine throws on a null
    /// segment, so callers must run EnsureBase first.
    /// </summary>
    private string MediaDir => Path.Combine(dataDir, "medias", mediaBase!);

    public AiShowWindow(PatchRuntime patch, string dataDir, Action<string> opened)
    {
        this.patch = patch;
        this.dataDir = dataDir;
        this.opened = opened;
        DmxUi.Dress(this, Loc.T("Créer un show avec une IA"), MainWindow.AppIcon);
        Width = 860;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.CanMinimize;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        AllowDrop = true;
        // Drops that are not file lists are ignored; dropped folders are filtered out later
        // because File.Exists is false for directories.
        Drop += (_, e) => { if (e.Data.GetData(System.Windows.DataFormats.FileDrop) is string[] paths) AddFiles(paths); };

        StackPanel root = new() { Margin = new Thickness(20, 14, 20, 14) };
        root.Children.Add(new TextBlock { Text = Loc.T("Une IA (ChatGPT, Gemini, Claude, Le Chat…) écrit le show à partir de votre texte ou de votre conduite : lumière, sons, robots et masques. DorviVex lui donne tout ce qu'elle doit savoir de la salle, puis vérifie sa réponse avant de créer le show."), Foreground = DmxUi.Muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });
        StackPanel row1 = new() { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        row1.Children.Add(DmxUi.Caption(Loc.T("Nom du spectacle")));
        name.Text = Loc.T("Mon spectacle");
        row1.Children.Add(name);
        row1.Children.Add(new TextBlock { Text = "   " + Loc.T("Salle : {0}", patch.Venue.Name), Foreground = DmxUi.Fg, VerticalAlignment = VerticalAlignment.Center });
        root.Children.Add(row1);

        root.Children.Add(Title(Loc.T("1. Les fichiers son du spectacle (répliques, musiques, bruitages)")));
        StackPanel row2 = new() { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        row2.Children.Add(Btn(Loc.T("Ajouter des fichiers…"), () =>
        {
            // The filter has two pairs: the sound extensions under a localized label, then all
            // files.
            OpenFileDialog dialog = new() { Multiselect = true, Filter = Loc.T("Son") + "|*.wav;*.mp3;*.m4a;*.aac;*.wma;*.flac|*.*|*.*" };
            if (dialog.ShowDialog(this) == true)
                AddFiles(dialog.FileNames);
        }));
        row2.Children.Add(Btn(Loc.T("Ajouter un dossier…"), () =>
        {
            // Only the folder's top level is enumerated; AddFiles then keeps just the audio files.
            OpenFolderDialog dialog = new();
            if (dialog.ShowDialog(this) == true)
                AddFiles(Directory.EnumerateFiles(dialog.FolderName));
        }));
        row2.Children.Add(new TextBlock { Text = Loc.T("ou glissez-les sur cette fenêtre"), Foreground = DmxUi.Muted, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) });
        root.Children.Add(row2);
        root.Children.Add(files);

        root.Children.Add(Title(Loc.T("2. La consigne pour l'IA")));
        StackPanel row3 = new() { Orientation = System.Windows.Controls.Orientation.Horizontal };
        row3.Children.Add(Btn(Loc.T("Copier la consigne"), CopyPrompt, bold: true));
        row3.Children.Add(copied);
        root.Children.Add(row3);
        root.Children.Add(new TextBlock { Text = Loc.T("Collez-la dans l'IA de votre choix, puis joignez votre texte ou votre conduite (fichier Word, PDF ou texte collé à la suite). Demandez-lui de répondre ; copiez toute sa réponse."), Foreground = DmxUi.Muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });

        root.Children.Add(Title(Loc.T("3. La réponse de l'IA")));
        root.Children.Add(answer);
        StackPanel row4 = new() { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        // Check runs even when the clipboard holds no text, so the report always matches the
        // current answer box.
        row4.Children.Add(Btn(Loc.T("Coller"), () => { if (System.Windows.Clipboard.ContainsText()) answer.Text = System.Windows.Clipboard.GetText(); Check(); }));
        row4.Children.Add(Btn(Loc.T("Vérifier"), Check));
        root.Children.Add(row4);
        root.Children.Add(new ScrollViewer { Content = report, MaxHeight = 170, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        DockPanel foot = new() { Margin = new Thickness(0, 12, 0, 0), LastChildFill = false };
        Button close = new() { Content = Loc.T("Fermer"), Padding = new Thickness(14, 4, 14, 4) };
        close.Click += (_, _) => Close();
        foot.Children.Add(close);
        create.Content = Loc.T("Créer le show ✨");
        create.Click += (_, _) => Create();
        DockPanel.SetDock(create, Dock.Right);
        foot.Children.Add(create);
        root.Children.Add(foot);
        Content = root;

        // Any edit makes the last check stale, so creation stays blocked until Check runs again.
        answer.TextChanged += (_, _) => { create.IsEnabled = false; last = null; };
        // mediaBase is still null here, so the list shows the empty-folder placeholder.
        RefreshFiles();
    }

    private static TextBlock Title(string text) => new() { Text = text, FontSize = 15, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = DmxUi.Fg, Margin = new Thickness(0, 12, 0, 6) };
    private Button Btn(string text, Action click, bool bold = false)
    {
        Button button = new() { Content = text, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 0, 6, 0), FontWeight = bold ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal };
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>Fixes the show's media folder on first use, from the show name,
    /// and locks the name field.</summary>
    private void EnsureBase()
    {
        if (mediaBase != null) return;
        // A blank or whitespace-only name falls back to the localized default before
        // FixtureLibrary.Safe is applied with "show" as its second argument.
        string wanted = FixtureLibrary.Safe(name.Text.Trim().Length > 0 ? name.Text.Trim() : Loc.T("Mon spectacle"), "show");
        string candidate = wanted;
        int n = 2;
        while (File.Exists(Path.Combine(dataDir, candidate + ".show.json"))) candidate = $"{wanted} ({n++})";
        mediaBase = candidate;
        Directory.CreateDirectory(MediaDir);
        // Locking the field keeps the displayed name tied to the folder chosen above.
        name.IsReadOnly = true;
        name.ToolTip = Loc.T("Fixé par le dossier des médias du show : {0}", MediaDir);
    }

    private void AddFiles(IEnumerable<string> paths)
    {
        EnsureBase();
        int added = 0;
        // Directories, missing paths and non-audio names are skipped.
        foreach (string path in paths.Where(File.Exists).Where(p => ShowCompiler.IsAudioFile(Path.GetFileName(p))))
        {
            string target = Path.Combine(MediaDir, Path.GetFileName(path));
            // A file already inside the media folder is not copied onto itself but still counts as
            // added; a same-named file from elsewhere overwrites the earlier copy.
            if (!string.Equals(Path.GetFullPath(path), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
                File.Copy(path, target, overwrite: true);
            added++;
        }
        RefreshFiles();
        if (added > 0) AppLog.Info("ia show", Loc.T("{0} fichier(s) son ajoutés à {1}", added, MediaDir));
    }

    /// <summary>The media folder's sound files: name → duration.</summary>
    private Dictionary<string, double?> Media()
    {
        Dictionary<string, double?> result = new(StringComparer.OrdinalIgnoreCase);
        if (mediaBase == null || !Directory.Exists(MediaDir)) return result;
        // Materialized because the list is scanned again for each .wav file below.
        List<string> audio = Directory.EnumerateFiles(MediaDir).Where(f => ShowCompiler.IsAudioFile(Path.GetFileName(f))).ToList();
        foreach (string file in audio)
        {
            string ext = Path.GetExtension(file);
            // For example, with "intro.mp3" and "intro.wav" only intro.mp3 is listed, while a lone
            // "bell.wav" is kept.
            if (ext.Equals(".wav", StringComparison.OrdinalIgnoreCase) && audio.Any(o => !o.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) && string.Equals(Path.GetFileNameWithoutExtension(o), Path.GetFileNameWithoutExtension(file), StringComparison.OrdinalIgnoreCase)))
                continue;   // the .wav twin of another file: described once, as its source
            // The duration is stored as given, possibly null, and the list then shows no seconds
            // for that file.
            result[Path.GetFileName(file)] = AiShow.MediaDuration(file);
        }
        return result;
    }

    private void RefreshFiles()
    {
        Dictionary<string, double?> media = Media();
        // Entries are sorted case-insensitively; a duration of 12.345 is shown as "(12.3 s)".
        files.ItemsSource = media.Count == 0
            ? new List<string> { Loc.T("(aucun fichier : un show sans son est possible)") }
            : media.OrderBy(kvp => kvp.Key, StringComparer.OrdinalIgnoreCase).Select(kvp => "♪  " + kvp.Key + (kvp.Value is double seconds ? $"   ({seconds:0.0} s)" : "")).ToList();
    }

    private string PromptText()
    {
        // Fixing the folder first means the prompt describes the same folder that AddFiles and
        // Check use.
        EnsureBase();
        return AiShow.Prompt(patch, Media(), name.Text.Trim(), fr);
    }

    private void CopyPrompt()
    {
        // Any exception from building the prompt or setting the clipboard replaces the
        // confirmation text instead of propagating.
        try { System.Windows.Clipboard.SetText(PromptText()); copied.Text = Loc.T("Copiée ! Collez-la dans votre IA, avec votre texte."); }
        catch (Exception ex) { copied.Text = ex.Message; }
    }

    private void Check()
    {
        // Resetting first means a failed parse leaves creation disabled and no stale report lines.
        create.IsEnabled = false;
        report.Inlines.Clear();
        EnsureBase();
        AiShow.Plan? plan = AiShow.Parse(answer.Text, out string? error);
        if (plan == null)
        {
            // Parse returns null with an error message on failure; "?" stands in when no message
            // is given.
            Line(error ?? "?", Bad);
            return;
        }
        // A plan without a name takes the name from the field.
        if (string.IsNullOrWhiteSpace(plan.Name)) plan.Name = name.Text.Trim();
        // Build receives the current media list and a callback that calls AiShow.EnsureWav with
        // the media folder and a file name.
        last = AiShow.Build(plan, patch, Media(), fr, f => AiShow.EnsureWav(MediaDir, f));

        foreach (string problem in last.Errors) Line("✕ " + problem, Bad);
        foreach (string warning in last.Warnings) Line("• " + warning, DmxUi.Taken);
        // The totals line is drawn in the accent colour only when the report is Ok.
        Line(Loc.T("{0} scènes, {1} sons, {2} actions de robot, {3} actions de masque, {4} effets.", last.Scenes, last.Sounds, last.RobotActions, last.MaskActions, last.Effects), last.Ok ? Accent : DmxUi.Muted);
        Line(last.Ok ? Loc.T("Tout est compris : vous pouvez créer le show.") : Loc.T("Corrigez les erreurs (ou demandez à l'IA de les corriger en lui recopiant ces lignes), puis vérifiez à nouveau."), last.Ok ? Accent : Bad);
        create.IsEnabled = last.Ok;
    }

    private void Line(string text, Brush brush)
    {
        // Breaks go only between entries, so the report never starts with an empty line.
        if (report.Inlines.Count > 0) report.Inlines.Add(new LineBreak());
        report.Inlines.Add(new System.Windows.Documents.Run(text) { Foreground = brush });
    }

    private void Create()
    {
        Show? show = last?.Show;
        // Does nothing unless the latest Check produced an Ok report with a show.
        if (show is null || !last!.Ok) return;
        EnsureBase();
        show.Venue = patch.Venue.Name;
        string path = Path.Combine(dataDir, mediaBase + ".show.json");
        // Uses the same suffix scheme as EnsureBase. If "Gala.show.json" appeared after the folder
        // was fixed, the file becomes "Gala (2).show.json", while its media stay under
        // medias/Gala.
        for (int n = 2; File.Exists(path); n++) path = Path.Combine(dataDir, $"{mediaBase} ({n}).show.json");
        JsonStore.Save(path, show);
        AppLog.Info("ia show", Loc.T("Show « {0} » créé à partir de la réponse de l'IA : {1} scènes", show.Name, show.Steps.Count));
        // The caller receives the saved path before the window closes.
        opened(path);
        Close();
    }

    /// <summary>
    /// Runs one scripted command: args[0] selects the action and the remaining arguments, joined
    /// with spaces, form its parameter. For example, {"answer", "reply.txt"} loads reply.txt into
    /// the answer box and returns "ok". An empty or unknown command returns the usage string.
    /// </summary>
    public string Automate(string[] args)
    {
        string text = string.Join(' ', args.Skip(1));
        switch (args.Length > 0 ? args[0] : "")
        {
            case "name": name.Text = text; return "ok";
            // The count returned after adding treats a .wav twin and its source as one file.
            case "add": AddFiles([text]); return "ok " + Media().Count;
            case "prompt": File.WriteAllText(text, PromptText()); return "ok";
            case "answer": answer.Text = File.ReadAllText(text); return "ok";
            case "check":
                Check();
                // "err" is returned when no report exists, as after a parse failure on freshly
                // changed text.
                return last is null ? "err" : $"ok errors={last.Errors.Count} warnings={last.Warnings.Count} scenes={last.Scenes}";
            case "create":
                // Requires a successful Check since the last change to the answer.
                if (!create.IsEnabled) return "err not checked";
                Create();
                return "ok";
            // Report lines are flattened onto one line, separated by " | ".
            case "report": return "ok " + new TextRange(report.ContentStart, report.ContentEnd).Text.Replace("\r\n", " | ");
            default: return "err aishow name|add|prompt|answer|check|create|report";
        }
    }
}
