/*
 * Builds small Avalonia dialogs in code: a button dialog that returns a nullable bool, and a text
 * prompt that returns a string or null. Each dialog creates a window through NewWindow and wires
 * its button clicks to store a captured result and close the window. It then awaits ShowIt, which
 * finishes only after the window has closed, so the returned value is whatever the last click
 * stored. Info, Confirm and Ask3 differ only in the button tuples they pass to Show.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using DorviVex.Core;

namespace DorviVex.Mac;

/// <summary>
/// Boîtes de dialogue Avalonia de DorviVex.Mac.
/// </summary>
public static class MacDialogs
{
    public static async Task Info(Window? owner, string text, string? title = null,
        MacIcon icon = MacIcon.Info)
    {
        // The single button is both default and cancel, so Return and Escape both close the
        // dialog; the answer is discarded.
        await Show(owner, text, title, icon, (Loc.T("OK"), true, true, true));
    }

    public static async Task<bool> Confirm(Window? owner, string text, string? title = null,
        MacIcon icon = MacIcon.Question)
    {
        // Non is the cancel button, so Escape or closing the window yields false; comparing with
        // true turns any non-true result into false.
        var r = await Show(owner, text, title, icon,
            (Loc.T("Non"), false, false, true), (Loc.T("Oui"), true, true, false));
        return r == true;
    }

    public static readonly IBrush Back = new SolidColorBrush(Color.FromRgb(30, 30, 36));
    public static readonly IBrush Muted = new SolidColorBrush(Color.FromRgb(154, 154, 165));

    /// <summary>true = oui, false = non, null = annuler (Escape).</summary>
    public static async Task<bool?> Ask3(Window? owner, string text, string? title = null,
        MacIcon icon = MacIcon.Question)
        => await Show(owner, text, title, icon,
            (Loc.T("Annuler"), null, false, true), (Loc.T("Non"), false, false, false),
            (Loc.T("Oui"), true, true, false));

    /// <summary>Propriétaire visible → fenêtre modale (ShowDialog) ; sinon
    /// fenêtre autonome affichée, attendue par un TaskCompletionSource au
    /// Closed.</summary>
    private static async Task ShowIt(Window w, Window? owner)
    {
        // A null owner falls back to the main application window before the visibility test.
        owner ??= AppWindows.Main;
        if (owner is { IsVisible: true })
            await w.ShowDialog(owner);
        else
        {
            var done = new TaskCompletionSource();
            // Completion is tied to Closed, so the await ends however the window is closed,
            // including through the title-bar close button.
            w.Closed += (_, _) => done.TrySetResult();
            w.Show();
            await done.Task;
        }
    }

    private static Window NewWindow(string? title) => new()
    {
        Title = string.IsNullOrEmpty(title) ? "DorviVex" : title,
        SizeToContent = SizeToContent.WidthAndHeight, CanResize = false,
        WindowStartupLocation = WindowStartupLocation.CenterOwner,
        Background = Back,
    };

    /// <summary>Saisie texte ; null = annulé. OK = bouton par défaut (Return),
    /// Annuler/Escape.</summary>
    public static async Task<string?> Prompt(Window? owner, string title, string label,
        string initial = "")
    {
        var w = NewWindow(title);
        var box = new TextBox { Text = initial, MinWidth = 340 };
        // Stays null unless OK runs, so Cancel, Escape and closing the window all return null.
        string? result = null;
        var ok = new Button { Content = Loc.T("OK"), IsDefault = true, MinWidth = 90,
            HorizontalContentAlignment = HorizontalAlignment.Center };
        var cancel = new Button { Content = Loc.T("Annuler"), IsCancel = true,
            MinWidth = 90, HorizontalContentAlignment = HorizontalAlignment.Center };
        // A null box text is returned as an empty string, which keeps null reserved for
        // cancellation.
        ok.Click += (_, _) => { result = box.Text ?? ""; w.Close(); };
        cancel.Click += (_, _) => w.Close();
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { cancel, ok } };
        w.Content = new StackPanel
        {
            Margin = new Thickness(20), Spacing = 12, MaxWidth = 520,
            Children =
            {
                new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap },
                box, row,
            },
        };
        // Focus dans le champ + tout sélectionné dès l'ouverture.
        w.Opened += (_, _) =>
        {
            box.Focus();
            box.SelectAll();
        };
        await ShowIt(w, owner);
        return result;
    }

    /// <summary>
    /// Dialogue à boutons NOMMÉS {«texte», réponse} (Non/Oui ; Annuler/Non/Oui).
    /// </summary>
    private static async Task<bool?> Show(Window? owner, string text, string? title,
        MacIcon icon, params (string Text, bool? Answer, bool Default, bool Cancel)[] buttons)
    {
        var w = NewWindow(title);
        bool? answer = null;
        // The answer starts as the cancel button's answer, so closing without a click returns it:
        // false for Confirm, null for Ask3, true for Info. If several tuples are marked cancel,
        // the last one wins.
        foreach (var (_, a, _, cancel) in buttons)
            if (cancel) answer = a;
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        // Buttons are added in argument order and the row is right-aligned, so the last tuple
        // (Oui) ends up rightmost.
        foreach (var (label, a, def, cancel) in buttons)
        {
            var b = new Button
            {
                Content = label,
                IsDefault = def,
                IsCancel = cancel,
                MinWidth = 90,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };
            b.Click += (_, _) => { answer = a; w.Close(); };
            row.Children.Add(b);
        }

        var body = new DockPanel { LastChildFill = true };
        // Pictogramme Unicode textuel.
        string glyph = icon switch
        {
            MacIcon.Info => "ℹ",
            MacIcon.Warning => "⚠",
            MacIcon.Error => "⛔",
            MacIcon.Question => "?",
            _ => "",
        };
        // Unknown icon values map to an empty glyph and get no icon column; Error is drawn red,
        // Warning orange and the others muted grey.
        if (glyph.Length > 0)
        {
            var ic = new TextBlock
            {
                Text = glyph, FontSize = 26, Margin = new Thickness(0, 0, 14, 0),
                VerticalAlignment = VerticalAlignment.Top,
                Foreground = icon == MacIcon.Error ? Brushes.IndianRed
                    : icon == MacIcon.Warning ? Brushes.Orange : Muted
            };
            DockPanel.SetDock(ic, Dock.Left);
            body.Children.Add(ic);
        }
        // Because it is added last, LastChildFill gives the text the remaining width beside the
        // icon, and the text stays selectable for copying.
        body.Children.Add(new SelectableTextBlock
        {
            Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 14
        });

        w.Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 16,
            MaxWidth = 560,
            Children = { body, row }
        };
        // Échap ferme avec la réponse du bouton d'annulation.
        w.KeyDown += (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Escape)
                w.Close();
        };
        await ShowIt(w, owner);
        return answer;
    }
}
