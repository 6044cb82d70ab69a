/*
 * Photometry of a fixture for the simulation: its luminous flux (entered, declared by the
 * library, or estimated from its power and lamp type), the axial intensity of a beam of a given
 * angle (flux over the solid angle of the cone), the intensity interpolated from a
 * manufacturer's two-zoom photometric data, the illuminance at a distance (inverse-square law
 * and cosine of incidence) and the tone mapping that turns it into a display level.
 */
namespace DorviVex.Core.Render;

/// <summary>
/// Photométrie des projecteurs : lumens → candelas → lux, et le niveau d'affichage.
/// </summary>
public static class Photometry
{
    /// <summary>
    /// Flux lumineux (lm) d'un projecteur : la valeur saisie, sinon celle de la bibliothèque,
    /// sinon la puissance × l'efficacité typique du type de lampe ; 0 sans donnée.
    /// </summary>
    public static double Flux(double? lumens, double lumensDeclared, double powerW, string bulbType)
    {
        if (lumens is > 0) return lumens.Value;
        if (lumensDeclared > 0) return lumensDeclared;
        return powerW > 0 ? powerW * Efficacy(bulbType) : 0;
    }

    /// <summary>
    /// Efficacité en sortie de projecteur (lm/W, optique comprise) selon le type de lampe :
    /// halogène ~12, LED ~35, décharge (MSD, HMI, CDM…) ~45 ; LED par défaut.
    /// </summary>
    private static double Efficacy(string bulbType)
    {
        var b = (bulbType ?? "").ToLowerInvariant();
        if (b.Contains("halogen") || b.Contains("tungsten") || b.Contains("incandescent") || b.Contains("quartz") || b.Contains("halogène")) return 12;
        if (b.Contains("fluo")) return 40;
        if (b.Contains("msd") || b.Contains("msr") || b.Contains("hmi") || b.Contains("hti") || b.Contains("cdm")
            || b.Contains("discharge") || b.Contains("metal") || b.Contains("décharge") || b.Contains("xenon")) return 45;
        return 35;
    }

    /// <summary>Angle solide (sr) d'un cône d'ouverture totale <paramref name="beamDeg"/>.</summary>
    private static double SolidAngle(double beamDeg)
        => 2 * Math.PI * (1 - Math.Cos(Math.Clamp(beamDeg, 0.5, 360) / 2 * Math.PI / 180));

    /// <summary>Intensité axiale (cd) d'un flux réparti dans un faisceau de <paramref name="beamDeg"/>°.</summary>
    public static double Intensity(double flux, double beamDeg) => flux / SolidAngle(beamDeg);

    /// <summary>
    /// Intensité (cd) au zoom <paramref name="beamDeg"/> d'après la photométrie constructeur :
    /// <paramref name="narrowLux"/> lx à <paramref name="distanceM"/> m en serré, <paramref name="wideLux"/>
    /// en large. Le flux utile de chaque extrémité (E·d²·Ω) est interpolé selon l'angle, puis rapporté
    /// à l'angle solide du faisceau voulu ; hors plage, le flux de l'extrémité la plus proche.
    /// </summary>
    public static double IntensityFromCalibration(double wideDeg, double wideLux, double narrowDeg, double narrowLux,
                                                  double distanceM, double beamDeg)
    {
        double d2 = distanceM * distanceM;
        double fNarrow = narrowLux * d2 * SolidAngle(narrowDeg), fWide = wideLux * d2 * SolidAngle(wideDeg);
        double span = wideDeg - narrowDeg;
        double t = Math.Abs(span) < 1e-9 ? 0 : Math.Clamp((beamDeg - narrowDeg) / span, 0, 1);
        return (fNarrow + (fWide - fNarrow) * t) / SolidAngle(beamDeg);
    }

    /// <summary>Éclairement (lx) à <paramref name="distanceM"/> m : I·cos(incidence)/d².</summary>
    public static double IlluminanceFrom(double intensity, double distanceM, double cosIncidence)
        => intensity * Math.Clamp(cosIncidence, 0, 1) / Math.Max(1e-6, distanceM * distanceM);

    /// <summary>
    /// Niveau d'affichage d'une grandeur photométrique face à l'exposition : 0 dans le noir,
    /// 1 quand elle égale l'exposition, saturation douce vers 1,5 (1,5·(1 − 3^(−v/exposition))).
    /// </summary>
    public static double ToneMap(double value, double exposure)
        => exposure <= 0 ? 1 : 1.5 * (1 - Math.Pow(3, -Math.Max(0, value) / exposure));
}
