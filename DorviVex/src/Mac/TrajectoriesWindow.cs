/*
 * Shows the trajectory names held by a MacLyres library as plain strings and routes every action
 * to it by the selected name. Opening, duplicating and deleting are reachable by double-click, the
 * Delete or Backspace key, the context menu and the three bottom buttons, and all of them call the
 * same lyres methods. The creation button passes the fixtures returned by the picked callback. The
 * list re-reads the names whenever the library raises LibraryChanged, and it stops listening once
 * the window closes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using DorviVex.Core;

namespace DorviVex.Mac;

/// <summary>
/// Bibliothèque de « trajectoires ».
/// </summary>
public sealed class TrajectoriesWindow : Window
{
    private readonly MacLyres lyres;
    /// <summary>
    /// This is read on each click, so creation uses the fixtures checked at that moment rather than
    /// those checked when the window opened.
    /// </summary>
    private readonly Func<IReadOnlyCollection<string>> picked;
    private readonly ListBox list = new ListBox { MinHeight = 220 };

    public TrajectoriesWindow(MacLyres lyres, Func<IReadOnlyCollection<string>> picked)
    {
        this.lyres = lyres;
        this.picked = picked;
        Title = Loc.T("Trajectoires");
        Width = 360;
        Height = 420;
        MinWidth = 300;
        MinHeight = 300;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(30, 30, 36));
        FontSize = 13;

        // ── En-tête de colonne : couleur des blocs trajectoire sur la
        // timeline ──────────────────────────────────────────────────────
        var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        var swatch = new Border
        {
            Width = 10,
            Height = 10,
            CornerRadius = new CornerRadius(2),
            Background = new SolidColorBrush(Color.FromRgb(179, 114, 46)),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0)
        };
        ToolTip.SetTip(swatch, Loc.T("Couleur des blocs trajectoire sur la timeline"));
        header.Children.Add(swatch);
        header.Children.Add(new TextBlock { Text = Loc.T("Trajectoires"), Foreground = MacDialogs.Muted });

        list.Background = new SolidColorBrush(Color.FromRgb(38, 38, 44));
        // A double-tap while nothing is selected leaves Sel null, so nothing opens.
        list.DoubleTapped += async (_, _) =>
        {
            if (Sel is string n) await lyres.EditTrajectory(n);
        };
        list.KeyDown += async (_, e) =>
        {
            // Handled is set only when a name is selected, so the keys still pass on when the list
            // is empty or nothing is selected.
            if ((e.Key == Key.Delete || e.Key == Key.Back) && Sel is string n)
            {
                e.Handled = true;
                await lyres.DeleteTrajectory(n);
            }
        };

        // Menu contextuel : Ouvrir / Dupliquer… / Supprimer… agissent sur
        // l'élément sélectionné de la liste, par son nom.
        var ctx = new ContextMenu();
        var openItem = new MenuItem { Header = Loc.T("Ouvrir l'éditeur") };
        openItem.Click += async (_, _) =>
        {
            if (Sel is string n) await lyres.EditTrajectory(n);
        };
        var dupItem = new MenuItem { Header = Loc.T("Dupliquer…") };
        dupItem.Click += async (_, _) =>
        {
            if (Sel is string n)
            {
                // A null result leaves the selection unchanged; a non-null name is selected after
                // the list reloads.
                string? nn = await lyres.DuplicateTrajectory(n);
                if (nn != null) Select(nn);
            }
        };
        var delItem = new MenuItem { Header = Loc.T("Supprimer…") };
        delItem.Click += async (_, _) =>
        {
            if (Sel is string n) await lyres.DeleteTrajectory(n);
        };
        ctx.Items.Add(openItem);
        ctx.Items.Add(dupItem);
        ctx.Items.Add(delItem);
        list.ContextMenu = ctx;
        ToolTip.SetTip(list, Loc.T("Double-clic = ouvrir l'éditeur d'images clés ; glisser sur une piste = insérer ; Suppr = effacer"));
        // Items dragged from the list carry the "dsTraj" tag to the timeline.
        TimelineDrag.HookSource(list, "dsTraj", null);

        var add = new Button
        {
            Content = Loc.T("+ trajectoire (sélection)"),
            Margin = new Thickness(0, 6, 0, 0),
            Padding = new Thickness(6, 3),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        ToolTip.SetTip(add, Loc.T("Crée une trajectoire pour les lyres cochées : leur état actuel devient la première image clé, puis l'éditeur s'ouvre"));
        add.Click += async (_, _) => await lyres.CreateTrajectory(picked());

        // ── US 3.1 : boutons sous la liste, sur TOUTE la largeur (demande
        // utilisateur) — Ouvrir l'éditeur / Dupliquer / Supprimer, en
        // cohérence avec « + trajectoire » ci-dessus. ───────────────────
        var editBtns = new Avalonia.Controls.Primitives.UniformGrid { Columns = 3, Margin = new Thickness(0, 6, 0, 0) };
        // These actions match the context-menu handlers one for one, so a change to one path
        // should be made to the other too.
        foreach (var (label, act) in new (string, Func<Task>)[]
        {
            (Loc.T("Ouvrir l'éditeur"), async () =>
            {
                if (Sel is string n) await lyres.EditTrajectory(n);
            }),
            (Loc.T("Dupliquer…"), async () =>
            {
                if (Sel is string n)
                {
                    string? nn = await lyres.DuplicateTrajectory(n);
                    if (nn != null) Select(nn);
                }
            }),
            (Loc.T("Supprimer…"), async () =>
            {
                if (Sel is string n) await lyres.DeleteTrajectory(n);
            })
        })
        {
            var b = new Button
            {
                Content = label,
                Margin = new Thickness(0, 0, 4, 0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };
            b.Click += async (_, _) => await act();
            editBtns.Children.Add(b);
        }

        // In a DockPanel the last child fills the space that remains, so the list is added last.
        // Because add is docked to the bottom before editBtns, add sits at the very bottom with
        // the edit row above it.
        var dock = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(add, Dock.Bottom);
        DockPanel.SetDock(editBtns, Dock.Bottom);
        dock.Children.Add(header);
        dock.Children.Add(add);
        dock.Children.Add(editBtns);
        dock.Children.Add(list);
        Content = dock;

        lyres.LibraryChanged += Refresh;
        // Unsubscribing on close stops the library from refreshing, and holding on to, a window
        // that is gone.
        Closed += (_, _) => lyres.LibraryChanged -= Refresh;
        Refresh();
    }

    private string? Sel => list.SelectedItem as string;

    private void Select(string name)
    {
        // Reloading first puts a name that was just created into ItemsSource, so that the
        // selection can land on it.
        Refresh();
        list.SelectedItem = name;
    }

    public void Refresh()
    {
        // Replacing ItemsSource drops the selection, so it is captured beforehand. If "A" is
        // selected and then deleted, the new names lack "A" and the list is left with no
        // selection.
        string? sel = Sel;
        var names = lyres.TrajectoryNames();
        list.ItemsSource = names;
        if (sel != null && names.Contains(sel)) list.SelectedItem = sel;
    }
}
