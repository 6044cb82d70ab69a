using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;

namespace DorviVex.Core;

/// <summary>
/// Réduit un texte à ses mots pour comparer ce qui a été entendu et ce qui
/// est écrit : en minuscules, sans accents ni ligatures, sans didascalies
/// (entre parenthèses ou crochets) et sans ponctuation.
/// </summary>
public static class SpeechWords
{
    /// <summary>Langue des homophones utilisés par <see cref="Alike"/>
    /// (code à deux lettres) ; le français sert par défaut.</summary>
    public static string Language { get; set; } = "fr";

    public static List<string> Tokens(string text)
    {
        text = text.Replace('’', '\'').ToLowerInvariant();
        text = Regex.Replace(text, @"\([^)]*\)|\[[^\]]*\]", " ");
        return Regex.Matches(text, @"[\p{L}\p{Nd}]+(?:'[\p{L}\p{Nd}]+)*")
                    .Select(m => m.Value).ToList();
    }

    /// <summary>Les mots liés par une apostrophe sont séparés :
    /// « qu'elles » produit les deux mots qu et elles.</summary>
    public static string[] Keys(string text)
    {
        var keys = new List<string>();
        foreach (var w in Tokens(text))
            foreach (var part in w.Split('\'', StringSplitOptions.RemoveEmptyEntries))
                keys.Add(Plain(part));
        return keys.ToArray();
    }

    private static string Plain(string s)
    {
        var d = s.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(d.Length);
        foreach (var ch in d)
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                sb.Append(ch);
        return sb.ToString().Replace("œ", "oe").Replace("æ", "ae").Replace("ß", "ss");
    }

    /// <summary>Deux mots se valent-ils ? Identiques, ou de même son
    /// (« ce » et « se », « a » et « ah »…), ou à une faute de frappe près
    /// (une lettre dès quatre lettres, deux dès huit). Jamais au flou entre
    /// des mots de moins de quatre lettres.</summary>
    public static bool Alike(string a, string b)
    {
        if (a == b) return true;
        if (Sounds.TryGetValue(Language, out var table) || Sounds.TryGetValue("fr", out table))
            if (table.TryGetValue(a, out var ga) && table.TryGetValue(b, out var gb) && ga == gb)
                return true;
        var shortest = Math.Min(a.Length, b.Length);
        int tol = shortest >= 8 ? 2 : (shortest >= 4 ? 1 : 0);
        if (tol == 0) return false;
        return Math.Abs(a.Length - b.Length) <= tol && Distance(a, b) <= tol;
    }

    /// <summary>Associe chaque mot au numéro de son groupe.</summary>
    private static Dictionary<string, int> Groups(params string[][] groups) =>
        groups.SelectMany((g, i) => g.Select(w => (w, i))).ToDictionary(x => x.w, x => x.i);

    /// <summary>Mots qui se prononcent pareil, par langue. Sans accents : les
    /// reconnaisseurs n'en donnent pas de façon fiable.</summary>
    private static readonly Dictionary<string, Dictionary<string, int>> Sounds = new()
    {
        ["fr"] = Groups(
            new[] { "de", "deux", "des" },   new[] { "es", "et", "est", "ai", "e" },
            new[] { "ce", "se" },            new[] { "ces", "ses", "sait", "sais", "c", "s" },
            new[] { "a", "as", "ah" },       new[] { "on", "ont" },
            new[] { "son", "sont" },         new[] { "peu", "peut", "peux" }),
        ["en"] = Groups(
            new[] { "to", "too", "two" }, new[] { "for", "four" }, new[] { "there", "their" },
            new[] { "no", "know" }, new[] { "one", "won" }, new[] { "by", "buy", "bye" },
            new[] { "here", "hear" }, new[] { "right", "write" }, new[] { "be", "bee" },
            new[] { "a", "uh" }, new[] { "and", "an" }),
        ["de"] = Groups(
            new[] { "das", "dass" }, new[] { "den", "denn" }, new[] { "seid", "seit" },
            new[] { "man", "mann" }, new[] { "in", "ihn" }, new[] { "wieder", "wider" },
            new[] { "ist", "is" }),
        ["es"] = Groups(
            new[] { "a", "ha", "ah" }, new[] { "e", "he", "eh" }, new[] { "o", "oh" },
            new[] { "hay", "ahi", "ay" }, new[] { "echo", "hecho" }, new[] { "hola", "ola" },
            new[] { "vez", "ves" }, new[] { "vaya", "valla" }, new[] { "y", "i" }),
        ["it"] = Groups(
            new[] { "e", "ed" }, new[] { "a", "ha", "ah" }, new[] { "o", "ho", "oh" },
            new[] { "anno", "hanno" }, new[] { "ai", "hai" })
    };

    private static int Distance(string a, string b)
    {
        var prev = new int[b.Length + 1];
        var cur = new int[b.Length + 1];
        for (int j = 0; j <= b.Length; j++) prev[j] = j;
        for (int i = 1; i <= a.Length; i++)
        {
            cur[0] = i;
            for (int j = 1; j <= b.Length; j++)
                cur[j] = Math.Min(Math.Min(cur[j - 1] + 1, prev[j] + 1), prev[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
            (prev, cur) = (cur, prev);
        }
        return prev[b.Length];
    }
}
