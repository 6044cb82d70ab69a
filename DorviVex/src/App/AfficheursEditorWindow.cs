/*
 * A window for editing the list of backstage display zones and, for each zone, an optional screen
 * layout (HDMI frame size, visible crop, mirror, hidden bar). The constructor copies the given
 * names and layouts into a name list and a case-insensitive dictionary keyed by zone name. Every
 * edit marks the window dirty through Touch and pushes the current layouts to the preview
 * callback. Save hands the non-empty names and their layouts to the apply callback. The loading
 * flag keeps handlers quiet while Rebuild and Select fill the controls, and a one-second timer
 * refreshes the connection status.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DorviVex.Core;
using DorviVex.Core.Files;

namespace DorviVex.App;

/// <summary>
/// Registry of zone screens: display labels and the local URL to open in the
/// browser of each backstage display (tablet, TV dongle, second screen).
/// The pages are served by the embedded CallboardServer. Changes are previewed
/// live while the window is open; closing invokes the revert callback.
/// </summary>
public sealed class AfficheursEditorWindow : Window
{
    private static readonly Brush Fg = new SolidColorBrush(Color.FromRgb(232, 232, 238));
    private static readonly Brush Muted = new SolidColorBrush(Color.FromRgb(154, 154, 165));
    private static readonly Brush PanelBg = new SolidColorBrush(Color.FromRgb(30, 30, 34));
    private static readonly Brush Border1 = new SolidColorBrush(Color.FromRgb(58, 58, 68));
    private static readonly Brush Ok = new SolidColorBrush(Color.FromRgb(90, 209, 138));

    /// <summary>
    /// Row order of the list box: item index i always shows names[i], so every handler reads the
    /// selected index as an index into this list.
    /// </summary>
    private readonly List<string> names;
    /// <summary>
    /// Holds only zones whose layout was loaded or edited to something non-default; LayoutEdited
    /// removes an entry once it is back to defaults with no Extra.
    /// </summary>
    private readonly Dictionary<string, MonitorLayout> layouts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Action<List<string>, List<MonitorLayout>> apply;
    private readonly Action<List<MonitorLayout>, string?> preview;
    private readonly Func<IReadOnlyList<string>> connectedZones;
    private readonly string baseUrl;

    private readonly ListBox list = new();
    private readonly TextBox nameBox = new();
    private readonly TextBox urlBox = new() { IsReadOnly = true };
    private readonly TextBox frameW = new(), frameH = new(), zx = new(), zy = new(), zw = new(), zh = new();
    private readonly CheckBox mirror = new(), hideBar = new(), pattern = new();
    private readonly TextBlock status = new() { FontSize = 11, Margin = new Thickness(0, 6, 0, 0) };
    private readonly StackPanel layoutPanel = new();
    /// <summary>
    /// loading is raised while controls are filled by code, so TextChanged, Click and
    /// SelectionChanged handlers do not treat that as a user edit. dirty drives the save prompt on
    /// closing.
    /// </summary>
    private bool loading, dirty;
    // Layout of the selected zone while its name equals another zone's name.
    private MonitorLayout? parked;

    public AfficheursEditorWindow(IEnumerable<string> source,
        IEnumerable<MonitorLayout> sourceLayouts,
        string venueName,
        Action<List<string>, List<MonitorLayout>> onApply,
        Action<List<MonitorLayout>, string?> onPreview,
        Action onRevert,
        Func<IReadOnlyList<string>> getConnectedZones)
    {
        names = source.ToList();
        // Layouts with a blank zone are dropped. Zone names are trimmed for the key, and a later
        // layout with the same zone (ignoring case) replaces an earlier one.
        foreach (var l in sourceLayouts ?? Enumerable.Empty<MonitorLayout>())
            if (!string.IsNullOrWhiteSpace(l.Zone))
                layouts[l.Zone.Trim()] = JsonStore.Clone(l);
        apply = onApply;
        preview = onPreview;
        connectedZones = getConnectedZones;
        // Each zone's URL is this prefix plus the escaped zone name, e.g. "Loge 1" gives
        // "...:8091/?zone=Loge%201".
        baseUrl = "http://" + CallboardServer.LocalIp() + ":8091/?zone=";
        Title = Loc.T("DorviVex {0} — Afficheurs backstage : {1}", "2026.296", venueName);
        Width = 520; Height = 680;
        Background = new SolidColorBrush(Color.FromRgb(20, 20, 24));
        if (MainWindow.AppIcon is not null) Icon = MainWindow.AppIcon;

        var textStyle = new Style(typeof(TextBlock));
        textStyle.Setters.Add(new Setter(TextBlock.ForegroundProperty, Fg));
        Resources.Add(typeof(TextBlock), textStyle);
        foreach (var box in new[] { nameBox, urlBox, frameW, frameH, zx, zy, zw, zh })
        {
            box.Background = PanelBg; box.Foreground = Fg; box.BorderBrush = Border1;
            box.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;
        }

        var root = new DockPanel { Margin = new Thickness(12) };
        var bottom = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        var close = new Button { Content = Loc.T("Fermer"), Padding = new Thickness(14, 4, 14, 4), Margin = new Thickness(8, 0, 0, 0) };
        close.Click += (_, _) => Close();
        var save = new Button { Content = Loc.T("Enregistrer"), Padding = new Thickness(14, 4, 14, 4), FontWeight = FontWeights.SemiBold };
        save.Click += (_, _) => Save();
        DockPanel.SetDock(close, Dock.Right);
        DockPanel.SetDock(save, Dock.Right);
        bottom.Children.Add(close); bottom.Children.Add(save);
        // Empty last child: the DockPanel fills the remaining width with it, so the two
        // right-docked buttons stay at the right edge, with Fermer outermost because it was added
        // first.
        bottom.Children.Add(new TextBlock());
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);

        var right = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 6) };
        var add = new Button { Content = Loc.T("+ Afficheur"), Padding = new Thickness(8, 2, 8, 2) };
        // Unique yields "Afficheur", then "Afficheur 2", and so on. Setting SelectedIndex after
        // Rebuild fires SelectionChanged, which loads the new row into the editors.
        add.Click += (_, _) => { var v = Unique("Afficheur"); names.Add(v); Touch(); Rebuild(); list.SelectedIndex = names.Count - 1; };
        var del = new Button { Content = Loc.T("− Supprimer"), Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(4, 0, 0, 0) };
        // Rebuild clears the items under loading, so the selection is restored by hand afterwards:
        // the same index, clamped to the new last row, or Select(-1) to blank and disable the
        // editors when no row is left.
        del.Click += (_, _) => { var i = list.SelectedIndex; if (i >= 0 && i < names.Count) { layouts.Remove(names[i]); names.RemoveAt(i); Touch(); Rebuild(); Preview(); if (list.Items.Count > 0) list.SelectedIndex = Math.Min(i, list.Items.Count - 1); else Select(-1); } };
        row.Children.Add(add); row.Children.Add(del);
        right.Children.Add(row);

        right.Children.Add(new TextBlock { Text = Loc.T("Nom"), Foreground = Muted, FontSize = 11 });
        nameBox.MinWidth = 220; nameBox.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        right.Children.Add(nameBox);
        right.Children.Add(new TextBlock { Text = Loc.T("Adresse à ouvrir sur l'écran (tablette / dongle TV) :"), Foreground = Muted, FontSize = 11, Margin = new Thickness(0, 8, 0, 2) });
        right.Children.Add(urlBox);
        right.Children.Add(status);

        // Screen layout: crop of the dongle's HDMI frame + LED text mirroring.
        layoutPanel.Margin = new Thickness(0, 10, 0, 0);
        layoutPanel.Children.Add(new TextBlock { Text = Loc.T("Écran LED ou zone partielle"), FontWeight = FontWeights.SemiBold });
        layoutPanel.Children.Add(new TextBlock { Foreground = Muted, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 4),
            Text = Loc.T("Laissez vide pour un écran ordinaire. Pour un panneau LED qui ne montre qu'une partie de l'image HDMI ") +
                   Loc.T("(carte d'envoi Novastar…), indiquez la résolution envoyée par le dongle et la partie visible, en pixels : ") +
                   Loc.T("le texte est alors ajusté à cette partie.") });
        layoutPanel.Children.Add(Row(Loc.T("Image HDMI du dongle"), frameW, "×", frameH, Loc.T("(ex. 1920 × 1080)")));
        layoutPanel.Children.Add(Row(Loc.T("Partie visible : X"), zx, Loc.T("Y"), zy));
        layoutPanel.Children.Add(Row(Loc.T("Largeur"), zw, Loc.T("Hauteur"), zh, Loc.T("(vide = jusqu'au bord)")));
        mirror.Content = Loc.T("Miroir (prompteur à vitre)");
        hideBar.Content = Loc.T("Masquer la barre (zone, durée, heure)");
        pattern.Content = Loc.T("Afficher la mire de réglage sur cet écran");
        pattern.ToolTip = Loc.T("Cadre rouge, diagonales et dimensions : vérifiez que le cadre tombe juste sur les bords du panneau. Non enregistré.");
        foreach (var cb in new[] { mirror, hideBar, pattern })
        {
            cb.Foreground = Fg; cb.Margin = new Thickness(0, 4, 0, 0);
            layoutPanel.Children.Add(cb);
        }
        right.Children.Add(layoutPanel);
        right.Children.Add(new TextBlock { Foreground = Muted, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0),
            Text = Loc.T("Ouvrez cette adresse dans le navigateur de chaque écran (même réseau que la régie). ") +
                   Loc.T("Un bloc « Afficheur… » de la timeline envoie les messages aux afficheurs cochés.") });
        DockPanel.SetDock(right, Dock.Bottom);
        root.Children.Add(right);

        list.Background = PanelBg; list.Foreground = Fg; list.BorderBrush = Border1;
        // Ignored while loading, which is the case when Rebuild clears and refills the items.
        list.SelectionChanged += (_, _) => { if (!loading) { Select(list.SelectedIndex); Preview(); } };
        root.Children.Add(list);

        // Renaming moves the row's layout to the new name on each keystroke. While the new name
        // equals another row's name (ignoring case), the layout is held in parked instead of
        // overwriting that row's entry. It goes back into the dictionary once the name differs
        // again. Example: renaming "Jardin" to "Cour" while "Cour" exists parks it at "Cour".
        // Typing "Cour 2" then stores it under "Cour 2".
        nameBox.TextChanged += (_, _) =>
        {
            var i = list.SelectedIndex;
            if (loading || i < 0 || i >= names.Count) return;
            var n = nameBox.Text.Trim();
            bool Taken(string s) => names.Where((x, j) => j != i).Any(x => x.Equals(s, StringComparison.OrdinalIgnoreCase));
            MonitorLayout? l = parked; parked = null;
            // When the old name is also used by another row, the entry under it is left in place
            // for that row.
            if (l is null && !Taken(names[i])) layouts.Remove(names[i], out l);
            if (l is not null) { l.Zone = n; if (Taken(n)) parked = l; else layouts[n] = l; }
            names[i] = n; Touch();
            // The item text is updated in place rather than through Rebuild, which would clear the
            // selection and reload the editors.
            if (list.Items[i] is ListBoxItem item) item.Content = names[i];
            urlBox.Text = baseUrl + Uri.EscapeDataString(names[i]);
            Preview(); UpdateStatus();
        };
        foreach (var tb in new[] { frameW, frameH, zx, zy, zw, zh })
            tb.TextChanged += (_, _) => LayoutEdited();
        mirror.Click += (_, _) => LayoutEdited();
        hideBar.Click += (_, _) => LayoutEdited();
        pattern.Click += (_, _) => Preview();

        Content = root;
        Rebuild();
        if (list.Items.Count > 0) list.SelectedIndex = 0; else Select(-1);

        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) => UpdateStatus();
        timer.Start();
        Closing += (_, e) =>
        {
            // In studio mode, or with nothing unsaved, the window closes without asking.
            // Otherwise, Cancel keeps it open, Yes saves and then closes, and No closes and
            // discards the edits.
            if (!dirty || App.Studio) return;
            var r = MessageBox.Show(this, Loc.T("Modifications des afficheurs non enregistrées. Enregistrer ?"),
                "DorviVex — Afficheurs", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (r == MessageBoxResult.Cancel) e.Cancel = true;
            else if (r == MessageBoxResult.Yes) Save();
        };
        // onRevert runs on every close, including after a save, and the timer is stopped so it no
        // longer queries the connected zones.
        Closed += (_, _) => { timer.Stop(); onRevert(); };
    }

    /// <summary>Labeled numeric cell row (values are in dongle pixels).</summary>
    private static StackPanel Row(string label, TextBox a, string mid, TextBox b, string? hint = null)
    {
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 0) };
        row.Children.Add(new TextBlock { Text = label, Width = 150, VerticalAlignment = System.Windows.VerticalAlignment.Center });
        a.Width = 60; b.Width = 60;
        row.Children.Add(a);
        row.Children.Add(new TextBlock { Text = mid, Margin = new Thickness(6, 0, 6, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center });
        row.Children.Add(b);
        if (hint is not null)
            row.Children.Add(new TextBlock { Text = hint, Foreground = Muted, FontSize = 11, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center });
        return row;
    }

    /// <summary>
    /// Empty, non-numeric, zero and negative input all read as 0, and Txt shows 0 as an empty box,
    /// so an empty box and 0 mean the same and survive a round trip.
    /// </summary>
    private static int Num(TextBox tb) => int.TryParse(tb.Text.Trim(), out var v) && v > 0 ? v : 0;
    private static string Txt(int v) => v > 0 ? v.ToString() : "";

    /// <summary>Reads the panel back into the zone's layout (removing a
    /// default one) and refreshes the preview.</summary>
    private void LayoutEdited()
    {
        var i = list.SelectedIndex;
        if (loading || i < 0 || i >= names.Count) return;
        var l = new MonitorLayout
        {
            Zone = names[i],
            FrameW = Num(frameW), FrameH = Num(frameH),
            X = Num(zx), Y = Num(zy), W = Num(zw), H = Num(zh),
            Mirror = mirror.IsChecked == true,
            HideBar = hideBar.IsChecked == true,
        };
        // Keep unknown future fields of the zone's layout intact.
        if (layouts.TryGetValue(names[i], out var existing)) l.Extra = existing.Extra;
        // A layout equal to the default with no Extra is dropped, so only customised zones reach
        // CurrentLayouts and Save.
        if (l.IsDefault && l.Extra is null) layouts.Remove(names[i]);
        else layouts[names[i]] = l;
        Touch();
        Preview();
    }

    /// <summary>
    /// Follows the order of names; empty names and names with no layout entry are skipped.
    /// </summary>
    private List<MonitorLayout> CurrentLayouts() => names
        .Where(n => n.Length > 0 && layouts.ContainsKey(n)).Select(n => layouts[n]).ToList();

    /// <summary>Live preview of the layouts, optionally with the calibration
    /// pattern for the zone being edited.</summary>
    private void Preview()
    {
        var i = list.SelectedIndex;
        // The calibration pattern is only a preview argument, never part of a layout, so it is not
        // saved. It targets the selected zone only while its box is checked.
        preview(CurrentLayouts(), pattern.IsChecked == true && i >= 0 && i < names.Count ? names[i] : null);
    }

    private void UpdateStatus()
    {
        var i = list.SelectedIndex;
        // Called by the one-second timer as well as on selection and rename. Connected zones are
        // matched against the selected name ignoring case.
        if (i < 0 || i >= names.Count) { status.Text = ""; return; }
        bool on = connectedZones().Any(z => z.Equals(names[i], StringComparison.OrdinalIgnoreCase));
        status.Text = on ? Loc.T("● Écran connecté") : Loc.T("○ Aucun écran connecté sur cette zone");
        status.Foreground = on ? Ok : Muted;
    }

    /// <summary>
    /// k starts at 1 and is pre-incremented, so the first suffix tried is 2. The comparison ignores
    /// case, so "afficheur" already blocks "Afficheur".
    /// </summary>
    private string Unique(string basis)
    {
        var n = basis;
        for (int k = 1; names.Any(x => x.Equals(n, StringComparison.OrdinalIgnoreCase)); )
            n = $"{basis} {++k}";
        return n;
    }

    private void Touch()
    {
        dirty = true;
        // Trimming first keeps a single trailing asterisk however many edits are made.
        Title = Title.TrimEnd('*') + "*";
    }

    private void Save()
    {
        // Empty names are left out of what is applied. The preview is re-sent so the displays
        // reflect the saved state.
        apply(names.Where(n => n.Length > 0).ToList(), CurrentLayouts());
        dirty = false;
        Title = Title.TrimEnd('*');
        Preview();
    }

    private void Rebuild()
    {
        // The caller sets SelectedIndex afterwards, because clearing the items loses the
        // selection.
        loading = true;
        list.Items.Clear();
        foreach (var n in names) list.Items.Add(new ListBoxItem { Content = n });
        loading = false;
    }

    private void Select(int i)
    {
        loading = true;
        // A layout still parked from the previously selected row is discarded here.
        parked = null;
        bool enabled = i >= 0 && i < names.Count;
        nameBox.IsEnabled = enabled;
        layoutPanel.IsEnabled = enabled;
        nameBox.Text = enabled ? names[i] : "";
        urlBox.Text = enabled ? baseUrl + Uri.EscapeDataString(names[i]) : "";
        // With no row, or no entry for the zone, a new MonitorLayout supplies the values shown in
        // the boxes.
        var l = enabled && layouts.TryGetValue(names[i], out var l2) ? l2 : new MonitorLayout();
        frameW.Text = Txt(l.FrameW); frameH.Text = Txt(l.FrameH);
        zx.Text = Txt(l.X); zy.Text = Txt(l.Y); zw.Text = Txt(l.W); zh.Text = Txt(l.H);
        mirror.IsChecked = l.Mirror; hideBar.IsChecked = l.HideBar;
        loading = false;
        UpdateStatus();
    }
}
