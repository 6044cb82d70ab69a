/*
 * Edits the selected step's final scene state from the dimmer, colour, pan and tilt sliders and
 * from a palette image, and shows that state as a text list. It also derives room and stage sizes
 * from the patch venue, and wires up the preview views and their menus. A slider move reaches
 * OnSceneSlider, which finds or creates a GroupState for each effective target in the list
 * returned by EditGroups and copies dimmer and colour down to child groups. It then refreshes the
 * swatch, final list and simulation, and either recompiles the effect being edited or marks the
 * show dirty. The shared loadingUi flag is set while code pushes values into controls, so the
 * change events that follow do not write back into the scene. BuildPreviewFrame renders the step's
 * final state and then the edited effect's scene into fresh 512-byte buffers, one per universe.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DorviVex.Core;
using DorviVex.Core.Audio;
using DorviVex.Core.Effects;
using DorviVex.Core.Files;
using DorviVex.Core.Master;
using DorviVex.Core.Net;
using DorviVex.Core.Render;
using DorviVex.Core.Src;
using DorviVex.Core.Mcp;

namespace DorviVex.App;

public partial class MainWindow : Window, IMcpHost
{
    // ---- édition de l'état de scène ----

    /// <summary>Un seul groupe sélectionné → ses valeurs de l'état final sont chargées
    /// dans les sliders (dimmer, couleur, pan, tilt).</summary>
    private void LoadSelectionIntoSlidersCore()
    {
        // Only a single selected target has one unambiguous set of values to show. With none or
        // several selected, the sliders keep their current positions.
        if (selectedTargets.Count != 1)
            return;
        // EditGroups can return null when nothing is editable, hence the null-conditional. Group
        // names are matched case-insensitively everywhere in this code.
        List<GroupState> groups = EditGroups();
        GroupState state = groups?.FirstOrDefault(g =>
            string.Equals(g.Group, selectedTargets.First(), StringComparison.OrdinalIgnoreCase));
        if (state == null)
            return;

        // While loadingUi is set, OnSceneSlider treats the slider changes below as loads, not user
        // edits, and does not write them back into the scene.
        loadingUi = true;
        // The dimmer is stored as a fraction from 0 to 1 and the slider works in percent, so 0.75
        // shows as 75. A missing dimmer shows as 0.
        DimS.Value = state.Dimmer.GetValueOrDefault() * 100;
        int[] rgb = state.Rgb;
        if (rgb != null && rgb.Length == 3)
        {
            RS.Value = rgb[0];
            GS.Value = rgb[1];
            BS.Value = rgb[2];
            // A copy is kept rather than the stored array itself, so later writes to globalRgb
            // cannot change this group's state.
            globalRgb = (int[])rgb.Clone();
        }
        else if (!PartsTargeted)
        {
            // With no stored colour outside parts mode, the current slider colour becomes the
            // remembered colour given to new or newly dimmed groups.
            globalRgb = new[] { (int)RS.Value, (int)GS.Value, (int)BS.Value };
        }
        // Unlike the dimmer, a missing pan or tilt leaves that slider where it is.
        if (state.Pan is double pan)
            PanS.Value = pan * 100;
        if (state.Tilt is double tilt)
            TiltS.Value = tilt * 100;
        loadingUi = false;
        // The flag is cleared first, then the percent label and colour swatch are updated from the
        // loaded values.
        UpdateSwatch();
    }

    /// <summary>Slider déplacé : édite chaque groupe ciblé dans l'état final (créé au besoin
    /// avec toutes les valeurs des sliders). Dimmer et couleur sont recopiés sur les
    /// sous-groupes présents. Édit: Parties → la couleur va aux cellules.</summary>
    private void OnSceneSlider(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Set when one of the three RGB sliders moved. It decides the colour branches below.
        bool colour = sender == RS || sender == GS || sender == BS;
        // The "color" first step is reported only for user changes with something selected, never
        // for programmatic loads.
        if (!loadingUi && selectedTargets.Count > 0 && colour)
            FirstStepDone("color");
        // In parts mode, colour goes to cells through ApplyPaletteToCells and no GroupState is
        // touched. Dimmer, pan and tilt in parts mode still continue below.
        if (!loadingUi && PartsTargeted && colour)
        {
            UpdateSwatch();
            ApplyPaletteToCells((int)RS.Value, (int)GS.Value, (int)BS.Value);
            return;
        }

        List<GroupState> groups = EditGroups();
        // During loads, with nothing editable or nothing selected, only the swatch follows the
        // sliders.
        if (loadingUi || groups == null || selectedTargets.Count == 0)
        {
            UpdateSwatch();
            return;
        }

        bool dim = sender == DimS;
        bool pan = sender == PanS;
        bool tilt = sender == TiltS;
        // Remembers the colour so that a later dimming of an empty group can give it this colour.
        if (colour)
            globalRgb = new[] { (int)RS.Value, (int)GS.Value, (int)BS.Value };

        // EffectiveTargets, not selectedTargets itself, decides which groups are written.
        foreach (string target in EffectiveTargets())
        {
            GroupState state = groups.FirstOrDefault(g =>
                string.Equals(g.Group, target, StringComparison.OrdinalIgnoreCase));
            // A target missing from the final state gets a new entry that carries all current
            // slider values at once, not just the moved one.
            bool created = state == null;
            if (created)
            {
                state = new GroupState { Group = target };
                groups.Add(state);
                // RingColour.Keep receives the new state before any colour is assigned, and only
                // when a patch is loaded.
                if (patch != null)
                    RingColour.Keep(patch, RingContext(groups), state);
            }
            // True only for an existing entry with no dimmer, RGB or colour palette. It is used
            // only in the dimmer branch.
            bool wasEmpty = !created && !state.Dimmer.HasValue && state.Rgb == null && state.ColorPalette == null;

            if (created)
            {
                state.Dimmer = DimS.Value / 100;
                // In parts mode the RGB sliders may hold a cell colour, so the new group takes the
                // remembered globalRgb instead.
                state.Rgb = PartsTargeted
                    ? (int[])globalRgb.Clone()
                    : new[] { (int)RS.Value, (int)GS.Value, (int)BS.Value };
                // Pan and tilt are written only for targets that HasPosition accepts, followed by
                // AddHeadDefaults.
                if (HasPosition(target))
                {
                    state.Pan = PanS.Value / 100;
                    state.Tilt = TiltS.Value / 100;
                    AddHeadDefaults(state);
                }
            }
            else
            {
                // An existing entry changes only the property whose slider moved.
                if (dim)
                {
                    state.Dimmer = DimS.Value / 100;
                    // Dimming an empty group also gives it the remembered colour, unless
                    // ColouredElsewhere returns true for it.
                    if (wasEmpty && !ColouredElsewhere(groups, state))
                    {
                        if (patch != null)
                            RingColour.Keep(patch, RingContext(groups), state);
                        state.Rgb = (int[])globalRgb.Clone();
                    }
                }
                if (colour)
                {
                    if (patch != null)
                        RingColour.Keep(patch, RingContext(groups), state);
                    state.Rgb = new[] { (int)RS.Value, (int)GS.Value, (int)BS.Value };
                    // A direct slider colour also clears the state's cell overrides and calls
                    // DetachColor on it.
                    ClearCellOverrides(state);
                    DetachColor(state);
                }
                if (pan && HasPosition(target))
                {
                    state.Pan = PanS.Value / 100;
                    // Each pan or tilt change is followed by DetachPosition on the same state.
                    DetachPosition(state);
                }
                if (tilt && HasPosition(target))
                {
                    state.Tilt = TiltS.Value / 100;
                    DetachPosition(state);
                }
                // Head defaults are reapplied after dimmer or position edits on positionable
                // targets. Colour-only edits skip this.
                if ((dim || pan || tilt) && HasPosition(target))
                    AddHeadDefaults(state);
            }

            // Only children already present in the final state are updated, and none are created.
            // Children receive dimmer and colour, never pan or tilt. Example: dimming a parent to
            // 60 % sets each present child's Dimmer to 0.6.
            if (childrenOfGroup.TryGetValue(target, out List<string> children))
            {
                foreach (string id in children)
                {
                    GroupState child = groups.FirstOrDefault(g =>
                        string.Equals(g.Group, id, StringComparison.OrdinalIgnoreCase));
                    if (child == null)
                        continue;
                    if (dim)
                        child.Dimmer = state.Dimmer;
                    // Each child gets its own clone of the parent's RGB, so later edits to one
                    // never show through in another.
                    if (colour && state.Rgb != null)
                    {
                        if (patch != null)
                            RingColour.Keep(patch, RingContext(groups), child);
                        child.Rgb = (int[])state.Rgb.Clone();
                        ClearCellOverrides(child);
                        DetachColor(child);
                    }
                }
            }
        }

        // These refreshes run once after all targets are processed, not once per target.
        UpdateSwatch();
        RefreshPartSwatches(false);
        RefreshFinalList();
        // macroCleared is set elsewhere. It is consumed here, which triggers a single settings
        // panel refresh.
        if (macroCleared)
        {
            macroCleared = false;
            UpdateSettingsPanel();
        }
        RefreshSim();
        // While an effect is being edited, the edited state belongs to its scene, so the effect is
        // recompiled. Otherwise the show is only marked dirty.
        if (editingEffect != null)
            Recompile();
        else
            MarkDirty();
    }

    /// <summary>
    /// True if any fixture resolved from the target has a mode with a PositionPan preset. A null
    /// mode makes the lifted comparison false, so such fixtures do not count.
    /// </summary>
    private bool HasPosition(string target) =>
        patch != null && patch.Resolve(target).Any(fx => patch.ModeOf(fx)?.IndexByPreset("PositionPan") >= 0);

    private void UpdateSwatch()
    {
        // The dimmer percent is shown with no decimals. The byte casts truncate slider values.
        DimLabel.Text = Loc.T("{0:0} %", DimS.Value);
        Swatch.Background = new SolidColorBrush(Color.FromRgb((byte)RS.Value, (byte)GS.Value, (byte)BS.Value));
    }

    private void RefreshFinalList()
    {
        // finalListGroups is rebuilt alongside the list items, so a row index maps to the same
        // GroupState in OnFinalEntryDoubleClick. The trailing absent-count row has no entry, which
        // is why that handler checks bounds.
        FinalList.Items.Clear();
        finalListGroups.Clear();
        List<GroupState> groups = EditGroups();
        if (groups == null)
            return;

        int absent = 0;
        foreach (GroupState state in groups)
        {
            // A state whose group has no checkbox in targetChecks is counted and skipped but kept
            // in the list. OnPurgeAbsentFromFinal uses the same test.
            if (!targetChecks.ContainsKey(state.Group))
            {
                absent++;
                continue;
            }
            finalListGroups.Add(state);
            var parts = new List<string>();
            // Example row: "► Front — 75 % · RVB 255,0,0 · pan 50", where percent-scaled values
            // are rounded to whole numbers.
            if (state.Dimmer is double dimmer)
                parts.Add($"{dimmer * 100:0} %");
            int[] rgb = state.Rgb;
            if (rgb != null && rgb.Length == 3)
                parts.Add(Loc.T("RVB {0},{1},{2}", rgb[0], rgb[1], rgb[2]));
            if (state.Pan is double pan)
                parts.Add($"pan {pan * 100:0}");
            if (state.Tilt is double tilt)
                parts.Add($"tilt {tilt * 100:0}");
            Dictionary<string, int> channels = state.Channels;
            if (channels != null && channels.Count > 0)
                parts.Add(string.Join(" ", channels.Select(kv => $"{kv.Key}={kv.Value}")));
            List<string> palettes = new[] { state.ColorPalette, state.PositionPalette, state.BeamPalette }
                .Where(x => x != null).ToList();
            if (palettes.Count > 0)
                parts.Add("[" + string.Join(", ", palettes) + "]");
            // Selected groups are marked with an arrow. The three spaces keep the other rows
            // aligned.
            string marker = selectedTargets.Contains(state.Group) ? "► " : "   ";
            FinalList.Items.Add(marker + state.Group + " — " + string.Join(" · ", parts));
        }
        if (absent > 0)
            FinalList.Items.Add(Loc.T("   ({0} réglage(s) de fixtures absentes de cette salle — conservés dans le show, non joués)", absent));
    }

    private void OnFinalEntryDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (EditGroups() == null)
            return;
        int index = FinalList.SelectedIndex;
        if (index < 0 || index >= finalListGroups.Count)
            return;
        string group = finalListGroups[index].Group;
        // All boxes are unchecked under loadingUi so their change handling is suppressed. Then
        // only the double-clicked group is checked, and the selection logic runs once.
        loadingUi = true;
        foreach (string key in targetChecks.Keys.ToList())
            SetChecked(key, false);
        loadingUi = false;
        selectedTargets.Clear();
        SetChecked(group, true);
        OnSelectionChanged();
    }

    private void OnPurgeAbsentFromFinal(object sender, RoutedEventArgs e)
    {
        List<GroupState> groups = EditGroups();
        if (groups == null)
            return;
        // Removes entries whose group has no target checkbox. When none are removed, only a status
        // message is shown and nothing is refreshed.
        int removed = groups.RemoveAll(g => !targetChecks.ContainsKey(g.Group));
        if (removed == 0)
        {
            StatsText.Text = Loc.T("État final : aucune fixture absente");
            return;
        }
        AppLog.Info("scène", Loc.T("{0} réglage(s) de fixtures absentes de la salle retirés de l'état final", removed));
        RefreshFinalList();
        RefreshSim();
        if (editingEffect != null)
            Recompile();
        else
            MarkDirty();
    }

    private void OnRemoveFromFinal(object sender, RoutedEventArgs e)
    {
        List<GroupState> groups = EditGroups();
        if (groups == null || selectedTargets.Count == 0)
            return;
        // Removes every final-state entry of each selected target, whether or not it is shown in
        // the list.
        groups.RemoveAll(g => selectedTargets.Contains(g.Group));
        RefreshPartSwatches(true);
        RefreshFinalList();
        RefreshSim();
        if (editingEffect != null)
            Recompile();
        else
            MarkDirty();
    }

    /// <summary>
    /// The palette is optional. A missing data folder, a missing file or any load error leaves
    /// palettePixels null, and OnPalettePick then does nothing.
    /// </summary>
    private void LoadPalette()
    {
        try
        {
            string dataDir = DataLocator.FindDataDir();
            if (dataDir == null)
                return;
            string path = Path.Combine(dataDir, "colorpalette.png");
            if (!File.Exists(path))
                return;
            var image = new BitmapImage(new Uri(path));
            // Converting to Bgra32 gives 4 bytes per pixel in blue, green, red, alpha order, which
            // the picker's byte offsets rely on.
            var converted = new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);
            paletteW = converted.PixelWidth;
            paletteH = converted.PixelHeight;
            palettePixels = new byte[paletteW * paletteH * 4];
            // The stride is width × 4 bytes, so row y starts at y × width × 4 in the array.
            converted.CopyPixels(palettePixels, paletteW * 4, 0);
            PaletteImg.Source = image;
        }
        catch
        {
            // palette facultative
        }
    }

    private void OnPalettePick(object sender, MouseEventArgs e)
    {
        // This handles both the press and drag moves. Nothing happens unless the left button is
        // held and a palette is loaded.
        if (palettePixels == null || e.LeftButton != MouseButtonState.Pressed)
            return;
        if (selectedTargets.Count > 0)
            FirstStepDone("color");
        // The mouse is captured on press so that dragging outside the image keeps picking. The
        // coordinates below are clamped to the edge pixels.
        if (e.RoutedEvent == UIElement.MouseLeftButtonDownEvent)
            PaletteImg.CaptureMouse();

        Point pos = e.GetPosition(PaletteImg);
        // Scales from displayed size to bitmap pixels. Example: a 200 px wide control over a 400
        // px bitmap maps a click at X = 50 to pixel 100. Math.Max(1, …) avoids dividing by zero
        // before layout.
        int x = Math.Clamp((int)(pos.X / Math.Max(1, PaletteImg.ActualWidth) * paletteW), 0, paletteW - 1);
        int y = Math.Clamp((int)(pos.Y / Math.Max(1, PaletteImg.ActualHeight) * paletteH), 0, paletteH - 1);
        int offset = (y * paletteW + x) * 4;
        // In BGRA order, red is the third byte of the pixel and blue the first.
        int r = palettePixels[offset + 2];
        int g = palettePixels[offset + 1];
        int b = palettePixels[offset];

        // The three sliders are set under loadingUi, so they do not trigger three separate edits.
        loadingUi = true;
        RS.Value = r;
        GS.Value = g;
        BS.Value = b;
        loadingUi = false;
        if (PartsTargeted)
        {
            UpdateSwatch();
            ApplyPaletteToCells(r, g, b);
            return;
        }
        // A single call with RS as sender applies the picked colour once, as a colour change.
        OnSceneSlider(RS, new RoutedPropertyChangedEventArgs<double>(0, RS.Value));
    }

    // ---- dimensions de la salle et de la scène ----

    private double RoomW
    {
        get
        {
            // RoomSize is read as [width, depth, height]. With no patch or too short an array, the
            // defaults are 12, 18 and 6. Width and depth need two elements, height needs three.
            double[] size = patch?.Venue.RoomSize;
            return size == null || size.Length < 2 ? 12 : size[0];
        }
    }

    private double RoomD
    {
        get
        {
            double[] size = patch?.Venue.RoomSize;
            return size == null || size.Length < 2 ? 18 : size[1];
        }
    }

    private double RoomH
    {
        get
        {
            double[] size = patch?.Venue.RoomSize;
            return size == null || size.Length < 3 ? 6 : size[2];
        }
    }

    /// <summary>
    /// A missing patch or a stage depth of zero or less falls back to 4.5.
    /// </summary>
    private double StageD => patch != null && patch.Venue.StageDepth > 0 ? patch.Venue.StageDepth : 4.5;

    /// <summary>
    /// The stage's left offset is kept inside the room width.
    /// </summary>
    private double StageX0 => Math.Clamp(patch?.Venue.StageX ?? 0, 0, RoomW);

    /// <summary>
    /// The width is capped to the room space right of StageX0. Example: room 12, StageX 3,
    /// StageWidth 10 gives 9. With no width set, the stage fills that remaining space.
    /// </summary>
    private double StageW => patch != null && patch.Venue.StageWidth > 0
        ? Math.Min(patch.Venue.StageWidth, RoomW - StageX0)
        : RoomW - StageX0;

    /// <summary>
    /// A stage height of 0 is accepted. A negative height, or no patch, falls back to
    /// ZoneRotDist3D.
    /// </summary>
    private double StageH => patch != null && patch.Venue.StageHeight >= 0
        ? patch.Venue.StageHeight
        : ZoneRotDist3D;

    // ---- aperçu ----

    private void InitSim()
    {
        if (App.GpuPreferenceJustSet)
            AppLog.Info("ui", Loc.T("Préférence Windows « GPU haute performance » enregistrée pour DorviVex — effective au prochain lancement."));

        sim3d = new Sim3DView(Sim3D) { Quality = sim3dQuality };
        // The quality box is set under loadingUi so its selection handler ignores the change. The
        // index is clamped to 0–2, and quality 2 is applied explicitly here.
        loadingUi = true;
        Sim3DQualityBox.SelectedIndex = Math.Clamp(sim3dQuality, 0, 2);
        loadingUi = false;
        if (sim3dQuality == 2)
            SetSim3DQuality(2);
        SyncSim3DQualityVisibility();

        SimCanvas.Background = Brushes.Transparent;
        SimCanvas.SizeChanged += OnSimCanvasSizeChanged;
        SimCanvas.MouseLeftButtonDown += OnSimMouseDown;
        SimCanvas.MouseMove += OnSimMouseMove;
        SimCanvas.MouseLeftButtonUp += OnSimMouseUp;
        SimCanvas.ContextMenu = BuildSelectionMenu();
        TargetTree.ContextMenu = BuildSelectionMenu();
        PaletteImg.MouseLeftButtonUp += OnPaletteMouseUp;

        var groupMenu = new ContextMenu();
        var deleteGroup = new MenuItem { Header = Loc.T("Supprimer le groupe") };
        deleteGroup.Click += OnDeleteGroupMenu;
        groupMenu.Items.Add(deleteGroup);
        GroupsList.ContextMenu = groupMenu;

        var mediaMenu = new ContextMenu();
        var play = new MenuItem { Header = Loc.T("▶ Jouer") };
        play.Click += OnPlayMediaMenu;
        var stop = new MenuItem { Header = Loc.T("■ Arrêter") };
        stop.Click += OnStopMediaMenu;
        mediaMenu.Items.Add(play);
        mediaMenu.Items.Add(stop);
        mediaMenu.Items.Add(new Separator());
        var editWave = new MenuItem { Header = Loc.T("Éditer avec GoldWave") };
        editWave.Click += OnEditMediaWithGoldWave;
        var deleteMedia = new MenuItem { Header = Loc.T("Supprimer le média") };
        deleteMedia.Click += OnDeleteMediaMenu;
        mediaMenu.Items.Add(editWave);
        var openFolder = new MenuItem { Header = Loc.T("Ouvrir le dossier du média") };
        openFolder.Click += OnOpenMediaFolderMenu;
        mediaMenu.Items.Add(openFolder);
        mediaMenu.Items.Add(new Separator());
        mediaMenu.Items.Add(deleteMedia);
        MediaList.PreviewMouseRightButtonDown += (_, e) =>
        {
            // A right-click selects the list item under the pointer, found by walking up the
            // visual tree, so the context menu acts on that media.
            for (var node = e.OriginalSource as DependencyObject; node != null; node = VisualTreeHelper.GetParent(node))
            {
                if (node is ListBoxItem item)
                {
                    item.IsSelected = true;
                    return;
                }
            }
        };
        MediaList.ContextMenu = mediaMenu;

        Sim3DHost.MouseDown += On3DPanDown;
        Sim3DHost.MouseUp += On3DPanUp;
        Sim3DHost.MouseLeftButtonDown += On3DMouseDown;
        Sim3DHost.MouseRightButtonDown += On3DMouseDown;
        Sim3DHost.MouseMove += On3DMouseMove;
        Sim3DHost.MouseLeftButtonUp += On3DMouseUp;
        Sim3DHost.MouseRightButtonUp += On3DMouseUp;
        Sim3DHost.MouseWheel += On3DMouseWheel;
        PanelTimeline.PreviewMouseWheel += OnTimelinePreviewWheel;

        EnableDragSource(GroupsList, "dsGroup");
        EnableDragSource(MediaList, "dsMedia");
        EnableDragSource(EffectsList, "dsEffect");
        EnableDragSource(TrajList, "dsTraj");

        OthersList.Items.Clear();
        // otherKeyOf maps each localized label back to its internal key. The list is sorted by
        // label, ignoring case, in the current culture.
        otherKeyOf.Clear();
        foreach (string key in new[] { OtherStopSound, OtherVolume, OtherGoto, OtherParallel, OtherParallelEnd, OtherBlackout, OtherSilence, OtherWaitKey, OtherWait, OtherWaitLine, OtherMonitor, OtherRobot, OtherMask, OtherPlug, OtherDynFx, OtherPixelMap })
            otherKeyOf[Loc.T(key)] = key;
        foreach (string label in otherKeyOf.Keys.OrderBy(o => o, StringComparer.CurrentCultureIgnoreCase).ToList())
            OthersList.Items.Add(label);
        EnableDragSource(OthersList, "dsOther");

        var effectMenu = new ContextMenu();
        var editEffect = new MenuItem { Header = Loc.T("Modifier l'effet") };
        editEffect.Click += OnEditEffectMenu;
        var deleteEffect = new MenuItem { Header = Loc.T("Supprimer l'effet") };
        deleteEffect.Click += OnDeleteEffectMenu;
        effectMenu.Items.Add(editEffect);
        effectMenu.Items.Add(deleteEffect);
        EffectsList.ContextMenu = effectMenu;
    }

    private void OnSimViewModeChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignored during programmatic loads and before the 3D host exists.
        if (loadingUi || Sim3DHost == null)
            return;
        bool is3D = SimViewMode.SelectedIndex == 1;
        // When simRenderOn is false, both views are hidden.
        Sim3DHost.Visibility = is3D && simRenderOn ? Visibility.Visible : Visibility.Collapsed;
        SimCanvas.Visibility = is3D || !simRenderOn ? Visibility.Collapsed : Visibility.Visible;
        SyncSim3DQualityVisibility();
        if (is3D && sim3d != null)
        {
            // Framing is deferred to Loaded priority so it runs after layout has made the 3D host
            // visible. The preview is then refreshed again with the new framing.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                sim3d.FrameAll(RoomW, RoomD, RoomH);
                RefreshSim();
            }), DispatcherPriority.Loaded);
        }
        RefreshSim();
    }

    /// <summary>Trame d'aperçu : état final du pas, puis l'effet EN COURS d'édition est
    /// injecté (sinon invisible : il vit dans la scène de l'effet). Chaque appel utilise
    /// une trame fraîche.</summary>
    private byte[][] BuildPreviewFrame(ShowStep step)
    {
        if (patch == null)
            return null;
        // Each universe gets a zeroed 512-byte array, so channels written by neither render stay
        // at 0.
        var frame = new byte[patch.UniverseCount][];
        for (int u = 0; u < frame.Length; u++)
            frame[u] = new byte[512];
        if (step != null)
            SceneRenderer.Render(patch, step.Final, frame, null, null);
        var effect = editingEffect;
        if (effect != null)
            SceneRenderer.Render(patch, effect.Scene, frame, null, null);
        return frame;
    }
}
