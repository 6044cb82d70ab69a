/*
 * Backs the scene editor's target and colour controls. A tree of checkboxes sets the selected
 * targets, and those become write targets for colour changes. Colours are written into each
 * target's GroupState entry in the edited scene, and the sliders, swatches and final-state list
 * are then redrawn from that entry. Handlers share the `loadingUi`, `loadingSliders`, `mirroring`
 * and `cascading` flags, which stop the handlers they trigger from re-entering or from raising
 * selection events in the middle of an update. After each scene edit the code calls
 * `EditSceneChanged` and then refreshes the views.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using SkiaSharp;
using DorviVex.Core;
using DorviVex.Core.Render;
using DorviVex.Core.Files;

namespace DorviVex.Mac;

public sealed partial class ScenePanel
{
    /// <summary>
    /// Returns the colour stored for one part, falling back to the global colour for each component
    /// the entry lacks. Each component looks up the part's channel name for that colour, then that
    /// channel's value in the entry. For example, with `Chans` Red→"R1", entry channels {R1:200}
    /// and `globalRgb` {10,20,30}, the result is {200,20,30}. The "all" part returns `globalRgb`
    /// itself rather than a new array.
    /// </summary>
    private int[] PartRgb(PartUi p, GroupState? entry) {
            string? Key(string comp) => p.Chans.TryGetValue(comp, out var ch) ? ch : null;
            int Comp(string comp, int glob) {
                var k = Key(comp);
                return k != null && entry?.Channels?.TryGetValue(k, out var cv) == true ? cv : glob;
            }
            if (p.Key == "all") return globalRgb;
            return new[] { Comp("Red", globalRgb[0]), Comp("Green", globalRgb[1]), Comp("Blue", globalRgb[2]) };
        }

        /// <summary>
        /// True when the entry holds a value for at least one of the part's channels. Null channels
        /// and the "all" part always give false.
        /// </summary>
        private static bool HasOwnColour(PartUi p, GroupState? entry) {
            if (p.Key == "all") return false;
            var ch = entry?.Channels;
            return ch != null && p.Chans.Values.Any(ch.ContainsKey);
        }

        /// <summary>Charge les sliders/colorpicker sur la première partie comptant pour la cible, pour
        /// afficher SA couleur (et non la moyenne globale).</summary>
        private void LoadPartIntoSliders() {
            // Only the first part that is switched on drives the sliders. With no active part the
            // sliders keep their current values.
            var first = parts.FirstOrDefault(p => p.On);
            if (first == null) return;
            var rgb = PartRgb(first, DisplayEntry());
            // `loadingSliders` is raised so that setting the slider values programmatically is not
            // treated as a user edit. `UpdateSwatch` runs once, after all three values are set.
            loadingSliders = true;
            rS.Value = rgb[0]; gS.Value = rgb[1]; bS.Value = rgb[2];
            loadingSliders = false; UpdateSwatch();
        }

        /// <summary>Pastille + libellé de chaque partie comptant pour la cible : affiche sa couleur
        /// réellement enregistrée (pas la moyenne globale). Le réglage de la couronne s'affiche aussi sur
        /// son curseur s'il en a un (<paramref name="syncDim"/>).</summary>
        private void RefreshPartSwatches(bool syncDim = false) {
            if (parts.Count == 0) return;
            var entry = DisplayEntry();
            // Only runs when asked and the fixture has a dedicated ring dimmer channel. A missing
            // value shows as 0, and the percentage uses integer division, so 128 shows as "50 %".
            if (syncDim && ringDimName is { } dimName) {
                int dim = entry?.Channels?.TryGetValue(dimName, out var v) == true ? v : 0;
                loadingSliders = true; ringDim.Value = dim; loadingSliders = false;
                ringDimValue.Text = $"{dim * 100 / 255} %";
            }
            foreach (var p in parts) {
                var rgb = PartRgb(p, entry);
                // The components are cast straight to byte, so stored values are expected to be in
                // 0–255.
                p.Swatch.Background = new SolidColorBrush(Color.FromRgb((byte)rgb[0], (byte)rgb[1], (byte)rgb[2]));
                // The ring label reads the dimmer slider, so with `syncDim` it reflects the value
                // just loaded.
                if (p.Key == "ring")
                    p.Label.Text = ringDimName != null && (int)ringDim.Value == 0
                        ? Loc.T("Couronne (éteinte)")
                        : Loc.T("Couronne");
            }
            // The "link ring" control is only shown when the ring part has channels of its own in
            // the entry, because only then is there anything to unlink.
            ringFollow.IsVisible = parts.FirstOrDefault(p => p.Key == "ring") is { } ring && HasOwnColour(ring, entry);
        }

        /// <summary>Applique une couleur RVB (le blanc prend le minimum des trois) aux canaux des parties
        /// actives, sur chaque cible d'écriture et, pour un groupe, sur ses membres déjà colorés.</summary>
        private void ApplyPaletteToCells(int r, int g, int b) {
            var session = this.session(); if (session == null) return;
            var scene = session.EditScene(step());
            if (scene == null) { report(Loc.T("Aucune scène sélectionnée.")); return; }
            if (NoTargets()) return;
            // The "all" part has no channels of its own to write, so it is left out. Only parts
            // that are switched on receive the colour.
            var active = parts.Where(p => p.Key != "all" && p.On).ToList();

            var values = new List<(string Channel, int Value)>();
            foreach (var p in active) {
                if (p.Chans.TryGetValue("Red", out var cr)) values.Add((cr, r));
                if (p.Chans.TryGetValue("Green", out var cg)) values.Add((cg, g));
                if (p.Chans.TryGetValue("Blue", out var cb)) values.Add((cb, b));
                // White is the smallest of the three components. For example, 255,128,64 writes 64
                // to white.
                if (p.Chans.TryGetValue("White", out var cw)) values.Add((cw, Math.Min(r, Math.Min(g, b))));
            }
            // None of the active parts has a colour channel, so nothing is written and no change
            // is signalled.
            if (values.Count == 0) return;

            // The ring's dimmer name is passed on only when the ring part is among those being
            // coloured, so the ring can be lit along with its colour.
            var lightRing = active.Any(p => p.Key == "ring") ? ringDimName : null;
            foreach (var target in WriteTargets(session).ToList()) {
                // Targets rejected by `TakesPalette` are skipped, as are their members.
                if (!TakesPalette(session, target, values)) continue;
                childrenOfGroup.TryGetValue(target, out var members);
                var parent = EntryOf(scene, target);
                if (parent == null) {
                    parent = new GroupState { Group = target };
                    // A new group entry goes just before the first existing entry of one of its
                    // members, matched case-insensitively. If no member has an entry, it is
                    // appended at the end.
                    int at = members == null
                        ? -1
                        : scene.Groups.FindIndex(x => members.Contains(x.Group, StringComparer.OrdinalIgnoreCase));
                    if (at >= 0) scene.Groups.Insert(at, parent); else scene.Groups.Add(parent);
                }
                WritePalette(parent, values, lightRing, asMember: false);
                if (members != null) {
                    foreach (var f in members) {
                        var fe = EntryOf(scene, f);
                        // Members get the colour only if they already carry colour data (channels,
                        // RGB or a colour palette). Members with no colour setting are left
                        // without an entry change.
                        if (fe != null && (fe.Channels != null || fe.Rgb != null || fe.ColorPalette != null)) {
                            if (TakesPalette(session, f, values)) WritePalette(fe, values, lightRing, asMember: true);
                        }
                    }
                }
            }
            // The scene is flagged as changed once, after all targets are written. The list and
            // swatches are then redrawn, with the ring dimmer re-read from the entry.
            session.EditSceneChanged(step(), "channels");
            RefreshFinalList();
            RefreshPartSwatches(syncDim: true);
        }

        /// <summary>Une cible prend la couleur des parties si au moins une de ses fixtures a l'un de
        /// ces canaux : les autres ne reçoivent pas d'entrée vide.</summary>
        private static bool TakesPalette(ShowSession s, string target, List<(string Channel, int Value)> values) =>
            s.Patch.Resolve(target).Any(fx => s.Patch.ModeOf(fx) is { } m && values.Any(v => m.IndexByName(v.Channel) >= 0));

        /// <summary>Écrit les canaux des parties dans une entrée ; la couronne colorée est allumée si son
        /// canal dédié est absent ou à zéro. Une cible (pas un membre) sans gradation prend celle du curseur.</summary>
        private void WritePalette(GroupState gs, List<(string Channel, int Value)> values, string? lightRing, bool asMember) {
            gs.Channels ??= new Dictionary<string, int>();
            foreach (var (ch, v) in values) gs.Channels[ch] = v;
            if (lightRing != null && gs.Channels.GetValueOrDefault(lightRing) == 0) gs.Channels[lightRing] = 255;
            if (!asMember) gs.Dimmer ??= intensity.Value / 100;
        }

        private bool NoTargets() {
            var session = this.session();
            // Reports to the user and returns true only when a session exists and has no write
            // target. With no session it returns false, and callers bail out on their own null
            // checks.
            if (session != null && WriteTargets(session).Count == 0) {
                report(Loc.T("Sélectionnez d'abord des projecteurs ou un groupe dans la scène.")); return true;
            }
            return false;
        }

        /// <summary>« Lier couronne » : retire le canal dédié de la couronne et les canaux de cellule
        /// des cibles et de leurs membres, pour qu'elle suive de nouveau les cellules.</summary>
        private void RingFollowsFixture() {
            var session = this.session(); if (session == null) return;
            var scene = session.EditScene(step()); if (scene == null) return;
            if (NoTargets()) return;
            // Does nothing for fixtures whose parts have no ring.
            if (parts.FirstOrDefault(p => p.Key == "ring") == null) return;
            void Process(GroupState? entry) {
                if (entry?.Channels == null) return;
                if (ringDimName != null) entry.Channels.Remove(ringDimName);
                // The matching keys are copied to a list first, because the dictionary cannot be
                // changed while it is being enumerated.
                foreach (var k in entry.Channels.Keys.Where(k => CellChannelRx.IsMatch(k) || ownColourNames.Contains(k)).ToList())
                    entry.Channels.Remove(k);
            }
            // Both the target's own entry and each member's entry are cleared, so a group's
            // members do not keep ring or cell colours that would override the group.
            foreach (var target in WriteTargets(session)) {
                Process(EntryOf(scene, target));
                if (childrenOfGroup.TryGetValue(target, out var members))
                    foreach (var cell in members) Process(EntryOf(scene, cell));
            }
            session.EditSceneChanged(step(), "channels");
            RefreshFinalList();
            // The sliders are reloaded because the part's stored colour has just been removed, so
            // they now show the global fallback.
            LoadPartIntoSliders();
            RefreshPartSwatches();
        }

        /// <summary>
        /// Retire d'une entrée les canaux « cellule » (canaux R/V/B des cellules, canaux des parties
        /// cellule, canaux dédiés et macros), et note si une macro a été retirée.
        /// </summary>
        private void ClearCellOverrides(GroupState gs) {
            var ch = gs.Channels; if (ch == null || ch.Count == 0) return;
            // Channel names of every part whose key starts with "cell" are gathered
            // case-insensitively. This catches cell channels that `CellChannelRx` does not match.
            var extra = new HashSet<string>(parts.Where(p => p.Key.StartsWith("cell", StringComparison.Ordinal)).SelectMany(p => p.Chans.Values),
                                            StringComparer.OrdinalIgnoreCase);
            foreach (var k in ch.Keys.Where(k => CellChannelRx.IsMatch(k) || extra.Contains(k) || ownColourNames.Contains(k) || macroNames.Contains(k)).ToList()) {
                // `macroCleared` is only ever set to true here, never reset, so it stays set if
                // any entry lost a macro.
                if (macroNames.Contains(k)) macroCleared = true;
                ch.Remove(k);
            }
        }

        /// <summary>
        /// Contenu de l'état final : une ligne par fixture ou groupe présent dans cette salle, avec ses
        /// valeurs explicites ; les réglages de fixtures absentes sont seulement comptés.
        /// </summary>
        private void RefreshFinalList() {
            // `finalListGroups` holds only the shown entries, in display order. The trailing
            // "hidden" line in `lines` has no matching entry in it.
            finalListGroups.Clear();
            var lines = new List<string>();
            var entry = this.session()?.EditScene(step());
            if (entry != null) {
                int hidden = 0;
                foreach (var gs in entry.Groups) {
                    // Absent de cette salle : l'état reste dans le show mais n'est pas affiché.
                    if (!targetChecks.ContainsKey(gs.Group)) { hidden++; continue; }
                    finalListGroups.Add(gs);
                    var bits = new List<string>();
                    // The dimmer is a 0–1 fraction shown as a percent: 0.5 shows as "50 %". Pan
                    // and tilt are scaled the same way without a unit.
                    if (gs.Dimmer is { } d) bits.Add($"{d * 100:0} %");
                    if (gs.Rgb is { Length: 3 } c) bits.Add(Loc.T("RVB {0},{1},{2}", c[0], c[1], c[2]));
                    if (gs.Pan is { } pan) bits.Add($"pan {pan * 100:0}");
                    if (gs.Tilt is { } tilt) bits.Add($"tilt {tilt * 100:0}");
                    if (gs.Channels is { Count: >0 } ch) bits.Add(string.Join(" ", ch.Select(kv => $"{kv.Key}={kv.Value}")));
                    // Only the palette ids that are set are listed, in colour, position, beam
                    // order.
                    var palIds = new[] { gs.ColorPalette, gs.PositionPalette, gs.BeamPalette }.Where(x => x != null).ToList();
                    if (palIds.Count > 0) bits.Add("[" + string.Join(", ", palIds) + "]");
                    // A "► " marker flags entries whose group or fixture is in the current tree
                    // selection.
                    var tick = selectedTargets.Contains(gs.Group) ? "► " : "   ";
                    lines.Add(tick + gs.Group + " — " + string.Join(" · ", bits));
                }
                if (hidden > 0) lines.Add(Loc.T("   ({0} réglage(s) de fixtures absentes de cette salle — conservés dans le show, non joués)", hidden));
            }
            finalList.ItemsSource = lines;
        }

        private void OnRemoveFromFinal() {
            var session = this.session();
            var st = session?.EditScene(step());
            if (st == null || selectedTargets.Count == 0) return;
            // Removes entries for every selected name, including fixtures that also sit inside a
            // selected group, not just the effective targets.
            st.Groups.RemoveAll(g => selectedTargets.Contains(g.Group));
            session!.EditSceneChanged(step(), "remove");
            RefreshFinalList();
            RefreshPartSwatches(syncDim: true);
        }

        /// <summary>
        /// Retire de l'état final le réglage de toute fixture/groupe que cette salle ne possède pas.
        /// </summary>
        private void OnPurgeAbsentFromFinal() {
            var session = this.session();
            var st = session?.EditScene(step());
            if (st == null) return;
            // Entries are kept only if their name has a checkbox in the tree. The return value
            // counts what was dropped.
            int removed = st.Groups.RemoveAll(g => !targetChecks.ContainsKey(g.Group));
            // When nothing was dropped, the scene is not flagged as changed and the list is not
            // redrawn.
            if (removed == 0) { report(Loc.T("État final : aucune fixture absente")); return; }
            AppLog.Info("scène", Loc.T("{0} réglage(s) de fixtures absentes de la salle retirés de l'état final", removed));
            session!.EditSceneChanged(step(), "purge");
            RefreshFinalList();
        }

        /// <summary>Construit l'arbre des cibles d'écriture (groupes de fixtures + fixtures), à cocher
        /// et/ou sélectionner par couleur. Reconstruit quand la liste des fixtures/groupes change.</summary>
        private void BuildTargetTree(ShowSession? s) {
            // The signature covers group names with their member ids, plus fixture ids with their
            // names, so the tree is rebuilt only when these change. With no session the signature
            // is empty.
            var sig = s == null ? "" : string.Join("|", s.Patch.Venue.Groups.Select(g => g.Name + ":" + string.Join(",", g.Fixtures))) + "#" + string.Join("|", s.Patch.Venue.Fixtures.Select(f => f.Id + ":" + f.Name));
            if (sig == treeSignature) return;
            treeSignature = sig;
            // The selection is copied before the maps are cleared, so it can be checked again in
            // the new tree.
            var keep = selectedTargets.ToList();
            tree.Items.Clear(); targetChecks.Clear(); groupsOfFixture.Clear(); childrenOfGroup.Clear(); treeItemOf.Clear(); selectedTargets.Clear();
            groupPick.ItemsSource = s?.Patch.Venue.Groups.Select(g => g.Name).ToList() ?? new List<string>();
            if (s == null) return;
            var patch = s.Patch;
            foreach (var g in patch.Venue.Groups) {
                childrenOfGroup[g.Name] = new List<string>(g.Fixtures);
                // Builds the reverse map from fixture id to every group that contains it. A
                // fixture in several groups is listed under each one.
                foreach (var f in g.Fixtures) (groupsOfFixture.TryGetValue(f, out var l) ? l : (groupsOfFixture[f] = new List<string>())).Add(g.Name);
            }
            // Fixtures that belong to any group appear only under their groups. The rest are added
            // at the top level after the groups.
            var grouped = new HashSet<string>(patch.Venue.Groups.SelectMany(g => g.Fixtures), StringComparer.OrdinalIgnoreCase);
            foreach (var g in patch.Venue.Groups) {
                var gn = new TreeViewItem { Header = MakeTargetCheck(g.Name, g.Name, bold: true) };
                RegisterTreeItem(g.Name, gn);
                foreach (var id in g.Fixtures) {
                    var fx = patch.Venue.Fixtures.FirstOrDefault(f => string.Equals(f.Id, id, StringComparison.OrdinalIgnoreCase));
                    // If a group lists an id with no matching fixture, the id itself becomes the
                    // label.
                    var fi = new TreeViewItem { Header = MakeTargetCheck(fx?.Name ?? id, id, bold: false) };
                    RegisterTreeItem(id, fi);
                    gn.Items.Add(fi);
                }
                tree.Items.Add(gn);
            }
            foreach (var f in patch.Venue.Fixtures.Where(f => !grouped.Contains(f.Id))) {
                var fi = new TreeViewItem { Header = MakeTargetCheck(f.Name, f.Id, bold: true) };
                RegisterTreeItem(f.Id, fi);
                tree.Items.Add(fi);
            }
            // Old selections are checked again with `loadingUi` raised. Their handlers still
            // refill `selectedTargets` and cascade, but no selection-changed event fires during
            // the rebuild.
            loadingUi = true;
            foreach (var k in keep) SetChecked(k, true);
            loadingUi = false;
        }

        /// <summary>Une cible peut apparaître plusieurs fois dans l'arbre (seule ou dans un ou plusieurs
        /// groupes) : on garde chacune de ses entrées.</summary>
        private void RegisterTreeItem(string target, TreeViewItem item) {
            // Entries are kept in a list per target, because the same fixture can appear under
            // several groups.
            if (!treeItemOf.TryGetValue(target, out var l)) treeItemOf[target] = l = new List<TreeViewItem>();
            l.Add(item);
        }

        /// <summary>Une case de l'arbre : la cocher met à jour la sélection, ses autres exemplaires et
        /// la cascade groupe/fixtures.</summary>
        private CheckBox MakeTargetCheck(string label, string target, bool bold) {
            var cb = new CheckBox { Content = label, Foreground = TreeFg, FontSize = 12, MinHeight = 22, Padding = new Avalonia.Thickness(4, 0, 0, 0), FontWeight = bold ? FontWeight.SemiBold : FontWeight.Normal };
            cb.IsCheckedChanged += (_, _) => {
                bool check = cb.IsChecked == true;
                // `selectedTargets` is updated before the `mirroring` check, so every copy of the
                // checkbox keeps it in step, including copies changed by the mirror.
                if (check) selectedTargets.Add(target); else selectedTargets.Remove(target);
                if (mirroring) return;
                // Checking a target's other copies fires their handlers too. `mirroring` makes
                // them stop after updating the selection, so there is no recursion and no repeat
                // cascade.
                mirroring = true; SetChecked(target, check); mirroring = false;   // même fixture, autre branche
                Cascade(target, check);
                // The selection-changed event is raised only for a direct user change, never while
                // loading or while a cascade is changing other boxes.
                if (!loadingUi && !cascading) OnSelectionChanged();
            };
            if (!targetChecks.TryGetValue(target, out var l)) targetChecks[target] = l = new List<CheckBox>();
            l.Add(cb);
            return cb;
        }

        private void SetChecked(string target, bool on) { if (targetChecks.TryGetValue(target, out var l)) foreach (var cb in l) cb.IsChecked = on; }
        /// <summary>
        /// Only the first copy is read, which relies on the mirroring keeping every copy in the
        /// same state.
        /// </summary>
        private bool GetChecked(string target) => targetChecks.TryGetValue(target, out var l) && l.Count > 0 && l[0].IsChecked == true;

        /// <summary>Cocher un groupe coche/décoche ses fixtures ; décocher une fixture dans un groupe décoche ce groupe.</summary>
        private void Cascade(string target, bool on) {
            // The guard stops nested cascades: member checkboxes changed below fire handlers that
            // would call `Cascade` again.
            if (cascading) return; cascading = true;
            if (childrenOfGroup.TryGetValue(target, out var kids)) { foreach (var k in kids) SetChecked(k, on); }
            else if (!on && groupsOfFixture.TryGetValue(target, out var gs)) {
                // Unchecking a fixture unchecks each checked group that contains it. The group
                // name is also removed from `selectedTargets` explicitly.
                foreach (var g in gs) if (GetChecked(g)) { SetChecked(g, false); selectedTargets.Remove(g); }
            }
            cascading = false;
        }

        /// <summary>Un groupe devient actif (renvoyé par EffectiveTargets) dès que toutes ses fixtures
        /// sont cochées : on coche alors le groupe.</summary>
        private void SyncParentChecks() {
            // `cascading` is raised so that checking a group here does not cascade back down or
            // raise selection events.
            cascading = true;
            foreach (var (tgt, kids) in childrenOfGroup)
                if (kids.Count > 0 && kids.All(GetChecked) && !GetChecked(tgt)) { SetChecked(tgt, true); selectedTargets.Add(tgt); }
            cascading = false;
        }

        private void ExpandSelectionInTree() {
            bool first = true;
            foreach (var t in selectedTargets.ToList()) {
                if (groupsOfFixture.TryGetValue(t, out var gs))
                    foreach (var g in gs) if (treeItemOf.TryGetValue(g, out var gi)) foreach (var n in gi) n.IsExpanded = true;
                // Only the first selected target with a tree item is scrolled into view.
                if (first && treeItemOf.TryGetValue(t, out var ti) && ti.Count > 0) { ti[0].BringIntoView(); first = false; }
            }
        }

        /// <summary>Cibles d'écriture effectives : les groupes cochés entièrement, plus les fixtures
        /// cochées qui n'appartiennent pas à un groupe déjà pris en entier.</summary>
        private IEnumerable<string> EffectiveTargets() {
            // Every selected group is yielded first. For example, with group G {A,B} selected and
            // fixture C checked on its own, the result is G then C.
            foreach (var t in selectedTargets) if (childrenOfGroup.ContainsKey(t)) yield return t;          // un groupe complet
            foreach (var f in selectedTargets)
                if (!childrenOfGroup.ContainsKey(f)
                    && !(groupsOfFixture.TryGetValue(f, out var gs) && gs.Any(selectedTargets.Contains))) yield return f; // fixture hors groupe coché
        }

        private List<string> WriteTargets(ShowSession s) {
            var et = EffectiveTargets().ToList();
            if (et.Count > 0) return et;
            // Rien de coché dans l'arbre : repli sur les cibles de la scène clé, s'il y en a.
            return s.KeyScene != null && s.KeyTargets.Count > 0 ? new List<string>(s.KeyTargets) : new List<string>();
        }

        private List<PatchedFixture> SelectedFixtures(ShowSession s, bool allWhenNone) {
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var list = new List<PatchedFixture>();
            var et = EffectiveTargets().ToList();
            // With no selection, `allWhenNone` decides between every fixture in the venue and an
            // empty list.
            if (et.Count == 0) return allWhenNone ? s.Patch.Venue.Fixtures.ToList() : list;
            foreach (var t in et)
                foreach (var f in s.Patch.Resolve(t))
                    if (ids.Add(f.Id)) list.Add(f);
            return list;
        }

    private void OnSelectAll() {
        var s = session(); if (s == null) return;
        var grouped = new HashSet<string>(s.Patch.Venue.Groups.SelectMany(g => g.Fixtures), StringComparer.OrdinalIgnoreCase);
        // Groups are checked, which cascades to their members, and then ungrouped fixtures are
        // checked, all under `loadingUi`, so only one selection event is raised at the end.
        loadingUi = true;
        foreach (var g in s.Patch.Venue.Groups) SetChecked(g.Name, true);
        foreach (var f in s.Patch.Venue.Fixtures.Where(f => !grouped.Contains(f.Id))) SetChecked(f.Id, true);
        loadingUi = false;
        OnSelectionChanged();
    }

    private void OnSelectNone() {
        loadingUi = true;
        foreach (var k in targetChecks.Keys.ToList()) SetChecked(k, false);
        // The set is cleared explicitly as well, in case it holds names with no checkbox, such as
        // those kept from an older tree.
        selectedTargets.Clear();
        loadingUi = false;
        OnSelectionChanged();
    }

    /// <summary>Coche/décoche un groupe exactement (sélection multiple) : tout décocher vide toutes les
    /// fixtures de ce groupe.</summary>
    private void SelectGroup(string group, bool check) {
        var s = session(); if (s == null) return;
        loadingUi = true;
        SetChecked(group, check);   // la cascade coche/décoche ses fixtures et met à jour selectedTargets
        if (!check) {
            // Les fixtures du groupe sont aussi décochées une à une.
            var venue = s.Patch.Venue.Groups.FirstOrDefault(x => string.Equals(x.Name, group, StringComparison.OrdinalIgnoreCase));
            if (venue != null) foreach (var fid in venue.Fixtures) SetChecked(fid, false);
        } else if (childrenOfGroup.TryGetValue(group, out var kids)) foreach (var k in kids) SetChecked(k, true);
        loadingUi = false;
        // A single selection event is raised after the whole change.
        OnSelectionChanged();
    }
}
