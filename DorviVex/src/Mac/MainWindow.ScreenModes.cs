/*
 * Switches the main window between its normal layout and several screen modes. InitScreenModes
 * adds a strip of mode buttons to the top bar and hooks up keyboard shortcuts. Each button press
 * or shortcut goes through ToggleScreenMode to SelectScreenMode. SelectScreenMode leaves the
 * current workspace, sets the simple flag and then enters the new workspace. Entering a workspace
 * unplugs every panel body with Detach, parks the original centre area and rebuilds the panels in
 * a mode grid; leaving puts the parked area, tabs and pop-outs back. The fields workspace,
 * screenMode, modeSwitching and lastModeKey hold the shared state, and the saved choice lives in
 * settings.ScreenMode.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using DorviVex.Core;

namespace DorviVex.Mac;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// True only for the two user layouts; null and every other key give false.
    /// </summary>
    private static bool IsCustom(string? ws) => ws is "custom1" or "custom2";

    private void InitScreenModes(DockPanel top, DockPanel bar, DockPanel centre)
    {
        // If this returns early, editToggle stays null, so SyncModeButtons only updates the mode
        // buttons, and SelectScreenMode exits at once because fp is null.
        if (!FloatsSupported || fp == null)
        {
            return;               // modes need the floating-panel parts
        }

        modeTop = top;
        modeBar = bar;
        modeCentre = centre;
        // The side tabs are read by position: index 1 holds the library and index 2 the log. Their
        // contents are kept here so LeaveWorkspace can put them back into the same tabs.
        sideTabs = fp.Side.Items.OfType<TabItem>().ToList();
        libBody = sideTabs.Count > 1 ? sideTabs[1].Content as Control : null;
        logBody = sideTabs.Count > 2 ? sideTabs[2].Content as Control : null;

        var strip = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0) };
        // Returns the control so a caller can adjust it afterwards, as the "all" button does with
        // its margin.
        Control Mode(string key, string label, string tip)
        {
            var b = Remember(ModeButton(key, label, tip));
            strip.Children.Add(b);
            return b;
        }

        Mode("essential", "⭐ Essentiel",
            "Pour débuter : l'écran se réduit à l'essentiel (scènes, salle, timeline, réglages) et les menus et outils avancés sont masqués. Rien n'est supprimé : le show est le même dans tous les modes.");
        Mode("light", "💡 Lumière",
            "Régler la lumière : seules la simulation et les réglages des projecteurs sélectionnés restent à l'écran, la simulation en grand. Raccourci : Ctrl+L.");
        Mode("write", "🎬 Écriture",
            "Écrire le déroulé : les scènes, la timeline en grand, une petite simulation, les bibliothèques à glisser sur la timeline et les propriétés de la scène. Raccourci : Ctrl+E.");
        Mode("custom1", "🧩 Perso 1",
            "Votre propre disposition : vous choisissez les panneaux affichés, leur place (jusque sur un autre écran) et leur taille, et DorviVex la retient. Recliquer (ou ✎ Disposer) pour disposer les panneaux. Raccourci : Ctrl+1.");
        Mode("custom2",
            "🧩 Perso 2",
            "Une deuxième disposition à vous : vous choisissez les panneaux affichés, leur place (jusque sur un autre écran) et leur taille, et DorviVex la retient. Recliquer (ou ✎ Disposer) pour disposer les panneaux. Raccourci : Ctrl+2.");
        // Hidden until a custom workspace is active. It cannot take keyboard focus, so a click
        // does not pull focus away from the rest of the window.
        editToggle = new ToggleButton { Content = Loc.T("✎ Disposer"), FontSize = 12, Padding = new Thickness(6, 3), Margin = new Thickness(6, 0, 0, 0), IsVisible = false, Focusable = false };
        ToolTip.SetTip(editToggle, Loc.T("Disposer les panneaux de ce mode : tous les emplacements sont montrés ; glissez le titre d'un panneau sur un autre pour les échanger, cochez « Affiché » pour garder un panneau, ⧉ pour le mettre dans sa propre fenêtre (sur un autre écran), tirez les séparateurs pour les tailles. Recliquer pour terminer : tout est retenu."));
        editToggle.Click += (_, _) => SetCustomEditing(editToggle.IsChecked == true);
        strip.Children.Add(editToggle);
        resetButton = new Button { Content = "⟲", FontSize = 12, Padding = new Thickness(6, 3), Margin = new Thickness(2, 0, 0, 0), IsVisible = false, Focusable = false };
        ToolTip.SetTip(resetButton, Loc.T("Réinitialiser ce mode : il reprend la disposition habituelle (⊞ Tout)."));
        // Only a custom workspace is logged before the reset; every mode is reset.
        resetButton.Click += (_, _) => { if (IsCustom(workspace)) AppLog.Warn("ui", "screen mode: consequence=custom type=" + workspace + ": reset to the default"); ResetWorkspace(); };
        strip.Children.Add(resetButton);
        // Added after the edit and reset buttons, so "all" ends up last in the strip.
        Mode("all", "⊞ Tout", "Tous les panneaux et toutes les fonctions, dans votre disposition habituelle. Raccourci : Ctrl+0.")
            .Margin = new Thickness(2, 0, 6, 0);
        DockPanel.SetDock(strip, Dock.Right);
        // Inserts at index 1, just after the first child, or at 0 when the bar is empty.
        top.Children.Insert(Math.Min(1, top.Children.Count), strip);    // right of the title, left of the rest

        // Everything else that is not docked right goes into one wrapping container, so a small
        // window can reach every control; plain text labels are dropped.
        var others = new WrapPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // Loops over a copy because children are removed from top.Children inside the loop.
        foreach (var c in top.Children.ToList())
        {
            if (c != strip && DockPanel.GetDock(c) != Dock.Right)
            {
                top.Children.Remove(c);
                if (c is not TextBlock)
                {
                    others.Children.Add(c);
                }
            }
        }

        // Added last, so as the DockPanel's final child it takes the space left after the
        // right-docked strip.
        top.Children.Add(others);

        void OnUiModeChanged()
        {
            // Switching the simple setting from anywhere else also updates the checked button
            // here.
            SyncModeButtons();           // the essential mode and its exit button follow the setting
            AppLog.Info("ui", "advanced views " + (MacUiMode.Simple ? "hidden" : "shown"));
        }
        MacUiMode.Changed += OnUiModeChanged;

        KeyDown += ModeKeyDown;
        // A null screenMode is logged as "all", which stands for the normal layout.
        Opened += (_, _) => { AppLog.Info("ui", "screen mode mode=" + (screenMode ?? "all")); PersistMaximized(); };
        Closed += (_, _) => { MacUiMode.Changed -= OnUiModeChanged; AppLog.Info("ui", "screen mode mode=" + (screenMode ?? "all")); SaveFloatsGeometry(); };
        // Gives the buttons their first checked state before any mode has been chosen.
        SyncModeButtons();
    }

    /// <summary>One mode switch of the strip: its label, its tooltip (shortcuts shown the platform's
    /// way) and a click that goes through ToggleScreenMode like the keyboard shortcut.</summary>
    private ToggleButton ModeButton(string key, string label, string tip)
    {
        var b = new ToggleButton { Content = Loc.T(label), Tag = key, FontSize = 12, Padding = new Thickness(6, 3), Margin = new Thickness(2, 0, 0, 0), Focusable = false };
        ToolTip.SetTip(b, MacKeys(Loc.T(tip)));
        b.Click += (_, _) => ToggleScreenMode(key);
        return b;
    }

    /// <summary>Registers a mode switch under its key, so SyncModeButtons checks exactly the active one.</summary>
    private ToggleButton Remember(ToggleButton b)
    {
        modeButtons[(string)b.Tag!] = b;
        return b;
    }

    /// <summary>⟲: a Perso mode takes back its default slots and sizes; any other layout goes back
    /// to the default layout.</summary>
    private void ResetWorkspace()
    {
        if (IsCustom(workspace)) ResetCustomMode();
        else ResetLayout();
    }

    /// <summary>Once the window is open and laid out, the screen mode chosen last time comes back
    /// (the choice lives in settings.ScreenMode; none means the usual layout).</summary>
    private void PersistMaximized()
    {
        if (settings.ScreenMode is { } mode) SelectScreenMode(mode, remember: false);
    }

    /// <summary>On exit: the geometry of the panels still floating and of the Perso mode is
    /// written to the settings.</summary>
    private void SaveFloatsGeometry()
    {
        foreach (var f in floats.Values)
            if (f.Window is { } w) RememberFloat(f.Key, w);
        SaveModeOnExit();
        settings.Save();
    }

    /// <summary>Ctrl becomes ⌘ (the macOS command key) in shown shortcuts.</summary>
    private static string MacKeys(string s) => OperatingSystem.IsMacOS() ? s.Replace("Ctrl+", "⌘").Replace("Strg+", "⌘") : s;

    private void ModeKeyDown(object? sender, KeyEventArgs e)
    {
        // Ctrl+shortcut or ⌘+shortcut alone: key mapped to one mode.
        if (e.KeyModifiers != KeyModifiers.Meta && e.KeyModifiers != KeyModifiers.Control)
        {
            return;
        }

        string? mode = e.Key switch
        {
            Key.L => "light",
            Key.E => "write",
            Key.D0 or Key.NumPad0 => "all",
            Key.D1 or Key.NumPad1 => "custom1",
            Key.D2 or Key.NumPad2 => "custom2",
            _ => null,
        };

        if (mode == null)
        {
            return;
        }

        ToggleScreenMode(mode);
        // Marked handled only when a mode key matched, so other Ctrl shortcuts still reach their
        // handlers.
        e.Handled = true;
    }

    /// <summary>A mode's own switch: hitting it again comes home to "Tout" — keyboard and click alike.</summary>
    private void ToggleScreenMode(string mode)
    {
        var at = DateTime.UtcNow;
        // The same mode within 300 ms is dropped, but a different mode is accepted. For example,
        // Ctrl+L at 0 ms and again at 200 ms: the second press is ignored. At 350 ms it would
        // switch back to "all".
        if (lastModeKey.Mode == mode && (at - lastModeKey.At).TotalMilliseconds < 300)
        {
            return;                // keyboard repeat or the other window's twin of the same press
        }

        lastModeKey = (mode, at);
        // Pressing the active mode's own switch returns to "all". Pressing "all" while in "all"
        // simply reselects it.
        SelectScreenMode(screenMode == mode && mode != "all" ? "all" : mode, remember: true);
    }

    /// <summary>Switches between screen types and remembers their layouts. "Tout" is the
    /// original one, mode types come and go; the remembered choice is restored the next time.</summary>
    private void SelectScreenMode(string mode, bool remember)
    {
        // Calls made while a switch is still running are dropped, as are calls made before fp
        // exists.
        if (modeSwitching || fp == null)
        {
            return;
        }

        // Only the four workspace modes have their own layout. "essential" and "all" map to null,
        // which means the normal layout.
        var target = mode is "light" or "write" or "custom1" or "custom2" ? mode : null;
        // Worked out before switching, because once EnterWorkspace runs, workspace equals target
        // and the test would fail. It is true only for a remembered move to a custom layout for
        // which CustomOf gives null.
        bool claim = remember && IsCustom(target) && target != workspace && CustomOf(target!) == null;
        modeSwitching = true;
        try
        {
            // The old workspace is left first so its panels are back in the normal layout before a
            // new workspace detaches them again.
            if (target != workspace && workspace != null)
            {
                LeaveWorkspace();
            }

            // Only "essential" turns simple on; choosing any other mode turns it off.
            bool simple = mode == "essential";
            if (simple != MacUiMode.Simple)
            {
                // Goes through MacUiMode so the setting follows — and MacUiMode.Changed syncs the buttons.
                MacUiMode.Set(simple);
            }

            if (target != null && target != workspace)
            {
                EnterWorkspace(target);
            }

            // screenMode also records "essential" and "all". The saved settings get target, so
            // those two are stored as null.
            screenMode = mode;
            if (remember)                      // the essential mode is its own choice but not a screen type
            {
                settings.ScreenMode = target;
                settings.Save();
            }
        }
        catch (Exception e)
        {
            // If the switch fails partway, screenMode keeps its old value, and the finally block
            // still clears the guard.
            AppLog.Warn("ui", "screen mode: " + e.Message);   // nothing hard across the layout rebuild
        }
        finally
        {
            modeSwitching = false;
        }

        // Runs after the guard is cleared and only if the custom workspace was really entered, so
        // a failed switch does not open editing.
        if (claim && IsCustom(workspace))
        {
            SetCustomEditing(true);        // first visit to this one: show its slots ready for the panels
        }
        SyncModeButtons();
    }

    private void SyncModeButtons()
    {
        // Exactly one button is checked: the one whose key equals screenMode. None is checked
        // while screenMode is null.
        foreach (var (key, b) in modeButtons)
        {
            b.IsChecked = key == screenMode;
        }

        if (editToggle == null)
        {
            return;
        }

        editToggle.IsVisible = IsCustom(workspace);
        editToggle.IsChecked = customEditing;
        // The reset button shows only while a custom layout is being edited.
        resetButton!.IsVisible = IsCustom(workspace) && customEditing;
    }

    /// <summary>The panel's own object, wherever it's hosted right now.</summary>
    private Control BodyOf(string panel) => panel switch
    {
        "steps" => fp!.Left,
        "sim" => fp!.SimHost,
        "timeline" => timeline,
        "scene" => propsHost,
        "inspector" => inspectorHost,
        "lib" => libBody!,
        "log" => logBody!,
        _ => throw new ArgumentException(panel),
    };

    /// <summary>A panel's French name, for confirmation texts.</summary>
    private string PanelName(string panel) => panel switch
    {
        "scene" => Loc.T("Propriétés de la scène"),
        "inspector" => Loc.T("Réglages des projecteurs"),
        _ => floats.TryGetValue(panel, out var f) ? f.Name : panel,
    };

    /// <summary>Takes an object out of its current host so it can be added elsewhere.</summary>
    private static void Detach(Control c)
    {
        // The parent is checked as a Panel, then a ContentControl, then a Decorator; any other
        // parent, or no parent, leaves the control where it is.
        if (c.Parent is Panel p)
        {
            p.Children.Remove(c);
        }
        else if (c.Parent is ContentControl cc)
        {
            cc.Content = null;
        }
        else if (c.Parent is Decorator d)
        {
            d.Child = null;
        }
    }

    /// <summary>Changes the screen type: only that type's panels and menus, in its own area
    /// with its own layout. The original layout is parked and returns when the mode is left.</summary>
    private void EnterWorkspace(string ws)
    {
        var f = fp!;
        // Set before anything else so later calls see the new workspace.
        workspace = ws;
        // The floats close silently for the mode switch; the suppression ends when the mode is left.
        floatsClosingForExit = true;
        // Loops over a snapshot of the pop-out windows while they close.
        foreach (var s in floats.Values.ToList())
        {
            s.Window?.Close();
        }

        foreach (var s in floats.Values)
        {
            if (s.Button != null)
            {
                s.Button.IsVisible = false;    // no panel pop-out in a mode
            }
        }

        f.TabButton.IsVisible = false;

        // Only the light mode uses the narrow scene panel.
        scenePanel.NarrowWidth = 380;
        scenePanel.Wide = ws != "light";

        // Everything placed by the current screen type is unplugged; each type then does its
        // own layout from scratch.
        foreach (var panel in ModePanels)
        {
            // Detaching "steps" also takes fp.Left out of the root, which LeaveWorkspace adds
            // back.
            Detach(BodyOf(panel));
        }

        // NaN gives the left column automatic width inside the grid; LeaveWorkspace restores it to
        // 280.
        f.Left.Width = double.NaN;
        // The type's own area replaces the whole original one: the normal layout is parked
        // rather than emptied, so its tabs reappear exactly as they were.
        f.Root.Children.Remove(modeCentre!);

        modeCentre!.Children.Remove(modeBar!);
        // Cleared first so repeated entries do not add the bar and grid twice.
        modeHost.Children.Clear();
        DockPanel.SetDock(modeBar!, Dock.Top);
        modeHost.Children.Add(modeBar!);
        modeHost.Children.Add(modeGrid);
        f.Root.Children.Add(modeHost);

        if (IsCustom(ws))
        {
            // Custom layouts build their own grid, so the fixed light and write layouts below are
            // skipped.
            EnterCustomMode(ws);
            return;
        }

        if (ws == "light")
        {
            // Maps grid slots to panels; the second dictionary gives slot sizes in pixels.
            BuildModeGrid(
                new Dictionary<string, string> { ["left"] = "steps", ["topleft"] = "sim", ["right"] = "inspector" },
                new Dictionary<string, double> { ["left"] = 220 }, false);
        }
        else
        {
            // Write: everything important in one grid — the scene with its actions, the timeline
            // big, the simulation small, and the side libraries on the right, draggable.
            BuildModeGrid(
                new Dictionary<string, string>
                {
                    ["left"] = "steps",
                    ["topleft"] = "timeline", ["topright"] = "sim",
                    ["scene"] = "scene", ["right"] = "lib",
                },
                new Dictionary<string, double> { ["left"] = 220, ["right"] = 230, ["ratio"] = 3 }, false);
        }
    }

    /// <summary>Back to the original layout: the mode's area goes and the parked layout, tabs and pop-outs return.</summary>
    private void LeaveWorkspace()
    {
        var f = fp!;
        if (IsCustom(workspace))
        {
            // Runs before ClearModeGrid while the custom slots still exist.
            LeaveCustomMode();
        }

        ClearModeGrid();
        modeHost.Children.Clear();
        f.Root.Children.Remove(modeHost);
        DockPanel.SetDock(modeBar!, Dock.Top);
        // The bar goes back to the top of the centre area, where EnterWorkspace took it from.
        modeCentre!.Children.Insert(0, modeBar!);
        f.Left.Width = 280;
        if (f.Left.Children.Count > 0)
        {
            f.Left.Children[0].IsVisible = true;
        }

        // The left panel is added before the centre area, restoring the docking order of the
        // normal layout.
        f.Root.Children.Add(f.Left);
        f.Root.Children.Add(modeCentre);
        // The library and log contents go back only when the side holds at least three tabs.
        if (sideTabs!.Count > 2)
        {
            sideTabs[1].Content = libBody;
            sideTabs[2].Content = logBody;
            foreach (var t in sideTabs.Skip(1))
            {
                t.IsVisible = true;
            }

            f.SideBox.IsVisible = true;
        }

        // Resets the flags for all four panels in one statement.
        simOut = timelineOut = inspectorOut = propsOut = false;
        foreach (var s in floats.Values)
        {
            if (s.Button != null)
            {
                s.Button.IsVisible = true;
            }
        }

        f.TabButton.IsVisible = true;
        // Cleared before RelayoutWork, so the relayout runs for the normal layout.
        workspace = null;
        scenePanel.Wide = true;
        RelayoutWork();
        // The close suppression is lifted before RestoreFloats reopens the pop-out windows.
        floatsClosingForExit = false;
        RestoreFloats();
    }

    /// <summary>Empties the mode grid: its slots, children and row and column definitions.</summary>
    private void ClearModeGrid()
    {
        // Emptying each slot leaves the panel bodies without a parent, so they can be added
        // elsewhere. The grid's definitions and the saved definition references are then cleared
        // together.
        foreach (var s in modeSlots.Values)
        {
            s.Inner.Children.Clear();
            s.Box.Child = null;
        }

        modeSlots.Clear();
        modeGrid.Children.Clear();
        modeGrid.RowDefinitions.Clear();
        modeGrid.ColumnDefinitions.Clear();
        leftDef = rightDef = topLeftDef = topRightDef = null;
        inspDef = bottomDef = null;
    }
}
