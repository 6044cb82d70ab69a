/*
 * Builds and runs a dialog that edits a venue's smart-plug gateways and its list of named plugs on
 * private copies, then writes them back to the show session only on Save. The constructor clones
 * the plugs and gateway and builds the layout, fills the fields, and wires change events. Edits
 * flow through GatewayEdited or PlugEdited into the copies and then into Touch, which marks the
 * window dirty. The `loading` flag is raised whenever code fills controls itself, so those changes
 * are not taken for user edits. Test sends a command to a throwaway copy of the selected plug, and
 * the Closing handler offers to Save when there are unsaved changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using DorviVex.App;
using DorviVex.Core;
using DorviVex.Core.Files;

namespace DorviVex.Mac;

/// <summary>
/// Fenêtre « Prises connectées » : les passerelles de l'installation (Home Assistant, Zigbee2MQTT) et
/// les noms que la timeline utilise pour piloter les prises. Prises Shelly et Tasmota parlent
/// directement.
/// </summary>
public sealed class PlugsWindow : Window
{
    static readonly IBrush Muted = new SolidColorBrush(Color.FromRgb(0x9A, 0x9A, 0xA5));
    static readonly IBrush PanelBg = new SolidColorBrush(Color.FromRgb(38, 38, 44));
    static readonly IBrush Border1 = new SolidColorBrush(Color.FromRgb(58, 58, 68));
    static readonly IBrush Ok = new SolidColorBrush(Color.FromRgb(0x5A, 0xD1, 0x8A));
    static readonly IBrush Warn = new SolidColorBrush(Color.FromRgb(0xFF, 0x9F, 0x45));
    /// <summary>
    /// The order here is the order of kindBox items, so a combo index maps straight to a key; the
    /// key is what PlugDecl.Kind stores.
    /// </summary>
    static readonly (string key, string label)[] Kinds =
    {
        ("ha", "Home Assistant"),
        ("mqtt", "Zigbee2MQTT (MQTT)"),
        ("shelly", "Shelly (Wi-Fi)"),
        ("tasmota", "Tasmota (Wi-Fi)"),
    };

    /// <summary>
    /// Kept as a function rather than a session, because Save asks again and the show may have been
    /// closed or replaced meanwhile.
    /// </summary>
    readonly Func<ShowSession?> session;
    readonly string venuePath;
    readonly string venueName;
    readonly List<PlugDecl> plugs;
    readonly PlugGateway gw;
    readonly bool licensed;
    /// <summary>
    /// loading mutes edit handlers while code fills controls; settled stays false until the window
    /// has opened, so Touch ignores start-up noise; closingConfirmed lets the second Close pass the
    /// Closing handler.
    /// </summary>
    bool loading, dirty, closingConfirmed, settled;

    // Passerelles.
    readonly TextBox haUrl = new(), mqttHost = new();
    readonly TextBox mqttPort = new() { Width = 70 }, mqttUser = new();
    readonly TextBox haToken = new() { PasswordChar = '•' }, mqttPass = new() { PasswordChar = '•' };

    // Prises.
    readonly ListBox list = new() { Height = 120 };
    readonly TextBox nameBox = new(), targetBox = new();
    readonly TextBox channelBox = new() { Width = 50 };
    readonly ComboBox kindBox = new() { MinWidth = 200 };
    readonly TextBlock targetLabel = new() { Width = 150, VerticalAlignment = VerticalAlignment.Center };
    readonly TextBlock targetHint = new()
    {
        FontSize = 11,
        TextWrapping = TextWrapping.Wrap,
        // Le texte d'aide se passe du libellé de 150 px : il sinon s'enferme dans une bande étroite
        // et coupe chaque mot en plein milieu ; il peut longer tout le dialogue.
        Margin = new Thickness(150, 0, 0, 4),
    };
    readonly DockPanel channelRow;
    readonly StackPanel plugPanel = new();
    readonly TextBlock testStatus = new() { FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0), TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// The three test buttons, enabled and disabled together by Select and Test.
    /// </summary>
    readonly List<Button> testButtons = new();

    public PlugsWindow(Func<ShowSession?> session)
    {
        this.session = session;
        // Throws when no show is open, so the window can never be built without a venue to edit.
        var s = session() ?? throw new InvalidOperationException("no show");
        var venue = s.Patch.Venue;
        venuePath = s.VenuePath;
        venueName = venue.Name;
        // Deep copies, so edits stay local until Save and are lost on discard.
        plugs = venue.Plugs.Select(p => JsonStore.Clone(p)).ToList();
        gw = venue.PlugGateway != null ? JsonStore.Clone(venue.PlugGateway) : new PlugGateway();
        // Read once: a change of licence while the window is open does not re-enable the tests.
        licensed = Licensing.Current.StageDevices;

        Title = Loc.T("DorviVex {0} — Prises connectées : {1}", AppInfo.Version, venueName);
        Width = 600; Height = 760;
        Background = new SolidColorBrush(Color.FromRgb(30, 30, 36));

        var root = new DockPanel { Margin = new Thickness(12) };
        var footer = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        var close = new Button { Content = Loc.T("Fermer"), Padding = new Thickness(14, 4), Margin = new Thickness(8, 0, 0, 0) };
        close.Click += (_, _) => Close();
        var save = new Button { Content = Loc.T("Enregistrer"), Padding = new Thickness(14, 4), FontWeight = FontWeight.SemiBold };
        save.Click += async (_, _) => await Save();
        // Both buttons dock right in insertion order, so Save sits just left of Close, and the
        // empty TextBlock fills the rest.
        DockPanel.SetDock(close, Dock.Right);
        DockPanel.SetDock(save, Dock.Right);
        footer.Children.Add(close);
        footer.Children.Add(save);
        footer.Children.Add(new TextBlock());
        // The footer is added before the scroll viewer so it keeps its place at the bottom and the
        // body fills the remaining height.
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        var body = new StackPanel();
        root.Children.Add(new ScrollViewer { Content = body });

        // ===== Passerelles =====
        body.Children.Add(Head(Loc.T("Passerelles")));
        body.Children.Add(Note(Loc.T("Inutiles pour les prises Shelly et Tasmota, que DorviVex pilote directement sur le réseau local.")));

        body.Children.Add(Row(Loc.T("Home Assistant : adresse"), haUrl));
        body.Children.Add(Row(Loc.T("Jeton d'accès"), haToken));
        body.Children.Add(Note(Loc.T("Dans Home Assistant : votre profil → Sécurité → Jetons d'accès longue durée → Créer un jeton. Il est enregistré dans le fichier de la salle.")));

        var mqttRow = new DockPanel { Margin = new Thickness(0, 3) };
        var mqttLabel = new TextBlock { Text = Loc.T("Serveur MQTT : adresse"), Width = 150, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(mqttLabel, Dock.Left);
        mqttRow.Children.Add(mqttLabel);
        DockPanel.SetDock(mqttPort, Dock.Right);
        mqttRow.Children.Add(mqttPort);
        var portLabel = new TextBlock { Text = Loc.T("port"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 6, 0) };
        DockPanel.SetDock(portLabel, Dock.Right);
        mqttRow.Children.Add(portLabel);
        mqttRow.Children.Add(mqttHost);
        body.Children.Add(mqttRow);
        body.Children.Add(Row(Loc.T("Identifiant MQTT"), mqttUser));
        body.Children.Add(Row(Loc.T("Mot de passe MQTT"), mqttPass));
        body.Children.Add(Note(Loc.T("Le serveur MQTT (Mosquitto…) utilisé par Zigbee2MQTT ; laissez l'identifiant vide s'il n'en demande pas.")));

        // ===== Prises =====
        body.Children.Add(Head(Loc.T("Prises")));
        var plugButtons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 6) };
        var add = new Button { Content = Loc.T("+ Prise"), Padding = new Thickness(8, 2) };
        add.Click += (_, _) =>
        {
            var name = Unique(Loc.T("Prise"));
            // A new plug takes the kind of the last plug, so adding several plugs of one kind
            // needs no re-picking; with no plugs it starts as "shelly".
            plugs.Add(new PlugDecl { Name = name, Kind = plugs.LastOrDefault()?.Kind ?? "shelly" });
            Touch();
            Rebuild();
            // With loading false, this selection change runs Select, which loads the new plug into
            // the editing fields.
            list.SelectedIndex = plugs.Count - 1;
        };
        var rm = new Button { Content = Loc.T("− Supprimer"), Padding = new Thickness(8, 2), Margin = new Thickness(4, 0, 0, 0) };
        rm.Click += (_, _) =>
        {
            int i = list.SelectedIndex;
            if (i < 0 || i >= plugs.Count) return;
            plugs.RemoveAt(i);
            Touch();
            Rebuild();
            // Removing the last item selects the new last one, e.g. removing index 2 of 3 selects
            // index 1; an empty list gets Select(-1) to blank and disable the panel.
            if (plugs.Count > 0) list.SelectedIndex = Math.Min(i, plugs.Count - 1);
            else Select(-1);
        };
        plugButtons.Children.Add(add);
        plugButtons.Children.Add(rm);
        body.Children.Add(plugButtons);

        list.Background = PanelBg;
        list.BorderBrush = Border1;
        list.BorderThickness = new Thickness(1);
        // Rebuild and PlugEdited change the selection under loading, so only real user clicks
        // reload the fields.
        list.SelectionChanged += (_, _) => { if (!loading) Select(list.SelectedIndex); };
        body.Children.Add(list);

        kindBox.ItemsSource = Kinds.Select(k => k.label).ToList();

        plugPanel.Margin = new Thickness(0, 8, 0, 0);
        plugPanel.Children.Add(Row(Loc.T("Nom"), nameBox));
        plugPanel.Children.Add(Row(Loc.T("Type"), kindBox));
        var targetRow = new DockPanel { Margin = new Thickness(0, 3) };
        DockPanel.SetDock(targetLabel, Dock.Left);
        targetRow.Children.Add(targetLabel);
        targetRow.Children.Add(targetBox);
        plugPanel.Children.Add(targetRow);
        targetHint.Foreground = Muted;
        plugPanel.Children.Add(targetHint);
        channelRow = Row(Loc.T("Relais n°"), channelBox);
        // With LastChildFill off and every child docked left, channelBox keeps its 50 px width and
        // the hint sits right beside it.
        channelRow.LastChildFill = false;
        channelRow.Children.Add(new TextBlock { Text = Loc.T("(0 = le premier ; modules à plusieurs relais)"), Foreground = Muted, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) });
        foreach (Control c in channelRow.Children.OfType<Control>()) DockPanel.SetDock(c, Dock.Left);
        plugPanel.Children.Add(channelRow);

        var testRow = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        foreach (var (key, label) in new[] { ("on", Loc.T("Marche")), ("off", Loc.T("Arrêt")), ("state", Loc.T("Lire l'état")) })
        {
            var b = new Button { Content = label, Padding = new Thickness(10, 3), Margin = new Thickness(0, 0, 6, 0) };
            b.Click += async (_, _) => await Test(key);
            DockPanel.SetDock(b, Dock.Left);
            testRow.Children.Add(b);
            testButtons.Add(b);
        }
        testRow.Children.Add(testStatus);
        plugPanel.Children.Add(testRow);
        if (!licensed)
            plugPanel.Children.Add(Note(Loc.T("Essais réservés à la version sous licence : les prises connectées ne sont pas incluses dans la version gratuite.")));
        body.Children.Add(plugPanel);

        body.Children.Add(Note(Loc.T("Un bloc « Prise… » de la timeline (catégorie Autres) met une prise en marche ou à l'arrêt au moment voulu.")));

        Content = root;

        // ===== Contenu =====
        loading = true;
        haUrl.Text = gw.HaUrl;
        haToken.Text = gw.HaToken;
        mqttHost.Text = gw.MqttHost;
        mqttPort.Text = gw.MqttPort.ToString();
        mqttUser.Text = gw.MqttUser;
        mqttPass.Text = gw.MqttPassword;
        loading = false;
        // Handlers are attached only after the gateway fields are filled, so filling them does not
        // count as an edit.
        foreach (var t in new[] { haUrl, mqttHost, mqttPort, mqttUser, haToken, mqttPass })
            t.TextChanged += (_, _) => GatewayEdited();
        nameBox.TextChanged += (_, _) => PlugEdited();
        targetBox.TextChanged += (_, _) => PlugEdited();
        channelBox.TextChanged += (_, _) => PlugEdited();
        // A kind change also swaps the target label, hint and relay row to match the new kind.
        kindBox.SelectionChanged += (_, _) => { PlugEdited(); UpdateKindUi(); };
        Rebuild();
        if (plugs.Count > 0) list.SelectedIndex = 0;
        else Select(-1);

        // Posted at background priority so that it runs after the events raised by the initial
        // fill; only then does Touch start marking the window dirty.
        Opened += (_, _) => Dispatcher.UIThread.Post(() => { settled = true; dirty = false; Title = (Title ?? "").TrimEnd('*'); }, Avalonia.Threading.DispatcherPriority.Background);
        Closing += async (_, e) =>
        {
            if (closingConfirmed || !dirty) return;
            // Cancelled before awaiting the question, since the close must be stopped
            // synchronously.
            e.Cancel = true;
            var ans = await MacDialogs.Ask3(this, Loc.T("Modifications des prises non enregistrées. Enregistrer ?"), "DorviVex — " + Loc.T("Prises connectées"), MacIcon.Question);
            // A null answer means the user backed out: the window stays open and unsaved.
            if (ans == null) return;
            // Yes saves first and stays open if Save refuses; No falls through and discards the
            // edits.
            if (ans == true && !await Save()) return;
            closingConfirmed = true;
            Close();
        };
    }

    // ===== Aspect =====

    static TextBlock Head(string t) => new() { Text = t, FontWeight = FontWeight.SemiBold, FontSize = 14, Margin = new Thickness(0, 10, 0, 4) };

    static TextBlock Note(string t) => new() { Text = t, Foreground = Muted, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 4) };

    static DockPanel Row(string label, Control field)
    {
        var p = new DockPanel { Margin = new Thickness(0, 3) };
        var l = new TextBlock { Text = label, Width = 150, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(l, Dock.Left);
        p.Children.Add(l);
        p.Children.Add(field);
        return p;
    }

    /// <summary>
    /// Trims, and turns a null Text into an empty string.
    /// </summary>
    static string T(TextBox b) => (b.Text ?? "").Trim();

    // ===== Données =====

    void GatewayEdited()
    {
        if (loading) return;
        // Comparing serialized snapshots marks the window dirty only on a real change, e.g. a
        // trailing space in the URL, which T trims away, changes nothing.
        var before = System.Text.Json.JsonSerializer.Serialize(gw);
        gw.HaUrl = T(haUrl);
        gw.HaToken = T(haToken);
        gw.MqttHost = T(mqttHost);
        // Anything that does not parse as a positive number, such as "abc" or "0", is stored as
        // 1883; the text box still shows what was typed.
        gw.MqttPort = int.TryParse(T(mqttPort), out var p) && p > 0 ? p : 1883;
        gw.MqttUser = T(mqttUser);
        // Unlike the other fields, the password is kept untrimmed, so leading or trailing spaces
        // survive.
        gw.MqttPassword = mqttPass.Text ?? "";
        if (System.Text.Json.JsonSerializer.Serialize(gw) == before) return;
        Touch();
    }

    void PlugEdited()
    {
        int i = list.SelectedIndex;
        // Ignores edits when nothing valid is selected, which also covers the blank placeholder
        // shown by Select(-1).
        if (loading || i < 0 || i >= plugs.Count) return;
        var p = plugs[i];
        // Rien d'autre : sauter les modifications de chargement que le sélecteur remonte.
        var before = System.Text.Json.JsonSerializer.Serialize(p);
        p.Name = T(nameBox);
        // A kindBox with no selection (-1) is read as index 0, that is "ha".
        p.Kind = Kinds[Math.Max(0, kindBox.SelectedIndex)].key;
        p.Target = T(targetBox);
        // A negative or unreadable relay number is stored as 0.
        p.Channel = int.TryParse(T(channelBox), out int c) && c >= 0 ? c : 0;
        if (System.Text.Json.JsonSerializer.Serialize(p) == before) return;
        // Replacing the list source clears the selection, so it is restored under loading;
        // otherwise Select would reload the fields the user is typing in.
        Rebuild();
        loading = true;
        list.SelectedIndex = i;
        loading = false;
        Touch();
    }

    /// <summary>Les libellés du type de prise, sa cible et ce qu'il faut lire changent selon ce type.</summary>
    void UpdateKindUi()
    {
        // Same fallback as PlugEdited: no selection counts as the first kind.
        string kind = Kinds[Math.Max(0, kindBox.SelectedIndex)].key;
        targetLabel.Text = kind switch
        {
            "ha" => Loc.T("Entité"),
            "mqtt" => Loc.T("Sujet Zigbee2MQTT"),
            _ => Loc.T("Adresse IP"),
        };
        targetHint.Text = kind switch
        {
            "ha" => Loc.T("L'identifiant de l'entité dans Home Assistant, par exemple switch.projecteurs_facade (Paramètres → Appareils et services → Entités)."),
            "mqtt" => Loc.T("Le sujet de l'appareil dans Zigbee2MQTT, par exemple zigbee2mqtt/prise_facade (son nom convivial)."),
            _ => Loc.T("L'adresse de la prise sur le réseau local, par exemple 192.168.1.50 (à fixer dans la box ou le routeur)."),
        };
        // Only Shelly and Tasmota plugs have relay numbers.
        channelRow.IsVisible = kind == "shelly" || kind == "tasmota";
    }

    /// <summary>
    /// An unknown kind has no match, so FirstOrDefault yields a tuple whose label is null and the
    /// raw key is shown instead; an empty target shows "?".
    /// </summary>
    static string ItemText(PlugDecl p) =>
        $"{p.Name}  —  {Kinds.FirstOrDefault(k => k.key == p.Kind).label ?? p.Kind}  —  {(p.Target.Length > 0 ? p.Target : "?")}";

    /// <summary>Envoie une commande à la prise sélectionnée (ou la lit) pour vérifier qu'elle répond bien.</summary>
    async Task Test(string what)
    {
        int i = list.SelectedIndex;
        if (i < 0 || i >= plugs.Count) return;
        // Une copie : l'essai prend la prise telle qu'elle est à l'écran, enregistrée ou non.
        var p = JsonStore.Clone(plugs[i]);
        // The hub looks plugs up by name, so a nameless plug gets a placeholder name for the test.
        if (p.Name.Length == 0) p.Name = "test";
        // Disabled while the test runs, so a second click cannot start another test alongside it.
        foreach (var b in testButtons) b.IsEnabled = false;
        testStatus.Foreground = Muted;
        testStatus.Text = Loc.T("Envoi…");
        try
        {
            // The hub holds only this one plug and a copy of the gateway, and is disposed when the
            // test ends.
            using var hub = new PlugHub(new[] { p }, JsonStore.Clone(gw));
            string result = "OK";
            if (what != "state")
                result = await Task.Run(() => hub.SendAsync(p.Name, what));
            // A short pause before reading back, so the plug's answer can follow the command it
            // just received.
            await Task.Delay(300);
            bool? state = await Task.Run(() => hub.ReadAsync(p.Name));
            string stateTxt = state == true ? Loc.T("en marche") : state == false ? Loc.T("à l'arrêt") : Loc.T("état inconnu");
            if (result == "OK")
            {
                // A command that went through but whose state cannot be read is still shown in the
                // warning colour.
                testStatus.Foreground = state == null ? Warn : Ok;
                testStatus.Text = (what == "state" ? "" : Loc.T("Commande envoyée. ")) + Loc.T("Prise : {0}.", stateTxt);
            }
            else
            {
                testStatus.Foreground = Warn;
                testStatus.Text = Loc.T("Échec : {0}", result);
            }
        }
        catch (Exception e)
        {
            testStatus.Foreground = Warn;
            testStatus.Text = Loc.T("Échec : {0}", e.Message);
        }
        finally
        {
            // Restored from the licence alone, not from the current selection.
            foreach (var b in testButtons) b.IsEnabled = licensed;
        }
    }

    string Unique(string basis)
    {
        string name = basis;
        int n = 1;
        // Case-insensitive: if "Prise" exists, the result is "Prise 2", then "Prise 3" and so on.
        while (plugs.Any(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            name = $"{basis} {++n}";
        return name;
    }

    void Touch()
    {
        if (!settled) return;
        dirty = true;
        // Trimming first keeps exactly one asterisk however many edits come in.
        Title = (Title ?? "").TrimEnd('*') + "*";
    }

    async Task<bool> Save()
    {
        // Plugs with an empty name are silently dropped from what is saved.
        var keep = plugs.Where(p => p.Name.Length > 0).ToList();
        // Names are compared case-insensitively, so "Facade" and "facade" count as the same name.
        var dupe = keep.GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
        if (dupe != null)
        {
            // Deux prises de même nom : les blocs de la timeline ne sauraient pas laquelle piloter.
            await MacDialogs.Info(this, Loc.T("Deux prises portent le nom « {0} » : les blocs de la timeline ne sauraient pas laquelle piloter.", dupe.Key), "DorviVex — " + Loc.T("Prises connectées"), MacIcon.Warning);
            // Returning false keeps the window open when the save came from the Closing handler.
            return false;
        }
        var s = session();
        // The show may have been closed since the window opened; nothing is saved then.
        if (s == null) return false;
        // Ce qui est enregistré n'est jamais que la salle ouverte : jamais une salle tirée de la mémoire.
        if (!await RobotsWindow.SameVenue(this, s, venuePath, venueName)) return false;
        try
        {
            // The gateway is cloned again so later edits in this window do not reach the session
            // until the next Save.
            s.ApplyPlugs(keep, JsonStore.Clone(gw));
        }
        catch (Exception e)
        {
            await MacDialogs.Info(this, e.Message, "DorviVex — " + Loc.T("Prises connectées"), MacIcon.Error);
            return false;
        }
        dirty = false;
        Title = (Title ?? "").TrimEnd('*');
        return true;
    }

    void Rebuild()
    {
        // Restores the previous flag instead of clearing it, so a Rebuild inside a loading
        // section, as in PlugEdited, does not unmute the handlers early.
        bool was = loading;
        loading = true;
        list.ItemsSource = plugs.Select(ItemText).ToList();
        loading = was;
    }

    /// <summary>Affiche la prise sélectionnée ; <i>i</i> à -1 quand il n'y en a plus aucune.</summary>
    void Select(int i)
    {
        loading = true;
        bool has = i >= 0 && i < plugs.Count;
        plugPanel.IsEnabled = has;
        // With no valid index, a blank plug is shown in a disabled panel.
        var p = has ? plugs[i] : new PlugDecl { Name = "" };
        nameBox.Text = p.Name;
        // A kind not found in Kinds falls back to index 0, the first entry.
        kindBox.SelectedIndex = Math.Max(0, Array.FindIndex(Kinds, k => k.key == p.Kind));
        targetBox.Text = p.Target;
        channelBox.Text = p.Channel.ToString();
        testStatus.Text = "";
        loading = false;
        // Called after loading is lowered, since UpdateKindUi only touches labels and visibility
        // and does not change the plug.
        UpdateKindUi();
        // Un essai sans prise choisie (ou sans licence localement) n'irait nulle part.
        foreach (var b in testButtons) b.IsEnabled = has && licensed;
    }
}
