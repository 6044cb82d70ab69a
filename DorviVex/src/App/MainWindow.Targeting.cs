/*
 * Shows the venue's groups and fixtures as a tree of checkboxes and keeps the set of checked
 * targets. A fixture listed in several groups gets a checkbox under each of them, so every target
 * keeps a list of checkboxes and a list of tree items, and a change to one checkbox is copied to
 * the others. Checking or unchecking a group does the same to its fixtures, and unchecking a
 * fixture unchecks the groups that contain it. EffectiveTargets removes fixtures already covered
 * by a checked group, and SelectedFixtures resolves what is left into fixtures without duplicates.
 * Bulk operations set loadingUi so that OnSelectionChanged runs once at the end instead of once
 * per checkbox.
 */
using System.Windows;
using System.Windows.Controls;
using DorviVex.Core;
using DorviVex.Core.Files;

namespace DorviVex.App;

public partial class MainWindow
{
    // ---------------- sélection des cibles ----------------

    private void BuildTargetTree()
    {
        // Every map and the selection are reset, because the new checkboxes all start unchecked.
        TargetTree.Items.Clear();
        targetChecks.Clear(); groupsOfFixture.Clear(); childrenOfGroup.Clear();
        treeItemOf.Clear(); selectedTargets.Clear();
        if (patch is null) return;

        foreach (var g in patch.Venue.Groups)
        {
            // Map from a group name to its fixture ids, and the reverse map from a fixture id to
            // every group that lists it; Cascade and EffectiveTargets read both.
            childrenOfGroup[g.Name] = new List<string>(g.Fixtures);
            foreach (var id in g.Fixtures)
            {
                if (!groupsOfFixture.TryGetValue(id, out var l)) groupsOfFixture[id] = l = new();
                l.Add(g.Name);
            }
        }
        // Ids that appear in any group are matched case-insensitively; only the fixtures not in
        // this set are added at the top level below.
        var grouped = new HashSet<string>(patch.Venue.Groups.SelectMany(g => g.Fixtures),
            StringComparer.OrdinalIgnoreCase);

        foreach (var g in patch.Venue.Groups)
        {
            var gi = new TreeViewItem
            {
                Header = MakeTargetCheck(g.Name, g.Name, bold: true),
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE8, 0xE8, 0xEE)),
            };
            RegisterTreeItem(g.Name, gi);
            foreach (var id in g.Fixtures)
            {
                var f = patch.Venue.Fixtures.FirstOrDefault(x =>
                    string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
                // A listed id with no matching fixture is shown by its id.
                var fi = new TreeViewItem { Header = MakeTargetCheck(f?.Name ?? id, id, bold: false) };
                RegisterTreeItem(id, fi);
                gi.Items.Add(fi);
            }
            TargetTree.Items.Add(gi);
        }
        foreach (var f in patch.Venue.Fixtures.Where(f => !grouped.Contains(f.Id)))
        {
            var fi = new TreeViewItem { Header = MakeTargetCheck(f.Name, f.Id, bold: true) };
            RegisterTreeItem(f.Id, fi);
            TargetTree.Items.Add(fi);
        }
    }

    private void RegisterTreeItem(string target, TreeViewItem item)
    {
        if (!treeItemOf.TryGetValue(target, out var l)) treeItemOf[target] = l = new();
        l.Add(item);
    }

    private CheckBox MakeTargetCheck(string label, string target, bool bold)
    {
        var cb = new CheckBox
        {
            Content = label,
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE8, 0xE8, 0xEE)),
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            Margin = new Thickness(0, 1, 0, 1),
        };
        // The target is added before the mirroring check, so mirrored checkboxes also keep the set
        // correct. Only the checkbox the user clicked copies its state to the other boxes for the
        // same target and starts the cascade.
        cb.Checked += (_, _) =>
        {
            selectedTargets.Add(target);
            if (mirroring) return;
            mirroring = true; SetChecked(target, true); mirroring = false;
            Cascade(target, true);
            // During bulk changes (loadingUi) or cascades the caller raises a single
            // OnSelectionChanged itself.
            if (!loadingUi && !cascading) OnSelectionChanged();
        };
        cb.Unchecked += (_, _) =>
        {
            selectedTargets.Remove(target);
            if (mirroring) return;
            mirroring = true; SetChecked(target, false); mirroring = false;
            Cascade(target, false);
            if (!loadingUi && !cascading) OnSelectionChanged();
        };
        if (!targetChecks.TryGetValue(target, out var l)) targetChecks[target] = l = new();
        l.Add(cb);
        return cb;
    }

    private void Cascade(string target, bool on)
    {
        // Set checkboxes fire their own handlers, which call Cascade again; the flag stops this
        // nesting, so one click cascades a single level.
        if (cascading) return;
        if (childrenOfGroup.TryGetValue(target, out var kids))
        {
            // coche d'un groupe → ses projecteurs
            cascading = true;
            foreach (var k in kids) SetChecked(k, on);
            cascading = false;
        }
        else if (!on && groupsOfFixture.TryGetValue(target, out var gs))
        {
            // décoche d'un projo → sort des groupes qui l'incluent
            cascading = true;
            foreach (var g in gs)
            {
                if (GetChecked(g)) { SetChecked(g, false); selectedTargets.Remove(g); }
            }
            cascading = false;
        }
    }

    /// <summary>Coché ⇒ actif : un groupe l'emporte sur ses projecteurs.</summary>
    private IEnumerable<string> EffectiveTargets()
    {
        // Checked groups come first, then checked fixtures that are not groups and have no checked
        // group. With group A = {f1, f2} and f1, f2, f3 checked, the result is A, f3.
        foreach (var g in selectedTargets)
            if (childrenOfGroup.ContainsKey(g)) yield return g;
        foreach (var id in selectedTargets)
        {
            if (childrenOfGroup.ContainsKey(id)) continue;
            if (groupsOfFixture.TryGetValue(id, out var gs)
                && gs.Any(selectedTargets.Contains)) continue;   // son groupe est coché
            yield return id;
        }
    }

    private IEnumerable<PatchedFixture> SelectedFixtures()
    {
        if (patch is null) yield break;
        // A fixture reached through two checked groups is returned once; ids are compared
        // case-insensitively.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in EffectiveTargets())
            foreach (var f in patch.Resolve(t))
                if (seen.Add(f.Id)) yield return f;
    }

    private void OnSelectAll(object sender, RoutedEventArgs e)
    {
        if (patch is null) return;
        var grouped = new HashSet<string>(patch.Venue.Groups.SelectMany(g => g.Fixtures),
            StringComparer.OrdinalIgnoreCase);
        loadingUi = true;
        // The checkbox handlers still cascade while loadingUi is set, so checking a group also
        // checks its fixtures. Ungrouped fixtures are checked directly.
        foreach (var g in patch.Venue.Groups) SetChecked(g.Name, true);
        foreach (var f in patch.Venue.Fixtures.Where(f => !grouped.Contains(f.Id))) SetChecked(f.Id, true);
        loadingUi = false;
        OnSelectionChanged();
    }

    private void OnSelectNone(object sender, RoutedEventArgs e)
    {
        loadingUi = true;
        // Loops over a copy of the keys.
        foreach (var id in targetChecks.Keys.ToList()) SetChecked(id, false);
        loadingUi = false;
        OnSelectionChanged();
    }

    private void SelectGroup(string group, bool check)
    {
        if (patch is null) return;
        loadingUi = true;
        SetChecked(group, check);
        if (!check)
        {
            // décocher un groupe décoche aussi ses projecteurs : sinon ils
            // restent actifs (« un groupe l'emporte sur ses projecteurs »)
            // et le bouton donne l'impression de ne rien faire.
            var g = patch.Venue.Groups.FirstOrDefault(x =>
                string.Equals(x.Name, group, StringComparison.OrdinalIgnoreCase));
            if (g is not null)
                foreach (var id in g.Fixtures) SetChecked(id, false);
        }
        else if (childrenOfGroup.TryGetValue(group, out var kids))
        {
            // cocher un groupe coche aussi ses projecteurs
            foreach (var id in kids) SetChecked(id, true);
        }
        loadingUi = false;
        OnSelectionChanged();
    }

    // menu contextuel du panneau des cibles
    private ContextMenu BuildSelectionMenu()
    {
        var menu = new ContextMenu();
        var all = new MenuItem { Header = Loc.T("Tout sélectionner") };
        // The handlers do not read their event arguments, so null is passed.
        all.Click += (_, _) => OnSelectAll(this, null!);
        var none = new MenuItem { Header = Loc.T("Ne rien sélectionner") };
        none.Click += (_, _) => OnSelectNone(this, null!);
        menu.Items.Add(all);
        menu.Items.Add(none);

        if (patch is not null && patch.Venue.Groups.Count > 0)
        {
            menu.Items.Add(new Separator());
            foreach (var g in patch.Venue.Groups)
            {
                // Each menu item's closure captures the name of its own group.
                string gn = g.Name;
                var on = new MenuItem { Header = Loc.T("＋ sélectionner {0}", gn) };
                on.Click += (_, _) => SelectGroup(gn, true);
                var off = new MenuItem { Header = Loc.T("－ désélectionner {0}", gn) };
                off.Click += (_, _) => SelectGroup(gn, false);
                menu.Items.Add(on);
                menu.Items.Add(off);
            }
        }

        menu.Items.Add(new Separator());
        var imp = new MenuItem { Header = Loc.T("Importer la calibration ppshow (lyrescal.ini)…") };
        imp.Click += (_, _) => OnImportLyrescal();
        menu.Items.Add(imp);
        return menu;
    }

    private void OnSelectionChanged()
    {
        var effective = EffectiveTargets().ToList();
        // One target is shown by its name; several are shown by their count.
        SelLabel.Text = effective.Count switch
        {
            0 => Loc.T("Réglages — aucune sélection"),
            1 => Loc.T("Réglages — ") + effective[0],
            _ => Loc.T("Réglages — {0} cibles", effective.Count),
        };
        // The sliders, settings panel, final list and simulation are refreshed from the new
        // effective selection.
        LoadSelectionIntoSliders();
        UpdateSettingsPanel();
        RefreshFinalList();
        RefreshSim();
    }
}
