/*
 * Sends one DMX universe to an Enttec DMX USB Pro (or a compatible interface) through its virtual
 * serial port. SendDmx copies the caller's frame into a shared buffer under a lock and wakes a
 * background thread, which writes the "Output Only Send DMX Packet Request" message (label 6):
 * 0x7E, the label, the data length LSB/MSB, start code 0 and 512 channels, then 0xE7. The
 * interface repeats the last frame by itself, so only new frames are written. A failed write
 * closes the port; the thread reopens it after a pause and sends the frame again.
 */
using System.IO.Ports;

namespace DorviVex.Core;

/// <summary>
/// Sortie DMX par l'interface Enttec DMX USB Pro (port série virtuel) : un univers de 512
/// canaux. L'écriture se fait sur un thread à part pour ne pas ralentir la boucle du moteur.
/// </summary>
public sealed class UsbProOutput : IDmxOutput
{
    const byte StartOfMessage = 0x7E, EndOfMessage = 0xE7, SendDmxLabel = 6;
    const int Channels = 512;
    /// <summary>Longueur des données du message : le start code puis les 512 canaux.</summary>
    const int DataLength = Channels + 1;

    public string Description { get; }
    /// <summary>Écritures échouées depuis l'ouverture.</summary>
    public int Errors { get; private set; }

    private readonly string portName;
    private SerialPort? port;
    private readonly object gate = new();
    private readonly AutoResetEvent wake = new(false);
    private readonly byte[] pending = new byte[Channels];
    private readonly byte[] packet = new byte[4 + DataLength + 1];
    private readonly Thread worker;
    private volatile bool dirty, stop;

    /// <summary>Ports série présents, les interfaces USB d'abord (hors Bluetooth).</summary>
    public static string[] AvailablePorts()
    {
        try
        {
            return SerialPort.GetPortNames()
                .Where(p => !p.Contains("Bluetooth", StringComparison.OrdinalIgnoreCase))
                .Distinct()
                .OrderBy(p => LooksUsb(p) ? 0 : 1).ThenBy(p => p, StringComparer.Ordinal)
                .ToArray();
        }
        catch (Exception) { return []; }
    }

    /// <summary>Un port d'adaptateur USB (ttyUSB, ttyACM, cu.usbserial…) ; sous Windows tout
    /// port COM peut l'être.</summary>
    static bool LooksUsb(string p) => OperatingSystem.IsWindows()
        || p.Contains("usb", StringComparison.OrdinalIgnoreCase) || p.Contains("ACM", StringComparison.Ordinal);

    /// <param name="key">Le port série (« /dev/ttyUSB0 », « COM3 »…) ; vide, la première
    /// interface USB branchée.</param>
    public UsbProOutput(string key)
    {
        portName = string.IsNullOrWhiteSpace(key)
            ? AvailablePorts().FirstOrDefault(LooksUsb)
              ?? throw new InvalidOperationException(Loc.T("aucune interface USB PRO branchée"))
            : key.Trim();
        port = Open();
        Description = Loc.T("USB PRO {0}", portName);
        packet[0] = StartOfMessage;
        packet[1] = SendDmxLabel;
        packet[2] = DataLength & 0xFF;
        packet[3] = DataLength >> 8;
        packet[4] = 0;                        // start code DMX
        packet[^1] = EndOfMessage;
        worker = new Thread(Loop) { IsBackground = true, Name = "USB PRO" };
        worker.Start();
    }

    private SerialPort Open()
    {
        // Le débit ne compte pas pour l'interface (port USB virtuel) ; 8N1 comme l'attend le pilote.
        var p = new SerialPort(portName, 57600, Parity.None, 8, StopBits.One)
        {
            Handshake = Handshake.None,
            WriteTimeout = 500,
        };
        try { p.Open(); }
        catch (Exception e)
        {
            p.Dispose();
            throw new InvalidOperationException(Loc.T("USB PRO {0} : ouverture impossible ({1})", portName, e.Message), e);
        }
        return p;
    }

    /// <summary>L'interface n'a qu'un univers.</summary>
    public void SendDmx(int universe, byte[] data, int length = 512)
    {
        if (universe != 0) return;
        lock (gate)
        {
            Array.Copy(data, pending, Math.Min(Math.Min(length, data.Length), Channels));
            dirty = true;
        }
        wake.Set();
    }

    private void Loop()
    {
        int fails = 0;
        while (!stop)
        {
            wake.WaitOne(250);
            if (stop) break;
            if (!dirty) continue;
            lock (gate)
            {
                Array.Copy(pending, 0, packet, 5, Channels);
                dirty = false;
            }
            try
            {
                port ??= Open();
                port.Write(packet, 0, packet.Length);
                if (fails >= 5) AppLog.Info("dmx", Loc.T("{0} : envoi rétabli", Description));
                fails = 0;
            }
            catch (Exception e)
            {
                Errors++;
                fails++;
                if (fails == 1 || fails == 5)
                    AppLog.Warn("dmx", Loc.T("{0} : envoi impossible ({1}) — interface débranchée ?", Description, e.Message));
                try { port?.Dispose(); } catch (Exception) { }
                port = null;
                // La trame repart après une pause, sur un port rouvert.
                dirty = true;
                Thread.Sleep(fails < 5 ? 100 : 1000);
            }
        }
    }

    public void Dispose()
    {
        stop = true;
        wake.Set();
        if (!worker.Join(2000)) return;
        try { port?.Dispose(); } catch (Exception) { }
        port = null;
        wake.Dispose();
    }
}
