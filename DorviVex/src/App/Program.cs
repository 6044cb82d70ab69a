/*
 * Shows a single borderless, topmost start-up window that reports progress and times the start-up.
 * Open creates and shows the one instance and restarts the shared stopwatch. Status replaces the
 * progress text. Dismiss closes the window and returns the seconds measured. After each change,
 * Flush blocks until the dispatcher has run its pending work at Render priority, so the window
 * gets drawn even while start-up keeps the UI thread busy.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using DorviVex.Core;

namespace DorviVex.App;

/// <summary>Small branded window shown during start-up.</summary>
public sealed class SplashWindow : Window {
    /// <summary>
    /// The open splash, or null. Open does nothing while it is set, and Status does nothing while
    /// it is null.
    /// </summary>
    static SplashWindow? current;
    readonly TextBlock status = new();
    /// <summary>
    /// Static so Dismiss can read it after the window is gone. If Open was never called, the
    /// stopwatch never started and Dismiss returns 0.
    /// </summary>
    static readonly Stopwatch clock = new();

    SplashWindow() {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = false;
        ShowInTaskbar = false;
        Topmost = true;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Width = 460;
        Height = 190;
        Background = new SolidColorBrush(Color.FromRgb(20, 20, 24));
        Border border = new() { BorderBrush = new SolidColorBrush(Color.FromRgb(0xff, 0x9f, 0x27)), BorderThickness = new Thickness(0, 0, 0, 4) };
        StackPanel stack = new() { Margin = new Thickness(28, 26, 28, 20), VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(new TextBlock { Text = "DorviVex", FontSize = 34, FontWeight = FontWeights.Bold, Foreground = Brushes.White });
        stack.Children.Add(new TextBlock {
            Text = Loc.T("version {0} — régie lumière, son et vidéo", "2026.296"),
            FontSize = 13, Foreground = new SolidColorBrush(Color.FromRgb(154, 154, 165)),
            Margin = new Thickness(2, 2, 0, 18)
        });
        status.Text = Loc.T("Démarrage…");
        status.FontSize = 13;
        status.Foreground = new SolidColorBrush(Color.FromRgb(232, 232, 238));
        stack.Children.Add(status);
        border.Child = stack;
        Content = border;
    }

    public static void Open() {
        // A second Open keeps the first window and does not restart the timing.
        if (current != null) return;
        clock.Restart();
        current = new SplashWindow();
        current.Show();
        Flush();
    }

    public static void Status(string text) {
        if (current == null) return;
        current.status.Text = text;
        Flush();
    }

    /// <summary>Close the dialog; returns the start-up time in seconds.</summary>
    public static double Dismiss(Window? owner = null) {
        // Read before closing, so the close itself is not counted. A time is returned even when no
        // splash is open.
        double seconds = clock.Elapsed.TotalSeconds;
        SplashWindow? window = current;
        if (window != null) {
            // Cleared before Close, so Status calls made during or after closing are ignored.
            current = null;
            window.Topmost = false;
            window.Close();
            owner?.Activate();
        }
        return seconds;
    }

    static void Flush() =>
        Application.Current?.Dispatcher.Invoke(() => { }, DispatcherPriority.Render);
}
