/*
 * Manages the colour-part chips of the editor, writes colours and extra channel values into the
 * edited group states, creates fixture groups and lists, creates and duplicates trajectory files.
 * Each chip wraps a PartUi whose Chans maps colour components to channel names, and parts[0]
 * serves as the "all" chip. Clicking a chip updates the On flags and loads the shown colour into
 * the RS/GS/BS sliders through DisplayEntry and PartRgb. ApplyPaletteToCells and
 * ApplyExtraChannels write values into the states of EffectiveTargets and their member groups.
 * They then refresh the swatches, final list and simulation, and either recompile the edited
 * effect or mark the document dirty.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Qlc;

namespace DorviVex.App;

public partial class MainWindow
{
    /// <summary>
    /// Builds a toggle chip holding a bordered swatch and a label, wraps both in a PartUi, and
    /// appends it to parts and to the chip panel. Call order matters because OnPartClicked treats
    /// the first part added as the "all" chip.
    /// </summary>
    private void AddPart(string key, string label, Dictionary<string, string> chans, string tip)
    {
        var swatch = new Border
        {
            Width = 14, Height = 14, CornerRadius = new CornerRadius(3), VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 5, 0), BorderBrush = new SolidColorBrush(Color.FromRgb(69, 69, 79)), BorderThickness = new Thickness(1),
        };
        var text = new TextBlock { Text = label, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Foreground = SystemColors.ControlTextBrush };
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(swatch);
        content.Children.Add(text);
        var chip = new ToggleButton { Content = content, Padding = new Thickness(6, 2, 6, 2), Margin = new Thickness(0, 0, 4, 4), ToolTip = tip };
        var part = new PartUi(key, chans, chip, swatch, text);
        // The lambda captures part, which is why the PartUi is created before the handler is
        // attached.
        chip.Click += (_, _) => OnPartClicked(part);
        parts.Add(part);
        partChips.Children.Add(chip);
    }

    private void OnPartClicked(PartUi p)
    {
        // The "all" chip is whatever sits at index 0, so it must have been added first.
        PartUi all = parts[0];
        if (ReferenceEquals(p, all))
        {
            // Clicking "all" switches every other chip off and leaves only "all" on.
            foreach (PartUi o in parts) o.On = ReferenceEquals(o, all);
        }
        else
        {
            // Toggling a specific part always clears "all", but if no specific part is left on,
            // "all" comes back. So at least one chip is on after any click, for example turning
            // ring off when it was the only one on.
            p.On = !p.On;
            all.On = false;
            if (!parts.Skip(1).Any(o => o.On)) all.On = true;
        }
        // The ToggleButton has already flipped itself on click; this overwrites its check state
        // from On so the visuals match the rules above.
        foreach (PartUi o in parts) o.Chip.IsChecked = o.On;
        LoadPartIntoSliders();
    }

    /// <summary>
    /// Returns channel indexes for the red, green, blue and white intensity presets, keeping a
    /// channel only when its name has no digit. A channel named "Red" is kept and one named "Red 1"
    /// is not; a preset the mode lacks gives -1 and is skipped.
    /// </summary>
    private static HashSet<int> OwnColourIndexes(QlcMode mode)
    {
        var own = new HashSet<int>();
        foreach (string preset in new[] { "IntensityRed", "IntensityGreen", "IntensityBlue", "IntensityWhite" })
        {
            int i = mode.IndexByPreset(preset);
            if (i >= 0 && !mode.Channels[i].Channel.Name.Any(char.IsDigit)) own.Add(i);
        }
        return own;
    }

    /// <summary>
    /// Chooses the state whose colours are displayed, scanning effective targets in order. It
    /// returns at once on the first state that holds the ring dim channel. Otherwise it takes the
    /// first state holding any part channel, else the first matched state. It gives null when
    /// EditGroups is null or no target has a state.
    /// </summary>
    private GroupState? DisplayEntry()
    {
        List<GroupState>? groups = EditGroups();
        if (groups == null) return null;
        // Union of every channel name mapped by the non-"all" parts, compared case-insensitively.
        var partChans = parts.Where(p => p.Key != "all").SelectMany(p => p.Chans.Values).ToHashSet(StringComparer.OrdinalIgnoreCase);
        GroupState? first = null, coloured = null;
        foreach (string t in EffectiveTargets())
        {
            GroupState? g = groups.FirstOrDefault(x => string.Equals(x.Group, t, StringComparison.OrdinalIgnoreCase));
            if (g == null) continue;
            first ??= g;
            if (ringDimName != null && g.Channels?.ContainsKey(ringDimName) == true) return g;
            if (coloured == null && g.Channels?.Keys.Any(partChans.Contains) == true) coloured = g;
        }
        return coloured ?? first;
    }

    /// <summary>
    /// Per component, uses the entry's value for the part's mapped channel, else the global slider
    /// value. With Chans {"Red":"R2"}, entry {"R2":200} and globalRgb {10,20,30}, the result is
    /// {200,20,30}.
    /// </summary>
    private int[] PartRgb(PartUi p, GroupState? entry)
    {
        int Comp(string comp, int glob)
        {
            int v = 0;
            // v starts at 0 because the null-conditional call may not run, in which case the out
            // argument is never assigned.
            return p.Chans.TryGetValue(comp, out string? ch) && entry?.Channels?.TryGetValue(ch, out v) == true ? v : glob;
        }
        // For "all" the globalRgb array itself is returned, not a new array.
        if (p.Key == "all") return globalRgb;
        return new[] { Comp("Red", globalRgb[0]), Comp("Green", globalRgb[1]), Comp("Blue", globalRgb[2]) };
    }

    /// <summary>
    /// True only for a specific part when the entry holds at least one of that part's channels.
    /// </summary>
    private static bool HasOwnColour(PartUi p, GroupState? entry) =>
        p.Key != "all" && entry?.Channels is Dictionary<string, int> chans && p.Chans.Values.Any(chans.ContainsKey);

    /// <summary>
    /// Loads the first chip that is on into the sliders; loadingUi is raised only while the three
    /// slider values are written.
    /// </summary>
    private void LoadPartIntoSliders()
    {
        PartUi? on = parts.FirstOrDefault(p => p.On);
        if (on == null) return;
        int[] rgb = PartRgb(on, DisplayEntry());
        loadingUi = true;
        RS.Value = rgb[0];
        GS.Value = rgb[1];
        BS.Value = rgb[2];
        loadingUi = false;
        UpdateSwatch();
    }

    /// <summary>
    /// With syncDim set, copies the ring dim value (0 when absent) into the ringDim slider and
    /// shows it as a percentage: 128 gives 128*100/255, about 50 %.
    /// </summary>
    private void RefreshPartSwatches(bool syncDim = false)
    {
        if (parts.Count == 0) return;
        GroupState? entry = DisplayEntry();
        if (syncDim && ringDimName is string dimName)
        {
            int dim = 0;
            entry?.Channels?.TryGetValue(dimName, out dim);
            loadingUi = true;
            ringDim.Value = dim;
            loadingUi = false;
            ringDimValue.Text = Loc.T("{0:0} %", dim * 100.0 / 255.0);
        }
        foreach (PartUi p in parts)
        {
            int[] rgb = PartRgb(p, entry);
            // Values are cast straight to byte, so components are expected to lie in 0–255.
            p.Swatch.Background = new SolidColorBrush(Color.FromRgb((byte)rgb[0], (byte)rgb[1], (byte)rgb[2]));
            if (p.Key == "ring")
                p.Label.Text = ringDimName != null && (int)ringDim.Value == 0 ? Loc.T("Couronne (éteinte)") : Loc.T("Couronne");
        }
        PartUi? ring = parts.FirstOrDefault(p => p.Key == "ring");
        // The follow-fixture button is shown only when the ring has its own channels in the
        // displayed state.
        ringFollow.Visibility = ring != null && HasOwnColour(ring, entry) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Paints r, g, b into the channels of each active specific part; "all" contributes nothing, so
    /// with only "all" on, values stays empty and the method returns unchanged.
    /// </summary>
    private void ApplyPaletteToCells(int r, int g, int b)
    {
        List<GroupState>? groups = EditGroups();
        if (groups == null || selectedTargets.Count == 0 || patch == null) return;
        List<PartUi> active = parts.Where(p => p.Key != "all" && p.On).ToList();
        var values = new List<(string Name, int Value)>();
        foreach (PartUi p in active)
        {
            if (p.Chans.TryGetValue("Red", out string? red)) values.Add((red, r));
            if (p.Chans.TryGetValue("Green", out string? green)) values.Add((green, g));
            if (p.Chans.TryGetValue("Blue", out string? blue)) values.Add((blue, b));
            // White takes the smallest component: (255,128,64) writes 64.
            if (p.Chans.TryGetValue("White", out string? white)) values.Add((white, Math.Min(r, Math.Min(g, b))));
        }
        if (values.Count == 0) return;
        // When the ring is among the active parts, Paint sets its dim channel to 255 if missing or
        // 0, so the newly coloured ring is lit.
        string? lightRing = active.Any(p => p.Key == "ring") ? ringDimName : null;

        // A target qualifies when at least one of its resolved fixtures has a mode containing any
        // of the channels being written.
        bool Carries(string target) =>
            patch.Resolve(target).Any(fx => patch.ModeOf(fx) is QlcMode mode && values.Any(v => mode.IndexByName(v.Name) >= 0));

        GroupState? Find(string id) =>
            groups.FirstOrDefault(x => string.Equals(x.Group, id, StringComparison.OrdinalIgnoreCase));

        void Paint(GroupState gs)
        {
            gs.Channels ??= new Dictionary<string, int>();
            foreach (var (name, value) in values) gs.Channels[name] = value;
            if (lightRing != null && (!gs.Channels.TryGetValue(lightRing, out int dim) || dim == 0)) gs.Channels[lightRing] = 255;
            DetachBeam(gs, values.Select(v => v.Name));
        }

        foreach (string target in EffectiveTargets().ToList())
        {
            if (!Carries(target)) continue;
            childrenOfGroup.TryGetValue(target, out List<string>? members);
            GroupState? entry = Find(target);
            if (entry == null)
            {
                entry = new GroupState { Group = target };
                // A new state is inserted before the first existing state of any of the group's
                // members; if none exists, it is appended.
                int at = members == null ? -1 : groups.FindIndex(x => members.Contains(x.Group, StringComparer.OrdinalIgnoreCase));
                if (at >= 0) groups.Insert(at, entry);
                else groups.Add(entry);
            }
            Paint(entry);
            // Members are painted only if they already hold channels, Rgb or a palette and carry
            // the channels. Members without a state are never created here.
            if (members != null)
                foreach (string id in members)
                    if (Find(id) is GroupState member && (member.Channels != null || member.Rgb != null || member.ColorPalette != null) && Carries(id))
                        Paint(member);
        }
        RefreshPartSwatches(true);
        RefreshFinalList();
        RefreshSim();
        // While an effect is being edited it is recompiled instead of being marked dirty.
        if (editingEffect != null) { Recompile(); return; }
        MarkDirty();
    }

    /// <summary>
    /// Removes the ring's channels from each target and its members so PartRgb falls back to the
    /// global colour. It then reloads the sliders and swatches without syncing the dim.
    /// </summary>
    private void RingFollowsFixture()
    {
        List<GroupState>? groups = EditGroups();
        if (groups == null || patch == null || parts.FirstOrDefault(p => p.Key == "ring") == null) return;

        GroupState? Find(string id) =>
            groups.FirstOrDefault(x => string.Equals(x.Group, id, StringComparison.OrdinalIgnoreCase));

        void Follow(GroupState? gs)
        {
            if (gs?.Channels == null) return;
            foreach (string ch in parts.First(p => p.Key == "ring").Chans.Values) gs.Channels.Remove(ch);
        }

        foreach (string target in EffectiveTargets())
        {
            Follow(Find(target));
            if (childrenOfGroup.TryGetValue(target, out List<string>? members))
                foreach (string id in members) Follow(Find(id));
        }
        LoadPartIntoSliders();
        RefreshPartSwatches(false);
        RefreshFinalList();
        RefreshSim();
        if (editingEffect != null) { Recompile(); return; }
        MarkDirty();
    }

    /// <summary>
    /// Removes every channel that matches CellChannelRx, belongs to a "cell…" part, or is an
    /// own-colour or macro name. Removing a macro sets macroCleared. The keys are copied with
    /// ToList first because the dictionary is modified during the loop.
    /// </summary>
    private void ClearCellOverrides(GroupState gs)
    {
        Dictionary<string, int>? chans = gs.Channels;
        if (chans == null || chans.Count <= 0) return;
        var extra = parts.Where(p => p.Key.StartsWith("cell", StringComparison.Ordinal)).SelectMany(p => p.Chans.Values).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (string name in chans.Keys.Where(k => CellChannelRx.IsMatch(k) || extra.Contains(k) || ownColourNames.Contains(k) || macroNames.Contains(k)).ToList())
        {
            if (macroNames.Contains(name)) macroCleared = true;
            chans.Remove(name);
        }
    }

    private void ApplyExtraChannel(string channelName, int value) =>
        ApplyExtraChannels(new[] { (channelName, value) }, false);

    /// <summary>
    /// True only when gs resolves to at least one fixture and every one of them is also covered by
    /// another state carrying Rgb or a palette.
    /// </summary>
    private bool ColouredElsewhere(List<GroupState> groups, GroupState gs)
    {
        if (patch == null) return false;
        var mine = patch.Resolve(gs.Group).Select(f => f.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var coloured = groups.Where(o => !ReferenceEquals(o, gs) && (o.Rgb != null || o.ColorPalette != null))
            .SelectMany(o => patch.Resolve(o.Group)).Select(f => f.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return mine.Count > 0 && mine.All(coloured.Contains);
    }

    /// <summary>
    /// Writes the given channel values into each effective target, creating a missing state at the
    /// end of the list. With onlyWhereExists, targets whose fixtures lack all of the channels are
    /// skipped.
    /// </summary>
    private void ApplyExtraChannels(IReadOnlyList<(string, int)> values, bool onlyWhereExists = false)
    {
        List<GroupState>? groups = EditGroups();
        if (groups == null || selectedTargets.Count == 0 || values.Count == 0) return;
        foreach (string target in EffectiveTargets())
        {
            if (onlyWhereExists)
            {
                if (patch == null) continue;
                if (!patch.Resolve(target).Any(fx => patch.ModeOf(fx) is QlcMode mode && values.Any(v => mode.IndexByName(v.Item1) >= 0))) continue;
            }
            GroupState? entry = groups.FirstOrDefault(x => string.Equals(x.Group, target, StringComparison.OrdinalIgnoreCase));
            if (entry == null)
            {
                entry = new GroupState { Group = target };
                groups.Add(entry);
            }
            entry.Channels ??= new Dictionary<string, int>();
            foreach (var (name, value) in values) entry.Channels[name] = value;
            DetachBeam(entry, values.Select(x => x.Item1));
            // Children get the values only when they already have a Channels dictionary, and the
            // onlyWhereExists check is not applied to them.
            if (childrenOfGroup.TryGetValue(target, out List<string>? children))
            {
                foreach (string id in children)
                {
                    GroupState? child = groups.FirstOrDefault(x => string.Equals(x.Group, id, StringComparison.OrdinalIgnoreCase));
                    if (child?.Channels == null) continue;
                    foreach (var (name, value) in values) child.Channels[name] = value;
                    DetachBeam(child, values.Select(x => x.Item1));
                }
            }
        }
        RefreshFinalList();
        RefreshSim();
        if (editingEffect != null) { Recompile(); return; }
        MarkDirty();
    }

    /// <summary>
    /// Adds a group of the selected fixtures whose name must not match, ignoring case, any existing
    /// group name or fixture id.
    /// </summary>
    private void OnCreateGroup(object sender, RoutedEventArgs e)
    {
        if (patch == null || venuePath == null) return;
        List<string> ids = SelectedFixtures().Select(f => f.Id).ToList();
        if (ids.Count == 0) { MessageBox.Show(Loc.T("Sélectionnez d'abord les fixtures du futur groupe."), "DorviVex"); return; }
        string? name = PromptText(Loc.T("Nouveau groupe"), Loc.T("Nom du groupe ({0} fixtures) :", ids.Count), "");
        if (string.IsNullOrWhiteSpace(name)) return;
        if (patch.Venue.Groups.Any(g => g.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            || patch.Venue.Fixtures.Any(f => f.Id.Equals(name, StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show(Loc.T("Ce nom existe déjà."), "DorviVex");
            return;
        }
        patch.Venue.Groups.Add(new FixtureGroup { Name = name, Fixtures = ids });
        try
        {
            JsonStore.Save(venuePath, patch.Venue, pretty: true);
            venueRevision++;
            NoteChange();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, Loc.T("Enregistrement du patch")); }
        // The patch UI is reloaded whether or not the save succeeded.
        ReloadPatchUi();
    }

    /// <summary>
    /// Rebuilds the list sorted case-insensitively and reselects the previous name if it still
    /// exists.
    /// </summary>
    private void RefreshTrajList()
    {
        if (TrajList == null) return;
        string? prev = TrajList.SelectedItem as string;
        TrajList.Items.Clear();
        if (TrajDir is string d)
            foreach (string n in Trajectory.ListNames(d).OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
                TrajList.Items.Add(n);
        if (prev != null && TrajList.Items.Contains(prev)) TrajList.SelectedItem = prev;
    }

    /// <summary>
    /// Create a trajectory from the CURRENT selection: the lyres selected now are the targets,
    /// their current state is the first keyframe. Nothing is added to the final list — a
    /// trajectory isn't a scene group. Editing immediately follows (timeline authoring mode).
    /// </summary>
    private void OnCreateTrajectory(object sender, RoutedEventArgs e)
    {
        if (selectedTargets.Count == 0) { MessageBox.Show(Loc.T("Cochez d'abord les lyres (ou groupes) de la trajectoire et placez-les : ") + Loc.T("leur état devient la première image clé."), "DorviVex"); return; }
        if (TrajDir is not string dir) return;
        string? name = PromptText(Loc.T("Nouvelle trajectoire"), Loc.T("Nom de la trajectoire :"), "");
        if (string.IsNullOrWhiteSpace(name)) return;
        // Drops characters invalid in file names, so "a/b" becomes "ab".
        name = string.Concat(name.Trim().Split(Path.GetInvalidFileNameChars()));
        if (File.Exists(Trajectory.PathFor(dir, name))) { MessageBox.Show(Loc.T("Une trajectoire porte déjà ce nom."), "DorviVex"); return; }
        var traj = new Trajectory { Name = name, Targets = EffectiveTargets().ToList() };
        // The only keyframe at time 0 is the scene built from the current selection.
        traj.Keys.Add(new TrajectoryKey { Time = 0, State = BuildSceneFromSelection() });
        Directory.CreateDirectory(dir);
        JsonStore.Save(Trajectory.PathFor(dir, name), traj, pretty: false);
        RefreshTrajList();
        TrajList!.SelectedItem = name;
        EnterTrajectoryMode(traj);
    }

    private void OnEditTrajectory(object sender, MouseButtonEventArgs e)
    {
        if (TrajList!.SelectedItem is not string name || TrajDir is not string dir) return;
        var traj = Trajectory.TryLoad(dir, name);
        if (traj == null) { MessageBox.Show(Loc.T("Trajectoire illisible."), "DorviVex"); return; }
        EnterTrajectoryMode(traj);
    }

    /// <summary>
    /// Passes null event args, which OnEditTrajectory does not read.
    /// </summary>
    private void OnEditTrajectoryMenu(object sender, RoutedEventArgs e) => OnEditTrajectory(this, null!);

    /// <summary>
    /// Copy an existing trajectory under a new name: same keyframes, targets and durations
    /// — a fast way to derive a variant. The copy is saved alongside (never overwrites) and is
    /// NOT opened in the editor.
    /// </summary>
    private void OnDuplicateTrajectory(object sender, RoutedEventArgs e)
    {
        if (TrajList!.SelectedItem is not string name || TrajDir is not string dir) return;
        string? copy = PromptText(Loc.T("Dupliquer la trajectoire"), Loc.T("Nom de la copie de « {0} » :", name), name + " (copie)");
        if (string.IsNullOrWhiteSpace(copy)) return;
        copy = string.Concat(copy.Trim().Split(Path.GetInvalidFileNameChars()));
        // A copy name equal to the source, ignoring case, cancels silently.
        if (copy.Equals(name, StringComparison.OrdinalIgnoreCase)) return;
        if (File.Exists(Trajectory.PathFor(dir, copy))) { MessageBox.Show(Loc.T("Une trajectoire porte déjà ce nom."), "DorviVex"); return; }
        Trajectory? source = Trajectory.TryLoad(dir, name);
        if (source == null) { MessageBox.Show(Loc.T("Trajectoire illisible."), "DorviVex"); return; }
        // Only the loaded object is renamed; the source file is left untouched and the copy is
        // written under the new path.
        source.Name = copy;
        try { JsonStore.Save(Trajectory.PathFor(dir, copy), source, pretty: false); }
        catch (Exception ex) { MessageBox.Show(ex.Message, Loc.T("Duplication")); return; }
        AppLog.Info("trajectoire", Loc.T("« {0} » dupliquée en « {1} »", name, copy));
        RefreshTrajList();
        TrajList!.SelectedItem = copy;
    }

    /// <summary>Delete key on the list.</summary>
    private void OnTrajListKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Delete) { OnDeleteTrajectory(sender, e); e.Handled = true; }
    }
}
