/*
 * Shows the palette library grouped by kind (colours, positions, beam), one button per palette,
 * and routes every action to the main window. A click applies the palette to the scene selection
 * through ApplyPalette, and the context menu updates, renames or deletes it. Each change that goes
 * ahead edits a clone of main.Palettes, hands it to CommitPalettes, then calls Build to redraw
 * from the committed library. Results are shown in the status line at the bottom, and names are
 * asked for in a small modal dialog.
 */
using System;
using DorviVex.Core;
using DorviVex.Core.Files;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WpfBrushes = System.Windows.Media.Brushes;

namespace DorviVex.App;

/// <summary>Palettes — separate colours, positions and the rest so they stack like in the console.
/// Applying one writes its values back into the selected scene values, every scene that uses one
/// keeps following when it is updated, and a scene value that differs de-links instead, so nothing
/// is ever overwritten behind your back.</summary>
public sealed class PalettesWindow : Window
{
    /// <summary>
    /// Owns the library and the scene: palettes are read from it, captured and applied through it,
    /// and committed back to it.
    /// </summary>
    private readonly MainWindow main;
    /// <summary>
    /// Emptied and refilled by each call to Build.
    /// </summary>
    private readonly StackPanel body = new() { Margin = new Thickness(14, 10, 14, 6) };
    /// <summary>
    /// Shows the outcome message of the last action.
    /// </summary>
    private readonly TextBlock status = new() { Foreground = DmxUi.Muted, TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(14, 0, 14, 10) };

    /// <summary>
    /// One strip per entry, in this order; the kind key filters the library and is passed to
    /// capture, and label and hint go through Loc.T when the strips are built.
    /// </summary>
    private static readonly (string kind, string label, string hint)[] Kinds =
    {
        ("color", "Couleurs", "La couleur de la sélection (curseurs R, V, B ou palette)."),
        ("position", "Positions", "Le pan/tilt de chaque projecteur sélectionné : chacun retrouve sa propre position."),
        ("beam", "Faisceau", "Zoom, focus, iris, frost, gobo et prisme réglés dans « Réglages spécifiques »."),
    };

    public PalettesWindow(MainWindow main)
    {
        this.main = main;
        DmxUi.Dress(this, Loc.T("Palettes"), MainWindow.AppIcon);
        Width = 520; Height = 560; WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var root = new DockPanel();
        var help = new TextBlock
        {
            Foreground = DmxUi.Muted,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(14, 12, 14, 0),
            Text = Loc.T("Clic = appliquer à la sélection de la scène. Clic droit = mettre à jour depuis la sélection, renommer, supprimer. Une scène qui utilise une palette suit ses mises à jour ; un réglage fait à la main dans la scène la détache."),
        };
        DockPanel.SetDock(help, Dock.Top);
        root.Children.Add(help);
        // Help and status must be docked before the scroll viewer is added, because a DockPanel
        // gives its last child the remaining space.
        DockPanel.SetDock(status, Dock.Bottom);
        root.Children.Add(status);
        root.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;
        // Fills the list once at construction; every later change calls Build again.
        Build();
    }

    /// <summary>
    /// Public so the list can be redrawn from main.Palettes after outside changes; a kind with no
    /// palette gets an "(aucune)" placeholder.
    /// </summary>
    public void Build()
    {
        body.Children.Clear();
        var library = main.Palettes;
        foreach (var (kind, label, hint) in Kinds)
        {
            var strip = new DockPanel { Margin = new Thickness(0, 8, 0, 4) };
            var save = new Button { Content = Loc.T("+ Enregistrer la sélection"), Padding = new Thickness(8, 1, 8, 1), ToolTip = Loc.T(hint) };
            save.Click += (_, _) => Save(kind);
            DockPanel.SetDock(save, Dock.Right);
            strip.Children.Add(save);
            strip.Children.Add(new TextBlock { Text = Loc.T(label), FontWeight = FontWeights.SemiBold, Foreground = DmxUi.Fg, VerticalAlignment = VerticalAlignment.Center });
            body.Children.Add(strip);

            var flow = new WrapPanel();
            foreach (var p in library.OfKind(kind)) flow.Children.Add(PaletteButton(p));
            if (flow.Children.Count == 0)
                flow.Children.Add(new TextBlock
                {
                    Text = Loc.T("(aucune)"), Foreground = DmxUi.Muted,
                    Margin = new Thickness(0, 2, 0, 4)
                });
            body.Children.Add(flow);
        }
    }

    private Button PaletteButton(Palette p)
    {
        var button = new Button
        {
            MinWidth = 92, Height = 40, Margin = new Thickness(0, 0, 6, 6), Padding = new Thickness(6, 2, 6, 2),
        };
        var inside = new StackPanel();
        // A colour swatch only when the palette is a colour with exactly three components;
        // anything else falls back to a text detail.
        if (p.Kind == "color" && p.Rgb is { Length: 3 })
        {
            var color = Color.FromRgb((byte)p.Rgb[0], (byte)p.Rgb[1], (byte)p.Rgb[2]);
            inside.Children.Add(new Border
            {
                Height = 12, Background = new SolidColorBrush(color), CornerRadius = new CornerRadius(2), Margin = new Thickness(0, 0, 0, 2),
            });
        }
        else
        {
            // Position palettes show their fixture count; others show up to three channel names,
            // for example "zoom focus iris".
            var detail = p.Kind == "position"
                ? Loc.T("{0} projecteur(s)", p.Positions?.Count ?? 0)
                : string.Join(" ", (p.Channels ?? []).Keys.Take(3));
            inside.Children.Add(new TextBlock
            {
                Text = detail, FontSize = 10, Foreground = WpfBrushes.DimGray, TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 150,
            });
        }
        inside.Children.Add(new TextBlock { Text = p.Name, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 150 });
        button.Content = inside;
        // The use count is taken when the button is built, so it only changes after the next
        // Build.
        button.ToolTip = Loc.T("Utilisée {0} fois dans ce show et les effets", main.PaletteUses(p));

        button.Click += (_, _) =>
        {
            // ApplyPalette returns an empty string on success; any other text is shown as it is.
            var result = main.ApplyPalette(p);
            status.Text = result.Length > 0 ? result : Loc.T("« {0} » appliquée à la sélection.", p.Name);
        };

        var menu = new ContextMenu();
        menu.Items.Add(Item(Loc.T("Mettre à jour depuis la sélection"), () => Update(p)));
        menu.Items.Add(Item(Loc.T("Renommer…"), () => Rename(p)));
        menu.Items.Add(Item(Loc.T("Supprimer"), () => Delete(p)));
        button.ContextMenu = menu;
        return button;
    }

    private static MenuItem Item(string header, Action action)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => action();
        return item;
    }

    /// <summary>
    /// Edits work on this clone, so main.Palettes only changes when CommitPalettes receives the
    /// edited copy.
    /// </summary>
    private PaletteLibrary Copy() => JsonStore.Clone(main.Palettes);

    private void Save(string kind)
    {
        var library = Copy();
        // Suggests the next free name: start at count + 1 and step up while that name exists. With
        // "Couleur 1" and "Couleur 3", count starts at 3, "Couleur 3" is taken, so "Couleur 4" is
        // offered.
        var count = library.OfKind(kind).Count() + 1;
        string suggested;
        do
        {
            suggested = kind == "color" ? Loc.T("Couleur {0}", count)
                : kind == "position" ? Loc.T("Position {0}", count)
                : Loc.T("Faisceau {0}", count);
            count++;
        } while (library.Find(kind, suggested) != null);
        var name = PromptName(Loc.T("Nom de la palette"), suggested);
        // Cancelling or leaving the box blank gives null and nothing is saved.
        if (name == null) return;
        status.Text = SaveAs(kind, name);
    }

    /// <summary>Save the current selection as a named palette.</summary>
    public string SaveAs(string kind, string name)
    {
        var library = Copy();
        // A null value means the selection could not be captured; its message is returned and
        // nothing is committed.
        var (value, message) = main.CapturePalette(kind, name);
        if (value == null) return message;
        var existing = library.Find(kind, name);
        // A palette with the same kind and name is replaced in place, keeping its position in the
        // list; otherwise the new one is appended.
        if (existing != null) library.Palettes[library.Palettes.IndexOf(existing)] = value;
        else library.Palettes.Add(value);
        main.CommitPalettes(library);
        Build();
        return Loc.T("Palette « {0} » enregistrée. Appliquez-la à la sélection pour que la scène la suive.", name);
    }

    /// <summary>Replace a palette's values with what the lights show now, and push that to the scenes using it.</summary>
    public string Update(Palette old)
    {
        var library = Copy();
        // Captures under the palette's own kind and name so the scenes that reference it keep
        // matching.
        var (value, message) = main.CapturePalette(old.Kind, old.Name);
        if (value == null)
        {
            status.Text = message;
            return message;
        }
        var existing = library.Find(old.Kind, old.Name);
        // If the palette is no longer in the library, nothing is committed and the status line is
        // left as it was.
        if (existing == null) return "";
        library.Palettes[library.Palettes.IndexOf(existing)] = value;
        main.CommitPalettes(library);
        Build();
        // The use count is read after the commit, from the new value.
        status.Text = Loc.T("« {0} » mise à jour : {1} réglage(s) de scène suivent.", value.Name, main.PaletteUses(value));
        return status.Text!;
    }

    private void Rename(Palette old)
    {
        var name = PromptName(Loc.T("Nouveau nom"), old.Name);
        // Cancel or an unchanged name does nothing.
        if (name == null || name == old.Name) return;
        var library = Copy();
        // Names must be unique within a kind; a clash leaves everything as it was.
        if (library.Find(old.Kind, name) != null)
        {
            status.Text = Loc.T("Une palette porte déjà ce nom."); return;
        }
        // Renames the palette in the copy, then the scene references in main, and only then
        // commits the library.
        library.Find(old.Kind, old.Name)!.Name = name;
        main.RenamePaletteRefs(old.Kind, old.Name, name);
        main.CommitPalettes(library);
        Build();
    }

    /// <summary>Remove a palette. The scene references already
    /// written are left as they are — they keep the values they had — so nothing visibly changes.</summary>
    private void Delete(Palette old)
    {
        var uses = main.PaletteUses(old);
        // Only an explicit Yes goes on; the line about scene uses is added only when there is at
        // least one.
        if (MessageBox.Show(this, Loc.T("Supprimer la palette « {0} » ?", old.Name) + (uses > 0 ? "\n" + Loc.T("Les {0} réglage(s) de scène qui l'utilisent gardent leurs valeurs actuelles.", uses) : ""), Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        var library = Copy();
        // Removes every palette of that kind whose name matches ignoring case, so names that
        // differ only by case go together.
        library.Palettes.RemoveAll(x => x.Kind == old.Kind && x.Name.Equals(old.Name, StringComparison.OrdinalIgnoreCase));
        main.CommitPalettes(library);
        Build();
    }

    /// <summary>
    /// Returns the trimmed text, or null when the dialog is closed without OK or the text is blank.
    /// </summary>
    private string? PromptName(string label, string initial)
    {
        var dialog = new Window
        {
            Owner = this, SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        DmxUi.Dress(dialog, Loc.T("Palettes"), MainWindow.AppIcon);
        var panel = new StackPanel { Margin = new Thickness(14) };
        panel.Children.Add(new TextBlock { Text = label, Foreground = DmxUi.Fg, Margin = new Thickness(0, 0, 0, 4) });
        var box = new TextBox { Text = initial, Width = 260 };
        panel.Children.Add(box);
        var ok = new Button { Content = "OK", IsDefault = true, Padding = new Thickness(14, 2, 14, 2), Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        // Setting DialogResult closes the dialog and makes ShowDialog return true; IsDefault lets
        // Enter do the same.
        ok.Click += (_, _) => { dialog.DialogResult = true; };
        panel.Children.Add(ok);
        dialog.Content = panel;
        // Focuses and selects the suggested name so typing replaces it.
        dialog.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        if (dialog.ShowDialog() != true) return null;
        return box.Text.Trim() is { Length: > 0 } name ? name : null;
    }
}
