/*
 * Builds a dialog that turns the visualizer receiver on or off through MainWindow, stores the
 * Art-Net and sACN choices in KeySettings, and records received DMX through the DmxInput exposed
 * by main.Visualizer. Check box events call Switch or Protocols, which start or stop the receiver
 * and then call Refresh. A 500 ms timer also calls Refresh to show received universes, senders,
 * packet rate and recording state. The shared loading flag lets code change the boxes without the
 * handlers reacting.
 */
using System.Windows;
using System.Windows.Controls;
using DorviVex.Core;
using WM = System.Windows.Media;

namespace DorviVex.App;

/// <summary>
/// Fenêtre du mode visualiseur : réception du DMX d'une autre console et enregistrement de ce flux.
/// </summary>
public sealed class VisualizerWindow : Window
{
    private readonly MainWindow main;
    private readonly KeySettings settings;
    private readonly Action save;
    private readonly Func<string> mediaDir;
    private readonly CheckBox on = new(), artnet = new(), sacn = new();
    private readonly TextBlock status = new() { Margin = new Thickness(0, 10, 0, 0), TextWrapping = TextWrapping.Wrap };
    private readonly System.Windows.Controls.Button record = new() { Padding = new Thickness(12, 3, 12, 3), Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
    private readonly System.Windows.Threading.DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    /// <summary>
    /// Packet total seen at the previous Refresh; zero means no baseline yet, so the next rate
    /// reads 0.
    /// </summary>
    private long lastPackets;
    /// <summary>
    /// While true, Switch and Protocols return at once, so setting IsChecked from code does not
    /// start, stop or save anything.
    /// </summary>
    private bool loading = true;

    public VisualizerWindow(MainWindow main, KeySettings settings, Action save, Func<string> mediaDir)
    {
        this.main = main;
        this.settings = settings;
        this.save = save;
        this.mediaDir = mediaDir;

        DmxUi.Dress(this, Loc.T("Mode visualiseur"), MainWindow.AppIcon);
        Width = 620; SizeToContent = SizeToContent.Height; WindowStartupLocation = WindowStartupLocation.CenterOwner;

        StackPanel panel = new() { Margin = new Thickness(14) };
        panel.Children.Add(new TextBlock
        {
            Foreground = DmxUi.Muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10),
            Text = Loc.T("La simulation 2D/3D montre le DMX qu'une autre console ou un autre logiciel envoie sur le réseau, au lieu de la conduite de DorviVex. ") +
                   Loc.T("Pendant ce mode, DorviVex n'envoie plus rien à ses interfaces, pour ne jamais se battre avec la console. ") +
                   Loc.T("Univers : Art-Net port 0 = U1, port 1 = U2… ; sACN univers 1 = U1."),
        });

        loading = true;
        on.Content = new TextBlock { Text = Loc.T("Mode visualiseur actif"), Foreground = DmxUi.Fg, FontWeight = FontWeights.SemiBold };
        // The box starts checked only if main already has a receiver running when the window
        // opens.
        on.IsChecked = main.Visualizer != null;
        artnet.Content = new TextBlock { Text = Loc.T("Recevoir l'Art-Net (port 6454)"), Foreground = DmxUi.Fg };
        artnet.IsChecked = settings.VisualizerArtNet;
        sacn.Content = new TextBlock { Text = Loc.T("Recevoir le sACN (port 5568, multicast et unicast)"), Foreground = DmxUi.Fg };
        sacn.IsChecked = settings.VisualizerSacn;
        loading = false;

        foreach (CheckBox box in new[] { on, artnet, sacn })
        {
            box.Margin = new Thickness(0, 4, 0, 0);
            panel.Children.Add(box);
        }
        panel.Children.Add(status);

        record.Click += (_, _) => ToggleRecord();
        panel.Children.Add(record);

        panel.Children.Add(new TextBlock
        {
            Foreground = DmxUi.Muted, TextWrapping = TextWrapping.Wrap, FontSize = 11, Margin = new Thickness(0, 8, 0, 0),
            Text = Loc.T("L'enregistrement capte tous les canaux reçus, 40 images par seconde, dans un fichier .DmxStreaming que DorviVex (bloc flux DMX) et le player autonome savent rejouer."),
        });

        System.Windows.Controls.Button close = new() { Content = Loc.T("Fermer"), Padding = new Thickness(14, 3, 14, 3), Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        close.Click += (_, _) => Close();
        panel.Children.Add(close);
        Content = panel;

        on.Checked += (_, _) => Switch(); on.Unchecked += (_, _) => Switch();
        artnet.Checked += (_, _) => Protocols(); artnet.Unchecked += (_, _) => Protocols();
        sacn.Checked += (_, _) => Protocols(); sacn.Unchecked += (_, _) => Protocols();
        timer.Tick += (_, _) => Refresh();
        timer.Start();
        // The timer is stopped on close so Refresh no longer runs for a closed window.
        Closed += (_, _) => timer.Stop();
        Refresh();
    }

    private void Switch()
    {
        if (loading) return;
        if (on.IsChecked == true)
        {
            // A non-empty string from StartVisualizer is treated as an error message, and an empty
            // one as success.
            string error = main.StartVisualizer();
            if (error.Length > 0)
            {
                System.Windows.MessageBox.Show(this, error, Title);
                // Unchecking under the loading guard keeps the Unchecked handler from running
                // Switch again, which would call StopVisualizer.
                loading = true; on.IsChecked = false; loading = false;
            }
        }
        else main.StopVisualizer();
        // Resetting the baseline makes the first rate after a start or stop read 0, instead of a
        // difference against the previous count.
        lastPackets = 0;
        Refresh();
    }

    private void Protocols()
    {
        if (loading) return;
        settings.VisualizerArtNet = artnet.IsChecked == true;
        settings.VisualizerSacn = sacn.IsChecked == true;
        save();
        // Only when a receiver runs, Switch is run again, so StartVisualizer or StopVisualizer is
        // called with the settings just saved.
        if (main.Visualizer != null) Switch();
    }

    private void ToggleRecord()
    {
        DmxInput? input = main.Visualizer;
        if (input == null) return;

        if (input.RecordingPath != null)
        {
            // The path is read before StopRecording so it can still be logged and shown.
            string path = input.RecordingPath;
            input.StopRecording();
            AppLog.Info("dmx", Loc.T("Enregistrement DMX terminé : {0}", path));
            System.Windows.MessageBox.Show(this, Loc.T("Enregistré : {0}", path), Title);
            Refresh();
            return;
        }

        Microsoft.Win32.SaveFileDialog save = new()
        {
            Title = Loc.T("Enregistrer le DMX reçu"),
            Filter = Loc.T("Flux DMX|*.DmxStreaming"),
            FileName = $"capture-{DateTime.Now:yyyyMMdd-HHmm}.DmxStreaming",
        };
        string media = mediaDir();
        // An empty InitialDirectory is used when the media folder is null or does not exist.
        save.InitialDirectory = media is not null && Directory.Exists(media) ? media : "";
        if (save.ShowDialog(this) != true) return;

        // Autant d'univers que ceux reçus.
        var (seen, _) = input.Activity();
        // Universe indices in seen are zero-based, so the count is the highest plus one: seen {0,
        // 2} gives 3, covering U1 to U3. With nothing received, it records 1.
        int universes = Math.Max(1, seen.Count > 0 ? seen.Max() + 1 : 1);
        try
        {
            input.StartRecording(save.FileName, universes, Loc.T("Capturé par DorviVex le {0:g}", DateTime.Now));
            AppLog.Info("dmx", Loc.T("Enregistrement DMX : {0} ({1} univers)", save.FileName, universes));
        }
        catch (Exception ex) { System.Windows.MessageBox.Show(this, ex.Message, Title); }
        // Refresh runs whether or not StartRecording threw, so the button label follows the actual
        // state.
        Refresh();
    }

    private void Refresh()
    {
        DmxInput? input = main.Visualizer;
        // Recording needs a running receiver, so the button is disabled otherwise.
        record.IsEnabled = input != null;
        if (input == null)
        {
            status.Text = Loc.T("Arrêté : la simulation suit la conduite de DorviVex.");
            record.Content = Loc.T("Enregistrer le DMX reçu…");
            return;
        }

        long packets = input.Packets;
        // The rate is measured over one timer interval: counts of 1000 and then 1040, half a
        // second apart, give 40 / 0.5 = 80 packets/s.
        double perSecond = lastPackets == 0 ? 0 : (packets - lastPackets) / timer.Interval.TotalSeconds;
        lastPackets = packets;

        var (seen, from) = input.Activity();
        // Universes are shown one-based, with index 0 as U1, and the ignored count is appended
        // only when it is non-zero.
        status.Text = seen.Count == 0
            ? Loc.T("En attente de DMX… Vérifiez que la console envoie vers ce PC (ou en broadcast / multicast).")
            : Loc.T("Reçu : {0} · de {1} · {2:0} paquets/s",
                string.Join(", ", seen.Select(u => "U" + (u + 1))), string.Join(", ", from), perSecond)
              + (input.Ignored > 0 ? Loc.T(" · {0} paquets hors des univers de la salle ignorés", input.Ignored) : "");
        // While recording, the button shows the recorded length as minutes and seconds, and a
        // click stops the capture.
        record.Content = input.RecordingPath != null
            ? Loc.T("■ Arrêter l'enregistrement ({0:mm\\:ss})", input.RecordedLength)
            : Loc.T("Enregistrer le DMX reçu…");
    }
}
