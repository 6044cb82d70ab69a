/*
 * Modal dialog for building a list of owned fixture models, each with a DMX mode, a quantity and a
 * group name, and turning that list into a new venue file. The constructor scans the fixture
 * library once into a sorted list of visible entries. Typing in the search box re-filters that
 * list, selecting a result fills the mode choices and the group name, and Add appends a Wanted
 * record. The wanted list is the shared state behind the "chosen" list box, the remove button and
 * the channel total. Create passes the list to Starter.BuildFromList, saves the result as JSON
 * under a file name not already on disk, and exposes that path through CreatedVenue.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Qlc;
using static DorviVex.Core.Starter;

namespace DorviVex.App;

/// <summary>Déclaration des projecteurs possédés.</summary>
public sealed class VenueWizard : Window
{
    private readonly string dataDir;
    private readonly List<FixtureLibrary.Entry> all;
    /// <summary>
    /// Rows of the chosen list box follow this list's order, so removal by SelectedIndex depends on
    /// RefreshChosen rebuilding the box after every change.
    /// </summary>
    private readonly List<Wanted> wanted = [];
    private readonly TextBox name, search;
    private readonly ListBox results;
    private readonly ComboBox mode;
    private readonly TextBox count, group;
    private readonly ListBox chosen;
    private readonly TextBlock info;

    /// <summary>
    /// Set only after a successful save, just before DialogResult becomes true; it stays null when
    /// the dialog is cancelled.
    /// </summary>
    public string? CreatedVenue { get; private set; }

    public VenueWizard(string dataDir, string libDir)
    {
        this.dataDir = dataDir;
        DmxUi.Dress(this, Loc.T("Déclarer mes projecteurs"), MainWindow.AppIcon);
        Width = 900; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Hidden entries are dropped and the rest sorted by key ignoring case, so search results
        // always appear in that order.
        all = FixtureLibrary.Scan(libDir).Where(e => !e.Hidden).OrderBy(e => e.Key, StringComparer.OrdinalIgnoreCase).ToList();

        var p = new StackPanel { Margin = new Thickness(20, 16, 20, 14) };
        p.Children.Add(new TextBlock { Text = Loc.T("Cherchez chaque modèle que vous possédez, indiquez combien vous en avez, puis « Ajouter ». DorviVex donne les adresses DMX (l'une après l'autre), crée un groupe par modèle et place les projecteurs dans une salle que vous ajusterez ensuite."), Foreground = DmxUi.Muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });

        var ip = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        ip.Children.Add(DmxUi.Caption(Loc.T("Nom de la salle")));
        name = new TextBox { Text = Loc.T("Ma salle"), Width = 300, Padding = new Thickness(3) }; ip.Children.Add(name);
        p.Children.Add(ip);

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var left = new StackPanel();
        left.Children.Add(DmxUi.Caption(Loc.T("Rechercher (marque, modèle, type)")));
        search = new TextBox { Padding = new Thickness(3) }; left.Children.Add(search);
        results = new ListBox { Height = 260, Margin = new Thickness(0, 6, 0, 0) }; left.Children.Add(results);
        grid.Children.Add(left);

        var right = new StackPanel(); Grid.SetColumn(right, 2);
        right.Children.Add(DmxUi.Caption(Loc.T("Mode DMX (réglé sur le projecteur)")));
        mode = new ComboBox { Width = 260, HorizontalAlignment = HorizontalAlignment.Left }; right.Children.Add(mode);
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        row.Children.Add(DmxUi.Caption(Loc.T("Combien ?")));
        count = new TextBox { Width = 50, Text = "4", Padding = new Thickness(3) }; row.Children.Add(count);
        right.Children.Add(row);
        right.Children.Add(new Label { Content = Loc.T("Nom du groupe"), Foreground = DmxUi.Muted, Padding = new Thickness(0, 10, 0, 2) });
        group = new TextBox { Width = 260, Padding = new Thickness(3), HorizontalAlignment = HorizontalAlignment.Left }; right.Children.Add(group);
        var add = new Button { Content = Loc.T("Ajouter ↓"), Padding = new Thickness(16, 4, 16, 4), Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        add.Click += (_, _) => Add();
        right.Children.Add(add);
        info = new TextBlock { Foreground = DmxUi.Muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) }; right.Children.Add(info);
        grid.Children.Add(right);
        p.Children.Add(grid);

        p.Children.Add(new Label { Content = Loc.T("Mes projecteurs"), Foreground = DmxUi.Fg, FontWeight = FontWeights.SemiBold, Padding = new Thickness(0, 14, 0, 4) });
        chosen = new ListBox { Height = 150 }; p.Children.Add(chosen);
        var rm = new Button { Content = Loc.T("Retirer"), Padding = new Thickness(12, 3, 12, 3), Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        // The selected index maps straight onto wanted because the box's items are projected from
        // wanted in the same order.
        rm.Click += (_, _) => { if (chosen.SelectedIndex >= 0) { wanted.RemoveAt(chosen.SelectedIndex); RefreshChosen(); } };
        p.Children.Add(rm);

        var bar = new DockPanel { Margin = new Thickness(0, 14, 0, 0), LastChildFill = false };
        var cancel = new Button { Content = Loc.T("Annuler"), Padding = new Thickness(14, 4, 14, 4) };
        cancel.Click += (_, _) => Close(); bar.Children.Add(cancel);
        var ok = new Button { Content = Loc.T("Créer la salle"), Padding = new Thickness(18, 4, 18, 4), FontWeight = FontWeights.SemiBold };
        ok.Click += (_, _) => Create(); DockPanel.SetDock(ok, Dock.Right); bar.Children.Add(ok);
        p.Children.Add(bar);

        Content = p;
        search.TextChanged += (_, _) => Filter();
        results.SelectionChanged += (_, _) => Picked();
        results.MouseDoubleClick += (_, _) => Add();
        // With an empty search there are no words, and All over no words is true, so the first
        // fill shows the whole library up to the display cap.
        Filter();
        Loaded += (_, _) => search.Focus();
    }

    /// <summary>
    /// Every space-separated word must occur, ignoring case, in the entry key joined with its type.
    /// Only the first 300 matches are listed, while the info line reports the full match count.
    /// </summary>
    private void Filter()
    {
        var words = search.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var shown = all.Where(e => words.All(w => (e.Key + " " + e.Def.Type).Contains(w, StringComparison.OrdinalIgnoreCase))).ToList();
        results.ItemsSource = shown.Take(300).Select(e => new ListBoxItem { Content = $"{e.Def.Manufacturer} — {e.Def.Model}   ·  {e.Def.Type}", Tag = e }).ToList();
        info.Text = Loc.T("{0} modèle(s) trouvé(s) sur {1}. Absent ? Importez-le ou créez-le dans Salle → Bibliothèque de projecteurs.", shown.Count, all.Count);
    }

    /// <summary>
    /// Null when nothing is selected or the selected item's tag is not a library entry.
    /// </summary>
    private FixtureLibrary.Entry? Current => (results.SelectedItem as ListBoxItem)?.Tag as FixtureLibrary.Entry;

    /// <summary>
    /// Each mode item's Tag holds the mode name that Add later stores. The first mode is
    /// preselected if the model has any. The group name is reset to the model on every selection,
    /// replacing anything typed.
    /// </summary>
    private void Picked()
    {
        if (Current is not { } e) return;
        mode.ItemsSource = e.Def.Modes.Select(m => new ComboBoxItem { Content = $"{m.Name} ({m.Channels.Count} {Loc.T("canaux")})", Tag = m.Name }).ToList();
        mode.SelectedIndex = e.Def.Modes.Count > 0 ? 0 : -1;
        group.Text = e.Def.Model;
    }

    private void Add()
    {
        // This also triggers when the chosen model has no modes, because then no mode item is
        // selected.
        if (Current is not { } e || mode.SelectedItem is not ComboBoxItem m) { info.Text = Loc.T("Choisissez d'abord un modèle dans la liste."); return; }
        // The quantity must parse as an integer from 1 to 200 inclusive; text like "4 " is
        // accepted after trimming.
        if (!int.TryParse(count.Text.Trim(), out var n) || n < 1 || n > 200) { info.Text = Loc.T("Nombre invalide (1 à 200)."); return; }
        // A blank group name falls back to the model name.
        var g = group.Text.Trim().Length > 0 ? group.Text.Trim() : e.Def.Model;
        wanted.Add(new Wanted(e.Def, (string)m.Tag, n, g));
        RefreshChosen();
    }

    private void RefreshChosen()
    {
        chosen.ItemsSource = wanted.Select(w => $"{w.Count} × {w.Def.Manufacturer} {w.Def.Model}  ({w.Mode})  →  {Loc.T("groupe")} « {w.Group} »").ToList();
        // Each line adds Count times the channel count of its mode, with an unknown mode or a
        // zero-channel mode counted as one channel per fixture. Example: 4 fixtures in a 7-channel
        // mode plus 2 in an unknown mode gives 28 + 2 = 30.
        var K = wanted.Sum(w => w.Count * Math.Max(1, w.Def.FindMode(w.Mode)?.Channels.Count ?? 1));
        info.Text = Loc.T("{0} projecteur(s), {1} canaux DMX au total.", wanted.Sum(w => w.Count), K);
    }

    private void Create()
    {
        if (wanted.Count == 0) { info.Text = Loc.T("Ajoutez au moins un projecteur."); return; }
        var n = name.Text.Trim().Length > 0 ? name.Text.Trim() : Loc.T("Ma salle");
        // The name is checked against existing venues before building, while the file-name
        // collision below is handled separately.
        if (MainWindow.FindVenuePathByName(dataDir, n) is not null)
        { MessageBox.Show(this, Loc.T("Une salle « {0} » existe déjà : choisissez un autre nom.", n), Title); return; }
        var venue = Starter.BuildFromList(n, wanted);
        var path = Path.Combine(dataDir, FixtureLibrary.Safe(n, "salle"));
        var bp = path + ".venue.json"; var i = 2;
        // If base.venue.json exists, "base (2).venue.json" is tried next, then " (3)" and so on
        // until an unused path is found.
        while (File.Exists(bp)) { bp = $"{path} ({i}).venue.json"; i++; }
        JsonStore.Save(bp, venue);
        AppLog.Info("salle", Loc.T("Salle « {0} » créée : {1} projecteurs, {2} univers", n, venue.Fixtures.Count, venue.Universes));
        // CreatedVenue is assigned before DialogResult, because setting DialogResult closes the
        // dialog and the caller then reads the path.
        CreatedVenue = bp; DialogResult = true;
    }
}
