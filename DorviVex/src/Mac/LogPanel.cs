/*
 * Builds a log console that docks a filter and action bar on top, a clock and system-stats block
 * at the bottom, and a list filling the rest. Entries from AppLog are kept in an in-memory store.
 * The level checkboxes decide which entries become list items, and toggling a filter rebuilds the
 * list from that store. New entries arrive through AppLog.Posted and are moved to the UI thread
 * before either collection is touched. A one-second DispatcherTimer redraws the clock from the
 * session's engine snapshot and MacSystemStats.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Layout;
using DorviVex.Core;

namespace DorviVex.Mac;

/// <summary>
/// Log console.
/// Reads from AppLog and displays events in real time with colour coding.
/// </summary>
public sealed class LogPanel : DockPanel
{
    /// <summary>
    /// Holds every received entry whatever the filter says. Each posted entry that pushes it past
    /// 1000 causes the oldest entries to be dropped.
    /// </summary>
    readonly List<LogEntry> all = [];
    readonly ListBox list;
    readonly CheckBox fInfo, fWarn, fErr, fDebug, follow;
    readonly TextBlock clockNow, clockStart, clockElapsed, clockSys;
    /// <summary>
    /// Called on every clock refresh. It may return null, and RefreshClock then shows dashes.
    /// </summary>
    readonly Func<ShowSession?> session;

    /// <summary>1-second clock — updates session times + system stats.</summary>
    readonly Avalonia.Threading.DispatcherTimer clock = new()
    {
        Interval = TimeSpan.FromSeconds(1),
    };

    public LogPanel(Func<ShowSession?> session)
    {
        this.session = session;
        list = new ListBox
        {
            Background = new SolidColorBrush(Color.FromRgb(0x1a, 0x1a, 0x1e)),
            FontFamily = new FontFamily("Menlo, Consolas, monospace"),
            FontSize = 11,
        };
        fInfo = new CheckBox { Content = Loc.T("Infos"), IsChecked = true };
        fWarn = new CheckBox { Content = Loc.T("Avert."), IsChecked = true,
            Foreground = new SolidColorBrush(Color.FromRgb(250, 199, 117)) };
        fErr = new CheckBox { Content = Loc.T("Erreurs"), IsChecked = true,
            Foreground = new SolidColorBrush(Color.FromRgb(240, 128, 128)) };
        // No IsChecked is set here, so this box starts unchecked and debug entries are hidden
        // until it is ticked.
        fDebug = new CheckBox { Content = Loc.T("Debug"),
            Foreground = new SolidColorBrush(Color.FromRgb(106, 106, 118)) };
        follow = new CheckBox { Content = Loc.T("Suivre"), IsChecked = true };

        clockNow = new TextBlock { FontFamily = new FontFamily("Menlo, Consolas, monospace"), FontSize = 26 };
        clockStart = new TextBlock { FontFamily = new FontFamily("Menlo, Consolas, monospace"), FontSize = 12 };
        clockElapsed = new TextBlock { FontFamily = new FontFamily("Menlo, Consolas, monospace"), FontSize = 12 };
        clockSys = new TextBlock { FontFamily = new FontFamily("Menlo, Consolas, monospace"), FontSize = 11, Foreground = Brushes.Gray };
        Margin = new Thickness(8);

        var topBar = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
        foreach (var cb in new[] { fInfo, fWarn, fErr, fDebug })
        {
            cb.Margin = new Thickness(0, 0, 8, 0);
            // Every filter click rebuilds the visible items from the full store.
            cb.Click += (_, _) => Rebuild();
            topBar.Children.Add(cb);
        }
        var clearBtn = new Button { Content = Loc.T("Effacer"), Margin = new Thickness(0, 0, 4, 0) };
        // Both the store and the visible items are emptied. Entries posted afterwards still
        // appear.
        clearBtn.Click += (_, _) => { all.Clear(); list.Items.Clear(); };
        var copyBtn = new Button { Content = Loc.T("Copier"), Margin = new Thickness(0, 0, 8, 0) };
        ToolTip.SetTip(copyBtn, Loc.T("Copie le journal affiché dans le presse-papiers"));
        copyBtn.Click += async (_, _) =>
        {
            // There is no top level while the panel is not attached to a window, and Copy then
            // does nothing.
            var cb = TopLevel.GetTopLevel(this)?.Clipboard;
            if (cb != null)
                await cb.SetTextAsync(
                    string.Join(Environment.NewLine, all.Where(x => Shows(x.Level)).Select(Text)));
        };
        topBar.Children.Add(clearBtn);
        topBar.Children.Add(copyBtn);
        topBar.Children.Add(follow);
        DockPanel.SetDock(topBar, Dock.Top);
        Children.Add(topBar);

        var clockBar = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        clockBar.Children.Add(clockNow);
        clockBar.Children.Add(clockStart);
        clockBar.Children.Add(clockElapsed);
        clockBar.Children.Add(clockSys);
        DockPanel.SetDock(clockBar, Dock.Bottom);
        Children.Add(clockBar);
        // The list is added last, so DockPanel's last-child fill gives it the space left between
        // the two bars.
        Children.Add(list);

        // The panel is seeded with recent entries and rendered once, and only then subscribes to
        // live entries.
        foreach (var e in AppLog.Recent()) all.Add(e);
        Rebuild();
        AppLog.Posted += OnLogPosted;

        clock.Tick += OnClockTick;
        clock.Start();
        // Refreshes at once so the clock is not blank during the first second.
        RefreshClock();
    }

    /// <summary>New log entry: stored (last 1000 kept) and shown on the UI thread.</summary>
    void OnLogPosted(LogEntry e) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
    {
        all.Add(e);
        // Worked example: at 1001 entries, RemoveRange drops the single oldest one.
        if (all.Count > 1000) all.RemoveRange(0, all.Count - 1000);
        if (Shows(e.Level)) Append(e);
    });

    void OnClockTick(object? sender, EventArgs e) => RefreshClock();

    /// <summary>Level filter: checkboxes.</summary>
    bool Shows(LogLevel l) => l switch
    {
        LogLevel.Error => fErr.IsChecked != false,
        LogLevel.Warning => fWarn.IsChecked != false,
        LogLevel.Debug => fDebug.IsChecked == true,
        _ => fInfo.IsChecked != false,
    };

    /// <summary>
    /// Uses the same colours as the level checkboxes, so a line matches its filter's colour.
    /// </summary>
    static IBrush BrushOf(LogLevel l) => new SolidColorBrush(l switch
    {
        LogLevel.Error => Color.FromRgb(240, 128, 128),
        LogLevel.Warning => Color.FromRgb(250, 199, 117),
        LogLevel.Debug => Color.FromRgb(106, 106, 118),
        _ => Color.FromRgb(200, 200, 210),
    });

    /// <summary>
    /// Example line: "21:05:09.43  ERR Audio          text". The time shows hundredths of a second.
    /// Info entries get four spaces where the other levels get a tag. The source is left-aligned
    /// and padded to 14 characters.
    /// </summary>
    static string Text(LogEntry e)
    {
        var tag = e.Level switch
        {
            LogLevel.Error => Loc.T("ERR "),
            LogLevel.Warning => Loc.T("AVT "),
            LogLevel.Debug => Loc.T("dbg "),
            _ => "    ",
        };
        return $"{e.Time:HH:mm:ss.ff}  {tag}{Loc.T(e.Source),-14} {e.Message}";
    }

    void Append(LogEntry e)
    {
        // ListBoxItem is a ContentControl, so once LinuxText.Install has run, this string Content
        // also passes through LinuxText.Clean.
        var item = new ListBoxItem
        {
            Content = Text(e),
            Foreground = BrushOf(e.Level),
            Padding = new Thickness(2, 0),
            MinHeight = 0,
        };
        // The visible items are capped at 1000 by dropping the oldest. The list scrolls to the new
        // item only while Follow is explicitly checked.
        list.Items.Add(item);
        while (list.Items.Count > 1000) list.Items.RemoveAt(0);
        if (follow.IsChecked == true) list.ScrollIntoView(item);
    }

    void Rebuild()
    {
        // Items are recreated from the store, so each filter change costs one pass over up to the
        // full store.
        list.Items.Clear();
        foreach (var e in all) if (Shows(e.Level)) Append(e);
    }

    void RefreshClock()
    {
        var now = DateTime.Now;
        clockNow.Text = now.ToString("HH:mm:ss");
        // A null session yields the default snapshot, whose ShowStart is null, so the dashes
        // branch is taken.
        var s = session()?.Engine.Snapshot() ?? default;
        if (s.ShowStart is { } st)
        {
            clockStart.Text = Loc.T("début  {0:HH:mm:ss}", st);
            // The end time is used once the show has ended, which freezes the duration. Example: a
            // start at 20:00:00 with no end and a current time of 21:05:09 gives 1:05:09.
            var el = (s.ShowEnd ?? now) - st;
            // The hours come from TotalHours, so a 26-hour span shows as 26 rather than wrapping
            // to 2. The end time is appended when the show has finished.
            clockElapsed.Text = Loc.T("durée  {0:0}:{1:00}:{2:00}",
                (int)el.TotalHours, el.Minutes, el.Seconds)
                + (s.ShowEnd is { } en ? $"   FIN {en:HH:mm:ss}" : "");
        }
        else
        {
            clockStart.Text = Loc.T("début  —");
            clockElapsed.Text = Loc.T("durée  —");
        }
        // Free memory is shown with one decimal and total memory as a whole number, both in GB.
        var (freeGb, totalGb) = MacSystemStats.Memory();
        var cpu = MacSystemStats.CpuPercent();
        clockSys.Text = Loc.T("mém. libre {0:0.0} / {1:0} Go   CPU {2:0} %", freeGb, totalGb, cpu);
    }
}
