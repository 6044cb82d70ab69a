/*
 * Holds the state of a Properties panel that docks its editors for one show step, beside the
 * controls the constructor's piece declares: the host's hooks, the watched session and effect,
 * the layout mode and the re-entrancy flags. Host code attaches the public delegates and the
 * event to react to edits and to supply or receive the plan's selection.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Themes.Fluent;
using DorviVex.Mac;
using DorviVex.Core.Files;
namespace DorviVex.Mac;

public sealed partial class ScenePanel : DockPanel
{
    /// <summary>Set while the list is being filled. v2.5.6.</summary>
    bool syncingGroupPick;
    /// <summary>
    /// These hooks are null until the host assigns them, so a raise must tolerate no handler being
    /// attached.
    /// </summary>
    public Action? StepLabelChanged;
    public Action? OpenPalettes;
    public Action? Calibrate;
    bool syncingStep;
    /// <summary>
    /// Nullable, because no session may be open at all.
    /// </summary>
    ShowSession? hooked;
    DorviVex.Core.Files.Effect? lastEffect;
    string? lastKeyLabel;
    bool wide;
    bool splitProps;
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

    /// <summary>
    /// A multicast event, so any number of listeners can follow tool changes, unlike the
    /// single-delegate hooks above.
    /// </summary>
    public event Action<PlanView.Tool>? ToolChanged;
    string? ringDimName;
    bool macroCleared;
    /// <summary>
    /// Re-entrancy flags; each is set while the panel itself is changing controls, so handlers
    /// fired by that change can tell it apart from an operator edit.
    /// </summary>
    bool loadingUi, mirroring, cascading, syncingPlan;
    public Action? ImportLyrescal;
    /// <summary>
    /// An SKBitmap holds native memory and is disposable, so a replaced bitmap has to be released.
    /// </summary>
    SkiaSharp.SKBitmap? palettePixels;
    bool paletteTried;
    bool loadingSliders;

    /// <summary>Numeric box for the Properties rows: fixed entry width, no spinner so the panel never jumps.</summary>
    static NumericUpDown FxNum(double min, double max, decimal inc) => new()
    { Minimum = (decimal)min, Maximum = (decimal)max, Increment = inc, FormatString = "0.##", Width = 90, ShowButtonSpinner = false };
}
