namespace DorviVex.Core;

using System.Text.Json.Serialization;

/// <summary>status high nibble only, channel 0-15.</summary>
public readonly record struct MidiEvent(int Status, int Channel, int Data1, int Data2)
{
    public static MidiEvent FromShort(int msg) => new(msg & 0xF0, msg & 0x0F, (msg >> 8) & 0x7F, (msg >> 16) & 0x7F);
    public bool IsNoteOn => Status == 0x90 && Data2 > 0;
    public bool IsNoteOff => Status == 0x80 || (Status == 0x90 && Data2 == 0);
    public bool IsNote => IsNoteOn || IsNoteOff;
    public bool IsControl => Status == 0xB0;
    public string Kind => IsNote ? "note" : IsControl ? "cc" : "";
    public override string ToString() => IsNote ? $"Note {Data1} {(IsNoteOn ? "on " + Data2 : "off")} · ch {Channel + 1}"
        : IsControl ? $"CC {Data1} = {Data2} · ch {Channel + 1}"
        : $"0x{Status:X2} {Data1} {Data2} · ch {Channel + 1}";
}

public sealed class MidiMapping
{
    public string Device { get; set; } = "";                   // "" → any input
    public string Kind { get; set; } = "note";                 // note | cc
    public int Channel { get; set; } = 1;                      // 1-16 ; 0 → any
    public int Number { get; set; } = -1;                      // note number / cc number
    public string Action { get; set; } = "go";                 // action verb

    /// <summary>Opaque string the action is driven by — its meaning
    /// belongs to the action, not to the mapping. A cue mapping carries the
    /// cue file stem, a macro mapping its macro name; unset for plain verbs.</summary>
    public string Arg { get; set; }

    [JsonIgnore]
    public bool Learnt => Number >= 0;
    public bool Matches(string device, MidiEvent e)
        => Learnt && e.Kind == Kind && e.Data1 == Number
           && (Channel == 0 || Channel == e.Channel + 1)
           && (Device.Length == 0 || Device.Equals(device, StringComparison.OrdinalIgnoreCase));
    [JsonIgnore]
    public string ControlText => Learnt
        ? $"{(Kind == "cc" ? $"CC {Number}" : $"Note {Number}")} · ch {Channel}{(Device.Length > 0 ? " · " + Device : "")}"
        : "—";
}
