/*
 * Opens one WASAPI capture device and turns each captured buffer into 16-bit mono samples.
 * Channels are averaged and then delivered through the Samples event. Devices lists the active
 * capture endpoints, and an empty list means enumeration failed. Capture begins only after Start
 * is called, and Dispose stops it and releases it.
 */
using System.Collections.Generic;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace DorviVex.Core;

/// <summary>
/// Un micro WASAPI : la liste des entrées audio et le flux en échantillons 16 bits mono.
/// </summary>
public sealed class MicInput : IDisposable
{
    readonly WasapiCapture capture;
    public string Name { get; }
    public int SampleRate { get; }
    public event System.Action<short[], int>? Samples;

    /// <summary>Les entrées audio actives, identifiant et nom ; liste vide si
    /// l'énumération échoue.</summary>
    public static List<(string? Id, string Name)> Devices()
    {
        var list = new List<(string? Id, string Name)>();
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            foreach (var d in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
                list.Add((d.ID, d.FriendlyName));
        }
        catch { }
        return list;
    }

    public MicInput(string? deviceId)
    {
        using var enumerator = new MMDeviceEnumerator();
        // A null id selects the system's default communications capture endpoint.
        var device = deviceId == null
            ? enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications)
            : enumerator.GetDevice(deviceId);
        Name = device.FriendlyName;
        capture = new WasapiCapture(device);
        var fmt = capture.WaveFormat;
        SampleRate = fmt.SampleRate;
        int ch = Math.Max(1, fmt.Channels);
        bool isFloat = fmt.Encoding == WaveFormatEncoding.IeeeFloat
                    || (fmt is WaveFormatExtensible && fmt.BitsPerSample == 32);
        // The buffer is reused across callbacks and grows only when a larger block arrives, so
        // subscribers must read just the first n entries before the next callback.
        short[] mono = Array.Empty<short>();
        capture.DataAvailable += (_, e) =>
        {
            int bps = fmt.BitsPerSample / 8;
            // For example, 3840 bytes of 32-bit stereo gives bps 4 and 3840 / 8 = 480 frames.
            int nFrames = e.BytesRecorded / (bps * ch);
            if (mono.Length < nFrames) mono = new short[nFrames];
            for (int f = 0; f < nFrames; f++)
            {
                double sum = 0;
                for (int c = 0; c < ch; c++)
                {
                    int o = (f * ch + c) * bps;
                    sum += isFloat ? BitConverter.ToSingle(e.Buffer, o)
                         : bps switch
                         {
                             2 => BitConverter.ToInt16(e.Buffer, o) / 32768.0,
                             3 => ((e.Buffer[o] | (e.Buffer[o + 1] << 8) | ((sbyte)e.Buffer[o + 2] << 16)) / 8388608.0),
                             _ => BitConverter.ToInt32(e.Buffer, o) / 2147483648.0,
                         };
                }
                // Float input can exceed ±1.0, so the scaled average is clamped to the short
                // range.
                mono[f] = (short)Math.Clamp(sum / ch * 32767, -32768, 32767);
            }
            Samples?.Invoke(mono, nFrames);
        };
    }

    public void Start() => capture.StartRecording();
    public void Dispose()
    {
        // Errors from stopping are ignored so that the capture is still disposed.
        try { capture.StopRecording(); } catch { }
        capture.Dispose();
    }
}
