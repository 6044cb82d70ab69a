/*
 * Edits a private copy of the loaded venue's robot list, and writes it back into the session only
 * when the user saves. The list, the name, host and port fields and the test buttons all act on
 * the robot selected in the list through Cur. A shared loading flag keeps programmatic updates to
 * the list and fields from being taken as user edits. A timer redraws the selected robot's live
 * link state from the session every 700 ms. On close, a prompt asks about unsaved changes, and
 * saving first checks that the session still points at the venue file the editor was opened on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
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
/// Editeur des robots de la salle : definir les robots que la timeline peut piloter (blocs
/// "Robot…"), les tester et suivre leur etat.
/// </summary>
public sealed class RobotsWindow : Window
{
    /// <summary>
    /// Read again on every send, refresh and save rather than kept, so the current session is
    /// always used and a closed show is seen as null.
    /// </summary>
    readonly Func<ShowSession?> session;
    /// <summary>
    /// Captured once at construction, so SameVenue can later tell whether another venue has been
    /// loaded since the editor opened.
    /// </summary>
    readonly string venuePath;   // file the robots were loaded from
    readonly string venueName;   // its name, for the messages

    /// <summary>
    /// Deep copy of the venue's robots: edits stay here until Save hands the non-empty names to
    /// ApplyRobots, so closing without saving leaves the venue unchanged.
    /// </summary>
    readonly List<RobotDecl> robots;
    readonly ListBox list;
    readonly TextBox rName = new(), rHost = new();
    readonly TextBox rPort = new() { MinWidth = 60 };   // TCP du service du robot (5210 par defaut)
    readonly TextBlock status = new() { TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 12 };
    readonly TextBlock offset = new() { TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 13, Margin = new Thickness(0, 4, 0, 4) };
    readonly Button homeBtn = new() { Padding = new Thickness(10, 2), Margin = new Thickness(0, 0, 6, 4) };
    readonly ComboBox moveBox = new() { MinWidth = 230, Margin = new Thickness(0, 0, 6, 4) };
    /// <summary>
    /// Built once from TestMoves; moveBox shows only the labels, so an index in moveBox is an index
    /// in this list.
    /// </summary>
    readonly List<(string Label, string Line, string Kind)> moves;    // Kind : move, getup
    readonly DispatcherTimer timer;
    /// <summary>
    /// loading is true while code fills the list or fields, so the change handlers skip their work;
    /// dirty marks unsaved edits; closingConfirmed lets the second Close pass through the Closing
    /// handler.
    /// </summary>
    bool loading, dirty, closingConfirmed;

    static readonly Avalonia.Media.IBrush Muted = new SolidColorBrush(Color.FromRgb(154, 154, 165));
    static readonly Avalonia.Media.IBrush PanelBg = new SolidColorBrush(Color.FromRgb(38, 38, 44));
    static readonly Avalonia.Media.IBrush Border1 = new SolidColorBrush(Color.FromRgb(58, 58, 68));
    static readonly Avalonia.Media.IBrush Ok = new SolidColorBrush(Color.FromRgb(90, 209, 138));
    static readonly Avalonia.Media.IBrush Bad = new SolidColorBrush(Color.FromRgb(224, 108, 108));
    static readonly Avalonia.Media.IBrush Warn = new SolidColorBrush(Color.FromRgb(255, 159, 69));

    /// <summary>Nom d'un mode sans son préfixe « k » (kWalking → Walking).</summary>
    public static string ModeName(string mode)
        => mode.Length > 1 && mode[0] == 'k' && char.IsUpper(mode[1]) ? mode[1..] : mode;

    public RobotsWindow(Func<ShowSession?> session)
    {
        this.session = session;
        // The window needs a loaded show to read the venue path and robots from, and throws at
        // construction otherwise.
        var s = session() ?? throw new InvalidOperationException("no show");
        venuePath = s.VenuePath;
        venueName = s.Patch.Venue.Name;
        robots = JsonStore.Clone(s.Patch.Venue.Robots);
        Title = Loc.T("DorviVex {0} — Robots : {1}", AppInfo.Version, venueName);
        Width = 560; Height = 720;
        Background = new SolidColorBrush(Color.FromRgb(30, 30, 36));

        list = new ListBox { Height = 110 };
        moves = TestMoves().ToList();

        // root : boutons en bas, contenu scrollable
        var root = new DockPanel { Margin = new Thickness(12) };

        var footer = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        var cancel = new Button { Content = Loc.T("Fermer"), Padding = new Thickness(14, 4), Margin = new Thickness(8, 0, 0, 0) };
        var save = new Button { Content = Loc.T("Enregistrer"), Padding = new Thickness(14, 4), FontWeight = FontWeight.SemiBold };
        cancel.Click += (_, _) => Close();
        // The result of Save is ignored here, because a failed save has already shown its own
        // message.
        save.Click += async (_, _) => await Save();
        DockPanel.SetDock(cancel, Dock.Right);
        DockPanel.SetDock(save, Dock.Right);
        footer.Children.Add(cancel);
        footer.Children.Add(save);
        footer.Children.Add(new TextBlock { Text = Loc.T("Les blocs « Robot… » de la timeline visent ces noms. Rien ne part vers un robot tant qu'il n'est pas ARMÉ."), Foreground = Muted, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        var p = new StackPanel();

        // rangée boutons listes
        var listRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
        var add = new Button { Content = Loc.T("+ Robot"), Padding = new Thickness(8, 2) };
        // Setting SelectedIndex after Rebuild fires SelectionChanged with loading false, so Select
        // fills the fields for the new robot; Unique gives "K1", then "K1 2", "K1 3" and so on.
        add.Click += (_, _) => { robots.Add(new RobotDecl { Name = Unique("K1") }); Touch(); Rebuild(); list.SelectedIndex = robots.Count - 1; };
        var del = new Button { Content = Loc.T("− Supprimer"), Padding = new Thickness(8, 2), Margin = new Thickness(4, 0, 0, 0) };
        del.Click += (_, _) =>
        {
            int i = list.SelectedIndex;
            if (i < 0 || i >= robots.Count) return;
            robots.RemoveAt(i); Touch(); Rebuild();
            // Keeps the selection at the same place, or moves it to the new last robot: removing
            // index 2 of 3 selects index 1. With no robots left, Select(-1) is called directly to
            // clear and disable the fields.
            if (robots.Count > 0) list.SelectedIndex = Math.Min(i, robots.Count - 1);
            else Select(-1);
        };
        listRow.Children.Add(add);
        listRow.Children.Add(del);
        p.Children.Add(listRow);

        list.Background = PanelBg;
        list.BorderBrush = Border1;
        list.BorderThickness = new Thickness(1);
        // Ignored while loading, because replacing ItemsSource in Rebuild also changes the
        // selection.
        list.SelectionChanged += (_, _) => { if (!loading) Select(list.SelectedIndex); };
        p.Children.Add(list);

        p.Children.Add(Label(Loc.T("Nom (celui des blocs de la timeline)")));
        // Only renames rebuild the list, because the list shows names.
        rName.TextChanged += (_, _) => Edit(r => r.Name = (rName.Text ?? "").Trim(), rename: true);
        p.Children.Add(rName);
        p.Children.Add(Label(Loc.T("Adresse IP — vide = trouvée automatiquement (le robot s'annonce toutes les 2 s)")));
        var addrRow = new DockPanel();
        ToolTip.SetTip(rPort, Loc.T("Port TCP du service (5210 par défaut)"));
        // Only a positive integer is stored. Any other text leaves the previous port in the robot,
        // even though the field still shows that text.
        rPort.TextChanged += (_, _) => Edit(r => { if (int.TryParse((rPort.Text ?? "").Trim(), out int v) && v > 0) r.Port = v; });
        var portLabel = new TextBlock { Text = Loc.T(" port "), Foreground = Muted, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 4, 0) };
        DockPanel.SetDock(rPort, Dock.Right);
        DockPanel.SetDock(portLabel, Dock.Right);
        addrRow.Children.Add(rPort);
        addrRow.Children.Add(portLabel);
        // A blank or whitespace-only host is stored as null, which the label above describes as
        // automatic discovery.
        rHost.TextChanged += (_, _) => Edit(r => r.Host = (rHost.Text ?? "").Trim().Length > 0 ? (rHost.Text ?? "").Trim() : null);
        addrRow.Children.Add(rHost);
        p.Children.Add(addrRow);

        p.Children.Add(Label(Loc.T("État")));
        p.Children.Add(new Border { Background = PanelBg, BorderBrush = Border1, BorderThickness = new Thickness(1), Padding = new Thickness(8, 6), MinHeight = 76, Child = status });

        var test = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        // Adds a test button that sends its line to the robot selected at click time, with no
        // confirmation. danger only changes the colours.
        void Band(string text, string line, string? tip = null, bool danger = false)
        {
            var b = new Button { Content = text, Padding = new Thickness(10, 2), Margin = new Thickness(0, 0, 6, 4) };
            if (tip != null) ToolTip.SetTip(b, tip);
            if (danger)
            {
                b.Background = new SolidColorBrush(Color.FromRgb(58, 20, 20));
                b.Foreground = new SolidColorBrush(Color.FromRgb(240, 149, 149));
            }
            b.Click += (_, _) => { var r = Cur; if (r != null) Send(r.Name, line); };
            test.Children.Add(b);
        }

        // Same as Band, but the line is sent only if the user presses OK in ConfirmMove.
        void Confirm(string text, string line, string title, string question, string? tip = null)
        {
            var b = new Button { Content = text, Padding = new Thickness(10, 2), Margin = new Thickness(0, 0, 6, 4) };
            if (tip != null) ToolTip.SetTip(b, tip);
            b.Click += async (_, _) =>
            {
                var r = Cur; if (r == null) return;
                if (await ConfirmMove(this, question, title)) Send(r.Name, line);
            };
            test.Children.Add(b);
        }

        Band(Loc.T("Tester la liaison"), "PING");
        Confirm(Loc.T("STAND — mettre debout"), "MODE prepare", Loc.T("DorviVex — Mettre le robot debout"),
            Loc.T("Le robot va se RAIDIR et prendre la position debout.\n\n")
            + Loc.T("Avant de continuer :\n")
            + Loc.T("  •  posez-le au sol, pieds à plat, ou tenez-le par la poignée du dos ;\n")
            + Loc.T("  •  dégagez 2 m autour de lui, sol dur et plat ;\n")
            + Loc.T("  •  gardez la manette en main : LT + BACK le remet en amorti.\n\n")
            + Loc.T("Il tient sa posture mais ne rattrape PAS un déséquilibre : c'est le mode marche ")
            + Loc.T("(LT + RT + A) qui le fait.\n\n")
            + Loc.T("Le robot doit être ARMÉ pour que l'ordre parte.\n\nContinuer ?"),
            Loc.T("Passe le robot en mode debout (PREP). Demande confirmation."));

        Band(Loc.T("Couper le son"), "SOUNDSTOP");
        // STOP goes through Band, so it is sent at once with no confirmation.
        Band("STOP", "STOP", Loc.T("Arrêt immédiat du mouvement et du son (passe même désarmé)."), danger: true);
        p.Children.Add(test);

        p.Children.Add(Label(Loc.T("Mode test : essayer un mouvement et voir s'il déplace le robot")));
        var testRow = new WrapPanel();
        var mark = new Button { Content = Loc.T("📍 Marquer sa position"), Padding = new Thickness(10, 2), Margin = new Thickness(0, 0, 6, 4) };
        ToolTip.SetTip(mark, Loc.T("Le robot retient l'endroit où il se tient (sa marque sur scène). Ne le fait pas bouger."));
        mark.Click += (_, _) => { var r = Cur; if (r != null) Send(r.Name, "MARK"); };
        testRow.Children.Add(mark);
        // Index 0 is selected from the start, so "Essayer" always has a move unless the catalogs
        // and the fixed entries were all empty.
        moveBox.ItemsSource = moves.Select(m => m.Label).ToList();
        moveBox.SelectedIndex = 0;
        testRow.Children.Add(moveBox);
        var go = new Button { Content = Loc.T("▶ Essayer"), Padding = new Thickness(10, 2), Margin = new Thickness(0, 0, 6, 4) };
        go.Click += async (_, _) =>
        {
            var r = Cur;
            if (r == null || moveBox.SelectedIndex < 0 || moveBox.SelectedIndex >= moves.Count) return;
            // kind only changes one line of the warning: "getup" asks for the robot to be lying
            // down, any other kind asks for it to be standing.
            var (label, line, kind) = moves[moveBox.SelectedIndex];
            if (await ConfirmMove(this,
                Loc.T("Le robot va faire : {0}.\n\n", label)
                + Loc.T("Avant de continuer :\n")
                + Loc.T("  •  dégagez 2 m autour de lui, sol dur et plat, personne à portée de ses pieds ;\n")
                + Loc.T("  •  gardez la manette en main : LT + BACK le remet en amorti ;\n")
                + (kind == "getup"
                    ? Loc.T("  •  il doit être allongé (sur le dos ou sur le ventre).\n")
                    : Loc.T("  •  il doit être debout, en mode marche ou préparé.\n"))
                + Loc.T("\nMarquez sa position d'abord pour voir ensuite de combien il s'est déplacé.\n\n")
                + Loc.T("Le robot doit être ARMÉ pour que l'ordre parte.\n\nContinuer ?"),
                Loc.T("DorviVex — Essayer un mouvement"))) Send(r.Name, line);
        };
        testRow.Children.Add(go);
        homeBtn.Content = Loc.T("↩ Revenir à sa marque");
        // Kept in a field because ShowOffset disables it while the robot reports Busy as "HOME".
        homeBtn.Click += async (_, _) =>
        {
            var r = Cur;
            if (r == null) return;
            if (await ConfirmMove(this,
                Loc.T("Le robot va marcher droit vers sa marque, sans se retourner, puis reprendre l'orientation qu'il avait, en deux ou trois petites corrections au plus (1,5 m au plus).\n\n")
                + Loc.T("Il doit être en MODE MARCHE (LT + RT + A à la manette). Dégagez le chemin et gardez la manette en main.\n\n")
                + Loc.T("Le robot doit être ARMÉ pour que l'ordre parte.\n\nContinuer ?"),
                Loc.T("DorviVex — Revenir à sa marque")))
                Send(r.Name, "HOME");
        };
        testRow.Children.Add(homeBtn);
        p.Children.Add(testRow);
        p.Children.Add(offset);
        p.Children.Add(new TextBlock
        {
            Foreground = Muted, FontSize = 11, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Text = Loc.T("Si un mouvement déplace le robot, mettez dans la timeline un bloc « Marquer sa position » au début du show ")
                 + Loc.T("et un bloc « Revenir à sa marque » après ce mouvement. La position vient de l'odométrie : à quelques centimètres près.")
        });

        p.Children.Add(new TextBlock
        {
            Foreground = Muted, FontSize = 11, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
            Text = Loc.T("Sur le robot : le service DorviVex tourne sous systemd (journaux : journalctl -u dorvivex-robot -f). ")
                 + Loc.T("Les fichiers audio des blocs « Dire » lui sont envoyés automatiquement. ")
                 + Loc.T("Le décalage entre la voix du robot et la bouche d'un masque se règle dans Salle → Masques LED…")
        });

        root.Children.Add(new ScrollViewer { Content = p });
        Content = root;

        // Rebuild runs with loading set, so the first selection is made afterwards: index 0 fires
        // SelectionChanged, and an empty list gets Select(-1) directly.
        Rebuild();
        if (robots.Count > 0) list.SelectedIndex = 0;
        else Select(-1);

        timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
        timer.Tick += (_, _) => RefreshStatus();
        timer.Start();
        // The timer is stopped on Closed, so RefreshStatus no longer runs once the window is gone.
        Closed += (_, _) => timer.Stop();

        // Closing cannot await, so the close is always cancelled first and then redone by calling
        // Close again, with closingConfirmed set so this handler lets it through.
        Closing += async (_, e) =>
        {
            if (closingConfirmed || !dirty) return;
            e.Cancel = true;
            var answer = await MacDialogs.Ask3(this, Loc.T("Modifications non enregistrées. Enregistrer ?"), "DorviVex — Robots",
                MacIcon.Question);
            // A null answer from Ask3 keeps the window open. true saves and stays open if Save
            // fails. false closes without saving.
            if (answer == null) return;
            if (answer == true && !await Save()) return;
            closingConfirmed = true;
            Close();
        };
    }

    /// <summary>
    /// With no session, or a session without Robots, the line is dropped without any error.
    /// </summary>
    void Send(string robot, string line) => session()?.Robots?.Send(robot, line);

    /// <summary>Mouvements proposés en mode test.</summary>
    static IEnumerable<(string Label, string Line, string Kind)> TestMoves()
    {
        // les boxes d'abord
        foreach (var c in RobotCatalog.Fights)
            yield return (Loc.T("Boxe : ") + c.Label, "DANCE " + c.Key, "move");
        // The order here is the order in moveBox: fights, dances, gestures, then getting up and
        // prepare. Fights and dances both send DANCE with their catalog key.
        foreach (var c in RobotCatalog.Dances)
            yield return (Loc.T("Danse : ") + c.Label, "DANCE " + c.Key, "move");
        foreach (var c in RobotCatalog.Gestures)
            yield return (Loc.T("Geste : ") + c.Label, "GESTURE " + c.Key, "move");
        yield return (Loc.T("Se lever"), "GETUP", "getup");
        yield return (Loc.T("Préparer (prêt à bouger)"), "MODE prepare", "move");
    }

    /// <summary>Confirmation avant un ordre de bouger le robot : OK/Annuler, Annuler par
    /// défaut (Entrée et Échap annulent).</summary>
    public static async Task<bool> ConfirmMove(Window owner, string text, string title)
    {
        var win = new Window { Title = title, SizeToContent = SizeToContent.WidthAndHeight, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = MacDialogs.Back };
        // Stays false unless OK is clicked, so Cancel, Escape, Enter and closing the dialog from
        // its title bar all answer no.
        bool answer = false;
        var ok = new Button { Content = Loc.T("OK"), MinWidth = 90, HorizontalContentAlignment = HorizontalAlignment.Center };
        // IsDefault and IsCancel both on Cancel, so Enter and Escape choose it by default.
        var cancel = new Button { Content = Loc.T("Annuler"), MinWidth = 90, IsDefault = true, IsCancel = true, HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center };
        ok.Click += (_, _) => { answer = true; win.Close(); };
        cancel.Click += (_, _) => win.Close();
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
        row.Children.Add(ok);
        row.Children.Add(cancel);

        var body = new DockPanel();
        var warn = new TextBlock { Text = "⚠", FontSize = 26, Foreground = Avalonia.Media.Brushes.Orange, Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Top };
        DockPanel.SetDock(warn, Dock.Left);
        body.Children.Add(warn);
        body.Children.Add(new SelectableTextBlock { Text = text, TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 14 });

        var panel = new StackPanel { Margin = new Thickness(20), Spacing = 16, MaxWidth = 560 };
        panel.Children.Add(body);
        panel.Children.Add(row);
        win.Content = panel;
        win.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) win.Close(); };
        // Focus starts on Cancel, so a stray keypress does not confirm the move.
        win.Opened += (_, _) => cancel.Focus();
        await win.ShowDialog(owner);
        return answer;
    }

    static TextBlock Label(string text) => new() { Text = text, Foreground = Muted, FontSize = 11, Margin = new Thickness(0, 8, 0, 1) };

    /// <summary>
    /// Null when nothing is selected or the index is past the end of robots, for example for a
    /// moment after a delete.
    /// </summary>
    RobotDecl? Cur =>
        list.SelectedIndex >= 0 && list.SelectedIndex < robots.Count ? robots[list.SelectedIndex] : null;

    /// <summary>
    /// The name check ignores case. n starts at 1 and is pre-incremented, so the first suffix tried
    /// is 2: with "K1" and "k1 2" taken, the result is "K1 3".
    /// </summary>
    string Unique(string basis)
    {
        string name = basis; int n = 1;
        while (robots.Any(r => r.Name.Equals(name, StringComparison.OrdinalIgnoreCase))) name = $"{basis} {++n}";
        return name;
    }

    /// <summary>
    /// Adds the asterisk only once, so repeated edits do not stack them.
    /// </summary>
    void Touch() { dirty = true; if (!(Title ?? "").EndsWith('*')) Title += "*"; }

    /// <summary>
    /// Returns true only when the robots were really applied to the session. The Closing handler
    /// relies on this to decide whether the window may close.
    /// </summary>
    async Task<bool> Save()
    {
        var s = session();
        if (s == null) return false;
        if (!await SameVenue(this, s, venuePath, venueName)) return false;
        try
        {
            // Robots with an empty name are left out of what is applied, but stay in the editor's
            // own list.
            s.ApplyRobots(robots.Where(r => r.Name.Length > 0).ToList());
        }
        catch (Exception e)
        {
            await MacDialogs.Info(this, e.Message, "DorviVex — Robots", MacIcon.Error);
            return false;
        }
        dirty = false;
        // Removes every trailing asterisk and clears dirty only after the apply has succeeded.
        Title = (Title ?? "").TrimEnd('*');
        return true;
    }

    /// <summary>Vrai si le show charge pointe toujours sur le meme fichier de salle que l'editeur.
    /// Sinon on n'ecrit pas : sauvegarder consisterait alors a ecraser la salle actuelle.</summary>
    public static async Task<bool> SameVenue(Window owner, ShowSession s, string editedPath, string roomName)
    {
        // Both paths are made full paths and compared without regard to case. Two empty paths both
        // give "", so they count as the same venue.
        if (string.Equals(Norm(editedPath), Norm(s.VenuePath), StringComparison.OrdinalIgnoreCase))
            return true;
        await MacDialogs.Info(owner,
            Loc.T("Cet éditeur concerne la salle « {0} », qui n'est plus la salle chargée : ses modifications n'ont pas été enregistrées, pour ne pas écraser la salle actuelle. Rechargez « {0} » (Salle → Changer de salle), puis rouvrez l'éditeur.", roomName),
            "DorviVex", MacIcon.Warning);
        return false;
    }

    internal static string Norm(string? p)
        => string.IsNullOrEmpty(p) ? "" : Path.GetFullPath(p);

    /// <summary>
    /// The robot is serialized before and after the change, so a field set to its current value,
    /// such as a TextChanged with the same port, neither marks the editor dirty nor rebuilds the
    /// list.
    /// </summary>
    void Edit(Action<RobotDecl> edit, bool rename = false)
    {
        // Select writes into the fields with loading set, so filling the fields does not write
        // back into the robot or mark an edit.
        if (loading) return;
        var r = Cur;
        if (r == null) return;
        string before = JsonSerializer.Serialize(r);
        edit(r);
        if (JsonSerializer.Serialize(r) == before) return;
        Touch();
        if (rename)
        {
            int i = list.SelectedIndex;
            // Replacing ItemsSource loses the selection, so the index is restored with loading set
            // to keep SelectionChanged from calling Select, which would rewrite the name field
            // while it is being typed in.
            Rebuild();
            loading = true;
            list.SelectedIndex = i;
            loading = false;
        }
    }

    void Rebuild()
    {
        loading = true;
        list.ItemsSource = robots.Select(r => r.Name).ToList();
        loading = false;
    }

    /// <summary>
    /// An index out of range, such as -1, empties the three fields and disables them, so Edit has
    /// no robot to change.
    /// </summary>
    void Select(int i)
    {
        loading = true;
        bool has = i >= 0 && i < robots.Count;
        rName.IsEnabled = rHost.IsEnabled = rPort.IsEnabled = has;
        rName.Text = has ? robots[i].Name : "";
        rHost.Text = has ? robots[i].Host ?? "" : "";
        rPort.Text = has ? robots[i].Port.ToString() : "";
        loading = false;
        // Redraws the state panel at once rather than waiting up to one timer tick.
        RefreshStatus();
    }

    void ShowOffset(RobotState st)
    {
        // Returns an empty string for zero, so parts that did not move are dropped: Cm(-7, ahead,
        // behind) gives "7 cm" followed by the behind word.
        static string Cm(int v, string plus, string minus) =>
            v == 0 ? "" : Loc.T("{0} cm {1}", Math.Abs(v), v > 0 ? plus : minus);
        // pas de nouveau retour tant que le robot revient à sa marque
        homeBtn.IsEnabled = st.Busy != "HOME";
        // A robot whose service does not report mark support gets a warning in place of the
        // offset.
        if (!st.KnowsMark)
        {
            offset.Text = Loc.T("Le service de ce robot ne connaît pas encore le mode test : demandez sa mise à jour au support.");
            offset.Foreground = Warn;
            return;
        }
        // FromMark must hold three integers: forward and left in cm, and turn in degrees, positive
        // to the left. Null means no mark has been set yet.
        if (st.FromMark is not (int dx, int dy, int dyaw))
        {
            offset.Text = Loc.T("Pas de marque : posez le robot sur sa marque et cliquez « Marquer sa position ».");
            offset.Foreground = Muted;
            return;
        }
        var parts = new[]
        {
            Cm(dx, Loc.T("en avant"), Loc.T("en arrière")),
            Cm(dy, Loc.T("à gauche"), Loc.T("à droite")),
            dyaw == 0 ? "" : Loc.T("tourné de {0}° {1}", Math.Abs(dyaw), dyaw > 0 ? Loc.T("à gauche") : Loc.T("à droite"))
        }.Where(p => p.Length > 0).ToList();
        // plus de 10 cm ou 10° d'écart : à replacer
        bool drifted = Math.Abs(dx) > 10 || Math.Abs(dy) > 10 || Math.Abs(dyaw) > 10;
        // When all three values are zero the list is empty, so the text reads as on the mark and
        // is shown in green.
        offset.Text = (parts.Count == 0 ? Loc.T("Sur sa marque.") : Loc.T("Depuis sa marque : {0}.", string.Join(", ", parts)))
            + (drifted ? Loc.T("  → à replacer avant la suite") : "");
        offset.Foreground = drifted ? Warn : Ok;
    }

    /// <summary>
    /// Called by the timer and by Select. ShowOffset runs only for a connected robot, so when the
    /// link is down the offset text is cleared and the home button keeps its last state.
    /// </summary>
    void RefreshStatus()
    {
        var r = Cur;
        if (r == null) { status.Text = "—"; status.Foreground = Muted; offset.Text = ""; return; }
        var s = session();
        // The state is looked up by name in the session, so a robot added or renamed here has no
        // state until the list is saved.
        var st = s?.Robots?.StateOf(r.Name);
        offset.Text = "";
        if (st == null)
        {
            // NoDevices is checked first, so with devices turned off every robot gets that
            // message, whether it was saved or not.
            status.Text = ShowSession.NoDevices
                ? Loc.T("Appareils de scène désactivés (--no-devices) : aucun robot n'est contacté.")
                : Loc.T("Robot non déclaré dans la salle enregistrée : enregistrez d'abord.");
            status.Foreground = Muted;
            return;
        }
        // Arming is read from the session for all robots, and the text only shows it.
        string armed = s?.RobotsArmed == true ? Loc.T("ARMÉ") : Loc.T("désarmé");
        if (!st.Connected)
        {
            // No host yet means the robot has not announced itself, which is shown muted. A known
            // host that cannot be reached is shown in red with its last error.
            status.Foreground = st.Host == null ? Muted : Bad;
            status.Text = st.Host == null
                ? Loc.T("En attente de l'annonce du robot sur le réseau (UDP {0})…\nLe service dorvivex_robot.py tourne-t-il ? Même réseau que la régie ?", RobotHub.BeaconPort)
                : Loc.T("Injoignable : {0}:{1}\n{2}", st.Host, st.Port, st.LastError);
            return;
        }
        ShowOffset(st);
        // Only Fallen == true turns the text red; false or null stays green.
        status.Foreground = st.Fallen == true ? Bad : Ok;
        // The idle text adds a waiting note whenever the mode is anything other than kWalking,
        // including an empty mode.
        string idle = st.Idle
            ? (st.IdleArms ? Loc.T("veille : tête + bras") : Loc.T("veille : tête"))
              + (st.Mode == "kWalking" ? "" : Loc.T(" (en attente du mode marche)"))
            : Loc.T("veille arrêtée");
        // An empty mode shows "?", a missing battery value shows "?", and an empty Busy reads as
        // "Inactif". The last error line is added only when there is one.
        status.Text = Loc.T("Connecté {0}:{1}{2}\n", st.Host, st.Port, st.Simulated ? Loc.T("  (SIMULATION, sans SDK)") : "")
            + "Mode : " + (st.Mode.Length > 0 ? ModeName(st.Mode) : "?") + "   Batterie : " + (st.Battery is int battery ? battery + " %" : "?")
            + (st.Fallen == true ? "   ⚠ AU SOL" : "") + "\n"
            + $"{(st.Busy.Length > 0 ? "En cours : " + st.Busy : "Inactif")}   ·   {armed}   ·   {idle}"
            + (st.LastError.Length > 0 ? Loc.T("\nDernière erreur : {0}", st.LastError) : "");
    }
}
