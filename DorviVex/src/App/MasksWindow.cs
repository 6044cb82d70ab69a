/*
 * A window for editing a venue's LED mask declarations, the robot-voice delay and the MaskCtl
 * path, all held as pending values and handed back through the onApply callback only when Save
 * runs. Text boxes write into the selected MaskDecl through Edit. The loading flag, raised by
 * Rebuild and Select, stops programmatic fills from writing back or marking the window dirty. Test
 * buttons and the catalog arrows send text commands through Hooks.Send, addressed to the selected
 * mask's module. Discovery and registration go through Hooks.Scan and Hooks.Register. Touch marks
 * unsaved work, and Closing offers to save it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DorviVex.Core;
using DorviVex.Core.Files;
using Microsoft.Win32;

namespace DorviVex.App;

/// <summary>Studio LED masks: the declared names (the ones a block's Masque command targets),
/// their live-test buttons, and the delay between the robot's voice and the mask's mouth.</summary>
public sealed class MasksWindow : Window
{
    /// <summary>
    /// Callbacks supplied by the caller. Send gets a module name and a command line. Scan's bool
    /// asks for all Bluetooth devices rather than masks only. Register returns the number a found
    /// device was given, where a value of zero or less means failure.
    /// </summary>
    public sealed record Hooks(Action<string, string> Send,
        System.Func<bool, Task<List<(string Name, int Rssi)>>>? Scan = null,
        Func<string, int>? Register = null);

    /// <summary>
    /// Working list built by JsonStore.Clone from venue.Masks. After each Rebuild, item i of the
    /// list box shows masks[i], and Cur and Select rely on that pairing.
    /// </summary>
    private readonly List<MaskDecl> masks;
    /// <summary>
    /// Read only by MaskModule, to pick the module name given to new masks.
    /// </summary>
    private readonly List<ModuleDecl> modules;
    /// <summary>
    /// Pending delay, passed to apply by Save and updated by delayBox only when its text parses as
    /// an integer.
    /// </summary>
    private int voiceDelay;
    /// <summary>
    /// Pending MaskCtl path; null when the box is blank.
    /// </summary>
    private string? maskCtlExe;
    /// <summary>
    /// Receives the kept masks, the delay and the path on each Save.
    /// </summary>
    private readonly Action<List<MaskDecl>, int, string?> apply;
    private readonly Hooks hooks;
    private readonly ListBox list = new();
    private readonly TextBox mName = new(), mTarget = new(), mBright = new();
    private readonly ComboBox mModule = new();
    private readonly TextBox delayBox = new(), exeBox = new();
    private readonly ComboBox tryKind = new();
    private readonly TextBox tryNum = new();
    private readonly ListBox scanList = new();
    private readonly Button scanBtn = new();
    private readonly Button addFoundBtn = new();
    private readonly CheckBox scanAll = new();
    private readonly TextBlock scanNote = new();
    /// <summary>
    /// loading suppresses change handlers while code fills controls; dirty is set by Touch, cleared
    /// by Save and checked on Closing.
    /// </summary>
    private bool loading, dirty;

    /// <summary>
    /// Disables the scan button while awaiting Hooks.Scan and restores its label in finally, so a
    /// thrown scan still leaves the button usable. Each item shows name and RSSI, but keeps the
    /// bare name in Tag for AddFound.
    /// </summary>
    private async Task RunScan()
    {
        var scan = hooks?.Scan;
        // Without a Scan hook, the note explains why and no search starts.
        if (scan is null) { scanNote.Text = Loc.T("Recherche indisponible : renseignez MaskCtl.exe ci-dessous."); return; }
        scanBtn.IsEnabled = false;
        var was = (string?)scanBtn.Content;
        scanBtn.Content = Loc.T("Recherche…");
        scanList.Items.Clear();
        scanNote.Text = Loc.T("Recherche Bluetooth en cours…");
        try
        {
            // The checkbox state becomes Scan's bool, so true widens the search to every device.
            var found = await scan(scanAll.IsChecked == true);
            foreach (var (name, rssi) in found)
                scanList.Items.Add(new ListBoxItem { Content = Loc.T("{0}    {1} dBm", name, rssi), Tag = name });
            // An empty result gets an explanation, since an already connected mask stops
            // advertising and so is absent.
            scanNote.Text = found.Count == 0
                ? Loc.T("Aucun masque trouvé. Le masque est-il allumé, et déconnecté de l'application mobile ? ") +
                  Loc.T("Un masque déjà piloté par MaskCtl ne s'annonce plus : c'est normal qu'il n'apparaisse pas.")
                : Loc.T("{0} appareil(s) à portée. Un masque déjà connecté n'apparaît pas.", found.Count);
        }
        catch (Exception x) { scanNote.Text = Loc.T("Recherche impossible : ") + x.Message; }
        finally { scanBtn.Content = was; scanBtn.IsEnabled = true; }
    }

    /// <summary>
    /// Registers the selected scan result with MaskCtl first, then declares it here with the
    /// returned number as its Target. A failed registration stops before anything is declared.
    /// </summary>
    private void AddFound()
    {
        // Needs a selected item whose Tag holds the found name. Without one, nothing happens.
        if (scanList.SelectedItem is not ListBoxItem { Tag: string found }) return;
        // 1. add it to MaskCtl's own list (masks.txt).
        int? number = hooks?.Register?.Invoke(found);
        // Covers both a missing Register hook (null) and a returned number of zero or less.
        if (number is not (int n) || n <= 0)
        {
            scanNote.Text = Loc.T("Impossible d'inscrire « ") + found + Loc.T(" » dans la liste de MaskCtl (masks.txt).");
            return;
        }
        // 2. declare it here, with that number as its target.
        var module = MaskModule();
        // Duplicates are found by Target text. A register result of 3 matches a mask whose Target
        // is "3", but not one with "03" or "*".
        var existing = masks.FirstOrDefault(m => m.Target == n.ToString());
        if (existing is not null)
        {
            scanNote.Text = Loc.T("« {0} » est déjà le masque n° {1} (« {2} »).", found, n, existing.Name);
            // Selects the existing declaration instead of adding a second one for the same number.
            list.SelectedIndex = masks.IndexOf(existing);
            return;
        }
        // The scanned name is made unique among declared names; the Target is the number as text.
        masks.Add(new MaskDecl { Name = Unique(found), Module = module, Target = n.ToString() });
        Touch();
        Rebuild();
        // Rebuild leaves nothing selected, so the new last entry is selected explicitly.
        list.SelectedIndex = masks.Count - 1;
        scanNote.Text = Loc.T("« {0} » inscrit en n° {1}. Enregistrez, puis « Reconnecter » pour l'attacher.", found, n);
    }

    /// <summary>
    /// Step 0 resends the current number, and -1 or +1 moves through the catalog. Unparsable text
    /// counts as 0, and the result is clamped to 0..255 and written back. Text "255" with step +1
    /// stays 255; text "abc" with step -1 gives 0. For Target "2", the second kind and 5, the
    /// command is "2 anim 5".
    /// </summary>
    private void SendNumber(int step)
    {
        var m = Cur;
        // Nothing is sent, and the number is not changed, without a selected mask.
        if (m is null) return;
        _ = int.TryParse(tryNum.Text.Trim(), out int n);
        n = Math.Clamp(n + step, 0, 255);
        tryNum.Text = n.ToString();
        // The indices follow the order in which tryKind's three items are added in the
        // constructor.
        string kind = tryKind.SelectedIndex switch { 1 => "anim", 2 => "diy", _ => "img" };
        hooks?.Send(m.Module, $"{m.Target} {kind} {n}");
    }

    /// <summary>
    /// Builds the whole window in code. The working values are taken from the venue first, because
    /// the controls below are filled from them.
    /// </summary>
    public MasksWindow(Venue venue, Action<List<MaskDecl>, int, string?> onApply, Hooks hooks)
    {
        masks = JsonStore.Clone(venue.Masks);
        modules = venue.Modules;
        voiceDelay = venue.RobotVoiceDelayMs;
        maskCtlExe = venue.MaskCtlExe;
        apply = onApply;
        this.hooks = hooks;
        Title = Loc.T("DorviVex {0} — Masques LED : {1}", "2026.296", venue.Name);
        Width = 560; Height = 620;
        Background = new SolidColorBrush(Color.FromRgb(20, 20, 24));
        if (MainWindow.AppIcon is not null) Icon = MainWindow.AppIcon;
        // These styles are keyed by type, so they act as implicit styles for every TextBlock and
        // TextBox in the window that does not set these properties itself.
        var txtStyle = new Style(typeof(TextBlock));
        txtStyle.Setters.Add(new Setter(TextBlock.ForegroundProperty, Fg));
        Resources.Add(typeof(TextBlock), txtStyle);
        var tbStyle = new Style(typeof(TextBox));
        tbStyle.Setters.Add(new Setter(BackgroundProperty, PanelBg));
        tbStyle.Setters.Add(new Setter(ForegroundProperty, Fg));
        tbStyle.Setters.Add(new Setter(BorderBrushProperty, Border1));
        tbStyle.Setters.Add(new Setter(VerticalContentAlignmentProperty, VerticalAlignment.Center));
        Resources.Add(typeof(TextBox), tbStyle);
        list.Background = PanelBg; list.Foreground = Fg; list.BorderBrush = Border1; list.Height = 100;

        var root = new DockPanel { Margin = new Thickness(12) };
        var bar = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        var close = new Button { Content = Loc.T("Fermer"), Padding = new Thickness(14, 4, 14, 4), Margin = new Thickness(8, 0, 0, 0) };
        close.Click += (_, _) => Close();
        var save = new Button { Content = Loc.T("Enregistrer"), Padding = new Thickness(14, 4, 14, 4), FontWeight = FontWeights.SemiBold };
        save.Click += (_, _) => Save();
        DockPanel.SetDock(close, Dock.Right);
        DockPanel.SetDock(save, Dock.Right);
        bar.Children.Add(close);
        bar.Children.Add(save);
        bar.Children.Add(new TextBlock { Foreground = Muted, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, Text = Loc.T("Les blocs « Masque… » de la timeline visent ces noms.") });
        DockPanel.SetDock(bar, Dock.Bottom); root.Children.Add(bar);

        var body = new StackPanel();
        // ---- list + add/remove
        var listBar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
        var add = new Button { Content = Loc.T("+ Masque"), Padding = new Thickness(8, 2, 8, 2) };
        // A new mask gets a unique default name, the MaskCtl module, and Target equal to the new
        // count. With two masks declared, the third gets "3".
        add.Click += (_, _) =>
        {
            masks.Add(new MaskDecl { Name = Unique(Loc.T("Masque")), Module = MaskModule(), Target = (masks.Count + 1).ToString() });
            Touch(); Rebuild(); list.SelectedIndex = masks.Count - 1;
        };
        var del = new Button { Content = Loc.T("− Supprimer"), Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(4, 0, 0, 0) };
        del.Click += (_, _) =>
        {
            // After a removal, the same index stays selected, or the new last one. Removing index
            // 2 of 3 selects index 1. An empty list calls Select(-1), which clears and disables
            // the fields.
            int i = list.SelectedIndex;
            if (i < 0 || i >= masks.Count) return;
            masks.RemoveAt(i); Touch(); Rebuild();
            if (masks.Count > 0) list.SelectedIndex = Math.Min(i, masks.Count - 1);
            else Select(-1);
        };
        listBar.Children.Add(add);
        listBar.Children.Add(del);
        body.Children.Add(listBar);
        // Rebuild clears the items, which fires SelectionChanged; the loading check keeps that
        // from reaching Select.
        list.SelectionChanged += (_, _) => { if (!loading) Select(list.SelectedIndex); };
        body.Children.Add(list);

        body.Children.Add(Label(Loc.T("Nom (celui des blocs de la timeline)")));
        // Renaming updates only the visible item's content, so the selection survives without a
        // Rebuild.
        mName.TextChanged += (_, _) => Edit(m => m.Name = mName.Text.Trim(), rename: true);
        body.Children.Add(mName);

        var modRow = new WrapPanel();
        modRow.Children.Add(new TextBlock { Text = Loc.T("Numéro dans MaskCtl (1, 2… ou * = tous) :"), Foreground = Muted, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 8, 6, 0) });
        mTarget.MinWidth = 40; mTarget.Margin = new Thickness(0, 8, 14, 0);
        // Blank text stores "1" on the mask but leaves the box empty.
        mTarget.TextChanged += (_, _) => Edit(m => m.Target = mTarget.Text.Trim().Length > 0 ? mTarget.Text.Trim() : "1");
        modRow.Children.Add(mTarget);
        modRow.Children.Add(new TextBlock { Text = Loc.T("Luminosité (0-255) :"), Foreground = Muted, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 8, 6, 0) });
        mBright.MinWidth = 50; mBright.Margin = new Thickness(0, 8, 0, 0);
        // Text that does not parse is ignored, and values are clamped, so 300 is stored as 255.
        mBright.TextChanged += (_, _) => Edit(m => { if (int.TryParse(mBright.Text.Trim(), out int b)) m.Brightness = Math.Clamp(b, 0, 255); });
        modRow.Children.Add(mBright);
        body.Children.Add(modRow);
        body.Children.Add(Label(Loc.T("Essais en direct (le masque doit être connecté à MaskCtl)")));
        var test = new WrapPanel();
        // Each test button builds its command from the mask selected at click time. Without a
        // selection, the click does nothing.
        void Tile(string text, Func<MaskDecl, string> payload, string? tip = null)
        {
            var b = new Button { Content = text, Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 0, 6, 4), ToolTip = tip };
            b.Click += (_, _) => { var m = Cur; if (m is not null) hooks?.Send(m.Module, payload(m)); };
            test.Children.Add(b);
        }
        Tile(Loc.T("Repos"), m => m.Target + " diy 0");
        Tile(Loc.T("Surprise"), m => m.Target + " diy 18");
        Tile(Loc.T("Allumer"), m => $"{m.Target} light {m.Brightness}");
        Tile(Loc.T("Noir"), m => m.Target + " light 0");
        // These two commands ignore the mask, but they are still sent to the selected mask's
        // module, so they need a selection too.
        Tile(Loc.T("Arrêter"), _ => "stopseq", Loc.T("Arrête une séquence ou une parole en cours"));
        Tile(Loc.T("Reconnecter"), _ => "rescan", Loc.T("MaskCtl : reconnecte les masques absents"));
        body.Children.Add(test);

        // ---- catalog exploration
        var sweep = new WrapPanel { Margin = new Thickness(0, 2, 0, 0) };
        sweep.Children.Add(new TextBlock { Text = Loc.T("Afficher"), Foreground = Muted, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        tryKind.Background = PanelBg; tryKind.Foreground = Fg; tryKind.MinWidth = 190; tryKind.FontSize = 12;
        tryKind.Items.Add(Loc.T("l'image d'usine n°"));
        tryKind.Items.Add(Loc.T("l'animation d'usine n°"));
        tryKind.Items.Add(Loc.T("l'image mémorisée n°"));
        tryKind.SelectedIndex = 0;
        sweep.Children.Add(tryKind);
        tryNum.MinWidth = 50; tryNum.Text = "1"; tryNum.Margin = new Thickness(6, 0, 6, 0);
        sweep.Children.Add(tryNum);
        var go = new Button { Content = Loc.T("Afficher"), Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(0, 0, 6, 0) };
        go.Click += (_, _) => SendNumber(0); sweep.Children.Add(go);
        var prev = new Button { Content = "◀", Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 0, 4, 0), ToolTip = Loc.T("Numéro précédent") };
        prev.Click += (_, _) => SendNumber(-1); sweep.Children.Add(prev);
        var next = new Button { Content = "▶", Padding = new Thickness(8, 2, 8, 2), ToolTip = Loc.T("Numéro suivant — pour parcourir le catalogue du masque") };
        next.Click += (_, _) => SendNumber(1); sweep.Children.Add(next);
        body.Children.Add(sweep);
        body.Children.Add(new TextBlock { Foreground = Muted, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0),
            Text = Loc.T("Les flèches parcourent les numéros : c'est ainsi qu'on repère les images et animations d'usine du masque, ") +
                   Loc.T("qui ne sont documentées nulle part. Le même numéro se règle ensuite dans un bloc « Masque… » de la timeline.") });

        // ---- discovery & registration
        body.Children.Add(Label(Loc.T("Masques à portée")));
        var scanRow = new WrapPanel();
        scanBtn.Content = Loc.T("Rechercher (6 s)");
        scanBtn.Padding = new Thickness(10, 2, 10, 2);
        scanBtn.Margin = new Thickness(0, 0, 8, 0);
        scanBtn.ToolTip = Loc.T("Lance la recherche Bluetooth de MaskCtl. Un masque DÉJÀ connecté n'apparaît pas : il a cessé de s'annoncer.");
        // Awaits the scan, so the window stays responsive while it runs.
        scanBtn.Click += async (_, _) => await RunScan();
        scanRow.Children.Add(scanBtn);
        scanAll.Content = Loc.T("tous les appareils Bluetooth");
        scanAll.Foreground = Fg;
        scanAll.VerticalAlignment = VerticalAlignment.Center;
        scanAll.ToolTip = Loc.T("Un masque neuf ne s'annonce pas forcément sous un nom commençant par MASK.");
        scanRow.Children.Add(scanAll);
        body.Children.Add(scanRow);
        scanList.Background = PanelBg; scanList.Foreground = Fg; scanList.BorderBrush = Border1;
        scanList.Height = 72; scanList.Margin = new Thickness(0, 4, 0, 4);
        // Adding is possible only while a scan result is selected. RunScan clears the list, which
        // removes the selection.
        scanList.SelectionChanged += (_, _) => addFoundBtn.IsEnabled = scanList.SelectedItem is not null;
        body.Children.Add(scanList);
        addFoundBtn.Content = Loc.T("+ Ajouter le masque sélectionné");
        addFoundBtn.Padding = new Thickness(10, 2, 10, 2);
        addFoundBtn.IsEnabled = false;
        addFoundBtn.ToolTip = Loc.T("Inscrit le masque dans la liste de MaskCtl (masks.txt) et le déclare ici avec son numéro.");
        addFoundBtn.Click += (_, _) => AddFound();
        body.Children.Add(addFoundBtn);
        scanNote.Foreground = Muted;
        scanNote.FontSize = 11;
        scanNote.TextWrapping = TextWrapping.Wrap;
        scanNote.Margin = new Thickness(0, 4, 0, 0);
        body.Children.Add(scanNote);

        body.Children.Add(Label(Loc.T("Réglages")));
        var dRow = new WrapPanel();
        dRow.Children.Add(new TextBlock { Text = Loc.T("Décalage voix du robot → bouche (ms) :"), Foreground = Muted, FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
        delayBox.MinWidth = 60; delayBox.Margin = new Thickness(6, 0, 0, 0);
        delayBox.Text = voiceDelay.ToString();
        delayBox.ToolTip = Loc.T("Mesuré une fois : positif si la voix du robot sort APRÈS la commande (la bouche est retardée d'autant), négatif si l'ordre au robot doit partir plus tôt.");
        // Invalid text keeps the previous delay and does not mark the window dirty.
        delayBox.TextChanged += (_, _) => { if (!loading && int.TryParse(delayBox.Text.Trim(), out int d)) { voiceDelay = d; Touch(); } };
        dRow.Children.Add(delayBox);
        body.Children.Add(dRow);
        // ---- MaskCtl location
        var exeRow = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
        var pick = new Button { Content = "…", Padding = new Thickness(8, 1, 8, 1), Margin = new Thickness(4, 0, 0, 0) };
        pick.Click += (_, _) =>
        {
            var dlg = new OpenFileDialog { Filter = Loc.T("MaskCtl|MaskCtl.exe|Exécutables|*.exe"), Title = "MaskCtl.exe" };
            // Only a confirmed dialog writes the path. That goes through exeBox's TextChanged
            // handler, which stores it and calls Touch.
            if (dlg.ShowDialog(this) == true) exeBox.Text = dlg.FileName;
        };
        DockPanel.SetDock(pick, Dock.Right);
        var exeLabel = new TextBlock { Text = Loc.T("MaskCtl.exe : "), Foreground = Muted, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(exeLabel, Dock.Left);
        exeBox.Text = maskCtlExe ?? "";
        exeBox.ToolTip = Loc.T("Chemin de MaskCtl.exe (pilote Bluetooth des masques). Lancé automatiquement quand la salle déclare des masques.");
        // A blank or whitespace path is stored as null.
        exeBox.TextChanged += (_, _) => { if (!loading) { maskCtlExe = exeBox.Text.Trim().Length > 0 ? exeBox.Text.Trim() : null; Touch(); } };
        exeRow.Children.Add(pick);
        exeRow.Children.Add(exeLabel);
        exeRow.Children.Add(exeBox);
        body.Children.Add(exeRow);

        body.Children.Add(new TextBlock
        {
            Foreground = Muted, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0),
            Text = Loc.T("Le masque doit être allumé et non appairé dans Windows ; MaskCtl s'y connecte en Bluetooth (un seul lien à la fois : fermez l'application mobile). ") +
                   Loc.T("Les visages du catalogue occupent les 20 emplacements mémorisés du masque (« faces upload » dans MaskCtl). ") +
                   Loc.T("Un bloc « Parler » exige un WAV : la bouche est calculée par MaskCtl à l'ouverture du show.")
        });

        root.Children.Add(body);
        Content = root;

        // Initial fill: the first mask is selected if there is one; otherwise the fields are
        // cleared and disabled.
        Rebuild();
        if (list.Items.Count > 0) list.SelectedIndex = 0;
        else Select(-1);
        // Asks only when there are unsaved changes and App.Studio is false. Cancel keeps the
        // window open, Yes saves before closing, and No closes and discards the working copy.
        Closing += (_, e) =>
        {
            if (!dirty || App.Studio) return;
            var ans = MessageBox.Show(this, Loc.T("Modifications non enregistrées. Enregistrer ?"), "DorviVex — Masques LED", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (ans == MessageBoxResult.Cancel) e.Cancel = true;
            else if (ans == MessageBoxResult.Yes) Save();
        };
    }

    private static TextBlock Label(string text) => new() { Text = text, Foreground = Muted, FontSize = 11, Margin = new Thickness(0, 8, 0, 1) };

    /// <summary>
    /// Null when nothing is selected or the index falls outside masks.
    /// </summary>
    private MaskDecl? Cur => list.SelectedIndex is >= 0 and var i && i < masks.Count ? masks[i] : null;

    /// <summary>
    /// Comparison ignores case. If "Masque" is taken, this returns "Masque 2", then "Masque 3" and
    /// so on, because k starts at 1 and is incremented before first use.
    /// </summary>
    private string Unique(string basis)
    {
        string n = basis; int k = 1;
        while (masks.Any(x => x.Name.Equals(n, StringComparison.OrdinalIgnoreCase))) n = $"{basis} {++k}";
        return n;
    }

    /// <summary>
    /// The asterisk is added once, however many edits follow.
    /// </summary>
    private void Touch()
    {
        dirty = true;
        if (!Title.EndsWith('*')) Title += "*";
    }

    /// <summary>
    /// Masks with an empty name are left out of what apply receives, but they stay in the working
    /// list.
    /// </summary>
    private void Save()
    {
        apply(masks.Where(m => m.Name.Length > 0).ToList(), voiceDelay, maskCtlExe);
        dirty = false;
        Title = Title.TrimEnd('*');
    }

    /// <summary>
    /// Skips while Select or Rebuild is filling controls, so their assignments do not write back or
    /// set dirty. rename also refreshes the selected list item's text.
    /// </summary>
    private void Edit(Action<MaskDecl> edit, bool rename = false)
    {
        if (loading) return;
        if (Cur is not MaskDecl m) return;
        edit(m);
        Touch();
        if (rename && list.SelectedIndex >= 0 && list.Items[list.SelectedIndex] is ListBoxItem it)
            it.Content = m.Name;
    }

    /// <summary>
    /// loading stays set while the items are replaced, so the SelectionChanged events raised
    /// meanwhile are ignored.
    /// </summary>
    private void Rebuild()
    {
        loading = true;
        list.Items.Clear();
        foreach (var m in masks) list.Items.Add(new ListBoxItem { Content = m.Name });
        loading = false;
    }

    /// <summary>
    /// Picks the first module whose PipeName equals "maskctl" regardless of case, and falls back to
    /// "masques" when none matches.
    /// </summary>
    private string MaskModule() => modules.FirstOrDefault(m => m.PipeName?.Equals("maskctl", StringComparison.OrdinalIgnoreCase) == true)?.Name ?? "masques";

    /// <summary>
    /// Fills the detail fields for index i, or clears and disables them when i is out of range.
    /// loading keeps these assignments from triggering Edit.
    /// </summary>
    private void Select(int i)
    {
        loading = true;
        bool has = i >= 0 && i < masks.Count;
        mName.IsEnabled = mModule.IsEnabled = mTarget.IsEnabled = mBright.IsEnabled = has;
        mName.Text = has ? masks[i].Name : "";
        mModule.SelectedItem = has ? masks[i].Module : null;
        mTarget.Text = has ? masks[i].Target : "";
        mBright.Text = has ? masks[i].Brightness.ToString() : "";
        loading = false;
    }

    /// <summary>
    /// Shared by all instances and used both by the implicit styles and by properties set directly
    /// on the controls.
    /// </summary>
    private static readonly Brush Fg = new SolidColorBrush(Color.FromRgb(232, 232, 238)), Muted = new SolidColorBrush(Color.FromRgb(154, 154, 165)),
        PanelBg = new SolidColorBrush(Color.FromRgb(30, 30, 34)), Border1 = new SolidColorBrush(Color.FromRgb(58, 58, 68));
}
