/*
 * Compiles a show into runtime steps. Each step's final scene is rendered into base DMX levels and
 * a mask, and "hold" fixtures that the scene leaves out copy the previous step's levels. The
 * step's timeline then becomes four things: light blocks (scenes and effects, with overlap
 * crossfades), blackout blocks, pre-baked frame sequences (pixel maps, dynamic effects and
 * trajectory files at 0.04 s per frame), and time-sorted cues for media, audio, robots, masks,
 * modules, jumps and waits. Compile sets a per-thread context (labels, step count, effect library,
 * folders) before any timeline is compiled. Baked frames are kept in two static caches shared
 * across threads under locks.
 */
using System.Globalization;
using DorviVex.Core.Files;

namespace DorviVex.Core.Render;

public static class ShowCompiler
{
    /// <summary>
    /// Keyed by the resolved trajectory path, case-insensitively. An entry is reused only while the
    /// file time, baked duration, universe count, patch instance and palette object all still
    /// match.
    /// </summary>
    private static readonly Dictionary<string, TrajCache> trajCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Pixel maps and dynamic effects share this cache. The key is a string of content, window,
    /// universe count and fixture placements, and the whole cache is cleared once it holds more
    /// than 64 entries.
    /// </summary>
    private static readonly Dictionary<string, (byte[][][] frames, byte[][] mask)> dynCache = new();
    /// <summary>
    /// Per-thread compile context, so threads compiling at the same time do not see each other's
    /// labels or folders. Compile sets it, and ResolveStep, ResolveScene and CompileTimeline read
    /// it. It is not reset when Compile returns.
    /// </summary>
    [ThreadStatic] private static Dictionary<string, int>? compileLabels;
    [ThreadStatic] private static int compileStepCount;
    [ThreadStatic] private static EffectLibrary? compileEffects;
    [ThreadStatic] private static string? compileTrajDir;
    [ThreadStatic] private static string? compileMediaDir;

    /// <summary>
    /// Tie-break for cues at the same time. Stops come first (the MediaStop kind, or any payload
    /// starting with "stop", such as "stoptrack:" or "stopseq"), other cues next, and plays last.
    /// So a clip ending at 12 s is stopped before one starting at 12 s is played.
    /// </summary>
    private static int Pri(Cue c) =>
        c.Kind == CueKind.MediaStop || c.Payload.StartsWith("stop", StringComparison.OrdinalIgnoreCase) ? 0 :
        c.Kind == CueKind.MediaPlay ? 2 :
        1;

    /// <summary>Résout une instruction structurelle (SAUT/PARALLÈLE) en numéro de scène : "3", "@coupole"…</summary>
    private static int? ResolveStep(string? reference)
    {
        // A blank reference resolves to no step, and the caller then logs and drops the
        // instruction.
        if (string.IsNullOrWhiteSpace(reference)) return null;
        var r = reference.Trim();
        // "@name" looks up a step label case-insensitively, trimmed after the '@', so "@ coupole"
        // finds the label "coupole". An unknown label gives null.
        if (r.StartsWith('@'))
            return compileLabels is not null && compileLabels.TryGetValue(r[1..].Trim(), out var labelStep) ? labelStep : null;
        // Otherwise the text must be a zero-based step index inside [0, step count). Anything
        // unparsable, negative or too large gives null.
        var cible = int.TryParse(r, out var n) ? n : -1;
        return cible >= 0 && cible < compileStepCount ? cible : null;
    }

    public static IReadOnlyList<Step> Compile(PatchRuntime patch, Show show, EffectLibrary? effects = null,
        string? mediaDir = null, string? trajDir = null)
    {
        // The context must be in place before the loop below, because CompileTimeline reads it
        // through ResolveScene, ResolveStep and the trajectory and media folders.
        compileEffects = effects;
        compileMediaDir = mediaDir;
        compileTrajDir = trajDir;
        // Labels are trimmed and compared case-insensitively. The first step holding a label keeps
        // it, and the warning reports the kept step's number counted from 1.
        compileLabels = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < show.Steps.Count; i++)
        {
            var repere = show.Steps[i].Label;
            if (repere is { Length: > 0 } && !compileLabels.TryAdd(repere.Trim(), i))
                AppLog.Warn("conduite", Loc.T("Repère « {0} » utilisé par plusieurs scènes : la première ({1}) est retenue.", repere, compileLabels[repere.Trim()] + 1));
        }
        // The step count is set before any timeline is compiled, so a jump to a later step passes
        // the range check in ResolveStep.
        compileStepCount = show.Steps.Count;

        var steps = new List<Step>(show.Steps.Count);
        // The previous step's frame after its own holds were applied, so a held fixture keeps its
        // levels over several unmentioned steps in a row.
        byte[][]? prev = null;
        foreach (var ss in show.Steps)
        {
            // Fresh zeroed 512-byte buffers per universe for each step. The frame gets the levels,
            // and bmask gets a 1 on every channel the step owns.
            var frame = NewBuffers(patch.UniverseCount);
            var bmask = NewBuffers(patch.UniverseCount);
            var mentioned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Collects the id of every fixture the final scene covers, so the hold pass below can
            // tell which fixtures the scene left out.
            SceneRenderer.Render(patch, ss.Final, frame, mentioned, bmask);
            // The first step has no previous frame, so nothing is held there. For a later step, a
            // fixture set to "hold" that the scene does not mention copies the previous levels
            // over its whole channel footprint and marks them as owned.
            if (prev is not null)
                foreach (var f in patch.Venue.Fixtures)
                {
                    if (!string.Equals(f.OnUnmentioned, "hold", StringComparison.OrdinalIgnoreCase)) continue;
                    if (mentioned.Contains(f.Id)) continue;
                    var mode = patch.ModeOf(f);
                    // Fixtures with no mode, an unknown universe or an address outside 1–512 are
                    // not held.
                    if (mode is null || f.Universe < 0 || f.Universe >= frame.Length || f.Address is < 1 or > 512) continue;
                    var off = f.Address - 1;
                    // The footprint is cut at channel 512. For example, address 510 with a
                    // 6-channel mode gives off 509 and n = min(6, 3) = 3.
                    var n = Math.Min(mode.Channels.Count, 512 - off);
                    Array.Copy(prev[f.Universe], off, frame[f.Universe], off, n);
                    for (var c = 0; c < n; c++)
                        bmask[f.Universe][off + c] = 1;
                }

            var (lb, cu, dm, tb) = CompileTimeline(patch, ss);

            // A looping step lasts until its latest item ends (start + duration, where a missing
            // duration counts as 0). With no items it lasts 0.
            var dur = ss.Loop
                ? (ss.Tracks.SelectMany(t => t.Items).Select(i => i.Start + (i.Duration ?? 0)).DefaultIfEmpty(0).Max())
                : 0;
            // A loop with a positive length advances only after LoopMaxSeconds when that is
            // positive, and otherwise never (null). Non-looping steps, and loops of length 0, take
            // their trigger from ParseAutoAdvance.
            var autoAdv = dur > 0
                ? (ss.LoopMaxSeconds is > 0 ? ss.LoopMaxSeconds : null)
                : ParseAutoAdvance(ss);
            steps.Add(new Step
            {
                Name = ss.Name,
                Label = string.IsNullOrWhiteSpace(ss.Label) ? null : ss.Label.Trim(),
                FadeSeconds = ss.FadeSeconds,
                Levels = frame,
                BaseMask = bmask,
                AutoAdvanceSeconds = autoAdv,
                LoopSeconds = dur > 0 ? dur : null,
                LightBlocks = lb, Cues = cu, DmxBlocks = dm, TrajBlocks = tb,
            });
            // Becomes the previous frame for the next step, held channels included.
            prev = frame;
        }
        return steps;
    }

    /// <summary>
    /// Works in passes over the step's tracks. First come the baked blocks, whose time bands and
    /// masks are recorded per track. Light blocks follow, then blackouts that use those bands, and
    /// then cues. The cues are sorted by time and Pri at the end, so the order in which they are
    /// added does not set their firing order.
    /// </summary>
    private static (List<LightBlock> lb, List<Cue> cu, List<DmxBlock> dm, List<TrajectoryBlock> tb)
        CompileTimeline(PatchRuntime patch, ShowStep ss)
    {
        var lights = new List<LightBlock>();
        var cues = new List<Cue>();
        var dmxBlocks = new List<DmxBlock>();
        var trajBlocks = new List<TrajectoryBlock>();
        // Per track, the (start, end, mask) of each baked block. The blackout pass uses them to
        // widen its fades and to find which fixtures the track drives.
        var bandes = new Dictionary<Track, List<(double d, double f, byte[][] m)>>();

        foreach (var piste in ss.Tracks)
        {
            // The item that ends last on the track (start + duration, missing duration as 0). On a
            // tie the earlier item in the list is kept, since >= returns a. Only a trajectory that
            // is this item gets Hold.
            var dernier = piste.Items.Count == 0 ? null
                : piste.Items.Aggregate((a, b) => a.Start + (a.Duration ?? 0) >= b.Start + (b.Duration ?? 0) ? a : b);
            foreach (var item in piste.Items)
            {
                // 1) Pixels-map
                if (item.Type == "pixelmap" && item.Pix is { } pixParam)
                {
                    // Returns null when the map finds no pixels. Nothing is then added, and the
                    // track gets no band for the item.
                    var tr = CompilePixelMap(patch, item, pixParam, compileMediaDir);
                    if (tr is not null)
                    {
                        trajBlocks.Add(tr);
                        if (!bandes.TryGetValue(piste, out var band)) bandes[piste] = band = new();
                        band.Add((tr.Start, tr.Start + tr.Duration, tr.Mask));
                    }
                    continue;
                }
                // 2) Effet dynamique
                if (item.Type == "dynfx" && item.Fx is { } fx)
                {
                    // Returns null when the effect orders no fixtures, and the item is then
                    // dropped the same way.
                    var tr = CompileDynFx(patch, item, fx);
                    if (tr is not null)
                    {
                        trajBlocks.Add(tr);
                        if (!bandes.TryGetValue(piste, out var band)) bandes[piste] = band = new();
                        band.Add((tr.Start, tr.Start + tr.Duration, tr.Mask));
                    }
                    continue;
                }
                // 3) Trajectoire
                if (item.Type == "trajectory" && !string.IsNullOrEmpty(item.Ref) && compileTrajDir is not null)
                {
                    var tr = CompileTrajectory(patch, compileTrajDir, item, hold: ReferenceEquals(item, dernier));
                    if (tr is not null)
                    {
                        trajBlocks.Add(tr);
                        if (!bandes.TryGetValue(piste, out var band)) bandes[piste] = band = new();
                        band.Add((tr.Start, tr.Start + tr.Duration, tr.Mask));
                    }
                }
            }
        }

        // 4) Blocs de LUMIÈRE, une séquence par piste.
        foreach (var piste in ss.Tracks)
        {
            // Only items that resolve to a scene (an inline scene, or a library effect found by
            // name) make light blocks. The sort by start is stable, so items starting together
            // keep their list order.
            var items = piste.Items.Where(i => ResolveScene(i) is not null).OrderBy(i => i.Start).ToList();
            var fadeIn = items.Select(i => i.FadeIn ?? 0).ToArray();
            var fadeOut = items.Select(i => i.FadeOut ?? 0).ToArray();
            var mix = new double[items.Count];
            // Each item is compared only with the one just before it, and a missing duration
            // counts as 5 s. Example: an item at 0 s lasting 5 s ends at 5, and the next starts at
            // 3, so chev = 2. The next item's fade-in becomes at least 2, the earlier item's
            // fade-out becomes exactly 2, and mix[k] = 5 marks the end of the crossfade.
            for (var k = 1; k < items.Count; k++)
            {
                var chute = items[k - 1].Start + (items[k - 1].Duration ?? 5);
                var chev = chute - items[k].Start;
                if (chev > 0) { fadeIn[k] = Math.Max(fadeIn[k], chev); fadeOut[k - 1] = chev; mix[k] = chute; }
            }
            LightBlock? prevBlock = null;
            for (var k = 0; k < items.Count; k++)
            {
                // Each block renders only its own scene into fresh buffers, with its own mask.
                // Fixture ids are not collected here.
                var frame = NewBuffers(patch.UniverseCount);
                var msk = NewBuffers(patch.UniverseCount);
                SceneRenderer.Render(patch, ResolveScene(items[k]), frame, null, msk);
                // A crossfade links the two blocks both ways. The new block knows its source and
                // the window from its start to the previous item's end, and the previous block
                // points to it through MixInto. prevBlock starts as null on every track.
                var mixed = k > 0 && mix[k] > 0 && prevBlock is not null;
                var lb = new LightBlock
                {
                    Start = items[k].Start, Duration = items[k].Duration ?? 5,
                    FadeIn = fadeIn[k], FadeOut = fadeOut[k],
                    Levels = frame, Mask = msk, Hold = items[k].Hold,
                    MixFrom = mixed ? prevBlock : null, MixStart = mixed ? items[k].Start : 0, MixEnd = mixed ? mix[k] : 0,
                };
                if (mixed) prevBlock!.MixInto = lb;
                lights.Add(lb); prevBlock = lb;
            }
        }

        // 5) Blocs BLACKOUT
        foreach (var piste in ss.Tracks)
        {
            // The spans of the track's scene items (missing duration counts as 5 s) plus the bands
            // of its baked blocks. The blackout fades below are widened against these.
            var scenes = piste.Items.Where(i => ResolveScene(i) is not null).ToList();
            var spans = scenes.Select(i => (i.Start, i.Start + (i.Duration ?? 5))).ToList();
            var live = bandes.TryGetValue(piste, out var liveBands) ? liveBands : new List<(double d, double f, byte[][] m)>();
            spans.AddRange(live.Select(t => (t.d, t.f)));
            // The union of the channels that any scene item or baked block on this track writes.
            // arme turns true once any channel is marked.
            var occupees = NewBuffers(patch.UniverseCount);
            var arme = false;
            foreach (var sc in scenes)
            {
                var levels = NewBuffers(patch.UniverseCount); var sceneMask = NewBuffers(patch.UniverseCount);
                SceneRenderer.Render(patch, ResolveScene(sc), levels, null, sceneMask);
                for (var u = 0; u < sceneMask.Length; u++) for (var c = 0; c < sceneMask[u].Length; c++)
                        if (sceneMask[u][c] != 0) { occupees[u][c] = 1; arme = true; }
            }
            foreach (var (_, _, bandMask) in live)
                for (var u = 0; u < bandMask.Length && u < occupees.Length; u++)
                    for (var c = 0; c < bandMask[u].Length && c < occupees[u].Length; c++)
                        if (bandMask[u][c] != 0) { occupees[u][c] = 1; arme = true; }
            // A blackout's levels stay all zero, so it works through its mask alone. It marks
            // every channel whose preset starts with "Intensity", on every patched fixture when
            // the track drives nothing. Otherwise it marks only fixtures that have at least one
            // channel the track drives.
            foreach (var bo in piste.Items.Where(i => i.Type == "blackout"))
            {
                var noir = NewBuffers(patch.UniverseCount); var mask = NewBuffers(patch.UniverseCount);
                foreach (var fx in patch.Venue.Fixtures)
                {
                    var mode = patch.ModeOf(fx);
                    if (mode is null || fx.Universe < 0 || fx.Universe >= mask.Length) continue;
                    var off = fx.Address - 1;
                    var vu = false;
                    // The loop stops at the first channel past 511. The >= 0 test also stops it at
                    // once for an address of 0 or less.
                    for (var j = 0; j < mode.Channels.Count && off + j is >= 0 and < 512; j++)
                        if (occupees[fx.Universe][off + j] != 0) { vu = true; break; }
                    if (!arme || vu)
                        for (var j = 0; j < mode.Channels.Count && off + j is >= 0 and < 512; j++)
                            if (mode.Channels[j].Channel.Preset.StartsWith("Intensity", StringComparison.OrdinalIgnoreCase))
                                mask[fx.Universe][off + j] = 1;
                }
                var t0b = bo.Start; var d0b = bo.Duration ?? 5; var t1b = t0b + d0b;
                var fib = bo.FadeIn ?? 0; var fob = bo.FadeOut ?? 0;
                // The fades grow to cover content that overlaps the blackout. Example: a scene
                // from 0 to 10 s and a blackout starting at 6 s lasting 2 s. The start lies inside
                // the scene, so the fade-in becomes at least min(2, 4) = 2. The end at 8 s also
                // lies inside, so the fade-out becomes at least min(2, 8) = 2.
                foreach (var (dd, ff) in spans)
                {
                    if (dd < t0b && t0b < ff) fib = Math.Max(fib, Math.Min(d0b, ff - t0b));
                    if (dd < t1b && t1b <= ff) fob = Math.Max(fob, Math.Min(d0b, t1b - dd));
                }
                lights.Add(new LightBlock { Start = t0b, Duration = d0b, FadeIn = fib, FadeOut = fob, Levels = noir, Mask = mask, Blackout = true });
            }
        }

        // The spans of audio media items across all tracks of the step, used by "silence". A
        // missing duration gives an empty span, which no silence falls inside.
        var audioSpans = ss.Tracks.SelectMany(t => t.Items).Where(i => i.Type == "media" && i.Ref is not null && IsAudioFile(i.Ref)).Select(i => (i.Start, i.Start + (i.Duration ?? 0))).ToList();

        foreach (var piste in ss.Tracks)
        {
            // Volume changes on the same track ramp over their overlap. Example: one at 0 s
            // lasting 4 s and the next at 3 s gives the second a 1 s ramp. The first always ramps
            // over 0 s.
            var volumes = piste.Items.Where(i => i.Type == "audio-volume").OrderBy(i => i.Start).ToList();
            var volumeRamp = new Dictionary<TimelineItem, double>();
            for (var k = 0; k < volumes.Count; k++)
            {
                var ramp = 0.0;
                if (k > 0) { var prevEnd = volumes[k - 1].Start + (volumes[k - 1].Duration ?? 0); ramp = Math.Max(0, prevEnd - volumes[k].Start); }
                volumeRamp[volumes[k]] = ramp;
            }
            // Audio clips on the same track crossfade over their overlap. Both the earlier clip's
            // fade-out and the later clip's fade-in are raised to at least the overlap, and each
            // keeps any longer fade of its own.
            var audios = piste.Items.Where(i => i.Type == "media" && i.Ref is not null && IsAudioFile(i.Ref)).OrderBy(i => i.Start).ToList();
            var audioFadeIn = new Dictionary<TimelineItem, double>(); var audioFadeOut = new Dictionary<TimelineItem, double>();
            foreach (var au in audios) { audioFadeIn[au] = au.FadeIn ?? 0; audioFadeOut[au] = au.FadeOut ?? 0; }
            for (var k = 1; k < audios.Count; k++)
            {
                var overlap = audios[k - 1].Start + (audios[k - 1].Duration ?? 0) - audios[k].Start;
                if (overlap > 0) { audioFadeOut[audios[k - 1]] = Math.Max(audioFadeOut[audios[k - 1]], overlap); audioFadeIn[audios[k]] = Math.Max(audioFadeIn[audios[k]], overlap); }
            }
            var inv = CultureInfo.InvariantCulture;
            // Walks the track's items together with the extra media items that robot speech on the
            // PA adds. Those keep the track's name in their cues.
            foreach (var item in WithRobotVoiceOnPa(piste.Items))
            {
                switch (item.Type)
                {
                    case "media":
                        if (string.IsNullOrEmpty(item.Ref)) break;
                        var monitor = 0;
                        var isAud = IsAudioFile(item.Ref);
                        var skip = Math.Max(0, item.MediaOffset ?? 0);
                        // Only "none" and "project" (any case) are kept, lowercased. Anything
                        // else, including a missing value, becomes "scene".
                        var pre = (item.Preload ?? "scene").ToLowerInvariant();
                        var preload = pre is "none" or "project" ? item.Preload!.ToLowerInvariant() : "scene";
                        // Identifies a clip per track. An audio stop names this id, so a stop
                        // refers to the clip as played on this track.
                        var private_Id = $"{item.Ref}|{piste.Name}";
                        // Audio clips use the fades widened by overlap. Other media use their own
                        // fades, with 0 when none is set.
                        var fi = audioFadeIn.TryGetValue(item, out var fiAud) && isAud ? fiAud : (item.FadeIn ?? 0);
                        var fo = audioFadeOut.TryGetValue(item, out var foAud) && isAud ? foAud : (item.FadeOut ?? 0);
                        // Built with invariant culture and at most 3 decimals. The same clip on
                        // the same track with equal fades, duration and offset therefore gives the
                        // same key, for example "x.wav|T|1.5|0|10|0".
                        var cmd_key = string.Create(inv, $"{private_Id}|{fi:0.###}|{fo:0.###}|{(item.Duration ?? 0):0.###}|{skip:0.###}");
                        var module = "video";
                        string cle, stopOut;
                        double? mediaFadeIn = null, mediaFadeOut = null;
                        string? seek = null;
                        if (isAud)
                        {
                            module = "audio"; cle = $"play:{cmd_key}";
                            stopOut = $"stop:{private_Id}";
                        }
                        else
                        {
                            // The screen is found by name, case-insensitively. An unknown or
                            // missing screen leads to the local playback branch with monitor 0.
                            var screenName = item.Screen;
                            var scr = screenName is { Length: > 0 } ? patch.Venue.Screens.FirstOrDefault(s => s.Name.Equals(screenName, StringComparison.OrdinalIgnoreCase)) : null;
                            // An "ip" screen drives its player through the ppip module, and the
                            // clip is matched to one of the screen's slots by file name. With no
                            // matching slot the payload carries "NOSLOT:" and the clip.
                            if (scr is { Kind: "ip" })
                            {
                                module = "ppip";
                                var player = scr.Player ?? "";
                                var slot = scr.Slots.FirstOrDefault(s => string.Equals(s.File, item.Ref, StringComparison.OrdinalIgnoreCase));
                                mediaFadeIn = item.FadeIn;
                                mediaFadeOut = item.FadeOut;
                                if (slot == null) cle = $"{player}|NOSLOT:{item.Ref}";
                                else
                                {
                                    // The slot letter is the first character of the slot name,
                                    // uppercased, or 'A' when the name is empty. A video slot gets
                                    // the fixed-width DCVI command with fades, and an image slot
                                    // gets "DCIM{letter}0".
                                    var letter = char.ToUpperInvariant(slot.Slot is { Length: > 0 } slotName ? slotName[0] : 'A');
                                    cle = slot.Video ? $"{player}|{PpipVideoCmd(letter, item.FadeIn ?? 0, item.FadeOut ?? 0)}" : $"{player}|DCIM{letter}0";
                                    // A start offset for a video slot is sent as a separate seek
                                    // cue, timed 0.05 s after the play cue below.
                                    if (slot.Video && skip > 0) seek = string.Create(inv, $"{player}|SCVI:{skip:0.###}");
                                }
                                stopOut = $"{player}|STOP";
                            }
                            else
                            {
                                // Local video uses the long "playon" form when a monitor, an
                                // offset or a fade is set, with -1 for a fade that is not set.
                                // Example: monitor 2, offset 1.5 s and fade-in 0.5 s give
                                // "playon:clip.mp4:2:1500:500:-1". Otherwise the payload is just
                                // "play:clip.mp4".
                                monitor = scr?.Monitor ?? 0;
                                var offsetMs = (int)Math.Round(skip * 1000);
                                mediaFadeIn = item.FadeIn;
                                mediaFadeOut = item.FadeOut;
                                var fiMs = item.FadeIn is > 0 ? (int)Math.Round(item.FadeIn.Value * 1000) : -1;
                                var foMs = item.FadeOut is > 0 ? (int)Math.Round(item.FadeOut.Value * 1000) : -1;
                                cle = monitor > 0 || offsetMs > 0 || fiMs >= 0 || foMs >= 0
                                    ? $"playon:{item.Ref}:{monitor}:{offsetMs}:{fiMs}:{foMs}"
                                    : $"play:{item.Ref}";
                                stopOut = $"stop:{item.Ref}";
                            }
                        }
                        // The play cue carries the audio key only for audio and the monitor only
                        // for video. The video fades ride on the cue itself.
                        cues.Add(new Cue
                        {
                            Time = item.Start, Kind = CueKind.MediaPlay, Module = module, Payload = cle,
                            MediaName = item.Ref, MediaDuration = item.Duration,
                            Track = piste.Name, MediaOffset = skip, AudioSpec = isAud ? cmd_key : null,
                            Preload = preload, Screen = item.Screen, Monitor = isAud ? null : monitor,
                            FadeIn = mediaFadeIn,
                            FadeOut = mediaFadeOut,
                        });
                        if (seek is not null)
                            cues.Add(new Cue { Time = item.Start + 0.05, Module = "ppip", Payload = seek });
                        // A stop cue is only added when the item has a duration. For the "video"
                        // module a fade-out moves the stop earlier by the fade, capped at the
                        // duration and never before the start. Example: start 10 s, duration 8 s,
                        // fade-out 2 s gives a stop at 16 s. Audio and ppip stop at the item's
                        // end.
                        if (item.Duration is { } d_)
                        {
                            var stopAt = item.Start + d_;
                            if (mediaFadeOut is { } fo2 && fo2 > 0 && module == "video")
                                stopAt = Math.Max(item.Start, stopAt - Math.Min(fo2, d_));
                            cues.Add(new Cue { Time = stopAt, Kind = CueKind.MediaStop, Module = module, Payload = stopOut, MediaName = item.Ref, Track = piste.Name });
                        }
                        break;
                    case "dmx":
                        if (string.IsNullOrEmpty(item.Ref)) break;
                        // A relative ref is resolved against the media folder when one is set. The
                        // block is added even when the file is missing (default duration 10 s).
                        // When the file exists, DmxStream.Open runs in the background and any
                        // exception it throws is discarded.
                        var dmxPath = PathCase.Resolve(compileMediaDir is not null && !Path.IsPathRooted(item.Ref) ? Path.Combine(compileMediaDir, item.Ref) : item.Ref);
                        dmxBlocks.Add(new DmxBlock { Start = item.Start, Duration = item.Duration ?? 10, Path = dmxPath });
                        if (!File.Exists(dmxPath)) break;
                        Task.Run(() => { try { DmxStream.Open(dmxPath); } catch { } });
                        break;
                    // Stops every audio track. When the silence starts inside an audio span of any
                    // track, it fades over the rest of that span, capped at its own duration.
                    // Example: audio from 0 to 20 s and a silence at 15 s lasting 3 s give
                    // "stoptrack:*|3".
                    case "silence":
                        var restant = 0.0;
                        foreach (var (spanStart, spanEnd) in audioSpans)
                            if (spanStart <= item.Start && item.Start < spanEnd)
                                restant = Math.Max(restant, Math.Min(item.Duration ?? 0, spanEnd - item.Start));
                        cues.Add(new Cue { Time = item.Start, Module = "audio", Payload = restant > 0 ? FormattableString.Invariant($"stoptrack:*|{restant:0.###}") : "stoptrack:*" });
                        break;
                    // Sends one stop cue per listed track, or one cue for all tracks when none are
                    // listed.
                    case "audio-stop":
                        var pp = item.StopTracks;
                        if (pp is { Count: > 0 })
                            foreach (var p in pp)
                                cues.Add(new Cue { Time = item.Start, Module = "audio", Payload = $"stoptrack:{p}" });
                        else cues.Add(new Cue { Time = item.Start, Module = "audio", Payload = "stoptrack:*" });
                        break;
                    // Left and right levels are clamped to 0–1, and a missing level means 1. The
                    // overlap ramp goes both into the payload and into MediaDuration.
                    case "audio-volume":
                        var vL = Math.Clamp(item.VolumeLeft ?? 1.0, 0, 1);
                        var vR = Math.Clamp(item.VolumeRight ?? 1.0, 0, 1);
                        var volFade = volumeRamp.GetValueOrDefault(item, 0);
                        cues.Add(new Cue { Time = item.Start, Module = "audio", Payload = FormattableString.Invariant($"volume:{vL:0.###}:{vR:0.###}:{volFade:0.###}"), VolumeLeft = vL, VolumeRight = vR, MediaDuration = volFade, MasterFade = item.MasterFade });
                        break;
                    // An item with no ref, or one whose command line RobotCatalog cannot build,
                    // gives no cue.
                    case "robot":
                        if (string.IsNullOrEmpty(item.Ref)) break;
                        var rPayload = RobotCatalog.WireLine(item.Command, item.Param, item.Value);
                        if (rPayload is null) break;
                        // A non-negative delay leaves the robot cue at the item start and is
                        // passed to the mask's say command. A negative delay instead moves the
                        // robot cue later. For example, -250 moves it 0.25 s after the start,
                        // while 300 keeps it at the start and passes 300 to the mask.
                        var sysRobotdelay = patch.Venue.RobotVoiceDelayMs;
                        var instantNeeded = item.Start;
                        var pcDelay = 0;
                        if (sysRobotdelay >= 0) pcDelay = sysRobotdelay;
                        else instantNeeded += -sysRobotdelay / 1000.0;
                        cues.Add(new Cue { Time = instantNeeded, Module = "robot", Payload = item.Ref + "\u001f" + rPayload });
                        // A "say" that names a venue mask (matched case-insensitively) also sends
                        // the speech to that mask's module, timed at the item start.
                        if (string.Equals(item.Command, "say", StringComparison.OrdinalIgnoreCase) &&
                            item.Mask is { Length: > 0 } mkName &&
                            patch.Venue.Masks.FirstOrDefault(m => m.Name.Equals(mkName, StringComparison.OrdinalIgnoreCase)) is { } msk)
                        {
                            var maskPayload = MaskCatalog.WireLine(msk.Target, "say", item.Param, null, msk.Brightness, compileMediaDir, pcDelay);
                            if (maskPayload is not null)
                                cues.Add(new Cue { Time = item.Start, Module = msk.Module, Payload = maskPayload });
                        }
                        break;
                    case "masque":
                        if (string.IsNullOrEmpty(item.Ref)) break;
                        var msk2 = patch.Venue.Masks.FirstOrDefault(m => m.Name.Equals(item.Ref, StringComparison.OrdinalIgnoreCase));
                        if (msk2 is null) break;
                        // A stop sends two cues. Both payloads start with "stop", so Pri puts them
                        // before any other cue at the same time.
                        if (string.Equals(item.Command, "stop", StringComparison.OrdinalIgnoreCase))
                        {
                            cues.Add(new Cue { Time = item.Start, Module = msk2.Module, Payload = "stopseq" });
                            cues.Add(new Cue { Time = item.Start, Module = msk2.Module, Payload = "stopface" });
                            break;
                        }
                        var maskPayload2 = MaskCatalog.WireLine(msk2.Target, item.Command, item.Param, item.Value, msk2.Brightness, compileMediaDir, 0);
                        if (maskPayload2 is not null)
                            cues.Add(new Cue { Time = item.Start, Module = msk2.Module, Payload = maskPayload2 });
                        break;
                    case "module":
                        if (string.IsNullOrEmpty(item.Ref)) break;
                        var modName = patch.Venue.Modules.FirstOrDefault(m => string.Equals(m.Name, item.Ref, StringComparison.OrdinalIgnoreCase));
                        var commandName = item.Command ?? "";
                        // The command is mapped through the module's own command table when the
                        // module is known and has an entry for it. Otherwise it is sent as typed,
                        // and an empty command sends nothing.
                        if (modName is not null && commandName.Length > 0 && modName.Commands.TryGetValue(commandName, out var ouvertureName))
                            commandName = ouvertureName;
                        if (commandName.Length <= 0) break;
                        cues.Add(new Cue { Time = item.Start, Module = item.Ref, Payload = commandName });
                        break;
                    // The payload is the zero-based index of the target step. A target that cannot
                    // be resolved is logged and gives no cue.
                    case "goto":
                        if (string.IsNullOrEmpty(item.Ref)) break;
                        var gotoStep = ResolveStep(item.Ref);
                        if (gotoStep is { } cible)
                            cues.Add(new Cue { Time = item.Start, Module = "goto", Payload = cible.ToString() });
                        else
                            AppLog.Warn("conduite", Loc.T("Saut vers « {0} » : scène introuvable — ignoré.", item.Ref));
                        break;
                    // The payload is "index|delay", with the delay taken from Value and floored at
                    // 0.
                    case "parallel":
                        if (string.IsNullOrEmpty(item.Ref)) break;
                        var parStep = ResolveStep(item.Ref);
                        if (parStep is int parallelTargetStep)
                            cues.Add(new Cue { Time = item.Start, Module = "parstart", Payload = string.Create(CultureInfo.InvariantCulture, $"{parallelTargetStep}|{Math.Max(0.0, item.Value ?? 0)}") });
                        else
                            AppLog.Warn("conduite", Loc.T("Séquence parallèle « {0} » : scène introuvable — ignorée.", item.Ref));
                        break;
                    case "parallel-end":
                        // An empty ref sends -1. A ref that cannot be resolved becomes -2, which
                        // is only logged and gives no cue.
                        var parEnd = string.IsNullOrEmpty(item.Ref) ? -1 : ResolveStep(item.Ref) ?? -2;
                        if (parEnd == -2)
                        {
                            AppLog.Warn("conduite", Loc.T("Fin de séquence parallèle « {0} » : scène introuvable — ignorée.", item.Ref));
                            break;
                        }
                        cues.Add(new Cue { Time = item.Start, Module = "parend", Payload = string.Create(CultureInfo.InvariantCulture, $"{parEnd}|{Math.Max(0.0, item.Value ?? 0)}") });
                        break;
                    case "togglepause":
                        cues.Add(new Cue { Time = item.Start, Module = "pause", Payload = "toggle" });
                        break;
                    // The payload is the monitors joined by ';', then the unit separator, then the
                    // command.
                    case "monitor":
                        var moniteurs = item.Monitors;
                        if (moniteurs is not { Count: > 0 }) break;
                        cues.Add(new Cue { Time = item.Start, Module = "callboard", Payload = string.Join(';', item.Monitors) + "\u001f" + item.Command });
                        break;
                    case "plug":
                        if (string.IsNullOrWhiteSpace(item.Ref)) break;
                        cues.Add(new Cue { Time = item.Start, Module = "plug", Payload = item.Ref + "\u001f" + (item.Command ?? "on") });
                        break;
                    // Six fields joined by the unit separator: command (default "duration"),
                    // param, value, days, and the venue latitude and longitude with 5 decimals.
                    case "wait":
                        cues.Add(new Cue { Time = item.Start, Module = "wait", Payload = string.Create(inv, $"{item.Command ?? "duration"}\u001f{item.Param ?? ""}\u001f{(item.Value ?? 0):0.###}\u001f{item.Days ?? ""}" +
                            $"\u001f{patch.Venue.Latitude:0.#####}\u001f{patch.Venue.Longitude:0.#####}") });
                        break;
                    case "waitkey":
                        cues.Add(new Cue { Time = item.Start, Module = "waitkey", Payload = (item.Ref ?? "Space") + "\u001f" + item.Command });
                        break;
                    // The unit separator inside the line or the key phrase is replaced by a space,
                    // so the payload still splits into exactly four fields. The last field is 1
                    // only when Param is "exact".
                    case "waitline":
                        if (string.IsNullOrWhiteSpace(item.Command)) break;
                        cues.Add(new Cue { Time = item.Start, Module = "waitline", Payload = string.Create(inv, $"{item.Command.Replace('\u001f', ' ')}\u001f{(item.Value ?? 0):0.###}\u001f{(item.Param == "exact" ? 1 : 0)}\u001f{(item.KeyPhrase ?? "").Replace('\u001f', ' ')}") });
                        break;
                }
            }
        }

        // Extra commands join at time 0 before the sort. OrderBy and ThenBy are stable, so cues
        // with equal time and priority keep the order in which they were added.
        CompileExtras(patch, ss, cues);
        cues = cues.OrderBy(c => c.Time).ThenBy(Pri).ToList();
        return (lights, cues, dmxBlocks, trajBlocks);
    }

    /// <summary>
    /// Builds a fixed-width command. Each fade takes exactly six characters: blanks when it is 0 or
    /// less, otherwise up to 3 invariant decimals, right-padded or cut to 6. Example: slot 'B',
    /// fade-in 1.5 and fade-out 0 give "DCVIBO1.5   " followed by six blanks.
    /// </summary>
    private static string PpipVideoCmd(char slot, double fadeIn, double fadeOut)
    {
        static string F6(double v)
        {
            if (v <= 0) return "      ";
            var s = v.ToString("0.###", CultureInfo.InvariantCulture);
            return s.Length < 6 ? s.PadRight(6) : s[..6];
        }
        return $"DCVI{slot}O{F6(fadeIn)}{F6(fadeOut)}";
    }

    /// <summary>
    /// Yields each item unchanged. After a robot "say" on the PA whose Param names an audio file,
    /// it also yields a media item for that clip with the same start and duration, so the clip gets
    /// play and stop cues like any other audio.
    /// </summary>
    private static IEnumerable<TimelineItem> WithRobotVoiceOnPa(IEnumerable<TimelineItem> items)
    {
        foreach (var it in items)
        {
            yield return it;
            if (it.Type == "robot" && it.Pa && string.Equals(it.Command, "say", StringComparison.OrdinalIgnoreCase)
                && it.Param is { Length: > 0 } clip && IsAudioFile(clip))
                yield return new TimelineItem { Type = "media", Ref = clip, Start = it.Start, Duration = it.Duration, Preload = "scene" };
        }
    }

    /// <summary>
    /// Reads one "KEY=value" command per line. Keys are matched case-insensitively and values are
    /// trimmed. Blank lines and lines starting with '#' or ';' are ignored, and unknown lines are
    /// passed whole to "extra-na". Every cue fires at time 0 of the step.
    /// </summary>
    private static void CompileExtras(PatchRuntime patch, ShowStep ss, List<Cue> cues)
    {
        if (ss.ExtraCommands is not { Length: > 0 } extra) return;
        foreach (var rawLine in extra.Split('\n'))
        {
            var line = rawLine.Trim();
            var isComment = line.Length == 0 || line[0] is '#' or ';';
            if (!isComment)
            {
                string Val(int clefLongueur) => line[clefLongueur..].Trim();
                if (line.StartsWith("EXEC=", StringComparison.OrdinalIgnoreCase))
                    cues.Add(new Cue { Time = 0, Module = "exec", Payload = Val(5) });
                else if (line.StartsWith("VP=", StringComparison.OrdinalIgnoreCase))
                    cues.Add(new Cue { Time = 0, Module = "video", Payload = Val(3) });
                else if (line.StartsWith("HOLOFAN=", StringComparison.OrdinalIgnoreCase))
                    cues.Add(new Cue { Time = 0, Module = "holofan", Payload = Val(8) });
                else if (line.StartsWith("CHAIN=", StringComparison.OrdinalIgnoreCase))
                    cues.Add(new Cue { Time = 0, Module = "chain", Payload = Val(6) });
                else if (line.StartsWith("PPIP=", StringComparison.OrdinalIgnoreCase))
                {
                    var ppipVal = Val(5);
                    var ppipCible = "*";
                    // An optional "[target]" before the command picks the player, and "*" is the
                    // default. Example: "PPIP=[Salle] CMD" gives "Salle|CMD". Without a closing
                    // ']', the '[' stays in the command, and an empty command adds nothing.
                    if (ppipVal.StartsWith('['))
                    {
                        var rp = ppipVal.IndexOf(']');
                        if (rp > 0) { ppipCible = ppipVal[1..rp].Trim(); ppipVal = ppipVal[(rp + 1)..].Trim(); }
                    }
                    if (ppipVal.Length > 0) cues.Add(new Cue { Time = 0, Module = "ppip", Payload = ppipCible + "|" + ppipVal });
                }
                else if (line.StartsWith("AMBILIGHT=", StringComparison.OrdinalIgnoreCase))
                    cues.Add(new Cue { Time = 0, Module = "ambilight", Payload = Val(10) });
                else if (line.StartsWith("REPLAYDMX=", StringComparison.OrdinalIgnoreCase))
                {
                    // A relative replay path is resolved against the patch base folder.
                    var replayVal = Val(10);
                    cues.Add(new Cue { Time = 0, Module = "replaydmx", Payload = Path.IsPathRooted(replayVal) ? replayVal : Path.Combine(patch.BaseDir, replayVal) });
                }
                else
                    cues.Add(new Cue { Time = 0, Module = "extra-na", Payload = line });
            }
        }
    }

    public static TrajectoryBlock? CompilePixelMap(PatchRuntime patch, TimelineItem item, PixelMap pix, string? mediaDir)
    {
        // The window defaults to 10 s and is kept between 0.04 s and 1200 s. Frames are spaced
        // 0.04 s apart.
        var fenetreSecondes = Math.Clamp(item.Duration ?? 10, 0.04, 1200);
        var pixels = pix.Pixels(patch);
        if (pixels.Count == 0) return null;
        var imageCle = "";
        if (pix.Content == "image")
        {
            var imgRelative = pix.Image;
            if (imgRelative is { Length: > 0 })
            {
                var abs = PathCase.Resolve(Path.IsPathRooted(imgRelative) || mediaDir is null ? imgRelative : Path.Combine(mediaDir, imgRelative));
                // The key includes the image file's write time (or "missing"), so replacing the
                // image bakes the map again. Moving a fixture changes the placement part of the
                // key.
                imageCle = File.Exists(abs) ? File.GetLastWriteTimeUtc(abs).Ticks.ToString() : "missing";
            }
        }
        var cle = "pix|" + pix.Key() + "|" + imageCle + "|" + fenetreSecondes.ToString(CultureInfo.InvariantCulture) + "|" + patch.UniverseCount + "|" + string.Join(",", pixels.Select(x => x.Fixture.Id + "@" + x.Fixture.Universe + "." + x.Fixture.Address).Distinct());
        (byte[][][] frames, byte[][] mask) entry;
        // The lock covers the whole bake. Compiles of the same key bake only once, and other
        // compiles wait meanwhile.
        lock (dynCache)
        {
            if (!dynCache.TryGetValue(cle, out entry))
            {
                pix.LoadImage(mediaDir);
                // ceil(window / 0.04) + 1 frames, which includes both t = 0 and the window end.
                // For 10 s that is about 251 frames; the floating-point quotient decides the last
                // one.
                var n = Math.Max(1, (int)Math.Ceiling(fenetreSecondes / 0.04) + 1);
                var frames = new byte[n][][];
                // A single mask shared by all frames, into which every frame's render marks the
                // channels it writes.
                var msk = NewBuffers(patch.UniverseCount);
                for (var i = 0; i < n; i++)
                {
                    var levels = NewBuffers(patch.UniverseCount);
                    pix.Render(patch, pixels, i * 0.04, levels, msk);
                    frames[i] = levels;
                }
                if (dynCache.Count > 64) dynCache.Clear();
                dynCache[cle] = entry = (frames, msk);
            }
        }
        return new TrajectoryBlock
        {
            Start = item.Start, Duration = fenetreSecondes,
            FadeIn = item.FadeIn ?? 0, FadeOut = item.FadeOut ?? 0, Hold = false,
            Frames = entry.frames, Mask = entry.mask,
        };
    }

    public static TrajectoryBlock? CompileDynFx(PatchRuntime patch, TimelineItem item, DynFx fx)
    {
        // Uses the same window and frame scheme as the pixel map. At each time the effect is
        // sampled into a scene and rendered, and the block's mask is the union of the channels any
        // frame writes.
        var fenetreSecondes = Math.Clamp(item.Duration ?? 10, 0.04, 1200);
        var items = fx.Ordered(patch);
        if (items.Count == 0) return null;
        var cle = fx.Key() + "|" + fenetreSecondes.ToString(CultureInfo.InvariantCulture) + "|" + patch.UniverseCount + "|" + string.Join(",", items.Select(f => f.Id + "@" + f.Universe + "." + f.Address));
        (byte[][][] frames, byte[][] mask) entry;
        lock (dynCache)
            if (!dynCache.TryGetValue(cle, out entry))
            {
                var n = Math.Max(1, (int)Math.Ceiling(fenetreSecondes / 0.04) + 1);
                var frames = new byte[n][][];
                var msk = NewBuffers(patch.UniverseCount);
                for (var i = 0; i < n; i++)
                {
                    var levels = NewBuffers(patch.UniverseCount);
                    var mask = NewBuffers(patch.UniverseCount);
                    SceneRenderer.Render(patch, fx.Sample(items, i * 0.04), levels, null, mask);
                    frames[i] = levels;
                    for (var u = 0; u < mask.Length; u++)
                        for (var c = 0; c < mask[u].Length; c++)
                            if (mask[u][c] != 0) msk[u][c] = 1;
                }
                if (dynCache.Count > 64) dynCache.Clear();
                dynCache[cle] = entry = (frames, msk);
            }
        return new TrajectoryBlock
        {
            Start = item.Start, Duration = fenetreSecondes,
            FadeIn = item.FadeIn ?? 0, FadeOut = item.FadeOut ?? 0, Hold = false,
            Frames = entry.frames, Mask = entry.mask,
        };
    }

    private static TrajectoryBlock? CompileTrajectory(PatchRuntime patch, string dir, TimelineItem item, bool hold = false)
    {
        var abs = PathCase.Resolve(Trajectory.PathFor(dir, item.Ref));
        if (!File.Exists(abs)) return null;

        var mtime = File.GetLastWriteTimeUtc(abs);
        var bakeDur = item.Duration ?? 0;
        TrajCache? cache;
        lock (trajCache)
        {
            // The cached entry is dropped when the file time, the baked duration, the universe
            // count, the patch instance or the palette object differ.
            trajCache.TryGetValue(abs, out cache);
            if (cache is not null && (cache.Mtime != mtime || cache.Duration != bakeDur
                                      || cache.Universes != patch.UniverseCount || !cache.SameSetup(patch)))
                cache = null;
        }
        if (cache is null)
        {
            Trajectory tj;
            try { tj = JsonStore.Load<Trajectory>(abs); }
            catch (Exception ex)
            {
                AppLog.Warn("conduite", Loc.T("Trajectoire « {0} » illisible — ignorée : {1}", item.Ref, ex.Message));
                return null;
            }

            double span = bakeDur;

            // The bake length is the item's duration when positive, otherwise the trajectory's own
            // duration (at least 0.04 s).
            if (span <= 0) span = Math.Max(0.04, tj.Duration);
            int fc = Math.Max(1, (int)Math.Ceiling(span / 0.04) + 1);

            var frames = new byte[fc][][];
            var mask = NewBuffers(patch.UniverseCount);
            double srcSpan = Math.Max(1e-6, tj.Duration);

            var sceneForAt = new SceneState[fc];
            var late = new List<(ZoneField zf, SceneState zs)>();
            for (int i = 0; i < fc; i++)
            {
                // Stretches the source over the bake: frame i at i × 0.04 s maps proportionally
                // onto the source. Example: a 4 s source baked over 8 s samples the frame at 2 s
                // from source time 1 s. The clamp pins the last frame to the source end.
                double srcT = srcSpan * Math.Clamp((i * 0.04) / span, 0, 1);
                sceneForAt[i] = tj.Sample(srcT);
                var zf = tj.SampleZone(srcT);
                if (zf is not null) late.Add((zf, sceneForAt[i]));
            }
            // Runs once over every zoned sample, with the same scene objects the loop below
            // renders, and before any of them is rendered.
            if (late.Count > 0) ZonePlanner.CoverSequence(patch, late, tj.Targets);

            for (int i = 0; i < fc; i++)
            {
                var f = NewBuffers(patch.UniverseCount);
                var incoming = NewBuffers(patch.UniverseCount);
                SceneRenderer.Render(patch, sceneForAt[i], f, null, incoming);
                frames[i] = f;
                for (var u = 0; u < incoming.Length; u++)
                    for (var c = 0; c < incoming[u].Length; c++)
                        if (incoming[u][c] != 0) mask[u][c] = 1;
            }

            // Stores the same duration that bakeDur compares against. The weak references let the
            // cache not keep the patch alive. Once either target is collected, SameSetup fails and
            // the trajectory is baked again.
            cache = new TrajCache(mtime, item.Duration ?? 0, patch.UniverseCount, frames, mask,
                                  new WeakReference<PatchRuntime>(patch),
                                  new WeakReference<object>(patch.Palettes));
            lock (trajCache) trajCache[abs] = cache;
        }

        // Without an item duration, the block lasts as long as the baked frames, (frames − 1) ×
        // 0.04 s.
        double dur = item.Duration ?? Math.Max(0.04, (cache.Frames.Length - 1) * 0.04);
        return new TrajectoryBlock
        {
            Start = item.Start, Duration = dur,
            FadeIn = item.FadeIn ?? 0, FadeOut = item.FadeOut ?? 0, Hold = hold,
            Frames = cache.Frames, Mask = cache.Mask,
        };
    }

    /// <summary>
    /// The extension check ignores case.
    /// </summary>
    public static bool IsDmxFile(string name)
    {
        var ext = Path.GetExtension(name).ToLowerInvariant();
        return ext is ".bin" or ".dmx" or ".dmxstreaming";
    }

    public static bool IsAudioFile(string name)
    {
        return Path.GetExtension(name).ToLowerInvariant() is
            ".mp3" or ".wav" or ".aac" or ".ogg" or ".m4a" or ".wma" or ".flac";
    }

    /// <summary>
    /// Résout la scène d'un bloc timeline : une scène inline, ou l'effet de bibliothèque référencé.
    /// </summary>
    private static SceneState? ResolveScene(TimelineItem item) => item.Type switch
    {
        "scene" when item.Scene is not null => item.Scene,
        "effect" when item.Ref is not null => compileEffects?.Find(item.Ref)?.Scene,
        _ => null,
    };

    /// <summary>
    /// "auto:N" gives N seconds, with a comma accepted as the decimal separator, so "auto:1,5"
    /// gives 1.5. "auto" with no parsable number gives 2. "chain" gives the latest item end over
    /// all tracks. Any other trigger gives null.
    /// </summary>
    private static double? ParseAutoAdvance(ShowStep ss)
    {
        var trigger = ss.Trigger.Trim();
        if (trigger.StartsWith("auto", StringComparison.OrdinalIgnoreCase))
        {
            var colon = trigger.IndexOf(':');
            if (colon > 0 && double.TryParse(trigger[(colon + 1)..].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
                return seconds;
            return 2;
        }
        if (trigger.Equals("chain", StringComparison.OrdinalIgnoreCase))
        {
            var end = 0.0;
            foreach (var it in ss.Tracks.SelectMany(tr => tr.Items))
                end = Math.Max(end, it.Start + (it.Duration ?? 0));
            return end;
        }
        return null;
    }

    /// <summary>
    /// Zeroed 512-channel buffers, one per universe. Callers rely on the zeros meaning "not set" in
    /// masks and "off" in levels.
    /// </summary>
    private static byte[][] NewBuffers(int universes)
    {
        var buffers = new byte[universes][];
        for (var u = 0; u < universes; u++)
            buffers[u] = new byte[512];
        return buffers;
    }

    /// <summary>
    /// Cached frames and union mask of one baked trajectory, with what they were baked from.
    /// SameSetup requires the patch compared with == and the palette object compared by reference.
    /// </summary>
    private sealed record TrajCache(DateTime Mtime, double Duration, int Universes, byte[][][] Frames,
                                    byte[][] Mask, WeakReference<PatchRuntime> Patch,
                                    WeakReference<object> Palettes)
    {
        public bool SameSetup(PatchRuntime p)
            => Patch.TryGetTarget(out var pp) && pp == p
            && Palettes.TryGetTarget(out var pl) && ReferenceEquals(pl, p.Palettes);
    }
}
