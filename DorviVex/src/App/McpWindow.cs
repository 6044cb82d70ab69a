/*
 * Guides the user through linking an AI assistant client to the app's MCP connector, in a WPF
 * window that shows a single page at a time. ShowChoice, ShowClient and ShowAdvanced each build
 * their page from scratch and hand it to SetPage, which also swaps the bottom-bar buttons and
 * stores the page's refresh delegate in tick. That delegate runs on a one-second DispatcherTimer
 * and on the main window's McpActivity event, so status lines follow connection state, tool-call
 * counts and pending changes without any user action. Automate drives the same pages and buttons
 * from text commands, and Texts reads back what is on screen.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using DorviVex.Core;
using DorviVex.Core.Mcp;

namespace DorviVex.App;

// The page to connect an AI assistant to DorviVex: a choice of assistant,
// a guided page for each one, and advanced settings.
public sealed class McpWindow : Window
{
    // The sentence the user is asked to try once connected.
    const string TestPhrase = "Quelles scènes y a-t-il dans DorviVex ?";

    /// <summary>
    /// Shared brushes used across the pages: Ok marks connected or successful states, Warn marks
    /// failures and clients still open, and the Tile brushes colour the choice cards at rest, under
    /// the mouse and on their edge.
    /// </summary>
    static readonly Brush Ok = new SolidColorBrush(Color.FromRgb(92, 214, 122));
    static readonly Brush Warn = DmxUi.Taken;
    static readonly Brush TileBg = new SolidColorBrush(Color.FromRgb(42, 42, 51));
    static readonly Brush TileHover = new SolidColorBrush(Color.FromRgb(58, 58, 72));
    static readonly Brush TileEdge = new SolidColorBrush(Color.FromRgb(72, 72, 85));

    readonly MainWindow main;
    readonly ContentControl page = new();   // the one page in view
    readonly Button back = new() { Padding = new Thickness(12, 4, 12, 4) };
    readonly Button advanced = new() { Padding = new Thickness(12, 4, 12, 4) };
    /// <summary>
    /// A DispatcherTimer ticks on the UI thread, so the refresh delegates can touch controls
    /// directly; the Closed handler stops it.
    /// </summary>
    readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Null on the choice page, so Tick does nothing there.
    /// </summary>
    Action? tick;                       // live refresh of the current page
    /// <summary>
    /// Automate reads this to rebuild the connect button's label; ShowChoice and ShowAdvanced reset
    /// it to null.
    /// </summary>
    McpClientSetup.Client? current;      // the client the shown page is about
    string Exe => StorePackage.ExePath;

    public McpWindow(MainWindow main)
    {
        this.main = main;
        DmxUi.Dress(this, Loc.T("Connecter une IA à DorviVex"), MainWindow.AppIcon);
        Width = 720;
        Height = 700;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The page scrolls inside the star-sized row while the button bar keeps its own auto-sized
        // row below, so long pages never push the buttons off screen.
        root.Children.Add(new ScrollViewer
        {
            Content = page,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        });
        // With LastChildFill off, the advanced button stays docked right instead of stretching
        // across the bar.
        var bar = new DockPanel { Margin = new Thickness(16, 8, 16, 12), LastChildFill = false };
        back.Content = Loc.T("← Choisir une autre IA");
        back.Click += (_, _) => ShowChoice();
        advanced.Content = Loc.T("Réglages avancés…");
        advanced.Click += (_, _) => ShowAdvanced();
        DockPanel.SetDock(back, Dock.Left);
        DockPanel.SetDock(advanced, Dock.Right);
        bar.Children.Add(back);
        bar.Children.Add(advanced);
        Grid.SetRow(bar, 1);
        root.Children.Add(bar);
        Content = root;

        // The handler is removed on close; otherwise the main window's event would keep this
        // closed window alive and keep refreshing it.
        main.McpActivity += Tick;
        Closed += (_, _) => { main.McpActivity -= Tick; timer.Stop(); };
        // The shown page is also refreshed once a second.
        timer.Tick += (_, _) => Tick();
        timer.Start();
        ShowChoice();
    }

    void Tick() => tick?.Invoke();

    /// <summary>
    /// Replaces the page, shows back only on sub-pages and advanced only on the choice page, stores
    /// live as the tick target and runs it once. Without that first run, a new page would show
    /// empty status lines for up to a second.
    /// </summary>
    void SetPage(StackPanel sp, bool backVisible, Action? live)
    {
        sp.Margin = new Thickness(20, 16, 20, 8);
        page.Content = sp;
        back.Visibility = backVisible ? Visibility.Visible : Visibility.Collapsed;
        advanced.Visibility = backVisible ? Visibility.Collapsed : Visibility.Visible;
        tick = live;
        live?.Invoke();
    }

    // "Which AI do you use?" — a tile per known client.
    void ShowChoice()
    {
        current = null;
        var sp = new StackPanel();
        sp.Children.Add(Title1(Loc.T("Quelle IA utilisez-vous ?")));
        sp.Children.Add(Para(Loc.T("Votre IA pourra régler les scènes de DorviVex quand vous le lui demandez : « mets un plein feu bleu côté cour », « éteins les lyres du fond »… Les changements s'affichent tout de suite et restent annulables.")));

        var tiles = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
        // The client list and each client's state are read again every time this page is built, so
        // returning here shows fresh tiles.
        foreach (var c in McpClientSetup.Clients(McpClientSetup.Roots.Current()))
        {
            var (isConnected, _) = McpClientSetup.State(c, Exe, main.McpPort, main.McpToken);
            var tile = new StackPanel();
            tile.Children.Add(new TextBlock
            { Text = Loc.T(c.Name), FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = DmxUi.Fg });
            // Order of precedence: connected beats installed, and installed beats manual. An
            // automatic client that is neither gets an empty second line.
            var sub = isConnected ? Loc.T("✓ connectée") : c.Installed ? Loc.T("installée sur ce PC")
                : c.Kind == McpClientSetup.Kind.Manual ? Loc.T("configuration à la main") : "";
            tile.Children.Add(new TextBlock
            {
                Text = sub, FontSize = 11, Foreground = isConnected ? Ok : DmxUi.Muted,
                Margin = new Thickness(0, 2, 0, 0)
            });
            var card = new Border
            {
                Child = tile, Width = 205, Height = 62, Margin = new Thickness(0, 0, 10, 10),
                Padding = new Thickness(12, 8, 8, 4), Background = TileBg,
                BorderBrush = isConnected ? Ok : TileEdge, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4), Cursor = Cursors.Hand
            };
            card.MouseEnter += (_, _) => card.Background = TileHover;
            card.MouseLeave += (_, _) => card.Background = TileBg;
            var chosen = c;
            // The handler captures this iteration's client, so each card opens its own guided
            // page.
            card.MouseLeftButtonUp += (_, _) => ShowClient(chosen);
            tiles.Children.Add(card);
        }
        sp.Children.Add(tiles);
        sp.Children.Add(Para(Loc.T("Les IA utilisées dans un navigateur (claude.ai, ChatGPT sur le web…) ne peuvent pas joindre un logiciel installé sur votre PC : il faut leur application.")));
        // No live refresh here; tile states change only when the page is rebuilt.
        SetPage(sp, backVisible: false, live: null);
    }

    // One client's own guided page: the connect/disconnect buttons and a
    // live status line for each step.
    void ShowClient(McpClientSetup.Client c)
    {
        current = c;
        // Manual clients have no guided page and go to the advanced settings instead, which resets
        // current to null.
        if (c.Kind == McpClientSetup.Kind.Manual) { ShowAdvanced(); return; }
        string name = Loc.T(c.Name);
        // A snapshot of the tool-call count. The test step counts as confirmed only once the count
        // rises above it, so calls made before this page opened prove nothing.
        int baseline = main.McpToolCalls;
        var sp = new StackPanel();
        sp.Children.Add(Title1(Loc.T("Connecter {0}", name)));

        if (!c.Installed)
        {
            sp.Children.Add(Para(Loc.T("{0} ne semble pas installé sur ce PC. Installez-le d'abord, puis revenez ici.", name), Warn));
            if (c.Download is { } url)
                sp.Children.Add(LinkBtn(Loc.T("Télécharger {0}", name), url));
        }

        // Some clients must be quit before DorviVex is connected to them.
        bool shutTray = c.Quit != null;
        // Step numbers are handed out as headings are added, so they stay consecutive. With a quit
        // step: 1 quit, 2 button, 3 reopen, 4 try. Without one: 1 button, 2 relaunch, 3 try.
        int n = 1;
        TextBlock? running = null;
        if (shutTray)
        {
            sp.Children.Add(Head(Loc.T("{0}. Quittez complètement {1}", n++, name)));
            sp.Children.Add(Para(Loc.T(c.Quit!)));
            // A status line saying whether the client is still open; it exists only when there is
            // a quit step.
            running = Para("");
            running.FontWeight = FontWeights.SemiBold;
            sp.Children.Add(running);
        }

        sp.Children.Add(Head(Loc.T("{0}. Cliquez sur ce bouton", n++)));
        var connect = new Button
        {
            Content = Loc.T("Connecter DorviVex à {0}", name),
            FontSize = 14, FontWeight = FontWeights.SemiBold, Padding = new Thickness(18, 8, 18, 8),
            Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Left
        };
        var result = Para("");
        var disconnect = new Button
        {
            Content = Loc.T("Déconnecter"), Padding = new Thickness(10, 2, 10, 2),
            Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Left
        };
        sp.Children.Add(connect);
        sp.Children.Add(result);
        sp.Children.Add(disconnect);

        // The steps after connecting share one panel, so Live can disable and dim them together
        // until everything is ready.
        var later = new StackPanel();
        later.Children.Add(Head(shutTray ? Loc.T("{0}. Rouvrez {1}", n++, name) : Loc.T("{0}. Relancez {1}", n++, name)));
        later.Children.Add(Para(Loc.T(c.After)));
        later.Children.Add(Head(Loc.T("{0}. Essayez : écrivez dans {1}", n++, name)));
        var phrase = Code();
        phrase.Text = Loc.T(TestPhrase);
        phrase.FontSize = 14;
        later.Children.Add(phrase);
        later.Children.Add(CopyBtn(() => phrase.Text));
        var test = Para("");
        test.FontWeight = FontWeights.SemiBold;
        later.Children.Add(test);
        var next = Para(Loc.T("Demandez maintenant ce que vous voulez, par exemple : « Dans la scène 2, mets un plein feu bleu sur la moitié cour du plateau. » Droite et gauche s'entendent vues du public."));
        later.Children.Add(next);
        sp.Children.Add(later);

        // Appends the activity box and hands back its refresher, which Live calls last.
        AddActivity(sp, out var live);

        // ready needs all three conditions: the client is registered, State reports it connected,
        // and the server is running. For example, registered but with the server stopped leaves
        // the connect button showing, the later steps dimmed to 0.45 and the test line empty.
        void Live()
        {
            var (registered, isConnected) = McpClientSetup.State(c, Exe, main.McpPort, main.McpToken);
            bool ready = registered && isConnected && main.McpRunning;
            bool open = McpClientSetup.IsRunning(c);
            if (running is not null)
            {
                running.Visibility = ready ? Visibility.Collapsed : Visibility.Visible;
                running.Text = open ? Loc.T("{0} est encore ouvert.", name) : Loc.T("✓ {0} est fermé.", name);
                running.Foreground = open ? Warn : Ok;
            }
            connect.Visibility = ready ? Visibility.Collapsed : Visibility.Visible;
            // Both buttons stay disabled while the client's process is open, even for clients that
            // have no quit step.
            connect.IsEnabled = !open;
            disconnect.Visibility = registered ? Visibility.Visible : Visibility.Collapsed;
            disconnect.IsEnabled = !open;
            if (ready)
            {
                result.Text = Loc.T("✓ DorviVex est connecté à {0}.", name);
                result.Foreground = Ok;
            }
            else if (result.Foreground == Ok) result.Text = "";
            later.IsEnabled = ready;
            later.Opacity = ready ? 1 : 0.45;
            bool confirmed = main.McpToolCalls > baseline;
            test.Text = !ready ? "" : confirmed
                ? Loc.T("✓ Ça marche ! {0} parle à DorviVex.", name)
                : Loc.T("En attente d'un premier échange avec {0}… (DorviVex doit rester ouvert)", name);
            test.Foreground = confirmed ? Ok : DmxUi.Muted;
            next.Visibility = confirmed ? Visibility.Visible : Visibility.Collapsed;
            live();
        }

        // The button is disabled first so a second click cannot start a parallel connection. Live
        // later decides whether it comes back.
        connect.Click += async (_, _) =>
        {
            connect.IsEnabled = false;
            result.Foreground = DmxUi.Fg;
            result.Text = Loc.T("Connexion…");
            // SetMcpEnabled returns null on success or an error message. The server is started
            // only if it is not already running.
            string? err = main.McpRunning ? null : main.SetMcpEnabled(true);
            if (err == null)
            {
                // Exe, port and token are read on the UI thread into locals, so the background
                // Connect never touches the main window from another thread.
                string exe = Exe;
                int port = main.McpPort;
                string token = main.McpToken;
                err = await Task.Run(() => McpClientSetup.Connect(c, exe, port, token));
            }
            if (err != null)
            {
                result.Text = Loc.T("La connexion a échoué : {0}", err);
                result.Foreground = Warn;
            }
            else baseline = main.McpToolCalls;
            Live();
        };
        disconnect.Click += async (_, _) =>
        {
            disconnect.IsEnabled = false;
            // Disconnect runs off the UI thread. Its message uses Fg rather than Ok, so Live
            // leaves it in place.
            string? err = await Task.Run(() => McpClientSetup.Disconnect(c));
            result.Text = err == null ? Loc.T("DorviVex a été retiré de {0}.", name) : Loc.T("Échec : {0}", err);
            result.Foreground = err == null ? DmxUi.Fg : Warn;
            Live();
        };
        SetPage(sp, backVisible: true, live: Live);
    }

    // Anything else: the configuration blocks to copy, plus the activation
    // and the token renewal.
    void ShowAdvanced()
    {
        // With current null, the connect label that Automate builds falls back to an empty client
        // name.
        current = null;
        var sp = new StackPanel();
        sp.Children.Add(Title1(Loc.T("Réglages avancés")));
        sp.Children.Add(Para(Loc.T("Pour une IA qui n'est pas dans la liste : ajoutez un de ces blocs dans sa configuration MCP. DorviVex doit être ouvert et le connecteur activé.")));

        var enable = new CheckBox
        {
            Content = Loc.T("Activer le connecteur"), Foreground = DmxUi.Fg,
            FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 0)
        };
        var status = Para("", DmxUi.Muted);
        enable.Click += (_, _) =>
        {
            // The click has already toggled the box. The Tick that follows sets IsChecked back to
            // McpRunning, so a failed enable unchecks itself again.
            string? err = main.SetMcpEnabled(enable.IsChecked == true);
            if (err is not null) MessageBox.Show(this, err, Title);
            Tick();
        };
        sp.Children.Add(enable);
        sp.Children.Add(status);

        var stdioBox = Code();
        var httpBox = Code();
        var cliBox = Code();
        sp.Children.Add(Head(Loc.T("Logiciels qui lancent eux-mêmes le connecteur")));
        sp.Children.Add(stdioBox);
        sp.Children.Add(CopyBtn(() => stdioBox.Text));
        sp.Children.Add(Head(Loc.T("Logiciels qui se connectent à une adresse")));
        sp.Children.Add(Para(Loc.T("Adresse et jeton (le jeton protège le connecteur des autres programmes du PC) :")));
        sp.Children.Add(httpBox);
        sp.Children.Add(CopyBtn(() => httpBox.Text));
        sp.Children.Add(Para(Loc.T("Avec Claude Code, une seule commande :")));
        sp.Children.Add(cliBox);
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(CopyBtn(() => cliBox.Text));
        var renew = new Button
        {
            Content = Loc.T("Nouveau jeton"), Padding = new Thickness(10, 2, 10, 2),
            Margin = new Thickness(8, 6, 0, 0)
        };
        renew.Click += (_, _) =>
        {
            if (MessageBox.Show(this, Loc.T("Créer un nouveau jeton ? Les IA connectées par l'assistant sont mises à jour ; les autres devront être reconfigurées."),
                    Title, MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            // Tick right away rebuilds the blocks below with the new token instead of waiting for
            // the timer.
            main.RenewMcpToken();
            Tick();
        };
        row.Children.Add(renew);
        sp.Children.Add(row);
        AddActivity(sp, out var live);

        // All three blocks are rebuilt on every tick from the current port and token, so they
        // follow a token renewal or a port change.
        SetPage(sp, backVisible: true, live: () =>
        {
            string url = $"http://127.0.0.1:{main.McpPort}/mcp";
            status.Text = main.McpRunning
                ? Loc.T("Actif sur {0} — {1} requête(s) reçue(s).", url, main.McpRequests)
                : Loc.T("Arrêté : aucune IA ne peut piloter DorviVex.");
            enable.IsChecked = main.McpRunning;
            var opts = new JsonSerializerOptions { WriteIndented = true,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
            // The stdio block makes the client launch this executable itself, passing --mcp-stdio,
            // the port and the token as arguments.
            var stdioJson = new JsonObject
            {
                ["mcpServers"] = new JsonObject
                {
                    ["dorvivex"] = new JsonObject
                    {
                        ["command"] = Exe,
                        ["args"] = new JsonArray("--mcp-stdio", "--port", main.McpPort.ToString(),
                            "--token", main.McpToken)
                    }
                }
            }.ToJsonString(opts);
            // The http block points the client at the loopback URL with the token as a Bearer
            // Authorization header.
            var httpJson = new JsonObject
            {
                ["mcpServers"] = new JsonObject
                {
                    ["dorvivex"] = new JsonObject
                    {
                        ["type"] = "http", ["url"] = url,
                        ["headers"] = new JsonObject { ["Authorization"] = "Bearer " + main.McpToken }
                    }
                }
            }.ToJsonString(opts);
            // A box with keyboard focus is left alone so the refresh doesn't reset a selection.
            if (!stdioBox.IsKeyboardFocusWithin) stdioBox.Text = stdioJson;
            if (!httpBox.IsKeyboardFocusWithin) httpBox.Text = httpJson;
            if (!cliBox.IsKeyboardFocusWithin)
                cliBox.Text = $"claude mcp add --transport http dorvivex {url} --header \"Authorization: Bearer {main.McpToken}\"";
            live();
        });
    }

    // The live report of what the assistant just did, with Keep and Undo
    // buttons (shared by both configuration pages).
    void AddActivity(StackPanel sp, out Action live)
    {
        var head = Head(Loc.T("Ce que l'IA a fait"));
        var activity = Para("");
        var keep = new Button { Content = Loc.T("Garder"), Padding = new Thickness(12, 3, 12, 3), Margin = new Thickness(0, 0, 8, 0) };
        var undo = new Button { Content = Loc.T("Annuler les changements"), Padding = new Thickness(12, 3, 12, 3) };
        // Each button refreshes the page at once rather than waiting for the next timer tick.
        keep.Click += (_, _) => { main.McpKeep(); Tick(); };
        undo.Click += (_, _) => { main.McpUndo(); Tick(); };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        row.Children.Add(keep);
        row.Children.Add(undo);
        var box = new StackPanel();
        box.Children.Add(head);
        box.Children.Add(activity);
        box.Children.Add(row);
        sp.Children.Add(box);
        // Handed out through out, so each page can run it inside its own refresh. The box hides
        // when there is no last action and nothing pending; Keep and Undo are enabled only while
        // changes are pending.
        live = () =>
        {
            bool any = main.McpLastAction.Length > 0 || main.McpPending;
            box.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
            activity.Text = main.McpLastAction;
            keep.IsEnabled = undo.IsEnabled = main.McpPending;
        };
    }

    /// <summary>
    /// Read-only but still selectable, so the user can copy part of the text by hand as well as
    /// with the copy button.
    /// </summary>
    static TextBox Code() => new()
    {
        IsReadOnly = true, FontFamily = new FontFamily("Consolas"), FontSize = 12, TextWrapping = TextWrapping.Wrap,
        Background = new SolidColorBrush(Color.FromRgb(20, 20, 24)), Foreground = DmxUi.Fg,
        BorderThickness = new Thickness(1), Padding = new Thickness(6), Margin = new Thickness(0, 6, 0, 0)
    };

    static TextBlock Title1(string t) => new()
    { Text = t, TextWrapping = TextWrapping.Wrap, Foreground = DmxUi.Fg, FontWeight = FontWeights.SemiBold, FontSize = 20 };

    static TextBlock Para(string t, Brush? fg = null) => new()
    { Text = t, TextWrapping = TextWrapping.Wrap, Foreground = fg ?? DmxUi.Fg, Margin = new Thickness(0, 8, 0, 0) };

    static TextBlock Head(string t) => new()
    { Text = t, TextWrapping = TextWrapping.Wrap, Foreground = DmxUi.Fg, FontWeight = FontWeights.SemiBold, FontSize = 14, Margin = new Thickness(0, 20, 0, 0) };

    Button CopyBtn(Func<string> text)
    {
        var b = new Button { Content = Loc.T("Copier"), Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        // The text is fetched at click time, so the current contents are copied. A clipboard
        // failure is swallowed and leaves "Copier" showing; success relabels the button until the
        // page is rebuilt.
        b.Click += (_, _) => { try { Clipboard.SetText(text()); b.Content = Loc.T("Copié !"); } catch { } };
        return b;
    }

    static Button LinkBtn(string text, string url)
    {
        var b = new Button { Content = text, Padding = new Thickness(12, 3, 12, 3), Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        // UseShellExecute lets the shell open the URL in the default browser; any failure to start
        // it is ignored.
        b.Click += (_, _) => { try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { } };
        return b;
    }

    // ---- Test automation commands ----
    public string Automate(string[] a)
    {
        // a[1] selects the command, and it defaults to "status" when absent. Any unrecognised word
        // falls through to the status report.
        var sub = a.Length > 1 ? a[1].ToLowerInvariant() : "status";
        switch (sub)
        {
            case "enable":
                var err = main.SetMcpEnabled(true);
                Tick();
                return err == null ? "ok" : "err " + err;
            case "disable":
                // Unlike enable, the result of disabling is discarded and "ok" is always returned.
                main.SetMcpEnabled(false);
                Tick();
                return "ok";
            case "keep":
                main.McpKeep();
                Tick();
                return "ok";
            case "undo":
                main.McpUndo();
                Tick();
                return "ok";
            case "page":
                // A missing id means the choice page. Any id other than choice or advanced is
                // looked up among the current clients.
                string id = a.Length > 2 ? a[2].ToLowerInvariant() : "choice";
                if (id == "choice") { ShowChoice(); return "ok"; }
                if (id == "advanced") { ShowAdvanced(); return "ok"; }
                // The id is lowercased before an exact comparison, so only clients whose Id is all
                // lowercase can be matched.
                var client = McpClientSetup.Clients(McpClientSetup.Roots.Current()).FirstOrDefault(x => x.Id == id);
                if (client is null) return "err client inconnu";
                ShowClient(client);
                return "ok";
            case "connect":
            case "disconnect":
                // The label is built the same way as on the guided page, because the button is
                // found by exact content. Only direct children of the page's StackPanel are
                // searched.
                string label = sub == "connect" ? Loc.T("Connecter DorviVex à {0}", Loc.T(current?.Name ?? "")) : Loc.T("Déconnecter");
                if (page.Content is not StackPanel sp) return "err pas de page";
                var btn = sp.Children.OfType<Button>().FirstOrDefault(b => b.Content as string == label);
                if (btn is null) return "err bouton absent";
                // Raising Click runs the handler, but "ok" comes back before its awaited work
                // finishes; use "shown" or the status report to see the outcome.
                btn.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                return "ok";
            case "shown":
                return "ok " + string.Join(" | ",
                    Texts(page.Content as DependencyObject).Where(t => t.Length > 0));
            default:
                // One line with the server state, port, request and tool-call counts, pending flag
                // and last action.
                return $"ok running={main.McpRunning} port={main.McpPort} requests={main.McpRequests} calls={main.McpToolCalls} pending={main.McpPending} last={main.McpLastAction}";
        }
    }

    // Every text currently displayed (test automation "mcp shown").
    static IEnumerable<string> Texts(DependencyObject? d)
    {
        // A depth-first walk of the logical tree. IsVisible is false for collapsed elements and
        // their descendants, so hidden lines are skipped, while dimmed but visible ones are kept.
        if (d is null) yield break;
        if (d is TextBlock tb && tb.IsVisible) yield return tb.Text;
        // Text box contents are bracketed so they can be told apart from plain labels in the
        // joined output.
        if (d is TextBox txt && txt.IsVisible) yield return "[" + txt.Text + "]";
        foreach (var child in LogicalTreeHelper.GetChildren(d).OfType<DependencyObject>())
            foreach (var t in Texts(child)) yield return t;
    }
}
