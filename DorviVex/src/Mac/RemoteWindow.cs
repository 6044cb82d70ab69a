/*
 * Edits the OSC and web-remote settings, shows each service's status and a live list of received
 * OSC messages. The controls start from the MacSettings values and write nothing back until Apply
 * is clicked. Apply copies every field into settings, saves, calls remote.StartAll and refreshes
 * the status lines. The message list is redrawn whenever remote raises OscLogChanged, and that
 * subscription is removed when the window closes so the remote stops updating it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using DorviVex.Core;

namespace DorviVex.Mac;

/// <summary>OSC and web-remote settings / live log window.</summary>
public sealed class RemoteWindow : Window
{
    public RemoteWindow(MacSettings settings, MacRemote remote)
    {
        Title = Loc.T("Télécommandes");
        Width = 560;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(30, 30, 36));

        var root = new StackPanel { Margin = new Thickness(18), Spacing = 8 };
        root.Children.Add(new TextBlock { Text = "OSC", FontSize = 17, FontWeight = FontWeight.SemiBold });

        var oscOn = new CheckBox { Content = Loc.T("Activer l'OSC"), IsChecked = settings.OscEnabled };
        var oscPort = Num(settings.OscPort);
        var oscLocal = new CheckBox { Content = Loc.T("Seulement depuis ce Mac (127.0.0.1)"), IsChecked = settings.OscLocalOnly };
        var fbPort = Num(settings.OscFeedbackPort);
        var fbHost = new TextBox { Text = settings.OscFeedbackHost ?? "", Width = 160, Watermark = "192.168.1.20" };
        var oscState = new TextBlock { Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap };
        // Messages OSC reçus : c'est ce qui permet de vérifier qu'un dispositif arrive bien
        // (et sur quelle adresse) quand « Aucune action ».
        var oscLog = new ListBox { Height = 110, FontFamily = new FontFamily("Menlo, Consolas, monospace"), FontSize = 11 };
        // Copies the log into a new list so the ListBox gets a fresh source on every change, then
        // scrolls to the last entry; an empty log skips the scroll.
        void FillLog()
        {
            oscLog.ItemsSource = remote.OscLog.ToList();
            if (remote.OscLog.Count > 0) oscLog.ScrollIntoView(remote.OscLog.Count - 1);
        }
        Action onLog = FillLog;
        remote.OscLogChanged += onLog;
        // The same delegate instance is removed here, so unsubscribing matches the handler added
        // above.
        Closed += (_, _) => remote.OscLogChanged -= onLog;
        FillLog();
        root.Children.Add(oscOn);
        root.Children.Add(Row(Loc.T("Port d'écoute"), oscPort));
        root.Children.Add(oscLocal);
        root.Children.Add(Row(Loc.T("Port de retour"), fbPort));
        root.Children.Add(Row(Loc.T("Appareil de retour fixe (facultatif)"), fbHost));
        root.Children.Add(new TextBlock
        {
            FontFamily = new FontFamily("Menlo, Consolas, monospace"),
            FontSize = 12, Foreground = Brushes.Gray,
            Text = "/dorvivex/go · /dorvivex/back · /dorvivex/scene <n> [fondu]\n" +
                   "/dorvivex/blackout [0|1] · /dorvivex/pause · /dorvivex/play\n" +
                   "/dorvivex/reset · /dorvivex/key <touche> · /dorvivex/refresh"
        });
        root.Children.Add(oscState);
        root.Children.Add(new TextBlock { Text = Loc.T("Messages reçus"), FontWeight = FontWeight.SemiBold });
        root.Children.Add(oscLog);

        root.Children.Add(new TextBlock { Text = Loc.T("Télécommande web"), FontSize = 17, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 10, 0, 0) });
        var webOn = new CheckBox { Content = Loc.T("Activer la télécommande web (téléphone, tablette)"), IsChecked = settings.WebRemoteEnabled };
        var webPort = Num(settings.WebRemotePort);
        var pin = new TextBox { Text = settings.WebRemotePin ?? "", Width = 120, Watermark = Loc.T("aucun") };
        var webLocal = new CheckBox { Content = Loc.T("Seulement depuis ce Mac (127.0.0.1)"), IsChecked = settings.WebRemoteLocalOnly };
        var webState = new TextBlock { Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap };
        root.Children.Add(webOn);
        root.Children.Add(Row(Loc.T("Port"), webPort));
        root.Children.Add(Row(Loc.T("Code PIN (facultatif)"), pin));
        var faders = new TextBox { Text = settings.WebRemoteFaders ?? "", Width = 300, Watermark = "1.1, 1.12" };
        root.Children.Add(new TextBlock { Text = Loc.T("Potentiomètres affichés (univers.canal, séparés par des virgules)"), Foreground = Brushes.Gray });
        root.Children.Add(faders);
        root.Children.Add(webLocal);
        root.Children.Add(webState);

        var apply = new Button { Content = Loc.T("Appliquer"), IsDefault = true, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
        apply.Click += (_, _) =>
        {
            settings.OscEnabled = oscOn.IsChecked == true;
            // NumericUpDown.Value is a nullable decimal; an emptied field falls back to 8000, and
            // the same pattern gives 9000 for feedback and 8092 for the web port.
            settings.OscPort = (int)(oscPort.Value ?? 8000);
            settings.OscLocalOnly = oscLocal.IsChecked == true;
            settings.OscFeedbackPort = (int)(fbPort.Value ?? 9000);
            // Blank text is saved as null and anything else is trimmed; the PIN and fader fields
            // follow the same rule.
            settings.OscFeedbackHost = string.IsNullOrWhiteSpace(fbHost.Text) ? null : fbHost.Text.Trim();
            settings.WebRemoteEnabled = webOn.IsChecked == true;
            settings.WebRemotePort = (int)(webPort.Value ?? 8092);
            settings.WebRemotePin = string.IsNullOrWhiteSpace(pin.Text) ? null : pin.Text.Trim();
            settings.WebRemoteLocalOnly = webLocal.IsChecked == true;
            settings.WebRemoteFaders = string.IsNullOrWhiteSpace(faders.Text) ? null : faders.Text.Trim();
            settings.Save();
            remote.StartAll();
            RefreshState();
        };
        root.Children.Add(apply);

        Content = root;
        // RefreshState is a local function declared below; C# allows calling it here, before its
        // declaration.
        RefreshState();

        void RefreshState()
        {
            var ip = DorviVex.App.PoursuiteServer.LocalIp();
            oscState.Text = remote.OscStatus + (settings.OscEnabled && ip.Length > 0 ? Loc.T(" — adresse de ce PC à indiquer dans l'appareil : {0}", ip) : "");
            webState.Text = remote.WebStatus;
        }
    }

    /// <summary>
    /// Limits port input to whole numbers between 1024 and 65535, so anything outside that range
    /// cannot be entered.
    /// </summary>
    internal static NumericUpDown Num(int v) => new NumericUpDown
    {
        Minimum = 1024, Maximum = 65535, Value = v, Increment = 1, FormatString = "0", Width = 120
    };

    internal static StackPanel Row(string label, Control c)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // The fixed 200-pixel label width keeps the input controls aligned in one column across
        // rows.
        row.Children.Add(new TextBlock { Text = label, Width = 200, VerticalAlignment = VerticalAlignment.Center, Foreground = Brushes.Gray });
        row.Children.Add(c);
        return row;
    }
}
