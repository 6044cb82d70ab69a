namespace DorviVex.Core.Render;

/// <summary>
/// An editable target rectangle (stage plan, metres). Pure geometry in plain doubles - testable
/// without any UI. Lerp makes it an animatable keyframe property.
/// </summary>
public sealed class ZoneField
{
    /// <summary>Centre, metres, stage plan.</summary>
    public double Cx { get; set; }
    public double Cy { get; set; }

    /// <summary>Half-extents of the LOCAL-axes rectangle.</summary>
    public double A { get; set; }
    public double B { get; set; }

    /// <summary>Local-to-plan rotation, radians, about (Cx,Cy). Default 0.</summary>
    public double Angle { get; set; }

    /// <summary>Render as inscribed ellipse.</summary>
    public bool Ellipse { get; set; }

    public ZoneField Clone() => (ZoneField)MemberwiseClone();

    /// <summary>(lx,ly) local-axes coordinate to stage-plan coordinate - rotation + offset.</summary>
    public (double X, double Y) ToPlan(double lx, double ly)
    {
        double c = Math.Cos(Angle), s = Math.Sin(Angle);
        return (Cx + lx * c - ly * s, Cy + lx * s + ly * c);
    }

    /// <summary>Animation lerp; Ellipse flips at the midpoint (it can't blend).</summary>
    public static ZoneField Lerp(ZoneField a, ZoneField b, double u) => new()
    {
        Cx = a.Cx + (b.Cx - a.Cx) * u, Cy = a.Cy + (b.Cy - a.Cy) * u,
        A = a.A + (b.A - a.A) * u, B = a.B + (b.B - a.B) * u,
        Angle = a.Angle + (b.Angle - a.Angle) * u,
        Ellipse = u < 0.5 ? a.Ellipse : b.Ellipse,
    };
}
