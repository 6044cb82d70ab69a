/*
 * Manages the main window's panel layout: panels can float in their own windows, and the docked
 * ones are placed in the Work grid. InitFloats registers a FloatSlot per panel, keyed by a string,
 * and stores the FloatParts that RelayoutWork and ResetLayout later rely on. ToggleFloat and
 * FloatPanel move a slot's body between the main window and a new Window, and persist its geometry
 * in settings.Floats. RelayoutWork rebuilds the docked arrangement from the simOut, timelineOut,
 * inspectorOut and propsOut flags. RestoreFloats reopens last session's windows after the first
 * layout, and CloseFloatsForExit sets a flag that keeps saved geometry while every float closes.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Linq;
using DorviVex.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace DorviVex.Mac;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Must run before RelayoutWork or ResetLayout do anything, since both return early while fp is
    /// null; in wide-inspector mode the band slots are registered before the tab loop.
    /// </summary>
    private void InitFloats(FloatParts p)
    {
        fp = p;
        // The hint overlay must not bleed past a floated simulation pane's edge.
        timeline.ClipToBounds = true;
        Add("steps", Loc.T("Scènes"),
            p.Left, 300, 700, () => p.Root.Children.Remove(p.Left), () => p.Root.Children.Insert(p.Root.Children.Count - 1, p.Left), p.StepsButton);
        Add("sim", Loc.T("Salle"),
            p.SimHost, 700, 900, () => { simOut = true; Root().Remove(p.SimHost); RelayoutWork(); }, () => AttachSim(), p.SimButton);
        Add("timeline", Loc.T("Timeline"),
            timeline, 1000, 320, () => { timelineOut = true; Root().Remove(timeline); RelayoutWork(); }, () => AttachTimeline(), p.TimelineButton);
        var tabKeys = new[] { "inspector", "lib", "log" };
        var names = new[] { Loc.T("Réglages des projecteurs"), Loc.T("Bibliothèque"), Loc.T("Journal") };
        var tabs = p.Side.Items.OfType<TabItem>().ToList();
        // The band takes the first tab's content, so the loop below starts at index 1 and the
        // "inspector" key keeps the band's slot.
        if (WideInspector && tabs.Count > 0)
            InitWideInspector(p, tabs[0], names[0]);
        // Tab order must match tabKeys, because index i picks both the key and the localized name;
        // extra tabs beyond three are ignored.
        for (var i = (WideInspector ? 1 : 0); i < tabs.Count && i < tabKeys.Length; i++)
        {
            var tab = tabs[i];
            // A tab whose content is not a Control, such as one already emptied, gets no slot.
            if (tab.Content is not Control body) continue;
            var key = tabKeys[i];
            // Default float sizes: log 600×400, library 340×620, inspector 380×640.
            Add(key, names[i], body,
                key == "log" ? 600 : key == "lib" ? 340 : 380,
                key == "log" ? 400 : key == "lib" ? 620 : 640,
                () => tab.Content = null, () => tab.Content = body, null);
        }
        // In wide mode this button toggles the band's inspector slot, otherwise the first tab's.
        p.TabButton.Click += (_, _) => ToggleFloat("inspector");

        void Add(string key, string name, Control body, double w, double h, Action take, Action give, Button button)
        {
            var slot = new FloatSlot
            {
                Key = key,
                Name = name,
                Body = body,
                W = w,
                H = h,
                Button = button,
                Collapse = () =>
                {
                    if (floats.TryGetValue(key, out var s) && s.Window != null && body.Parent is Panel parent)
                        parent.Children.Remove(body);
                    // take detaches the body from its docked place so the floating window can
                    // become its only parent.
                    take();
                },
                Restore = () =>
                {
                    // Detached: the window owns the body now.
                    if (floats.TryGetValue(key, out var s) && s.Window != null) return;
                    give();
                },
            };
            // A repeated key replaces the earlier slot.
            floats[key] = slot;
            if (button != null)
                button.Click += (_, _) => ToggleFloat(key);
        }
    }

    /// Where the docked simulation and timeline sit: the top row in wide-inspector mode, the
    /// upper area otherwise.
    private Avalonia.Controls.Controls Root() => WideInspector ? topRow.Children : fp!.Upper.Children;

    /// Puts the simulation back after its floating window closed: the relayout re-docks it.
    private void AttachSim()
    {
        simOut = false;
        RelayoutWork();
    }

    /// Same for the timeline.
    private void AttachTimeline()
    {
        timelineOut = false;
        RelayoutWork();
    }

    /// Default inspector band height: half the work area, between 240 and 360 px.
    private static double BandHeight(double work) => Math.Clamp(Math.Round(work * 0.5), 240, 360);

    /// Wide-inspector layout: the scene tab's inspector and the scene properties move into
    /// a band under the simulation and the timeline, each with its own float and help buttons.
    private void InitWideInspector(FloatParts p, TabItem sceneTab, string name)
    {
        if (sceneTab.Content is not Control body) return;
        // The scene tab is about to be hidden, so selection moves to the next tab.
        if (ReferenceEquals(p.Side.SelectedItem, sceneTab)) p.Side.SelectedIndex = 1;
        sceneTab.Content = null;
        sceneTab.IsVisible = false;
        scenePanel.SplitProps = true;
        scenePanel.Wide = true;
        // The scene panel's lyre tools move into the simulation bar, and its PropsView is hosted
        // in propsHost below.
        p.SimBar.AddLyreTools(scenePanel.LyreTools);
        var inspBtn = BandTools(inspectorHost, body, "selection-et-reglages-lumiere", true);
        var propsBtn = BandTools(propsHost, scenePanel.PropsView, "reglages-de-la-scene", false);
        DockPanel.SetDock(propsHost, Dock.Top);
        propsHost.Margin = new Thickness(0, 0, 0, 4);
        // These two slots flip the flags that RelayoutWide reads to leave a floated band part out;
        // a floated part also leaves the band first, so its window can become its parent.
        floats["scene"] = new FloatSlot
        {
            Key = "scene",
            Name = Loc.T("Propriétés de la scène"),
            Body = propsHost,
            W = 1000,
            H = 200,
            Button = propsBtn,
            Collapse = () => { propsOut = true; bandStack.Children.Remove(propsHost); RelayoutWork(); },
            Restore = () => { propsOut = false; RelayoutWork(); },
        };
        propsBtn.Click += (_, _) => ToggleFloat("scene");
        var insp = new FloatSlot
        {
            Key = "inspector",
            Name = name,
            Body = inspectorHost,
            W = 1100,
            H = 360,
            Button = inspBtn,
            Collapse = () => { inspectorOut = true; bandStack.Children.Remove(inspectorHost); RelayoutWork(); },
            Restore = () => { inspectorOut = false; RelayoutWork(); },
        };
        floats["inspector"] = insp;
        inspBtn.Click += (_, _) => ToggleFloat("inspector");
        timelineDragged = true;
        // Marks a manual resize of the band; ResetLayout clears the mark.
        p.Splitter.DragCompleted += (_, _) =>
        {
            inspectorDragged = true;
        };
        // Any change in Work's size reruns the layout so the band and top row follow the window.
        p.Work.PropertyChanged += (_, ev) =>
        {
            if (ev.Property == BoundsProperty) RelayoutWork();
        };
        RelayoutWork();

        // Builds a band host: a float button and a "?" help button docked at the right, stacked
        // vertically for the inspector and side by side for the properties, with the content
        // filling the rest.
        Button BandTools(DockPanel host, Control content, string topic, bool vertical)
        {
            var floatBtn = FloatButton();
            var help = new Button
            {
                Content = "?",
                Padding = new Thickness(8, 2),
                Focusable = false,
                Margin = vertical ? new Thickness(0, 4, 0, 0) : new Thickness(4, 0, 0, 0),
            };
            ToolTip.SetTip(help, Loc.T("Aide sur ce panneau (F1)"));
            help.Click += (_, _) => MacHelp.Open(topic);
            var tools = new StackPanel
            {
                Margin = new Thickness(0, 6, 6, 0),
                Orientation = vertical ? Orientation.Vertical : Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Top,
            };
            tools.Children.Add(floatBtn);
            tools.Children.Add(help);
            DockPanel.SetDock(tools, Dock.Right);
            host.Children.Add(tools);
            host.Children.Add(content);
            host.Background = new SolidColorBrush(Color.FromRgb(36, 36, 44));
            // The host itself carries the same help topic as its "?" button.
            MacHelp.SetTopic(host, topic);
            return floatBtn;
        }
    }

    /// Reads the tallied heights into the Work grid's three rows before it relays out.
    private void RelayoutWork()
    {
        if (fp == null) return;
        if (WideInspector)
        {
            RelayoutWide(fp);
            return;
        }
        var d = fp.Work.RowDefinitions;
        // Remember the timeline height only before the band sizing below overwrites the timeline row.
        if (d[2].Height.IsAbsolute && d[2].Height.Value > 0) timelineHeight = d[2].Height.Value;
        // Docked panels are pulled out of wherever they sit and re-added below; a floated panel
        // belongs to its window and is left alone.
        if (!simOut) (fp.SimHost.Parent as Panel)?.Children.Remove(fp.SimHost);
        if (!timelineOut) (timeline.Parent as Panel)?.Children.Remove(timeline);
        var band = !simOut && !timelineOut;
        // When the simulation floats, a docked timeline takes its place in the upper area instead
        // of the bottom row.
        if (!simOut) fp.Upper.Children.Add(fp.SimHost);
        else if (!timelineOut) fp.Upper.Children.Add(timeline);
        if (band)
        {
            // With both docked, the timeline sits in row 2 under the splitter row.
            Grid.SetRow(timeline, 2);
            fp.Work.Children.Add(timeline);
        }
        d[0].Height = new GridLength(1, GridUnitType.Star);
        d[1].Height = new GridLength(band ? 6 : 0);
        // Example: both docked with timelineHeight 320 gives rows star, 6, 320; otherwise the
        // lower rows collapse to 0 and the upper area takes everything.
        d[2].Height = new GridLength(band ? timelineHeight : 0);
        fp.Splitter.IsVisible = band;
        // NaN lets the side column size itself once both main panels are floating.
        fp.SideBox.Width = simOut && timelineOut ? double.NaN : 324;
    }

    /// The wide-inspector branch of RelayoutWork.
    private void RelayoutWide(FloatParts p)
    {
        var d = p.Work.RowDefinitions;
        if (!inspectorOut)
        {
            // Only a docked inspector's row height is saved, since the Auto row used for a floated
            // inspector has no value.
            if (d[2].Height.IsAbsolute && d[2].Height.Value > 0) inspectorHeight = d[2].Height.Value;
        }
        if (!simOut) (p.SimHost.Parent as Panel)?.Children.Remove(p.SimHost);
        if (!timelineOut) (timeline.Parent as Panel)?.Children.Remove(timeline);
        if (!inspectorOut) (inspectorHost.Parent as Panel)?.Children.Remove(inspectorHost);
        if (!propsOut) (propsHost.Parent as Panel)?.Children.Remove(propsHost);
        (bandStack.Parent as Panel)?.Children.Remove(bandStack);
        (starter.SceneHint.Parent as Panel)?.Children.Remove(starter.SceneHint);
        (topRow.Parent as Panel)?.Children.Remove(topRow);
        topRow.Children.Clear();
        var band = !simOut && !timelineOut;
        // Two columns with a 6 px splitter when both panels are docked; otherwise the single
        // docked panel gets column 0 and the other columns are zero-width.
        topRow.ColumnDefinitions = new ColumnDefinitions(band ? "*,6,*" : "*,0,0");
        if (!simOut)
        {
            Grid.SetColumn(p.SimHost, 0);
            topRow.Children.Add(p.SimHost);
        }
        if (band)
        {
            Grid.SetColumn(topSplit, 1);
            topRow.Children.Add(topSplit);
        }
        if (!timelineOut)
        {
            // A floated simulation lets the timeline move into column 0.
            var col = simOut ? 0 : 2;
            Grid.SetColumn(timeline, col);
            Grid.SetRow(timeline, 0);
            topRow.Children.Add(timeline);
            // The scene hint shares the timeline's cell and, being added later, is drawn over it.
            Grid.SetColumn(starter.SceneHint, col);
            Grid.SetRow(starter.SceneHint, 0);
            topRow.Children.Add(starter.SceneHint);
        }
        p.Upper.Children.Add(topRow);
        if (!propsOut) bandStack.Children.Add(propsHost);
        if (!inspectorOut) bandStack.Children.Add(inspectorHost);
        var gone = propsOut && inspectorOut;
        var float2 = simOut && timelineOut;
        if (!gone)
        {
            Grid.SetRow(bandStack, 2);
            p.Work.Children.Add(bandStack);
        }
        // With both main panels floating and the side box hidden, the band fills the whole Work
        // grid.
        var starterOnly = float2 && !p.SideBox.IsVisible;
        d[0].Height = starterOnly ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        d[1].Height = new GridLength(!gone && !starterOnly ? 6 : 0);
        // Row 2 is 0 with no band, star when it fills alone, Auto when only the properties remain,
        // and the saved inspectorHeight otherwise.
        d[2].Height = gone ? new GridLength(0)
            : starterOnly ? new GridLength(1, GridUnitType.Star)
            : inspectorOut ? GridLength.Auto : new GridLength(inspectorHeight);
        p.Splitter.IsVisible = !gone && !starterOnly && !inspectorOut;
        p.SideBox.Width = float2 ? double.NaN : SideWidth;
    }

    /// Toggles a panel between the main window and its own floating window. In a screen
    /// mode only custom workspaces take the click; built-in modes ignore it.
    private void ToggleFloat(string key)
    {
        // Unknown keys, and platforms where floats are not supported, do nothing.
        if (!FloatsSupported || !floats.TryGetValue(key, out var slot)) return;
        if (ModeActive)
        {
            if (IsCustom(workspace)) CustomFloat(key);
            return;
        }
        // Closing the window runs its Closed handler, which docks the panel again.
        if (slot.Window != null) slot.Window.Close();
        else FloatPanel(key, null);
    }

    /// Opens one panel in its own window: the body is lifted out of the main window, the
    /// floating window remembers its geometry, and closing the window puts the panel back.
    private void FloatPanel(string key, PanelFloat state)
    {
        // A panel that is already floating is only brought to the front.
        if (!FloatsSupported || !floats.TryGetValue(key, out var slot)) return;
        if (slot.Window != null)
        {
            slot.Window.Activate();
            return;
        }
        // The body must leave the main window before it becomes the new window's content.
        slot.Collapse();
        var window = new Window
        {
            Title = "DorviVex — " + slot.Name,
            Width = state is { W: > 100 } ? state.W : slot.W,
            Height = state is { H: > 80 } ? state.H : slot.H,
            Background = new SolidColorBrush(Color.FromRgb(30, 30, 36)),
        };
        // A window declaring more than the workable area won't open on a small Linux display.
        if (Screens.ScreenFromWindow(this) is { } curScreen)
        {
            // WorkingArea is in device pixels and window sizes are in scaled units, so the area is
            // divided by the scaling first.
            var f = curScreen.Scaling > 0 ? curScreen.Scaling : 1d;
            // Example: a 1080 px tall area at scaling 2 caps the height at 540 − 40 = 500.
            window.Height = Math.Min(window.Height, curScreen.WorkingArea.Height / f - 40);
            window.Width = Math.Min(window.Width, curScreen.WorkingArea.Width / f);
        }
        // The saved position is used only if a point 40 px inside its corner lies on a connected
        // screen; otherwise the window is centred.
        if (state != null && Screens.All.Any(sc => sc.Bounds.Contains(new PixelPoint(state.X + 40, state.Y + 40))))
        {
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Position = new PixelPoint(state.X, state.Y);
        }
        else window.WindowStartupLocation = OperatingSystem.IsMacOS() ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
        if (OperatingSystem.IsMacOS()) try
        {
            // The floating window shares the main window's menu bar.
            if (NativeMenu.GetMenu(this) is { } mainMenu)
                NativeMenu.SetMenu(window, mainMenu);
        }
        catch (Exception e) { AppLog.Debug("ui", e.Message); }
        // Set by Closing and read by Closed to tell a user close, a shutdown and an exit close
        // apart.
        var userClose = true;
        var shutdownClose = false;
        // Geometry is recorded here, while the window still has its final position and size.
        window.Closing += (_, e) =>
        {
            userClose = e.CloseReason == WindowCloseReason.WindowClosing && !floatsClosingForExit;
            // An application shutdown keeps the saved geometry so the panel reopens where it was.
            shutdownClose = e.CloseReason == WindowCloseReason.ApplicationShutdown && !floatsClosingForExit;
            RememberFloat(key, window);
        };
        // The editor's key handlers are shared so shortcuts keep working while a floating window
        // has focus.
        window.KeyDown += EditorKeyDown;
        window.KeyUp += EditorKeyUp;
        // Floater switches lose the main window's focus: drop held keys like on any
        // window change instead of waiting for a keypress here to swallow them.
        window.Deactivated += (_, _) => held.Clear();
        window.Closed += (_, _) =>
        {
            // Releasing the content frees the body so Restore can put it back in the main window.
            window.Content = null;
            slot.Window = null;
            // In a screen mode the body is not docked back; the mode's layout decides where panels
            // go.
            if (!ModeActive) slot.Restore();
            UpdateFloatUi(slot);
            // A panel closed by the user is forgotten and will not reopen next session.
            if (userClose) settings.Floats.RemoveAll(s => s.Panel == key);
            settings.Save();
            // Closed by a shutdown while the main window stays: reopen at the saved place.
            if (shutdownClose)
            {
                var saved = settings.Floats.FirstOrDefault(s => s.Panel == key);
                // Posted at background priority so the reopen happens after this close has
                // finished.
                Dispatcher.UIThread.Post(() =>
                {
                    if (IsVisible && !floatsClosingForExit) FloatPanel(key, saved);
                }, DispatcherPriority.Background);
            }
            else if (!floatsClosingForExit) Activate();
        };
        window.Content = slot.Body;
        slot.Window = window;
        UpdateFloatUi(slot);
        // Off macOS the floating window is owned by the main window.
        if (OperatingSystem.IsMacOS()) window.Show();
        else window.Show(this);
        // Recorded straight away so the panel counts as floating even if it is never moved.
        RememberFloat(key, window);
        settings.Save();
    }

    /// <summary>
    /// Finds or creates the panel's saved entry; the geometry is only copied while the window is in
    /// the Normal state, so a maximized or minimized size never overwrites the remembered one.
    /// </summary>
    private void RememberFloat(string key, Window w)
    {
        var state = settings.Floats.FirstOrDefault(s => s.Panel == key);
        if (state == null) settings.Floats.Add(state = new PanelFloat { Panel = key });
        if (w.WindowState == WindowState.Normal)
        {
            state.X = w.Position.X;
            state.Y = w.Position.Y;
            state.W = w.Width;
            state.H = w.Height;
        }
    }

    /// A floating window's label and checkmark say where the panel lives.
    private void UpdateFloatUi(FloatSlot f)
    {
        // The float button's tooltip and the menu checkmark both follow whether the slot currently
        // has a window.
        var floating = f.Window != null;
        if (f.Button != null)
            ToolTip.SetTip(f.Button, floating
                ? Loc.T("Remettre ce panneau dans la fenêtre principale")
                : Loc.T("Détacher ce panneau dans sa propre fenêtre"));
        if (f.MenuItem != null) f.MenuItem.IsChecked = floating;
    }

    /// Puts last session's floating windows back where they were left.
    private void RestoreFloats()
    {
        if (!FloatsSupported) return;
        // A snapshot, because opening floats changes settings.Floats while the loop runs.
        var saved = settings.Floats.ToList();
        if (saved.Count == 0) return;
        // After the first layout — the windows must not park at a default size before
        // the window knows its own.
        Dispatcher.UIThread.Post(() =>
        {
            // A screen mode chosen meanwhile keeps its own layout, so nothing is reopened.
            if (ModeActive) return;
            foreach (var state in saved)
            {
                // Saved panels with no slot in this layout, and ones already open, are skipped.
                if (!floats.ContainsKey(state.Panel) || IsFloating(state.Panel)) continue;
                // A failure is logged and the remaining panels still open.
                try { FloatPanel(state.Panel, state); }
                catch (Exception e) { AppLog.Warn("ui", e.Message); }
            }
        }, DispatcherPriority.Background);
    }

    private void CloseFloatsForExit()
    {
        // Set before closing, so every Closing handler keeps the saved entries and no Closed
        // handler reopens a panel or activates the main window.
        floatsClosingForExit = true;
        foreach (var f in floats.Values.ToList()) f.Window?.Close();
    }

    /// Restores the default layout: both docked column widths and the work-area row split,
    /// every floating window closed back into the main window and forgotten — and, in a
    /// screen mode, the full mode selected first.
    private void ResetLayout()
    {
        // The full mode is selected first so the panels are docked normally again.
        if (ModeActive) SelectScreenMode("all", true);
        foreach (var f in floats.Values.ToList()) f.Window?.Close();
        // Cleared even after the windows' own closing, so no float comes back next session.
        settings.Floats.Clear();
        settings.Save();
        if (fp == null) return;
        fp.Left.Width = 280;
        if (WideInspector)
        {
            inspectorDragged = false;
            // Clears the manual-resize mark and takes the default band height from the current
            // work area.
            inspectorHeight = BandHeight(fp.Work.Bounds.Height);
            fp.Work.RowDefinitions[2].Height = new GridLength(inspectorHeight);
            RelayoutWork();
            // Index 1, because the first tab is hidden in wide-inspector mode.
            fp.Side.SelectedIndex = 1;
            status.Text = Loc.T("Restaurer la disposition par défaut");
            return;
        }
        fp.SideBox.Width = 324;
        timelineDragged = false;
        timelineHeight = 320;
        // Example: a 500 px work area gives 200 px; RelayoutWork then reads that row back into
        // timelineHeight, so the row value replaces the 320.
        fp.Work.RowDefinitions[2].Height =
            new GridLength(Math.Clamp(Math.Round(fp.Work.Bounds.Height * 0.4), 150, 320));
        RelayoutWork();
        fp.Side.SelectedIndex = 0;
        status.Text = Loc.T("Restaurer la disposition par défaut");
    }

    /// The menu for panels and screen modes: one entry per mode, the layout-edit toggle,
    /// one checkable entry per floating panel, then the layout reset.
    private NativeMenu PanelsMenu()
    {
        var menu = new NativeMenu();
        foreach (var (id, name, hotkey) in new[]
        {
            ("essential", "⭐ Essentiel", (Key?)null),
            ("light", "💡 Lumière", Key.L),
            ("write", "🎬 Écriture", Key.E),
            ("custom1", "🧩 Perso 1", Key.D1),
            ("custom2", "🧩 Perso 2", Key.D2),
            ("all", "⊞ Tout", Key.D0),
        })
        {
            var modeId = id;
            menu.Items.Add(Item(Loc.T(name),
                () =>
                {
                    // Essential and full are always selected; the other modes toggle, so a second
                    // pick leaves them.
                    if (modeId is "essential" or "all") SelectScreenMode(modeId, true);
                    else ToggleScreenMode(modeId);
                },
                hotkey is { } keyV ? new KeyGesture(keyV, Cmd) : null));
        }
        // Layout editing only toggles while a custom workspace is active.
        menu.Items.Add(Item(Loc.T("✎ Disposer"),
            () => { if (IsCustom(workspace)) SetCustomEditing(!customEditing); }, null));
        menu.Items.Add(new NativeMenuItemSeparator());
        foreach (var slot in floats.Values)
        {
            var fs = slot;
            var item = new NativeMenuItem(fs.Name)
            {
                ToggleType = NativeMenuItemToggleType.CheckBox,
                IsChecked = fs.Window != null,
            };
            item.Click += (_, _) => ToggleFloat(fs.Key);
            // Lets a panel be toggled by its display name outside the menu.
            menuIndex[fs.Name] = () => ToggleFloat(fs.Key);
            // Stored on the slot so UpdateFloatUi can keep this checkmark in sync.
            fs.MenuItem = item;
            menu.Items.Add(item);
        }
        menu.Items.Add(new NativeMenuItemSeparator());
        menu.Items.Add(Item(Loc.T("Restaurer la disposition par défaut"), ResetLayout, null));
        return menu;
    }

    /// <summary>
    /// Pairs with EditorKeyDown, which floating windows also use, and with the held.Clear() run
    /// when a floating window is deactivated.
    /// </summary>
    private void EditorKeyUp(object sender, KeyEventArgs e)
    {
        held.Remove(e.Key); // a missed KeyUp may not bleed into the next click
        // With a show open EditorKeyDown took Space's press; its release would click a focused button.
        if (session != null && e.Source is not TextBox && e.Key == Key.Space) e.Handled = true;
    }
}
