using System.Text.Json;

namespace DorviVex.Core;

/// <summary>
/// Faders and buttons on a MIDI controller → /dorvivex/* commands. Pure functions: testable without a device.
/// </summary>
public static class MidiMap
{
    public const string Prefix = "/dorvivex/";

    /// <summary>Actions understood by the editor (fader = continuous, the rest = press).</summary>
    public static readonly string[] Actions =
        ["go", "back", "scene", "blackout", "pause", "play", "reset", "live", "fader", "release", "tap"];

    /// <summary>The message to send for this event, null if the event doesn't match (press released, etc.).</summary>
    public static OscMessage? ToCommand(MidiMapping m, MidiEvent e)
    {
        bool press = e.IsNoteOn || (e.IsControl && e.Data2 >= 64);
        switch (m.Action)
        {
            case "go" or "back" or "play" or "pause" or "reset" or "tap":
                return press ? OscMessage.Of($"{Prefix}{m.Action}") : null;
            case "live" or "blackout":                 // toggles: a fader/knob carries the value itself
                if (e.IsControl) return OscMessage.Of($"{Prefix}{m.Action}", e.Data2 >= 64 ? 1 : 0);
                return press ? OscMessage.Of($"{Prefix}{m.Action}") : null;
            case "scene":
                return press && int.TryParse(m.Arg, out int sc) && sc > 0
                    ? OscMessage.Of("/dorvivex/scene", sc) : null;
            case "fader":
            {
                if (!TryUniverseChannel(m.Arg, out int u, out int ch)) return null;
                int v = e.IsControl ? e.Data2 : e.IsNoteOn ? e.Data2 : 0;
                return OscMessage.Of("/dorvivex/fader", u, ch, (int)Math.Round(v * 255.0 / 127));
            }
            case "release":
                if (!press) return null;
                return TryUniverseChannel(m.Arg, out int ru, out int rc)
                    ? OscMessage.Of("/dorvivex/release", ru, rc)
                    : OscMessage.Of("/dorvivex/release");
            default: return null;
        }
    }

    /// <summary>"universe.channel" (1-512).</summary>
    public static bool TryUniverseChannel(string arg, out int universe, out int channel)
    {
        channel = universe = 0;
        var parts = (arg ?? "").Split(['.', '/', ' ', ','], StringSplitOptions.RemoveEmptyEntries);
        return parts.Length == 2 && int.TryParse(parts[0], out universe)
            && int.TryParse(parts[1], out channel) && universe >= 1 && channel is >= 1 and <= 512;
    }

    /// <summary>LED matching the current state.</summary>
    public static bool LedOn(MidiMapping m, State s) => m.Action switch
    {
        "go" => s.GoAllowed,
        "scene" => int.TryParse(m.Arg, out int sc) && sc == s.Scene,
        "blackout" => s.Blackout,
        "live" => s.Live,
        "pause" => s.Paused,
        "play" => !s.Paused && s.Scene > 0,
        _ => false,
    };

    public readonly record struct State(int Scene, bool Paused, bool Blackout, bool Live, bool GoAllowed);
}
