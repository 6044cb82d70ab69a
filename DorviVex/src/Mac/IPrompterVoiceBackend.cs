/*
 * What a platform provides to follow the prompter by voice: the list of microphones and a way to
 * start listening on one of them for a script. PrompterVoiceHost.Backend holds the platform's
 * backend (MacVoiceBackend), or null where listening is not available.
 */
using System.Collections.Generic;
using DorviVex.App;
using DorviVex.Core.Files;

namespace DorviVex.Mac;

/// <summary>Suivi vocal du prompteur propre à une plateforme.</summary>
public interface IPrompterVoiceBackend
{
    /// <summary>Noms des micros disponibles.</summary>
    IReadOnlyList<string> Microphones();

    /// <summary>Démarre l'écoute du script sur le micro dont le nom contient <paramref name="micPart"/> (vide = micro par défaut),
    /// en <paramref name="language"/> ; les pages suivies sont envoyées à <paramref name="server"/>.</summary>
    IPrompterVoice Start(CallboardServer server, PrompterScript script, string micPart, string language);
}
