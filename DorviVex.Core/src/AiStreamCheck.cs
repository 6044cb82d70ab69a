/*
 * Checks a lighting stream file against the chosen fixtures, writes a corrected copy and returns a
 * report of what was found. Check reads the file and matches its columns by universe and address
 * to the channels the fixtures expect. It then replays the file frame by frame: missing, locked or
 * forbidden values go back to neutral, lit movement, strobe and flashing are measured, and pan and
 * tilt steps are capped before each frame is written. Summary turns the finished Report into one
 * line per message.
 */
using DorviVex.Core.Files;

namespace DorviVex.Core;

/// <summary>Vérifie et corrige le fichier renvoyé par un assistant. On croit peu l'IA sur parole : on rejoue le fichier image par image, canal par canal, et tout ce qui ne tient pas dans les bornes du matériel est corrigé, avec un compte-rendu honnête. Le résultat est écrit dans un nouveau fichier.</summary>
public static class AiStreamCheck
{
    /// <summary>
    /// Filled by Check. An early return on an error leaves Usable false and most figures at zero.
    /// </summary>
    public sealed class Report
    {
        public bool Usable;
        /// <summary>Bloquant : le résultat ne peut pas être écrit.</summary>
        public List<string> Errors = new();
        public List<string> Warnings = new();
        public List<string> Notes = new();
        public int Frames;
        public int Channels;
        /// <summary>Canaux du fichier hors des projecteurs choisis, ignorés : en live, ils auraient piloté d'autres appareils.</summary>
        public int Foreign;
        /// <summary>Canaux attendus mais absents du fichier, mis à leur valeur neutre.</summary>
        public int Missing;
        public double Seconds;
        /// <summary>Images par seconde telles qu'elles viennent du fichier.</summary>
        public double Fps;
        /// <summary>
        /// Number of channel values put back to neutral, summed over every channel and frame.
        /// </summary>
        public long Corrected;
        public long Slowed;
        /// <summary>
        /// Fastest lit movement in degrees per second. It is measured before the speed cap, so it
        /// can exceed MaxMoveDegPerS even though the copy is slowed.
        /// </summary>
        public double MaxMove;
        public string MaxMoveWhere = "";
        public double LongestStrobe;
        /// <summary>Fraction du morceau au stroboscope.</summary>
        public double StrobeShare;
        /// <summary>
        /// Highest number of flashes in a one-second window, counted as changes of light state
        /// divided by two.
        /// </summary>
        public double MaxFlash;
        public string MaxFlashWhere = "";
        public string OutPath;
    }

    /// <summary>Mouvement le plus rapide qu'une tête mobile suive sans traîner, estimé à l'ordre de grandeur d'une lyre usuelle. Au-delà, la copie ralentit le mouvement comme le ferait l'appareil.</summary>
    public const double MaxMoveDegPerS = 180;
    /// <summary>Durée maximale de stroboscope continu.</summary>
    public const double MaxStrobeRunS = 4;
    /// <summary>Part maximale du morceau au stroboscope.</summary>
    public const double MaxStrobeShare = .10;
    /// <summary>Fréquence maximale de clignotement d'un faisceau.</summary>
    public const double MaxFlashHz = 8;

    /// <summary>
    /// Errors return before outPath is opened, so no output file is written in those cases.
    /// </summary>
    public static Report Check(AiRig rig, string path, double? audioSeconds, string outPath)
    {
        var r = new Report();
        DmxStream2.Stream s;
        try { s = DmxStream2.Read(path); }
        catch (Exception e) { r.Errors.Add(Loc.T("Fichier illisible : {0}", e.Message)); return r; }
        r.Frames = s.FrameCount;
        r.Fps = 1 / s.FrameSeconds;
        r.Seconds = s.DurationSeconds;
        // Frames, Fps and Seconds are filled before this test so that even a failed report shows
        // them.
        if (s.FrameCount == 0) { r.Errors.Add(Loc.T("Le fichier ne contient aucune image.")); return r; }

        // Maps (universe, address) to a file column. On duplicate addresses TryAdd keeps the first
        // column, and later duplicates end up counted as foreign.
        var where = new Dictionary<(int u, int a), int>();
        for (int j = 0; j < s.Channels.Length; j++) where.TryAdd((s.Channels[j].Universe, s.Channels[j].Address), j);
        // Les projecteurs choisis dont le fichier ne contient aucun canal sont laissés à la scène.
        var present = rig.Fixtures.Where(p => p.Item2.Channels.Any(c => where.ContainsKey((p.Item1.Universe, p.Item1.Address + c.Index)))).Select(p => p.Item1).ToHashSet();
        int kept = rig.Fixtures.Count - present.Count;
        // No note when no fixture is present, because found is then zero and the error below
        // applies.
        if (kept > 0 && present.Count > 0) r.Notes.Add(Loc.T("{0} projecteurs choisis ne sont pas dans le fichier : ils restent pilotés par la scène.", kept));

        // This order sets the columns of the output, the indexes into v and the positions in slot.
        var expected = rig.MapChannels().Where(e => present.Contains(e.Item2)).ToList();
        var slot = new int[expected.Count];
        int found = 0;
        for (int k = 0; k < expected.Count; k++)
        {
            var (_, fx, c) = expected[k];
            // slot[k] holds the file column for expected channel k, or -1 when the channel is
            // absent.
            slot[k] = where.TryGetValue((fx.Universe, fx.Address + c.Index), out int at) ? at : -1;
            if (slot[k] >= 0) found++;
        }
        r.Channels = expected.Count;
        r.Missing = expected.Count - found;
        // Example: a file of 40 columns with 32 matched gives Foreign = 8.
        r.Foreign = s.Channels.Length - found;
        if (found == 0) { r.Errors.Add(Loc.T("Aucun canal du fichier n'appartient aux projecteurs choisis (mauvaise salle ou mauvais patch ?).")); return r; }
        if (r.Foreign > 0) r.Warnings.Add(Loc.T("{0} canaux hors de la sélection ont été retirés : ils auraient piloté d'autres appareils.", r.Foreign));
        if (r.Missing > 0) r.Notes.Add(Loc.T("{0} canaux absents du fichier ont été ajoutés à leur valeur neutre.", r.Missing));
        // A frame period of 0.025 s is 40 frames per second. A note is added when the period
        // differs by more than 0.5 ms, which is outside about 39.2 to 40.8 fps.
        if (Math.Abs(s.FrameSeconds - 0.025) > .0005) r.Notes.Add(Loc.T("Cadence du fichier : {0:0.#} images par seconde.", r.Fps));

        if (audioSeconds is { } au && Math.Abs(au - r.Seconds) > .5) r.Warnings.Add(Loc.T("Durée {0:0.0} s pour une musique de {1:0.0} s.", r.Seconds, au));

        // new_channel is the index in expected of the fixture's first channel. It is later used as
        // base i in v[i + c.Index], so that fixture's channels must follow in Index order from
        // there.
        var movers = rig.Fixtures.Where(p => present.Contains(p.Item1))
            .Select(p => (p.Item1, p.Item2, new_channel: expected.FindIndex(e => e.Item2 == p.Item1))).ToList();

        var corrected = new Dictionary<string, long>();
        var cur = new DmxStream2.Stream.Cursor(s);
        var v = new byte[expected.Count];
        var lastPan = new Dictionary<string, (double a, double b)>();
        var flashes = new Dictionary<string, List<double>>();
        var stroboOn = new Dictionary<string, bool>();
        int strobed = 0, run = 0, longest = 0;
        double step = s.FrameSeconds;
        // One entry per pan or tilt channel of each mover: the coarse index in v, the fine index
        // or -1, and the travel in degrees, at least 1.
        var held = new (int, int, double)[0];
        foreach (var (_, t, i) in movers.Where(p => p.Item2.Mover))
        {
            foreach (var (name, max) in new[] { ("pan", t.PanDeg), ("tilt", t.TiltDeg) })
            {
                var c = t.Channels.FirstOrDefault(x => x.Role == name);
                if (c is null) continue;
                var fine = t.Channels.FirstOrDefault(x => x.FineOf == c.Index);
                held = held.Append((i + c.Index, fine is null ? -1 : i + fine.Index, Math.Max(1, max))).ToArray();
            }
        }
        // Last command written for each coarse index, after the cap, so each limit is measured
        // from what was actually output.
        var lastCommand = new Dictionary<int, int>();
        long slowed = 0;

        // The last argument is the frame rate rounded and at least 1. For example, 0.025 s gives
        // 40.
        using (var w = new DmxStream2.Writer(outPath,
            expected.Select(e => ((byte)e.Item2.Universe, (ushort)(e.Item2.Address + e.Item3.Index))).ToList(),
            s.FrameSeconds, s.Note, (int)Math.Max(1, Math.Round(1 / s.FrameSeconds))))
            for (int f = 0; f < s.FrameCount; f++)
            {
                var source = cur.ValuesAt(f);
                for (int k = 0; k < expected.Count; k++)
                {
                    var c = expected[k].Item3;
                    byte val = slot[k] < 0 ? c.Neutral : source[slot[k]];
                    // The condition reads as (missing or locked) ? val != Neutral : in a forbidden
                    // range. Missing channels already hold neutral and are never counted. Locked
                    // channels are reset on any other value. Other channels are reset when val
                    // falls inside a forbidden range, bounds included: with range (200, 255), 210
                    // becomes neutral.
                    if (slot[k] < 0 || c.Locked ? val != c.Neutral : c.Forbidden.Any(x => val >= x.Item1 && val <= x.Item2))
                    {
                        var key = $"{expected[k].Item2.Id} / {c.Name}";
                        corrected[key] = corrected.GetValueOrDefault(key) + 1;
                        val = c.Neutral;
                    }
                    v[k] = val;
                }

                bool thisFrameStrobe = false;
                double at = f * step;
                foreach (var (fx, t, i) in movers)
                {
                    // A fixture without a dimmer counts as fully lit.
                    double dim = Level(t, v, i, "dimmer") ?? 1;
                    // Dimmer above 0.10 gates both the movement measurement and the strobe test
                    // below.
                    bool strobing = dim > MaxStrobeShare;
                    if (t.Mover && Level(t, v, i, "pan") is { } pan && Level(t, v, i, "tilt") is { } tilt)
                    {
                        if (strobing && lastPan.TryGetValue(fx.Id, out var p0))
                        {
                            // Example: pan moving 0.05 of a 540° range in 0.025 s gives 27 / 0.025
                            // = 1080 °/s. lastPan is updated on unlit frames too, so each lit
                            // frame compares with the frame just before it.
                            double deg = Math.Max(Math.Abs(pan - p0.a) * t.PanDeg, Math.Abs(tilt - p0.b) * t.TiltDeg) / step;
                            if (deg > r.MaxMove) { r.MaxMove = deg; r.MaxMoveWhere = $"{fx.Id} {at:0.00} s"; }
                        }
                        lastPan[fx.Id] = (pan, tilt);
                    }

                    // A frame counts as strobe when any lit fixture has its shutter value inside
                    // its StrobeRange.
                    foreach (var c in t.Channels) if (c.Role == "shutter" && c.StrobeRange is { } range && strobing && v[i + c.Index] is var sv && sv >= range.Item1 && sv <= range.Item2) thisFrameStrobe = true;

                    // Each change between above and below 0.5 dimmer, after the fixture's first
                    // frame, records a time for the flash count.
                    bool clear = dim > .5;
                    if (stroboOn.TryGetValue(fx.Id, out bool wasClear) && wasClear != clear)
                    {
                        if (!flashes.TryGetValue(fx.Id, out var list)) flashes[fx.Id] = list = new List<double>();
                        list.Add(at);
                    }
                    stroboOn[fx.Id] = clear;
                }

                // run counts consecutive strobe frames and resets on any frame without strobe.
                if (thisFrameStrobe) { strobed++; run++; longest = Math.Max(longest, run); } else run = 0;

                foreach (var (aAt, bAt, max) in held)
                {
                    // Full scale is 255 for an 8-bit channel and 65535 for a coarse/fine pair,
                    // read as coarse * 256 + fine.
                    int dAt = bAt < 0 ? 255 : 65535, val = bAt < 0 ? v[aAt] : v[aAt] * 256 + v[bAt];
                    if (lastCommand.TryGetValue(aAt, out int old))
                    {
                        // Example: 16-bit pan over 540° at 0.025 s allows 65535 * 180 / 540 *
                        // 0.025 = 546 steps per frame. The first frame has no previous value and
                        // is never capped.
                        int allowed = Math.Max(1, (int)(dAt * MaxMoveDegPerS / max * step));
                        if (Math.Abs(val - old) > allowed)
                        {
                            val = old + Math.Sign(val - old) * allowed;
                            slowed++;
                            // A 16-bit value is split back into its high and low bytes.
                            if (bAt < 0) v[aAt] = (byte)val; else { v[aAt] = (byte)(val >> 8); v[bAt] = (byte)(val & 0xFF); }
                        }
                    }
                    lastCommand[aAt] = val;
                }
                w.WriteFrame(v);
            }
        r.Slowed = slowed;
        r.OutPath = outPath;
        r.Corrected = corrected.Values.Sum();
        r.LongestStrobe = longest * step;
        r.StrobeShare = (double)strobed / s.FrameCount;
        // For each fixture, i moves forward so that the window from times[i] to times[j] spans at
        // most one second. Example: 18 changes within one second give 9 flashes per second, above
        // MaxFlashHz.
        foreach (var (who, times) in flashes)
        {
            int i = 0;
            for (int j = 0; j < times.Count; j++)
            {
                while (times[j] - times[i] > 1) i++;
                if ((j - i + 1) / 2.0 is { } rate && rate > r.MaxFlash) { r.MaxFlash = rate; r.MaxFlashWhere = $"{who} {times[i]:0.00} s"; }
            }
        }

        // The message lists the five channels reset most often.
        if (r.Corrected > 0) r.Warnings.Add(Loc.T("{0} valeurs interdites ou sur des canaux verrouillés remises au neutre ({1}).", r.Corrected, string.Join(", ", corrected.OrderByDescending(c => c.Value).Take(5).Select(c => $"{c.Key} ×{c.Value}"))));
        if (r.MaxMove > MaxMoveDegPerS) r.Warnings.Add(Loc.T("Mouvement le plus rapide : {0:0} °/s ({1}), au-delà de ce qu'une lyre suit (~{2:0} °/s) : la copie le ralentit comme le ferait l'appareil.", r.MaxMove, r.MaxMoveWhere, MaxMoveDegPerS));
        if (r.LongestStrobe > MaxStrobeRunS) r.Warnings.Add(Loc.T("Stroboscope continu pendant {0:0.0} s (conseillé : {1:0} s au plus).", r.LongestStrobe, MaxStrobeRunS));
        if (r.StrobeShare > MaxStrobeShare) r.Warnings.Add(Loc.T("Stroboscope sur {0:0} % du morceau (conseillé : {1:0} % au plus).", r.StrobeShare * 100, MaxStrobeShare * 100));
        if (r.MaxFlash > MaxFlashHz) r.Warnings.Add(Loc.T("Clignotement à {0:0.#} éclats par seconde ({1}), au-delà de {2:0}.", r.MaxFlash, r.MaxFlashWhere, MaxFlashHz));
        // Only reached after the copy has been written. Warnings and notes do not block use.
        r.Usable = true;
        return r;
    }

    /// <summary>
    /// Prefers a channel with the role that has no Cell, otherwise the first one with that role. If
    /// a fine channel points at it, the two are combined. Returns 0 to 1, or null when the type has
    /// no such role. b is the fixture's base index in v.
    /// </summary>
    static double? Level(AiFixtureType t, byte[] v, int b, string role)
    {
        var flat = t.Channels.FirstOrDefault(c => c.Role == role && c.Cell < 0) ?? t.Channels.FirstOrDefault(c => c.Role == role);
        if (flat is null) return null;
        var fine = t.Channels.FirstOrDefault(c => c.FineOf == flat.Index);
        return fine is null ? v[b + flat.Index] / 255.0 : (v[b + flat.Index] * 256 + v[b + fine.Index]) / 65535.0;
    }

    /// <summary>Le compte-rendu en texte, un message par ligne.</summary>
    public static string Summary(Report r)
    {
        // Errors come first. The statistics line and the final check mark appear only when usable,
        // and the check mark only when there are no warnings; notes do not suppress it.
        var text = new System.Text.StringBuilder();
        foreach (var e in r.Errors) text.Append("✖ ").Append(e).Append('\n');
        if (r.Usable) text.Append(Loc.T("{0} images, {1:0.0} s à {2:0.#} images/s, {3} canaux.", r.Frames, r.Seconds, r.Fps, r.Channels)).Append('\n');
        foreach (var w in r.Warnings) text.Append("⚠ ").Append(w).Append('\n');
        foreach (var n in r.Notes) text.Append("• ").Append(n).Append('\n');
        if (r.Usable && r.Warnings.Count == 0) text.Append("✔ ").Append(Loc.T("Aucun problème détecté.")).Append('\n');
        return text.ToString().TrimEnd();
    }
}
