/*
 * Shows a help window that lists Markdown pages from a table-of-contents file and renders the
 * selected page as a WPF FlowDocument. The constructor loads the table of contents into sections
 * and titles, builds the search box, page list, navigation bar and viewer, and wires events that
 * all end in Show. Show resolves the page file, updates the back/forward history, the title and
 * the list selection, then calls Render. Render parses the page line by line into headings,
 * paragraphs, lists, tables, quotes, code fences and images, and passes inline text to AddInlines.
 * Search builds a plain-text index on first use and ranks pages by accent- and case-folded word
 * matches.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DorviVex.Core;

namespace DorviVex.App;

/// <summary>
/// Centre d'aide intégré : sommaire + recherche à gauche, page rendue à droite
/// (Markdown → FlowDocument). Les pages vivent dans help/&lt;langue&gt;/.
/// Liens internes (id de page) et externes gérés ; histoire
/// précédent/suivant ; indication de page courante au sommaire ; Ctrl+F focus
/// recherche ; pastille de recherche visible dans le champ.
/// </summary>
public sealed class HelpWindow : Window
{
    // Thémés avec DmxUi.Dress : mêmes couleurs que le reste de l'interface.
    static readonly Brush Panel = new SolidColorBrush(Color.FromRgb(0x26, 0x26, 0x2C));
    static readonly Brush Line = new SolidColorBrush(Color.FromRgb(0x3A, 0x3A, 0x46));
    static readonly Brush Link = new SolidColorBrush(Color.FromRgb(0x8F, 0xB0, 0xFF));
    static readonly Brush CodeBg = new SolidColorBrush(Color.FromRgb(0x2C, 0x2C, 0x36));
    static readonly Brush NoteBg = new SolidColorBrush(Color.FromRgb(0x23, 0x2B, 0x3A));
    // Accent cyan : en-têtes de section, titres de niveau 2, citations.
    static readonly Brush Accent = new SolidColorBrush(Color.FromRgb(0x34, 0xE1, 0xFF));
    /// <summary>
    /// Five alternatives whose group numbers select the branches in AddInlines: 1 bold, 2 code, 3
    /// image, 4 link, 5 italic. Bold comes before italic, so "**a**" is read as bold and not as two
    /// italics. The italic lookarounds reject a star touching a word character or another star, so
    /// in "a*b*c" the stars stay literal text.
    /// </summary>
    static readonly Regex InlineRx = new(
        @"(\*\*[^*]+\*\*)|(`[^`]+`)|(!\[[^\]]*\]\([^)]+\))|(\[[^\]]+\]\([^)]+\))|((?<![\w*])\*[^*\s][^*]*\*(?![\w*]))",
        RegexOptions.Compiled);

    /// <summary>
    /// First entry of Help.LangDirs, or null when there is none. Only the table of contents is read
    /// from here; page files are looked up across all language folders by PageFile.
    /// </summary>
    readonly string? dir;
    readonly List<HelpSection> sections = [];
    /// <summary>
    /// Page id to display title, case-insensitive; it feeds the title shown above the viewer.
    /// </summary>
    readonly Dictionary<string, string> titles = new(StringComparer.OrdinalIgnoreCase);

    readonly TextBox search;
    readonly TextBlock searchHint;
    readonly ListBox list;
    readonly FlowDocumentScrollViewer viewer;
    readonly TextBlock pageTitle;
    readonly Button back;
    readonly Button fwd;
    /// <summary>
    /// Visited page ids. 'at' indexes the page being shown and is -1 before the first navigation;
    /// back and forward only move 'at' and leave the list unchanged.
    /// </summary>
    readonly List<string> history = [];
    int at = -1;
    /// <summary>
    /// Id of the displayed page; it is set only when the page file was found.
    /// </summary>
    string? current;
    /// <summary>
    /// Searchable text per table-of-contents page, built on the first search and only assigned
    /// there, so it keeps the page text as it was read at that time.
    /// </summary>
    List<(string Id, string Title, string Plain)>? index;

    public HelpWindow()
    {
        DmxUi.Dress(this, Loc.T("Aide de DorviVex"), MainWindow.AppIcon);
        Width = 1100;
        Height = 760;
        MinWidth = 640;
        MinHeight = 400;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Must be set before LoadToc, which reads the table of contents from this folder.
        dir = Help.LangDirs().FirstOrDefault();
        LoadToc();

        // Gauche : recherche + sommaire.
        var left = new DockPanel { Width = 290, Margin = new Thickness(0, 0, 10, 0) };
        search = new TextBox { Margin = new Thickness(0, 0, 0, 6), Padding = new Thickness(4, 3, 4, 3) };
        // Texte indicatif dans le champ vide (disparaît à la frappe).
        searchHint = new TextBlock
        {
            Text = Loc.T("Rechercher dans l'aide…"),
            Foreground = DmxUi.Muted,
            IsHitTestVisible = false,
            Margin = new Thickness(7, 4, 0, 0),
        };
        // The Grid stacks the hint on top of the text box; because the hint ignores hit testing,
        // clicks go through to the box.
        var searchBox = new Grid { Children = { search, searchHint } };
        DockPanel.SetDock(searchBox, Dock.Top);
        left.Children.Add(searchBox);
        list = new ListBox { Background = Brushes.Transparent, BorderThickness = new Thickness(0), Foreground = DmxUi.Fg };
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        // Champ de recherche thémé explicitement.
        search.Background = new SolidColorBrush(Color.FromRgb(0x1E, 0x1E, 0x24));
        search.Foreground = DmxUi.Fg;
        search.CaretBrush = DmxUi.Fg;
        search.BorderBrush = Line;
        var sectionsScroll = new Border
        {
            Background = Panel,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(4),
            Child = list,
        };
        left.Children.Add(sectionsScroll);
        DockPanel.SetDock(left, Dock.Left);

        // Droite : barre pages + rendu.
        var right = new DockPanel();
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        back = new Button { Content = "◀", Width = 30, ToolTip = Loc.T("Page précédente") };
        fwd = new Button { Content = "▶", Width = 30, ToolTip = Loc.T("Page suivante"), Margin = new Thickness(4, 0, 0, 0) };
        var home = new Button { Content = Loc.T("Sommaire"), Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(8, 1, 8, 1) };
        bar.Children.Add(back);
        bar.Children.Add(fwd);
        bar.Children.Add(home);
        // The PDF button is added only when Help.PdfPath returns a path.
        if (Help.PdfPath() is not null)
        {
            var pdf = new Button { Content = Loc.T("Manuel PDF"), Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(8, 1, 8, 1) };
            pdf.Click += (_, _) => Help.OpenPdf(this);
            bar.Children.Add(pdf);
        }
        bar.Children.Add(pageTitle = new TextBlock
        {
            Foreground = DmxUi.Muted,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        DockPanel.SetDock(bar, Dock.Top);
        right.Children.Add(bar);
        viewer = new FlowDocumentScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            IsToolBarVisible = false,
        };
        right.Children.Add(new Border { Background = Panel, CornerRadius = new CornerRadius(6), Padding = new Thickness(6), Child = viewer });

        var layout = new DockPanel { Margin = new Thickness(10) };
        layout.Children.Add(left);
        layout.Children.Add(right);
        Content = layout;

        // Back and forward call Show with push false, so the history list stays as it is and only
        // the index moves.
        back.Click += (_, _) => { if (at > 0) Show(history[--at], false); };
        fwd.Click += (_, _) => { if (at < history.Count - 1) Show(history[++at], false); };
        // Clearing the text first raises TextChanged, which refills the list with the table of
        // contents before the "bienvenue" page opens.
        home.Click += (_, _) => { search.Text = ""; Navigate("bienvenue"); };
        search.TextChanged += (_, _) => { searchHint.Visibility = search.Text.Length > 0 ? Visibility.Collapsed : Visibility.Visible; FillList(); };
        search.KeyDown += (_, e) =>
        {
            // Enter opens the first item that has a string Tag, which is the top-ranked result;
            // the disabled count row has no Tag and is skipped.
            if (e.Key == Key.Enter && list.Items.OfType<ListBoxItem>().FirstOrDefault(i => i.Tag is string) is { } first)
                Navigate((string)first.Tag);
        };
        // The id != current check stops SelectCurrent, which sets the selection in code, from
        // navigating again and pushing a duplicate history entry.
        list.SelectionChanged += (_, _) =>
        {
            // Seules les entrées de page (Tag = id) naviguent ; les en-têtes
            // de section et la ligne de résultat n'ont pas de Tag.
            if (list.SelectedItem is ListBoxItem { Tag: string id } && id != current) Navigate(id);
        };

        KeyDown += (_, e) =>
        {
            // Ctrl+F moves focus to the search box and selects its text so a new query replaces
            // the old one.
            if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control) { search.Focus(); search.SelectAll(); e.Handled = true; return; }
            // Retour arrière : page précédente, uniquement hors du champ de recherche
            // (où la touche efface du texte).
            if (e.Key == Key.Back && e.OriginalSource is not TextBox && at > 0) { Show(history[--at], false); e.Handled = true; }
        };

        // The constructor shows no page; the viewer stays empty until Navigate is called or a list
        // entry is clicked.
        FillList();
        UpdateButtons();
    }

    // ===== Sommaire (help/<lang>/sommaire.md) =====
    // Format : "## Section" puis "- page — description".
    void LoadToc()
    {
        if (dir is null) return;
        HelpSection? cur = null;
        foreach (var raw in File.ReadAllLines(Path.Combine(dir, "sommaire.md")))
        {
            var line = raw.Trim();
            // Each "## " line opens a new section. List lines that come before the first section
            // have no section to join and are ignored.
            if (line.StartsWith("## ", StringComparison.Ordinal))
            {
                cur = new HelpSection(line[3..].Trim(), []);
                sections.Add(cur);
            }
            else if (line.StartsWith("- ", StringComparison.Ordinal) && cur is not null)
            {
                var body = line[2..];
                // The separator is space, em dash, space, which is why the description starts at
                // sep + 3.
                var sep = body.IndexOf(" — ", StringComparison.Ordinal);
                var file = (sep < 0 ? body : body[..sep]).Trim();
                // Title priority: the page's own "# " heading, else the text after the dash, else
                // the id. For "- midi — Réglages" with no midi.md found, the title is "Réglages".
                var desc = PageTitle(file) is { } t ? t
                    : sep < 0 ? file
                    : body[(sep + 3)..].Trim();
                cur.Pages.Add(new HelpPage(file, desc));
                // If an id is listed twice, both entries stay in the list but the later title wins
                // here.
                titles[file] = desc;
            }
        }
    }

    /// <summary>Titre de la page = premier titre «# » du markdown.</summary>
    string? PageTitle(string id)
    {
        // Only a line beginning "# " counts; "## " does not match, so only the first level-one
        // heading is taken.
        string? f = PageFile(id);
        if (f is null) return null;
        foreach (var l in File.ReadLines(f))
            if (l.StartsWith("# ", StringComparison.Ordinal)) return l[2..].Trim();
        return null;
    }

    /// <summary>Résout la page dans la première langue disponible.</summary>
    string? PageFile(string id)
    {
        // Language folders are tried in the order Help.LangDirs returns them, so a page missing in
        // the first folder falls back to the next.
        foreach (var d in Help.LangDirs())
        {
            var f = Path.Combine(d, id + ".md");
            if (File.Exists(f)) return f;
        }
        return null;
    }

    void FillList()
    {
        // Two modes: an empty query shows the table of contents, otherwise ranked search results
        // with a count row.
        list.Items.Clear();
        string q = search.Text.Trim();
        if (q.Length == 0)
        {
            foreach (var s in sections)
            {
                // Section headers are disabled, unfocusable and have no Tag, so they can never be
                // selected or navigate.
                list.Items.Add(new ListBoxItem { Content = new TextBlock { Text = s.Title.ToUpper(CultureInfo.CurrentCulture), FontWeight = FontWeights.SemiBold, Foreground = Accent, FontSize = 11, Margin = new Thickness(0, 8, 0, 2) }, IsEnabled = false, Focusable = false });
                foreach (var p in s.Pages)
                    list.Items.Add(new ListBoxItem { Content = p.Title, Tag = p.Id, Foreground = DmxUi.Fg, Padding = new Thickness(10, 2, 2, 2) });
            }
            // The current page is highlighted only in table-of-contents mode; result rows are not
            // matched against it.
            SelectCurrent();
        }
        else
        {
            var hits = Search(q);
            list.Items.Add(new ListBoxItem
            {
                Content = new TextBlock
                {
                    Text = hits.Count == 0 ? Loc.T("Aucun résultat.") : Loc.T("{0} page(s) trouvée(s)", hits.Count),
                    Foreground = DmxUi.Muted,
                    Margin = new Thickness(0, 2, 0, 4),
                },
                IsEnabled = false,
                Focusable = false,
            });
            foreach (var (id, title, snippet) in hits)
            {
                // Résultat = titre + ligne de contexte autour du mot cherché.
                var stack = new StackPanel();
                stack.Children.Add(new TextBlock { Text = title, Foreground = DmxUi.Fg, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
                stack.Children.Add(new TextBlock { Text = snippet, Foreground = DmxUi.Muted, FontSize = 11, TextWrapping = TextWrapping.Wrap });
                list.Items.Add(new ListBoxItem
                {
                    Content = stack,
                    Tag = id,
                    Padding = new Thickness(4, 3, 4, 5),
                });
            }
        }
    }

    // Ligne au sommaire sur la page affichée.
    void SelectCurrent()
    {
        // The first item whose Tag equals current is selected, so a page listed twice highlights
        // only its first entry; with no match the selection is cleared.
        foreach (var o in list.Items)
            if (o is ListBoxItem { Tag: string id } i && id == current)
            {
                list.SelectedItem = i;
                i.BringIntoView();
                return;
            }
        list.SelectedItem = null;
    }

    // Minuscules + accents retirés : "MIDI" trouve aussi "midi"/"Midi" et "media"
    // trouve "médias".
    static string Fold(string s)
    {
        // FormD splits an accented letter into its base letter plus a combining mark, and the loop
        // drops those marks: "Médias" becomes "medias".
        var t = s.ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(t.Length);
        foreach (var ch in t)
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark) sb.Append(ch);
        return sb.ToString();
    }

    // markdown → texte brut cherchable (retire syntaxe, liens, images, tableaux simples).
    static string PlainText(string md)
    {
        // Comments are removed, links keep only their label and markup characters become spaces.
        // "[Voir](midi)" becomes "Voir"; an image "![a](x)" leaves "!a".
        var s = Regex.Replace(md, @"<!--.*?-->", " ", RegexOptions.Singleline);
        s = Regex.Replace(s, @"\[([^\]]*)\]\([^)]*\)", "$1");
        return Regex.Replace(s, @"[*`#>|]", " ");
    }

    // Résultats classés par pertinence (nb de mots trouvés + bonus titre), extrait
    // centré sur le premier mot trouvé — façon barre de recherche de navigateur.
    List<(string Id, string Title, string Snippet)> Search(string query)
    {
        // Only pages listed in the table of contents whose file exists are indexed; other pages
        // can never appear in results.
        index ??= [.. sections.SelectMany(s => s.Pages)
            .Select(p => (p.Id, p.Title, t: PageFile(p.Id)))
            .Where(x => x.t is not null)
            .Select(x => (x.Id, x.Title, Plain: PlainText(File.ReadAllText(x.t!))))];
        // Splits on spaces, both apostrophes, commas and semicolons, and drops one-letter words:
        // "l'écran DMX" gives "ecran" and "dmx". A query of only short words returns no results.
        string[] words = [.. Fold(query).Split([' ', '\'', '’', ',', ';'], StringSplitOptions.RemoveEmptyEntries).Where(w => w.Length > 1)];
        if (words.Length == 0) return [];
        var ranked = new List<(int Score, string Id, string Title, string Snip)>();
        foreach (var (id, title, plain) in index)
        {
            string folded = Fold(plain), ftitle = Fold(title);
            int score = 0;
            bool all = true;
            // Every word must occur in the body or in the title, or the page is skipped. Each word
            // scores its body count capped at 20, plus 25 if it is in the title: 30 body hits and
            // a title hit give 45.
            foreach (var w in words)
            {
                int n = Count(folded, w);
                if (n == 0 && !ftitle.Contains(w)) { all = false; break; }
                score += Math.Min(n, 20) + (ftitle.Contains(w) ? 25 : 0);
            }
            if (!all) continue;
            // The excerpt starts 40 characters before the first word's position in the folded text
            // and runs for up to 140 characters of the original text. If that word is only in the
            // title, the excerpt is empty and the result shows just "…".
            int at = folded.IndexOf(words[0], StringComparison.Ordinal);
            var piece = at < 0 ? "" : plain.Substring(Math.Max(0, at - 40), Math.Min(140, plain.Length - Math.Max(0, at - 40)));
            piece = Regex.Replace(piece, @"\s+", " ").Trim();
            // The leading ellipsis marks that the start was cut off, which happens only when the
            // match lies more than 40 characters in.
            ranked.Add((score, id, title, (at > 40 ? "…" : "") + piece + "…"));
        }
        // OrderByDescending keeps equal scores in index order; at most 40 results are returned.
        return ranked.OrderByDescending(r => r.Score).Take(40)
            .Select(r => (r.Id, r.Title, r.Snip)).ToList();
    }

    static int Count(string text, string w)
    {
        int n = 0, i = 0;
        // Counts matches that do not overlap: "aa" occurs once in "aaa".
        while ((i = text.IndexOf(w, i, StringComparison.Ordinal)) >= 0) { n++; i += w.Length; }
        return n;
    }

    // ===== Navigation =====
    /// <summary>Ouvre une page (clic au sommaire, lien intra-markdown, accueil).</summary>
    public void Navigate(string id) => Show(id, true);

    /// <summary>
    /// Remplit le champ de recherche et renvoie les id des pages trouvées,
    /// séparés par des virgules.
    /// </summary>
    public string SearchFor(string q)
    {
        // Setting the text raises TextChanged, which refills the list by running the search; the
        // query is then searched again to build the returned id list.
        search.Text = q;
        return string.Join(",", Search(q).Select(h => h.Id));
    }

    void Show(string id, bool push)
    {
        string? f = PageFile(id);
        // A missing page shows a message and returns without touching current or the history. With
        // no help root the message says the help is not installed.
        if (f is null)
        {
            viewer.Document = Doc(new Paragraph(new Run(
                Help.Root() is null ? Loc.T("L'aide n'est pas installée : réinstallez DorviVex.")
                : Loc.T("Page introuvable : {0}", id))));
            return;
        }
        current = id;
        if (push)
        {
            // Nouvelle page : on coupe l'index forward (navigation de navigateur).
            if (at < history.Count - 1) history.RemoveRange(at + 1, history.Count - at - 1);
            // Opening the page already at the end of the history adds no second entry.
            if (history.Count == 0 || history[^1] != id) history.Add(id);
            at = history.Count - 1;
        }
        var md = File.ReadAllText(f);
        // The page's folder is passed along so relative image paths resolve next to the .md file.
        viewer.Document = Render(md, Path.GetDirectoryName(f)!);
        // Pages missing from the table of contents show their id as the title.
        pageTitle.Text = titles.TryGetValue(id, out var title) ? title : id;
        UpdateButtons();
        // Only in table-of-contents mode; search results stay as they are.
        if (search.Text.Length == 0) SelectCurrent();
        // Pas de ScrollToTop public sur FlowDocumentScrollViewer : on passe par
        // son ScrollViewer interne.
        FindScroll(viewer)?.ScrollToTop();
    }

    void UpdateButtons()
    {
        // Back needs an earlier entry; forward needs an entry after 'at'.
        back.IsEnabled = at > 0;
        fwd.IsEnabled = at < history.Count - 1;
    }

    // Premier ScrollViewer de l'arbre visuel.
    static ScrollViewer? FindScroll(DependencyObject d)
    {
        // Depth-first search of the visual tree; it returns null before the viewer's template has
        // built its children, hence the null check at the call site.
        if (d is ScrollViewer sv) return sv;
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(d); i++)
            if (FindScroll(System.Windows.Media.VisualTreeHelper.GetChild(d, i)) is { } found) return found;
        return null;
    }

    // ===== Rendu markdown → FlowDocument =====
    // Ouvre une cible externe (https://…) dans le navigateur par défaut.
    static void OpenExternal(string target)
    {
        // UseShellExecute lets the shell open the URL or mailto target with its default handler; a
        // failure is only logged.
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
        catch (Exception ex) { AppLog.Warn("aide", ex.Message); }
    }

    /// <summary>
    /// Shared styling for rendered pages and for the page-not-found message.
    /// </summary>
    static FlowDocument Doc(params Block[] blocks)
    {
        var d = new FlowDocument
        {
            Background = Brushes.Transparent,
            Foreground = DmxUi.Fg,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 14,
            PagePadding = new Thickness(18, 10, 18, 24),
            LineHeight = 21,
            TextAlignment = TextAlignment.Left,
        };
        foreach (var b in blocks) d.Blocks.Add(b);
        return d;
    }

    FlowDocument Render(string md, string pageDir)
    {
        var doc = Doc();
        // Line endings are normalised and HTML comments, including multi-line ones, are removed
        // before the text is split into lines.
        md = Regex.Replace(md.Replace("\r\n", "\n"), @"<!--.*?-->", "", RegexOptions.Singleline);
        var lines = md.Split('\n');
        var para = new List<string>();
        // Open lists with the indentation of their markers; the bottom entry is the top-level list
        // and the last is the deepest.
        var listStack = new List<(List List, int Indent)>();
        var table = new List<string>();

        // Consecutive text lines are joined with spaces into one paragraph, so wrapped source
        // lines read as one block.
        void FlushPara()
        {
            if (para.Count == 0) return;
            var p = new Paragraph { Margin = new Thickness(0, 0, 0, 8) };
            AddInlines(p.Inlines, string.Join(" ", para), pageDir);
            doc.Blocks.Add(p);
            para.Clear();
        }
        // Only forgets the open lists; they are already in the document, and the next item starts
        // a new top-level list.
        void CloseLists() => listStack.Clear();
        void FlushTable()
        {
            if (table.Count == 0) return;
            // Ligne --- = séparateur d'en-tête uniquement, pas une ligne de données.
            var rows = table.Where(l => !Regex.IsMatch(l.Replace(" ", ""), @"^\|?:?-{2,}")).ToList();
            var t = new Table { CellSpacing = 0, Margin = new Thickness(0, 4, 0, 10), BorderBrush = Line, BorderThickness = new Thickness(1) };
            // The column count is the widest row; shorter rows simply get fewer cells.
            int cols = rows.Max(rs => rs.Trim().Trim('|').Split('|').Length);
            for (int c = 0; c < cols; c++) t.Columns.Add(new TableColumn());
            var rg = new TableRowGroup();
            for (int r = 0; r < rows.Count; r++)
            {
                var row = new TableRow { Background = r == 0 ? CodeBg : Brushes.Transparent };
                foreach (var cell in rows[r].Trim().Trim('|').Split('|'))
                {
                    var p = new Paragraph { Margin = new Thickness(6, 3, 6, 3) };
                    if (r == 0) p.FontWeight = FontWeights.SemiBold;
                    AddInlines(p.Inlines, cell.Trim(), pageDir);
                    row.Cells.Add(new TableCell(p) { BorderBrush = Line, BorderThickness = new Thickness(0, 0, 1, 1) });
                }
                rg.Rows.Add(row);
            }
            t.RowGroups.Add(rg);
            doc.Blocks.Add(t);
            table.Clear();
        }

        bool inFence = false;
        var fence = new StringBuilder();
        foreach (var raw in lines)
        {
            var line = raw.TrimEnd();
            // A fence line toggles code mode; text after the backticks is ignored. Closing a fence
            // emits the collected lines as one monospaced paragraph.
            if (line.StartsWith("```", StringComparison.Ordinal))
            {
                FlushPara();
                CloseLists();
                FlushTable();
                if (inFence)
                {
                    doc.Blocks.Add(new Paragraph(new Run(fence.ToString().TrimEnd('\n')))
                    {
                        FontFamily = new FontFamily("Consolas"),
                        FontSize = 13,
                        Background = CodeBg,
                        Padding = new Thickness(8),
                        Margin = new Thickness(0, 2, 0, 10),
                    });
                    fence.Clear();
                }
                inFence = !inFence;
                continue;
            }
            if (inFence)
            {
                // Fence content keeps the raw line, so indentation inside code is preserved.
                fence.Append(raw).Append('\n');
                continue;
            }
            // Any line whose first non-space character is '|' belongs to a table; the table is
            // emitted at the first line that is not a table row.
            if (line.TrimStart().StartsWith("|", StringComparison.Ordinal))
            {
                FlushPara();
                CloseLists();
                table.Add(line.Trim());
                continue;
            }
            FlushTable();
            // Up to four hashes make a heading; "##### x" does not match and becomes paragraph
            // text.
            var h = Regex.Match(line, @"^(#{1,4})\s+(.*)$");
            if (h.Success)
            {
                FlushPara();
                CloseLists();
                int level = h.Groups[1].Length;
                var heading = new Paragraph
                {
                    FontSize = level switch { 1 => 26, 2 => 19, 3 => 16, _ => 15 },
                    FontWeight = level == 1 ? FontWeights.Bold : FontWeights.SemiBold,
                    Foreground = level == 2 ? Accent : DmxUi.Fg,
                    Margin = new Thickness(0, level == 1 ? 0 : 14, 0, 6),
                };
                AddInlines(heading.Inlines, h.Groups[2].Value, pageDir);
                doc.Blocks.Add(heading);
                continue;
            }
            // Matched on the raw line, because the leading whitespace is the nesting depth; a tab
            // counts as four spaces.
            var li = Regex.Match(raw, @"^(\s*)([-*]|\d+\.)\s+(.*)$");
            if (li.Success)
            {
                FlushPara();
                // Sous-liste (indentée) : s'imbrique dans le <ListItem> parent
                // au lieu de fermer la liste (rendu markdown multi-niveaux).
                int indent = li.Groups[1].Value.Replace("\t", "    ").Length;
                bool ordered = char.IsDigit(li.Groups[2].Value[0]);
                while (listStack.Count > 0 && listStack[^1].Indent > indent) listStack.RemoveAt(listStack.Count - 1);
                // A new list opens only when none is open or the item is indented deeper than the
                // innermost list.
                if (listStack.Count == 0 || listStack[^1].Indent < indent)
                {
                    var sub = new List
                    {
                        MarkerStyle = ordered ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc,
                        Margin = new Thickness(0, 0, 0, listStack.Count == 0 ? 8 : 2),
                        Padding = new Thickness(listStack.Count == 0 ? 22 : 18, 0, 0, 0),
                    };
                    if (listStack.Count == 0) doc.Blocks.Add(sub);
                    else
                    {
                        // Sous-liste attachée au dernier <ListItem> en cours.
                        var parentItem = listStack[^1].List.ListItems.LastListItem;
                        if (parentItem is not null) parentItem.Blocks.Add(sub);
                        else doc.Blocks.Add(sub);
                    }
                    listStack.Add((sub, indent));
                }
                var item = new Paragraph { Margin = new Thickness(0, 0, 0, 3) };
                AddInlines(item.Inlines, li.Groups[3].Value, pageDir);
                // The item always goes into the innermost open list.
                listStack[^1].List.ListItems.Add(new ListItem(item));
                continue;
            }
            // Each ">" line is its own quote paragraph; TrimStart removes every leading '>' and
            // space.
            if (line.StartsWith(">", StringComparison.Ordinal))
            {
                FlushPara();
                CloseLists();
                var q = new Paragraph
                {
                    Background = NoteBg,
                    Padding = new Thickness(10, 6, 10, 6),
                    Margin = new Thickness(0, 2, 0, 10),
                    BorderBrush = Accent,
                    BorderThickness = new Thickness(3, 0, 0, 0),
                };
                AddInlines(q.Inlines, line.TrimStart('>', ' '), pageDir);
                doc.Blocks.Add(q);
                continue;
            }
            // A "---" rule draws nothing; like a blank line it only ends the current paragraph and
            // lists.
            if (line.Trim() == "---") { FlushPara(); CloseLists(); continue; }
            if (line.Trim().Length == 0) { FlushPara(); CloseLists(); continue; }
            // A line starting with two spaces while a list is open is appended to the last
            // paragraph of the deepest list's last item; if that item does not end in a paragraph,
            // the line is handled as normal text below.
            if (listStack.Count > 0 && raw.StartsWith("  ", StringComparison.Ordinal))
            {
                // Ligne de continuation indentée : reste dans le même <ListItem>
                // (sinon chaque ligne devenait un paragraphe séparé, faux puces).
                var lastItem = listStack[^1].List.ListItems.LastListItem;
                if (lastItem?.Blocks.LastBlock is Paragraph cont)
                {
                    cont.Inlines.Add(new Run(" "));
                    AddInlines(cont.Inlines, line.Trim(), pageDir);
                    continue;
                }
            }
            // Image seule sur la ligne → bloc image.
            var img = Regex.Match(line.Trim(), @"^!\[([^\]]*)\]\(([^)]+)\)$");
            if (img.Success)
            {
                FlushPara();
                CloseLists();
                if (ImageBlock(img.Groups[2].Value, pageDir) is { } ib) doc.Blocks.Add(ib);
                continue;
            }
            // Anything else is paragraph text waiting for FlushPara.
            para.Add(line.Trim());
        }
        // Pending paragraph and table text is emitted; open lists need no closing since they are
        // already in the document.
        FlushPara();
        FlushTable();
        return doc;
    }

    /// <summary>Image seule sur sa ligne → bloc cadré dans la page au lieu d'un run inline.</summary>
    Block? ImageBlock(string rel, string pageDir)
    {
        string? path = ImagePath(rel, pageDir);
        if (path is null) return null;
        try
        {
            // OnLoad reads the whole file during EndInit, so the file is not kept open; Freeze
            // makes the bitmap read-only.
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = new Uri(path);
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.EndInit();
            bmp.Freeze();
            // MaxWidth is the smaller of the pixel width and 900, so the image is never widened
            // past its own size; any load failure returns null.
            return new BlockUIContainer(new Image { Source = bmp, Stretch = Stretch.Uniform, MaxWidth = Math.Min(bmp.PixelWidth, 900), HorizontalAlignment = HorizontalAlignment.Left })
            { Margin = new Thickness(0, 4, 0, 12) };
        }
        catch { return null; }
    }

    /// <summary>Image markdown : chemin relatif au .md d'abord, repli sur les dossiers de langue.</summary>
    static string? ImagePath(string rel, string pageDir)
    {
        // Forward slashes become the platform separator; the page folder is tried first, then each
        // language folder in order.
        string path = Path.Combine(pageDir, rel.Replace('/', Path.DirectorySeparatorChar));
        if (File.Exists(path)) return path;
        foreach (var d in Help.LangDirs())
        {
            string alt = Path.Combine(d, rel.Replace('/', Path.DirectorySeparatorChar));
            if (File.Exists(alt)) return alt;
        }
        return null;
    }

    // Gras **…**, code `…`, image ![](…), lien [](…), italique *…*.
    void AddInlines(InlineCollection target, string text, string pageDir)
    {
        // Text between matches is added as plain Runs. Bold, italic and link labels are parsed
        // again recursively, so "**a *b***"-style nesting works; code spans are not parsed
        // further.
        int pos = 0;
        foreach (Match m in InlineRx.Matches(text))
        {
            if (m.Index > pos) target.Add(new Run(text[pos..m.Index]));
            var s = m.Value;
            if (m.Groups[1].Success)
            {
                var b = new Bold();
                AddInlines(b.Inlines, s[2..^2], pageDir);
                target.Add(b);
            }
            else if (m.Groups[2].Success) target.Add(new Run(s[1..^1]) { FontFamily = new FontFamily("Consolas"), Background = CodeBg });
            else if (m.Groups[3].Success)
            {
                // Image inline (rare : les images seules sont en bloc via ImageBlock).
                if (ImagePath(Regex.Match(s, @"!\[([^\]]*)\]\(([^)]+)\)").Groups[2].Value, pageDir) is { } ip)
                    try
                    {
                        // Inline images use default caching and are capped at 220 pixels high;
                        // load errors leave nothing in place of the image.
                        target.Add(new InlineUIContainer(new Image { Source = new BitmapImage(new Uri(ip)), MaxHeight = 220 }));
                    }
                    catch { }
            }
            else if (m.Groups[4].Success)
            {
                // http, https and mailto targets open outside the window. Any other target is a
                // page id: "midi#reglages" opens "midi" and the part after '#' is ignored.
                var lm = Regex.Match(s, @"\[([^\]]+)\]\(([^)]+)\)");
                string label = lm.Groups[1].Value, href = lm.Groups[2].Value;
                var link = new Hyperlink { Foreground = Link, Cursor = Cursors.Hand };
                AddInlines(link.Inlines, label, pageDir);
                link.Click += (_, _) =>
                {
                    if (Regex.IsMatch(href, @"^(https?|mailto):", RegexOptions.IgnoreCase))
                        OpenExternal(href);
                    else Navigate(href.Split('#')[0]);
                };
                target.Add(link);
            }
            else if (m.Groups[5].Success)
            {
                var it = new Italic();
                AddInlines(it.Inlines, s[1..^1], pageDir);
                target.Add(it);
            }
            // Moves past the match so the next plain run starts after it.
            pos = m.Index + m.Length;
        }
        // Trailing text after the last match, or the whole text when nothing matched.
        if (pos < text.Length) target.Add(new Run(text[pos..]));
    }
}
