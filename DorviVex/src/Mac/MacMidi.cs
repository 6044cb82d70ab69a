/*
 * Lists the MIDI inputs and outputs of the machine and pairs an input with the output of the same
 * device, for LED feedback. macOS goes through CoreMIDI (sources and destinations, entities for
 * the pairing), Linux through the ALSA sequencer of libasound.so.2 (every port other clients may
 * subscribe to). The native calls of both live here and are shared with MacMidiInput and
 * MacMidiOutput. With no library, no sequencer or another system the lists are simply empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using DorviVex.Core;

namespace DorviVex.Mac;

/// <summary>
/// Les ports MIDI du poste : CoreMIDI sous macOS, le séquenceur ALSA sous Linux. Les index
/// rendus ici sont ceux qu'attendent <see cref="MacMidiInput"/> et <see cref="MacMidiOutput"/>.
/// </summary>
public static class MacMidi
{
    /// <summary>Noms des entrées MIDI, dans l'ordre des index ; vide sans MIDI.</summary>
    public static List<string> Inputs() => Names(true);

    /// <summary>Noms des sorties MIDI, dans l'ordre des index ; vide sans MIDI.</summary>
    public static List<string> Outputs() => Names(false);

    static List<string> Names(bool input)
    {
        // A missing library or sequencer gives an empty list, as callers list it as is.
        try
        {
            if (OperatingSystem.IsMacOS()) return CoreMidi.Endpoints(input).Select(e => e.Name).ToList();
            if (HostOs.IsLinux) return Alsa.Ports(input).Select(p => p.Name).ToList();
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or InvalidOperationException)
        {
        }
        return new List<string>();
    }

    /// <summary>
    /// Index de la sortie du même appareil que l'entrée <paramref name="input"/> : même
    /// entité CoreMIDI ou même port ALSA, sinon même nom, sinon même nom une fois retirés
    /// « MIDIIN » / « MIDIOUT ». -1 si aucune.
    /// </summary>
    public static int OutputFor(int input, string inputName)
    {
        try
        {
            if (OperatingSystem.IsMacOS() && CoreMidi.PairedDestination(input) is int paired) return paired;
            if (HostOs.IsLinux)
            {
                // A bidirectional ALSA port is both the input and its output; otherwise the first
                // output of the same client (the same device) is taken after the name checks.
                var ins = Alsa.Ports(true);
                var outs = Alsa.Ports(false);
                if (input >= 0 && input < ins.Count)
                {
                    var src = ins[input];
                    int same = outs.FindIndex(o => o.Client == src.Client && o.Port == src.Port);
                    if (same >= 0) return same;
                    int byName = ByName(outs.Select(o => o.Name).ToList(), inputName);
                    if (byName >= 0) return byName;
                    return outs.FindIndex(o => o.Client == src.Client);
                }
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or InvalidOperationException)
        {
            return -1;
        }
        return ByName(Outputs(), inputName);
    }

    static int ByName(List<string> outputs, string inputName)
    {
        int exact = outputs.FindIndex(o => o.Equals(inputName, StringComparison.OrdinalIgnoreCase));
        if (exact >= 0) return exact;
        string core = inputName.Replace("MIDIIN", "", StringComparison.OrdinalIgnoreCase).Trim();
        return outputs.FindIndex(o => o.Replace("MIDIOUT", "", StringComparison.OrdinalIgnoreCase).Trim()
            .Equals(core, StringComparison.OrdinalIgnoreCase));
    }

    // ------------------------------------------------------------------ CoreMIDI (macOS)

    /// <summary>CoreMIDI par P/Invoke : un client pour tout le processus, un port par appareil ouvert.</summary>
    internal static class CoreMidi
    {
        const string Lib = "/System/Library/Frameworks/CoreMIDI.framework/CoreMIDI";
        const string CF = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

        [DllImport(Lib)] static extern nuint MIDIGetNumberOfSources();
        [DllImport(Lib)] static extern uint MIDIGetSource(nuint index);
        [DllImport(Lib)] static extern nuint MIDIGetNumberOfDestinations();
        [DllImport(Lib)] static extern uint MIDIGetDestination(nuint index);
        [DllImport(Lib)] static extern int MIDIObjectGetStringProperty(uint obj, nint property, out nint value);
        [DllImport(Lib)] static extern int MIDIEndpointGetEntity(uint endpoint, out uint entity);
        [DllImport(Lib)] static extern nuint MIDIEntityGetNumberOfDestinations(uint entity);
        [DllImport(Lib)] static extern uint MIDIEntityGetDestination(uint entity, nuint index);
        [DllImport(Lib)] static extern int MIDIClientCreate(nint name, nint notify, nint refCon, out uint client);
        [DllImport(Lib)] static extern int MIDIInputPortCreate(uint client, nint name, ReadProc proc, nint refCon, out uint port);
        [DllImport(Lib)] static extern int MIDIOutputPortCreate(uint client, nint name, out uint port);
        [DllImport(Lib)] public static extern int MIDIPortConnectSource(uint port, uint source, nint connRefCon);
        [DllImport(Lib)] public static extern int MIDIPortDisconnectSource(uint port, uint source);
        [DllImport(Lib)] public static extern int MIDIPortDispose(uint port);
        [DllImport(Lib)] public static extern int MIDISend(uint port, uint destination, nint packetList);

        [DllImport(CF)] static extern nint CFStringCreateWithCString(nint alloc, string text, uint encoding);
        [DllImport(CF)] static extern nint CFStringGetLength(nint text);
        [DllImport(CF)] static extern void CFStringGetCharacters(nint text, CfRange range, [Out] char[] buffer);
        [DllImport(CF)] static extern void CFRelease(nint obj);

        [StructLayout(LayoutKind.Sequential)]
        struct CfRange { public nint Location, Length; }

        /// <summary>MIDIReadProc : la liste de paquets reçue, sur le fil de CoreMIDI.</summary>
        public delegate void ReadProc(nint packetList, nint readRefCon, nint srcRefCon);

        static uint client;
        static nint lib;
        static readonly object gate = new();

        static string? Read(nint cf)
        {
            if (cf == 0) return null;
            try
            {
                var buf = new char[(int)CFStringGetLength(cf)];
                CFStringGetCharacters(cf, new CfRange { Location = 0, Length = buf.Length }, buf);
                return new string(buf);
            }
            finally { CFRelease(cf); }
        }

        static nint Cf(string s) => CFStringCreateWithCString(0, s, 0x08000100);   // kCFStringEncodingUTF8

        /// <summary>Nom affiché de l'extrémité (« appareil port »), sinon son nom simple.</summary>
        static string Name(uint endpoint, int index)
        {
            if (lib == 0) lib = NativeLibrary.Load(Lib);
            foreach (var key in new[] { "kMIDIPropertyDisplayName", "kMIDIPropertyName" })
                if (NativeLibrary.TryGetExport(lib, key, out var p)
                    && MIDIObjectGetStringProperty(endpoint, Marshal.ReadIntPtr(p), out var cf) == 0
                    && Read(cf) is { Length: > 0 } name)
                    return name;
            return $"MIDI {index + 1}";
        }

        public static List<(string Name, uint Ref)> Endpoints(bool sources)
        {
            var list = new List<(string, uint)>();
            int n = (int)(sources ? MIDIGetNumberOfSources() : MIDIGetNumberOfDestinations());
            for (int i = 0; i < n; i++)
            {
                uint e = sources ? MIDIGetSource((nuint)i) : MIDIGetDestination((nuint)i);
                list.Add((Name(e, i), e));
            }
            return list;
        }

        /// <summary>Index de la première destination de l'entité de la source, ou null.</summary>
        public static int? PairedDestination(int source)
        {
            var sources = Endpoints(true);
            if (source < 0 || source >= sources.Count || MIDIEndpointGetEntity(sources[source].Ref, out uint entity) != 0 || entity == 0)
                return null;
            if (MIDIEntityGetNumberOfDestinations(entity) == 0) return null;
            uint dest = MIDIEntityGetDestination(entity, 0);
            int index = Endpoints(false).FindIndex(d => d.Ref == dest);
            return index >= 0 ? index : null;
        }

        static uint Client()
        {
            lock (gate)
            {
                if (client != 0) return client;
                nint name = Cf("DorviVex");
                try
                {
                    int err = MIDIClientCreate(name, 0, 0, out client);
                    if (err != 0) throw new InvalidOperationException(Loc.T("CoreMIDI indisponible (erreur {0})", err));
                }
                finally { CFRelease(name); }
                return client;
            }
        }

        public static uint InputPort(ReadProc proc)
        {
            nint name = Cf("DorviVex in");
            try
            {
                int err = MIDIInputPortCreate(Client(), name, proc, 0, out uint port);
                if (err != 0) throw new InvalidOperationException(Loc.T("CoreMIDI indisponible (erreur {0})", err));
                return port;
            }
            finally { CFRelease(name); }
        }

        public static uint OutputPort()
        {
            nint name = Cf("DorviVex out");
            try
            {
                int err = MIDIOutputPortCreate(Client(), name, out uint port);
                if (err != 0) throw new InvalidOperationException(Loc.T("CoreMIDI indisponible (erreur {0})", err));
                return port;
            }
            finally { CFRelease(name); }
        }
    }

    // ------------------------------------------------------------------ séquenceur ALSA (Linux)

    /// <summary>Le séquenceur ALSA par P/Invoke : chaque appareil ouvert a son propre client.</summary>
    internal static class Alsa
    {
        const string Lib = "libasound.so.2";

        public const int OpenOutput = 1, OpenInput = 2, NonBlock = 1;
        public const uint CapRead = 0x01, CapWrite = 0x02, CapSubsRead = 0x20, CapSubsWrite = 0x40, CapNoExport = 0x80;
        public const uint TypeMidiGeneric = 0x02, TypeApplication = 0x100000;
        /// <summary>Taille de snd_seq_event_t (type, drapeaux, tag, file, temps 8, source 2, dest 2, données 12).</summary>
        public const int EventSize = 28;

        [DllImport(Lib)] public static extern int snd_seq_open(out nint seq, string name, int streams, int mode);
        [DllImport(Lib)] public static extern int snd_seq_close(nint seq);
        [DllImport(Lib)] public static extern int snd_seq_set_client_name(nint seq, string name);
        [DllImport(Lib)] public static extern int snd_seq_create_simple_port(nint seq, string name, uint caps, uint type);
        [DllImport(Lib)] public static extern int snd_seq_connect_from(nint seq, int myPort, int srcClient, int srcPort);
        [DllImport(Lib)] public static extern int snd_seq_connect_to(nint seq, int myPort, int destClient, int destPort);
        [DllImport(Lib)] public static extern int snd_seq_event_input(nint seq, out nint ev);
        [DllImport(Lib)] public static extern int snd_seq_event_output_direct(nint seq, nint ev);
        [DllImport(Lib)] public static extern int snd_seq_poll_descriptors_count(nint seq, short events);
        [DllImport(Lib)] public static extern int snd_seq_poll_descriptors(nint seq, [Out] PollFd[] fds, uint space, short events);
        [DllImport(Lib)] static extern int snd_seq_client_info_malloc(out nint info);
        [DllImport(Lib)] static extern void snd_seq_client_info_free(nint info);
        [DllImport(Lib)] static extern void snd_seq_client_info_set_client(nint info, int client);
        [DllImport(Lib)] static extern int snd_seq_client_info_get_client(nint info);
        [DllImport(Lib)] static extern nint snd_seq_client_info_get_name(nint info);
        [DllImport(Lib)] static extern int snd_seq_query_next_client(nint seq, nint info);
        [DllImport(Lib)] static extern int snd_seq_port_info_malloc(out nint info);
        [DllImport(Lib)] static extern void snd_seq_port_info_free(nint info);
        [DllImport(Lib)] static extern void snd_seq_port_info_set_client(nint info, int client);
        [DllImport(Lib)] static extern void snd_seq_port_info_set_port(nint info, int port);
        [DllImport(Lib)] static extern int snd_seq_port_info_get_port(nint info);
        [DllImport(Lib)] static extern nint snd_seq_port_info_get_name(nint info);
        [DllImport(Lib)] static extern uint snd_seq_port_info_get_capability(nint info);
        [DllImport(Lib)] static extern int snd_seq_query_next_port(nint seq, nint info);
        [DllImport(Lib)] public static extern int snd_midi_event_new(nuint bufferSize, out nint dev);
        [DllImport(Lib)] public static extern void snd_midi_event_free(nint dev);
        [DllImport(Lib)] public static extern void snd_midi_event_no_status(nint dev, int on);
        [DllImport(Lib)] public static extern nint snd_midi_event_decode(nint dev, byte[] buf, nint count, nint ev);
        [DllImport(Lib)] public static extern nint snd_midi_event_encode(nint dev, byte[] buf, nint count, nint ev);
        [DllImport("libc", SetLastError = true)] public static extern int poll([In, Out] PollFd[] fds, nuint count, int timeoutMs);

        [StructLayout(LayoutKind.Sequential)]
        public struct PollFd { public int Fd; public short Events, Revents; }

        /// <summary>Ouvre un client du séquenceur nommé « DorviVex », ou lève une erreur lisible.</summary>
        public static nint Open(int streams, int mode)
        {
            int err = snd_seq_open(out nint seq, "default", streams, mode);
            if (err < 0) throw new InvalidOperationException(Loc.T("Séquenceur ALSA indisponible (erreur {0})", err));
            snd_seq_set_client_name(seq, "DorviVex");
            return seq;
        }

        /// <summary>
        /// Ports qu'un autre client peut lire (entrées) ou écrire (sorties), hors client système
        /// et hors ports privés (les nôtres sont créés non exportés).
        /// </summary>
        public static List<(string Name, int Client, int Port)> Ports(bool input)
        {
            var list = new List<(string, int, int)>();
            nint seq = Open(OpenOutput, NonBlock);
            snd_seq_client_info_malloc(out nint ci);
            snd_seq_port_info_malloc(out nint pi);
            try
            {
                uint need = input ? CapRead | CapSubsRead : CapWrite | CapSubsWrite;
                snd_seq_client_info_set_client(ci, -1);
                while (snd_seq_query_next_client(seq, ci) >= 0)
                {
                    int client = snd_seq_client_info_get_client(ci);
                    if (client == 0) continue;   // System : minuterie et annonces
                    string clientName = Marshal.PtrToStringUTF8(snd_seq_client_info_get_name(ci)) ?? "";
                    snd_seq_port_info_set_client(pi, client);
                    snd_seq_port_info_set_port(pi, -1);
                    while (snd_seq_query_next_port(seq, pi) >= 0)
                    {
                        uint caps = snd_seq_port_info_get_capability(pi);
                        if ((caps & need) != need || (caps & CapNoExport) != 0) continue;
                        string port = Marshal.PtrToStringUTF8(snd_seq_port_info_get_name(pi)) ?? "";
                        // "nanoKONTROL2 MIDI 1" stays as is; a port named apart from its device
                        // gets the device name in front.
                        string name = port.StartsWith(clientName, StringComparison.OrdinalIgnoreCase) ? port : $"{clientName} : {port}";
                        list.Add((name, client, snd_seq_port_info_get_port(pi)));
                    }
                }
            }
            finally
            {
                snd_seq_port_info_free(pi);
                snd_seq_client_info_free(ci);
                snd_seq_close(seq);
            }
            return list;
        }

        /// <summary>Le port à l'index donné s'il porte ce nom, sinon le premier de ce nom.</summary>
        public static (string Name, int Client, int Port) Find(bool input, int index, string name)
        {
            var ports = Ports(input);
            if (index >= 0 && index < ports.Count && ports[index].Name.Equals(name, StringComparison.OrdinalIgnoreCase)) return ports[index];
            int i = ports.FindIndex(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (i < 0) throw new InvalidOperationException(Loc.T("Port MIDI « {0} » introuvable", name));
            return ports[i];
        }
    }
}
