/*
 * Edits a venue's LED mask declarations, the robot voice-to-mouth delay and the MaskCtl.exe path
 * in a working copy, and writes them to the current show only on save. The constructor clones the
 * venue's masks and builds the whole UI in code. It wires each text box so a keystroke goes
 * through Edit or a field setter and then Touch, which marks the window dirty and stars the title.
 * A shared loading flag silences those handlers whenever the code itself fills the list or the
 * fields, so only user input counts as a change. Closing with unsaved changes asks whether to
 * save, discard or stay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using DorviVex.Core;
using DorviVex.Core.Files;

namespace DorviVex.Mac;

/// <summary>
/// Les masques LED de spectacle (masques.json) : le nom que les blocs de la timeline
/// visent, et le connecteur MaskCtl qui le pilote. Le numéro est celui que le masque
/// porte dans sa mémoire (masks.txt de MaskCtl) : l'id Bluetooth propre au Mac n'a
/// aucun sens hors de cette machine. Les blocs de la timeline restent placés à la main.
/// </summary>
public sealed class MasksWindow : Window
{
    /// <summary>
    /// Brushes shared by every instance: secondary text, list panels, borders, and the orange
    /// warning box.
    /// </summary>
    private static readonly IBrush Muted = new SolidColorBrush(Color.FromRgb(154, 154, 165));
    private static readonly IBrush PanelBg = new SolidColorBrush(Color.FromRgb(38, 38, 44));
    private static readonly IBrush Border1 = new SolidColorBrush(Color.FromRgb(58, 58, 68));
    private static readonly IBrush Warn = new SolidColorBrush(Color.FromRgb(255, 159, 69));

    /// <summary>
    /// Kept as a function and called again at save time, so the save goes to whatever show is open
    /// then; a null result at that point makes Save return false.
    /// </summary>
    private readonly Func<ShowSession?> session;
    /// <summary>
    /// Venue path and name are captured at open and handed to RobotsWindow.SameVenue during Save;
    /// when that check returns false the save stops.
    /// </summary>
    private readonly string venuePath;
    private readonly string venueName;
    /// <summary>
    /// Deep copy of the venue's masks, so edits stay off the venue until Save hands the list to
    /// ApplyMasks.
    /// </summary>
    private readonly List<MaskDecl> masks;
    /// <summary>
    /// The venue's own module list, not a copy; it is only read, by MaskModule.
    /// </summary>
    private readonly List<ModuleDecl> modules;
    /// <summary>
    /// Working copies as well; maskCtlExe is null whenever the path box is blank.
    /// </summary>
    private int voiceDelay;
    private string? maskCtlExe;

    private readonly ListBox list = new() { Height = 100 };
    private readonly TextBox mName = new();
    private readonly TextBox mTarget = new() { MinWidth = 40 };
    private readonly TextBox mBright = new() { MinWidth = 50 };
    private readonly TextBox delayBox = new() { MinWidth = 60 };
    private readonly TextBox exeBox = new();
    private readonly ComboBox tryKind = new() { MinWidth = 190 };
    private readonly TextBox tryNum = new() { MinWidth = 50, Text = "1" };
    private readonly ListBox scanList = new() { Height = 72 };
    private readonly TextBlock scanNote = new()
    { Foreground = Muted, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
    /// <summary>
    /// True while code, not the user, sets list items, selection or field text; every change
    /// handler checks it and returns, so programmatic fills never reach Edit or Touch.
    /// </summary>
    private bool loading;
    private bool dirty;
    /// <summary>
    /// Lets the second Close() call, made after the save prompt, go through without asking again.
    /// </summary>
    private bool closingConfirmed;
    /// <summary>Faux avant l'affichage : avec le PropertyChanged de titre Avalonia pousse un
    /// titre en RETARD qui efface le « * » qu'on vient de mettre.</summary>
    private bool settled;

    public MasksWindow(Func<ShowSession?> session)
    {
        this.session = session;
        // Throws when no show is open, since the window needs a venue to read.
        var owner = session() ?? throw new InvalidOperationException("no show");
        var venue = owner.Patch.Venue;
        venuePath = owner.VenuePath;
        venueName = venue.Name;
        masks = JsonStore.Clone(venue.Masks);
        modules = venue.Modules;
        voiceDelay = venue.RobotVoiceDelayMs;
        maskCtlExe = venue.MaskCtlExe;

        Title = Loc.T("DorviVex {0} — Masques LED : {1}", DorviVex.App.AppInfo.Version, venueName);
        Width = 560; Height = 660;
        Background = new SolidColorBrush(Color.FromRgb(30, 30, 36));

        var root = new DockPanel { Margin = new Thickness(12) };

        var bar = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        var close = new Button { Content = Loc.T("Fermer"), Padding = new Thickness(14, 4), Margin = new Thickness(8, 0, 0, 0) };
        close.Click += (_, _) => Close();
        var save = new Button { Content = Loc.T("Enregistrer"), Padding = new Thickness(14, 4), FontWeight = FontWeight.SemiBold };
        save.Click += async (_, _) => await Save();
        DockPanel.SetDock(close, Dock.Right); DockPanel.SetDock(save, Dock.Right);
        bar.Children.Add(close); bar.Children.Add(save);
        bar.Children.Add(new TextBlock
        {
            Text = Loc.T("Les blocs « Masque… » de la timeline visent ces noms."),
            Foreground = Muted, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap,
        });
        DockPanel.SetDock(bar, Dock.Bottom);
        root.Children.Add(bar);

        var panel = new StackPanel();

        // Les premiers pas passent par MaskCtl.exe (application Windows) : on est dans
        // l'app macOS, on le dit tel quel plutôt que de laisser un bouton qui ne mène à rien.
        var hint = new Border
        {
            BorderBrush = Warn, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3),
            Padding = new Thickness(8, 6), Margin = new Thickness(0, 0, 0, 8),
            Child = new TextBlock { Text = ShowSession.NoMaskCtlMessage, Foreground = Warn, FontSize = 12, TextWrapping = TextWrapping.Wrap },
        };
        panel.Children.Add(hint);

        var listBar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
        var add = new Button { Content = Loc.T("+ Masque"), Padding = new Thickness(8, 2) };
        add.Click += (_, _) =>
        {
            // The name goes through Unique, so with "Masque" taken the new one becomes "Masque 2".
            // The target number is computed before Add: with two masks declared, the new one gets
            // "3".
            masks.Add(new MaskDecl { Name = Unique(Loc.T("Masque")), Module = MaskModule(), Target = (masks.Count + 1).ToString() });
            // Rebuild leaves the selection alone; setting SelectedIndex afterwards, with loading
            // false, fires SelectionChanged so Select fills the fields for the new mask.
            Touch(); Rebuild(); list.SelectedIndex = masks.Count - 1;
        };
        var del = new Button { Content = Loc.T("− Supprimer"), Padding = new Thickness(8, 2), Margin = new Thickness(4, 0, 0, 0) };
        del.Click += (_, _) =>
        {
            var i = list.SelectedIndex;
            // Nothing selected (-1) or an index past the list: do nothing.
            if (i < 0 || i >= masks.Count) return;
            masks.RemoveAt(i); Touch(); Rebuild();
            // Keeps the same position, or the new last one: deleting index 2 of three masks
            // selects index 1. With the list empty, Select(-1) clears and disables the fields.
            if (masks.Count > 0) list.SelectedIndex = Math.Min(i, masks.Count - 1); else Select(-1);
        };
        listBar.Children.Add(add); listBar.Children.Add(del);
        panel.Children.Add(listBar);

        list.Background = PanelBg; list.BorderBrush = Border1; list.BorderThickness = new Thickness(1);
        // Ignored while loading, so Rebuild and the selection restored after a rename don't reload
        // the text boxes under the user's caret.
        list.SelectionChanged += (_, _) => { if (!loading) Select(list.SelectedIndex); };
        panel.Children.Add(list);

        panel.Children.Add(Label(Loc.T("Nom (celui des blocs de la timeline)")));
        // rename: true makes Edit rebuild the list so the new name appears. Spaces are trimmed, so
        // an all-space name becomes empty and is left out at save.
        mName.TextChanged += (_, _) => Edit(m => m.Name = (mName.Text ?? "").Trim(), rename: true);
        panel.Children.Add(mName);

        var nums = new WrapPanel();
        nums.Children.Add(new TextBlock
        { Text = Loc.T("Numéro dans MaskCtl (1, 2… ou * = tous) :"), Foreground = Muted, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 8, 6, 0) });
        mTarget.Margin = new Thickness(0, 8, 14, 0);
        // A blank number stores "1" in the mask while the box stays blank; anything else, "*"
        // included, is stored as typed after trimming.
        mTarget.TextChanged += (_, _) => Edit(m => m.Target = (mTarget.Text ?? "").Trim().Length > 0 ? (mTarget.Text ?? "").Trim() : "1");
        nums.Children.Add(mTarget);
        nums.Children.Add(new TextBlock { Text = Loc.T("Luminosité (0-255) :"), Foreground = Muted, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 8, 6, 0) });
        mBright.Margin = new Thickness(0, 8, 0, 0);
        // Non-numeric text leaves brightness unchanged. Numbers are clamped, so "300" stores 255
        // and "-5" stores 0, though the box keeps showing what was typed.
        mBright.TextChanged += (_, _) => Edit(m => { if (int.TryParse((mBright.Text ?? "").Trim(), out int v)) m.Brightness = Math.Clamp(v, 0, 255); });
        nums.Children.Add(mBright);
        panel.Children.Add(nums);

        panel.Children.Add(Label(Loc.T("Essais en direct (le masque doit être connecté à MaskCtl)")));
        var tries = new WrapPanel();
        tries.IsEnabled = false;
        foreach (var (label, tip) in new[]
        {
            (Loc.T("Repos"), null), (Loc.T("Surprise"), null), (Loc.T("Allumer"), null),
            (Loc.T("Noir"), null), (Loc.T("Arrêter"), Loc.T("Arrête une séquence ou une parole en cours")),
            (Loc.T("Reconnecter"), Loc.T("MaskCtl : reconnecte les masques absents")),
        })
        {
            var b = new Button { Content = label, Padding = new Thickness(8, 2), Margin = new Thickness(0, 0, 6, 4) };
            if (tip != null) ToolTip.SetTip(b, tip);
            tries.Children.Add(b);
        }
        panel.Children.Add(tries);
        var faces = new WrapPanel(); faces.Margin = new Thickness(0, 2, 0, 0); faces.IsEnabled = false;
        var facesLabel = new TextBlock { Text = Loc.T("Afficher"), Foreground = Muted, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
        faces.Children.Add(facesLabel);
        tryKind.ItemsSource = new[] { Loc.T("l'image d'usine n°"), Loc.T("l'animation d'usine n°"), Loc.T("l'image mémorisée n°") };
        tryKind.SelectedIndex = 0;
        faces.Children.Add(tryKind);
        tryNum.Margin = new Thickness(6, 0);
        faces.Children.Add(tryNum);
        var facesShow = new Button { Content = Loc.T("Afficher"), Padding = new Thickness(10, 2), Margin = new Thickness(0, 0, 6, 0) };
        faces.Children.Add(facesShow);
        var facesPrev = new Button { Content = "◀", Padding = new Thickness(8, 2), Margin = new Thickness(0, 0, 4, 0) };
        faces.Children.Add(facesPrev);
        var facesNext = new Button { Content = "▶", Padding = new Thickness(8, 2) };
        faces.Children.Add(facesNext);
        panel.Children.Add(faces);
        panel.Children.Add(new TextBlock
        {
            Foreground = Muted, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0),
            Text = Loc.T("Les flèches parcourent les numéros : c'est ainsi qu'on repère les images et animations d'usine du masque, ") +
                   Loc.T("qui ne sont documentées nulle part. Le même numéro se règle ensuite dans un bloc « Masque… » de la timeline."),
        });

        panel.Children.Add(Label(Loc.T("Masques à portée")));
        var scanBar = new WrapPanel();
        scanBar.IsEnabled = false;
        var scanBtn = new Button { Content = Loc.T("Rechercher (6 s)"), Padding = new Thickness(10, 2), Margin = new Thickness(0, 0, 8, 0) };
        scanBar.Children.Add(scanBtn);
        scanBar.Children.Add(new CheckBox { Content = Loc.T("tous les appareils Bluetooth"), VerticalAlignment = VerticalAlignment.Center });
        panel.Children.Add(scanBar);
        scanList.Background = PanelBg; scanList.BorderBrush = Border1; scanList.BorderThickness = new Thickness(1);
        scanList.Margin = new Thickness(0, 4);
        scanList.IsEnabled = false;
        panel.Children.Add(scanList);
        var addScanned = new Button { Content = Loc.T("+ Ajouter le masque sélectionné"), Padding = new Thickness(10, 2), IsEnabled = false };
        panel.Children.Add(addScanned);
        scanNote.Text = Loc.T("Recherche Bluetooth indisponible sur Mac : déclarez le masque avec le numéro qu'il porte dans masks.txt (MaskCtl, sur le PC Windows).");
        panel.Children.Add(scanNote);

        panel.Children.Add(Label(Loc.T("Réglages")));
        var set = new WrapPanel();
        set.Children.Add(new TextBlock { Text = Loc.T("Décalage voix du robot → bouche (ms) :"), Foreground = Muted, FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
        delayBox.Margin = new Thickness(6, 0, 0, 0);
        delayBox.Text = voiceDelay.ToString();
        ToolTip.SetTip(delayBox, Loc.T("Mesuré une fois : positif si la voix du robot sort APRÈS la commande (la bouche est retardée d'autant), " +
            "négatif si l'ordre au robot doit partir plus tôt."));
        // Only integers are taken; until the text parses again, voiceDelay keeps its last valid
        // value. Negative values are accepted, as the tooltip describes.
        delayBox.TextChanged += (_, _) => { if (!loading && int.TryParse((delayBox.Text ?? "").Trim(), out int v)) { voiceDelay = v; Touch(); } };
        set.Children.Add(delayBox);
        panel.Children.Add(set);

        var exe = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
        var browse = new Button { Content = "…", Padding = new Thickness(8, 1), Margin = new Thickness(4, 0, 0, 0) };
        browse.Click += async (_, _) =>
        {
            var files = await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = "MaskCtl.exe",
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new Avalonia.Platform.Storage.FilePickerFileType("MaskCtl") { Patterns = new[] { "MaskCtl.exe" } },
                    new Avalonia.Platform.Storage.FilePickerFileType(Loc.T("Exécutables")) { Patterns = new[] { "*.exe" } },
                },
            });
            // A cancelled picker, or a file with no local path, leaves the box untouched. Setting
            // Text fires the TextChanged handler below, which records the path and marks the
            // window dirty.
            if (files.Count > 0 && files[0].TryGetLocalPath() is { } p) exeBox.Text = p;
        };
        DockPanel.SetDock(browse, Dock.Right);
        var exeLbl = new TextBlock { Text = Loc.T("MaskCtl.exe : "), Foreground = Muted, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(exeLbl, Dock.Left);
        exeBox.Text = maskCtlExe ?? "";
        ToolTip.SetTip(exeBox, Loc.T("Chemin de MaskCtl.exe (pilote Bluetooth des masques). Lancé automatiquement quand la salle déclare des masques."));
        exeBox.TextChanged += (_, _) =>
        {
            if (loading) return;
            var t = (exeBox.Text ?? "").Trim();
            // A blank path is stored as null, not as an empty string.
            maskCtlExe = t.Length > 0 ? t : null;
            Touch();
        };
        exe.Children.Add(browse); exe.Children.Add(exeLbl); exe.Children.Add(exeBox);
        panel.Children.Add(exe);

        panel.Children.Add(new TextBlock
        {
            Foreground = Muted, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0),
            Text = Loc.T("Le masque doit être allumé et non appairé dans Windows ; MaskCtl s'y connecte en Bluetooth ") +
                   Loc.T("(un seul lien à la fois : fermez l'application mobile). ") +
                   Loc.T("Les visages du catalogue occupent les 20 emplacements mémorisés du masque (« faces upload » dans MaskCtl). ") +
                   Loc.T("Un bloc « Parler » exige un WAV : la bouche est calculée par MaskCtl à l'ouverture du show."),
        });

        root.Children.Add(new ScrollViewer { Content = panel });
        Content = root;

        // Initial fill under loading. The selection that follows runs Select through
        // SelectionChanged, or Select(-1) runs directly when there are no masks.
        loading = true;
        Rebuild();
        loading = false;
        if (masks.Count > 0) list.SelectedIndex = 0; else Select(-1);
        dirty = false;
        Title = (Title ?? "").TrimEnd('*');
        // Les réglages affichés en entrant ne comptent pas pour « non enregistré ».
        Opened += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            // Posted at background priority so it runs after the title updates queued while the
            // window opened. From here on Touch records changes, and anything flagged before is
            // cleared.
            settled = true;
            dirty = false;
            Title = (Title ?? "").TrimEnd('*');
        }, Avalonia.Threading.DispatcherPriority.Background);
        Closing += async (_, e) =>
        {
            // Either the second pass after the prompt or nothing to save: let the close proceed.
            if (closingConfirmed || !dirty) return;
            // Cancel is set before the first await because the handler returns to its caller at
            // that await; a later setting would come too late. The close is resumed by hand below.
            e.Cancel = true;
            var r = await MacDialogs.Ask3(this, Loc.T("Modifications non enregistrées. Enregistrer ?"), "DorviVex — Masques LED", MacIcon.Question);
            // A null answer keeps the window open. True saves first and stays open if Save fails;
            // false closes without saving.
            if (r == null) return;
            if (r == true && !await Save()) return;
            closingConfirmed = true; Close();
        };
    }

    private static TextBlock Label(string text)
        => new() { Text = text, Foreground = Muted, FontSize = 11, Margin = new Thickness(0, 8, 0, 1) };

    /// <summary>
    /// Null when nothing is selected or the index no longer fits the list.
    /// </summary>
    private MaskDecl? Cur => list.SelectedIndex is var i && i >= 0 && i < masks.Count ? masks[i] : null;

    private string Unique(string basis)
    {
        // The comparison ignores case, so with "masque" present, "Masque" counts as taken. The
        // counter is pre-incremented, so the first suffix tried is 2.
        var name = basis; int n = 1;
        while (masks.Any(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase))) name = $"{basis} {++n}";
        return name;
    }

    /// <summary>
    /// Does nothing before settled; the star is appended only once, however many edits follow.
    /// </summary>
    private void Touch() { if (!settled) return; dirty = true; if (!(Title ?? "").EndsWith('*')) Title += "*"; }

    private async System.Threading.Tasks.Task<bool> Save()
    {
        var s = session();
        if (s == null) return false;
        if (!await RobotsWindow.SameVenue(this, s, venuePath, venueName)) return false;
        try
        {
            // Masks with an empty name are not applied. Any exception from ApplyMasks is shown and
            // reported as a failed save, which also keeps the window open when saving from the
            // close prompt.
            s.ApplyMasks(masks.Where(m => m.Name.Length > 0).ToList(), voiceDelay, maskCtlExe);
        }
        catch (Exception e)
        {
            await MacDialogs.Info(this, e.Message, "DorviVex — Masques LED", MacIcon.Error);
            return false;
        }
        // Only a successful apply clears dirty and the star.
        dirty = false;
        Title = (Title ?? "").TrimEnd('*');
        return true;
    }

    /// <summary>
    /// Un contrôle qui rebâtit la liste à chaque frappe (le nom) ne peut pas en être source.
    /// </summary>
    private void Edit(Action<MaskDecl> edit, bool rename = false)
    {
        if (loading || Cur is not { } cur) return;
        // Changes are detected by comparing the mask's JSON before and after. A keystroke that
        // changes nothing, such as a trim that gives back the same value, neither marks the window
        // dirty nor rebuilds the list.
        var before = System.Text.Json.JsonSerializer.Serialize(cur);
        edit(cur);
        if (System.Text.Json.JsonSerializer.Serialize(cur) == before) return;
        Touch();
        if (rename)
        {
            var i = list.SelectedIndex;
            Rebuild();
            // The previous index is put back after Rebuild replaces ItemsSource. This happens
            // under loading, so Select doesn't rewrite the name box the user is typing in.
            loading = true; list.SelectedIndex = i; loading = false;
        }
    }

    private void Rebuild()
    {
        // Restores the caller's loading value instead of clearing it, so a Rebuild inside an outer
        // loading block, such as the constructor's, doesn't end that block early.
        var was = loading;
        loading = true;
        list.ItemsSource = masks.Select(m => m.Name).ToList();
        loading = was;
    }

    /// <summary>Le module auquel un masque tout juste déclaré appartient : le premier qui
    /// parle maskctl au show, sinon « masques ».</summary>
    private string MaskModule()
        => modules.FirstOrDefault(m => m.PipeName?.Equals("maskctl", StringComparison.OrdinalIgnoreCase) ?? false)?.Name ?? "masques";

    private void Select(int i)
    {
        // Field text is set under loading, so the TextChanged handlers don't write these values
        // back into the mask. With no valid index, the three boxes are emptied and disabled.
        loading = true;
        bool has = i >= 0 && i < masks.Count;
        mName.IsEnabled = mTarget.IsEnabled = mBright.IsEnabled = has;
        mName.Text = has ? masks[i].Name : "";
        mTarget.Text = has ? masks[i].Target : "";
        mBright.Text = has ? masks[i].Brightness.ToString() : "";
        loading = false;
    }
}
