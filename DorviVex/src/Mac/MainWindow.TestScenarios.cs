/*
 * The main window's handlers that are too long to sit inline in the constructor: the plan's
 * aim-with-height and zone-field gestures, the plan selection shown in the scene panel, the remote
 * Go, the recovery and welcome offer once the window opens, the teardown when it closes, and the
 * command-line `--*-test` scenarios. Most read `session`, which may be null when no show is open,
 * and check for that first. The test scenarios build timeline items, fixtures and aim targets in
 * step 0, log what happened and often save the show.
 */
using DorviVex.App;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Mcp;
using DorviVex.Core.Qlc;
using DorviVex.Core.Render;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace DorviVex.Mac;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Does nothing without a session or when the scene panel refuses with `AimAllowed(true)`.
    /// Targets merge the scene panel's selected names with the plan selection, and the
    /// session's result text becomes the status.
    /// </summary>
    private void CoverZoneField(ZoneField z, bool live)
    {
        if (session != null && scenePanel.AimAllowed(true))
            status.Text = session.CoverZoneField(steps.SelectedIndex, ShowSession.SimTargets(scenePanel.Selected(), plan.Selection), z, live);
    }

    /// <summary>
    /// Same guard as CoverZoneField but calls `AimAllowed(false)`. Sends an "aim_at" tool call
    /// on the selected step, with `tight_spot` taken from the inspector's AimSetsZoom setting.
    /// </summary>
    private void AimAtHeight(double x, double y, double h)
    {
        if (session != null && scenePanel.AimAllowed(false))
            status.Text = session.ApplySimTool(steps.SelectedIndex, "aim_at", new
            {
                targets = ShowSession.SimTargets(scenePanel.Selected(), plan.Selection).ToArray(),
                x,
                y,
                height = h,
                tight_spot = InspectorSettings.Current.AimSetsZoom
            });
    }

    /// <summary>
    /// The fixture detail is shown only when exactly one fixture is selected and a session
    /// exists. For zero or several selected, null is passed so the panel shows no single
    /// fixture.
    /// </summary>
    private void PlanSelectionChanged()
    {
        scenePanel.SelectionCount(plan.Selection.Count);
        scenePanel.ShowFixture(plan.Selection.Count == 1 && session != null
            ? session.Patch.Venue.Fixtures.FirstOrDefault(IsSelectedOnPlan)
            : null);
    }

    /// <summary>
    /// Matches by fixture Id, so it relies on plan selections holding fixture ids.
    /// </summary>
    private bool IsSelectedOnPlan(PatchedFixture f) => plan.Selection.Contains(f.Id);

    /// <summary>
    /// In show mode a remote Go advances the conductor's cue list. Otherwise it acts like the
    /// editor's Go button.
    /// </summary>
    private void RemoteGo()
    {
        if (Showtime)
        {
            session?.ConductorGo();
            return;
        }
        EditorGo();
    }

    /// <summary>
    /// Runs once the window opens. It waits for the initial show load and swallows any failure
    /// so recovery is still offered. Recovery runs before the welcome screen, and the welcome
    /// is skipped for --no-welcome, --automation, any argument ending in "-test", and --go,
    /// --assistant or --connections. The update check starts in every case.
    /// </summary>
    private async void OfferRecoveryAndWelcome(string[] args)
    {
        if (initialLoad != null)
        {
            try
            {
                await initialLoad;
            }
            catch
            {
            }
        }
        await recovery.Offer(this, OpenShowAsync);
        if (!args.Contains("--no-welcome") && !args.Contains("--automation")
            && !args.Any(d => d.EndsWith("-test") || d is "--go" or "--assistant" or "--connections"))
        {
            await starter.MaybeWelcome();
        }
        starter.Updates.StartCheck();
    }

    /// <summary>
    /// Tears down on close: floating windows, recovery, the timer, usage saving, MCP, the
    /// follow-spot bridge, remotes and ported resources go first. The session is disposed last.
    /// </summary>
    private void TearDown()
    {
        CloseFloatsForExit();
        recovery.Exit();
        timer.Stop();
        usage.SaveOnExit();
        mcp.Stop();
        poursuite.Dispose();
        remote.Dispose();
        DisposePorted();
        session?.Dispose();
    }

    /// <summary>
    /// Sets every fixture ("*") in step 0 to full intensity with a fixed colour, shows the
    /// result and saves the show to disk.
    /// </summary>
    private void TestSetLight()
    {
        if (session == null) return;
        status.Text = session.Apply(0, "set_light", new { targets = new[] { "*" }, intensity = 100.0, color = "#FF00FF" });
        SaveShow();
    }

    /// <summary>
    /// Selects step 0, lights all fixtures, then covers a band across 10–90% of the width and
    /// the first half of the depth. Only the first line of the multi-line result reaches the
    /// status bar.
    /// </summary>
    private void TestCoverArea()
    {
        if (session == null) return;
        steps.SelectedIndex = 0;
        session.Apply(0, "set_light", new { targets = new[] { "*" }, intensity = 100.0, color = "#00FFFF" });
        status.Text = session.Apply(0, "cover_area", new { targets = new[] { "*" }, x_from = 0.1, x_to = 0.9, y_from = 0.0, y_to = 0.5 }).Split('\n')[0];
    }

    /// <summary>
    /// Rewinds to step 0 and adds one item of each kind: a goto at 4 s pointing at step index
    /// 2, a key wait at 1 s, a sun wait at 6 s, a monitor message at 9 s, and a robot at 2 s if
    /// the venue has robots. The args choose which extra effect is added and which item ends up
    /// selected.
    /// </summary>
    private void TestTimelineItems(string[] args)
    {
        if (session == null) return;
        session.Engine.JumpTo(0);
        timeline.View.ShowStep(0);
        session.AddItem(0, new TimelineItem { Type = "goto", Start = 4, Duration = 0, Ref = session.StepRef(2) }, Loc.T("Autres"));
        var key = new TimelineItem { Type = "waitkey", Start = 1, Duration = 0, Ref = "A", Command = "Attendre le comédien" };
        session.AddItem(0, key, Loc.T("Autres"));
        var sun = new TimelineItem { Type = "wait", Start = 6, Duration = 0, Command = "sun", Param = "sunset", Value = -30, Days = "1111100" };
        session.AddItem(0, sun, Loc.T("Autres"));
        var monitor = new TimelineItem { Type = "monitor", Start = 9, Duration = 0, Command = "Entracte : retour à {heure}", Monitors = new List<string>() };
        session.AddItem(0, monitor, Loc.T("Autres"));
        TimelineItem? robot = null;
        if (session.Patch.Venue.Robots.Count > 0)
        {
            robot = new TimelineItem { Type = "robot", Start = 2, Ref = session.Patch.Venue.Robots[0].Name, Command = "dance", Param = "michael1" };
            // The robot's duration comes from the catalog's default for that command and
            // parameter rather than a fixed value.
            robot.Duration = RobotCatalog.DefaultDuration(robot.Command, robot.Param, null);
            session.AddItem(0, robot, Loc.T("Autres"));
        }
        // Built every time so the selection below always has a value, but added to the
        // timeline only with "dynfx". The target is the first group of several fixtures, else
        // the first group, so the venue must have at least one group or indexing [0] throws.
        var fx = new TimelineItem
        {
            Type = "dynfx",
            Start = 0,
            Duration = 12,
            Fx = new DynFx
            {
                Target = session.Patch.Venue.Groups.FirstOrDefault(g => g.Fixtures.Count > 1)?.Name ?? session.Patch.Venue.Groups[0].Name,
                Attribute = "dimmer",
                Shape = "chase",
                Period = 1.5,
                Spread = 360,
                Width = 0.3
            }
        };
        if (args.Contains("dynfx")) session.AddItem(0, fx, Loc.T("Effet"));
        if (args.Contains("pixelmap"))
        {
            fx = new TimelineItem
            {
                Type = "pixelmap",
                Start = 0,
                Duration = 12,
                Pix = new PixelMap
                {
                    Target = session.Patch.Venue.Groups.FirstOrDefault(g => g.Fixtures.Count > 1)?.Name ?? session.Patch.Venue.Groups[0].Name,
                    Content = "rainbow",
                    Period = 3
                }
            };
            session.AddItem(0, fx, Loc.T("Effet"));
        }
        // Opens the effect editor one second later on the UI thread, after the timeline has
        // taken the new selection.
        if (args.Contains("dialog")) DispatcherTimer.RunOnce(async () => await timeline.EditSelectedDynFx(), TimeSpan.FromSeconds(1));
        if (args.Contains("traj"))
        {
            var name = session.TrajectoryNames().FirstOrDefault(n => !string.IsNullOrEmpty(n));
            if (name != null)
            {
                var traj = Trajectory.TryLoad(session.TrajDir, name);
                // The duration is rounded up to tenths of a second, e.g. 7.23 → 72.3 → 73 →
                // 7.3 s. When the trajectory is missing or has no positive duration, 10 s is
                // used.
                fx = new TimelineItem { Type = "trajectory", Start = 0, Ref = name, Duration = traj != null && traj.Duration > 0 ? Math.Ceiling(traj.Duration * 10) / 10 : 10 };
                session.AddItem(0, fx, "Trajectoire");
            }
        }
        // Selection priority: the effect item when any effect argument is given, then the
        // robot (only if one was added), the monitor, the sun wait, and otherwise the key
        // wait.
        timeline.View.SelectItem(args.Contains("dynfx") || args.Contains("pixelmap") || args.Contains("traj") ? fx
            : args.Contains("robot") && robot != null ? robot
            : args.Contains("monitor") ? monitor
            : args.Contains("wait") ? sun
            : key);
    }

    /// <summary>
    /// Takes the first fixture with at least two position values and moves it one unit along x.
    /// The `!` holds because a non-null fixture implies the session existed. The plan is
    /// redrawn and the show saved.
    /// </summary>
    private void TestMoveFixture()
    {
        var fixture = session?.Patch.Venue.Fixtures.FirstOrDefault(f => f.Position is { Length: >= 2 });
        if (fixture == null) return;
        session!.MoveFixture(fixture, fixture.Position[0] + 1, fixture.Position[1]);
        plan.InvalidateVisual();
        SaveShow();
    }

    private void TestConnectClients()
    {
        foreach (var client in MacMcpClients.Clients().Where(c => c.Id is "claude" or "chatgpt"))
        {
            var error = McpClientSetup.Connect(client, MacMcp.Exe, mcp.Port, mcp.Token);
            var state = McpClientSetup.State(client, MacMcp.Exe, mcp.Port, mcp.Token);
            AppLog.Info("test", $"{client.Id}: {error ?? "ok"} connected={state.Item1} current={state.Item2} -> {client.Files[0]}");
        }
    }

    /// <summary>
    /// Enables every aimable lyre for one controller id, then places its pointer at centre
    /// width and 85% of stage depth. Coordinates are normalised over the room padded by a
    /// margin on each side: RoomSize[2] when present, else 6. Example: width 10, margin 6 gives
    /// U = (5+6)/22 = 0.5; stage depth 4, depth 12 gives V = (3.4+6)/24 ≈ 0.392.
    /// </summary>
    private void TestPoursuite()
    {
        if (session == null) return;
        var venue = session.Patch.Venue;
        double width = venue.RoomSize[0];
        double depth = venue.RoomSize[1];
        double margin = venue.RoomSize.Length > 2 ? venue.RoomSize[2] : 6;
        string tablet = "10.0.0.9";
        foreach (var lyre in poursuite.AimableLyres())
            poursuite.SetLyre(tablet, lyre.Id, true);
        var ctl = poursuite.Ctl(tablet);
        // U and V are written under the bridge's Gate lock because its state is shared. The
        // same assignment is repeated after SetActive.
        lock (poursuite.Gate)
        {
            ctl.U = (width / 2 + margin) / (width + 2 * margin);
            ctl.V = (venue.StageDepth * 0.85 + margin) / (depth + 2 * margin);
        }
        poursuite.SetActive(tablet, true);
        lock (poursuite.Gate)
        {
            ctl.U = (width / 2 + margin) / (width + 2 * margin);
            ctl.V = (venue.StageDepth * 0.85 + margin) / (depth + 2 * margin);
        }
        // Pushes the manual overlay so the follow-spot aim reaches the session's output.
        session.PushManualOverlay();
        AppLog.Info("test", $"poursuite : {poursuite.AimableLyres().Count} lyres vers ({width / 2:0.0} ; {venue.StageDepth * 0.85:0.0})");
    }

    /// <summary>
    /// Picks the first fixed fixture, selects it, and orients it at centre width three units
    /// past the stage depth. It then computes and logs where its beam lands, and saves. A stage
    /// width of zero or less falls back to the room width. The venue's RoomSize needs three
    /// values.
    /// </summary>
    private void TestOrient()
    {
        if (session == null) return;
        var venue = session.Patch.Venue;
        var fixture = venue.Fixtures.FirstOrDefault(IsFixedFixture);
        if (fixture == null) return;
        plan.SetSelection(new[] { fixture.Id });
        double x = venue.RoomSize[0] / 2;
        double y = venue.StageDepth + 3;
        scenePanel.OrientAt(x, y);
        double stageWidth = venue.StageWidth > 0 ? venue.StageWidth : venue.RoomSize[0];
        var impact = FixtureAim.Impact(fixture, fixture.Position, venue.RoomSize[0], venue.RoomSize[1], venue.RoomSize[2], venue.StageX, stageWidth, venue.StageDepth, venue.StageHeight);
        AppLog.Info("test", $"{fixture.Id}: target {x:0.00},{y:0.00} -> rotation [{string.Join(", ", fixture.Rotation)}] -> impact {impact.Item1:0.00},{impact.Item2:0.00},{impact.Item3:0.00}");
        SaveShow();
    }

    /// <summary>
    /// Fixed means the fixture has a 3D position and either its definition is unknown or its
    /// PanMaxDeg is not positive. A NaN pan also counts as fixed. It dereferences the session
    /// with `!`, so callers must have checked for null.
    /// </summary>
    private bool IsFixedFixture(PatchedFixture f)
    {
        return f.Position is { Length: >= 3 }
            && (!session!.Patch.Definitions.TryGetValue(f.Definition, out QlcFixtureDef? def) || !(def.PanMaxDeg > 0));
    }

    /// <summary>
    /// Picks the first moving head of the full library, by key, with at least one mode. It adds
    /// four fixtures in universe 0, logs them, deletes them and logs the result ("ok" when
    /// DeleteFixtures returns null), then adds two again.
    /// </summary>
    private void TestAddFixtures(string[] args)
    {
        if (session == null) return;
        var def = session.Patch.FullLibrary().Values.Where(d => d.Type == "Moving Head" && d.Modes.Count > 0).OrderBy(d => d.Key).FirstOrDefault();
        if (def == null)
        {
            AppLog.Info("test", "no moving head in the library");
            return;
        }
        var added = session.AddFixtures(def.Key, def.Modes[0].Name, 0, 4);
        AppLog.Info("test", "added: " + string.Join(", ", added.Select(FixtureLabel)));
        AppLog.Info("test", "delete: " + (session.DeleteFixtures(added) ?? "ok"));
        var again = session.AddFixtures(def.Key, def.Modes[0].Name, 0, 2);
        // With "universe", one more fixture is placed at index UniverseCount, just past the
        // current universes. The session is rebuilt with the settings' routes and adopted, and
        // the engine's universe count is logged against the patch.
        if (args.Contains("universe"))
        {
            int universe = session.Patch.UniverseCount;
            again.AddRange(session.AddFixtures(def.Key, def.Modes[0].Name, universe, 1));
            Adopt(session.Rebuild(settings.RoutesFor));
            AppLog.Info("test", $"engine universes: {session.EngineUniverses}, venue: {session.Patch.UniverseCount}, dirty: {session.Dirty}");
        }
        // The plan reloads from the session before selecting the re-added fixtures, so their
        // ids exist in it when selected.
        plan.SetSessionKeepSelection();
        plan.SetSelection(again);
        AppLog.Info("test", "added again: " + string.Join(", ", again));
        SaveShow();
    }
}
