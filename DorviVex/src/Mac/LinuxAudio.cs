// Entrée audio sous Linux via l'API simple de PulseAudio (servie aussi par PipeWire).
using System.Diagnostics;
using System.Runtime.InteropServices;
using DorviVex.Core;

namespace DorviVex.Mac;

internal sealed class LinuxAudio : IDisposable
{
    /// <summary>
    /// Passed to the server as the stream rate; Read sizes its buffer from it.
    /// </summary>
    public int SampleRate { get; } = 48000;
    public const int Channels = 2;
    private const string Lib = "libpulse-simple.so.0";

    /// <summary>Source spéciale : ce que joue la sortie par défaut de la machine.</summary>
    public const string MonitorSource = "@DEFAULT_MONITOR@";

    // pa_sample_spec : { format, rate, channels }.
    [StructLayout(LayoutKind.Sequential)]
    private struct SampleSpec
    {
        public int Format;            // PA_SAMPLE_FLOAT32LE
        public uint Rate;
        /// <summary>
        /// A single byte in pa_sample_spec, which this sequential layout mirrors field for field,
        /// since the struct is passed by reference to pa_simple_new.
        /// </summary>
        public byte Channels;
    }
    private const int PA_STREAM_RECORD = 2;
    private const int PA_SAMPLE_FLOAT32LE = 5;

    [DllImport(Lib)]
    private static extern IntPtr pa_simple_new(string? server, string name, int dir, string? dev, string streamName,
        ref SampleSpec ss, IntPtr map, IntPtr attr, out int error);
    [DllImport(Lib)]
    private static extern int pa_simple_read(IntPtr s, float[] data, nuint bytes, out int error);
    [DllImport(Lib)]
    private static extern void pa_simple_free(IntPtr s);
    [DllImport("libpulse.so.0")]
    private static extern IntPtr pa_strerror(int error);

    public string Name { get; }
    /// <summary>
    /// Raised on the reader thread with interleaved samples and the frame count. The same buffer is
    /// refilled by the next read, so handlers must copy whatever they keep.
    /// </summary>
    public event Action<float[], int>? Frames;
    /// <summary>
    /// Raised at most once, on the reader thread, with the error text when reading fails, unless
    /// Dispose came first.
    /// </summary>
    public event Action<string>? Stopped;

    private static string Error(int code)
    {
        try { return Marshal.PtrToStringUTF8(pa_strerror(code)) ?? code.ToString(); }
        catch { return code.ToString(); }
    }

    /// <summary>Sources d'entrée (hors moniteurs) de la machine.
    /// </summary>
    public static List<(string Id, string Name)> Devices()
    {
        var list = new List<(string, string)>();
        // Without pactl the result is an empty list rather than an error.
        if (Pactl == null) return list;
        try
        {
            // pactl list sources : paires Name/Description ; on ignore les moniteurs des sorties (.monitor).
            string? name = null;
            bool monitor = false;
            foreach (string line in RunPactl("list", "sources"))
            {
                string t = line.Trim();
                // A Name line starts a source and the next Description completes it. Resetting
                // name ignores further Description lines until another Name appears.
                if (t.StartsWith("Name:", StringComparison.Ordinal))
                {
                    name = t["Name:".Length..].Trim();
                    monitor = name.EndsWith(".monitor", StringComparison.Ordinal);
                }
                else if (t.StartsWith("Description:", StringComparison.Ordinal) && name != null)
                {
                    if (!monitor) list.Add((name, t["Description:".Length..].Trim()));
                    name = null;
                }
            }
        }
        catch (Exception e) { AppLog.Warn("audio", e.Message); }
        return list;
    }

    /// <summary>
    /// Resolved once per process from fixed paths; null turns Devices into an empty list.
    /// </summary>
    private static readonly string? Pactl = new[] { "/usr/bin/pactl", "/bin/pactl", "/usr/local/bin/pactl" }
        .FirstOrDefault(File.Exists);

    private static IEnumerable<string> RunPactl(params string[] args)
    {
        var psi = new ProcessStartInfo(Pactl!) { UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        // Keeps pactl's field labels untranslated, which the Name:/Description: matching in
        // Devices relies on.
        psi.Environment["LC_ALL"] = "C";
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("pactl");
        string output = p.StandardOutput.ReadToEnd();
        // stdout is read to the end before waiting; stderr is read only to be discarded.
        p.StandardError.ReadToEnd();
        p.WaitForExit(5000);
        return output.Split('\n');
    }

    /// <param name="deviceId">
    /// Nom de source PulseAudio/PipeWire, ou <see cref="MonitorSource"/> pour la sortie de la machine, ou null pour le micro par défaut.
    /// </param>
    public LinuxAudio(string? deviceId)
    {
        var spec = new SampleSpec { Format = PA_SAMPLE_FLOAT32LE, Rate = (uint)SampleRate, Channels = Channels };
        try
        {
            // A null server and a null dev select the default server and the default source; a
            // null return reports its reason through error.
            stream = pa_simple_new(null, "DorviVex", PA_STREAM_RECORD, deviceId, "DorviVex",
                ref spec, IntPtr.Zero, IntPtr.Zero, out int error);
            if (stream == IntPtr.Zero) throw new InvalidOperationException(Error(error));
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            throw new InvalidOperationException(Loc.T("son du système introuvable (PulseAudio ou PipeWire) : {0}", e.Message));
        }
        catch (InvalidOperationException e)
        {
            throw new InvalidOperationException(Loc.T("entrée audio « {0} » indisponible (erreur {1})",
                deviceId ?? Loc.T("micro par défaut"), e.Message));
        }
        Name = deviceId == null ? Loc.T("micro par défaut")
             : deviceId == MonitorSource ? Loc.T("Ce que joue cet ordinateur")
             : Devices().FirstOrDefault(d => d.Id == deviceId).Name ?? deviceId;
        // Created here but started only by Start, so a caller can attach Frames before data flows.
        reader = new Thread(Read) { IsBackground = true, Name = "DorviVex audio in", Priority = ThreadPriority.AboveNormal };
    }

    private readonly IntPtr stream;
    private readonly Thread reader;
    private volatile bool stopping;
    private int started;

    public void Start()
    {
        // Only the first call starts the thread; later calls do nothing.
        if (Interlocked.Exchange(ref started, 1) == 0) reader.Start();
    }

    private void Read()
    {
        // 48000 / 50 = 960 frames per read, which is 1920 floats or 7680 bytes.
        int frames = SampleRate / 50;                 // ~20 ms
        float[] buffer = new float[frames * Channels];
        // Once started, this thread owns the stream and frees it on leaving, whether by stop, a
        // read error or an exception.
        try
        {
            while (!stopping)
            {
                // Blocks until the whole buffer is filled; a negative return means failure.
                if (pa_simple_read(stream, buffer, (nuint)(buffer.Length * 4), out int error) < 0)
                {
                    if (!stopping) Stopped?.Invoke(Error(error));
                    return;
                }
                if (!stopping) Frames?.Invoke(buffer, frames);
            }
        }
        catch (Exception e) { if (!stopping) Stopped?.Invoke(e.Message); }
        finally { try { pa_simple_free(stream); } catch { } }
    }

    public void Dispose()
    {
        // Second and later calls do nothing.
        if (stopping) return;
        stopping = true;
        // Jamais démarré : on libère tout de suite. Démarré : le thread libère lui-même à la fin de sa lecture en cours.
        if (Volatile.Read(ref started) == 0) try { pa_simple_free(stream); } catch { }
    }
}
