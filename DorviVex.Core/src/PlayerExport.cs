using System.Net.Http;
using System.Text;
using DorviVex.Core.Files;
using DorviVex.Core.Render;

namespace DorviVex.Core;

/// <summary>
/// Turn a compiled show into a .dms2 clip and, if asked, into a running show on a
/// remote DorviVex Player.
/// </summary>
public static class PlayerExport
{
    public sealed class Options
    {
        public double FrameSeconds { get; init; } = 0.025;
        public int KeyframeEvery { get; init; } = 40;
        public double HoldSeconds { get; init; }
        public int FromStep { get; init; }
        public int ToStep { get; init; } = int.MaxValue;
        /// <summary>Fixture ids to record, or null for the whole rig.</summary>
        public IReadOnlyCollection<string>? FixtureIds { get; init; }
    }

    public sealed class Report
    {
        public int Frames;
        public int Channels;
        public int Universes;
        public int Fixtures;
        public double Seconds;
        public long Bytes;
        public bool HitLimit;
        public int? JumpBackTo;
        public string? JumpBackName;
        public List<(int step, string name, double t)> Scenes = new();
    }

    /// <summary>
    /// Channels to record, as (universe, dmx address). Two fixtures can legitimately
    /// share a channel, so the dedupe is here.
    /// </summary>
    public static List<(byte uni, ushort ch)> ChannelMap(PatchRuntime patch, IEnumerable<PatchedFixture> fixtures)
    {
        var set = new HashSet<(int, int)>();
        var list = new List<(byte, ushort)>();
        foreach (var f in fixtures)
        {
            var n = patch.ModeOf(f)?.Channels.Count ?? 1;
            for (var i = 0; i < n; i++)
            {
                var ch = f.Address + i;
                if (ch is < 1 or > 512 || f.Universe is < 0 or > 255) continue;
                if (set.Add((f.Universe, ch))) list.Add(((byte)f.Universe, (ushort)ch));
            }
        }
        return list;
    }

    public static Report Export(PatchRuntime patch, Show show, string outPath, Options o,
        EffectLibrary? effects = null, string? mediaDir = null, string? trajDir = null)
    {
        var steps = ShowCompiler.Compile(patch, show, effects, mediaDir, trajDir);
        var fixtures = o.FixtureIds is { Count: > 0 } ids
            ? patch.Venue.Fixtures.Where(f => ids.Contains(f.Id, StringComparer.OrdinalIgnoreCase)).ToList()
            : patch.Venue.Fixtures.ToList();
        var map = ChannelMap(patch, fixtures);
        if (map.Count == 0) throw new InvalidOperationException(Loc.T("Aucun canal à exporter."));

        var report = new Report
        {
            Channels = map.Count,
            Fixtures = fixtures.Count,
            Universes = map.Select(m => m.uni).Distinct().Count()
        };

        var name = "DorviVex " + show.Name + " - " + patch.Venue.Name;
        // Records the manual overlay on top of the rendered picture.
        var buf = new byte[map.Count];
        int uc = Math.Max(1, patch.UniverseCount);
        var mMask = new byte[uc][]; var mVals = new byte[uc][];
        for (int i = 0; i < uc; i++) { mMask[i] = new byte[512]; mVals[i] = new byte[512]; }
        bool manual = patch.AddManualOverlay(mMask, mVals);
        // Write to a temporary then swap, so a failed export doesn't leave a
        // half-finished file under the real name.
        var tmp = outPath + ".tmp";
        OfflineRender.Result r;
        try
        {
            using (var w = new DmxStream2.Writer(tmp, map, o.FrameSeconds, name, o.KeyframeEvery))
            {
                r = OfflineRender.Run(steps, patch.UniverseCount, new OfflineRender.Options
                {
                    FromStep = o.FromStep,
                    ToStep = o.ToStep,
                    FrameSeconds = o.FrameSeconds,
                    HoldSeconds = o.HoldSeconds,
                    BlackoutKeep = patch.BuildBlackoutKeep(),
                    ChannelClass = patch.BuildChannelClass(),
                    FinePairs = patch.BuildFinePairs()
                }, frame =>
                {
                    for (int i = 0; i < map.Count; i++)
                    {
                        var (u, ch) = map[i];
                        // Universes the render doesn't have are written as zero.
                        buf[i] = manual && u < uc && mMask[u][ch - 1] != 0 ? mVals[u][ch - 1]
                            : u < frame.Length ? frame[u][ch - 1] : (byte)0;
                    }
                    w.WriteFrame(buf);
                });
            }
            File.Move(tmp, outPath, overwrite: true);
        }
        catch
        {
            try { File.Delete(tmp); } catch { }
            throw;
        }

        report.Frames = r.Frames;
        report.Seconds = r.Seconds;
        report.HitLimit = r.HitLimit;
        report.JumpBackTo = r.JumpBackTo;
        if (r.JumpBackTo is { } jb && jb >= 0 && jb < show.Steps.Count)
            report.JumpBackName = show.Steps[jb].Name;
        report.Bytes = new FileInfo(outPath).Length;
        foreach (var (st, t) in r.SceneStarts)
            if (st >= 0 && st < show.Steps.Count) report.Scenes.Add((st, show.Steps[st].Name, t));
        return report;
    }

    // ----------------------- send to a DorviVex Player -----------------------

    public sealed record SendResult(bool Declared, string? PlayedAs);

    /// <summary>
    /// PUT a file into the player's clip directory, optionally declaring it and playing it.
    ///
    /// <para>Declaring adds the file to the [clips] section of the player's player.ini;
    /// playing it sends a play command for that clip. They are separate on purpose, so
    /// "upload" is not a trigger and stays a safe default.</para>
    /// </summary>
    public static async Task<SendResult> SendAsync(string address, string pin, string localPath,
        string fileName, string? declareAs, bool play = false, CancellationToken ct = default)
    {
        var baseUrl = address.StartsWith("http", StringComparison.OrdinalIgnoreCase)
            ? address.TrimEnd('/') : "http://" + address;
        var pinArg = string.IsNullOrEmpty(pin) ? "" : "pin=" + Uri.EscapeDataString(pin);
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };

        using (var body = new StreamContent(File.OpenRead(localPath)))
        {
            var put = await http.PutAsync(
                $"{baseUrl}/api/clip?f={Uri.EscapeDataString(fileName)}&{pinArg}", body, ct);
            if (!put.IsSuccessStatusCode)
                throw new InvalidOperationException(Loc.T("Le player a refusé le fichier ({0}).", (int)put.StatusCode));
        }

        if (declareAs is null && !play) return new SendResult(false, null);

        var ini = await http.GetStringAsync(baseUrl + "/api/config", ct);
        bool declared = false;
        if (declareAs is not null)
        {
            var updated = DeclareClip(ini, declareAs, fileName);
            if (updated != ini)
            {
                var st = await http.PutAsync(baseUrl + "/api/config?" + pinArg,
                    new StringContent(updated, Encoding.UTF8, "text/plain"), ct);
                if (!st.IsSuccessStatusCode)
                    throw new InvalidOperationException(Loc.T("Le player a refusé player.ini ({0}).", (int)st.StatusCode));
                ini = updated;
                declared = true;
            }
        }
        if (!play) return new SendResult(declared, null);

        // Playing goes by clip id, looked up from the file name in player.ini.
        var clip = ClipForFile(ini, fileName)
            ?? throw new InvalidOperationException(Loc.T(
                "Aucun clip de player.ini ne joue {0} : cochez la déclaration du clip.", fileName));
        var cmd = await http.PostAsync(
            $"{baseUrl}/api/cmd?c={Uri.EscapeDataString("play:" + clip)}&{pinArg}", null, ct);
        if (!cmd.IsSuccessStatusCode)
            throw new InvalidOperationException(Loc.T("Le player a refusé la lecture ({0}).", (int)cmd.StatusCode));
        return new SendResult(declared, clip);
    }

    /// <summary>The id a clip plays under, from its file name, or null when it is not one.</summary>
    public static string? ClipForFile(string ini, string fileName)
    {
        bool inClips = false;
        foreach (var l in ini.Replace("\r\n", "\n").Split('\n'))
        {
            var s = l.Trim();
            if (s.StartsWith('[')) { inClips = s.Equals("[clips]", StringComparison.OrdinalIgnoreCase); continue; }
            if (!inClips || s.StartsWith(';') || s.StartsWith('#')) continue;
            var eq = s.IndexOf('=');
            if (eq <= 0) continue;
            var val = s[(eq + 1)..];
            var c = val.IndexOf(" ;", StringComparison.Ordinal);
            if (c >= 0) val = val[..c];
            if (val.Trim().Equals(fileName, StringComparison.OrdinalIgnoreCase))
                return s[..eq].Trim();
        }
        return null;
    }

    /// <summary>
    /// player.ini with <paramref name="clip"/> declared as <paramref name="file"/>.
    /// Appends to [clips] when the id is free; an id that already points elsewhere is
    /// left alone rather than overwritten, because it may be another show's take.
    /// </summary>
    public static string DeclareClip(string ini, string clip, string file)
    {
        var lines = ini.Replace("\r\n", "\n").Split('\n').ToList();
        int start = lines.FindIndex(l => l.Trim().Equals("[clips]", StringComparison.OrdinalIgnoreCase));
        if (start < 0)
        {
            // No [clips] section at all: add one rather than refuse, so declaring a
            // clip to an older player.ini still works.
            while (lines.Count > 0 && lines[^1].Trim().Length == 0) lines.RemoveAt(lines.Count - 1);
            lines.Add(""); lines.Add("[clips]"); lines.Add(clip + " = " + file); lines.Add("");
            return string.Join("\n", lines);
        }
        int end = start + 1;
        while (end < lines.Count && !lines[end].TrimStart().StartsWith('[')) end++;
        for (int i = start + 1; i < end; i++)
        {
            var t = lines[i].Trim();
            int eq = t.IndexOf('=');
            if (eq > 0 && !t.StartsWith(';') && t[..eq].Trim().Equals(clip, StringComparison.OrdinalIgnoreCase))
                return ini;
        }
        int at = end;
        while (at > start + 1 && lines[at - 1].Trim().Length == 0) at--;  // before blank lines
        lines.Insert(at, clip + " = " + file);
        return string.Join("\n", lines);
    }
}
