/*
 * A WPF thumb that resizes one grid row as it is dragged, by writing an absolute pixel height to
 * that row. The new height is clamped between the row's MinHeight and MaxHeightPx, then, inside a
 * Grid, to the space the other rows leave. The constructor gives the thumb a plain Border template
 * that shows its Background.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace DorviVex.App;

/// <summary>
/// Draggable splitter between rows. Coerced by Target.MinHeight.
/// </summary>
public sealed class RowSplitter : Thumb
{
    public RowDefinition? Target { get; set; }
    public double MaxHeightPx { get; set; } = 2000;

    public RowSplitter()
    {
        Cursor = Cursors.SizeNS;
        Background = new SolidColorBrush(Color.FromRgb(42, 42, 50));
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Stretch;

        var border = new FrameworkElementFactory(typeof(Border));
        border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background")
        {
            RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
        });
        Template = new ControlTemplate(typeof(Thumb)) { VisualTree = border };

        DragDelta += OnDrag;
    }

    private void OnDrag(object sender, DragDeltaEventArgs e)
    {
        if (Target == null) return;

        // Star and Auto heights have no usable pixel Value, so the rendered height is used
        // instead.
        var currentHeight = Target.Height.IsAbsolute ? Target.Height.Value : Target.ActualHeight;
        // Dragging down shrinks the row: 300 px dragged 20 px down gives 280.
        var newHeight = currentHeight - e.VerticalChange;
        newHeight = Math.Clamp(newHeight, Math.Max(0, Target.MinHeight), MaxHeightPx);

        if (Parent is Grid g)
        {
            double usedAbs = 0, usedMinStar = 0;
            foreach (var r in g.RowDefinitions)
            {
                if (r == Target) continue;
                if (r.Height.IsStar) usedMinStar += r.MinHeight;
                else usedAbs += r.ActualHeight;
            }
            // Non-star rows count at their rendered size and star rows at their minimum.
            var avail = g.ActualHeight - usedAbs - usedMinStar;
            // MinHeight still wins when avail is smaller.
            newHeight = Math.Min(newHeight, Math.Max(Target.MinHeight, avail));
        }

        Target.Height = new GridLength(newHeight);
    }
}
