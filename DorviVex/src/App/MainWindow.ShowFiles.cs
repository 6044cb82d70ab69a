using System;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Mcp;
using DorviVex.Core.Render;
using Microsoft.Win32;

namespace DorviVex.App;

public partial class MainWindow : Window, IMcpHost
{
    private void OnEditWithGoldWave()
    {
        if (MediaList.SelectedItem is not string name || MediaDirForShow() is not { } dir) return;
        string path = Path.Combine(dir, name);
        if (!File.Exists(path)) { MessageBox.Show(Loc.T("Fichier introuvable :\n{0}", path), "GoldWave"); return; }
        string? exe = keySettings!.GoldWavePath;
        if (string.IsNullOrWhiteSpace(exe) || !File.Exists(exe))
        {
            exe = new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "GoldWave", "GoldWave.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "GoldWave", "GoldWave.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "GoldWave", "GoldWave.exe"),
            }.FirstOrDefault(File.Exists);
            if (exe is null)
            {
                var dlg = new OpenFileDialog
                {
                    Title = Loc.T("Où est GoldWave.exe ?"),
                    Filter = Loc.T("GoldWave|GoldWave.exe|Exécutables|*.exe"),
                };
                if (dlg.ShowDialog() != true) return;
                exe = dlg.FileName;
            }
            keySettings.GoldWavePath = exe;
            SaveSettings();
        }
        try { Process.Start(new ProcessStartInfo(exe, "\"" + path + "\"") { UseShellExecute = false }); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "GoldWave"); }
    }

    /// Supprime le média sélectionné du dossier du show (après confirmation, et
    /// prévient s'il est utilisé sur la timeline — les blocs passeront en erreur).
    private void OnDeleteMedia()
    {
        if (MediaList.SelectedItem is not string name || MediaDirForShow() is not { } dir) return;
        string usedWarn = show!.Steps.SelectMany(st => st.Tracks).SelectMany(t => t.Items)
            .Any(i => i.Type == "media" && string.Equals(i.Ref, name, StringComparison.OrdinalIgnoreCase))
            ? Loc.T("\nATTENTION : ce média est utilisé sur la timeline — les blocs passeront en erreur.") : "";
        if (MessageBox.Show(
            Loc.T("Supprimer « {0} » du dossier médias du show ?{1}", name, usedWarn),
            "DorviVex", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        try
        {
            File.Delete(Path.Combine(dir, name));
            BuildMediaList();
            if (Selected is { } stp) BuildTimeline(stp);
            SendMediaDir();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, Loc.T("Suppression du média")); }
    }

    private void OnOpenMediaDir(object sender, RoutedEventArgs e)
    {
        if (MediaDirForShow() is not { } dir) return;
        Directory.CreateDirectory(dir);
        Process.Start(new ProcessStartInfo("explorer.exe", dir) { UseShellExecute = true });
    }

    /// Appelé juste après chaque ouverture/création de show (remplace la RebuildUi de chargement)
    private void AfterShowSwitched()
    {
        showtimeResume = null;
        AppLog.Info("show", Loc.T("Show ouvert : {0} ({1} scènes)", Path.GetFileName(showPath), show!.Steps.Count));
        if (show!.Steps.Any(s => s.ExtraCommands?.Contains("PPIP=", StringComparison.OrdinalIgnoreCase) ?? false))
            EnsurePpipServer();
        ShowTitle.Text = Loc.T("{0} @ {1}", string.IsNullOrEmpty(show!.Name) ? Path.GetFileName(showPath) : show!.Name, patch?.Venue.Name);
        string? md = MediaDirForShow();
        if (md is not null) Directory.CreateDirectory(md);
        if (show!.Prompter is not null && patch?.Venue.Monitors.Count > 0) EnsureCallboardServer();
        EnsureSpeechModel();
        EnsureVideoPlayer(false);
        SendMediaDir();
        SetupMediaWatcher();
        BuildStepList();
        BuildMediaList();
        if (show.Steps.Count > 0) StepList.SelectedIndex = 0;
        RefreshFinalList();
        if (Selected is { } sel) BuildTimeline(sel);
        RefineAllMediaDurations();
        Recompile();
        engine?.Reset();
        if (engine is not null)
        {
            if (!ShowtimeActive) // Si LIVE est coché : on rejoue la scène → les effets repartent
            {
                if (LiveToggle.IsChecked == true && StepList.SelectedIndex >= 0)
                    engine.JumpTo(StepList.SelectedIndex);
            }
            engine.Paused = !ShowtimeActive && !timelinePlaying;
        }
        ClearRecovery();
        UpdateWindowTitle();
        AddRecentShow(showPath);
        ResetHistory();
    }

    /// <summary>
    /// Exporte un projet-archive (les fichiers du projet dans le dossier de données)
    /// dans un zip unique, à réimporter par « Importer un projet ».
    /// </summary>
    private async void OnExportProject(object sender, RoutedEventArgs e)
    {
        if (DataDir is not { } root || projectBusy) return;
        if (dirty) SaveShow();
        var dlg = new SaveFileDialog { Filter = "Projet DorviVex|*.zip",
            FileName = ((patch?.Venue.Name ?? "projet") + "-dorvivex.zip").Replace(' ', '-') };
        if (dlg.ShowDialog() != true) return;
        var zipPath = dlg.FileName;
        var names = ProjectArchive.Entries(root, venuePath, patch?.Venue, zipPath);
        ShowBusyNotice(Loc.T("Export du projet en cours…"));
        projectBusy = true;
        try
        {
            // I/O bloquante : sur le fil d'interface elle figerait la fenêtre entière.
            var size = await Task.Run(() =>
            {
                if (File.Exists(zipPath)) File.Delete(zipPath);
                using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
                {
                    foreach (var (full, n) in names) zip.CreateEntryFromFile(full, n);
                }
                return new FileInfo(zipPath).Length;
            });
            ShowBusyNotice(null);
            MessageBox.Show(Loc.T("Projet exporté ({0:0.0} Mo) :\n{1}", size / 1048576d, zipPath), "DorviVex");
        }
        catch (Exception ex) { ShowBusyNotice(null); MessageBox.Show(ex.Message, Loc.T("Export du projet")); }
        finally { projectBusy = false; }
    }

    /// Avis dans la barre de statut, sans minuteur (export/import = asynchrones).
    private void ShowBusyNotice(string? text)
    {
        saveNoticeTimer?.Stop();
        SaveNotice.Text = text ?? "";
        SaveNotice.Visibility = text is null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Ouvre (ou amène au premier plan) la fenêtre stream IA.</summary>
    private void OnAiStream(object sender, RoutedEventArgs e)
    {
        if (patch is null) { MessageBox.Show(Loc.T("Aucune salle chargée."), "DorviVex"); return; }
        if (MediaDirForShow() is not { } dir)
        {
            MessageBox.Show(Loc.T("Enregistrez d'abord le show : le stream et la musique iront dans son dossier de médias."), "DorviVex");
            return;
        }
        if (aiWindow is not null) { aiWindow.Activate(); return; }
        aiWindow = new AiStreamWindow(patch, show!, dir, AddAiStep) { Owner = this };
        aiWindow.Closed += (_, _) => aiWindow = null;
        aiWindow.Show();
    }

    /// Insère la scène du stream juste après la scène sélectionnée (ou en fin de
    /// show) et la sélectionne : c'est elle qui sera jouée.
    private void AddAiStep(ShowStep step)
    {
        int at = StepList.SelectedIndex < 0 ? show!.Steps.Count : StepList.SelectedIndex + 1;
        show!.Steps.Insert(at, step);
        RenumberGotosOnInsert(at);
        BuildStepList();
        StepList.SelectedIndex = at;
        MarkDirty();
    }

    /// Ouvre la fenêtre d'export d'un player autonome (selon la licence).
    private void OnExportForPlayer(object sender, RoutedEventArgs e)
    {
        if (patch is null) { MessageBox.Show(Loc.T("Aucune salle chargée."), "DorviVex"); return; }
        if (show!.Steps.Count == 0) { MessageBox.Show(Loc.T("Le show ne contient aucune scène."), "DorviVex"); return; }
        if (!LicenseAllows(Licensing.Current.PlayerExport, Loc.T("Le player autonome"), "Solo")) return;
        new PlayerExportWindow(patch!, show!, effectLibrary, MediaDirForShow(), TrajDir, keySettings!, SaveSettings)
            { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Importe un projet-archive créé par « Exporter un projet ».
    /// Les fichiers de même nom dans le dossier de données sont remplacés (après confirmation).
    /// Pour être propre, il faut redémarrer l'appli pour re-scanner le dossier de données et reconstruire toute l'interface
    /// </summary>
    private async void OnImportProject(object sender, RoutedEventArgs e)
    {
        if ((DataLocator.FindDataDir() ?? DataDir) is not { } dir) return;
        if (projectBusy) return;
        var dlg = new OpenFileDialog { Filter = "Projet DorviVex|*.zip" };
        if (dlg.ShowDialog() != true) return;
        if (MessageBox.Show(Loc.T("L'import remplace les fichiers du projet actuel portant le même nom ")
            + Loc.T("(salle, shows, effets, médias).\nContinuer ?"), "DorviVex",
            MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        if (!ConfirmSaveIfDirty()) return;
        string zipPath = dlg.FileName;
        ShowBusyNotice(Loc.T("Import du projet en cours…"));
        projectBusy = true;
        try
        {
            // I/O bloquante : sur le fil d'interface elle figerait la fenêtre entière.
            await Task.Run(() =>
            {
                using var zip = ZipFile.OpenRead(zipPath);
                string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir)) + Path.DirectorySeparatorChar;
                foreach (var entry in zip.Entries)
                {
                    if (string.IsNullOrEmpty(entry.Name)) continue; // dossier
                    string target = Path.GetFullPath(Path.Combine(dir, entry.FullName));
                    if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue; // zip piégé : on refuse
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    entry.ExtractToFile(target, overwrite: true);
                }
            });
            ShowBusyNotice(null);
            // L'application lit son dossier de données au démarrage et reconstruit toute son interface à partir de celui-ci
            MessageBox.Show(Loc.T("Projet importé — l'application va redémarrer pour le charger."), "DorviVex");
            shuttingDown = true; importRestart = true; dirty = false;
            StorePackage.Relaunch(); // relance sa propre identité (package Store inclus)
            Close();
        }
        catch (Exception ex) { ShowBusyNotice(null); MessageBox.Show(ex.Message, Loc.T("Import du projet")); }
        finally { projectBusy = false; }
    }

    /// Affiche un message éphémère (2,5 s) dans la barre de statut.
    private void ShowSaveNotice(string text)
    {
        SaveNotice.Text = text;
        SaveNotice.Visibility = Visibility.Visible;
        if (saveNoticeTimer is null)
        {
            saveNoticeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
            saveNoticeTimer.Tick += (_, _) => { saveNoticeTimer.Stop(); SaveNotice.Visibility = Visibility.Collapsed; };
        }
        saveNoticeTimer.Stop();
        saveNoticeTimer.Start();
    }

    // --- fichiers --------------------------------------------------------

    private bool SaveShow()
    {
        if (showPath == null) return false;
        try
        {
            if (patch is not null) show!.Venue = patch.Venue.Name;
            JsonStore.Save(showPath, show!, true);
            dirty = false;
            DirtyMark.Text = "";
            ShowSaved();
            ShowSaveNotice(Loc.T("✓ show enregistré ({0:HH:mm:ss})", DateTime.Now));
            AppLog.Info("show", Loc.T("Enregistré : ") + Path.GetFileName(showPath));
            return true;
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, Loc.T("Enregistrement")); return false; }
    }

    /// Avant d'ouvrir/créer un autre show : ne jamais perdre un travail non sauvegardé.
    /// Retourne false si l'utilisateur a annulé.
    private bool ConfirmSaveIfDirty()
    {
        if (!dirty || showPath == null) return true;
        if (App.Studio) return true;
        var r = MessageBox.Show(
            Loc.T("Enregistrer les modifications du show ?"), "DorviVex",
            MessageBoxButton.YesNoCancel);
        if (r == MessageBoxResult.Cancel) return false;
        return r != MessageBoxResult.Yes || SaveShow();
    }

    /// <summary>
    /// GO = passe à la scène suivante. En show, verrouillé tant que la scène en cours
    /// n'est pas finie (effets à fond + plein temps) — une scène en boucle l'est en
    /// permanence, donc GO libre. En régie, toujours libre.
    /// </summary>
    private void OnGo(object sender, RoutedEventArgs e)
    {
        DoGo();
    }

    private void DoGo()
    {
        if (engine is null) return;
        if (ReleaseLineWait()) return; // « Attendre la fin de la ligne » : le GO le lève
        if (!GoAllowed(engine, show!)) return; // verrou de fin de scène
        int fromStep = engine.Snapshot().CurrentStep;
        engine.Go();
        UsageCounters.CountGo();
        FirstStepDone("go");
        if (!ShowtimeActive)
        {
            bool autoAdvance = engine.AutoAdvanceEnabled; // OFF : chaque GO = une scène, on en reste là
            engine.Paused = !autoAdvance;
            timelinePlaying = autoAdvance;
            pendingGoStep = autoAdvance ? (fromStep < 0 ? 0 : Math.Min(fromStep + 1, show!.Steps.Count - 1)) : -1;
        }
    }

    /// Fin d'une scène : la fin la plus tardive des blocs de timeline (5 s par défaut sans durée).
    public static double TimelineEnd(ShowStep step) =>
        step.Tracks.SelectMany(t => t.Items).Select(i => i.Start + (i.Duration ?? 5)).DefaultIfEmpty(0).Max();

    /// GO autorisé ? En show, la scène en cours doit avoir fini de jouer (effets à fond
    /// et timeline au bout). Scène en boucle (breath en arrière-plan) : toujours libre.
    public static bool GoAllowed(Engine engine, Show show) => GoAllowed(engine, show, engine.Snapshot());

    /// Variante à instantané fourni (évite une seconde capture du moteur).
    public static bool GoAllowed(Engine engine, Show show, EngineStats s)
    {
        if (show.Steps.Count == 0 || s.CurrentStep >= show.Steps.Count - 1) return false; // fin de show
        if (s.CurrentStep < 0) return true; // rien de lancé : libre
        var step = show.Steps[s.CurrentStep];
        if (step.Loop) return true; // pas de fin réelle
        return s.FadeRemaining <= 0 && s.SecondsInStep >= TimelineEnd(step) - 0.001;
    }

    /// Ouvre la fenêtre du show (ou la ramène devant) et reprend là où on l'avait quittée.
    private void OnShowMode(object sender, RoutedEventArgs e)
    {
        if (engine is null) return;
        if (showWindow is not null && showWindow.IsLoaded)
        {
            showWindow.Activate();
            return;
        }
        timelinePlaying = false; // le Show a la timeline : on coupe le lecteur de la régie
        if (PlayToggle != null) { PlayToggle.IsChecked = false; PlayToggle.Content = "▶"; }
        if (showtimeResume is ({ } resumeStep, var resumeAt) && resumeStep < show!.Steps.Count)
        {
            engine.JumpTo(resumeStep, resumeAt);
            engine.Paused = false;
        }
        else
        {
            engine.Reset();
            engine.Paused = false;
        }
        showWindow = new ShowWindow(engine, () => show!, keySettings!) { Owner = this };
        showWindow.OpenManual = () => OpenManualControls(showWindow); // timeline → panneau manuel
        showWindow.StopSounds = StopAllSounds;
        showWindow.PrompterMove = d => callboardServer?.PrompterMove(d);
        showWindow.RobotStatus = RobotStatusText;
        showWindow.RobotArmed = () => robotArmed;
        showWindow.HasManual = ManualControlsAvailable;
        showWindow.ToggleRobotArm = () => SetRobotArmed(!robotArmed);
        showWindow.RobotNames = () => robotHub?.Names() ?? [];
        showWindow.RobotEmergencyStop = name => robotHub?.EmergencyStop(name);
        showWindow.PlugStates = () => plugHub?.Snapshot();
        showWindow.SpeechStatus = SpeechStatus;
        showWindow.ReleaseLineWait = ReleaseLineWait;
        plugHub?.StartPolling(10);
        showWindow.Closed += (_, _) =>
        {
            plugHub?.StopPolling();
            if (engine is null) return;
            var s = engine.Snapshot();
            showtimeResume = s.CurrentStep < 0 ? null : (s.CurrentStep, s.WaitAt ?? s.SecondsInStep); // pour réouvrir au même endroit
            ClearRecovery(); // show en cours = plus besoin de reprendre la mémoire
            if (s.CurrentStep >= 0)
            {
                timelinePlaying = !engine.Paused; // Go/Auto repris pendant le Show → la régie suit
                if (PlayToggle != null)
                {
                    PlayToggle.IsChecked = timelinePlaying;
                    PlayToggle.Content = timelinePlaying ? "⏸" : "▶";
                }
                if (StepList.SelectedIndex != s.CurrentStep && s.CurrentStep < StepList.Items.Count)
                    StepList.SelectedIndex = s.CurrentStep;
                if (LiveToggle.IsChecked != true) LiveToggle.IsChecked = true;
            }
            else
            {
                // pas (encore) de scène démarrée : on rembraye sur la sélection de la régie
                // en respectant leur état ▶/⏸ (le Show peut les avoir pilotés pendant la veille)
                if (StepList.SelectedIndex >= 0) engine.JumpTo(StepList.SelectedIndex);
                engine.Paused = !timelinePlaying;
            }
            Activate();
        };
        showWindow.Show();
        showWindow.MiniChanged = on =>
        {
            keySettings!.ConductorMini = on;
            SaveSettings();
        };
        if (keySettings!.ConductorMini) showWindow.SetMini(true);
    }

    /// Raccourcis clavier : Espace = GO, Ctrl+S = enregistrer, Ctrl+L/E/0/1/2 = modes d'écran.
    /// En show, les touches passent d'abord à la fenêtre du show.
    private void OnKey(object sender, KeyEventArgs e)
    {
        if (ShowtimeActive && showWindow is { } sw && e.OriginalSource is not TextBox)
        {
            sw.ForwardKey(e); // touches Qlab : primaires le jour J
            if (e.Handled) return;
        }
        if (e.IsRepeat && e.Key == Key.Space && e.OriginalSource is not TextBox) { e.Handled = true; return; }
        if (engine is not null && engine.Snapshot().WaitKey is not null)
        {
            var k = e.Key == Key.System ? e.SystemKey : e.Key;
            if (engine.ReleaseWaitKey(k.ToString()))
            { timelinePlaying = true; e.Handled = true; return; }
        }
        if (HandleUndoKey(e)) { e.Handled = true; return; }
        if (e.Key == Key.Space && e.OriginalSource is not TextBox and not CheckBox and not ComboBox and not ComboBoxItem)
        {
            DoGo();
            e.Handled = true;
        }
        else if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control)
        {
            SaveShow();
            e.Handled = true;
        }
        else if (e.Key == Key.L && Keyboard.Modifiers == ModifierKeys.Control) { ToggleScreenMode("light"); e.Handled = true; }
        else if (e.Key == Key.E && Keyboard.Modifiers == ModifierKeys.Control) { ToggleScreenMode("write"); e.Handled = true; }
        else if ((e.Key == Key.D0 || e.Key == Key.NumPad0)
                 && Keyboard.Modifiers == ModifierKeys.Control)
        { SelectScreenMode("all", withWrite: true); e.Handled = true; }
        else if ((e.Key == Key.D1 || e.Key == Key.NumPad1)
                 && Keyboard.Modifiers == ModifierKeys.Control)
        { ToggleScreenMode("custom1"); e.Handled = true; }
        else if ((e.Key == Key.D2 || e.Key == Key.NumPad2)
                 && Keyboard.Modifiers == ModifierKeys.Control)
        { ToggleScreenMode("custom2"); e.Handled = true; }
    }

    // --- journal : anneau en mémoire -------------------------------------

    private bool LogShows(LogLevel l) => l switch
    {
        LogLevel.Debug => LogFDebug?.IsChecked == true,
        LogLevel.Warn => LogFWarn?.IsChecked != false,
        LogLevel.Error => LogFErr?.IsChecked != false,
        _ => LogFInfo?.IsChecked != false,
    };

    private void InitLogPanel()
    {
        foreach (var e in AppLog.Recent()) logAll.Add(e);
        RebuildLogList();
        AppLog.Posted += e => Dispatcher.BeginInvoke(() =>
        {
            logAll.Add(e);
            if (logAll.Count > 1000) logAll.RemoveRange(0, logAll.Count - 1000);
            if (LogShows(e.Level)) AppendLogItem(e);
        });
        AppLog.Info("app", Loc.T("DorviVex {0} démarré", App.Version));
    }

    private static Brush LogBrush(LogLevel l) => new SolidColorBrush(l switch
    {
        LogLevel.Error => Color.FromRgb(240, 128, 128),
        LogLevel.Warn => Color.FromRgb(250, 199, 117),
        LogLevel.Debug => Color.FromRgb(106, 106, 118),
        _ => Color.FromRgb(200, 200, 210),
    });
}
