/*
 * Groups thirteen Avalonia layout controls into one positional record passed as a single value.
 */
using Avalonia.Controls;

namespace DorviVex.Mac
{
    /// <summary>
    /// Equality compares all thirteen members; init-only properties mean changes need a with
    /// expression.
    /// </summary>
    public sealed record FloatParts(
        DockPanel Root,
        DockPanel Left,
        DockPanel Upper,
        TabControl Side,
        Grid SideBox,
        DockPanel SimHost,
        Grid Work,
        GridSplitter Splitter,
        Button StepsButton,
        Button SimButton,
        Button TimelineButton,
        Button TabButton,
        SimulationBar SimBar);
}
