/*
 * Builds the sound-to-light dialog and links each control to a persisted KeySettings field and to
 * MainWindow, which owns the audio input, tempo and modulation. The constructor first loads the
 * saved values into the controls. Only then does it attach change handlers: each handler writes
 * its setting back, calls save and, where needed, asks MainWindow to restart listening or reapply
 * the target. A 50 ms timer refreshes the meters, BPM text and button label from MainWindow, and
 * it stops when the window closes. Closing the window does not stop listening.
 */
using System.Diagnostics.CodeAnalysis;
using DorviVex.Core;
using System.IO.Compression;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace DorviVex.App;

/// <summary>
/// The sound-to-light window: listens to an audio input, shows level, bass, beat
/// and tempo, and lets one group's intensities follow the music.
/// </summary>
public sealed class SoundToLightWindow : Window {
    readonly MainWindow main;
    readonly KeySettings settings;
    readonly Action save;
    readonly ComboBox device = new() { Width = 330 };
    readonly ComboBox group = new() { Width = 220 };
    readonly ComboBox mode = new() { Width = 220 };
    readonly Slider depth = new() { Width = 200, Minimum = 0, Maximum = 100 };
    /// <summary>
    /// Stored as value / 100, so the range is 1.10–2.50. The slider is drawn reversed, so moving it
    /// right lowers the stored value. For example, 150 gives Sensitivity 1.5.
    /// </summary>
    readonly Slider sensitivity = new() { Width = 200, Minimum = 110, Maximum = 250 };
    readonly TextBox autoGo = new() { Width = 50 };
    readonly Button onOff = new() { Padding = new Thickness(12, 3, 12, 3) };
    readonly ProgressBar level = Meter(), bass = Meter(), beat = Meter();
    readonly TextBlock bpm = new() { FontSize = 28, FontWeight = FontWeights.SemiBold, Foreground = DmxUi.Fg, Width = 150 };
    readonly TextBlock source = new() { Foreground = DmxUi.Muted, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// 50 ms gives about 20 meter refreshes a second.
    /// </summary>
    readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(50) };
    /// <summary>
    /// Read once when the window is built. The device combo items are added in this list's order,
    /// so a combo index maps directly to an entry here.
    /// </summary>
    readonly List<(string Value, string Label)> devices = LiveAudioInput.Devices();
    /// <summary>
    /// Value is what is saved in settings, and T is the label shown after translation. Combo
    /// indexes follow the array order.
    /// </summary>
    static readonly (string Value, string T)[] Modes = { ("none", "Aucune (tempo seulement)"), ("level", "Suivre le niveau"), ("bass", "Suivre les graves"), ("beat", "Flash sur chaque temps") };

    static ProgressBar Meter() =>
        new() { Width = 220, Height = 10, Maximum = 1, Margin = new Thickness(0, 3, 0, 3) };

    public SoundToLightWindow(MainWindow main, KeySettings settings, Action save, List<string> groups) {
        this.main = main;
        this.settings = settings;
        this.save = save;
        DmxUi.Dress(this, Loc.T("Son-lumière et tempo"), MainWindow.AppIcon);
        Width = 640;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        StackPanel root = new() { Margin = new Thickness(14) };
        root.Children.Add(new TextBlock {
            Foreground = DmxUi.Muted, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10),
            Text = Loc.T("DorviVex écoute la musique (micro, entrée ligne, ou ce que joue ce PC, par exemple le logiciel DJ) et en tire le niveau, les graves, les temps et le tempo. ")
                 + Loc.T("Le tempo peut aussi venir du bouton TAP (touche T) ou de l'horloge MIDI d'un contrôleur coché dans Contrôleurs MIDI.")
        });
        foreach ((_, string label) in devices) device.Items.Add(label);
        // With no saved device, "loopback" is looked for. If the saved value is not found,
        // FindIndex returns -1 and Max selects the first device.
        device.SelectedIndex = Math.Max(0, devices.FindIndex(d => d.Value == (settings.S2lDevice ?? "loopback")));
        root.Children.Add(Row(Loc.T("Source audio"), device));
        onOff.Click += (_, _) => Toggle();
        root.Children.Add(Row("", onOff));
        StackPanel meters = new();
        meters.Children.Add(MeterRow(Loc.T("Niveau"), level));
        meters.Children.Add(MeterRow(Loc.T("Graves"), bass));
        meters.Children.Add(MeterRow(Loc.T("Temps"), beat));
        root.Children.Add(meters);
        StackPanel tempoRow = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 8) };
        tempoRow.Children.Add(bpm);
        Button tap = new() { Content = "TAP", Width = 90, FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 12, 0) };
        tap.Click += (_, _) => main.TapTempo();
        tempoRow.Children.Add(tap);
        tempoRow.Children.Add(source);
        root.Children.Add(tempoRow);
        group.Items.Add(Loc.T("(aucun)"));
        foreach (string g in groups) group.Items.Add(g);
        // Item 0 is "(aucun)", so group indexes shift by one. With groups A and B and a saved B,
        // IndexOf gives 1 and the selection is 2. A null or unknown name gives -1 + 1 = 0, which
        // means none.
        group.SelectedIndex = Math.Max(0, groups.IndexOf(settings.S2lGroup ?? "") + 1);
        root.Children.Add(Row(Loc.T("Groupe dont les intensités suivent la musique"), group));
        foreach ((_, string t) in Modes) mode.Items.Add(Loc.T(t));
        // An unknown or null saved mode falls back to the first entry, "none".
        mode.SelectedIndex = Math.Max(0, Array.FindIndex(Modes, m => m.Value == settings.S2lMode));
        root.Children.Add(Row(Loc.T("Comment"), mode));
        // Depth is stored as a fraction from 0 to 1 and shown as 0–100.
        depth.Value = settings.S2lDepth * 100;
        root.Children.Add(Row(Loc.T("Profondeur (0 = aucun effet, 100 = noir entre les temps)"), depth));
        sensitivity.Value = settings.S2lSensitivity * 100;
        sensitivity.IsDirectionReversed = true;
        root.Children.Add(Row(Loc.T("Sensibilité de détection des temps"), sensitivity));
        autoGo.Text = settings.S2lAutoGoBeats.ToString();
        root.Children.Add(Row(Loc.T("GO automatique tous les N temps (0 = non)"), autoGo));
        root.Children.Add(new TextBlock {
            Foreground = DmxUi.Muted, TextWrapping = TextWrapping.Wrap, FontSize = 11,
            Margin = new Thickness(0, 6, 0, 0),
            Text = Loc.T("La modulation agit sur les intensités du show ; les potentiomètres et les commandes manuelles restent prioritaires. Elle s'arrête à la fermeture de DorviVex et ne redémarre jamais seule.")
        });
        Button close = new() { Content = Loc.T("Fermer"), Padding = new Thickness(14, 3, 14, 3), Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
        close.Click += (_, _) => Close();
        root.Children.Add(close);
        Content = root;
        // Handlers are attached after the initial selections are set, so loading saved values does
        // not trigger save, a restart or ApplyS2lTarget.
        device.SelectionChanged += (_, _) => {
            // Max guards against a -1 selection. Changing the device restarts listening only if it
            // is already on; it never starts listening.
            settings.S2lDevice = devices[Math.Max(0, device.SelectedIndex)].Value;
            save();
            if (main.SoundToLightOn) Restart();
        };
        group.SelectionChanged += (_, _) => {
            // Index 0, or no selection, stores null, meaning no group follows the music.
            settings.S2lGroup = group.SelectedIndex <= 0 ? null : group.SelectedItem as string;
            save();
            main.ApplyS2lTarget();
        };
        mode.SelectionChanged += (_, _) => {
            settings.S2lMode = Modes[Math.Max(0, mode.SelectedIndex)].Value;
            save();
            main.ApplyS2lTarget();
        };
        depth.ValueChanged += (_, _) => { settings.S2lDepth = depth.Value / 100; save(); };
        sensitivity.ValueChanged += (_, _) => {
            settings.S2lSensitivity = sensitivity.Value / 100;
            // When listening is active, the analyzer gets the new sensitivity at once.
            if (main.LiveAudio != null) main.LiveAudio.Analyzer.Sensitivity = settings.S2lSensitivity;
            save();
        };
        autoGo.TextChanged += (_, _) => {
            // Text that does not parse, or a negative number, is ignored. The last valid value
            // stays saved while the box keeps showing the bad text.
            if (int.TryParse(autoGo.Text.Trim(), out int n) && n >= 0) {
                settings.S2lAutoGoBeats = n;
                save();
            }
        };
        // T taps the tempo wherever the focus is (but not while typing a number).
        KeyDown += (_, e) => {
            // Key repeats are swallowed without tapping, so holding T counts as one tap.
            if (e.Key == Key.T && !(Keyboard.FocusedElement is TextBox)) {
                if (!e.IsRepeat) main.TapTempo();
                e.Handled = true;
            }
        };
        timer.Tick += (_, _) => Refresh();
        timer.Start();
        // Without this, the timer would keep polling MainWindow for a window that no longer
        // exists.
        Closed += (_, _) => timer.Stop();
        // One refresh now so the controls are filled before the first tick, 50 ms later.
        Refresh();
    }

    /// <summary>
    /// The caption is docked left at a fixed 270 px. The control, added last, fills the rest of the
    /// row.
    /// </summary>
    static FrameworkElement Row(string label, FrameworkElement control) {
        DockPanel row = new() { Margin = new Thickness(0, 0, 0, 6) };
        TextBlock caption = new() { Text = label, Width = 270, VerticalAlignment = VerticalAlignment.Center, Foreground = DmxUi.Fg, TextWrapping = TextWrapping.Wrap };
        DockPanel.SetDock(caption, Dock.Left);
        row.Children.Add(caption);
        row.Children.Add(control);
        return row;
    }

    /// <summary>
    /// Uses the same 270 px caption width as Row, so the meters line up with the other controls.
    /// </summary>
    static FrameworkElement MeterRow(string label, ProgressBar bar) {
        StackPanel row = new() { Orientation = Orientation.Horizontal };
        row.Children.Add(new TextBlock { Text = label, Width = 270, Foreground = DmxUi.Muted });
        row.Children.Add(bar);
        return row;
    }

    void Toggle() {
        if (main.SoundToLightOn) main.StopSoundToLight();
        else Restart();
        // Refreshes at once so the button label changes without waiting for the next tick.
        Refresh();
    }

    void Restart() {
        // An empty string means listening started. Any other string is an error message, shown in
        // a dialog owned by this window.
        string error = main.StartSoundToLight();
        if (error.Length > 0) MessageBox.Show(this, error, Title);
    }

    void Refresh() {
        onOff.Content = main.SoundToLightOn ? Loc.T("■ Arrêter l'écoute") : Loc.T("▶ Écouter et moduler");
        BeatAnalyzer? analyzer = main.LiveAudio?.Analyzer;
        // When no audio input is running, the analyzer is null and both meters read 0.
        level.Value = analyzer?.Level ?? 0;
        bass.Value = analyzer?.Bass ?? 0;
        // The beat meter comes from the tempo, not the analyzer, so it follows whichever tempo
        // source is active.
        beat.Value = main.Tempo.Pulse(main.TempoNow, 0.18);
        // An empty source shows "— BPM". The format keeps at most one decimal: 120 shows "120",
        // 127.46 shows "127.5".
        bpm.Text = string.IsNullOrEmpty(main.Tempo.Source) ? "— BPM" : $"{main.Tempo.Bpm:0.#} BPM";
        // Any source other than the three known ones, including empty, shows as waiting for beats.
        source.Text = main.Tempo.Source switch {
            "tap" => Loc.T("tempo tapé"),
            "midi" => Loc.T("horloge MIDI"),
            "audio" => Loc.T("détecté dans la musique"),
            _ => Loc.T("en attente de temps")
        };
    }
}
