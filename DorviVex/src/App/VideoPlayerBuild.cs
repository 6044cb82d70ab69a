using System.Diagnostics;
using System.Text;
using DorviVex.Core;

namespace DorviVex.App;

/// <summary>
/// Le build de ppvideoplayer est compatible avec DorviVex au-delà d'une version donnée : à
/// partir de la 1.005, il porte les commandes dont dépend l'envoi ciblé par écran, les fondus,
/// le suivi de la ligne rouge et le départ décalé d'un point de Lecture.
///
/// Sans version lisible, la compatibilité se vérifie aux octets : on cherche les commandes
/// dans l'exécutable.
/// </summary>
internal static class VideoPlayerBuild
{
    /// <summary>Première version à porter toutes les extensions utilisées par DorviVex.</summary>
    public const string MinVersion = "1.005";

    /// <summary>Résultat de la vérification d'un exécutable, avec un message prêt pour l'utilisateur.</summary>
    public sealed record Result(bool Ok, string Message);

    public static Result Check(string exePath)
    {
        string name = Path.GetFileName(exePath);

        // La version du fichier, pas sa taille.
        string? version = null;
        try { version = FileVersionInfo.GetVersionInfo(exePath).FileVersion?.Trim(); }
        catch { }

        if (!string.IsNullOrEmpty(version)
            && Version.TryParse(version, out Version? v)
            && Version.TryParse(MinVersion, out Version? min))
        {
            return v >= min
                ? new Result(true, $"{name} {version} — build compatible.")
                : new Result(false, Loc.T("{0} {1} est ANTÉRIEUR à {2} : build incompatible avec DorviVex ", name, version, MinVersion)
                                + Loc.T("({0}). Installez le build DorviVex de ppvideoplayer.", exePath));
        }

        // Pas de version lisible, on cherche les extensions dans l'exécutable lui-même.
        byte[] bytes;
        try { bytes = File.ReadAllBytes(exePath); }
        catch (Exception e) { return new Result(true, Loc.T("{0} : version non vérifiable ({1}) — lancement quand même.", name, e.Message)); }

        var missing = Required.Where(r => IndexOf(bytes, Encoding.ASCII.GetBytes(r.Token)) < 0).ToList();
        return missing.Count == 0
            ? new Result(true, Loc.T("{0} : build compatible (extensions DorviVex présentes).", name))
            : new Result(false, Loc.T("{0} : build INCOMPATIBLE avec DorviVex ({1}). Commandes absentes : ", name, exePath)
                                + string.Join(", ", missing.Select(m => m.Token))
                                + " — vous perdez : " + string.Join(" ; ", missing.Select(m => m.For))
                                + Loc.T(". Installez le build DorviVex de ppvideoplayer."));
    }

    private static readonly (string Token, string For)[] Required =
    {
        ("playon:", Loc.T("le ciblage d'écran, les fondus et le départ décalé")),
        ("seek:", Loc.T("le suivi de la ligne rouge (scrub)")),
        ("stopnow:", Loc.T("l'arrêt net en pause")),
        ("autoload:", Loc.T("le préchargement piloté par DorviVex")),
        ("unload:", Loc.T("le déchargement des vidéos d'une scène quittée")),
    };

    private static int IndexOf(byte[] hay, byte[] needle)
    {
        for (int i = 0; i <= hay.Length - needle.Length; i++)
        {
            int j = 0;
            while (j < needle.Length && hay[i + j] == needle[j]) j++;
            if (j == needle.Length) return i;
        }
        return -1;
    }
}
