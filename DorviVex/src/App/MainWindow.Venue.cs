using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Mcp;
using DorviVex.Core.Render;

namespace DorviVex.App;

public partial class MainWindow
{
    // --- salle : dupliquer (en nouveau fichier .venue.json) / supprimer ---------

    /// <summary>Duplique la salle chargée en un nouveau fichier .venue.json du projet, puis l'ouvre.</summary>
    private void OnDuplicateVenue(object sender, RoutedEventArgs e)
    {
        if (patch is null || DataLocator.FindDataDir() is not { } dir) return;
        var name = PromptText(DorviVex.Core.Loc.T("Dupliquer la salle"), DorviVex.Core.Loc.T("Nom de la copie de « {0} » :", patch.Venue.Name), "");
        if (string.IsNullOrWhiteSpace(name) || VenueNameTaken(dir, name, null)) return;
        var slug = System.Text.RegularExpressions.Regex.Replace(
            new string(name.ToLowerInvariant().Select(ch => char.IsLetterOrDigit(ch) ? ch : '-').ToArray()), "-{2,}", "-").Trim('-');
        if (slug.Length == 0) slug = "salle";
        string file = System.IO.Path.Combine(dir, slug + ".venue.json");
        if (System.IO.File.Exists(file))
        {
            MessageBox.Show(DorviVex.Core.Loc.T("Le fichier {0} existe déjà.", System.IO.Path.GetFileName(file)), DorviVex.Core.Loc.T("Dupliquer la salle"));
            return;
        }
        // copie fidèle de la salle, au nom de la copie
        var copy = DorviVex.Core.Files.JsonStore.Clone(patch.Venue);
        copy.Name = name.Trim();
        try { DorviVex.Core.Files.JsonStore.Save(file, copy, true); }
        catch (Exception ex) { MessageBox.Show(ex.Message, DorviVex.Core.Loc.T("Dupliquer la salle")); return; }
        DorviVex.Core.AppLog.Info("salle", DorviVex.Core.Loc.T("Salle dupliquée : « {0} » → « {1} » ({2})", patch.Venue.Name, copy.Name, System.IO.Path.GetFileName(file)));
        SwitchVenue(file);
    }

    private void OnDeleteVenue(object sender, RoutedEventArgs e)
    {
        if (patch is null || venuePath is null || DataLocator.FindDataDir() is not { } dir) return;
        var others = System.IO.Directory.EnumerateFiles(dir, "*.venue.json")
            .Where(f => !string.Equals(f, venuePath, StringComparison.OrdinalIgnoreCase)).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
        if (others.Count == 0) { MessageBox.Show(DorviVex.Core.Loc.T("Impossible de supprimer la dernière salle du projet."), DorviVex.Core.Loc.T("Supprimer la salle")); return; }
        if (MessageBox.Show(DorviVex.Core.Loc.T("Supprimer définitivement la salle « {0} »\n", patch.Venue.Name)
               + DorviVex.Core.Loc.T("({0}) ?\n\nLes shows qui la référencent le signaleront à l'ouverture.", System.IO.Path.GetFileName(venuePath)), DorviVex.Core.Loc.T("Supprimer la salle"),
               MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        var removed = venuePath;
        var removedName = patch.Venue.Name;
        SwitchVenue(others[0]);
        try { System.IO.File.Delete(removed); }
        catch (Exception ex) { MessageBox.Show(ex.Message, DorviVex.Core.Loc.T("Supprimer la salle")); }
        BuildVenueMenu();
        DorviVex.Core.AppLog.Info("salle", DorviVex.Core.Loc.T("Salle supprimée : « {0} » ({1})", removedName, System.IO.Path.GetFileName(removed)));
    }

    private void OnEditVenue(object sender, RoutedEventArgs e)
    {
        if (patch is null) return;
        if (venueEditor is { IsLoaded: true }) { venueEditor.Activate(); return; }
        var editedPath = venuePath ?? "";
        int openedRevision = venueRevision;
        venueEditor = new VenueEditorWindow(patch.Venue, VenueDir,
            patch.Definitions, hiddenSimCats,
            v => { if (!SameVenueStillLoaded(editedPath, v.Name)) return;
                   // La salle a changé ailleurs depuis l'ouverture de l'éditeur.
                   if (venueRevision != openedRevision && MessageBox.Show(this, DorviVex.Core.Loc.T(
                           "La salle a été modifiée depuis l'ouverture de l'éditeur (calibration, groupes, connexions ou contrôles manuels). Enregistrer le contenu de l'éditeur remplacera ces modifications.\n\nEnregistrer quand même ?"), "DorviVex",
                       MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
                   ApplyVenue(v); openedRevision = venueRevision; },
            v => v.Connections.Count > 0 ? v.Connections.Select(r => r.Clone()).ToList() : keySettings.EffectiveRoutes(patch.UniverseCount))
        { Owner = this };
        venueEditor.Show();
    }

    /// <summary>Vérifie que l'éditeur concerne toujours la salle chargée ; sinon le signale à l'utilisateur
    /// plutôt que d'écraser le fichier de la salle actuelle.</summary>
    private bool SameVenueStillLoaded(string editedPath, string roomName)
    {
        bool same = string.Equals(Full(editedPath), Full(venuePath), StringComparison.OrdinalIgnoreCase);
        if (!same)
            MessageBox.Show(this, DorviVex.Core.Loc.T("Cet éditeur concerne la salle « {0} », qui n'est plus la salle chargée : ses modifications n'ont pas été enregistrées, pour ne pas écraser la salle actuelle. Rechargez « {0} » (Salle → Changer de salle), puis rouvrez l'éditeur.", roomName),
                "DorviVex", MessageBoxButton.OK, MessageBoxImage.Warning);
        return same;
    }

    /// <summary>Importe les calibrations d'un fichier lyrescal.ini dans une copie de la salle (en privilégiant
    /// le groupe « Lyres »), puis l'applique.</summary>
    private void OnImportCalibrations(object sender, RoutedEventArgs e)
    {
        if (patch is null) return;
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = DorviVex.Core.Loc.T("Calibrations|*.ini|Tous|*.*"),
            Title = DorviVex.Core.Loc.T("Importer les calibrations des lyres")
        };
        if (dlg.ShowDialog() != true) return;
        var v = DorviVex.Core.Files.JsonStore.Clone(patch.Venue);
        var focus = v.Groups.FirstOrDefault(g => g.Name.Equals("Lyres", StringComparison.OrdinalIgnoreCase))?.Fixtures;
        int n;
        try { n = LyreAim.ImportLyrescalIni(dlg.FileName, v, focus); }
        catch (Exception ex) { MessageBox.Show(ex.Message, DorviVex.Core.Loc.T("Import des calibrations")); return; }
        if (n == 0) { MessageBox.Show(DorviVex.Core.Loc.T("Aucune calibration reconnue dans ce fichier."), DorviVex.Core.Loc.T("Import des calibrations")); return; }
        ApplyVenue(v);   // enregistre, redémarre la sortie DMX, recompile et rafraîchit la simulation
        DorviVex.Core.AppLog.Info("salle", DorviVex.Core.Loc.T("{0} calibration(s) importée(s) depuis {1}", n, System.IO.Path.GetFileName(dlg.FileName)));
    }

    // --- simulation 3D ---
    private void SyncSim3DQualityVisibility()
    {
        if (Sim3DQualityBox is not null && SimViewMode is not null)
            Sim3DQualityBox.Visibility = SimViewMode.SelectedIndex == 1
                                         ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnSim3DQualityChanged(object sender, SelectionChangedEventArgs e)
    {
        if (loadingUi || sim3d == null) return;
        SetSim3DQuality(Sim3DQualityBox.SelectedIndex);
    }

    /// <summary>Crée le GpuBeamLayer au premier passage en mode GPU. Si l'initialisation échoue,
    /// retombe silencieusement en Standard et le signale — jamais de rendu cassé.</summary>
    private void EnsureGpuBeams()
    {
        if (gpuBeams != null || gpuBeamsFailed) return;
        gpuBeams = new GpuBeamLayer(Sim3DGpu);
        if (!gpuBeams.IsReady)
        {
            AppLog.Warn("ui", DorviVex.Core.Loc.T("Rendu GPU indisponible ({0}) — qualité Standard utilisée.", gpuBeams.Error ?? "?"));
            gpuBeams.Dispose();
            gpuBeams = null;
            gpuBeamsFailed = true;   // on n'insiste pas : l'adaptateur/l'environnement ne changeront pas
            return;
        }
        Sim3DHost.SizeChanged += (_, _) => ResizeGpuBeams();
        ResizeGpuBeams();
        AppLog.Info("ui", DorviVex.Core.Loc.T("Rendu GPU des faisceaux sur {0}", gpuBeams.AdapterName));
    }

    /// <summary>La cible de rendu suit la taille du viewport (en pixels de rendu, selon le facteur).</summary>
    private void ResizeGpuBeams()
    {
        if (gpuBeams == null) return;
        var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);
        gpuBeams.Resize(
            (int)Math.Round(Sim3DHost.ActualWidth * dpi.DpiScaleX * gpuBeams.Scale),
            (int)Math.Round(Sim3DHost.ActualHeight * dpi.DpiScaleY * gpuBeams.Scale));
    }

    /// <summary>Redessin sans nouveau SpotData : la caméra vient de bouger (orbite / zoom).</summary>
    private void RedrawGpuBeams()
    {
        if (gpuBeams == null || sim3d == null || sim3dQuality < 2 || gpuBeamsLast == null) return;
        var c = sim3d.Camera;
        gpuBeams.Render(c.Position, c.Forward, c.Up, c.Fov, gpuBeamsLast);
    }

    /// <summary>Calcule les SpotData des faisceaux et les trace sur la surface GPU.</summary>
    private void RenderGpuBeams(IReadOnlyList<SimFixtureView> data)
    {
        if (gpuBeams == null || sim3d == null || sim3dQuality < 2) return;
        if (Sim3DHost.ActualWidth < 8 || Sim3DHost.ActualHeight < 8) return;   // viewport pas encore mesuré
        ResizeGpuBeams();
        var c = sim3d.Camera;
        gpuBeamsLast = Sim3DView.GpuBeams(data, RoomW, RoomD);
        gpuBeams.Render(c.Position, c.Forward, c.Up, c.Fov, gpuBeamsLast);
        if (!gpuBeams.IsReady)   // device perdu en cours de route : repli sur Standard, pas d'écran figé
        {
            AppLog.Warn("ui", DorviVex.Core.Loc.T("Rendu GPU indisponible ({0}) — qualité Standard utilisée.", gpuBeams.Error ?? "?"));
            gpuBeams.Dispose();
            gpuBeams = null;
            gpuBeamsFailed = true;
            SetSim3DQuality(1);
        }
    }

    private void SetSim3DQuality(int q)
    {
        sim3dQuality = Math.Clamp(q, 0, 2);
        if (sim3dQuality == 2)
        {
            EnsureGpuBeams();
            if (gpuBeams == null) sim3dQuality = 1;   // repli motivé dans le journal
        }
        Sim3DGpu.Visibility = sim3dQuality == 2
                              ? Visibility.Visible : Visibility.Collapsed;
        if (sim3d != null) sim3d.Quality = sim3dQuality;
        if (Sim3DQualityBox.SelectedIndex != sim3dQuality)
        {
            loadingUi = true;
            Sim3DQualityBox.SelectedIndex = sim3dQuality;
            loadingUi = false;
        }
        RefreshSim();
        SaveLayout();
    }

    /// <summary>Exporte les calibrations des lyres de la salle vers un fichier calibrations.ini.</summary>
    private void OnExportCalibrations(object sender, RoutedEventArgs e)
    {
        if (patch is null) return;
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Calibrations|*.ini",
            FileName = "calibrations.ini",
            InitialDirectory = DataDir ?? "",
            Title = DorviVex.Core.Loc.T("Exporter les calibrations des lyres")
        };
        if (dlg.ShowDialog() != true) return;
        try
        {
            int n = LyreAim.ExportLyrescalIni(patch.Venue, dlg.FileName);
            AppLog.Info("salle", DorviVex.Core.Loc.T("{0} calibration(s) exportée(s) vers {1}", n, System.IO.Path.GetFileName(dlg.FileName)));
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, DorviVex.Core.Loc.T("Export des calibrations")); }
    }

    // --- éditeur de plan de scène (écrans, LED, projos) ---
    private void OnEditVenueScreens(object sender, RoutedEventArgs e)
    {
        if (patch is null) return;
        if (screensEditor is { IsLoaded: true }) { screensEditor.Activate(); return; }
        EnsurePpipServer();
        ScreensEditorWindow.PpipHooks? ppip = ppipServer == null ? null : new ScreensEditorWindow.PpipHooks(
            id => ppipServer.IsConnected(id),
            () => MediaDirForShow(),
            (player, slot, file, video) =>
            {
                // fichier relatif au dossier médias du show (résolu via MediaDirForShow)
                string full = System.IO.Path.IsPathRooted(file) ? file : System.IO.Path.Combine(MediaDirForShow() ?? DataDir ?? ".", file);
                return ppipServer.UploadFile(player, slot, full, video);
            },
            (player, cmd) => ppipServer.SendCommand(player, cmd),
            () => ppipServer.ConnectedPlayers());
        // médias déjà utilisés par le séquencer, par écran — pour pouvoir les activer d'un clic depuis l'éditeur
        var seqPerScreen = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var step in show.Steps)
            foreach (var t in step.Tracks)
                foreach (var it in t.Items)
                    if (it.Type == "media" && it.Ref is string r && r.Length > 0 && it.Screen is string s && s.Length > 0 && !ShowCompiler.IsAudioFile(r))
                    {
                        if (!seqPerScreen.TryGetValue(s, out var l)) seqPerScreen[s] = l = new List<string>();
                        if (!l.Contains(r, StringComparer.OrdinalIgnoreCase)) l.Add(r);
                    }
        var videoHooks = new ScreensEditorWindow.VideoHooks(
            () => ShowVideoFiles(),
            (f, mon) =>
            {
                // test à chaud : rien n'est enregistré dans la salle
                EnsureVideoPlayer(true);
                moduleBus?.Send("video", $"playon:{f}:{mon}:0:-1:-1");
                AppLog.Info("vidéo", DorviVex.Core.Loc.T("Test d'écran : {0} sur le moniteur {1}", f, mon));
            },
            f => moduleBus?.Send("video", "stopnow:" + f),
            () => RestartVideoPlayer());
        // Les écrans édités ne sont enregistrés que si la salle ouverte à ce moment est toujours chargée.
        var editedPath = venuePath ?? "";
        screensEditor = new ScreensEditorWindow(patch.Venue.Screens, patch.Venue.Modules, patch.Venue.Name, screens =>
        {
                if (patch is null || !SameVenueStillLoaded(editedPath, patch.Venue.Name)) return;
                var v = DorviVex.Core.Files.JsonStore.Clone(patch.Venue);
                v.Screens = screens;
                ApplyVenue(v);   // enregistre, redémarre la sortie DMX (modules écrans), recompile, rafraîchit
            }, ppip, videoHooks, seqPerScreen,
            (RoomW, RoomD, RoomH, StageH)) { Owner = this };
        screensEditor.Show();
    }

    /// <summary>Éditeur des écrans d'information de la salle chargée : Enregistrer applique une copie de la salle
    /// avec les afficheurs et mises en page modifiés.</summary>
    private void OnEditMonitors(object sender, RoutedEventArgs e)
    {
        if (patch is null) return;
        if (monitorsEditor is { IsLoaded: true }) { monitorsEditor.Activate(); return; }
        EnsureCallboardServer();
        var editedPath = venuePath ?? "";
        var editedName = patch.Venue.Name;
        monitorsEditor = new AfficheursEditorWindow(patch.Venue.Monitors, patch.Venue.MonitorLayouts, patch.Venue.Name, (list, layouts) =>
        {
                if (patch is null || !SameVenueStillLoaded(editedPath, editedName)) return;
                var v = DorviVex.Core.Files.JsonStore.Clone(patch.Venue);
                v.Monitors = list;
                v.MonitorLayouts = layouts.Count > 0 ? layouts : null;
                ApplyVenue(v);
        }, (layouts, patternZone) => callboardServer?.SetLayouts(layouts, patternZone),
           () => callboardServer?.SetLayouts(patch?.Venue.MonitorLayouts, null),
           () => callboardServer?.ConnectedZones() ?? Array.Empty<string>())
        { Owner = this };
        monitorsEditor.Show();
    }

    /// <summary>Fenêtre du prompteur (Plus → Prompteur…). Le serveur des afficheurs est démarré ici aussi
    /// quand la salle déclare des afficheurs.</summary>
    private void OnPrompter(object sender, RoutedEventArgs e)
    {
        if (prompterWindow is { IsLoaded: true }) { prompterWindow.Activate(); return; }
        if (patch?.Venue.Monitors.Count > 0) EnsureCallboardServer();
        prompterWindow = new PrompteurWindow(
            () => show, () => patch?.Venue,
            () => callboardServer,
            () => { MarkDirty(); if (callboardServer == null && show.Prompter != null && patch?.Venue.Monitors.Count > 0) EnsureCallboardServer(); pushedPrompter = show.Prompter; callboardServer?.SetPrompter(show.Prompter, true); UpdatePrompterVoice(); })
            { LanguageChanged = EnsureSpeechModel, Owner = this,
              Speaker = CueVoices, Saying = () => prompterVoice?.Saying ?? false,
              VoiceState = () => (prompterVoice?.MicName, prompterVoice?.Heard, PrompterVoiceProblem, keySettings.SpeechMic),
              SetMicrophone = m => { if (m != keySettings.SpeechMic) { keySettings.SpeechMic = m; SaveSettings(); UpdatePrompterVoice(); } } };
        prompterWindow.Closed += (_, _) => prompterWindow = null;
        prompterWindow.Show();
    }

    private void OnRemoteControl(object sender, RoutedEventArgs e)
    {
        var dlg = new RemoteEditorWindow(keySettings.GoKeys, keySettings.PrevKeys, keySettings.BlackoutKeys,
                                         keySettings.PrompterNextKeys, keySettings.PrompterPrevKeys,
                                         (go, prev, bo, pNext, pPrev) =>
            {
                keySettings.GoKeys = go.Count > 0 ? go : new List<string> { "Space" };
                keySettings.PrevKeys = prev; keySettings.BlackoutKeys = bo;
                keySettings.PrompterNextKeys = pNext; keySettings.PrompterPrevKeys = pPrev;
                SaveSettings(); AppLog.Info("télécommande", DorviVex.Core.Loc.T("Touches enregistrées (GO / précédent / blackout)."));
            })
        { Owner = this };
        dlg.ShowDialog();
    }

    private void ApplyVenue(Venue edited)
    {
        if (patch is null || venuePath is null) return;
        int oldUniverses = patch.UniverseCount;
        // connexions modifiées (interfaces, broadcast, univers) → la sortie DMX est repartie
        bool routesChanged = System.Text.Json.JsonSerializer.Serialize(patch.Venue.Connections)
            != System.Text.Json.JsonSerializer.Serialize(edited.Connections);
        JsonStore.Save(venuePath, edited, true);
        patch = new PatchRuntime(edited, System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(venuePath)) ?? ".");
        ShowTitle.Text = DorviVex.Core.Loc.T("{0} @ {1}", string.IsNullOrEmpty(show.Name) ? System.IO.Path.GetFileName(showPath) : show.Name, patch.Venue.Name);
        UpdateWindowTitle();
        ReloadPatchUi();
        if (patch.UniverseCount != oldUniverses || routesChanged) { // la sortie DMX tournait déjà : on la repart avec les nouvelles connexions
            try { StartEngine(); }
            catch (Exception ex) { MessageBox.Show(ex.Message, DorviVex.Core.Loc.T("Sortie DMX")); }
            if (routesChanged && lastOutputErrors.Count > 0)
                MessageBox.Show(this, string.Join("\n", lastOutputErrors), DorviVex.Core.Loc.T("Connexions DMX — interfaces en échec"));
        }
        else
        {
            engine?.SetBlackoutKeep(patch.BuildBlackoutKeep());
            engine?.SetChannelClass(patch.BuildChannelClass(), patch.BuildFinePairs());
        }
        PushManualOverlay();   // contrôles opérateur (intensité / strobe / couleur) : répercutés dans la sortie DMX
        callboardServer?.SetLayouts(patch.Venue.MonitorLayouts, null);   // mise en page des afficheurs
        Recompile();
        BuildSimFilters();
        RefreshSim();
        var cur = Selected;
        if (cur != null) BuildTimeline(cur);
        ShowSaveNotice(DorviVex.Core.Loc.T("Salle enregistrée"));
        AppLog.Info("salle", DorviVex.Core.Loc.T("Salle enregistrée : {0} fixtures, {1} écran(s)", edited.Fixtures.Count, edited.Screens.Count));
        NoteChange();
    }

    /// <summary>Dossier médias du show ouvert (null si show pas sauvegardé).</summary>
    private string? MediaDirForShow()
    {
        if (showPath is null) return null;
        var name = System.IO.Path.GetFileName(showPath);
        if (name.EndsWith(".show.json", StringComparison.OrdinalIgnoreCase)) name = name[..^10];
        return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(showPath)!, "medias", name);
    }

    /// <summary>DreamPlayer vidéo branché (pipe nommé ppvideoplayer).</summary>
    private static bool VideoPipeUp()
    {
        try { return System.IO.File.Exists(@"\\.\pipe\ppvideoplayer"); }
        catch { return false; }
    }

    private static void LogVideoPlayerBuild(VideoPlayerBuild.Result r)
    {
        if (r.Ok) AppLog.Info("vidéo", r.Message); else AppLog.Warn("vidéo", r.Message);
    }

    /// <summary>Au moins une step du show fait jouer une vidéo (pas audio).</summary>
    private bool ShowHasVideos() => show.Steps.SelectMany(s => s.Tracks).SelectMany(t => t.Items)
        .Any(i => i.Type == "media" && i.Ref is string r && r.Length > 0 && !ShowCompiler.IsAudioFile(r));

    /// <summary>Fenêtre de dialogue du processus DreamPlayer vidéo (le MessageBox d'erreur qu'il affiche).</summary>
    private static IntPtr VideoPlayerDialog(int processId)
    {
        IntPtr found = IntPtr.Zero;
        var cls = new System.Text.StringBuilder(256);
        EnumWindows((h, _) =>
        {
            GetWindowThreadProcessId(h, out uint pid);
            if ((int)pid != processId) return true;
            cls.Clear();
            GetClassNameW(h, cls, cls.Capacity);
            if (cls.ToString() == "#32770") { found = h; return false; }
            return true;
        }, IntPtr.Zero);
        return found;
    }

    /// <summary>Dès que le DreamPlayer vidéo affiche son dialogue, on le replie en icône.</summary>
    private void MinimizeVideoPlayer()
    {
        int tries = 0;
        var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        t.Tick += (_, _) =>
        {
            foreach (var p in Process.GetProcessesByName("ppvideoplayer"))
            {
                // on cible le dialogue d'erreur du lecteur
                nint dlg = VideoPlayerDialog(p.Id);
                if (dlg != IntPtr.Zero) { ShowWindowNative(dlg, 7 /*SW_SHOWMINNOACTIVE*/); t.Stop(); return; }
            }
            if (++tries > 25) t.Stop();   // ~10 s : laisse le temps à un échec de démarrage d'afficher son dialogue
        };
        t.Start();
    }
}
