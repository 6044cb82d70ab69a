/*
 * Runs three areas of the main window: a log console, a clock and engine-stats line, and the
 * tablet follow-spot feature. The log console shows LogEntry records in a ListBox that is filtered
 * by level and capped in size. The clock and stats line are built from an engine snapshot. For the
 * tablets, OnPoursuite starts a PoursuiteServer and opens a window with one card per tablet, where
 * the operator assigns aimable fixtures and turns control on or off. PoursuiteMessage, handed to
 * the server as its message handler, writes aim, dim and zoom values into a TabletCtl and queues
 * PushManualOverlay on the UI dispatcher. The tablets map and its controllers are shared with the
 * server callbacks and mostly touched under poursuiteLock, while a 400 ms timer refreshes each
 * card's status from tabletRowUi.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Mcp;

namespace DorviVex.App;

public partial class MainWindow : Window, IMcpHost
{
    #region Journal console
    /// <summary>
    /// Builds one console line: time to hundredths, a four-column level tag (blank for levels other
    /// than Error, Warning and Debug), then the translated source left-aligned in 14 columns. For
    /// example, if Loc.T leaves the text unchanged, an error from "dmx" at 14:03:07.25 reads
    /// "14:03:07.25  ERR dmx" followed by padding and the message.
    /// </summary>
    private static string LogText(LogEntry e)
    {
        string level = e.Level switch
        {
            LogLevel.Error => Loc.T("ERR "),
            LogLevel.Warning => Loc.T("AVT "),
            LogLevel.Debug => Loc.T("dbg "),
            _ => "    ",
        };
        return $"{e.Time:HH:mm:ss.ff}  {level}{Loc.T(e.Source),-14} {e.Message}";
    }

    /// <summary>
    /// Adds a coloured row for one entry. Because the oldest rows are trimmed after every add,
    /// repeated calls leave at most 1000 rows, always the newest ones. It scrolls to the last row
    /// only while LogFollow exists and is checked.
    /// </summary>
    private void AppendLogItem(LogEntry e)
    {
        if (LogList == null) return;
        LogList.Items.Add(new ListBoxItem
        {
            Content = LogText(e),
            Foreground = LogBrush(e.Level),
            Padding = new Thickness(2, 0, 2, 0),
        });
        // La liste affichée reste bornée à 1000 lignes
        while (LogList.Items.Count > 1000) LogList.Items.RemoveAt(0);
        if (LogFollow?.IsChecked == true)
            LogList.ScrollIntoView(LogList.Items[LogList.Items.Count - 1]);
    }

    /// <summary>
    /// Replays the whole backing list logAll through the LogShows level filter. Since each append
    /// trims the list, the result is the newest 1000 entries that pass the filter, not the first
    /// 1000.
    /// </summary>
    private void RebuildLogList()
    {
        if (LogList == null) return;
        LogList.Items.Clear();
        foreach (var entry in logAll)
            if (LogShows(entry.Level)) AppendLogItem(entry);
    }

    private void OnLogFilterChanged(object sender, RoutedEventArgs e)
    {
        if (LogList == null) return;
        RebuildLogList();
    }

    /// <summary>
    /// Empties both the stored history and the visible rows, so a later filter change cannot bring
    /// the cleared entries back.
    /// </summary>
    private void OnLogClear(object sender, RoutedEventArgs e)
    {
        logAll.Clear();
        LogList.Items.Clear();
    }

    /// <summary>
    /// Copies every stored entry that passes the current filter, which can be more than the 1000
    /// rows on screen. Any clipboard exception is swallowed, so a busy clipboard simply leaves
    /// nothing copied.
    /// </summary>
    private void OnLogCopy(object sender, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetText(string.Join(Environment.NewLine,
                logAll.Where(x => LogShows(x.Level)).Select(LogText)));
        }
        catch { }
    }
    #endregion

    #region Salle / stats
    /// <summary>
    /// Shows the current time and, once the show has started, its start time and duration. The
    /// duration is measured to ShowEnd when one is set and to now otherwise, so it freezes at the
    /// end of the show and the end time is appended.
    /// </summary>
    private void RefreshClock(EngineStats s)
    {
        if (ClockNow == null) return;
        var now = DateTime.Now;
        ClockNow.Text = now.ToString("HH:mm:ss");
        if (s.ShowStart is DateTime start)
        {
            ClockStart.Text = Loc.T("début  {0:HH:mm:ss}", start);
            var elapsed = s.ShowEnd.GetValueOrDefault(now) - start;
            // Hours come from TotalHours and are not wrapped at 24. For example, a start at
            // 20:00:00 and now 21:05:09 give "1:05:09".
            ClockElapsed.Text = Loc.T("durée  {0:0}:{1:00}:{2:00}", (int)elapsed.TotalHours, elapsed.Minutes, elapsed.Seconds)
                + (s.ShowEnd is DateTime end ? $"   FIN {end:HH:mm:ss}" : "");
        }
        else
        {
            ClockStart.Text = Loc.T("début  —");
            ClockElapsed.Text = Loc.T("durée  —");
        }
        // The system line is optional and is only filled when its text block exists.
        if (ClockSys != null)
        {
            var (free, total) = SystemStats.Memory();
            ClockSys.Text = Loc.T("mém. libre {0:0.0} / {1:0} Go   CPU {2:0} %", free, total, SystemStats.CpuPercent());
        }
    }

    /// <summary>
    /// Takes one engine snapshot and uses it for both the clock and the stats line. Process CPU is
    /// measured as the change in TotalProcessorTime divided by the wall time since the previous
    /// call, and both baselines are saved for the next call. For example, 50 ms of CPU over 500 ms
    /// gives 10.0 %. The value is not divided by core count, so several busy cores can push it
    /// above 100 %.
    /// </summary>
    private void RefreshStats()
    {
        if (engine == null) return;
        var s = engine.Snapshot();
        RefreshClock(s);
        var proc = Process.GetCurrentProcess();
        long ticks = Stopwatch.GetTimestamp();
        double wallMs = (ticks - lastCpuTicks) * 1000.0 / Stopwatch.Frequency;
        double cpuMs = (proc.TotalProcessorTime - lastCpu).TotalMilliseconds;
        lastCpu = proc.TotalProcessorTime;
        lastCpuTicks = ticks;
        var parallel = engine?.ParallelSequences;
        // CurrentStep is zero-based and shown plus one; a negative value means no scene and shows
        // a dash. The parallel-sequence part is added only when that list is non-empty.
        StatsText.Text = string.Concat(
            Loc.T("{0:0.0} Hz · {1:0.00} ms · ", s.MeasuredRateHz, s.AvgComputeMs),
            $"CPU {(wallMs > 0 ? cpuMs / wallMs * 100 : 0):0.0}% · ",
            Loc.T("scène jouée : {0}", s.CurrentStep < 0 ? "—" : (s.CurrentStep + 1).ToString()),
            s.Blackout ? Loc.T(" · NOIR") : "",
            parallel != null && parallel.Length > 0 ? Loc.T(" · ⇉ en parallèle : {0}", string.Join(", ", parallel)) : "");
    }
    #endregion

    #region Poursuite tablette
    /// <summary>Au moins une tablette active pilote au moins une lyre.</summary>
    private bool PoursuiteEngaged
    {
        // Reads the shared tablet map under the lock, because the server's message callback also
        // writes to it.
        get
        {
            lock (poursuiteLock)
                return tablets.Values.Any(t => t.Active && t.Lyres.Count > 0);
        }
    }

    /// <summary>La lyre <paramref name="fxId"/> est pilotée par une tablette active.</summary>
    private bool PoursuiteControls(string fxId)
    {
        lock (poursuiteLock)
            return tablets.Values.Any(t => t.Active && t.Lyres.Contains(fxId));
    }

    /// <summary>
    /// Opens the tablet window in a fixed order. It needs a patch and a license, creates and starts
    /// the server only once, and reuses that server afterwards. If Start throws, the server is set
    /// to null so the next click tries again. A second click while the window is open only brings
    /// it to the front. Closing the window stops the status timer but leaves the server running.
    /// </summary>
    private void OnPoursuite(object sender, RoutedEventArgs e)
    {
        if (patch == null) return;
        if (!LicenseAllows(Licensing.Current.StageDevices, Loc.T("Les tablettes de poursuite"), "Pro")) return;
        if (poursuiteServer == null)
        {
            poursuiteServer = new PoursuiteServer(PoursuiteMessage, PoursuitePageHtml);
            // The client-change event is marshalled to the UI thread with BeginInvoke before the
            // panel is rebuilt.
            poursuiteServer.ClientsChanged += () => Dispatcher.BeginInvoke(new Action(RebuildTabletsPanel));
            try
            {
                poursuiteServer.Start(PoursuitePort);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Loc.T("Poursuite"));
                poursuiteServer = null;
                return;
            }
        }
        if (poursuiteWindow != null)
        {
            poursuiteWindow.Activate();
            return;
        }
        poursuiteWindow = BuildPoursuiteWindow();
        poursuiteWindow.Closed += (_, _) =>
        {
            poursuiteWindow = null;
            poursuiteUiTimer?.Stop();
        };
        poursuiteWindow.Show();
        // The timer is created once and reused for every window. Tick is detached before it is
        // attached so that reopening the window does not fire the handler twice.
        poursuiteUiTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        poursuiteUiTimer.Tick -= OnPoursuiteUiTick;
        poursuiteUiTimer.Tick += OnPoursuiteUiTick;
        poursuiteUiTimer.Start();
    }

    /// <summary>Lyres de la salle orientables en pan (définition avec course pan et canal PositionPan).</summary>
    private List<PatchedFixture> AimableLyres()
    {
        var list = new List<PatchedFixture>();
        if (patch == null) return list;
        foreach (var fx in patch.Venue.Fixtures)
        {
            // A fixture is skipped when its definition is not found or has no pan range. It is
            // kept only when its mode has a channel with the PositionPan preset.
            patch.Definitions.TryGetValue(fx.Definition, out var def);
            if (def == null || def.PanMaxDeg <= 0) continue;
            var mode = patch.ModeOf(fx);
            if (mode != null && mode.IndexByPreset("PositionPan") >= 0) list.Add(fx);
        }
        return list;
    }

    /// <summary>
    /// Shows the address tablets must open, built from the local IP and PoursuitePort. It stores
    /// the card container in the tabletsPanel field, which RebuildTabletsPanel and the timer need;
    /// until this runs, both return early.
    /// </summary>
    private Window BuildPoursuiteWindow()
    {
        var root = new StackPanel { Margin = new Thickness(14) };
        string url = $"http://{PoursuiteServer.LocalIp()}:{PoursuitePort}";
        root.Children.Add(new TextBlock
        {
            Text = Loc.T("Ouvrez cette adresse dans le navigateur de la tablette\n(même réseau WiFi que ce PC) :"),
            Foreground = Brushes.White,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 6),
        });
        root.Children.Add(new TextBox
        {
            Text = url,
            IsReadOnly = true,
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            Background = new SolidColorBrush(Color.FromRgb(30, 30, 34)),
            Foreground = Brushes.White,
            Margin = new Thickness(0, 0, 0, 12),
        });
        root.Children.Add(new TextBlock
        {
            Text = Loc.T("Tablettes connectées — cochez les lyres et « Actif » pour donner la main :"),
            Foreground = Brushes.White,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 6),
        });
        tabletsPanel = new StackPanel();
        root.Children.Add(tabletsPanel);

        var msgRow = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        var msgBox = new TextBox
        {
            Background = new SolidColorBrush(Color.FromRgb(30, 30, 34)),
            Foreground = Brushes.White,
        };
        var send = new Button
        {
            Content = Loc.T("Envoyer message tablette"),
            Margin = new Thickness(6, 0, 0, 0),
            Padding = new Thickness(6, 2, 6, 2),
        };
        // Sends the box text to every connected tablet as a JSON object of type "msg". If the
        // server is null, nothing is sent.
        send.Click += (_, _) => poursuiteServer?.Broadcast(JsonSerializer.Serialize(new { t = "msg", text = msgBox.Text }));
        DockPanel.SetDock(send, Dock.Right);
        msgRow.Children.Add(send);
        msgRow.Children.Add(msgBox);
        root.Children.Add(msgRow);

        RebuildTabletsPanel();
        return new Window
        {
            Title = Loc.T("Poursuite (tablettes)"),
            Width = 520,
            Height = 520,
            Background = new SolidColorBrush(Color.FromRgb(38, 38, 44)),
            Owner = this,
            Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
        };
    }

    /// <summary>
    /// Rebuilds one card per IP from the union of the currently connected tablets and the tablets
    /// already known, matched case-insensitively and sorted. Disconnected tablets therefore keep
    /// their assignment for reconnection. A controller is created for any new IP, and nothing is
    /// removed from tablets here. The final tick call fills in the status text right away instead
    /// of waiting up to 400 ms.
    /// </summary>
    private void RebuildTabletsPanel()
    {
        if (tabletsPanel == null) return;
        tabletsPanel.Children.Clear();
        tabletRowUi.Clear();
        var connected = (poursuiteServer?.ConnectedTablets() ?? new List<PoursuiteServer.TabletInfo>())
            .Select(t => t.Ip).ToHashSet(StringComparer.OrdinalIgnoreCase);
        List<string> ips;
        // Tablettes connectées + tablettes déjà connues (assignation conservée pour la reconnexion)
        lock (poursuiteLock)
            ips = connected.Union(tablets.Keys, StringComparer.OrdinalIgnoreCase).OrderBy(x => x).ToList();
        if (ips.Count == 0)
        {
            tabletsPanel.Children.Add(new TextBlock
            {
                Text = Loc.T("(aucune tablette connectée — ouvrez l'adresse ci-dessus sur une tablette)"),
                Foreground = Brushes.Gray,
                Margin = new Thickness(4, 4, 0, 0),
            });
            return;
        }
        var lyres = AimableLyres();
        foreach (var ip in ips)
        {
            TabletCtl ctl;
            lock (poursuiteLock)
            {
                if (!tablets.TryGetValue(ip, out ctl!))
                {
                    ctl = new TabletCtl();
                    tablets[ip] = ctl;
                }
            }

            var card = new Border
            {
                BorderBrush = new SolidColorBrush(Color.FromRgb(58, 58, 68)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8),
                Margin = new Thickness(0, 4, 0, 0),
                Background = new SolidColorBrush(Color.FromRgb(30, 30, 34)),
            };
            var body = new StackPanel();
            var header = new DockPanel();
            var head = new TextBlock { FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center };
            var active = new CheckBox
            {
                Content = Loc.T("Actif"),
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold,
                IsChecked = ctl.Active,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // SyncTabletToLyre is called before Active is set, and then the manual overlay is
            // pushed again.
            active.Checked += (_, _) =>
            {
                SyncTabletToLyre(ip, ctl);
                lock (poursuiteLock) ctl.Active = true;
                AppLog.Info("poursuite", Loc.T("Tablette {0} : contrôle ACTIVÉ.", ip));
                PushManualOverlay();
            };
            // Turning control off also drops the last pan value stored in pLastPan for each
            // fixture this tablet had.
            active.Unchecked += (_, _) =>
            {
                lock (poursuiteLock)
                {
                    ctl.Active = false;
                    foreach (var id in ctl.Lyres) pLastPan.Remove(id);
                }
                AppLog.Info("poursuite", Loc.T("Tablette {0} : contrôle désactivé.", ip));
                PushManualOverlay();
            };
            DockPanel.SetDock(active, Dock.Right);
            header.Children.Add(active);
            header.Children.Add(head);
            body.Children.Add(header);

            if (lyres.Count == 0)
            {
                body.Children.Add(new TextBlock
                {
                    Text = Loc.T("(aucune lyre orientable dans cette salle)"),
                    Foreground = Brushes.Gray,
                    Margin = new Thickness(0, 4, 0, 0),
                });
            }
            else
            {
                var wrap = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
                foreach (var fx in lyres)
                {
                    // The fixture id is kept in Tag for the handlers. The label gets a "non cal."
                    // suffix when the calibration is missing or not Ok.
                    var cb = new CheckBox
                    {
                        Content = fx.Id + (fx.Calibration?.Ok == true ? "" : Loc.T(" (non cal.)")),
                        Foreground = Brushes.White,
                        Margin = new Thickness(0, 2, 12, 0),
                        IsChecked = ctl.Lyres.Contains(fx.Id),
                        Tag = fx.Id,
                    };
                    // A newly checked fixture is synced straight away only when the tablet is
                    // already active; otherwise syncing waits for Actif.
                    cb.Checked += (_, _) =>
                    {
                        bool isActive;
                        lock (poursuiteLock) ctl.Lyres.Add((string)cb.Tag);
                        lock (poursuiteLock) isActive = ctl.Active;
                        if (isActive) SyncTabletToLyre(ip, ctl);
                        PushManualOverlay();
                    };
                    cb.Unchecked += (_, _) =>
                    {
                        lock (poursuiteLock) ctl.Lyres.Remove((string)cb.Tag);
                        PushManualOverlay();
                    };
                    wrap.Children.Add(cb);
                }
                body.Children.Add(wrap);
            }

            var detail = new TextBlock
            {
                Foreground = new SolidColorBrush(Color.FromRgb(154, 154, 165)),
                FontSize = 11,
                Margin = new Thickness(0, 4, 0, 0),
            };
            body.Children.Add(detail);
            card.Child = body;
            tabletsPanel.Children.Add(card);
            // Keeps the header and detail blocks by IP so the timer can update the text without
            // rebuilding the cards.
            tabletRowUi[ip] = (head, detail);
        }
        OnPoursuiteUiTick(null, EventArgs.Empty);
    }

    /// <summary>
    /// Chooses one status per card: offline (grey); active with fixtures, "EN CONTRÔLE" (green);
    /// active with no fixture (amber); or connected but inactive. "pilotage en cours" is added when
    /// the last aim, dim or zoom message arrived less than 2000 ms ago.
    /// </summary>
    private void OnPoursuiteUiTick(object? sender, EventArgs e)
    {
        if (tabletsPanel == null) return;
        var connected = (poursuiteServer?.ConnectedTablets() ?? new List<PoursuiteServer.TabletInfo>())
            .Select(t => t.Ip).ToHashSet(StringComparer.OrdinalIgnoreCase);
        long now = Environment.TickCount64;
        foreach (var (ip, (head, detail)) in tabletRowUi)
        {
            bool online = connected.Contains(ip);
            TabletCtl? ctl;
            lock (poursuiteLock) tablets.TryGetValue(ip, out ctl);
            bool active = ctl != null && ctl.Active;
            bool hasLyres = ctl != null && ctl.Lyres.Count > 0;
            // LastAimMs is also stamped by dim and zoom messages, so those count as piloting too.
            bool aiming = ctl != null && now - ctl.LastAimMs < 2000;
            string dot = online ? "●" : "○";
            Color color;
            string state;
            if (!online)
            {
                color = Color.FromRgb(106, 106, 118);
                state = Loc.T("déconnectée");
            }
            else if (active && hasLyres)
            {
                color = Color.FromRgb(93, 202, 165);
                state = Loc.T("EN CONTRÔLE") + (aiming ? " · pilotage en cours" : "");
            }
            else if (active)
            {
                color = Color.FromRgb(250, 199, 117);
                state = Loc.T("actif — aucune lyre assignée");
            }
            else
            {
                color = Color.FromRgb(154, 154, 165);
                state = Loc.T("connectée (inactif)");
            }
            head.Text = Loc.T("{0} {1} — {2}", dot, ip, state);
            head.Foreground = new SolidColorBrush(color);
            // Dim is stored from 0 to 1 and shown as a percentage, so 0.75 shows as 75 %. Offline
            // tablets also get a note that their assignment is kept.
            detail.Text = ctl == null
                ? ""
                : Loc.T("dernière visée : u={0:0.00} v={1:0.00} · intensité {2:0} %", ctl.U, ctl.V, ctl.Dim * 100)
                  + (online ? "" : Loc.T("  (lien fermé — assignation conservée pour la reconnexion)"));
        }
    }

    /// <summary>Message JSON d'une tablette : visée (<c>aim</c> u/v), intensité (<c>dim</c>) ou zoom (<c>zoom</c>).</summary>
    private void PoursuiteMessage(string ip, string json)
    {
        // Parses the message, creates a controller for an unknown IP, and updates the values under
        // the lock. For aim, u and v are each optional. Dim and zoom are clamped to 0..1, so 1.4
        // becomes 1. Malformed JSON or a non-numeric value throws and the exception is swallowed,
        // but a u that was already read before v failed stays written.
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            string type = root.TryGetProperty("t", out var t) ? t.GetString() ?? "" : "";
            lock (poursuiteLock)
            {
                if (!tablets.TryGetValue(ip, out var ctl))
                {
                    ctl = new TabletCtl();
                    tablets[ip] = ctl;
                }
                if (type == "aim")
                {
                    if (root.TryGetProperty("u", out var u)) ctl.U = u.GetDouble();
                    if (root.TryGetProperty("v", out var v)) ctl.V = v.GetDouble();
                    ctl.LastAimMs = Environment.TickCount64;
                }
                else if (type == "dim" && root.TryGetProperty("v", out var dim))
                {
                    ctl.Dim = Math.Clamp(dim.GetDouble(), 0, 1);
                    ctl.LastAimMs = Environment.TickCount64;
                }
                else if (type == "zoom" && root.TryGetProperty("v", out var zoom))
                {
                    ctl.Zoom = Math.Clamp(zoom.GetDouble(), 0, 1);
                    ctl.LastAimMs = Environment.TickCount64;
                }
            }
            // The overlay push is queued on the UI dispatcher. It is queued for any message that
            // parses, including an unknown type.
            Dispatcher.BeginInvoke(new Action(PushManualOverlay));
        }
        catch { }
    }
    #endregion
}
