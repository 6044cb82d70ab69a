/*
 * Opens one Windows MIDI output by device id and sends packed three-byte short messages to it
 * until Dispose closes the device.
 */
using System;
using DorviVex.Core;

namespace DorviVex.App;

/// <summary>
/// Sortie MIDI ouverte : envoi de messages courts.
/// </summary>
public sealed class MidiOutput : IDisposable
{
    private readonly nint handle;

    public string Name { get; }

    public MidiOutput(int id, string name)
    {
        Name = name;
        int err = WinMidi.midiOutOpen(out handle, id, IntPtr.Zero, IntPtr.Zero, 0);
        if (err != 0)
            throw new InvalidOperationException(Loc.T("Sortie MIDI « {0} » indisponible (erreur {1})", name, err));
    }

    public void Send(int status, int data1, int data2)
    {
        // Status fills the low byte without masking, and each data byte is cut to 7 bits; for
        // example, (0x90, 60, 100) gives 0x643C90.
        int message = status | ((data1 & 0x7F) << 8) | ((data2 & 0x7F) << 16);
        WinMidi.midiOutShortMsg(handle, message);
    }

    public void Dispose()
    {
        WinMidi.midiOutClose(handle);
    }
}
