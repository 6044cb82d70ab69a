/*
 * Builds a window that listens to an audio source, shows what it hears, and controls how the music
 * modulates one fixture group. Every control starts from the saved platform settings and writes
 * any change straight back, saving each time. Group and mode changes also re-aim the modulation
 * through the platform. Listening is started and stopped through the platform, and a non-empty
 * warning from a start is shown in a dialog. A 50 ms dispatcher timer polls the analyzer and tempo
 * tracker to redraw the meters, BPM and tempo source until the window closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using DorviVex.Core;
using DorviVex.Mac;

namespace DorviVex.Mac;

/// <summary>The sound-to-light and tap-tempo window: listens to a
/// capture source (microphone, line input or what this computer plays),
/// shows what it hears and drives the chosen target group. TAP (T) works here too.</summary>
public sealed class SoundToLightWindow : Window
{
    /// <summary>
    /// Key is the value stored in settings and Label is localized for display; the mode combo's
    /// index is this array's index, so the order must match.
    /// </summary>
    private static readonly (string Key, string Label)[] Modes =
    {
        ("none", "Aucune (tempo seulement)"),
        ("level", "Suivre le niveau"),
        ("bass", "Suivre les graves"),
        ("beat", "Flash sur chaque temps")
    };

    private readonly MacPlatform platform;
    private readonly MacPlatformSettings settings;
    private readonly ComboBox device;
    private readonly ComboBox group;
    private readonly ComboBox mode;
    private readonly Slider depth;
    private readonly Slider sensitivity;
    private readonly TextBox autoGo;
    private readonly Button onOff;
    private readonly ProgressBar level;
    private readonly ProgressBar bass;
    private readonly ProgressBar beat;
    private readonly TextBlock bpm;
    private readonly TextBlock source;
    private readonly DispatcherTimer timer;
    /// <summary>
    /// Captured once when the window is built; the device combo lists these names in the same
    /// order, so a combo index maps straight to an entry here.
    /// </summary>
    private readonly List<(string Id, string Name)> devices;

    /// <summary>
    /// The 0 to 1 scale matches the analyzer's Level and Bass values and the tempo pulse shown on
    /// the beat meter.
    /// </summary>
    private static ProgressBar Meter()
    {
        return new ProgressBar
        {
            Width = 220, Height = 10, Minimum = 0, Maximum = 1,
            Margin = new Thickness(0, 3)
        };
    }

    public SoundToLightWindow(MacPlatform platform, List<string> groups)
    {
        this.platform = platform;
        settings = platform.Settings;
        Title = Loc.T("Son-lumière et tempo");
        Width = 640;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = MacDialogs.Back;

        device = new ComboBox { Width = 330 };
        group = new ComboBox { Width = 220 };
        mode = new ComboBox { Width = 220 };
        depth = new Slider { Width = 200, Minimum = 0, Maximum = 100 };
        // Slider values are hundredths of the stored sensitivity, so 110 to 250 stores 1.10 to
        // 2.50.
        sensitivity = new Slider { Width = 200, Minimum = 110, Maximum = 250 };
        autoGo = new TextBox { Width = 50 };
        onOff = new Button { Padding = new Thickness(12, 3) };
        level = Meter();
        bass = Meter();
        beat = Meter();
        bpm = new TextBlock { Width = 150, FontSize = 28, FontWeight = Avalonia.Media.FontWeight.SemiBold };
        source = new TextBlock { Foreground = MacDialogs.Muted, VerticalAlignment = VerticalAlignment.Center };
        devices = MacAudioCapture.SourceDevices();

        var panel = new StackPanel { Margin = new Thickness(14) };
        panel.Children.Add(new TextBlock
        {
            Foreground = MacDialogs.Muted, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10),
            Text = Loc.T("DorviVex écoute la musique (micro, entrée ligne, ou ce que joue ce PC, par exemple le logiciel DJ) et en tire le niveau, les graves, les temps et le tempo. ")
                   + Loc.T("Le tempo peut aussi venir du bouton TAP (touche T) ou de l'horloge MIDI d'un contrôleur coché dans Contrôleurs MIDI.")
        });
        device.ItemsSource = devices.Select(d => d.Name).ToList();
        var cur = platform.S2lDeviceOrDefault;
        // A saved device that is no longer listed gives FindIndex -1, which Math.Max turns into 0,
        // so the first source is selected.
        device.SelectedIndex = Math.Max(0, devices.FindIndex(d => d.Id == cur));
        panel.Children.Add(Row(Loc.T("Source audio"), device));
        onOff.Click += async (_, _) => await Toggle();
        panel.Children.Add(Row("", onOff));

        var meters = new StackPanel();
        meters.Children.Add(MeterRow(Loc.T("Niveau"), level));
        meters.Children.Add(MeterRow(Loc.T("Graves"), bass));
        meters.Children.Add(MeterRow(Loc.T("Temps"), beat));
        panel.Children.Add(meters);

        var tempoRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8) };
        tempoRow.Children.Add(bpm);
        var tap = new Button
        {
            Content = "TAP", Width = 90, FontSize = 16, FontWeight = Avalonia.Media.FontWeight.SemiBold,
            Margin = new Thickness(0, 0, 12, 0), HorizontalContentAlignment = HorizontalAlignment.Center
        };
        tap.Click += (_, _) => platform.TapTempo();
        tempoRow.Children.Add(tap);
        tempoRow.Children.Add(source);
        panel.Children.Add(tempoRow);

        group.ItemsSource = (new[] { Loc.T("(aucun)") }).Concat(groups).ToList();
        // Index 0 is "(aucun)", so group positions shift by one; a saved group at index 2 selects
        // item 3, and a missing or null group gives -1 + 1 = 0.
        group.SelectedIndex = Math.Max(0, groups.IndexOf(settings.S2lGroup ?? "") + 1);
        panel.Children.Add(Row(Loc.T("Groupe dont les intensités suivent la musique"), group));
        mode.ItemsSource = Modes.Select(m => Loc.T(m.Label)).ToList();
        // An unknown saved mode falls back to the first entry, "none".
        mode.SelectedIndex = Math.Max(0, Array.FindIndex(Modes, m => m.Key == settings.S2lMode));
        panel.Children.Add(Row(Loc.T("Comment"), mode));
        // Depth is stored as 0 to 1 and shown as 0 to 100, so 0.4 appears as 40.
        depth.Value = settings.S2lDepth * 100;
        panel.Children.Add(Row(Loc.T("Profondeur (0 = aucun effet, 100 = noir entre les temps)"), depth));
        sensitivity.Value = settings.S2lSensitivity * 100;
        // Reversed so that the larger stored value sits at the left end of the slider.
        sensitivity.IsDirectionReversed = true;
        panel.Children.Add(Row(Loc.T("Sensibilité de détection des temps"), sensitivity));
        autoGo.Text = settings.S2lAutoGoBeats.ToString();
        panel.Children.Add(Row(Loc.T("GO automatique tous les N temps (0 = non)"), autoGo));
        panel.Children.Add(new TextBlock
        {
            Foreground = MacDialogs.Muted, TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 11,
            Margin = new Thickness(0, 6, 0, 0),
            Text = Loc.T("La modulation agit sur les intensités du show ; les potentiomètres et les commandes manuelles restent prioritaires. Elle s'arrête à la fermeture de DorviVex et ne redémarre jamais seule.")
        });

        var close = new Button { Content = Loc.T("Fermer"), Padding = new Thickness(14, 3), Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
        close.Click += (_, _) => Close();
        panel.Children.Add(close);
        Content = panel;

        // Handlers are attached only after the initial values are set, so filling the controls
        // neither saves settings nor restarts capture.
        device.SelectionChanged += async (_, _) =>
        {
            if (device.SelectedIndex < 0) return;
            settings.S2lDevice = devices[device.SelectedIndex].Id;
            settings.Save();
            // While listening, the new source takes effect at once; otherwise it is only
            // remembered for the next start.
            if (platform.SoundToLightOn)
                await Restart();
        };
        group.SelectionChanged += (_, _) =>
        {
            // The "(aucun)" entry is stored as null.
            settings.S2lGroup = group.SelectedIndex <= 0 ? null : group.SelectedItem as string;
            settings.Save();
            platform.ApplyS2lTarget();
        };
        mode.SelectionChanged += (_, _) =>
        {
            // Math.Max guards against index -1 when the selection is cleared.
            settings.S2lMode = Modes[Math.Max(0, mode.SelectedIndex)].Key;
            settings.Save();
            platform.ApplyS2lTarget();
        };
        depth.ValueChanged += (_, _) =>
        {
            settings.S2lDepth = depth.Value / 100;
            settings.Save();
        };
        sensitivity.ValueChanged += (_, _) =>
        {
            settings.S2lSensitivity = sensitivity.Value / 100;
            // Also pushes the value to the running analyzer; when nothing is listening, LiveAudio
            // is null and the assignment is skipped.
            platform.LiveAudio?.Analyzer.Sensitivity = settings.S2lSensitivity;
            settings.Save();
        };
        autoGo.TextChanged += (_, _) =>
        {
            // Text that does not parse or is negative leaves the previous saved value: "abc" or
            // "-2" is ignored, while " 8 " stores 8.
            if (int.TryParse((autoGo.Text ?? "").Trim(), out var beats) && beats >= 0)
            {
                settings.S2lAutoGoBeats = beats;
                settings.Save();
            }
        };

        // Tracks keys held down so keyboard auto-repeat on T counts as one tap until the key is
        // released.
        var held = new HashSet<Key>();
        KeyUp += (_, e) => held.Remove(e.Key);
        KeyDown += (_, e) =>
        {
            // A T typed into a TextBox, such as the auto-GO field, stays as ordinary input.
            if (e.Key != Key.T || e.Source is TextBox) return;
            if (held.Add(e.Key)) platform.TapTempo();
            e.Handled = true;
        };

        // Polls about twenty times a second; nothing here pushes updates, so the meters only move
        // through this timer.
        timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        timer.Tick += (_, _) => Refresh();
        timer.Start();
        // Stops polling once the window is gone.
        Closed += (_, _) => timer.Stop();
        // Fills the labels and meters immediately instead of waiting for the first tick.
        Refresh();
    }

    /// <summary>
    /// Puts a 270-wide wrapping label docked on the left and the control beside it, so every row's
    /// controls line up.
    /// </summary>
    private static Control Row(string label, Control control)
    {
        var dock = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        var text = new TextBlock { Text = label, Width = 270, VerticalAlignment = VerticalAlignment.Center, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        DockPanel.SetDock(text, Dock.Left);
        dock.Children.Add(text);
        control.HorizontalAlignment = HorizontalAlignment.Left;
        dock.Children.Add(control);
        return dock;
    }

    private static Control MeterRow(string label, ProgressBar bar)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(new TextBlock { Text = label, Width = 270, Foreground = MacDialogs.Muted });
        row.Children.Add(bar);
        return row;
    }

    /// <summary>
    /// Refreshes straight after the change so the button caption flips without waiting for the next
    /// timer tick.
    /// </summary>
    private async Task Toggle()
    {
        if (platform.SoundToLightOn)
            platform.StopSoundToLight();
        else
            await Restart();
        Refresh();
    }

    private async Task Restart()
    {
        // An empty string means the start raised no warning; any other text is shown to the user
        // in a warning dialog.
        var warning = platform.StartSoundToLight();
        if (warning.Length > 0)
            await MacDialogs.Info(this, warning, Title, MacIcon.Warning);
    }

    private void Refresh()
    {
        onOff.Content = platform.SoundToLightOn ? Loc.T("■ Arrêter l'écoute") : Loc.T("▶ Écouter et moduler");
        var analyzer = platform.LiveAudio?.Analyzer;
        // With no capture running, the analyzer is null and both meters drop to 0.
        level.Value = analyzer?.Level ?? 0;
        bass.Value = analyzer?.Bass ?? 0;
        // The beat meter comes from the tempo tracker's pulse at the current tempo time, so it
        // moves for tapped and MIDI tempo as well as audio.
        beat.Value = platform.Tempo.Pulse(platform.TempoNow, 0.18);
        // An empty tempo source means no tempo is known yet, so a dash replaces the number;
        // otherwise one decimal is shown, e.g. 128.0 as "128" and 127.46 as "127.5".
        bpm.Text = string.IsNullOrEmpty(platform.Tempo.Source) ? "— BPM" : $"{platform.Tempo.Bpm:0.#} BPM";
        // Any unrecognized source, including empty, reads as still waiting for beats.
        source.Text = platform.Tempo.Source switch
        {
            "tap" => Loc.T("tempo tapé"),
            "midi" => Loc.T("horloge MIDI"),
            "audio" => Loc.T("détecté dans la musique"),
            _ => Loc.T("en attente de temps")
        };
    }
}
