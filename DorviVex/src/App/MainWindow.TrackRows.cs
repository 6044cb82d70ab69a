/*
 * Builds one timeline row per track: a name label next to a canvas that holds the track's blocks
 * and curve overlays. A left click on the label makes the track current, and its context menu
 * reorders, duplicates, copies, pastes, renames or deletes the track. Menu handlers change the
 * step's Tracks list and the currentTrack name, then call RebuildTimeline. Each canvas is also
 * recorded in trackRowCanvases with its track, and accepts dropped TimelineTool data to add a tool
 * block inside the selected item.
 */
using System.Drawing;
using System.Windows;
using System.Windows.Threading;
using WpfButton = System.Windows.Controls.Button;
using WpfColor = System.Windows.Media.Color;
using WpfTextBox = System.Windows.Controls.TextBox;
using ListBox = System.Windows.Controls.ListBox;
using ComboBox = System.Windows.Controls.ComboBox;
using DorviVex.Core;
using DorviVex.Core.Capture;
using DorviVex.Core.Data;
using DorviVex.Core.Engine;
using DorviVex.Core.Files;
using DorviVex.Core.Mcp;
using DorviVex.Core.Network;
using DorviVex.Core.Output;
using DorviVex.Core.Show;
using Forms = System.Windows.Forms;
using Environment = System.Environment;
using Color = System.Drawing.Color;

namespace DorviVex.App;

public partial class MainWindow : Window, IMcpHost
{
    /// <summary>
    /// The current track is held by name and compared ignoring case, so renames and deletes must
    /// update it as well.
    /// </summary>
    private string? currentTrack;
    // Canevas des pistes du marqueur courant : le curseur synchronisé s'y reflète.
    private readonly List<(Track Track, System.Windows.Controls.Canvas Canvas)> trackRowCanvases = new();
    /// <summary>
    /// Vertical offset of the audio lane in a two-lane row, which is 52 px tall.
    /// </summary>
    private const double AudioLaneTop = 30;

    private UIElement BuildTrackRow(ShowStep step, Track track, double width)
    {
        var row = new System.Windows.Controls.DockPanel { Margin = new Thickness(0, 2, 0, 2), HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        bool isCurrent = string.Equals(track.Name, currentTrack, StringComparison.OrdinalIgnoreCase);
        var nameBlock = new System.Windows.Controls.TextBlock
        {
            Text = (isCurrent ? "▸ " : "") + track.Name,
            MinWidth = 70, FontSize = 11,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = Loc.T("Clic = piste courante (reçoit les nouveaux blocs) · clic droit = renommer / supprimer"),
            Foreground = new System.Windows.Media.SolidColorBrush(isCurrent
                ? WpfColor.FromRgb(0xFF, 0x9F, 0x27) : WpfColor.FromRgb(0x9A, 0x9A, 0xA5))
        };
        var menu = new System.Windows.Controls.ContextMenu();
        var renameItem = new System.Windows.Controls.MenuItem { Header = Loc.T("Renommer la piste…") };
        renameItem.Click += (_, _) =>
        {
            string? name = AskName(Loc.T("Nom de la piste"), track.Name);
            // The rename is dropped when cancelled or when another track of the same step already
            // has that name ignoring case. Changing only the casing of a track's own name is
            // allowed.
            if (name != null && !(step.Tracks.Any(t => t != track && t.Name.Equals(name, StringComparison.OrdinalIgnoreCase))))
            {
                // Checked before the rename, while the old name still matches currentTrack.
                if (string.Equals(track.Name, currentTrack, StringComparison.OrdinalIgnoreCase)) currentTrack = name;
                track.Name = name;
                RebuildTimeline();
            }
        };
        var deleteItem = new System.Windows.Controls.MenuItem { Header = Loc.T("Supprimer la piste") };
        deleteItem.Click += (_, _) =>
        {
            // The last remaining track can never be deleted; otherwise a Yes/No confirmation is
            // required.
            if (step.Tracks.Count <= 1 || MessageBox.Show(this, string.Format(Loc.T("Supprimer la piste « {0} » et ses blocs ?"), track.Name),
                    Loc.T("Piste"), System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes) return;
            step.Tracks.Remove(track);
            if (string.Equals(track.Name, currentTrack, StringComparison.OrdinalIgnoreCase))
                currentTrack = step.Tracks.FirstOrDefault()?.Name;
            RebuildTimeline();
        };

        // Réordonner : monte/descend d'un cran dans la pile.
        var upItem = new System.Windows.Controls.MenuItem { Header = Loc.T("Monter la piste") };
        upItem.Click += (_, _) =>
        {
            int i = step.Tracks.IndexOf(track);
            // Tuple swap with the neighbour; the guard makes the first track a no-op.
            if (i > 0) { (step.Tracks[i - 1], step.Tracks[i]) = (step.Tracks[i], step.Tracks[i - 1]); RebuildTimeline(); }
        };
        var downItem = new System.Windows.Controls.MenuItem { Header = Loc.T("Descendre la piste") };
        downItem.Click += (_, _) =>
        {
            int i = step.Tracks.IndexOf(track);
            if (i >= 0 && i < step.Tracks.Count - 1) { (step.Tracks[i + 1], step.Tracks[i]) = (step.Tracks[i], step.Tracks[i + 1]); RebuildTimeline(); }
        };
        var duplicateItem = new System.Windows.Controls.MenuItem { Header = Loc.T("Dupliquer la piste") };
        duplicateItem.Click += (_, _) => { DuplicateTrack(step, track); RebuildTimeline(); };
        var copyItem = new System.Windows.Controls.MenuItem { Header = Loc.T("Copier la piste") };
        copyItem.Click += (_, _) => CopyTrackToClipboard(step, track);
        var pasteItem = new System.Windows.Controls.MenuItem { Header = Loc.T("Coller la piste") };
        pasteItem.Click += (_, _) =>
        {
            if (PasteTrackFromClipboard(step) == null) ToastNotification.Show(Loc.T("Clipboard vide ou non DorviVex"));
            else RebuildTimeline();
        };
        int trackIndex = step.Tracks.IndexOf(track);
        // Computed once when the row is built: the first track cannot move up and the last cannot
        // move down.
        upItem.IsEnabled = trackIndex > 0;
        downItem.IsEnabled = trackIndex >= 0 && trackIndex < step.Tracks.Count - 1;
        menu.Opened += (_, _) =>
        {
            // Checked each time the menu opens, because clipboard content changes; a clipboard
            // access failure simply disables Paste.
            try { pasteItem.IsEnabled = System.Windows.Clipboard.ContainsData(TemplateBundle.TrackClipboardFormat); }
            catch { pasteItem.IsEnabled = false; }
        };
        menu.Items.Add(upItem);
        menu.Items.Add(downItem);
        menu.Items.Add(new System.Windows.Controls.Separator());
        menu.Items.Add(duplicateItem);
        menu.Items.Add(copyItem);
        menu.Items.Add(pasteItem);
        menu.Items.Add(new System.Windows.Controls.Separator());
        menu.Items.Add(renameItem);
        menu.Items.Add(deleteItem);
        nameBlock.ContextMenu = menu;
        nameBlock.MouseLeftButtonDown += (_, _) =>
        {
            currentTrack = track.Name;
            RebuildTimeline();          // met à jour le label courant + la couleur des blocs
            RefreshPaletteVisuals();
        };
        row.Children.Add(nameBlock);
        System.Windows.Controls.DockPanel.SetDock(nameBlock, System.Windows.Controls.Dock.Left);

        bool twoLane = TrackTwoLane(track);
        var canvas = new System.Windows.Controls.Canvas
        {
            Height = twoLane ? 52 : 30,
            Width = width,
            Background = new System.Windows.Media.SolidColorBrush(WpfColor.FromRgb(0x1E, 0x1E, 0x22)),
            AllowDrop = true
        };
        trackRowCanvases.Add((track, canvas));
        // Déposer un outil sur la piste → bloc au temps de l'indicateur (crayon) ou du clic, à la suite.
        canvas.DragOver += (_, ev) => ev.Effects = ev.Data.GetDataPresent(typeof(TimelineTool))
            ? System.Windows.DragDropEffects.Copy : System.Windows.DragDropEffects.None;
        // Leaving a drag rebuilds the timeline.
        canvas.DragLeave += (_, _) => RebuildTimeline();
        canvas.Drop += (_, ev) =>
        {
            if (ev.Data.GetData(typeof(TimelineTool)) is not TimelineTool tool) return;
            // A drop only lands inside the selected item and only when that item belongs to this
            // track; otherwise it is ignored.
            int idx = track.Items.IndexOf(selectedItem!); if (idx < 0) return;
            TimelineItem host = track.Items[idx];
            // A zero-length host is treated as 1 s so the drop position still maps into it.
            double hostDur = host.TotalDuration; if (hostDur <= 0) hostDur = 1;
            // When pending refers to the selected item, its frame progress gives the offset; for
            // example, 0.5 of a 4 s block gives 2 s. Otherwise the drop X is converted to seconds
            // from the host start, clamped to the host and snapped to the grid.
            double at = pending?.Item == selectedItem ? pending.FrameProgress * hostDur
                      : SnapToGrid(Math.Clamp(ev.GetPosition(canvas).X / pxPerSecond - host.Start, 0, hostDur));
            AddToolBlock(step, track, host, at, tool);
            ev.Handled = true;
        };
        foreach (TimelineItem item in track.Items)
            canvas.Children.Add(BuildItemBlock(step, track, item, canvas));
        var xBrush = new System.Windows.Media.SolidColorBrush(WpfColor.FromArgb(150, 255, 255, 255));
        // Curves for non-audio items are drawn in order of start time. The volume pass below
        // starts at AudioLaneTop when the track has a separate audio lane, and otherwise uses the
        // same band.
        AddCurveBlocks(step, track, canvas, xBrush, track.Items.Where(i => !i.IsAudioEvent).OrderBy(i => i.Start).ToList(), 5.0, 2, 28);
        double laneTop = twoLane ? AudioLaneTop : 2;
        double volH = twoLane ? 52 : 28;
        AddCurveBlocks(step, track, canvas, xBrush, track.Items.Where(i => i.Type == "audio-volume").OrderBy(i => i.Start).ToList(), 0, laneTop, volH);
        row.Children.Add(canvas);
        return row;
    }

}
