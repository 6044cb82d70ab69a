/*
 * Builds the right-click selection menu and keeps the target checks, the settings views and the
 * stage plan's selection in step. PlanPicked pulls the plan's picked keys into the checks.
 * OnSelectionChanged pushes the panel's selection back out through SetPlanSelection, and the
 * shared syncingPlan flag stops each side from echoing the other. Bulk check rewrites are
 * bracketed by loadingUi, and every path ends by refreshing the label, sliders, final list and
 * tree expansion. Static swatches, brushes, a channel-name pattern and a per-part UI record are
 * kept alongside.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Qlc;
using DorviVex.Core.Render;

namespace DorviVex.Mac;

public sealed partial class ScenePanel : DockPanel
{
    /// <summary>
    /// A fresh menu is built on every right-click, so the group entries always match the venue's
    /// current groups, with one add and one remove entry per group.
    /// </summary>
    public ContextMenu BuildSelectionMenu()
    {
        var menu = new ContextMenu();
        var all = new MenuItem { Header = Loc.T("Tout sélectionner") };
        all.Click += (_, _) => OnSelectAll();
        var none = new MenuItem { Header = Loc.T("Ne rien sélectionner") };
        none.Click += (_, _) => OnSelectNone();
        menu.Items.Add(all);
        menu.Items.Add(none);
        var session = this.session();
        if (session != null && session.Patch.Venue.Groups.Count > 0)
        {
            menu.Items.Add(new Separator());
            foreach (var g in session.Patch.Venue.Groups)
            {
                var name = g.Name;
                var addMi = new MenuItem { Header = Loc.T("＋ sélectionner {0}", name) };
                addMi.Click += (_, _) => SelectGroup(name, true);
                var remMi = new MenuItem { Header = Loc.T("－ désélectionner {0}", name) };
                remMi.Click += (_, _) => SelectGroup(name, false);
                menu.Items.Add(addMi);
                menu.Items.Add(remMi);
            }
        }
        // The import entry appears only when ImportLyrescal is set; the click invokes the delegate
        // read when the menu was built.
        var imp = ImportLyrescal;
        if (imp != null)
        {
            menu.Items.Add(new Separator());
            var imMi = new MenuItem { Header = Loc.T("Importer la calibration ppshow (lyrescal.ini)…") };
            imMi.Click += (_, _) => imp();
            menu.Items.Add(imMi);
        }
        return menu;
    }

    public void AttachSelectionMenu(Control c)
    {
        // Without a session no menu opens and the event is left unhandled.
        c.ContextRequested += (_, e) =>
        {
            var session = this.session();
            if (session == null) return;
            BuildSelectionMenu().Open(c);
            e.Handled = true;
        };
    }

    private void PlanPicked()
    {
        // syncingPlan is set while this panel is pushing its own selection to the plan, so
        // returning here breaks the plan-to-panel-to-plan loop.
        if (syncingPlan || PlanSelection == null || session() == null) return;
        // The picked keys are snapshotted before any check is touched.
        var picked = PlanSelection().ToList();
        loadingUi = true;
        foreach (var key in targetChecks.Keys.ToList()) SetChecked(key, false);
        selectedTargets.Clear();
        foreach (var key in picked) { selectedTargets.Add(key); SetChecked(key, true); }
        loadingUi = false;
        SyncParentChecks();
        // With syncingPlan raised, OnSelectionChanged neither moves the group picker nor pushes
        // the selection back to the plan it came from; finally clears the flag even if a refresh
        // throws.
        syncingPlan = true;
        try { OnSelectionChanged(); } finally { syncingPlan = false; }
        ExpandSelectionInTree();
    }

    private void OnSelectionChanged()
    {
        // For example, three selected targets give the header plus "3 cibles", and a single one
        // appends that target's key.
        var effective = EffectiveTargets().ToList();
        selLabel.Text = effective.Count switch
        {
            0 => Loc.T("Réglages — aucune sélection"),
            1 => Loc.T("Réglages — ") + effective[0],
            _ => Loc.T("Réglages — {0} cibles", effective.Count),
        };
        if (!syncingPlan)
        {
            // The first selected key that is a group drives the picker, which is set to the
            // dictionary's own spelling of that key, matched case-insensitively.
            var groupKey = selectedTargets.FirstOrDefault(childrenOfGroup.ContainsKey);
            if (groupKey != null && !Equals(groupPick.SelectedItem, groupKey))
            {
                syncingGroupPick = true;
                groupPick.SelectedItem = childrenOfGroup.Keys.FirstOrDefault(k => string.Equals(k, groupKey, StringComparison.OrdinalIgnoreCase));
                syncingGroupPick = false;
            }
        }
        LoadSelectionIntoSliders();
        UpdateSettingsPanel();
        RefreshFinalList();
        if (!syncingPlan)
        {
            var s = session();
            if (s != null && SetPlanSelection != null)
            {
                syncingPlan = true;
                // The plan receives fixture ids resolved from the selection, not the target keys
                // themselves.
                try { SetPlanSelection(SelectedFixtures(s, false).Select(f => f.Id)); }
                finally { syncingPlan = false; }
            }
        }
    }

    /// <summary>
    /// Replaces the checks with the given targets, then runs the full change path, which also
    /// pushes to the plan because syncingPlan is not raised here.
    /// </summary>
    private void CheckOnly(IEnumerable<string> targets)
    {
        loadingUi = true;
        foreach (var key in targetChecks.Keys.ToList()) SetChecked(key, false);
        selectedTargets.Clear();
        foreach (var key in targets) SetChecked(key, true);
        loadingUi = false;
        OnSelectionChanged();
        ExpandSelectionInTree();
    }

    // ---- colour swatches ----------------------------------

    private static readonly (string Name, string Hex)[] Swatches =
    {
        ("Blanc", "#FFFFFF"), ("Blanc chaud", "#FFD9A0"),
        ("Rouge", "#FF0000"), ("Orange", "#FF7A00"), ("Ambre", "#FFB000"), ("Jaune", "#FFFF00"),
        ("Vert", "#00FF00"), ("Cyan", "#00FFFF"), ("Bleu", "#0000FF"), ("Violet", "#8000FF"),
        ("Magenta", "#FF00FF"), ("Rose", "#FF5FA0"),
    };

    private static readonly IBrush Muted = new SolidColorBrush(Color.FromRgb(154, 154, 165));
    private static readonly IBrush Light = new SolidColorBrush(Color.FromRgb(232, 232, 238));

    // "Red 1", "White 2 Dimmer" (not "Pan Fine"/"Intensity Nonlin"), matched case-insensitively.
    static readonly System.Text.RegularExpressions.Regex CellChannelRx =
        new(@"^(Red|Green|Blue|White)\s*(\d+)(?:\s+Dimmer)?$", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Holds one part's key and channel map with its chip, swatch and label; On is the only member
    /// that can change after construction.
    /// </summary>
    private sealed class PartUi(string key, Dictionary<string, string> chans, ToggleButton chip, Border swatch, TextBlock label)
    {
        public string Key { get; } = key;
        public Dictionary<string, string> Chans { get; } = chans;
        public bool On;
        public ToggleButton Chip { get; } = chip;
        public Border Swatch { get; } = swatch;
        public TextBlock Label { get; } = label;
    }

    /// <summary>
    /// Same colour as Light, kept as a separate brush.
    /// </summary>
    private static readonly IBrush TreeFg = new SolidColorBrush(Color.FromRgb(232, 232, 238));
}
