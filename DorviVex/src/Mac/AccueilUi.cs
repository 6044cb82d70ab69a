/*
 * Shared building blocks for the app's windows: a fixed dark palette and monospace font, a button
 * factory that takes a parameterless action, wrapped text blocks, common window setup, and a
 * file-drop hook that passes local paths to a callback. Every member is static and stateless apart
 * from the brushes and font, which are created once and reused by every caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace DorviVex.Mac;

// Kit de fenêtres — enveloppes Avalonia.
internal static class AccueilUi {
    public static readonly IBrush Back = new SolidColorBrush(Color.FromRgb(30, 30, 36));
    public static readonly IBrush Panel = new SolidColorBrush(Color.FromRgb(36, 36, 44));
    public static readonly IBrush Fg = new SolidColorBrush(Color.FromRgb(232, 232, 238));
    public static readonly IBrush Muted = new SolidColorBrush(Color.FromRgb(154, 154, 165));
    public static readonly IBrush Taken = new SolidColorBrush(Color.FromRgb(255, 159, 39));
    public static readonly IBrush Accent = new SolidColorBrush(Color.FromRgb(52, 225, 255));
    public static readonly IBrush Bad = new SolidColorBrush(Color.FromRgb(255, 107, 107));
    public static readonly FontFamily Mono = new("Menlo, Consolas, monospace");

    /// <summary>
    /// The right margin of 6 spaces out buttons placed side by side; the handler drops the sender
    /// and event arguments so callers pass a plain action.
    /// </summary>
    public static Button Btn(string text, Action click, bool bold = false) {
        var b = new Button { Content = text, Padding = new Thickness(12, 4), Margin = new Thickness(0, 0, 6, 0),
            FontWeight = bold ? FontWeight.SemiBold : FontWeight.Normal };
        b.Click += (_, _) => click();
        return b;
    }

    // Inlines d'un TextBlock, créées au besoin.
    public static Avalonia.Controls.Documents.InlineCollection Inl(TextBlock t) {
        return t.Inlines ??= new Avalonia.Controls.Documents.InlineCollection();
    }

    /// <summary>
    /// Omitted arguments fall back to the Fg brush and a zero margin.
    /// </summary>
    public static TextBlock Wrap(string text, IBrush? fg = null, double size = 13, Thickness? margin = null) =>
        new() { Text = text, Foreground = fg ?? Fg, FontSize = size, TextWrapping = TextWrapping.Wrap,
            Margin = margin ?? new Thickness(0) };

    public static void Dress(Window w, string title) {
        w.Title = title;
        w.Background = Back;
        // Centring on the owner takes effect only when the window is shown with an owner.
        w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
    }

    // Glisser-déposer de fichiers.
    public static void AcceptFiles(Window w, Action<IEnumerable<string>> drop) {
        // Dropping is enabled on the window itself; the handler listens to both direct and bubbled
        // drop events, so drops onto child controls also reach it.
        Avalonia.Input.DragDrop.SetAllowDrop(w, true);
        w.AddHandler(Avalonia.Input.DragDrop.DropEvent, (_, e) => {
            var files = e.Data.GetFiles();
            // A drop that carries no files is ignored and the callback is not invoked.
            if (files is null) return;
            // Items without a local file path are filtered out, so the callback may receive an
            // empty list.
            drop(files.Select(f => f.TryGetLocalPath()).Where(p => p is not null).Cast<string>().ToList());
        }, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
    }
}
