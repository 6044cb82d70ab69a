using System.Text.Json;

namespace DorviVex.Core.Files;

/// <summary>
/// Bounded undo/redo over <b>persisted</b> snapshots (the <see cref="JsonStore"/> text form of a
/// show + its venue). Because only persisted content enters the history, selection/camera/
/// transient console state can neither create a step nor be lost by undoing one.
///
/// Each step carries a label, given by the caller or built by <see cref="Describe"/>: the
/// label is what the undo/redo buttons expose.
/// </summary>
public sealed class UndoHistory
{
    public sealed record State(string Show, string Venue);
    private sealed record Entry(State State, string Label);

    private readonly List<Entry> undo = new();
    private readonly List<Entry> redo = new();

    public int MaxSteps { get; }
    public long MaxChars { get; }

    public UndoHistory(int maxSteps = 100, long maxChars = 200_000_000)
    {
        MaxSteps = Math.Max(1, maxSteps);
        MaxChars = Math.Max(1, maxChars);
    }

    /// <summary>The last committed content; null until the first <see cref="Reset"/>/<see cref="Commit"/>.</summary>
    public State? Current { get; private set; }
    public bool CanUndo => undo.Count > 0;
    public bool CanRedo => redo.Count > 0;
    public int UndoCount => undo.Count;
    public int RedoCount => redo.Count;
    public string? UndoLabel => undo.Count > 0 ? undo[^1].Label : null;
    public string? RedoLabel => redo.Count > 0 ? redo[^1].Label : null;

    /// <summary>Start (or restart) tracking from a known-good content, dropping both stacks.</summary>
    public void Reset(State state)
    {
        undo.Clear();
        redo.Clear();
        Current = state;
    }

    /// <summary>
    /// Record <paramref name="state"/>. The first content only baselines (no step). Content identical to
    /// <c>Current</c> is dropped. A real change pushes <c>Current</c> (labelled by <paramref name="label"/>
    /// or <see cref="Describe"/>) and clears redo. Returns whether a step was recorded.
    /// </summary>
    public bool Commit(State state, string? label = null)
    {
        if (Current is null) { Current = state; return false; }
        if (state == Current) return false;
        undo.Add(new Entry(Current, label ?? Describe(Current, state)));
        redo.Clear();
        Current = state;
        Trim();
        return true;
    }

    /// <summary>Move the baseline without touching the stacks.</summary>
    public void Rebase(State state) => Current = state;

    /// <summary>Undo one step; returns the content to apply, or null with nothing to roll back.</summary>
    public State? Undo()
    {
        if (undo.Count == 0 || Current is null) return null;
        var target = undo[^1];
        undo.RemoveAt(undo.Count - 1);
        redo.Add(new Entry(Current, target.Label));   // the label names the step being undone (its edit)
        Current = target.State;
        return Current;
    }

    /// <summary>Redo one step; returns the content to apply, or null with nothing to redo.</summary>
    public State? Redo()
    {
        if (redo.Count == 0 || Current is null) return null;
        var target = redo[^1];
        redo.RemoveAt(redo.Count - 1);
        undo.Add(new Entry(Current, target.Label));
        Current = target.State;
        return Current;
    }

    // Bound the step count first, then the total characters of show and venue texts
    // across both stacks. The OLDEST undo step is dropped; at least one stays.
    private void Trim()
    {
        static long Size(Entry e) => e.State.Show.Length + (long)e.State.Venue.Length;
        while (undo.Count > MaxSteps) undo.RemoveAt(0);
        long total = undo.Sum(Size) + redo.Sum(Size);
        while (undo.Count > 1 && total > MaxChars)
        {
            total -= Size(undo[0]);
            undo.RemoveAt(0);
        }
    }

    /// <summary>
    /// The history step for a committed content change, described in operator terms: the insertion,
    /// deletion, movement or edit involved rather than a byte description. When the shows cannot be
    /// read, a generic show-change label is used.
    /// </summary>
    public static string Describe(State before, State after)
    {
        bool showChanged = before.Show != after.Show;
        bool venueChanged = before.Venue != after.Venue;
        if (!showChanged) return venueChanged ? Loc.T("modification de la salle") : Loc.T("modification");
        string inner;
        try { inner = DescribeShow(JsonStore.FromJson<Show>(before.Show)!, JsonStore.FromJson<Show>(after.Show)!); }
        catch { inner = Loc.T("modification du spectacle"); }
        return venueChanged ? Loc.T("{0} et modification de la salle", inner) : inner;
    }

    private static string DescribeShow(Show a, Show b)
    {
        static string Name(ShowStep s, int i) => string.IsNullOrWhiteSpace(s.Name) ? (i + 1).ToString() : s.Name;
        var sa = a.Steps.Select(JsonStore.ToJson).ToList();
        var sb = b.Steps.Select(JsonStore.ToJson).ToList();
        if (sb.Count == sa.Count + 1)
        {
            int k = FirstDiff(sa, sb);
            return Loc.T("ajout de la scène « {0} »", Name(b.Steps[k], k));
        }

        if (sb.Count == sa.Count - 1)
        {
            int k = FirstDiff(sb, sa);
            return Loc.T("suppression de la scène « {0} »", Name(a.Steps[k], k));
        }

        if (sb.Count != sa.Count) return Loc.T("modification des scènes");
        var changed = Enumerable.Range(0, sa.Count).Where(i => sa[i] != sb[i]).ToList();
        if (changed.Count == 0)
            return (a.Prompter is null) == (b.Prompter is null) && JsonStore.ToJson(a.Prompter) == JsonStore.ToJson(b.Prompter)
                ? Loc.T("réglages du spectacle") : Loc.T("modification du prompteur");

        if (changed.Count > 1 && sa.OrderBy(x => x, StringComparer.Ordinal).SequenceEqual(sb.OrderBy(x => x, StringComparer.Ordinal)))
            return Loc.T("déplacement de scène");
        if (changed.Count > 1) return Loc.T("modification de {0} scènes", changed.Count);
        var i = changed[0];
        var os = a.Steps[i];
        var ns = b.Steps[i];
        string name = Name(ns, i);
        bool StateDiff = JsonStore.ToJson(os.Final) != JsonStore.ToJson(ns.Final);
        bool tracksDiff = JsonStore.ToJson(os.Tracks) != JsonStore.ToJson(ns.Tracks);
        bool nameDiff = os.Name != ns.Name;
        if (StateDiff && !tracksDiff) return Loc.T("réglages des projecteurs (scène « {0} »)", name);
        if (tracksDiff && !StateDiff) return Loc.T("timeline (scène « {0} »)", name);
        if (nameDiff && !StateDiff && !tracksDiff) return Loc.T("renommage de la scène « {0} »", name);
        return Loc.T("réglages de la scène « {0} »", name);
    }

    /// <summary>First index where the shorter list diverges from the longer one. When every common
    /// item matches, the index is the shorter list's length.</summary>
    private static int FirstDiff(List<string> shorter, List<string> longer)
    {
        int i = 0;
        while (i < shorter.Count && shorter[i] == longer[i]) i++;
        return i;
    }
}
