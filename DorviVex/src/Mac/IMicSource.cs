/*
 * The microphone seen by the voice-following prompter: a name for display, a sample rate and a
 * stream of mono 16-bit samples. MacMicInput implements it over the Core Audio or PulseAudio
 * capture; MacPrompterVoice only reads it, so another input can stand in for a real microphone.
 */
using System;

namespace DorviVex.Mac;

/// <summary>Source micro du prompteur à la voix : échantillons int16 mono au taux <see cref="SampleRate"/>.</summary>
public interface IMicSource : IDisposable
{
    /// <summary>Nom du périphérique, affiché à l'utilisateur.</summary>
    string Name { get; }
    /// <summary>Taux d'échantillonnage des échantillons publiés, en Hz.</summary>
    int SampleRate { get; }
    /// <summary>Échantillons int16 mono et leur nombre ; le tableau est réutilisé, le gestionnaire copie ce qu'il garde.</summary>
    event Action<short[], int> Samples;
    /// <summary>Démarre la capture (la construction ne la démarre pas).</summary>
    void Start();
}
