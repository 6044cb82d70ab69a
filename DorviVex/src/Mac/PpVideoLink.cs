/*
 * Sends text commands to the external video player over a named pipe and relays the player's
 * replies to an optional callback. Send only queues. A single background thread takes each item in
 * order, makes sure a pipe is connected (launching the player if needed) and writes one frame.
 * Each successful connect sends the greeting commands and starts a reader thread for that pipe.
 * Dispose ends the queue, waits briefly for the worker and then closes the pipe.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using DorviVex.Core;

namespace DorviVex.Mac;

// Lien vidéo via PPVideoPlayer — protocole pipe nommé :
//   frame = [uint32 LE longueur(payload+NUL)][payload cp1252][0x00]
//   hôte → lecteur : setdir:/autoload:0/pp2:<cmd>/<adresse>
//   lecteur → hôte : messages transmis tels quels au rappel de réception
// Le binaire PPVideoPlayer est lancé à la demande avec
// -noautoload (il n'importe pas les vidéos DorviVex — DorviVex gère les
// listes par salle lui-même). Hors macOS, seul DORVIVEX_PPVP_EXE permet
// de le trouver.
public sealed class PpVideoLink : IDisposable
{
    /// <summary>
    /// Falls back to Latin-1 when the provider returns no encoding for code page 1252.
    /// </summary>
    private static readonly Encoding Cp1252 = CodePagesEncodingProvider.Instance.GetEncoding(1252) ?? Encoding.Latin1;
    /// <summary>
    /// The DORVIVEX_PPVP_PIPE variable overrides the default pipe name; an empty value counts as
    /// unset.
    /// </summary>
    public static string PipeName
    {
        get
        {
            var env = Environment.GetEnvironmentVariable("DORVIVEX_PPVP_PIPE");
            return string.IsNullOrEmpty(env) ? "ppvideoplayer" : env;
        }
    }
    private readonly string? mediaDir;
    private readonly Action<string>? received;
    /// <summary>
    /// Bounded to 512 items. Because Send uses TryAdd, a payload is dropped rather than blocking
    /// the caller when the queue is full.
    /// </summary>
    private readonly BlockingCollection<string> queue = new(512);
    private readonly Thread worker;
    private NamedPipeClientStream? pipe;
    /// <summary>
    /// Tick count before which Ensure will not launch or wait again after a failure.
    /// </summary>
    private long retryAfter;
    /// <summary>
    /// Static, so a launch by one link instance also stops another instance from starting a second
    /// copy within 20 s.
    /// </summary>
    private static long launchedAt;
    private volatile bool disposed;

    public PpVideoLink(string? mediaDir, Action<string>? received)
    {
        this.mediaDir = mediaDir;
        this.received = received;
        worker = new Thread(Run) { IsBackground = true, Name = "ppvideoplayer" };
        worker.Start();
    }

    /// <summary>File un message (commande <c>pp2:</c> ou adresse OSC récepteur).</summary>
    public void Send(string payload)
    {
        if (disposed) return;
        // TryAdd returns false when the queue is full, and that result is ignored.
        try { queue.TryAdd(payload); } catch (InvalidOperationException) { } // fini pendant dispose
    }

    private void Run()
    {
        try
        {
            foreach (var item in queue.GetConsumingEnumerable())
            {
                // When Ensure fails, the item is logged and discarded; nothing is kept for a later
                // retry.
                if (!Ensure())
                {
                    AppLog.Debug("vidéo", "PPVideoPlayer injoignable — commande perdue : " + item);
                    continue;
                }
                if (Write(item)) continue;
                // Écriture ratée (lecteur fermé entre-temps) : on rétablit le lien
                // et on réessaie une fois.
                Drop();
                // Only one retry is made; if it also fails, the item is lost without a log entry.
                if (Ensure()) Write(item);
            }
        }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException) { }
        finally { if (disposed) Drop(); }
    }

    /// <summary>
    /// Returns true once a live pipe exists, trying in order: the current pipe, a quick 300 ms
    /// connect, and then, unless inside the back-off window, a launch followed by a 15 s polling
    /// loop. Each failure path sets a 30 s back-off.
    /// </summary>
    private bool Ensure()
    {
        var cur = pipe;
        if (cur is { IsConnected: true }) return true;
        Drop();
        // The quick connect comes before the back-off check, so a player started by hand is picked
        // up at once.
        if (TryConnect(300)) { Hello(); return true; }
        if (Environment.TickCount64 < retryAfter) return false;
        // Within 20 s of the last launch no new copy is started; the code only waits for the pipe
        // of the copy already starting.
        if (Environment.TickCount64 - launchedAt > 20000)
        {
            var exe = FindPlayer();
            if (exe is null)
            {
                AppLog.Warn("vidéo", Loc.T("PPVideoPlayer est introuvable : installez PPVideoPlayer.app dans Applications (ou décochez Salle → Vidéos jouées par PPVideoPlayer)."));
                retryAfter = Environment.TickCount64 + 30000;
                return false;
            }
            try
            {
                var psi = new ProcessStartInfo(exe) { UseShellExecute = false };
                if (mediaDir is not null) psi.ArgumentList.Add(mediaDir);
                psi.ArgumentList.Add("-noautoload");
                psi.ArgumentList.Add("-minimized");
                // The pipe name is passed only when it differs from the default.
                if (PipeName != "ppvideoplayer") { psi.ArgumentList.Add("-pipe"); psi.ArgumentList.Add(PipeName); }
                if (MacVideoSink.Windowed) psi.ArgumentList.Add("-windowed");
                Process.Start(psi);
                launchedAt = Environment.TickCount64;
                AppLog.Info("vidéo", Loc.T("PPVideoPlayer lancé automatiquement ({0})", exe));
            }
            catch (Exception e)
            {
                AppLog.Warn("vidéo", Loc.T("Lancement de PPVideoPlayer impossible : ") + e.Message);
                retryAfter = Environment.TickCount64 + 30000;
                return false;
            }
        }
        long deadline = Environment.TickCount64 + 15000; // le binaire est gros : démarrage lent à froid
        // The loop stops early once disposed, so Dispose is not held up for the full 15 s.
        while (Environment.TickCount64 < deadline && !disposed)
        {
            if (TryConnect(500)) { Hello(); AppLog.Info("vidéo", Loc.T("PPVideoPlayer prêt — dossier médias transmis")); return true; }
            Thread.Sleep(250);
        }
        if (disposed) return false;
        AppLog.Warn("vidéo", Loc.T("PPVideoPlayer lancé mais son pipe ne répond pas (15 s) — nouvel essai dans 30 s."));
        retryAfter = Environment.TickCount64 + 30000;
        return false;
    }

    private bool TryConnect(int ms)
    {
        try
        {
            var p = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            p.Connect(ms);
            // The new stream is stored before the reader starts, so Write can use it at once; a
            // failed Connect leaves pipe as it was.
            pipe = p;
            StartReader(p);
            return true;
        }
        catch { return false; }
    }

    private void Hello()
    {
        // Sends autoload:0 first and then the media folder; the results of these writes are
        // ignored.
        Write("autoload:0");
        if (mediaDir is not null) Write("setdir:" + mediaDir);
    }

    private bool Write(string text)
    {
        var p = pipe;
        if (p is null) return false;
        try
        {
            var body = Cp1252.GetBytes(text);
            // Example: "pp2:play" is 8 bytes, so n is 9 (body plus the terminating zero), the
            // header is 09 00 00 00 little-endian, and the frame is 13 bytes whose last byte stays
            // zero from the array allocation.
            var frame = new byte[4 + body.Length + 1];
            int n = body.Length + 1;
            frame[0] = (byte)n; frame[1] = (byte)(n >> 8); frame[2] = (byte)(n >> 16); frame[3] = (byte)(n >> 24);
            body.CopyTo(frame, 4);
            // Each write waits at most 2 s. A timeout or any other exception returns false, which
            // makes Run drop the pipe and retry once.
            using var cts = new CancellationTokenSource(2000);
            p.WriteAsync(frame, 0, frame.Length, cts.Token).GetAwaiter().GetResult();
            p.Flush();
            return true;
        }
        catch { return false; }
    }

    private void StartReader(NamedPipeClientStream p)
    {
        // Without a callback no reader thread is started, and incoming data is never read.
        if (received is null) return;
        new Thread(() =>
        {
            try
            {
                var lenBuf = new byte[4];
                while (true)
                {
                    ReadExact(p, lenBuf, 4);
                    // Uses the same little-endian length as outgoing frames. A length of zero or
                    // less, or over 64 KiB, ends the reader instead of allocating.
                    int n = lenBuf[0] | (lenBuf[1] << 8) | (lenBuf[2] << 16) | (lenBuf[3] << 24);
                    if (n <= 0 || n > 64 * 1024) break;
                    var body = new byte[n];
                    ReadExact(p, body, n);
                    // Trailing zero bytes are trimmed before the text reaches the callback, and
                    // the callback runs on this reader thread.
                    received(Cp1252.GetString(body).TrimEnd('\0'));
                }
            }
            catch { /* pipe coupé */ }
        })
        { IsBackground = true, Name = "ppvideoplayer-read" }.Start();
    }

    /// <summary>
    /// Loops because a pipe Read can return fewer bytes than requested. A return of zero means the
    /// other end closed, and it is raised as EndOfStreamException to end the reader.
    /// </summary>
    private static void ReadExact(Stream s, byte[] buf, int len)
    {
        int got = 0;
        while (got < len)
        {
            int r = s.Read(buf, got, len - got);
            if (r <= 0) throw new EndOfStreamException();
            got += r;
        }
    }

    private void Drop()
    {
        try { pipe?.Dispose(); } catch { }
        pipe = null;
    }

    /// <summary>
    /// Checks the DORVIVEX_PPVP_EXE path first, if that file exists. On macOS only, it then checks
    /// the app bundle in /Applications, in the user's Applications folder, three levels above the
    /// base directory, and under Helpers in the base directory's parent. It returns the first
    /// Contents/MacOS executable that exists.
    /// </summary>
    public static string? FindPlayer()
    {
        var env = Environment.GetEnvironmentVariable("DORVIVEX_PPVP_EXE");
        if (!string.IsNullOrEmpty(env) && File.Exists(env)) return env;
        if (!OperatingSystem.IsMacOS()) return null;
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string inBundle = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, ".."));
        string repoRoot = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", ".."));
        foreach (var app in new[] { "/Applications/PPVideoPlayer.app", Path.Combine(home, "Applications", "PPVideoPlayer.app"), Path.Combine(repoRoot, "PPVideoPlayer.app"), Path.Combine(inBundle, "Helpers", "PPVideoPlayer.app") })
        {
            var exe = Path.Combine(app, "Contents", "MacOS", "PPVideoPlayer");
            if (File.Exists(exe)) return exe;
        }
        return null;
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        // CompleteAdding ends the worker's consuming loop once the queued items are handled; Send
        // calls after this are ignored through the disposed flag or the caught exception.
        queue.CompleteAdding();
        if (!worker.Join(1500)) return; // bloqué sur l'écriture pipe (lecteur lent) : on ne dispose PAS la queue (le worker l'utiliserait encore) — il meurt seul à la fin du process (thread d'arrière-plan)
        Drop();
        queue.Dispose();
    }
}
