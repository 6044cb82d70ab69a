/*
 * Builds a show through an AI assistant in three steps: gather sound files, copy a prompt, then
 * check the pasted answer. The first step that touches files calls EnsureBase. It fixes a media
 * folder named after the show and locks the name box, and every later step reads and writes that
 * folder. Media lists the folder's audio files with cached durations, and both the file list and
 * the prompt are built from it. Check parses and builds the answer off the UI thread and keeps the
 * report in last. Create saves that report's show, and only while an edit of the answer has not
 * cleared it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Qlc;
using DorviVex.Core.Render;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using static DorviVex.Core.AiShow;

namespace DorviVex.Mac;

/// <summary>« Créer un show avec une IA » : la porte d'entrée par l'IA.
/// Le show est bâti dans son dossier de médias nommé.
/// </summary>
public sealed class AiShowWindow : Window
{
    private readonly PatchRuntime patch;
    private readonly string dataDir;
    /// <summary>
    /// Called with the saved show file's path just before the window closes, so the caller can open
    /// it.
    /// </summary>
    private readonly Action<string> opened;
    /// <summary>
    /// Picks the French text of the prompt and of the build messages when the interface language is
    /// French.
    /// </summary>
    private readonly bool fr = Loc.Current == "fr";

    /// <summary>
    /// Becomes read-only once EnsureBase has named the media folder after it.
    /// </summary>
    private readonly TextBox name = new() { Width = 320 };
    private readonly ListBox files = new() { Height = 120 };
    private readonly TextBox answer = new()
    {
        Height = 170,
        AcceptsReturn = true,
        AcceptsTab = true,
        TextWrapping = TextWrapping.NoWrap,
        FontFamily = AccueilUi.Mono,
    };
    private readonly TextBlock copied = new()
    {
        Foreground = AccueilUi.Accent,
        Margin = new Thickness(10, 0, 0, 0),
        VerticalAlignment = VerticalAlignment.Center,
        TextWrapping = TextWrapping.Wrap,
    };
    private readonly SelectableTextBlock report = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 6, 0, 0),
    };
    /// <summary>
    /// Stays disabled until a Check returns a report with Ok set. Any edit to the answer disables
    /// it again.
    /// </summary>
    private readonly Button create = new() { FontWeight = FontWeight.SemiBold, IsEnabled = false };

    /// <summary>
    /// Null until EnsureBase runs. MediaDir assumes it is set, so callers must run EnsureBase or
    /// test for null first.
    /// </summary>
    private string? mediaBase;
    /// <summary>
    /// The report of the last Check. Create saves its Show, and an edit of the answer resets it to
    /// null.
    /// </summary>
    private Report? last;

    /// <summary>Le dossier des médias du show en train d'être composé : il
    /// porte le nom du show.</summary>
    private string MediaDir => Path.Combine(dataDir, "medias", mediaBase!);

    public AiShowWindow(PatchRuntime patch, string dataDir, Action<string> opened)
    {
        this.patch = patch;
        this.dataDir = dataDir;
        this.opened = opened;

        AccueilUi.Dress(this, Loc.T("Créer un show avec une IA"));
        Width = 860;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        // Files dropped on the window take the same path as the picker buttons, so they are
        // filtered and copied in the same way.
        AccueilUi.AcceptFiles(this, async f => await AddFiles(f));

        StackPanel panel = new() { Margin = new Thickness(20, 14) };
        panel.Children.Add(AccueilUi.Wrap(
            Loc.T("Une IA (ChatGPT, Gemini, Claude, Le Chat…) écrit le show à partir de votre texte ou de votre conduite : lumière, sons, robots et masques. DorviVex lui donne tout ce qu'elle doit savoir de la salle, puis vérifie sa réponse avant de créer le show."),
            AccueilUi.Muted, 13, new Thickness(0, 0, 0, 10)));

        // Le nom du spectacle.
        StackPanel nameRow = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10), Spacing = 8 };
        nameRow.Children.Add(new TextBlock { Text = Loc.T("Nom du spectacle"), Foreground = AccueilUi.Muted, VerticalAlignment = VerticalAlignment.Center });
        name.Text = Loc.T("Mon spectacle");
        nameRow.Children.Add(name);
        nameRow.Children.Add(new TextBlock { Text = "   " + Loc.T("Salle : {0}", patch.Venue.Name), Foreground = AccueilUi.Fg, VerticalAlignment = VerticalAlignment.Center });
        panel.Children.Add(nameRow);

        // Les fichiers son.
        panel.Children.Add(Title(Loc.T("1. Les fichiers son du spectacle (répliques, musiques, bruitages)")));
        StackPanel fileRow = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        fileRow.Children.Add(AccueilUi.Btn(Loc.T("Ajouter des fichiers…"), async () =>
        {
            IReadOnlyList<IStorageFile> picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                AllowMultiple = true,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType(Loc.T("Son")) { Patterns = new[] { "*.wav", "*.mp3", "*.m4a", "*.aac", "*.wma", "*.flac", "*.aif", "*.aiff" } },
                    FilePickerFileTypes.All,
                },
            });
            // Picked items with no local path are dropped, and AddFiles later drops the files that
            // are not audio.
            await AddFiles(picked.Select(f => f.TryGetLocalPath()).Where(p => p != null).Cast<string>());
        }, false));
        fileRow.Children.Add(AccueilUi.Btn(Loc.T("Ajouter un dossier…"), async () =>
        {
            IReadOnlyList<IStorageFolder> picked = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { AllowMultiple = false });
            // Only the files directly in the chosen folder are enumerated, not those in
            // subfolders.
            if (picked.Count > 0 && picked[0].TryGetLocalPath() is string dir)
                await AddFiles(Directory.EnumerateFiles(dir));
        }, false));
        fileRow.Children.Add(new TextBlock { Text = Loc.T("ou glissez-les sur cette fenêtre"), Foreground = AccueilUi.Muted, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) });
        panel.Children.Add(fileRow);
        panel.Children.Add(files);

        // Le prompt.
        panel.Children.Add(Title(Loc.T("2. La consigne pour l'IA")));
        StackPanel promptRow = new() { Orientation = Orientation.Horizontal };
        promptRow.Children.Add(AccueilUi.Btn(Loc.T("Copier la consigne"), async () => await CopyPrompt(), true));
        promptRow.Children.Add(copied);
        panel.Children.Add(promptRow);
        panel.Children.Add(AccueilUi.Wrap(
            Loc.T("Collez-la dans l'IA de votre choix, puis joignez votre texte ou votre conduite (fichier Word, PDF ou texte collé à la suite). Demandez-lui de répondre ; copiez toute sa réponse."),
            AccueilUi.Muted, 13, new Thickness(0, 4, 0, 0)));

        // La réponse.
        panel.Children.Add(Title(Loc.T("3. La réponse de l'IA")));
        panel.Children.Add(answer);
        StackPanel checkRow = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        checkRow.Children.Add(AccueilUi.Btn(Loc.T("Coller"), async () =>
        {
            // The answer is replaced only when the clipboard holds non-empty text. Check runs
            // either way, on whatever the box then contains.
            if (Clipboard is { } cb && await cb.GetTextAsync() is { Length: > 0 } text) answer.Text = text;
            await Check();
        }, false));
        checkRow.Children.Add(AccueilUi.Btn(Loc.T("Vérifier"), async () => await Check(), false));
        panel.Children.Add(checkRow);
        panel.Children.Add(new ScrollViewer { Content = report, MaxHeight = 170 });

        // Bas de page : Fermer à gauche, Créer à droite.
        DockPanel bottom = new() { Margin = new Thickness(0, 12, 0, 0), LastChildFill = false };
        Button cancel = new() { Content = Loc.T("Fermer") };
        cancel.Click += (_, _) => Close();
        bottom.Children.Add(cancel);
        create.Content = Loc.T("Créer le show ✨");
        create.Click += (_, _) => Create();
        DockPanel.SetDock(create, Dock.Right);
        bottom.Children.Add(create);
        panel.Children.Add(bottom);
        Content = panel;

        // Modifier la réponse périme le verdict.
        answer.TextChanged += (_, _) => { create.IsEnabled = false; last = null; };
        // Before any file step mediaBase is null, so Media returns nothing and the list shows the
        // empty placeholder.
        Opened += async (_, _) => await RefreshFiles();
    }

    private static TextBlock Title(string t) => new()
    {
        Text = t,
        FontSize = 15,
        FontWeight = FontWeight.SemiBold,
        Foreground = AccueilUi.Fg,
        Margin = new Thickness(0, 12, 0, 6),
    };

    /// <summary>Fixe le dossier du show au premier geste vers ses fichiers :
    /// il est nommé d'après le nom du spectacle affiché dans la fenêtre,
    /// qui ne peut plus changer ensuite.</summary>
    private void EnsureBase()
    {
        // Runs once per window, and every later call keeps the folder chosen the first time.
        if (mediaBase != null) return;
        string n = (name.Text ?? "").Trim();
        string file = FixtureLibrary.Safe(n.Length > 0 ? n : Loc.T("Mon spectacle"), "show");
        string unique = file;
        // The suffix is driven by existing show files, not existing folders. If the safe name
        // "Gala" already has Gala.show.json, it tries "Gala (2)", then "Gala (3)", until no show
        // file has that name.
        for (int i = 2; File.Exists(Path.Combine(dataDir, unique + ".show.json")); i++)
            unique = $"{file} ({i})";
        mediaBase = unique;
        Directory.CreateDirectory(MediaDir);
        name.IsReadOnly = true;
        ToolTip.SetTip(name, Loc.T("Fixé par le dossier des médias du show : {0}", MediaDir));
    }

    private async Task AddFiles(IEnumerable<string> paths)
    {
        EnsureBase();
        int added = 0;
        // Files that no longer exist and names that ShowCompiler does not take as audio are
        // skipped silently.
        foreach (string p in paths.Where(File.Exists).Where(p => ShowCompiler.IsAudioFile(Path.GetFileName(p))))
        {
            string to = Path.Combine(MediaDir, Path.GetFileName(p));
            try
            {
                // A file that already sits in the media folder is not copied onto itself. It still
                // counts as added.
                if (!string.Equals(Path.GetFullPath(p), Path.GetFullPath(to), StringComparison.OrdinalIgnoreCase))
                    File.Copy(p, to, overwrite: true);
                added++;
            }
            catch (Exception ex) { AppLog.Warn("ia show", ex.Message); }
        }
        await RefreshFiles();
        if (added > 0) AppLog.Info("ia show", Loc.T("{0} fichier(s) son ajoutés à {1}", added, MediaDir));
    }

    /// <summary>La durée de chaque fichier du show, pour que l'IA organise
    /// les horaires du conducteur ; le résultat est conservé tant que le
    /// fichier ne change pas.</summary>
    private readonly Dictionary<string, (DateTime Stamp, double? Seconds)> durations = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Maps each listed audio file name in the media folder to its duration in seconds. The
    /// duration is null when decoding gives none.
    /// </summary>
    private async Task<Dictionary<string, double?>> Media()
    {
        Dictionary<string, double?> media = new(StringComparer.OrdinalIgnoreCase);
        if (mediaBase == null || !Directory.Exists(MediaDir)) return media;
        List<string> all = Directory.EnumerateFiles(MediaDir).Where(f => ShowCompiler.IsAudioFile(Path.GetFileName(f))).ToList();
        foreach (string f in all)
        {
            // Un fichier dans un autre codage que l'original est écarté.
            if (f.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) && all.Any(o =>
                    !o.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(Path.GetFileNameWithoutExtension(o), Path.GetFileNameWithoutExtension(f), StringComparison.OrdinalIgnoreCase))) continue;
            DateTime stamp = File.GetLastWriteTimeUtc(f);
            // The cache is keyed by full path. A file is decoded again only when its last write
            // time differs from the cached stamp.
            if (!durations.TryGetValue(f, out var hit) || hit.Stamp != stamp)
                durations[f] = hit = (stamp, await MacAudioDecode.Duration(f));
            media[Path.GetFileName(f)] = hit.Seconds;
        }
        return media;
    }

    private async Task RefreshFiles()
    {
        Dictionary<string, double?> media = await Media();
        // Entries are sorted without regard to case and read like "♪  intro.mp3   (12.3 s)". A
        // file with no known duration shows no bracket.
        files.ItemsSource = media.Count == 0
            ? new List<string> { Loc.T("(aucun fichier : un show sans son est possible)") }
            : media.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase)
                   .Select(k => "♪  " + k.Key + (k.Value is double s ? $"   ({s:0.0} s)" : "")).ToList();
    }

    private async Task<string> PromptText()
    {
        // Fixing the folder first means the prompt describes the same media folder that Check and
        // Create will use.
        EnsureBase();
        return Prompt(patch, await Media(), (name.Text ?? "").Trim(), fr);
    }

    private async Task CopyPrompt()
    {
        try
        {
            // A missing clipboard becomes an exception, so its message ends up in the same label
            // as any copy failure.
            IClipboard? cb = Clipboard ?? throw new InvalidOperationException("clipboard");
            await cb.SetTextAsync(await PromptText());
            copied.Text = Loc.T("Copiée ! Collez-la dans votre IA, avec votre texte.");
        }
        catch (Exception ex) { copied.Text = ex.Message; }
    }

    /// <summary>Vérifie la réponse collée dans le panneau : le compilateur
    /// lit la réponse, bâtit le show et dit juste ce qui cloche. Le show est
    /// bâti hors de l'unité principale.</summary>
    private async Task Check()
    {
        // The button and the report are reset before parsing, so a parse failure leaves Create
        // disabled and shows only the problem line.
        create.IsEnabled = false;
        AccueilUi.Inl(report).Clear();
        report.Text = null;
        EnsureBase();
        string text = answer.Text ?? "";
        Plan? plan = Parse(text, out string? problem);
        // Parse gives no plan and, normally, a problem message. The "?" covers the case where it
        // gives none.
        if (plan == null) { Line(problem ?? "?", AccueilUi.Bad); return; }
        // Une réponse sans Nom reprend le nom du spectacle nommé en tête de la
        // fenêtre.
        if (string.IsNullOrWhiteSpace(plan.Name)) plan.Name = (name.Text ?? "").Trim();

        Dictionary<string, double?> media = await Media();
        // The folder path is read here on the UI thread, and only the resulting string is handed
        // to the background build.
        string mediaDir = MediaDir;
        // The build runs on the thread pool so the window stays responsive. EnsureWav is passed as
        // a per-file callback that receives the media folder and a file name.
        var built = await Task.Run(() => AiShow.Build(plan, patch, media, fr, f => MacAudioDecode.EnsureWav(mediaDir, f)));
        // An answer edited while this check ran has already reset the verdict, so this result is dropped.
        if ((answer.Text ?? "") != text) return;
        last = built;

        // Errors come first, then warnings, then the summary counts, each on its own line in its
        // own colour.
        foreach (string e in last.Errors) Line("✕ " + e, AccueilUi.Bad);
        foreach (string w in last.Warnings) Line("• " + w, AccueilUi.Taken);
        Line(Loc.T("{0} scènes, {1} sons, {2} actions de robot, {3} actions de masque, {4} effets.",
            last.Scenes, last.Sounds, last.RobotActions, last.MaskActions, last.Effects),
            last.Ok ? AccueilUi.Accent : AccueilUi.Muted);
        Line(last.Ok
            ? Loc.T("Tout est compris : vous pouvez créer le show.")
            : Loc.T("Corrigez les erreurs (ou demandez à l'IA de les corriger en lui recopiant ces lignes), puis vérifiez à nouveau."),
            last.Ok ? AccueilUi.Accent : AccueilUi.Bad);
        // Only a build without errors arms Create. Warnings alone do not block it.
        create.IsEnabled = last.Ok;
    }

    /// <summary>
    /// Appends one coloured line to the report, adding a line break before it unless the report is
    /// still empty.
    /// </summary>
    private void Line(string text, IBrush b)
    {
        InlineCollection line = AccueilUi.Inl(report);
        if (line.Count > 0) line.Add(new LineBreak());
        line.Add(new Run(text) { Foreground = b });
    }

    private void Create()
    {
        Show? show = last?.Show;
        // Does nothing without an Ok report, which also covers the answer being edited after its
        // last Check.
        if (show == null || !last!.Ok) return;
        EnsureBase();
        // The show records the current venue's name, whatever the answer said.
        show.Venue = patch.Venue.Name;
        string path = Path.Combine(dataDir, mediaBase + ".show.json");
        // mediaBase was already chosen to avoid existing show files, so the suffix loop only
        // matters if such a file appeared since. Gala.show.json would then become Gala
        // (2).show.json.
        for (int i = 2; File.Exists(path); i++) path = Path.Combine(dataDir, $"{mediaBase} ({i}).show.json");
        JsonStore.Save(path, show);
        AppLog.Info("ia show", Loc.T("Show « {0} » créé à partir de la réponse de l'IA : {1} scènes", show.Name, show.Steps.Count));
        // The caller gets the final path, suffix included, and the window closes right after.
        opened(path);
        Close();
    }
}
