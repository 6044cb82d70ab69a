/*
 * Modal picker that builds one add-fixture request from a library of definitions keyed by name.
 * Typing filters the sorted names; choosing a name fills the mode list and a type summary and
 * enables Add only when the definition has modes. Add reads the selected name, mode, universe and
 * count into Result and closes; Cancel closes and leaves Result null. The caller reads Result
 * after the window closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using DorviVex.Core;
using DorviVex.Core.Qlc;

namespace DorviVex.Mac;

// Ajout de projecteurs depuis la bibliothèque d'appareils : champ de recherche,
// mode, univers cible et nombre d'unités.
public sealed class AddFixtureWindow : Window {
    /// <summary>
    /// Null until Add succeeds. Univers is zero-based: a spinner showing 3 yields 2. Mode holds the
    /// mode's name, not the text shown in the combo box.
    /// </summary>
    public (string Marque, string Mode, int Univers, int Nombre)? Result { get; private set; }

    public AddFixtureWindow(IReadOnlyDictionary<string, QlcFixtureDef> defs, int universes) {
        Title = Loc.T("Ajouter des projecteurs");
        Width = 560; Height = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // This is the same colour as AccueilUi.Back, but it is set here directly.
        Background = new SolidColorBrush(Color.FromRgb(30, 30, 36));

        // Names are sorted without regard to case, and the filter keeps that order.
        var all = defs.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList();
        var search = new TextBox { Watermark = Loc.T("Rechercher (marque, modèle)…") };
        var list = new ListBox { ItemsSource = all };
        var mode = new ComboBox { MinWidth = 260 };
        var info = new TextBlock { Foreground = Brushes.Gray, FontSize = 12, TextWrapping = TextWrapping.Wrap };
        // If universes is 0 or negative, the maximum is raised to 1, so universe 1 can still be
        // chosen.
        var universe = new NumericUpDown { Minimum = 1, Maximum = Math.Max(1, universes), Value = 1, Increment = 1, FormatString = "0", Width = 120 };
        var count = new NumericUpDown { Minimum = 1, Maximum = 64, Value = 1, Increment = 1, FormatString = "0", Width = 120 };
        var ok = new Button { Content = Loc.T("Ajouter"), IsDefault = true, MinWidth = 110, HorizontalContentAlignment = HorizontalAlignment.Center, IsEnabled = false };
        var cancel = new Button { Content = Loc.T("Annuler"), IsCancel = true, MinWidth = 110, HorizontalContentAlignment = HorizontalAlignment.Center };

        search.TextChanged += (_, _) => {
            // Every space-separated word must appear somewhere in the name, in any order and
            // regardless of case, so "spot 250" matches any name containing both. A blank box
            // restores the full list.
            var words = (search.Text ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            list.ItemsSource = words.Length == 0 ? all : all.Where(k => words.All(w => k.Contains(w, StringComparison.OrdinalIgnoreCase))).ToList();
        };
        list.SelectionChanged += (_, _) => {
            var marque = list.SelectedItem as string;
            // A missing selection, or a name with no definition, leaves def null: the mode list is
            // cleared, Add is disabled and the info line is empty.
            QlcFixtureDef? def = marque is not null && defs.TryGetValue(marque, out var d) ? d : null;
            // The labels follow the order of def.Modes, so the combo box index is the index into
            // Modes that Add uses.
            mode.ItemsSource = def?.Modes.Select(m => $"{m.Name} ({m.Channels.Count} c.)").ToList();
            mode.SelectedIndex = def is not null && def.Modes.Count > 0 ? 0 : -1;
            ok.IsEnabled = def is not null && def.Modes.Count > 0;
            info.Text = def is null ? "" : Loc.T("{0} — {1}", def.Type,
                def.PanMaxDeg > 0 ? Loc.T("lyre (pan {0:0}°, tilt {1:0}°)", def.PanMaxDeg, def.TiltMaxDeg) : Loc.T("fixe"));
        };
        ok.Click += (_, _) => {
            // The selection is checked again at click time; with no valid name or mode, the window
            // stays open.
            if (list.SelectedItem is not string marque || !defs.TryGetValue(marque, out var def)
                || mode.SelectedIndex < 0) return;
            Result = (marque, def.Modes[mode.SelectedIndex].Name,
                (int)(universe.Value ?? 1) - 1, (int)(count.Value ?? 1));
            Close();
        };
        cancel.Click += (_, _) => Close();

        var bottom = new StackPanel { Spacing = 2,
            Children = { info,
                Line(Loc.T("Mode"), mode),
                Line(Loc.T("Univers"), universe),
                Line(Loc.T("Nombre"), count),
                new TextBlock { Foreground = Brushes.Gray, FontSize = 12, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 4), Text = Loc.T("Chaque projecteur prend la première adresse libre de l'univers ; ils sont posés en ligne au-dessus du plateau, à déplacer ensuite sur le plan.") },
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0),
                    Children = { cancel, ok } } }
        };
        // Search and the bottom panel are docked first, so the list added last fills the remaining
        // space.
        DockPanel.SetDock(search, Dock.Top);
        DockPanel.SetDock(bottom, Dock.Bottom);

        Content = new DockPanel {
            Margin = new Thickness(16),
            Children = {
                search,
                bottom,
                new Border { Margin = new Thickness(0, 8), Child = list }
            }
        };
    }

    /// <summary>
    /// Places the label in a 110-pixel column and the control in the rest of the row; the control
    /// must not already have a parent.
    /// </summary>
    static Grid Line(string label, Control c) {
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions("110,*"), Margin = new Thickness(0, 4) };
        var t = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Foreground = Brushes.Gray };
        Grid.SetColumn(c, 1);
        g.Children.Add(t); g.Children.Add(c);
        return g;
    }
}
