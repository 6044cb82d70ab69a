/*
 * One open MIDI output, used for controller LEDs. On macOS a CoreMIDI output port sends one-packet
 * lists to the destination; on Linux a private ALSA sequencer port is connected to the device's
 * port and each message is encoded into a sequencer event sent directly, outside any queue.
 */
using System;
using System.Runtime.InteropServices;
using DorviVex.Core;

namespace DorviVex.Mac;

/// <summary>
/// Sortie MIDI ouverte : envoi de messages courts.
/// </summary>
public sealed class MacMidiOutput : IDisposable
{
    public string Name { get; }

    // CoreMIDI
    private readonly uint port, destination;

    // ALSA
    private readonly nint seq, encoder;
    private readonly int myPort;
    private readonly object gate = new();
    private bool closed;

    public MacMidiOutput(int index, string name)
    {
        Name = name;
        if (OperatingSystem.IsMacOS())
        {
            var dests = MacMidi.CoreMidi.Endpoints(false);
            if (index < 0 || index >= dests.Count)
                throw new InvalidOperationException(Loc.T("Sortie MIDI « {0} » indisponible", name));
            destination = dests[index].Ref;
            port = MacMidi.CoreMidi.OutputPort();
            return;
        }
        if (!HostOs.IsLinux) throw new PlatformNotSupportedException(Loc.T("MIDI indisponible sur ce système"));

        // The output list is looked up by index; its name is the output's own, which may differ
        // from the input name given here, so the index decides.
        var outs = MacMidi.Alsa.Ports(false);
        if (index < 0 || index >= outs.Count)
            throw new InvalidOperationException(Loc.T("Sortie MIDI « {0} » indisponible", name));
        var dest = outs[index];
        seq = MacMidi.Alsa.Open(MacMidi.Alsa.OpenOutput, 0);
        myPort = MacMidi.Alsa.snd_seq_create_simple_port(seq, "DorviVex out",
            MacMidi.Alsa.CapRead | MacMidi.Alsa.CapSubsRead | MacMidi.Alsa.CapNoExport,
            MacMidi.Alsa.TypeMidiGeneric | MacMidi.Alsa.TypeApplication);
        int err = myPort < 0 ? myPort : MacMidi.Alsa.snd_seq_connect_to(seq, myPort, dest.Client, dest.Port);
        if (err < 0)
        {
            MacMidi.Alsa.snd_seq_close(seq);
            throw new InvalidOperationException(Loc.T("Sortie MIDI « {0} » indisponible (erreur {1})", name, err));
        }
        MacMidi.Alsa.snd_midi_event_new(256, out encoder);
    }

    /// <summary>Envoie un message de trois octets (statut, donnée 1, donnée 2).</summary>
    public void Send(int status, int data1, int data2)
    {
        var bytes = new[] { (byte)status, (byte)(data1 & 0x7F), (byte)(data2 & 0x7F) };
        if (OperatingSystem.IsMacOS())
        {
            // MIDIPacketList: packet count, then one packet (timestamp 0 = now, length, bytes).
            nint list = Marshal.AllocHGlobal(32);
            try
            {
                Marshal.WriteInt32(list, 1);
                Marshal.WriteInt64(list, 4, 0);
                Marshal.WriteInt16(list, 12, (short)bytes.Length);
                Marshal.Copy(bytes, 0, list + 14, bytes.Length);
                MacMidi.CoreMidi.MIDISend(port, destination, list);
            }
            finally { Marshal.FreeHGlobal(list); }
            return;
        }
        lock (gate)
        {
            if (closed || seq == 0) return;
            nint ev = Marshal.AllocHGlobal(MacMidi.Alsa.EventSize);
            try
            {
                for (int i = 0; i < MacMidi.Alsa.EventSize; i++) Marshal.WriteByte(ev, i, 0);
                if (MacMidi.Alsa.snd_midi_event_encode(encoder, bytes, bytes.Length, ev) <= 0 || Marshal.ReadByte(ev, 0) == 255) return;
                // Direct delivery (queue 253) from our port to its subscribers (254:253).
                Marshal.WriteByte(ev, 3, 253);
                Marshal.WriteByte(ev, 13, (byte)myPort);
                Marshal.WriteByte(ev, 14, 254);
                Marshal.WriteByte(ev, 15, 253);
                MacMidi.Alsa.snd_seq_event_output_direct(seq, ev);
            }
            finally { Marshal.FreeHGlobal(ev); }
        }
    }

    public void Dispose()
    {
        if (OperatingSystem.IsMacOS())
        {
            MacMidi.CoreMidi.MIDIPortDispose(port);
            return;
        }
        lock (gate)
        {
            if (closed || seq == 0) return;
            closed = true;
            MacMidi.Alsa.snd_seq_close(seq);
            MacMidi.Alsa.snd_midi_event_free(encoder);
        }
    }
}
