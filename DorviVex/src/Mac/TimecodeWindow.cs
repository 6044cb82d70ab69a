/*
 * Builds a timecode settings window whose controls write straight into the platform settings,
 * saving after each change and restarting the follower when a capture setting changes. A timer
 * polls the platform every 80 ms to redraw the received time, the follow button label and the
 * status line, so the window keeps no timecode state of its own. The scene list is built once from
 * the current session. Each row edits a step's start time by typing it or capturing it, and every
 * change is reported to the session. Event handlers are attached only after the initial selections
 * are set, so opening the window saves nothing and restarts nothing.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using DorviVex.Core;
using DorviVex.Core.Files;
using System;

namespace DorviVex.Mac;

/// <summary>
/// Le timecode : suivi d'une source (LTC / MTC), avec deux choses à
/// faire ici. Programmer les heures de départ des scènes, et montrer si
/// le timecode arrive. Quand il tient, le show en direct est calé dessus.
/// </summary>
public sealed class TimecodeWindow : Window
{
    readonly MacPlatform platform;
    readonly MacPlatformSettings settings;
    /// <summary>
    /// Called on every use instead of being stored, because no show may be open; when it returns
    /// null, scene building and change notices do nothing.
    /// </summary>
    readonly Func<ShowSession?> session;
    readonly ComboBox source, device, channel, stop;
    readonly Button follow;
    readonly TextBlock time, status;
    readonly StackPanel scenes = new();
    readonly DispatcherTimer timer;
    /// <summary>
    /// Enumerated once when the window is created; the device combo's indexes map one to one onto
    /// this list, and the device handler relies on that.
    /// </summary>
    readonly System.Collections.Generic.List<(string Id, string Name)> devices =
        MacAudioCapture.SourceDevices();

    public TimecodeWindow(MacPlatform platform, Func<ShowSession?> session)
    {
        this.platform  = platform;
        settings       = platform.Settings;
        this.session   = session;

        Title                 = Loc.T("Timecode");
        Width                 = 640;
        Height                = 640;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background            = MacDialogs.Back;

        // ---------------- la source
        var stack = new StackPanel { Margin = new Avalonia.Thickness(14, 14, 14, 0) };
        stack.Children.Add(new TextBlock
        {
            Text =
                Loc.T("Un timecode venu d'ailleurs (piste son, table, multipiste, logiciel vidéo) pilote le show : chaque scène qui a une heure de départ démarre quand le timecode l'atteint, et DorviVex reste calé dessus."),
            Foreground   = MacDialogs.Muted,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Margin       = new Avalonia.Thickness(0, 0, 0, 10)
        });

        // Any stored source other than "mtc" selects index 0, and the handler below writes "ltc"
        // for 0 and "mtc" for 1, so the two stay consistent.
        source = new ComboBox
        {
            ItemsSource   = new[] { Loc.T("LTC sur une entrée audio"), Loc.T("MTC par les contrôleurs MIDI") },
            SelectedIndex = settings.TcSource == "mtc" ? 1 : 0,
            Width         = 300
        };
        stack.Children.Add(Row(Loc.T("Source"), source));

        var cur = platform.TcDeviceOrDefault;
        // FindIndex gives -1 when the saved device is no longer listed, and Math.Max turns that
        // into the first device.
        device = new ComboBox
        {
            ItemsSource = devices.ConvertAll(d => d.Name),
            SelectedIndex = Math.Max(0, devices.FindIndex(d => d.Id == cur)),
            Width = 300
        };
        stack.Children.Add(Row(Loc.T("Entrée audio (LTC)"), device));

        // mélange ou un seul canal du stéréo : juste pour une table qui
        // envoie le LTC sur un canal et autre chose sur l'autre.
        channel = new ComboBox
        {
            ItemsSource = new[] { Loc.T("Mélange des canaux"), Loc.T("Canal gauche"), Loc.T("Canal droit") },
            SelectedIndex = Math.Clamp(settings.TcChannel, 0, 2),
            Width = 300
        };
        // The saved channel is clamped to 0–2 above, so a value out of range still selects mix,
        // left or right.
        stack.Children.Add(Row(Loc.T("Canal portant le LTC"), channel));

        stop = new ComboBox
        {
            ItemsSource = new[] { Loc.T("Mettre le show en pause"), Loc.T("Laisser le show continuer") },
            SelectedIndex = settings.TcStopBehaviour == "continue" ? 1 : 0,
            Width = 300
        };
        stack.Children.Add(Row(Loc.T("Quand le timecode s'arrête"), stop));

        follow = new Button { Padding = new Avalonia.Thickness(12, 3) };
        // Toggle is awaited so that a warning dialog from a failed start is shown before the label
        // is refreshed.
        follow.Click += async (_, _) => await Toggle();
        stack.Children.Add(Row("", follow));

        // ---------------- ce qu'il voit
        var now = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Avalonia.Thickness(0, 6, 0, 8) };
        time = new TextBlock
        {
            FontSize   = 30,
            FontWeight = FontWeight.SemiBold,
            FontFamily = new Avalonia.Media.FontFamily("Menlo, Consolas, monospace")
        };
        status = new TextBlock
        {
            Foreground        = MacDialogs.Muted,
            VerticalAlignment = VerticalAlignment.Center,
            Margin            = new Avalonia.Thickness(12, 0, 0, 0)
        };
        now.Children.Add(time);
        now.Children.Add(status);
        stack.Children.Add(now);

        // ---------------- les scènes
        stack.Children.Add(new TextBlock
        {
            Text  = Loc.T("Départ de chaque scène (hh:mm:ss:ii, vide = pas de déclenchement)"),
            FontWeight = FontWeight.SemiBold,
            Margin     = new Avalonia.Thickness(0, 0, 0, 4)
        });
        var root = new DockPanel();
        DockPanel.SetDock(stack, Dock.Top);
        root.Children.Add(stack);

        var close = new Button
        {
            Content = Loc.T("Fermer"), Padding = new Avalonia.Thickness(14, 3),
            Margin  = new Avalonia.Thickness(14, 8, 14, 14),
            HorizontalAlignment = HorizontalAlignment.Right
        };
        close.Click += (_, _) => Close();
        DockPanel.SetDock(close, Dock.Bottom);
        root.Children.Add(close);

        root.Children.Add(new ScrollViewer { Content = scenes, Margin = new Avalonia.Thickness(14, 0) });
        Content = root;

        // ---------------- les écouteurs
        UpdateEnabled();

        // Each capture setting is saved at once, and Restart then reapplies it, but only if
        // following is already on.
        source.SelectionChanged += async (_, _) =>
        {
            settings.TcSource = source.SelectedIndex == 1 ? "mtc" : "ltc";
            settings.Save();
            UpdateEnabled();
            await Restart();
        };

        device.SelectionChanged += async (_, _) =>
        {
            // A negative index comes from a cleared selection; returning avoids indexing devices
            // with -1.
            if (device.SelectedIndex < 0)
                return;
            settings.TcDevice = devices[device.SelectedIndex].Id;
            settings.Save();
            await Restart();
        };

        channel.SelectionChanged += async (_, _) =>
        {
            // Math.Max keeps a cleared selection (-1) from being stored as the channel.
            settings.TcChannel = Math.Max(0, channel.SelectedIndex);
            settings.Save();
            await Restart();
        };

        // Only saved, with no restart, since it does not change how timecode is received.
        stop.SelectionChanged += (_, _) =>
        {
            settings.TcStopBehaviour = stop.SelectedIndex == 1 ? "continue" : "pause";
            settings.Save();
        };

        BuildScenes();

        // At 80 ms the display updates about twelve times a second, which is enough for the frame
        // counter to look live without redrawing every frame.
        timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
        timer.Tick += (_, _) => Refresh();
        timer.Start();
        // Ends polling of the platform once the window is gone.
        Closed += (_, _) => timer.Stop();

        // Runs once now so the button label and time show before the first tick.
        Refresh();
    }

    /// <summary>Un libellé à gauche, un réglage à droite.</summary>
    static Control Row(string label, Control control)
    {
        var dock = new DockPanel { Margin = new Avalonia.Thickness(0, 0, 0, 6) };
        var l = new TextBlock { Text = label, Width = 250, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(l, Dock.Left);
        dock.Children.Add(l);
        control.HorizontalAlignment = HorizontalAlignment.Left;
        dock.Children.Add(control);
        return dock;
    }

    // ------------------------------------------------------------------
    // Les scènes
    // ------------------------------------------------------------------
    void BuildScenes()
    {
        // Cleared first so the list holds only the current session's steps, one row per step with
        // a one-based number.
        scenes.Children.Clear();
        var show = session();
        if (show is null)
            return;

        for (var i = 0; i < show.Show.Steps.Count; i++)
        {
            var st = show.Show.Steps[i];
            var row = new DockPanel { Margin = new Avalonia.Thickness(0, 0, 0, 4) };

            var name = new TextBlock
            {
                Text              = $"{i + 1} · {st.Name}",
                Width             = 280,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming      = Avalonia.Media.TextTrimming.CharacterEllipsis
            };
            DockPanel.SetDock(name, Dock.Left);
            row.Children.Add(name);

            var box = new TextBox
            {
                Width    = 110,
                Text     = st.TcStart is { } s ? Timecode.Format(s, platform.TimecodeFps) : "",
                VerticalContentAlignment = VerticalAlignment.Center
            };
            // Empty text clears the start, so the scene has no trigger. Unparseable text keeps the
            // previous start. The box is then rewritten from the stored value, so it always shows
            // the formatted time, or the old time after a bad entry.
            box.LostFocus += (_, _) =>
            {
                var text = (box.Text ?? "").Trim();
                var start = text.Length == 0
                    ? null
                    : (Timecode.TryParse(text, out var v, platform.TimecodeFps) ? v : st.TcStart);

                // Nullable comparison covers null on either side. The session is only notified
                // when the value really differs, not on every loss of focus.
                if (start != st.TcStart)
                {
                    st.TcStart = start;
                    Changed();
                }
                box.Text = st.TcStart is { } b ? Timecode.Format(b, platform.TimecodeFps) : "";
            };

            // Capter le timecode du moment : on vient sur scène, on
            // lance, et le départ se cale sur ce qui est en train de
            // tourner. C'est le geste qui évite de caler au frame près.
            var capture = new Button
            {
                Content = Loc.T("Capturer"), Padding = new Avalonia.Thickness(8, 1),
                Margin  = new Avalonia.Thickness(6, 0, 0, 0)
            };
            ToolTip.SetTip(capture, Loc.T("Prendre le timecode reçu en ce moment comme départ de cette scène"));
            capture.Click += (_, _) =>
            {
                // Prefers the live value and falls back to the last received one when the signal
                // has stopped; if both are NaN, nothing is captured.
                var now = platform.TimecodeNow;
                if (double.IsNaN(now))
                    now = platform.TimecodeLast;
                if (double.IsNaN(now))
                    return;

                // arrondi à l'image : 01:03:23:09 est plus lisible que
                // 01:03:23.37, et le déclenchement reste à l'image près.
                st.TcStart = Math.Round(now * platform.TimecodeFps) / platform.TimecodeFps;
                // Example at 25 fps: 3803.37 s times 25 is 95084.25 frames, which rounds to 95084,
                // so the start becomes 3803.36 s, exactly on a frame.
                Changed();
                box.Text = Timecode.Format(st.TcStart.Value, platform.TimecodeFps);
            };

            var cell = new StackPanel { Orientation = Orientation.Horizontal };
            cell.Children.Add(box);
            cell.Children.Add(capture);
            row.Children.Add(cell);

            scenes.Children.Add(row);
        }
    }

    /// <summary>
    /// Reports the edit to whichever session is open at that moment; with none open, the edit is
    /// not reported.
    /// </summary>
    void Changed() => session()?.Changed(-1);

    /// <summary>
    /// Stops following if it is on; otherwise it forces a start even though following is off, then
    /// refreshes at once so the button label changes without waiting for the timer.
    /// </summary>
    async System.Threading.Tasks.Task Toggle()
    {
        if (platform.TimecodeFollowing)
            platform.StopTimecode();
        else
            await Restart(true);
        Refresh();
    }

    async System.Threading.Tasks.Task Restart(bool force = false)
    {
        // Without force, nothing happens while following is off, so settings changed then are only
        // saved and take effect at the next start.
        if (!force && !platform.TimecodeFollowing)
            return;
        var problem = platform.StartTimecode();
        // StartTimecode returns an empty string on success; any other text is the problem, shown
        // as a warning.
        if (problem.Length > 0)
            await MacDialogs.Info(this, problem, Title, MacIcon.Warning);
    }

    /// <summary>
    /// The display falls back from the live value to the last received one, then to dashes. The
    /// status line adds the rate, the source name and, when SceneAtTimecode finds one, the targeted
    /// scene, with Item1 plus one to match the one-based list numbering.
    /// </summary>
    void Refresh()
    {
        follow.Content = platform.TimecodeFollowing
            ? Loc.T("■ Ne plus suivre le timecode")
            : Loc.T("▶ Suivre le timecode");

        // NaN here means no timecode is arriving right now.
        var t = platform.TimecodeNow;
        time.Text = double.IsNaN(t)
            ? (double.IsNaN(platform.TimecodeLast) ? "--:--:--:--"
                                                   : Timecode.Format(platform.TimecodeLast, platform.TimecodeFps))
            : Timecode.Format(t, platform.TimecodeFps);

        // la scène ciblée à l'instant, comme un lecteur MIDI l'indique :
        // on la voit approcher sans attendre qu'elle parte.
        status.Text = platform.TimecodeFollowing
            ? (!double.IsNaN(t)
                ? Loc.T("{0} i/s", platform.TimecodeFps) + " · " + platform.TimecodeSourceName +
                  (platform.SceneAtTimecode(t) is var hit && hit is { } h ? " · " + Loc.T("scène {0}", h.Item1 + 1) : "")
                : Loc.T("aucun timecode reçu") + " · " + platform.TimecodeSourceName)
            : Loc.T("suivi arrêté");
    }

    void UpdateEnabled()
    {
        // The device and channel only concern LTC on an audio input, so they are disabled while
        // MTC is selected.
        device.IsEnabled  = channel.IsEnabled = source.SelectedIndex == 0;
    }
}
