/*
 * Shows one page of sixteen faders over one DMX universe and lets the operator override channels
 * by hand. Build recreates the strip for the page start `first` and the selected universe, then
 * Tick fills it in. Tick runs every 100 ms from the timer and after each build or release: it
 * reads hooks.Output and moves each untaken slider to the sent value. Sliding, the mouse wheel or
 * a typed value all go through Take, which calls hooks.Take and frames the fader as taken. The
 * `updating` flag marks slider writes made by the code, so they do not take the channel.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DorviVex.Core;

namespace DorviVex.App;

/// <summary>
/// Manual fader surface for the DMX output: sixteen faders
/// pinned to a page of the chosen universe, a text box per channel for
/// exact values, and a release button per channel.
///
/// Faders follow the computed output until they are touched — so the
/// window opens showing the current state of the rig, and follows it
/// ten times a second while a scene plays.
///
/// Touched faders hold their channel (framed in orange) until released.
/// Closing the window releases every channel, which gives the console back to the rig.
/// </summary>
public sealed class DmxFadersWindow : Window
{
    /// <summary>
    /// Pages are clamped to start no later than zero-based channel 496, so the last page shows
    /// channels 497 to 512.
    /// </summary>
    public const int PageSize = 16;

    private readonly DmxHooks hooks;
    private readonly ComboBox universe;
    private readonly TextBox start = new TextBox { Width = 50, VerticalContentAlignment = VerticalAlignment.Center };
    private readonly StackPanel strip = new StackPanel { Orientation = Orientation.Horizontal };
    private readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
    private readonly List<Fader> faders = new();
    /// <summary>
    /// Zero-based channel of the page's first fader; the start box shows it plus one.
    /// </summary>
    private int first;
    /// <summary>
    /// True while the code itself sets a slider value; ValueChanged then skips Take.
    /// </summary>
    private bool updating;

    public DmxFadersWindow(DmxHooks hooks, ImageSource? icon, int startUniverse, int startChannel)
    {
        this.hooks = hooks;
        DmxUi.Dress(this, Loc.T("Potentiomètres DMX"), icon);
        Width = 1096;
        Height = 520;
        MinWidth = 600;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var root = new DockPanel { Margin = new Thickness(12) };
        var head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        universe = DmxUi.UniversePicker(hooks.Universes(), startUniverse);
        universe.SelectionChanged += (_, _) =>
        {
            // A new universe rebuilds the strip at the same `first`, so channel info and taken
            // state come from that universe.
            if (!updating) Build();
        };
        head.Children.Add(universe);

        var back = new Button { Content = "◀", Padding = new Thickness(8, 1, 8, 1), ToolTip = Loc.T("Page précédente") };
        // GoTo clamps, so ◀ on the first page stays at channel 0 and ▶ near the end stops at 496.
        back.Click += (_, _) => GoTo(first - PageSize);
        var next = new Button { Content = "▶", Padding = new Thickness(8, 1, 8, 1), Margin = new Thickness(4, 0, 10, 0), ToolTip = Loc.T("Page suivante") };
        next.Click += (_, _) => GoTo(first + PageSize);
        head.Children.Add(back);
        head.Children.Add(next);

        head.Children.Add(DmxUi.Caption(Loc.T("Premier canal")));
        start.KeyDown += (_, e) =>
        {
            // The typed number is one-based and is not aligned to a page: typing 20 shows channels
            // 20 to 35.
            if (e.Key == Key.Enter && int.TryParse(start.Text, out int n)) GoTo(n - 1);
        };
        start.LostFocus += (_, _) =>
        {
            // Only navigates when the number differs, so leaving the box untouched does not
            // rebuild the strip.
            if (int.TryParse(start.Text, out int n) && n - 1 != first) GoTo(n - 1);
        };
        head.Children.Add(start);

        var releasePage = new Button { Content = Loc.T("Relâcher la page"), Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(16, 0, 0, 0) };
        releasePage.Click += (_, _) =>
        {
            // Releases only this page's channels in the selected universe; Tick then lets them
            // follow the output again.
            foreach (var f in faders) hooks.Release(universe.SelectedIndex, f.Channel);
            Tick();
        };
        var releaseAll = new Button { Content = Loc.T("Tout relâcher"), Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(6, 0, 0, 0) };
        releaseAll.Click += (_, _) => { hooks.ReleaseAll(); Tick(); };
        head.Children.Add(releasePage);
        head.Children.Add(releaseAll);
        DockPanel.SetDock(head, Dock.Top);
        root.Children.Add(head);

        var note = new TextBlock
        {
            Foreground = DmxUi.Muted,
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 0),
            Text = Loc.T("Un potentiomètre suit la valeur envoyée jusqu'à ce qu'on le bouge : il prend alors le canal (en orange), par-dessus la conduite et le noir, jusqu'à ce qu'on le relâche (×). ")
                 + Loc.T("Fermer cette fenêtre rend tous les canaux à la conduite. Molette : ±1, Maj+molette : ±10."),
        };
        DockPanel.SetDock(note, Dock.Bottom);
        root.Children.Add(note);

        root.Children.Add(new ScrollViewer { Content = strip, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled });
        Content = root;

        // Rounds the start channel down to a page boundary: startChannel 37 gives 32, so the page
        // shows channels 33 to 48.
        first = Math.Clamp(startChannel / PageSize * PageSize, 0, 512 - PageSize);
        Build();

        timer.Tick += (_, _) => Tick();
        Loaded += (_, _) => timer.Start();
        // Closing releases every channel of every universe, not just this page.
        Closed += (_, _) => { timer.Stop(); hooks.ReleaseAll(); };
    }

    private void GoTo(int channel)
    {
        first = Math.Clamp(channel, 0, 512 - PageSize);
        Build();
    }

    private void Build()
    {
        updating = true;
        start.Text = (first + 1).ToString(CultureInfo.InvariantCulture);
        updating = false;
        // Fixture and function names are indexed by zero-based channel; a channel without a
        // fixture shows a dash.
        var info = DmxChannelInfo.Build(hooks.Patch(), universe.SelectedIndex);
        strip.Children.Clear();
        faders.Clear();
        // Controls are recreated each time, and the old faders are dropped. The Tick at the end
        // gives the new sliders their values.
        for (int i = 0; i < PageSize; i++)
        {
            int channel = first + i;
            var fader = new Fader { Channel = channel };
            var panel = new DockPanel { Width = 58, Margin = new Thickness(0, 0, 8, 0) };

            var labels = new StackPanel();
            fader.Address = new TextBlock { Text = (channel + 1).ToString(CultureInfo.InvariantCulture), FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center };
            fader.Fixture = new TextBlock { Text = info.Fixture[channel] ?? "—", FontSize = 10, Foreground = DmxUi.Muted, TextTrimming = TextTrimming.CharacterEllipsis, HorizontalAlignment = HorizontalAlignment.Center };
            fader.Function = new TextBlock { Text = info.Channel[channel] ?? "", FontSize = 10, Foreground = DmxUi.Fg, TextTrimming = TextTrimming.CharacterEllipsis, HorizontalAlignment = HorizontalAlignment.Center };
            labels.Children.Add(fader.Address);
            labels.Children.Add(fader.Fixture);
            labels.Children.Add(fader.Function);
            labels.ToolTip = Loc.T("Canal {0} — {1}", channel + 1, info.Describe(channel));
            DockPanel.SetDock(labels, Dock.Top);
            panel.Children.Add(labels);

            var below = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
            fader.Value = new TextBox { Width = 46, HorizontalContentAlignment = HorizontalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            fader.Value.KeyDown += (_, e) => { if (e.Key == Key.Enter) TypeValue(fader); };
            // Only typing while the box has keyboard focus counts as an edit. Paint's own text
            // updates therefore never make LostFocus apply a value.
            fader.Value.TextChanged += (_, _) => { if (fader.Value.IsKeyboardFocused) fader.Edited = true; };
            fader.Value.LostFocus += (_, _) => { if (fader.Edited) TypeValue(fader); };
            fader.Release = new Button { Content = "×", Width = 46, Margin = new Thickness(0, 4, 0, 0), ToolTip = Loc.T("Relâcher : le canal revient à la conduite"), HorizontalAlignment = HorizontalAlignment.Center };
            fader.Release.Click += (_, _) => { hooks.Release(universe.SelectedIndex, fader.Channel); Tick(); };
            below.Children.Add(fader.Value);
            below.Children.Add(fader.Release);
            DockPanel.SetDock(below, Dock.Bottom);
            panel.Children.Add(below);

            fader.Slider = new Slider { Orientation = Orientation.Vertical, Minimum = 0, Maximum = 255, SmallChange = 1, LargeChange = 16, IsMoveToPointEnabled = true, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 0) };
            // Any user move takes the channel at the rounded byte value. Writes made while
            // `updating` is set are ignored.
            fader.Slider.ValueChanged += (_, e) => { if (!updating) Take(fader, (byte)Math.Round(e.NewValue)); };
            fader.Slider.PreviewMouseWheel += (_, e) =>
            {
                // One wheel notch moves ±1, or ±10 with Shift, whatever the delta size. Setting
                // Value raises ValueChanged, which takes the channel. Handled stops the
                // ScrollViewer from scrolling.
                int step = (Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? 10 : 1;
                fader.Slider.Value = Math.Clamp(fader.Slider.Value + Math.Sign(e.Delta) * step, 0, 255);
                e.Handled = true;
            };
            fader.Frame = new Border { Child = fader.Slider, BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(4), Padding = new Thickness(2) };
            panel.Children.Add(fader.Frame);

            strip.Children.Add(panel);
            faders.Add(fader);
        }
        Tick();
    }

    /// <summary>A typed value ("120", "46%") takes the channel like a slide.</summary>
    private void TypeValue(Fader f)
    {
        f.Edited = false;
        string typed = f.Value.Text.Trim();
        bool percent = typed.EndsWith('%');
        // "46%" becomes round(46 × 255 / 100.0) = 117, and "300" clamps to 255. Text that is not a
        // number gives -1 and is ignored.
        int text = int.TryParse(typed.TrimEnd('%'), out int n) ? Math.Clamp(percent ? (int)Math.Round(n * 255 / 100.0) : n, 0, 255) : -1;
        if (text < 0) return;
        bool taken = hooks.IsTaken(universe.SelectedIndex, f.Channel);
        // Skipped only when the channel is already held at that value. Typing the current value of
        // a free channel still takes it.
        if (taken && (int)Math.Round(f.Slider.Value) == text) return;
        // The slider is set under `updating` so its ValueChanged does not call Take; Take is
        // called once below.
        updating = true;
        f.Slider.Value = text;
        updating = false;
        Take(f, (byte)text);
    }

    private void Take(Fader f, byte v)
    {
        hooks.Take(universe.SelectedIndex, f.Channel, v);
        Paint(f, taken: true, v);
    }

    private void Tick()
    {
        var output = hooks.Output();
        int u = universe.SelectedIndex;
        foreach (var f in faders)
        {
            // A held channel keeps its slider value and ignores the output.
            if (hooks.IsTaken(u, f.Channel))
            {
                Paint(f, taken: true, (byte)Math.Round(f.Slider.Value));
                continue;
            }
            // A missing output, or a universe index past the array, reads as 0.
            byte v = output is not null && u < output.Length ? output[u][f.Channel] : (byte)0;
            // The slider is written only when it differs, and under `updating`, so following the
            // output never takes the channel.
            if ((int)Math.Round(f.Slider.Value) != v)
            {
                updating = true;
                f.Slider.Value = v;
                updating = false;
            }
            Paint(f, taken: false, v);
        }
    }

    private void Paint(Fader f, bool taken, byte v)
    {
        // Leave the box alone while it is being typed in.
        if (!f.Value.IsKeyboardFocused)
            f.Value.Text = v.ToString(CultureInfo.InvariantCulture);
        // Taken faders get the orange frame and address, and only they can be released.
        f.Frame.BorderBrush = taken ? DmxUi.Taken : Brushes.Transparent;
        f.Address.Foreground = taken ? DmxUi.Taken : DmxUi.Fg;
        f.Release.IsEnabled = taken;
    }

    /// <summary>
    /// One channel's controls; Edited is set by typing and cleared when TypeValue applies it.
    /// </summary>
    private sealed class Fader
    {
        public int Channel;
        public Slider Slider = null!;
        public TextBox Value = null!;
        public Button Release = null!;
        public TextBlock Address = null!, Fixture = null!, Function = null!;
        public Border Frame = null!;
        public bool Edited;
    }
}
