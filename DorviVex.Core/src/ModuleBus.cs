/*
 * Queues commands addressed by module name and delivers them on one background thread, either to
 * an in-process handler registered under that name or as bytes over a named-pipe or TCP transport
 * declared at construction. Send never blocks: TryAdd on the 256-slot queue simply drops the
 * command when full, and the worker records each transport send's outcome in lastOk for Health and
 * for log throttling. Transports connect lazily on the first send and reconnect after any failure.
 * SetReceiver must run before a pipe connects, because the pipe's reader thread captures the
 * receiver at connect time.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Text;

namespace DorviVex.Core;

/// <summary>
/// Sends commands to external modules over a named pipe or TCP, or to in-process handlers.
/// One worker thread, bounded queue: when full, commands are dropped. A transport that is not available
/// logs and drops — a command can never crash the engine.
/// </summary>
public sealed class ModuleBus : IModuleSink, IDisposable
{
    /// <summary>
    /// Payloads are encoded and decoded as Windows-1252, falling back to Latin-1 when the code-page
    /// provider returns no encoding.
    /// </summary>
    private static readonly Encoding Cp1252 = CodePagesEncodingProvider.Instance.GetEncoding(1252) ?? Encoding.Latin1;

    private readonly Thread worker;
    private volatile bool disposed;
    /// <summary>
    /// Filled only in the constructor and read afterwards; names compare case-insensitively, so
    /// "Video" and "video" are one module.
    /// </summary>
    private readonly Dictionary<string, (Transport Transport, bool Len32)> modules = new(StringComparer.OrdinalIgnoreCase);
    private readonly BlockingCollection<(string Module, string Payload)> queue = new(256);
    private readonly ConcurrentDictionary<string, bool> lastOk = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, Action<string>> handlers = new(StringComparer.OrdinalIgnoreCase);

    public ModuleBus(IEnumerable<DorviVex.Core.Files.ModuleDecl> decls)
    {
        foreach (var decl in decls)
        {
            bool len32 = string.Equals(decl.Framing, "len32", StringComparison.OrdinalIgnoreCase);
            // Declarations with another transport, or without the pipe name or host they need, are
            // skipped, so Knows later reports them as unknown.
            if (decl.Transport.Equals("pipe", StringComparison.OrdinalIgnoreCase) && decl.PipeName != null)
                modules[decl.Name] = (new PipeTransport(decl.PipeName), len32);
            else if (decl.Transport.Equals("tcp", StringComparison.OrdinalIgnoreCase) && decl.Host != null)
                modules[decl.Name] = (new TcpTransport(decl.Host, decl.Port.GetValueOrDefault()), len32);
        }
        worker = new Thread(Run) { IsBackground = true, Name = "modulebus" };
        worker.Start();
    }

    public void Send(string module, string payload)
    {
        // TryAdd returns false without throwing when the queue is full, dropping the command; the
        // catches cover a send racing Dispose after CompleteAdding or queue disposal.
        if (disposed) return;
        try
        {
            queue.TryAdd((module, payload));
        }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException) { }
    }

    public void RegisterHandler(string module, Action<string> handler) => handlers[module] = handler;

    public bool Knows(string module) => modules.ContainsKey(module) || handlers.ContainsKey(module);

    /// <summary>
    /// Only pipe transports can receive; for TCP or unknown modules the call does nothing. Incoming
    /// bodies are decoded and trailing NUL bytes removed.
    /// </summary>
    public void SetReceiver(string module, Action<string> onMessage)
    {
        if (modules.TryGetValue(module, out var entry) && entry.Transport is PipeTransport pipe)
            pipe.Receiver = data => onMessage(Cp1252.GetString(data).TrimEnd('\0'));
    }

    /// <summary>Result of the last send to this module, null if nothing was sent yet.</summary>
    public bool? Health(string module) => lastOk.TryGetValue(module, out bool ok) ? ok : null;

    /// <summary>
    /// Ends normally when Dispose completes the queue; the disposal exceptions are swallowed, and
    /// any other exception is logged and stops the worker for good.
    /// </summary>
    private void Run()
    {
        try
        {
            RunQueue();
        }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException) { }
        catch (Exception ex)
        {
            AppLog.Error("modules", ex.Message);
        }
    }

    private void RunQueue()
    {
        foreach (var (module, payload) in queue.GetConsumingEnumerable())
        {
            // A registered handler takes precedence over a declared transport of the same name and
            // does not update lastOk, so Health stays null for it.
            if (handlers.TryGetValue(module, out var handler))
            {
                try
                {
                    handler(payload);
                }
                catch (Exception ex)
                {
                    AppLog.Error("module " + module, ex.Message);
                }
                continue;
            }
            if (!modules.TryGetValue(module, out var entry))
            {
                AppLog.Warn("modules", Loc.T("Module inconnu « {0} » pour la commande : {1}", module, payload));
                continue;
            }

            byte[] text = Cp1252.GetBytes(payload);
            byte[] frame;
            // Example: payload "GO" gives length 3 and frame 03 00 00 00 'G' 'O' 00; the final
            // zero is the unwritten last byte of the new array.
            if (entry.Len32)
            {
                // little-endian length prefix, payload NUL-terminated
                int length = text.Length + 1;
                frame = new byte[4 + length];
                frame[0] = (byte)length;
                frame[1] = (byte)(length >> 8);
                frame[2] = (byte)(length >> 16);
                frame[3] = (byte)(length >> 24);
                text.CopyTo(frame, 4);
            }
            else
            {
                frame = text;
            }

            bool ok = entry.Transport.TrySend(frame);
            // Only the first failure, or a failure after a success, logs a warning; repeated
            // failures drop to debug so an absent module does not flood the log.
            bool? before = lastOk.TryGetValue(module, out bool previous) ? previous : null;
            lastOk[module] = ok;
            if (ok)
                AppLog.Debug("module " + module, payload);
            else if (before != false)
                AppLog.Warn("module " + module, "Injoignable — commande perdue : " + payload);
            else
                AppLog.Debug("module " + module, "(toujours injoignable) " + payload);
        }
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        queue.CompleteAdding();
        // The worker gets one second to drain; the queue is disposed only if it stopped, so a
        // still-running worker is never left enumerating a disposed collection.
        bool stopped = worker.Join(1000);
        foreach (var (transport, _) in modules.Values)
            transport.Dispose();
        if (stopped)
            queue.Dispose();
    }

    private abstract class Transport : IDisposable
    {
        public abstract bool TrySend(byte[] data);
        public abstract void Dispose();
    }

    private sealed class PipeTransport : Transport
    {
        private readonly string pipeName;
        private NamedPipeClientStream? pipe;
        public Action<byte[]>? Receiver;
        private PipeDirection direction = PipeDirection.InOut;

        public PipeTransport(string name)
        {
            pipeName = name;
        }

        public override bool TrySend(byte[] data)
        {
            try
            {
                // A null or disconnected pipe is rebuilt before every write, so a module that
                // restarts is picked up on the next command.
                if (pipe is not { IsConnected: true })
                {
                    pipe?.Dispose();
                    pipe = null;
                    Connect();
                }
                // The write is abandoned after two seconds; the cancellation surfaces as an
                // exception, the pipe is discarded and false is returned.
                using (var cts = new CancellationTokenSource(2000))
                    pipe!.WriteAsync(data, 0, data.Length, cts.Token).GetAwaiter().GetResult();
                pipe.Flush();
                return true;
            }
            catch
            {
                pipe?.Dispose();
                pipe = null;
                return false;
            }
        }

        private void Connect()
        {
            try
            {
                pipe = new NamedPipeClientStream(".", pipeName, direction, PipeOptions.Asynchronous);
                pipe.Connect(300);
            }
            catch (UnauthorizedAccessException) when (direction == PipeDirection.InOut)
            {
                pipe?.Dispose();
                direction = PipeDirection.Out;
                AppLog.Debug("module", Loc.T("Pipe {0} : serveur en écriture seule, bascule en envoi simple", pipeName));
                pipe = new NamedPipeClientStream(".", pipeName, direction, PipeOptions.Asynchronous);
                pipe.Connect(300);
            }
            if (direction == PipeDirection.InOut)
                StartReader(pipe);
        }

        private void StartReader(NamedPipeClientStream p)
        {
            // Captures the receiver at connect time; if SetReceiver has not run yet, this
            // connection never reads.
            Action<byte[]>? callback = Receiver;
            if (callback == null) return;
            new Thread(() =>
            {
                try
                {
                    var header = new byte[4];
                    while (true)
                    {
                        ReadExact(p, header, 4);
                        // Incoming frames use the same little-endian 32-bit length prefix as
                        // outgoing len32 frames; a length outside 1 to 65536 ends the reader
                        // rather than allocating it.
                        int length = header[0] | header[1] << 8 | header[2] << 16 | header[3] << 24;
                        if (length <= 0 || length > 65536) break;
                        var body = new byte[length];
                        ReadExact(p, body, length);
                        callback(body);
                    }
                }
                catch
                {
                    // pipe closed: the reader ends
                }
            }) { IsBackground = true, Name = "pipe-read-" + pipeName }.Start();
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked, so it loops until len bytes arrive; a
        /// zero return means the peer closed and raises EndOfStreamException.
        /// </summary>
        private static void ReadExact(Stream s, byte[] buf, int len)
        {
            int read = 0;
            while (read < len)
            {
                int n = s.Read(buf, read, len - read);
                if (n <= 0) throw new EndOfStreamException();
                read += n;
            }
        }

        public override void Dispose() => pipe?.Dispose();
    }

    private sealed class TcpTransport : Transport
    {
        private readonly string host;
        private readonly int port;
        private TcpClient? client;

        public TcpTransport(string host, int port)
        {
            this.host = host;
            this.port = port;
        }

        public override bool TrySend(byte[] data)
        {
            try
            {
                // Connected reflects the last socket operation, so a dead peer may only be noticed
                // when a write fails, after which the next send reconnects.
                if (client is not { Connected: true })
                {
                    client?.Dispose();
                    client = new TcpClient();
                    // The connect gets 500 ms; a timeout becomes TimeoutException, which the outer
                    // catch turns into a false return.
                    using var cts = new CancellationTokenSource(500);
                    try
                    {
                        client.ConnectAsync(host, port, cts.Token).AsTask().GetAwaiter().GetResult();
                    }
                    catch (OperationCanceledException)
                    {
                        throw new TimeoutException(Loc.T("{0}:{1} ne répond pas", host, port));
                    }
                    client.SendTimeout = 2000;
                }
                client.GetStream().Write(data, 0, data.Length);
                return true;
            }
            catch
            {
                client?.Dispose();
                client = null;
                return false;
            }
        }

        public override void Dispose() => client?.Dispose();
    }
}
