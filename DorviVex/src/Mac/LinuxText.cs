/*
 * Rewrites user-visible strings as they are assigned to common Avalonia text properties, so that
 * Mac and macOS wording and Cmd+ shortcuts read correctly on Linux. Build turns the fixed phrase
 * table into word-bounded regexes, longest phrase first. Clean applies the glyph map, takes a
 * cheap early exit, runs those regexes in order, then replaces Cmd+ and macOS. Install registers
 * class-wide handlers that pass each newly assigned local string through Clean. A handler writes
 * the result back only when it differs, so the rules cover every string set after Install has run.
 */
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using DorviVex.Core;

namespace DorviVex.Mac;

/// <summary>
/// Translates user-visible texts that refer to "Mac" or macOS at runtime so they
/// read correctly on Linux ("Cmd+" shortcuts become "Ctrl+").
/// Install() hooks the text-setting paths (TextBlock.Text,
/// ContentControl.Content for Button/CheckBox Content, HeaderedContentControl/
/// MenuItem Header, Window.Title, ToolTip.Tip) and cleans every local string
/// value assigned through them.
/// </summary>
internal static class LinuxText
{
    /// <summary>Inline Unicode glyphs replaced by simpler equivalents.</summary>
    private static readonly Dictionary<char, char> plain = new()
    {
        ['＋'] = '+',
        ['⧉'] = '❐',
        ['⏻'] = '◉',
    };

    /// <summary>Replacements of the Spanish rules whose source an Italian rule shares.</summary>
    private static readonly string[] spanishReadings = ["su ordenador", "del ordenador"];

    // Longest patterns first so "Ce que joue ce Mac" wins over "ce Mac".
    // Lookarounds on letters and digits (Han characters excepted) keep French plural "Macs" intact.
    private static readonly (Regex Pattern, string Replacement)[] rules = Build(
    [
        // French
        ("Ce que joue ce Mac", "Ce que joue cet ordinateur"),
        ("ce Mac",  "cet ordinateur"),
        ("Ce Mac",  "Cet ordinateur"),
        ("sur un Mac", "sur Linux"),
        ("Sur un Mac", "Sur Linux"),
        ("sur Mac", "sur Linux"),
        ("Sur Mac", "Sur Linux"),
        ("version Mac",  "version Linux"),
        ("pour Mac",     "pour Linux"),
        ("votre Mac",    "votre ordinateur"),
        ("du Mac",       "de l'ordinateur"),
        ("le Mac",       "l'ordinateur"),
        ("un Mac",       "un ordinateur"),
        // English
        ("this Mac", "this computer"),
        ("This Mac", "This computer"),
        ("the Mac's", "the computer's"),
        ("on the Mac", "on Linux"),
        ("on a Mac", "on Linux"),
        ("On a Mac", "On Linux"),
        ("on Mac", "on Linux"),
        ("your Mac", "your computer"),
        ("for Mac", "for Linux"),
        ("the Mac", "the computer"),
        // German
        ("dieser Mac", "dieser Computer"),
        ("diesem Mac", "diesem Computer"),
        ("Diesem Mac", "Diesem Computer"),
        ("Ihres Mac",  "Ihres Computers"),
        ("Ihrem Mac",  "Ihrem Computer"),
        ("auf dem Mac",  "unter Linux"),
        ("Auf dem Mac",  "Unter Linux"),
        ("auf einem Mac", "unter Linux"),
        ("des Mac", "des Computers"),
        ("Mac-Version", "Linux-Version"),
        ("für Mac", "für Linux"),
        // Spanish
        ("este Mac", "este ordenador"),
        ("en el Mac", "en Linux"),
        ("en un Mac", "en Linux"),
        ("en Mac", "en Linux"),
        ("En Mac", "En Linux"),
        ("versión Mac", "versión Linux"),
        ("su Mac",    "su ordenador"),
        ("del Mac",   "del ordenador"),
        ("para Mac",  "para Linux"),
        // Italian
        ("questo Mac", "questo computer"),
        ("sul Mac", "sul computer"),
        ("su un Mac", "su Linux"),
        ("su Mac", "su Linux"),
        ("Su Mac", "Su Linux"),
        ("versione Mac", "versione Linux"),
        ("vostro Mac", "vostro computer"),
        ("del Mac", "del computer"),
        ("per Mac", "per Linux"),
        // Chinese
        ("此 Mac",      "此电脑"),
        ("这台 Mac",     "这台电脑"),
        ("您的 Mac",     "您的电脑"),
        ("Mac 版",       "Linux 版"),
        ("Mac 上",       "Linux 上"),
    ]);

    /// <summary>
    /// Sorting puts longer sources first. OrderByDescending is stable, so sources of equal length
    /// keep their table order. Worked case: "sur un Mac" (10 chars) becomes "sur Linux" before "un
    /// Mac" (6 chars) could turn it into "sur un ordinateur". Regex.Escape makes each source
    /// literal. The lookarounds reject a match that touches a non-Han letter or digit, so "iMac" and "Macs"
    /// stay as they are. Doubling "$" keeps each replacement literal in Regex.Replace.
    /// </summary>
    private static (Regex Pattern, string Replacement)[] Build((string From, string To)[] pairs)
        => pairs.OrderByDescending(p => p.From.Length)
                .Select(p => (new Regex(
                        @"(?<![\p{L}\d-[\p{IsCJKUnifiedIdeographs}]])" + Regex.Escape(p.From)
                            + @"(?![\p{L}\d-[\p{IsCJKUnifiedIdeographs}]])",
                        RegexOptions.CultureInvariant),
                    p.To.Replace("$", "$$")))
                .ToArray();

    public static string Clean(string? text)
    {
        // Null or empty input is returned unchanged, so null passes through as null even though
        // the return type is non-nullable.
        if (string.IsNullOrEmpty(text)) return text!;
        // The glyph map runs before the early exit, so texts with no Mac wording still get their
        // glyphs swapped. The IndexOfAny check skips the three Replace calls for the usual string
        // that has none of them.
        if (text.IndexOfAny(plain.Keys.ToArray()) >= 0)
        {
            foreach (var (from, to) in plain) text = text.Replace(from, to);
        }
        // This is the fast path that skips every regex. The checks are ordinal and case-sensitive,
        // so lowercase "mac" never triggers a rule. "macOS" needs its own check because its
        // lowercase m does not match "Mac".
        if (!text.Contains("Mac", StringComparison.Ordinal)
            && !text.Contains("macOS", StringComparison.Ordinal)
            && !text.Contains("Cmd+", StringComparison.Ordinal)) return text;
        // Each rule runs on the output of the rules before it. That is why the longest-first order
        // decides which phrase wins.
        // Spanish and Italian share "su Mac" and "del Mac"; the Spanish readings come first in the
        // table, so an Italian text skips them to get its own.
        foreach (var (pattern, replacement) in rules)
            if (Loc.Current != "it" || !spanishReadings.Contains(replacement))
                text = pattern.Replace(text, replacement);
        // Cmd+ is replaced anywhere, with no word boundary, so "Cmd+Shift+S" becomes
        // "Ctrl+Shift+S".
        text = text.Replace("Cmd+", "Ctrl+", StringComparison.Ordinal);
        // macOS is replaced last, and only as a whole word, so "macOS" becomes "Linux" while
        // "macOSX" is kept.
        return Regex.Replace(text, @"(?<![\p{L}\d])macOS(?![\p{L}\d])", "Linux");
    }

    /// <summary>
    /// The handlers only see property changes made after they are registered, so this must run
    /// before controls receive their texts. Each handler also covers every subclass of its type.
    /// </summary>
    public static void Install()
    {
        AvaloniaObjectExtensions.AddClassHandler<TextBlock>(
            TextBlock.TextProperty.Changed,
            (tb, e) =>
            {
                // Only values set at local priority are cleaned. Values coming from styles,
                // templates or animations pass through unchanged.
                if (e.Priority != BindingPriority.LocalValue
                    || e.NewValue is not string s) return;
                var cleaned = Clean(s);
                // Writing back raises the change event again with the cleaned text. The inequality
                // check stops the cycle once Clean returns its input unchanged.
                if (cleaned != s) tb.Text = cleaned;
            });
        // This covers Button, CheckBox and any other ContentControl subclass whose Content is a
        // plain string. Non-string content, such as nested controls, is skipped.
        AvaloniaObjectExtensions.AddClassHandler<ContentControl>(
            ContentControl.ContentProperty.Changed,
            (cc, e) =>
            {
                if (e.Priority != BindingPriority.LocalValue
                    || e.NewValue is not string s) return;
                var cleaned = Clean(s);
                if (cleaned != s) cc.Content = cleaned;
            });
        AvaloniaObjectExtensions.AddClassHandler<HeaderedContentControl>(
            HeaderedContentControl.HeaderProperty.Changed,
            (h, e) =>
            {
                if (e.Priority != BindingPriority.LocalValue
                    || e.NewValue is not string s) return;
                var cleaned = Clean(s);
                if (cleaned != s) h.Header = cleaned;
            });
        // MenuItem is a HeaderedSelectingItemsControl, not a ContentControl, so
        // it needs its own Header handler.
        AvaloniaObjectExtensions.AddClassHandler<MenuItem>(
            HeaderedSelectingItemsControl.HeaderProperty.Changed,
            (m, e) =>
            {
                if (e.Priority != BindingPriority.LocalValue
                    || e.NewValue is not string s) return;
                var cleaned = Clean(s);
                if (cleaned != s) m.Header = cleaned;
            });
        AvaloniaObjectExtensions.AddClassHandler<Window>(
            Window.TitleProperty.Changed,
            (w, e) =>
            {
                if (e.Priority != BindingPriority.LocalValue
                    || e.NewValue is not string s) return;
                var cleaned = Clean(s);
                if (cleaned != s) w.Title = cleaned;
            });
        // Tip is an attached property, so the handler is registered on Control and writes back
        // through ToolTip.SetTip rather than through a property setter.
        AvaloniaObjectExtensions.AddClassHandler<Control>(
            ToolTip.TipProperty.Changed,
            (ctl, e) =>
            {
                if (e.Priority != BindingPriority.LocalValue
                    || e.NewValue is not string s) return;
                var cleaned = Clean(s);
                if (cleaned != s) ToolTip.SetTip(ctl, cleaned);
            });
    }
}
