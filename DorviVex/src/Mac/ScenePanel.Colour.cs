/*
 * Lets the user pick a colour, either by clicking a palette image or from the RGB sliders, and
 * writes it into the edited scene. That colour goes to the cells of the targeted parts or to the
 * beams of the targeted fixtures, while each ring's colour is captured first so it survives. Pan,
 * tilt and extra-channel edits follow a shared pattern: each target's group entry is found
 * case-insensitively or created, then written, and the session is told what changed. The reverse
 * path reads a single target's entry, or its child groups' entries, back into the sliders. While
 * it does so, loadingSliders is raised, and the ring-dimmer handler built in InitParts checks it
 * to skip writing back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using SkiaSharp;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Qlc;
using DorviVex.Core.Render;

namespace DorviVex.Mac;

public sealed partial class ScenePanel : DockPanel
{
    /// <summary>
    /// The palette is only ever tried once, because paletteTried is set before any work, so a
    /// missing or broken file is not searched for again. The file is decoded twice: as an SKBitmap
    /// for reading pixels and as an Avalonia Bitmap for display. Any exception clears
    /// palettePixels, which turns off picking.
    /// </summary>
    void LoadPalette()
    {
        if (paletteTried) return;
        paletteTried = true;
        try
        {
            // The data directory found by DataLocator is searched before the data folder next to
            // the executable. A null directory is dropped, and the first existing colorpalette.png
            // wins.
            string? path = new[] { DataLocator.FindDataDir(), Path.Combine(AppContext.BaseDirectory, "data") }
                .Where(d => d != null)
                .Select(d => Path.Combine(d!, "colorpalette.png"))
                .FirstOrDefault(File.Exists);
            if (path == null) return;
            palettePixels = SKBitmap.Decode(path);
            if (palettePixels == null) return;
            paletteImg.Source = new Bitmap(path);
            paletteBorder.IsVisible = true;
        }
        catch { palettePixels = null; }
    }

    /// <summary>Picks the palette colour under the click point.</summary>
    void PalettePick(Avalonia.Point pos)
    {
        if (palettePixels == null) return;
        // The click point is scaled from control size to pixel size, and Math.Max(1, …) avoids
        // dividing by zero before layout has run. For example, a click at X=150 on a 300-wide
        // control over a 600-pixel image reads pixel 300.
        int x = (int)(pos.X / Math.Max(1, paletteImg.Bounds.Width) * palettePixels.Width);
        int y = (int)(pos.Y / Math.Max(1, paletteImg.Bounds.Height) * palettePixels.Height);
        // A click on the far edge scales to exactly Width, for example 300/300·600 = 600, so the
        // value is clamped to the last pixel.
        x = Math.Clamp(x, 0, palettePixels.Width - 1);
        y = Math.Clamp(y, 0, palettePixels.Height - 1);
        var c = palettePixels.GetPixel(x, y);
        PickColour(c.Red, c.Green, c.Blue);
    }

    /// <summary>Applies an absolute RGB to the sliders, the swatch and the transformed layers.</summary>
    void PickColour(int r, int g, int b)
    {
        // The slider writes are marked as a load, the same flag the ring-dimmer handler checks
        // before applying anything.
        loadingSliders = true;
        rS.Value = r;
        gS.Value = g;
        bS.Value = b;
        loadingSliders = false;
        UpdateSwatch();
        // Each branch has its own throttle key, so quick repeated picks collapse per destination.
        if (PartsTargeted)
            Throttled("cells", () => ApplyPaletteToCells(r, g, b));   // all cells of the targeted parts
        else
            Throttled("colour", () => ApplyColour(r, g, b));          // beam of the targeted fixtures only
    }

    void UpdateSwatch()
        => swatch.Background = new SolidColorBrush(Color.FromRgb((byte)rS.Value, (byte)gS.Value, (byte)bS.Value));

    /// <summary>
    /// Returns the first group entry whose id matches, ignoring case, or null when the scene has
    /// none for that id.
    /// </summary>
    GroupState? EntryOf(SceneState scene, string id)
        => scene.Groups.FirstOrDefault(g => string.Equals(g.Group, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The order matters here. Ring colours are captured before the beam colour is written. Targets
    /// without an entry first get an intensity-only set_light. Only then are the captured ring
    /// channels merged in, because KeepFreshRings skips any entry it still cannot find.
    /// </summary>
    void ApplyColour(int r, int g, int b)
    {
        ShowSession? s = session();
        if (s == null) return;
        SceneState? scene = s.EditScene(step());
        if (scene == null)
        {
            report(Loc.T("Aucune scène sélectionnée."));
            return;
        }
        if (NoTargets()) return;
        // The last beam colour is remembered, and new entries created by ColourBareEntries and
        // ApplyPosition in parts mode copy it.
        globalRgb = new[] { r, g, b };
        List<string> targets = WriteTargets(s);
        var freshRings = PrepareBeamColour(s, scene, targets);
        string[] bare = targets.Where(t => EntryOf(scene, t) == null).ToArray();
        if (bare.Length != 0)
            Apply("set_light", new { targets = bare, intensity = intensity.Value, color = (string?)null });
        KeepFreshRings(scene, freshRings);
        Apply("set_light", new { targets = Selected(), intensity = (double?)null, color = $"#{r:X2}{g:X2}{b:X2}" });
        RefreshPartSwatches(false);
        // The settings panel is rebuilt once after a macro was cleared, and the flag is reset so
        // it isn't rebuilt again.
        if (macroCleared)
        {
            macroCleared = false;
            UpdateSettingsPanel();
        }
    }

    /// <summary>
    /// For targets that already have an entry, and for the existing entries of their child groups,
    /// RingColour.Keep runs against the entry and its cell overrides are cleared. For a target with
    /// no entry, a throwaway probe entry records what Keep would have written. This gives a map
    /// from target to ring channels, keyed ignoring case.
    /// </summary>
    Dictionary<string, Dictionary<string, int>> PrepareBeamColour(ShowSession s, SceneState scene, List<string> targets)
    {
        var freshRings = new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase);
        foreach (string target in targets)
        {
            GroupState? gs = EntryOf(scene, target);
            if (gs != null)
            {
                RingColour.Keep(s.Patch, RingContext(s, scene), gs);
                ClearCellOverrides(gs);
            }
            else
            {
                var probe = new GroupState { Group = target };
                // Only a true result from Keep is recorded, and the probe's Channels is then taken
                // as filled.
                if (RingColour.Keep(s.Patch, RingContext(s, scene), probe))
                    freshRings[target] = probe.Channels!;
            }
            if (childrenOfGroup.TryGetValue(target, out var members))
            {
                foreach (string member in members)
                {
                    GroupState? child = EntryOf(scene, member);
                    if (child == null) continue;
                    RingColour.Keep(s.Patch, RingContext(s, scene), child);
                    ClearCellOverrides(child);
                }
            }
        }
        return freshRings;
    }

    /// <summary>
    /// TryAdd only fills gaps, so channels already present on the entry win over the captured ring
    /// values.
    /// </summary>
    void KeepFreshRings(SceneState scene, Dictionary<string, Dictionary<string, int>> freshRings)
    {
        foreach (var (target, ring) in freshRings)
        {
            GroupState? gs = EntryOf(scene, target);
            if (gs == null) continue;
            gs.Channels ??= new Dictionary<string, int>();
            foreach (var (name, value) in ring)
                gs.Channels.TryAdd(name, value);
        }
    }

    /// <summary>
    /// Gives the remembered beam colour to entries that have no dimmer, RGB or colour palette. It
    /// skips an entry when every fixture it resolves to is already coloured by some other entry.
    /// For example, if the target resolves to A and B and another RGB entry covers A and B, it is
    /// skipped; if that entry covers only A, it is coloured. An entry resolving to no fixtures is
    /// never skipped.
    /// </summary>
    void ColourBareEntries()
    {
        ShowSession? s = session();
        SceneState? scene = s?.EditScene(step());
        if (s == null || scene == null) return;
        foreach (string target in WriteTargets(s))
        {
            GroupState? gs = EntryOf(scene, target);
            if (gs == null || gs.Dimmer != null || gs.Rgb != null || gs.ColorPalette != null) continue;
            var own = s.Patch.Resolve(target).Select(f => f.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var coloured = scene.Groups
                .Where(o => !ReferenceEquals(o, gs) && (o.Rgb != null || o.ColorPalette != null))
                .SelectMany(o => s.Patch.Resolve(o.Group))
                .Select(f => f.Id)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (own.Count > 0 && own.All(coloured.Contains)) continue;
            RingColour.Keep(s.Patch, RingContext(s, scene), gs);
            gs.Rgb = (int[])globalRgb.Clone();
        }
    }

    /// <summary>
    /// Only targets with position control are written. A newly created entry gets a full snapshot
    /// of dimmer, colour, pan and tilt, while an existing entry only gets the axis that moved.
    /// </summary>
    void ApplyPosition(bool isPan)
    {
        ShowSession? s = session();
        SceneState? scene = s?.EditScene(step());
        if (s == null || scene == null || NoTargets()) return;
        bool any = false;
        foreach (string target in WriteTargets(s))
        {
            if (!s.HasPosition(target)) continue;
            GroupState? gs = EntryOf(scene, target);
            if (gs == null)
            {
                gs = new GroupState { Group = target };
                scene.Groups.Add(gs);
                RingColour.Keep(s.Patch, RingContext(s, scene), gs);
                gs.Dimmer = intensity.Value / 100;
                // In parts mode the RGB sliders hold a part's colour, not the beam colour, so the
                // remembered beam colour is used.
                gs.Rgb = PartsTargeted ? (int[])globalRgb.Clone() : new[] { (int)rS.Value, (int)gS.Value, (int)bS.Value };
                // The sliders run from 0 to 100 and the scene stores 0 to 1, so a pan slider at 50
                // becomes 0.5.
                gs.Pan = panS.Value / 100;
                gs.Tilt = tiltS.Value / 100;
            }
            else if (isPan)
                gs.Pan = panS.Value / 100;
            else
                gs.Tilt = tiltS.Value / 100;
            // Any position palette is dropped after a write, whether the entry was new or
            // existing.
            gs.PositionPalette = null;
            s.AddHeadDefaults(gs);
            any = true;
        }
        // The session is only notified and the list only refreshed when at least one target took
        // the position.
        if (!any) return;
        s.EditSceneChanged(step(), isPan ? "pan" : "tilt");
        RefreshFinalList();
    }

    void ApplyExtraChannel(string channelName, int value)
        => ApplyExtraChannels(new[] { (channelName, value) });

    /// <summary>
    /// With onlyWhereExists set, a target is skipped unless at least one of its fixtures has a mode
    /// containing one of the named channels, so no empty entries are created. A child group is only
    /// updated when it already has a Channels map.
    /// </summary>
    void ApplyExtraChannels(IReadOnlyList<(string Name, int Value)> values, bool onlyWhereExists = false)
    {
        ShowSession? s = session();
        if (s == null || values.Count == 0) return;
        SceneState? scene = s.EditScene(step());
        if (scene == null)
        {
            report(Loc.T("Aucune scène sélectionnée."));
            return;
        }
        if (NoTargets()) return;
        foreach (string target in WriteTargets(s))
        {
            if (onlyWhereExists && !s.Patch.Resolve(target).Any(fx =>
                {
                    QlcMode? m = s.Patch.ModeOf(fx);
                    return m != null && values.Any(v => m.IndexByName(v.Name) >= 0);
                }))
                continue;
            GroupState? gs = EntryOf(scene, target);
            if (gs == null)
            {
                gs = new GroupState { Group = target };
                scene.Groups.Add(gs);
            }
            gs.Channels ??= new Dictionary<string, int>();
            foreach (var (name, value) in values)
                gs.Channels[name] = value;
            DetachBeam(s, gs, values.Select(x => x.Name));
            if (childrenOfGroup.TryGetValue(target, out var members))
            {
                foreach (string member in members)
                {
                    GroupState? child = EntryOf(scene, member);
                    if (child?.Channels == null) continue;
                    foreach (var (name, value) in values)
                        child.Channels[name] = value;
                    DetachBeam(s, child, values.Select(x => x.Name));
                }
            }
        }
        s.EditSceneChanged(step(), "channels");
        RefreshFinalList();
    }

    /// <summary>
    /// A beam palette reference is dropped when the palette can't be found, has no channels, or
    /// sets any of the channels just written.
    /// </summary>
    static void DetachBeam(ShowSession s, GroupState gs, IEnumerable<string> channelNames)
    {
        if (gs.BeamPalette == null) return;
        var palette = s.Patch.Palettes.Find("beam", gs.BeamPalette);
        if (palette?.Channels == null || channelNames.Any(palette.Channels.ContainsKey))
            gs.BeamPalette = null;
    }

    /// <summary>
    /// In parts mode the generic load runs first and the part load runs last, so the part's colour
    /// is what the sliders end on.
    /// </summary>
    void LoadSelectionIntoSliders()
    {
        LoadSelectionIntoSlidersCore();
        if (parts.Count > 0)                 // parts mode: end on the part loaded into the sliders
        {
            if (PartsTargeted) LoadPartIntoSliders();
            RefreshPartSwatches(true);       // also corrects "off" parts not shown in the editor
        }
    }
    void LoadSelectionIntoSlidersCore()
    {
        ShowSession? s = session();
        SceneState? scene = s?.EditScene(step());
        if (s == null || scene == null) return;
        List<string> targets = EffectiveTargets().ToList();
        // With zero or several targets nothing is loaded, and the sliders keep their current
        // values.
        if (targets.Count != 1) return;   // multi-choice: no load (all-nulls default)
        string target = targets[0];
        GroupState? gs = EntryOf(scene, target);
        var members = childrenOfGroup.TryGetValue(target, out var ms) ? ms : new List<string>();

        // Looks at the target's own entry first and then at its child groups' entries in order,
        // returning the first match.
        GroupState? Find(Func<GroupState, bool> match)
        {
            if (gs != null && match(gs)) return gs;
            foreach (string member in members)
            {
                GroupState? child = EntryOf(scene, member);
                if (child != null && match(child)) return child;
            }
            return null;
        }

        loadingSliders = true;
        try
        {
            if (gs != null)
            {
                // A stored dimmer from 0 to 1 becomes a percentage, and a missing dimmer reads as
                // 0.
                intensity.Value = Math.Clamp((gs.Dimmer ?? 0) * 100, 0, 100);
                if (gs.Rgb is { Length: 3 } rgbv)
                {
                    rS.Value = rgbv[0];
                    gS.Value = rgbv[1];
                    bS.Value = rgbv[2];
                }
            }
            // The remembered beam colour follows the entry's RGB. Failing that, in beam mode it
            // follows the sliders; in parts mode it is left alone, because the sliders hold part
            // colours.
            if (gs?.Rgb is { Length: 3 } rgb) globalRgb = (int[])rgb.Clone();
            else if (!PartsTargeted) globalRgb = new[] { (int)rS.Value, (int)gS.Value, (int)bS.Value };
            if (Find(g => g.Pan != null)?.Pan is double p) panS.Value = p * 100;
            if (Find(g => g.Tilt != null)?.Tilt is double t) tiltS.Value = t * 100;
            // readback the zoom exactly as the editor's width readout (n1.4): the zoom channel
            foreach (PatchedFixture fx in s.Patch.Resolve(target))
            {
                QlcMode? fm = s.Patch.ModeOf(fx);
                if (fm == null) continue;
                // Only the first fixture that has a zoom channel decides the value. A condensed
                // zoom is inverted, so a stored 255 reads as 0, while a stored 102 reads as 0.4
                // condensed or 0.6 otherwise.
                var (zoomIdx, zoomName, zoomCondensed) = ZonePlanner.FindZoomChannel(fm);
                if (zoomIdx >= 0)
                {
                    GroupState? zs = Find(g => g.Channels?.ContainsKey(zoomName) == true);
                    if (zs != null)
                        zoom.Value = zoomCondensed ? 1 - zs.Channels![zoomName] / 255.0 : zs.Channels![zoomName] / 255.0;
                    break;
                }
            }
            // readback the strobe: shutter value inside the strobe range -> knob left to right
            foreach (PatchedFixture fx in s.Patch.Resolve(target))
            {
                QlcMode? sm = s.Patch.ModeOf(fx);
                if (sm == null || !s.Patch.Definitions.TryGetValue(fx.Definition, out var sd)) continue;
                // Uses the first unlocked shutter channel that has a strobe range, in the fixture
                // type built for this definition and mode.
                AiChannel? sh = AiFixtureType.Build(fx.Definition + "|" + sm.Name, sd, sm).Channels.FirstOrDefault(c => c.Role == "shutter" && c.StrobeRange != null && !c.Locked);
                if (sh == null) continue;
                var (lo, hi) = sh.StrobeRange!.Value;
                double st = 0;
                GroupState? ss = Find(g => g.Channels?.ContainsKey(sh.Name) == true);
                if (ss != null)
                {
                    int sv = ss.Channels![sh.Name];
                    // A value inside the range maps linearly, so with lo 10, hi 30 and a stored 20
                    // the knob shows 0.5. A value outside the range leaves the knob at 0, and a
                    // range with a single value shows 1. A 255 on a channel named "Shutter" is the
                    // generic open, as SceneRenderer reads it, so the knob stays at 0.
                    bool open = sv == 255 && sh.Name.Equals("Shutter", StringComparison.OrdinalIgnoreCase);
                    if (!open && sv >= lo && sv <= hi) st = hi > lo ? (sv - lo) / (double)(hi - lo) : 1;
                }
                // The knob is also reset to 0 when no entry stores the shutter channel.
                strobe.Value = st;
                break;
            }
        }
        finally { loadingSliders = false; }
        UpdateSwatch();
    }

    /// <summary>
    /// If the step index is valid and that step's final scene is not the scene being edited, the
    /// final scene's groups come first, followed by the edited scene's groups. Otherwise the edited
    /// scene's groups are used alone.
    /// </summary>
    IEnumerable<GroupState> RingContext(ShowSession s, SceneState scene)
    {
        int i = step();
        if (i < 0 || i >= s.Show.Steps.Count || ReferenceEquals(s.Show.Steps[i].Final, scene))
            return scene.Groups;
        return s.Show.Steps[i].Final.Groups.Concat(scene.Groups);
    }

    /// <summary>Are part cells (All Cells or a sub-part) chosen as target?</summary>
    bool PartsTargeted => parts.Count > 0 && !parts[0].On && parts.Skip(1).Any(p => p.On);

    void InitParts()
    {
        partBox.Children.Add(new TextBlock { Text = Loc.T("Couleur de :"), FontSize = 12, Foreground = Brushes.Gray });
        partBox.Children.Add(partChips);
        var ringTitle = new TextBlock
        {
            Text = Loc.T("Intensité de la couronne"), FontSize = 11, Foreground = Muted,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,  // on the dimmer slider's line
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,  // caption never over the value
        };
        ringDimValue.Foreground = Light;
        var ringHead = new DockPanel();
        // The value label is docked right and added before the title, so the title fills the
        // remaining width.
        DockPanel.SetDock(ringDimValue, Dock.Right);           // single source of the %, reserved
        ringHead.Children.Add(ringDimValue);
        ringHead.Children.Add(ringTitle);
        ringFollow.Content = Loc.T("Comme le faisceau");
        ringFollow.Margin = new Avalonia.Thickness(0, 2, 0, 0);
        ringFollow.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
        ToolTip.SetTip(ringFollow, Loc.T("La couronne prend la couleur actuelle du faisceau"));
        ringRow.Children.Add(ringHead);
        ringRow.Children.Add(ringDim);
        partBox.Children.Add(ringRow);
        partBox.Children.Add(ringFollow);
        ringDim.PropertyChanged += (_, e) =>
        {
            if (e.Property != RangeBase.ValueProperty) return;
            // The ring dimmer runs from 0 to 255 and is shown as a percentage, so 128 shows "50
            // %". The label updates even during loads.
            ringDimValue.Text = $"{(int)(ringDim.Value * 100 / 255)} %";
            if (loadingSliders || ringDimName == null) return;
            // The channel name and value are captured now, so the throttled action writes what the
            // slider showed at this moment.
            string dn = ringDimName;
            int v = (int)ringDim.Value;
            Throttled("ringdim", () =>
            {
                // onlyWhereExists keeps targets without a ring-dimmer channel from gaining an
                // entry.
                ApplyExtraChannels(new[] { (dn, v) }, onlyWhereExists: true);
                RefreshPartSwatches(false);
            });
        };
        ringFollow.Click += (_, _) => RingFollowsFixture();
        // The label starts at "0 %" before any value change has fired.
        ringDimValue.Text = "0 %";
    }
}
