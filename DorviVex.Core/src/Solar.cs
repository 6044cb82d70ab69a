namespace DorviVex.Core;

/// <summary>Calcul astronomique du lever et du coucher du soleil (algorithme NOAA), hors ligne,
/// pour une date et une position.</summary>
public static class Solar
{
    // Zénith officiel : bord supérieur du disque sur l'horizon, réfraction atmosphérique comprise.
    private const double ZenithDeg = 90.833;
    private static double Rad(double deg) => deg * Math.PI / 180;
    private static double Deg(double rad) => rad * 180 / Math.PI;

    /// <summary>Lever et coucher du soleil (heure LOCALE machine), ou null si le soleil ne
    /// se lève ou ne se couche pas ce jour-là à cette latitude (nuit ou jour polaire).</summary>
    public static (DateTime Rise, DateTime Set)? RiseSet(DateTime localDate, double latDeg, double lonDeg)
    {
        var day = localDate.Date;
        var jd = JulianDay(day) - 2451545.0;
        var t = jd / 36525.0;
        var l0 = Norm360(280.46646 + t * (36000.76983 + t * 0.0003032));   // longitude moyenne du soleil (°)
        var m = 357.52911 + t * (35999.05029 - 0.0001537 * t);             // anomalie moyenne (°)
        var e = 0.016708634 - t * (0.000042037 + 0.0000001267 * t);        // excentricité orbitale
        var c = Math.Sin(Rad(m)) * (1.914602 - t * (0.004817 + 0.000014 * t))
              + Math.Sin(Rad(2 * m)) * (0.019993 - 0.000101 * t) + Math.Sin(Rad(3 * m)) * 0.000289;
        var sunLon = l0 + c - 0.00569 - 0.00478 * Math.Sin(Rad(125.04 - 1934.136 * t));
        var omega = 23 + (26 + (21.448 - t * (46.815 + t * (0.00059 - t * 0.001813))) / 60) / 60
                  + 0.00256 * Math.Cos(Rad(125.04 - 1934.136 * t));        // obliquité (°)
        var decl = Deg(Math.Asin(Math.Sin(Rad(omega)) * Math.Sin(Rad(sunLon))));   // déclinaison (°)
        var ecc = Math.Tan(Rad(omega / 2)) * Math.Tan(Rad(omega / 2));
        var eot = 4 * Deg(ecc * Math.Sin(2 * Rad(l0)) - 2 * e * Math.Sin(Rad(m))
                        + 4 * e * ecc * Math.Sin(Rad(m)) * Math.Cos(2 * Rad(l0))
                        - 0.5 * ecc * ecc * Math.Sin(4 * Rad(l0))
                        - 1.25 * e * e * Math.Sin(2 * Rad(m)));            // équation du temps (min)
        // Cosinus de l'angle horaire du soleil au lever et au coucher.
        var cosH = Math.Cos(Rad(ZenithDeg)) / (Math.Cos(Rad(latDeg)) * Math.Cos(Rad(decl)))
                 - Math.Tan(Rad(latDeg)) * Math.Tan(Rad(decl));
        if (cosH is > 1 or < -1) return null;                              // nuit ou jour polaire
        var half = Deg(Math.Acos(cosH));                                   // angle horaire (°)

        var noon = 720 - 4 * lonDeg - eot;                                 // midi solaire (minutes TU)
        var riseUtc = noon - 4 * half;
        var setUtc = noon + 4 * half;
        return (ToLocal(day, riseUtc), ToLocal(day, setUtc));
    }

    public static DateTime? Sunrise(DateTime localDate, double lat, double lon) => RiseSet(localDate, lat, lon)?.Rise;
    public static DateTime? Sunset(DateTime localDate, double lat, double lon) => RiseSet(localDate, lat, lon)?.Set;

    /// <summary>Minuit UTC du jour plus les minutes données, converti en heure locale.</summary>
    private static DateTime ToLocal(DateTime utcDay, double minutesUtc) =>
        TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utcDay.Date, DateTimeKind.Utc)
                                            .AddMinutes(minutesUtc), TimeZoneInfo.Local);

    private static double Norm360(double d) { d %= 360; return d < 0 ? d + 360 : d; }

    private static double JulianDay(DateTime d)
    {
        int y = d.Year, mo = d.Month;
        if (mo <= 2) { y--; mo += 12; }
        var a = y / 100; var b = 2 - a + a / 4;
        return Math.Floor(365.25 * (y + 4716)) + Math.Floor(30.6001 * (mo + 1)) + d.Day + b - 1524.5;
    }
}
