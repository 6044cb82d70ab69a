/*
 * Defines the JSON shape of prompter.json and the records used to build prompter screens.
 * PrompterScript holds the display settings, the lines and optional rehearsal settings. Each
 * serialized class keeps unknown JSON properties in Extra, so reading then writing the document
 * preserves fields this code does not model. PrompterPage and PrompterCue are immutable positional
 * records. The static Prompter class parses plain-text scripts, splits them into pages and builds
 * the displayed message.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace DorviVex.Core.Files;

/// <summary>A play script shown on the prompter output. Prompter document: prompter.json
/// inside the project archive, read by the prompter app.</summary>
public sealed class PrompterScript
{
    public string Title { get; set; } = "";
    public string Zone { get; set; } = "";
    public List<PrompterLine> Lines { get; set; } = new();
    public int MaxChars { get; set; } = 160;
    public bool ShowNames { get; set; } = true;
    public bool ShowNext { get; set; }
    public bool FollowScenes { get; set; } = true;
    public bool VoiceFollow { get; set; }
    public PrompterRehearsal? Rehearsal { get; set; }

    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }
}

/// <summary>Prompter rehearsal mode: who reads whom. The role being rehearsed and how many cues are read before its turn.</summary>
public sealed class PrompterRehearsal
{
    public bool On { get; set; }
    public string Role { get; set; } = "";
    public int ReadBefore { get; set; } = 5;
    public bool ReadAll { get; set; }
    /// <summary>
    /// Built with the default comparer, so role keys match case-sensitively.
    /// </summary>
    public Dictionary<string, string> Voices { get; set; } = new(); // role → who reads him

    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }
}

/// <summary>One replique: the speaker, the text, and the scene heading that opens before it.</summary>
public sealed class PrompterLine
{
    public string Who { get; set; } = "";
    public string Text { get; set; } = "";
    public string? Scene { get; set; }  // associated scene

    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }
}

/// <summary>Another part's replique shown before the rehearsed role's turn.</summary>
public sealed record PrompterCue(int Line, string Who, string Text, string Color);

/// <summary>One prompter page: a part of a replique, with the cues that lead into it.</summary>
public sealed record PrompterPage(int Line, string Who, string Text, string? Scene, string Color, int Part, int Parts, IReadOnlyList<PrompterCue>? Cues = null)
{
    /// <summary>The last cue before this page, if any.</summary>
    public PrompterCue? Cue => Cues is { Count: > 0 } c ? c[c.Count - 1] : null;
}

/// <summary>
/// Play-script model: parsing plain-text scripts into repliques, splitting
/// them into prompter pages and building the displayed message.
/// </summary>
public static class Prompter
{
    // ---------------------------------------------------------------------
    // Parsing
    // ---------------------------------------------------------------------

    private const string Up = "A-ZÀÂÄÇÉÈÊËÎÏÔÖÙÛÜŸÆŒ";
    private const string NextColor = "#7c7c88";     // the next page, dimmed
    private const string CueColor = "#b4b4c0";      // the cue above the rehearsed turn
    private const string TurnColor = "#8fd3ff";     // the rehearsed turn while it is the singer's
    private static readonly string[] Palette =
    {
        "#f4b740", "#ef8fb0", "#b89cff", "#7ed3a2", "#ff8a5b", "#5fd0d6", "#8fa6e0", "#e0a6c8",
        "#c9a7e0", "#9fd0ff", "#ffd166", "#a3e635", "#fca5a5", "#67e8f9", "#fdba74", "#c4b5fd",
    };

    /// <summary>Reads a script file as UTF-8, falling back to Windows-1252.</summary>
    public static string ReadText(string path)
    {
        var data = File.ReadAllBytes(path);
        try { return new UTF8Encoding(false, true).GetString(data).TrimStart('\uFEFF'); }
        catch (DecoderFallbackException)
        {
            // Not valid UTF-8: read it as Windows-1252.
            return (System.Text.CodePagesEncodingProvider.Instance.GetEncoding(1252) ?? Encoding.Latin1).GetString(data);
        }
    }

    /// <summary>
    /// Parses a script. A speaker is an all-caps name, either written as
    /// @NAME or as "NAME :" at the start of a line; "# heading" lines set the
    /// scene of the next replique. Consecutive repliques of one speaker
    /// within a scene are joined.
    /// </summary>
    public static List<PrompterLine> Parse(string raw)
    {
        var word = "[" + Up + "](?:[" + Up + "'’-]*[" + Up + "])";
        var names = word + "(?: " + word + ")*";
        raw = raw.Replace("\r\n", "\n").Replace('\r', '\n');
        raw = Regex.Replace(raw, "^[ \\t]*(" + names + ")[ \\t]*:[ \\t]*", "@$1 ", RegexOptions.Multiline);   // NAME : at line start becomes @NAME

        // @NAME anywhere, longest contiguous all-caps run.
        var matches = Regex.Matches(raw, "@(" + names + ")");

        // # headings in document order.
        var scenes = Regex.Matches(raw, @"^[ \t]*#[ \t]*([^\n]*)", RegexOptions.Multiline)
            .Select(m => (idx: m.Index, text: m.Groups[1].Value.Trim())).ToList();

        // Strong speaker set: single words always, multi-word runs seen at
        // least twice.
        var counts = new Dictionary<string, int>();
        foreach (Match m in matches)
            counts[m.Groups[1].Value] = counts.GetValueOrDefault(m.Groups[1].Value) + 1;
        var strong = counts.Where(kv => !kv.Key.Contains(' ') || kv.Value >= 2)
            .Select(kv => kv.Key).ToHashSet();

        // Reduce a candidate to its longest strong prefix of whole words;
        // otherwise it stays whole.
        string Reduce(string cand)
        {
            if (strong.Contains(cand)) return cand;
            var words = cand.Split(' ');
            for (var n = words.Length - 1; n >= 1; n--)
            {
                var sub = string.Join(' ', words.Take(n));
                if (strong.Contains(sub)) return sub;
            }
            return cand;
        }

        var lines = new List<PrompterLine>();
        var scene_idx = 0;
        string? pending = null;
        for (var k = 0; k < matches.Count; k++)
        {
            var name = Reduce(matches[k].Groups[1].Value);
            var mstart = matches[k].Index;
            while (scene_idx < scenes.Count && scenes[scene_idx].idx < mstart)
                pending = scenes[scene_idx++].text;
            var bodyStart = mstart + 1 + name.Length;   // @ + the reduced candidate
            var bodyEnd = k + 1 < matches.Count ? matches[k + 1].Index : raw.Length;
            if (bodyEnd < bodyStart) bodyEnd = bodyStart;
            var body = raw[bodyStart..bodyEnd];
            body = Regex.Replace(body, @"^[ \t]*#[^\n]*$", "", RegexOptions.Multiline);
            body = Regex.Replace(body, @"\s+", " ");
            body = Regex.Replace(body, @"^[\s:\-\u2013\u2014\.]+", "").Trim();
            if (body.Length == 0) continue;
            var prev = lines.Count > 0 ? lines[^1] : null;
            if (prev != null && pending == null && Key(prev.Who) == Key(name))
                prev.Text = prev.Text + " " + body;
            else
            {
                lines.Add(new PrompterLine { Who = name.Trim(), Text = body, Scene = pending });
                pending = null;
            }
        }
        return lines;
    }

    // ---------------------------------------------------------------------
    // Derived data
    // ---------------------------------------------------------------------

    public static string Key(string s)
    {
        // NFD, drop combining marks, apostrophes normalised — uppercase.
        var nfd = s.Trim().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(nfd.Length);
        foreach (var c in nfd)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            sb.Append(c);
        }
        return sb.ToString().Replace('’', '\'').Replace("Œ", "OE").Replace("œ", "oe").ToUpperInvariant();
    }

    public static List<string> Speakers(PrompterScript s)
        => s.Lines.GroupBy(l => Key(l.Who)).Select(g => g.First().Who.Trim()).ToList();

    /// <summary>
    /// True when rehearsal is on, a role is set and that role speaks somewhere
    /// in the script.
    /// </summary>
    public static bool Rehearsing(PrompterScript s)
        => s.Rehearsal is { On: true, Role.Length: > 0 } r
        && s.Lines.Any(l => Key(l.Who) == Key(r.Role));

    /// <summary>
    /// Split repliques into sign-sized pages: split at sentence ends and
    /// clause separators, then pack. When rehearsing, the other parts'
    /// repliques leave the pages and become cues on the role's next page.
    /// </summary>
    public static List<PrompterPage> Pages(PrompterScript s)
    {
        var colours = new Dictionary<string, string>();
        var pages = new List<PrompterPage>();
        var rehearsing = Rehearsing(s);
        var role = rehearsing ? Key(s.Rehearsal!.Role) : "";
        var cues = new List<PrompterCue>();   // the other parts' repliques not yet carried onto a page
        string? cueScene = null;

        for (var li = 0; li < s.Lines.Count; li++)
        {
            var line = s.Lines[li];
            var key = Key(line.Who);
            if (!colours.TryGetValue(key, out var col))
                colours[key] = col = Palette[colours.Count % Palette.Length];

            if (rehearsing)
            {
                if (line.Scene != null) { cueScene = line.Scene; cues.Clear(); }
                if (key != role) { cues.Add(new PrompterCue(li, line.Who, line.Text, col)); continue; }
            }

            var parts = Split(line.Text, s.MaxChars);
            for (var i = 0; i < parts.Count; i++)
                pages.Add(new PrompterPage(li, line.Who, parts[i],
                    i > 0 ? null : rehearsing ? cueScene : line.Scene,
                    col, i + 1, parts.Count, rehearsing && i == 0 ? cues.ToList() : null));
            cues.Clear();
            cueScene = null;
        }
        return pages;
    }

    /// <summary>The cues a rehearsal page reads on arriving: the last
    /// ReadBefore of them, or all of them with ReadAll.</summary>
    public static IReadOnlyList<PrompterCue> ToRead(PrompterScript s, PrompterPage p)
    {
        if (p.Cues is not { Count: > 0 } all) return Array.Empty<PrompterCue>();
        if (s.Rehearsal is { ReadAll: true }) return all;
        var n = Math.Clamp(s.Rehearsal?.ReadBefore ?? 1, 1, all.Count);
        return all.Skip(all.Count - n).ToList();
    }

    /// <summary>The width a cue is clipped to: half the sign, at least 40.</summary>
    private static int CueChars(PrompterScript s) => Math.Max(40, (s.MaxChars > 0 ? s.MaxChars : 160) / 2);

    /// <summary>A cue cut to its end, on a word boundary where possible,
    /// marked with an ellipsis.</summary>
    private static string Tail(string text, int max)
    {
        if (max <= 0 || text.Length <= max) return text;
        var start = Math.Max(0, text.Length - max);
        var cut = text.IndexOf(' ', start);
        return cut > 0 && cut < text.Length - 1 ? "… " + text[(cut + 1)..] : "… " + text[start..];
    }

    public static List<string> Split(string text, int max)
    {
        text = text.Trim();
        if (max <= 0 || text.Length <= max) return new List<string> { text };
        var units = Units(text, max).ToList();
        var parts = new List<string>();
        var cur = "";
        foreach (var u in units)
        {
            if (cur.Length == 0) cur = u;
            else if (cur.Length + 1 + u.Length <= max) cur += " " + u;
            else { parts.Add(cur); cur = u; }
        }
        if (cur.Length > 0) parts.Add(cur);
        return parts;
    }

    private static IEnumerable<string> Units(string text, int max)
    {
        foreach (var sent in Pieces(text, @"(?<=[.!?…])\s+"))
        {
            if (sent.Length <= max) { yield return sent; continue; }
            foreach (var clause in Pieces(sent, @"(?<=[,;:])\s+"))
            {
                if (clause.Length <= max) { yield return clause; continue; }
                foreach (var w in clause.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                    yield return w;   // a 21-char word in a 20-char panel stays whole
            }
        }
    }

    private static IEnumerable<string> Pieces(string text, string sepPattern)
        => Regex.Split(text, sepPattern).Select(x => x.Trim()).Where(x => x.Length > 0);

    /// <summary>
    /// The displayed message, in the sign's markup: {color} or {#rgb} for
    /// colours, {petit} for small text, {normal} to close, {blanc} for white.
    /// </summary>
    /// <param name="next">The page after <paramref name="p"/>, shown dimmed when ShowNext is set.</param>
    public static string Message(PrompterScript s, PrompterPage p, PrompterPage? next = null, bool myTurn = true)
    {
        var head = s.ShowNames && p.Who.Length > 0 ? "{" + p.Color + "}" + p.Who + (p.Part > 1 ? " (…)" : "") + "\n" : "";
        if (Rehearsing(s))
        {
            // The last cue in small, clipped text above the turn; the turn is
            // highlighted while it is the singer's.
            var cue = p.Cue;
            return (cue != null ? "{petit}" + (s.ShowNames ? "{" + cue.Color + "}" + cue.Who + " : " : "") + "{#b4b4c0}" + Tail(cue.Text, CueChars(s)) + "{normal}" : "") + (myTurn ? "{#8fd3ff}" : "{blanc}") + (p.Part > 1 ? "… " : "") + p.Text;
        }
        var m = head + "{blanc}" + p.Text;
        if (s.ShowNext && next != null)
            m += "\n\n{#7c7c88}" + (s.ShowNames && next.Who.Length > 0 && next.Part == 1 ? next.Who + " : " : "") + next.Text;
        return m;
    }
}
