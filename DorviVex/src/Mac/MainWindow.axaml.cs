/*
 * Builds and maintains the two user-defined workspace layouts: a stored slot-to-panel assignment
 * plus sizes, hidden panels and detached windows become a nested grid of slots and splitters.
 * BuildModeGrid turns a layout into the grid, and CaptureCustomSizes reads the live row and column
 * definitions back into the layout. Every edit (drag-swap, show or hide, detach, splitter drag,
 * reset) follows one order: capture the current sizes while the old grid still exists, change the
 * layout, rebuild, record the floats, then save the settings. The fields leftDef, rightDef,
 * inspDef, bottomDef, topLeftDef and topRightDef are shared between building and capturing. A
 * definition is nulled when it becomes a star remainder, so its size is not written back.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using DorviVex.Core;

namespace DorviVex.Mac;

/// <summary>The desktop shell: workspace modes switch the whole layout at once. In the "Perso 1" /
/// "Perso 2" modes the user decides which panel sits in which slot, sizes the separations and can
/// detach any panel into its own window.</summary>
public sealed partial class MainWindow : Window
{
    // Builds the Perso grid from the stored assignment, with optional edit headers. Outside edit mode,
    // hidden and floating panels are left out rather than leaving an empty square; a floating panel shows
    // a placeholder in edit mode. The topleft/topright slots share an extra row above the rest.
    private void BuildModeGrid(Dictionary<string, string> places, Dictionary<string, double> sizes,
                               bool headers, ICollection<string>? hidden = null, ICollection<string>? floating = null)
    {
        ClearModeGrid();
        hidden ??= Array.Empty<string>();
        floating ??= Array.Empty<string>();
        bool editing = headers && customEditing;
        var brush = new SolidColorBrush(Color.FromRgb(58, 58, 69));

        // A panel appears in the main grid unless it's hidden (normal view) or ⧉-floated.
        bool Shows(string slot) =>
            places.TryGetValue(slot, out var n) && (editing || (!hidden.Contains(n) && !floating.Contains(n)));

        // A stored size counts only above 50, so a collapsed or missing value falls back. For
        // example, a stored left of 40 gives 280.
        double Size(string key, double fallback) =>
            sizes.TryGetValue(key, out var s) && s > 50 ? s : fallback;

        ModeSlot Slot(string key)
        {
            // Indexing places directly relies on Slot being called only after Shows has confirmed
            // that the key exists.
            var s = new ModeSlot { Key = key, Panel = places[key] };
            var name = s.Panel;
            var ex = hidden.Contains(name);
            var fl = floating.Contains(name);
            if (headers) s.Inner.Children.Add(MakeHead(s, ex, fl));
            if (fl)
            {
                s.Inner.Children.Add(new TextBlock
                {
                    Text = Loc.T("{0} — dans sa fenêtre", PanelName(name)),
                    Foreground = MacDialogs.Muted, HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12),
                });
            }
            else
            {
                var body = BodyOf(name);
                // Panel bodies are reused from one rebuild to the next, so each is taken out of
                // the grid that held it before.
                Detach(body);                       // cannot be parented in two at once
                s.Inner.Children.Add(body);
                if (name == "lib") library.Refresh();
            }
            s.Box.Child = s.Inner;
            // In edit mode, hidden panels stay in the grid but are dimmed, so they can still be
            // dragged and re-checked.
            s.Box.Opacity = editing && ex ? 0.35 : 1;
            s.Box.BorderBrush = brush;
            s.Box.BorderThickness = new Thickness(headers ? 1 : 0);
            // Registering the slot here is what makes it a drop target for header drags in
            // MakeHead.
            modeSlots[key] = s;
            return s;
        }

        // Top row: only when at least one of topleft/topright is shown.
        var topleftShows = Shows("topleft");
        var toprightShows = Shows("topright");
        Control? top = null;
        if (topleftShows || toprightShows)
        {
            var tg = new Grid();
            // The ratio is the left-to-right star weight. A ratio of 1.5 gives the left cell 60%
            // of the row. Values of 0.05 or less fall back to an even split.
            var topFrac = sizes.TryGetValue("ratio", out var cf) && cf > 0.05 ? cf : 1.0;
            if (topleftShows) { tg.ColumnDefinitions.Add(topLeftDef = new ColumnDefinition(topFrac, GridUnitType.Star) { MinWidth = 120 }); }
            // The 6-px splitter column exists only when both top cells are present, which is why
            // ti advances past it before the right cell.
            if (topleftShows && toprightShows) tg.ColumnDefinitions.Add(new ColumnDefinition(6, GridUnitType.Pixel));
            if (toprightShows) { tg.ColumnDefinitions.Add(topRightDef = new ColumnDefinition(1, GridUnitType.Star) { MinWidth = 120 }); }

            var ti = 0;
            if (topleftShows)
            {
                var bd = Slot("topleft").Box;
                Grid.SetColumn(bd, ti++);
                tg.Children.Add(bd);
            }
            if (topleftShows && toprightShows)
            {
                tg.Children.Add(Splitter(ti, true));
                ti++;
            }
            if (toprightShows)
            {
                var bd = Slot("topright").Box;
                Grid.SetColumn(bd, ti);
                tg.Children.Add(bd);
            }
            top = tg;
        }

        var vg = new Grid();
        var rows = new List<(Control c, RowDefinition rd, bool sized)>();
        // The top row always takes the star share of the height, with its own cells carrying the
        // width ratio.
        if (top != null) rows.Add((top, new RowDefinition(1, GridUnitType.Star) { MinHeight = 80 }, false));
        if (Shows("scene"))
        {
            var s = Slot("scene");
            // A scene slot holding the scene panel sizes to its content. Any other panel there, or
            // a floating scene placeholder, gets the stored scenerow height.
            var rd = s.Panel == "scene" && !floating.Contains("scene")
                ? new RowDefinition(GridLength.Auto)
                : new RowDefinition(Size("scenerow", 250), GridUnitType.Pixel);
            rows.Add((s.Box, rd, true));
        }
        if (Shows("insp")) rows.Add((Slot("insp").Box, inspDef = new RowDefinition(Size("insp", 300), GridUnitType.Pixel) { MinHeight = 60 }, true));
        if (Shows("bottom")) rows.Add((Slot("bottom").Box, bottomDef = new RowDefinition(Size("bottom", 180), GridUnitType.Pixel) { MinHeight = 60 }, true));
        // Without a top row, the first row gets the remainder.
        if (top == null && rows.Count > 0)
        {
            var r0 = rows[0];
            // Once the first row is turned into a star row, its pixel height is no longer
            // meaningful, so its definition is dropped from size capture.
            if (r0.rd == inspDef) inspDef = null;
            if (r0.rd == bottomDef) bottomDef = null;
            rows[0] = (r0.c, new RowDefinition(1, GridUnitType.Star), false);
        }
        // Example: top, scene (Auto) and insp (300 px) give star, 4-px gap, Auto, 4-px gap, 300
        // px. The gaps are 4 px because each one borders the Auto row, so neither gets a splitter.
        for (var i = 0; i < rows.Count; i++)
        {
            if (i > 0)
            {
                // Next to a naturally sized (Auto) row, a 4-px separation without a grabber: the panel
                // boundary itself is obvious. Two fixed-height rows keep a 6-px splitter.
                bool natural = rows[i].rd.Height.IsAuto || rows[i - 1].rd.Height.IsAuto;
                vg.RowDefinitions.Add(new RowDefinition(natural ? 4 : 6, GridUnitType.Pixel));
                if (!natural)
                    vg.Children.Add(Splitter(vg.RowDefinitions.Count - 1, false));
            }
            vg.RowDefinitions.Add(rows[i].rd);
            // Rows are placed by the current definition count, so the gap rows inserted above keep
            // the indices consistent.
            Grid.SetRow(rows[i].c, vg.RowDefinitions.Count - 1);
            vg.Children.Add(rows[i].c);
        }

        var cols = new List<(Control c, ColumnDefinition cd)>();
        if (Shows("left")) cols.Add((Slot("left").Box, leftDef = new ColumnDefinition(Size("left", 280), GridUnitType.Pixel) { MinWidth = 120 }));
        // The central stack becomes a column only if it has at least one row, and it then always
        // takes the star remainder.
        if (rows.Count > 0) cols.Add((vg, new ColumnDefinition(1, GridUnitType.Star) { MinWidth = 200 }));
        if (Shows("right"))
        {
            var s = Slot("right");
            // An inspector in the right slot, with scenePanel.Wide false, sizes to its content.
            // The right width is then not captured, because rightDef is nulled below.
            var scenePanelWide = s.Panel == "inspector" && !scenePanel.Wide;
            cols.Add((s.Box, scenePanelWide
                ? new ColumnDefinition(GridLength.Auto)
                : rightDef = new ColumnDefinition(Size("right", SideWidth), GridUnitType.Pixel) { MinWidth = 120 }));
            if (scenePanelWide) rightDef = null;
        }
        // Without a middle column, the last column takes the remainder.
        if (rows.Count == 0 && cols.Count > 0)
        {
            // With no central column, the rightmost column stretches. For example, if only left is
            // shown, it becomes 1* and its width is no longer saved.
            var c0 = cols[cols.Count - 1];
            if (c0.cd == leftDef) leftDef = null;
            if (c0.cd == rightDef) rightDef = null;
            cols[cols.Count - 1] = (c0.c, new ColumnDefinition(1, GridUnitType.Star));
        }
        for (var i = 0; i < cols.Count; i++)
        {
            if (i > 0)
            {
                bool naturalCol = cols[i].cd.Width.IsAuto || cols[i - 1].cd.Width.IsAuto;
                // Column gaps are always 6 px, unlike row gaps. Only the splitter is omitted next
                // to an Auto column.
                modeGrid.ColumnDefinitions.Add(new ColumnDefinition(6, GridUnitType.Pixel));
                if (!naturalCol)
                    modeGrid.Children.Add(Splitter(modeGrid.ColumnDefinitions.Count - 1, true));
            }
            modeGrid.ColumnDefinitions.Add(cols[i].cd);
            Grid.SetColumn(cols[i].c, modeGrid.ColumnDefinitions.Count - 1);
            modeGrid.Children.Add(cols[i].c);
        }
        // With edit headers shown, the first element of the left area is hidden.
        if (fp.Left.Children.Count > 0) fp.Left.Children[0].IsVisible = !headers;
    }

    private GridSplitter Splitter(int index, bool column)
    {
        var sp = new GridSplitter
        {
            Background = new SolidColorBrush(Color.FromRgb(58, 58, 69)),
            ResizeDirection = column ? GridResizeDirection.Columns : GridResizeDirection.Rows,
        };
        if (column) Grid.SetColumn(sp, index); else Grid.SetRow(sp, index);
        // Sizes are read only after the drag ends, when the definitions hold their final actual
        // sizes. The workspace is checked again because the handler outlives mode changes.
        sp.DragCompleted += (_, _) =>
        {
            if (IsCustom(workspace) && CustomOf(workspace) is { } l)
            {
                CaptureCustomSizes(l);      // save sizes once the drag ends
                settings.Save();
            }
        };
        return sp;
    }

    /// <summary>
    /// Any workspace other than custom2 maps to the first Perso layout, here and in CustomOf and
    /// SetCustom.
    /// </summary>
    private string CustomName(string ws) => ws == "custom2" ? Loc.T("Perso 2") : Loc.T("Perso 1");
    private MacCustomLayout? CustomOf(string ws) => ws == "custom2" ? settings.Custom2 : settings.Custom1;
    private void SetCustom(string ws, MacCustomLayout l) { if (ws == "custom2") settings.Custom2 = l; else settings.Custom1 = l; }

    // A valid Perso layout: every slot is assigned, each panel once (any order), nothing unknown.
    private static bool IsValidCustom(MacCustomLayout? l)
    {
        if (l == null) return false;
        // Every known slot must be a key, and there must be no extra keys.
        if (l.Slots.Count != ModeSlots.Length || ModeSlots.Any(s => !l.Slots.ContainsKey(s))) return false;
        // The assigned values must be exactly the known panels with no repeats. Together with the
        // slot check, this rejects duplicates or stale panel names from older settings.
        if (l.Slots.Values.Distinct().Count() != ModePanels.Length || l.Slots.Values.Any(v => !ModePanels.Contains(v))) return false;
        // This check also mutates the layout: it prunes unknown hidden entries, and floats that
        // are unknown or hidden, before the final test.
        l.Hidden.RemoveAll(h => !ModePanels.Contains(h));                        // ignore hidden stale panels
        l.Floats.RemoveAll(f => !ModePanels.Contains(f.Panel) || l.Hidden.Contains(f.Panel)); // detached impossible if hidden
        // The layout is valid only if at least one panel remains visible.
        return l.Hidden.Distinct().Count() < ModePanels.Length;
    }

    private MacCustomLayout SeedCustomLayout() => new()
    {
        Slots = new Dictionary<string, string>(ModeDefault),
        Sizes = new Dictionary<string, double>
        {
            ["left"] = 280, ["right"] = SideWidth, ["bottom"] = 180,
            ["ratio"] = 1.0, ["insp"] = Math.Max(SideWidth, inspectorHeight - 90),
        },
    };

    private MacCustomLayout EnsureCustomLayout(string ws)
    {
        var l = CustomOf(ws);
        // A missing or invalid stored layout is replaced by the default one and written back into
        // the settings.
        if (!IsValidCustom(l)) { l = SeedCustomLayout(); SetCustom(ws, l); }
        return l;
    }

    // Entering Perso: (re)build the grid and reopen the layout's detached panels.
    private void EnterCustomMode(string ws)
    {
        var l = EnsureCustomLayout(ws);
        ApplyCustomLayout(l);
        // Iterates a snapshot of Floats, so changes to that list while windows open do not disturb
        // the loop.
        foreach (var f in l.Floats.ToList()) OpenCustomFloat(f.Panel, f);
    }

    // Exiting Perso: memorize edits (sizes + floats) and close detached windows.
    private void LeaveCustomMode()
    {
        if (!IsCustom(workspace) || CustomOf(workspace) is not { } l) return;
        // Sizes and float geometry are recorded before CloseCustomFloats, while the grid
        // definitions and windows still exist.
        CaptureCustomSizes(l);
        CaptureCustomFloats(l);
        CloseCustomFloats();
        customEditing = false;
        settings.Save();
    }

    private void ApplyCustomLayout(MacCustomLayout l)
        => BuildModeGrid(l.Slots, l.Sizes, headers: true, l.Hidden, customFloats.Keys.ToList());

    // A layout change (swap, resize, show/hide) = update the float windows + rebuild + save.
    private void CustomChanged(MacCustomLayout l)
    {
        // Sizes must be read before ApplyCustomLayout replaces the definitions. Floats are
        // recorded after the rebuild.
        CaptureCustomSizes(l);
        ApplyCustomLayout(l);
        CaptureCustomFloats(l);
        settings.Save();
    }

    private void CaptureCustomSizes(MacCustomLayout l)
    {
        // Values of 50 or less are never stored, matching the fallback threshold in BuildModeGrid.
        // Values are rounded to whole pixels.
        void Keep(string k, double v) { if (v > 50) l.Sizes[k] = Math.Round(v); }
        if (leftDef != null) Keep("left", leftDef.ActualWidth);
        if (rightDef != null) Keep("right", rightDef.ActualWidth);
        if (inspDef != null) Keep("insp", inspDef.ActualHeight);
        if (bottomDef != null) Keep("bottom", bottomDef.ActualHeight);
        // The ratio is stored with three decimals. For example, 600 px and 400 px give 1.5, which
        // BuildModeGrid turns back into star weights.
        if (topLeftDef != null && topRightDef != null && topLeftDef.ActualWidth > 50 && topRightDef.ActualWidth > 50)
            l.Sizes["ratio"] = Math.Round(topLeftDef.ActualWidth / topRightDef.ActualWidth, 3);
    }

    // Panel header: grabbable strip + a ⧉ button, and in edit mode a "Visible" checkbox (showing/hiding).
    private DockPanel MakeHead(ModeSlot s, bool isHidden, bool isFloat)
    {
        var head = new DockPanel { Background = new SolidColorBrush(Color.FromRgb(42, 42, 51)), Cursor = new Cursor(StandardCursorType.SizeAll) };
        DockPanel.SetDock(head, Dock.Top);
        var panel = s.Panel;
        // Detach into its own window or return to the main window.
        var floatBtn = new Button { Content = "⧉", Padding = new Thickness(6, 0), Margin = new Thickness(2, 1), Focusable = false,
            Cursor = Cursor.Default };
        ToolTip.SetTip(floatBtn, isFloat ? Loc.T("Remettre ce panneau dans la fenêtre principale") : Loc.T("Détacher ce panneau dans sa propre fenêtre"));
        // The panel name is captured at build time. A swap rebuilds the header, so the name stays
        // current.
        floatBtn.Click += (_, _) => CustomFloat(panel);
        // Hidden panels cannot be detached, which keeps the rule enforced by IsValidCustom.
        floatBtn.IsVisible = !isHidden;
        DockPanel.SetDock(floatBtn, Dock.Right);
        head.Children.Add(floatBtn);
        if (customEditing)
        {
            var vis = new CheckBox { Content = Loc.T("Affiché"), IsChecked = !isHidden, FontSize = 11,
                Margin = new Thickness(6, 0), MinWidth = 0, Cursor = Cursor.Default };
            ToolTip.SetTip(vis, Loc.T("Décoché : ce panneau n'apparaît pas dans ce mode. Recliquer sur ✎ Disposer pour terminer."));
            // The callback uses the slot key rather than the panel name, so the setting applies to
            // whatever panel the slot holds at click time.
            vis.Click += (_, _) => SetCustomPanelShown(s.Key, vis.IsChecked == true);
            DockPanel.SetDock(vis, Dock.Right);
            head.Children.Add(vis);
            s.Shown = vis;
        }
        var baseTitle = PanelName(panel);
        s.Title = new TextBlock
        {
            Text = customEditing && isHidden ? Loc.T("{0} — masqué", baseTitle) : baseTitle,
            FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = MacDialogs.Muted,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 3),
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
        };
        head.Children.Add(s.Title);

        head.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(head).Properties.IsLeftButtonPressed) return;
            // Capturing the pointer sends the release to this header even when it ends over
            // another slot, which is how the drop is detected.
            e.Pointer.Capture(head);
            e.Handled = true;
        };
        head.PointerReleased += (_, e) =>
        {
            e.Pointer.Capture(null);
            // Dropped on another slot: swap the panels, the cell sizes stay in place.
            var target = modeSlots.Values.FirstOrDefault(x => x != s && x.Box.IsVisible
                && new Rect(x.Box.Bounds.Size).Contains(e.GetPosition(x.Box)));
            if (target != null) SwapCustomSlots(s.Key, target.Key);
        };

        s.Head = head;
        return head;
    }

    // Disposition turned on/off: turns the edit headers on/off.
    private void SetCustomEditing(bool on)
    {
        // Outside Perso mode, edit mode is forced off and the mode buttons are refreshed.
        if (!IsCustom(workspace) || CustomOf(workspace) is not { } l) { customEditing = false; SyncModeButtons(); return; }
        // Sizes are captured before the rebuild, because toggling edit headers recreates every
        // definition.
        CaptureCustomSizes(l);
        customEditing = on;
        ApplyCustomLayout(l);
        settings.Save();
        SyncModeButtons();
    }

    // Perso: hide/show a panel from its "Affiché" checkbox in disposition mode.
    private bool SetCustomPanelShown(string slot, bool shown)
    {
        if (!IsCustom(workspace) || CustomOf(workspace) is not { } l || !l.Slots.TryGetValue(slot, out var name)) return false;
        if (!shown && !l.Hidden.Contains(name))
        {
            // At least ONE panel must stay on screen — otherwise there's nothing to get back to.
            if (l.Hidden.Count >= ModePanels.Length - 1)
            {
                // The click has already unchecked the box, so it is re-checked to show the
                // refusal.
                if (modeSlots.TryGetValue(slot, out var sl) && sl.Shown != null) sl.Shown.IsChecked = true; // refuse
                // The message is skipped for automation calls, which still get false.
                if (!automationCall) MacDialogs.Info(this, Loc.T("Il faut garder au moins un panneau à l'écran."), "DorviVex", MacIcon.Info);
                return false;
            }
            l.Hidden.Add(name);
            // A panel being hidden loses its detached window, so the layout never records a float
            // for a hidden panel.
            CloseCustomFloat(name);
        }
        else if (shown)
        {
            l.Hidden.Remove(name);
        }
        // This also runs when nothing changed (for example, showing an already visible panel), and
        // then still returns true.
        CustomChanged(l);
        return true;
    }

    // Perso: swaps the panels of two slots. Sizes stay anchored to their cells; only the slot content changes.
    private void SwapCustomSlots(string a, string b)
    {
        if (!IsCustom(workspace) || CustomOf(workspace) is not { } l || a == b) return;
        // Both keys must exist. An unknown slot name leaves the layout untouched.
        if (!l.Slots.ContainsKey(a) || !l.Slots.ContainsKey(b)) return;
        (l.Slots[a], l.Slots[b]) = (l.Slots[b], l.Slots[a]);
        CustomChanged(l);
    }

    // Perso: back to the default assignment and sizes; detached windows are closed.
    private void ResetCustomMode()
    {
        if (!IsCustom(workspace)) return;
        // Windows are closed before the new layout is installed, so the rebuilt grid lists no
        // floats.
        CloseCustomFloats();
        var l = SeedCustomLayout();
        SetCustom(workspace, l);
        ApplyCustomLayout(l);
        settings.Save();
        SyncModeButtons();
    }

    // Perso: detaches a panel into its own window, or closes its window to return it.
    private void CustomFloat(string panel)
    {
        if (!IsCustom(workspace) || CustomOf(workspace) is not { } l) return;
        // If the panel already floats, closing its window is the whole action, and nothing else
        // runs here.
        if (customFloats.TryGetValue(panel, out var f)) { f.Close(); return; }
        CaptureCustomSizes(l);                   // before the panel leaves the grid
        OpenCustomFloat(panel, null);
        CaptureCustomFloats(l);                  // Record floating status and geometry
        ApplyCustomLayout(l);                    // Fills the emptied cell + updates buttons
        settings.Save();
    }
}
