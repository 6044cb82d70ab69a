namespace DorviVex.Core;

/// <summary>
/// Which page of the text is being spoken, judged from the running word stream.
/// Pure logic, no speech engine: tests can feed it words.
///
/// The stream that comes in is the prompter's own: for each phrase the
/// recogniser settles (and for the phrase in progress), the words decoded.
/// Three things are matched against that stream:
///   Walk : the speaker's pace. Take each word in turn and look for it a few
///          positions ahead; a word the speaker skipped is passed over.
///          Nothing back: nothing spoken is read again. The match per word
///          is SpeechWords.Alike.
///   Align: an intervention between two pages, or a jump elsewhere in the
///          text. The recent words are aligned locally against the whole
///          text, with no obligation to align everything. A position is
///          taken only if the score is above the threshold, for several
///          words, and clearly above the runner-up.
///   Loose : a pause with the cursor past most of the page moves on.
/// </summary>
public sealed class PrompterFollower
{
    /// <summary>How far the speaker can get ahead of the position before it is treated as an intervention.</summary>
    public int Near { get; set; } = 8;

    /// <summary>Distance within which a word far from the speaker is still taken for itself, when it is found only once in the text.</summary>
    public int FarUnique { get; set; } = 40;
    /// <summary>How many of the words in the speaker's mouth are remembered and aligned.</summary>
    public int Recent { get; set; } = 14;
    /// <summary>Score needed to move on a short course.</summary>
    public double JumpScore { get; set; } = 3.2;
    /// <summary>Minimum length of the aligned run for a short course.</summary>
    public int JumpWords { get; set; } = 4;
    /// <summary>Margin over the second position for a short course.</summary>
    public double JumpMargin { get; set; } = 1.2;
    /// <summary>Score needed to move on a long course.</summary>
    public double LongScore { get; set; } = 1.8;

    /// <summary>The weight put back on the words carrying over from one run to the next.</summary>
    public double RunBonus { get; set; } = 0.35;
    /// <summary>Weight of the distance (in hundreds of words): favours the nearest of two pages in the same state.</summary>
    public double DistancePenalty { get; set; } = 0.15;

    /// <summary>The penalty's limit: an inset recited from far away stays credible.</summary>
    public double DistanceCap { get; set; } = 1.5;

    /// <summary>Length for a long course.</summary>
    public int LongWords { get; set; } = 6;
    /// <summary>Matched words of four letters or more needed for a long course.</summary>
    public int LongReal { get; set; } = 3;
    /// <summary>Share of the page covered for that page to be recognised as past.</summary>
    public double LooseShare { get; set; } = 0.6;

    /// <summary>Pause in a loose passage above which the position is moved on.</summary>
    public double LoosePause { get; set; } = 1.2;
    /// <summary>Silence after which what has been heard is set aside.</summary>
    public double ForgetAfter { get; set; } = 3;

    private readonly int[] pageStart;           // index of the first word of each page
    private readonly double[] weight;           // low value for short and frequent words
    private readonly bool[] unique;             // intact long words, usable across a distance
    private readonly List<string> words = [];
    private readonly List<int> pageOf = [];
    private readonly List<string> recent = [];  // last words heard, for the alignment
    private readonly List<int> recentAt = [];   // reading position when each was heard, a word already behind it is not harmed by the move
    private readonly List<string> heard = [];   // current page's words, for what the screen shows
    private string[] partial = [];
    private int uttAt;                          // reading position when the first word of the phrase in progress was heard
    private int partialDone;                    // words of that phrase already followed
    private int tail;                           // of those, how many are not final, in recent
    private int pos;

    /// <summary>Summary of the last search, for the test bench: the page, the score, the matched words, the runner-up's score and the words heard.</summary>
    public string LastSearch { get; private set; } = "";

    /// <summary>Page, score, matched words, runner-up's score and long matched words of the last alignment found, applied or not.</summary>
    public (int page, double score, int n, double second, int longN)? LastCandidate { get; private set; }

    public PrompterFollower(IEnumerable<string> pageTexts)
    {
        var pages = pageTexts.ToList();
        Count = pages.Count;
        pageStart = new int[Count + 1];
        for (int p = 0; p < Count; p++)
        {
            pageStart[p] = words.Count;
            foreach (var w in SpeechWords.Keys(pages[p])) { words.Add(w); pageOf.Add(p); }
        }
        pageStart[Count] = words.Count;
        var df = words.GroupBy(w => w).ToDictionary(g => g.Key, g => g.Count());
        weight = [.. words.Select(w => (w.Length >= 4 ? 1.0 : 0.3) / Math.Sqrt(df[w]))];
        unique = [.. words.Select(w => w.Length >= 5 && df[w] == 1)];
    }

    public int Count { get; }
    public int Current { get; private set; }

    /// <summary>Words heard on the current page, used for what the screen shows.</summary>
    public string Heard => string.Join(' ', heard);

    /// <summary>Set the position from outside (the speaker used a command).</summary>
    public void Sync(int page)
    {
        Current = Math.Clamp(page, 0, Math.Max(0, Count - 1));
        pos = pageStart[Current];
        heard.Clear(); recent.Clear(); recentAt.Clear();
        partial = [];
        partialDone = tail = 0;
    }

    /// <summary>Words of a live partial, the last one still undecided. Returns the page when the position moved.</summary>
    public int? Partial(string text)
    {
        var words = SpeechWords.Keys(text);
        partial = words;   // the screen shows the partial as well as the phrases already settled
        if (words.Length < partialDone) partialDone = words.Length;   // phrase shortened: take from there without going back
        var fresh = words[partialDone..];          // never re-follow what was followed
        Utterance(words);
        var result = Follow(fresh, align: fresh.Any(w => w.Length >= 4), lastTentative: true);
        partialDone = words.Length - (lastHeld ? 1 : 0);   // the last word is decided again, the next one brings the longer phrase
        return result;
    }
    private bool lastHeld;   // the last word of the phrase was still being decided; the next partial takes it again

    /// <summary>A phrase finished: the last word is decided. Returns the page when the position moved.</summary>
    public int? Final(string text)
    {
        var words = SpeechWords.Keys(text);
        partial = [];
        var fresh = words.Length > partialDone ? words[partialDone..] : [];
        partialDone = 0;
        Utterance(words);
        tail = 0;                                  // the phrase is over
        return Follow(fresh, align: words.Any(w => w.Length >= 4), lastTentative: false);
    }

    /// <summary>Words heard for the same phrase, possibly still being decided, with the position at the moment the first of them was heard: they replace the phrase's unsettled tail in the recent words.</summary>
    private void Utterance(string[] k)
    {
        if (tail == 0) uttAt = pos;
        int n = Math.Min(tail, recent.Count);   // same phrase again: take its unsettled tail off
        recent.RemoveRange(recent.Count - n, n);
        recentAt.RemoveRange(recentAt.Count - n, n);
        recent.AddRange(k);
        recentAt.AddRange(Enumerable.Repeat(uttAt, k.Length));
        tail = k.Length;
        if (recent.Count > Recent) { recentAt.RemoveRange(0, recent.Count - Recent); recent.RemoveRange(0, recent.Count - Recent); }
        tail = Math.Min(tail, recent.Count);
    }

    /// <summary>Walks the fresh words, then aligns the recent ones and moves the position when the alignment calls for it.</summary>
    private int? Follow(string[] fresh, bool align, bool lastTentative)
    {
        LastJump = null;
        lastHeld = false;
        if (fresh.Length == 0 && !align) return null;

        int walked = Walk(pos, fresh, lastTentative);
        int kept = lastHeld ? fresh.Length - 1 : fresh.Length;
        heard.AddRange(fresh.Take(kept));
        if (heard.Count > 60) heard.RemoveRange(0, heard.Count - 60);   // the screen shows the current page's words, nothing ever reads the rest

        var candidate = align ? Align([.. recent]) : null;
        LastCandidate = candidate is { } c
            ? (c.end < words.Count ? pageOf[c.end] : Count - 1, c.score, c.n, c.second, c.longN)
            : null;
        // Cut only when it is going back: forward is what moving on is, and a place already reached when the words were heard is the one we're at.
        if (candidate is { } cut && cut.end < walked && recentAt[cut.started] <= cut.end) candidate = null;
        if (candidate is { } jump)
        {
            if (jump.end > walked + Near || jump.end < walked && (jump.end < words.Count ? pageOf[jump.end] : Count - 1) < Current)
            {
                pos = jump.end;
                // what has been spoken now sits ahead of the new position: remember the speaker is new there
                for (int x = 0; x < recentAt.Count; x++) recentAt[x] = pos;
                uttAt = pos;
                var moved = Show(pos, back: true);
                LastJump = new Move(Current, true, jump.score);
                return moved;
            }
        }
        pos = walked;
        return Show(pos, back: false);
    }

    /// <summary>What the last Partial or Final did with the reading position; read it straight after the call, as LastSearch.</summary>
    public Move? LastJump { get; private set; }

    /// <summary>A move of the reading position, read by the test bench.</summary>
    public sealed record Move(int Page, bool Resync, double Score);

    /// <summary>Called on an idle tick with the length of the pause: moves on from a page read loosely. Returns the page when the view moved on.</summary>
    public int? Idle(double quietSeconds)
    {
        if (quietSeconds >= ForgetAfter && recent.Count > 0 && partialDone == 0)
        { recent.Clear(); recentAt.Clear(); tail = 0; }
        if (quietSeconds < LoosePause || Current + 1 >= Count) return null;
        int start = pageStart[Current], len = pageStart[Current + 1] - start;
        if (len == 0 || pos - start < Math.Max(1, LooseShare * len)) return null;
        pos = Math.Max(pos, pageStart[Current + 1]);
        return Show(pos, back: false);
    }

    /// <summary>Passes the speaker's words in order over the text, never backwards: a word is looked for a few positions ahead, a word skipped by the speaker is passed over, nothing back. Shared by Partial and Final.</summary>
    private int Walk(int from, string[] h, bool lastTentative)
    {
        int k = from;
        for (int i = 0; i < h.Length; i++)
        {
            var word = h[i];
            bool last = lastTentative && i == h.Length - 1;
            bool got = false;
            int stop = Math.Min(words.Count - 1, k + FarUnique);
            for (int j = k; j <= stop; j++)
                if (SpeechWords.Alike(words[j], word)
                    // A word in the next positions always counts, a longer one up to Near; further away only a settled word found once in the text and heard exactly.
                    && ((j - k) <= 2 || (word.Length >= 4 && j - k <= Near || (!last && unique[j] && words[j] == word))))
                { k = j + 1; got = true; break; }
            if (last && !got) lastHeld = true;   // uncertain word not matched: wait for it to become final rather than skip it
        }
        return k;
    }

    /// <summary>
    /// Smith-Waterman over the recognised words and the whole text, word by
    /// word compared: match SpeechWords.Alike, +weight (plus RunBonus inside a
    /// run), mismatch -0.5, gaps -0.3 and -0.25, scores floored at zero. The
    /// end is chosen with a penalty that grows with the distance from the
    /// reading position. The path's length and its runner-up decide on a
    /// move: a short course is too weak to go by itself.
    /// </summary>
    private (int end, double score, int n, double second, int longN, int started)? Align(string[] h)
    {
        int N = h.Length, M = words.Count;
        if (N < JumpWords || M == 0) return null;
        var H = new double[N + 1, M + 1];
        double Adj(int s, int cb) => H[s, cb] - Math.Min(DistanceCap, DistancePenalty * Math.Abs(cb - pos) / 100);
        var ln = new int[N + 1, M + 1];     // matched words on the path
        var lf = new int[N + 1, M + 1];     // row of the recent words the path starts from
        var tn = new int[N + 1, M + 1];     // matched words of four letters or more on the path
        var diag = new bool[N + 1, M + 1];
        for (int s = 1; s <= N; s++)
            for (int c = 1; c <= M; c++)
            {
                bool match = SpeechWords.Alike(h[s - 1], words[c - 1]);
                double d = H[s - 1, c - 1] + (match
                    ? weight[c - 1] + (diag[s - 1, c - 1] ? RunBonus : 0)   // a word of a run being pursued is what the speaker has got to
                    : -0.5);
                double u = H[s - 1, c] - 0.3, l = H[s, c - 1] - 0.25, sc = Math.Max(0, Math.Max(d, Math.Max(u, l)));
                H[s, c] = sc;
                ln[s, c] = sc == 0 ? 0 : sc == d ? ln[s - 1, c - 1] + (match ? 1 : 0) : sc == u ? ln[s - 1, c] : ln[s, c - 1];
                lf[s, c] = sc == 0 ? 0 : sc == d ? (H[s - 1, c - 1] > 0 ? lf[s - 1, c - 1] : s - 1) : sc == u ? lf[s - 1, c] : lf[s, c - 1];
                tn[s, c] = sc == 0 ? 0 : sc == d ? tn[s - 1, c - 1] + (match && words[c - 1].Length >= 4 ? 1 : 0) : sc == u ? tn[s - 1, c] : tn[s, c - 1];
                diag[s, c] = sc > 0 && sc == d && match;
            }
        // best end in the last three rows of the recent words: a move must take in what has just been said
        double best = 0, bestV = double.MinValue; int bestS = -1, n = 0, longN = 0, started = 0;
        for (int s = Math.Max(1, N - 2); s <= N; s++)
            for (int c = 1; c <= M; c++)
                if (H[s, c] > 0 && Adj(s, c) > bestV) { bestV = Adj(s, c); best = H[s, c]; bestS = c; n = ln[s, c]; longN = tn[s, c]; started = lf[s, c]; }
        // Runner-up: the best end more than 20 words away from the best one.
        double decoy = 0;
        for (int s = Math.Max(1, N - 2); s <= N; s++)
            for (int c = 1; c <= M; c++)
                if (bestS >= 0 && Math.Abs(c - bestS) > 20 && H[s, c] > 0 && Adj(s, c) > decoy) decoy = Adj(s, c);
        LastSearch = bestS >= 0
            ? $"écran {(bestS < M ? pageOf[bestS] : Count - 1) + 1} score {best:0.0} mots {n} 2e {decoy:0.0} entendu={string.Join(' ', h)}"
            : "";
        bool any = best >= JumpScore && n >= JumpWords;
        bool long_ = best >= LongScore && n >= LongWords && longN >= LongReal;
        if (bestS < 0 || !(any || long_)) return null;
        if (bestV - decoy < (any ? JumpMargin : Math.Max(JumpMargin, best * 0.6))) return null;
        return (bestS, best, n, decoy, longN, started);
    }

    private int? Show(int p, bool back)
    {
        // page of the position: the one it points to after a move, the current one otherwise
        int page = back ? (p < words.Count ? pageOf[p] : Count - 1) : Current;
        // pass the pages the position has left, and a long page whose last word is all that remains
        for (; page + 1 < Count; page++)
        {
            int next = pageStart[page + 1], span = next - pageStart[page];
            if (!(span == 0 || p >= next || (span >= 4 && p >= next - 1))) break;
        }
        if (!back && page < Current) page = Current;
        if (page == Current) return null;
        Current = page; heard.Clear();
        return page;
    }
}
