/*
 * Shows one card per fixture flagged Manual in the current session's venue. Each slider or button
 * writes straight into that fixture's ManualLevels array, then calls Changed, which pushes
 * overlays to the session and restarts a debounced save. A half-second timer polls the session
 * delegate and rebinds when the session or its Patch changes, saving any pending edits to the
 * previous session first. Bank presets copy the level arrays of all manual fixtures by id and copy
 * them back later. Controls hold closures over those arrays, so any change to the Manual flags, or
 * a recall, must be followed by Rebuild.
 */
#nullable enable

using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.IO.Pipes;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Render;
using DorviVex.Core.Qlc;

namespace DorviVex.Mac;

/// <summary>
/// Panneau des fixtures « manuelles » : leurs canaux ne sont pas pilotés par la lecture des scènes
/// (eux-mêmes ou leur enchaînement), ils sont imposés en permanence par cette fenêtre — treuil
/// (position + vitesse, avec presets), alim lyre (0/255), obturateur… Sliders un par canal du mode DMX,
/// changements appliqués en direct et sauvegardés dans la salle (PatchedFixture.Manual/ManualLevels/
/// WinchPresets). Reste ouverte pendant la lecture, suit la session (nouveau show = nouvelle salle).
/// </summary>
public sealed class ManualControlWindow : Window
{
    /// <summary>
    /// Muted is used for labels and hints, Fg for live values.
    /// </summary>
    private static readonly IBrush Muted = new SolidColorBrush(Color.FromRgb(154, 154, 165));
    private static readonly IBrush Fg = new SolidColorBrush(Color.FromRgb(232, 232, 238));
    /// <summary>
    /// Called on every Rebind rather than stored as a session, so the window picks up a session
    /// that is replaced while it is open.
    /// </summary>
    private readonly Func<ShowSession?> session;
    private PatchRuntime? patch;
    /// <summary>
    /// Rebind compares this pair. While bound is null, Changed does nothing, so edits stay in
    /// memory and are neither pushed nor saved.
    /// </summary>
    private ShowSession? bound;
    private readonly StackPanel list = new();
    private readonly ComboBox addCombo = new() { MinWidth = 260, Margin = new Thickness(6, 0, 6, 0), FontSize = 12 };
    /// <summary>
    /// Debounce: Changed stops and restarts this timer, so the save fires 1.5 s after the last
    /// edit. For example, edits at 0, 1.0 and 2.0 s give a single save at 3.5 s.
    /// </summary>
    private readonly DispatcherTimer saveTimer = new() { Interval = TimeSpan.FromSeconds(1.5) };
    /// <summary>
    /// Polling period for Rebind; it only runs between Opened and Closed.
    /// </summary>
    private readonly DispatcherTimer follow = new() { Interval = TimeSpan.FromMilliseconds(500) };

    public ManualControlWindow(Func<ShowSession?> session)
    {
        this.session = session;
        Title = Loc.T("Contrôles manuels");
        Width = 560; Height = 620; MinWidth = 420; MinHeight = 360;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(30, 30, 36));
        Foreground = Fg;
        FontSize = 12;

        var dock = new DockPanel { Margin = new Thickness(12) };
        var hint = new TextBlock
        {
            Text = Loc.T("Les fixtures « manuelles » ne sont plus pilotées par les scènes : leurs canaux sont ")
                 + Loc.T("imposés en permanence par cette fenêtre (treuil, alim lyre, shutters…)."),
            TextWrapping = TextWrapping.Wrap, Foreground = Muted, Margin = new Thickness(0, 0, 0, 8),
        };
        DockPanel.SetDock(hint, Dock.Top);
        dock.Children.Add(hint);
        var addBar = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        addBar.Children.Add(new TextBlock { Text = Loc.T("Rendre manuelle :"), Foreground = Muted, VerticalAlignment = VerticalAlignment.Center });
        var addButton = new Button { Content = Loc.T("+ Ajouter"), Padding = new Thickness(8, 2) };
        addButton.Click += (_, _) =>
        {
            // The combo's items are fixture id strings, so the selection is the id itself.
            if (patch == null || addCombo.SelectedItem is not string id) return;
            var fx = patch.Venue.Fixtures.FirstOrDefault(f => f.Id == id);
            if (fx == null) return;
            fx.Manual = true;
            // ??= keeps the levels from an earlier manual period, because Retirer only clears
            // Manual. Rebuild resizes the array later if the channel count differs.
            fx.ManualLevels ??= new int[ChannelCount(fx)];
            // FillAddCombo drops the fixture from the choices, Rebuild adds its card, and Changed
            // applies it and schedules the save.
            FillAddCombo(); Rebuild(); Changed();
        };
        addBar.Children.Add(addCombo);
        addBar.Children.Add(addButton);
        DockPanel.SetDock(addBar, Dock.Top);
        dock.Children.Add(addBar);
        // Presets de banques : 3 emplacements, un clic rappelle (ou mémorise sur le second) les
        // niveaux de toutes les fixtures manuelles d'un coup.
        var presetBar = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        presetBar.Children.Add(new TextBlock { Text = Loc.T("Presets :"), Foreground = Muted, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        for (int slot = 0; slot < 3; slot++)
        {
            // A copy per iteration: the for variable is shared by all iterations, so capturing
            // slot directly would give 3 to every button.
            int ps = slot;
            var recall = new Button { Content = Loc.T("Rappeler {0}", slot + 1), Padding = new Thickness(6, 2), Margin = new Thickness(0, 0, 3, 0) };
            recall.Click += (_, _) => RecallPreset(ps);
            var store = new Button { Content = Loc.T("Mémoriser {0}", slot + 1), Padding = new Thickness(6, 2), Margin = new Thickness(0, 0, 10, 0) };
            store.Click += (_, _) => StorePreset(ps);
            presetBar.Children.Add(recall);
            presetBar.Children.Add(store);
        }
        DockPanel.SetDock(presetBar, Dock.Top);
        dock.Children.Add(presetBar);
        dock.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, Content = list });
        Content = dock;

        // DispatcherTimer ticks run on the UI thread, the same thread as the controls and level
        // edits.
        saveTimer.Tick += (_, _) => SaveNow();
        follow.Tick += (_, _) => Rebind();
        Opened += (_, _) => follow.Start();
        // Flushes a save still waiting on the debounce, so edits made in the last 1.5 s are not
        // lost when the window closes.
        Closed += (_, _) => { follow.Stop(); if (saveTimer.IsEnabled) SaveNow(); };
        // The first bind builds the content before the window opens, because the follow timer only
        // starts on Opened.
        Rebind();
    }

    private void Rebind()
    {
        var s = session();
        // Nothing to do while the same session object still exposes the same Patch.
        if (ReferenceEquals(s, bound) && s?.Patch == patch) return;
        // SaveNow saves through bound, so the pending save has to go to the old session before
        // bound is replaced.
        if (saveTimer.IsEnabled && bound != null && !ReferenceEquals(s, bound)) SaveNow();
        bound = s;
        patch = s?.Patch;
        FillAddCombo();
        Rebuild();
    }

    private void SaveNow()
    {
        // Stopping first keeps a pending tick from saving a second time.
        saveTimer.Stop();
        bound?.SaveVenueNow();
    }

    private void FillAddCombo() =>
        addCombo.ItemsSource = patch == null ? new List<string>() : patch.Venue.Fixtures.Where(f => !f.Manual).OrderBy(f => f.Id).Select(f => f.Id).ToList();

    /// <summary>
    /// Falls back to one channel when there is no patch or no mode for the fixture.
    /// </summary>
    private int ChannelCount(PatchedFixture fx) => patch?.ModeOf(fx)?.Channels.Count ?? 1;

    private void Changed()
    {
        if (bound == null) return;
        bound.PushOverlays();
        // Stop then Start resets the countdown even if it was already running.
        saveTimer.Stop(); saveTimer.Start();
    }

    /// <summary>Slider 0-255 d'un canal (reconstruit à chaque re-binding).</summary>
    private static Slider NewSlider(int value, Action<int> changed, Orientation o = Orientation.Horizontal, double height = double.NaN)
    {
        // Value is set in the initializer, before the handler is attached, so building a slider
        // does not call changed.
        var s = new Slider { Minimum = 0, Maximum = 255, Value = value, Orientation = o, VerticalAlignment = VerticalAlignment.Center };
        if (!double.IsNaN(height)) s.Height = height;
        // Fires for code assignments to Value as well. Buttons that set Value (power, Zéro, Stop,
        // winch recall) therefore go through this same callback to store the level and call
        // Changed.
        s.PropertyChanged += (_, e) => { if (e.Property == Slider.ValueProperty) changed((int)s.Value); };
        return s;
    }

    private void Rebuild()
    {
        list.Children.Clear();
        // Without a patch there is nothing to bind: a placeholder is shown and no cards are built.
        if (patch == null) { list.Children.Add(new TextBlock { Text = Loc.T("Aucune salle chargée."), Foreground = Muted, Margin = new Thickness(0, 8, 0, 0) }); return; }
        // Sorted by id, like the add combo.
        var manuals = patch.Venue.Fixtures.Where(f => f.Manual).OrderBy(f => f.Id).ToList();
        // Gros bouton d'état.
        Button Big(string txt, Action click)
        {
            var bg = new Button { Content = txt, Padding = new Thickness(10, 6), Margin = new Thickness(0, 0, 6, 0), MinWidth = 130, HorizontalContentAlignment = HorizontalAlignment.Center };
            bg.Click += (_, _) => click();
            return bg;
        }
        if (manuals.Count == 0) { list.Children.Add(new TextBlock { Text = Loc.T("Aucune fixture manuelle. Ajoutez-en une ci-dessus."), Foreground = Muted, Margin = new Thickness(0, 8, 0, 0) }); return; }
        foreach (var fx in manuals)
        {
            var mode = patch.ModeOf(fx);
            int n = mode?.Channels.Count ?? 1;
            // Entrée de banque : niveaux taillés au bon nombre de canaux (le mode peut avoir changé).
            if (fx.ManualLevels == null || fx.ManualLevels.Length != n)
            {
                var old = fx.ManualLevels;
                fx.ManualLevels = new int[n];
                if (old != null) Array.Copy(old, fx.ManualLevels, Math.Min(old.Length, n));   // mode changé : on garde ce qui colle
            }
            var card = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(38, 38, 44)), CornerRadius = new CornerRadius(5),
                Padding = new Thickness(8), Margin = new Thickness(0, 0, 0, 8),
            };
            var box = new StackPanel();
            var head = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
            var remove = new Button { Content = Loc.T("Retirer"), Padding = new Thickness(6, 1) };
            // Only the flag is cleared: ManualLevels and WinchPresets stay on the fixture and come
            // back if it is made manual again.
            remove.Click += (_, _) => { fx.Manual = false; FillAddCombo(); Rebuild(); Changed(); };
            DockPanel.SetDock(remove, Dock.Right);
            head.Children.Add(remove);
            // The universe is shown one-based; the address is shown as stored.
            head.Children.Add(new TextBlock { Text = Loc.T("{0}  (U{1} @{2}, {3} canaux)", fx.Id, fx.Universe + 1, fx.Address, n), FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center });
            box.Children.Add(head);

            // Indexed by channel number and filled by FaderRow and VFader, so the Zéro button can
            // reach a channel's slider.
            var sliders = new Slider[n];
            // Détection par NOM de canal (portable d'un fixture à l'autre).
            int Idx(string nm) { if (mode == null) return -1; for (int i = 0; i < mode.Channels.Count; i++) if (mode.Channels[i].Channel.Name.Equals(nm, StringComparison.OrdinalIgnoreCase)) return i; return -1; }
            Slider FaderRow(int i)
            {
                // Falls back to a numbered label when the mode is unknown or shorter than the
                // level array.
                string name = mode != null && i < mode.Channels.Count ? mode.Channels[i].Channel.Name : $"canal {i + 1}";
                var row = new DockPanel { Margin = new Thickness(0, 1) };
                row.Children.Add(new TextBlock { Text = name, Width = 130, Foreground = Muted, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
                var valTxt = new TextBlock { MinWidth = 34, Foreground = Fg, VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Right };
                DockPanel.SetDock(valTxt, Dock.Right);
                row.Children.Add(valTxt);
                // The closure writes the level at index i directly into the fixture's array,
                // updates the number beside the slider and schedules apply and save.
                var s = NewSlider(fx.ManualLevels[i], v => { fx.ManualLevels[i] = v; valTxt.Text = v.ToString(); Changed(); });
                valTxt.Text = fx.ManualLevels[i].ToString();
                row.Children.Add(s);
                box.Children.Add(row);
                return sliders[i] = s;
            }

            // Obturateur : un (1 canal) = bouton AUTO/MANUEL + OUVERT/FERMÉ, pas de slider.
            if (fx.Id.Contains("shutter", StringComparison.OrdinalIgnoreCase) && n == 1)
            {
                var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
                Button? autoB = null, ocB = null;
                void Refresh()
                {
                    autoB!.Content = fx.ManualAuto ? "Mode : AUTO" : "Mode : MANUEL";
                    // Threshold 128: a level of 127 shows FERMÉ and 128 shows OUVERT. A click sets
                    // 0 or 255.
                    ocB!.Content = fx.ManualLevels[0] >= 128 ? "OUVERT" : Loc.T("FERMÉ");
                    // The open/close button is disabled while ManualAuto is set.
                    ocB.IsEnabled = !fx.ManualAuto;
                }
                autoB = Big("", () => { fx.ManualAuto = !fx.ManualAuto; Refresh(); Changed(); });
                ocB = Big("", () => { fx.ManualLevels[0] = fx.ManualLevels[0] >= 128 ? 0 : 255; Refresh(); Changed(); });
                // Called only here, after both buttons exist, because Refresh dereferences both.
                Refresh();
                bar.Children.Add(autoB);
                bar.Children.Add(ocB);
                box.Children.Add(bar);
            }
            else if (n == 1)
            {
                // Canal seul = tout-ou-rien (ex. « Moving lamp » d'une lyre) : bascule tension 255 / 0.
                Slider s = null!;
                var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2) };
                row.Children.Add(Big("Sous tension (255)", () => { s.Value = 255; }));
                row.Children.Add(Big("Hors tension (0)", () => { s.Value = 0; }));
                box.Children.Add(row);
                s = FaderRow(0);
            }
            else
            {
                // Position & vitesse en gros faders verticaux c côte à côte (position à gauche,
                // vitesse à droite) ; les autres canaux en sliders horizontaux classiques en dessous.
                int pos = Idx("Position"), fine = Idx("Position fine"), spd = Idx("Speed");
                // The vertical layout is used only when both a Position and a Speed channel are
                // found by name.
                if (pos >= 0 && spd >= 0)
                {
                    var faders = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 6), HorizontalAlignment = HorizontalAlignment.Center };
                    Slider VFader(int i, string lbl)
                    {
                        var col = new StackPanel { Margin = new Thickness(0, 0, 28, 0), HorizontalAlignment = HorizontalAlignment.Center };
                        col.Children.Add(new TextBlock { Text = lbl, Foreground = Muted, HorizontalAlignment = HorizontalAlignment.Center });
                        var valTxt = new TextBlock { Foreground = Fg, HorizontalAlignment = HorizontalAlignment.Center, Text = fx.ManualLevels[i].ToString() };
                        var s = NewSlider(fx.ManualLevels[i], v => { fx.ManualLevels[i] = v; valTxt.Text = v.ToString(); Changed(); }, Orientation.Vertical, 180);
                        s.HorizontalAlignment = HorizontalAlignment.Center;
                        s.Margin = new Thickness(0, 4, 0, 4);
                        col.Children.Add(s);
                        col.Children.Add(valTxt);
                        faders.Children.Add(col);
                        return sliders[i] = s;
                    }
                    var posFader = VFader(pos, "Position");
                    var spdFader = VFader(spd, Loc.T("Vitesse"));
                    box.Children.Add(faders);
                    // Boutons d'extrémité position : Zéro (0, et le canal « Position fine » aussi s'il
                    // existe — sinon le treuil reste sur le contrepoids parce qu'il interpole sur les
                    // deux canaux) et Stop (vitesse au max = immobile).
                    var ends = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 4), HorizontalAlignment = HorizontalAlignment.Center };
                    // Sets the values through the sliders, so the usual callback records the
                    // levels and calls Changed.
                    ends.Children.Add(Big(Loc.T("Zéro"), () => { posFader.Value = 0; if (fine >= 0 && sliders[fine] is { } f2) f2.Value = 0; }));
                    ends.Children.Add(Big(Loc.T("Stop"), () => { spdFader.Value = 255; }));
                    box.Children.Add(ends);
                    // Banque de 3 presets de position indépendants : rappeler une position
                    // enregistrée, mémoriser la position actuelle (sauvée dans la salle).
                    fx.WinchPresets ??= new int[3];
                    for (int slot = 0; slot < 3; slot++)
                    {
                        int ps = slot;
                        var bank = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 1) };
                        var valTxt = new TextBlock { MinWidth = 40, Foreground = Muted, VerticalAlignment = VerticalAlignment.Center, Text = fx.WinchPresets[ps].ToString() };
                        // Moves the position fader, whose callback then writes the level and calls
                        // Changed.
                        bank.Children.Add(Big($"Rappeler {slot + 1}", () => posFader.Value = fx.WinchPresets[ps]));
                        // Stores the fader's current position, converted from double to int, and
                        // updates the label beside it.
                        bank.Children.Add(Big(Loc.T("Mémoriser {0}", slot + 1), () => { fx.WinchPresets[ps] = (int)posFader.Value; valTxt.Text = fx.WinchPresets[ps].ToString(); Changed(); }));
                        bank.Children.Add(valTxt);
                        box.Children.Add(bank);
                    }
                    // The remaining channels become horizontal rows. fine may be -1, which never
                    // equals a valid index.
                    for (int i = 0; i < n; i++) if (i != pos && i != spd && i != fine) FaderRow(i);
                }
                else
                    for (int i = 0; i < n; i++) FaderRow(i);
            }

            card.Child = box;
            list.Children.Add(card);
        }
    }

    /// <summary>Mémorise les niveaux de TOUTES les fixtures manuelles dans un emplacement de banque.</summary>
    private void StorePreset(int slot)
    {
        if (patch == null) return;
        // Creates the list on first use, so the presets belong to the venue and are saved with it.
        var presets = patch.Venue.ManualPresets ??= new List<ManualPreset>();
        // Pads up to the slot. For example, storing slot 2 in an empty list adds Preset 1, Preset
        // 2 and Preset 3.
        while (presets.Count <= slot)
            presets.Add(new ManualPreset { Name = $"Preset {presets.Count + 1}" });
        var p = presets[slot];
        // A fresh dictionary, so fixtures that are no longer manual drop out of the slot.
        p.Levels = new Dictionary<string, int[]>();
        foreach (var fx in patch.Venue.Fixtures.Where(f => f.Manual && f.ManualLevels != null))
            p.Levels[fx.Id] = (int[])fx.ManualLevels!.Clone();
        Changed();
    }

    /// <summary>Rappelle un preset sur les fixtures manuelles encore présentes ; applique puis rebuild (faders à jour).</summary>
    private void RecallPreset(int slot)
    {
        var presets = patch?.Venue.ManualPresets;
        // A slot that was never stored does nothing.
        if (presets == null || slot >= presets.Count) return;
        foreach (var (id, levels) in presets[slot].Levels)
        {
            // Only fixtures that still exist, are still manual and have a level array receive the
            // values; other ids are skipped.
            var tgt = patch!.Venue.Fixtures.FirstOrDefault(f => f.Id == id && f.Manual)?.ManualLevels;
            // Copies the shorter length. For example, a preset of 8 values recalled onto a
            // 6-channel array copies 6 values.
            if (tgt != null) Array.Copy(levels, tgt, Math.Min(levels.Length, tgt.Length));
        }
        // The arrays were changed directly, not through the sliders, so the controls are rebuilt
        // to show the new values.
        Rebuild();
        Changed();
    }
}
