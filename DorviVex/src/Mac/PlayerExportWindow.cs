/*
 * The export dialog for a standalone DorviVex Player: the show, from one scene to another, is
 * rendered offline by PlayerExport.Export into a .DmxStreaming clip, either saved to a file the
 * user picks or sent over HTTP to a player (PlayerExport.SendAsync) with its address and PIN,
 * optionally declared as a clip of its player.ini and played at once. The export runs off the UI
 * thread; the player address and the play-after-send choice are kept in MacDmxSettings, the PIN
 * is not kept.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using DorviVex.Core;
using DorviVex.Core.Qlc;

namespace DorviVex.Mac;

/// <summary>
/// Export vers un player autonome : le show rendu en flux DMX, enregistré dans un fichier ou
/// envoyé au player par le réseau (adresse + code PIN), déclaré comme clip et lancé au besoin.
/// </summary>
public sealed class PlayerExportWindow : Window
{
    static readonly IBrush Fg = new SolidColorBrush(Color.FromRgb(232, 232, 238));
    static readonly IBrush Ok = new SolidColorBrush(Color.FromRgb(0x5A, 0xD1, 0x8A));
    static readonly IBrush Bad = new SolidColorBrush(Color.FromRgb(255, 107, 107));

    readonly ShowSession session;
    readonly MacDmxSettings settings;
    readonly ComboBox fromBox = new() { MinWidth = 260 }, toBox = new() { MinWidth = 260 };
    readonly TextBox hold = new() { Width = 70, Text = "0" };
    readonly TextBox address = new() { MinWidth = 260, Watermark = "192.168.1.50:8080" };
    readonly TextBox pin = new() { Width = 120, PasswordChar = '•' };
    readonly CheckBox declare = new() { IsChecked = true };
    readonly TextBox clip = new() { Width = 180 };
    readonly CheckBox play = new();
    readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };
    readonly Button toFile = new() { Padding = new Thickness(12, 3) };
    readonly Button send = new() { Padding = new Thickness(12, 3), FontWeight = FontWeight.SemiBold };

    public PlayerExportWindow(ShowSession session, MacDmxSettings settings)
    {
        // The session supplies the show, patch, effects and the media and trajectory folders that
        // Render passes to PlayerExport.Export.
        this.session = session;
        this.settings = settings;
        AccueilUi.Dress(this, Loc.T("Exporter pour un player autonome"));
        Width = 620;
        SizeToContent = SizeToContent.Height;
        CanResize = false;

        var root = new StackPanel { Margin = new Thickness(14) };
        root.Children.Add(Note(Loc.T("Le show est joué hors ligne, scène après scène, et enregistré en flux DMX (40 images par seconde) : ") +
                               Loc.T("le player autonome le rejoue sans ordinateur. Les scènes sur GO s'enchaînent après leur timeline.")));

        // One label per show step, numbered from 1, so a combo index is also the step index given
        // to the export options.
        var labels = Enumerable.Range(0, session.Show.Steps.Count).Select(i => $"{i + 1}. {session.StepLabel(i)}").ToList();
        fromBox.ItemsSource = labels;
        toBox.ItemsSource = labels;
        fromBox.SelectedIndex = 0;
        // By default the range covers the whole show, from the first step to the last.
        toBox.SelectedIndex = labels.Count - 1;
        root.Children.Add(Row(Loc.T("De la scène"), fromBox));
        root.Children.Add(Row(Loc.T("À la scène"), toBox));
        root.Children.Add(Row(Loc.T("Tenue des scènes sur GO (s)"), hold));
        ToolTip.SetTip(hold, Loc.T("Secondes ajoutées à chaque scène qui attend un GO, avant de passer à la suivante."));
        toFile.Content = Loc.T("Enregistrer dans un fichier…");
        toFile.Click += async (_, _) => await ExportToFile();
        root.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0), Children = { toFile } });

        root.Children.Add(new TextBlock { Text = Loc.T("Envoyer au player"), FontWeight = FontWeight.SemiBold, Foreground = Fg, Margin = new Thickness(0, 16, 0, 4) });
        // The saved player address is restored, or left empty when none was stored; the PIN field
        // always starts empty.
        address.Text = settings.PlayerAddress ?? "";
        root.Children.Add(Row(Loc.T("Adresse du player"), address));
        root.Children.Add(Row(Loc.T("Code PIN"), pin));
        // The suggested clip name uses the same FixtureLibrary.Safe call that builds the exported
        // file name, with "show" as its second argument.
        clip.Text = FixtureLibrary.Safe(session.Show.Name, "show");
        declare.Content = new TextBlock { Text = Loc.T("Déclarer le clip dans player.ini sous le nom"), Foreground = Fg };
        // The clip name box is enabled only while declaring is checked; declare starts checked, so
        // the box starts enabled.
        declare.IsCheckedChanged += (_, _) => clip.IsEnabled = declare.IsChecked == true;
        root.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 4, 0, 0), Children = { declare, clip } });
        play.Content = new TextBlock { Text = Loc.T("Lancer la lecture après l'envoi"), Foreground = Fg };
        // Only this choice and the address come from settings; both are written back by
        // SendToPlayer before sending.
        play.IsChecked = settings.PlayerPlayAfterSend;
        root.Children.Add(play);
        send.Content = Loc.T("Envoyer au player");
        send.Click += async (_, _) => await SendToPlayer();
        root.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0), Children = { send } });
        root.Children.Add(status);

        // IsCancel lets the Escape key trigger this button as well as a click.
        var close = new Button { Content = Loc.T("Fermer"), Padding = new Thickness(14, 3), Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Right, IsCancel = true };
        close.Click += (_, _) => Close();
        root.Children.Add(close);
        Content = root;
    }

    static TextBlock Note(string text) =>
        new() { Text = text, Foreground = MacDialogs.Muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) };

    /// <summary>
    /// The label is docked left at a fixed width of 190 so fields line up; the field is
    /// left-aligned in the remaining space instead of stretching.
    /// </summary>
    static DockPanel Row(string label, Control field)
    {
        var row = new DockPanel { Margin = new Thickness(0, 3) };
        var l = new TextBlock { Text = label, Width = 190, VerticalAlignment = VerticalAlignment.Center, Foreground = Fg };
        DockPanel.SetDock(l, Dock.Left);
        row.Children.Add(l);
        field.HorizontalAlignment = HorizontalAlignment.Left;
        row.Children.Add(field);
        return row;
    }

    /// <summary>
    /// Without a brush the status text returns to the default colour, so a previous red or green
    /// message does not tint the next one.
    /// </summary>
    void Say(string text, IBrush? brush = null)
    {
        status.Text = text;
        status.Foreground = brush ?? Fg;
    }

    /// <summary>Rend le show choisi dans <paramref name="path"/> (hors du fil de l'interface) ; null en cas d'échec, déjà signalé.</summary>
    async Task<PlayerExport.Report?> Render(string path)
    {
        // Indexes are clamped so the range is never reversed: from 3 and to 1 give from 3 and to
        // 3, one scene; an unselected from (-1) becomes 0.
        int from = Math.Max(0, fromBox.SelectedIndex), to = Math.Max(from, toBox.SelectedIndex);
        // A comma is accepted as the decimal separator: "1,5" becomes "1.5" and parses to 1.5;
        // unparseable text leaves holdSeconds at 0.
        double.TryParse((hold.Text ?? "").Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var holdSeconds);
        // Negative hold values are clamped to 0.
        var options = new PlayerExport.Options { FromStep = from, ToStep = to, HoldSeconds = Math.Max(0, holdSeconds) };
        // Both buttons are disabled while rendering so a second export cannot start; the finally
        // block turns them back on whatever the outcome.
        toFile.IsEnabled = send.IsEnabled = false;
        Say(Loc.T("Rendu du show en cours…"));
        try
        {
            // All control values are read into options on the UI thread before Task.Run, so the
            // worker touches no Avalonia control.
            var s = session;
            return await Task.Run(() => PlayerExport.Export(s.Patch, s.Show, path, options, s.Effects, s.MediaDir, s.TrajDir));
        }
        catch (Exception ex)
        {
            // The failure is logged and shown here, and null tells the caller to stop without
            // reporting it again.
            AppLog.Warn("player", ex.Message);
            Say(Loc.T("Export impossible : {0}", ex.Message), Bad);
            return null;
        }
        finally { toFile.IsEnabled = send.IsEnabled = true; }
    }

    /// <summary>Résumé de l'export : durée, scènes, canaux, taille, et les limites rencontrées.</summary>
    static string Summary(PlayerExport.Report r) =>
        Loc.T("{0} scène(s), {1:0.0} s, {2} canaux de {3} projecteur(s) sur {4} univers, {5:0.#} Ko.",
            r.Scenes.Count, r.Seconds, r.Channels, r.Fixtures, r.Universes, r.Bytes / 1024.0)
        + (r.JumpBackName != null ? "\n" + Loc.T("Le show reboucle sur « {0} » : l'enregistrement s'arrête là.", r.JumpBackName) : "")
        + (r.HitLimit ? "\n" + Loc.T("Limite d'une heure atteinte : la fin du show n'est pas enregistrée.") : "");

    /// <summary>
    /// Asks for a target file, renders straight into it, then shows the path and the summary.
    /// </summary>
    async Task ExportToFile()
    {
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Loc.T("Exporter pour un player autonome"),
            SuggestedFileName = FixtureLibrary.Safe(session.Show.Name, "show") + DmxStream.Extension2,
            DefaultExtension = DmxStream.Extension2.TrimStart('.'),
            SuggestedStartLocation = await UserData.PickerStart(StorageProvider, session.MediaDir),
            FileTypeChoices = [new FilePickerFileType(Loc.T("Flux DMX")) { Patterns = ["*" + DmxStream.Extension2] }],
        });
        // A cancelled picker or a file with no local path ends quietly, with no message.
        if (file?.TryGetLocalPath() is not { } path) return;
        // A null report means Render has already displayed the error.
        if (await Render(path) is not { } report) return;
        AppLog.Info("player", Loc.T("Export pour player : {0}", path));
        Say(Loc.T("Enregistré : {0}", path) + "\n" + Summary(report), Ok);
    }

    /// <summary>
    /// Validates the fields, renders into a temporary file, sends that file to the player, then
    /// always deletes it.
    /// </summary>
    async Task SendToPlayer()
    {
        var addr = (address.Text ?? "").Trim();
        // Validation happens before anything is saved, so bad input leaves the stored settings
        // unchanged.
        if (addr.Length == 0) { Say(Loc.T("Indiquez l'adresse du player."), Bad); return; }
        var name = (clip.Text ?? "").Trim();
        // A clip name is required only when it is to be declared in player.ini.
        if (declare.IsChecked == true && name.Length == 0) { Say(Loc.T("Indiquez le nom du clip."), Bad); return; }
        // Address and play choice are saved even if the render or send then fails; the PIN is
        // never stored.
        settings.PlayerAddress = addr;
        settings.PlayerPlayAfterSend = play.IsChecked == true;
        settings.Save();

        // The name the player receives is derived from the show, unlike the local temporary name.
        string fileName = FixtureLibrary.Safe(session.Show.Name, "show") + DmxStream.Extension2;
        // A GUID in "N" format, 32 hex digits, keeps concurrent or leftover temp files from
        // colliding.
        string tmp = Path.Combine(Path.GetTempPath(), "dorvivex-" + Guid.NewGuid().ToString("N") + DmxStream.Extension2);
        try
        {
            if (await Render(tmp) is not { } report) return;
            // Buttons are disabled again because Render's finally re-enabled them after the render
            // step.
            toFile.IsEnabled = send.IsEnabled = false;
            Say(Loc.T("Envoi au player {0}…", addr));
            // Null instead of the clip name asks for no declaration in player.ini.
            var result = await PlayerExport.SendAsync(addr, pin.Text ?? "", tmp, fileName,
                declare.IsChecked == true ? name : null, play.IsChecked == true);
            AppLog.Info("player", Loc.T("Show envoyé au player {0} : {1}", addr, fileName));
            // The declaration and playback lines appear only when the result reports them, so the
            // message matches what the player actually did.
            Say(Loc.T("Envoyé au player : {0}", fileName)
                + (result.Declared ? "\n" + Loc.T("Clip « {0} » ajouté à player.ini.", name) : "")
                + (result.PlayedAs != null ? "\n" + Loc.T("Lecture lancée (clip « {0} »).", result.PlayedAs) : "")
                + "\n" + Summary(report), Ok);
        }
        catch (Exception ex)
        {
            AppLog.Warn("player", ex.Message);
            Say(Loc.T("Envoi impossible : {0}", ex.Message), Bad);
        }
        finally
        {
            // This finally also runs on the early return after a failed render, so the buttons and
            // the temp file are handled on every path.
            toFile.IsEnabled = send.IsEnabled = true;
            // Deletion errors are swallowed so a leftover temp file never masks the real outcome
            // shown in the status.
            try { File.Delete(tmp); } catch { }
        }
    }
}
