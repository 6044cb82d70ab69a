/*
 * Builds the short labels and hover tips that describe each timeline item in the main window,
 * choosing the text from the item's Type string and passing user-facing text through Loc.T.
 * ItemLabel gives a compact caption and ItemTip a longer one with start time, duration, media
 * offset and fades. Both share helpers: KeyLabel for key names, FirstLine for truncated messages,
 * IpSlotFor for the slot of a media file on an ip screen, and StepIndexOf/StepDisplay to name the
 * scene a step refers to. The helpers that read the venue, IpSlotFor and DynFxTargets, return null
 * or an empty list while no patch is loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Render;

namespace DorviVex.App;

public partial class MainWindow : Window, DorviVex.Core.Mcp.IMcpHost
{
    /// <summary>
    /// Any Type without its own case falls to the generic tip, where a null Duration shows as 0.0.
    /// The offset and fade parts are added only when those values are above zero; for example Start
    /// 12.34 with no Duration gives "… départ 12.3 s · durée 0.0 s". Wait tips add that the show
    /// resumes by itself at the deadline and that GO overrides it.
    /// </summary>
    private string ItemTip(TimelineItem item) => item.Type switch
    {
        "wait" => "⏳ " + WaitSchedule.Describe(item.Command, item.Param, item.Value ?? 0, item.Days)
                   + Loc.T("\nLe spectacle reprend tout seul à l'échéance ; GO passe outre.")
                   + Loc.T("\ndépart {0:0.0} s", (object)item.Start),
        "waitline" => WaitLineTip(item),
        "waitkey" => Loc.T("⌨ Attendre la touche « {0} »", (object)KeyLabel(item.Ref!))
                   + (item.Command is { Length: > 0 } ? "\nMessage : " + item.Command : "")
                   + Loc.T("\ndépart {0:0.0} s", (object)item.Start),
        "audio-stop" => Loc.T("{0} · départ {1:0.0} s · durée {2} s", ItemLabel(item), item.Start, (item.Duration ?? 0).ToString("0.0")),
        "audio-volume" => Loc.T("{0} · départ {1:0.0} s · durée {2} s", ItemLabel(item), item.Start, (item.Duration ?? 0).ToString("0.0"))
                          + (item.MasterFade ? Loc.T(" · le niveau suit le fondu du master (crossfade)") : Loc.T(" (chevauchement = fondu)")),
        _ => Loc.T("{0} · départ {1:0.0} s · durée {2} s", item.Type, item.Start, (item.Duration ?? 0).ToString("0.0"))
            + (item.MediaOffset is > 0 ? Loc.T(" · lu à partir de {0:0.0} s", (object)item.MediaOffset) : "")
            + (item.FadeIn is > 0 ? Loc.T(" · fondu ⇗ {0:0.0} s", (object)item.FadeIn) : "")
            + (item.FadeOut is > 0 ? Loc.T(" · fondu ⇘ {0:0.0} s", (object)item.FadeOut) : ""),
    };

    /// <summary>Cibles valables pour un calque dynamique : les groupes DMX puis les
    /// luminaires, dans l'ordre du venue.</summary>
    private List<string> DynFxTargets() => patch is { } p
        ? p.Venue.Groups.Select(g => g.Name).Concat(p.Venue.Fixtures.Select(f => f.Id)).ToList()
        : new();

    /// <summary>Touche d'affichage → touche réelle.</summary>
    private string OtherKey(string label) => otherKeyOf.TryGetValue(label, out var k) ? k : label;
    /// <summary>
    /// Steps that point at a scene look it up by reference and show "scène ? (introuvable)" if it
    /// cannot be found. A parallel-end with an empty Ref means the current sequence. For volume, a
    /// null side counts as 1, so Left 0.5 with Right null shows "G 50 % D 100 %", while two equal
    /// sides show a single level. Unknown types fall back to Ref, then Command, then the Type
    /// itself.
    /// </summary>
    private string ItemLabel(TimelineItem item) => item.Type switch
    {
        // Les étapes nomment la scène dont elles parlent.
        "audio-stop" => "■ Stop son" + (item.StopTracks is { Count: > 0 } s ? " (" + string.Join(", ", s) + ")" : Loc.T(" (toutes)")),
        "audio-volume" => ((item.VolumeLeft != item.VolumeRight)
                            ? Loc.T("♪ Niveau G {0:0} % D {1:0} %", (object)((item.VolumeLeft ?? 1) * 100), (object)((item.VolumeRight ?? 1) * 100))
                            : Loc.T("♪ Niveau {0:0} %", (object)((item.VolumeLeft ?? 1) * 100)))
                          + (item.MasterFade ? Loc.T(" · fondu master") : ""),
        "dmx" => "▦ " + (item.Ref ?? "streaming DMX"),
        "trajectory" => "↝ " + (item.Ref ?? "trajectoire"),
        "dynfx" => item.Fx is { } fx ? DynFxWindow.Describe(fx) : "∿",
        "pixelmap" => item.Pix is { } pm ? PixelMapWindow.Describe(pm) : "⣿",
        "goto" => "→ " + (StepIndexOf(item.Ref!) is { } gi ? StepDisplay(gi) : Loc.T("scène ? (introuvable)")),
        "parallel" => Loc.T("⇉ Parallèle : ") + (StepIndexOf(item.Ref!) is { } ri ? StepDisplay(ri) : Loc.T("scène ? (introuvable)"))
                         + (item.Value is { } rf and > 0 ? Loc.T(" — fondu {0:0.#} s", (object)item.Value) : ""),
        "parallel-end" =>
            Loc.T("⇥ Fin parallèle : ") + (!string.IsNullOrEmpty(item.Ref)
                ? (StepIndexOf(item.Ref) is { } ei ? StepDisplay(ei) : Loc.T("scène ? (introuvable)"))
                : Loc.T("cette séquence"))
                + (item.Value is { } xf2 and > 0 ? Loc.T(" — fondu {0:0.#} s", (object)item.Value) : ""),
        "togglepause" => "⏸ Pause",
        "blackout" => Loc.T("⚫ Noir"),
        "silence" => "🔇 Silence" + (item.Duration is { } sd && sd > 0 ? Loc.T(" — fondu {0:0.#} s", (object)sd) : ""),
        "wait" => "⏳ " + WaitSchedule.Describe(item.Command, item.Param, item.Value ?? 0, item.Days),
        "waitline" => WaitLineLabel(item),
        "waitkey" => Loc.T("⌨ Attendre « ") + KeyLabel(item.Ref!) + " »" + (item.Command is { Length: > 0 } ? " — " + FirstLine(item.Command, 32) : ""),
        "monitor" => "🖵 " + (string.IsNullOrWhiteSpace(item.Command) ? "(effacer)" : FirstLine(item.Command, 28))
                        + (item.Monitors is { Count: > 0 } mo ? " → " + string.Join(", ", mo) : Loc.T(" → (aucun)")),
        "robot" => "🤖 " + (item.Ref ?? "?") + " : " + RobotCatalog.Describe(item.Command, item.Param, item.Value)
                   + (item.Mask is { Length: > 0 } ? " + 🎭 " + item.Mask : "") + (item.Pa ? " + sono" : ""),
        "masque" => "🎭 " + (item.Ref ?? "?") + " : " + MaskCatalog.Describe(item.Command, item.Param, item.Value),
        "plug" => "🔌 " + (item.Ref ?? "?") + " : " + PlugHub.Describe(item.Command),
        "media" => (item.Ref ?? Loc.T("média")) + (IpSlotFor(item) is { } sl ? " · slot " + sl : ""),
        _ => item.Ref ?? item.Command ?? item.Type,
    };

    /// <summary>Le slot déclaré pour un média joué vers un écran ip, ou null.</summary>
    private string? IpSlotFor(TimelineItem item)
    {
        // Returns no slot unless a patch is loaded and the item is a media item with both a file
        // reference and a target screen name, which is bound here for the lookup.
        if (patch == null || item.Type != "media" || item.Ref is not { Length: > 0 }
            || item.Screen is not { Length: > 0 } screenName) return null;
        // Matches only screens of kind "ip", comparing kind and name without regard to case. If
        // several screens match, the first one is used.
        var screen = patch.Venue.Screens.FirstOrDefault(s => s.Kind.Equals("ip", StringComparison.OrdinalIgnoreCase)
                                                             && s.Name.Equals(screenName, StringComparison.OrdinalIgnoreCase));
        // Picks the first slot whose file matches the media reference without regard to case. The
        // result is null when either the screen or the slot is missing.
        return screen?.Slots.FirstOrDefault(s => string.Equals(s.File, item.Ref, StringComparison.OrdinalIgnoreCase))?.Slot;
    }

    private static string FirstLine(string s, int max)
    {
        // Null or empty input gives an empty label instead of failing in Split.
        if (string.IsNullOrEmpty(s)) return "";
        // Keeps only the text before the first newline, and Trim also drops a trailing carriage
        // return.
        var line = s.Split('\n')[0].Trim();
        // Cut text is trimmed and then gets an ellipsis, so it can be max+1 characters long. For
        // example, "ab cdef" with max 3 becomes "ab " then "ab…".
        return line.Length <= max ? line : line[..max].TrimEnd() + "…";
    }

    /// <summary>Nom de touche → libellé affiché.</summary>
    public static string KeyLabel(string key) => key switch
    {
        "Space" => Loc.T("Espace"),
        "Enter" or "Return" => Loc.T("Entrée"),
        "Escape" => Loc.T("Échap"),
        "Back" => Loc.T("Retour"),
        "Next" => Loc.T("Page ↓"),
        "Prior" => Loc.T("Page ↑"),
        "Left" => Loc.T("← Gauche"),
        "Right" => Loc.T("Droite →"),
        null or "" => "?",
        _ => key,
    };
}
