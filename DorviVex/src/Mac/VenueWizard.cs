// Assistant « Déclarer mes projecteurs » (Mac, Avalonia, async).
// On choisit des modèles dans la bibliothèque (recherche, nombre, mode, groupe), puis la salle est créée
// avec ses projecteurs et enregistrée ; son chemin est rendu à l'appelant.
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Qlc;
using static DorviVex.Core.Starter;
using FixEntry = DorviVex.Core.Qlc.FixtureLibrary.Entry;

namespace DorviVex.Mac;

public sealed class VenueWizard : Window
{
    private readonly string dataDir, libDir;
    private readonly List<FixEntry> all;
    private List<FixEntry> hits = new();
    private readonly List<Wanted> wanted = new();

    private readonly TextBox name = new() { Width = 300 };
    private readonly TextBox search = new();
    private readonly ListBox results = new() { Height = 260 };
    private readonly ComboBox mode = new() { Width = 260, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly TextBox count = new() { Width = 60, Text = "4" };
    private readonly TextBox group = new() { Width = 260, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly ListBox chosen = new() { Height = 150 };
    private readonly TextBlock info = new() { Foreground = VenueUi.Muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
    private List<string> modeNames = new();

    /// <summary>Chemin du fichier de salle créée, ou null.</summary>
    public string? CreatedVenue { get; private set; }

    public static async System.Threading.Tasks.Task<string?> Run(Window owner, string dataDir, string? libDir = null)
    {
        var w = new VenueWizard(dataDir, libDir ?? System.IO.Path.Combine(dataDir, "fixtures"));
        await w.ShowDialog(owner);
        return w.CreatedVenue;
    }

    private static TextBlock Caption(string t) => new()
    { Text = t, Foreground = VenueUi.Muted, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };

    public VenueWizard(string dataDir, string libDir)
    {
        this.dataDir = dataDir; this.libDir = libDir;
        Title = Loc.T("Déclarer mes projecteurs");
        Width = 900; SizeToContent = SizeToContent.Height; CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; Background = MacDialogs.Back;

        all = FixtureLibrary.Scan(libDir).Where(e => !e.Hidden).OrderBy(e => e.Key, System.StringComparer.OrdinalIgnoreCase).ToList();

        var root = new StackPanel { Margin = new Thickness(20, 16, 20, 14) };
        root.Children.Add(new TextBlock
        {
            Text = Loc.T("Cherchez chaque modèle que vous possédez, indiquez combien vous en avez, puis « Ajouter ». DorviVex donne les adresses DMX (l'une après l'autre), crée un groupe par modèle et place les projecteurs dans une salle que vous ajusterez ensuite."),
            Foreground = VenueUi.Muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12)
        });
        var pr = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        pr.Children.Add(Caption(Loc.T("Nom de la salle")));
        name.Text = Loc.T("Ma salle");
        pr.Children.Add(name);
        root.Children.Add(pr);

        var find = new Grid { ColumnDefinitions = new ColumnDefinitions("1.2*,16,*") };
        // colonne gauche : recherche + résultats
        var left = new StackPanel();
        left.Children.Add(Caption(Loc.T("Rechercher (marque, modèle, type)")));
        left.Children.Add(search);
        results.Margin = new Thickness(0, 6, 0, 0);
        left.Children.Add(results);
        find.Children.Add(left);
        // colonne droite : options + Ajouter + récap
        var right = new StackPanel();
        Grid.SetColumn(right, 2);
        right.Children.Add(Caption(Loc.T("Mode DMX (réglé sur le projecteur)")));
        right.Children.Add(mode);
        var prow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        prow.Children.Add(Caption(Loc.T("Combien ?")));
        prow.Children.Add(count);
        right.Children.Add(prow);
        right.Children.Add(new TextBlock { Text = Loc.T("Nom du groupe"), Foreground = VenueUi.Muted, Margin = new Thickness(0, 10, 0, 2) });
        right.Children.Add(group);
        var add = new Button { Content = Loc.T("Ajouter ↓"), Padding = new Thickness(16, 4, 16, 4), Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        add.Click += (_, _) => Add();
        right.Children.Add(add);
        right.Children.Add(info);
        find.Children.Add(right);
        root.Children.Add(find);

        root.Children.Add(new TextBlock { Text = Loc.T("Mes projecteurs"), Foreground = VenueUi.Fg, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 14, 0, 4) });
        root.Children.Add(chosen);
        var rm = new Button { Content = Loc.T("Retirer"), Padding = new Thickness(12, 3, 12, 3), Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        // Removal uses the list's selected index directly as an index into wanted, so the two must
        // stay in the same order; RefreshChosen rebuilds the display from wanted right after,
        // which keeps them aligned.
        rm.Click += (_, _) => { if (chosen.SelectedIndex >= 0) { wanted.RemoveAt(chosen.SelectedIndex); RefreshChosen(); } };
        root.Children.Add(rm);

        var bar = new DockPanel { Margin = new Thickness(0, 14, 0, 0), LastChildFill = false };
        var cancel = new Button { Content = Loc.T("Annuler"), Padding = new Thickness(14, 4, 14, 4) };
        cancel.Click += (_, _) => Close();
        bar.Children.Add(cancel);
        var create = new Button { Content = Loc.T("Créer la salle"), Padding = new Thickness(18, 4, 18, 4), FontWeight = FontWeight.SemiBold };
        // The handler is async, so the window stays responsive while Create awaits message boxes;
        // the window closes only after a successful save.
        create.Click += async (_, _) => await Create();
        DockPanel.SetDock(create, Dock.Right);
        bar.Children.Add(create);
        root.Children.Add(bar);

        Content = root;
        // The search is re-run on every text change, so the results list and the count in info
        // always follow what is typed.
        search.TextChanging += (_, _) => Filter();
        results.SelectionChanged += (_, _) => Picked();
        // A double tap on a result adds it with the current mode, count and group, exactly as the
        // Add button does.
        results.DoubleTapped += (_, _) => Add();
        // The initial call with empty search text splits into no words, and All over no words is
        // true, so every library entry is listed until the user types.
        Filter();
        Opened += (_, _) => search.Focus();
    }

    /// <summary>
    /// A library entry is kept when every space-separated word occurs, case-insensitively, in its
    /// key followed by a space and its type. For example "par led" keeps an entry whose combined
    /// text contains both, in any order. Only the first 300 matches are shown, but info reports the
    /// full match count.
    /// </summary>
    private void Filter()
    {
        var words = (search.Text ?? "").Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        var h = all.Where(e => words.All(w => (e.Key + " " + e.Def.Type).Contains(w, System.StringComparison.OrdinalIgnoreCase))).ToList();
        hits = h.Take(300).ToList();
        results.ItemsSource = hits.Select(e => $"{e.Def.Manufacturer} — {e.Def.Model}   ·  {e.Def.Type}").ToList();
        info.Text = Loc.T("{0} modèle(s) trouvé(s) sur {1}. Absent ? Importez-le ou créez-le dans Salle → Bibliothèque de projecteurs.", h.Count, all.Count);
    }

    /// <summary>
    /// The bounds check returns null when the selection is empty or points past hits. This can
    /// happen if hits and the displayed list ever disagree.
    /// </summary>
    private FixEntry? Current => results.SelectedIndex >= 0 && results.SelectedIndex < hits.Count ? hits[results.SelectedIndex] : null;

    /// <summary>
    /// Loads the picked model's modes into the combo and its model name into the group box. If the
    /// selection is cleared, the previous modes and group text stay as they were.
    /// </summary>
    private void Picked()
    {
        var e = Current;
        if (e == null) return;
        // modeNames is kept parallel to the combo's labels, because the labels carry a channel
        // count and cannot be used as mode names.
        modeNames = e.Def.Modes.Select(m => m.Name).ToList();
        mode.ItemsSource = e.Def.Modes.Select(m => $"{m.Name} ({m.Channels.Count} {Loc.T("canaux")})").ToList();
        // A model with no modes leaves the combo at -1, which Add then rejects, so such a model
        // can never be added.
        mode.SelectedIndex = e.Def.Modes.Count > 0 ? 0 : -1;
        group.Text = e.Def.Model;
    }

    private void Add()
    {
        var e = Current;
        if (e == null || mode.SelectedIndex < 0 || mode.SelectedIndex >= modeNames.Count)
        { info.Text = Loc.T("Choisissez d'abord un modèle dans la liste."); return; }
        // The count must parse as an integer from 1 to 200. Text such as "0", "abc" or "250" shows
        // the message and adds nothing.
        if (!int.TryParse((count.Text ?? "").Trim(), out int n) || n < 1 || n > 200) { info.Text = Loc.T("Nombre invalide (1 à 200)."); return; }
        // A blank or whitespace-only group falls back to the model name, so every entry has a
        // non-empty group.
        string g = (group.Text ?? "").Trim().Length > 0 ? group.Text!.Trim() : e.Def.Model;
        wanted.Add(new Wanted(e.Def, modeNames[mode.SelectedIndex], n, g));
        RefreshChosen();
    }

    private void RefreshChosen()
    {
        chosen.ItemsSource = wanted.Select(w => $"{w.Count} × {w.Def.Manufacturer} {w.Def.Model}  ({w.Mode})  →  {Loc.T("groupe")} « {w.Group} »").ToList();
        // Each entry contributes its count times its mode's channel count, with a floor of 1 per
        // fixture, even when the mode is not found. Example: 4 × a 12-channel mode plus 2 × a mode
        // with no channels gives 48 + 2 = 50.
        int canaux = wanted.Sum(w => w.Count * System.Math.Max(1, w.Def.FindMode(w.Mode)?.Channels.Count ?? 1));
        info.Text = Loc.T("{0} projecteur(s), {1} canaux DMX au total.", wanted.Sum(w => w.Count), canaux);
    }

    private async System.Threading.Tasks.Task Create()
    {
        // Creation needs at least one entry. Otherwise the dialog stays open with a hint.
        if (wanted.Count == 0) { info.Text = Loc.T("Ajoutez au moins un projecteur."); return; }
        string nm = (name.Text ?? "").Trim().Length > 0 ? name.Text!.Trim() : Loc.T("Ma salle");
        // A venue name already known in dataDir is refused before anything is built or written.
        if (ShowSession.FindVenuePathByName(dataDir, nm) != null)
        { await MacDialogs.Info(this, Loc.T("Une salle « {0} » existe déjà : choisissez un autre nom.", nm), Title, MacIcon.Info); return; }

        var v = BuildFromList(nm, wanted);
        v.FixtureLibraries = [System.IO.Path.GetRelativePath(dataDir, libDir)];   // la bibliothèque où les modèles ont été choisis
        // The file name comes from FixtureLibrary.Safe applied to the venue name, with "salle"
        // passed as its second argument.
        string path = System.IO.Path.Combine(dataDir, FixtureLibrary.Safe(nm, "salle"));
        string fich = path + ".venue.json";
        // If "X.venue.json" exists, the loop tries "X (2).venue.json", then "X (3).venue.json",
        // and so on until a free name is found. This way an existing file is never overwritten.
        for (int x = 2; System.IO.File.Exists(fich); x++) fich = $"{path} ({x}).venue.json";
        // If saving throws, the error message is shown and the method returns. In that case
        // CreatedVenue stays null and the dialog remains open, so the user can retry.
        try { JsonStore.Save(fich, v, false); } catch (System.Exception ex) { await MacDialogs.Info(this, ex.Message, Title, MacIcon.Error); return; }
        AppLog.Info("salle", Loc.T("Salle « {0} » créée : {1} projecteurs, {2} univers", nm, v.Fixtures.Count, v.Universes));
        // CreatedVenue is set before Close, so Run reads the saved path once ShowDialog completes.
        // Closing by Cancel leaves it null.
        CreatedVenue = fich;
        Close();
    }
}
