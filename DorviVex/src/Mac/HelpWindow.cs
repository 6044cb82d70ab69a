/*
 * The help centre: the table of contents and a search box on the left, the page on the right. The
 * pages are the Markdown files of data/help/<lang>/ (MacHelp.LangDirs); sommaire.md lists them as
 * "## Section" lines followed by "- page — description" lines. A page is turned into Avalonia
 * controls by Render: headings, paragraphs, nested lists, tables, quotes, code fences and images,
 * with bold, italic, code, images and links inline. A link to an id opens that page (history with
 * back and forward), a link to http(s) or mailto goes to the system through MacLinks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using DorviVex.Core;

namespace DorviVex.Mac;

/// <summary>
/// Centre d'aide intégré : sommaire + recherche à gauche, page rendue à droite
/// (Markdown → contrôles). Les pages vivent dans help/&lt;langue&gt;/.
/// Liens internes (id de page) et externes ; historique précédent/suivant ;
/// page courante repérée au sommaire ; Ctrl+F pour la recherche.
/// </summary>
public sealed class HelpWindow : Window
{
    /// <summary>
    /// Shared brushes for the window chrome and the rendered page; being static, every control
    /// built by Render reuses the same instances.
    /// </summary>
    static readonly IBrush Fg = new SolidColorBrush(Color.FromRgb(232, 232, 238));
    static readonly IBrush PanelBg = new SolidColorBrush(Color.FromRgb(0x26, 0x26, 0x2C));
    static readonly IBrush Line = new SolidColorBrush(Color.FromRgb(0x3A, 0x3A, 0x46));
    static readonly IBrush Link = new SolidColorBrush(Color.FromRgb(0x8F, 0xB0, 0xFF));
    static readonly IBrush CodeBg = new SolidColorBrush(Color.FromRgb(0x2C, 0x2C, 0x36));
    static readonly IBrush NoteBg = new SolidColorBrush(Color.FromRgb(0x23, 0x2B, 0x3A));
    // Accent cyan : en-têtes de section, titres de niveau 2, citations.
    static readonly IBrush Accent = new SolidColorBrush(Color.FromRgb(0x34, 0xE1, 0xFF));
    /// <summary>Gras **…**, code `…`, image ![](…), lien [](…), italique *…*, dans cet ordre de groupes.</summary>
    static readonly Regex InlineRx = new(
        @"(\*\*[^*]+\*\*)|(`[^`]+`)|(!\[[^\]]*\]\([^)]+\))|(\[[^\]]+\]\([^)]+\))|((?<![\w*])\*[^*\s][^*]*\*(?![\w*]))",
        RegexOptions.Compiled);

    /// <summary>
    /// First language folder from MacHelp.LangDirs, used only to read sommaire.md; null when there
    /// is none, and LoadToc then leaves the table of contents empty.
    /// </summary>
    readonly string? dir;
    /// <summary>
    /// Sections in sommaire.md order, filled once by LoadToc and read both by FillList and by the
    /// lazily built search index.
    /// </summary>
    readonly List<HelpSection> sections = [];
    /// <summary>
    /// Page id to display title, matched case-insensitively; if an id is listed twice the later
    /// entry wins, and Show falls back to the raw id when it is absent.
    /// </summary>
    readonly Dictionary<string, string> titles = new(StringComparer.OrdinalIgnoreCase);

    readonly TextBox search;
    readonly ListBox list;
    readonly ScrollViewer viewer;
    readonly TextBlock pageTitle;
    readonly Button back;
    readonly Button fwd;
    /// <summary>
    /// Browser-style history: at is the index of the page on screen, -1 before the first
    /// navigation; back and forward move at without changing the list.
    /// </summary>
    readonly List<string> history = [];
    int at = -1;
    /// <summary>
    /// Id of the displayed page, used to highlight its row and to stop selection changes from
    /// navigating to the page already shown.
    /// </summary>
    string? current;
    /// <summary>Texte brut de chaque page, construit à la première recherche.</summary>
    List<(string Id, string Title, string Plain)>? index;

    public HelpWindow()
    {
        AccueilUi.Dress(this, Loc.T("Aide de DorviVex"));
        Width = 1100;
        Height = 760;
        MinWidth = 640;
        MinHeight = 400;
        // The table of contents comes from this one folder, while each page is looked up across
        // all language folders by PageFile, so a page missing in the first language still opens
        // from the next.
        dir = MacHelp.LangDirs().FirstOrDefault();
        // Runs before any control exists because it only fills sections and titles; FillList at
        // the end of the constructor depends on both.
        LoadToc();

        // Gauche : recherche + sommaire.
        var left = new DockPanel { Width = 290, Margin = new Thickness(0, 0, 10, 0) };
        search = new TextBox
        {
            Watermark = Loc.T("Rechercher dans l'aide…"),
            Margin = new Thickness(0, 0, 0, 6),
            Background = new SolidColorBrush(Color.FromRgb(0x1E, 0x1E, 0x24)),
            Foreground = Fg,
            BorderBrush = Line,
        };
        DockPanel.SetDock(search, Dock.Top);
        left.Children.Add(search);
        list = new ListBox { Background = Brushes.Transparent, BorderThickness = new Thickness(0), Foreground = Fg };
        // With horizontal scrolling off, the wrapping title and snippet blocks of search results
        // are limited to the list width.
        ScrollViewer.SetHorizontalScrollBarVisibility(list, Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled);
        left.Children.Add(new Border { Background = PanelBg, CornerRadius = new CornerRadius(6), Padding = new Thickness(4), Child = list });
        DockPanel.SetDock(left, Dock.Left);

        // Droite : barre de navigation + page.
        var right = new DockPanel();
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        back = new Button { Content = "◀", Width = 34, HorizontalContentAlignment = HorizontalAlignment.Center };
        ToolTip.SetTip(back, Loc.T("Page précédente"));
        fwd = new Button { Content = "▶", Width = 34, HorizontalContentAlignment = HorizontalAlignment.Center, Margin = new Thickness(4, 0, 0, 0) };
        ToolTip.SetTip(fwd, Loc.T("Page suivante"));
        var home = new Button { Content = Loc.T("Sommaire"), Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(8, 2) };
        bar.Children.Add(back);
        bar.Children.Add(fwd);
        bar.Children.Add(home);
        // The PDF button exists only if MacHelp.PdfPath returns a path when the window is built.
        if (MacHelp.PdfPath() is not null)
        {
            var pdf = new Button { Content = Loc.T("Manuel PDF"), Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(8, 2) };
            pdf.Click += async (_, _) => await MacHelp.OpenPdf(this);
            bar.Children.Add(pdf);
        }
        bar.Children.Add(pageTitle = new TextBlock
        {
            Foreground = MacDialogs.Muted,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        DockPanel.SetDock(bar, Dock.Top);
        right.Children.Add(bar);
        // Horizontal scrolling is off so every wrapping TextBlock from Render breaks at the page
        // width.
        viewer = new ScrollViewer { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        right.Children.Add(new Border { Background = PanelBg, CornerRadius = new CornerRadius(6), Padding = new Thickness(6), Child = viewer });

        var layout = new DockPanel { Margin = new Thickness(10) };
        layout.Children.Add(left);
        // Added last, the right panel fills the space left by the left panel docked to the left.
        layout.Children.Add(right);
        Content = layout;

        back.Click += (_, _) => { if (at > 0) Show(history[--at], false); };
        fwd.Click += (_, _) => { if (at < history.Count - 1) Show(history[++at], false); };
        // Clearing the search first puts the table of contents back in the list, so the home
        // page's row can be highlighted when it opens.
        home.Click += (_, _) => { search.Text = ""; Navigate("bienvenue"); };
        // Every edit rebuilds the list: the table of contents for an empty query, ranked results
        // otherwise.
        search.TextChanged += (_, _) => FillList();
        search.KeyDown += (_, e) =>
        {
            // Entrée ouvre le premier résultat.
            if (e.Key == Key.Enter && list.Items.OfType<ListBoxItem>().FirstOrDefault(i => i.Tag is string) is { } first)
                Navigate((string)first.Tag!);
        };
        list.SelectionChanged += (_, _) =>
        {
            // Seules les entrées de page (Tag = id) naviguent ; les en-têtes de section et la
            // ligne de résultat n'ont pas de Tag.
            if (list.SelectedItem is ListBoxItem { Tag: string id } && id != current) Navigate(id);
        };
        KeyDown += (_, e) =>
        {
            // Control or Meta, so the shortcut works with the Command key on macOS too.
            if (e.Key == Key.F && (e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta)))
            { search.Focus(); search.SelectAll(); e.Handled = true; return; }
            // Retour arrière : page précédente, hors du champ de recherche (où la touche efface).
            if (e.Key == Key.Back && e.Source is not TextBox && at > 0) { Show(history[--at], false); e.Handled = true; }
        };

        // Initial state: the table of contents is listed, no page is shown, and both arrows are
        // disabled since at is -1 and history is empty.
        FillList();
        UpdateButtons();
    }

    // ===== Sommaire (help/<lang>/sommaire.md) =====
    // Format : "## Section" puis "- page — description".
    void LoadToc()
    {
        if (dir is null) return;
        // Stays null until the first "## " line, so "- " lines before any section are ignored.
        HelpSection? cur = null;
        foreach (var raw in File.ReadAllLines(Path.Combine(dir, "sommaire.md")))
        {
            var line = raw.Trim();
            if (line.StartsWith("## ", StringComparison.Ordinal))
            {
                cur = new HelpSection(line[3..].Trim(), []);
                sections.Add(cur);
            }
            else if (line.StartsWith("- ", StringComparison.Ordinal) && cur is not null)
            {
                var body = line[2..];
                // The separator is space, em dash, space, hence the +3 below. Example: "- midi —
                // Réglages MIDI" gives file "midi" and description "Réglages MIDI", unless midi.md
                // has a "# " heading, whose text is used instead.
                var sep = body.IndexOf(" — ", StringComparison.Ordinal);
                var file = (sep < 0 ? body : body[..sep]).Trim();
                // Le titre de la page prime sur la description du sommaire.
                var desc = PageTitle(file) is { } t ? t
                    : sep < 0 ? file
                    : body[(sep + 3)..].Trim();
                cur.Pages.Add(new HelpPage(file, desc));
                titles[file] = desc;
            }
        }
    }

    /// <summary>Titre de la page = premier titre « # » du Markdown.</summary>
    static string? PageTitle(string id)
    {
        // Returns null when the page file is missing or has no level-1 heading; "## " lines do not
        // match because the second character is not a space.
        if (PageFile(id) is not { } f) return null;
        foreach (var l in File.ReadLines(f))
            if (l.StartsWith("# ", StringComparison.Ordinal)) return l[2..].Trim();
        return null;
    }

    /// <summary>Résout la page dans la première langue qui l'a.</summary>
    static string? PageFile(string id)
    {
        // LangDirs order is the fallback order: the first folder holding id.md wins.
        foreach (var d in MacHelp.LangDirs())
        {
            var f = Path.Combine(d, id + ".md");
            if (File.Exists(f)) return f;
        }
        return null;
    }

    void FillList()
    {
        // Rebuilds from scratch each time, which also drops the current selection.
        list.Items.Clear();
        string q = (search.Text ?? "").Trim();
        if (q.Length == 0)
        {
            foreach (var s in sections)
            {
                // Section headers are disabled, unfocusable and carry no Tag, so neither selection
                // nor Enter can navigate from them.
                list.Items.Add(new ListBoxItem
                {
                    Content = new TextBlock { Text = s.Title.ToUpper(CultureInfo.CurrentCulture), FontWeight = FontWeight.SemiBold, Foreground = Accent, FontSize = 11, Margin = new Thickness(0, 8, 0, 2) },
                    IsEnabled = false, Focusable = false,
                });
                foreach (var p in s.Pages)
                    list.Items.Add(new ListBoxItem { Content = p.Title, Tag = p.Id, Foreground = Fg, Padding = new Thickness(10, 2, 2, 2) });
            }
            // Highlights the page on screen, if it is listed.
            SelectCurrent();
            return;
        }
        var hits = Search(q);
        // Status line above the results, also without a Tag so it never navigates.
        list.Items.Add(new ListBoxItem
        {
            Content = new TextBlock
            {
                Text = hits.Count == 0 ? Loc.T("Aucun résultat.") : Loc.T("{0} page(s) trouvée(s)", hits.Count),
                Foreground = MacDialogs.Muted, Margin = new Thickness(0, 2, 0, 4),
            },
            IsEnabled = false, Focusable = false,
        });
        foreach (var (id, title, snippet) in hits)
        {
            // Résultat = titre + ligne de contexte autour du mot cherché.
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock { Text = title, Foreground = Fg, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });
            stack.Children.Add(new TextBlock { Text = snippet, Foreground = MacDialogs.Muted, FontSize = 11, TextWrapping = TextWrapping.Wrap });
            // The page id in Tag is what SelectionChanged and the Enter handler navigate to.
            list.Items.Add(new ListBoxItem { Content = stack, Tag = id, Padding = new Thickness(4, 3, 4, 5) });
        }
    }

    // Ligne du sommaire de la page affichée.
    void SelectCurrent()
    {
        // Picks the first row whose Tag equals current; when the page is not in the table of
        // contents, for example one reached only through a link, the selection is cleared instead.
        foreach (var o in list.Items)
            if (o is ListBoxItem { Tag: string id } i && id == current)
            {
                list.SelectedItem = i;
                i.BringIntoView();
                return;
            }
        list.SelectedItem = null;
    }

    // Minuscules + accents retirés : "MIDI" trouve aussi "midi" et "media" trouve "médias".
    static string Fold(string s)
    {
        // FormD splits an accented letter into its base letter plus a combining mark, and the
        // marks are then dropped: "Médias" becomes "medias". Search compares these folded strings
        // ordinally.
        var t = s.ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(t.Length);
        foreach (var ch in t)
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark) sb.Append(ch);
        return sb.ToString();
    }

    // Markdown → texte brut cherchable (sans syntaxe, liens ni images).
    static string PlainText(string md)
    {
        // HTML comments become a space; links are then reduced to their label, "[Réglages](midi)"
        // giving "Réglages".
        var s = Regex.Replace(md, @"<!--.*?-->", " ", RegexOptions.Singleline);
        s = Regex.Replace(s, @"\[([^\]]*)\]\([^)]*\)", "$1");
        // Markup characters are replaced by spaces rather than removed, so words on both sides of
        // them stay separate.
        return Regex.Replace(s, @"[*`#>|]", " ");
    }

    // Résultats classés par pertinence (mots trouvés + bonus titre), extrait centré sur le
    // premier mot trouvé.
    List<(string Id, string Title, string Snippet)> Search(string query)
    {
        // Built on the first search and kept for the window's lifetime; it covers only pages
        // listed in the table of contents whose file exists.
        index ??= [.. sections.SelectMany(s => s.Pages)
            .Select(p => (p.Id, p.Title, t: PageFile(p.Id)))
            .Where(x => x.t is not null)
            .Select(x => (x.Id, x.Title, Plain: PlainText(File.ReadAllText(x.t!))))];
        // Splits on spaces, straight and curly apostrophes, commas and semicolons, then drops
        // one-letter words: "l'accord midi" gives ["accord", "midi"].
        string[] words = [.. Fold(query).Split([' ', '\'', '’', ',', ';'], StringSplitOptions.RemoveEmptyEntries).Where(w => w.Length > 1)];
        // A query made only of separators or single letters yields no results, which FillList
        // reports as no result.
        if (words.Length == 0) return [];
        var ranked = new List<(int Score, string Id, string Title, string Snip)>();
        foreach (var (id, title, plain) in index)
        {
            string folded = Fold(plain), ftitle = Fold(title);
            int score = 0;
            bool all = true;
            // Every word must occur in the body or the title, otherwise the page is dropped. Each
            // word scores its body count capped at 20, plus 25 if it is in the title: "midi" 30
            // times and in the title gives 45; "accord" 3 times, not in the title, adds 3, for 48.
            foreach (var w in words)
            {
                int n = Count(folded, w);
                if (n == 0 && !ftitle.Contains(w)) { all = false; break; }
                score += Math.Min(n, 20) + (ftitle.Contains(w) ? 25 : 0);
            }
            if (!all) continue;
            // The snippet is anchored on the first query word; when that word is only in the
            // title, pos is -1 and the snippet is just "…".
            int pos = folded.IndexOf(words[0], StringComparison.Ordinal);
            // Window starts 40 characters before the match, clamped at 0, and takes up to 140
            // characters: with pos 100 it starts at 60.
            var piece = pos < 0 ? "" : plain.Substring(Math.Max(0, pos - 40), Math.Min(140, plain.Length - Math.Max(0, pos - 40)));
            piece = Regex.Replace(piece, @"\s+", " ").Trim();
            // The leading ellipsis appears only when the window did not start at the beginning of
            // the text.
            ranked.Add((score, id, title, (pos > 40 ? "…" : "") + piece + "…"));
        }
        // Keeps the 40 best scores; the sort is stable, so ties stay in table-of-contents order.
        return ranked.OrderByDescending(r => r.Score).Take(40)
            .Select(r => (r.Id, r.Title, r.Snip)).ToList();
    }

    /// <summary>
    /// Counts non-overlapping occurrences: "aa" in "aaaa" counts 2.
    /// </summary>
    static int Count(string text, string w)
    {
        int n = 0, i = 0;
        while ((i = text.IndexOf(w, i, StringComparison.Ordinal)) >= 0) { n++; i += w.Length; }
        return n;
    }

    // ===== Navigation =====
    /// <summary>Ouvre une page (clic au sommaire, lien dans une page, accueil, F1).</summary>
    public void Navigate(string id) => Show(id, true);

    /// <summary>
    /// push is true for new navigation and false for back and forward, which only move at.
    /// </summary>
    void Show(string id, bool push)
    {
        string? f = PageFile(id);
        // An unknown page changes only the page content: current, history, title and buttons stay
        // as they were. The message differs when MacHelp.Root is null, meaning no help is
        // installed at all.
        if (f is null)
        {
            viewer.Content = new TextBlock
            {
                Text = MacHelp.Root() is null ? Loc.T("L'aide n'est pas installée : réinstallez DorviVex.")
                    : Loc.T("Page introuvable : {0}", id),
                Foreground = Fg, Margin = new Thickness(18, 10), TextWrapping = TextWrapping.Wrap,
            };
            return;
        }
        current = id;
        // Example: history [a, b, c] with at 0 after two Backs; opening d removes b and c, giving
        // [a, d] with at 1.
        if (push)
        {
            // Nouvelle page : on coupe l'historique suivant (navigation de navigateur).
            if (at < history.Count - 1) history.RemoveRange(at + 1, history.Count - at - 1);
            // Opening the page that is already last, such as clicking its row again, adds no
            // duplicate entry.
            if (history.Count == 0 || history[^1] != id) history.Add(id);
            at = history.Count - 1;
        }
        // The page's own folder, possibly a fallback language, is passed so relative image paths
        // resolve beside the .md file.
        viewer.Content = Render(File.ReadAllText(f), Path.GetDirectoryName(f)!);
        pageTitle.Text = titles.TryGetValue(id, out var title) ? title : id;
        UpdateButtons();
        // While a search is active the list holds results, so the highlight is left alone.
        if ((search.Text ?? "").Length == 0) SelectCurrent();
        viewer.ScrollToHome();
    }

    void UpdateButtons()
    {
        back.IsEnabled = at > 0;
        fwd.IsEnabled = at < history.Count - 1;
    }

    // ===== Rendu Markdown → contrôles =====
    // Ouvre une cible externe (https://…, mailto:) dans l'application du système.
    static void OpenExternal(string target)
    {
        // A failure is only logged; the user sees nothing happen.
        try { MacLinks.Open(target); }
        catch (Exception ex) { AppLog.Warn("aide", ex.Message); }
    }

    /// <summary>
    /// Every block goes through here, so inline bold, code, links and images work in headings,
    /// cells, list items and quotes alike.
    /// </summary>
    TextBlock Text(string md, string pageDir, Thickness margin)
    {
        var t = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Fg, FontSize = 14, Margin = margin };
        AddInlines(AccueilUi.Inl(t), md, pageDir);
        return t;
    }

    /// <summary>
    /// Line-by-line state machine: text lines gather in para, table lines in table and fenced lines
    /// in fence, and each kind of block first flushes whatever is pending so the order of the
    /// source is kept.
    /// </summary>
    Control Render(string md, string pageDir)
    {
        var doc = new StackPanel { Margin = new Thickness(18, 10, 18, 24) };
        // CRLF is normalised and HTML comments are removed across lines before the split.
        md = Regex.Replace(md.Replace("\r\n", "\n"), @"<!--.*?-->", "", RegexOptions.Singleline);
        // Consecutive text lines are joined with spaces into one paragraph until a blank line or
        // another block ends it.
        var para = new List<string>();
        var table = new List<string>();
        // Listes ouvertes : indentation et numéro courant de chaque niveau.
        var listStack = new List<(int Indent, int Number)>();
        // Dernier élément de liste : reçoit les lignes de continuation, et l'espace sous la liste.
        (Control Row, TextBlock Text)? lastItem = null;

        void FlushPara()
        {
            if (para.Count == 0) return;
            doc.Children.Add(Text(string.Join(" ", para), pageDir, new Thickness(0, 0, 0, 8)));
            para.Clear();
        }
        void CloseLists()
        {
            // Gives the last item of the list a bottom margin of 8, keeping its left indent;
            // called by every block that ends a list.
            if (listStack.Count > 0 && lastItem is { } li) li.Row.Margin = new Thickness(li.Row.Margin.Left, 0, 0, 8);
            listStack.Clear();
            lastItem = null;
        }
        void FlushTable()
        {
            if (table.Count == 0) return;
            // Ligne --- = séparateur d'en-tête uniquement, pas une ligne de données.
            var rows = table.Where(l => !Regex.IsMatch(l.Replace(" ", ""), @"^\|?:?-{2,}")).ToList();
            table.Clear();
            if (rows.Count == 0) return;
            // Width is that of the widest row; leading and trailing pipes are removed before
            // splitting, so "| a | b |" gives two cells, and shorter rows get empty cells.
            int cols = rows.Max(rs => rs.Trim().Trim('|').Split('|').Length);
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions(string.Join(",", Enumerable.Repeat("*", cols))) };
            for (int r = 0; r < rows.Count; r++)
            {
                grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                var cells = rows[r].Trim().Trim('|').Split('|');
                for (int c = 0; c < cols; c++)
                {
                    var t = Text(c < cells.Length ? cells[c].Trim() : "", pageDir, new Thickness(6, 3, 6, 3));
                    // The first remaining row is the header: bold on a shaded background.
                    if (r == 0) t.FontWeight = FontWeight.SemiBold;
                    // Cells draw only right and bottom edges and the outer border only left and
                    // top, so no line is doubled.
                    var cell = new Border
                    {
                        Child = t, BorderBrush = Line, BorderThickness = new Thickness(0, 0, 1, 1),
                        Background = r == 0 ? CodeBg : Brushes.Transparent,
                    };
                    Grid.SetRow(cell, r);
                    Grid.SetColumn(cell, c);
                    grid.Children.Add(cell);
                }
            }
            doc.Children.Add(new Border { Child = grid, BorderBrush = Line, BorderThickness = new Thickness(1, 1, 0, 0), Margin = new Thickness(0, 4, 0, 10) });
        }

        bool inFence = false;
        var fence = new StringBuilder();
        foreach (var raw in md.Split('\n'))
        {
            var line = raw.TrimEnd();
            // Toggles fence mode; any text after the backticks on the opening line is ignored.
            if (line.StartsWith("```", StringComparison.Ordinal))
            {
                FlushPara();
                CloseLists();
                FlushTable();
                if (inFence)
                {
                    // Fence content is shown raw, without inline parsing, in selectable monospace
                    // text with trailing newlines trimmed.
                    doc.Children.Add(new Border
                    {
                        Background = CodeBg, Padding = new Thickness(8), Margin = new Thickness(0, 2, 0, 10),
                        Child = new SelectableTextBlock { Text = fence.ToString().TrimEnd('\n'), FontFamily = AccueilUi.Mono, FontSize = 13, Foreground = Fg },
                    });
                    fence.Clear();
                }
                inFence = !inFence;
                continue;
            }
            if (inFence)
            {
                // raw is kept untrimmed so code indentation is preserved.
                fence.Append(raw).Append('\n');
                continue;
            }
            // Consecutive lines starting with a pipe gather into one table; the first other line
            // flushes it.
            if (line.TrimStart().StartsWith("|", StringComparison.Ordinal))
            {
                FlushPara();
                CloseLists();
                table.Add(line.Trim());
                continue;
            }
            FlushTable();
            // Only one to four # are headings; a fifth falls through and becomes paragraph text.
            var h = Regex.Match(line, @"^(#{1,4})\s+(.*)$");
            if (h.Success)
            {
                FlushPara();
                CloseLists();
                int level = h.Groups[1].Length;
                var heading = Text(h.Groups[2].Value, pageDir, new Thickness(0, level == 1 ? 0 : 14, 0, 6));
                heading.FontSize = level switch { 1 => 26, 2 => 19, 3 => 16, _ => 15 };
                heading.FontWeight = level == 1 ? FontWeight.Bold : FontWeight.SemiBold;
                heading.Foreground = level == 2 ? Accent : Fg;
                doc.Children.Add(heading);
                continue;
            }
            // Matched on raw, not the trimmed line, because leading whitespace gives the nesting
            // level.
            var li = Regex.Match(raw, @"^(\s*)([-*]|\d+\.)\s+(.*)$");
            if (li.Success)
            {
                FlushPara();
                // Sous-liste (indentée) : un niveau de plus au lieu de fermer la liste.
                int indent = li.Groups[1].Value.Replace("\t", "    ").Length;
                bool ordered = char.IsDigit(li.Groups[2].Value[0]);
                while (listStack.Count > 0 && listStack[^1].Indent > indent) listStack.RemoveAt(listStack.Count - 1);
                if (listStack.Count == 0 || listStack[^1].Indent < indent) listStack.Add((indent, 0));
                var (ind, number) = listStack[^1];
                // Numbers come from this counter, not from the source, so "1. 1. 1." shows 1. 2.
                // 3.
                listStack[^1] = (ind, ++number);
                int depth = listStack.Count - 1;
                // Each nesting level indents the row by 18 more.
                var row = new DockPanel { Margin = new Thickness(4 + 18 * depth, 0, 0, 3) };
                var marker = new TextBlock
                {
                    Text = ordered ? number + "." : depth == 0 ? "•" : "◦",
                    Foreground = Fg, FontSize = 14, MinWidth = 18, Margin = new Thickness(0, 0, 4, 0),
                };
                DockPanel.SetDock(marker, Dock.Left);
                row.Children.Add(marker);
                var text = Text(li.Groups[3].Value, pageDir, new Thickness(0));
                row.Children.Add(text);
                doc.Children.Add(row);
                lastItem = (row, text);
                continue;
            }
            // Each ">" line becomes its own box; consecutive quote lines are not merged.
            if (line.StartsWith(">", StringComparison.Ordinal))
            {
                FlushPara();
                CloseLists();
                doc.Children.Add(new Border
                {
                    Background = NoteBg, Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 2, 0, 10),
                    BorderBrush = Accent, BorderThickness = new Thickness(3, 0, 0, 0),
                    Child = Text(line.TrimStart('>', ' '), pageDir, new Thickness(0)),
                });
                continue;
            }
            // A blank line or "---" ends the paragraph and any list; "---" draws nothing.
            if (line.Trim() == "---" || line.Trim().Length == 0) { FlushPara(); CloseLists(); continue; }
            // Only right after a list item, since blank lines close lists; an indented "- " line
            // matched earlier as a sub-item, so only other indented text gets here.
            if (lastItem is { } item && raw.StartsWith("  ", StringComparison.Ordinal))
            {
                // Ligne de continuation indentée : reste dans le même élément de liste.
                var inl = AccueilUi.Inl(item.Text);
                inl.Add(new Run(" "));
                AddInlines(inl, line.Trim(), pageDir);
                continue;
            }
            // Image seule sur la ligne → bloc image.
            var img = Regex.Match(line.Trim(), @"^!\[([^\]]*)\]\(([^)]+)\)$");
            if (img.Success)
            {
                FlushPara();
                CloseLists();
                if (ImageBlock(img.Groups[2].Value, pageDir) is { } ib) doc.Children.Add(ib);
                continue;
            }
            para.Add(line.Trim());
        }
        // Pending paragraph, list and table are flushed at end of input.
        FlushPara();
        CloseLists();
        FlushTable();
        return doc;
    }

    /// <summary>Image seule sur sa ligne → bloc cadré dans la page au lieu d'un élément en ligne.</summary>
    static Control? ImageBlock(string rel, string pageDir)
    {
        if (ImagePath(rel, pageDir) is not { } path) return null;
        try
        {
            // A file that cannot be decoded yields null, so the image is simply left out.
            var bmp = new Bitmap(path);
            // MaxWidth is the native width up to 900, so small images are never enlarged; Uniform
            // keeps the aspect ratio.
            return new Image
            {
                Source = bmp, Stretch = Stretch.Uniform, MaxWidth = Math.Min(bmp.PixelSize.Width, 900),
                HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 12),
            };
        }
        catch { return null; }
    }

    /// <summary>Image Markdown : chemin relatif au .md d'abord, puis les dossiers de langue.</summary>
    static string? ImagePath(string rel, string pageDir)
    {
        // Forward slashes become the platform separator; the page's folder is tried first, then
        // each language folder in order.
        string path = Path.Combine(pageDir, rel.Replace('/', Path.DirectorySeparatorChar));
        if (File.Exists(path)) return path;
        foreach (var d in MacHelp.LangDirs())
        {
            string alt = Path.Combine(d, rel.Replace('/', Path.DirectorySeparatorChar));
            if (File.Exists(alt)) return alt;
        }
        return null;
    }

    // Gras **…**, code `…`, image ![](…), lien [](…), italique *…*.
    void AddInlines(InlineCollection target, string text, string pageDir)
    {
        // Matches are taken left to right; text between them becomes plain Runs. At one position
        // the alternation tries bold before italic, so "**x**" is bold.
        int pos = 0;
        foreach (Match m in InlineRx.Matches(text))
        {
            if (m.Index > pos) target.Add(new Run(text[pos..m.Index]));
            var s = m.Value;
            if (m.Groups[1].Success)
            {
                var b = new Bold();
                // The inner text is parsed again, so a link or code inside bold works; bold text
                // cannot contain an asterisk, so italic inside bold is not recognised.
                AddInlines(b.Inlines, s[2..^2], pageDir);
                target.Add(b);
            }
            else if (m.Groups[2].Success) target.Add(new Run(s[1..^1]) { FontFamily = AccueilUi.Mono, Background = CodeBg });
            else if (m.Groups[3].Success)
            {
                // Image en ligne (rare : les images seules sont en bloc via ImageBlock).
                if (ImagePath(Regex.Match(s, @"!\[([^\]]*)\]\(([^)]+)\)").Groups[2].Value, pageDir) is { } ip)
                    try { target.Add(new InlineUIContainer(new Image { Source = new Bitmap(ip), MaxHeight = 220 })); }
                    catch { }
            }
            else if (m.Groups[4].Success)
            {
                // The label is parsed again for inline markup; the link is a TextBlock inside an
                // InlineUIContainer so it can carry a pointer handler and a hand cursor.
                var lm = Regex.Match(s, @"\[([^\]]+)\]\(([^)]+)\)");
                string label = lm.Groups[1].Value, href = lm.Groups[2].Value;
                var link = new TextBlock
                {
                    Foreground = Link, FontSize = 14, TextDecorations = TextDecorations.Underline,
                    Cursor = new Cursor(StandardCursorType.Hand),
                };
                AddInlines(AccueilUi.Inl(link), label, pageDir);
                link.PointerPressed += (_, e) =>
                {
                    e.Handled = true;
                    // http, https and mailto go to the system; anything else is a page id with any
                    // "#…" part dropped, so "midi#ports" opens midi at its top.
                    if (Regex.IsMatch(href, @"^(https?|mailto):", RegexOptions.IgnoreCase)) OpenExternal(href);
                    else Navigate(href.Split('#')[0]);
                };
                // TextBottom aligns the embedded link block with the bottom of the surrounding
                // line.
                target.Add(new InlineUIContainer(link) { BaselineAlignment = BaselineAlignment.TextBottom });
            }
            else if (m.Groups[5].Success)
            {
                var it = new Italic();
                AddInlines(it.Inlines, s[1..^1], pageDir);
                target.Add(it);
            }
            // Advances past the match so the next gap starts after it.
            pos = m.Index + m.Length;
        }
        // Text after the last match, or the whole string if nothing matched.
        if (pos < text.Length) target.Add(new Run(text[pos..]));
    }
}
