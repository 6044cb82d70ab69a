/*
 * Rebuilds the scene panel's settings area from the fixtures selected for the current step.
 * UpdateSettingsPanel walks every selected fixture's mode and decides which of the dimmer, colour
 * and position sections to show. It gathers the remaining channels by name and splits them into
 * part chips (head, ring, colour cells) and per-channel pickers or sliders. The chips live in the
 * shared parts list, whose first entry is always the "all" part. OnPartClicked keeps at least one
 * part switched on and reloads the sliders, and DisplayEntry picks which scene entry those sliders
 * read their levels from.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Qlc;
using DorviVex.Core.Render;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorviVex.Mac;

public sealed partial class ScenePanel : DockPanel
{
    private void UpdateSettingsPanel()
    {
        var w = session();
        if (w == null)
        {
            // With no session every standard section is shown, and the part chips and extra rows
            // are dropped so nothing from an earlier selection stays on screen.
            paletteBox.IsVisible = posBox.IsVisible = true;
            colourBox.IsVisible = true;
            dimBox.IsVisible = true;
            extraPanel.Children.Clear();
            extraLabel.IsVisible = false;
            parts.Clear();
            partChips.Children.Clear();
            partBox.IsVisible = false;
            return;
        }
        var patch = w.Patch;
        bool dim = false, colour = false, pos = false;
        // Every fixture selected on the board is driven with its own QLC+ preset, so this list is the union of all
        // their modes — the panel must offer anything any of them accepts, never just the first fixture's mode.
        var extras = new Dictionary<string, QlcChannel>(StringComparer.OrdinalIgnoreCase);
        (string? name, double min, double max, bool wide) zoom = default;
        // Maps "Red", "Green", "Blue" and "White" to the ring's channel names. Only the first
        // fixture that has a ring group fills it, because the check below requires it to be empty.
        var ringChans = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // These fields are reset here so that they describe only the fixtures selected now and not
        // the previous selection.
        ringDimName = null;
        ownColourNames.Clear();
        macroNames.Clear();
        foreach (var f in SelectedFixtures(w, true))
        {
            var mode = patch.ModeOf(f);
            if (mode == null) continue;

            void Ring(string colourName, int index)
            {
                // A negative index means the ring has no channel of that colour, so that colour is
                // left out of the map.
                if (index >= 0) ringChans[colourName] = mode.Channels[index].Channel.Name;
            }

            // Zoom is taken from the first fixture whose definition has a lens range and whose
            // mode has a zoom channel; later fixtures never override it.
            if (zoom.name == null && patch.Definitions.TryGetValue(f.Definition, out var def) && def.LensMaxDeg > 0)
            {
                var (zoomIndex, zoomName, zoomWide) = ZonePlanner.FindZoomChannel(mode);
                if (zoomIndex >= 0) zoom = (zoomName, def.LensMinDeg, def.LensMaxDeg, zoomWide);
            }
            // Items 1 to 4 of the ring group are the indexes of the red, green, blue and white
            // channels, and item 5 is the ring dimmer's index, which is negative when there is
            // none.
            if (ringChans.Count == 0 && FixtureReadback.RingGroup(mode) is { } r)
            {
                Ring("Red", r.Item1);
                Ring("Green", r.Item2);
                Ring("Blue", r.Item3);
                Ring("White", r.Item4);
                if (r.Item5 >= 0) ringDimName = mode.Channels[r.Item5].Channel.Name;
            }

            // More than one red channel means the mode has several colour cells. Only then are
            // colour channels that are not the fixture's own colour listed as extras, so they can
            // be grouped into parts.
            bool multi = mode.Channels.Count(mc => mc.Channel.Preset.Equals("IntensityRed", StringComparison.OrdinalIgnoreCase)) > 1;
            var ownColour = VenueUi.OwnColourIndexes(mode);
            foreach (int oi in ownColour) ownColourNames.Add(mode.Channels[oi].Channel.Name);
            foreach (int mi in FixtureReadback.ColourMacroIndexes(mode)) macroNames.Add(mode.Channels[mi].Channel.Name);

            for (int i = 0; i < mode.Channels.Count; i++)
            {
                var ch = mode.Channels[i].Channel;
                switch (ch.Preset)
                {
                    case "IntensityMasterDimmer":
                        dim = true; break;
                    case "IntensityDimmer":
                        // A plain dimmer counts as the main dimmer only when the mode has no
                        // master dimmer; otherwise it becomes an extra row. TryAdd keeps the first
                        // channel seen under a name, ignoring case.
                        if (mode.IndexByPreset("IntensityMasterDimmer") < 0) { dim = true; break; }
                        extras.TryAdd(ch.Name, ch); break;
                    case "IntensityRed" or "IntensityYellow" or "IntensityGreen" or "IntensityBlue" or "IntensityCyan"
                        or "IntensityMagenta":
                        colour = true;
                        if (!multi || ownColour.Contains(i)) break;
                        extras.TryAdd(ch.Name, ch);
                        break;
                    case "IntensityWhite":
                        if (!multi || ownColour.Contains(i)) break;
                        extras.TryAdd(ch.Name, ch);
                        break;
                    case "PositionPan" or "PositionTilt":
                        pos = true; break;
                    default:
                        // Fine, reserved and fine-named channels get no row. A Colour-group
                        // channel with at least one capability carrying a colour also turns on the
                        // colour sections, and it still gets its own row.
                        if (!ch.Preset.EndsWith("Fine", StringComparison.OrdinalIgnoreCase)
                            && !ch.Name.StartsWith("Reserved", StringComparison.OrdinalIgnoreCase)
                            && !ch.Name.EndsWith("fine", StringComparison.OrdinalIgnoreCase))
                        {
                            if (ch.Group.Equals("Colour", StringComparison.OrdinalIgnoreCase) && ch.Capabilities.Any(cp => cp.Color() != null))
                                colour = true;
                            extras.TryAdd(ch.Name, ch);
                        }
                        break;
                }
            }
        }

        dimBox.IsVisible = dim;
        paletteBox.IsVisible = colour;
        colourBox.IsVisible = colour;
        posBox.IsVisible = pos;

        extraLabel.IsVisible = extras.Count > 0;
        extraPanel.Children.Clear();

        var scene = w.EditScene(step());
        // The first scene group that belongs to the selected targets supplies the current levels
        // shown in the rows. It is null when nothing is targeted or the scene is missing.
        var entry = selectedTargets.Count >= 1 ? scene?.Groups.FirstOrDefault(g => selectedTargets.Contains(g.Group)) : null;
        var cells = new SortedDictionary<int, Dictionary<string, string>>();
        var plainRows = new List<(string name, QlcChannel ch)>();
        // Extras are taken in name order so the rows and cells come out the same way on every
        // rebuild. Names matching the cell pattern are filed by cell number (group 2) and axis
        // (group 1). Ring colour and ring dimmer channels are dropped because the chips and the
        // ring row drive them. All other channels get a row.
        foreach (var (name, ch) in extras.OrderBy(kv => kv.Key))
        {
            var cell = CellChannelRx.Match(name);
            if (cell.Success)
            {
                int idx = int.Parse(cell.Groups[2].Value);
                if (!cells.TryGetValue(idx, out var axes)) cells[idx] = axes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                axes[cell.Groups[1].Value] = name;
            }
            else if (!ringChans.ContainsValue(name) && !string.Equals(name, ringDimName, StringComparison.OrdinalIgnoreCase))
                plainRows.Add((name, ch));
        }

        // The scene is KEYED by the targeted set + this step: the chips are rebuilt on every refresh, so the
        // choice survives a redraw only while the targets and the step stay the same.
        string sceneKey = string.Join("|", selectedTargets.OrderBy(t => t, StringComparer.OrdinalIgnoreCase)) + "#" + step();
        // Enabled part keys carry over only when the key matches the previous build; for example,
        // targets "B" and "a" at step 2 give "a|B#2" either way round.
        var keep = sceneKey == partsFor
            ? parts.Where(p => p.On).Select(p => p.Key).ToHashSet()
            : new HashSet<string>();
        partsFor = sceneKey;
        parts.Clear();
        partChips.Children.Clear();
        var multiCells = new List<(int idx, Dictionary<string, string> axes)>();
        foreach (var (idx, axes) in cells)
        {
            // A cell without a Red axis is not treated as a colour cell, so its channels fall back
            // to ordinary rows.
            if (!axes.ContainsKey("Red")) { foreach (var name in axes.Values) plainRows.Add((name, extras[name])); continue; }
            multiCells.Add((idx, axes));
        }

        // Chips appear only when there is a ring or at least one colour cell, and "all" is always
        // added first. Its label says beam when a ring exists and whole fixture otherwise.
        if (ringChans.Count > 0 || multiCells.Count > 0)
        {
            if (ringChans.Count > 0)
                AddPart("all", Loc.T("Faisceau"), new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase), Loc.T("Le faisceau seul : R / V / B et la palette ne colorent que lui, jamais la couronne"));
            else AddPart("all", Loc.T("Projecteur"), new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase), Loc.T("Tout le projecteur : R / V / B et la palette le colorent en entier"));
            if (ringChans.Count > 0) AddPart("ring", Loc.T("Couronne"), ringChans, Loc.T("La couronne seule : R / V / B et la palette ne colorent qu'elle"));
            foreach (var (idx, axes) in multiCells)
                AddPart($"cell{idx}", Loc.T("Cellule {0}", idx), axes, Loc.T("Cette cellule seule (plusieurs peuvent être choisies)"));
            // Keep only names that STILL EXIST as parts (the kept part keys) — a vanished or renamed part's
            // name is stale, and the first-part fallback then holds the selection instead.
            foreach (var p in parts) p.On = keep.Contains(p.Key);
            if (!parts.Any(p => p.On)) parts[0].On = true;
            foreach (var p in parts) p.Chip.IsChecked = p.On;
        }
        partBox.IsVisible = parts.Count > 0;
        // The ring dimmer row needs both a ring and a ring dimmer channel.
        ringRow.IsVisible = ringChans.Count > 0 && ringDimName != null;

        // The sliders are loaded only after the chip states are final, so they reflect the parts
        // that are actually switched on.
        if (parts.Count > 0) LoadPartIntoSliders();

        RefreshPartSwatches(true);

        foreach (var (name, ch) in plainRows)
        {
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            var nameBox = new TextBlock { Text = name, Width = 84, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Foreground = Muted, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis };
            ToolTip.SetTip(nameBox, name);
            DockPanel.SetDock(nameBox, Dock.Left);
            row.Children.Add(nameBox);

            // This is the level already stored in the scene for this channel name, or null when
            // the channel is unset.
            int? cur = entry?.Channels != null && entry.Channels.TryGetValue(name, out var lvl) ? lvl : null;

            // Gives the text of the first capability whose DMX range contains v; when no range
            // matches, it gives the bare number.
            string Describe(int v) => ch.Capabilities.FirstOrDefault(c => v >= c.Min && v <= c.Max)?.Text ?? v.ToString();

            // Channels with two or more capabilities get a picker plus a fine slider inside the
            // chosen range. All other channels get a plain 0 to 255 slider.
            if (ch.Capabilities.Count >= 2)
            {
                var cmb = new ComboBox { FontSize = 11, HorizontalAlignment = HorizontalAlignment.Left };
                foreach (var cap in ch.Capabilities)
                {
                    var ci = new ComboBoxItem { Content = cap.Text, FontSize = 11 };
                    ToolTip.SetTip(ci, Loc.T("DMX {0}-{1}", cap.Min, cap.Max));
                    cmb.Items.Add(ci);
                }

                // When the stored level lies outside every range, FindIndex returns -1 and the
                // picker shows no selection.
                if (cur is int l) cmb.SelectedIndex = ch.Capabilities.FindIndex(c => l >= c.Min && l <= c.Max);

                var fineVal = new TextBlock { Width = 30, FontSize = 11, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Foreground = Light };
                var fine = new Slider { VerticalAlignment = VerticalAlignment.Center };
                var fineRow = new DockPanel { Margin = new Thickness(88, 0, 0, 3), IsVisible = false };
                DockPanel.SetDock(fineVal, Dock.Right);
                fineRow.Children.Add(fineVal);
                fineRow.Children.Add(fine);
                // Set while ShowCapability moves the slider's bounds and value, so those changes
                // are not written back to the scene.
                bool syncing = false;

                void ShowCapability(QlcCapability cap, int? value)
                {
                    syncing = true;
                    fine.Minimum = cap.Min;
                    fine.Maximum = cap.Max;
                    // A value outside the capability falls back to its minimum; for example, a
                    // range of 10 to 19 with a stored 25 shows 10.
                    fine.Value = value is int v && v >= cap.Min && v <= cap.Max ? v : cap.Min;
                    fineVal.Text = ((int)fine.Value).ToString();
                    // The fine row is hidden for a "none" capability and for a range that holds a
                    // single value.
                    fineRow.IsVisible = !IsNoneCapability(cap.Text) && cap.Max > cap.Min;
                    syncing = false;
                }

                fine.PropertyChanged += (_, e) =>
                {
                    if (e.Property != RangeBase.ValueProperty || syncing) return;
                    int v = (int)fine.Value;
                    fineVal.Text = v.ToString();
                    Throttled("ch:" + name, () => ApplyExtraChannel(name, v));
                };
                if (cmb.SelectedIndex >= 0) ShowCapability(ch.Capabilities[cmb.SelectedIndex], cur);
                cmb.SelectionChanged += (_, _) =>
                {
                    if (cmb.SelectedIndex < 0) return;
                    // Passing null resets the slider to the new range's minimum, and that minimum
                    // is written at once. Picking a 20 to 29 range therefore writes 20.
                    ShowCapability(ch.Capabilities[cmb.SelectedIndex], null);
                    ApplyExtraChannel(name, (int)fine.Value);
                };
                row.Children.Add(cmb);

                extraPanel.Children.Add(row);
                extraPanel.Children.Add(fineRow);
            }
            else
            {
                var zoomCh = name.Equals(zoom.name, StringComparison.OrdinalIgnoreCase) ? zoom : default;

                string Shown(int v)
                {
                    if (zoomCh.name == null) return v.ToString();
                    // The DMX value is mapped linearly onto the lens angle, and the wide flag
                    // reverses the direction. With a lens of 10° to 40° and v = 51, t is 0.2 and
                    // the text shows 16°; when wide, t is 0.8 and it shows 34°.
                    double t = zoomCh.wide ? 1 - v / 255.0 : v / 255.0;
                    return $"{Math.Round(zoomCh.min + (zoomCh.max - zoomCh.min) * t)}°";
                }

                var val = new TextBlock { Text = Shown(cur ?? 0), MinWidth = 34, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Right, Foreground = Light };
                DockPanel.SetDock(val, Dock.Right);
                row.Children.Add(val);
                var slider = new Slider { Minimum = 0, Maximum = 255, Value = cur ?? 0, VerticalAlignment = VerticalAlignment.Center };
                ToolTip.SetTip(slider, Describe(cur ?? 0));
                slider.PropertyChanged += (_, e) =>
                {
                    if (e.Property != RangeBase.ValueProperty) return;
                    int v = (int)slider.Value;
                    val.Text = Shown(v);
                    ToolTip.SetTip(slider, Describe(v));
                    Throttled("ch:" + name, () => ApplyExtraChannel(name, v));
                };
                row.Children.Add(slider);
                extraPanel.Children.Add(row);
            }
        }
    }

    /// <summary>
    /// Treats text starting with "Aucun", or exactly "None", as a capability that does nothing.
    /// </summary>
    private static bool IsNoneCapability(string text) =>
        text.StartsWith("Aucun", StringComparison.OrdinalIgnoreCase) || text.Equals("None", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Builds a toggle chip with a colour swatch and its label. PartUi binds the key, the channel
    /// map, the chip, the swatch and the label, and chips are added in the same order as parts.
    /// </summary>
    private void AddPart(string key, string label, Dictionary<string, string> chans, string tip)
    {
        var swatch = new Border
        {
            Width = 14,
            Height = 14,
            CornerRadius = new CornerRadius(3),
            VerticalAlignment = VerticalAlignment.Center,
            BorderBrush = new SolidColorBrush(Color.FromRgb(69, 69, 79)),
            BorderThickness = new Thickness(1),
        };
        var text = new TextBlock { Text = label, FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        content.Children.Add(swatch);
        content.Children.Add(text);
        var chip = new ToggleButton { Content = content, Padding = new Thickness(6, 2), Margin = new Thickness(0, 0, 4, 4), MinHeight = 24 };
        ToolTip.SetTip(chip, tip);
        var part = new PartUi(key, chans, chip, swatch, text);
        chip.Click += (_, _) => OnPartClicked(part);
        parts.Add(part);
        partChips.Children.Add(chip);
    }

    private void OnPartClicked(PartUi p)
    {
        // Parts[0] is always "all". Clicking it switches off every other part. Clicking any other
        // part toggles that part and switches off "all"; if no other part is left on, "all" comes
        // back, so the selection is never empty.
        var all = parts[0];
        if (p == all)
        {
            foreach (var q in parts) q.On = q == all;
        }
        else
        {
            p.On = !p.On;
            all.On = false;
            if (!parts.Skip(1).Any(o => o.On)) all.On = true;
        }
        foreach (var c in parts) c.Chip.IsChecked = c.On;
        LoadPartIntoSliders();
    }

    private GroupState? DisplayEntry()
    {
        var w = session();
        if (w == null || w.EditScene(step()) is not { } scene) return null;
        // Collects the channel names of every part except "all", ignoring case, to find entries
        // that already hold part-specific levels.
        var partChans = parts.Where(p => p.Key != "all").SelectMany(p => p.Chans.Values).ToHashSet(StringComparer.OrdinalIgnoreCase);
        GroupState? first = null, withPart = null;
        // Among the write targets that have an entry, one holding the ring dimmer wins at once.
        // Otherwise the first entry with any part channel is used, and failing that the first
        // entry found; null means no target has an entry.
        foreach (var target in WriteTargets(w))
        {
            var e = EntryOf(scene, target);
            if (e == null) continue;
            first ??= e;
            if (ringDimName != null && (e.Channels?.ContainsKey(ringDimName) ?? false)) return e;
            if (withPart == null && (e.Channels?.Keys.Any(partChans.Contains) ?? false)) withPart = e;
        }
        return withPart ?? first;
    }
}
