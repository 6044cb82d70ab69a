/*
 * One open MIDI input. On macOS a CoreMIDI input port is connected to the source and its packet
 * lists arrive on the CoreMIDI thread; on Linux a private ALSA sequencer port subscribes to the
 * device's port and a reader thread polls it, turning each sequencer event back into MIDI bytes.
 * Both feed the same byte parser: real-time bytes (clock, start, stop...) go out with a Stopwatch
 * stamp, MTC quarter frames with their data byte, and channel messages as MidiEvent. Events are
 * raised on the device thread; callers post them where they need them.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using DorviVex.Core;

namespace DorviVex.Mac;

/// <summary>
/// Entrée MIDI ouverte : messages de canal, horloge temps réel et quarts d'image MTC.
/// </summary>
public sealed class MacMidiInput : IDisposable
{
    public string Name { get; }

    /// <summary>Messages de canal (note, CC, ...), sur le fil du pilote.</summary>
    public event Action<MacMidiInput, MidiEvent>? Received;
    /// <summary>Octet temps réel (0xF8 horloge, 0xFA start...) et son instant Stopwatch d'arrivée.</summary>
    public event Action<int, long>? RealTime;
    /// <summary>Octet de données d'un quart d'image MTC (0xF1).</summary>
    public event Action<int>? QuarterFrame;

    /// <summary>Running status of the byte stream; 0 when none applies.</summary>
    private int running;

    // CoreMIDI
    private readonly MacMidi.CoreMidi.ReadProc? proc;
    private readonly uint port, source;

    // ALSA
    private readonly nint seq, decoder;
    private readonly Thread? reader;
    private volatile bool stopping;

    public MacMidiInput(int index, string name)
    {
        Name = name;
        if (OperatingSystem.IsMacOS())
        {
            var sources = MacMidi.CoreMidi.Endpoints(true);
            if (index < 0 || index >= sources.Count)
                throw new InvalidOperationException(Loc.T("Entrée MIDI « {0} » indisponible", name));
            source = sources[index].Ref;
            // The delegate is kept in a field: CoreMIDI calls it for as long as the port lives.
            proc = OnPackets;
            port = MacMidi.CoreMidi.InputPort(proc);
            int err = MacMidi.CoreMidi.MIDIPortConnectSource(port, source, 0);
            if (err != 0)
            {
                MacMidi.CoreMidi.MIDIPortDispose(port);
                throw new InvalidOperationException(Loc.T("Entrée MIDI « {0} » indisponible (erreur {1})", name, err));
            }
            return;
        }
        if (!HostOs.IsLinux) throw new PlatformNotSupportedException(Loc.T("MIDI indisponible sur ce système"));

        var src = MacMidi.Alsa.Find(true, index, name);
        seq = MacMidi.Alsa.Open(MacMidi.Alsa.OpenInput, MacMidi.Alsa.NonBlock);
        try
        {
            int me = MacMidi.Alsa.snd_seq_create_simple_port(seq, "DorviVex in",
                MacMidi.Alsa.CapWrite | MacMidi.Alsa.CapSubsWrite | MacMidi.Alsa.CapNoExport,
                MacMidi.Alsa.TypeMidiGeneric | MacMidi.Alsa.TypeApplication);
            int err = me < 0 ? me : MacMidi.Alsa.snd_seq_connect_from(seq, me, src.Client, src.Port);
            if (err < 0)
                throw new InvalidOperationException(Loc.T("Entrée MIDI « {0} » indisponible (erreur {1}, déjà ouverte par un autre logiciel ?)", name, err));
            MacMidi.Alsa.snd_midi_event_new(256, out decoder);
            // Every decoded message carries its status byte, so the parser never needs the
            // decoder's running status.
            MacMidi.Alsa.snd_midi_event_no_status(decoder, 1);
        }
        catch
        {
            MacMidi.Alsa.snd_seq_close(seq);
            throw;
        }
        reader = new Thread(ReadAlsa) { IsBackground = true, Name = "MIDI " + name, Priority = ThreadPriority.AboveNormal };
        reader.Start();
    }

    /// <summary>CoreMIDI : parcourt la MIDIPacketList (paquets alignés sur 4 octets sur ARM).</summary>
    private void OnPackets(nint list, nint readRefCon, nint srcRefCon)
    {
        int count = Marshal.ReadInt32(list);
        nint p = list + 4;
        bool arm = RuntimeInformation.ProcessArchitecture is Architecture.Arm64 or Architecture.Arm;
        for (int k = 0; k < count; k++)
        {
            // MIDIPacket: 8-byte timestamp, 16-bit length, then the bytes.
            int length = (ushort)Marshal.ReadInt16(p, 8);
            var bytes = new byte[length];
            Marshal.Copy(p + 10, bytes, 0, length);
            Feed(bytes, length);
            p += 10 + length;
            if (arm) p = (p + 3) & ~(nint)3;
        }
    }

    /// <summary>ALSA : attend les événements (poll, 250 ms pour voir l'arrêt) et les décode en octets MIDI.</summary>
    private void ReadAlsa()
    {
        const short PollIn = 1;
        int n = MacMidi.Alsa.snd_seq_poll_descriptors_count(seq, PollIn);
        var fds = new MacMidi.Alsa.PollFd[Math.Max(1, n)];
        MacMidi.Alsa.snd_seq_poll_descriptors(seq, fds, (uint)fds.Length, PollIn);
        var bytes = new byte[256];
        while (!stopping)
        {
            if (MacMidi.Alsa.poll(fds, (nuint)fds.Length, 250) <= 0) continue;
            // Drains what is queued; -EAGAIN (nothing left) or any other error goes back to poll,
            // -ENOSPC (the input queue overflowed) only drops the lost events.
            while (!stopping)
            {
                int r = MacMidi.Alsa.snd_seq_event_input(seq, out nint ev);
                if (r == -28) continue;
                if (r < 0 || ev == 0) break;
                // Non-MIDI events (port announcements...) do not decode and are skipped.
                int len = (int)MacMidi.Alsa.snd_midi_event_decode(decoder, bytes, bytes.Length, ev);
                if (len > 0) Feed(bytes, len);
            }
        }
    }

    /// <summary>
    /// Découpe un flux d'octets MIDI. Example: F8 90 24 7F 24 00 gives a clock tick, then note 36
    /// on and, through running status, note 36 off. System exclusive is skipped.
    /// </summary>
    private void Feed(byte[] data, int count)
    {
        // Real-time bytes may sit anywhere, even inside another message: they go out first and
        // the rest is packed together.
        int kept = 0;
        for (int k = 0; k < count; k++)
        {
            if (data[k] >= 0xF8) RealTime?.Invoke(data[k], Stopwatch.GetTimestamp());
            else data[kept++] = data[k];
        }
        count = kept;
        int i = 0;
        while (i < count)
        {
            int b = data[i];
            int status;
            if (b >= 0x80) { status = b; i++; }
            else if (running != 0) status = running;
            else { i++; continue; }   // stray data byte (the rest of a SysEx...)
            if (status >= 0xF0)
            {
                running = 0;
                if (status == 0xF0)
                {
                    while (i < count && data[i] != 0xF7) i++;
                    continue;
                }
                int len = status is 0xF1 or 0xF3 ? 1 : status == 0xF2 ? 2 : 0;
                if (i + len > count) return;
                if (status == 0xF1) QuarterFrame?.Invoke(data[i] & 0x7F);
                i += len;
                continue;
            }
            running = status;
            int need = (status & 0xF0) is 0xC0 or 0xD0 ? 1 : 2;
            if (i + need > count) return;
            int d1 = data[i], d2 = need == 2 ? data[i + 1] : 0;
            i += need;
            Received?.Invoke(this, MidiEvent.FromShort(status | (d1 << 8) | (d2 << 16)));
        }
    }

    public void Dispose()
    {
        if (OperatingSystem.IsMacOS())
        {
            MacMidi.CoreMidi.MIDIPortDisconnectSource(port, source);
            MacMidi.CoreMidi.MIDIPortDispose(port);
            GC.KeepAlive(proc);
            return;
        }
        if (reader == null || stopping) return;
        // The reader leaves within one poll period; the sequencer is closed only after it.
        stopping = true;
        reader.Join();
        MacMidi.Alsa.snd_seq_close(seq);
        MacMidi.Alsa.snd_midi_event_free(decoder);
    }
}
