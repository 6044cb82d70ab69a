/*
 * Shows every fixture whose Manual flag is set as a card of controls that write straight into that
 * fixture's ManualLevels array, and calls the onChanged callback after each edit. The add combo
 * turns a fixture manual, and the Retirer button turns it back. Rebuild discards and recreates
 * every card from the current patch, so it runs after adding, removing, recalling a preset or
 * rebinding. The card layout is picked in this order: a single-channel fixture whose id contains
 * "shutter", any other single-channel fixture, a winch with Position and Speed channels, then
 * plain sliders. Global presets keep copies of the levels per fixture id in Venue.ManualPresets
 * and copy them back on recall.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Render;

namespace DorviVex.App;

/// <summary>
/// Fenêtre de contrôle manuel : rend des fixtures « manuelles » (imposées en permanence par les
/// curseurs, indépendamment des scènes) — pour le treuil (position/vitesse), les alims lyre,
/// les shutters, etc. Sans risque pour la production : une fixture n'est manuelle que si on la coche.
/// </summary>
public sealed class ManualControlWindow : Window
{
    /// <summary>
    /// Static brushes are shared by every instance of the window and by every card it builds.
    /// </summary>
    private static readonly Brush Muted = new SolidColorBrush(Color.FromRgb(154, 154, 165));
    private static readonly Brush Fg = new SolidColorBrush(Color.FromRgb(232, 232, 238));

    private PatchRuntime patch;                    // pas readonly : Rebind() peut échanger le patch
    /// <summary>
    /// Invoked after every level or flag change, including every tick of a dragged slider.
    /// </summary>
    private readonly Action onChanged;
    private readonly StackPanel list = new();
    /// <summary>
    /// Lists only the ids of fixtures that are not manual yet, and FillAddCombo refills it after
    /// each change.
    /// </summary>
    private readonly ComboBox addCombo = new() { MinWidth = 260, Margin = new Thickness(6, 0, 6, 0), FontSize = 12 };

    public ManualControlWindow(PatchRuntime patch, Action onChanged, ImageSource? icon = null)
    {
        this.patch = patch;
        this.onChanged = onChanged;
        Title = Loc.T("Contrôles manuels"); Width = 560; Height = 620; MinWidth = 420; MinHeight = 360;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(30, 30, 36)); Foreground = Fg; FontSize = 12;
        if (icon != null) Icon = icon;

        var root = new DockPanel { Margin = new Thickness(12) };
        var hint = new TextBlock
        {
            Text = Loc.T("Les fixtures « manuelles » ne sont plus pilotées par les scènes : leurs canaux sont ") +
                   Loc.T("imposés en permanence par cette fenêtre (treuil, alim lyre, shutters…)."),
            TextWrapping = TextWrapping.Wrap, Foreground = Muted, Margin = new Thickness(0, 0, 0, 8)
        };
        DockPanel.SetDock(hint, Dock.Top);
        root.Children.Add(hint);

        var addRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        addRow.Children.Add(new TextBlock { Text = Loc.T("Rendre manuelle :"), Foreground = Muted, VerticalAlignment = VerticalAlignment.Center });
        FillAddCombo();
        var add = new Button { Content = Loc.T("+ Ajouter"), Padding = new Thickness(8, 2, 8, 2) };
        add.Click += (_, _) =>
        {
            if (addCombo.SelectedItem is not string id) return;
            // Reads this.patch when the click happens, so after Rebind the button acts on the new
            // patch.
            var fx = this.patch.Venue.Fixtures.FirstOrDefault(f => f.Id == id);
            if (fx == null) return;
            fx.Manual = true;
            // The ??= keeps any existing array. Retirer never clears ManualLevels, so removing a
            // fixture and adding it back restores its old levels. Rebuild then corrects the array
            // length if it is wrong.
            fx.ManualLevels ??= new int[ChannelCount(fx)];
            FillAddCombo(); Rebuild(); Changed();
        };
        addRow.Children.Add(addCombo); addRow.Children.Add(add);
        DockPanel.SetDock(addRow, Dock.Top);
        root.Children.Add(addRow);

        // Presets globaux sur toutes les fixtures manuelles (état du treuil + alim lyre + shutters…). Jusqu'à 3 slots.
        var presetBar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        presetBar.Children.Add(new TextBlock { Text = Loc.T("Presets :"), Foreground = Muted, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        for (int s = 0; s < 3; s++)
        {
            // The for loop variable is shared by every iteration, so each closure needs its own
            // copy. Without it, all six buttons would see s == 3.
            int slot = s;
            var recall = new Button { Content = Loc.T("Rappeler {0}", s + 1), Padding = new Thickness(6, 2, 6, 2), Margin = new Thickness(0, 0, 3, 0) };
            recall.Click += (_, _) => RecallPreset(slot);
            var store = new Button { Content = Loc.T("Mémoriser {0}", s + 1), Padding = new Thickness(6, 2, 6, 2), Margin = new Thickness(0, 0, 10, 0) };
            store.Click += (_, _) => StorePreset(slot);
            presetBar.Children.Add(recall); presetBar.Children.Add(store);
        }
        DockPanel.SetDock(presetBar, Dock.Top);
        root.Children.Add(presetBar);

        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = list };
        root.Children.Add(scroll);
        Content = root;
        // Gives focus back to the owner window once this one closes.
        Closed += (_, _) => Owner?.Activate();
        Rebuild();
    }

    private void FillAddCombo()
    {
        addCombo.Items.Clear();
        foreach (var f in patch.Venue.Fixtures.Where(f => !f.Manual).OrderBy(f => f.Id)) addCombo.Items.Add(f.Id);
    }

    /// <summary>Bascule la fenêtre sur un nouveau patch runtime (apply à chaud) : reconstruit tout,
    /// sans changer l'owner ni la position de la fenêtre.</summary>
    public void Rebind(PatchRuntime newPatch)
    {
        // Receiving the same instance keeps the current cards and combo as they are.
        if (ReferenceEquals(newPatch, patch)) return;
        patch = newPatch;
        FillAddCombo();
        Rebuild();
    }

    /// <summary>
    /// A fixture with no resolved mode counts as one channel.
    /// </summary>
    private int ChannelCount(PatchedFixture fx) => patch.ModeOf(fx)?.Channels.Count ?? 1;
    private void Changed() => onChanged();

    private void Rebuild()
    {
        list.Children.Clear();
        // Sorting by id keeps the cards in a stable order between rebuilds.
        var manual = patch.Venue.Fixtures.Where(f => f.Manual).OrderBy(f => f.Id).ToList();

        Button Big(string txt, Action click)
        {
            var b = new Button { Content = txt, Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 0, 6, 0), MinWidth = 130 };
            b.Click += (_, _) => click();
            return b;
        }

        if (manual.Count == 0)
        {
            list.Children.Add(new TextBlock { Text = Loc.T("Aucune fixture manuelle. Ajoutez-en une ci-dessus."), Foreground = Muted, Margin = new Thickness(0, 8, 0, 0) });
            return;
        }
        foreach (var fx in manual)
        {
            var mode = patch.ModeOf(fx);
            int n = mode?.Channels.Count ?? 1;
            // Resizes the levels to the channel count and keeps the leading values. For example, 4
            // stored levels on a 6-channel mode keep the first 4 and add 2 zeros, while 6 levels
            // on a 4-channel mode drop the last 2.
            if (fx.ManualLevels == null || fx.ManualLevels.Length != n) { var old = fx.ManualLevels; fx.ManualLevels = new int[n]; if (old != null) Array.Copy(old, fx.ManualLevels, Math.Min(old.Length, n)); }

            var card = new Border { Background = new SolidColorBrush(Color.FromRgb(38, 38, 44)), CornerRadius = new CornerRadius(5),
                                    Padding = new Thickness(8), Margin = new Thickness(0, 0, 0, 8) };
            var box = new StackPanel();

            var head = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
            var remove = new Button { Content = Loc.T("Retirer"), Padding = new Thickness(6, 1, 6, 1) };
            remove.Click += (_, _) => { fx.Manual = false; FillAddCombo(); Rebuild(); Changed(); };
            DockPanel.SetDock(remove, Dock.Right);
            head.Children.Add(remove);
            // The universe is shown 1-based, so Universe 0 displays as U1.
            head.Children.Add(new TextBlock { Text = Loc.T("{0}  (U{1} @{2}, {3} canaux)", fx.Id, fx.Universe + 1, fx.Address, n), FontWeight = FontWeights.Bold });
            box.Children.Add(head);

            // Filled by MakeSlider and Fader as they build each control. Channels that get no
            // slider stay null.
            var sliders = new Slider[n];

            int FindChannel(string nm)
            {
                // Returns the first case-insensitive name match, or -1 when there is no mode or no
                // match.
                if (mode == null) return -1;
                for (int c = 0; c < mode.Channels.Count; c++)
                    if (mode.Channels[c].Channel.Name.Equals(nm, StringComparison.OrdinalIgnoreCase)) return c;
                return -1;
            }

            Slider MakeSlider(int i)
            {
                var row = new DockPanel { Margin = new Thickness(0, 1, 0, 1) };
                // Channels without a mode entry are labelled by their 1-based index.
                string nm = mode != null && i < mode.Channels.Count ? mode.Channels[i].Channel.Name : $"canal {i + 1}";
                row.Children.Add(new TextBlock { Text = nm, Width = 130, Foreground = Muted, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
                var val = new TextBlock { MinWidth = 34, Foreground = Fg, VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Right };
                DockPanel.SetDock(val, Dock.Right);
                row.Children.Add(val);
                var s = new Slider { Minimum = 0, Maximum = 255, Value = fx.ManualLevels[i], VerticalAlignment = VerticalAlignment.Center };
                // The slider value is a double and is truncated to an int before it is stored and
                // shown.
                s.ValueChanged += (_, e) => { fx.ManualLevels[i] = (int)e.NewValue; val.Text = ((int)e.NewValue).ToString(); Changed(); };
                val.Text = fx.ManualLevels[i].ToString();
                row.Children.Add(s);
                box.Children.Add(row);
                return sliders[i] = s;
            }

            int posIdx = FindChannel("Position");
            int fineIdx = FindChannel("Position fine");
            int spdIdx = FindChannel("Speed");

            // The branches are checked in order, so a one-channel fixture whose id contains
            // "shutter" lands here and every other one-channel fixture falls through to the power
            // branch.
            if (fx.Id.Contains("shutter", StringComparison.OrdinalIgnoreCase) && n == 1)
            {
                // Shutter : bascule AUTO/MANUEL et ouverture/fermeture en un clic.
                var shutterRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
                // Refresh reads both buttons, so they are declared first. Refresh first runs only
                // after both are assigned.
                Button autoB = null!, ocB = null!;
                void Refresh()
                {
                    autoB.Content = fx.ManualAuto ? "Mode : AUTO" : "Mode : MANUEL";
                    // Any level from 128 to 255 shows as open.
                    ocB.Content = fx.ManualLevels[0] >= 128 ? "OUVERT" : Loc.T("FERMÉ");
                    // In AUTO mode the open/close button is disabled.
                    ocB.IsEnabled = !fx.ManualAuto;
                }
                autoB = Big("", () => { fx.ManualAuto = !fx.ManualAuto; Refresh(); Changed(); });
                // Toggles the channel between its two extremes. For example, 100 is below 128, so
                // it becomes 255, and 200 becomes 0.
                ocB = Big("", () => { fx.ManualLevels[0] = fx.ManualLevels[0] >= 128 ? 0 : 255; Refresh(); Changed(); });
                Refresh();
                shutterRow.Children.Add(autoB);
                shutterRow.Children.Add(ocB);
                box.Children.Add(shutterRow);
            }
            else if (n == 1)
            {
                // Alim (un seul canal) : boutons sous/hors tension + curseur.
                Slider? power = null;
                var powerRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
                // The buttons set the slider's Value, so its ValueChanged handler stores the level
                // and calls Changed. The power variable is assigned just below, before any click
                // can happen.
                powerRow.Children.Add(Big("Sous tension (255)", () => power!.Value = 255));
                powerRow.Children.Add(Big("Hors tension (0)", () => power!.Value = 0));
                box.Children.Add(powerRow);
                power = MakeSlider(0);
            }
            else if (posIdx >= 0 && spdIdx >= 0)
            {
                // Treuil : faders verticaux position/vitesse, zéro/stop et positions mémorisées.
                var faders = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 6), HorizontalAlignment = HorizontalAlignment.Center };

                // Builds a vertical 0–255 fader bound to the level at index i and records it in
                // the sliders array.
                Slider Fader(int i, string lbl)
                {
                    var col = new StackPanel { Margin = new Thickness(0, 0, 28, 0), HorizontalAlignment = HorizontalAlignment.Center };
                    col.Children.Add(new TextBlock { Text = lbl, Foreground = Muted, HorizontalAlignment = HorizontalAlignment.Center });
                    var valTxt = new TextBlock { Foreground = Fg, HorizontalAlignment = HorizontalAlignment.Center, Text = fx.ManualLevels[i].ToString() };
                    var s = new Slider { Orientation = Orientation.Vertical, Height = 180, Minimum = 0, Maximum = 255, Value = fx.ManualLevels[i],
                                         HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 4) };
                    s.ValueChanged += (_, e) => { fx.ManualLevels[i] = (int)e.NewValue; valTxt.Text = ((int)e.NewValue).ToString(); Changed(); };
                    col.Children.Add(s);
                    col.Children.Add(valTxt);
                    faders.Children.Add(col);
                    return sliders[i] = s;
                }

                var pos = Fader(posIdx, "Position");
                var spd = Fader(spdIdx, Loc.T("Vitesse"));
                box.Children.Add(faders);

                var cmdRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 4), HorizontalAlignment = HorizontalAlignment.Center };
                // Position goes through its fader's handler. The fine channel has no control in
                // this branch, so it is written directly and Changed is called a second time.
                cmdRow.Children.Add(Big(Loc.T("Zéro"), () =>
                {
                    pos.Value = 0;
                    if (fineIdx >= 0) { fx.ManualLevels[fineIdx] = 0; Changed(); }
                }));
                // Moves the speed fader to 255, and its handler stores and reports the level.
                cmdRow.Children.Add(Big(Loc.T("Stop"), () => spd.Value = 255));
                box.Children.Add(cmdRow);

                // Three stored winch positions per fixture, created the first time the winch card
                // is shown.
                fx.WinchPresets ??= new int[3];
                for (int v = 0; v < 3; v++)
                {
                    int slot = v;
                    var presetRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 1, 0, 1) };
                    var vTxt = new TextBlock { MinWidth = 40, Foreground = Muted, VerticalAlignment = VerticalAlignment.Center, Text = fx.WinchPresets[slot].ToString() };
                    // Recalling moves the position fader, so the level update goes through its
                    // ValueChanged handler.
                    presetRow.Children.Add(Big($"Rappeler {v + 1}", () => pos.Value = fx.WinchPresets[slot]));
                    presetRow.Children.Add(Big(Loc.T("Mémoriser {0}", v + 1), () =>
                    {
                        // Stores the fader's current value truncated to an int and refreshes the
                        // label next to the buttons.
                        fx.WinchPresets[slot] = (int)pos.Value;
                        vTxt.Text = fx.WinchPresets[slot].ToString();
                        Changed();
                    }));
                    presetRow.Children.Add(vTxt);
                    box.Children.Add(presetRow);
                }

                // The remaining channels get plain sliders. Position fine is skipped, so in this
                // layout only Zéro can set it.
                for (int c = 0; c < n; c++)
                    if (c != posIdx && c != spdIdx && c != fineIdx) MakeSlider(c);
            }
            else
            {
                // Covers multi-channel fixtures without both Position and Speed, and any fixture
                // whose mode is unknown.
                for (int c = 0; c < n; c++) MakeSlider(c);
            }
            card.Child = box;
            list.Children.Add(card);
        }
    }

    /// <summary>Capture le niveau courant de toutes les fixtures manuelles dans le slot de preset (idx 0..2).</summary>
    private void StorePreset(int slot)
    {
        // Creates the list if it is missing, then pads it up to the slot. For example, storing
        // slot 2 into an empty list creates "Preset 1", "Preset 2" and "Preset 3".
        var presets = patch.Venue.ManualPresets ??= new();
        while (presets.Count <= slot) presets.Add(new ManualPreset { Name = $"Preset {patch.Venue.ManualPresets.Count + 1}" });
        var p = patch.Venue.ManualPresets[slot];
        // Replacing the whole map drops fixtures that are no longer manual.
        p.Levels = new();
        foreach (var fx in patch.Venue.Fixtures.Where(f => f.Manual && f.ManualLevels != null))
            p.Levels[fx.Id] = (int[])fx.ManualLevels!.Clone();
        Changed();
    }

    /// <summary>Applique le niveau sauvegardé dans le slot sur chaque fixture manuelle (si l'id existe encore). Rebuild UI pour refléter les curseurs.</summary>
    private void RecallPreset(int slot)
    {
        var presets = patch.Venue.ManualPresets;
        // A slot that was never stored does nothing.
        if (presets == null || slot >= presets.Count) return;
        foreach (var (id, levels) in presets[slot].Levels)
        {
            // Ids that no longer exist or are no longer manual are skipped.
            var fx = patch.Venue.Fixtures.FirstOrDefault(f => f.Id == id && f.Manual);
            var cur = fx?.ManualLevels;
            // Copies only as many values as both arrays hold. For example, 6 stored levels applied
            // to a 4-channel fixture set only the first 4.
            if (cur != null) Array.Copy(levels, cur, Math.Min(levels.Length, cur.Length));
        }
        // The arrays were changed directly, without going through the sliders, so the cards are
        // rebuilt to show the new values.
        Rebuild();
        Changed();
    }
}
