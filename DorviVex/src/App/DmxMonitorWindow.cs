/*
 * Shows the live output of one universe in a DmxGrid, with a line below describing the hovered
 * channel. A 100 ms timer, started on Loaded and stopped on Closed, calls Tick, which reads the
 * current frame and the potentiometer state through the hooks and pushes them to the grid.
 * LoadInfo rebuilds channel ownership from the patch when the window loads or the universe
 * changes. The grid reports hover and double-clicks back to the window, and both the button and a
 * double-click open the potentiometers through hooks.OpenFaders.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using DorviVex.Core;

namespace DorviVex.App;

/// <summary>
/// Valeurs DMX en direct, façon grille de contrôleur : un univers, 32 × 16 cases
/// dans l'ordre SMPTE (canal n = case n), valeur 0–255 ou %. Le survol d'une
/// case dit ce que pilote le canal ; un double-clic ouvre les potentiomètres sur
/// ce canal. Rafraîchi toutes les 100 ms.
/// </summary>
public sealed class DmxMonitorWindow : Window
{
    private readonly DmxHooks hooks;
    private readonly DmxGrid grid = new();
    private readonly ComboBox universe;
    private readonly TextBlock info = new() { Foreground = DmxUi.Muted, Margin = new Thickness(0, 8, 0, 0) };
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    /// <summary>
    /// Holds the last frame from hooks.Output so ShowInfo can use it between ticks; it is null
    /// until the first Tick.
    /// </summary>
    private byte[][] buf;
    /// <summary>
    /// The 0-based hovered channel reported by the grid, or -1.
    /// </summary>
    private int hover = -1;
    private DmxChannelInfo channelInfo = new();

    public DmxMonitorWindow(DmxHooks hooks, ImageSource icon, int startUniverse = 0)
    {
        this.hooks = hooks;
        DmxUi.Dress(this, Loc.T("Valeurs DMX"), icon);
        Width = 1180; Height = 640;
        MinWidth = 640; MinHeight = 360;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var top = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        universe = DmxUi.UniversePicker(hooks.Universes(), startUniverse);
        // Ownership is rebuilt before Tick so that both the frames and the hover text match the
        // new universe.
        universe.SelectionChanged += (_, _) => { LoadInfo(); Tick(); };
        top.Children.Add(universe);
        var format = new ComboBox { Width = 90, Margin = new Thickness(0, 0, 10, 0) };
        format.Items.Add("0–255");
        format.Items.Add("%");
        format.SelectedIndex = 0;
        format.SelectionChanged += (_, _) => { grid.Percent = format.SelectedIndex == 1; grid.Refresh(); };
        top.Children.Add(format);
        var faders = new Button { Content = Loc.T("Potentiomètres…"), Padding = new Thickness(10, 2, 10, 2) };
        // When no cell is hovered, the potentiometers open on channel 0.
        faders.Click += (_, _) => hooks.OpenFaders(universe.SelectedIndex, hover >= 0 ? hover : 0);
        top.Children.Add(faders);
        DockPanel.SetDock(top, Dock.Top);

        var outer = new DockPanel { Margin = new Thickness(12) };
        outer.Children.Add(top);
        var bottom = new StackPanel();
        bottom.Children.Add(info);
        bottom.Children.Add(new TextBlock
        {
            Foreground = DmxUi.Muted, FontSize = 11, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0),
            Text = Loc.T("Les valeurs calculées par DorviVex à chaque trame, après le noir et les commandes manuelles. ")
                 + Loc.T("Cadre bleu = canaux d'un même projecteur ; cadre orange = canal pris par un potentiomètre. Double-clic : ouvrir les potentiomètres sur ce canal."),
        });
        DockPanel.SetDock(bottom, Dock.Bottom);
        outer.Children.Add(bottom);
        // Added last so that it fills the space left between the top and bottom docked panels.
        outer.Children.Add(grid);
        Content = outer;

        grid.HoverChanged += c => { hover = c; ShowInfo(); };
        grid.CellActivated += c => hooks.OpenFaders(universe.SelectedIndex, c);
        timer.Tick += (_, _) => Tick();
        Loaded += (_, _) => { LoadInfo(); Tick(); timer.Start(); };
        Closed += (_, _) => timer.Stop();
    }

    private void LoadInfo()
    {
        channelInfo = DmxChannelInfo.Build(hooks.Patch(), universe.SelectedIndex);
        grid.SetInfo(channelInfo);
    }

    private void Tick()
    {
        buf = hooks.Output();
        int u = universe.SelectedIndex;
        // A missing frame or an out-of-range universe shows 512 zeros, which meets the grid's
        // 512-byte minimum.
        var v = buf is { } b && u >= 0 && u < b.Length ? b[u] : new byte[DmxGrid.Cols * DmxGrid.Rows];
        var taken = new bool[512];
        bool any = false;
        // Each channel is queried once per tick. The mask is passed only when at least one channel
        // is taken, so on idle frames the grid compares null with null and skips the redraw.
        for (int c = 0; c < 512; c++) any |= taken[c] = hooks.IsTaken(u, c);
        grid.SetValues(v, any ? taken : null);
        // The hover text is refreshed on every tick so it follows the live value.
        ShowInfo();
    }

    private void ShowInfo()
    {
        if (hover < 0)
        {
            info.Text = Loc.T("Survolez un canal pour voir ce qu'il pilote.");
            return;
        }
        int u = universe.SelectedIndex;
        // For example, hover 0 in universe index 0 with value 255 reads "U1 · canal 1 = 255 (100
        // %)".
        int v = buf is { } b && u < b.Length ? b[u][hover] : 0;
        info.Text = Loc.T("U{0} · canal {1} = {2} ({3} %) — {4}", u + 1, hover + 1, v,
                Math.Round(v * 100.0 / 255), channelInfo.Describe(hover))
            + (hooks.IsTaken(u, hover) ? Loc.T("  · pris par un potentiomètre") : "");
    }
}
