/*
 * Builds the "DMX" toolbar button and its flyout menu, which opens the DMX tool windows for the
 * show session supplied by the owner. The session, current step and targets are getters that are
 * read at the time of each action, so every tool works on whichever session is loaded at that
 * moment. Most entries go through Need() first, which reports a message and cancels the action
 * when no session is loaded. The manual, visualiser, palettes and AI windows are each kept to one
 * instance: a field holds the open window, and its Closed handler sets that field back to null.
 * Adopt connects a newly loaded session to the shared faders and the visualiser.
 */
using DorviVex.Core;

#nullable enable
namespace DorviVex.Mac;

public sealed class DmxMenu : IDisposable
{
    readonly Avalonia.Controls.Window owner;
    readonly Func<ShowSession?> session;
    readonly Func<int> step;
    readonly Func<IReadOnlyCollection<string>> targets;
    readonly Action<string> report;
    readonly Action changed;
    readonly Action<int> stepsChanged;

    /// <summary>
    /// Each field is non-null only while its window is open, so opening the same tool again brings
    /// the existing window to the front instead of creating a second one.
    /// </summary>
    ManualControlWindow? manualWindow;
    VisualizerWindow? visualizerWindow;
    PalettesWindow? palettesWindow;
    AiStreamWindow? aiWindow;

    public MacDmxTools Tools { get; }
    public MacVisualizer Visualizer { get; }
    public MacDmxSettings Settings { get; } = MacDmxSettings.Load();
    public Avalonia.Controls.Button Button { get; }

    public DmxMenu(Avalonia.Controls.Window owner, Func<ShowSession?> session, Func<int> step,
        Func<IReadOnlyCollection<string>> targets, Action<string> report, Action changed,
        Action<int> stepsChanged)
    {
        this.owner = owner;
        this.session = session;
        this.step = step;
        this.targets = targets;
        this.report = report;
        this.changed = changed;
        this.stepsChanged = stepsChanged;
        Tools = new MacDmxTools(session);
        Visualizer = new MacVisualizer(session, Settings);

        var menu = new Avalonia.Controls.MenuFlyout();

        // Local helper that localises the header through Loc.T and runs the given action on click.
        Avalonia.Controls.MenuItem Item(string header, Action click)
        {
            var item = new Avalonia.Controls.MenuItem { Header = Loc.T(header) };
            item.Click += (_, _) => click();
            return item;
        }

        // Need() returns null after reporting, and the `is { }` pattern then skips opening the
        // tool.
        menu.Items.Add(Item("Valeurs DMX…", () => { if (Need() is { }) Tools.OpenMonitor(owner); }));
        menu.Items.Add(Item("Potentiomètres DMX…", () => { if (Need() is { }) Tools.OpenFaders(owner, 0, 0); }));
        // The visualiser does not call Need(), so it opens without a session; its media folder is
        // read lazily and is null while no session is loaded.
        menu.Items.Add(Item("Mode visualiseur (Art-Net / sACN reçu)…", OpenVisualizer));
        menu.Items.Add(new Avalonia.Controls.Separator());
        menu.Items.Add(Item("Contrôles manuels…", OpenManual));
        menu.Items.Add(Item("Palettes…", OpenPalettes));
        menu.Items.Add(new Avalonia.Controls.Separator());
        menu.Items.Add(Item("Exporter pour un player autonome…", async () => await OpenPlayerExport()));
        menu.Items.Add(Item("Stream DMX par une IA…", OpenAiStream));

        var button = new Avalonia.Controls.Button { Content = "DMX", Margin = new Avalonia.Thickness(4, 6) };
        button.Flyout = menu;
        Button = button;
    }

    /// <summary>
    /// Returns the current session, or shows the localised "no room loaded" message and returns
    /// null, so callers only need to check for null and return.
    /// </summary>
    ShowSession? Need()
    {
        var s = session();
        if (s is null) report(Loc.T("Aucune salle chargée."));
        return s;
    }

    /// Branche les outils de la fenêtre sur la salle chargée.
    public void Adopt(ShowSession s)
    {
        // Hands the session the fader set owned by Tools, so fader changes made in the tool
        // windows reach this session's output.
        s.Faders = Tools.Faders;
        Visualizer.Attach(s);
        s.PushOverlays();
        // Rebuilds the palettes only if that window is open, so its content follows the newly
        // adopted session.
        palettesWindow?.Build();
    }

    public string OutputNote => Visualizer.TitleNote;

    public void OpenManual()
    {
        if (Need() is not { })
            return;
        if (manualWindow is not null) { manualWindow.Activate(); return; }
        manualWindow = new ManualControlWindow(session);
        // When the window closes, the field is cleared and the owner is notified through changed.
        manualWindow.Closed += (_, _) => { manualWindow = null; changed(); };
        manualWindow.Show(owner);
    }

    public void OpenVisualizer()
    {
        if (visualizerWindow is not null) { visualizerWindow.Activate(); return; }
        visualizerWindow = new VisualizerWindow(Visualizer, () => session()?.MediaDir);
        visualizerWindow.Closed += (_, _) => visualizerWindow = null;
        visualizerWindow.Show(owner);
    }

    public void OpenPalettes()
    {
        if (Need() is not { }) return;
        if (palettesWindow is not null) { palettesWindow.Activate(); return; }
        palettesWindow = new PalettesWindow(session, step, targets, changed);
        palettesWindow.Closed += (_, _) => palettesWindow = null;
        palettesWindow.Show(owner);
    }

    public async Task OpenPlayerExport()
    {
        var s = Need();
        if (s is null) return;
        // An empty show has nothing to export, so an information dialog is shown instead and the
        // export window never opens.
        if (s.Show.Steps.Count == 0)
        {
            await MacDialogs.Info(owner, Loc.T("Le show ne contient aucune scène."), "DorviVex", MacIcon.Info);
            return;
        }
        await new PlayerExportWindow(s, Settings).ShowDialog(owner);
    }

    public void OpenAiStream()
    {
        var s = Need();
        if (s is null) return;
        if (aiWindow is not null) { aiWindow.Activate(); return; }
        // The callback reads the session again when the AI window delivers a scene, because the
        // session captured at opening may have been replaced or unloaded since then. The scene is
        // inserted at the current step, and the resulting index is passed to stepsChanged.
        aiWindow = new AiStreamWindow(s, st =>
        {
            var ss = session();
            if (ss is null) return;
            var at = ss.InsertStep(step(), st);
            stepsChanged(at);
        });
        aiWindow.Closed += (_, _) => aiWindow = null;
        aiWindow.Show(owner);
    }

    public void Dispose()
    {
        Tools.CloseAll();
        Visualizer.Dispose();
    }
}
