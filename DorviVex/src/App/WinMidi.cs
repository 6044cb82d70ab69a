/*
 * Declares the winmm.dll MIDI entry points used to open, run and close devices, and lists device
 * names so that list positions equal Windows device ids. OutputFor uses those lists to pair an
 * input with the output whose name matches. Names come from fixed-layout capability structs filled
 * by the driver.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DorviVex.App;

/// <summary>
/// Accès direct à l'API MIDI de Windows (winmm.dll).
/// </summary>
internal static class WinMidi
{
    private const int CALLBACK_FUNCTION = 0x30000;
    private const int MIM_DATA = 0x3C3;

    [DllImport("winmm.dll", EntryPoint = "midiInGetNumDevs")]
    private static extern int midiInGetNumDevs();

    [DllImport("winmm.dll", EntryPoint = "midiInGetDevCaps", CharSet = CharSet.Unicode)]
    private static extern int midiInGetDevCaps(nint id, ref MIDIINCAPS caps, int size);

    [DllImport("winmm.dll", EntryPoint = "midiInOpen")]
    public static extern int midiInOpen(out nint h, int id, MidiInProc cb, nint instance, int flags);

    [DllImport("winmm.dll", EntryPoint = "midiInStart")]
    public static extern int midiInStart(nint h);

    [DllImport("winmm.dll", EntryPoint = "midiInStop")]
    public static extern int midiInStop(nint h);

    [DllImport("winmm.dll", EntryPoint = "midiInReset")]
    public static extern int midiInReset(nint h);

    [DllImport("winmm.dll", EntryPoint = "midiInClose")]
    public static extern int midiInClose(nint h);

    [DllImport("winmm.dll", EntryPoint = "midiOutGetNumDevs")]
    private static extern int midiOutGetNumDevs();

    [DllImport("winmm.dll", EntryPoint = "midiOutGetDevCaps", CharSet = CharSet.Unicode)]
    private static extern int midiOutGetDevCaps(nint id, ref MIDIOUTCAPS caps, int size);

    [DllImport("winmm.dll", EntryPoint = "midiOutOpen")]
    public static extern int midiOutOpen(out nint h, int id, nint cb, nint instance, int flags);

    [DllImport("winmm.dll", EntryPoint = "midiOutShortMsg")]
    public static extern int midiOutShortMsg(nint h, int msg);

    [DllImport("winmm.dll", EntryPoint = "midiOutClose")]
    public static extern int midiOutClose(nint h);

    /// <summary>Noms des entrées MIDI, dans l'ordre des identifiants Windows.</summary>
    public static List<string> Inputs()
    {
        var names = new List<string>();
        try
        {
            // Each id adds exactly one entry, so index i stays device id i even when its name
            // can't be read.
            for (int i = 0; i < midiInGetNumDevs(); i++)
            {
                var caps = default(MIDIINCAPS);
                int err = midiInGetDevCaps(i, ref caps, Marshal.SizeOf<MIDIINCAPS>());
                // When the caps call fails, the name falls back to a 1-based label; for example,
                // id 0 becomes "MIDI 1".
                names.Add(err == 0 ? caps.szPname : $"MIDI {i + 1}");
            }
        }
        catch (DllNotFoundException)
        {
        }
        // If winmm.dll can't be loaded, the list comes back empty instead of throwing.
        return names;
    }

    /// <summary>Noms des sorties MIDI, dans l'ordre des identifiants Windows.</summary>
    public static List<string> Outputs()
    {
        var names = new List<string>();
        try
        {
            for (int i = 0; i < midiOutGetNumDevs(); i++)
            {
                var caps = default(MIDIOUTCAPS);
                int err = midiOutGetDevCaps(i, ref caps, Marshal.SizeOf<MIDIOUTCAPS>());
                // Uses the same 1-based fallback label as the inputs when the caps call fails.
                names.Add(err == 0 ? caps.szPname : $"MIDI {i + 1}");
            }
        }
        catch (DllNotFoundException)
        {
        }
        return names;
    }

    /// <summary>
    /// Index de la sortie qui correspond à une entrée : même nom, sinon même nom
    /// une fois retirés « MIDIIN » / « MIDIOUT ». -1 si aucune.
    /// </summary>
    public static int OutputFor(string inputName)
    {
        // Queried afresh on each call, so the index matches the current device ids.
        var outputs = Outputs();
        // An exact name match, ignoring case, wins over the stripped comparison below.
        int exact = outputs.FindIndex(o => o.Equals(inputName, StringComparison.OrdinalIgnoreCase));
        if (exact >= 0)
            return exact;

        // Every occurrence of MIDIIN is removed, in any case; for example, "MIDIIN2 (Port)" and
        // "MIDIOUT2 (Port)" both reduce to "2 (Port)" and match.
        string core = inputName.Replace("MIDIIN", "", StringComparison.OrdinalIgnoreCase).Trim();
        // FindIndex returns the first matching output, or -1 when none matches.
        return outputs.FindIndex(o => o.Replace("MIDIOUT", "", StringComparison.OrdinalIgnoreCase).Trim()
                                       .Equals(core, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Field order and sizes must mirror the Windows structure, because the driver writes into it
    /// by position.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MIDIINCAPS
    {
        public ushort wMid;
        public ushort wPid;
        public uint vDriverVersion;
        /// <summary>
        /// A fixed buffer of 32 UTF-16 characters, read as a string up to its terminator.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szPname;
        public uint dwSupport;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MIDIOUTCAPS
    {
        public ushort wMid;
        public ushort wPid;
        public uint vDriverVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szPname;
        /// <summary>
        /// These extra output fields shift dwSupport, so the two structs can't share one layout.
        /// </summary>
        public ushort wTechnology;
        public ushort wVoices;
        public ushort wNotes;
        public ushort wChannelMask;
        public uint dwSupport;
    }

    /// <summary>
    /// Signature of the winmm input callback: msg is the message code and p1 the packed data;
    /// MidiInput ignores the instance and p2 arguments.
    /// </summary>
    public delegate void MidiInProc(nint h, int msg, nint instance, nint p1, nint p2);
}
