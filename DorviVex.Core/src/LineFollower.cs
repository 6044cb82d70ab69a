namespace DorviVex.Core;

/// <summary>
/// Suit un texte au micro. Le reconnaisseur envoie des partiels à chaque mot
/// et des finals aux pauses. Le suiveur garde les mots entendus et avale la
/// ligne courante (ou la suivante, plus exigeante) dès que sa fin est
/// entendue : le dernier mot doit être parmi les deux derniers entendus et,
/// pour les lignes d'au moins quatre mots, un mot repère de la ligne doit
/// précéder juste avant. Si la fin résiste mais que presque tout y est, la
/// ligne est avalée en douce après un silence (Loose). Ne regarde pas
/// au-delà de la ligne d'après. Pure : reçoit les partiels et les finals à
/// mesure, rend les lignes avalées.
/// </summary>
public sealed class LineFollower
{
    public sealed record Line(int Index, string Text, string[] Keys);

    /// <summary>Une ligne avalée. Loose = avalée au flou, en douce.</summary>
    public sealed record Hit(int Line, double Coverage, bool Skipped, bool Loose = false);

    private readonly List<Line> lines;
    public IReadOnlyList<Line> Lines => lines;

    /// <summary>Couverture qu'une ligne doit atteindre pour être avalée.</summary>
    public double MinCoverage { get; set; } = 0.6;

    /// <summary>Couverture demandée pour sauter la ligne courante et avaler
    /// la suivante.</summary>
    public double SkipCoverage { get; set; } = 0.8;

    /// <summary>Couverture au flou en dessous de laquelle une ligne n'est
    /// pas avalée en douce.</summary>
    public double LooseCoverage { get; set; } = 0.5;

    /// <summary>Silence (s) après lequel une ligne presque dite est avalée
    /// en douce.</summary>
    public double LoosePause { get; set; } = 1.5;

    /// <summary>Index de la ligne attendue.</summary>
    public int Current { get; private set; }

    private readonly List<string> heard = new(); // finals
    private string[] partial = Array.Empty<string>();
    private double looseCov; // couverture au flou de la ligne courante

    public LineFollower(IEnumerable<string> texts)
        => lines = texts.Select((t, i) => new Line(i, t, SpeechWords.Keys(t))).ToList();

    public string Heard => string.Join(' ', heard.Concat(partial));

    /// <summary>Repart de la ligne donnée, sans rien de ce qui a été entendu.</summary>
    public void Restart(int line = 0)
    {
        Current = Math.Clamp(line, 0, lines.Count);
        Clear();
    }

    /// <summary>Oublie ce qui a été entendu.</summary>
    public void Clear()
    {
        heard.Clear();
        partial = Array.Empty<string>();
        looseCov = 0;
    }

    /// <summary>Un texte partiel arrive : il remplace le partiel précédent.
    /// Des mots nouveaux annulent l'avalement au flou en attente.</summary>
    public Hit? Partial(string text)
    {
        partial = SpeechWords.Keys(text);
        if (partial.Length != 0) looseCov = 0;
        return Check();
    }

    /// <summary>Un texte final arrive : ses mots s'ajoutent à ce qui a été
    /// entendu. Si aucune ligne n'est avalée, la ligne courante peut l'être
    /// au flou après un silence (<see cref="Idle"/>).</summary>
    public Hit? Final(string text)
    {
        heard.AddRange(SpeechWords.Keys(text));
        partial = Array.Empty<string>();
        // On ne garde que les 200 derniers mots.
        if (heard.Count > 200) heard.RemoveRange(0, heard.Count - 200);
        var hit = Check();
        if (hit is not null) return hit;
        looseCov = LooseCoverage > 0 && Current < lines.Count
            ? LooseScore(lines[Current].Keys, heard.ToArray()) : 0;
        if (looseCov < LooseCoverage) looseCov = 0;
        return null;
    }

    /// <summary>Silence depuis la dernière parole : avale la ligne courante
    /// au flou si elle était presque dite.</summary>
    public Hit? Idle(double quietSeconds)
    {
        if (looseCov <= 0 || quietSeconds < LoosePause || Current >= lines.Count) return null;
        var hit = new Hit(Current, looseCov, false, true);
        Current++;
        Clear();
        return hit;
    }

    /// <summary>Avale la ligne courante, ou la suivante, si sa fin a été
    /// entendue.</summary>
    private Hit? Check()
    {
        if (Current >= lines.Count) return null;
        var heard = this.heard.Concat(this.partial).ToArray();
        for (int i = Current; i <= Math.Min(Current + 1, lines.Count - 1); i++)
        {
            // La ligne suivante demande une couverture plus haute.
            double need = i == Current ? MinCoverage : SkipCoverage;
            double end = EndScore(lines[i].Keys, heard);
            if (lines[i].Keys.Length == 0 || end < need) continue;
            var hit = new Hit(i, end, i > Current);
            Current = i + 1; Clear();
            return hit;
        }
        return null;
    }

    /// <summary>0 : fin de ligne non entendue ; 1 : ligne entière. Part du
    /// dernier mot de la ligne retrouvé dans les derniers mots entendus et
    /// compte les mots de la ligne retrouvés dans l'ordre avant lui.</summary>
    public static double EndScore(string[] e, string[] heard)
    {
        int n = e.Length;
        if (n == 0 || heard.Length == 0) return 0;
        // Seuls les derniers mots entendus comptent.
        var view = heard.Skip(Math.Max(0, heard.Length - (2 * n + 6))).ToArray();
        int W = view.Length;
        // Le dernier mot de la ligne doit être l'un des deux derniers entendus.
        int last = -1;
        for (int k = W - 1; k >= Math.Max(0, W - 2); k--)
            if (SpeechWords.Alike(e[n - 1], view[k])) { last = k; break; }
        if (last < 0) return 0;
        // Quand la ligne a assez de mots, un repère doit précéder le dernier.
        if (n >= 4)
        {
            // Le repère : le dernier mot d'au moins quatre lettres avant la
            // fin, retrouvé à sa place ou un peu avant.
            int anchor = n - 2;
            while (anchor > 0 && e[anchor].Length < 4) anchor--;
            int off = (n - 1) - anchor;
            bool found = false;
            for (int k = last - 1; k >= Math.Max(0, last - off - 1); k--)
                if (SpeechWords.Alike(e[anchor], view[k])) { found = true; break; }
            if (!found) return 0;
        }
        var m = new int[n, last + 1];
        for (int i = 1; i < n; i++)
            for (int j = 1; j <= last; j++)
                m[i, j] = SpeechWords.Alike(e[i - 1], view[j - 1]) ? m[i - 1, j - 1] + 1
                        : Math.Max(m[i - 1, j], m[i, j - 1]);
        double comp = (m[n - 1, last] + 1) / (double)n;
        // Une ligne de trois mots ou moins doit être entière.
        if (n <= 3 && comp < 1) return 0;
        return comp;
    }

    /// <summary>Part des mots d'au moins quatre lettres de la ligne retrouvés
    /// dans l'ordre parmi les derniers mots entendus, à condition que les
    /// deux derniers tiers de la ligne soient atteints.</summary>
    public static double LooseScore(string[] e, string[] heard)
    {
        // Les mots de trois lettres et moins ne comptent pas : le moteur
        // en invente facilement.
        var ks = e.Where(k => k.Length >= 4).ToArray();
        int n = ks.Length;
        if (n < 3 || heard.Length == 0) return 0;
        var view = heard.Skip(Math.Max(0, heard.Length - (3 * e.Length + 10))).ToArray();
        int W = view.Length;
        var m = new int[n + 1, W + 1];
        for (int i = 1; i <= n; i++)
            for (int j = 1; j <= W; j++)
                m[i, j] = SpeechWords.Alike(ks[i - 1], view[j - 1]) ? m[i - 1, j - 1] + 1
                        : Math.Max(m[i - 1, j], m[i, j - 1]);
        double comp = (double)m[n, W] / n;
        // Le mot le plus avancé de la ligne qui a été entendu.
        int seen = -1;
        for (int i = n, j = W; i > 0 && j > 0; )
        {
            if (SpeechWords.Alike(ks[i - 1], view[j - 1]) && m[i, j] == m[i - 1, j - 1] + 1) { seen = Math.Max(seen, i - 1); i--; j--; }
            else if (m[i - 1, j] >= m[i, j - 1]) i--;
            else j--;
        }
        if (seen < 2 * n / 3) return 0;
        return comp;
    }
}
