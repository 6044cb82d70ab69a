/*
 * A mutable struct that bundles frame count, measured rate, compute timing and jitter, step and
 * fade progress, loop count, show start and end times, and blackout, pause and wait state; as a
 * struct, every assignment copies all of these fields.
 */
namespace DorviVex.Core
{
    public struct EngineStats
    {
        public long Frames;
        public double MeasuredRateHz;
        public double LastComputeMs;
        public double AvgComputeMs;
        public double MaxJitterMs;
        public int CurrentStep;
        public double SecondsInStep;
        public double FadeRemaining;
        public double FadeSeconds;
        public int LoopCount;
        public System.DateTime? ShowStart;
        public System.DateTime? ShowEnd;
        public bool Blackout;
        public bool Paused;
        public string? WaitKey;
        public string? WaitMessage;
        public System.DateTime? WaitUntil;
        public string? WaitLabel;
        public double? WaitAt;
    }
}
