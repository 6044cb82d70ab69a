/*
 * Forwards calls from the plan view, scene panel, timeline, remote panels and MCP link to the
 * shared controls and show session held by `dta`, so these parts never reach each other directly.
 * Most queries return `dta.session`, which may be null when no show is open. Most actions check
 * for that first. Edits end by refreshing the scene panel, plan, timeline or window title so every
 * view shows the same session. The second half holds self-test scenarios that build timeline
 * items, fixtures and aim targets in step 0, log what happened and often save the show.
 */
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
    private sealed partial class qp
    {
        /// <summary>
        /// The plan shows a cross cursor for every tool except Select, while the 3D view shows it
        /// only for Aim and Cover.
        /// </summary>
        internal void SetTool(PlanView.Tool t)
        {
            dta.plan.Mode = t;
            dta.plan.Cursor = t == PlanView.Tool.Select ? Cursor.Default : new Cursor(StandardCursorType.Cross);
            dta.view3d.Cursor = t is PlanView.Tool.Aim or PlanView.Tool.Cover ? new Cursor(StandardCursorType.Cross) : Cursor.Default;
        }

        internal ShowSession? PlanSession() => dta.session;

        /// <summary>
        /// Every status message from any panel goes to the same status line, so the latest call
        /// wins.
        /// </summary>
        internal void PlanStatus(string msg)
        {
            dta.status.Text = msg;
        }

        internal ShowSession? ScenesSession() => dta.session;

        internal int ScenesStepIndex() => dta.steps.SelectedIndex;

        internal string[] ScenesSelected() => dta.scenePanel.Selected();

        internal void ScenesStatus(string msg)
        {
            dta.status.Text = msg;
        }

        internal Window ScenesOwner() => dta;

        /// <summary>
        /// After a scene edit, the timeline is redrawn and the title refreshed, so any change of
        /// the session's modified state shows up there.
        /// </summary>
        internal void ScenesChanged()
        {
            dta.timeline.View.Refresh();
            dta.UpdateTitle();
        }

        internal Task AddMediaFile(string p) => dta.timeline.AddMediaFile(p);

        internal IReadOnlyCollection<string> TimelinePlanSelection() => dta.plan.Selection;

        /// <summary>
        /// A timeline edit can change scenes and fixtures, so the scene panel, plan (keeping its
        /// selection), title and timeline are all refreshed.
        /// </summary>
        internal void TimelineChanged()
        {
            dta.scenePanel.Refresh();
            dta.plan.SetSessionKeepSelection();
            dta.UpdateTitle();
            dta.timeline.View.Refresh();
        }

        internal string[] TimelineScenesSelected() => dta.scenePanel.Selected();

        internal bool IsTimelinePlaying() => dta.timelinePlaying;

        internal void SetTimelinePlayingFlag(bool play)
        {
            dta.timelinePlaying = play;
        }

        internal ShowSession? PanelSession() => dta.session;

        internal void AimAt(double x, double y)
        {
            dta.scenePanel.AimAt(x, y);
        }

        internal void CoverZone(double x0, double x1, double y0, double y1)
        {
            dta.scenePanel.CoverZone(x0, x1, y0, y1);
        }

        /// <summary>
        /// Does nothing without a session or when the scene panel refuses with `AimAllowed(true)`.
        /// Targets merge the scene panel's selected names with the plan selection, and the
        /// session's result text becomes the status.
        /// </summary>
        internal void CoverZoneField(ZoneField z, bool live)
        {
            if (dta.session != null && dta.scenePanel.AimAllowed(true))
                dta.status.Text = dta.session.CoverZoneField(dta.steps.SelectedIndex, ShowSession.SimTargets(dta.scenePanel.Selected(), dta.plan.Selection), z, live);
        }

        /// <summary>
        /// Same guard as CoverZoneField but calls `AimAllowed(false)`. Sends an "aim_at" tool call
        /// on the selected step, with `tight_spot` taken from the inspector's AimSetsZoom setting.
        /// </summary>
        internal void AimAtHeight(double x, double y, double h)
        {
            if (dta.session != null && dta.scenePanel.AimAllowed(false))
                dta.status.Text = dta.session.ApplySimTool(dta.steps.SelectedIndex, "aim_at", new
                {
                    targets = ShowSession.SimTargets(dta.scenePanel.Selected(), dta.plan.Selection).ToArray(),
                    x,
                    y,
                    height = h,
                    tight_spot = InspectorSettings.Current.AimSetsZoom
                });
        }

        internal IReadOnlyCollection<string> PanelPlanSelection() => dta.plan.Selection;

        internal void SetPlanSelection(IEnumerable<string> ids)
        {
            dta.plan.SetSelection(ids);
        }

        internal void PanelChanged()
        {
            dta.UpdateTitle();
            dta.plan.SetSessionKeepSelection();
        }

        /// <summary>
        /// The fixture detail is shown only when exactly one fixture is selected and a session
        /// exists. For zero or several selected, null is passed so the panel shows no single
        /// fixture.
        /// </summary>
        internal void PlanSelectionChanged()
        {
            dta.scenePanel.SelectionCount(dta.plan.Selection.Count);
            dta.scenePanel.ShowFixture(dta.plan.Selection.Count == 1 && dta.session != null
                ? dta.session.Patch.Venue.Fixtures.FirstOrDefault(IsSelectedOnPlan)
                : null);
        }

        /// <summary>
        /// Matches by fixture Id, so it relies on plan selections holding fixture ids.
        /// </summary>
        internal bool IsSelectedOnPlan(PatchedFixture f) => dta.plan.Selection.Contains(f.Id);

        internal void OrientAt(double x, double y)
        {
            dta.scenePanel.OrientAt(x, y);
        }

        internal void FixtureMoved()
        {
            dta.UpdateTitle();
            dta.status.Text = Loc.T("Projecteur déplacé : « Enregistrer » écrit la salle.");
        }

        internal void SaveClick(object? sender, RoutedEventArgs e)
        {
            dta.SaveShow();
        }

        internal void GoClick(object? sender, RoutedEventArgs e)
        {
            dta.EditorGo();
        }

        internal void PreviousClick(object? sender, RoutedEventArgs e)
        {
            dta.session?.Previous();
        }

        /// <summary>
        /// Ignores selection changes while `syncingList` is set, when no session is open, or at
        /// index -1, which Avalonia uses for "nothing selected".
        /// </summary>
        internal void StepsSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (dta.syncingList || dta.session == null || dta.steps.SelectedIndex < 0) return;
            dta.SceneChosen(dta.steps.SelectedIndex);
        }

        internal void PoursuiteClick(object? sender, RoutedEventArgs e)
        {
            dta.OpenPoursuite();
        }

        internal void ConductorClick(object? sender, RoutedEventArgs e)
        {
            dta.conduite?.OpenConductor();
        }

        internal void McpClick(object? sender, RoutedEventArgs e)
        {
            dta.OpenMcp();
        }

        internal void AssistantClick(object? sender, RoutedEventArgs e)
        {
            dta.OpenAssistant();
        }

        /// <summary>
        /// The remote dialog is modal and owned by the main window. It is handed the settings and
        /// the running remote service.
        /// </summary>
        internal void RemoteClick(object? sender, RoutedEventArgs e)
        {
            new RemoteWindow(dta.settings, dta.remote).ShowDialog(dta);
        }

        internal void ManualClick(object? sender, RoutedEventArgs e)
        {
            dta.OpenManual();
        }

        /// <summary>
        /// The current index may be -1 here. The session decides where the new step goes, and the
        /// list is rebuilt with the returned index selected.
        /// </summary>
        internal void AddStepClick(object? sender, RoutedEventArgs e)
        {
            if (dta.session == null) return;
            int index = dta.session.AddStep(dta.steps.SelectedIndex);
            dta.RefreshSteps(index);
        }

        internal void DuplicateStepClick(object? sender, RoutedEventArgs e)
        {
            if (dta.session == null || dta.steps.SelectedIndex < 0) return;
            dta.RefreshSteps(dta.session.DuplicateStep(dta.steps.SelectedIndex));
        }

        /// <summary>
        /// MoveStep returns the step's new index, which becomes the list selection, so the moved
        /// step stays selected.
        /// </summary>
        internal void MoveStepUpClick(object? sender, RoutedEventArgs e)
        {
            if (dta.session == null || dta.steps.SelectedIndex < 0) return;
            dta.RefreshSteps(dta.session.MoveStep(dta.steps.SelectedIndex, -1));
        }

        internal void MoveStepDownClick(object? sender, RoutedEventArgs e)
        {
            if (dta.session == null || dta.steps.SelectedIndex < 0) return;
            dta.RefreshSteps(dta.session.MoveStep(dta.steps.SelectedIndex, 1));
        }

        internal void StepsChanged()
        {
            dta.RefreshSteps(dta.steps.SelectedIndex);
        }

        internal Control View3DButtonAnchor() => dta.view3dButton;

        internal Control ScenePanelAnchor() => dta.scenePanel;

        internal Control TimelineAnchor() => dta.timeline;

        /// <summary>
        /// IsChecked is a nullable bool, so an indeterminate state counts as off.
        /// </summary>
        internal void BlackoutClick(object? sender, RoutedEventArgs e)
        {
            if (dta.session != null) dta.session.Engine.Blackout = dta.blackout.IsChecked == true;
        }

        /// <summary>
        /// Playing is the opposite of the pause toggle, so an unset (null) toggle means playing.
        /// </summary>
        internal void PauseClick(object? sender, RoutedEventArgs e)
        {
            dta.SetTimelinePlaying(dta.pause.IsChecked != true);
        }

        /// <summary>
        /// When linking is turned on, the right channel takes the left value at once. The setting
        /// is saved on every toggle.
        /// </summary>
        internal void VolumeLinkClick(object? sender, RoutedEventArgs e)
        {
            dta.settings.VolumeLinked = dta.volumeLink.IsChecked == true;
            if (dta.settings.VolumeLinked) dta.volumeRight.Value = dta.volume.Value;
            dta.settings.Save();
        }

        internal void Hide3DClick(object? sender, RoutedEventArgs e)
        {
            dta.ShowView3D(false);
        }

        internal void Show3DClick(object? sender, RoutedEventArgs e)
        {
            dta.ShowView3D(true);
        }

        internal void RobotsArmClick(object? sender, RoutedEventArgs e)
        {
            dta.session?.SetRobotsArmed(dta.robotsArm.IsChecked == true);
        }

        internal void ApplyLiveClick(object? sender, RoutedEventArgs e)
        {
            dta.ApplyLive();
        }

        internal ShowSession? RoutesSession() => dta.session;

        internal void TimelineScrolled(object? sender, VectorEventArgs e)
        {
            dta.timelineDragged = true;
        }

        /// <summary>
        /// `held` is emptied whenever the window loses activation.
        /// </summary>
        internal void WindowDeactivated(object? sender, EventArgs e)
        {
            dta.held.Clear();
        }

        /// <summary>
        /// Counts routes whose Kind is not "none", ignoring case. A route with a null Kind still
        /// counts as active. Returns 0 without a session.
        /// </summary>
        internal int ActiveRouteCount()
        {
            var s = dta.session;
            if (s == null) return 0;
            return s.Routes.Count(r => !string.Equals(r.Kind, "none", StringComparison.OrdinalIgnoreCase));
        }

        internal void StartUsage(object? sender, EventArgs e)
        {
            dta.usage.Start();
        }

        internal void RestoreFloatsOnOpen(object? sender, EventArgs e)
        {
            dta.RestoreFloats();
        }

        /// <summary>
        /// Runs once the window opens. It waits for the initial show load and swallows any failure
        /// so recovery is still offered. Recovery runs before the welcome screen, and the welcome
        /// is skipped for --no-welcome, --automation, any argument ending in "-test", and --go,
        /// --assistant or --connections. The update check starts in every case.
        /// </summary>
        internal async void OfferRecoveryAndWelcome(object? sender, EventArgs e)
        {
            if (dta.initialLoad != null)
            {
                try
                {
                    await dta.initialLoad;
                }
                catch
                {
                }
            }
            await dta.recovery.Offer(dta, dta.OpenShowAsync);
            if (!args.Contains("--no-welcome") && !args.Contains("--automation")
                && !args.Any(d => d.EndsWith("-test") || d is "--go" or "--assistant" or "--connections"))
            {
                await dta.starter.MaybeWelcome();
            }
            dta.starter.Updates.StartCheck();
        }

        internal ShowSession? McpSession() => dta.session;

        internal int McpStepIndex() => dta.steps.SelectedIndex;

        internal void McpSelectStep(int i)
        {
            dta.steps.SelectedIndex = i;
        }

        internal void McpChanged()
        {
            dta.scenePanel.Refresh();
            dta.UpdateTitle();
        }

        internal void StartMcpIfEnabled(object? sender, EventArgs e)
        {
            dta.mcp.StartIfEnabled();
        }

        internal ShowSession? RemoteSession() => dta.session;

        internal ShowSession? ConductorSession() => dta.session;

        /// <summary>
        /// In show mode a remote Go advances the conductor's cue list. Otherwise it acts like the
        /// editor's Go button.
        /// </summary>
        internal void RemoteGo()
        {
            if (dta.Showtime)
            {
                dta.session?.ConductorGo();
                return;
            }
            dta.EditorGo();
        }

        internal void StartRemotes(object? sender, EventArgs e)
        {
            dta.remote.StartAll();
        }

        internal void TimerTick(object? sender, EventArgs e)
        {
            dta.Tick();
        }

        /// <summary>
        /// Tears down on close: floating windows, recovery, the timer, usage saving, MCP, the
        /// follow-spot bridge, remotes and ported resources go first. The session is disposed last.
        /// </summary>
        internal void WindowClosed(object? sender, EventArgs e)
        {
            dta.CloseFloatsForExit();
            dta.recovery.Exit();
            dta.timer.Stop();
            dta.usage.SaveOnExit();
            dta.mcp.Stop();
            dta.poursuite.Dispose();
            dta.remote.Dispose();
            dta.DisposePorted();
            dta.session?.Dispose();
        }

        internal void EngineGo()
        {
            dta.session?.Engine.Go();
        }

        /// <summary>
        /// Sets every fixture ("*") in step 0 to full intensity with a fixed colour, shows the
        /// result and saves the show to disk.
        /// </summary>
        internal void TestSetLight()
        {
            if (dta.session == null) return;
            dta.status.Text = dta.session.Apply(0, "set_light", new { targets = new[] { "*" }, intensity = 100.0, color = "#FF00FF" });
            dta.SaveShow();
        }

        /// <summary>
        /// Selects step 0, lights all fixtures, then covers a band across 10–90% of the width and
        /// the first half of the depth. Only the first line of the multi-line result reaches the
        /// status bar.
        /// </summary>
        internal void TestCoverArea()
        {
            if (dta.session == null) return;
            dta.steps.SelectedIndex = 0;
            dta.session.Apply(0, "set_light", new { targets = new[] { "*" }, intensity = 100.0, color = "#00FFFF" });
            dta.status.Text = dta.session.Apply(0, "cover_area", new { targets = new[] { "*" }, x_from = 0.1, x_to = 0.9, y_from = 0.0, y_to = 0.5 }).Split('\n')[0];
        }

        /// <summary>
        /// Rewinds to step 0 and adds one item of each kind: a goto at 4 s pointing at step index
        /// 2, a key wait at 1 s, a sun wait at 6 s, a monitor message at 9 s, and a robot at 2 s if
        /// the venue has robots. The args choose which extra effect is added and which item ends up
        /// selected.
        /// </summary>
        internal void TestTimelineItems()
        {
            if (dta.session == null) return;
            dta.session.Engine.JumpTo(0);
            dta.timeline.View.ShowStep(0);
            dta.session.AddItem(0, new TimelineItem { Type = "goto", Start = 4, Duration = 0, Ref = dta.session.StepRef(2) }, Loc.T("Autres"));
            var key = new TimelineItem { Type = "waitkey", Start = 1, Duration = 0, Ref = "A", Command = "Attendre le comédien" };
            dta.session.AddItem(0, key, Loc.T("Autres"));
            var sun = new TimelineItem { Type = "wait", Start = 6, Duration = 0, Command = "sun", Param = "sunset", Value = -30, Days = "1111100" };
            dta.session.AddItem(0, sun, Loc.T("Autres"));
            var monitor = new TimelineItem { Type = "monitor", Start = 9, Duration = 0, Command = "Entracte : retour à {heure}", Monitors = new List<string>() };
            dta.session.AddItem(0, monitor, Loc.T("Autres"));
            TimelineItem? robot = null;
            if (dta.session.Patch.Venue.Robots.Count > 0)
            {
                robot = new TimelineItem { Type = "robot", Start = 2, Ref = dta.session.Patch.Venue.Robots[0].Name, Command = "dance", Param = "michael1" };
                // The robot's duration comes from the catalog's default for that command and
                // parameter rather than a fixed value.
                robot.Duration = RobotCatalog.DefaultDuration(robot.Command, robot.Param, null);
                dta.session.AddItem(0, robot, Loc.T("Autres"));
            }
            // Built every time so the selection below always has a value, but added to the
            // timeline only with "dynfx". The target falls back to the first group, so the venue
            // must have at least one group or indexing [0] throws.
            var fx = new TimelineItem
            {
                Type = "dynfx",
                Start = 0,
                Duration = 12,
                Fx = new DynFx
                {
                    Target = dta.session.Patch.Venue.Groups.FirstOrDefault(pb.dmk.dnq)?.Name ?? dta.session.Patch.Venue.Groups[0].Name,
                    Attribute = "dimmer",
                    Shape = "chase",
                    Period = 1.5,
                    Spread = 360,
                    Width = 0.3
                }
            };
            if (args.Contains("dynfx")) dta.session.AddItem(0, fx, Loc.T("Effet"));
            if (args.Contains("pixelmap"))
            {
                fx = new TimelineItem
                {
                    Type = "pixelmap",
                    Start = 0,
                    Duration = 12,
                    Pix = new PixelMap
                    {
                        Target = dta.session.Patch.Venue.Groups.FirstOrDefault(pb.dmk.dnr)?.Name ?? dta.session.Patch.Venue.Groups[0].Name,
                        Content = "rainbow",
                        Period = 3
                    }
                };
                dta.session.AddItem(0, fx, Loc.T("Effet"));
            }
            // Opens the effect editor one second later on the UI thread, after the timeline has
            // taken the new selection.
            if (args.Contains("dialog")) DispatcherTimer.RunOnce(EditDynFxLater, TimeSpan.FromSeconds(1));
            if (args.Contains("traj"))
            {
                var name = dta.session.TrajectoryNames().FirstOrDefault(pb.dmk.dns);
                if (name != null)
                {
                    var traj = Trajectory.TryLoad(dta.session.TrajDir, name);
                    // The duration is rounded up to tenths of a second, e.g. 7.23 → 72.3 → 73 →
                    // 7.3 s. When the trajectory is missing or has no positive duration, 10 s is
                    // used.
                    fx = new TimelineItem { Type = "trajectory", Start = 0, Ref = name, Duration = traj != null && traj.Duration > 0 ? Math.Ceiling(traj.Duration * 10) / 10 : 10 };
                    dta.session.AddItem(0, fx, "Trajectoire");
                }
            }
            // Selection priority: the effect item when any effect argument is given, then the
            // robot (only if one was added), the monitor, the sun wait, and otherwise the key
            // wait.
            dta.timeline.View.SelectItem(args.Contains("dynfx") || args.Contains("pixelmap") || args.Contains("traj") ? fx
                : args.Contains("robot") && robot != null ? robot
                : args.Contains("monitor") ? monitor
                : args.Contains("wait") ? sun
                : key);
        }

        internal async void EditDynFxLater()
        {
            await dta.timeline.EditSelectedDynFx();
        }

        /// <summary>
        /// Takes the first fixture with at least two position values and moves it one unit along x.
        /// The `!` holds because a non-null fixture implies the session existed. The plan is
        /// redrawn and the show saved.
        /// </summary>
        internal void TestMoveFixture()
        {
            var fixture = dta.session?.Patch.Venue.Fixtures.FirstOrDefault(f => f.Position is { Length: >= 2 });
            if (fixture == null) return;
            dta.session!.MoveFixture(fixture, fixture.Position[0] + 1, fixture.Position[1]);
            dta.plan.InvalidateVisual();
            dta.SaveShow();
        }

        internal void OpenAssistantHandler(object? sender, EventArgs e)
        {
            dta.OpenAssistant();
        }

        internal void EnableMcp(object? sender, EventArgs e)
        {
            dta.status.Text = dta.mcp.SetEnabled(true) ?? $"MCP {dta.mcp.Port}";
        }

        internal void OpenMcpHandler(object? sender, EventArgs e)
        {
            dta.OpenMcp();
        }

        internal void TestConnectClients(object? sender, EventArgs e)
        {
            foreach (var client in MacMcpClients.Clients().Where(c => c.Id is "claude" or "chatgpt"))
            {
                var error = McpClientSetup.Connect(client, MacMcp.Exe, dta.mcp.Port, dta.mcp.Token);
                var state = McpClientSetup.State(client, MacMcp.Exe, dta.mcp.Port, dta.mcp.Token);
                AppLog.Info("test", $"{client.Id}: {error ?? "ok"} connected={state.Item1} current={state.Item2} -> {client.Files[0]}");
            }
        }

        /// <summary>
        /// Enables every aimable lyre for one controller id, then places its pointer at centre
        /// width and 85% of stage depth. Coordinates are normalised over the room padded by a
        /// margin on each side: RoomSize[2] when present, else 6. Example: width 10, margin 6 gives
        /// U = (5+6)/22 = 0.5; stage depth 4, depth 12 gives V = (3.4+6)/24 ≈ 0.392.
        /// </summary>
        internal void TestPoursuite()
        {
            if (dta.session == null) return;
            var venue = dta.session.Patch.Venue;
            double width = venue.RoomSize[0];
            double depth = venue.RoomSize[1];
            double margin = venue.RoomSize.Length > 2 ? venue.RoomSize[2] : 6;
            string tablet = "10.0.0.9";
            foreach (var lyre in dta.poursuite.AimableLyres())
                dta.poursuite.SetLyre(tablet, lyre.Id, true);
            var ctl = dta.poursuite.Ctl(tablet);
            // U and V are written under the bridge's Gate lock because its state is shared. The
            // same assignment is repeated after SetActive.
            lock (dta.poursuite.Gate())
            {
                ctl.U = (width / 2 + margin) / (width + 2 * margin);
                ctl.V = (venue.StageDepth * 0.85 + margin) / (depth + 2 * margin);
            }
            dta.poursuite.SetActive(tablet, true);
            lock (dta.poursuite.Gate())
            {
                ctl.U = (width / 2 + margin) / (width + 2 * margin);
                ctl.V = (venue.StageDepth * 0.85 + margin) / (depth + 2 * margin);
            }
            // Pushes the manual overlay so the follow-spot aim reaches the session's output.
            dta.session.PushManualOverlay();
            AppLog.Info("test", $"poursuite : {dta.poursuite.AimableLyres().Count} lyres vers ({width / 2:0.0} ; {venue.StageDepth * 0.85:0.0})");
        }

        /// <summary>
        /// Picks the first fixed fixture, selects it, and orients it at centre width three units
        /// past the stage depth. It then computes and logs where its beam lands, and saves. A stage
        /// width of zero or less falls back to the room width. The venue's RoomSize needs three
        /// values.
        /// </summary>
        internal void TestOrient()
        {
            if (dta.session == null) return;
            var venue = dta.session.Patch.Venue;
            var fixture = venue.Fixtures.FirstOrDefault(IsFixedFixture);
            if (fixture == null) return;
            dta.plan.SetSelection(new[] { fixture.Id });
            double x = venue.RoomSize[0] / 2;
            double y = venue.StageDepth + 3;
            dta.scenePanel.OrientAt(x, y);
            double stageWidth = venue.StageWidth > 0 ? venue.StageWidth : venue.RoomSize[0];
            var impact = FixtureAim.Impact(fixture, fixture.Position, venue.RoomSize[0], venue.RoomSize[1], venue.RoomSize[2], venue.StageX, stageWidth, venue.StageDepth, venue.StageHeight);
            AppLog.Info("test", $"{fixture.Id}: target {x:0.00},{y:0.00} -> rotation [{string.Join(", ", fixture.Rotation)}] -> impact {impact.Item1:0.00},{impact.Item2:0.00},{impact.Item3:0.00}");
            dta.SaveShow();
        }

        /// <summary>
        /// Fixed means the fixture has a 3D position and either its definition is unknown or its
        /// PanMaxDeg is not positive. A NaN pan also counts as fixed. It dereferences the session
        /// with `!`, so callers must have checked for null.
        /// </summary>
        internal bool IsFixedFixture(PatchedFixture f)
        {
            return f.Position is { Length: >= 3 }
                && (!dta.session!.Patch.Definitions.TryGetValue(f.Definition, out QlcFixtureDef? def) || !(def.PanMaxDeg > 0));
        }

        /// <summary>
        /// Picks a definition from the full library through the given filter and order. It adds
        /// four fixtures in universe 0, logs them, deletes them and logs the result ("ok" when
        /// DeleteFixtures returns null), then adds two again.
        /// </summary>
        internal void TestAddFixtures()
        {
            if (dta.session == null) return;
            var def = dta.session.Patch.FullLibrary().Values.Where(pb.dmk.dnv).OrderBy(pb.dmk.dnw).FirstOrDefault();
            if (def == null)
            {
                AppLog.Info("test", "no moving head in the library");
                return;
            }
            var added = dta.session.AddFixtures(def.Key, def.Modes[0].Name, 0, 4);
            AppLog.Info("test", "added: " + string.Join(", ", added.Select(dwz)));
            AppLog.Info("test", "delete: " + (dta.session.DeleteFixtures(added) ?? "ok"));
            var again = dta.session.AddFixtures(def.Key, def.Modes[0].Name, 0, 2);
            // With "universe", one more fixture is placed at index UniverseCount, just past the
            // current universes. The session is rebuilt with the settings' routes and adopted, and
            // the engine's universe count is logged against the patch.
            if (args.Contains("universe"))
            {
                int universe = dta.session.Patch.UniverseCount;
                again.AddRange(dta.session.AddFixtures(def.Key, def.Modes[0].Name, universe, 1));
                dta.Adopt(dta.session.Rebuild(dta.settings.RoutesFor));
                AppLog.Info("test", $"engine universes: {dta.session.EngineUniverses}, venue: {dta.session.Patch.UniverseCount}, dirty: {dta.session.Dirty}");
            }
            // The plan reloads from the session before selecting the re-added fixtures, so their
            // ids exist in it when selected.
            dta.plan.SetSessionKeepSelection();
            dta.plan.SetSelection(again);
            AppLog.Info("test", "added again: " + string.Join(", ", again));
            dta.SaveShow();
        }
    }
}
