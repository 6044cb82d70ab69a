/*
 * Lets the user edit a venue's robot declarations (name, optional host, port), watch the selected
 * robot's live state and send it test command lines. Edits go to the robots list, and Save hands
 * that list, minus unnamed entries, to the onApply callback. A 700 ms timer calls RefreshStatus,
 * which reads the selected robot's state through Hooks.State and writes the status and mark-offset
 * texts. The loading flag is raised while Rebuild and Select fill the controls, so the
 * SelectionChanged and TextChanged handlers skip those programmatic changes. Closing asks whether
 * to save if anything was edited, except when App.Studio is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DorviVex.Core;
using DorviVex.Core.Files;

namespace DorviVex.App;

/// <summary>Déclaration des robots de la salle : le bloc « Robot » de la timeline vise un NOM,
/// et le show retrouve son robot par ce nom.</summary>
public sealed class RobotsWindow : Window
{
    /// <param name="Send">Envoi d'un ordre (nom du robot, ligne).</param>
    public sealed record Hooks(Func<string, RobotState?> State, Action<string, string> Send, Func<bool> IsArmed);

    /// <summary>
    /// Built by JsonStore.Clone(venue.Robots). The edit handlers change its entries, and the only
    /// way they leave the window is the apply call in Save.
    /// </summary>
    private readonly List<RobotDecl> robots;
    private readonly Action<List<RobotDecl>> apply;
    private readonly Hooks? hooks;
    private readonly ListBox list = new();
    private readonly TextBox rName = new(), rHost = new(), rPort = new();
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, FontSize = 12 };
    private readonly TextBlock offset = new() { TextWrapping = TextWrapping.Wrap, FontSize = 13, Margin = new Thickness(0, 4, 0, 4) };
    private readonly Button homeBtn = new() { Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(0, 0, 6, 4) };
    private readonly ComboBox moveBox = new() { MinWidth = 230, Margin = new Thickness(0, 0, 6, 4) };
    private readonly System.Windows.Threading.DispatcherTimer timer;
    /// <summary>
    /// dirty is set by Touch, cleared by Save and checked on Closing.
    /// </summary>
    private bool loading, dirty;

    /// <summary>
    /// Drops a leading 'k' only when an uppercase letter follows it: "kWalking" gives "Walking",
    /// while "k" or "kick" come back unchanged.
    /// </summary>
    public static string ModeName(string mode)
        => mode.Length > 1 && mode[0] == 'k' && char.IsUpper(mode[1]) ? mode[1..] : mode;

    public RobotsWindow(Venue venue, Action<List<RobotDecl>> onApply, Hooks? hooks)
    {
        this.hooks = hooks;
        Title = Loc.T("DorviVex {0} — Robots : {1}", "2026.296", venue.Name);
        Width = 560;
        Height = 720;
        Background = new SolidColorBrush(Color.FromRgb(20, 20, 24));
        if (MainWindow.AppIcon is not null) Icon = MainWindow.AppIcon;

        var tbStyle = new Style(typeof(TextBlock));
        tbStyle.Setters.Add(new Setter(TextBlock.ForegroundProperty, Fg));
        Resources.Add(typeof(TextBlock), tbStyle);
        var boxStyle = new Style(typeof(TextBox));
        boxStyle.Setters.Add(new Setter(BackgroundProperty, PanelBg));
        boxStyle.Setters.Add(new Setter(ForegroundProperty, Fg));
        boxStyle.Setters.Add(new Setter(BorderBrushProperty, Border1));
        boxStyle.Setters.Add(new Setter(VerticalContentAlignmentProperty, VerticalAlignment.Center));
        Resources.Add(typeof(TextBox), boxStyle);
        list.Background = PanelBg; list.Foreground = Fg; list.BorderBrush = Border1; list.Height = 110;

        // Every handler and helper below reads robots. The ListBox rows mirror it index for index,
        // and Rebuild keeps them that way.
        robots = JsonStore.Clone(venue.Robots);
        apply = onApply;

        var page = new DockPanel { Margin = new Thickness(12) };
        var bar = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        var close = new Button { Content = Loc.T("Fermer"), Padding = new Thickness(14, 4, 14, 4), Margin = new Thickness(8, 0, 0, 0) };
        close.Click += (_, _) => Close();
        var save = new Button { Content = Loc.T("Enregistrer"), Padding = new Thickness(14, 4, 14, 4), FontWeight = FontWeights.SemiBold };
        save.Click += (_, _) => Save();
        DockPanel.SetDock(close, Dock.Right);
        DockPanel.SetDock(save, Dock.Right);
        bar.Children.Add(close);
        bar.Children.Add(save);
        bar.Children.Add(new TextBlock
        {
            Foreground = Muted, FontSize = 11, VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Text = Loc.T("Les blocs « Robot… » de la timeline visent ces noms. Rien ne part vers un robot tant qu\'il n\'est pas ARMÉ."),
        });
        DockPanel.SetDock(bar, Dock.Bottom);
        page.Children.Add(bar);

        var col = new StackPanel();
        var roster = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
        var add = new Button { Content = Loc.T("+ Robot"), Padding = new Thickness(8, 2, 8, 2) };
        // Unique("K1") returns "K1", or "K1 2", "K1 3" and so on if that name is taken. Rebuild
        // clears the selection, so the new last row is selected afterwards, and that selection
        // reaches Select through SelectionChanged.
        add.Click += (_, _) => { robots.Add(new RobotDecl { Name = Unique("K1") }); Touch(); Rebuild(); list.SelectedIndex = robots.Count - 1; };
        var del = new Button { Content = Loc.T("− Supprimer"), Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(4, 0, 0, 0) };
        del.Click += (_, _) =>
        {
            // The selection index is read before Rebuild, because Rebuild clears the list.
            int i = list.SelectedIndex;
            if (i < 0 || i >= robots.Count) return;
            robots.RemoveAt(i); Touch(); Rebuild();
            // Keeps the same position, or moves to the new last row if the last row was removed.
            // An empty list raises no selection event, so Select(-1) is called directly to clear
            // and disable the fields.
            if (robots.Count > 0) list.SelectedIndex = Math.Min(i, robots.Count - 1);
            else Select(-1);
        };
        roster.Children.Add(add);
        roster.Children.Add(del);
        col.Children.Add(roster);
        // Ignores changes made while Rebuild repopulates the list. Clearing the items also fires
        // this event.
        list.SelectionChanged += (_, _) => { if (!loading) Select(list.SelectedIndex); };
        col.Children.Add(list);

        col.Children.Add(Label(Loc.T("Nom (celui des blocs de la timeline)")));
        // The name is trimmed, and it may end up empty. Empty names stay in the editor but are
        // dropped at Save. rename: true updates the row text in place, because a Rebuild would
        // lose the selection.
        rName.TextChanged += (_, _) => Edit(r => r.Name = rName.Text.Trim(), rename: true);
        col.Children.Add(rName);
        col.Children.Add(Label(Loc.T("Adresse IP — vide = trouvée automatiquement (le robot s\'annonce toutes les 2 s)")));
        var addr = new DockPanel();
        rPort.MinWidth = 60;
        rPort.ToolTip = Loc.T("Port TCP du service (5210 par défaut)");
        // Only a positive integer is stored. Any other text leaves the previous port in place, so
        // the box can show something different from what will be saved.
        rPort.TextChanged += (_, _) => Edit(r => { if (int.TryParse(rPort.Text.Trim(), out int p) && p > 0) r.Port = p; });
        var portLbl = new TextBlock { Text = Loc.T(" port "), Foreground = Muted, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 4, 0) };
        DockPanel.SetDock(rPort, Dock.Right);
        DockPanel.SetDock(portLbl, Dock.Right);
        addr.Children.Add(rPort);
        addr.Children.Add(portLbl);
        // Blank text is stored as a null Host. The status then shows that the robot's UDP
        // announcement is awaited.
        rHost.TextChanged += (_, _) => Edit(r => r.Host = rHost.Text.Trim().Length > 0 ? rHost.Text.Trim() : null);
        addr.Children.Add(rHost);
        col.Children.Add(addr);
        col.Children.Add(Label(Loc.T("État")));
        col.Children.Add(new Border { Background = PanelBg, BorderBrush = Border1, BorderThickness = new Thickness(1),
            Padding = new Thickness(8, 6, 8, 6), MinHeight = 76, Child = status });

        var test = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        // Adds a button that sends line to the selected robot at once, with no confirmation. It
        // does nothing when nothing is selected or hooks is null.
        void Probe(string text, string line, string? tip = null, bool danger = false)
        {
            var b = new Button { Content = text, Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(0, 0, 6, 4), ToolTip = tip };
            if (danger) { b.Background = new SolidColorBrush(Color.FromRgb(58, 20, 20)); b.Foreground = new SolidColorBrush(Color.FromRgb(240, 149, 149)); }
            b.Click += (_, _) => { if (Cur is { } r) hooks?.Send(r.Name, line); };
            test.Children.Add(b);
        }
        // Like Probe, but the line is sent only after an OK/Cancel warning box whose default
        // button is Cancel.
        void Confirm(string text, string line, string title, string question, string? tip = null)
        {
            var b = new Button { Content = text, Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(0, 0, 6, 4), ToolTip = tip };
            b.Click += (_, _) =>
            {
                if (Cur is not { } r) return;
                if (MessageBox.Show(this, question, title,
                        MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel) == MessageBoxResult.OK)
                    hooks?.Send(r.Name, line);
            };
            test.Children.Add(b);
        }
        Probe(Loc.T("Tester la liaison"), "PING");
        Confirm(Loc.T("STAND — mettre debout"), "MODE prepare",
            Loc.T("DorviVex — Mettre le robot debout"),
            Loc.T("Le robot va se RAIDIR et prendre la position debout.\n\n") +
            Loc.T("Avant de continuer :\n") +
            Loc.T("  •  posez-le au sol, pieds à plat, ou tenez-le par la poignée du dos ;\n") +
            Loc.T("  •  dégagez 2 m autour de lui, sol dur et plat ;\n") +
            Loc.T("  •  gardez la manette en main : LT + BACK le remet en amorti.\n\n") +
            Loc.T("Il tient sa posture mais ne rattrape PAS un déséquilibre : c\'est le mode marche ") +
            Loc.T("(LT + RT + A) qui le fait.\n\n") +
            Loc.T("Le robot doit être ARMÉ pour que l\'ordre parte.\n\nContinuer ?"),
            Loc.T("Passe le robot en mode debout (PREP). Demande confirmation."));
        Probe(Loc.T("Couper le son"), "SOUNDSTOP");
        // STOP goes through the same Send hook as every other button.
        Probe("STOP", "STOP", Loc.T("Arrêt immédiat du mouvement et du son (passe même désarmé)."), danger: true);
        col.Children.Add(test);
        col.Children.Add(Label(Loc.T("Mode test : essayer un mouvement et voir s\'il déplace le robot")));
        var testMove = new WrapPanel();
        var mark = new Button
        {
            Content = Loc.T("📍 Marquer sa position"), Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(0, 0, 6, 4),
            ToolTip = Loc.T("Le robot retient l\'endroit où il se tient (sa marque sur scène). Ne le fait pas bouger."),
        };
        mark.Click += (_, _) => { if (Cur is { } r) hooks?.Send(r.Name, "MARK"); };
        testMove.Children.Add(mark);
        // Each item's Tag holds the (line, kind) pair. The Essayer handler pattern-matches that
        // tuple type to read it back.
        foreach (var (label, line, kind) in TestMoves())
        {
            moveBox.Items.Add(new ComboBoxItem { Content = label, Tag = (line, kind) });
        }
        // Selects the first TestMoves entry, the first fight when the catalog has any.
        moveBox.SelectedIndex = 0;
        testMove.Children.Add(moveBox);
        var go = new Button { Content = Loc.T("▶ Essayer"), Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(0, 0, 6, 4) };
        go.Click += (_, _) =>
        {
            // Returns silently when no robot is selected or the item carries no (line, kind) tag.
            if (Cur is not { } r || moveBox.SelectedItem is not ComboBoxItem item
                || item.Tag is not ValueTuple<string, string> tag) return;
            if (MessageBox.Show(this,
                    Loc.T("Le robot va faire : {0}.\n\n", item.Content) +
                    Loc.T("Avant de continuer :\n") +
                    Loc.T("  •  dégagez 2 m autour de lui, sol dur et plat, personne à portée de ses pieds ;\n") +
                    Loc.T("  •  gardez la manette en main : LT + BACK le remet en amorti ;\n") +
                    (tag.Item2 == "getup"
                        ? Loc.T("  •  il doit être allongé (sur le dos ou sur le ventre).\n")
                        : Loc.T("  •  il doit être debout, en mode marche ou préparé.\n")) +
                    Loc.T("\nMarquez sa position d\'abord pour voir ensuite de combien il s\'est déplacé.\n\n") +
                    Loc.T("Le robot doit être ARMÉ pour que l\'ordre parte.\n\nContinuer ?"),
                    Loc.T("DorviVex — Essayer un mouvement"),
                    MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel) == MessageBoxResult.OK)
                hooks?.Send(r.Name, tag.Item1);
        };
        testMove.Children.Add(go);
        homeBtn.Content = Loc.T("↩ Revenir à sa marque");
        // ShowOffset enables or disables this button on each status refresh.
        homeBtn.Click += (_, _) =>
        {
            if (Cur is not { } r) return;
            if (MessageBox.Show(this,
                    Loc.T("Le robot va marcher droit vers sa marque, sans se retourner, puis reprendre l\'orientation qu\'il avait, en deux ou trois petites corrections au plus (1,5 m au plus).\n\n") +
                    Loc.T("Il doit être en MODE MARCHE (LT + RT + A à la manette). Dégagez le chemin et gardez la manette en main.\n\n") +
                    Loc.T("Le robot doit être ARMÉ pour que l\'ordre parte.\n\nContinuer ?"),
                    Loc.T("DorviVex — Revenir à sa marque"),
                    MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel) == MessageBoxResult.OK)
                hooks?.Send(r.Name, "HOME");
        };
        testMove.Children.Add(homeBtn);
        col.Children.Add(testMove);
        col.Children.Add(offset);
        col.Children.Add(new TextBlock
        {
            Foreground = Muted, FontSize = 11, TextWrapping = TextWrapping.Wrap,
            Text = Loc.T("Si un mouvement déplace le robot, mettez dans la timeline un bloc « Marquer sa position » au début du show ") +
                   Loc.T("et un bloc « Revenir à sa marque » après ce mouvement. La position vient de l\'odométrie : à quelques centimètres près."),
        });
        col.Children.Add(new TextBlock
        {
            Foreground = Muted, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0),
            Text = Loc.T("Sur le robot : le service DorviVex tourne sous systemd (journaux : journalctl -u dorvivex-robot -f). ") +
                   Loc.T("Les fichiers audio des blocs « Dire » lui sont envoyés automatiquement. ") +
                   Loc.T("Le décalage entre la voix du robot et la bouche d\'un masque se règle dans Salle → Masques LED…"),
        });
        page.Children.Add(col);
        Content = page;

        // Selecting row 0 fires SelectionChanged, which calls Select, since loading is false here.
        // With no robots, Select(-1) is called directly to disable the fields.
        Rebuild();
        if (list.Items.Count > 0) list.SelectedIndex = 0;
        else Select(-1);

        // The DispatcherTimer ticks on the UI thread, so RefreshStatus can touch the controls
        // directly. The Closed handler stops it.
        timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
        timer.Tick += (_, _) => RefreshStatus();
        timer.Start();
        Closed += (_, _) => timer.Stop();
        // Yes saves and lets the window close. No closes and discards the edits. Cancel sets
        // e.Cancel so the window stays open.
        Closing += (_, e) =>
        {
            if (!dirty || App.Studio) return;
            var r = MessageBox.Show(this, Loc.T("Modifications non enregistrées. Enregistrer ?"), "DorviVex — Robots", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (r == MessageBoxResult.Cancel) { e.Cancel = true; return; }
            if (r == MessageBoxResult.Yes) Save();
        };
    }

    /// <summary>Mouvements proposés à l'essai : boxes, danses, gestes, puis se lever et se préparer.
    /// Le dernier champ dit dans quelle position le robot doit être (« getup » : allongé).</summary>
    private static IEnumerable<(string Label, string Line, string Kind)> TestMoves()
    {
        // Fights and dances are both sent with the DANCE verb and differ only in catalog and
        // label. Gestures use GESTURE.
        foreach (var f in RobotCatalog.Fights)
            yield return (Loc.T("Boxe : ") + f.Label, "DANCE " + f.Key, "move");
        foreach (var d in RobotCatalog.Dances)
            yield return (Loc.T("Danse : ") + d.Label, "DANCE " + d.Key, "move");
        foreach (var g in RobotCatalog.Gestures)
            yield return (Loc.T("Geste : ") + g.Label, "GESTURE " + g.Key, "move");
        yield return (Loc.T("Se lever"), "GETUP", "getup");
        yield return (Loc.T("Préparer (prêt à bouger)"), "MODE prepare", "move");
    }

    /// <summary>
    /// Small muted caption placed above each field group.
    /// </summary>
    private static TextBlock Label(string text) => new() { Text = text, Foreground = Muted, FontSize = 11, Margin = new Thickness(0, 8, 0, 1) };

    /// <summary>
    /// Bounds-checked because SelectedIndex is -1 when nothing is selected.
    /// </summary>
    private RobotDecl? Cur => list.SelectedIndex >= 0 && list.SelectedIndex < robots.Count ? robots[list.SelectedIndex] : null;

    /// <summary>
    /// The comparison ignores case, and the first suffix tried is 2. With "K1" and "k1 2" present,
    /// Unique("K1") returns "K1 3".
    /// </summary>
    private string Unique(string basis)
    {
        string n = basis;
        int i = 1;
        while (robots.Any(x => x.Name.Equals(n, StringComparison.OrdinalIgnoreCase))) n = $"{basis} {++i}";
        return n;
    }

    private void Touch()
    {
        dirty = true;
        // The asterisk is added only once, however many edits follow.
        if (!Title.EndsWith('*')) Title += "*";
    }

    private void Save()
    {
        // The callback gets a new list holding the named robots, while this window keeps editing
        // the same entries.
        apply(robots.Where(r => r.Name.Length > 0).ToList());
        dirty = false;
        // TrimEnd removes every trailing asterisk, which restores the title set in the
        // constructor.
        Title = Title.TrimEnd('*');
    }

    private void Edit(Action<RobotDecl> edit, bool rename = false)
    {
        // Skips programmatic text changes from Select, and edits when no row is selected.
        if (loading || Cur is not { } r) return;
        edit(r);
        Touch();
        // The index is valid here because Cur returned a robot.
        if (rename && list.Items[list.SelectedIndex] is ListBoxItem item)
            item.Content = r.Name;
    }

    private void Rebuild()
    {
        // Clearing and refilling the items would otherwise fire SelectionChanged into Select.
        loading = true;
        list.Items.Clear();
        foreach (var r in robots) list.Items.Add(new ListBoxItem { Content = r.Name });
        loading = false;
    }

    private void Select(int i)
    {
        loading = true;
        // Any out-of-range index, -1 included, disables and empties all three fields.
        bool has = i >= 0 && i < robots.Count;
        rName.IsEnabled = rHost.IsEnabled = rPort.IsEnabled = has;
        rName.Text = has ? robots[i].Name : "";
        rHost.Text = has ? robots[i].Host ?? "" : "";
        // Raising loading stops these assignments from running the TextChanged edits and marking
        // the window dirty.
        rPort.Text = has ? robots[i].Port.ToString() : "";
        loading = false;
        // Updates the status panel at once instead of waiting for the next timer tick.
        RefreshStatus();
    }

    /// <summary>Écart du robot à sa marque, en phrase de régisseur.</summary>
    private void ShowOffset(RobotState st)
    {
        // Formats one signed distance. Cm(-12, "forward", "back") gives "12 cm back", and 0 gives
        // an empty string, which the Where below drops.
        static string Cm(int v, string plus, string minus)
            => v == 0 ? "" : Loc.T("{0} cm {1}", Math.Abs(v), v > 0 ? plus : minus);
        // Home stays disabled only while the robot reports HOME as its current task.
        homeBtn.IsEnabled = st.Busy != "HOME";
        // KnowsMark false gives a warning that the robot's service lacks test mode, whether or not
        // a mark exists.
        if (!st.KnowsMark)
        {
            offset.Text = Loc.T("Le service de ce robot ne connaît pas encore le mode test : demandez sa mise à jour au support.");
            offset.Foreground = Warn;
        }
        else if (st.FromMark is not (var dx, var dy, var dt))
        {
            offset.Text = Loc.T("Pas de marque : posez le robot sur sa marque et cliquez « Marquer sa position ».");
            offset.Foreground = Muted;
        }
        else
        {
            var parts = new[]
            {
                Cm(dx, Loc.T("en avant"), Loc.T("en arrière")),
                Cm(dy, Loc.T("à gauche"), Loc.T("à droite")),
                dt == 0 ? "" : Loc.T("tourné de {0}° {1}", Math.Abs(dt), dt > 0 ? Loc.T("à gauche") : Loc.T("à droite")),
            }.Where(p => p.Length > 0).ToList();
            // Any single component above 10 counts as far. For example dx=8 and dt=-15 read "8 cm
            // forward, turned 15° right", followed by the replace warning, in Warn colour. All
            // zeros read "On its mark" in Ok colour.
            bool far = Math.Abs(dx) > 10 || Math.Abs(dy) > 10 || Math.Abs(dt) > 10;
            offset.Text = (parts.Count == 0 ? Loc.T("Sur sa marque.") : Loc.T("Depuis sa marque : {0}.", string.Join(", ", parts)))
                          + (far ? Loc.T("  → à replacer avant la suite") : "");
            offset.Foreground = far ? Warn : Ok;
        }
    }

    private void RefreshStatus()
    {
        // With no selection, both texts are cleared and no state is requested.
        if (Cur is not { } r) { status.Text = "—"; status.Foreground = Muted; offset.Text = ""; return; }
        // A null hooks also yields null, so without hooks the robot is always reported as
        // undeclared.
        var st = hooks?.State(r.Name);
        // Cleared on every tick, so a disconnected robot shows no stale offset. ShowOffset fills
        // it again only while the robot is connected.
        offset.Text = "";
        if (st is null)
        {
            status.Text = Loc.T("Robot non déclaré dans la salle enregistrée : enregistrez d\'abord.");
            status.Foreground = Muted;
            return;
        }
        // ?? binds tighter than ?:, so a null hooks reads as disarmed.
        string arm = hooks?.IsArmed() ?? false ? Loc.T("ARMÉ") : Loc.T("désarmé");
        if (!st.Connected)
        {
            // A null Host means no announcement has arrived yet (muted). A known host that fails
            // to connect is an error (red) and shows LastError.
            status.Foreground = st.Host is null ? Muted : Bad;
            status.Text = st.Host is null
                ? Loc.T("En attente de l\'annonce du robot sur le réseau (UDP {0})…\nLe service dorvivex_robot.py tourne-t-il ? Même réseau que la régie ?", 5211)
                : Loc.T("Injoignable : {0}:{1}\n{2}", st.Host, st.Port, st.LastError);
            return;
        }
        ShowOffset(st);
        // Fallen is only checked against true, so null or false both show as Ok.
        status.Foreground = st.Fallen == true ? Bad : Ok;
        // The walking-mode note is appended only when idle is running and Mode is not exactly
        // "kWalking".
        string idle = !st.Idle ? Loc.T("veille arrêtée")
            : (st.IdleArms ? Loc.T("veille : tête + bras") : Loc.T("veille : tête"))
              + (st.Mode == "kWalking" ? "" : Loc.T(" (en attente du mode marche)"));
        // Lines: connection and simulation flag, then mode, battery and fallen marker, then task,
        // arm state and idle, then the last error if any.
        status.Text =
            Loc.T("Connecté {0}:{1}{2}\n", st.Host, st.Port, st.Simulated ? Loc.T("  (SIMULATION, sans SDK)") : "") +
            "Mode : " + (st.Mode.Length > 0 ? ModeName(st.Mode) : "?") + "   Batterie : " + (st.Battery is int bat ? bat + " %" : "?") +
            (st.Fallen == true ? "   ⚠ AU SOL" : "") + "\n" +
            $"{(st.Busy.Length > 0 ? "En cours : " + st.Busy : "Inactif")}   ·   {arm}   ·   {idle}" +
            (st.LastError.Length > 0 ? Loc.T("\nDernière erreur : {0}", st.LastError) : "");
    }

    /// <summary>
    /// Static brushes used by every RobotsWindow. Static initializers run before the first
    /// constructor, so the constructor can use them even though they are declared at the end.
    /// </summary>
    private static readonly Brush Fg = new SolidColorBrush(Color.FromRgb(232, 232, 238));
    private static readonly Brush Muted = new SolidColorBrush(Color.FromRgb(154, 154, 165));
    private static readonly Brush PanelBg = new SolidColorBrush(Color.FromRgb(30, 30, 34));
    private static readonly Brush Border1 = new SolidColorBrush(Color.FromRgb(58, 58, 68));
    private static readonly Brush Ok = new SolidColorBrush(Color.FromRgb(90, 209, 138));
    private static readonly Brush Bad = new SolidColorBrush(Color.FromRgb(224, 108, 108));
    private static readonly Brush Warn = new SolidColorBrush(Color.FromRgb(255, 159, 69));
}
