/*
 * Two consumers of MacAudioCapture that downmix its interleaved stereo floats to mono and push
 * them into an analyzer. MacLiveAudio feeds a BeatAnalyzer and records when data last arrived, so
 * that Silent can tell a dead stream from quiet sound. MacLtcInput feeds an LtcDecoder from one
 * chosen channel or from the average of both. Both resolve the loopback magic id, subscribe before
 * starting the capture, and dispose the capture if Start throws.
 */
using System;
using System.Threading;
using DorviVex.Core;

namespace DorviVex.Mac;

/// <summary>
/// Écoute d'une source audio sur Mac pour les déclencheurs <c>beat</c> et <c>loudness</c> :
/// le flux stéréo, ramené en mono, alimente un <see cref="BeatAnalyzer"/> au taux
/// d'échantillonnage de l'interface.
/// </summary>
public sealed class MacLiveAudio : IDisposable
{
  private readonly MacAudioCapture capture;
  /// <summary>Analyseur de battements et de niveau alimenté par la capture.</summary>
  public BeatAnalyzer Analyzer { get; }
  public string Name { get; }
  /// <summary>
  /// Written on the Core Audio thread and read from others, so both sides use Interlocked for
  /// atomic 64-bit access; it starts at construction time, so a new stream is not reported silent
  /// during its first 150 ms.
  /// </summary>
  long lastDataMs = Environment.TickCount64;
  /// <summary>Plus de blocs depuis 150 ms : le niveau n'est pas retombé à zéro, le flux s'est arrêté.</summary>
  public bool Silent => Environment.TickCount64 - Interlocked.Read(in lastDataMs) > 150;

  /// <summary>Panne du flux (erreur de capture ou périphérique disparu) : message lisible.</summary>
  public event Action<string> Stopped;

  /// <summary><paramref name="deviceId"/> = UID ou valeur magique <see cref="MacAudioCapture.LoopbackId"/> (ce que joue l'ordinateur).</summary>
  public MacLiveAudio(string deviceId)
  {
      capture = new MacAudioCapture(MacAudioCapture.Resolve(deviceId));
      Name = capture.Name;
      Analyzer = new BeatAnalyzer(capture.SampleRate);
      // Captured by the handler and grown only when a callback brings more frames; a span of
      // exactly frames length is passed on, so stale tail values are never analyzed.
      float[] mono = [];
      capture.Frames += (s, frames) =>
      {
          if (mono.Length < frames) mono = new float[frames];
          // Example: a left sample of 0.4 and a right sample of −0.2 give 0.1.
          for (int i = 0; i < frames; i++) mono[i] = (s[2 * i] + s[2 * i + 1]) * .5f; // stéréo → mono
          Analyzer.Process(mono.AsSpan(0, frames));
          Interlocked.Exchange(ref lastDataMs, Environment.TickCount64);
      };
      capture.Stopped += m => Stopped?.Invoke(m);
      // If starting fails, the queue is disposed before rethrowing, because the caller never
      // receives an object it could dispose.
      try { capture.Start(); } catch { capture.Dispose(); throw; }
  }
  public void Dispose() => capture.Dispose();
}

/// <summary>
/// Lecteur LTC (SMPTE 12M) sur une entrée audio Mac (<c>ltc-in</c>).
/// </summary>
public sealed class MacLtcInput : IDisposable
{
  private readonly MacAudioCapture capture;

  /// <summary>Décodeur LTC alimenté par le canal choisi.</summary>
  public LtcDecoder Decoder { get; }
  /// <summary>Nom lisible de l'entrée audio.</summary>
  public string Name { get; }

  /// <summary>
  /// Ouvre une capture Core Audio sur <paramref name="deviceId"/>; mappe le canal choisi
  /// en mono avant de le passer au décodeur (0 = moyenne des deux canaux, 1 = gauche,
  /// 2 = droite).
  /// </summary>
  public MacLtcInput(string deviceId, int channel)
  {
      capture = new MacAudioCapture(MacAudioCapture.Resolve(deviceId));
      Name = capture.Name;
      Decoder = new LtcDecoder(capture.SampleRate); // taux réel du flux
      float[] mono = [];
      capture.Frames += (s, frames) =>
      {
          if (mono.Length < frames) mono = new float[frames];
          for (int i = 0; i < frames; i++)
              mono[i] = channel switch { 1 => s[2 * i], 2 => s[2 * i + 1], _ => (s[2 * i] + s[2 * i + 1]) * .5f };
          Decoder.Process(mono.AsSpan(0, frames));
      };
      try { capture.Start(); } catch { capture.Dispose(); throw; }
  }
  public void Dispose() => capture.Dispose();
}
