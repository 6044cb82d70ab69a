/*
 * Shared colours and builders for the DMX windows. Dress applies a title, colours, font size and
 * optional icon to a window, and UniversePicker and Caption create preconfigured controls.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DorviVex.Core;

namespace DorviVex.App;

/// <summary>Palette et petits éléments communs aux fenêtres DMX.</summary>
internal static class DmxUi
{
    public static readonly Brush Bg = new SolidColorBrush(Color.FromRgb(0x1E, 0x1E, 0x24));
    public static readonly Brush Fg = new SolidColorBrush(Color.FromRgb(0xE8, 0xE8, 0xEE));
    public static readonly Brush Muted = new SolidColorBrush(Color.FromRgb(0x9A, 0x9A, 0xA5));
    /// <summary>
    /// The same orange as the grid's potentiometer frame.
    /// </summary>
    public static readonly Brush Taken = new SolidColorBrush(Color.FromRgb(0xFF, 0x9F, 0x27));

    public static void Dress(Window w, string title, ImageSource icon)
    {
        w.Title = title;
        w.Background = Bg;
        w.Foreground = Fg;
        w.FontSize = 12;
        // A null icon leaves the window's current icon unchanged.
        if (icon != null) w.Icon = icon;
    }

    /// <summary>Sélecteur d'univers (« Univers n ») avec l'univers donné sélectionné.</summary>
    public static ComboBox UniversePicker(int count, int selected)
    {
        var b = new ComboBox { Width = 90, Margin = new Thickness(0, 0, 10, 0) };
        // At least one item is added, even when count is 0 or negative.
        for (int i = 0; i < Math.Max(1, count); i++) b.Items.Add(Loc.T("Univers {0}", i + 1));
        // The selection is clamped into range; for example, with 4 universes, selected 7 gives
        // index 3.
        b.SelectedIndex = Math.Clamp(selected, 0, b.Items.Count - 1);
        return b;
    }

    public static Label Caption(string text) => new()
    {
        Content = text, Foreground = Muted, Padding = new Thickness(0, 0, 6, 0),
        VerticalAlignment = VerticalAlignment.Center,
    };
}
