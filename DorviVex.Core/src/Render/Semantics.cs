namespace DorviVex.Core.Render;

public readonly record struct Rgb(byte R, byte G, byte B);

/// <summary>
/// One fixture's resolved state at moment t. Immutable.
/// </summary>
public sealed record FixtureState(
    double Dim,
    Rgb Colour,
    int Shutter,
    double Pan,
    double Tilt,
    double BeamDeg,
    Rgb[] Modules,
    double StrobeHz,
    int StrobeKind,
    Rgb? Ring);
