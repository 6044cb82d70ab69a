using Avalonia.Controls;

namespace DorviVex.Mac;

/// <summary>Parties de la régie utilisées par la disposition tactile.</summary>
public sealed record TouchParts(DockPanel Root, DockPanel Top, DockPanel Left,
    Button Go, Button Prev, DockPanel Ops, DockPanel Bar, StackPanel Info, StackPanel Toggles,
    Grid SideBox, DockPanel SimHost, Grid Work, Control Timeline, Control Status, DockPanel Centre);
