/*
 * Builds a window that edits the platform's MIDI settings in place: checkboxes add or remove names
 * in settings.MidiInputs, and each mapping row writes its action code and argument straight into
 * its MidiMapping. The constructor lays out the controls, fills them through BuildDevices,
 * BuildRows and ShowStatus, then subscribes to the platform's log and learn events and drops those
 * subscriptions when the window closes. Learning runs through platform.BeginMidiLearn and
 * platform.MidiLearning, and every MidiLearned event rebuilds the rows so the learnt control shows
 * up. The Apply button runs the caller's callback and then rereads the status.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using DorviVex.Core;

namespace DorviVex.Mac;

/// <summary>
/// Fenêtre contrôleurs MIDI : cases à cocher pour les contrôleurs à écouter, liste des
/// affectations (action à jouer + « Apprendre » : touchez le bouton ou le fader du contrôleur
/// pour le lier), et un journal des messages reçus pour repérer le bon canal.
/// </summary>
public sealed class MidiWindow : Window
{
    private static readonly IBrush Muted = MacDialogs.Muted;

    /// <summary>Actions proposées : code stocké dans l'affectation et libellé affiché.</summary>
    private static readonly (string Code, string Label)[] ActionNames =
    [
        ("go", "GO"), ("back", "Scène précédente"), ("scene", "Aller à la scène n°"), ("blackout", "Noir"),
        ("pause", "Pause"), ("play", "Lecture"), ("reset", "Prêt (remise à zéro)"), ("live", "Sortie LIVE"),
        ("fader", "Potentiomètre DMX (univers.canal)"), ("release", "Rendre les canaux à la conduite"), ("tap", "Tap tempo"),
    ];

    private readonly MacPlatform platform;
    private readonly MacPlatformSettings settings;
    /// <summary>
    /// Supplied by the caller and run only from the Apply button.
    /// </summary>
    private readonly Action apply;
    private readonly StackPanel devices = new();
    private readonly StackPanel rows = new();
    private readonly TextBlock status = new() { Margin = new Avalonia.Thickness(0, 6, 0, 0), TextWrapping = Avalonia.Media.TextWrapping.Wrap };
    private readonly ListBox log = new()
    {
        Height = 120,
        FontFamily = new FontFamily("Menlo, Consolas, monospace"),
        FontSize = 11,
        Background = new SolidColorBrush(Color.FromRgb(0x14, 0x14, 0x1C)),
    };

    public MidiWindow(MacPlatform platform, Action apply)
    {
        this.platform = platform;
        settings = platform.Settings;
        this.apply = apply;
        Title = Loc.T("Contrôleurs MIDI");
        Width = 760;
        Height = 640;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = MacDialogs.Back;

        var root = new DockPanel { Margin = new Avalonia.Thickness(14) };
        var mid = new StackPanel();
        mid.Children.Add(new TextBlock
        {
            Foreground = Muted, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Margin = new Avalonia.Thickness(0, 0, 0, 8),
            Text = Loc.T("Cochez les contrôleurs à écouter, ajoutez une affectation, choisissez ce qu'elle fait, " +
                         "cliquez sur « Apprendre » puis touchez le bouton ou le fader du contrôleur. ") +
                   Loc.T("Les LED des boutons s'allument selon l'état (scène en cours, noir, GO possible) " +
                         "quand le contrôleur le permet."),
        });
        mid.Children.Add(new TextBlock { Text = Loc.T("Contrôleurs"), FontWeight = Avalonia.Media.FontWeight.SemiBold });
        mid.Children.Add(devices);
        var applyButton = new Button { Content = Loc.T("Appliquer"), Padding = new Avalonia.Thickness(14, 3), Margin = new Avalonia.Thickness(0, 6, 0, 0), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left };
        // The status is read after the callback, so it shows the state left by applying.
        applyButton.Click += (_, _) => { this.apply(); ShowStatus(); };
        mid.Children.Add(applyButton);
        mid.Children.Add(status);
        var bar = new DockPanel { Margin = new Avalonia.Thickness(0, 12, 0, 4) };
        var add = new Button { Content = Loc.T("+ Affectation"), Padding = new Avalonia.Thickness(10, 2) };
        // A new mapping starts with default values, and the rows are rebuilt from the settings
        // list.
        add.Click += (_, _) => { settings.MidiMappings.Add(new MidiMapping()); BuildRows(); };
        DockPanel.SetDock(add, Avalonia.Controls.Dock.Right);
        bar.Children.Add(add);
        bar.Children.Add(new TextBlock { Text = Loc.T("Affectations"), FontWeight = Avalonia.Media.FontWeight.SemiBold, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
        mid.Children.Add(bar);
        DockPanel.SetDock(mid, Avalonia.Controls.Dock.Top);
        root.Children.Add(mid);

        var bottom = new StackPanel();
        bottom.Children.Add(new TextBlock { Text = Loc.T("Messages MIDI reçus"), FontWeight = Avalonia.Media.FontWeight.SemiBold, Margin = new Avalonia.Thickness(0, 10, 0, 4) });
        bottom.Children.Add(log);
        DockPanel.SetDock(bottom, Avalonia.Controls.Dock.Bottom);
        root.Children.Add(bottom);

        // Added last so that the DockPanel's last child fills the space left between the top and
        // bottom panels.
        root.Children.Add(new ScrollViewer { Content = rows });
        Content = root;
        BuildDevices();
        BuildRows();
        ShowStatus();
        platform.MidiLogChanged += RefreshLog;
        platform.MidiLearned += BuildRows;
        Closed += (_, _) =>
        {
            // Removing both handlers stops the platform from calling back into a closed window.
            platform.MidiLogChanged -= RefreshLog;
            platform.MidiLearned -= BuildRows;
        };
        RefreshLog();
    }

    private void BuildDevices()
    {
        devices.Children.Clear();
        var found = MacMidi.Inputs();
        // Detected inputs come first, then saved names that are no longer detected, compared
        // ignoring case, so an unplugged controller can still be unchecked; for example, found
        // ["Pad"] with saved ["pad", "X"] gives "Pad" checked and "X (débranché)" checked.
        foreach (var name in found.Concat(settings.MidiInputs.Where(n => !found.Contains(n, StringComparer.OrdinalIgnoreCase))))
        {
            var present = found.Contains(name, StringComparer.OrdinalIgnoreCase);
            var cb = new CheckBox
            {
                Content = new TextBlock { Text = present ? name : Loc.T("{0} (débranché)", name), Foreground = present ? Avalonia.Media.Brushes.White : Muted },
                IsChecked = settings.MidiInputs.Contains(name, StringComparer.OrdinalIgnoreCase),
                Margin = new Avalonia.Thickness(0, 3, 0, 0),
            };
            var n = name;
            cb.IsCheckedChanged += (_, _) =>
            {
                // Checking adds the name only if no case-insensitive match is saved, while
                // unchecking removes every match, so "Pad" and "pad" are removed together.
                if (cb.IsChecked == true)
                { if (!settings.MidiInputs.Contains(n, StringComparer.OrdinalIgnoreCase)) settings.MidiInputs.Add(n); }
                else settings.MidiInputs.RemoveAll(x => x.Equals(n, StringComparison.OrdinalIgnoreCase));
            };
            devices.Children.Add(cb);
        }
        // Reached only when nothing is detected and nothing is saved.
        if (devices.Children.Count == 0)
            devices.Children.Add(new TextBlock { Text = Loc.T("Aucun contrôleur MIDI détecté : branchez-le puis rouvrez cette fenêtre."), Foreground = Muted, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
    }

    private void BuildRows()
    {
        rows.Children.Clear();
        // Iterates over a copy, so the handlers built here can change the settings list freely.
        foreach (var m in settings.MidiMappings.ToList())
        {
            var line = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Margin = new Avalonia.Thickness(0, 0, 0, 6) };
            // An unknown or null action code gives FindIndex -1 and shows "GO", but m.Action stays
            // as it was until the user picks an entry, because the handler is attached only after
            // SelectedIndex is set.
            var action = new ComboBox { Width = 250, ItemsSource = ActionNames.Select(a => Loc.T(a.Label)).ToList(), SelectedIndex = Math.Max(0, Array.FindIndex(ActionNames, a => a.Code == m.Action)) };
            var arg = new TextBox { Width = 70, Text = m.Arg ?? "", Margin = new Avalonia.Thickness(6, 0, 0, 0), VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center };
            void SyncArg()
            {
                // The argument box is enabled only for scene, fader and release; for other actions
                // any text already in m.Arg is kept as it is.
                arg.IsEnabled = m.Action is "scene" or "fader" or "release";
            }
            SyncArg();
            action.SelectionChanged += (_, _) =>
            {
                // Ignores the -1 that the combo reports when nothing is selected.
                if (action.SelectedIndex < 0) return;
                m.Action = ActionNames[action.SelectedIndex].Code;
                SyncArg();
            };
            // Stores the trimmed text, or null when it is blank; " 12 " becomes "12" and "   "
            // becomes null.
            arg.TextChanged += (_, _) => { var t = (arg.Text ?? "").Trim(); m.Arg = t.Length > 0 ? t : null; };
            ToolTip.SetTip(arg, Loc.T("Scène : son numéro. Potentiomètre : univers.canal, par exemple 1.25."));
            // Compared by reference, so only this exact mapping object is shown as being learned.
            var learning = ReferenceEquals(platform.MidiLearning, m);
            var what = new TextBlock
            {
                Text = learning ? Loc.T("touchez le contrôle…") : m.ControlText,
                Foreground = learning ? Avalonia.Media.Brushes.Orange : m.Learnt ? Avalonia.Media.Brushes.White : Muted,
                Width = 230, Margin = new Avalonia.Thickness(10, 0, 0, 0), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
            };
            var learn = new Button { Content = learning ? Loc.T("Annuler") : Loc.T("Apprendre"), Padding = new Avalonia.Thickness(8, 1), Margin = new Avalonia.Thickness(6, 0, 0, 0) };
            // The learning flag is captured when the row is built: on the learning row the button
            // cancels by passing null, and on the others it starts learning for this mapping; the
            // rebuild then refreshes every label.
            learn.Click += (_, _) => { platform.BeginMidiLearn(learning ? null : m); BuildRows(); };
            var remove = new Button { Content = "✕", Padding = new Avalonia.Thickness(6, 1), Margin = new Avalonia.Thickness(6, 0, 0, 0) };
            ToolTip.SetTip(remove, Loc.T("Supprimer cette affectation"));
            remove.Click += (_, _) =>
            {
                // Learning stops before the mapping is removed, so the platform is not left
                // learning into a deleted entry.
                if (ReferenceEquals(platform.MidiLearning, m)) platform.BeginMidiLearn(null);
                settings.MidiMappings.Remove(m);
                BuildRows();
            };
            line.Children.Add(action);
            line.Children.Add(arg);
            line.Children.Add(what);
            line.Children.Add(learn);
            line.Children.Add(remove);
            rows.Children.Add(line);
        }
        if (rows.Children.Count == 0)
            rows.Children.Add(new TextBlock { Text = Loc.T("Aucune affectation : « + Affectation » pour commencer."), Foreground = Muted });
    }

    private void ShowStatus() => status.Text = platform.MidiStatus;
    /// <summary>
    /// Copies the platform log in reverse order, so the last entry in MidiLog is shown at the top.
    /// </summary>
    private void RefreshLog() => log.ItemsSource = Enumerable.Reverse(platform.MidiLog).ToList();
}
