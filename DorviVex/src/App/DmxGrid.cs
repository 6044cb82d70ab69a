/*
 * Draws a 32 × 16 grid of DMX channel cells directly in OnRender, and keeps its own copy of the
 * 512 values and of the potentiometer mask. The owner sets fixture ownership with SetInfo and
 * pushes values with SetValues. Each call that changes something invalidates the visual, and
 * Refresh redraws after a display option such as Percent changes. Mouse handlers turn the pointer
 * position into a cell index with CellAt, track the hovered cell and raise HoverChanged. A
 * double-click on a cell raises CellActivated with its 0-based index.
 */
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace DorviVex.App;

/// <summary>
/// 512 cases dans l'ordre SMPTE (canal n = case n), en grille de 32 colonnes.
/// Couleur de fond = brillance (sombre → cyan), numéro en clair, valeur en
/// clair/sombre selon le fond ; bord bleu = canaux d'un même fixture, bord
/// orange = pris par un potentiomètre. Tout est dessiné en OnRender (texte :
/// FormattedText) plutôt que par 512 contrôles.
/// </summary>
public sealed class DmxGrid : FrameworkElement
{
    /// <summary>
    /// Cols × Rows gives exactly the 512 channels of one universe, and the cell index is row * Cols
    /// + col.
    /// </summary>
    public const int Cols = 32, Rows = 16;

    private static readonly Brush Bg = Frozen(new SolidColorBrush(Color.FromRgb(0x16, 0x16, 0x1C)));
    private static readonly Brush Text = Frozen(new SolidColorBrush(Color.FromRgb(0xE8, 0xE8, 0xEE)));
    private static readonly Brush TextDim = Frozen(new SolidColorBrush(Color.FromRgb(0x6A, 0x6A, 0x76)));
    private static readonly Brush TextOnBright = Frozen(new SolidColorBrush(Color.FromRgb(0x10, 0x14, 0x1C)));
    private static readonly Brush TextDimOnBright = Frozen(new SolidColorBrush(Color.FromRgb(0x1E, 0x40, 0x52)));
    private static readonly Pen FixtureEdge = Frozen(new Pen(
        new SolidColorBrush(Color.FromRgb(0x4A, 0x5A, 0x7A)), 1));
    private static readonly Pen ForcedEdge = Frozen(new Pen(
        new SolidColorBrush(Color.FromRgb(0xFF, 0x9F, 0x27)), 2));
    private static readonly Pen HoverEdge = Frozen(new Pen(Brushes.White, 1.5));
    /// <summary>
    /// These are 64 brightness steps from near-black to cyan: t = 0 gives (0x22, 0x24, 0x2C) and t
    /// = 1 gives (0x30, 0xB8, 0xE8). OnRender indexes this array with value * 63 / 255.
    /// </summary>
    private static readonly Brush[] Levels = Enumerable.Range(0, 64).Select(i =>
    {
        double t = i / 63.0;
        return Frozen(new SolidColorBrush(Color.FromRgb(
            (byte)(0x22 + t * 0x0E), (byte)(0x24 + t * 0x94), (byte)(0x2C + t * 0xBC))));
    }).ToArray();
    private static readonly Typeface Face = new("Segoe UI");

    public bool Percent { get; set; }

    public event Action<int>? HoverChanged;

    /// <summary>Double-clic sur une case — pour ouvrir un potentiomètre dessus.</summary>
    public event Action<int>? CellActivated;

    /// <summary>
    /// Freezes a brush or pen and returns it, so each static field above can be initialised in a
    /// single expression.
    /// </summary>
    private static T Frozen<T>(T f) where T : Freezable { f.Freeze(); return f; }

    private byte[] values = new byte[512];
    private DmxChannelInfo info = new();
    /// <summary>
    /// Null means no channel is taken; otherwise it holds a private copy of the mask, one flag per
    /// channel.
    /// </summary>
    private bool[] forced;
    /// <summary>
    /// Index of the cell under the mouse, or -1 when there is none.
    /// </summary>
    private int hover = -1;

    public DmxGrid()
    {
        MouseMove += (_, e) => SetHover(CellAt(e.GetPosition(this)));
        MouseLeave += (_, _) => SetHover(-1);
        MouseLeftButtonDown += (_, e) =>
        {
            if (e.ClickCount == 2 && CellAt(e.GetPosition(this)) is int c && c >= 0)
                CellActivated?.Invoke(c);
        };
    }

    public void SetInfo(DmxChannelInfo i) { info = i; InvalidateVisual(); }

    public void SetValues(byte[] v, bool[] forcedMask)
    {
        // The redraw is skipped when nothing changed: both masks are null, or both hold the same
        // flags, and the first 512 values are equal. v must hold at least 512 bytes, because
        // AsSpan(0, 512) throws otherwise.
        if ((forcedMask == null) == (forced == null)
            && (forcedMask == null || forcedMask.AsSpan().SequenceEqual(forced))
            && v.AsSpan(0, 512).SequenceEqual(values)) return;
        Array.Copy(v, values, 512);
        // The mask is cloned so that a later change to the caller's array cannot alter what is
        // drawn or what the next comparison sees.
        forced = forcedMask == null ? null : (bool[])forcedMask.Clone();
        InvalidateVisual();
    }

    /// <summary>Redessine sans nouvelle valeur (ex. 0–255 ↔ %).</summary>
    public void Refresh() => InvalidateVisual();

    private int CellAt(Point p)
    {
        double cw = ActualWidth / Cols, ch = ActualHeight / Rows;
        // Returns -1 before layout, when the size is zero, and for points to the left of or above
        // the grid.
        if (cw <= 0 || ch <= 0 || p.X < 0 || p.Y < 0) return -1;
        int col = (int)(p.X / cw), row = (int)(p.Y / ch);
        // Points on or past the right or bottom edge give col 32 or row 16 and also map to -1. For
        // example, at 320 px wide, x = 45 gives col 4.
        return col < Cols && row < Rows ? row * Cols + col : -1;
    }

    private void SetHover(int c)
    {
        // Redraws and notifies only on a real change, so mouse moves inside one cell raise
        // nothing.
        if (c == hover) return;
        hover = c;
        InvalidateVisual();
        HoverChanged?.Invoke(c);
    }

    protected override void OnRender(DrawingContext dc)
    {
        double cw = ActualWidth / Cols, ch = ActualHeight / Rows;
        dc.DrawRectangle(Bg, null, new Rect(0, 0, ActualWidth, ActualHeight));
        // When a cell is smaller than 4 px, only the background is drawn.
        if (cw < 4 || ch < 4) return;
        double ppd = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // Text sizes follow the cell height within fixed limits; a 30 px cell gives 7.8 for the
        // numbers and 11.4 for the values.
        double numSize = Math.Clamp(ch * 0.26, 7, 10), valSize = Math.Clamp(ch * 0.38, 8, 14);
        for (int c = 0; c < 512; c++)
        {
            // Each cell is inset by 1 px on every side, which leaves a 2 px gap between
            // neighbours.
            var r = new Rect((c % Cols) * cw + 1, (c / Cols) * ch + 1, cw - 2, ch - 2);
            // Integer division maps 0–255 onto 0–63; for example, 128 gives 8064 / 255 = 31.
            dc.DrawRectangle(Levels[values[c] * 63 / 255], null, r);
            if (info.Owner[c] != 0)
            {
                int id = info.Owner[c];
                // A side edge is drawn only where the neighbour belongs to another fixture or the
                // row ends, so consecutive channels of one fixture share one frame per row. The
                // row-end checks also keep c - 1 and c + 1 inside 0–511.
                bool left = c % Cols == 0 || info.Owner[c - 1] != id;
                bool right = c % Cols == Cols - 1 || info.Owner[c + 1] != id;
                if (left) dc.DrawLine(FixtureEdge, r.TopLeft, r.BottomLeft);
                if (right) dc.DrawLine(FixtureEdge, r.TopRight, r.BottomRight);
                dc.DrawLine(FixtureEdge, r.TopLeft, r.TopRight);
                dc.DrawLine(FixtureEdge, r.BottomLeft, r.BottomRight);
            }
            if (forced is { } f && f[c]) dc.DrawRectangle(null, ForcedEdge, r);
            // The hover frame is drawn after the orange and fixture frames, so its outline lands
            // on top.
            if (c == hover) dc.DrawRectangle(null, HoverEdge, r);
            // Channel numbers are shown 1-based. Above value 150 the background is bright enough
            // that dark text is used.
            var num = new FormattedText((c + 1).ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, Face, numSize, values[c] > 150 ? TextDimOnBright : TextDim, ppd);
            dc.DrawText(num, new Point(r.Left + 2, r.Top + 1));
            // In percent mode the value is rounded; 128 gives 50.2, which is shown as 50.
            string t = Percent ? Math.Round(values[c] * 100.0 / 255).ToString(CultureInfo.InvariantCulture)
                               : values[c].ToString(CultureInfo.InvariantCulture);
            var val = new FormattedText(t, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Face, valSize,
                values[c] == 0 ? TextDim : values[c] > 150 ? TextOnBright : Text, ppd);
            // The value is aligned to the right and bottom of the cell using its measured width
            // and height.
            dc.DrawText(val, new Point(r.Right - val.Width - 3, r.Bottom - val.Height - 1));
        }
    }
}
