/*
 * Drives the engine against a device-less output on a synthetic clock, advancing it one frame at a
 * time and handing each rendered frame to a callback. Each scene's expected length comes from its
 * block, cue and loop ends plus the previous scene's fade, with a minimum and optional hold; when
 * it elapses the renderer presses Go. Playback stops after the last requested step, when a step is
 * entered a second time, or at the frame limit, and the Result records frames, scene start times
 * and the reason for stopping.
 */
using System.Diagnostics;

namespace DorviVex.Core;

/// <summary>
/// Plays the script frame by frame without a device: scene start times, jump back detection, time limit.
/// </summary>
public static class OfflineRender
{
    /// <summary>End of the playback = end of the longest block, cue or loop.</summary>
    public static double TimelineSeconds(Step s)
    {
        double end = 0;
        foreach (LightBlock lb in s.LightBlocks)
            end = Math.Max(end, lb.Start + lb.Duration);
        foreach (TrajectoryBlock tb in s.TrajBlocks)
            end = Math.Max(end, tb.Start + tb.Duration);
        foreach (DmxBlock db in s.DmxBlocks)
            end = Math.Max(end, db.Start + db.Duration);
        foreach (Cue c in s.Cues)
            end = Math.Max(end, c.Time);
        // Returns 0 for a scene with no blocks, cues or positive loop.
        if (s.LoopSeconds is double loop && loop > 0)
            end = Math.Max(end, loop);
        return end;
    }

    public static Result Run(IReadOnlyList<Step> steps, int universes, Options o, Action<byte[][]> onFrame)
    {
        var result = new Result();
        if (steps.Count == 0) return result;
        int from = Math.Clamp(o.FromStep, 0, steps.Count - 1);
        // ToStep defaults to int.MaxValue, so it is clamped to the last step and never below from.
        int to = Math.Clamp(o.ToStep, from, steps.Count - 1);

        using var engine = new Engine(new NullOutput(), steps, universes);
        if (o.BlackoutKeep != null)
            engine.SetBlackoutKeep(o.BlackoutKeep);
        if (o.ChannelClass != null)
            engine.SetChannelClass(o.ChannelClass, o.FinePairs);

        long frequency = Stopwatch.Frequency;
        long frameTicks = (long)Math.Round(o.FrameSeconds * frequency);
        // The clock starts one second into Stopwatch ticks and moves by exactly frameTicks per
        // frame, independent of real time.
        long now = frequency;
        engine.JumpTo(from);

        // -2 matches no step, so the first rendered frame always records a scene start; the
        // lastStep >= 0 checks keep that first entry from ending the run.
        int lastStep = -2;
        long sceneStart = now;
        double carriedFade = 0;
        // With the defaults, 3600 / 0.025 gives 144000 frames.
        int maxFrames = (int)Math.Ceiling(o.MaxSeconds / o.FrameSeconds);
        var visited = new HashSet<int>();

        for (int frame = 0; frame < maxFrames; frame++)
        {
            engine.RenderTick(now);
            int step = engine.Snapshot().CurrentStep;
            if (step != lastStep)
            {
                if (step > to && lastStep >= 0)
                {
                    result.Seconds = frame * o.FrameSeconds;
                    return result;
                }
                // Any revisited step ends the run, as loops would otherwise play until the frame
                // limit.
                if (!visited.Add(step))
                {
                    result.JumpBackTo = step;
                    result.Seconds = frame * o.FrameSeconds;
                    return result;
                }
                // The outgoing scene's FadeSeconds lengthens the incoming scene, since that fade
                // plays inside it.
                carriedFade = lastStep >= 0 && lastStep < steps.Count ? steps[lastStep].FadeSeconds : 0;
                lastStep = step;
                sceneStart = now;
                result.SceneStarts.Add((step, frame * o.FrameSeconds));
            }

            onFrame(engine.RenderFrame);
            result.Frames++;

            double elapsed = (double)(now - sceneStart) / frequency;
            Step current = steps[Math.Clamp(step, 0, steps.Count - 1)];
            // Example: MinSceneSeconds 2, carried fade 1, timeline 4 gives 5 s; a manual scene
            // with HoldSeconds 3 gets Go at 8 s, while AutoAdvanceSeconds 6 makes it 7 s and Go
            // only at 12 s if the engine has not advanced itself.
            double length = Math.Max(o.MinSceneSeconds, carriedFade + TimelineSeconds(current));
            if (current.AutoAdvanceSeconds is double auto)
                length = Math.Max(length, carriedFade + auto);
            bool manual = current.AutoAdvanceSeconds is null;
            if (elapsed >= length + (manual ? o.HoldSeconds : 0))
            {
                if (step >= to)
                {
                    // Counts the current frame, since the last scene has fully played.
                    result.Seconds = (frame + 1) * o.FrameSeconds;
                    return result;
                }
                // auto-advancing scenes get 5 s of grace before being pushed
                if (manual || elapsed >= length + 5)
                    engine.Go();
            }
            now += frameTicks;
        }

        result.Seconds = result.Frames * o.FrameSeconds;
        result.HitLimit = true;
        return result;
    }

    /// <summary>
    /// Steps are zero-based indices; FrameSeconds must be positive, as it divides MaxSeconds and
    /// scales the tick step.
    /// </summary>
    public sealed class Options
    {
        public int FromStep { get; init; }
        public double HoldSeconds { get; init; }
        public byte[][]? BlackoutKeep { get; init; }
        public byte[][]? ChannelClass { get; init; }
        public int[][]? FinePairs { get; init; }
        public int ToStep { get; init; } = int.MaxValue;
        public double FrameSeconds { get; init; } = 0.025;
        public double MinSceneSeconds { get; init; } = 2;
        public double MaxSeconds { get; init; } = 3600;
    }

    public sealed class Result
    {
        public int Frames;
        public double Seconds;
        public bool HitLimit;
        /// <summary>
        /// Set only when the run stopped because a step was entered a second time.
        /// </summary>
        public int? JumpBackTo;
        public List<(int Step, double Seconds)> SceneStarts = [];
    }

    /// <summary>
    /// Discards every DMX send so the engine renders without a device.
    /// </summary>
    private sealed class NullOutput : IDmxOutput, IDisposable
    {
        public void SendDmx(int universe, byte[] data, int length = 512) { }
        public string Description => "offline";
        public void Dispose() { }
    }
}
