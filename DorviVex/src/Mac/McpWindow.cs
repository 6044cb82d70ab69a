/*
 * Shows one settings window that swaps three screens in and out of a single ContentControl: a list
 * of assistants, a page that connects or disconnects one assistant automatically, and an advanced
 * page with text to copy, a connector switch and token renewal. A one-second DispatcherTimer calls
 * whatever delegate the current screen stored in onPoll, so each screen must set or clear onPoll
 * when it is shown. Port, token, running state and call counters all come from the shared MacMcp
 * instance. The slow setup calls run on the thread pool.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using DorviVex.App;
using DorviVex.Core;
using DorviVex.Core.Mcp;

namespace DorviVex.Mac;

/// <summary>Fenetre ou l'utilisatrice dit a quelle IA brancher DorviVex.</summary>
public sealed class McpWindow : Window
{
    /// <summary>
    /// Every screen reads Port, Token, Running, Requests and ToolCalls from this one instance, so
    /// values set on one screen show up on the others.
    /// </summary>
    private readonly MacMcp mcp;
    /// <summary>
    /// Each Show method builds a new panel and replaces this host's Content; the ScrollViewer
    /// around it is created only once.
    /// </summary>
    private readonly ContentControl page = new();
    private readonly DispatcherTimer poll = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Refresh delegate for the screen now shown; null means the current screen needs no refresh on
    /// each tick.
    /// </summary>
    private Action? onPoll;

    /// <summary>Gris de note secondaire du theme sombre.</summary>
    private static IBrush Muted => Brushes.Gray;
    /// <summary>Vert des reussites (#6ed88a).</summary>
    private static IBrush Ok => new SolidColorBrush(Color.FromRgb(0x6e, 0xd8, 0x8a));

    public McpWindow(MacMcp mcp)
    {
        this.mcp = mcp;
        Title = Loc.T("Connecter une IA à DorviVex");
        Width = 660;
        Height = 640;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(0x1e, 0x1e, 0x24));
        Content = new ScrollViewer { Content = page };
        // Ticks always go through onPoll, so a screen changes its refresh logic by assigning the
        // field instead of adding handlers that would pile up on every switch.
        poll.Tick += (_, _) => onPoll?.Invoke();
        poll.Start();
        // Stops the timer on close so no refresh keeps running against the closed window's
        // controls.
        Closed += (_, _) => poll.Stop();
        ShowChoice();
    }

    /// <summary>
    /// Every label goes through this factory: it wraps text and uses white when no brush is given.
    /// </summary>
    private static TextBlock Text(string t, double size = 13, IBrush? fg = null, FontWeight w = FontWeight.Normal) =>
        new() { Text = t, FontSize = size, Foreground = fg ?? Brushes.White, FontWeight = w, TextWrapping = TextWrapping.Wrap };

    /// <summary>Premier ecran : la liste des IA, un clic par connexion.</summary>
    private void ShowChoice()
    {
        // Cleared first so the timer stops refreshing a screen that is no longer on display.
        onPoll = null;
        var sp = new StackPanel { Margin = new Avalonia.Thickness(20), Spacing = 10 };
        sp.Children.Add(Text(Loc.T("Quelle IA utilisez-vous ?"), 20, null, FontWeight.SemiBold));
        sp.Children.Add(Text(
            Loc.T("Votre IA pourra régler les scènes de DorviVex quand vous le lui demandez : « mets un plein feu bleu côté cour », « éteins les lyres du fond »… Les changements s'affichent tout de suite et restent annulables."),
            13, Muted));

        var grid = new WrapPanel();
        // A manual client always gets the hand-setup tag with no state check; otherwise
        // "connected" beats "installed", and a client that is neither gets an empty tag.
        foreach (var c in MacMcpClients.Clients())
        {
            string tag;
            if (c.Kind == McpClientSetup.Kind.Manual) tag = Loc.T("configuration à la main");
            else if (McpClientSetup.State(c, MacMcp.Exe, mcp.Port, mcp.Token).Item1) tag = Loc.T("✓ connectée");
            else tag = c.Installed ? Loc.T("installée sur ce Mac") : "";
            var inner = new StackPanel { Spacing = 2 };
            inner.Children.Add(Text(Loc.T(c.Name), 15, null, FontWeight.SemiBold));
            // Green is chosen by testing whether the translated tag starts with "✓", so a
            // translation of the connected tag must keep that leading mark.
            inner.Children.Add(Text(tag, 11, tag.StartsWith("✓", StringComparison.Ordinal) ? Ok : Muted));
            var b = new Button { Content = inner, Width = 190, Height = 64, Margin = new Avalonia.Thickness(0, 0, 10, 10), Padding = new Avalonia.Thickness(12, 6) };
            b.Click += (_, _) =>
            {
                // Manual clients have no automatic page and open the same advanced screen as the
                // button below.
                if (c.Kind == McpClientSetup.Kind.Manual) ShowAdvanced();
                else ShowClient(c);
            };
            grid.Children.Add(b);
        }
        sp.Children.Add(grid);
        sp.Children.Add(Text(
            Loc.T("Les IA utilisées dans un navigateur (claude.ai, ChatGPT sur le web…) ne peuvent pas joindre un logiciel installé sur votre Mac : il faut leur application."),
            12, Muted));
        var adv = new Button { Content = Loc.T("Réglages avancés…") };
        adv.Click += (_, _) => ShowAdvanced();
        sp.Children.Add(adv);
        page.Content = sp;
    }

    /// <summary>Connexion automatique : bouton unique, retour de l'equipement inline.</summary>
    private void ShowClient(McpClientSetup.Client c)
    {
        var name = Loc.T(c.Name);
        var sp = new StackPanel { Margin = new Avalonia.Thickness(20), Spacing = 10 };
        var back = new Button { Content = Loc.T("← Choisir une autre IA") };
        back.Click += (_, _) => ShowChoice();
        sp.Children.Add(back);
        sp.Children.Add(Text(Loc.T("Connecter {0}", name), 20, null, FontWeight.SemiBold));

        // Step counter that only moves forward when a step is shown: with a Quit step the headings
        // run 1 quit, 2 click, 3 reopen, 4 try; without one they run 1 click, 2 relaunch, 3 try.
        int n = 1;
        if (!c.Installed && c.Download != null)
        {
            sp.Children.Add(Text(Loc.T("{0} ne semble pas installé sur ce Mac. Installez-le d'abord, puis revenez ici.", name), 13, Muted));
            var dl = new Button { Content = Loc.T("Télécharger {0}", name) };
            dl.Click += (_, _) => Open(c.Download);
            sp.Children.Add(dl);
        }

        // Stays null when there is no quit step; UpdateState checks for that before writing to it.
        TextBlock? quitState = null;
        if (c.Quit != null)
        {
            sp.Children.Add(Text(Loc.T("{0}. Quittez complètement {1}", n++, name), 15, null, FontWeight.SemiBold));
            // Quit is a format string: it is translated first, then filled with the client name,
            // except for the client with Id "vscode", which gets the full product name.
            sp.Children.Add(Text(Loc.T(c.Quit, c.Id == "vscode" ? "Visual Studio Code" : c.Name), 13, Muted));
            sp.Children.Add(quitState = Text("", 13));
        }

        sp.Children.Add(Text(Loc.T("{0}. Cliquez sur ce bouton", n++), 15, null, FontWeight.SemiBold));
        var connect = new Button { Content = Loc.T("Connecter DorviVex à {0}", name) };
        var disconnect = new Button { Content = Loc.T("Déconnecter") };
        var row = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
        row.Children.Add(connect);
        row.Children.Add(disconnect);
        sp.Children.Add(row);
        var result = Text("", 13);
        sp.Children.Add(result);

        sp.Children.Add(Text(c.Quit != null ? Loc.T("{0}. Rouvrez {1}", n++, name) : Loc.T("{0}. Relancez {1}", n++, name), 15, null, FontWeight.SemiBold));
        sp.Children.Add(Text(Loc.T(c.After), 13, Muted));
        // n is not advanced here because this is the last step.
        sp.Children.Add(Text(Loc.T("{0}. Essayez : écrivez dans {1}", n, name), 15, null, FontWeight.SemiBold));
        sp.Children.Add(Text(Loc.T("Demandez maintenant ce que vous voulez, par exemple : « Dans la scène 2, mets un plein feu bleu sur la moitié cour du plateau. » Droite et gauche s'entendent vues du public."), 13, Muted));
        var works = Text("", 14, Ok, FontWeight.SemiBold);
        sp.Children.Add(works);

        // -1 means no connect has succeeded on this page yet, so the "works" line stays empty.
        // Otherwise it holds the ToolCalls count taken right after connecting. For example, a
        // baseline of 7 that grows to 8 switches the line to the success text.
        int callsAtConnect = -1;
        connect.Click += async (_, _) => await OnConnectClick();
        disconnect.Click += async (_, _) => await OnDisconnectClick();

        async Task OnConnectClick()
        {
            result.Text = Loc.T("Connexion…");
            result.Foreground = Muted;
            // SetEnabled is called only when the connector is stopped, and any error text it
            // returns means ??= skips Connect entirely.
            var err = mcp.Running ? null : mcp.SetEnabled(true);
            // Task.Run keeps the window responsive; after the await the handler resumes on the UI
            // thread, so it can update result directly.
            err ??= await Task.Run(() => McpClientSetup.Connect(c, MacMcp.Exe, mcp.Port, mcp.Token));
            if (err != null)
            {
                result.Text = Loc.T("La connexion a échoué : {0}", err);
                result.Foreground = Brushes.OrangeRed;
                return;
            }
            result.Text = Loc.T("✓ DorviVex est connecté à {0}.", name);
            result.Foreground = Ok;
            // The baseline is taken only after a connect succeeds, so calls made earlier never
            // count as proof that the connection works.
            callsAtConnect = mcp.ToolCalls;
            UpdateState();
        }

        async Task OnDisconnectClick()
        {
            // Only the client's setup is undone; the connector keeps running.
            var err = await Task.Run(() => McpClientSetup.Disconnect(c));
            result.Text = err == null ? Loc.T("DorviVex a été retiré de {0}.", name) : Loc.T("Échec : {0}", err);
            result.Foreground = err != null ? Brushes.OrangeRed : Muted;
            UpdateState();
        }

        void UpdateState()
        {
            // True only for clients that have a quit step and are still open; while it holds,
            // Connect stays disabled.
            var quitting = c.Quit != null && McpClientSetup.IsRunning(c);
            if (quitState != null)
            {
                quitState.Text = quitting ? Loc.T("{0} est encore ouvert.", name) : Loc.T("✓ {0} est fermé.", name);
                quitState.Foreground = quitting ? Brushes.Orange : Ok;
            }
            connect.IsEnabled = !quitting;
            // Checked again on every tick, so Disconnect turns on or off as the client's setup
            // changes.
            disconnect.IsEnabled = McpClientSetup.State(c, MacMcp.Exe, mcp.Port, mcp.Token).Item1;
            if (callsAtConnect >= 0)
            {
                works.Text = mcp.ToolCalls > callsAtConnect
                    ? Loc.T("✓ Ça marche ! {0} parle à DorviVex.", name)
                    : Loc.T("En attente d'un premier échange avec {0}… (DorviVex doit rester ouvert)", name);
            }
        }

        // Registered before the first call so the timer checks every second whether the user has
        // quit the client, and when the first tool call arrives.
        onPoll = UpdateState;
        UpdateState();
        page.Content = sp;
    }

    /// <summary>Connexion a la main : le connecteur, les textes a copier, le jeton.</summary>
    private void ShowAdvanced()
    {
        var sp = new StackPanel { Margin = new Avalonia.Thickness(20), Spacing = 10 };
        var back = new Button { Content = Loc.T("← Choisir une autre IA") };
        back.Click += (_, _) => ShowChoice();
        sp.Children.Add(back);
        sp.Children.Add(Text(Loc.T("Réglages avancés"), 20, null, FontWeight.SemiBold));
        sp.Children.Add(Text(Loc.T("Pour une IA qui n'est pas dans la liste : ajoutez un de ces blocs dans sa configuration MCP. DorviVex doit être ouvert et le connecteur activé."), 13, Muted));

        var enabled = new CheckBox { Content = Loc.T("Activer le connecteur"), IsChecked = mcp.Running };
        var state = Text("", 13);
        enabled.Click += (_, _) =>
        {
            // Any error text is shown and the box is forced unchecked, whether the click meant to
            // turn the connector on or off.
            var e = mcp.SetEnabled(enabled.IsChecked == true);
            if (e != null) { state.Text = e; enabled.IsChecked = false; }
        };
        sp.Children.Add(enabled);
        sp.Children.Add(state);
        // Shows live state and the request count; it is also called once right away so the label
        // is not empty until the first tick.
        onPoll = () => state.Text = mcp.Running
            ? Loc.T("Actif sur {0} — {1} requête(s) reçue(s).", $"127.0.0.1:{mcp.Port}", mcp.Requests)
            : Loc.T("Arrêté : aucune IA ne peut piloter DorviVex.");
        onPoll();

        // The text blocks below are built once from these values, so a token change needs the
        // whole page rebuilt to show them.
        var port = mcp.Port;
        var tok = mcp.Token;
        var exe = MacMcp.Exe;
        // With $$, single braces stay literal JSON and only double braces interpolate.
        var blocJson = $$"""
            {
              "mcpServers": {
                "dorvivex": {
                  "command": "{{exe}}",
                  "args": ["--mcp-stdio", "--port", "{{port}}", "--token", "{{tok}}"]
                }
              }
            }
            """;
        // Two lines to copy: the endpoint address, then the header line that carries the token.
        var url = $"http://127.0.0.1:{port}/mcp\nAuthorization: Bearer {tok}";
        var claudeCli = $$"""claude mcp add --scope user dorvivex -- "{{exe}}" --mcp-stdio --port {{port}} --token {{tok}}""";
        CopyBlock(Loc.T("Logiciels qui lancent eux-mêmes le connecteur"), blocJson);
        CopyBlock(Loc.T("Logiciels qui se connectent à une adresse") + " — " + Loc.T("Adresse et jeton (le jeton protège le connecteur des autres programmes du PC) :"), url);
        CopyBlock(Loc.T("Avec Claude Code, une seule commande :"), claudeCli);

        var newTok = new Button { Content = Loc.T("Nouveau jeton") };
        Avalonia.Controls.ToolTip.SetTip(newTok, Loc.T("Créer un nouveau jeton ? Les IA connectées par l'assistant sont mises à jour ; les autres devront être reconfigurées."));
        // Rebuilding the page after RenewToken is what puts the new token into the copy blocks.
        newTok.Click += (_, _) => { mcp.RenewToken(); ShowAdvanced(); };
        sp.Children.Add(newTok);
        page.Content = sp;

        // Appends to the captured panel, so the order of the calls above decides the order on
        // screen.
        void CopyBlock(string title, string body)
        {
            sp.Children.Add(Text(title, 13, Muted));
            var box = new TextBox { Text = body, IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, FontFamily = new Avalonia.Media.FontFamily("Menlo, Consolas, monospace"), FontSize = 12 };
            Button copy = new() { Content = Loc.T("Copier") };
            copy.Click += async (_, _) =>
            {
                var clip = Clipboard;
                // The copy is skipped when the window has no clipboard.
                if (clip != null) await clip.SetTextAsync(body);
                copy.Content = Loc.T("Copié !");
            };
            var rowp = new DockPanel();
            // The dock is set before adding, and the box is added last so the DockPanel gives it
            // all the width left beside the button.
            DockPanel.SetDock(copy, Avalonia.Controls.Dock.Right);
            rowp.Children.Add(copy);
            rowp.Children.Add(box);
            sp.Children.Add(rowp);
        }
    }

    private static void Open(string url)
    {
        // DeviceOpen.Try gets the first attempt; only when it returns false does the shell open
        // the URL with its default handler, and any exception from that is ignored.
        if (DeviceOpen.Try(url)) return;
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
    }
}
