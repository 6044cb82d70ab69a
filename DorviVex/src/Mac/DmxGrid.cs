/*
 * Draws one universe as a 32-column by 16-row grid. Each cell is filled with one of 64 precomputed
 * shades of its value and labelled with its channel number and value. SetValues and SetInfo store
 * data and request a redraw, and Render reads the values, the forced mask and
 * DmxChannelInfo.Owner. Pointer moves update the hovered cell and raise HoverChanged, and a left
 * double-click raises CellActivated with the 0-based cell index.
 */
using System;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using DorviVex.Core;

namespace DorviVex.Mac;

/// <summary>
/// Vue DMX : 512 valeurs 0-255 en tableau 16×32, la valeur teinte le fond de sa case
/// (sombre → bleu clair). Rendu en Control custom plutôt qu'en 512 TextBlock.
/// </summary>
public sealed class DmxGrid : Avalonia.Controls.Control
{
    /// <summary>
    /// 32 times 16 is 512, one cell per channel. Cell i sits at row i / 32, column i % 32.
    /// </summary>
    public const int Cols = 32, Rows = 16;

    private static readonly IBrush Bg = new SolidColorBrush(Color.FromRgb(22, 22, 28));
    private static readonly IBrush Text = new SolidColorBrush(Color.FromRgb(232, 232, 238));
    private static readonly IBrush TextDim = new SolidColorBrush(Color.FromRgb(106, 106, 118));
    private static readonly IBrush TextOnBright = new SolidColorBrush(Color.FromRgb(16, 20, 28));
    private static readonly IBrush TextDimOnBright = new SolidColorBrush(Color.FromRgb(30, 64, 82));
    private static readonly IPen FixtureEdge = new Pen(new SolidColorBrush(Color.FromRgb(74, 90, 122)), 1);
    private static readonly IPen ForcedEdge = new Pen(new SolidColorBrush(Color.FromRgb(255, 159, 39)), 2);
    private static readonly IPen HoverEdge = new Pen(Brushes.White, 1.5);

    /// <summary>valeur → pinceau : 64 paliers (évite 512 brushes alloués par image).</summary>
    private static readonly IBrush[] Levels = Enumerable.Range(0, 64).Select(i =>
    {
        // k runs from 0 to 1, so shade 0 is RGB(34,36,44) and shade 63 is RGB(48,184,232).
        double k = i / 63.0;
        return new SolidColorBrush(
            Color.FromRgb((byte)(0x22 + k * 14), (byte)(0x24 + k * 148), (byte)(0x2C + k * 188))) as IBrush;
    }).ToArray();

    /// <summary>
    /// Private copy of the last 512 values. Callers' arrays are copied in and never kept.
    /// </summary>
    private readonly byte[] values = new byte[512];
    /// <summary>
    /// Null means no forced channels. Otherwise it holds a cloned mask whose true entries get a
    /// thicker outline.
    /// </summary>
    private bool[]? forced;
    private DmxChannelInfo info = new();
    /// <summary>
    /// Holds -1 when the pointer is outside the grid.
    /// </summary>
    private int hover = -1;

    public bool Percent { get; set; }
    public event Action<int>? HoverChanged;
    public event Action<int>? CellActivated;

    public DmxGrid()
    {
        ClipToBounds = true;
        PointerMoved += (_, e) => SetHover(CellAt(e.GetPosition(this)));
        PointerExited += (_, _) => SetHover(-1);
        PointerPressed += (_, e) =>
        {
            // Only a left-button double click on a cell counts. A click outside the grid gives -1
            // and raises nothing.
            if (e.ClickCount == 2 && e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                if (CellAt(e.GetPosition(this)) is var c && c >= 0) CellActivated?.Invoke(c);
        };
    }

    public void SetInfo(DmxChannelInfo i) { info = i; InvalidateVisual(); }

    public void SetValues(byte[] v, bool[]? forcedMask)
    {
        // Redraws only when something changed: the mask appearing or disappearing, differing mask
        // contents, or any of the first 512 values differing. v must hold at least 512 bytes.
        if (((forcedMask == null) != (forced == null) || (forcedMask != null && !forcedMask.AsSpan().SequenceEqual(forced!))
             || !v.AsSpan(0, 512).SequenceEqual(values)))
        {
            Array.Copy(v, values, 512);
            forced = forcedMask is null ? null : (bool[])forcedMask.Clone();
            InvalidateVisual();
        }
    }

    public void Refresh() => InvalidateVisual();

    private int CellAt(Point p)
    {
        // Example: a 640×320 control gives 20-pixel cells, so the point (45, 10) is column 2, row
        // 0, index 2, shown as channel 3. Points right of or below the grid give -1.
        double cw = Bounds.Width / Cols, ch = Bounds.Height / Rows;
        if (cw <= 0 || ch <= 0 || p.X < 0 || p.Y < 0) return -1;
        int c = (int)(p.X / cw), r = (int)(p.Y / ch);
        return c >= Cols || r >= Rows ? -1 : r * Cols + c;
    }

    private void SetHover(int c)
    {
        // Ignoring an unchanged cell keeps pointer moves from redrawing and raising HoverChanged
        // every time.
        if (c == hover) return;
        hover = c;
        InvalidateVisual();
        HoverChanged?.Invoke(c);
    }

    public override void Render(DrawingContext dc)
    {
        double w = Bounds.Width, h = Bounds.Height;
        double cw = w / Cols, ch = h / Rows;
        dc.FillRectangle(Bg, new Rect(0, 0, w, h));
        // Below 4 pixels per cell, only the background is drawn.
        if (cw < 4 || ch < 4) return;
        // Font sizes follow cell height within limits: 20-pixel cells give 7 and 8 points, and
        // 40-pixel cells give 10 and 14.
        double numSize = Math.Clamp(ch * 0.26, 7, 10), valSize = Math.Clamp(ch * 0.38, 8, 14);

        for (int i = 0; i < 512; i++)
        {
            // The 1-pixel inset on each side leaves a gap between cells.
            var rect = new Rect(i % Cols * cw + 1, i / Cols * ch + 1, cw - 2, ch - 2);
            // Maps 0–255 onto 0–63: 255 gives 63, and 128 gives 31.
            dc.FillRectangle(Levels[values[i] * 63 / 255], rect);

            if (info.Owner[i] != 0)   // bordure d'appareil : pas de bord vers un voisin de même appareil
            {
                int o = info.Owner[i];
                // Side edges are drawn only where the row ends or the neighbour has another owner,
                // so a fixture reads as one block per row. Top and bottom edges are always drawn.
                bool left = i % Cols == 0 || info.Owner[i - 1] != o;
                bool right = i % Cols == Cols - 1 || info.Owner[i + 1] != o;
                if (left) dc.DrawLine(FixtureEdge, rect.TopLeft, rect.BottomLeft);
                if (right) dc.DrawLine(FixtureEdge, rect.TopRight, rect.BottomRight);
                dc.DrawLine(FixtureEdge, rect.TopLeft, rect.TopRight);
                dc.DrawLine(FixtureEdge, rect.BottomLeft, rect.BottomRight);
            }
            if (forced is { } f && f[i]) dc.DrawRectangle(null, ForcedEdge, rect);
            if (i == hover) dc.DrawRectangle(null, HoverEdge, rect);

            // Above 150 the fill is light, so dark text brushes are used.
            bool bright = values[i] > 150;
            var num = new FormattedText((i + 1).ToString(CultureInfo.InvariantCulture),
                CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Typeface.Default,
                numSize, bright ? TextDimOnBright : TextDim);
            dc.DrawText(num, new Point(rect.Left + 2, rect.Top + 1));
            // Percent mode rounds, so 128 shows 50 and 255 shows 100. A zero value is always drawn
            // dim.
            var val = new FormattedText(
                Percent ? Math.Round(values[i] * 100.0 / 255).ToString(CultureInfo.InvariantCulture)
                        : values[i].ToString(CultureInfo.InvariantCulture),
                CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Typeface.Default,
                valSize, values[i] == 0 ? TextDim : bright ? TextOnBright : Text);
            // The value is right-aligned at the bottom of the cell, opposite the channel number at
            // the top left.
            dc.DrawText(val, new Point(rect.Right - val.Width - 3, rect.Bottom - val.Height - 1));
        }
    }
}
