/*
 * Shows a borderless, topmost card that fills one monitor with its index, a given screen name, its
 * resolution and whether it is primary. The card closes on a click, on any key, or when its timer
 * fires. Show turns a 1-based monitor number into an entry of Monitors.All(), builds the card,
 * shows it without blocking and returns a message either way.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DorviVex.Core;

namespace DorviVex.App;

// Le test d'écran : la carte plein cadre, sur le moniteur choisi, pendant quelques secondes.
// Tout cliquer la ferme, tout seul aussi — on ne bloque jamais la machine par mégarde.
internal sealed class ScreenTestCard : Window
{
    /// <summary>
    /// Kept as a field so the Closed handler can stop it.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer timer;

    private ScreenTestCard(Monitors.Info mon, string screenName, int seconds)
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        AllowsTransparency = false;
        Background = new SolidColorBrush(Color.FromRgb(16, 40, 68));

        // Monitor bounds are in pixels and WPF positions in device-independent units, so each
        // value is divided by this scale. For example, 3840 pixels at scale 2 gives a width of
        // 1920. A non-positive scale falls back to 1 so the divisions stay finite.
        double scale = VisualTreeHelper.GetDpi(this).DpiScaleX;
        if (scale <= 0) scale = 1;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = mon.X / scale;
        Top = mon.Y / scale;
        Width = mon.Width / scale;
        Height = mon.Height / scale;

        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        stack.Children.Add(new TextBlock { Text = "" + mon.Index, FontSize = 240, FontWeight = FontWeights.Bold,
            Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center });
        // The negative top margin pulls this label up under the large digit.
        stack.Children.Add(new TextBlock { Text = "MONITEUR " + mon.Index, FontSize = 40,
            Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, -20, 0, 14) });
        stack.Children.Add(new TextBlock { Text = screenName, FontSize = 56, FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(159, 225, 203)), HorizontalAlignment = HorizontalAlignment.Center });
        stack.Children.Add(new TextBlock
        {
            Text = Loc.T("{0} × {1}", mon.Width, mon.Height) + (mon.Primary ? Loc.T("  ·  écran principal") : ""),
            FontSize = 26, Foreground = new SolidColorBrush(Color.FromRgb(184, 196, 212)),
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 10, 0, 0)
        });
        stack.Children.Add(new TextBlock { Text = Loc.T("clic ou Échap pour fermer"), FontSize = 18,
            Foreground = new SolidColorBrush(Color.FromRgb(122, 138, 154)),
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 26, 0, 0) });
        Content = stack;

        MouseLeftButtonDown += (_, _) => Close();
        // Any key closes the card, not only Escape.
        KeyDown += (_, _) => Close();
        timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
        timer.Tick += (_, _) => Close();
        timer.Start();
        // Stops the timer once the window is closed by a click, a key or the timer itself.
        Closed += (_, _) => timer.Stop();
    }

    // Renvoie false (et un message) si le moniteur demandé n'existe pas.
    public static bool Show(int monitorNumber, string screenName, Window owner, int seconds, out string message)
    {
        var all = Monitors.All();
        // The number is 1-based: with two monitors, 2 maps to all[1] and 3 is rejected.
        if (monitorNumber < 1 || monitorNumber > all.Count)
        {
            message = Loc.T("Le moniteur {0} n'existe pas : Windows en voit {1}.", monitorNumber, all.Count);
            return false;
        }
        var card = new ScreenTestCard(all[monitorNumber - 1], screenName, seconds);
        if (owner != null) card.Owner = owner;
        // Show returns at once, so success only means the card was opened.
        card.Show();
        message = Loc.T("Carte affichée sur le moniteur {0}.", monitorNumber);
        return true;
    }
}
