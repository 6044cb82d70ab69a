/*
 * The fixture library window of a venue: every QLC+ definition under its library folder
 * (FixtureLibrary.Scan: shipped, online, imported, custom), searchable, with the details of the
 * selected one. Import turns a QLC+ .qxf, a GDTF or a DJworld .fxt file into a definition of the
 * imported/ folder (ImportFile, also used by the venue editor); Update mirrors the community
 * library from the address of its index.json into online/ (FixtureLibrary.UpdateAsync). Imported
 * and custom definitions can be deleted. Each change calls the owner's callback, which reloads
 * the definitions of the show, then Rescan refills the list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using DorviVex.Core;
using DorviVex.Core.Qlc;

namespace DorviVex.Mac;

/// <summary>
/// Bibliothèque de projecteurs : les définitions QLC+ de la salle, l'import de profils (QLC+,
/// GDTF, DJworld) et la mise à jour depuis la bibliothèque en ligne.
/// </summary>
public sealed class FixtureLibraryWindow : Window
{
    static readonly IBrush Fg = new SolidColorBrush(Color.FromRgb(232, 232, 238));
    static readonly IBrush PanelBg = new SolidColorBrush(Color.FromRgb(38, 38, 44));
    static readonly IBrush Ok = new SolidColorBrush(Color.FromRgb(0x5A, 0xD1, 0x8A));
    static readonly IBrush Bad = new SolidColorBrush(Color.FromRgb(255, 107, 107));

    /// <summary>Adresse de la bibliothèque en ligne (dossier de son index.json) : la variable
    /// d'environnement DORVIVEX_FIXTURES_URL, sinon l'adresse publiée.</summary>
    static string UpdateUrl => Environment.GetEnvironmentVariable("DORVIVEX_FIXTURES_URL") is { Length: > 0 } u
        ? u : DorviVex.App.AppInfo.FixtureLibraryUrl;

    /// <summary>
    /// The venue's library folder: Scan reads it, ImportFile and UpdateAsync write under it, and
    /// ShowDetails checks whether it exists to tell an empty library from an empty selection.
    /// </summary>
    readonly string libDir;
    /// <summary>
    /// Called after any import, deletion or update that changed files on disk, before Rescan, so
    /// the owner reloads its definitions from the same files the list is about to show.
    /// </summary>
    readonly Action changed;
    readonly TextBox search = new() { Watermark = Loc.T("Rechercher (fabricant, modèle, type)…"), Margin = new Thickness(0, 0, 0, 6) };
    readonly ListBox list = new() { Background = PanelBg };
    readonly SelectableTextBlock details = new() { TextWrapping = TextWrapping.Wrap, Foreground = Fg, Margin = new Thickness(10, 0, 0, 0) };
    readonly TextBlock count = new() { Foreground = MacDialogs.Muted, FontSize = 11, Margin = new Thickness(0, 4, 0, 0) };
    readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    readonly Button delete = new() { Content = Loc.T("Supprimer"), Padding = new Thickness(10, 3), Margin = new Thickness(0, 0, 6, 0) };
    readonly Button update = new() { Content = Loc.T("Mettre à jour en ligne"), Padding = new Thickness(10, 3), Margin = new Thickness(0, 0, 6, 0) };
    /// <summary>
    /// Every scanned entry, sorted and unfiltered. Fill filters it into the list and Selected looks
    /// entries up in it by path, so Rescan must refresh it whenever files change.
    /// </summary>
    List<FixtureLibrary.Entry> all = [];
    /// <summary>
    /// Non-null only while Update runs. It doubles as the running flag, so a second click on the
    /// button cancels the update instead of starting another.
    /// </summary>
    CancellationTokenSource? updating;

    public FixtureLibraryWindow(string libDir, Action changed)
    {
        this.libDir = libDir;
        this.changed = changed;
        AccueilUi.Dress(this, Loc.T("Bibliothèque de projecteurs"));
        Width = 900; Height = 620;
        MinWidth = 600; MinHeight = 400;

        var root = new DockPanel { Margin = new Thickness(12) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        var import = new Button { Content = Loc.T("Importer…"), Padding = new Thickness(10, 3), Margin = new Thickness(0, 0, 6, 0) };
        ToolTip.SetTip(import, Loc.T("Importer un profil de projecteur (GDTF, QLC+ ou DJworld) : il est converti en définition QLC+ et rejoint la bibliothèque de la salle"));
        import.Click += async (_, _) => await Import();
        ToolTip.SetTip(delete, Loc.T("Supprime la définition importée ou créée ; celles livrées ou en ligne restent"));
        delete.Click += async (_, _) => await DeleteSelected();
        ToolTip.SetTip(update, Loc.T("Télécharge les nouvelles définitions et les corrections de la bibliothèque en ligne"));
        update.Click += async (_, _) => await Update();
        var close = new Button { Content = Loc.T("Fermer"), Padding = new Thickness(14, 3) };
        close.Click += (_, _) => Close();
        buttons.Children.Add(import);
        buttons.Children.Add(delete);
        buttons.Children.Add(update);
        buttons.Children.Add(close);
        var bottom = new StackPanel { Children = { status, buttons } };
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);

        var left = new DockPanel { Width = 420 };
        DockPanel.SetDock(search, Dock.Top);
        left.Children.Add(search);
        DockPanel.SetDock(count, Dock.Bottom);
        left.Children.Add(count);
        left.Children.Add(list);
        DockPanel.SetDock(left, Dock.Left);
        root.Children.Add(left);
        root.Children.Add(new ScrollViewer { Content = details });
        Content = root;

        search.TextChanged += (_, _) => Fill();
        list.SelectionChanged += (_, _) => ShowDetails();
        // Closing cancels a running update. Update's finally then clears the field, and its
        // IsVisible check skips the rescan.
        Closed += (_, _) => updating?.Cancel();
        Rescan();
    }

    /// <summary>Relit la bibliothèque sur le disque et remplit la liste (recherche et sélection gardées).</summary>
    public void Rescan()
    {
        // Sorting by key and then by Hidden puts the active definition of a key before the
        // replaced ones with the same key, because false sorts before true.
        all = FixtureLibrary.Scan(libDir).OrderBy(e => e.Key, StringComparer.OrdinalIgnoreCase).ThenBy(e => e.Hidden).ToList();
        Fill();
    }

    static string SourceName(FixtureLibrary.Source s) => s switch
    {
        FixtureLibrary.Source.Online => Loc.T("en ligne"),
        FixtureLibrary.Source.Imported => Loc.T("importée"),
        FixtureLibrary.Source.Custom => Loc.T("créée"),
        _ => Loc.T("livrée"),
    };

    void Fill()
    {
        // The selected row's Tag is its entry's file path. It is kept so the same definition stays
        // selected after the rows are rebuilt, provided it still passes the filter.
        var keep = (list.SelectedItem as ListBoxItem)?.Tag as string;
        // Each space-separated word must appear somewhere in the key or the type, ignoring case.
        // An empty search yields no words, and All over no words is true, so every entry is shown.
        var words = (search.Text ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        list.Items.Clear();
        int shown = 0;
        foreach (var e in all)
        {
            var hay = e.Key + " " + e.Def.Type;
            if (!words.All(w => hay.Contains(w, StringComparison.OrdinalIgnoreCase))) continue;
            var row = new DockPanel();
            var src = new TextBlock { Text = SourceName(e.Source), Foreground = MacDialogs.Muted, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
            DockPanel.SetDock(src, Dock.Right);
            row.Children.Add(src);
            // Une définition remplacée par une autre de même clé reste visible, grisée.
            row.Children.Add(new TextBlock
            {
                Text = e.Def.Manufacturer + " — " + e.Def.Model, TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = e.Hidden ? MacDialogs.Muted : Fg,
            });
            var item = new ListBoxItem { Content = row, Tag = e.Path, Padding = new Thickness(6, 2) };
            list.Items.Add(item);
            shown++;
            // If the kept entry is filtered out, nothing is selected, and the ShowDetails call
            // after the loop clears the details and disables delete.
            if (e.Path == keep) list.SelectedItem = item;
        }
        count.Text = Loc.T("{0} définition(s) affichée(s) sur {1}", shown, all.Count);
        ShowDetails();
    }

    /// <summary>
    /// Maps the selected row back to its entry by path. The result is null when nothing is selected
    /// or the path is no longer in all.
    /// </summary>
    FixtureLibrary.Entry? Selected =>
        (list.SelectedItem as ListBoxItem)?.Tag is string path ? all.FirstOrDefault(e => e.Path == path) : null;

    void ShowDetails()
    {
        var e = Selected;
        // Only imported and custom definitions may be deleted, so shipped and online ones leave
        // the button disabled.
        delete.IsEnabled = e is { Source: FixtureLibrary.Source.Imported or FixtureLibrary.Source.Custom };
        // With no selection the panel is blank. If the library folder does not exist at all, the
        // panel instead tells the user how to fill it.
        if (e is null) { details.Text = Directory.Exists(libDir) ? "" : Loc.T("La bibliothèque est vide : importez un profil ou mettez-la à jour en ligne."); return; }
        var d = e.Def;
        var lines = new List<string>
        {
            d.Manufacturer + " — " + d.Model,
            Loc.T("Type : {0}", d.Type),
            Loc.T("Source : {0}", SourceName(e.Source)) + (e.Hidden ? Loc.T(" (remplacée par une autre définition de même nom)") : ""),
        };
        // These optional figures are shown only when positive, so a definition that leaves them at
        // 0 omits the line.
        if (d.PanMaxDeg > 0 || d.TiltMaxDeg > 0) lines.Add(Loc.T("Pan {0:0}° / tilt {1:0}°", d.PanMaxDeg, d.TiltMaxDeg));
        if (d.LensMaxDeg > 0) lines.Add(Loc.T("Faisceau {0:0.#}° à {1:0.#}°", d.LensMinDeg, d.LensMaxDeg));
        if (d.PowerW > 0) lines.Add(Loc.T("Puissance {0:0} W", d.PowerW));
        lines.Add("");
        lines.Add(Loc.T("{0} mode(s) :", d.Modes.Count));
        foreach (var m in d.Modes)
            lines.Add("• " + Loc.T("{0} — {1} canaux : {2}", m.Name, m.Channels.Count, string.Join(", ", m.Channels.Select(c => c.Channel.Name))));
        lines.Add("");
        lines.Add(e.Path);
        details.Text = string.Join("\n", lines);
    }

    void Say(string text, IBrush? brush = null)
    {
        status.Text = text;
        status.Foreground = brush ?? Fg;
    }

    /// <summary>
    /// Importe un profil dans le dossier imported/ de la bibliothèque : .qxf copié tel quel
    /// (après lecture), GDTF et .fxt convertis en .qxf. Rend le fichier écrit et les remarques
    /// de la conversion.
    /// </summary>
    public static (string Path, List<string> Notes) ImportFile(string libDir, string path)
    {
        // The extension alone picks the parser and is compared in lower case, so "Lamp.QXF" is
        // treated as a .qxf.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        switch (ext)
        {
            case ".qxf":
            {
                // Loading the .qxf first means a file that does not parse throws before anything
                // is copied. The loaded manufacturer, passed through FixtureLibrary.Safe, names
                // the subfolder under imported/.
                var def = QlcFixtureDef.Load(path);
                var dir = Path.Combine(libDir, FixtureLibrary.ImportedFolder, FixtureLibrary.Safe(def.Manufacturer, "Import"));
                Directory.CreateDirectory(dir);
                var dest = Path.Combine(dir, Path.GetFileName(path));
                // Importing a file that already sits at its destination would copy it onto itself,
                // so the copy is skipped when both full paths match, ignoring case. Otherwise a
                // file of the same name there is overwritten.
                if (!Path.GetFullPath(dest).Equals(Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))
                    File.Copy(path, dest, overwrite: true);
                return (dest, []);
            }
            case ".gdtf":
            // A .xml file goes to the GDTF parser along with .gdtf.
            case ".xml":
            {
                var r = GdtfImport.Parse(path);
                return (FixtureLibrary.Save(r.Def, libDir, FixtureLibrary.ImportedFolder, "import GDTF"), r.Notes);
            }
            case ".fxt":
                return (FixtureLibrary.Save(FxtImport.Parse(path), libDir, FixtureLibrary.ImportedFolder, "import .fxt"), []);
            default:
                // Any other extension throws. Import catches the exception and lists the file
                // among the errors.
                throw new InvalidDataException(Loc.T("Format non reconnu : {0} (GDTF, QLC+ .qxf ou DJworld .fxt)", Path.GetFileName(path)));
        }
    }

    async Task Import()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Loc.T("Importer un profil de projecteur"), AllowMultiple = true,
            FileTypeFilter = [VenueUi.ProfileTypes, FilePickerFileTypes.All],
        });
        var done = new List<string>();
        var errors = new List<string>();
        foreach (var f in files)
        {
            // Picked files with no local path are skipped silently, not reported as errors.
            if (f.TryGetLocalPath() is not { } path) continue;
            try
            {
                var (saved, notes) = ImportFile(libDir, path);
                // The written file is loaded back so the status shows the key the library will
                // read. A failure here counts as an error for that file even though it is already
                // on disk.
                var def = QlcFixtureDef.Load(saved);
                AppLog.Info("fixtures", Loc.T("Profil importé : {0} → {1}", Path.GetFileName(path), saved));
                // Each conversion note is appended on its own indented bullet line under the key.
                done.Add(def.Key + string.Concat(notes.Select(n => "\n   • " + n)));
            }
            catch (Exception ex) { errors.Add(Path.GetFileName(path) + " : " + ex.Message); }
        }
        // A cancelled picker, or one where no file had a local path, returns without touching the
        // status line.
        if (done.Count == 0 && errors.Count == 0) return;
        // The owner is told and the list rescanned only if at least one file was imported. Mixed
        // results are still shown in the error colour.
        if (done.Count > 0) { changed(); Rescan(); }
        Say(string.Join("\n", done.Select(d => Loc.T("Importé : {0}", d)).Concat(errors.Select(e => Loc.T("Import impossible : {0}", e)))),
            errors.Count > 0 ? Bad : Ok);
    }

    async Task DeleteSelected()
    {
        // The button's rule is checked again here, so only an imported or custom entry is ever
        // deleted.
        if (Selected is not { Source: FixtureLibrary.Source.Imported or FixtureLibrary.Source.Custom } e) return;
        if (!await MacDialogs.Confirm(this, Loc.T("Supprimer la définition « {0} » ?\nLes projecteurs de la salle qui l'utilisent reprennent une autre définition de même nom, s'il y en a une.", e.Key),
                Loc.T("Bibliothèque de projecteurs"), MacIcon.Warning)) return;
        try
        {
            File.Delete(e.Path);
            AppLog.Info("fixtures", Loc.T("Définition supprimée : {0}", e.Path));
            Say(Loc.T("Supprimée : {0}", e.Key), Ok);
        }
        catch (Exception ex) { Say(Loc.T("Suppression impossible : {0}", ex.Message), Bad); return; }
        changed();
        Rescan();
    }

    async Task Update()
    {
        // Un second clic pendant la mise à jour l'arrête ; ce qui est déjà téléchargé reste.
        if (updating is { } running) { running.Cancel(); return; }
        // The field and the local refer to the same source. Finally clears the field before the
        // using disposes the source at the end of the method.
        using var cts = updating = new CancellationTokenSource();
        update.Content = Loc.T("Arrêter la mise à jour");
        // A Progress created on the UI thread posts each report back to that thread, which lets
        // Say set control text from the download.
        var progress = new Progress<string>(p => Say(Loc.T("Mise à jour : {0}", p)));
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            var r = await FixtureLibrary.UpdateAsync(UpdateUrl, libDir, http, progress, cts.Token);
            AppLog.Info("fixtures", Loc.T("Bibliothèque en ligne : {0} publiées, {1} ajoutées, {2} mises à jour, {3} retirées, {4} erreur(s)",
                r.Listed, r.Added, r.Updated, r.Removed, r.Errors.Count));
            Say(Loc.T("Bibliothèque à jour : {0} définitions publiées, {1} ajoutée(s), {2} mise(s) à jour, {3} inchangée(s), {4} retirée(s).",
                    r.Listed, r.Added, r.Updated, r.Unchanged, r.Removed)
                + (r.Changed.Count > 0 ? "\n" + string.Join(", ", r.Changed.Take(20)) + (r.Changed.Count > 20 ? "…" : "") : "")
                + (r.Errors.Count > 0 ? "\n" + Loc.T("{0} erreur(s) : {1}", r.Errors.Count, string.Join(" ; ", r.Errors.Take(5))) : ""),
                r.Errors.Count > 0 ? Bad : Ok);
            // The owner reloads only when files were added, updated or removed.
            if (r.Added + r.Updated + r.Removed > 0) changed();
        }
        catch (OperationCanceledException) { Say(Loc.T("Mise à jour arrêtée : les définitions déjà téléchargées sont gardées.")); changed(); }
        catch (Exception ex) { Say(Loc.T("Mise à jour impossible : {0}", ex.Message), Bad); }
        finally
        {
            // Clearing the field re-arms the button, so the next click starts a fresh update
            // rather than cancelling.
            updating = null;
            update.Content = Loc.T("Mettre à jour en ligne");
        }
        // The list is rescanned after every outcome, but only while the window is still shown.
        if (IsVisible) Rescan();
    }
}
