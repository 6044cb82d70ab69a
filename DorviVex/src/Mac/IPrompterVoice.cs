/*
 * A running voice-following prompter, as PrompterVoiceHost holds it: the microphone it listens to
 * and the text last heard, both for display, and Dispose to stop listening.
 */
using System;

namespace DorviVex.Mac;

/// <summary>Prompteur à la voix en cours d'écoute ; <see cref="IDisposable.Dispose"/> l'arrête.</summary>
public interface IPrompterVoice : IDisposable
{
    /// <summary>Nom du micro écouté.</summary>
    string MicName { get; }
    /// <summary>Ce que l'acteur vient de dire.</summary>
    string Heard { get; }
}
