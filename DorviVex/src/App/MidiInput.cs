/*
 * Opens one Windows MIDI input by device id and sorts each incoming short message into one of
 * three events: real-time bytes, MTC quarter frames or channel messages. Handlers run inside the
 * winmm callback. Dispose stops, resets and closes the device, in that order.
 */
using System;
using System.Diagnostics;
using DorviVex.Core;

namespace DorviVex.App;

/// <summary>
/// Entrée MIDI ouverte : messages de canal, horloge temps réel et quarts d'image MTC.
/// </summary>
public sealed class MidiInput : IDisposable
{
    private readonly nint handle;
    /// <summary>
    /// Kept in a field so the delegate handed to native code stays reachable while the device is
    /// open.
    /// </summary>
    private readonly WinMidi.MidiInProc proc;

    public string Name { get; }

    public event Action<MidiInput, MidiEvent> Received;
    public event Action<int, long> RealTime;
    public event Action<int> QuarterFrame;

    public MidiInput(int id, string name)
    {
        Name = name;
        proc = (_, msg, _, p1, _) =>
        {
            // MIM_DATA uniquement
            if (msg != 0x3C3)
                return;

            // p1 packs the status in its low byte and the two data bytes above it.
            int data = (int)p1.ToInt64();
            int status = data & 0xFF;

            // Messages temps réel (horloge, start, stop…)
            if (status >= 0xF8)
            {
                RealTime?.Invoke(status, Stopwatch.GetTimestamp());
                return;
            }

            // Quart d'image MIDI Time Code
            if (status == 0xF1)
            {
                // Only the data byte is passed; for example, data 0x35F1 gives 0x35.
                QuarterFrame?.Invoke((data >> 8) & 0x7F);
                return;
            }

            var ev = MidiEvent.FromShort(data);
            if (ev.Status >= 0x80 && ev.Status < 0xF0)
                Received?.Invoke(this, ev);
        };

        // CALLBACK_FUNCTION
        int err = WinMidi.midiInOpen(out handle, id, proc, IntPtr.Zero, 0x30000);
        if (err != 0)
            throw new InvalidOperationException(Loc.T("Entrée MIDI « {0} » indisponible (erreur {1}, déjà ouverte par un autre logiciel ?)", name, err));

        // Reached only when the open succeeded, since a failure throws first.
        WinMidi.midiInStart(handle);
    }

    public void Dispose()
    {
        WinMidi.midiInStop(handle);
        WinMidi.midiInReset(handle);
        WinMidi.midiInClose(handle);
        // Keeps the callback delegate alive until midiInClose has returned.
        GC.KeepAlive(proc);
    }
}
