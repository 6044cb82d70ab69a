/*
 * Holds the state of a Properties panel that docks its editors for one show step. That state
 * covers the slider, combo and toggle controls, their debounce timers, caches of tree and
 * selection lookups, and the re-entrancy flags. The current session and step are read through
 * delegates, so each read sees the live value. Host code attaches the public delegates and the
 * event to react to edits and to supply or receive the plan's selection.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Themes.Fluent;
using DorviVex.Mac;
using DorviVex.Core.Broadcast;
using DorviVex.Core.Files;
using DorviVex.Core.Light;
namespace DorviVex.Mac;

public sealed partial class ScenePanel : DockPanel
{
    /// <summary>
    /// Returns null when no show is open, so every use of it must handle the missing session.
    /// </summary>
    readonly Func<ShowSession?> session;
    /// <summary>
    /// Read on demand rather than cached, so the panel always acts on whatever step the host
    /// currently has.
    /// </summary>
    readonly Func<int> step;
    readonly Action<string> report;

    /// <summary>
    /// Wrapping is capped at two lines, so a long step name cannot push the editors below it
    /// further down the panel.
    /// </summary>
    readonly TextBlock header = new() { Foreground = G.Brush(G.Accent), FontWeight = FontWeight.Bold, Margin = new(0, 2, 0, 8), TextWrapping = TextWrapping.Wrap, MaxLines = 2 };
    readonly Border modeBanner;
    readonly TextBlock modeText;
    readonly Button endEffectBtn;
    readonly Slider intensity;
    readonly TextBlock intensityValue;
    /// <summary>
    /// A DispatcherTimer ticks on the UI thread, so its handler may touch these controls directly.
    /// </summary>
    readonly DispatcherTimer intensityDebounce;
    readonly Slider zoom, strobe;
    readonly DispatcherTimer zoomDebounce, strobeDebounce;
    readonly ComboBox palettes;
    /// <summary>
    /// Not readonly, because the whole list may be replaced rather than edited in place.
    /// </summary>
    List<string> paletteNames = [];
    readonly ToggleButton aimTool, zoneTool;
    readonly CheckBox faceHeight;
    readonly ToggleButton moveTool, selectTool;
    readonly TextBox groupName;

    /// <summary>Lists the saved groups. v2.5.6.</summary>
    readonly ComboBox groupPick;
    /// <summary>Set while the list is being filled. v2.5.6.</summary>
    bool syncingGroupPick;
    readonly TextBlock selCount;
    readonly StackPanel trow, frow, lrow, rrow;
    readonly StackPanel triggerBox;
    readonly ComboBox trigger;
    readonly NumericUpDown autoDelay, fade;
    readonly CheckBox loop;
    readonly TextBlock autoUnit;
    // Caption references, kept at the fields that have them so the simple/detail toggle can
    // show and hide each row without losing track of which caption belongs to which box.
    readonly TextBlock noteCaption, extraCaption, dimCaption, colourCaption,
                      zoomCaption, strobeCaption, dimLabel, zoomLabel, strobeLabel;
    readonly DockPanel selHead, noteBox, extraBox;
    readonly StackPanel paletteBox, zoomBox, strobeBox, venuePalBox, finalBox, venueBox;
    readonly ListBox finalList;
    readonly List<GroupState> finalListGroups;
    readonly TextBlock finalHeader;
    readonly StackPanel extraPanel;
    readonly TextBlock extraLabel, lyresCaption;
    readonly TextBox label;
    readonly TextBox loopMax;
    readonly Button calibrateTool;
    readonly TextBox note;
    readonly TextBox extra;
    // Each swatch button kept with its value, so the current colour's swatch (and its checkmark)
    // can follow every change, whether from the swatch, the sliders, or the wheel.
    readonly List<Button> swatchButtons;
    /// <summary>
    /// These hooks are null until the host assigns them, so a raise must tolerate no handler being
    /// attached.
    /// </summary>
    public Action? StepLabelChanged;
    public Action? OpenPalettes;
    public Action? Calibrate;
    bool syncingStep;
    readonly TextBlock footnote;
    /// <summary>
    /// Nullable, because no session may be open at all.
    /// </summary>
    ShowSession? hooked;
    Effect? lastEffect;
    string? lastKeyLabel;
    bool wide;
    bool splitProps;
    double narrowWidth;
    readonly Slider rS, gS, bS;
    readonly Border swatch;
    readonly Slider panS, tiltS;
    readonly CheckBox aimZoom;
    /// <summary>
    /// The panel can only read or write the plan's selection once the host supplies both of these
    /// delegates.
    /// </summary>
    public Func<IReadOnlyCollection<string>>? PlanSelection;
    public Action<IEnumerable<string>>? SetPlanSelection;
    // Fires after an edit that swaps the fixture set, so the venue panel redraws.
    public Action? VenueChanged;
    // Fires after the operator places fixtures, so the panel reloads the fixture list.
    public Func<Task>? AddFixturesRequested;
    PatchedFixture? fixture;
    bool syncingFx;
    /// <summary>Closes a trajectory edit without saving.</summary>
    public Action? EndTrajectoryEdit;
    readonly StackPanel fixtureBox;
    readonly TextBlock fixtureTitle;
    readonly NumericUpDown fxHeight, fxYaw, fxPitch;
    readonly CheckBox fxUpright, fxNoDir, fxInvisible, fxOut;
    readonly ToggleButton orientTool;
    readonly DispatcherTimer throttle;
    /// <summary>
    /// Keyed by string, so it holds at most one Action per key; a second entry for a key takes the
    /// first one's place.
    /// </summary>
    readonly Dictionary<string, Action> pending;

    /// <summary>
    /// A multicast event, so any number of listeners can follow tool changes, unlike the
    /// single-delegate hooks above.
    /// </summary>
    public event Action<PlanView.Tool>? ToolChanged;
    readonly List<PartUi> parts;
    readonly StackPanel partBox;
    readonly WrapPanel partChips;
    readonly StackPanel ringRow;
    readonly Slider ringDim;
    readonly TextBlock ringDimValue;
    readonly Button ringFollow;
    string? ringDimName;
    /// <summary>
    /// As sets, these hold each name once, however often it is added.
    /// </summary>
    readonly HashSet<string> ownColourNames;
    readonly HashSet<string> macroNames;
    bool macroCleared;
    string partsFor = "";
    /// <summary>
    /// Nullable, so "no value" stays distinct from any colour.
    /// </summary>
    int[]? globalRgb;
    readonly TreeView tree;
    readonly HashSet<string> selectedTargets;
    /// <summary>
    /// One name can map to several check boxes, because the same target can appear in more than one
    /// place in the tree.
    /// </summary>
    readonly Dictionary<string, List<CheckBox>> targetChecks;

    /// <summary>Which groups each fixture is in, and what a group holds. Built once, with the tree's items,
    /// rather than walked on every pointer event. v2.5.9 (2026-05-20).</summary>
    readonly Dictionary<string, List<string>> groupsOfFixture;
    readonly Dictionary<string, List<string>> childrenOfGroup;
    /// <summary>
    /// A list per name, since one fixture can show under several groups and so own several tree
    /// items.
    /// </summary>
    readonly Dictionary<string, List<TreeViewItem>> treeItemOf;
    readonly TextBlock selLabel;
    string treeSignature = "";
    /// <summary>
    /// Re-entrancy flags; each is set while the panel itself is changing controls, so handlers
    /// fired by that change can tell it apart from an operator edit.
    /// </summary>
    bool loadingUi, mirroring, cascading, syncingPlan;
    public Action? ImportLyrescal;
    readonly Image paletteImg;
    readonly Border paletteBorder;
    /// <summary>
    /// An SKBitmap holds native memory and is disposable, so a replaced bitmap has to be released.
    /// </summary>
    SkiaSharp.SKBitmap? palettePixels;
    bool paletteTried;
    readonly StackPanel dimBox, colourBox, posBox;
    bool loadingSliders;

    /// <summary>Numeric box for the Properties rows: fixed entry width, no spinner so the panel never jumps.</summary>
    static NumericUpDown FxNum(double min, double max, decimal inc) => new()
    { Minimum = (decimal)min, Maximum = (decimal)max, Increment = inc, FormatString = "0.##", Width = 90, ShowButtonSpinner = false };
}
