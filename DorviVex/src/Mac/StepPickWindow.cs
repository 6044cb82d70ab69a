/*
 * Shows a drop-down of the show's steps, each labelled with its 1-based number and name, and
 * preselects the step after current. OK stores the zero-based index of the selection in Result,
 * while any other way of closing leaves Result null.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using DorviVex.Core.Files;

namespace DorviVex.Mac;

/// <summary>Petit sélecteur d'un pas du spectacle dans une liste déroulante.</summary>
public sealed class StepPickWindow : Window
{
    /// <summary>
    /// Zero-based step index, or null when no choice was confirmed.
    /// </summary>
    public int? Result { get; private set; }

    public StepPickWindow(Show show, int current, string title, string label)
    {
        Title = title;
        base.Width = 340; SizeToContent = SizeToContent.Height; CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; Background = MacDialogs.Back;
        var panel = new StackPanel { Margin = new Thickness(14) };
        panel.Children.Add(new TextBlock { Text = label, FontSize = 12, Foreground = MacDialogs.Muted });
        var combo = new ComboBox { Margin = new Thickness(0, 6, 0, 0), FontSize = 12, HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemsSource = Enumerable.Range(0, show.Steps.Count).Select(i => $"{i + 1} · {show.Steps[i].Name}").ToList(),
            SelectedIndex = Math.Min(current + 1, show.Steps.Count - 1) };
        panel.Children.Add(combo);
        var ok = new Button { Content = "OK", MinWidth = 70, IsDefault = true, HorizontalAlignment = HorizontalAlignment.Right, HorizontalContentAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 12, 0, 0) };
        // OK closes the window even with no selection; Result then stays null.
        ok.Click += (_, _) => { if (combo.SelectedIndex >= 0) Result = combo.SelectedIndex; Close(); };
        panel.Children.Add(ok);
        Content = panel;
    }
}
