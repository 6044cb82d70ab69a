/*
 * Draws a horizontal time strip for one trajectory and turns pointer input into calls on the
 * owning editor window. Render first recomputes the pixels-per-second scale from the current
 * width. It then draws the rail, the ruler ticks, the dashed hold spans, the numbered diamond keys
 * and the playhead triangle, reading the selected key and the playhead time from Owner. The
 * pointer handlers share the drag and scrub fields: pressing on a key selects it and may start a
 * drag, double-clicking elsewhere adds a key, and any other press scrubs until release. Without an
 * Owner the strip still draws but ignores input.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using DorviVex.Core;
using DorviVex.Core.Files;
using System;
using System.Linq;
namespace DorviVex.Mac;

/// <summary>Vue « bande montage » de l'éditeur de trajectoires : axe du temps, pastilles
/// cliquables, plages de maintien, triangle de tête de lecture. Lit et écrit l'éditeur à
/// travers son lien Owner.</summary>
public sealed class TrajectoryStrip : Avalonia.Controls.Control
{
    readonly Trajectory traj;
    public TrajectoryEditorWindow? Owner { get; init; }
    /// <summary>
    /// Pad is the left margin in pixels for time zero, MidY is the rail's vertical centre, and Half
    /// is the diamond half-size, which is also the base of the key hit radius.
    /// </summary>
    const double Pad = 16, MidY = 54, Half = 9; // un losange de ±9 px
    /// <summary>
    /// Render recomputes this through ComputePx each time, and the pointer handlers convert
    /// positions with the value the last render left.
    /// </summary>
    double pxPerSec = 40;

    public TrajectoryStrip(Trajectory traj)
    {
        this.traj = traj;
        ClipToBounds = true;
    }

    /// <summary>
    /// Visible time range in seconds, with a duration under 1 s counted as 1; a 10 s trajectory
    /// spans 10 × 1.08 + 0.5 = 11.3 s.
    /// </summary>
    double Span => Math.Max(1, traj.Duration) * 1.08 + 0.5; // 8 % de marge en sortie + 0,5 s
    double X(double t) => Pad + t * pxPerSec;
    double T(double x) => (x - Pad) / pxPerSec;
    /// <summary>
    /// Fits Span into the width minus both pads, with the width floored at 60 px and the scale at
    /// 24 px/s; a width of 500 and a Span of 11.3 give (500 − 32) / 11.3 ≈ 41.4 px/s. At the 24
    /// px/s floor the end of a long trajectory falls past the right edge and is clipped.
    /// </summary>
    void ComputePx() => pxPerSec = Math.Max(24, (Math.Max(60, Bounds.Width) - 2 * Pad) / Span);

    /// <summary>
    /// Picks the smallest listed step that yields about eight ticks or fewer; a Span of 11.3 gives
    /// a target of 1.41 and a step of 2. Spans above 480 s fall back to 60.
    /// </summary>
    static double NiceStep(double span)
    {
        double target = span / 8;
        foreach (var s in new[] { 0.1, 0.25, 0.5, 1, 2, 5, 10, 30, 60 })
            if (s >= target) return s;
        return 60;
    }

    public override void Render(DrawingContext ctx)
    {
        ComputePx();
        double w = Bounds.Width, h = Bounds.Height;
        // Filling the whole bounds, even with a transparent brush, makes the empty area
        // hit-testable, so clicks between keys still reach the pointer handlers.
        ctx.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
        if (w < 4) return;

        ctx.DrawLine(Rail, new Point(X(0), MidY), new Point(X(traj.Duration), MidY));

        // règle : graduations à pas « net »
        double step = NiceStep(Span);
        // Ticks stop at Span, or once a tick would land within 2 px of the right edge, whichever
        // comes first.
        for (double t = 0; t <= Span; t += step)
        {
            double x = X(t);
            if (x > w - 2) break;
            ctx.DrawLine(TickPen, new Point(x, 18), new Point(x, 26));
            ctx.DrawText(Text($"{t:0.#}s", Muted), new Point(x + 2, 4));
        }

        // zones de maintien : segment horizontal pointillé entre une clé et sa suivante
        for (int i = 0; i + 1 < traj.Keys.Count; i++)
            if (traj.Keys[i].Ease == "hold")
                ctx.DrawLine(HoldRail, new Point(X(traj.Keys[i].Time), MidY), new Point(X(traj.Keys[i + 1].Time), MidY));

        // pastilles
        int sel = Owner?.Current ?? -1;
        // Diamonds are drawn after the rails so they sit on top. The key whose index matches
        // Owner.Current is filled and labelled in orange, and the labels are 1-based.
        for (int i = 0; i < traj.Keys.Count; i++)
        {
            double x = X(traj.Keys[i].Time);
            bool current = i == sel;
            var g = new StreamGeometry();
            using (var c = g.Open())
            {
                c.BeginFigure(new Point(x, MidY - Half), true);
                c.LineTo(new Point(x + Half, MidY));
                c.LineTo(new Point(x, MidY + Half));
                c.LineTo(new Point(x - Half, MidY));
                c.EndFigure(true);
            }
            ctx.DrawGeometry(current ? Orange : KeyFill, KeyEdge, g);
            ctx.DrawText(Text((i + 1).ToString(), current ? Orange : Muted), new Point(x - 3, 66));
        }

        // tête de lecture
        double px = X(Owner?.Playhead ?? 0);
        // The line runs from the top pad to 4 px above the bottom edge, and the triangle drawn
        // next caps it at the ruler.
        ctx.DrawLine(PlayheadPen, new Point(px, Pad), new Point(px, h - 4));
        var t_ = new StreamGeometry();
        using (var c = t_.Open())
        {
            c.BeginFigure(new Point(px - 5, 12), true);
            c.LineTo(new Point(px + 5, 12));
            c.LineTo(new Point(px, 20));
            c.EndFigure(true);
        }
        ctx.DrawGeometry(PlayheadBrush, null, t_);
    }

    static FormattedText Text(string s, IBrush b)
        => new(s, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            Typeface.Default, 10, b);

    /// <summary>
    /// Returns the index of the key nearest to clickX within Half + 5 = 14 px, or -1 if none is
    /// that close. Because the test uses &lt;=, the later index wins a tie between overlapping
    /// keys.
    /// </summary>
    int KeyNear(double clickX)
    {
        int best = -1; double bestD = Half + 5;
        for (int i = 0; i < traj.Keys.Count; i++)
        {
            double d = Math.Abs(X(traj.Keys[i].Time) - clickX);
            if (d <= bestD) { bestD = d; best = i; }
        }
        return best;
    }

    /// <summary>
    /// The drag keeps the key object rather than its index, and StripMoved and StripDropped receive
    /// that same reference.
    /// </summary>
    TrajectoryKey? dragKey;
    double dragStartX;
    bool dragMoved, scrubbing;
    /// <summary>
    /// Starts at -2 so the first hover always differs from both -1 and any key index, which forces
    /// the tooltip to be set on the first move.
    /// </summary>
    int tipKey = -2;

    protected override void OnPointerPressed(Avalonia.Input.PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (Owner == null || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        double x = e.GetPosition(this).X;
        // Clicks in the left pad clamp to 0 s.
        double t = Math.Max(0, T(x));
        int k = KeyNear(x);
        // A key hit takes priority over a double-click, so double-clicking a diamond selects it
        // instead of adding a key. Capturing the pointer keeps move and release events arriving
        // after the cursor leaves the strip.
        if (k >= 0)
        {
            Owner.StripSelect(k);
            dragKey = traj.Keys[k]; dragStartX = x; dragMoved = false;
            e.Pointer.Capture(this);
        }
        else if (e.ClickCount == 2)
        {
            Owner.StripAdd(t);
        }
        else
        {
            scrubbing = true;
            e.Pointer.Capture(this);
            Owner.StripScrub(t);
        }
    }

    protected override void OnPointerMoved(Avalonia.Input.PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        double x = e.GetPosition(this).X;
        if (Owner == null) return;
        var dragged = dragKey;
        if (dragged != null)
        {
            // A 4 px dead zone stops a plain click from moving the key. Once it is exceeded,
            // dragMoved stays true and later moves are passed on even inside the zone.
            if (!dragMoved && Math.Abs(x - dragStartX) < 4) return; // un clic sur un losange n'est pas un déplacement
            dragMoved = true;
            // The time is rounded to 0.01 s and clamped at 0; x = 200 at 40 px/s gives (200 − 16)
            // / 40 = 4.6 s.
            Owner.StripMoved(dragged, Math.Max(0, Math.Round(T(x) * 100) / 100)); // pas de 0,01 s : pas de « clé à 19,601 s »
        }
        else if (scrubbing)
        {
            Owner.StripScrub(Math.Max(0, T(x)));
        }
        else
        {
            // While hovering, the resize cursor and the tooltip follow the key under the pointer,
            // and the tooltip is rewritten only when the hovered key changes.
            int k = KeyNear(x);
            Cursor = k >= 0 ? new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.SizeWestEast) : Avalonia.Input.Cursor.Default;
            if (k != tipKey) // pas de toggle par mouvement : l'infobulle reste stable
            {
                tipKey = k;
                if (k >= 0)
                {
                    var kk = traj.Keys[k];
                    ToolTip.SetTip(this, Loc.T("Clé {0} — t = {1:0.00} s ({2} cible(s))", k + 1, kk.Time, kk.State.Groups.Count));
                    ToolTip.SetIsOpen(this, true);
                }
                else
                {
                    ToolTip.SetIsOpen(this, false);
                    ToolTip.SetTip(this, null);
                }
            }
        }
    }

    protected override void OnPointerReleased(Avalonia.Input.PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // Capture is released on every release, whether or not a drag or a scrub was active.
        e.Pointer.Capture(null);
        if (dragKey != null)
        {
            var k = dragKey; dragKey = null;
            // Only a real drag is reported; a click with no movement just redraws so the new
            // selection colour shows.
            if (dragMoved) Owner?.StripDropped(k);
            else InvalidateVisual(); // clic simple : re-coloriser
        }
        scrubbing = false;
    }

    static readonly IBrush Muted = new SolidColorBrush(Color.FromRgb(154, 154, 165));
    static readonly IBrush Orange = new SolidColorBrush(Color.FromRgb(255, 159, 39));
    static readonly IBrush KeyFill = new SolidColorBrush(Color.FromRgb(108, 140, 200));
    static readonly IPen KeyEdge = new Pen(new SolidColorBrush(Color.FromRgb(34, 34, 40)));
    static readonly IPen Rail = new Pen(new SolidColorBrush(Color.FromRgb(58, 58, 68)), 3);
    static readonly IPen HoldRail = new Pen(Muted, 3, new DashStyle(new double[] { 2, 2 }, 0));
    static readonly IPen TickPen = new Pen(new SolidColorBrush(Color.FromRgb(85, 85, 96)));
    static readonly IBrush PlayheadBrush = new SolidColorBrush(Color.FromRgb(224, 80, 80));
    static readonly IPen PlayheadPen = new Pen(PlayheadBrush, 1.5);
}
