/*
 * Builds a fixed-width dialog that edits a plug-switching timeline item in place. It offers
 * drop-downs for the plug name and the action and a text box for the start time. Nothing is
 * written to the item until OK is clicked; OK then sets Ref, Command, Start and Duration and
 * raises Accepted, so the caller reads Accepted after the window closes. When the venue declares
 * no plugs, a hint is shown and OK stays disabled.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using DorviVex.Core;
using DorviVex.Core.Files;

namespace DorviVex.Mac;

/// <summary>Éditeur d'un bloc « Prise électrique » : choix de la prise déclarée, de l'action
/// (allumer, éteindre, basculer) et du départ en secondes.</summary>
public sealed class PlugBlockWindow : Window
{
    /// <summary>
    /// Stays false when the window is closed by Cancel or by any means other than OK.
    /// </summary>
    public bool Accepted { get; private set; }

    public PlugBlockWindow(ShowSession session, TimelineItem item)
    {
        Title = Loc.T("Bloc Prise");
        base.Width = 400; SizeToContent = SizeToContent.Height; CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; Background = MacDialogs.Back; FontSize = 13;

        var plugs = session.Patch.Venue.Plugs.Select(p => p.Name).ToList();
        var panel = new StackPanel { Margin = new Thickness(14) };
        if (plugs.Count == 0)
            panel.Children.Add(new TextBlock { Text = Loc.T("Aucune prise déclarée : Salle → Prises connectées…"), Foreground = MacDialogs.Muted,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
        var plugBox = new ComboBox { FontSize = 12, ItemsSource = plugs, MinWidth = 200 };
        // Matches the stored Ref case-insensitively. A null or unknown Ref makes FindIndex return
        // -1, which Math.Max turns into the first plug. With an empty list, -1 leaves nothing
        // selected.
        plugBox.SelectedIndex = plugs.Count == 0 ? -1 : Math.Max(0, plugs.FindIndex(n => n.Equals(item.Ref ?? "", StringComparison.OrdinalIgnoreCase)));
        Field(Loc.T("Prise"), plugBox);
        // These are the stored command values. Their order must match the displayed descriptions,
        // because the chosen index is mapped back into this array on OK.
        var keys = new[] { "on", "off", "toggle" };
        var actionBox = new ComboBox { FontSize = 12, MinWidth = 200,
            ItemsSource = keys.Select(PlugHub.Describe).ToList() };
        // The command is lowercased before the lookup, so "OFF" selects index 1. A missing command
        // defaults to "on", and an unknown one falls back to index 0 ("on").
        actionBox.SelectedIndex = Math.Max(0, Array.IndexOf(keys, (item.Command ?? "on").ToLowerInvariant()));
        Field(Loc.T("Action"), actionBox);
        // Shows at most two decimals in invariant culture, so 12.345 appears as "12.35". Pressing
        // OK without editing therefore stores the rounded value.
        var startBox = new TextBox { Text = item.Start.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture), Width = 90, HorizontalAlignment = HorizontalAlignment.Left };
        Field(Loc.T("Départ (s)"), startBox);
        panel.Children.Add(new TextBlock { Text = Loc.T("Pour une coupure à heure fixe ou au coucher du soleil, placez ce bloc juste après un bloc « Attendre une heure, une date, le soleil… »."),
            Foreground = MacDialogs.Muted, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) });
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8, Margin = new Thickness(0, 12, 0, 0) };
        var ok = new Button { Content = "OK", MinWidth = 80, IsDefault = true, IsEnabled = plugs.Count > 0, HorizontalContentAlignment = HorizontalAlignment.Center };
        var cancel = new Button { Content = Loc.T("Annuler"), MinWidth = 80, IsCancel = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        cancel.Click += (_, _) => Close();
        ok.Click += (_, _) =>
        {
            if (plugBox.SelectedItem is not string name) return;
            item.Ref = name;
            item.Command = keys[Math.Max(0, actionBox.SelectedIndex)];
            // Commas become dots, so "1,5" parses as 1.5. Text that fails to parse, or a negative
            // value, leaves the old Start silently unchanged.
            if (double.TryParse((startBox.Text ?? "").Replace(',', '.'), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var s) && s >= 0) item.Start = s;
            // Duration is set to 0 only when it is null; an existing duration is kept.
            item.Duration ??= 0;
            Accepted = true; Close();
        };
        row.Children.Add(ok); row.Children.Add(cancel);
        panel.Children.Add(row);
        Content = panel;

        // Appends one label-plus-control row to the panel. Rows therefore appear in the order of
        // the calls above.
        void Field(string label, Control field)
        {
            var dp = new DockPanel { Margin = new Thickness(0, 3) };
            var l = new TextBlock { Text = label, Width = 110, VerticalAlignment = VerticalAlignment.Center, Foreground = MacDialogs.Muted, FontSize = 12 };
            DockPanel.SetDock(l, Dock.Left);
            dp.Children.Add(l);
            dp.Children.Add(field);
            panel.Children.Add(dp);
        }
    }
}
