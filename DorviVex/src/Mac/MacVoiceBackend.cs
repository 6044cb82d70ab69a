/*
 * Adapts the macOS prompter voice to the app's backend interface. Microphones lists input device
 * names, and Start builds a MacPrompterVoice that opens its own MacMicInput for the chosen part
 * through a factory. The voice is wrapped in Running, which forwards the mic name, heard text and
 * disposal.
 */
using System.Collections.Generic;
using System.Linq;
using DorviVex.App;
using DorviVex.Core.Files;

namespace DorviVex.Mac;

/// <summary>Suivi vocal du prompteur sous macOS.</summary>
public sealed class MacVoiceBackend : IPrompterVoiceBackend
{
    public IReadOnlyList<string> Microphones() => MacMicInput.Devices().Select(d => d.Name).ToList();

    public IPrompterVoice Start(CallboardServer server, PrompterScript script, string micPart, string language)
    {
        var v = new MacPrompterVoice(server, script, () => new MacMicInput(micPart), language);
        return new Running(v);
    }

    private sealed class Running : IPrompterVoice
    {
        private readonly MacPrompterVoice v;
        public Running(MacPrompterVoice o) { v = o; }
        public string MicName => v.MicName;
        public string Heard => v.Heard;
        public void Dispose() => v.Dispose();
    }
}
