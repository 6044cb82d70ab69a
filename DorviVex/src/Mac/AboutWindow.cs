/*
 * The "About DorviVex" dialog: the version (AppInfo.Version), the system it runs on, the licence
 * in force (Licensing.Current), and the third-party components the program is built with, each
 * with its licence. Opened modal from the Help menu and the application menu.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using DorviVex.App;
using DorviVex.Core;

namespace DorviVex.Mac;

/// <summary>
/// Boîte « À propos » : version, licence et mentions des composants tiers.
/// </summary>
public sealed class AboutWindow : Window
{
    /// <summary>Composants tiers et leur licence.</summary>
    static readonly (string Name, string Licence)[] Components =
    [
        (".NET", "MIT"),
        ("Avalonia", "MIT"),
        ("Inter (police)", "SIL Open Font License 1.1"),
        ("NAudio", "MIT"),
        ("LibVLCSharp", "LGPL 2.1"),
        ("VLC (libvlc)", "LGPL 2.1"),
        ("Anthropic C# SDK", "MIT"),
        ("System.IO.Ports", "MIT"),
        ("Vosk", "Apache 2.0"),
        ("QLC+ (définitions de projecteurs)", "Apache 2.0"),
    ];

    /// <summary>
    /// Builds the whole dialog in one pass: title block, version and system lines, licence line, a
    /// two-column component list, and a close button.
    /// </summary>
    public AboutWindow()
    {
        AccueilUi.Dress(this, Loc.T("À propos de DorviVex"));
        Width = 460;
        // Width stays 460 and height follows the content, so adding components grows the window.
        SizeToContent = SizeToContent.Height;
        CanResize = false;

        var root = new StackPanel { Margin = new Thickness(20, 16, 20, 14) };
        root.Children.Add(new TextBlock { Text = "DorviVex", FontSize = 26, FontWeight = FontWeight.Bold, Foreground = AccueilUi.Fg });
        root.Children.Add(AccueilUi.Wrap(Loc.T("Régie de spectacle : lumière, son, vidéo, machines de scène."), AccueilUi.Muted, 13, new Thickness(0, 2, 0, 10)));
        root.Children.Add(AccueilUi.Wrap(Loc.T("Version {0}", AppInfo.Version)));
        // Not passed through Loc.T; shows the host name, OS version, process architecture and .NET
        // runtime version.
        root.Children.Add(AccueilUi.Wrap($"{HostOs.Name} {System.Environment.OSVersion.Version} · {RuntimeInformation.ProcessArchitecture} · .NET {System.Environment.Version}",
            AccueilUi.Muted, 12));
        var st = Licensing.Current;
        // The number and update date are appended only when the current licence carries data;
        // {1:d} formats the date as a short date.
        root.Children.Add(AccueilUi.Wrap(Loc.T("Licence : {0}", Licensing.EditionName(st.Level))
            + (st.Data != null ? Loc.T(" n° {0}, mises à jour jusqu'au {1:d}", st.Data.Id, st.Data.UpdatesUntil) : ""),
            AccueilUi.Fg, 13, new Thickness(0, 6, 0, 0)));

        root.Children.Add(new TextBlock { Text = Loc.T("Composants tiers"), FontWeight = FontWeight.SemiBold, Foreground = AccueilUi.Fg, Margin = new Thickness(0, 14, 0, 4) });
        // Names take the remaining width; licences take their natural width in the second column.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        for (int i = 0; i < Components.Length; i++)
        {
            // One auto-height row per entry, with both the name and the licence placed on row i.
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            // Names pass through Loc.T so they can be translated; licences are shown as written.
            var name = new TextBlock { Text = Loc.T(Components[i].Name), Foreground = AccueilUi.Fg, FontSize = 12, Margin = new Thickness(0, 1) };
            var licence = new TextBlock { Text = Components[i].Licence, Foreground = AccueilUi.Muted, FontSize = 12, Margin = new Thickness(12, 1, 0, 1) };
            Grid.SetRow(name, i);
            Grid.SetRow(licence, i);
            Grid.SetColumn(licence, 1);
            grid.Children.Add(name);
            grid.Children.Add(licence);
        }
        root.Children.Add(grid);

        // IsDefault and IsCancel make both Enter and Escape press this button, which closes the
        // dialog.
        var close = new Button { Content = Loc.T("Fermer"), Padding = new Thickness(14, 3), Margin = new Thickness(0, 14, 0, 0), HorizontalAlignment = HorizontalAlignment.Right, IsDefault = true, IsCancel = true };
        close.Click += (_, _) => Close();
        root.Children.Add(close);
        Content = root;
    }
}
