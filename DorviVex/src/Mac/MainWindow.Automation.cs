/*
 * Manages the main window's floating panels for custom workspace modes, and exposes the automation
 * entry points a script client uses to drive the console without a user. A custom float detaches a
 * panel's control from the mode layout and hosts it in its own window. Its bounds are written into
 * the MacCustomLayout when it loses focus, when the user closes it and on exit, and customQuiet
 * silences that bookkeeping during closes the program starts itself. The Automation* methods
 * return "ok …"/"err …" strings or booleans and reuse the same calls as the toolbar, menus and
 * pointer input, including synthesised pointer gestures on the plan. Performance counters are
 * filled by PerfTick on each animation tick and read and reset by AutomationPerf.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Rendering;
using Avalonia.Threading;
using DorviVex.Core;
using DorviVex.Core.Files;
using System.Diagnostics;
using System.Globalization;

namespace DorviVex.Mac;

public sealed partial class MainWindow : Window
{
    // ─── Custom workspace (floating panels) ───
    // Seven slots, seven default panels.
    private static readonly string[] ModeSlots = ["left", "topleft", "topright", "scene", "insp", "bottom", "right"];
    /// <summary>
    /// Panel ids accepted by the custom-mode "float" automation command; a panel outside this list
    /// is refused.
    /// </summary>
    private static readonly string[] ModePanels = ["steps", "sim", "timeline", "scene", "inspector", "lib", "log"];
    /// <summary>
    /// Default slot-to-panel assignment; it does not follow the two arrays' positional pairing,
    /// since "bottom" gets log and "right" gets lib.
    /// </summary>
    private static readonly Dictionary<string, string> ModeDefault = new()
    {
        ["left"] = "steps", ["topleft"] = "sim", ["topright"] = "timeline",
        ["scene"] = "scene", ["insp"] = "inspector", ["bottom"] = "log", ["right"] = "lib",
    };
    // ─── Custom mode: floating panels + per-slot gestures ───

    /// <summary>One floatable slot of custom mode, filled by Build.</summary>
    private sealed class FloatSlot
    {
        /// <summary>
        /// Must match a ModeSlots entry, because the custom layout's Slots dictionary is indexed
        /// with it.
        /// </summary>
        public string Key = "";           // Slots key in MacCustomLayout (left/topleft/topright/scene/insp/bottom/right)
        public string Name = "";
        public Control? Body;
        public Button? Button;            // the entry-point button in the floating toolbar (null for "scene")
        public Action? Collapse, Restore; // tear off / bring back (null for "scene", which splits)
        /// <summary>
        /// Read by OpenCustomFloat as the starting size when no usable saved size exists.
        /// </summary>
        public double W, H;               // original size
        public NativeMenuItem? MenuItem;  // the entry in the Windows menu
        /// <summary>
        /// Set while the panel lives in its own window, left null while it sits in the layout.
        /// </summary>
        public Window? Window;            // when floated
    }

    /// <summary>One cell of the mode grid, built by BuildModeGrid: the panel it holds, its frame
    /// and inner dock, and in Perso mode its header, title and "Affiché" checkbox.</summary>
    private sealed class ModeSlot
    {
        public string Key = "";           // ModeSlots entry (left/topleft/topright/scene/insp/bottom/right)
        public string Panel = "";         // ModePanels entry shown in this cell
        public Border Box = new();        // the cell's frame, placed in the grid
        public DockPanel Inner = new();   // header on top, panel body filling the rest
        public DockPanel? Head;           // edit header (Perso), null otherwise
        public TextBlock? Title;
        public CheckBox? Shown;           // "Affiché" checkbox, only while editing
    }

    /// <summary>The four workspaces with a layout of their own (see SelectScreenMode).</summary>
    private static class CustomWorkspace
    {
        public const string Essential = "custom1", Essential2 = "custom2", LightShow = "light", LightShow2 = "write";
    }

    /// <summary>A float of a Perso mode was closed by the user: its panel goes back into the grid
    /// and the layout forgets the float. The built-in modes do not host floats.</summary>
    private void HostIfCustom(string ws)
    {
        if (IsCustom(ws) && CustomOf(ws) is { } l) CustomChanged(l);
    }

    /// <summary>Releases the body of a closed float (it is still the closed window's content) and
    /// has it drawn again wherever it is hosted next.</summary>
    private static void ResumeRendering(Control body)
    {
        Detach(body);
        body.InvalidateVisual();
    }

    /// <summary>Custom mode: open one slot as a floating window. The window shows the very
    /// same control (it is detached from the mode monitor while it is away).</summary>
    private void OpenCustomFloat(string panel, PanelFloat? state)
    {
        // An already-floating panel is left as it is; a second window is never made for it, and
        // the existing one is not brought forward either.
        if (customFloats.ContainsKey(panel))
        {
            return;
        }
        // The same Body instance moves into the new window, so the panel keeps its state instead
        // of being rebuilt.
        var body = BodyOf(panel);
        Detach(body); // leave the monitor layout; the float hosts it in the meantime
        // Size: the one the panel ever had, else the default.
        var dw = floats.TryGetValue(panel, out var slot) ? slot.W : 900;
        var dh = slot?.H ?? 500;
        // A saved size only counts when it is plausible. For example, a saved width of 60 fails
        // the ">100" test and the default width is used, and a null state makes both lifted
        // comparisons false.
        var w = new Window
        {
            Title = "DorviVex — " + PanelName(panel),
            Width = state?.W > 100 ? state.W : dw,
            Height = state?.H > 80 ? state.H : dh,
            // A custom float is dark like the main window — it must
            // not inherit the default white.
            Background = new SolidColorBrush(Color.FromRgb(30, 30, 36)),
        };
        // Position: restored when it was saved and still lies on a screen; otherwise
        // centred (on the screen on macOS, over the owner elsewhere).
        if (state != null && Screens.All.Any(s => s.Bounds.Contains(new PixelPoint(state.X, state.Y))))
        {
            // Only the saved top-left corner is tested against the screens, so a window whose
            // corner is visible is restored there even if the rest runs off-screen.
            w.WindowStartupLocation = WindowStartupLocation.Manual;
            w.Position = new PixelPoint(state.X, state.Y);
        }
        else
        {
            // Only the start location differs between platforms here; the owner handling follows
            // further down.
            w.WindowStartupLocation = OperatingSystem.IsMacOS() ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
        }
        // A separate window does not inherit its owner's window menu.
        if (OperatingSystem.IsMacOS())
        {
            try
            {
                if (NativeMenu.GetMenu(this) is { } menu)
                {
                    // The float reuses the main window's menu object rather than building its own,
                    // so the Windows menu stays available while the float has focus.
                    NativeMenu.SetMenu(w, menu);
                }
            }
            catch (Exception ex) { AppLog.Debug("ui", ex.Message); } // content without a window menu — the float still runs
        }
        // Captured here so the close and focus handlers write into the layout of the mode that
        // opened this float, even if the workspace has changed by then.
        var ws = workspace;     // the custom mode this float belongs to
        var userClose = true;   // false when the program itself closes the float
        w.Closing += (_, _) =>
        {
            // Programmatic closes (quiet, or the exit path) skip the bounds update; SaveModeOnExit
            // records bounds itself before it closes the floats.
            userClose = !customQuiet && !floatsClosingForExitApp;
            if (userClose && CustomOf(ws) is { } cl)
            {
                RememberCustomFloat(cl, panel, w);
            }
        };
        // The editor and mode key handlers are attached so keyboard shortcuts keep working while
        // focus is in the float rather than the main window.
        w.KeyDown += EditorKeyDown;
        w.KeyUp += EditorKeyUp;
        w.KeyDown += ModeKeyDown;
        // Recording on every loss of focus keeps the layout current even if the application ends
        // without a normal close of this window.
        w.Deactivated += (_, _) =>
        {
            if (!customQuiet && CustomOf(ws) is { } cl)
            {
                RememberCustomFloat(cl, panel, w);
            }
        };
        w.Closed += (_, _) =>
        {
            // Always runs, quiet or not, so the dictionary never keeps a window that is gone;
            // ResumeRendering pairs with the Detach done when the float opened.
            customFloats.Remove(panel);
            ResumeRendering(body);
            // Re-hosting only happens for a user-driven close and only for the current workspace;
            // a quiet close leaves the body for the caller to place.
            if (!customQuiet && workspace == CustomWorkspace.Essential)
            {
                HostIfCustom(CustomWorkspace.Essential);
            }
            if (!customQuiet && workspace == CustomWorkspace.LightShow)
            {
                HostIfCustom(CustomWorkspace.LightShow);
            }
            if (!customQuiet && workspace == CustomWorkspace.Essential2)
            {
                HostIfCustom(CustomWorkspace.Essential2);
            }
            if (!customQuiet && workspace == CustomWorkspace.LightShow2)
            {
                HostIfCustom(CustomWorkspace.LightShow2);
            }
        };
        // The content is set last, after all the handlers are wired.
        w.Content = body;
        customFloats[panel] = w;
        if (OperatingSystem.IsMacOS())
        {
            // On macOS the float is shown without an owner, which matches the CenterScreen
            // placement chosen above.
            w.Show();
            return;
        }
        // Elsewhere the main window owns the float, which is what CenterOwner centres against.
        w.Show(this);
    }

    /// <summary>Record a float's bounds in the layout; a maximised or minimised float
    /// keeps its last recorded bounds.</summary>
    private void RememberCustomFloat(MacCustomLayout l, string panel, Window w)
    {
        // Entries are keyed by panel id, so at most one PanelFloat per panel is created here.
        var f = l.Floats.FirstOrDefault(x => x.Panel == panel);
        if (f == null)
        {
            f = new PanelFloat { Panel = panel };
            l.Floats.Add(f);
        }
        // Maximised or minimised windows add an entry if missing but never overwrite its bounds,
        // so a later restore gets the last normal geometry.
        if (w.WindowState == WindowState.Normal)
        {
            f.X = w.Position.X;
            f.Y = w.Position.Y;
            f.W = w.Width;
            f.H = w.Height;
        }
    }

    /// <summary>Sync the layout's floats with the windows currently open.</summary>
    private void CaptureCustomFloats(MacCustomLayout l)
    {
        // Layout entries for panels that no longer float are dropped first, then every open float
        // refreshes or adds its own entry.
        l.Floats.RemoveAll(f => !customFloats.ContainsKey(f.Panel));
        foreach (var (panel, w) in customFloats)
        {
            RememberCustomFloat(l, panel, w);
        }
    }

    /// <summary>Close one float without re-hosting it, and forget it in the layout.</summary>
    private void CloseCustomFloat(string panel)
    {
        if (!customFloats.TryGetValue(panel, out var w))
        {
            return;
        }
        // Quiet mode makes the Closing handler skip recording and the Closed handler skip
        // re-hosting; the finally restores it even if Close throws.
        customQuiet = true;
        try
        {
            w.Close();
        }
        finally
        {
            customQuiet = false;
        }
        customFloats.Remove(panel);
        if (IsCustom(workspace) && CustomOf(workspace) is { } l)
        {
            // Removing the entry here means the panel will not come back as a float the next time
            // this layout is applied.
            l.Floats.RemoveAll(f => f.Panel == panel);
        }
    }

    /// <summary>
    /// Closes every float quietly; nothing is recorded in the layout and nothing is re-hosted, so
    /// callers that want the bounds saved must capture them first.
    /// </summary>
    private void CloseCustomFloats()
    {
        customQuiet = true;
        try
        {
            // A snapshot is iterated because each Closed handler removes its own entry from
            // customFloats, and changing a Dictionary during its enumeration throws.
            foreach (var w in customFloats.Values.ToList())
            {
                w.Close();
            }
        }
        finally
        {
            customQuiet = false;
        }
        customFloats.Clear();
    }

    /// <summary>On exit, store the custom layout's sizes and open floats, then close them.</summary>
    private void SaveModeOnExit()
    {
        // Set before anything closes, so a Closing raised on any float from here on is treated as
        // programmatic.
        floatsClosingForExitApp = true;
        if (IsCustom(workspace) && CustomOf(workspace) is { } l)
        {
            CaptureCustomSizes(l);
            // Bounds are recorded before CloseCustomFloats, because that quiet close would not
            // record them.
            foreach (var (panel, w) in customFloats)
            {
                RememberCustomFloat(l, panel, w);
            }
            CloseCustomFloats();
            // Settings are only saved when the current workspace is a custom one.
            settings.Save();
        }
    }

    /// <summary>
    /// With no argument it reports the mode and, if one is set, the workspace; with one it
    /// switches, and a third argument "remember" is passed on to SelectScreenMode as true.
    /// </summary>
    public string AutomationScreenMode(string[] a)
    {
        if (a.Length < 2)
        {
            return "ok " + screenMode + (workspace != null ? " ws=" + workspace : "");
        }

        if (a[1] is not ("essential" or "light" or "write" or "custom1" or "custom2" or "all"))
        {
            return "err screenmode essential|light|write|custom1|custom2|all";
        }

        SelectScreenMode(a[1], a.Length > 2 && a[2] == "remember");
        return "ok " + screenMode;
    }

    public string AutomationCustomMode(string[] a)
    {
        if (!IsCustom(workspace) || CustomOf(workspace) is not { } cl)
        {
            return "err pas dans un mode Perso";
        }

        var sub = a.Length > 1 ? a[1] : "status";
        // Raised for the whole command so code reached from here can tell a script call from a
        // user action; the finally clears it even if a parse below throws.
        automationCall = true;
        try
        {
            switch (sub)
            {
            case "status":
                // Sizes and floats are captured first so the report reflects the live windows
                // rather than the last saved state.
                CaptureCustomSizes(cl);
                CaptureCustomFloats(cl);
                // Each slot prints as slot=panel, with "-" when the panel is hidden and "^" when
                // it floats, for example "right=lib^".
                var slots = string.Join(" ", ModeSlots.Select(s =>
                    s + "=" + cl.Slots[s] + (cl.Hidden.Contains(cl.Slots[s]) ? "-" : "")
                    + (customFloats.ContainsKey(cl.Slots[s]) ? "^" : "")));
                // Float entries print as panel@x,y,WxH, for example "lib@100,200,900x500", with
                // sizes rounded to whole pixels.
                var fl = string.Join(" ", cl.Floats.Select(f => $"{f.Panel}@{f.X},{f.Y},{f.W:0}x{f.H:0}"));
                var sz = string.Join(" ", cl.Sizes.Select(kv => kv.Key + "=" + kv.Value.ToString(CultureInfo.InvariantCulture)));
                return $"ok {workspace} edit={(customEditing ? 1 : 0)} {slots} | floats: {fl} | sizes: {sz}";
            case "edit":
                // Script-driven toggle: the caller owns the pen state.
                SetCustomEditing(a.Length > 2 && a[2] == "on");
                return "ok";
            case "show":
                // Needs both a panel and a state; any state word other than "on" hides the panel,
                // and a false return from SetCustomPanelShown becomes an error.
                return a.Length > 3 && SetCustomPanelShown(a[2], a[3] == "on") ? "ok" : "err refusé";
            case "swap":
                // Slot swap — the script drives it like the user's
                // slot-mode gesture (the pen state is the caller's).
                if (a.Length < 4)
                {
                    return "err swap <a> <b>";
                }

                SwapCustomSlots(a[2], a[3]);
                return "ok";
            case "float":
            {
                // Undock a panel to its own window directly, no menu click.
                if (a.Length < 3 || !ModePanels.Contains(a[2]))
                {
                    return "err float <panneau>";
                }
                // Only undocks when not already floating, so repeating the command just
                // repositions an existing float.
                if (!customFloats.ContainsKey(a[2]))
                {
                    CustomFloat(a[2]);
                }
                // Placement needs all four numbers (x y w h); non-numeric values make int.Parse or
                // double.Parse throw out of this method.
                if (a.Length > 6 && customFloats.TryGetValue(a[2], out var fw))
                {
                    // Exact placement (position + size).
                    fw.Position = new PixelPoint(int.Parse(a[3]), int.Parse(a[4]));
                    fw.Width = double.Parse(a[5], CultureInfo.InvariantCulture);
                    fw.Height = double.Parse(a[6], CultureInfo.InvariantCulture);
                    // Bounds are written into the layout and saved at once, rather than waiting
                    // for a close or a loss of focus.
                    CaptureCustomFloats(cl);
                    settings.Save();
                }
                return "ok";
            }
            case "dock":
                if (a.Length > 2 && customFloats.TryGetValue(a[2], out var fw2))
                {
                    // This close is not quiet, so it goes through the user path: the Closing
                    // handler records the bounds and the Closed handler re-hosts the panel. An
                    // unknown or already-docked panel still answers "ok".
                    fw2.Close();
                }
                return "ok";
            case "reset":
                ResetCustomMode();
                return "ok";
            default:
                return "err custommode status|edit|show|swap|float|dock|reset";
            }
        }
        finally
        {
            automationCall = false;
        }
    }

    /// <summary>Headless use sends real pointer gestures. Coordinates are normalized
    /// to the current plan canvas, so they work from console screens of any size.
    /// Gesture commands: plan aim &lt;x&gt; &lt;y&gt; | plan zone &lt;x0&gt; &lt;y0&gt; &lt;x1&gt; &lt;y1&gt;.</summary>
    public string AutomationPlanGesture(string[] a)
    {
        if (session == null)
        {
            return "err aucun show";
        }
        if (a.Length < 2)
        {
            return "err plan aim <x> <y> | plan zone <x0> <y0> <x1> <y1>";
        }

        // Gestures go to whichever view is showing, the 3D view when it is visible and the 2D plan
        // otherwise.
        Control view = !view3d.IsVisible ? plan : view3d;
        // Scales a fraction to view pixels; on an 800 × 600 view, (0.5, 0.25) becomes (400, 150).
        Point At(double fx, double fy) => new(fx * view.Bounds.Width, fy * view.Bounds.Height);
        // A view with no size yet would turn every fraction into 0, so the command is refused.
        if (view.Bounds.Width <= 0 || view.Bounds.Height <= 0)
        {
            return "err vue de la salle invisible";
        }

        switch (a[1].ToLowerInvariant())
        {
        // An aim is a press and release at the same point with the Aim tool active, like a single
        // click.
        case "aim" when a.Length >= 4 && TryParseNumber(a[2], out var ax) && TryParseNumber(a[3], out var ay):
            scenePanel.SetTool(PlanView.Tool.Aim);
            Press(view, At(ax, ay));
            Release(view, At(ax, ay));
            break;
        case "zone" when a.Length >= 6 && TryParseNumber(a[2], out var x0) && TryParseNumber(a[3], out var y0)
            && TryParseNumber(a[4], out var x1) && TryParseNumber(a[5], out var y1):
            scenePanel.SetTool(PlanView.Tool.Zone);
            // A zone is a drag: press at the start, eight evenly spaced moves, then release. For
            // example, x0 = 0.1 and x1 = 0.5 give x = 0.3 at step 4, and step 8 already reaches
            // the end point.
            Press(view, At(x0, y0));
            for (var i = 1; i <= 8; i++)
            {
                Move(view, At(x0 + (x1 - x0) * i / 8.0, y0 + (y1 - y0) * i / 8.0));
            }

            Release(view, At(x1, y1));
            break;
        default:
            return "err plan aim <x> <y> | plan zone <x0> <y0> <x1> <y1>";
        }

        // The reply names the targeted view and appends the status line, so a script can see what
        // the gesture did.
        return "ok " + (ReferenceEquals(view, plan) ? "2D" : "3D") + " | " + status.Text;
    }

    /// <summary>Window coordinates of a view point, for the synthesised pointer events.</summary>
    private Point RootPoint(Control view, Point p)
    {
        // Pointer events carry window coordinates; if the view cannot be mapped to the window, its
        // local point is passed unchanged.
        return view.TranslatePoint(p, this) ?? p;
    }

    private void Press(Control view, Point p)
    {
        // Synthesised left-button press from the shared automation pointer, stamped with the
        // current tick count and a click count of 1.
        view.RaiseEvent(new PointerPressedEventArgs(view, automationMouse, this, RootPoint(view, p),
            (ulong)Environment.TickCount64,
            new PointerPointProperties(RawInputModifiers.LeftMouseButton, PointerUpdateKind.LeftButtonPressed),
            KeyModifiers.None, 1));
    }

    private void Move(Control view, Point p)
    {
        // The left button stays flagged in the modifiers, so move handlers see the motion as a
        // drag.
        view.RaiseEvent(new PointerEventArgs(InputElement.PointerMovedEvent, view, automationMouse, this,
            RootPoint(view, p), (ulong)Environment.TickCount64,
            new PointerPointProperties(RawInputModifiers.LeftMouseButton, PointerUpdateKind.Other), KeyModifiers.None));
    }

    private void Release(Control view, Point p)
    {
        // The modifiers no longer hold any button, which marks the left button as released.
        view.RaiseEvent(new PointerReleasedEventArgs(view, automationMouse, this, RootPoint(view, p),
            (ulong)Environment.TickCount64,
            new PointerPointProperties(RawInputModifiers.None, PointerUpdateKind.LeftButtonReleased),
            KeyModifiers.None, MouseButton.Left));
    }

    /// <summary>
    /// Keeps one open editor per window type; make runs only when none is open, and the Closed
    /// handler clears the entry so the next call builds a fresh one.
    /// </summary>
    private void OpenDeviceEditor<T>(Func<T> make) where T : Window
    {
        if (session == null)
        {
            status.Text = Loc.T("Ouvrez d'abord un show.");
            return;
        }
        if (deviceEditors.TryGetValue(typeof(T), out var existing))
        {
            existing.Activate();
            return;
        }
        var editor = make();
        deviceEditors[typeof(T)] = editor;
        editor.Closed += (_, _) => deviceEditors.Remove(typeof(T));
        editor.Show(this);
    }
    // ─── Test-client skins ───

    /// <summary>Headless GO for the remote-control script (test client): the same
    /// call the toolbar button makes.</summary>
    public void AutomationGo()
    {
        // Without a show the call does nothing and reports nothing; otherwise the GO is counted
        // before it reaches the engine.
        if (session != null)
        {
            UsageCounters.CountGo();
            session.Engine.Go();
        }
    }

    /// <summary>Currently played step (−1 without a show) for the remote-control test client.</summary>
    public int AutomationStep()
    {
        // CurrentStep comes from the engine snapshot, as used by the script client.
        return session?.Engine.Snapshot().CurrentStep ?? -1;
    }

    /// <summary>Playback position "index time play|pause" for the console automation.</summary>
    public string AutomationPosition()
    {
        if (session == null)
        {
            return "err pas de show";
        }
        var st = session.Engine.Snapshot();
        // Reply example: "ok 2 3.50 playing", with the step index 0-based and the time formatted
        // invariantly.
        return string.Format(CultureInfo.InvariantCulture, "ok {0} {1:0.00} {2}", st.CurrentStep, st.SecondsInStep, st.Paused ? "paused" : "playing");
    }

    /// <summary>Switch between the 2D plan and the 3D view.</summary>
    public bool AutomationView(string v)
    {
        if (v is not ("2d" or "3d"))
        {
            return false;
        }

        // Any value other than "2d" or "3d" is refused before the view changes.
        ShowView3D(v == "3d");
        return true;
    }

    /// <summary>Live mode for the console automation —
    /// same funnel as the toolbar's [Live] button.</summary>
    public string AutomationLive(bool on)
    {
        // The toggle is set before ApplyLive reads it; without a show ApplyLive does nothing, but
        // the toggle keeps the new state.
        liveToggle.IsChecked = on;
        ApplyLive();
        return "ok";
    }

    /// <summary>Blackout engaged straight from the engine for the console automation.</summary>
    public string AutomationBlackout(bool on)
    {
        if (session == null)
        {
            return "err pas de show";
        }

        session.Engine.Blackout = on;
        return "ok";
    }

    /// <summary>One value sets both outputs; a second value unlinks them.</summary>
    public string AutomationVolume(int left, int? right = null)
    {
        // A second value always switches linking off (including in the saved settings); this call
        // never switches it back on.
        if (right.HasValue)
        {
            volumeLink.IsChecked = false; // distinct channels mean linking off — persisted at rest
            settings.VolumeLinked = false;
        }

        // Values are clamped to 0–100: (70) sets both sides to 70, (70, 30) unlinks and sets 70
        // and 30, and 150 becomes 100.
        volume.Value = Math.Clamp(left, 0, 100);
        volumeRight.Value = Math.Clamp(right ?? left, 0, 100);
        return "ok";
    }

    /// <summary>Headless open through the same OpenShow as the Ouvrir dialog; pending
    /// edits of the current show are forgotten first.</summary>
    public string AutomationOpenShow(string path)
    {
        if (!File.Exists(path))
        {
            return "err fichier absent";
        }

        // Pending edits are dropped so the switch does not stop for the unsaved-changes handling.
        session?.ForgetEdits(); // no interactive autosave during the swap
        OpenShow(path);
        // OpenShow reports no result, so success is judged by whether the current session now
        // points at the requested file, compared as full paths and ignoring case.
        if (session == null
            || !string.Equals(Path.GetFullPath(session.ShowPath), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))
        {
            return "err ouverture";
        }

        return "ok";
    }

    /// <summary>Headless canvas selection: ids given as a comma list, replacing the selection.</summary>
    public string AutomationPick(string ids)
    {
        // Ids are trimmed and empty items dropped: "a, b,,c" becomes a, b and c.
        var pick = ids.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        plan.SetSelection(pick);
        // The reply counts the plan's selection after setting it, not the number of ids sent.
        return "ok " + plan.Selection.Count;
    }

    /// <summary>Toolbar save headless: fails when the show is still dirty afterwards.</summary>
    public string AutomationSave()
    {
        SaveShow();
        // A save that leaves the show dirty, or no show at all, is reported as an error.
        return session == null || session.Dirty ? "err enregistrement" : "ok";
    }

    /// <summary>Annuler / Rétablir comme au clavier ; répond les pas de l'historique, leurs libellés et « * » si le show est modifié.</summary>
    public string AutomationUndo(string cmd)
    {
        if (cmd == "undo") DoUndo(); else DoRedo();
        return $"ok {history.UndoCount} {history.RedoCount} | {history.UndoLabel} | {history.RedoLabel} | {(session is { Dirty: true } ? "*" : "")}";
    }

    public string AutomationVenue(string path)
    {
        if (venues == null)
        {
            return "err pas de show";
        }

        // Only a switch that completes at once counts; one still waiting is a failure.
        var switching = venues.Switch(path, false);
        // Switch hands back a task that is not awaited; only one already finished with true
        // counts. The reply then names the new venue and adds "*" if the show is dirty.
        return switching.IsCompleted && switching.Result
            ? "ok " + session!.Patch.Venue.Name + (session.Dirty ? " *" : "")
            : "err changement de salle";
    }

    /// <summary>Headless scene jump by index (test client jump-scene).</summary>
    public string AutomationJump(int n)
    {
        // Valid indices run from 0 to Steps.Count − 1; the jump is made by the engine.
        if (session == null || n < 0 || n >= session.Show.Steps.Count)
        {
            return "err scene";
        }

        session.Engine.JumpTo(n);
        return "ok";
    }

    /// <summary>Select a scene in the list by 0-based index. Returns false when out of range.</summary>
    public bool AutomationScene(int n)
    {
        if (session == null || n < 0 || n >= session.Show.Steps.Count)
        {
            return false;
        }

        // Only changes the list selection; playback is not moved, unlike AutomationJump.
        steps.SelectedIndex = n;
        return true;
    }

    /// <summary>Lyre targets = fixture canvas selection followed by the plan selection.</summary>
    private IReadOnlyCollection<string> LyreTargets() =>
        [.. scenePanel.Selected(), .. plan.Selection];

    /// <summary>Trajectories window: one route on a lyre applies to all the
    /// selected ones.</summary>
    private void OpenTrajectories()
    {
        if (session == null || lyres == null)
        {
            status.Text = Loc.T("Ouvrez d'abord un show.");
            return;
        }
        // Single instance: a second request brings the open window forward, and the Closed handler
        // clears the field so a later request builds a new one.
        if (trajWindow != null)
        {
            trajWindow.Activate();
            return;
        }
        trajWindow = new TrajectoriesWindow(lyres, LyreTargets);
        trajWindow.Closed += (_, _) => trajWindow = null;
        trajWindow.Show(this); // non-modal
    }

    /// <summary>Everything DorviVex wires on a freshly-current session (opened,
    /// created or adopted).</summary>
    private void AdoptPorted(ShowSession s)
    {
        platform?.Attach(s);
        // A CHAIN step of this show opens another show.
        // Wired here, so the show chained into inherits the same hook.
        s.Engine.ChainRequested += (name, scene) => Dispatcher.UIThread.Post(async () => await Chain(name, scene));
        venues?.RefreshVenueMenu();
        dmxMenu?.Adopt(s);
        lyres?.Adopted(s);
        s.StartStageDevices(); // after platform/DMX/lyre adoption
        // Edits that touch the venue's devices refresh the plan, the scene panel and the title.
        s.DevicesChanged += () =>
        {
            // Rebuilds the plan without losing the selection, then refreshes the scene panel and
            // the title.
            plan.SetSessionKeepSelection();
            scenePanel.Refresh();
            UpdateTitle();
        };
    }

    /// <summary>
    /// Every member may be null, so this can be called whether or not each part was ever set up.
    /// </summary>
    private void DisposePorted()
    {
        platform?.Dispose();
        dmxMenu?.Dispose();
        conduite?.Dispose();
        screenSim?.Dispose();
    }

    private void VenueEdited()
    {
        if (session == null)
        {
            return;
        }
        // Refresh rebuilds the canvas from session.Patch.Venue — the selection survives.
        title.Text = session.Show.Name + " @ " + session.Patch.Venue.Name;
        plan.SetSessionKeepSelection();
        // The fixture detail is shown only when exactly one item is selected; otherwise the panel
        // is cleared with null.
        scenePanel.ShowFixture(plan.Selection.Count == 1
            ? session.Patch.Venue.Fixtures.FirstOrDefault(f => plan.Selection.Contains(f.Id))
            : null);
        scenePanel.Refresh();
        UpdateTitle();
        NoteChange();   // la salle appliquée est un pas de l'historique d'annulation
    }
    /// <summary>A cue sequence launched a show (CHAIN).</summary>
    private async Task Chain(string target, int scene)
    {
        if (session == null)
        {
            return;
        }
        var dataDir = session.DataDir;
        // Relative names resolve against the show's data folder. If "finale" does not exist there,
        // "finale.show.json" is tried; a name already ending in ".show.json" is not extended.
        var path = Path.IsPathRooted(target) ? target : Path.Combine(dataDir, target);
        if (!File.Exists(path) && !path.EndsWith(".show.json", StringComparison.OrdinalIgnoreCase))
        {
            path += ".show.json";
        }
        if (!File.Exists(path))
        {
            AppLog.Warn("extra", Loc.T("CHAIN : show introuvable « {0} »", target));
            return;
        }
        // The user may refuse to discard the current show's edits, which cancels the chain.
        if (!await ConfirmDiscard())
        {
            return;
        }
        OpenShow(path);
        if (session is not { } next || next.Show.Steps.Count == 0)
        {
            return; // the parse failure was already reported by OpenShow
        }
        // The target starts at the scene the chain names.
        var n = Math.Clamp(scene - 1, 0, next.Show.Steps.Count - 1);
        next.Engine.JumpTo(n);
        // Playback is resumed explicitly, so the chained show starts running straight away.
        next.Engine.Paused = false;
    }

    // ─── Performance: headless driving + measurement ───

    /// <summary>One animation tick, timed from its start to the end of the handler's
    /// synchronous work.</summary>
    private void PerfTick(long t0)
    {
        // t0 comes from the caller at the start of the tick, so dur covers the handler's
        // synchronous work.
        var t1 = Stopwatch.GetTimestamp();
        var ms = 1000.0 / Stopwatch.Frequency;
        var dur = (t1 - t0) * ms;
        perfTickSum += dur;
        perfTicks++;
        if (dur > perfTickMax)
        {
            perfTickMax = dur;
        }
        // The gap is the time between the starts of two successive ticks; perfPrev is not reset by
        // AutomationPerf, so the first gap after a read still counts.
        if (perfPrev != 0)
        {
            var gap = (t0 - perfPrev) * ms; // tick start → next tick start
            if (gap > perfGapMax)
            {
                perfGapMax = gap;
            }
        }
        perfPrev = t0;
        // Starts the measuring window at the first tick when AutomationPerf has not set it yet.
        if (perfSince == 0)
        {
            perfSince = t0;
        }
    }

    /// <summary>Renderer diagnostics on the main window (FPS and dirty rectangles).
    /// For live reading, not measurement.</summary>
    public string AutomationOverlay(bool on)
    {
        // Fails only when the window is not attached to a top level.
        var top = GetTopLevel(this);
        if (top == null)
        {
            return "err pas de fenetre";
        }
        top.RendererDiagnostics.DebugOverlays = on
            ? RendererDebugOverlays.Fps | RendererDebugOverlays.DirtyRects
            : RendererDebugOverlays.None;
        return "ok";
    }

    /// <summary>The acceptance window: tick frequency and duration since the previous
    /// AutomationPerf call, GC counts in the interval, and the managed heap now.</summary>
    public string AutomationPerf()
    {
        var now = Stopwatch.GetTimestamp();
        // Before any tick or read perfSince is 0, so the elapsed time reads 0 and the per-second
        // rate falls back to 0.
        var secs = perfSince == 0 ? 0 : (double)(now - perfSince) / Stopwatch.Frequency;
        var gc0 = GC.CollectionCount(0);
        var gc1 = GC.CollectionCount(1);
        var gc2 = GC.CollectionCount(2);
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // For example, 600 ticks over 10 s show as 60.0/s; GC counts are given as differences from
        // the previous read, and the heap is read without forcing a collection and shown in MiB.
        var line = string.Format(inv,
            "ok {0:0.0}s ticks {1} ({2:0.0}/s) tick moy {3:0.00} ms max {4:0.0} ms ecart max {5:0.0} ms | gc0 {6} gc1 {7} gc2 {8} | tas {9:0.0} Mo",
            secs, perfTicks,
            secs > 0 ? perfTicks / secs : 0,
            perfTicks > 0 ? perfTickSum / perfTicks : 0,
            perfTickMax, perfGapMax,
            gc0 - perfGc0, gc1 - perfGc1, gc2 - perfGc2,
            GC.GetTotalMemory(false) / 1048576.0);
        // Reading resets the interval, so each call measures only what happened since the previous
        // one.
        perfTickSum = perfTickMax = perfGapMax = 0;
        perfTicks = 0;
        perfSince = now;
        perfGc0 = gc0;
        perfGc1 = gc1;
        perfGc2 = gc2;
        return line;
    }

    /// <summary>Refresh the playback line: measured rate, process CPU over the elapsed
    /// interval, position, blackout and the parallel sequences.</summary>
    private string EngineStatsText(EngineStats s)
    {
        var now = Stopwatch.GetTimestamp();
        var dtMs = (now - lastCpuTicks) * 1000.0 / Stopwatch.Frequency;
        // The rate and CPU figures refresh at most every 500 ms; in between the cached texts are
        // reused, so the line does not flicker each frame.
        if (dtMs > 500 || lastCpuTicks == 0)
        {
            if (!OperatingSystem.IsIOS()) // no CPU meter on iOS
            {
                var cpu = System.Diagnostics.Process.GetCurrentProcess().TotalProcessorTime;
                var cpuMs = (cpu - lastCpu).TotalMilliseconds;
                // The first sample spans everything since startup — its CPU figure
                // would be nonsense, so hold the last honest one.
                lastCpuText = lastCpuTicks != 0 && dtMs > 0 ? $"CPU {cpuMs / dtMs * 100.0:0.0}% · " : lastCpuText;
                lastCpu = cpu;
            }
            lastCpuTicks = now;
            lastRateText = Loc.T("{0:0.0} Hz · {1:0.00} ms · ", s.MeasuredRateHz, s.AvgComputeMs);
        }
        // The step is shown 1-based, with a dash when nothing plays; blackout and the parallel
        // sequences are added only when present.
        return lastRateText + lastCpuText
            + Loc.T("scène jouée : {0}", s.CurrentStep < 0 ? "—" : (s.CurrentStep + 1).ToString())
            + (s.Blackout ? Loc.T(" · NOIR") : "")
            + (session?.Engine.ParallelSequences is { Length: > 0 } par ? Loc.T(" · ⇉ en parallèle : {0}", string.Join(", ", par)) : "");
    }
    /// <summary>Apply the Live toggle to the session and colour the toggle to match.</summary>
    private void ApplyLive()
    {
        if (session == null)
        {
            return;
        }

        // The toggle drives the session, so this must run after any change to the toggle;
        // TickPorted also calls it on every tick.
        session.Live = liveToggle.IsChecked == true;
        // The showtime gate reads the live conduite — wired once.
        session.Showtime ??= () => conduite?.ShowtimeActive == true;
        session.ApplyVisualizerOutput();

        // An unchecked toggle wears ochre.
        liveToggle.Background = session.Live
            ? null // theme button colour
            : new SolidColorBrush(Color.FromRgb(0x5A, 0x3A, 0x10));
    }

    private void TickPorted()
    {
        if (session != null)
        {
            // Runs EditStopAtEnd on every tick against a fresh engine snapshot.
            EditStopAtEnd(session.Engine.Snapshot());
        }
        ApplyLive();
        // The screen simulation keeps driving the picture into the 3D view.
        screenSim?.Update(view3d.IsVisible && plan.RenderOn);
    }
    /// <summary>
    /// String concatenation treats null as empty, so with neither part present this gives "".
    /// </summary>
    private string OutputNote { get => (dmxMenu?.OutputNote + platform?.TitleSuffix); }

    /// <summary>
    /// One shared mouse pointer for all synthesised gestures, marked primary, with an id from
    /// GetNextFreeId so it is told apart from real input.
    /// </summary>
    private static readonly Pointer automationMouse = new(Pointer.GetNextFreeId(), PointerType.Mouse, true);

    /// <summary>True when the current venue holds a manually placed fixture.</summary>
    private bool HasManualFixtures()
    {
        // The "== true" turns a missing session into false.
        return session?.Patch.Venue.Fixtures.Any(f => f.Manual) == true;
    }

    internal static bool TryParseNumber(string s, out double v)
    {
        // Invariant culture keeps "0.5" readable on a French-locale console, and the Float style
        // also accepts exponents such as "1e-3".
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
    }

    private sealed partial class CountingStream : Stream
    {
        /// <summary>
        /// The wrapped stream, exposed as a readonly public field.
        /// </summary>
        public readonly Stream Inner;

        /// <summary>
        /// The setter is private, so only this class can change the count.
        /// </summary>
        public long Written { get; private set; }

        public CountingStream(Stream inner)
        {
            Inner = inner;
        }

        /// <summary>
        /// Reports itself as not readable.
        /// </summary>
        public override bool CanRead => false;
        // Write-only and forward-only: the zip is written in one pass.
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => Written;
        public override long Position { get => Written; set => throw new NotSupportedException(); }
        public override void Flush() => Inner.Flush();
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count)
        {
            Inner.Write(buffer, offset, count);
            Written += count;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
