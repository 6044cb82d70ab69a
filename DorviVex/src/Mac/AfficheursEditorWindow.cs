/*
 * Edits an in-memory list of display names and, for each name, an optional crop layout, and
 * nothing is persisted until Save. Each user edit marks the window dirty and sends the current
 * layouts to the preview callback. Save passes the names and layouts to the apply callback and
 * clears the dirty mark only if that callback returns true. Rebuild, Select and the change
 * handlers share a loading flag, so values the code writes into controls are not taken as user
 * edits. Closing offers to save unsaved changes, and Closed always calls the revert callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using static DorviVex.Core.Loc;
using Files = DorviVex.Core.Files;

namespace DorviVex.Mac;

// Editor for the backstage displays. Each display opens its address on the callboard server
// (port 8091). An optional layout (frame size + visible rectangle, mirror, hide bar) fits
// LED matrices that only show part of the HDMI picture.
public sealed class AfficheursEditorWindow : Window
{
    private static readonly IBrush Fg = B(232, 232, 238), Muted = B(154, 154, 165);
    private static readonly IBrush PanelBg = B(30, 30, 34), Border1 = B(58, 58, 68), Ok = B(90, 209, 138);

    private static IBrush B(byte r, byte g, byte b) => new SolidColorBrush(Color.FromRgb(r, g, b));

    private readonly List<string> names;
    /// <summary>
    /// Keys ignore case, so "Scene" and "scene" share one layout, while the names list compares
    /// exactly. Only non-default layouts are kept here, because LayoutEdited removes an entry once
    /// it returns to default.
    /// </summary>
    private readonly Dictionary<string, Files.MonitorLayout> layouts =
        new(System.StringComparer.OrdinalIgnoreCase);
    // Layout of the selected display while its name equals another display's name.
    private Files.MonitorLayout? parked;
    private readonly Func<List<string>, List<Files.MonitorLayout>, Task<bool>> apply;
    private readonly Action<List<Files.MonitorLayout>, string?> preview;
    private readonly Func<IReadOnlyList<string>> connectedZones;
    private readonly string baseUrl;
    private readonly ListBox list = new();
    private readonly TextBox nameBox = new(), urlBox = new() { IsReadOnly = true };
    private readonly TextBox frameW = new(), frameH = new(), zx = new(), zy = new(), zw = new(), zh = new();
    private readonly CheckBox mirror = new(), hideBar = new(), pattern = new();
    private readonly TextBlock status = new() { FontSize = 11, Margin = new Thickness(0, 6, 0, 0) };
    private readonly StackPanel layoutPanel = new();
    /// <summary>
    /// loading is true only inside Rebuild and Select. dirty is set by Touch and cleared by a
    /// successful Save. closingConfirmed lets the second Close get past the Closing handler.
    /// </summary>
    private bool loading, dirty, closingConfirmed;

    public AfficheursEditorWindow(IEnumerable<string> source, IEnumerable<Files.MonitorLayout>? sourceLayouts,
        string venueName,
        Func<List<string>, List<Files.MonitorLayout>, Task<bool>> onApply,
        Action<List<Files.MonitorLayout>, string?> onPreview, Action onRevert,
        Func<IReadOnlyList<string>> getConnectedZones)
    {
        names = source.ToList();
        // Entries with a blank Zone are dropped and keys are trimmed. A later entry whose zone
        // matches an earlier one, ignoring case, replaces it.
        foreach (var l in sourceLayouts ?? Enumerable.Empty<Files.MonitorLayout>())
            if (!string.IsNullOrWhiteSpace(l.Zone)) layouts[l.Zone.Trim()] = Files.JsonStore.Clone(l);
        apply = onApply;
        preview = onPreview;
        connectedZones = getConnectedZones;
        // The escaped display name is appended to this prefix, so "Plateau 2" ends in
        // "?zone=Plateau%202".
        baseUrl = $"http://{DorviVex.App.CallboardServer.LocalIp()}:8091/?zone=";
        Title = T("DorviVex {0} — Afficheurs backstage : {1}", DorviVex.App.AppInfo.Version, venueName);
        Width = 520; Height = 680;
        Background = B(20, 20, 24);

        foreach (var tb in new[] { nameBox, urlBox, frameW, frameH, zx, zy, zw, zh })
        {
            tb.Background = PanelBg; tb.Foreground = Fg; tb.BorderBrush = Border1;
            tb.VerticalContentAlignment = VerticalAlignment.Center;
        }

        var dock = new DockPanel { Margin = new Thickness(12) };
        // The DockPanel's last child fills the remaining space, so the docked parts are added
        // before the list.
        var bottom = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        var close = new Button { Content = T("Fermer"), Padding = new Thickness(14, 4), Margin = new Thickness(8, 0, 0, 0) };
        close.Click += (_, _) => Close();
        var saveBtn = new Button { Content = T("Enregistrer"), Padding = new Thickness(14, 4), FontWeight = FontWeight.SemiBold };
        saveBtn.Click += async (_, _) => await Save();
        DockPanel.SetDock(close, Dock.Right);
        DockPanel.SetDock(saveBtn, Dock.Right);
        bottom.Children.Add(close);
        bottom.Children.Add(saveBtn);
        bottom.Children.Add(new TextBlock());
        DockPanel.SetDock(bottom, Dock.Bottom);
        dock.Children.Add(bottom);

        // Selection bar
        var right = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        var selRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 6) };
        var addBtn = new Button { Content = T("+ Afficheur"), Padding = new Thickness(8, 2) };
        addBtn.Click += (_, _) =>
        {
            // Rebuild leaves nothing selected. Setting SelectedIndex afterwards fires
            // SelectionChanged with loading false, which runs Select and Preview for the new
            // entry.
            var n = Unique("Afficheur");
            names.Add(n);
            Touch();
            Rebuild();
            list.SelectedIndex = names.Count - 1;
        };
        var delBtn = new Button { Content = T("− Supprimer"), Padding = new Thickness(8, 2), Margin = new Thickness(4, 0, 0, 0) };
        delBtn.Click += (_, _) =>
        {
            int i = list.SelectedIndex;
            if (i < 0 || i >= names.Count) return;
            // The layout is removed under the old name before the name leaves the list. Preview
            // runs before reselection, so the deleted display's layout drops out of the preview.
            layouts.Remove(names[i]);
            names.RemoveAt(i);
            Touch(); Rebuild();
            Preview();
            // Keeps the same position, or the last one if the last entry was deleted: deleting
            // index 2 of 3 selects index 1. An empty list goes to Select(-1), which disables the
            // fields.
            if (list.Items.Count > 0) list.SelectedIndex = System.Math.Min(i, list.Items.Count - 1);
            else Select(-1);
        };
        selRow.Children.Add(addBtn);
        selRow.Children.Add(delBtn);
        right.Children.Add(selRow);
        right.Children.Add(new TextBlock { Text = T("Nom"), Foreground = Muted, FontSize = 11 });
        nameBox.MinWidth = 220; nameBox.HorizontalAlignment = HorizontalAlignment.Left;
        right.Children.Add(nameBox);
        right.Children.Add(new TextBlock
        {
            Text = T("Adresse à ouvrir sur l'écran (tablette / dongle TV) :"), Foreground = Muted,
            FontSize = 11, Margin = new Thickness(0, 8, 0, 2)
        });
        right.Children.Add(urlBox);
        right.Children.Add(status);

        // ── Écran LED / zone partielle (matrice, dongle cropping) ── empty = ordinary screen
        layoutPanel.Margin = new Thickness(0, 10, 0, 0);
        layoutPanel.Children.Add(new TextBlock { Text = T("Écran LED ou zone partielle"), FontWeight = FontWeight.SemiBold, Foreground = Fg });
        layoutPanel.Children.Add(new TextBlock
        {
            Foreground = Muted, FontSize = 11, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 4),
            Text = T("Laissez vide pour un écran ordinaire. Pour un panneau LED qui ne montre qu'une partie de l'image HDMI ")
                 + T("(carte d'envoi Novastar…), indiquez la résolution envoyée par le dongle et la partie visible, en pixels : ")
                 + T("le texte est alors ajusté à cette partie.")
        });
        layoutPanel.Children.Add(Row(T("Image HDMI du dongle"), frameW, "×", frameH, T("(ex. 1920 × 1080)")));
        layoutPanel.Children.Add(Row(T("Partie visible : X"), zx, T("Y"), zy));
        layoutPanel.Children.Add(Row(T("Largeur"), zw, T("Hauteur"), zh, T("(vide = jusqu'au bord)")));
        mirror.Content = T("Miroir (prompteur à vitre)");
        hideBar.Content = T("Masquer la barre (zone, durée, heure)");
        pattern.Content = T("Afficher la mire de réglage sur cet écran");
        ToolTip.SetTip(pattern, T("Cadre rouge, diagonales et dimensions : vérifiez que le cadre tombe juste sur les bords du panneau. Non enregistré."));
        foreach (var c in new CheckBox[] { mirror, hideBar, pattern }) { c.Foreground = Fg; c.Margin = new Thickness(0, 4, 0, 0); layoutPanel.Children.Add(c); }
        right.Children.Add(layoutPanel);
        right.Children.Add(new TextBlock
        {
            Foreground = Muted, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0),
            Text = T("Ouvrez cette adresse dans le navigateur de chaque écran (même réseau que la régie). ")
                 + T("Un bloc « Afficheur… » de la timeline envoie les messages aux afficheurs cochés.")
        });
        DockPanel.SetDock(right, Dock.Bottom);
        dock.Children.Add(right);

        // Display list
        list.Background = PanelBg; list.Foreground = Fg; list.BorderBrush = Border1; list.BorderThickness = new Thickness(1);
        list.SelectionChanged += (_, _) =>
        {
            // Skipped while loading, so the selection changes caused by Rebuild clearing the list
            // do not reach Select.
            if (!loading) { Select(list.SelectedIndex); Preview(); }
        };
        dock.Children.Add(list);

        nameBox.TextChanged += (_, _) =>
        {
            int i = list.SelectedIndex;
            if (loading || i < 0 || i >= names.Count) return;
            // The trimmed name is stored but the box text is not rewritten. An empty name is
            // allowed here, and CurrentLayouts and Save leave it out.
            var v = (nameBox.Text ?? "").Trim();
            if (v == names[i]) return;
            // Renaming moves the layout to the new key and updates its Zone, so the layout stays
            // with the display. While the name matches another display's, ignoring case, the
            // layout is parked and the other display keeps its own.
            bool Taken(string s) => names.Where((n, k) => k != i).Any(n => n.Equals(s, System.StringComparison.OrdinalIgnoreCase));
            var lay = parked; parked = null;
            if (lay is null && !Taken(names[i])) layouts.Remove(names[i], out lay);
            if (lay is not null) { lay.Zone = v; if (Taken(v)) parked = lay; else layouts[v] = lay; }
            names[i] = v;
            Touch();
            // Only this item's text is updated. A Rebuild would clear the selection in the middle
            // of typing.
            if (list.Items[i] is ListBoxItem it) it.Content = names[i];
            urlBox.Text = baseUrl + System.Uri.EscapeDataString(names[i]);
            Preview();
            UpdateStatus();
        };
        // Live preview: edit the layout panel, see it on the target screen at once
        foreach (var tb in new[] { frameW, frameH, zx, zy, zw, zh })
            tb.TextChanged += (_, _) => LayoutEdited();
        mirror.Click += (_, _) => LayoutEdited();
        hideBar.Click += (_, _) => LayoutEdited();
        pattern.Click += (_, _) => Preview();

        Content = dock;
        Rebuild();
        if (list.Items.Count > 0) list.SelectedIndex = 0; else Select(-1);

        // Polls the connected-zone callback every second, so the status line follows screens
        // joining and leaving.
        var timer = new DispatcherTimer { Interval = System.TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) => UpdateStatus();
        timer.Start();
        Closing += async (_, e) =>
        {
            if (!dirty || closingConfirmed) return;
            // The close is cancelled up front because the answer arrives asynchronously. A null
            // answer keeps the window open. True saves first and stays open if Save returns false.
            // Any other answer closes without saving, and closingConfirmed lets that Close
            // through.
            e.Cancel = true;
            var stay = await MacDialogs.Ask3(this, T("Modifications des afficheurs non enregistrées. Enregistrer ?"),
                "DorviVex — Afficheurs", MacIcon.Question);
            if (stay is null) return;
            if (stay.Value && !await Save()) return;
            closingConfirmed = true;
            Close();
        };
        Closed += (_, _) =>
        {
            timer.Stop();
            // Reverts both a cancelled Save and Close-without-Save: the editor owns the
            // confidence server for its lifetime.
            onRevert();
        };
    }

    // Labelled layout row: two integer fields on one line.
    private static StackPanel Row(string label, TextBox a, string mid, TextBox b, string? hint = null)
    {
        // Both number fields get a fixed width of 60, and the hint text is added only when one is
        // given.
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 0) };
        row.Children.Add(new TextBlock { Text = label, Width = 175, VerticalAlignment = VerticalAlignment.Center, Foreground = Fg });
        a.Width = 60; b.Width = 60;
        row.Children.Add(a);
        row.Children.Add(new TextBlock { Text = mid, Margin = new Thickness(6, 0), VerticalAlignment = VerticalAlignment.Center, Foreground = Fg });
        row.Children.Add(b);
        if (hint is not null)
            row.Children.Add(new TextBlock { Text = hint, Foreground = Muted, FontSize = 11, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        return row;
    }

    /// <summary>
    /// TryParse leaves v at 0 on failure, so empty, unparsable, zero and negative text all give 0:
    /// " 12 " gives 12, while "-5" and "abc" give 0.
    /// </summary>
    private static int Num(TextBox tb)
    {
        int.TryParse((tb.Text ?? "").Trim(), out int v);
        return v > 0 ? v : 0;
    }

    /// <summary>
    /// The reverse of Num: 0 shows as an empty field, so an unset value displays blank. For v ≥ 0,
    /// Num(Txt(v)) returns v.
    /// </summary>
    private static string Txt(int v) => v > 0 ? v.ToString() : "";

    // Any layout field changed: store it for the selected display, preview at once
    private void LayoutEdited()
    {
        int i = list.SelectedIndex;
        if (loading || i < 0 || i >= names.Count) return;
        // The layout is rebuilt from every field, not only the one that changed, so it always
        // matches what the panel shows.
        var l = new Files.MonitorLayout
        {
            Zone = names[i],
            FrameW = Num(frameW), FrameH = Num(frameH),
            X = Num(zx), Y = Num(zy), W = Num(zw), H = Num(zh),
            Mirror = mirror.IsChecked == true,
            HideBar = hideBar.IsChecked == true
        };
        // Keep fields this build doesn't know about (a newer DorviVex editing the same file)
        if (layouts.TryGetValue(names[i], out var cur)) l.Extra = cur.Extra;
        // With no stored layout, the edit counts as unchanged if the result is default and has no
        // Extra. Otherwise the stored and new layouts are compared by their JSON serialization, so
        // a difference in any serialized property counts as a change.
        if (cur is null
            ? l.IsDefault && l.Extra is null
            : JsonSerializer.Serialize(cur) == JsonSerializer.Serialize(l))
            return; // unchanged — Select() writing the fields back must not dirty the editor
        // A layout that returns to default with no Extra is removed rather than stored. Clearing
        // every field and both checkboxes therefore turns the display back into an ordinary
        // screen.
        if (l.IsDefault && l.Extra is null) layouts.Remove(names[i]);
        else layouts[names[i]] = l;
        Touch();
        Preview();
    }

    // Persisted layouts for the current zone list (only zones that exist).
    private List<Files.MonitorLayout> CurrentLayouts() =>
        names.Where(n => n.Length > 0 && layouts.ContainsKey(n)).Select(n => layouts[n]).ToList();

    // Send the layouts (+ test pattern on the selected display while its box is ticked) to
    // the confidence server for a live preview; nothing is persisted.
    private void Preview()
    {
        int i = list.SelectedIndex;
        // The pattern is not reset by Select, so while the box stays ticked, changing the
        // selection moves the pattern to the newly selected display.
        var d = pattern.IsChecked == true && i >= 0 && i < names.Count ? names[i] : null;
        preview(CurrentLayouts(), d);
    }

    private void UpdateStatus()
    {
        int i = list.SelectedIndex;
        if (i < 0 || i >= names.Count) { status.Text = ""; return; }
        // Matches the selected name against the reported zones ignoring case, the same way the
        // layout keys compare.
        bool on = connectedZones().Any(z => z.Equals(names[i], System.StringComparison.OrdinalIgnoreCase));
        status.Text = on ? T("● Écran connecté") : T("○ Aucun écran connecté sur cette zone");
        status.Foreground = on ? Ok : Muted;
    }

    private string Unique(string basis)
    {
        // Tries the basis alone, then "basis 2", "basis 3" and so on. With "Afficheur" and
        // "Afficheur 2" taken, it returns "Afficheur 3".
        var candidate = basis;
        int n = 1;
        while (names.Any(x => x.Equals(candidate, System.StringComparison.OrdinalIgnoreCase)))
            candidate = $"{basis} {++n}";
        return candidate;
    }

    private void Touch()
    {
        dirty = true;
        // All trailing stars are trimmed before one is appended, so the title carries exactly one
        // star however many edits are made.
        Title = (Title ?? "").TrimEnd('*') + "*";
    }

    private async Task<bool> Save()
    {
        // Empty names are dropped from what is applied. If apply returns false, dirty and the star
        // remain, and the Closing handler keeps the window open.
        if (!await apply(names.Where(n => n.Length > 0).ToList(), CurrentLayouts())) return false;
        dirty = false;
        Title = (Title ?? "").TrimEnd('*');
        Preview(); // back to the stored layouts (e.g. a test pattern left ticked)
        return true;
    }

    private void Rebuild()
    {
        // The loading flag covers Clear and Add, so the selection loss they cause does not run
        // Select(-1) or Preview. Callers must set SelectedIndex afterwards.
        loading = true;
        list.Items.Clear();
        foreach (var n in names) list.Items.Add(new ListBoxItem { Content = n });
        loading = false;
    }

    private void Select(int i)
    {
        // loading stops the field writes below from reaching the rename and LayoutEdited handlers.
        // An index out of range clears and disables the fields. A display with no stored layout
        // shows a new MonitorLayout, and UpdateStatus runs once loading is false again.
        loading = true;
        parked = null;
        bool any = i >= 0 && i < names.Count;
        nameBox.IsEnabled = any; layoutPanel.IsEnabled = any;
        nameBox.Text = any ? names[i] : "";
        urlBox.Text = any ? baseUrl + System.Uri.EscapeDataString(names[i]) : "";
        var l = any && layouts.TryGetValue(names[i], out var ll) ? ll : new Files.MonitorLayout();
        frameW.Text = Txt(l.FrameW); frameH.Text = Txt(l.FrameH);
        zx.Text = Txt(l.X); zy.Text = Txt(l.Y); zw.Text = Txt(l.W); zh.Text = Txt(l.H);
        mirror.IsChecked = l.Mirror; hideBar.IsChecked = l.HideBar;
        loading = false;
        UpdateStatus();
    }
}
