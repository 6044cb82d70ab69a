/*
 * These are the File and language menu handlers of the main window. They create shows in the data
 * folder, save a show under a new name along with its media, keep a recent-shows list in the
 * settings and rebuild it as a native menu, and pack or unpack whole projects as zip files. They
 * also convert ppshow folders and move lyre calibrations in and out. They share the open `session`
 * (null when no show is open), the persisted `settings` and the `projectBusy`/`importing` flags.
 * Most flows call `ConfirmDiscard` before replacing the open show and end by calling `OpenShow` on
 * the file they wrote.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using DorviVex.Core;
using DorviVex.Core.Files;

namespace DorviVex.Mac;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Discarding is confirmed before the name prompt, so cancelling at any later step leaves the
    /// current show open but already accepted as discardable. The file name is the trimmed name
    /// plus ".show.json", so "Acte 2 " becomes "Acte 2.show.json".
    /// </summary>
    async Task NewShow()
    {
        // The folder is read once, before any dialog, and the same value is used for the venue
        // search, the directory creation and the saved path.
        var dir = DataDirNow;
        if (!await ConfirmDiscard()) return;
        var name = await MacDialogs.Prompt(this, Loc.T("Nouveau show"), Loc.T("Nom du show :"), "");
        if (string.IsNullOrWhiteSpace(name)) return;
        var path = Path.Combine(dir, name.Trim() + ".show.json");
        if (File.Exists(path) && !await MacDialogs.Confirm(this, Loc.T("Un show « {0} » existe déjà. L'écraser ?", name), "DorviVex", MacIcon.Warning)) return;
        // Nouveau show dans la salle courante, sinon dans la première salle trouvée dans le dossier.
        var venue = session?.Patch.Venue.Name
                    ?? Directory.EnumerateFiles(dir, "*.venue.json")
                                .Select(f => { try { return JsonStore.Load<Venue>(f).Name; } catch { return null; } })
                                .FirstOrDefault(n => !string.IsNullOrEmpty(n)) ?? "";
        // Because `??` only skips null, an open session whose venue name is an empty string stops
        // here rather than falling back to the folder scan. Venue files that fail to load give
        // null through the catch and are passed over.
        if (venue.Length == 0) { await MacDialogs.Info(this, Loc.T("Aucune salle chargée."), "DorviVex", MacIcon.Warning); return; }
        // The show starts with one step. Its speech language is the interface language when
        // `SpeechModels.All` lists that code, and "fr" otherwise.
        var show = new Show
        {
            Name = name.Trim(),
            Venue = venue,
            Steps = { new ShowStep { Name = Loc.T("Scène 1") } },
            SpeechLanguage = SpeechModels.All.Any(l => l.Code == Loc.Current) ? Loc.Current : "fr",
        };
        // The folder is created before writing so a missing data folder does not fail the save. On
        // any error the message is shown and the new file is not opened.
        try { Directory.CreateDirectory(dir); JsonStore.Save(path, show); }
        catch (Exception ex) { await MacDialogs.Info(this, ex.Message, Loc.T("Enregistrement"), MacIcon.Error); return; }
        // The current session is replaced without another prompt, because discarding was confirmed
        // at the start.
        OpenShow(path);
    }

    // Enregistrer sous… : nouveau nom — les médias suivent, la salle est enregistrée si elle a été modifiée.
    async Task SaveShowAs()
    {
        // `s` pins the session that was open when the command started, so everything below uses
        // that session's paths even across the awaited picker.
        if (session == null) return;
        var s = session;
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Loc.T("Enregistrer sous…"), SuggestedFileName = Path.GetFileName(s.ShowPath),
            SuggestedStartLocation = await UserData.PickerStart(StorageProvider, s.DataDir),
            FileTypeChoices = new[] { new FilePickerFileType("Show DorviVex") { Patterns = new[] { "*.show.json" } } },
        });
        var chosen = file?.TryGetLocalPath();
        if (chosen == null) return;
        // Normalises the extension: "Concert" and "Concert.json" both become "Concert.show.json".
        // "Concert.Show.JSON" is kept as typed because the check ignores case.
        if (!chosen.EndsWith(".show.json", StringComparison.OrdinalIgnoreCase))
            chosen = (chosen.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? chosen[..^5] : chosen) + ".show.json";
        var dir = Path.GetDirectoryName(chosen)!;
        var name = Path.GetFileName(chosen);
        // The stem is the file name minus the 10-character suffix the previous step guarantees, so
        // "Concert.show.json" gives "Concert".
        var stem = name[..^".show.json".Length];
        // Media for a show live in "medias/<stem>" beside the show file, so the new name gets its
        // own media folder.
        var dstMedias = Path.Combine(dir, "medias", stem);
        try
        {
            // Médias du show : recopiés dans le dossier du nouveau show (pas écrasés s'ils y sont déjà).
            if (Directory.Exists(s.MediaDir) && !string.Equals(Path.GetFullPath(s.MediaDir), Path.GetFullPath(dstMedias), StringComparison.OrdinalIgnoreCase))
            {
                Directory.CreateDirectory(dstMedias);
                int copied = 0;
                foreach (var f in Directory.EnumerateFiles(s.MediaDir))
                {
                    var dst = Path.Combine(dstMedias, Path.GetFileName(f));
                    if (File.Exists(dst)) continue;
                    File.Copy(f, dst);
                    copied++;
                }
                // Logged only when at least one file was actually copied.
                if (copied > 0) AppLog.Info("show", Loc.T("{0} média(s) copié(s) vers {1}", copied, Path.GetFileName(dstMedias)));
            }

            // The show records the name of the venue loaded now before it is written, so the new
            // file refers to that venue.
            s.Show.Venue = s.Patch.Venue.Name;
            // Le show garde le nom de sa salle ; le fichier salle est enregistré s'il a été modifié.
            JsonStore.Save(chosen, s.Show);
            // The venue is written back to its existing path and is not moved next to the new
            // show.
            if (s.VenueDirty) JsonStore.Save(s.VenuePath, s.Patch.Venue);
        }
        catch (Exception ex) { await MacDialogs.Info(this, ex.Message, Loc.T("Copie des médias"), MacIcon.Error); return; }
        // Reached only after both writes succeeded. `OpenShow` then switches to the file just
        // written.
        s.ForgetEdits();
        OpenShow(chosen);
    }


    /// <summary>Mémorise le spectacle ouvert en tête de Fichier ▸ Shows récents.</summary>
    void AddRecentShow(string? path)
    {
        // With a null or missing path the list is left unchanged but still saved and the menu
        // rebuilt. The recent-file click handler relies on this to refresh after removing an
        // entry.
        if (path != null && File.Exists(path))
        {
            // Entries are stored as full paths and compared ignoring case, so two spellings of one
            // file collapse into one entry that moves to the top.
            var full = Path.GetFullPath(path);
            settings.RecentShows.RemoveAll(p => string.Equals(p, full, StringComparison.OrdinalIgnoreCase));
            settings.RecentShows.Insert(0, full);
            // Caps the list at 10. An eleventh insert removes the entry at index 10, which is the
            // oldest.
            if (settings.RecentShows.Count > 10) settings.RecentShows.RemoveRange(10, settings.RecentShows.Count - 10);
        }
        settings.Save();
        BuildRecentMenu();
    }

    /// <summary>Reconstruit le menu « Shows récents » (les numéros servent aux raccourcis ⌘⌥1-9).</summary>
    void BuildRecentMenu()
    {
        recentMenu.Items.Clear();
        // Entries whose file is gone are hidden from the menu but stay in `settings` until one of
        // them is clicked or pushed past the cap.
        var existing = settings.RecentShows.Where(File.Exists).ToList();
        if (existing.Count == 0)
        {
            recentMenu.Items.Add(new NativeMenuItem(Loc.T("(aucun)")) { IsEnabled = false });
            return;
        }
        int n = 1;
        foreach (var p in existing)
        {
            var path = p;
            // Entries are numbered from 1 in list order, and any leading underscore left by the
            // translated format is trimmed from the label.
            var item = new NativeMenuItem(Loc.T("_{0}  {1}", n++, Path.GetFileName(path)).TrimStart('_'))
            {
                ToolTip = path,
                ToggleType = NativeMenuItemToggleType.Radio,
                IsChecked = session != null && string.Equals(path, Path.GetFullPath(session.ShowPath), StringComparison.OrdinalIgnoreCase),
            };
            item.Click += async (_, _) =>
            {
                // Clicking the show that is already open does not reopen it. It only rebuilds the
                // menu so the radio check is restored.
                if (session != null && string.Equals(path, Path.GetFullPath(session.ShowPath), StringComparison.OrdinalIgnoreCase)) { BuildRecentMenu(); return; }
                // The file can disappear between building the menu and the click. In that case its
                // entry is dropped from the settings.
                if (!File.Exists(path))
                {
                    await MacDialogs.Info(this, Loc.T("Fichier introuvable :\n{0}", path), Loc.T("Shows récents"), MacIcon.Warning);
                    settings.RecentShows.Remove(path);
                    AddRecentShow(null); // reconstruit le menu
                    return;
                }
                // The show is opened only after the user agrees to discard unsaved edits.
                if (await ConfirmDiscard()) OpenShow(path);
            };
            recentMenu.Items.Add(item);
        }
    }


    /// <summary>Ouvre le dossier <c>medias/</c> du show (vidéos) — créé à la demande.</summary>
    void OpenMediaDir()
    {
        if (session == null) return;
        try
        {
            // The folder is created first so opening it works for a show that has no media yet.
            Directory.CreateDirectory(session.MediaDir);
            // `DeviceOpen.Try` is tried first. The shell-execute launch is the fallback when it
            // returns false. Errors go to the status bar, not a dialog.
            if (DeviceOpen.Try(session.MediaDir)) return;
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(session.MediaDir) { UseShellExecute = true });
        }
        catch (Exception ex) { status.Text = ex.Message; }
    }



    /// <summary>Exporte le spectacle courant + sa salle + medias + trajCoords vers un .zip.</summary>
    async Task ExportProject()
    {
        // `projectBusy` is shared with the import, so an export cannot start while either
        // operation runs.
        if (projectBusy) { status.Text = Loc.T("Export du projet en cours…"); return; }
        if (session == null) { await MacDialogs.Info(this, Loc.T("Ouvrez d'abord un spectacle à exporter.")); return; }
        // Unsaved edits are written first, so the files listed for the archive match what is on
        // screen.
        if (session is { Dirty: true }) SaveShow(); // l'archive contient ce qu'on voit

        var s = session;
        var stem = Path.GetFileName(s.ShowPath);
        // Example: "Mon Show.show.json" gives the stem "Mon Show" and the suggested name
        // "Mon-Show-dorvivex.zip".
        if (stem.EndsWith(".show.json", StringComparison.OrdinalIgnoreCase)) stem = stem[..^".show.json".Length];
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Loc.T("Exporter ce spectacle (zip)…"),
            SuggestedFileName = (stem + "-dorvivex.zip").Replace(' ', '-'),
            FileTypeChoices = new[] { new FilePickerFileType("Spectacle DorviVex") { Patterns = new[] { "*.zip" } } },
        });
        if (file is null) return;
        // When the picker gives no local path, the picker's display name is used for the entry
        // list and the final message.
        var zipPath = file.TryGetLocalPath() ?? file.Name;
        var entries = ProjectArchive.Entries(s.ShowPath, s.VenuePath, s.Patch.Venue, s.MediaDir, s.TrajDir, s.Show, zipPath);

        status.Text = Loc.T("Export du projet en cours…");
        // The flag is raised only after the picker and entry list, so cancelling the picker never
        // leaves it set. The `finally` clears it on success and on error.
        projectBusy = true;
        try
        {
            // L'archive est écrite hors du fil de l'interface ; la taille écrite est comptée au passage.
            var written = await Task.Run(async () =>
            {
                // `CountingStream` wraps the picker's stream. `Written` is read after the zip is
                // disposed, so the count includes the archive's closing directory.
                var counting = new CountingStream(await file.OpenWriteAsync());
                try
                {
                    // Truncating a seekable target means overwriting a larger existing zip leaves
                    // no stale bytes after the new archive.
                    if (counting.Inner.CanSeek) counting.Inner.SetLength(0);
                    // `leaveOpen` lets the counting stream outlive the archive, so its byte count
                    // can be read before it is disposed asynchronously in the `finally`.
                    using (var zip = new ZipArchive(counting, ZipArchiveMode.Create, leaveOpen: true))
                    {
                        foreach (var (srcPath, entryName) in entries) zip.CreateEntryFromFile(srcPath, entryName);
                    }
                    return counting.Written;
                }
                finally { await counting.DisposeAsync(); }
            });
            status.Text = "";
            // Bytes are shown in mebibytes with one decimal: 5,242,880 bytes gives "5.0".
            await MacDialogs.Info(this, Loc.T("Spectacle exporté ({0:0.0} Mo) :\n{1}", written / 1048576.0, zipPath));
        }
        catch (Exception ex) { status.Text = ""; await MacDialogs.Info(this, ex.Message, Loc.T("Export du projet"), MacIcon.Error); }
        finally { projectBusy = false; }
    }

    /// <summary>Importe un zip de projet dans le dossier des données : salle, shows, médias et trajCoords
    /// de même nom sont remplacés. Les entrées sont confinées au dossier.</summary>
    async Task ImportProject()
    {
        // Un seul import/export à la fois.
        if (projectBusy) { status.Text = Loc.T("Import du projet en cours…"); return; }
        // The `finally` resets both flags whether `ImportProjectNow` finishes, returns early at
        // any prompt, or throws.
        projectBusy = true;
        try { await ImportProjectNow(); }
        finally { projectBusy = false; importing = false; }
    }

    /// <summary>Corps de l'import — toujours appelé sous garde d'usage concurrent (<see cref="ImportProject"/>).</summary>
    async Task ImportProjectNow()
    {
        var dir = DataDirNow;
        var picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Loc.T("Importer un projet (zip)…"), AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("Projet DorviVex") { Patterns = new[] { "*.zip" } } },
        });
        if (picked.Count == 0) return;
        var zipPath = picked[0].TryGetLocalPath();
        if (zipPath == null) return;
        // The overwrite warning comes before the discard prompt. Either refusal returns with
        // nothing changed.
        if (!await MacDialogs.Confirm(this, Loc.T("L'import remplace les fichiers du projet actuel portant le même nom ")
            + Loc.T("(salle, shows, effets, médias).\nContinuer ?"), icon: MacIcon.Question)) return;
        if (!await ConfirmDiscard()) return;
        // The open show's path is kept so it can be reopened if that file still exists after
        // extraction. Its edits are dropped because extraction may overwrite it.
        var reopen = session?.ShowPath; // rouvrir le spectacle courant s'il survit à l'import
        session?.ForgetEdits();         // il est remplacé
        status.Text = Loc.T("Import du projet en cours…");
        importing = true;
        // Extraction hors du fil de l'interface ; les entrées qui sortiraient du dossier sont ignorées.
        try
        {
            await Task.Run(() =>
            {
                // The base folder always ends with exactly one separator, so a sibling such as
                // "/data-old" cannot pass a prefix check against "/data".
                var baseFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir)) + Path.DirectorySeparatorChar;
                using var zip = ZipFile.OpenRead(zipPath);
                foreach (var entry in zip.Entries)
                {
                    // Entries with an empty `Name` are directory records and create nothing.
                    if (string.IsNullOrEmpty(entry.Name)) continue; // dossier
                    // Backslashes are turned into forward slashes, and `GetFullPath` resolves ".."
                    // segments. An entry such as "../x.show.json" therefore resolves outside the
                    // folder and is skipped.
                    var full = Path.GetFullPath(Path.Combine(dir, entry.FullName.Replace('\\', '/')));
                    // The prefix comparison ignores case only on Windows and is exact on other
                    // systems.
                    if (!full.StartsWith(baseFull, OperatingSystem.IsWindows()
                                                   ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(full)!);
                    // Parent folders are created as needed, and existing files with the same path
                    // are overwritten.
                    entry.ExtractToFile(full, overwrite: true);
                }
            });
            status.Text = "";
        }
        catch (Exception ex)
        { status.Text = ""; importing = false; await MacDialogs.Info(this, ex.Message, Loc.T("Import du projet"), MacIcon.Error); return; }
        importing = false;
        // Rouvrir le spectacle qui était ouvert ; sinon le premier show du dossier.
        if (reopen != null && File.Exists(reopen)) OpenShow(reopen);
        else
        {
            // When the previous show is gone, the first show the folder enumeration returns is
            // opened. If there is none, nothing is opened.
            var first = Directory.EnumerateFiles(dir, "*.show.json").FirstOrDefault();
            if (first != null) OpenShow(first);
        }
        await MacDialogs.Info(this, Loc.T("Projet importé."));
    }


    /// <summary>Importe un show ppshow à partir du dossier sélectionné (dmx.ini + push/*) — pas de GUI ppshow.</summary>
    async Task ImportPpshow()
    {
        // A session is required because the conversion maps onto the open show's patch and saves
        // into its data folder.
        if (session == null) { status.Text = Loc.T("Ouvrez d'abord un show."); return; }
        var s = session;
        var picked = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            { Title = Loc.T("Dossier du show ppshow (contenant dmx.ini)") });
        if (picked.Count == 0) return;
        var folder = picked[0].TryGetLocalPath();
        if (folder == null) return;
        // A folder without dmx.ini is rejected before any prompt for a name.
        if (!File.Exists(Path.Combine(folder, "dmx.ini")))
        { await MacDialogs.Info(this, Loc.T("Ce dossier ne contient pas de dmx.ini (ce n'est pas un show ppshow)."), "Import ppshow", MacIcon.Warning); return; }
        var name = await MacDialogs.Prompt(this, Loc.T("Importer un show ppshow"),
            Loc.T("Nom du show DorviVex :"), Path.GetFileName(folder.TrimEnd('\\', '/')));
        if (string.IsNullOrWhiteSpace(name)) return;
        name = name.Trim();
        var path = Path.Combine(s.DataDir, name + ".show.json");
        if (File.Exists(path) && !await MacDialogs.Confirm(this, Loc.T("Un show « {0} » existe déjà. L'écraser ?", name), "Import ppshow", MacIcon.Warning)) return;
        if (!await ConfirmDiscard()) return;
        try
        {
            // Converted media go to "medias/<name>", the same layout `SaveShowAs` uses for a
            // show's media.
            var mediaDir = Path.Combine(s.DataDir, "medias", name);
            var res = PpshowImport.Import(folder, s.Patch, mediaDir);
            res.Show.Name = name;
            // The imported show is linked to the current venue by name. Any venue name carried by
            // the converted data is replaced.
            res.Show.Venue = s.Patch.Venue.Name; // sous le nom de la salle, pas du nom interne ppshow
            JsonStore.Save(path, res.Show);
            OpenShow(path);
            // Conversion notes, if any, are appended after a blank line in the summary dialog.
            var extra = res.Notes.Count > 0 ? "\n\n" + string.Join("\n", res.Notes) : "";
            // The merged-steps remark appears only when the ppshow step count exceeds the
            // resulting scene count.
            var merged = res.Steps > res.Show.Steps.Count ? Loc.T(" (dont {0} pas en séquence auto fusionnés)", res.Merged) : "";
            await MacDialogs.Info(this, Loc.T("Show « {0} » importé : {1} étape(s) ppshow → ", name, res.Steps) +
                     Loc.T("{0} scène(s){1}.\n", res.Show.Steps.Count, merged) +
                     Loc.T("{0} état(s) de projecteur appariés, {1} état(s) de lyre, ", res.Matched, res.Lyres) +
                     Loc.T("{0} état(s) de voie (gradateurs), ", res.Faders) +
                     Loc.T("{0} étape(s) nommées, {1} avec commandes extra, {2} son(s), ", res.Named, res.WithExtra, res.Sounds) +
                     Loc.T("{0} changement(s) de niveau sonore.", res.Volumes) + extra, "Import ppshow");
            AppLog.Info("ppshow", Loc.T("« {0} » importé : {1} étapes, {2} appariés, {3} voies, ", name, res.Steps, res.Matched, res.Faders) +
                                   Loc.T("{0} nommées, {1} extra, {2} sans correspondance, {3} sons, {4} niveaux", res.Named, res.WithExtra, res.Unmatched, res.Sounds, res.Volumes));
        }
        catch (Exception ex) { await MacDialogs.Info(this, ex.Message, Loc.T("Import ppshow"), MacIcon.Error); }
    }

    /// <summary>Importe des calibrations de lyre (lyrescal.ini) dans la salle, dans l'ordre du groupe « Lyres ».</summary>
    async Task ImportCalibrations()
    {
        if (session == null) return;
        var s = session;
        var picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Loc.T("Importer les calibrations des lyres"), AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType(Loc.T("Calibrations")) { Patterns = new[] { "*.ini" } },
                                     FilePickerFileTypes.All },
        });
        if (picked.Count == 0) return;
        var path = picked[0].TryGetLocalPath();
        if (path == null) return;

        // The import runs on a copy of the venue. A parse that throws or recognises nothing leaves
        // the live venue untouched.
        var scratch = JsonStore.Clone(s.Patch.Venue); // applique seulement si au moins 1 calibration reconnue
        // The fixture order comes from the group named "Lyres", ignoring case. It is null when no
        // such group exists.
        var order = scratch.Groups.FirstOrDefault(g => g.Name.Equals("Lyres", StringComparison.OrdinalIgnoreCase))?.Fixtures;
        int n;
        try { n = LyreAim.ImportLyrescalIni(path, scratch, order); }
        catch (Exception ex) { await MacDialogs.Info(this, ex.Message, Loc.T("Import des calibrations"), MacIcon.Error); return; }
        if (n == 0)
        { await MacDialogs.Info(this, Loc.T("Aucune calibration reconnue dans ce fichier."), Loc.T("Import des calibrations")); return; }
        // Calibrations are copied back by fixture `Id`. Fixtures absent from the copy keep their
        // current calibration.
        foreach (var fx in s.Patch.Venue.Fixtures)
        {
            var src = scratch.Fixtures.FirstOrDefault(f => f.Id == fx.Id);
            if (src != null) fx.Calibration = src.Calibration;
        }
        // The venue and show are marked as changed and the title is refreshed, so the imported
        // calibrations count as unsaved edits.
        s.FixtureEdited(); s.Changed(steps.SelectedIndex); UpdateTitle();
        AppLog.Info("salle", Loc.T("{0} calibration(s) importée(s) depuis {1}", n, Path.GetFileName(path)));
        status.Text = Loc.T("{0} calibration(s) importée(s) depuis {1}", n, Path.GetFileName(path));
    }

    /// <summary>Exporte les calibrations de la salle (groupe Lyres) en lyrescal.ini.</summary>
    async Task ExportCalibrations()
    {
        if (session == null) return;
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Loc.T("Exporter les calibrations des lyres"), SuggestedFileName = "calibrations.ini",
            SuggestedStartLocation = await UserData.PickerStart(StorageProvider, session.DataDir),
            FileTypeChoices = new[] { new FilePickerFileType(Loc.T("Calibrations")) { Patterns = new[] { "*.ini" } } },
        });
        var path = file?.TryGetLocalPath();
        if (path == null) return;
        try
        {
            // `ExportLyrescalIni` returns the number of calibrations written, which is reported in
            // the log and the status bar.
            int n = LyreAim.ExportLyrescalIni(session.Patch.Venue, path);
            AppLog.Info("salle", Loc.T("{0} calibration(s) exportée(s) vers {1}", n, Path.GetFileName(path)));
            status.Text = Loc.T("{0} calibration(s) exportée(s) vers {1}", n, Path.GetFileName(path));
        }
        catch (Exception ex) { await MacDialogs.Info(this, ex.Message, Loc.T("Export des calibrations"), MacIcon.Error); }
    }



    /// <summary>Élément « DorviVex ▸ Langue ».</summary>
    void BuildLangMenu()
    {
        // The menu is rebuilt from scratch so exactly one radio item is checked.
        langMenu.Items.Clear();
        foreach (var lang in Loc.Languages)
        {
            var code = lang.Code;
            // The check compares codes ignoring case against the language currently in effect, not
            // the one saved for the next start.
            var item = new NativeMenuItem(lang.Name) { ToggleType = NativeMenuItemToggleType.Radio,
                IsChecked = string.Equals(code, Loc.Current, StringComparison.OrdinalIgnoreCase) };
            item.Click += async (_, _) =>
            {
                await SwitchLanguage(code);
            };
            langMenu.Items.Add(item);
        }
    }

    /// <summary>Applique/enregistre la langue choisie ; effective « au prochain lancement » faute de rechargement à chaud des libellés.</summary>
    async Task SwitchLanguage(string code)
    {
        // The choice is compared with the saved setting, or with the running language when none is
        // saved. Picking the same one only rebuilds the menu.
        if (string.Equals(code, settings.Language ?? Loc.Current, StringComparison.OrdinalIgnoreCase)) { BuildLangMenu(); return; }
        // The setting is written immediately, and the dialog explains that labels change only
        // after a restart.
        settings.Language = code; settings.Save();
        BuildLangMenu();
        AppLog.Info("langue", Loc.T("Langue : {0} — effective au redémarrage.", Loc.NameOf(code)));
        await MacDialogs.Info(this, Loc.T("Langue : {0} — effective au redémarrage.", Loc.NameOf(code)), "DorviVex");
    }

    /// <summary>
    /// True whenever a workspace object is set.
    /// </summary>
    bool ModeActive => workspace != null;
}
