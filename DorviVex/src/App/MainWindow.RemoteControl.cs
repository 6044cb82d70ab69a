using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shell;
using System.Windows.Threading;
using DorviVex.App.Timeline;
using DorviVex.Core;
using DorviVex.Core.Assistant;
using DorviVex.Core.Audio;
using DorviVex.Core.Dmx.Fx;
using DorviVex.Core.Effects;
using DorviVex.Core.Effects.Builtin;
using DorviVex.Core.Coach;
using DorviVex.Core.Files;
using DorviVex.Core.Library;
using DorviVex.Core.Mcp;
using DorviVex.Core.Media;
using DorviVex.Core.Net;
using DorviVex.Core.Offstage;
using DorviVex.Core.Patch;
using DorviVex.Core.Reconcile;
using DorviVex.Core.Render;
using DorviVex.Core.Rigs;
using DorviVex.Core.Vision;

namespace DorviVex.App;

public partial class MainWindow
{
    /// <summary>Place les grillés les uns sous les autres quand la fenêtre est étroite, ou les remet en ligne. Les largeurs proposées sur Lancer/Lumière
    /// font plus que la fenêtre de base sur une colonne : sans ça, Rétablir et Propriétés partent en dehors, au lieu d'un défilement horizontal.
    /// Les marges et la hauteur des listes sont étirées le temps de cette organisation et remises ensuite : planté en dur dans le XAML, l'espace libre
    /// est poussé en bas de colonne et le bouton final retombe loin du bouton escape, celui qu'on cherche en plein spectacle.</summary>
    private void StackInspector(bool stacked)
    {
        var cells = InspGrid.Children.OfType<FrameworkElement>().ToList();
        if (stacked)
        {
            inspCols ??= InspGrid.ColumnDefinitions.Select(c => (c.Width, c.MinWidth)).ToList();
            InspGrid.ColumnDefinitions.Clear();
            InspGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            InspGrid.RowDefinitions.Clear();
            for (int i = 0; i < cells.Count; i++)
            {
                InspGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                inspMargins.TryAdd(cells[i], cells[i].Margin);
                Grid.SetRow(cells[i], i);
                Grid.SetColumn(cells[i], 0);
                cells[i].Margin = new Thickness(0, i == 0 ? 0 : 16, 0, 0);
            }
            InspScroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            InspScroll.VerticalScrollBarVisibility   = ScrollBarVisibility.Auto;
            TargetTree.MaxHeight = 230;
            FinalList.MaxHeight  = 150;
            FocusStepRow.Visibility = Visibility.Visible;
            if (inspPaletteSize == 0) inspPaletteSize = PaletteImg.Width;
            PaletteImg.Width = PaletteImg.Height = 160;
            return;
        }
        if (inspCols == null) return;
        InspGrid.RowDefinitions.Clear();
        InspGrid.ColumnDefinitions.Clear();
        foreach (var (width, min) in inspCols)
        {
            InspGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = width, MinWidth = min });
        }
        for (int i = 0; i < cells.Count; i++)
        {
            Grid.SetRow(cells[i], 0);
            Grid.SetColumn(cells[i], i);
            if (inspMargins.TryGetValue(cells[i], out var m)) cells[i].Margin = m;
        }
        InspScroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        InspScroll.VerticalScrollBarVisibility   = ScrollBarVisibility.Disabled;
        TargetTree.MaxHeight = double.PositiveInfinity;
        FinalList.MaxHeight  = double.PositiveInfinity;
        FocusStepRow.Visibility = Visibility.Collapsed;
        if (inspPaletteSize > 0) PaletteImg.Width = PaletteImg.Height = inspPaletteSize;
    }

    /// <summary>Mirror the cue list into the focus step box. A ComboBox can only hold one
    /// parent, so the box cannot simply belong to two places: its content is copied.</summary>
    private void RefreshFocusSteps()
    {
        if (workspace != Workspace.Light) return;
        focusStepSync = true;
        try
        {
            FocusStepBox.Items.Clear();
            foreach (object step in StepList.Items) FocusStepBox.Items.Add(step?.ToString());
            FocusStepBox.SelectedIndex = StepList.SelectedIndex;
        }
        finally { focusStepSync = false; }
    }

    /// <summary>Chose in the focus box, push it into the cue list: the normal selection path
    /// then fills the fixture tree and the preview, exactly as if the click had been there.</summary>
    private void OnFocusStepChanged(object sender, SelectionChangedEventArgs e)
    {
        if (focusStepSync || workspace != Workspace.Light || FocusStepBox.SelectedIndex < 0) return;
        if (StepList.SelectedIndex != FocusStepBox.SelectedIndex) StepList.SelectedIndex = FocusStepBox.SelectedIndex;
    }

    public string? McpLastAction { get; private set; }

    public event Action? McpActivity;

    #region Connecteur MCP (lot 4)

    /// <summary>Le port à utiliser : celui du réglage, ou celui par défaut.</summary>
    public int McpPort => keySettings.McpPort > 0 ? keySettings.McpPort : McpDefaultPort;

    public bool McpRunning => mcpServer != null;

    public int McpRequests => mcpServer?.Requests ?? 0;

    public bool McpPending => mcpSnapshot != null;

    /// <summary>Le jeton : créé au premier besoin et gardé entre deux lancements pour que les clients déjà configurés restent valides.</summary>
    public string McpToken
    {
        get
        {
            if (string.IsNullOrEmpty(keySettings.McpToken))
            {
                keySettings.McpToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
                SaveSettings();
            }
            return keySettings.McpToken;
        }
    }

    private void OnMcpConnector(object sender, RoutedEventArgs e) => OpenMcpWindow();

    /// <summary>Ouvre ou amène au premier plan la fenêtre du connecteur.</summary>
    public McpWindow OpenMcpWindow()
    {
        if (mcpWindow is { IsLoaded: true })
        {
            mcpWindow.Activate();
            return mcpWindow;
        }
        mcpWindow = new McpWindow(this) { Owner = this };
        mcpWindow.Closed += (_, _) => mcpWindow = null;
        LocUi.Localize(mcpWindow);
        mcpWindow.Show();
        return mcpWindow;
    }

    /// <summary>Activer ou couper le connecteur. Répond null, ou le détail de l'échec.</summary>
    public string SetMcpEnabled(bool on)
    {
        keySettings.McpEnabled = on;
        SaveSettings();
        return on ? StartMcp() : StopMcp();
    }

    /// <summary>Au lancement, si le réglage le veut : démarrer tout seul, puis mettre à jour les clients déjà branchés.</summary>
    public void StartMcpIfEnabled()
    {
        if (keySettings.McpEnabled && StartMcp() == null) RefreshConnectedMcpClients();
    }

    private string? StartMcp()
    {
        StopMcp();
        try
        {
            mcpServer = new McpHttpServer(McpPort, this, () => McpToken);
            WriteMcpConfig();
            AppLog.Info("mcp", Loc.T("Connecteur MCP actif : http://127.0.0.1:{0}/mcp", McpPort));
            return null;
        }
        catch (Exception ex)
        {
            mcpServer = null;
            var message = Loc.T("Le connecteur MCP n'a pas pu ouvrir le port {0} : {1}", McpPort, ex.Message);
            AppLog.Warn("mcp", message);
            return message;
        }
    }

    private string? StopMcp()
    {
        mcpServer?.Dispose();
        mcpServer = null;
        return null;
    }

    public void RenewMcpToken()
    {
        keySettings.McpToken = null;
        _ = McpToken;
        if (mcpServer != null) WriteMcpConfig();
        RefreshConnectedMcpClients();
    }

    /// <summary>Réécrit, en arrière-plan, la config de chaque client branché qui n'est plus à jour.</summary>
    public void RefreshConnectedMcpClients()
    {
        var exe = StorePackage.ExePath;
        var port = McpPort;
        var token = McpToken;
        Task.Run(() =>
        {
            foreach (var client in McpClientSetup.Clients(McpClientSetup.Roots.Current()))
            {
                if (client.Kind != McpClientSetup.Kind.FileConfig) continue;
                var (connected, current) = McpClientSetup.State(client, exe, port, token);
                if (!connected || current) continue;
                var error = McpClientSetup.Connect(client, exe, port, token);
                if (error != null) AppLog.Warn("mcp", error);
            }
        });
    }

    /// <summary>Le fichier lu par le pont stdio pour le port et le jeton.</summary>
    private void WriteMcpConfig()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(McpStdioBridge.ConfigPath)!);
            File.WriteAllText(McpStdioBridge.ConfigPath,
                new System.Text.Json.Nodes.JsonObject
                {
                    ["port"] = McpPort,
                    ["token"] = McpToken,
                    ["version"] = ServerVersion,
                }.ToJsonString());
        }
        catch (Exception ex) { AppLog.Warn("mcp", ex.Message); }
    }
    #endregion

    #region Implémentation d'IMcpHost

    public string ServerVersion => "2026.296";

    /// <summary>L'appel arrive sur un thread du serveur : tout passe par le thread de l'interface, comme pour l'assistant.</summary>
    public string Call(string name, IReadOnlyDictionary<string, JsonElement> args, out bool error)
    {
        var failed = false;
        Interlocked.Increment(ref McpToolCalls);
        var result = Dispatcher.Invoke(() => CallOnUi(name, args, out failed));
        error = failed;
        Dispatcher.BeginInvoke(() => McpActivity?.Invoke());
        return result;
    }

    private string CallOnUi(string name, IReadOnlyDictionary<string, JsonElement> args, out bool error)
    {
        error = true;
        if (patch == null) return Loc.T("Aucune salle n'est chargée dans DorviVex.");
        error = false;

        if (name == "get_venue") return SceneAssistant.VenueBrief(patch);
        if (name == "list_scenes")
        {
            var sb = new StringBuilder($"Show « {show.Name} », {show.Steps.Count} scène(s) :\n");
            for (int i = 0; i < show.Steps.Count; i++)
            {
                var scene = show.Steps[i];
                var title = string.IsNullOrWhiteSpace(scene.Label) ? scene.Name : $"{scene.Label} — {scene.Name}";
                sb.Append($"{i + 1}. {title} ({scene.Final.Groups.Count} réglage(s)){(scene == Selected ? "  ← sélectionnée" : "")}\n");
            }
            if (editingEffect != null) sb.Append("Attention : un effet est en cours d'édition dans DorviVex ; il faut le fermer pour régler une scène.\n");
            return sb.ToString();
        }
        if (name == "select_scene")
        {
            int n = args.TryGetValue("number", out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;
            if (n < 1 || n > show.Steps.Count) { error = true; return Loc.T("Numéro de scène invalide : {0} (1 à {1}).", n, show.Steps.Count); }
            if (mcpStep != null && mcpStep != show.Steps[n - 1]) McpKeep();
            StepList.SelectedIndex = n - 1;
            McpLastAction = Loc.T("Scène {0} sélectionnée", n);
            return Loc.T("Scène {0} sélectionnée : {1}.", n, show.Steps[n - 1].Name);
        }
        if (name == "keep_changes")
        {
            if (mcpSnapshot == null) return Loc.T("Aucun changement en attente.");
            McpKeep();
            McpLastAction = Loc.T("Changements gardés");
            return Loc.T("Changements gardés.");
        }
        if (name == "undo_changes")
        {
            if (mcpSnapshot == null) return Loc.T("Aucun changement à annuler.");
            McpUndo();
            return Loc.T("Changements annulés : la scène est revenue à son état d'avant.");
        }

        var step = AssistantStep;
        if (step == null) { error = true; return editingEffect != null ? Loc.T("Un effet est en cours d'édition dans DorviVex : il faut le fermer pour régler une scène.") : Loc.T("Aucune scène n'est sélectionnée : utilise list_scenes puis select_scene."); }
        if (mcpStep != null && mcpStep != step) McpKeep();

        var snapshot = JsonStore.Clone(step.Final);
        var wasDirty = dirty;
        var tools = new SceneTools(patch, step.Final);
        var result = tools.Execute(name, args, ref error);
        if (tools.Changed)
        {
            if (mcpSnapshot == null)
            {
                mcpSnapshot = snapshot;
                mcpWasDirty = wasDirty;
                mcpStep = step;
            }
            AssistantChanged();
            McpLastAction = string.Join(" ; ", tools.Done);
            StatsText.Text = Loc.T("IA (MCP) : {0}", McpLastAction);
        }
        return result;
    }

    public void McpKeep()
    {
        mcpSnapshot = null;
        mcpStep = null;
    }

    public void McpUndo()
    {
        if (mcpSnapshot == null || mcpStep == null) return;
        AssistantRevert(mcpStep, mcpSnapshot, mcpWasDirty);
        McpLastAction = Loc.T("Changements annulés");
        StatsText.Text = Loc.T("IA (MCP) : changements annulés");
        McpKeep();
    }
    #endregion

    #region MIDI (V30.45:50)

    public event Action? MidiLogChanged;

    public event Action? MidiLearned;

    /// <summary>Derniers messages reçus, pour la fenêtre de réglage : c'est ici que l'utilisateur vérifie que son contrôleur parle
    /// avant de se lancer dans l'apprentissage de chaque commande.</summary>
    public IReadOnlyList<string> MidiLog => midiLog;

    public string? MidiStatus { get; private set; }

    /// <summary>La commande en cours d'apprentissage, ou null. L'écran l'affiche pour que l'utilisateur sache quoi toucher.</summary>
    public MidiMapping? MidiLearning => midiLearn;

    private void StartMidi()
    {
        if (App.Studio) return;   // pas de MIDI pour les images de démo
        StopMidi();
        var inputs = WinMidi.Inputs();
        var opened = new List<string>();
        foreach (var wanted in keySettings.MidiInputs)
        {
            int index = inputs.FindIndex(n => n.Equals(wanted, StringComparison.OrdinalIgnoreCase));
            if (index < 0) { LogMidi(Loc.T("Contrôleur absent : {0}", wanted)); continue; }
            try
            {
                var input = new MidiInput(index, inputs[index]);
                input.Received    += (src, e) => Dispatcher.BeginInvoke(() => OnMidi(src.Name, e));
                input.QuarterFrame += q => Dispatcher.BeginInvoke(() => OnMidiQuarterFrame(q));
                input.RealTime += (status, timestamp) =>
                {
                    double atTempo = TempoNow - (Stopwatch.GetTimestamp() - timestamp) / (double)Stopwatch.Frequency;
                    Dispatcher.BeginInvoke(() => OnMidiRealTime(status, atTempo));
                };
                midiIns.Add(input);
                opened.Add(inputs[index]);
                // Le voyant suit le contrôleur : on cherche la sortie du même appareil. Un appareil peut n'avoir qu'un côté.
                int o = WinMidi.OutputFor(inputs[index]);
                if (o >= 0) midiOuts[inputs[index]] = new MidiOutput(o, inputs[index]);
            }
            catch (Exception ex) { LogMidi(ex.Message); AppLog.Warn("midi", ex.Message); }
        }
        MidiStatus = opened.Count == 0
            ? Loc.T("Aucun contrôleur MIDI ouvert")
            : Loc.T("MIDI : {0}", string.Join(", ", opened));
        if (opened.Count > 0) AppLog.Info("midi", MidiStatus);
        midiLedSent.Clear();
        midiLedTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        midiLedTimer.Tick -= OnMidiLedTick;
        midiLedTimer.Tick += OnMidiLedTick;
        if (midiOuts.Count > 0) midiLedTimer.Start();
    }

    private void StopMidi()
    {
        midiLedTimer?.Stop();
        foreach (var input in midiIns) { try { input.Dispose(); } catch { } }
        midiIns.Clear();
        foreach (var output in midiOuts.Values) { try { output.Dispose(); } catch { } }
        midiOuts.Clear();
    }

    /// <summary>Arme l'apprentissage pour un bouton : le prochain message MIDI reçu remplit la commande au lieu de l'exécuter.</summary>
    public void BeginMidiLearn(MidiMapping m) => midiLearn = m;

    private void OnMidi(string device, MidiEvent e)
    {
        LogMidi($"{DateTime.Now:HH:mm:ss}  {device}  {e}");
        if (midiLearn is { } m && (e.IsNoteOn || e.IsControl))
        {
            m.Device = device;
            m.Kind = e.Kind;
            m.Channel = e.Channel + 1;
            m.Number = e.Data1;
            midiLearn = null;
            // Le voyant était envoyé pour les couleurs du bouton d'avant l'apprentissage : sans ça, un état identique ne serait jamais renvoyé à la nouvelle commande.
            midiLedSent.Remove(m);
            SaveSettings();
            MidiLearned?.Invoke();
            return;
        }
        foreach (var mapping in keySettings.MidiMappings)
        {
            if (!mapping.Matches(device, e)) continue;
            var command = MidiMap.ToCommand(mapping, e);
            if (command != null) ExecuteRemote(command);
        }
    }

    /// <summary>Envoie les voyants aux états courants, et seulement quand un état change : envoyer en boucle occuperait le port
    /// et ferait osciller un voyant au moment de l'état transitoire.</summary>
    private void OnMidiLedTick(object? sender, EventArgs e)
    {
        if (engine == null || midiOuts.Count == 0) return;
        var stats = engine.Snapshot();
        var state = new MidiMap.State(stats.CurrentStep + 1, stats.Paused, stats.Blackout,
                                      LiveToggle?.IsChecked == true,
                                      GoAllowed(engine, show, stats) || IsLineWait(stats.WaitKey));
        foreach (var mapping in keySettings.MidiMappings)
        {
            if (!mapping.Learnt || mapping.Kind != "note") continue;
            bool on = MidiMap.LedOn(mapping, state);
            if (midiLedSent.TryGetValue(mapping, out var last) && last == on) continue;
            midiLedSent[mapping] = on;
            foreach (var (device, output) in midiOuts)
                if (mapping.Device.Length == 0 || mapping.Device.Equals(device, StringComparison.OrdinalIgnoreCase))
                {
                    try { output.Send((byte)(0x90 | (Math.Max(1, mapping.Channel) - 1) & 0x0F), (byte)mapping.Number, on ? (byte)127 : (byte)0); } catch { }
                }
        }
    }

    private void LogMidi(string line)
    {
        midiLog.Add(line);
        if (midiLog.Count > 60) midiLog.RemoveRange(0, midiLog.Count - 60);
        MidiLogChanged?.Invoke();
    }

    private void OnMidiSettings(object sender, RoutedEventArgs e)
    {
        if (midiWindow is { IsLoaded: true }) { midiWindow.Activate(); return; }
        midiWindow = new MidiWindow(this, keySettings, () => { SaveSettings(); StartMidi(); })
        {
            Owner = this,
        };
        midiWindow.Closed += (_, _) => { midiWindow = null; midiLearn = null; SaveSettings(); };
        LocUi.Localize(midiWindow);
        midiWindow.Show();
    }
    #endregion

    #region OSC (V30.45:52)

    public event Action? OscLogChanged;

    public string? OscStatus { get; private set; }

    /// <summary>Derniers messages reçus, pour la fenêtre de réglage avec MIDI.</summary>
    public IReadOnlyList<string> OscLog => oscLog;

    private void StartOsc()
    {
        if (App.Studio) return;   // les images de démo Studio n'ouvrent pas de port OSC
        StopOsc();
        if (!keySettings.OscEnabled) { OscStatus = Loc.T("OSC désactivé"); return; }
        try
        {
            osc = new OscServer(keySettings.OscPort, keySettings.OscLocalOnly ? IPAddress.Loopback : null);
            osc.Received += (m, from) => Dispatcher.BeginInvoke(() => OnOsc(m, from));
            OscStatus = Loc.T("OSC : écoute sur le port {0}", keySettings.OscPort);
            AppLog.Info("osc", OscStatus);
            oscFeedbackTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            oscFeedbackTimer.Tick -= OnOscFeedbackTick;
            oscFeedbackTimer.Tick += OnOscFeedbackTick;
            oscFeedbackTimer.Start();
        }
        catch (SocketException ex)
        {
            osc = null;
            OscStatus = Loc.T("OSC : le port {0} est déjà utilisé ou refusé ({1})", keySettings.OscPort, ex.Message);
            AppLog.Warn("osc", OscStatus);
        }
    }

    private void StopOsc()
    {
        oscFeedbackTimer?.Stop();
        osc?.Dispose();
        osc = null;
        oscLastState = "";
    }

    private void OnOscFeedbackTick(object? sender, EventArgs e) => SendOscFeedback(force: false);

    private void OnOsc(OscMessage m, IPEndPoint from)
    {
        oscClients[from.Address.ToString()] = (new IPEndPoint(from.Address, keySettings.OscFeedbackPort), DateTime.Now);
        LogOsc($"{DateTime.Now:HH:mm:ss}  {from.Address}  {m}");
        ExecuteRemote(m);
    }

    /// <summary>Exécute une commande venue du MIDI ou de l'OSC : mêmes appels que les boutons de l'écran, une seule source de vérité.
    /// Une adresse inconnue reste dans le journal : le patch débarque souvent au moment du spectacle, il faut voir pourquoi rien ne répond.</summary>
    private void ExecuteRemote(OscMessage m)
    {
        static bool On(bool current, OscMessage message) => message.Args.Length == 0 ? !current : (message.Number(0) ?? 0) >= .5;
        var address = m.Address.Trim().TrimEnd('/').ToLowerInvariant();
        if (!address.StartsWith(OscPrefix) || engine == null) return;
        var sub = address[OscPrefix.Length..];
        bool edge = m.Args.Length == 0 || (m.Number(0) ?? 1) >= .5;
        var hooks = MakeDmxHooks();
        switch (sub)
        {
            case "go": if (edge) OscGo(); break;
            case "back": case "prev": if (edge) OscJump(engine.Snapshot().CurrentStep - 1); break;
            case "scene": { if (m.Number(0) is { } n) OscJump((int)Math.Round(n) - 1); break; }
            case "blackout": engine.Blackout = On(engine.Blackout, m); break;
            case "pause": if (edge) engine.Paused = true; break;
            case "play": if (edge) engine.Paused = false; break;
            case "reset": if (edge) engine.Reset(); break;
            case "live": if (LiveToggle != null) LiveToggle.IsChecked = On(LiveToggle.IsChecked == true, m); break;
            case "fader": { if (m.Number(0) is { } u && m.Number(1) is { } ch && m.Number(2) is { } v)
                {
                    double n = m.IsFloat(2) && v <= 1 ? v * 255 : v;
                    hooks.Take((int)u - 1, (int)ch - 1, (byte)Math.Clamp(Math.Round(n), 0, 255));
                } break; }
            case "release":
                if (m.Number(0) is { } u2 && m.Number(1) is { } c2) hooks.Release((int)u2 - 1, (int)c2 - 1);
                else if (edge) hooks.ReleaseAll();
                break;
            case "key": if (m.Args.Length > 0 && m.Args[0] is string w) engine.ReleaseWaitKey(w); break;
            case "tap": if (edge) TapTempo(); break;
            case "refresh": SendOscFeedback(force: true); return;
            default:
                LogOsc(Loc.T("   adresse inconnue : {0}", m.Address));
                return;
        }
        SendOscFeedback(force: false);
    }

    private void OscGo()
    {
        if (ShowtimeActive)
        {
            if (ReleaseLineWait()) return;
            if (GoAllowed(engine!, show)) { engine!.Go(); UsageCounters.CountGo(); }
        }
        else DoGo();
    }

    private void OscJump(int index)
    {
        if (engine == null || index < 0 || index >= show.Steps.Count) return;
        engine.JumpTo(index);
        if (ShowtimeActive) engine.Paused = false;
    }

    /// <summary>Renvoie l'état à qui écoute, seulement quand quelque chose a changé, sauf si l'envoi est forcé.</summary>
    private void SendOscFeedback(bool force)
    {
        if (osc == null || engine == null) return;
        var stats = engine.Snapshot();
        int current = stats.CurrentStep;
        string cueName = current >= 0 && current < show.Steps.Count ? show.Steps[current].Name : Loc.T("Prêt");
        string nextName = current + 1 < show.Steps.Count ? show.Steps[current + 1].Name : "";
        string playback = current < 0 ? "ready" : stats.Paused ? "paused" : "playing";
        int goAllowed = GoAllowed(engine, show, stats) || IsLineWait(stats.WaitKey) ? 1 : 0;
        int blackout  = stats.Blackout ? 1 : 0;
        string signature = $"{current}|{cueName}|{nextName}|{playback}|{goAllowed}|{blackout}";
        if (!force && signature == oscLastState) return;
        oscLastState = signature;
        var messages = new[]
        {
            OscMessage.Of("/dorvivex/scene", current + 1),       // 1-basé, comme les adresses de commande : ce qu'on voit à l'écran
            OscMessage.Of("/dorvivex/scene/name", cueName),
            OscMessage.Of("/dorvivex/next/name", nextName),
            OscMessage.Of("/dorvivex/state", playback),
            OscMessage.Of("/dorvivex/go/allowed", goAllowed),
            OscMessage.Of("/dorvivex/blackout", blackout),
        };
        foreach (var target in OscTargets())
            foreach (var message in messages) osc.Send(target, message);
    }
    #endregion

}
