/*
 * Shows a borderless, topmost card on one monitor with its large index, its label, the given
 * screen name, its pixel size and whether it is the primary screen. The static Show method checks
 * the 1-based monitor number against MacMonitors.All, then builds the window, which sizes itself
 * to that screen and covers it once opened. The card closes on a click, on a key press or when its
 * timer elapses, whichever comes first.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using DorviVex.Core;

namespace DorviVex.Mac;

/// <summary>
/// Le bouton « Afficher » de la configuration : une carte plein écran franc,
/// numéro + nom du moniteur, sur l'écran voulu, pendant le nombre de secondes
/// demandé.
/// </summary>
internal sealed class ScreenTestCard : Window
{
    /// <summary>
    /// Closes the card after the requested number of seconds. It is stopped in the Closed handler
    /// so it cannot fire again after the window has closed.
    /// </summary>
    private readonly DispatcherTimer timer;

    private ScreenTestCard(MacMonitors.Info mon, string screenName, int seconds)
    {
        Title = "DorviVex — " + screenName;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Background = new SolidColorBrush(Color.FromRgb(16, 40, 68));
        SystemDecorations = SystemDecorations.None;
        CanResize = false;
        ShowInTaskbar = false;
        Topmost = true;

        var scr = mon.Screen;
        // Converts the monitor's pixel size to window units: a 3840×2160 monitor at scaling 2
        // gives a 1920×1080 window. A non-positive scaling falls back to 1 so the division never
        // uses zero or a negative value.
        var scale = scr.Scaling > 0 ? scr.Scaling : 1;
        Position = scr.Bounds.Position;
        Width = mon.Width / scale;
        Height = mon.Height / scale;
        // Couverture de l'écran : sur macOS par le niveau de fenêtre, ailleurs
        // par le plein écran.
        if (OperatingSystem.IsMacOS())
        {
            // Both covering paths are attached to Opened, so they act on the shown window, not
            // during construction.
            Opened += (_, _) => MacWindowLevel.Cover(this, scr, Screens.All);
        }
        else
            Opened += (_, _) => WindowState = WindowState.FullScreen;

        // Five centred lines run from the large index down to the closing hint. The size line adds
        // the primary-screen note only when mon.Primary is true.
        Content = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Children =
            {
                new TextBlock
                {
                    Text = mon.Index.ToString(),
                    FontSize = 240,
                    FontWeight = FontWeight.Bold,
                    Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                },
                new TextBlock
                {
                    Text = "MONITEUR " + mon.Index,
                    FontSize = 40,
                    Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, -20, 0, 14),
                },
                new TextBlock
                {
                    Text = screenName,
                    FontSize = 56,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(159, 225, 203)),
                    HorizontalAlignment = HorizontalAlignment.Center,
                },
                new TextBlock
                {
                    Text = Loc.T("{0} × {1}", mon.Width, mon.Height)
                        + (mon.Primary ? Loc.T("  ·  écran principal") : ""),
                    FontSize = 26,
                    Foreground = new SolidColorBrush(Color.FromRgb(184, 196, 212)),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 10, 0, 0),
                },
                new TextBlock
                {
                    Text = Loc.T("clic ou Échap pour fermer"),
                    FontSize = 18,
                    Foreground = new SolidColorBrush(Color.FromRgb(122, 138, 154)),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 26, 0, 0),
                },
            },
        };

        // Any pointer press and any key close the card, not only Escape.
        PointerPressed += (_, _) => Close();
        KeyDown += (_, _) => Close();
        // The timer is started in the constructor, so the countdown begins before the window is
        // shown.
        timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
        timer.Tick += (_, _) => Close();
        timer.Start();
        Closed += (_, _) => timer.Stop();
    }

    /// <summary>Affiche la carte ; false + motif si le moniteur n'existe pas.</summary>
    public static bool Show(int monitorNumber, string screenName, Window owner,
        int seconds, out string message)
    {
        // The owner window is used only to enumerate monitors. The card itself is shown without an
        // owner.
        var monitors = MacMonitors.All(owner);
        // monitorNumber is 1-based: with 2 monitors, 1 and 2 are valid, while 0 or 3 return false
        // with the explanatory message.
        if (monitorNumber < 1 || monitorNumber > monitors.Count)
        {
            message = HostOs.Fix(Loc.T("Le moniteur {0} n'existe pas : macOS en voit {1}.",
                monitorNumber, monitors.Count));
            return false;
        }
        // Converts to the 0-based list index, so monitor 2 is monitors[1]. The window is not kept
        // in a variable, because its own handlers close it.
        new ScreenTestCard(monitors[monitorNumber - 1], screenName, seconds).Show();
        message = Loc.T("Carte affichée sur le moniteur {0}.", monitorNumber);
        return true;
    }
}
