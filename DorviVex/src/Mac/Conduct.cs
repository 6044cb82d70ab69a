/*
 * The show-running rules shared by the editor, the conductor window and the timeline: where a
 * step's timeline ends, when GO may advance, which waits are spoken-line waits, releasing a key
 * wait from a pressed key, and the label shown for a key name. Key names are the ones
 * BlockPropertiesWindow.KeyName stores (Return, Next, Prior, Back, else Avalonia's name).
 */
using Avalonia.Input;
using DorviVex.Core;
using DorviVex.Core.Files;

namespace DorviVex.Mac;

/// <summary>Règles de conduite du show : fin de timeline, GO permis, attentes de touche et de réplique.</summary>
public static class Conduct
{
    /// <summary>La fin d'un pas, en secondes depuis son lancement (un élément sans durée compte 5 s).</summary>
    public static double TimelineEnd(ShowStep step) => MacPlatform.TimelineEnd(step);

    /// <summary>GO autorisé ? En show, la scène en cours doit avoir fini de jouer (fondu terminé,
    /// timeline au bout) ; une scène en boucle est toujours libre.</summary>
    public static bool GoAllowed(Engine engine, Show show) => GoAllowed(engine, show, engine.Snapshot());

    /// <summary>Variante à instantané fourni (évite une seconde capture du moteur).</summary>
    public static bool GoAllowed(Engine engine, Show show, EngineStats s)
    {
        if (show.Steps.Count == 0 || s.CurrentStep >= show.Steps.Count - 1) return false;   // fin de show
        if (s.CurrentStep < 0) return true;                                                 // rien de lancé
        var step = show.Steps[s.CurrentStep];
        return step.Loop || (s.FadeRemaining <= 0 && s.SecondsInStep >= TimelineEnd(step) - 0.001);
    }

    /// <summary>Attente d'une réplique dite (clé commençant par 🎤) : le GO la libère.</summary>
    public static bool IsLineWait(string? waitKey) => MacPlatform.IsLineWait(waitKey);

    /// <summary>Libère l'attente du moteur si elle attend cette touche (une attente de réplique
    /// n'attend aucune touche).</summary>
    public static bool ReleaseWaitKey(Engine engine, Key key) => engine.ReleaseWaitKey(BlockPropertiesWindow.KeyName(key));

    /// <summary>Nom de touche → libellé affiché.</summary>
    public static string KeyLabel(string? key) => key switch
    {
        "Space" => Loc.T("Espace"),
        "Enter" or "Return" => Loc.T("Entrée"),
        "Escape" => Loc.T("Échap"),
        "Back" => Loc.T("Retour"),
        "Next" or "PageDown" => Loc.T("Page ↓"),
        "Prior" or "PageUp" => Loc.T("Page ↑"),
        "Left" => Loc.T("← Gauche"),
        "Right" => Loc.T("Droite →"),
        null or "" => "?",
        _ => key,
    };
}
