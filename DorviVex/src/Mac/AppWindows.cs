/*
 * Looks up windows on demand instead of keeping references to them. It reads either the visual's
 * top level or the current classic desktop lifetime, and returns null or an empty list when there
 * is none.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;

namespace DorviVex.Mac;

/// <summary>La <b>Window racine</b> de N'IMPORTE QUEL Visual
/// (TopLevel.GetTopLevel), jamais <c>(Window)Parent</c> qui tombait en NULL dans une popup,
/// un menu ou un dock détaché — et la fenêtre principale / la liste des fenêtres.</summary>
public static class AppWindows
{
    /// <summary>
    /// Also null for a visual that is not yet attached, or that is hosted in a top level that is
    /// not a Window.
    /// </summary>
    public static Window? Of(Avalonia.Visual? v) =>
        v == null ? null : TopLevel.GetTopLevel(v) as Window;

    public static Window? Main =>
        (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;

    public static IReadOnlyList<Window> All =>
        (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Windows
        ?? [];
}
