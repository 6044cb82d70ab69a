/*
 * Builds a modal editor that assigns captured keys to five show actions (GO, previous step,
 * blackout, prompter next and previous), each held in its own list copied from the caller. Every
 * list is shown as a bordered section whose chip row is found through chipRows and rebuilt from
 * the list after each change. Clicking a section's add button puts the window in capture mode for
 * that list, and a tunnelling KeyDown handler then records the next key press there and leaves
 * capture mode. OK publishes the five edited lists through Result; closing any other way leaves
 * Result null.
 */
using DorviVex.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace DorviVex.Mac;

/// <summary>
/// Éditeur des télécommandes USB : pour chaque action, liste de touches capturées
/// (un appui physique sur la télécommande ajoute sa touche).
/// </summary>
public sealed class RemoteEditorWindow : Window
{
    /// <summary>
    /// Private copies of the caller's key sequences, edited in place by the chips and by capture;
    /// OK hands these same list instances back through Result.
    /// </summary>
    private readonly List<string> go, prev, blackout, prompterNext, prompterPrev;
    /// <summary>Set when the user clicks OK.</summary>
    public (List<string> Go, List<string> Prev, List<string> Blackout, List<string> PrompterNext, List<string> PrompterPrev)? Result { get; private set; }

    /// <summary>
    /// Maps each action's list to its chip row. List does not override equality, so lookup is by
    /// reference and each section must own a distinct list, which the ToList copies guarantee.
    /// </summary>
    private readonly Dictionary<List<string>, WrapPanel> chipRows = new();
    /// <summary>
    /// The list that the next key press is added to; null means no capture is in progress.
    /// </summary>
    private List<string>? capturing;
    /// <summary>
    /// The add button currently reading "press a key", kept so its label can be restored when
    /// capture ends or moves to another section.
    /// </summary>
    private Button? captureBtn;

    private static IBrush B(byte r, byte g, byte b) => new SolidColorBrush(Color.FromRgb(r, g, b));

    public RemoteEditorWindow(
        IEnumerable<string> goKeys, IEnumerable<string> prevKeys, IEnumerable<string> blackoutKeys,
        IEnumerable<string> prompterNextKeys, IEnumerable<string> prompterPrevKeys)
    {
        go = goKeys.ToList();
        prev = prevKeys.ToList();
        blackout = blackoutKeys.ToList();
        prompterNext = prompterNextKeys.ToList();
        prompterPrev = prompterPrevKeys.ToList();

        Title = Loc.T("DorviVex {0} — Télécommande", DorviVex.App.AppInfo.Version);
        Width = 460;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = B(20, 20, 24);

        var stack = new StackPanel { Margin = new Thickness(16) };
        stack.Children.Add(new TextBlock
        {
            Text = Loc.T("Branchez la télécommande (dongle 2,4 GHz), cliquez « + Touche… » sous l'action voulue, ") +
                   Loc.T("puis pressez le bouton de la télécommande. Sa touche est ajoutée. Les touches du clavier ") +
                   Loc.T("(Espace, Retour…) restent valables. Le pilotage se fait dans le conducteur (mode show)."),
            Foreground = Muted, FontSize = 12, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        });
        stack.Children.Add(Section(Loc.T("GO (pas suivant)"), go));
        stack.Children.Add(Section(Loc.T("Pas précédent"), prev));
        stack.Children.Add(Section(Loc.T("Blackout (noir)"), blackout));
        stack.Children.Add(Section(Loc.T("Prompteur : écran suivant"), prompterNext));
        stack.Children.Add(Section(Loc.T("Prompteur : écran précédent"), prompterPrev));

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0)
        };
        var ok = new Button { Content = "OK", MinWidth = 80, IsDefault = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        ok.Click += (_, _) =>
        {
            Result = (go, prev, blackout, prompterNext, prompterPrev);
            Close();
        };
        var cancel = new Button { Content = Loc.T("Annuler"), MinWidth = 80, IsCancel = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        cancel.Click += (_, _) => Close();
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);
        stack.Children.Add(buttons);

        Content = stack;

        // Tunnel routing lets the window see the key before the focused control does, so a pressed
        // remote button is captured rather than acting on whatever has focus.
        AddHandler(KeyDownEvent, OnCaptureKey, RoutingStrategies.Tunnel);
    }

    private static readonly IBrush Fg = B(232, 232, 238);
    private static readonly IBrush Muted = B(154, 154, 165);
    private static readonly IBrush Chip = B(42, 42, 92);
    private static readonly IBrush Border1 = B(58, 58, 68);

    private Control Section(string label, List<string> keys)
    {
        var border = new Border
        {
            BorderBrush = Border1, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
            Margin = new Thickness(0, 0, 0, 8), Padding = new Thickness(10)
        };
        var inner = new StackPanel();
        inner.Children.Add(new TextBlock { Text = label, Foreground = Fg, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 0, 0, 6) });
        var rowPanel = new WrapPanel();
        // Registers the row before the first RebuildChips call, which looks the row up here.
        chipRows[keys] = rowPanel;
        inner.Children.Add(rowPanel);
        border.Child = inner;
        RebuildChips(keys);
        return border;
    }

    /// <summary>
    /// Clears the section's row and recreates one chip per stored key, each with a remove button,
    /// followed by the add button. It runs after every add or remove, so the row always mirrors the
    /// list.
    /// </summary>
    private void RebuildChips(List<string> keys)
    {
        var rowPanel = chipRows[keys];
        rowPanel.Children.Clear();
        foreach (var key in keys.ToList())
        {
            var chip = new Border
            {
                Background = Chip, CornerRadius = new CornerRadius(3),
                Margin = new Thickness(0, 0, 6, 6), Padding = new Thickness(8, 3, 4, 3)
            };
            var chipContent = new StackPanel { Orientation = Orientation.Horizontal };
            chipContent.Children.Add(new TextBlock { Text = Conduct.KeyLabel(key), Foreground = Fg, VerticalAlignment = VerticalAlignment.Center });
            var remove = new Button
            {
                Content = "✕", Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(3, 0),
                Focusable = false, Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                Foreground = Muted
            };
            ToolTip.SetTip(remove, Loc.T("Retirer"));
            // List.Remove drops only the first entry equal to this key string, then the row is
            // rebuilt from the shortened list.
            remove.Click += (_, _) => { keys.Remove(key); RebuildChips(keys); };
            chipContent.Children.Add(remove);
            chip.Child = chipContent;
            rowPanel.Children.Add(chip);
        }

        var add = new Button
        {
            Content = Loc.T("+ Touche…"), Margin = new Thickness(0, 0, 6, 6), Padding = new Thickness(8, 2),
            Focusable = false
        };
        add.Click += (_, _) =>
        {
            // Only one section captures at a time, so a capture already running in another section
            // is dropped and its button label restored.
            if (captureBtn != null) captureBtn.Content = Loc.T("+ Touche…");
            capturing = keys;
            captureBtn = add;
            add.Content = Loc.T("Pressez une touche…");
        };
        rowPanel.Children.Add(add);
    }

    private void OnCaptureKey(object? sender, KeyEventArgs e)
    {
        if (capturing == null) return;
        var key = e.Key;
        if (key == Key.None) return;
        // Escape ends capture without adding anything. Stored keys are parsed case-insensitively
        // back to Key, so a key already present in any spelling is not added twice: with
        // "pagedown" stored, pressing PageDown adds nothing but still ends capture.
        if (key != Key.Escape && !capturing.Any(k => Enum.TryParse<Key>(k, true, out var existing) && existing == key))
            capturing.Add(key.ToString());
        var keys = capturing;
        capturing = null;
        if (captureBtn != null) captureBtn.Content = Loc.T("+ Touche…");
        captureBtn = null;
        RebuildChips(keys);
        // Marking the key handled stops it from reaching the focused control as a normal key
        // press.
        e.Handled = true;
    }
}
