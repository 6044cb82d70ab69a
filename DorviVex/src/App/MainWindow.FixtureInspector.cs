using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DorviVex.Core;
using DorviVex.Core.Audio;
using DorviVex.Core.Files;
using DorviVex.Core.Generation;
using DorviVex.Core.Library;
using DorviVex.Core.Mcp;
using DorviVex.Core.Qlc;
using DorviVex.Core.Render;
using Microsoft.Win32;
using SchemaVersion = DorviVex.Core.Files.SchemaVersion;

namespace DorviVex.App;

/// <summary>
/// The fixture inspector (settings panel) and the parts of a fixture to colour.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// The settings panel adapts to the current selection (spec step 8): only the capabilities that every selected fixture has.
    /// </summary>
    void UpdateSettingsPanel()
    {
        if (patch is null || DimRow is null) return;

        var byMaster = false;
        var anyColour = false;
        var anyPan = false;
        var extras = new Dictionary<string, QlcChannel>(StringComparer.OrdinalIgnoreCase);
        // The zoom slider needs the lens angle range of the first fixture that has one.
        (string Name, double Min, double Max, bool FullRange) zoomContext = default;
        var ringChans = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        ringDimName = null;
        ownColourNames.Clear();
        macroNames.Clear();
        foreach (var f in SelectedFixtures())
        {
            var mode = patch.ModeOf(f);
            if (mode is null) continue;
            if (zoomContext.Name is null && patch.Definitions.TryGetValue(f.Definition, out var zoomDef) && zoomDef.LensMaxDeg > 0)
            {
                var zoom = ZonePlanner.FindZoomChannel(mode);
                if (zoom.Index >= 0)
                    zoomContext = (zoom.Channel, zoomDef.LensMinDeg, zoomDef.LensMaxDeg, zoom.Range);
            }
            if (ringChans.Count == 0 && FixtureReadback.RingGroup(mode) is var ring && ring is not null)
            {
                GrabRing("Red", ring.Value.Red, mode);
                GrabRing("Green", ring.Value.Green, mode);
                GrabRing("Blue", ring.Value.Blue, mode);
                GrabRing("White", ring.Value.White, mode);
                // The intensity of the ring is a channel of its own.
                if (ring.Value.Dim >= 0) ringDimName = mode.Channels[ring.Value.Dim].Channel.Name;
            }
            // Several red channels mean a fixture with cells: its colour channels that are not
            // the fixture's own colour go to the other settings.
            var cells = mode.Channels.Count(mc => mc.Channel.Preset.Equals("IntensityRed", StringComparison.OrdinalIgnoreCase)) > 1;
            var owned = OwnColourIndexes(mode);
            foreach (var i in owned) ownColourNames.Add(mode.Channels[i].Channel.Name);
            foreach (var i in FixtureReadback.ColourMacroIndexes(mode)) macroNames.Add(mode.Channels[i].Channel.Name);
            for (var i = 0; i < mode.Channels.Count; i++)
            {
                var ch = mode.Channels[i].Channel;
                switch (ch.Preset)
                {
                    case "IntensityMasterDimmer": byMaster = true; continue;
                    case "IntensityDimmer":   // only when no master dimmer already drives it
                        if (mode.IndexByPreset("IntensityMasterDimmer") >= 0) extras.TryAdd(ch.Name, ch);
                        else byMaster = true;
                        continue;
                    case "IntensityRed": case "IntensityGreen": case "IntensityBlue":
                    case "IntensityCyan": case "IntensityMagenta": case "IntensityYellow":
                        anyColour = true;
                        if (cells && !owned.Contains(i)) extras.TryAdd(ch.Name, ch);
                        continue;
                    case "IntensityWhite":
                        if (cells && !owned.Contains(i)) extras.TryAdd(ch.Name, ch);
                        continue;
                    case "PositionPan": case "PositionTilt": anyPan = true; continue;
                }
                // No dedicated slider: the rest still gets reachable. Fine channels and reserved
                // channels are skipped.
                if (ch.Preset.EndsWith("Fine", StringComparison.OrdinalIgnoreCase) || ch.Name.StartsWith("Reserved", StringComparison.OrdinalIgnoreCase) || ch.Name.EndsWith("fine", StringComparison.OrdinalIgnoreCase)) continue;
                // Other colour-giving channels (CTO, CTB, a CT+O wheel, C+O...) are colour sliders too (step 8).
                if (ch.Group.Equals("Colour", StringComparison.OrdinalIgnoreCase) && ch.Capabilities.Any(cp => cp.Color() != null)) anyColour = true;
                extras.TryAdd(ch.Name, ch);
            }
        }
        Func<bool, Visibility> vis = b => b ? Visibility.Visible : Visibility.Collapsed;
        DimRow.Visibility = vis(byMaster);
        VRow.Visibility = BRow.Visibility = RRow!.Visibility = vis(anyColour);
        PalettePanel!.Visibility = vis(anyColour);
        PanRow.Visibility = TiltRow.Visibility = vis(anyPan);
        ExtraLabel.Visibility = vis(extras.Count > 0);
        ExtraPanel.Children.Clear();
        // The inspector shows the state being edited.
        GroupState? shownGroup = selectedTargets.Count < 1 ? null : EditGroups()?.FirstOrDefault(g => selectedTargets.Contains(FinalGroupName(g)));
        // Channels the ring decomposition already handles get no slider here.
        // Fixture heads (LED bars...) carry one colour channel group per cell: those with a red
        // channel become one part each.
        var cellGroups = new SortedDictionary<int, Dictionary<string, string>>();
        var rest = new List<(string Name, QlcChannel Ch)>();
        foreach (var (name, ch) in extras.OrderBy(kv => kv.Key))
        {
            var m = CellChannelRx.Match(name);
            if (m.Success)
            {
                var n = int.Parse(m.Groups[2].Value);
                if (!cellGroups.TryGetValue(n, out var roles)) cellGroups[n] = roles = new(StringComparer.OrdinalIgnoreCase);
                roles[m.Groups[1].Value] = name;
            }
            else if (!ringChans.ContainsValue(name) && !string.Equals(name, ringDimName, StringComparison.OrdinalIgnoreCase))
                rest.Add((name, ch));
        }
        var cellParts = new List<(int N, Dictionary<string, string> Roles)>();
        foreach (var (n, roles) in cellGroups)
        {
            if (!roles.ContainsKey("Red"))
            {
                foreach (var n2 in roles.Values) rest.Add((n2, extras[n2]));
                continue;
            }
            cellParts.Add((n, roles));
        }
        // The checkboxes name every part this selection offers.
        BuildParts(ringChans, cellParts, shownGroup, anyColour);
        // A channel with several settings gets a combo showing the words of the fixture; the
        // others keep a DMX slider.
        foreach (var (name, ch) in rest)
        {
            var stack = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            stack.Children.Add(new TextBlock
            {
                Text = name, MinWidth = 84, FontSize = 11, VerticalAlignment = VerticalAlignment.Center,
                Foreground = new SolidColorBrush(Color.FromRgb(154, 154, 165)), ToolTip = name,
            });
            DockPanel.SetDock(stack.Children[0], Dock.Left);
            int? cur = shownGroup?.Channels?.TryGetValue(name, out var shown) == true ? shown : null;
            if (ch.Capabilities.Count >= 2)
            {
                var state = new CapabilityComboState(this, name, ch) { Combo = new ComboBox { FontSize = 11 } };
                foreach (var cap in ch.Capabilities)
                    state.Combo.Items.Add(new ComboBoxItem { Content = cap.Text, FontSize = 11, ToolTip = Loc.T("DMX {0}-{1}", cap.Min, cap.Max) });
                if (cur.HasValue)
                {
                    state.V0 = cur.Value;
                    state.Combo.SelectedIndex = ch.Capabilities.FindIndex(c => state.V0 >= c.Min && state.V0 <= c.Max);
                }
                state.FineVal = new TextBlock { Width = 30, FontSize = 11, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Foreground = new SolidColorBrush(Color.FromRgb(232, 232, 238)) };
                state.Fine = new Slider { VerticalAlignment = VerticalAlignment.Center };
                state.FineRow = new DockPanel { Margin = new Thickness(88, 0, 0, 3), Visibility = Visibility.Collapsed };
                DockPanel.SetDock(state.FineVal, Dock.Right);
                state.FineRow.Children.Add(state.FineVal);
                state.FineRow.Children.Add(state.Fine);
                state.Syncing = false;
                state.Fine.ValueChanged += state.FineValueChanged;
                if (state.Combo.SelectedIndex >= 0) state.UpdateFineState(ch.Capabilities[state.Combo.SelectedIndex], cur);
                state.Combo.SelectionChanged += state.ComboSelectionChanged;
                stack.Children.Add(state.Combo);
                ExtraPanel.Children.Add(stack);
                ExtraPanel.Children.Add(state.FineRow);
            }
            else
            {
                var zone = new ZoneSliderState(this, name, ch,
                    name.Equals(zoomContext.Name, StringComparison.OrdinalIgnoreCase) ? zoomContext : default);
                zone.ValueLabel = new TextBlock
                {
                    Text = zone.ValueText(cur.GetValueOrDefault()), MinWidth = 34, FontSize = 11, VerticalAlignment = VerticalAlignment.Center,
                    TextAlignment = TextAlignment.Right, Foreground = new SolidColorBrush(Color.FromRgb(232, 232, 238)),
                };
                DockPanel.SetDock(zone.ValueLabel, Dock.Right);
                stack.Children.Add(zone.ValueLabel);
                zone.Slider = new Slider
                {
                    Minimum = 0, Maximum = 255, Value = cur.GetValueOrDefault(), VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = zone.ToolTipFor(cur.GetValueOrDefault()),
                };
                zone.Slider.ValueChanged += zone.SliderValueChanged;
                stack.Children.Add(zone.Slider);
                ExtraPanel.Children.Add(stack);
            }
        }
    }

    /// <summary>True when a capability's text says it does nothing.</summary>
    static bool IsNoneCapability(string text) => text.StartsWith("Aucun", StringComparison.OrdinalIgnoreCase) || text.Equals("None", StringComparison.OrdinalIgnoreCase);

    /// <summary>The state an inspector preset is deviated from: the composing tab or the played fixture's final state.</summary>
    IEnumerable<GroupState>? RingContext(List<GroupState>? groups)
    {
        var step = Selected;
        return groups is not null && step is not null && step.Final.Groups != groups
            ? step.Final.Groups.Concat(groups) : groups;
    }

    // ---- the separate parts to colour of a fixture head (step 15) ----

    /// <summary>True when only parts are ticked besides the projector itself: then the changes target those parts, all of them when several are ticked.</summary>
    bool PartsTargeted => parts.Count > 0 && !parts[0].On && parts.Skip(1).Any(p => p.On);

    void InitParts()
    {
        if (partsReady || RRow.Parent is not Panel p) return;
        partsReady = true;
        var brush = new SolidColorBrush(Color.FromRgb(154, 154, 165));
        partBox.Children.Add(new TextBlock { Text = Loc.T("Couleur de :"), Foreground = brush, Margin = new Thickness(0, 0, 0, 3) });
        partBox.Children.Add(partChips);
        ringRow.Children.Add(new TextBlock { Text = Loc.T("Intensité de la couronne"), Foreground = brush, Margin = new Thickness(0, 2, 0, 2) });
        var ringLine = new StackPanel { Orientation = Orientation.Horizontal };
        ringLine.Children.Add(new TextBlock { MinWidth = 30 });
        ringLine.Children.Add(ringDim);
        ringDimValue.Foreground = brush;
        ringLine.Children.Add(ringDimValue);
        ringRow.Children.Add(ringLine);
        ringFollow.Content = Loc.T("Comme le faisceau");
        ringFollow.ToolTip = Loc.T("La couronne prend la couleur actuelle du faisceau");
        ringFollow.Click += (_, _) => RingFollowsFixture();
        partBox.Children.Add(ringRow);
        partBox.Children.Add(ringFollow);
        ringDim.ValueChanged += (_, _) =>
        {
            ringDimValue.Text = Loc.T("{0:0} %", ringDim.Value * 100 / 255);
            if (!loadingUi && ringDimName is { } d)
            {
                ApplyExtraChannels([(d, (int)ringDim.Value)], true);
                RefreshPartSwatches(false);
            }
        };
        // Right before the beam line, out of the separately scrolled settings list.
        p.Children.Insert(p.Children.IndexOf(RRow), partBox);
        // The part chips push the list past its height, so the list gets its own scroll bar and
        // the buttons at the bottom stay reachable.
        if (p.Parent is Panel root)
        {
            var i = root.Children.IndexOf(p);
            if (i >= 0)
            {
                root.Children.RemoveAt(i);
                root.Children.Insert(i, new ScrollViewer
                {
                    Content = p, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                });
            }
        }
    }

    /// <summary>Rebuilds the part list of the selection; the sliders then show, and target, the edited part.</summary>
    void BuildParts(Dictionary<string, string> ringChans, List<(int N, Dictionary<string, string> Roles)> cellParts,
        GroupState? single, bool hasColor)
    {
        InitParts();
        var groups = EditGroups();
        var key = string.Join('|', selectedTargets.OrderBy(t => t, StringComparer.OrdinalIgnoreCase))
                + "#" + (groups is null ? 0 : RuntimeHelpers.GetHashCode(groups));
        var keep = key == partsFor ? parts.Where(p => p.On).Select(p => p.Key).ToHashSet() : [];
        partsFor = key;
        parts.Clear();
        partChips.Children.Clear();
        if (hasColor && (ringChans.Count > 0 || cellParts.Count > 0))
        {
            if (ringChans.Count > 0)
                AddPart("all", Loc.T("Faisceau"), new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
                    Loc.T("Le faisceau seul : R / V / B et la palette ne colorent que lui, jamais la couronne"));
            else
                AddPart("all", Loc.T("Projecteur"), new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
                    Loc.T("Tout le projecteur : R / V / B et la palette le colorent en entier"));
            if (ringChans.Count > 0) AddPart("ring", Loc.T("Couronne"), ringChans, Loc.T("La couronne seule : R / V / B et la palette ne colorent qu'elle"));
            foreach (var (n, roles) in cellParts)
                AddPart("cell" + n, Loc.T("Cellule {0}", n), roles, Loc.T("Cette cellule seule (plusieurs peuvent être choisies)"));
            foreach (var part in parts) part.On = keep.Contains(part.Key);
            if (!parts.Any(p => p.On)) parts[0].On = true;   // the projector stays the default target
            foreach (var part in parts) part.Chip.IsChecked = part.On;
        }
        partBox!.Visibility = parts.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        ringRow!.Visibility = ringChans.Count > 0 && ringDimName is not null ? Visibility.Visible : Visibility.Collapsed;
        if (parts.Count > 0) LoadPartIntoSliders();
        RefreshPartSwatches(true);
    }
}
