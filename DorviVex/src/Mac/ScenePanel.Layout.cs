/*
 * Moves one fixed set of scene controls between two layouts without recreating them, so their
 * event handlers stay attached. Arrange detaches every control with Take, empties this panel and
 * PropsView, and applies the sizes, labels and visibility for the current mode. It then hands off
 * to ArrangeNarrow or ArrangeWide, which build new container panels around the same controls. The
 * Wide, SplitProps and NarrowWidth setters trigger a rearrangement only when their value actually
 * changes. SetTool keeps the plan tool toggles exclusive and reports the active tool, and
 * BuildFixtureBox fills the lamp editor and commits each edit.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using DorviVex.Core.Render;

namespace DorviVex.Mac;

/// <summary>
/// Panneau de la vue scène : outils de visée des lyres, liste de la sélection et propriétés.
/// Deux organisations : panneau latéral étroit avec défilement, ou grande fenêtre (outils de
/// lyre dans une barre à part, propriétés en colonnes). Le contenu s'y replace sans
/// reconstruction, les contrôles étant réunis dans ce panneau.
/// </summary>
public sealed partial class ScenePanel : DockPanel
{
    /// <summary>
    /// Assigning the same value again does nothing; any real change rebuilds the whole layout
    /// through Arrange.
    /// </summary>
    public bool Wide                                   // organisation en grande fenêtre ou mobile
    {
        get => wide;
        set
        {
            if (wide == value) return;
            wide = value;
            Arrange();
        }
    }
    /// <summary>
    /// Only ArrangeWide reads this flag, so in narrow mode the value is just stored and takes
    /// effect the next time Wide becomes true.
    /// </summary>
    public bool SplitProps                             // propriétés dépliées à gauche sur grand écran
    {
        get => splitProps;
        set
        {
            if (splitProps == value) return;
            splitProps = value;
            if (wide) Arrange();
        }
    }

    public double NarrowWidth                          // largeur du panneau latéral (mode mobile)
    {
        get => narrowWidth;
        set
        {
            // Changes under half a pixel are ignored, so 300 followed by 300.3 keeps 300. In wide
            // mode the value is only stored, and ArrangeNarrow applies it later.
            if (Math.Abs(narrowWidth - value) < 0.5) return;
            narrowWidth = value;
            if (!wide) Width = value;
        }
    }

    // Détache un contrôle du panneau qui le contient pour le replacer ailleurs.
    private static T Take<T>(T c) where T : Control
    {
        // A control can have only one parent, so it must be detached before being added elsewhere.
        // Panels, content controls and decorators are released; a control under any other kind of
        // parent is left where it is. The same control is returned.
        switch (c.Parent)
        {
            case Panel p: p.Children.Remove(c); break;
            case ContentControl cc: cc.Content = null; break;
            case Decorator d: d.Child = null; break;
        }
        return c;
    }

    // Met les contrôles de la scène en place selon l'organisation courante : panneau latéral
    // étroit, ou grande fenêtre avec propriétés en colonnes. Aucun contrôle n'est recréé :
    // on déplace les mêmes, les signaux d'interface restent attachés.
    private void Arrange()
    {
        // Taking the lyre tools also empties LyreTools, because it is their panel parent in wide
        // mode. calibrateTool is detached here but ArrangeNarrow never re-adds it, so it appears
        // only in the wide layout.
        foreach (Control c in new Control[] {
            modeBanner, header, triggerBox, trow, frow, lrow, rrow, noteBox, extraBox, selHead, tree, selLabel,
            dimBox, colourBox, paletteBox, posBox, zoomBox, strobeBox, extraLabel, extraPanel, lyresCaption,
            aimTool, faceHeight, aimZoom, zoneTool, calibrateTool, venuePalBox, finalBox, venueBox, footnote }) 
            Take(c);
        // Drops the containers built by the previous pass (ScrollViewer or editRoot); their
        // controls were already taken out, so nothing is lost.
        Children.Clear();
        PropsView.Children.Clear();
        // Colour swatches are smaller in wide mode, 30×22 with a 4-pixel gap, against 40×32 with a
        // 6-pixel gap in the sidebar.
        foreach (Button b in swatchButtons)
        {
            b.Width = wide ? 30 : 40;
            b.Height = wide ? 22 : 32;
            b.Margin = new Thickness(0, 0, wide ? 4 : 6, wide ? 4 : 6);
        }
        paletteImg.Height = wide ? 96 : 84;
        // Wide mode uses short labels because the tools sit in a toolbar. The tooltip keeps the
        // full face-height wording in both modes.
        aimTool.Content = wide ? DorviVex.Core.Loc.T("Viser") : DorviVex.Core.Loc.T("Viser : clic sur le plan");
        zoneTool.Content = wide ? DorviVex.Core.Loc.T("Zone") : DorviVex.Core.Loc.T("Zone : tirer un rectangle");
        faceHeight.Content = wide ? DorviVex.Core.Loc.T("visage 1,70 m") : DorviVex.Core.Loc.T("Viser à hauteur de visage (1,70 m)");
        ToolTip.SetTip(faceHeight, DorviVex.Core.Loc.T("Viser à hauteur de visage (1,70 m)"));
        foreach (Control tool in new Control[] { aimTool, zoneTool, calibrateTool })
        {
            tool.HorizontalAlignment = wide ? HorizontalAlignment.Left : HorizontalAlignment.Stretch;
            // Only templated controls expose FontSize and Padding, which is why the tools are
            // type-checked first.
            if (tool is TemplatedControl t)
            {
                t.FontSize = wide ? 11 : 14;
                t.Padding = wide ? new Thickness(6, 1) : new Thickness(8, 5);
            }
        }
        aimTool.Margin = wide ? new Thickness(6, 0, 0, 0) : new Thickness(0);
        zoneTool.Margin = wide ? new Thickness(3, 0, 0, 0) : new Thickness(0);
        calibrateTool.Margin = wide ? new Thickness(6, 0, 0, 0) : new Thickness(0);
        foreach (CheckBox cb in new[] { aimZoom, faceHeight })
        {
            cb.FontSize = wide ? 11 : 14;
            cb.Margin = wide ? new Thickness(8, 0, 0, 0) : new Thickness(0);
            cb.VerticalAlignment = VerticalAlignment.Center;
        }
        // In the sidebar the lists are capped at 320 and 220 pixels so they don't stretch the
        // scrolling column; in wide mode they take the full column height.
        tree.MaxHeight = wide ? double.PositiveInfinity : 320;
        finalList.MaxHeight = wide ? double.PositiveInfinity : 220;
        // Captions above the controls show only in the sidebar, and compact inline labels only in
        // wide mode; exactly one set is visible.
        foreach (var c in new TextBlock[] { dimCaption, colourCaption, zoomCaption, strobeCaption })
            c.IsVisible = !wide;
        foreach (var c in new TextBlock[] { dimLabel, zoomLabel, strobeLabel })
            c.IsVisible = wide;
        foreach (TextBlock cap in new TextBlock[] { noteCaption, extraCaption })
        {
            // Docking the captions left in wide mode puts them beside their fields to save height.
            DockPanel.SetDock(cap, wide ? Dock.Left : Dock.Top);
            cap.Margin = wide ? new Thickness(0, 6, 6, 0) : new Thickness(0, 6, 0, 0);
        }
        note.Height = extra.Height = wide ? 30 : 44;
        modeBanner.Padding = wide ? new Thickness(8, 2) : new Thickness(8, 4);

        if (wide) ArrangeWide();
        else ArrangeNarrow();
    }

    private void ArrangeNarrow()
    {
        // Restores the fixed sidebar width, which ArrangeWide replaces with NaN.
        Width = narrowWidth;
        Margin = new Thickness(0, 0, 8, 0);
        // Puts trow back inside triggerBox; in wide mode it is wrapped in a new panel with its own
        // trigger label instead.
        triggerBox.Children.Add(trow);                   // sous le titre
        header.FontSize = 16;
        header.Margin = new Thickness();
        foreach (var rowbox in new[] { frow, lrow, rrow })
            rowbox.Margin = new Thickness();
        extraLabel.Margin = new Thickness(0, 6, 0, 0);
        selLabel.Margin = new Thickness();
        var col = new StackPanel { Spacing = 8, Margin = new Thickness(12) };
        // The order of this list is the top-to-bottom order in the sidebar. calibrateTool is not
        // in it.
        foreach (Control c in new Control[] {
            modeBanner, header, triggerBox, frow, lrow, rrow, noteBox, extraBox, selHead, tree, selLabel,
            dimBox, colourBox, paletteBox, posBox, zoomBox, strobeBox, extraLabel, extraPanel, lyresCaption,
            aimTool, faceHeight, aimZoom, zoneTool, venuePalBox, finalBox, venueBox, footnote })
            col.Children.Add(c);
        Children.Add(new ScrollViewer { Content = col });
    }

    private void ArrangeWide()
    {
        // NaN lets the panel size to the space its parent gives it instead of a fixed width.
        Width = double.NaN;
        Margin = new Thickness(0);
        // The aiming tools move into LyreTools, which is shown outside this panel's own layout.
        LyreTools.Children.Add(aimTool);
        LyreTools.Children.Add(zoneTool);               // dans la barre des outils de lyre (grand écran)
        LyreTools.Children.Add(aimZoom);
        LyreTools.Children.Add(faceHeight);
        LyreTools.Children.Add(calibrateTool);
        // The trigger row and the three flag rows flow horizontally, each with an 18-pixel right
        // margin, and wrap to a new line when the window is too narrow.
        var row1 = new WrapPanel { Orientation = Orientation.Horizontal };
        var trigger = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 0, 18, 4) };
        trigger.Children.Add(new TextBlock
        {
            Text = DorviVex.Core.Loc.T("Déclenchement :"),
            VerticalAlignment = VerticalAlignment.Center, FontSize = 12, Foreground = Brushes.Gray
        });
        trigger.Children.Add(trow);
        row1.Children.Add(trigger);
        foreach (StackPanel rowbox in new[] { frow, lrow, rrow })
        {
            rowbox.Margin = new Thickness(0, 0, 18, 4);
            row1.Children.Add(rowbox);
        }
        // Two equal star columns with a 12-pixel gap between them; extraBox goes into the third
        // column, after the gap.
        var noteRow = new Grid
            { ColumnDefinitions = new ColumnDefinitions("*,12,*") };
        Grid.SetColumn(extraBox, 2);
        noteRow.Children.Add(noteBox);
        noteRow.Children.Add(extraBox);
        var modeRow = new StackPanel { Spacing = 2 };
        modeRow.Margin = new Thickness(0, 0, 0, 8);
        // With SplitProps, row1 and the note row move to PropsView and the top row keeps only the
        // banner. Otherwise all three stack in the top row.
        if (splitProps)
        {
            var left = new StackPanel { Spacing = 2 };
            left.Children.Add(row1);
            left.Children.Add(noteRow);
            PropsView.Children.Add(left);
            modeRow.Children.Add(modeBanner);
        }
        else
        {
            modeRow.Children.Add(modeBanner);
            modeRow.Children.Add(row1);
            modeRow.Children.Add(noteRow);
        }
        DockPanel.SetDock(modeRow, Dock.Top);
        // The fixed widths total 1410 pixels. The outer ScrollViewer scrolls horizontally, and its
        // vertical scrolling is disabled so each column gets the full height and scrolls on its
        // own.
        var cols = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("220,440,240,260,250"),
        };
        DockPanel selCol = new DockPanel();
        // A DockPanel gives its last child the remaining space, so tree, added last, fills the
        // height between the header and the label.
        DockPanel.SetDock(selHead, Dock.Top);
        DockPanel.SetDock(selLabel, Dock.Bottom);
        selLabel.Margin = new Thickness(0, 4, 0, 0);
        selCol.Children.Add(selHead);
        selCol.Children.Add(selLabel);
        selCol.Children.Add(tree);
        AddColumn(cols, 0, selCol, false);               // pas de défilement : la liste prend toute la hauteur
        // 250 plus the 160-pixel gel panel and its 14-pixel margin make 424. That fits within the
        // 440 column less its own 14-pixel left margin (426).
        var carac = new StackPanel { Spacing = 4, Width = 250 };
        foreach (Control c in new Control[] { dimBox, colourBox, posBox, zoomBox, strobeBox })
            carac.Children.Add(c);
        var gelPanel = new StackPanel { Spacing = 4, Width = 160, Margin = new Thickness(14, 0, 0, 0) };
        foreach (Control c in new Control[] { paletteBox, venuePalBox })
            gelPanel.Children.Add(c);
        var caracCol = new StackPanel { Orientation = Orientation.Horizontal };
        caracCol.Children.Add(carac);
        caracCol.Children.Add(gelPanel);
        StackPanel props = new StackPanel();
        props.Children.Add(caracCol);
        AddColumn(cols, 1, props, true);
        StackPanel extraCol = new StackPanel { Spacing = 2 };
        extraLabel.Margin = new Thickness(0);
        extraCol.Children.Add(extraLabel);
        extraCol.Children.Add(extraPanel);
        AddColumn(cols, 2, extraCol, true);
        AddColumn(cols, 3, finalBox, true);
        StackPanel venueCol = new StackPanel { Spacing = 6 };
        venueCol.Children.Add(venueBox);
        venueCol.Children.Add(footnote);
        AddColumn(cols, 4, venueCol, true);
        var scroll = new ScrollViewer
        {
            Content = cols,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
        };
        var editRoot = new DockPanel();
        editRoot.Margin = new Thickness(10, 8, 10, 6);
        // modeRow is docked top; scroll, added last, fills what remains.
        editRoot.Children.Add(modeRow);
        editRoot.Children.Add(scroll);
        Children.Add(editRoot);
    }

    /// <summary>
    /// When scroll is true the content is wrapped in a vertically scrolling viewer. Every column
    /// after the first gets a 14-pixel left gap.
    /// </summary>
    private static void AddColumn(Grid cols, int i, Control content, bool scroll)
    {
        Control column = scroll ? new ScrollViewer
        {
            Content = content,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
        } : content;
        column.Margin = new Thickness(i == 0 ? 0 : 14, 0, 0, 0);
        Grid.SetColumn(column, i);
        cols.Children.Add(column);
    }

    /// <summary>
    /// Checks only the toggle matching t and unchecks the others; with None, all are unchecked. The
    /// reported tool is recomputed from the buttons, so a value outside these five is reported as
    /// None.
    /// </summary>
    public void SetTool(PlanView.Tool t)
    {
        foreach ((ToggleButton b, PlanView.Tool which) in new (ToggleButton, PlanView.Tool)[] {
                (aimTool, PlanView.Tool.Aim), (zoneTool, PlanView.Tool.Zone),
                (moveTool, PlanView.Tool.Move), (selectTool, PlanView.Tool.Select),
                (orientTool, PlanView.Tool.Orient) })
            b.IsChecked = which == t;
        ToolChanged?.Invoke(CurrentTool);
    }

    /// <summary>
    /// Takes the first checked toggle in the order Aim, Zone, Move, Select, Orient, or None if none
    /// is checked.
    /// </summary>
    private PlanView.Tool CurrentTool => aimTool.IsChecked == true ? PlanView.Tool.Aim
        : zoneTool.IsChecked == true ? PlanView.Tool.Zone : moveTool.IsChecked == true ? PlanView.Tool.Move
        : selectTool.IsChecked == true ? PlanView.Tool.Select : orientTool.IsChecked == true ? PlanView.Tool.Orient
        : PlanView.Tool.None;

    // Le panneau des caractéristiques d'une lyre : hauteur, orientation, inclinaison et états.
    private void BuildFixtureBox()
    {
        // Each row gets a fixed 120-pixel gray label, so the editors line up vertically.
        StackPanel Line(string label, Control l)
        {
            StackPanel row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            row.Children.Add(new TextBlock
            {
                Text = label, Width = 120, VerticalAlignment = VerticalAlignment.Center, FontSize = 12, Foreground = Brushes.Gray
            });
            row.Children.Add(l);
            return row;
        }
        fixtureBox.Children.Add(fixtureTitle);
        fixtureBox.Children.Add(Line(DorviVex.Core.Loc.T("Hauteur (m)"), fxHeight));
        fixtureBox.Children.Add(Line(DorviVex.Core.Loc.T("Orient. (°)"), fxYaw));
        fixtureBox.Children.Add(Line(DorviVex.Core.Loc.T("Inclin. (°)"), fxPitch));
        orientTool.Content = DorviVex.Core.Loc.T("Orienter : clic sur l'endroit à éclairer");
        fixtureBox.Children.Add(orientTool);
        Button clear = new Button { Content = DorviVex.Core.Loc.T("↺ déduire"), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center };
        ToolTip.SetTip(clear, DorviVex.Core.Loc.T("Efface l'orientation : la simulation reprend sa supposition (vers le milieu du plateau)."));
        // Does nothing without a selected lamp. It clears the orientation, signals the change,
        // then reloads the fields through ShowFixture so they show the cleared state.
        clear.Click += (_, _) =>
        {
            if (fixture == null) return;
            FixtureAim.ClearOrientation(fixture);
            FixtureChanged();
            ShowFixture(fixture);
        };
        fixtureBox.Children.Add(clear);
        Button calib = new Button { Content = DorviVex.Core.Loc.T("Calibrer…"), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center };
        calib.Click += (_, _) => Calibrate?.Invoke();
        fixtureBox.Children.Add(calib);
        fxUpright.Content = DorviVex.Core.Loc.T("Posé au sol (tête en haut)");
        fxNoDir.Content = DorviVex.Core.Loc.T("Sans direction (pas de faisceau)");
        fxInvisible.Content = DorviVex.Core.Loc.T("Invisible (hors du plan et de la simulation)");
        fxOut.Content = DorviVex.Core.Loc.T("En panne");
        // Click is raised by user interaction, not by setting IsChecked in code, so filling the
        // boxes from a lamp does not commit it back.
        foreach (CheckBox c in new[] { fxUpright, fxNoDir, fxInvisible, fxOut })
        {
            fixtureBox.Children.Add(c);
            c.Click += (_, _) => CommitFixture();
        }
        // Every change to height, yaw or pitch commits the lamp straight away.
        foreach (NumericUpDown n in new[] { fxHeight, fxYaw, fxPitch })
            n.ValueChanged += (_, _) => CommitFixture();
    }

}
