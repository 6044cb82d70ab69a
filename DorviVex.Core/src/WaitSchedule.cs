namespace DorviVex.Core;

/// <summary>
/// Wait-node schedule: when, relative to NOW, does the next run start? The styles:
/// * Duration — "wait 5 seconds / 2 minutes / 1:30:00".
/// * Time — "at 8pm" / "at 22:15", the next occurrence (today, or tomorrow if
///   that moment has passed); optionally restricted to certain weekdays.
/// * Date — "9/5 12:00", a day and month (next occurrence each year).
/// * Sun — sunrise or sunset ± an offset in minutes, optionally restricted to weekdays.
///
/// Pure + overridable "now"; captions use French weekday/month tables, some of
/// them passed through Loc.T.
/// </summary>
public static class WaitSchedule
{
    public const string Duration = "duration", Time = "time", Date = "date", Sun = "sun";
    /// <summary>Every day. Bitmask order Mon..Sun, chars '1'/'0'.</summary>
    public const string EveryDay = "1111111";

    /// <summary>True if the day mask allows the weekday of <paramref name="when"/>;
    /// a missing, malformed or all-off mask allows every day.</summary>
    public static bool DayAllowed(string days, DateTime when)
    {
        if (days == null || days.Length != 7 || days.All(c => c != '1')) return true;
        int idx = ((int)when.DayOfWeek + 6) % 7;          // Monday = 0 … Sunday = 6
        return days[idx] == '1';
    }

    /// <summary>
    /// Convenience overload on a local `now`: returns the next instant as LOCAL time,
    /// computed through <see cref="NextUtc"/> in the local time zone.
    /// </summary>
    public static DateTime? Next(string kind, string param, double value,
                                 string days, DateTime now,
                                 double latitude, double longitude)
    {
        DateTime nowUtc = now.Kind == DateTimeKind.Utc ? now
                        : DateTime.SpecifyKind(now, DateTimeKind.Local).ToUniversalTime();
        DateTime? nextUtc = NextUtc(kind, param, value, days, nowUtc, latitude, longitude, TimeZoneInfo.Local);
        if (nextUtc is not { } u) return null;
        return TimeZoneInfo.ConvertTimeFromUtc(u, TimeZoneInfo.Local);
    }

    /// <summary>
    /// Next fire instant from a UTC "now". Wall-clock arithmetic is done in the
    /// supplied `tz`, then mapped back to UTC through <see cref="Instants"/>, so a
    /// wall time inside a spring-forward gap moves to the first valid minute after it
    /// and a fall-back overlap offers its earlier instant first. Result is UTC.
    /// </summary>
    public static DateTime? NextUtc(string kind, string param, double value,
                                    string days, DateTime nowUtc,
                                    double latitude, double longitude,
                                    TimeZoneInfo tz)
    {
        DateTime? FirstAhead(DateTime wall)
        {
            foreach (DateTime u in Instants(wall, tz))
                if (u > nowUtc) return u;
            return null;
        }

        if (!double.IsFinite(value)) return null;   // (NaN/∞ from untrusted project XML)
        nowUtc = DateTime.SpecifyKind(nowUtc, DateTimeKind.Utc);
        DateTime nowLocal = TimeZoneInfo.ConvertTimeFromUtc(nowUtc, tz);
        switch ((kind ?? Duration).ToLowerInvariant())
        {
            case Duration:
                return value > MaxSeconds ? null : nowUtc.AddSeconds(Math.Max(0, value));
            case Time:
            {
                if (!ParseHm(param, out int h, out int m)) return null;
                for (int d = 0; d <= 400; d++)              // today onwards, days the style allows
                {
                    var candidate = nowLocal.Date.AddDays(d).AddHours(h).AddMinutes(m);
                    if (!DayAllowed(days, candidate)) continue;
                    if (FirstAhead(candidate) is { } y) return y;
                }
                return null;
            }
            case Date:
            {
                if (!ParseDate(param, out int day, out int month, out int h, out int m)) return null;
                for (int year = nowLocal.Year; year <= nowLocal.Year + 8; year++)
                {
                    if (day > DateTime.DaysInMonth(year, month)) continue; // 29 Feb on a non-leap year
                    if (FirstAhead(new DateTime(year, month, day, h, m, 0)) is { } y)
                        return y;
                }
                return null;
            }
            case Sun:
            {
                if (Math.Abs(value) > 24 * 60) return null;   // offset beyond a day
                bool sunrise = (param ?? "sunset").StartsWith("sunrise", StringComparison.OrdinalIgnoreCase);
                for (int d = -1; d <= 400; d++)               // from yesterday: a positive offset may still be ahead
                {
                    var rs = Solar.RiseSet(nowLocal.Date.AddDays(d), latitude, longitude);
                    if (rs is not { } r) continue;            // no sunrise/sunset this day (polar)
                    DateTime wall = sunrise ? r.Rise : r.Set; // wall-clock (local)
                    DateTime s = Instants(wall, TimeZoneInfo.Local).FirstOrDefault();
                    if (s == default) continue;
                    DateTime v = s.AddMinutes(value);
                    if (v > nowUtc && DayAllowed(days, TimeZoneInfo.ConvertTimeFromUtc(v, tz))) return v;
                }
                return null;
            }
            default: return null;
        }
    }

    /// <summary>
    /// The instants a wall-clock reading denotes: one normally, the first valid minute
    /// after a spring-forward gap (none if not found within 240 minutes), and TWO for a
    /// fall-back overlap — first the earlier instant (larger offset), then the later one.
    /// Yields in UTC.
    /// </summary>
    private static IEnumerable<DateTime> Instants(DateTime wall, TimeZoneInfo tz)
    {
        wall = DateTime.SpecifyKind(wall, DateTimeKind.Unspecified);
        if (tz.IsInvalidTime(wall))
        {
            DateTime c = wall;
            for (int i = 0; i < 240 && tz.IsInvalidTime(c); i++) c = c.AddMinutes(1);
            c = new DateTime(c.Year, c.Month, c.Day, c.Hour, c.Minute, 0);
            if (!tz.IsInvalidTime(c)) yield return TimeZoneInfo.ConvertTimeToUtc(c, tz);
            yield break;
        }
        if (tz.IsAmbiguousTime(wall))
        {
            foreach (TimeSpan off in tz.GetAmbiguousTimeOffsets(wall).OrderByDescending(o => o))
                yield return DateTime.SpecifyKind(wall - off, DateTimeKind.Utc);
            yield break;
        }
        yield return TimeZoneInfo.ConvertTimeToUtc(wall, tz);
    }

    /// <summary>Compact human form of a wait + schedule, for block captions.</summary>
    public static string Describe(string kind, string param, double value, string days)
    {
        string dayPart = DaysLabel(days);
        switch ((kind ?? Duration).ToLowerInvariant())
        {
            case Duration: return Loc.T("attendre {0}", Hms(value));
            case Time:
            {
                if (!ParseHm(param, out int h, out int m)) return Loc.T("attendre (heure invalide)");
                return Loc.T("attendre {0:00}h{1:00}", h, m) + dayPart;
            }
            case Date:
            {
                if (!ParseDate(param, out int d, out int mo, out int h, out int m))
                    return Loc.T("attendre (date invalide)");
                return Loc.T("attendre le {0} {1}", d, MonthName(mo))
                     + ((h != 0 || m != 0) ? Loc.T(" à {0:00}h{1:00}", h, m) : "")
                     + Loc.T(" (chaque année)");
            }
            case Sun:
            {
                string anchor = (param ?? "sunset").StartsWith("sunrise", StringComparison.OrdinalIgnoreCase)
                                ? Loc.T("lever du soleil") : Loc.T("coucher du soleil");
                string off = Math.Abs(value) < 0.5 ? Loc.T("au {0}", anchor)
                           : value > 0 ? Loc.T("{0} après le {1}", Hms(value * 60), anchor)
                                       : Loc.T("{0} avant le {1}", Hms(-value * 60), anchor);
                return Loc.T("attendre {0}", off) + dayPart;
            }
            default: return Loc.T("attendre");
        }
    }

    /// <summary>" (lun, mer, ven)" — abbreviated on-days; if MORE days are on it
    /// lists the off days instead (" (sauf sam, dim)"), order Mon..Sun. Empty = every day.</summary>
    public static string DaysLabel(string days)
    {
        if (days == null || days.Length != 7 || (days.All(c => c != '1') || days.All(c => c == '1'))) return "";
        string[] names = { "lun", "mar", "mer", "jeu", "ven", "sam", "dim" };
        var on = Enumerable.Range(0, 7).Where(i => days[i] == '1').Select(i => names[i]).ToList();
        var off = Enumerable.Range(0, 7).Where(i => days[i] != '1').Select(i => names[i]).ToList();
        return off.Count < on.Count
            ? " (sauf " + string.Join(", ", off) + ")"
            : " (" + string.Join(", ", on) + ")";
    }

    /// <summary>Upper bound for a duration in seconds.</summary>
    private const double MaxSeconds = 34_560_000; // 400 days

    public static string Hms(double seconds)
    {
        int t = (int)Math.Round(Math.Clamp(double.IsFinite(seconds) ? seconds : 0, 0d, 1_073_741_823));
        int h = t / 3600, m = (t % 3600) / 60, s = t % 60;
        if (h > 0) return m > 0 ? $"{h} h {m:00}" : $"{h} h";
        if (m > 0) return s > 0 ? $"{m} min {s:00}" : $"{m} min";
        return $"{s} s";
    }

    private static string MonthName(int m) => m is >= 1 and <= 12
        ? new[] { "janvier", Loc.T("février"), "mars", "avril", "mai", "juin", "juillet", Loc.T("août"), "septembre", "octobre", "novembre", Loc.T("décembre") }[m - 1]
        : "?";

    /// <summary>9:30 21h 21:30 21:30:15 → (h,m) valid 0..23:0..59.</summary>
    public static bool ParseHm(string s, out int h, out int m)
    {
        h = m = 0;
        if (string.IsNullOrWhiteSpace(s)) return false;
        string[] parts = s.Trim().Replace('h', ':').Replace('H', ':').Split(':');
        if (parts.Length < 2) return false;                       // a clock needs an hour and a minute
        if (!int.TryParse(parts[0], System.Globalization.NumberStyles.Integer,
                          System.Globalization.CultureInfo.InvariantCulture, out h)) return false;
        if (!int.TryParse(parts[1].Length == 0 ? "0" : parts[1], System.Globalization.NumberStyles.Integer,
                          System.Globalization.CultureInfo.InvariantCulture, out m)) return false;
        return h is >= 0 and < 24 && m is >= 0 and < 60;
    }

    /// <summary>"5" "5s" "2m" "2min" "1:30" "0:01:30" → seconds.</summary>
    public static bool ParseDuration(string s, out double seconds)
    {
        seconds = 0;
        if (string.IsNullOrWhiteSpace(s)) return false;
        string raw = s.Trim().ToLowerInvariant().Replace(",", ".");
        if (raw.Contains(':') || raw.Contains('h'))               // h:m:s, h:m, m:s, or "2h" "6h"
        {
            var t = raw.Replace('h', ':').Split(':');
            double total = 0, unit = 3600;
            int take = Math.Min(t.Length, 3);
            for (int i = 0; i < take; i++)
            {
                if (t[i].Length > 0)
                {
                    if (!double.TryParse(t[i], System.Globalization.NumberStyles.Float,
                                          System.Globalization.CultureInfo.InvariantCulture, out double n)) return false;
                    total += n * unit;
                }
                unit /= 60;
            }
            seconds = total;
            return double.IsFinite(total) && total >= 0 && total <= MaxSeconds;
        }
        double mult = raw.EndsWith("min") || raw.EndsWith("mn") || raw.EndsWith("m") ? 60 : 1;
        raw = raw.TrimEnd('s', 'm', 'i', 'n', ' ');
        if (!double.TryParse(raw, System.Globalization.NumberStyles.Float,
                              System.Globalization.CultureInfo.InvariantCulture, out double v)) return false;
        seconds = v * mult;
        return double.IsFinite(seconds) && seconds >= 0 && seconds <= MaxSeconds;
    }

    /// <summary>"9/5" (day/month) and an optional trailing " 12:30". Separators "/" "-" ".".
    /// Day + month are required; any further date part is ignored, so the date recurs
    /// every year.</summary>
    public static bool ParseDate(string s, out int day, out int month, out int h, out int m)
    {
        day = month = h = m = 0;
        if (string.IsNullOrWhiteSpace(s)) return false;
        var parts = s.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var ymd = parts[0].Split('/', '-', '.');
        if (ymd.Length < 2) return false;
        if (!int.TryParse(ymd[0], System.Globalization.NumberStyles.Integer,
                          System.Globalization.CultureInfo.InvariantCulture, out day)) return false;
        if (!int.TryParse(ymd[1], System.Globalization.NumberStyles.Integer,
                          System.Globalization.CultureInfo.InvariantCulture, out month)) return false;
        if (day is < 1 or > 31 || month is < 1 or > 12) return false;
        if (parts.Length > 1 && !ParseHm(parts[1], out h, out m)) return false;
        return true;
    }
}
