/*
 * Edits a trajectory's keyframes in place and drives the host application through callbacks.
 * Selecting a key hands it to onSelectKey so the host's tools can edit it. Scrubbing, playback and
 * key changes all move the shared playhead and send the sampled state to onPreview. Saving goes
 * through onSave, and inserting goes through onInsert with the chosen track index. Every edit sets
 * Dirty, and closing while dirty first asks whether to save. The strip draws the keys and reports
 * clicks, drags and double-clicks back through the internal Strip* methods.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Render;

namespace DorviVex.Mac;

// Éditeur de trajectoire : images clés (temps + état complet via Sample) sur une ligne
// de temps, lecture qui interpole et joue vraiment dans le spectacle. Les images clés
// se modifient en les sélectionnant : les outils habituels (Viser, Zone, curseurs)
// écrivent dans l'image sélectionnée. L'aperçu passe toujours par Sample.
public sealed class TrajectoryEditorWindow : Window
{
    /// <summary>
    /// The trajectory being edited; keys are added, moved, re-timed and removed directly on this
    /// shared object, never on a copy.
    /// </summary>
    private readonly Trajectory traj;
    private readonly TrajectoryStrip strip;
    private readonly TextBox timeBox = new() { Width = 64 };
    private readonly ComboBox easeBox = new() { Width = 110 };
    private readonly TextBlock scrubText = new();
    private readonly ComboBox trackBox = new() { Width = 160 };
    private readonly TextBlock hint = new() { Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock mode = new() { FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 5) };
    /// <summary>
    /// Index of the selected key in traj.Keys, or -1 when none; it must be refreshed with IndexOf
    /// after any sort that can reorder keys.
    /// </summary>
    private int cur = -1;
    // Temps du repère d'aperçu.
    private double playhead;
    /// <summary>
    /// True while SelectKey fills the editors, so the easeBox handler does not write the key's own
    /// value back and mark the trajectory dirty.
    /// </summary>
    private bool loading;
    private readonly Action<TrajectoryKey> onSelectKey;
    /// <summary>
    /// Receives the interpolated state and the time it was sampled at, whenever the playhead moves.
    /// </summary>
    private readonly Action<SceneState, double> onPreview;
    /// <summary>
    /// Returns false when saving did not happen; every caller then stops and leaves Dirty set.
    /// </summary>
    private readonly Func<Task<bool>> onSave;
    private readonly Action<int> onInsert;
    private readonly Action onClosed;
    // Lecture : la trajectoire interpolée est jouée dans la simulation.
    private readonly DispatcherTimer playTimer;
    private readonly Button playBtn;
    private bool playing;
    /// <summary>
    /// Set once the close prompt is answered, so the second Close() call from the Closing handler
    /// is not intercepted again.
    /// </summary>
    private bool closeConfirmed;

    public bool IsPlaying => playing;

    public void SetTitle(string t) => Title = t;
    public void SetMode(string t) => mode.Text = t;
    public bool Dirty { get; private set; }
    public void MarkDirty() => Dirty = true;

    public TrajectoryEditorWindow(Trajectory traj,
        IReadOnlyList<string> trackNames,
        Action<TrajectoryKey> onSelectKey,
        Action<SceneState, double> onPreview,
        Func<Task<bool>> onSave,
        Action<int> onInsert,
        Action onClosed)
    {
        this.traj = traj;
        this.onSelectKey = onSelectKey;
        this.onPreview = onPreview;
        this.onSave = onSave;
        this.onInsert = onInsert;
        this.onClosed = onClosed;
        Title = Loc.T("Trajectoire — {0}", traj.Name);
        Width = 760;
        Height = 500;
        MinWidth = 560;
        MinHeight = 450;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(30, 30, 36));
        FontSize = 12;

        strip = new TrajectoryStrip(traj) { Owner = this };

        var panel = new DockPanel { Margin = new Thickness(12) };

        // Bannière « mode trajectoire » : tant que la fenêtre est ouverte, les réglages
        // modifient l'image clé sélectionnée.
        var modeBanner = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(74, 46, 8)), CornerRadius = new CornerRadius(4),
            Margin = new Thickness(0, 0, 0, 8), Child = mode,
        };
        mode.Foreground = new SolidColorBrush(Color.FromRgb(246, 207, 142));
        mode.Text = Loc.T("MODE TRAJECTOIRE — « {0} » : les réglages modifient l'image clé sélectionnée", traj.Name);
        DockPanel.SetDock(modeBanner, Dock.Top);
        panel.Children.Add(modeBanner);

        var muted = new SolidColorBrush(Color.FromRgb(154, 154, 165));
        var infoText = new TextBlock
        {
            Text = Loc.T("Cibles : {0}.  Cliquez un losange (image clé) pour le ", string.Join(", ", traj.Targets))
                + Loc.T("sélectionner, puis placez les lyres avec les outils habituels (Viser, Zone, curseurs, ")
                + Loc.T("calibrage) : elles écrivent dans cette clé. Glissez un losange pour le déplacer dans le ")
                + Loc.T("temps ; glissez le ruban vide pour l'aperçu ; double-clic sur le ruban = nouvelle clé."),
            TextWrapping = TextWrapping.Wrap, Foreground = muted, Margin = new Thickness(0, 0, 0, 8),
        };
        DockPanel.SetDock(infoText, Dock.Top);
        panel.Children.Add(infoText);

        // --- Aperçu : lire la trajectoire telle que jouée par la simulation -------------
        var playBar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        var rewindBtn = new Button { Content = Loc.T("⏮ Début"), Padding = new Thickness(8, 3) };
        ToolTip.SetTip(rewindBtn, Loc.T("Ramène le repère d'aperçu à 0 s"));
        rewindBtn.Click += (_, _) => { StopPlay(); PreviewAt(0); };
        playBtn = new Button { Content = Loc.T("▶ Lecture"), Padding = new Thickness(10, 3), Margin = new Thickness(6, 0, 0, 0) };
        ToolTip.SetTip(playBtn, Loc.T("Joue la trajectoire interpolée dans la simulation (les lyres bougent et changent de couleur)"));
        playBtn.Click += (_, _) => { if (playing) StopPlay(); else StartPlay(); };
        playBar.Children.Add(rewindBtn);
        playBar.Children.Add(playBtn);
        DockPanel.SetDock(playBar, Dock.Top);
        panel.Children.Add(playBar);
        playTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(25) };
        playTimer.Tick += (_, _) =>
        {
            // The floor of 0.04 s keeps a very short trajectory playable for at least a couple of
            // ticks.
            double dur = Math.Max(0.04, traj.Duration);
            // Each 25 ms tick advances by 0.025 s, so playback runs at nominal real-time speed;
            // e.g. with Duration 2.0 and playhead 1.99, t = 2.015 stops playback and shows the
            // final state at exactly 2.0.
            double t = playhead + 0.025;
            if (t >= dur)
            {
                StopPlay();
                PreviewAt(dur);
            }
            else
                PreviewAt(t);
        };

        // --- Gestion des images clés (rangée pleine largeur, sous le bandeau) ----------
        var bar = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        Button btn(string text, string? tip, Thickness m)
        {
            var b = new Button { Content = text, Padding = new Thickness(8, 3), Margin = m };
            if (tip != null) ToolTip.SetTip(b, tip);
            bar.Children.Add(b);
            return b;
        }
        btn(Loc.T("◀ Clé"), Loc.T("Sélectionner la clé précédente (à modifier avec les outils de la fenêtre principale)"), new Thickness(0)).Click += (_, _) =>
        {
            StopPlay();
            // With no selection or the first key selected, this stays on key 0 rather than
            // wrapping.
            if (traj.Keys.Count > 0) SelectKey(cur <= 0 ? 0 : cur - 1);
        };
        btn(Loc.T("Clé ▶"), Loc.T("Sélectionner la clé suivante"), new Thickness(6, 0, 12, 0)).Click += (_, _) =>
        {
            StopPlay();
            // From no selection this jumps to key 0; from the last key it stays on the last key.
            if (traj.Keys.Count > 0) SelectKey(cur < 0 ? 0 : Math.Min(cur + 1, traj.Keys.Count - 1));
        };
        // The new key takes the interpolated state at the playhead, because AddKeyAt is called
        // without a source state.
        btn(Loc.T("+ Clé à l'aperçu"), Loc.T("Nouvelle image clé au temps du repère d'aperçu, avec l'état interpolé à cet instant"), new Thickness(0)).Click += (_, _) => AddKeyAt(playhead);
        btn(Loc.T("+ Clé à la fin (+2 s)"), Loc.T("Copie de la dernière clé, 2 s plus loin"), new Thickness(6, 0, 0, 0)).Click += (_, _) => AddKeyAt(traj.Duration + 2);
        btn(Loc.T("Dupliquer"), null, new Thickness(6, 0, 0, 0)).Click += (_, _) =>
        { if (cur >= 0) AddKeyAt(traj.Keys[cur].Time + 1, traj.Keys[cur].State, traj.Keys[cur].Zone); };
        btn(Loc.T("− Supprimer"), null, new Thickness(6, 0, 0, 0)).Click += (_, _) => DeleteKey();
        DockPanel.SetDock(bar, Dock.Top);
        panel.Children.Add(bar);

        // --- Clé sélectionnée : temps et douceur de l'interpolation vers la suivante ---
        var detail = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        detail.Children.Add(new TextBlock { Text = Loc.T("Clé — temps (s) :"), VerticalAlignment = VerticalAlignment.Center, Foreground = muted });
        timeBox.Margin = new Thickness(4, 0, 12, 0);
        timeBox.LostFocus += (_, _) => ApplyTime();
        // Return applies the time immediately; losing focus applies it as well, so both paths
        // share ApplyTime.
        timeBox.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Return) ApplyTime(); };
        detail.Children.Add(timeBox);
        detail.Children.Add(new TextBlock { Text = Loc.T("Vers la clé suivante :"), VerticalAlignment = VerticalAlignment.Center, Foreground = muted });
        easeBox.Margin = new Thickness(4, 0, 0, 0);
        easeBox.ItemsSource = new[] { Loc.T("linéaire"), Loc.T("adouci"), Loc.T("maintien") };
        easeBox.SelectionChanged += (_, _) =>
        {
            // Ignores changes made by SelectKey itself (loading) and changes made while no key is
            // selected.
            if (loading || cur < 0) return;
            var k = traj.Keys[cur];
            // Index 1 is smooth, index 2 is hold, and anything else is stored as linear; SelectKey
            // maps these strings back the same way.
            k.Ease = easeBox.SelectedIndex switch { 1 => "smooth", 2 => "hold", _ => "linear" };
            Dirty = true;
            Redraw();
        };
        detail.Children.Add(easeBox);
        scrubText.VerticalAlignment = VerticalAlignment.Center;
        scrubText.Margin = new Thickness(16, 0, 0, 0);
        scrubText.Foreground = muted;
        detail.Children.Add(scrubText);
        DockPanel.SetDock(detail, Dock.Top);
        panel.Children.Add(detail);

        // --- Pied : enregistrement et insertion dans la timeline -----------------------
        var footer = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        var save = new Button { Content = Loc.T("Enregistrer"), Padding = new Thickness(12, 3), FontWeight = FontWeight.SemiBold };
        save.Click += async (_, _) =>
        {
            // Keys are sorted before handing the trajectory to onSave, and Dirty is cleared only
            // if the save succeeded.
            traj.SortKeys();
            if (!await onSave()) return;
            Dirty = false;
            hint.Text = Loc.T("Trajectoire enregistrée.");
        };
        footer.Children.Add(save);
        footer.Children.Add(new TextBlock { Text = Loc.T("  Piste :"), VerticalAlignment = VerticalAlignment.Center, Foreground = muted, Margin = new Thickness(12, 0, 4, 0) });
        trackBox.ItemsSource = trackNames.ToList();
        // With no track names, SelectedIndex stays at -1, and that value is what onInsert
        // receives.
        if (trackNames.Count > 0) trackBox.SelectedIndex = 0;
        footer.Children.Add(trackBox);
        var insert = new Button { Content = Loc.T("Insérer dans la timeline"), Padding = new Thickness(8, 3), Margin = new Thickness(6, 0, 0, 0) };
        ToolTip.SetTip(insert, Loc.T("Ajoute un bloc « trajectoire » sur la piste choisie, au temps de la ligne rouge"));
        insert.Click += async (_, _) =>
        {
            // Unsaved edits are saved first, so the inserted block refers to the saved trajectory;
            // a failed save cancels the insert.
            if (Dirty)
            {
                traj.SortKeys();
                if (!await onSave()) return;
                Dirty = false;
            }
            onInsert(trackBox.SelectedIndex);
            hint.Text = Loc.T("Bloc inséré dans la timeline.");
        };
        footer.Children.Add(insert);
        var close = new Button { Content = Loc.T("Fermer"), Padding = new Thickness(10, 3), Margin = new Thickness(12, 0, 0, 0) };
        close.Click += (_, _) => Close();
        footer.Children.Add(close);
        DockPanel.SetDock(footer, Dock.Bottom);
        panel.Children.Add(footer);
        hint.Foreground = muted;
        DockPanel.SetDock(hint, Dock.Bottom);
        panel.Children.Add(hint);

        // Bandeau de l'éditeur : occupe tout l'espace restant.
        strip.MinHeight = 96;
        panel.Children.Add(new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(38, 38, 44)), CornerRadius = new CornerRadius(4),
            Child = strip, ClipToBounds = true,
        });
        Content = panel;

        // Fermer avec des modifications non enregistrées : on propose d'abord de
        // les enregistrer (Enregistrer / Ne pas enregistrer / Annuler).
        Closing += async (_, e) =>
        {
            if (closeConfirmed || !Dirty) return;
            // The cancel must be set before the first await, because the close decision is read
            // when the handler returns synchronously.
            e.Cancel = true;
            var save = await MacDialogs.Ask3(this,
                Loc.T("Enregistrer la trajectoire avant de fermer ?"), Loc.T("Trajectoire"), MacIcon.Question);
            // A null answer means cancel: the window stays open and closeConfirmed stays false, so
            // the next close asks again.
            if (save == null) return;
            if (save.Value)
            {
                traj.SortKeys();
                // If saving fails, the window stays open with its edits.
                if (!await onSave()) return;
            }
            closeConfirmed = true;
            Close();
        };
        // Playback is stopped before notifying the host, so no timer tick can preview after
        // onClosed has run.
        Closed += (_, _) => { StopPlay(); onClosed(); };
        Opened += (_, _) =>
        {
            // Selecting the first key on open gives the host an initial key to edit and puts the
            // playhead at its time.
            if (traj.Keys.Count > 0) SelectKey(0);
            Redraw();
        };
    }

    internal int Current => cur;
    internal double Playhead => playhead;

    /// <summary>
    /// Clicking a key on the strip stops playback before selecting it, like the toolbar buttons.
    /// </summary>
    internal void StripSelect(int i)
    {
        // Sélectionner une clé arrête la lecture.
        StopPlay();
        SelectKey(i);
    }

    internal void StripMoved(TrajectoryKey k, double t)
    {
        // During a drag only the time changes; the list is re-sorted and cur found again by
        // reference, so the dragged key stays the selected one.
        k.Time = t;
        traj.SortKeys(); cur = traj.Keys.IndexOf(k);
        Dirty = true;
        playhead = t;
        Redraw();
        timeBox.Text = t.ToString("0.00", CultureInfo.InvariantCulture);
        // The preview follows the dragged key, showing the interpolated state at its new time.
        onPreview(traj.Sample(t), t);
    }

    internal void StripDropped(TrajectoryKey k)
    {
        traj.SortKeys();
        // After the drop, the selection is found again by reference because sorting may have moved
        // the key to a new index.
        cur = traj.Keys.IndexOf(k);
        Redraw();
    }

    internal void StripAdd(double t)
    {
        StopPlay();
        AddKeyAt(t);
    }

    // Glisser sur le fond du bandeau : déplace le repère d'aperçu et montre l'état
    // interpolé à cet instant.
    internal void StripScrub(double t)
    {
        StopPlay();
        // Only the upper end is capped, at Duration, or at 0.01 s when the duration is shorter
        // than that.
        playhead = Math.Min(t, Math.Max(0.01, traj.Duration));
        Redraw();
        onPreview(traj.Sample(playhead), playhead);
    }

    private void Redraw()
    {
        // Sorting by time on every redraw keeps the list ordered for the strip even between
        // explicit SortKeys calls.
        traj.Keys.Sort((a, b) => a.Time.CompareTo(b.Time));
        strip.InvalidateVisual();
        scrubText.Text = Loc.T("aperçu t = {0:0.00} s / {1:0.0} s", playhead, traj.Duration);
    }

    // --- Actions appelées par la fenêtre principale ----------------------------------

    // Nouvelle image clé en fin de trajectoire.
    public void AddKeyAtEnd(double gap = 2) => AddKeyAt(traj.Duration + gap);

    // Play / pause et retour au début : même effet que les boutons de la fenêtre.
    public void Play()
    {
        // Calling this while already playing does nothing; pausing goes through the window's own
        // button.
        if (!playing) StartPlay();
    }

    public void Rewind()
    {
        StopPlay();
        PreviewAt(0);
    }

    private void PreviewAt(double t)
    {
        // The clamp keeps the playhead in [0, Duration], with an upper bound of at least 0.01 s;
        // e.g. with Duration 3, PreviewAt(5) previews at 3.
        playhead = Math.Clamp(t, 0, Math.Max(0.01, traj.Duration));
        Redraw();
        onPreview(traj.Sample(playhead), playhead);
    }

    private void StartPlay()
    {
        // A duration of zero or less means there is nothing to interpolate, so playback does not
        // start.
        if (traj.Duration <= 0)
        {
            hint.Text = Loc.T("Ajoutez au moins deux clés à des temps différents.");
            return;
        }
        // Starting from the end (within 1 ms) restarts from 0 instead of stopping on the first
        // tick.
        if (playhead >= traj.Duration - 0.001) playhead = 0;
        PreviewAt(playhead);   // état initial tout de suite, pas au premier tic du timer
        playing = true;
        playBtn.Content = Loc.T("⏸ Pause");
        playTimer.Start();
    }

    /// <summary>
    /// Safe to call at any time; it also restores the button label and is called before most edits.
    /// </summary>
    private void StopPlay()
    {
        playing = false;
        playBtn.Content = Loc.T("▶ Lecture");
        playTimer.Stop();
    }

    // --- Sélection d'image clé : les outils habituels de la fenêtre principale
    // modifient l'image sélectionnée

    private void SelectKey(int i)
    {
        // An out-of-range index clears the selection but leaves the time and ease editors showing
        // the previous key.
        if (i < 0 || i >= traj.Keys.Count)
        {
            cur = -1;
            return;
        }
        cur = i;
        var k = traj.Keys[i];
        loading = true;
        timeBox.Text = k.Time.ToString("0.00", CultureInfo.InvariantCulture);
        easeBox.SelectedIndex = k.Ease == "smooth" ? 1 : k.Ease == "hold" ? 2 : 0;
        loading = false;
        // The playhead jumps to the selected key so the preview and the strip marker match the key
        // being edited.
        playhead = k.Time;
        Redraw();
        // The host is notified after the editors are filled, so its tools now write into this key.
        onSelectKey(k);
        hint.Text = Loc.T("Clé {0} sélectionnée : les outils de la fenêtre principale modifient cette clé.", i + 1);
        // Sélectionner une clé marque la trajectoire modifiée.
        Dirty = true;
    }

    private void ApplyTime()
    {
        if (cur < 0) return;
        // A comma is replaced by a dot, so "1,5" parses as 1.5; negative or unparsable text is
        // ignored and the key keeps its time.
        if (!double.TryParse((timeBox.Text ?? "").Replace(',', '.'),
                NumberStyles.Float, CultureInfo.InvariantCulture, out double t) || t < 0)
            return;
        var k = traj.Keys[cur];
        k.Time = t;
        Dirty = true;
        // Changing the time can reorder keys, so the list is sorted and the same key is selected
        // again by reference to refresh cur and the editors.
        traj.SortKeys();
        SelectKey(traj.Keys.IndexOf(k));
    }

    private void AddKeyAt(double t, SceneState? copyOf = null, ZoneField? zoneCopy = null)
    {
        // Negative times are raised to 0 before the occupancy check.
        t = Math.Max(0, t);

        // Deux images au même temps sont indiscernables dans le ruban : la nouvelle image
        // est décalée d'une demi-seconde, ou jusqu'au milieu de l'intervalle qui la sépare
        // de la clé suivante si celle-ci est plus proche.
        bool occupied(double x) => traj.Keys.Any(k => Math.Abs(k.Time - x) < 0.05);
        if (occupied(t))
        {
            // DefaultIfEmpty gives 0 when no key lies after t, and 0 then selects the plain
            // half-second shift; e.g. keys at 2.0 and 2.6 with t = 2.0 give next = 2.6 and a new
            // time of 2.3.
            double next = traj.Keys.Where(k => k.Time > t + 0.05).Select(k => k.Time).DefaultIfEmpty().Min();
            // The shifted time is not checked again, so only one shift is ever applied.
            t += next > 0 ? Math.Min(0.5, (next - t) / 2) : 0.5;
        }

        // Sans état source : interpolé à cet instant si la trajectoire a déjà des clés,
        // sinon état par défaut.
        var state = copyOf != null ? JsonStore.Clone(copyOf)
            : traj.Keys.Count > 0 ? traj.Sample(t)
            : new SceneState();
        // La zone voyage AVEC la clé (comme l'état complet). Sans état source :
        // interpolée à cet instant.
        var zone = copyOf != null ? zoneCopy?.Clone() : traj.SampleZone(t);
        // The zone is stored with the key next to its state, so each key carries its own zone.
        var key = new TrajectoryKey { Time = t, State = state, Zone = zone };
        traj.Keys.Add(key);
        Dirty = true;
        traj.SortKeys();
        // Sorting may place the new key anywhere, so it is located by reference before selecting
        // it, which also moves the playhead to it.
        SelectKey(traj.Keys.IndexOf(key));
    }

    private void DeleteKey()
    {
        // At least one key always remains; a request made with no selection reports the same rule.
        if (cur < 0 || traj.Keys.Count <= 1)
        {
            hint.Text = Loc.T("Une trajectoire garde au moins une clé.");
            return;
        }
        traj.Keys.RemoveAt(cur);
        Dirty = true;
        // After removing the last key in the list, the selection moves to the new last key;
        // otherwise the key that took the removed one's index is selected.
        SelectKey(Math.Min(cur, traj.Keys.Count - 1));
    }
}
