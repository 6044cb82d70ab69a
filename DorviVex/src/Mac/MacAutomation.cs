/*
 * Runs a line-based text command server on the loopback interface so a script can drive the
 * running application. Start opens the listener and a background accept thread, and each
 * connection is served on a thread-pool worker. That worker reads one command per line, hands it
 * to the Avalonia UI thread, and writes back exactly one reply line. Handle splits the line on
 * spaces and dispatches on the first word, locating windows with Find, controls through the
 * logical tree and captions with Text, while Rest recovers free text that may contain spaces. Many
 * commands forward to Automation methods on the main window and return their reply unchanged.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DorviVex.App;
using DorviVex.Core;

namespace DorviVex.Mac;

/// <summary>
/// Automatisation offerte par l'application démarrée, adressable par un
/// script. Une commande par ligne, une réponse « ok … » ou « err … » ; toute
/// opération d'interface passe par le thread UI.
/// </summary>
public sealed class MacAutomation
{
    private readonly MainWindow main;
    /// <summary>
    /// Receives the menu path text from a "menu" command; a false result becomes "err menu
    /// introuvable".
    /// </summary>
    private readonly Func<string, bool> invokeMenu;
    /// <summary>
    /// Stays null until Start binds it.
    /// </summary>
    private TcpListener? listener;
    public MacAutomation(MainWindow main, Func<string, bool> invokeMenu)
    { this.main = main; this.invokeMenu = invokeMenu; }

    public void Start(int port)
    {
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        AppLog.Info("ui", Loc.T("Automatisation à l'écoute sur 127.0.0.1:{0}", port));
        // The accept loop runs on a background thread, so it does not keep the process alive when
        // the application closes.
        new Thread(() =>
        {
            while (true)
            {
                TcpClient c;
                // AcceptTcpClient throws once the listener stops or fails; the loop then ends and
                // the thread exits.
                try { c = listener.AcceptTcpClient(); } catch { break; }
                // Each client goes to the pool so an idle client does not block accepting others;
                // several clients may send commands at once, but every Handle call still runs one
                // at a time on the UI thread.
                ThreadPool.QueueUserWorkItem(_ => Serve(c));
            }
        })
        { IsBackground = true, Name = "automation" }.Start();
    }

    private void Serve(TcpClient c)
    {
        // The connection lasts until the client closes its side (ReadLine returns null) or an I/O
        // error hits the silent outer catch; the client is disposed either way.
        using (c)
        try
        {
            var stream = c.GetStream();
            using var reader = new StreamReader(stream, Encoding.UTF8);
            // A UTF-8 encoding without a byte-order mark keeps replies free of a BOM, and
            // AutoFlush sends each reply as soon as it is written.
            using var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                string reply;
                // The worker blocks until the UI thread has run Handle; any exception thrown
                // there, such as a bad number in "hit" or a failed file write in "log", becomes an
                // "err" reply instead of ending the connection.
                try { reply = Dispatcher.UIThread.InvokeAsync(() => Handle(line.Trim())).GetAwaiter().GetResult(); }
                catch (Exception ex) { reply = "err " + ex.Message; }
                // Newlines are replaced so a multi-line reply stays one line, e.g. "a\nb" is sent
                // as "a | b".
                writer.WriteLine(reply.Replace("\n", " | "));
            }
        }
        catch { }
    }

    private static IEnumerable<Window> Windows() => AppWindows.All;
    /// <summary>
    /// "*" selects the main window and "@" the last listed window other than main. Any other text
    /// is a case-insensitive title substring, preferring the last matching non-main window and
    /// falling back to the first match of any window, main included. An empty part matches every
    /// title.
    /// </summary>
    private Window? Find(string part) => part == "*" ? main
        : part == "@" ? Windows().LastOrDefault(w => !ReferenceEquals(w, main))
        : Windows().LastOrDefault(w => !ReferenceEquals(w, main) && (w.Title ?? "").Contains(part, StringComparison.OrdinalIgnoreCase))
          ?? Windows().FirstOrDefault(w => (w.Title ?? "").Contains(part, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Flattens content into caption text: strings and TextBlocks give their text, ContentControls
    /// recurse into their Content, Panels join their children's text with spaces, and anything else
    /// yields "".
    /// </summary>
    private static string Text(object? content) => content switch
    {
        string s => s, TextBlock t => t.Text ?? "", ContentControl c => Text(c.Content),
        Panel p => string.Join(" ", p.Children.Select(Text)), _ => "",
    };

    /// <summary>
    /// Returns the untouched line after the n-th space, keeping later spaces. For example,
    /// Rest("click * Save all", 2) finds spaces at 5 and 7 and returns "Save all". With fewer than
    /// n spaces it returns "", and with n = 0 it returns the whole line. Counting is by single
    /// space characters, unlike the split in Handle.
    /// </summary>
    private static string Rest(string line, int n)
    {
        int i = 0;
        for (int k = 0; k < n && i >= 0; k++) { i = line.IndexOf(' ', i); if (i >= 0) i++; }
        return i >= 0 ? line[i..] : "";
    }

    private string Handle(string line)
    {
        // Tokens supply the command word and fixed arguments; free-text arguments are taken from
        // the raw line through Rest.
        var p = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (p.Length == 0) return "err vide";
        switch (p[0].ToLowerInvariant())
        {
            case "ping": return "ok " + AppInfo.Version;
            case "wins": return "ok " + string.Join(" | ", Windows().Select(w => w.Title));
            case "menu": return invokeMenu(Rest(line, 1)) ? "ok" : "err menu introuvable";
            case "shot":
                {
                    if (p.Length < 3) return "err shot <fenetre> <fichier> [echelle]";
                    var w = Find(p[1]);
                    if (w == null) return "err shot <fenetre> <fichier> [echelle]";
                    var scale = p.Length > 3 && double.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var sc) ? sc : 1.0;
                    // The bitmap is the window bounds times the scale, truncated and at least 1
                    // pixel. For example, an 800x600 window at scale 0.5 gives 400x300 rendered at
                    // 48 DPI, so the whole window fits the smaller bitmap. The file path is a
                    // single token.
                    var size = new Avalonia.PixelSize(Math.Max(1, (int)(w.Bounds.Width * scale)), Math.Max(1, (int)(w.Bounds.Height * scale)));
                    using var bmp = new RenderTargetBitmap(size, new Avalonia.Vector(96 * scale, 96 * scale));
                    bmp.Render(w);
                    bmp.Save(p[2]);
                    return $"ok {size.Width}x{size.Height}";
                }
            case "click":
                {
                    if (p.Length < 3) return "err click <fenetre> <texte du bouton>";
                    var w = Find(p[1]);
                    if (w == null) return "err click <fenetre> <texte du bouton>";
                    var want = Rest(line, 2);
                    // An exact trimmed caption match is preferred over a substring, so "Save"
                    // picks a "Save" button before a "Save as" button that comes earlier in the
                    // tree.
                    var btn = w.GetLogicalDescendants().OfType<Button>()
                                  .FirstOrDefault(x => Text(x.Content).Trim().Equals(want, StringComparison.OrdinalIgnoreCase))
                           ?? w.GetLogicalDescendants().OfType<Button>()
                                  .FirstOrDefault(x => Text(x.Content).Contains(want, StringComparison.OrdinalIgnoreCase));
                    if (btn == null) return "err bouton absent";
                    // Raises the Click routed event directly instead of simulating pointer input;
                    // "hit" shows what the pointer itself would reach.
                    btn.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    return "ok";
                }
            case "jump":
                if (p.Length <= 1 || !int.TryParse(p[1], out var jumpCue)) return "err jump <n>";
                return main.AutomationJump(jumpCue);
            case "go": main.AutomationGo(); return "ok";
            case "view":
                if (p.Length <= 1 || !main.AutomationView(p[1])) return "err view 2d|3d";
                return "ok";
            case "gc":
                // Ramasser les vues fermées et rendre la mémoire gérée.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                return "ok " + (GC.GetTotalMemory(false) / 1024) + " Ko gérés";
            case "log":
                {
                    if (p.Length < 2) return "err log <fichier>";
                    // Each log entry becomes one tab-separated line with the time given to
                    // hundredths of a second.
                    var lines = AppLog.Recent().Select(e => $"{e.Time:HH:mm:ss.ff}\t{e.Level}\t{e.Source}\t{e.Message}").ToList();
                    File.WriteAllLines(Rest(line, 1), lines, new UTF8Encoding(false));
                    return "ok " + lines.Count;
                }
            case "pick": return main.AutomationPick(Rest(line, 1));
            case "tab":
                {
                    if (p.Length < 3) return "err tab <fenetre> <onglet>";
                    var w = Find(p[1]);
                    if (w == null) return "err tab <fenetre> <onglet>";
                    var want = Rest(line, 2);
                    var tab = w.GetLogicalDescendants().OfType<TabItem>()
                               .FirstOrDefault(x => Text(x.Header).Contains(want, StringComparison.OrdinalIgnoreCase));
                    if (tab == null) return "err onglet absent";
                    tab.IsSelected = true;
                    return "ok";
                }
            case "check":
                {
                    if (p.Length < 3) return "err check <fenetre> <texte>";
                    var w = Find(p[1]);
                    if (w == null) return "err check <fenetre> <texte>";
                    var want = Rest(line, 2);
                    var box = w.GetLogicalDescendants().OfType<CheckBox>()
                               .FirstOrDefault(x => Text(x.Content).Contains(want, StringComparison.OrdinalIgnoreCase));
                    if (box == null) return "err case absente";
                    // Null (indeterminate) or false becomes true, and true becomes false. Click is
                    // then raised so handlers see the new state, and the reply reports it, e.g.
                    // "ok True".
                    box.IsChecked = !(box.IsChecked == true);
                    box.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    return "ok " + box.IsChecked;
                }
            case "text":
                {
                    if (p.Length < 3) return "err text <fenetre> <index> <valeur>";
                    var w = Find(p[1]);
                    if (w == null || !int.TryParse(p[2], out var i)) return "err text <fenetre> <index> <valeur>";
                    // Indexes count every TextBox in logical-tree order, hidden ones included.
                    var boxes = w.GetLogicalDescendants().OfType<TextBox>().ToList();
                    if (i < 0 || i >= boxes.Count) return $"err index ({boxes.Count} champs)";
                    // With no value after the index, Rest returns "" and the field is cleared.
                    boxes[i].Text = Rest(line, 3);
                    return "ok";
                }
            case "combo":
                {
                    if (p.Length < 4) return "err combo <fenetre> <index> <element>";
                    var w = Find(p[1]);
                    if (w == null || !int.TryParse(p[2], out var i)) return "err combo <fenetre> <index> <element>";
                    var boxes = w.GetLogicalDescendants().OfType<ComboBox>().ToList();
                    if (i < 0 || i >= boxes.Count) return $"err index ({boxes.Count} listes)";
                    var want = Rest(line, 3);
                    int ix = 0;
                    foreach (var item in boxes[i].Items)
                    {
                        // An item matches on either its ToString or its flattened caption; the
                        // first match in Items order is selected by position.
                        if ((item?.ToString() ?? "").Contains(want, StringComparison.OrdinalIgnoreCase)
                            || Text(item).Contains(want, StringComparison.OrdinalIgnoreCase))
                        { boxes[i].SelectedIndex = ix; return "ok"; }
                        ix++;
                    }
                    return "err element absent";
                }
            case "slider":
                {
                    if (p.Length < 3) return "err slider <fenetre> <index> [valeur]";
                    var w = Find(p[1]);
                    if (w == null || !int.TryParse(p[2], out var i)) return "err slider <fenetre> <index> [valeur]";
                    // Only effectively visible sliders are counted, so indexes shift as panels
                    // show or hide. Without a value, each slider is listed as "index:value", e.g.
                    // "ok 0:50 1:0.25", although the index must still parse.
                    var sliders = w.GetLogicalDescendants().OfType<Slider>().Where(x => x.IsEffectivelyVisible).ToList();
                    if (p.Length < 4) return "ok " + string.Join(" ", sliders.Select((x, k) => $"{k}:{x.Value:0.##}"));
                    if (i < 0 || i >= sliders.Count) return $"err index ({sliders.Count} curseurs)";
                    if (!double.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return "err valeur";
                    sliders[i].Value = v;
                    return "ok";
                }
            case "venue":
                return p.Length > 1 ? main.AutomationVenue(Rest(line, 1)) : "err venue <fichier .venue.json>";
            case "custommode":
                return main.AutomationCustomMode(p);
            case "screenmode":
                return main.AutomationScreenMode(p);
            case "openshow":
                return main.AutomationOpenShow(Rest(line, 1));
            case "blackout":
                // Only "1" enables; any other argument disables.
                return p.Length > 1 ? main.AutomationBlackout(p[1] == "1") : "err blackout 0|1";
            case "position":
                return main.AutomationPosition();
            case "volume":
                if (p.Length <= 1 || !int.TryParse(p[1], out var va)) return "err volume <0-100> [<0-100>]";
                return main.AutomationVolume(va, p.Length > 2 && int.TryParse(p[2], out var vb) ? vb : null);
            case "hit":
                {
                    if (p.Length < 3) return "err hit <x> <y>";
                    var tl = TopLevel.GetTopLevel(main);
                    if (tl == null) return "err hit <x> <y>";
                    // Coordinates are in the main window's top level and are parsed with the
                    // invariant culture; a non-numeric value throws and is returned as an error by
                    // Serve.
                    var pt = new Avalonia.Point(double.Parse(p[1], CultureInfo.InvariantCulture), double.Parse(p[2], CultureInfo.InvariantCulture));
                    // Les dix premiers niveaux au-dessous du point :
                    // ce que voit réellement la souris, ce que `click`
                    // n'atteint pas.
                    var chain = new List<string>();
                    Avalonia.Visual? v = tl.InputHitTest(pt) as Avalonia.Visual;
                    while (v != null && chain.Count < 10)
                    {
                        // Each entry is the type name, then string content in brackets, then "#"
                        // and the control name when set.
                        chain.Add($"{v.GetType().Name}{(v is ContentControl cc && cc.Content is string s ? "[" + s + "]" : "")}{(v is Control ct && !string.IsNullOrEmpty(ct.Name) ? "#" + ct.Name : "")}");
                        // Walking visual parents lists the innermost element first.
                        v = v.GetVisualParent();
                    }
                    return "ok " + string.Join(" < ", chain);
                }
            case "overlay":
                // Without an argument the overlay is turned off.
                return main.AutomationOverlay(p.Length > 1 && p[1] == "1");
            case "step": return "ok " + main.AutomationStep();
            case "live":
                return p.Length > 1 ? main.AutomationLive(p[1] == "1") : "err live 0|1";
            case "save":
                return main.AutomationSave();
            case "undo":
            case "redo":
                return main.AutomationUndo(p[0].ToLowerInvariant());
            case "plan":
                return main.AutomationPlanGesture(p);
            case "perf":
                return main.AutomationPerf();
            case "scene":
                return p.Length > 1 && int.TryParse(p[1], out var sc2) && main.AutomationScene(sc2) ? "ok" : "err scene <n>";
            case "ve":
            {
                // Targets the most recently listed venue editor.
                var ed = Windows().OfType<VenueEditorWindow>().LastOrDefault();
                if (ed == null) return "err editeur de salle ferme";
                var task = ed.Automate(p.Skip(1).ToArray());
                // If the editor's task has not already completed, the reply is "ok (en cours)" and
                // the final outcome is not reported.
                return task.IsCompleted ? task.Result : "ok (en cours)";
            }
            case "close":
            {
                // With no argument, the empty title matches every window, so the last non-main
                // window is closed.
                var w = Find(Rest(line, 1));
                // The main window cannot be closed here; "quit" closes it.
                if (w == null || ReferenceEquals(w, main)) return "err fenetre absente";
                w.Close();
                return "ok";
            }
            case "quit": main.Close(); return "ok";
        }
        return "err commande inconnue";
    }
}
