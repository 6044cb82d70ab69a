/*
 * Shows one section per palette kind, built from the palette library of whichever session is
 * current, and turns each palette into a button. A click applies the palette to the current step
 * and selection, and the button's context menu updates, renames or deletes it. Every edit works on
 * a JSON clone of the library and then goes through Commit, which hands the clone to the session.
 * When the session accepts it, Commit rebuilds the window and calls the changed callback; when it
 * refuses, Commit shows the error and leaves the library untouched.
 */
using DorviVex.Core;
using DorviVex.Core.Files;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace DorviVex.Mac;

/// <summary>
/// Gestion des palettes : une ligne par genre — Couleurs, Positions,
/// Faisceau réglages spécifiques — où un clic applique la palette à la sélection de la scène, un
/// clic droit propose mettre à jour depuis la sélection, renommer ou supprimer.
/// </summary>
public sealed class PalettesWindow : Window
{
    private readonly Func<ShowSession?> session;   // capte la sélection et applique — toujours la fenêtre active
    /// <summary>
    /// Read at every action, not once, so buttons built earlier pass the step and selection that
    /// are current when they are clicked.
    /// </summary>
    private readonly Func<int> step;
    private readonly Func<IReadOnlyCollection<string>> selection;
    /// <summary>
    /// Called after every successful apply or commit, never after a refusal.
    /// </summary>
    private readonly Action changed;
    private readonly StackPanel body = new() { Margin = new Thickness(14, 10, 14, 6) };
    private readonly TextBlock status = new() { Foreground = DmxUi.Muted, TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(14, 0, 14, 10) };

    /// <summary>
    /// The Kind keys must match the strings stored in Palette.Kind; only "color" and "position" get
    /// special display and default names, and any other kind is treated like beam. The array order
    /// is the order of the sections.
    /// </summary>
    private static readonly (string Kind, string Title, string Tip)[] Kinds =
    [
        ("color", "Couleurs", "La couleur de la sélection (curseurs R, V, B ou palette)."),
        ("position", "Positions", "Le pan/tilt de chaque projecteur sélectionné : chacun retrouve sa propre position."),
        ("beam", "Faisceau", "Zoom, focus, iris, frost, gobo et prisme réglés dans « Réglages spécifiques ».")
    ];

    public PalettesWindow(Func<ShowSession?> session, Func<int> step,
        Func<IReadOnlyCollection<string>> selection, Action changed)
    {
        this.session = session; this.step = step; this.selection = selection; this.changed = changed;
        DmxUi.Dress(this, Loc.T("Palettes"));
        Width = 520; Height = 560; WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var root = new DockPanel();
        var hint = new TextBlock
        {
            Text = Loc.T("Clic = appliquer à la sélection de la scène. " +
                         "Clic droit = mettre à jour depuis la sélection, renommer, supprimer. " +
                         "Une scène qui utilise une palette suit ses mises à jour ; " +
                         "un réglage fait à la main dans la scène la détache."),
            Foreground = DmxUi.Muted, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(14, 12, 14, 0)
        };
        DockPanel.SetDock(hint, Dock.Top);
        root.Children.Add(hint);
        // The status line is docked before the scroll viewer is added, because a DockPanel
        // stretches its last child over the remaining space.
        DockPanel.SetDock(status, Dock.Bottom);
        root.Children.Add(status);
        root.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility =
            Avalonia.Controls.Primitives.ScrollBarVisibility.Auto });
        Content = root;
        Build();
    }

    /// <summary>
    /// Rebuilds all sections from scratch; the constructor and Commit both call it. With no
    /// session, an empty library is used, so every section shows "(aucune)".
    /// </summary>
    public void Build()
    {
        body.Children.Clear();
        var s = session();
        var lib = s?.Patch.Palettes ?? new PaletteLibrary();
        // Loaded once per rebuild and shared by every button's usage count.
        var effects = s?.LoadEffects();   // pour compter aussi les effets qui utilisent la palette
        foreach (var (kind, title, kindTip) in Kinds)
        {
            var ownerRow = new DockPanel { Margin = new Thickness(0, 8, 0, 4) };
            var save = new Button { Content = Loc.T("+ Enregistrer la sélection"), Padding = new Thickness(8, 1) };
            ToolTip.SetTip(save, Loc.T(kindTip));
            save.Click += async (_, _) => await Save(kind);
            DockPanel.SetDock(save, Dock.Right);
            ownerRow.Children.Add(save);
            ownerRow.Children.Add(new TextBlock { Text = Loc.T(title), FontWeight = FontWeight.SemiBold,
                Foreground = DmxUi.Fg, VerticalAlignment = VerticalAlignment.Center });
            body.Children.Add(ownerRow);
            var wrap = new WrapPanel();
            foreach (var p in lib.OfKind(kind)) wrap.Children.Add(PaletteButton(p, s, effects));
            if (wrap.Children.Count == 0)
                wrap.Children.Add(new TextBlock { Text = Loc.T("(aucune)"), Foreground = DmxUi.Muted,
                    Margin = new Thickness(0, 2, 0, 4) });
            body.Children.Add(wrap);
        }
    }

    // Le clic gauche applique (pas de menu gauche en Avalonia sans interférer avec le ContextMenu) ;
    // le clic droit ouvre le ContextMenu.
    private Button PaletteButton(Palette p, ShowSession? s, EffectLibrary? effects)
    {
        var b = new Button { MinWidth = 92, Height = 40, Margin = new Thickness(0, 0, 6, 6),
            Padding = new Thickness(6, 2) };
        var stack = new StackPanel();
        // A colour swatch is drawn only when the palette has exactly three RGB values; any other
        // colour palette falls through to the text caption.
        if (p.Kind == "color" && p.Rgb is { Length: 3 } c)
        {
            var color = Color.FromRgb((byte)c[0], (byte)c[1], (byte)c[2]);
            stack.Children.Add(new Border { Height = 12, Background = new SolidColorBrush(color),
                CornerRadius = new CornerRadius(2), Margin = new Thickness(0, 0, 0, 2) });
        }
        else
        {
            // Positions show a fixture count; other kinds show at most three channel names, so
            // channels zoom, focus, iris and frost read "zoom focus iris".
            string channels = p.Kind == "position"
                ? Loc.T("{0} projecteur(s)", p.Positions?.Count ?? 0)
                : string.Join(" ", (p.Channels ?? new Dictionary<string, int>()).Keys.Take(3));
            stack.Children.Add(new TextBlock { Text = channels, FontSize = 10,
                Foreground = Brushes.DimGray, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 150 });
        }
        stack.Children.Add(new TextBlock { Text = p.Name, TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 150 });
        b.Content = stack;
        // The usage count is computed while building, so it only refreshes on the next Build.
        if (s != null) ToolTip.SetTip(b, Loc.T("Utilisée {0} fois dans ce show et les effets", s.PaletteUses(p, effects)));
        b.Click += (_, _) =>
        {
            // Looks the session up at click time, and the click does nothing when there is none.
            if (session() is not { } cur) return;
            var err = cur.ApplyPalette(step(), selection(), p);
            // An empty error string means success; the changed callback runs only in that case.
            status.Text = err.Length > 0 ? err : Loc.T("« {0} » appliquée à la sélection.", p.Name);
            if (err.Length == 0) changed();
        };

        var menu = new ContextMenu();
        menu.Items.Add(Item(Loc.T("Mettre à jour depuis la sélection"), () => Update(p)));
        menu.Items.Add(Item(Loc.T("Renommer…"), () => Rename(p)));
        menu.Items.Add(Item(Loc.T("Supprimer"), () => Delete(p)));
        b.ContextMenu = menu;
        return b;
    }

    /// <summary>
    /// Any result a menu action returns is discarded, so actions that report something must set the
    /// status text themselves.
    /// </summary>
    private static MenuItem Item(string header, Func<Task> action)
    {
        var mi = new MenuItem { Header = header };
        mi.Click += async (_, _) => await action();
        return mi;
    }

    /// <summary>
    /// Edits go to a deep copy, so the live library changes only if CommitPalettes accepts the
    /// edited copy.
    /// </summary>
    private PaletteLibrary Copy() => JsonStore.Clone(session()?.Patch.Palettes ?? new PaletteLibrary());

    /// <summary>Bouton + : capte la sélection sous un nom choisi.</summary>
    private async Task Save(string kind)
    {
        if (session() == null) return;
        // The default name numbers from the current count of that kind, skipping taken names;
        // with two colours it proposes "Couleur 3". A typed existing name replaces that palette.
        var lib = Copy();
        int n = lib.OfKind(kind).Count() + 1;
        string Suggest(int k) => kind == "color" ? Loc.T("Couleur {0}", k)
            : kind == "position" ? Loc.T("Position {0}", k) : Loc.T("Faisceau {0}", k);
        while (lib.Find(kind, Suggest(n)) != null) n++;
        var name = await PromptName(Loc.T("Nom de la palette"), Suggest(n));
        if (name == null) return;
        status.Text = await SaveAs(kind, name);
    }

    /// <summary>Enregistre ou met à jour la palette <paramref name="name"/> de nature <paramref name="kind"/>
    /// d'après la sélection actuelle. Retourne le message d'état.</summary>
    public async Task<string> SaveAs(string kind, string name)
    {
        // Returns an empty string when there is no session, which clears the status text in Save.
        if (session() is not { } s) return "";
        var lib = Copy();
        (var p, string status) = s.CapturePalette(step(), selection(), kind, name);
        // Capture failed, and the session's message is returned as the status.
        if (p is null) return status;
        var exists = lib.Find(kind, name);
        // An existing palette of the same kind and name is replaced in place and keeps its
        // position; otherwise the new palette is appended at the end.
        if (exists != null) lib.Palettes[lib.Palettes.IndexOf(exists)] = p; else lib.Palettes.Add(p);
        // On failure Commit has already shown the error dialog, so the status is just cleared.
        if (!await Commit(s, lib)) return "";
        return Loc.T("Palette « {0} » enregistrée. Appliquez-la à la sélection pour que la scène la suive.", name);
    }

    /// <summary>Reprend la palette <paramref name="old"/> d'après la sélection actuelle, sous le même
    /// nom. Renvoie le message d'état.</summary>
    public async Task<string> Update(Palette old)
    {
        if (session() is not { } s) return "";
        var lib = Copy();
        (var p, string status) = s.CapturePalette(step(), selection(), old.Kind, old.Name);
        // Sets the status itself, because the context menu ignores the returned message.
        if (p is null) { this.status.Text = status; return status; }
        var i = lib.Find(old.Kind, old.Name);
        // The palette is no longer in the library, for example because it was deleted after this
        // button was built, so nothing is committed.
        if (i is null) return "";
        lib.Palettes[lib.Palettes.IndexOf(i)] = p;
        if (!await Commit(s, lib)) return "";
        // Passing null for the effects counts only uses in scene settings.
        this.status.Text = Loc.T("« {0} » mise à jour : {1} réglage(s) de scène suivent.", p.Name, s.PaletteUses(p, null));
        return this.status.Text;
    }

    private async Task Rename(Palette old)
    {
        var name = await PromptName(Loc.T("Nouveau nom"), old.Name);
        // A cancelled or unchanged name does nothing, and the session is checked only after the
        // prompt closes.
        if (name is null || name == old.Name || session() is not { } s) return;
        var lib = Copy();
        if (lib.Find(old.Kind, name) != null) { status.Text = Loc.T("Une palette porte déjà ce nom."); return; }
        var p = lib.Find(old.Kind, old.Name); if (p is null) return;
        // Renames the cloned palette; the session's references are moved to the new name before
        // the clone is committed, and moved back if the session refuses it.
        p.Name = name;
        s.RenamePaletteRefs(old.Kind, old.Name, name);
        if (!await Commit(s, lib)) s.RenamePaletteRefs(old.Kind, name, old.Name);
    }

    private async Task Delete(Palette old)
    {
        if (session() is not { } s) return;
        var n = s.PaletteUses(old, null);
        // The warning about scene settings is added only when at least one setting uses the
        // palette.
        if (!await MacDialogs.Confirm(this, Loc.T("Supprimer la palette « {0} » ?", old.Name)
                + (n > 0 ? "\n" + Loc.T("Les {0} réglage(s) de scène qui l'utilisent gardent leurs valeurs actuelles.", n) : ""),
            Title!, MacIcon.Question)) return;
        var lib = Copy();
        // Removes every palette of that kind whose name matches ignoring case, so "Rouge" and
        // "rouge" both go.
        lib.Palettes.RemoveAll(x => x.Kind == old.Kind && x.Name.Equals(old.Name, StringComparison.OrdinalIgnoreCase));
        await Commit(s, lib);
    }

    private async Task<bool> Commit(ShowSession s, PaletteLibrary lib)
    {
        // A non-null string from CommitPalettes is a refusal message.
        if (s.CommitPalettes(lib) is { } err)
        {
            await MacDialogs.Info(this, err, Loc.T("Palettes"), MacIcon.Error);
            return false;
        }
        // The window is rebuilt before the callback runs, so it already shows the committed
        // library.
        Build();
        changed();
        return true;
    }

    private async Task<string?> PromptName(string label, string initial)
    {
        // The name is trimmed, and a blank or cancelled entry becomes null, which every caller
        // treats as a cancel.
        var n = (await MacDialogs.Prompt(this, Loc.T("Palettes"), label, initial))?.Trim();
        return string.IsNullOrEmpty(n) ? null : n;
    }
}
