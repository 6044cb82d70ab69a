/*
 * Shows one page of sixteen channel faders for the selected universe and keeps them in step with
 * the live output. Build recreates every column from the patch, and a 100 ms timer calls Tick,
 * which copies the line level into each untaken fader and repaints it. A slider move, wheel turn
 * or typed value goes through Take, which hands the level to the hooks and frames the column as
 * taken. The shared updating flag wraps every programmatic write to a slider, so that only user
 * input takes a channel.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using DorviVex.Core;

namespace DorviVex.Mac;

/// <summary>
/// The fader window: a strip of addressed channels, each under its fixture/function
/// captions, with a fader, a direct-typed value and a release button. A fader follows
/// the level on the line until it is moved; moving it takes the channel, which is then
/// framed in the taken colour; × releases it.
/// When it opens it reads back what the line is already carrying, so reopening the
/// window doesn't snap everything to 0.
/// </summary>
public sealed class DmxFadersWindow : Window
{
    /// <summary>
    /// Faders per page; the same value aligns the opening page and keeps the last page inside
    /// channels 0–511.
    /// </summary>
    public const int PageSize = 16;

    private readonly DmxHooks hooks;
    private readonly ComboBox universe;
    private readonly TextBox start;
    private readonly StackPanel strip = new() { Orientation = Orientation.Horizontal };
    /// <summary>
    /// Started on Opened and stopped on Closed; each tick re-reads the output so untaken faders
    /// follow the line.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    private readonly List<Fader> faders = new();
    private int first;
    /// <summary>
    /// True while code writes a slider or the channel box, so the change handlers do not mistake it
    /// for user input and take the channel.
    /// </summary>
    private bool updating;

    /// <summary>
    /// SelectedIndex is −1 when nothing is selected, which reads as universe 0.
    /// </summary>
    private int Universe => Math.Max(0, universe.SelectedIndex);

    // closing the window normally releases its channels
    public bool KeepChannelsOnClose { get; set; }

    public DmxFadersWindow(DmxHooks hooks, int startUniverse, int startChannel)
    {
        this.hooks = hooks;

        DmxUi.Dress(this, Loc.T("Potentiomètres DMX"));
        Width = 1096;
        Height = 520;
        MinWidth = 600;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var root = new DockPanel { Margin = new Thickness(12) };

        // --- address bar ---------------------------------------------------
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        universe = DmxUi.UniversePicker(hooks.Universes(), startUniverse);
        // A new universe rebuilds the page, because captions and taken states depend on the
        // universe.
        universe.SelectionChanged += (_, _) => { if (!updating) Build(); };
        bar.Children.Add(universe);

        var back = new Button { Content = "◀", Padding = new Thickness(8, 1) };
        ToolTip.SetTip(back, Loc.T("Page précédente"));
        back.Click += (_, _) => GoTo(first - PageSize);
        var fwd = new Button { Content = "▶", Padding = new Thickness(8, 1), Margin = new Thickness(4, 0, 10, 0) };
        ToolTip.SetTip(fwd, Loc.T("Page suivante"));
        fwd.Click += (_, _) => GoTo(first + PageSize);
        bar.Children.Add(back);
        bar.Children.Add(fwd);

        bar.Children.Add(DmxUi.Caption(Loc.T("Premier canal")));
        start = new TextBox { Width = 56, VerticalContentAlignment = VerticalAlignment.Center };
        start.KeyDown += (_, e) =>
        {
            // The box shows 1-based channels, so one is subtracted; for example typing 500 gives
            // 499, which GoTo clamps to 496, the page 497–512.
            if (e.Key == Key.Enter && int.TryParse(start.Text, out int c)) GoTo(c - 1);
        };
        start.LostFocus += (_, _) =>
        {
            // This only navigates when the typed channel differs from the current page start, so
            // leaving the box unchanged does not rebuild the strip.
            if (int.TryParse(start.Text, out int c) && c - 1 != first) GoTo(c - 1);
        };
        bar.Children.Add(start);

        var releaseAll = new Button { Content = Loc.T("Relâcher la page"), Padding = new Thickness(10, 2), Margin = new Thickness(16, 0, 0, 0) };
        // This releases only the sixteen visible channels on this universe. Tick repaints them at
        // once rather than waiting for the timer.
        releaseAll.Click += (_, _) => { foreach (var f in faders) hooks.Release(Universe, f.Channel); Tick(); };
        var letGoAll = new Button { Content = Loc.T("Tout relâcher"), Padding = new Thickness(10, 2), Margin = new Thickness(6, 0, 0, 0) };
        letGoAll.Click += (_, _) => { hooks.ReleaseAll(); Tick(); };
        bar.Children.Add(releaseAll);
        bar.Children.Add(letGoAll);

        DockPanel.SetDock(bar, Dock.Top);
        root.Children.Add(bar);

        var help = new TextBlock
        {
            Foreground = DmxUi.Muted,
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 0),
            Text = Loc.T("Un potentiomètre suit la valeur envoyée jusqu'à ce qu'on le bouge : il prend alors le canal (en orange), par-dessus la conduite et le noir, jusqu'à ce qu'on le relâche (×). ")
                 + Loc.T("Fermer cette fenêtre rend tous les canaux à la conduite. Molette : ±1, Maj+molette : ±10."),
        };
        DockPanel.SetDock(help, Dock.Bottom);
        root.Children.Add(help);

        root.Children.Add(new ScrollViewer
        {
            Content = strip,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
        });
        Content = root;

        // Integer division rounds down to a page boundary: startChannel 37 gives 2 × 16 = 32,
        // shown as 33–48. The clamp to 496 keeps the page from running past 512.
        first = Math.Clamp(startChannel / PageSize * PageSize, 0, 512 - PageSize);
        Build();

        timer.Tick += (_, _) => Tick();
        Opened += (_, _) => timer.Start();
        // Unless KeepChannelsOnClose is set, closing releases every taken channel through
        // ReleaseAll, not just this page's.
        Closed += (_, _) => { timer.Stop(); if (!KeepChannelsOnClose) hooks.ReleaseAll(); };
    }

    private void GoTo(int channel)
    {
        // The start is not realigned to a page boundary, so paging back from 10 gives −6, which is
        // clamped to 0.
        first = Math.Clamp(channel, 0, 512 - PageSize);
        Build();
    }

    // --- build the registry --------------------------------------------------

    private void Build()
    {
        updating = true;
        start.Text = (first + 1).ToString(CultureInfo.InvariantCulture);
        updating = false;

        // Fixture and Channel are indexed by the 0-based channel; a null entry means nothing is
        // patched and shows as a dash or blank.
        var info = DmxChannelInfo.Build(hooks.Patch(), Universe);
        strip.Children.Clear();
        faders.Clear();

        // Each pass builds one column. The caption is docked on top, the value box and × are
        // docked at the bottom, and the framed slider fills the space between them.
        for (int k = 0; k < PageSize; k++)
        {
            int channel = first + k;
            var fader = new Fader { Channel = channel };

            var column = new DockPanel { Width = 58, Margin = new Thickness(0, 0, 8, 0) };

            var caption = new StackPanel();
            caption.Children.Add(fader.Address = new TextBlock { Text = (channel + 1).ToString(CultureInfo.InvariantCulture), FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Center });
            caption.Children.Add(fader.Fixture = new TextBlock { Text = info.Fixture[channel] ?? "—", FontSize = 10, Foreground = DmxUi.Muted, TextTrimming = TextTrimming.CharacterEllipsis, HorizontalAlignment = HorizontalAlignment.Center });
            caption.Children.Add(fader.Function = new TextBlock { Text = info.Channel[channel] ?? "", FontSize = 10, Foreground = DmxUi.Fg, TextTrimming = TextTrimming.CharacterEllipsis, HorizontalAlignment = HorizontalAlignment.Center });
            ToolTip.SetTip(caption, Loc.T("Canal {0} — {1}", channel + 1, info.Describe(channel)));
            DockPanel.SetDock(caption, Dock.Top);
            column.Children.Add(caption);

            var above = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
            fader.Value = new TextBox { Width = 50, HorizontalContentAlignment = HorizontalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, MinHeight = 0, Padding = new Thickness(2) };
            fader.Value.KeyDown += (_, e) => { if (e.Key == Key.Enter) TypeValue(fader); };
            string? shown = null;
            fader.Value.GotFocus += (_, _) => shown = fader.Value.Text;
            fader.Value.LostFocus += (_, _) => { if (fader.Value.Text != shown) TypeValue(fader); };
            fader.Release = new Button { Content = "×", Width = 50, Margin = new Thickness(0, 4, 0, 0), HorizontalAlignment = HorizontalAlignment.Center, HorizontalContentAlignment = HorizontalAlignment.Center };
            ToolTip.SetTip(fader.Release, Loc.T("Relâcher : le canal revient à la conduite"));
            fader.Release.Click += (_, _) => { hooks.Release(Universe, fader.Channel); Tick(); };
            above.Children.Add(fader.Value);
            above.Children.Add(fader.Release);
            DockPanel.SetDock(above, Dock.Bottom);
            column.Children.Add(above);

            var fd = fader;
            fader.Slider = new Slider
            {
                Orientation = Orientation.Vertical,
                Minimum = 0,
                Maximum = 255,
                SmallChange = 1,                          // the arrow keys: one count
                LargeChange = 16,                         // Page Up/Down
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 6, 0, 0),
            };
            // A drag or a click both land here; the programmatic tick sync (updating) doesn't.
            fader.Slider.PropertyChanged += (_, e) =>
            {
                // Other property changes and programmatic writes are ignored. Any user change
                // takes the channel at the rounded level, so 127.6 becomes 128.
                if (e.Property != Avalonia.Controls.Primitives.RangeBase.ValueProperty || updating) return;
                Take(fd, (byte)Math.Round(fd.Slider.Value));
            };
            // and a wheel turn steps it too, Shift for ten.
            fader.Slider.AddHandler(InputElement.PointerWheelChangedEvent, (_, e) =>
            {
                // A horizontal wheel or trackpad swipe is used when there is no vertical delta.
                double dy = e.Delta.Y != 0 ? e.Delta.Y : e.Delta.X;
                if (dy == 0) return;
                int step = e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? 10 : 1;
                // Writing Value here leaves updating false, so the PropertyChanged handler takes
                // the channel. For example, 250 plus a Shift step clamps to 255.
                fd.Slider.Value = Math.Clamp(fd.Slider.Value + Math.Sign(dy) * step, 0, 255);
                // Marking the event handled stops the surrounding ScrollViewer from also scrolling
                // the strip.
                e.Handled = true;
            }, Avalonia.Interactivity.RoutingStrategies.Tunnel | Avalonia.Interactivity.RoutingStrategies.Bubble, handledEventsToo: false);
            fader.Frame = new Border
            {
                Child = fader.Slider,
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(2),
            };
            column.Children.Add(fader.Frame);

            strip.Children.Add(column);
            faders.Add(fader);
        }

        // The first read-back sets every fader to what the line already carries instead of leaving
        // it at 0.
        Tick();
    }

    /// <summary>What the value box holds decides.</summary>
    private void TypeValue(Fader f)
    {
        // A trailing percent sign makes the number a percentage, so "50%" means 128. Text that
        // does not parse is ignored.
        string typed = (f.Value.Text ?? "").Trim();
        if (!int.TryParse(typed.TrimEnd('%'), out int v)) return;
        v = Math.Clamp(typed.EndsWith('%') ? (int)Math.Round(v * 255 / 100.0) : v, 0, 255);

        // Typing the level the taken channel already holds changes nothing.
        if (hooks.IsTaken(Universe, f.Channel) && (int)Math.Round(f.Slider.Value) == v) return;
        // The guard stops the slider's PropertyChanged handler from calling Take a second time for
        // the same typed value.
        updating = true;
        f.Slider.Value = v;
        updating = false;
        Take(f, (byte)v);
    }

    /// <summary>Take the channel and colour it.</summary>
    private void Take(Fader f, byte v)
    {
        hooks.Take(Universe, f.Channel, v);
        // The frame shows whatever IsTaken reports after the take, not an assumed true.
        Paint(f, hooks.IsTaken(Universe, f.Channel), v);
    }

    /// <summary>The refresh tick: read the line back.</summary>
    private void Tick()
    {
        // Output holds one byte array per universe. A null result or a missing universe reads as
        // 0.
        var now = hooks.Output();
        int uni = Universe;
        foreach (var f in faders)
        {
            if (hooks.IsTaken(uni, f.Channel))
            {
                // It belongs to the window — the line may differ; don't fight it.
                Paint(f, true, (byte)Math.Round(f.Slider.Value));
                continue;
            }
            byte value = now != null && uni < now.Length ? now[uni][f.Channel] : (byte)0;
            // The slider is written only when the level differs, and always under the guard, so
            // following the line never takes the channel.
            if ((int)Math.Round(f.Slider.Value) != value)
            {
                updating = true;
                f.Slider.Value = value;
                updating = false;
            }
            Paint(f, false, value);
        }
    }

    private void Paint(Fader f, bool taken, byte v)
    {
        // A box that has focus keeps the user's partial entry instead of being overwritten every
        // tick.
        if (!f.Value.IsFocused) f.Value.Text = v.ToString(CultureInfo.InvariantCulture);
        f.Frame.BorderBrush = taken ? DmxUi.Taken : Brushes.Transparent;
        f.Address.Foreground = taken ? DmxUi.Taken : DmxUi.Fg;
        // × is enabled only while the channel is taken.
        f.Release.IsEnabled = taken;
    }

    /// <summary>
    /// Holds the controls of one column. Build assigns every field before any handler or Tick uses
    /// them.
    /// </summary>
    private sealed class Fader
    {
        public int Channel;
        public Slider Slider = null!;
        public TextBox Value = null!;
        public Button Release = null!;
        public TextBlock Address = null!, Fixture = null!, Function = null!;
        public Border Frame = null!;
    }
}
