/*
 * The visualiser window: switches MacVisualizer on and off, picks the protocols it listens to
 * (Art-Net, sACN) and the address it listens on, and shows twice a second what DmxInput receives:
 * the universes seen, the senders and the packet rate. While it runs, the received DMX can be
 * recorded to a .DmxStreaming file (DmxInput.StartRecording) that the DMX-stream block and the
 * standalone player replay. The settings are saved in MacDmxSettings at each change.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using DorviVex.Core;

namespace DorviVex.Mac;

/// <summary>
/// Fenêtre du mode visualiseur : réception du DMX d'une autre console et enregistrement de ce flux.
/// </summary>
public sealed class VisualizerWindow : Window
{
    static readonly IBrush Fg = new SolidColorBrush(Color.FromRgb(232, 232, 238));

    readonly MacVisualizer visualizer;
    readonly Func<string?> mediaDir;
    readonly CheckBox on = new(), artnet = new(), sacn = new();
    readonly TextBox bind = new() { Width = 160, Watermark = Loc.T("toutes les interfaces") };
    readonly TextBlock status = new() { Margin = new Thickness(0, 10, 0, 0), TextWrapping = TextWrapping.Wrap };
    readonly Button record = new() { Padding = new Thickness(12, 3), Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
    readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    /// <summary>
    /// Packet count from the previous Refresh; 0 means there is no baseline yet, so the first
    /// reading after a start or restart shows a rate of 0 instead of the whole running total.
    /// </summary>
    long lastPackets;
    /// <summary>Vrai pendant que le code remplit les cases : leurs événements ne sont pas des choix.</summary>
    bool loading = true;

    public VisualizerWindow(MacVisualizer visualizer, Func<string?> mediaDir)
    {
        this.visualizer = visualizer;
        this.mediaDir = mediaDir;
        AccueilUi.Dress(this, Loc.T("Mode visualiseur"));
        Width = 620;
        SizeToContent = SizeToContent.Height;

        var panel = new StackPanel { Margin = new Thickness(14) };
        panel.Children.Add(new TextBlock
        {
            Foreground = MacDialogs.Muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10),
            Text = Loc.T("La simulation 2D/3D montre le DMX qu'une autre console ou un autre logiciel envoie sur le réseau, au lieu de la conduite de DorviVex. ") +
                   Loc.T("Pendant ce mode, DorviVex n'envoie plus rien à ses interfaces, pour ne jamais se battre avec la console. ") +
                   Loc.T("Univers : Art-Net port 0 = U1, port 1 = U2… ; sACN univers 1 = U1."),
        });

        var settings = visualizer.Settings;
        on.Content = new TextBlock { Text = Loc.T("Mode visualiseur actif"), Foreground = Fg, FontWeight = FontWeight.SemiBold };
        // The checkbox starts from whether the visualiser already has an input, so reopening the
        // window while the mode runs shows it as active.
        on.IsChecked = visualizer.Input != null;
        artnet.Content = new TextBlock { Text = Loc.T("Recevoir l'Art-Net (port 6454)"), Foreground = Fg };
        artnet.IsChecked = settings.VisualizerArtNet;
        sacn.Content = new TextBlock { Text = Loc.T("Recevoir le sACN (port 5568, multicast et unicast)"), Foreground = Fg };
        sacn.IsChecked = settings.VisualizerSacn;
        bind.Text = settings.VisualizerBind ?? "";
        // Cleared only after the controls hold their stored values; Switch and Refresh set it
        // again around their own programmatic changes to the checkbox.
        loading = false;
        foreach (var box in new[] { on, artnet, sacn })
        {
            box.Margin = new Thickness(0, 4, 0, 0);
            panel.Children.Add(box);
        }
        var bindRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        bindRow.Children.Add(new TextBlock { Text = Loc.T("Adresse d'écoute"), Foreground = Fg, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        bindRow.Children.Add(bind);
        panel.Children.Add(bindRow);
        panel.Children.Add(status);

        record.Click += async (_, _) => await ToggleRecord();
        panel.Children.Add(record);
        panel.Children.Add(new TextBlock
        {
            Foreground = MacDialogs.Muted, TextWrapping = TextWrapping.Wrap, FontSize = 11, Margin = new Thickness(0, 8, 0, 0),
            Text = Loc.T("L'enregistrement capte tous les canaux reçus, 40 images par seconde, dans un fichier .DmxStreaming que DorviVex (bloc flux DMX) et le player autonome savent rejouer."),
        });

        var close = new Button { Content = Loc.T("Fermer"), Padding = new Thickness(14, 3), Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
        close.Click += (_, _) => Close();
        panel.Children.Add(close);
        Content = panel;

        // Handlers are attached after the initial values are set, so filling the controls does not
        // start, stop or save anything.
        on.IsCheckedChanged += async (_, _) => await Switch();
        artnet.IsCheckedChanged += async (_, _) => await Protocols();
        sacn.IsCheckedChanged += async (_, _) => await Protocols();
        // L'adresse est prise en compte en quittant le champ.
        bind.LostFocus += async (_, _) =>
        {
            // The address is trimmed before comparing; an unchanged value does nothing, and an
            // empty field is stored as null so the receiver listens on all interfaces.
            var b = (bind.Text ?? "").Trim();
            if (b == (settings.VisualizerBind ?? "")) return;
            settings.VisualizerBind = b.Length > 0 ? b : null;
            settings.Save();
            // A new address takes effect only by restarting a running mode; when stopped it is
            // just saved for the next start.
            if (visualizer.Input != null) await Switch();
        };
        visualizer.Changed += Refresh;
        timer.Tick += (_, _) => Refresh();
        timer.Start();
        // Unsubscribing matters because the visualiser outlives the window and would otherwise
        // keep calling Refresh on a closed window.
        Closed += (_, _) => { timer.Stop(); visualizer.Changed -= Refresh; };
        Refresh();
    }

    /// <summary>Démarre ou arrête le mode selon la case ; un échec de réception décoche la case.</summary>
    async System.Threading.Tasks.Task Switch()
    {
        if (loading) return;
        if (on.IsChecked == true)
        {
            // Start reports failure as a message string; an empty string means reception started.
            string error = visualizer.Start();
            if (error.Length > 0)
            {
                // The box is unchecked under loading so the change does not re-enter Switch, which
                // would call Stop.
                loading = true; on.IsChecked = false; loading = false;
                await MacDialogs.Info(this, error, Title, MacIcon.Warning);
            }
        }
        else visualizer.Stop();
        // The rate baseline is reset because a fresh input's packet count does not continue the
        // previous one.
        lastPackets = 0;
        Refresh();
    }

    async System.Threading.Tasks.Task Protocols()
    {
        if (loading) return;
        // Both flags are read straight from the boxes, so turning off both protocols is stored as
        // is.
        visualizer.Settings.VisualizerArtNet = artnet.IsChecked == true;
        visualizer.Settings.VisualizerSacn = sacn.IsChecked == true;
        visualizer.Settings.Save();
        // Le mode en marche redémarre avec les nouveaux protocoles.
        if (visualizer.Input != null) await Switch();
    }

    async System.Threading.Tasks.Task ToggleRecord()
    {
        // Recording needs a running input; with the mode stopped the button is disabled by Refresh
        // and this returns anyway.
        if (visualizer.Input is not { } input) return;
        // A non-null RecordingPath means a capture is in progress, so the same button stops it;
        // the path is read first so the log and dialog can name the file.
        if (input.RecordingPath != null)
        {
            string path = input.RecordingPath;
            input.StopRecording();
            AppLog.Info("dmx", Loc.T("Enregistrement DMX terminé : {0}", path));
            Refresh();
            await MacDialogs.Info(this, Loc.T("Enregistré : {0}", path), Title);
            return;
        }
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Loc.T("Enregistrer le DMX reçu"),
            SuggestedFileName = $"capture-{DateTime.Now:yyyyMMdd-HHmm}{DmxStream.Extension2}",
            DefaultExtension = DmxStream.Extension2.TrimStart('.'),
            SuggestedStartLocation = await UserData.PickerStart(StorageProvider, mediaDir()),
            FileTypeChoices = [new FilePickerFileType(Loc.T("Flux DMX")) { Patterns = ["*" + DmxStream.Extension2] }],
        });
        // A cancelled picker, or a location with no local path, ends here without recording.
        if (file?.TryGetLocalPath() is not { } chosen) return;
        // Le mode a pu s'arrêter pendant le choix du fichier.
        if (visualizer.Input is not { } now) return;
        // Autant d'univers que ceux reçus.
        var (seen, _) = now.Activity();
        // Universe numbers in seen are zero-based (Refresh shows them plus one), so the count is
        // the highest plus one: seen {0, 3} gives 4 universes, and nothing seen yet gives 1.
        int universes = Math.Max(1, seen.Count > 0 ? seen.Max() + 1 : 1);
        try
        {
            now.StartRecording(chosen, universes, Loc.T("Capturé par DorviVex le {0:g}", DateTime.Now));
            AppLog.Info("dmx", Loc.T("Enregistrement DMX : {0} ({1} univers)", chosen, universes));
        }
        catch (Exception ex) { await MacDialogs.Info(this, ex.Message, Title, MacIcon.Error); }
        Refresh();
    }

    void Refresh()
    {
        var input = visualizer.Input;
        // La case suit le mode, même s'il a été démarré ou arrêté ailleurs.
        if ((on.IsChecked == true) != (input != null)) { loading = true; on.IsChecked = input != null; loading = false; }
        record.IsEnabled = input != null;
        if (input == null)
        {
            status.Text = Loc.T("Arrêté : la simulation suit la conduite de DorviVex.");
            status.Foreground = MacDialogs.Muted;
            record.Content = Loc.T("Enregistrer le DMX reçu…");
            return;
        }
        long packets = input.Packets;
        // The rate divides the packet delta by the 0.5 s timer interval: going from 1000 to 1100
        // packets reads as 200 packets/s.
        double perSecond = lastPackets == 0 ? 0 : (packets - lastPackets) / timer.Interval.TotalSeconds;
        lastPackets = packets;
        var (seen, from) = input.Activity();
        status.Foreground = Fg;
        // With no universe seen yet, a waiting hint replaces the counts; otherwise universes are
        // listed as U1, U2… with their senders, plus a note when packets outside the venue's
        // universes were dropped.
        status.Text = seen.Count == 0
            ? Loc.T("En attente de DMX… Vérifiez que la console envoie vers cet ordinateur (ou en broadcast / multicast).")
            : Loc.T("Reçu : {0} · de {1} · {2:0} paquets/s",
                string.Join(", ", seen.Select(u => "U" + (u + 1))), string.Join(", ", from), perSecond)
              + (input.Ignored > 0 ? Loc.T(" · {0} paquets hors des univers de la salle ignorés", input.Ignored) : "");
        // While recording, the label shows the elapsed capture length as minutes and seconds.
        record.Content = input.RecordingPath != null
            ? Loc.T("■ Arrêter l'enregistrement ({0:mm\\:ss})", input.RecordedLength)
            : Loc.T("Enregistrer le DMX reçu…");
    }
}
