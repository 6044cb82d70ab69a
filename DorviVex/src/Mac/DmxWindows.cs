/*
 * Provides shared dark-theme helpers and a live monitor of computed DMX output. While the monitor
 * is open, a 100 ms timer pulls the output buffers through the hooks. It gives the selected
 * universe's 512 values to the grid, together with a flag array of the channels held by faders.
 * Channel descriptions are built from the patch only when the window opens or the universe
 * changes. Hovering over a cell updates a status line with the universe, the channel, the raw and
 * percent value, what the channel drives, and whether a fader holds it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using DorviVex.Core;
using DorviVex.Core.Files;

#nullable enable
namespace DorviVex.Mac;

internal static class DmxUi
{
    public static readonly IBrush Bg = new SolidColorBrush(Color.FromRgb(30, 30, 36));
    public static readonly IBrush Fg = new SolidColorBrush(Color.FromRgb(232, 232, 238));
    public static readonly IBrush Muted = new SolidColorBrush(Color.FromRgb(154, 154, 165));
    public static readonly IBrush Taken = new SolidColorBrush(Color.FromRgb(255, 159, 39));

    public static ComboBox UniversePicker(int count, int selected)
    {
        // Math.Max(1, count) guarantees at least one entry, so the clamp below always has a valid
        // range; for example, count 2 with selected 5 gives index 1.
        var items = Enumerable.Range(0, Math.Max(1, count)).Select(u => Loc.T("Univers {0}", u + 1)).ToList();
        return new ComboBox
        {
            ItemsSource = items,
            SelectedIndex = Math.Clamp(selected, 0, items.Count - 1),
            MinWidth = 110,
            Margin = new Thickness(0, 0, 10, 0)
        };
    }

    public static TextBlock Caption(string text) => new()
    {
        Text = text,
        Foreground = Muted,
        Margin = new Thickness(0, 0, 6, 0),
        VerticalAlignment = VerticalAlignment.Center
    };

    /// Habillage commun : titre libellé, palette sombre.
    public static void Dress(Window w, string title)
    {
        w.Title = title;
        w.Background = Bg;
        w.Foreground = Fg;
        w.FontSize = 12;
    }
}

/// Moniteur DMX : les valeurs de sortie.
public sealed class DmxMonitorWindow : Window
{
    readonly DmxHooks hooks;
    readonly DmxGrid grid = new();
    readonly ComboBox universe;
    readonly TextBlock info = new() { Foreground = DmxUi.Muted, Margin = new Thickness(0, 8, 0, 0) };
    /// <summary>
    /// Runs only between Opened and Closed, so the window stops polling output once it is closed.
    /// </summary>
    readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    byte[][]? buf;
    int hover = -1;
    DmxChannelInfo channelInfo = new();

    /// <summary>
    /// SelectedIndex is -1 while nothing is selected, so it is clamped to universe 0.
    /// </summary>
    int Universe => Math.Max(0, universe.SelectedIndex);

    public DmxMonitorWindow(DmxHooks hooks, int startUniverse = 0)
    {
        this.hooks = hooks;
        DmxUi.Dress(this, Loc.T("Valeurs DMX"));
        Width = 1180;
        Height = 640;
        MinWidth = 640;
        MinHeight = 360;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var panel = new DockPanel { Margin = new Thickness(12) };

        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        universe = DmxUi.UniversePicker(hooks.Universes(), startUniverse);
        // The channel info is reloaded before Tick, so the new values are shown with the new
        // universe's descriptions.
        universe.SelectionChanged += (_, _) => { LoadInfo(); Tick(); };
        bar.Children.Add(universe);
        var format = new ComboBox
        {
            ItemsSource = new[] { "0–255", "%" },
            SelectedIndex = 0,
            MinWidth = 90,
            Margin = new Thickness(0, 0, 10, 0)
        };
        // Index 1 switches the grid to percent display; Refresh redraws the existing values
        // without fetching new ones.
        format.SelectionChanged += (_, _) => { grid.Percent = format.SelectedIndex == 1; grid.Refresh(); };
        bar.Children.Add(format);
        var faders = new Button { Content = Loc.T("Potentiomètres…"), Padding = new Thickness(10, 2) };
        // Opens the faders on the hovered channel, or on channel 0 when no cell is hovered.
        faders.Click += (_, _) => hooks.OpenFaders(Universe, hover >= 0 ? hover : 0);
        bar.Children.Add(faders);
        DockPanel.SetDock(bar, Dock.Top);
        panel.Children.Add(bar);

        var end = new StackPanel();
        end.Children.Add(info);
        end.Children.Add(new TextBlock
        {
            Text = Loc.T("Les valeurs calculées par DorviVex à chaque trame, après le noir et les commandes manuelles. ") +
                   Loc.T("Cadre bleu = canaux d'un même projecteur ; cadre orange = canal pris par un potentiomètre. Double-clic : ouvrir les potentiomètres sur ce canal."),
            Foreground = DmxUi.Muted,
            FontSize = 11,
            Margin = new Thickness(0, 4, 0, 0),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        });
        DockPanel.SetDock(end, Dock.Bottom);
        panel.Children.Add(end);

        panel.Children.Add(grid);
        Content = panel;

        grid.HoverChanged += c => { hover = c; ShowInfo(); };
        grid.CellActivated += c => hooks.OpenFaders(Universe, c);
        timer.Tick += (_, _) => Tick();
        Opened += (_, _) => { LoadInfo(); Tick(); timer.Start(); };
        Closed += (_, _) => timer.Stop();
    }

    void LoadInfo()
    {
        // Built from the patch for one universe, and rebuilt only on opening or on a change of
        // universe rather than on every tick.
        channelInfo = DmxChannelInfo.Build(hooks.Patch(), Universe);
        grid.SetInfo(channelInfo);
    }

    void Tick()
    {
        buf = hooks.Output();
        var u = Universe;
        // When output is null or has fewer universes than the one selected, the grid shows 512
        // zeros instead of failing.
        var v = buf is not null && u < buf.Length ? buf[u] : new byte[512];
        var taken = new bool[512];
        var any = false;
        for (var c = 0; c < 512; c++)
            any |= taken[c] = hooks.IsTaken(u, c);
        // Passing null when no channel is held lets the grid skip the orange fader frames
        // entirely.
        grid.SetValues(v, any ? taken : null);
        ShowInfo();
    }

    void ShowInfo()
    {
        if (hover < 0)
        {
            info.Text = Loc.T("Survolez un canal pour voir ce qu'il pilote.");
            return;
        }
        var u = Universe;
        // Uses the same fallback as Tick, so an unavailable buffer reads as value 0.
        var val = buf is not null && u < buf.Length ? buf[u][hover] : (byte)0;
        // Channels are shown 1-based, and the percent is rounded; for example, hover 0 with value
        // 128 shows "canal 1 = 128 (50 %)" because 128 × 100 / 255 is about 50.2.
        info.Text = Loc.T("U{0} · canal {1} = {2} ({3} %) — {4}", u + 1, hover + 1, val, Math.Round(val * 100 / 255.0),
                        channelInfo.Describe(hover)) +
                    (hooks.IsTaken(u, hover) ? Loc.T("  · pris par un potentiomètre") : "");
    }
}
