using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using DorviVex.Core;
using DorviVex.Core.Files;

namespace DorviVex.App;

public partial class MainWindow : Window, Core.Mcp.IMcpHost
{
    private string SupportDiagnostic()
    {
        var d = new System.Text.StringBuilder();
        d.AppendLine($"DorviVex 2026.296 · Windows {Environment.OSVersion.Version} · {(Environment.Is64BitOperatingSystem ? "64" : "32")} bits · langue {Loc.Current}");
        var l = Licensing.Current;
        d.AppendLine("Licence : " + Licensing.EditionName(l.Level) + (l.Data is LicenseData ld ? $" n° {ld.Id}, mises à jour jusqu'au {ld.UpdatesUntil:yyyy-MM-dd}" : "") +
            (l.Problem != null ? " · problème : " + l.Problem : ""));
        if (patch != null)
        {
            var v = patch.Venue;
            d.AppendLine($"Salle : {v.Fixtures.Count} projecteurs, {patch.UniverseCount} univers, {v.Groups.Count} groupes, {v.Screens.Count} écrans, {v.Robots.Count} robots, {v.Masks.Count} masques");
            foreach (var g in v.Fixtures.GroupBy(f => f.Definition).OrderByDescending(x => x.Count()).Take(12))
                d.AppendLine($"  {g.Count()} × {g.Key}" + (patch.Definitions.ContainsKey(g.Key) ? "" : " (DÉFINITION ABSENTE)"));
            d.AppendLine("Connexions : " + JsonSerializer.Serialize(v.Connections));
        }
        d.AppendLine($"Show : {show.Steps.Count} scènes · moteur {(engine == null ? "arrêté" : engine.Snapshot().Paused ? "en pause" : "en lecture")}{(lastOutputErrors.Count > 0 ? " · sorties en échec : " + string.Join(" ; ", lastOutputErrors) : "")}");
        d.AppendLine("Journal (fin) :");
        foreach (var e in Core.AppLog.Recent().TakeLast(40))
            d.AppendLine($"  {e.Time:HH:mm:ss} {e.Level} [{e.Source}] {e.Message}");
        return d.ToString();
    }

    /// <summary>Automatisation : « support ask &lt;question&gt; » soumet la question comme si l'utilisateur la tapait dans le panneau d'aide ;
    /// « support last » renvoie la dernière réponse reçue (peut répondre « pending »).</summary>
    public string AutomateSupport(string[] args)
    {
        string sub = args.Length > 1 ? args[1] : "";
        if (sub == "ask")
        {
            OnSupport(this, new RoutedEventArgs());
            lastSupportReply = null;
            string q = string.Join(' ', args.Skip(2));
            supportWindow!.Ask(q).ContinueWith(t => lastSupportReply = t.Result, TaskScheduler.FromCurrentSynchronizationContext());
            return "ok";
        }
        if (sub == "last")
            return lastSupportReply != null ? "ok " + lastSupportReply.Replace("\r\n", " ").Replace('\n', ' ') : "pending";
        if (sub == "diag") // ce que le panneau fournirait
            return "ok " + SupportDiagnostic().Replace("\r\n", "|").Replace('\n', '|');
        if (sub == "update") // interroge le serveur, répond la version annoncée (ou none)
        {
            string url = keySettings.VersionUrl ?? "https://updates.example/dorvivex/version.json";
            var info = Task.Run(() => FetchUpdate(url)).GetAwaiter().GetResult();
            if (info != null) AnnounceUpdate(info, quiet: true);
            return "ok " + (info == null ? "none" : info.Version + " " + UpdateMenuItem.Header);
        }
        return "err support ask|diag|update";
    }

    // Mises à jour : fichier de version {"version", "notes", "url", "date"} ; si la version est plus récente, bannière discrète.
    // Interroge au plus une fois par 20 h, en tâche de fond (jamais l'interface).
    private void StartUpdateCheck()
    {
        if (App.Studio) return;                            // l'atelier ne se met pas à jour tout seul
        if (StorePackage.IsPackaged) return;               // le Store s'en charge lui-même
        if (!keySettings.CheckUpdates) return;
        if (DateTime.TryParse(keySettings.LastUpdateCheck, out DateTime ls) && (DateTime.Now - ls).TotalHours < 20) return;
        string url = keySettings.VersionUrl ?? "https://updates.example/dorvivex/version.json";
        Task.Run(async () =>
        {
            var info = await FetchUpdate(url);
            Dispatcher.Invoke(() =>
            {
                keySettings.LastUpdateCheck = DateTime.Now.ToString("o");
                SaveSettings();
                if (info != null) AnnounceUpdate(info, quiet: true);
            });
        });
    }

    private static bool updateCheckFailed;   // la dernière interrogation du serveur a échoué

    private static async Task<UpdateInfo?> FetchUpdate(string versionUrl)
    {
        updateCheckFailed = false;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("DorviVex/2026.296");
            string json = await http.GetStringAsync(versionUrl);
            using var doc = JsonDocument.Parse(json);
            var r = doc.RootElement;
            string version = S(r, "version");
            string notes = S(r, "notes_" + Loc.Current);           // notes_fr / notes_en, repli sur notes_en
            if (notes.Length == 0) notes = S(r, "notes_en");
            return IsNewer(version, "2026.296")
                ? new UpdateInfo(version, S(r, "url"), S(r, "date"), notes) : null;
        }
        catch { updateCheckFailed = true; return null; }   // pas de réseau, pas d'inquiétude
    }

    public static bool IsNewer(string candidate, string current)
    {
        static int[] P(string v) => v.Split('.').Select(x => int.TryParse(x, out int n) ? n : 0).ToArray();
        var a = P(candidate); var b = P(current);
        for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            int x = i < a.Length ? a[i] : 0, y = i < b.Length ? b[i] : 0;
            if (x != y) return x > y;
        }
        return false;
    }

    private void AnnounceUpdate(UpdateInfo info, bool quiet)
    {
        updateAvailable = info;
        UpdateMenuItem.Header = Loc.T("Nouvelle version {0} disponible…", info.Version);
        Core.AppLog.Info("mise à jour", Loc.T("DorviVex {0} est disponible (vous avez la {1}).", info.Version, "2026.296"));
        if (quiet) ShowSaveNotice(Loc.T("DorviVex {0} est disponible : menu ?", info.Version));
    }

    private async void OnCheckUpdates(object sender, RoutedEventArgs e)
    {
        if (StorePackage.IsPackaged)
        {
            // Installé depuis le Magasin : rien à faire côté site
            if (MessageBox.Show(this, Loc.T("Vous avez la version {0}. Le Microsoft Store installe les mises à jour de DorviVex tout seul.", "2026.296")
                + "\n\n" + Loc.T("Ouvrir les mises à jour du Microsoft Store ?"), Loc.T("Mises à jour"),
                MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
            {
                try { Process.Start(new ProcessStartInfo(StorePackage.StoreUpdatesUri) { UseShellExecute = true }); } catch { }
            }
            return;
        }
        var info = updateAvailable ?? await FetchUpdate(keySettings.VersionUrl ?? "https://updates.example/dorvivex/version.json");
        if (info == null && updateCheckFailed) { MessageBox.Show(this, Loc.T("Impossible de vérifier les mises à jour pour le moment."), Loc.T("Mises à jour"), MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        if (info == null) { MessageBox.Show(this, Loc.T("Vous avez la dernière version ({0}).", "2026.296"), Loc.T("Mises à jour")); return; }
        AnnounceUpdate(info, false);
        string msg = Loc.T("DorviVex {0} est disponible (vous avez la {1}).", info.Version, "2026.296");
        if (info.Notes.Length > 0) msg += "\n\n" + info.Notes;
        // Licence : prévient si la version est sortie après la fin de la période de mises à jour couverte.
        if (Licensing.Current.Data is LicenseData lic && DateTime.TryParse(info.Date, out DateTime rel) && rel.Date > lic.UpdatesUntil.Date)
            msg += "\n\n" + Loc.T("Attention : votre licence couvre les versions sorties jusqu'au {0:d}. Cette version, sortie le {1:d}, fonctionnerait en version gratuite.",
                lic.UpdatesUntil, rel);
        msg += "\n\n" + Loc.T("Ouvrir la page de téléchargement ?");
        if (MessageBox.Show(this, msg, Loc.T("Mises à jour"), MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes
            && info.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            Process.Start(new ProcessStartInfo(info.Url) { UseShellExecute = true });
    }
    public bool TimecodeFollowing { get; private set; }
    public string TimecodeSourceName { get; private set; } = "";
    /// <summary>Le temps du timecode : connu à chaque trame reçue, prolongé entre deux trames ;
    /// absent après un silence de plus d'une demi-seconde.</summary>
    public double TimecodeNow
    {
        get => !double.IsNaN(tcLast) && !(TempoNow - tcReceivedAt > 0.5) ? tcLast + (TempoNow - tcReceivedAt) : double.NaN;
    }
    public double TimecodeLast => tcLast;
    public double TimecodeFps => tcFps;
    private void ReceiveTimecode(double seconds, double fps)
    {
        tcLast = seconds; tcFps = fps; tcReceivedAt = TempoNow;
    }

    /// <summary>Démarre le suivi du timecode selon le réglage (MTC sur les contrôleurs MIDI cochés, ou LTC sur la carte son) ;
    /// renvoie un message d'erreur vide si tout va bien.</summary>
    public string StartTimecode()
    {
        StopTimecode();
        mtc.Time -= OnMtcTime;
        mtc.Time += OnMtcTime;
        if (keySettings.TcSource == "ltc")
        {
            try
            {
                ltcInput = new Core.LtcAudioInput(keySettings.TcDevice ?? "loopback", keySettings.TcChannel);
                ltcInput.Decoder.Frame += (tc, _) => Dispatcher.BeginInvoke(() => ReceiveTimecode(tc.Seconds, tc.Fps));
                TimecodeSourceName = "LTC · " + ltcInput.Name;
            }
            catch (Exception ex)
            {
                ltcInput = null;
                return Loc.T("Entrée audio indisponible : {0}", ex.Message);
            }
        }
        else TimecodeSourceName = Loc.T("MTC · contrôleurs MIDI cochés");
        TimecodeFollowing = true;
        tcTimer ??= new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(40) };
        tcTimer.Tick -= OnTcTick; tcTimer.Tick += OnTcTick;
        tcTimer.Start();
        UpdateWindowTitle();
        Core.AppLog.Info("timecode", Loc.T("Timecode : suivi de {0}", TimecodeSourceName));
        return "";
    }

    public void StopTimecode()
    {
        ltcInput?.Dispose();
        ltcInput = null;
        TimecodeFollowing = false;
        tcWasRunning = false;
        tcTimer?.Stop();
        UpdateWindowTitle();
    }

    private void OnMtcTime(Core.Timecode tc) => ReceiveTimecode(tc.Seconds, tc.Fps);
    /// <summary>Quarter frame MTC arrivé par un contrôleur MIDI.</summary>
    private void OnMidiQuarterFrame(int data) => mtc.QuarterFrame(data);

    /// <summary>La scène dont le point d'entrée est le dernier atteint à l'instant t : (numéro de scène, temps écoulé dans la scène) ;
    /// null si aucune.</summary>
    public (int Step, double At)? SceneAtTimecode(double t)
    {
        int best = -1; double bestStart = double.MinValue;
        for (int i = 0; i < show.Steps.Count; i++)
            if (show.Steps[i].TcStart is double s && s <= t && s > bestStart) { best = i; bestStart = s; }
        return best < 0 ? null : (best, t - bestStart);
    }

    private void OnTcTick(object? sender, EventArgs e)
    {
        if (!TimecodeFollowing || engine == null) return;
        double t = TimecodeNow;
        if (double.IsNaN(t))
        {                                                  // plus de timecode : réaction selon le réglage
            if (tcWasRunning && keySettings.TcStopBehaviour == "pause") engine.Paused = true;
            tcWasRunning = false;
            return;
        }
        tcWasRunning = true;
        if (SceneAtTimecode(t) is not var (idx, offset)) return;
        var stats = engine.Snapshot();
        var step = show.Steps[idx];
        bool atEnd = !step.Loop && offset >= TimelineEnd(step) - 0.05;
        if (stats.CurrentStep != idx || (!atEnd && (Math.Abs(stats.SecondsInStep - offset) > 0.25 || stats.Paused)))
        {
            engine.JumpTo(idx, offset);
            engine.Paused = false;
        }
    }

    private void OnTimecode(object sender, RoutedEventArgs e)
    {
        if (tcWindow is { IsLoaded: true }) { tcWindow.Activate(); return; }
        tcWindow = new TimecodeWindow(this, keySettings, () => SaveSettings(), () => show, () => MarkDirty()) { Owner = this };
        tcWindow.Closed += (_, _) => tcWindow = null;
        LocUi.Localize(tcWindow);
        tcWindow.Show();
    }

    // ---------- Mode simple / avancé ----------
    /// <summary>Le texte des connexions est plafonné à la largeur restante de la barre du haut, en gardant au moins
    /// TopBarTitleMin pour le titre du fichier en cours.</summary>
    private void OnTopBarSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (TopBar == null || TopBarRight == null || ConnectionsText == null) return;
        double reserved = TopBarRight.ActualWidth - ConnectionsText.ActualWidth;
        double room = Math.Clamp(Math.Floor(TopBar.ActualWidth - TopBarTitleMin - reserved), 0, ConnectionsTextMax);
        if (Math.Abs(ConnectionsText.MaxWidth - room) >= 1) ConnectionsText.MaxWidth = room;
    }

    private void InitUiMode()
    {
        CollectAdvancedElements(this);
        foreach (var body in panelBodies.Values) CollectAdvancedElements(body);
        // UiMode : "simple" ou "full" ; "light", "write", "custom1" et "custom2" sont des modes d'écran en interface avancée ;
        // absent : interface simple sur une installation neuve.
        simpleMode = keySettings.UiMode switch { "simple" => true, "full" or "light" or "write" or "custom1" or "custom2" => false, _ => freshInstall };
        ApplyUiMode();
        if (keySettings.UiMode is "light" or "write" or "custom1" or "custom2") SelectScreenMode(keySettings.UiMode, false);
        SyncModeButtons();
    }

    private void CollectAdvancedElements(DependencyObject root)
    {
        if (root is FrameworkElement fe && fe.Tag is string t && t == "adv") advancedElements.Add(fe);
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>()) CollectAdvancedElements(child);
    }

    private void ApplyUiMode()
    {
        uiModeApplying = true;
        try
        {
            SyncModeButtons();
            // Simple : cache les éléments marqués « adv » ; seuls ceux cachés par le mode réapparaissent en mode avancé.
            foreach (var fe in advancedElements)
            {
                if (simpleMode)
                {
                    if (fe.Visibility == Visibility.Visible) { fe.Visibility = Visibility.Collapsed; hiddenByMode.Add(fe); }
                }
                else if (hiddenByMode.Remove(fe)) fe.Visibility = Visibility.Visible;
            }
            if (simpleMode)
            {
                if (AimToggle.IsChecked == true) AimToggle.IsChecked = false;
                if (ZoneToggle.IsChecked == true) ZoneToggle.IsChecked = false;
                foreach (var (slot, body) in AdvancedSlots)
                {
                    if (collapsedSlots.Contains(slot) || floatingPanels.ContainsKey(body)) continue;   // déjà volontairement cachée, hors du cycle du mode
                    if (!slotAssign.TryGetValue(slot, out var assigned) || assigned != body) continue;   // le panneau n'occupe plus son emplacement
                    // Le bac du bas (Log) : caché seulement si Audio et Clock sont à leur place.
                    if (slot == "SlotLog" && (slotAssign["SlotAudio"] != "audio" || slotAssign["SlotClock"] != "clock")) continue;
                    CollapseSlot(slot);
                    simpleCollapsed.Add(slot);
                }
            }
            else
            {
                foreach (var slot in simpleCollapsed.ToList()) RestoreSlot(slot);
                simpleCollapsed.Clear();
            }
            RefreshSim();
        }
        finally { uiModeApplying = false; }
    }

    // ---------- Annuler / Rétablir ----------
    /// <summary>La salle, sans l'état manuel des projecteurs (niveaux réglés en direct : l'annuler trahirait ce qui est affiché).</summary>
    private string VenueSnapshot()
    {
        if (patch == null) return "";
        var v = Core.Files.JsonStore.FromJson<Core.Files.Venue>(Core.Files.JsonStore.ToJson(patch.Venue));
        foreach (var f in v.Fixtures) f.ManualLevels = null;
        return Core.Files.JsonStore.ToJson(v);
    }
    private Core.Files.UndoHistory.State CaptureState() => new(Core.Files.JsonStore.ToJson(show), VenueSnapshot());
    /// <summary>Une édition vient d'avoir lieu : elle est consignée après 400 ms de calme, une fois le bouton de souris relâché.</summary>
    private void NoteChange()
    {
        if (restoringUndo) return;
        if (undoTimer == null)
        {
            undoTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            undoTimer.Tick += (_, _) =>
            {
                if (Mouse.LeftButton == MouseButtonState.Pressed) return;   // glissement en cours : l'étape suivante
                CommitHistory();
            };
        }
        undoTimer.Stop();
        undoTimer.Start();
    }
    private void CommitHistory()
    {
        undoTimer?.Stop();
        if (restoringUndo) return;
        try { if (history.Commit(CaptureState())) UpdateUndoMenu(); }
        catch (Exception ex) { Core.AppLog.Warn("ui", Loc.T("Historique d'annulation : {0}", ex.Message)); }
    }
    private void ResetHistory()
    {
        undoTimer?.Stop();
        try
        {
            var st = CaptureState();
            history.Reset(st);
            savedShowJson = dirty ? null : st.Show;
        }
        catch (Exception ex) { Core.AppLog.Warn("ui", Loc.T("Historique d'annulation : {0}", ex.Message)); }
        UpdateUndoMenu();
    }
    /// <summary>Le show vient d'être enregistré (ou chargé) : c'est la référence de l'indicateur de modification.</summary>
    private void ShowSaved()
    {
        try { savedShowJson = Core.Files.JsonStore.ToJson(show); } catch { savedShowJson = null; }
    }
    private void DoUndo()
    {
        CommitHistory();
        string what = history.UndoLabel;
        var st = history.Undo();
        if (st == null) { StatsText.Text = Loc.T("Rien à annuler"); return; }
        RestoreState(st);
        StatsText.Text = Loc.T("Annulé : {0}", what ?? "");
    }
    private void DoRedo()
    {
        CommitHistory();
        string what = history.RedoLabel;
        var st = history.Redo();
        if (st == null) { StatsText.Text = Loc.T("Rien à rétablir"); return; }
        RestoreState(st);
        StatsText.Text = Loc.T("Rétabli : {0}", what ?? "");
    }
    /// <summary>Remet le show et la salle sur un état capturé, en gardant les niveaux manuels des projecteurs,
    /// la scène sélectionnée et le défilement de la timeline.</summary>
    private void RestoreState(Core.Files.UndoHistory.State st)
    {
        undoTimer?.Stop();
        restoringUndo = true;
        try
        {
            McpKeep();
            assistantWindow?.Keep();
            if (patch is not null && venuePath != null && VenueSnapshot() != st.Venue)
            {
                var newVenue = Core.Files.JsonStore.FromJson<Core.Files.Venue>(st.Venue);
                foreach (var f in newVenue.Fixtures)                   // le snapshot ne porte pas de niveaux de scène manuels :
                    f.ManualLevels = patch.Venue.Fixtures.FirstOrDefault(c => string.Equals(c.Id, f.Id, StringComparison.OrdinalIgnoreCase))?.ManualLevels;   // les niveaux de direct se gardent
                ApplyVenue(newVenue);
                venueRevision++;
            }
            if (Core.Files.JsonStore.ToJson(show) != st.Show)
            {
                int sel = StepList.SelectedIndex;
                double offs = PanelTimeline.HorizontalOffset;
                show = Core.Files.JsonStore.FromJson<Core.Files.Show>(st.Show);
                BuildStepList();
                if (StepList.SelectedIndex < 0 && show.Steps.Count > 0)
                    StepList.SelectedIndex = Math.Clamp(sel, 0, show.Steps.Count - 1);
                PanelTimeline.UpdateLayout();                                  // largeur étendue avant de
                PanelTimeline.ScrollToHorizontalOffset(offs);                                 // restaurer le défilement
                ShowTitle.Text = Loc.T("{0} @ {1}", string.IsNullOrEmpty(show.Name) ? Path.GetFileName(showPath) : show.Name, patch?.Venue.Name);
                Recompile();
            }
            dirty = savedShowJson == null || Core.Files.JsonStore.ToJson(show) != savedShowJson;
            DirtyMark.Text = dirty ? " *" : "";
            history.Rebase(CaptureState());
        }
        catch (Exception ex) { Core.AppLog.Error("ui", Loc.T("Annulation impossible : {0}", ex.Message)); StatsText.Text = Loc.T("Annulation impossible : {0}", ex.Message); }
        finally { restoringUndo = false; undoTimer?.Stop(); UpdateUndoMenu(); }
    }
    private void UpdateUndoMenu()
    {
        if (UndoMenuItem == null || RedoMenuItem == null) return;
        UndoMenuItem.IsEnabled = history.CanUndo;
        UndoMenuItem.Header = history.UndoLabel != null ? Loc.T("Annuler : {0}", history.UndoLabel) : Loc.T("Annuler la dernière action");
        RedoMenuItem.IsEnabled = history.CanRedo;
        RedoMenuItem.Header = history.RedoLabel != null ? Loc.T("Rétablir : {0}", history.RedoLabel) : Loc.T("Rétablir l'action annulée");
    }
    private void OnEditMenuOpened(object sender, RoutedEventArgs e) { CommitHistory(); UpdateUndoMenu(); }
    private void OnUndoMenu(object sender, RoutedEventArgs e) => DoUndo();
    private void OnRedoMenu(object sender, RoutedEventArgs e) => DoRedo();
    private bool HandleUndoKey(KeyEventArgs e)
    {
        if (e.OriginalSource is TextBox) return false;        // annulation native du texte
        var mods = Keyboard.Modifiers;
        if (e.Key == Key.Z && mods == ModifierKeys.Control) { DoUndo(); return true; }
        if (e.Key == Key.Y && mods == ModifierKeys.Control || e.Key == Key.Z && mods == (ModifierKeys.Control | ModifierKeys.Shift)) { DoRedo(); return true; }
        return false;
    }
    private string AutomateUndo(string cmd)
    {
        switch (cmd)
        {
            case "undo": DoUndo(); break;
            case "redo": DoRedo(); break;
            case "history": CommitHistory(); break;
        }
        return $"ok {history.UndoCount} {history.RedoCount} | {history.UndoLabel} | {history.RedoLabel} | {(dirty ? "*" : "")}";
    }

    // ---------- Statistiques d'usage (sur consentement) ----------
    /// <summary>Vrai si l'utilisateur a accepté les statistiques d'usage, hors atelier, hors automatisation,
    /// sans l'option --no-usage-stats ni la variable DORVIVEX_NO_USAGE.</summary>
    private bool UsageAllowed =>
        keySettings.UsageStats && !App.Studio
        && !App.AutomationPort.HasValue
        && !Environment.GetCommandLineArgs().Any(a => a.Equals("--no-usage-stats", StringComparison.OrdinalIgnoreCase))
        && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DORVIVEX_NO_USAGE"));

    private void StartUsageStats()
    {
        if (UsageMenuItem != null) UsageMenuItem.IsChecked = keySettings.UsageStats;
        if (!UsageAllowed) return;
        usageTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(30) };
        usageTimer.Tick += (_, _) => MaybeSendUsage();
        usageTimer.Start();
        MaybeSendUsage();
    }
}
