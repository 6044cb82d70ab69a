/*
 * Plain mutable record of one simulated fixture's display state, with defaults but no methods, so
 * callers must keep fields consistent.
 */
using System.Windows.Media;

namespace DorviVex.App;

public sealed class SimFixtureView {
    public string Id = "", Name = "";
    public double[] Pos = new double[3];
    public Color Color;
    public double BeamLevel = 1, SpotLevel = 1;
    public bool Selected, Mover, Lit;
    /// <summary>
    /// Nullable, so null means no impact point rather than the origin.
    /// </summary>
    public (double X, double Z)? Impact;
    public double ImpactZ;
    public (double X, double Y, double Z)? Dir;
    public double BeamDeg;
    public Color[] Modules;
    public Color? Ring;
}
