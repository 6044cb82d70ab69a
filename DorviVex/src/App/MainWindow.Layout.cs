/*
 * Adds media and DMX stream files to the selected step's timeline, and copies a picked file into
 * the show's media folder when no listed media is selected. Media durations come from a quick
 * probe, then from a refinement queue that groups waiting items by file path. That queue runs at
 * most three MediaPlayer instances at once, each with a 15-second limit, and marks the show dirty
 * or recompiles once it drains. The rest manages panel layout: each slot is assigned a panel, and
 * panels can be swapped by drag and drop or floated into owned windows. Floating a panel collapses
 * its grid track, and closing the window restores the saved sizes. The arrangement is saved to a
 * JSON file in the data folder, and saved floating windows are reopened in a separate pass after
 * loading.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Windows;
using Microsoft.Win32;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using DorviVex.Core.Network;
using DorviVex.Core.Files;
using DorviVex.Core.Clock;
using DorviVex.Core.Audio;
using DorviVex.Core.Stage;
using DorviVex.Core.Plan;
using DorviVex.Core.Scene;
using DorviVex.Core.Render;
using System.Windows.Threading;
using DorviVex.Core.Mcp;
using DorviVex.Core;

namespace DorviVex.App;

public partial class MainWindow : Window, IMcpHost
  {
    // ===== Ajout de média à la timeline =====

    private void OnAddMediaToTimeline(object sender, RoutedEventArgs e)
    {
        // Nothing is added unless a step is selected; the media list selection decides between
        // adding an existing file and importing a new one.
        var step = Selected;
        if (step == null) return;
        string? name = MediaList.SelectedItem as string;
        if (name == null)
        {
            // Aucun média sélectionné : importer.
            var d = new OpenFileDialog
            {
                Filter = Loc.T("Médias|*.mp4;*.avi;*.mov;*.mkv;*.mp3;*.wav;*.flac|") + Loc.T("Streaming DMX|*.DmxStreaming;*.bin;*.dmx|Tous|*.*")
            };
            // Cancelling the dialog aborts the whole add.
            if (d.ShowDialog() != true) return;
            // Only the file name is stored as the item's reference and is resolved against the
            // show's media folder later. Without a media folder, no copy is made and the item
            // keeps just the name.
            name = Path.GetFileName(d.FileName);
            string? mDir = MediaDirForShow();
            if (mDir != null)
            {
                Directory.CreateDirectory(mDir);
                string dest = Path.Combine(mDir, name);
                try
                {
                    // An existing file with the same name is never overwritten, so the item then
                    // points at that existing copy. The case-insensitive check skips copying a
                    // file onto itself.
                    if (!File.Exists(dest) && !string.Equals(d.FileName, dest, StringComparison.OrdinalIgnoreCase))
                        File.Copy(d.FileName, dest);
                    // A failed copy only shows a message; the flow continues and the item is still
                    // added below.
                    BuildMediaList();
                }
                catch (Exception ex) { MessageBox.Show(ex.Message, Loc.T("Copie du média")); }
            }
        }
        // DMX streams go to a "DMX" track. The duration is read from the stream and rounded up to
        // a tenth, e.g. 12.34 s → ceil(123.4) = 124 → 12.4 s. It falls back to 10 s when there is
        // no media folder or the reading is not positive.
        if (ShowCompiler.IsDmxFile(name))
        {
            var track = TargetTrack(step, "DMX");
            string? mD = MediaDirForShow();
            double ds = mD != null ? DorviVex.Core.DmxStream.DurationSeconds(Path.Combine(mD, name)) : 0;
            track.Items.Add(new TimelineItem
            {
                Type = "dmx",
                Ref = name,
                Start = 0,
                Duration = ds > 0 ? Math.Ceiling(ds * 10) / 10 : 10
            });
            BuildTimeline(step);
            MarkDirty();
            return;
        }
        // Other files go to the media track, which is found by its localized name. A failed probe
        // gives a 30 s placeholder that the asynchronous refinement may replace.
        var audio = TargetTrack(step, Loc.T("Média"));
        FirstStepDone("music");
        var item = new TimelineItem
        {
            Type = "media",
            Ref = name,
            Start = 0,
            Duration = ProbeMediaDuration(name) ?? 30
        };
        audio.Items.Add(item);
        // Refinement is queued before the timeline is drawn. When it completes, it redraws the
        // timeline only if this step is still selected.
        RefineMediaDurationAsync(item, step);
        BuildTimeline(step);
        MarkDirty();
    }

    /// <summary>
    /// Queues only media items that have no duration yet. markDirty is false, so durations filled
    /// in here lead to a recompile rather than an unsaved-changes mark.
    /// </summary>
    private void RefineAllMediaDurations()
    {
        foreach (var step in show.Steps)
        foreach (var item in step.Tracks.SelectMany(t => t.Items))
        {
            if (item.Type != "media") continue;
            if (!item.Duration.HasValue && item.Ref != null)
                RefineMediaDurationAsync(item, step, markDirty: false);
        }
    }

    /// <summary>
    /// Returns silently if the item has no reference, there is no media folder, or the file is
    /// missing.
    /// </summary>
    private void RefineMediaDurationAsync(TimelineItem item, ShowStep step, bool markDirty = true)
    {
        if (item.Ref == null || MediaDirForShow() is not { } mDir) return;
        string path = Path.Combine(mDir, item.Ref);
        if (!File.Exists(path)) return;
        var waiter = new RefineWaiter(item, step, markDirty, show);
        // Items that share a file share one probe: a later request for a path already waiting is
        // only appended to that path's list.
        if (refineWaiting.TryGetValue(path, out var waiters))
        {
            waiters.Add(waiter);
            return;
        }
        // The first request for a path creates its waiter list and queues the path once.
        refineWaiting[path] = new List<RefineWaiter> { waiter };
        refineQueue.Enqueue(path);
        PumpRefine();
    }

    /// <summary>
    /// Starts queued probes until three players are running. Only when nothing is running or queued
    /// does it flush the batch flags.
    /// </summary>
    private void PumpRefine()
    {
        while (refiningPlayers.Count < 3 && refineQueue.Count > 0)
            StartRefine(refineQueue.Dequeue());
        if (refiningPlayers.Count > 0 || refineQueue.Count > 0) return;
        bool marks = refineDirty;
        bool recompile = refineChanged;
        // The flags are cleared before acting so the next batch starts clean. MarkDirty takes
        // precedence, so Recompile runs only when every changed item came from a markDirty:false
        // request.
        refineDirty = refineChanged = false;
        if (marks) MarkDirty();
        else if (recompile) Recompile();
    }

    private void StartRefine(string path)
    {
        // The player is counted as running at once, so PumpRefine sees the slot as taken before
        // the file has opened.
        var mp = new System.Windows.Media.MediaPlayer();
        refiningPlayers.Add(mp);
        // The 15-second limit frees the slot for a file that never raises MediaOpened or
        // MediaFailed.
        var limit = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        // Finish is reached from the opened, failed and timeout handlers or from a throwing Open.
        // Removing the player from refiningPlayers makes only the first of these count; later
        // calls return at once.
        void Finish(double? seconds)
        {
            if (!refiningPlayers.Remove(mp)) return;
            mp.MediaOpened -= OnOpened;
            mp.MediaFailed -= OnFailed;
            limit.Tick -= OnLimit;
            limit.Stop();
            mp.Close();
            // The waiter list is removed even on failure. In that case the items keep their
            // current durations, since nothing further is applied.
            if (refineWaiting.Remove(path, out var waiters)
                && seconds.HasValue && seconds.Value > 0)
            {
                foreach (var w in waiters)
                {
                    // Waiters whose step is no longer among the current show's steps (compared by
                    // reference) are skipped, e.g. after the step was deleted.
                    var step = show.Steps.FirstOrDefault(s => ReferenceEquals(s, w.Step));
                    if (step == null) continue;
                    // Rounded up to a tenth, e.g. 184.27 s → 184.3 s. A change counts only if it
                    // differs by more than 0.001 from the old value, or if there was no value at
                    // all.
                    double val = Math.Ceiling(seconds.Value * 10) / 10;
                    bool changed = !w.Item.Duration.HasValue || Math.Abs(w.Item.Duration.Value - val) > 0.001;
                    w.Item.Duration = val;
                    if (ReferenceEquals(Selected, step)) BuildTimeline(step);
                    if (changed)
                    {
                        if (w.MarkDirty) refineDirty = true;
                        else refineChanged = true;
                    }
                }
            }
            // Starts the next queued file, or flushes the batch flags if this was the last one.
            PumpRefine();
        }
        // A player that opens without a known time span is treated like a failure.
        void OnOpened(object? sender, EventArgs e) => Finish(mp.NaturalDuration.HasTimeSpan
            ? mp.NaturalDuration.TimeSpan.TotalSeconds : (double?)null);
        void OnFailed(object? sender, System.Windows.Media.ExceptionEventArgs e) => Finish(null);
        void OnLimit(object? sender, EventArgs e) => Finish(null);
        mp.MediaOpened += OnOpened;
        mp.MediaFailed += OnFailed;
        limit.Tick += OnLimit;
        limit.Start();
        // Open works asynchronously and the handlers fire later on the dispatcher. An exception
        // here still goes through Finish, so the slot and timer are released.
        try { mp.Open(new Uri(path)); }
        catch (Exception) { Finish(null); }
    }

    /// <summary>Durée du média en s, arrondie au dixième supérieur ;
    /// null si le fichier est absent ou la durée indéterminable.</summary>
    private double? ProbeMediaDuration(string mediaName)
    {
        if (MediaDirForShow() is not { } dir) return null;
        string path = Path.Combine(dir, mediaName);
        if (!File.Exists(path)) return null;
        var secs = MediaProbe.Duration(path);
        // Results of 0.1 s or less, or no result, return null, so the caller uses its own
        // fallback. For example, 7.02 s returns 7.1 s.
        return secs is > 0.1 ? Math.Ceiling(secs.Value * 10) / 10 : null;
    }

    // -------- Emplacements des panneaux --------

    private void InitLayoutSystem()
    {
        // Slot keys must match the names of the drop-target elements, because OnSlotDrop looks up
        // slotAssign by the sender's Name.
        slotUi["SlotLeft"] = new SlotUi { Body = SlotLeftBody, Title = SlotLeftTitle };
        slotUi["SlotSim"] = new SlotUi { Body = SlotSimBody, Title = SlotSimTitle };
        slotUi["SlotTimeline"] = new SlotUi { Body = SlotTimelineBody, Title = SlotTimelineTitle };
        slotUi["SlotInspector"] = new SlotUi { Body = SlotInspectorBody, Title = SlotInspectorTitle };
        slotUi["SlotScene"] = new SlotUi { Body = SlotSceneBody, Title = SlotSceneTitle };
        slotUi["SlotRight"] = new SlotUi { Body = SlotRightBody, Title = SlotRightTitle };
        slotUi["SlotAudio"] = new SlotUi { Body = SlotAudioBody, Title = SlotAudioTitle };
        slotUi["SlotLog"] = new SlotUi { Body = SlotLogBody, Title = SlotLogTitle };
        slotUi["SlotClock"] = new SlotUi { Body = SlotClockBody, Title = SlotClockTitle };
        LogSplitter.Target = LogRowDef;
        CenterSplitter.Target = InspRowDef;
        // Each panel is identified by the element its slot body holds at startup. These must be
        // captured before ApplyAssignments clears the bodies, or the panels would be lost.
        panelBodies["steps"] = (FrameworkElement)SlotLeftBody.Content;
        panelBodies["sim"] = (FrameworkElement)SlotSimBody.Content;
        panelBodies["timeline"] = (FrameworkElement)SlotTimelineBody.Content;
        panelBodies["inspector"] = (FrameworkElement)SlotInspectorBody.Content;
        panelBodies["scene"] = (FrameworkElement)SlotSceneBody.Content;
        panelBodies["lib"] = (FrameworkElement)SlotRightBody.Content;
        panelBodies["audio"] = (FrameworkElement)SlotAudioBody.Content;
        panelBodies["log"] = (FrameworkElement)SlotLogBody.Content;
        panelBodies["clock"] = (FrameworkElement)SlotClockBody.Content;
        // Disposition de l'interface : stockée dans le dossier de données.
        string? sharedDir = DataLocator.FindDataDir();
        // Without a data folder the path stays null, and SaveLayout and LoadLayout then do
        // nothing.
        if (sharedDir != null)
            uiLayoutPath = Path.Combine(sharedDir, "dorvivex.ui.json");
        ApplyAssignments();
    }

    private void ApplyAssignments()
    {
        // Every body is emptied first so that no panel element is placed into a slot while it
        // still sits in another one.
        foreach (var ui in slotUi.Values)
            ui.Body.Content = null;
        foreach (var (slot, panel) in slotAssign)
        {
            slotUi[slot].Title.Text = PanelTitles[panel];
            // A floating panel only updates its slot's title; its element stays in its own window.
            if (!floatingPanels.ContainsKey(panel))
                slotUi[slot].Body.Content = panelBodies[panel];
        }
        // Applies when workspace holds its default value and the scene slot is open: the scene row
        // sizes to its content when it holds the scene panel, and is fixed at 250 otherwise.
        if (workspace == default && !collapsedSlots.Contains("SlotScene"))
            SceneRowDef.Height = slotAssign["SlotScene"] == "scene" ? GridLength.Auto : new GridLength(250);
    }

    // -------- Drag & drop des slots --------

    private void OnHeaderDrag(object sender, MouseButtonEventArgs e)
    {
        // The slot name comes from the header's Tag.
        string slot = (string)((FrameworkElement)sender).Tag;
        // In custom workspaces a drag starts only from a slot that shows content. Otherwise,
        // collapsed slots and lightFocus block dragging.
        if (IsCustom(workspace))
        {
            if (slotUi[slot].Body.Content != null)
                DragDrop.DoDragDrop((DependencyObject)sender, new DataObject("dsPanelSlot", slot), DragDropEffects.Move);
            return;
        }
        if (collapsedSlots.Contains(slot) || lightFocus) return;
        DragDrop.DoDragDrop((DependencyObject)sender, new DataObject("dsPanelSlot", slot), DragDropEffects.Move);
    }

    /// <summary>
    /// The dragged data carries the source slot name, and the drop target is identified by its
    /// element name.
    /// </summary>
    private void OnSlotDrop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent("dsPanelSlot")) return;
        string from = (string)e.Data.GetData("dsPanelSlot");
        string to = ((FrameworkElement)sender).Name;
        if (IsCustom(workspace))
        {
            SwapCustomSlots(from, to);
            return;
        }
        // Drops on the same slot, on a collapsed slot, or during lightFocus are ignored.
        if (from == to || collapsedSlots.Contains(to) || lightFocus) return;
        (slotAssign[from], slotAssign[to]) = (slotAssign[to], slotAssign[from]);
        // The tuple assignment above swaps the two panels. The layout is then rebuilt, the
        // simulation refreshed and the new layout saved.
        ApplyAssignments();
        RefreshSim();
        SaveLayout();
    }

    // -------- Panneaux détachés --------

    private void OnFloat(object sender, RoutedEventArgs e)
    {
        if (IsCustom(workspace))
        {
            CustomFloat((string)((Button)sender).Tag);
            return;
        }
        // Floating is disabled during lightFocus. A panel that already floats just has its window
        // brought forward.
        if (lightFocus) return;
        string slot = (string)((Button)sender).Tag;
        string panel = slotAssign[slot];
        if (floatingPanels.TryGetValue(panel, out var existing))
        {
            existing.Activate();
            return;
        }
        FloatPanel(slot, panel, null);
        SaveLayout();
    }

    /// <summary>
    /// Moves the panel's element into a new owned window, then empties and collapses its slot.
    /// Per-panel default sizes are used unless the saved state gives a width over 100 or a height
    /// over 80.
    /// </summary>
    private void FloatPanel(string slot, string panel, FloatState? state)
    {
        var body = panelBodies[panel];
        slotUi[slot].Body.Content = null;
        CollapseSlot(slot);
        (double w, double h) = panel switch
        {
            "sim" => (700.0, 900.0),
            "timeline" => (1000.0, TopBarTitleMin),
            "inspector" => (1000.0, 360.0),
            "scene" => (1000.0, 230.0),
            "lib" => (280.0, 620.0),
            "steps" => (PanSlewFastDeg, 700.0),
            "audio" => (TiltSlewFastDeg, 340.0),
            _ => (600.0, 400.0)
        };
        var win = new Window
        {
            Title = Loc.T("DorviVex — ") + PanelTitles[panel],
            Content = body,
            Owner = this,
            Width = state != null && state.W > 100 ? state.W : w,
            Height = state != null && state.H > 80 ? state.H : h,
            Background = new SolidColorBrush(Color.FromRgb(30, 30, 34))
        };
        if (AppIcon != null) win.Icon = AppIcon;
        // A saved state places the window at its saved position. In Studio mode it is moved next
        // to the main window instead and opens without activation or a taskbar entry.
        if (state != null)
        {
            win.WindowStartupLocation = WindowStartupLocation.Manual;
            win.Left = state.X;
            win.Top = state.Y;
            if (App.Studio)
            {
                win.Left = Left + 20;
                win.Top = Top + 40;
                win.ShowActivated = false;
                win.ShowInTaskbar = false;
            }
        }
        win.Closed += (_, _) =>
        {
            // During shutdown the handler neither docks nor saves, so closing owned windows with
            // the main window does not rewrite the saved floats.
            if (shuttingDown) return;
            // The window releases the element before it is put back into a slot body.
            win.Content = null;
            floatingPanels.Remove(panel);
            // The home slot comes from the current assignment; First throws if the panel is no
            // longer assigned to any slot.
            string home = slotAssign.First(kv => kv.Value == panel).Key;
            RestoreSlot(home);
            slotUi[home].Body.Content = body;
            RefreshSim();
            SaveLayout();
            Activate();
        };
        floatingPanels[panel] = win;
        win.Show();
        RefreshSim();
    }

    /// <summary>
    /// Each case records the track's size and minimum in slotSaved, zeroes them and hides the
    /// adjoining splitter so the freed space goes to its neighbours.
    /// </summary>
    private void CollapseSlot(string slot)
    {
        switch (slot)
        {
            case "SlotLeft":
                slotSaved[slot] = (LeftColDef.Width, LeftColDef.MinWidth);
                LeftColDef.MinWidth = 0;
                LeftColDef.Width = new GridLength(0);
                LeftSplitDef.Width = new GridLength(0);
                LeftSplitter.Visibility = Visibility.Collapsed;
                break;
            case "SlotRight":
                slotSaved[slot] = (RightColDef.Width, RightColDef.MinWidth);
                RightColDef.MinWidth = 0;
                RightColDef.Width = new GridLength(0);
                RightSplitDef.Width = new GridLength(0);
                RightSplitter.Visibility = Visibility.Collapsed;
                break;
            case "SlotInspector":
                slotSaved[slot] = (InspRowDef.Height, InspRowDef.MinHeight);
                InspRowDef.MinHeight = 0;
                InspRowDef.Height = new GridLength(0);
                CenterSplitter.Visibility = Visibility.Collapsed;
                break;
            case "SlotScene":
                slotSaved[slot] = (SceneRowDef.Height, SceneRowDef.MinHeight);
                SceneRowDef.MinHeight = 0;
                SceneRowDef.Height = new GridLength(0);
                break;
            case "SlotAudio":
                slotSaved[slot] = (AudioColDef.Width, AudioColDef.MinWidth);
                AudioColDef.MinWidth = 0;
                AudioColDef.Width = new GridLength(0);
                AudioColSplitDef.Width = new GridLength(0);
                AudioColSplitter.Visibility = Visibility.Collapsed;
                break;
            case "SlotLog":
                slotSaved[slot] = (LogRowDef.Height, LogRowDef.MinHeight);
                LogRowDef.MinHeight = 0;
                LogRowDef.Height = new GridLength(0);
                LogSplitDef.Height = new GridLength(0);
                LogSplitter.Visibility = Visibility.Collapsed;
                break;
            case "SlotClock":
                slotSaved[slot] = (ClockColDef.Width, ClockColDef.MinWidth);
                ClockColDef.MinWidth = 0;
                ClockColDef.Width = new GridLength(0);
                ClockColSplitDef.Width = new GridLength(0);
                ClockColSplitter.Visibility = Visibility.Collapsed;
                break;
            case "SlotSim":
                slotSaved[slot] = (SimColDef.Width, SimColDef.MinWidth);
                SimColDef.MinWidth = 0;
                SimColDef.Width = new GridLength(0);
                UpdateSimSplitter(true);
                break;
            case "SlotTimeline":
                slotSaved[slot] = (TimelineColDef.Width, TimelineColDef.MinWidth);
                TimelineColDef.MinWidth = 0;
                TimelineColDef.Width = new GridLength(0);
                // When the timeline floats, the visible sim column is stretched to 1* to fill the
                // space, and its previous width is kept for RestoreSlot and SaveLayout.
                if (!collapsedSlots.Contains("SlotSim"))
                {
                    simWidthBeforeTimelineFloat = SimColDef.Width;
                    SimColDef.Width = new GridLength(1, GridUnitType.Star);
                }
                UpdateSimSplitter(true);
                break;
        }
        // The slot is marked collapsed only after UpdateSimSplitter runs, which is why that method
        // takes an explicit collapsing flag.
        collapsedSlots.Add(slot);
        UpdateSceneGap();
    }

    private void UpdateSceneGap()
    {
        // The 6-pixel gap between scene and inspector is kept only while both slots are open.
        SceneSplitDef.Height = new GridLength(
            collapsedSlots.Contains("SlotScene") || collapsedSlots.Contains("SlotInspector") ? 0 : 6);
    }

    private void RestoreSlot(string slot)
    {
        // Does nothing unless the slot was collapsed and has saved sizes. It is removed from the
        // set first, so UpdateSimSplitter and UpdateSceneGap already see it as open.
        if (!collapsedSlots.Remove(slot) || !slotSaved.TryGetValue(slot, out var saved)) return;
        switch (slot)
        {
            case "SlotLeft":
                LeftColDef.Width = saved.Item1;
                LeftColDef.MinWidth = saved.Item2;
                LeftSplitDef.Width = new GridLength(6);
                LeftSplitter.Visibility = Visibility.Visible;
                break;
            case "SlotRight":
                RightColDef.Width = saved.Item1;
                RightColDef.MinWidth = saved.Item2;
                RightSplitDef.Width = new GridLength(6);
                RightSplitter.Visibility = Visibility.Visible;
                break;
            case "SlotInspector":
                InspRowDef.Height = saved.Item1;
                InspRowDef.MinHeight = saved.Item2;
                CenterSplitter.Visibility = Visibility.Visible;
                break;
            case "SlotScene":
                SceneRowDef.Height = saved.Item1;
                SceneRowDef.MinHeight = saved.Item2;
                break;
            case "SlotAudio":
                AudioColDef.Width = saved.Item1;
                AudioColDef.MinWidth = saved.Item2;
                AudioColSplitDef.Width = new GridLength(6);
                AudioColSplitter.Visibility = Visibility.Visible;
                break;
            case "SlotLog":
                LogRowDef.Height = saved.Item1;
                LogRowDef.MinHeight = saved.Item2;
                LogSplitDef.Height = new GridLength(6);
                LogSplitter.Visibility = Visibility.Visible;
                break;
            case "SlotClock":
                ClockColDef.Width = saved.Item1;
                ClockColDef.MinWidth = saved.Item2;
                ClockColSplitDef.Width = new GridLength(6);
                ClockColSplitter.Visibility = Visibility.Visible;
                break;
            case "SlotSim":
                SimColDef.Width = saved.Item1;
                SimColDef.MinWidth = saved.Item2;
                UpdateSimSplitter(false);
                break;
            case "SlotTimeline":
                TimelineColDef.Width = saved.Item1;
                TimelineColDef.MinWidth = saved.Item2;
                // The sim width from before the timeline floated is put back only if the sim
                // column is open and a positive width was saved.
                if (!collapsedSlots.Contains("SlotSim") && simWidthBeforeTimelineFloat.Value > 0)
                    SimColDef.Width = simWidthBeforeTimelineFloat;
                UpdateSimSplitter(false);
                break;
        }
        UpdateSceneGap();
    }

    private void UpdateSimSplitter(bool collapsing)
    {
        // The sim–timeline splitter is hidden if either side is collapsed, or if the caller is in
        // the middle of collapsing one.
        bool hide = collapsing || collapsedSlots.Contains("SlotSim") || collapsedSlots.Contains("SlotTimeline");
        SimSplitDef.Width = new GridLength(hide ? 0 : 6);
        SimSplitter.Visibility = hide ? Visibility.Collapsed : Visibility.Visible;
    }

    // -------- Sauvegarde de la disposition --------

    private double SlotSizeForSave(string slot, GridLength current)
    {
        // A collapsed slot reports its size from before collapsing. Star and auto sizes save as 0,
        // which LoadLayout ignores through its minimum checks.
        var size = collapsedSlots.Contains(slot) && slotSaved.TryGetValue(slot, out var saved)
            ? saved.Item1 : current;
        return size.IsAbsolute ? size.Value : 0;
    }

    private void SaveLayout()
    {
        if (IsCustom(workspace))
        {
            if (!layoutLoading) SaveCustomLayout();
            return;
        }
        // Saving is skipped while a layout is loading, when there is no layout path, or during
        // lightFocus.
        if (layoutLoading || uiLayoutPath == null || lightFocus) return;
        try
        {
            // When maximized or minimized, RestoreBounds supplies the normal window size, so that
            // size is what gets saved.
            bool normal = WindowState == WindowState.Normal;
            var layout = new UiLayout
            {
                WindowW = normal ? Width : RestoreBounds.Width,
                WindowH = normal ? Height : RestoreBounds.Height,
                Maximized = WindowState == WindowState.Maximized,
                Slots = new Dictionary<string, string>(slotAssign),
                Sizes = new Dictionary<string, double>
                {
                    ["left"] = SlotSizeForSave("SlotLeft", LeftColDef.Width),
                    ["right"] = SlotSizeForSave("SlotRight", RightColDef.Width),
                    ["inspector"] = SlotSizeForSave("SlotInspector", InspRowDef.Height),
                    ["sim"] = SlotSizeForSave("SlotSim", collapsedSlots.Contains("SlotTimeline")
                        ? simWidthBeforeTimelineFloat : SimColDef.Width),
                    ["audiocol"] = SlotSizeForSave("SlotAudio", AudioColDef.Width),
                    ["log"] = SlotSizeForSave("SlotLog", LogRowDef.Height),
                    ["clockcol"] = SlotSizeForSave("SlotClock", ClockColDef.Width),
                    ["simratio"] = SimColDef.Width.IsStar && TimelineColDef.Width.IsStar
                                   && !collapsedSlots.Contains("SlotTimeline") && !collapsedSlots.Contains("SlotSim")
                        ? SimColDef.Width.Value / Math.Max(1e-6, SimColDef.Width.Value + TimelineColDef.Width.Value)
                        : 0
                },
                Floats = floatingPanels.Select(kv => new FloatState
                {
                    Panel = kv.Key,
                    X = kv.Value.Left,
                    Y = kv.Value.Top,
                    W = kv.Value.Width,
                    H = kv.Value.Height
                }).ToList(),
                HiddenSimCategories = hiddenSimCats.ToList(),
                ShowPlanBackground = showPlan,
                SimExposureLux = simExposureLux,
                Sim3DQuality = sim3dQuality,
                AimSetsZoom = AimZoomBox?.IsChecked == true
            };
            // Any failure while saving is swallowed, so layout saving never interrupts the
            // interface.
            JsonStore.Save(uiLayoutPath, layout, false);
        }
        catch { }
    }

    private void LoadLayout()
    {
        if (uiLayoutPath == null || !File.Exists(uiLayoutPath)) return;
        try
        {
            var layout = JsonStore.Load<UiLayout>(uiLayoutPath);
            // layoutLoading makes any SaveLayout call made during the load do nothing, so a
            // half-applied layout is not written back.
            layoutLoading = true;
            // The saved window size is used only when it is above minimum bounds. Maximized state
            // is not restored in Studio mode.
            if (layout.WindowW > 400 && layout.WindowH > PanSlewFastDeg)
            {
                Width = layout.WindowW;
                Height = layout.WindowH;
            }
            if (layout.Maximized && !App.Studio)
                WindowState = WindowState.Maximized;
            bool sceneAdded = AddSceneSlot(layout.Slots);
            // The saved slot map replaces the current one only if it has exactly the default
            // slots, each panel appears once, and every panel is known. A duplicated panel, for
            // example, keeps the default map.
            if (layout.Slots.Count == DefaultAssign.Count
                && layout.Slots.Keys.All(DefaultAssign.ContainsKey)
                && layout.Slots.Values.Distinct().Count() == DefaultAssign.Count
                && layout.Slots.Values.All(PanelTitles.ContainsKey))
                slotAssign = new Dictionary<string, string>(layout.Slots);
            if (layout.Sizes.TryGetValue("left", out double v) && v > 50)
                LeftColDef.Width = new GridLength(v);
            if (layout.Sizes.TryGetValue("right", out v) && v > 50)
                RightColDef.Width = new GridLength(v);
            if (layout.Sizes.TryGetValue("inspector", out v) && v > 50)
                InspRowDef.Height = new GridLength(sceneAdded ? Math.Max(TiltSlewFastDeg, v - 170) : v);
            // A saved absolute sim width wins. Otherwise a ratio strictly between 0.05 and 0.95
            // sets both columns as stars, e.g. 0.4 → 0.4* and 0.6*.
            if (layout.Sizes.TryGetValue("sim", out v) && v > 50)
                SimColDef.Width = new GridLength(v);
            else if (layout.Sizes.TryGetValue("simratio", out v) && v > 0.05 && v < 0.95)
            {
                SimColDef.Width = new GridLength(v, GridUnitType.Star);
                TimelineColDef.Width = new GridLength(1 - v, GridUnitType.Star);
            }
            if (layout.Sizes.TryGetValue("audiocol", out v) && v > 50)
                AudioColDef.Width = new GridLength(v);
            if (layout.Sizes.TryGetValue("log", out v) && v > AudioLaneTop)
                LogRowDef.Height = new GridLength(v);
            if (layout.Sizes.TryGetValue("clockcol", out v) && v > 50)
                ClockColDef.Width = new GridLength(v);
            // Panels are placed after the sizes are set.
            ApplyAssignments();
            hiddenSimCats.Clear();
            foreach (string cat in layout.HiddenSimCategories)
                hiddenSimCats.Add(cat);
            showPlan = layout.ShowPlanBackground;
            if (layout.SimExposureLux > 0)
                simExposureLux = layout.SimExposureLux;
            // The quality level is clamped to 0–2 whatever the file contains.
            sim3dQuality = Math.Clamp(layout.Sim3DQuality, 0, 2);
            if (AimZoomBox != null)
                AimZoomBox.IsChecked = layout.AimSetsZoom;
            if (ExpoSlider != null)
                ExpoSlider.Value = LuxToSlider(simExposureLux);
            BuildSimFilters();
            // Floating windows are not opened here; they stay pending until RestorePendingFloats
            // runs.
            pendingFloats = layout.Floats;
            layoutLoading = false;
        }
        catch
        {
            // A failed load only clears the flag. Settings applied before the failure remain in
            // effect.
            layoutLoading = false;
        }
    }

    private void RestorePendingFloats()
    {
        // Runs once per loaded layout: the pending list is cleared at the end, and saves are
        // suppressed during the loop.
        if (pendingFloats == null) return;
        layoutLoading = true;
        foreach (var f in pendingFloats)
        {
            // The panel's current slot is found from the assignment; a panel with no slot yields a
            // null key and is skipped, as is one already floating.
            string? slot = slotAssign.FirstOrDefault(kv => kv.Value == f.Panel).Key;
            if (slot != null && !floatingPanels.ContainsKey(f.Panel))
            {
                // A panel that fails to float is skipped without stopping the others.
                try { FloatPanel(slot, f.Panel, f); }
                catch { }
            }
        }
        pendingFloats = null;
        layoutLoading = false;
    }
}
