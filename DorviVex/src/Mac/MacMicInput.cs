/*
 * Adapts MacAudioCapture to the IMicSource interface: it picks a device by name fragment and turns
 * each stereo float buffer into mono 16-bit samples. Unlike the listeners, construction does not
 * start the capture, so Start must be called.
 */
using System;
using System.Collections.Generic;
using DorviVex.Core;

namespace DorviVex.Mac;

/// <summary>
/// Micro (ou entrée audio) Mac, sur l'AudioQueue de <see cref="MacAudioCapture"/>.
/// </summary>
public sealed class MacMicInput : IMicSource, IDisposable
{
  readonly MacAudioCapture capture;

  public string Name => capture.Name;
  public int SampleRate => capture.SampleRate;

  /// <summary>Échantillons int16 mono (moyenne des deux canaux de la <see cref="MacAudioCapture"/>).</summary>
  public event Action<short[], int> Samples;

  public static List<(string Uid, string Name)> Devices() => MacAudioCapture.Devices();

  /// <summary>
  /// Ouvre l'entrée; <paramref name="namePart"/> vide = micro par défaut, sinon
  /// correspondance (insensible à la casse) sur le nom du périphérique.
  /// </summary>
  public MacMicInput(string namePart)
  {
      string uid = null;
      if (!string.IsNullOrWhiteSpace(namePart))
          uid = (Devices().Find(d => d.Name.Contains(namePart, StringComparison.OrdinalIgnoreCase)).Uid)
              ?? throw new InvalidOperationException(Loc.T("micro « {0} » introuvable", namePart));
      // A null uid opens the system default input.
      capture = new MacAudioCapture(uid);
      short[] mono = [];
      capture.Frames += (s, frames) =>
      {
          if (mono.Length < frames) mono = new short[frames];
          for (int i = 0; i < frames; i++)
              mono[i] = (short)Math.Clamp((s[2 * i] + s[2 * i + 1]) * 0.5 * 32767, short.MinValue, short.MaxValue);
          // The same array is reused on every callback, so handlers must copy whatever they keep.
          Samples?.Invoke(mono, frames);
      };
  }

  public void Start() => capture.Start();
  public void Dispose() => capture.Dispose();
}
