/*
 * Private helper classes of MainWindow each hold a few fields that the caller fills in, then hand
 * out one method as an event handler, predicate, callback or async task, so every field must be
 * set before that method runs. The two feeders push a PCM buffer in 50 ms blocks at real-time
 * pace. The dialog helpers tie WPF control events to owner state. LyreCalibrationScope aims a
 * moving head at stage reference points and writes the result to the venue file. The channel,
 * capability and zoom helpers turn slider and combo changes into ApplyExtraChannel calls, which
 * are skipped while the owner's loadingUi flag or the local syncing flag is raised.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Media3D;
using DorviVex.App.Audio;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Mcp;
using DorviVex.Core.Qlc;
using DorviVex.Core.Render;
using DorviVex.Core.Speech;
using DorviVex.App.Video;
using DorviVex.Core.SlimDmx;

namespace DorviVex.App;

public partial class MainWindow : Window, IMcpHost
{
    private sealed partial class ItemEditScope
    {
        /// <summary>
        /// Picks the editor by item type: a dynfx item with an Fx opens DynFxWindow, and a pixelmap
        /// item with a Pix opens PixelMapWindow. Every other case falls back to EditItemDialog with
        /// st. The dedicated dialogs are localized before they are shown modally, and the method
        /// returns once they close.
        /// </summary>
        internal void OpenEditor()
        {
            if (item.Type == "dynfx" && item.Fx != null)
            {
                var dlg = new DynFxWindow(bpa.bny, item.Fx, bpa.bny.DynFxTargets());
                LocUi.Localize(dlg);
                dlg.ShowDialog();
                return;
            }
            // The pixel-map editor also needs a loaded patch; without one, a pixelmap item reaches
            // the generic dialog instead.
            if (item.Type == "pixelmap" && item.Pix != null && bpa.bny.patch != null)
            {
                var dlg = new PixelMapWindow(bpa.bny, item.Pix, bpa.bny.DynFxTargets(), bpa.bny.patch, bpa.bny.MediaDirForShow());
                LocUi.Localize(dlg);
                dlg.ShowDialog();
                return;
            }
            bpa.bny.EditItemDialog(item, st);
        }
    }

    private sealed class PaletteMatch
    {
        public Palette p = null!;

        /// <summary>
        /// Kind must be equal and the name is compared case-insensitively, so a held palette named
        /// Red matches RED only when both palettes have the same Kind.
        /// </summary>
        internal bool Matches(Palette x)
        {
            return x.Kind == p.Kind && x.Name.Equals(p.Name, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class WindowTitleMatch
    {
        public string part = "";
        public el scope = null!;

        internal bool Matches(Window x)
        {
            // An empty part matches only the window that is scope.bny itself; otherwise any window
            // whose title contains part, ignoring case, matches.
            return part.Length == 0 ? x == scope.bny : x.Title.Contains(part, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class MenuClick
    {
        public MenuItem mi = null!;

        internal void Click()
        {
            // Raises ClickEvent with mi as the source, so Click handlers attached to the item run
            // as if it had been clicked.
            mi.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent, mi));
        }
    }

    private sealed class SampleSource
    {
        public List<(string, bool?, bool?)> sample = null!;

        internal IReadOnlyList<(string, bool?, bool?)> Get()
        {
            // Returns the held list itself, so the caller sees any later changes made to sample.
            return sample;
        }
    }

    private sealed class SpeechCueFeeder
    {
        public int rate;
        public short[] pcm = null!;
        public SpeechCue cue = null!;

        /// <summary>
        /// Streams pcm to the cue in blocks and paces them against a stopwatch, so audio is
        /// delivered at the rate it plays rather than all at once.
        /// </summary>
        internal async Task FeedAsync()
        {
            // One twentieth of the sample rate is 50 ms of audio; at 16000 Hz a chunk is 800
            // samples.
            int chunk = rate / 20;
            var clock = Stopwatch.StartNew();
            int at = 0;
            while (at < pcm.Length)
            {
                int n = Math.Min(chunk, pcm.Length - at);
                // Each block is a fresh array; the last one may be shorter than chunk, and n is
                // passed with it.
                var block = new short[n];
                Array.Copy(pcm, at, block, 0, n);
                cue.Push(block, n);
                // The wait is the end time of the audio pushed so far minus the real elapsed time.
                // At 16000 Hz, after three blocks the end is 2400 * 1000 / 16000 = 150 ms; with
                // 120 ms elapsed it waits 30 ms. Because it is measured from the start, delays do
                // not add up, and a loop that falls behind pushes its next blocks without waiting.
                double wait = (at + n) * 1000d / rate - clock.Elapsed.TotalMilliseconds;
                if (wait > 0d)
                    await Task.Delay(TimeSpan.FromMilliseconds(wait));
                // Steps by the full chunk, which ends the loop after a short final block.
                at += chunk;
            }
        }
    }

    private sealed class PrompterFeeder
    {
        public int rate;
        public short[] pcm = null!;
        public PrompterVoice pv = null!;

        /// <summary>
        /// Uses the same 50 ms block pacing as SpeechCueFeeder, but hands each block to the
        /// prompter voice through FeedExternal.
        /// </summary>
        internal async Task FeedAsync()
        {
            int chunk = rate / 20;
            var clock = Stopwatch.StartNew();
            int at = 0;
            while (at < pcm.Length)
            {
                int n = Math.Min(chunk, pcm.Length - at);
                var block = new short[n];
                Array.Copy(pcm, at, block, 0, n);
                pv.FeedExternal(block, n);
                double wait = (at + n) * 1000d / rate - clock.Elapsed.TotalMilliseconds;
                if (wait > 0d)
                    await Task.Delay(TimeSpan.FromMilliseconds(wait));
                at += chunk;
            }
        }
    }

    private sealed class DynFxOpener
    {
        public TimelineItem it = null!;
        public el scope = null!;

        /// <summary>
        /// Opens the effect editor on it.Fx as a modal, localized dialog and returns when it
        /// closes.
        /// </summary>
        internal void Open()
        {
            var dlg = new DynFxWindow(scope.bny, it.Fx, scope.bny.DynFxTargets());
            LocUi.Localize(dlg);
            dlg.ShowDialog();
        }
    }

    /// <summary>
    /// Holds the controls of the expected-line dialog so that its row builder, warning update and
    /// button handlers can reach them after the window is built.
    /// </summary>
    private sealed class WaitLineDialog
    {
        public StackPanel panel = null!;
        public TextBox lineBox = null!;
        public List<PrompterLine> prompterLines = null!;
        public TextBlock keyWarn = null!;
        public TextBox keyBox = null!;
        public MainWindow owner = null!;
        public Window win = null!;

        /// <summary>
        /// The label has a fixed 130 width so every field starts at the same column. Rows are
        /// appended to panel in call order, and each row is returned so the caller can change it
        /// later.
        /// </summary>
        internal DockPanel AddRow(string label, FrameworkElement field)
        {
            var row = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
            row.Children.Add(new TextBlock
            {
                Text = label,
                Width = 130,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = DlgMuted,
                FontSize = 12
            });
            row.Children.Add(field);
            panel.Children.Add(row);
            return row;
        }

        internal void UpdateKeyWarning()
        {
            // Shows the warning only while KeyPhraseInLine reports a match between the key text
            // and the line text; Collapsed gives the warning no layout space.
            keyWarn.Visibility = KeyPhraseInLine(keyBox.Text, lineBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        }

        internal void LineBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateKeyWarning();
        }

        internal void KeyBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateKeyWarning();
        }

        internal bool IsSelectedMic(string m)
        {
            // A case-insensitive substring test: m matches when it contains the configured
            // SpeechMic name anywhere.
            return m.Contains(owner.keySettings.SpeechMic, StringComparison.OrdinalIgnoreCase);
        }

        internal void Ok_Click(object sender, RoutedEventArgs e)
        {
            // A line from which SpeechWords.Keys yields no words is refused with an information
            // box, and the dialog stays open.
            if (SpeechWords.Keys(lineBox.Text).Length == 0)
            {
                MessageBox.Show(win, Loc.T("Écrivez la réplique attendue."), Loc.T("Attendre une réplique"),
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Setting DialogResult closes the modal window and makes ShowDialog return true.
            win.DialogResult = true;
        }

        internal void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Puts the caret in the line box on load so the user can type the expected line at
            // once.
            lineBox.Focus();
        }
    }

    private sealed class PrompterPick
    {
        public ComboBox pick = null!;
        public WaitLineDialog dialog = null!;

        internal void Pick_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Index 0 of the combo does not map to a line; index i ≥ 1 copies prompterLines[i -
            // 1], so index 3 copies the third prompter line into the line box.
            if (pick.SelectedIndex > 0)
                dialog.lineBox.Text = dialog.prompterLines[pick.SelectedIndex - 1].Text;
        }
    }

    private sealed class OffscreenMover
    {
        public Window w = null!;

        internal void MoveOffscreen()
        {
            // The handle is zero until the window has been created, and in that case nothing
            // moves. Otherwise the window is placed at -20000, -20000, far outside normal desktop
            // bounds, with the size arguments left at zero and the flag value passed as given.
            nint handle = new WindowInteropHelper(w).Handle;
            if (handle != IntPtr.Zero)
                SetWindowPos(handle, IntPtr.Zero, -20000, -20000, 0, 0, 533u);
        }
    }

    private sealed class MonitorSearch
    {
        public string want = "";
        public RECT? work;

        internal bool OnMonitor(nint monitor, nint dc, ref RECT rect, nint data)
        {
            // cbSize must hold the structure size before GetMonitorInfo is called.
            var info = new MONITORINFOEX { cbSize = Marshal.SizeOf<MONITORINFOEX>() };
            // Leading backslashes and dots are trimmed from want before the suffix test, so both
            // \\.\DISPLAY2 and DISPLAY2 match a device named \\.\DISPLAY2. When several monitors
            // match, the last one wins.
            if (GetMonitorInfo(monitor, ref info) && info.szDevice.EndsWith(want.TrimStart('\\', '.'), StringComparison.OrdinalIgnoreCase))
                work = info.rcWork;
            // Returns true in every case, which for a monitor-enumeration callback means keep
            // going.
            return true;
        }
    }

    private sealed class InvariantParser
    {
        public CultureInfo inv = null!;

        internal double Parse(string x)
        {
            // Parses with the stored culture, normally the invariant one, so a dot is the decimal
            // separator whatever the user's locale; bad text throws FormatException.
            return double.Parse(x, inv);
        }
    }

    private sealed class UsagePost
    {
        public string url = "";
        public string body = "";
        public MainWindow owner = null!;
        public int[] sent = null!;

        internal async Task SendAsync()
        {
            // Posts the body with a 10 second timeout; on success there is nothing left to do.
            if (await PostUsage(url, body, TimeSpan.FromSeconds(10)))
                return;
            try
            {
                // On failure, the pending entries are restored on the UI thread through the
                // dispatcher. Any exception from Invoke, such as one raised after the dispatcher
                // has shut down, is ignored.
                owner.Dispatcher.Invoke(RestorePending);
            }
            catch
            {
            }
        }

        internal void RestorePending()
        {
            // Calls MovePending on the sent entries with -1, then saves the settings so the change
            // persists.
            owner.MovePending(sent, -1);
            owner.SaveSettings();
        }
    }

    private sealed class AutomationStarter
    {
        public int automationPort;
        public MainWindow owner = null!;

        internal void Start_Click(object sender, RoutedEventArgs e)
        {
            // Starts the automation server on the port captured when the handler was made.
            owner.StartAutomationServer(automationPort);
        }
    }

    private sealed class VideoPipeWait
    {
        public MainWindow owner = null!;
        public System.Windows.Threading.DispatcherTimer t = null!;
        public int tries;

        internal void Tick(object? sender, EventArgs e)
        {
            // Once the video pipe answers, the timer stops. The media folder is sent, engine
            // modules are resynced and the player window is minimized.
            if (VideoPipeUp())
            {
                t.Stop();
                owner.videoLaunchPending = false;
                owner.SendMediaDir();
                owner.engine?.ResyncModules();
                AppLog.Info("vidéo", Loc.T("ppvideoplayer prêt — dossier médias et chargements transmis"));
                owner.MinimizeVideoPlayer();
                return;
            }
            // The pre-increment gives up on the 31st failed tick. The retry time is set 30000 ms
            // ahead on the TickCount64 clock.
            if (++tries > 30)
            {
                t.Stop();
                owner.videoLaunchPending = false;
                owner.videoPlayerLaunchFailed = true;
                owner.videoRetryAfterMs = Environment.TickCount64 + 30000;
                AppLog.Warn("vidéo", Loc.T("ppvideoplayer lancé mais son pipe ne répond pas (15 s) — ") + Loc.T("nouvelle tentative dans 30 s."));
            }
        }
    }

    private sealed class LyreCalibrationScope
    {
        public MainWindow owner = null!;
        public PatchedFixture head = null!;
        public double[] pos = null!;
        public QlcFixtureDef hdef = null!;
        public string? calVenuePath;

        /// <summary>
        /// Returns reference points in stage coordinates (x, depth, height). Indexes 0–3 are the
        /// four stage corners at StageH. Index 4 and every other value are the front left and right
        /// edges at mid height between stage and room: with StageH 1 and RoomH 5 that height is 3.
        /// </summary>
        internal (double, double, double) Target(int i)
        {
            switch (i)
            {
                case 0:
                    return (owner.StageX0, 0, owner.StageH);
                case 1:
                    return (owner.StageX0 + owner.StageW, 0, owner.StageH);
                case 2:
                    return (owner.StageX0, owner.StageD, owner.StageH);
                case 3:
                    return (owner.StageX0 + owner.StageW, owner.StageD, owner.StageH);
                case 4:
                    return (owner.StageX0, 0, (owner.RoomH + owner.StageH) / 2);
                default:
                    return (owner.StageX0 + owner.StageW, 0, (owner.RoomH + owner.StageH) / 2);
            }
        }

        internal (double, double)? CurrentAim()
        {
            // Returns an aim only when the group state matching the head id, ignoring case, has
            // both Pan and Tilt set.
            var gs = owner.EditGroups()?.FirstOrDefault(g => string.Equals(g.Group, head.Id, StringComparison.OrdinalIgnoreCase));
            if (gs != null && gs.Pan is double p && gs.Tilt is double t)
                return (p, t);
            return null;
        }

        /// <summary>
        /// Writes pan and tilt into the head's group state, creating that state if it is missing,
        /// and gives it full dimmer only when no dimmer is set. The position is then detached and
        /// head defaults are added.
        /// </summary>
        internal void ApplyAim(double p, double t)
        {
            var groups = owner.EditGroups();
            if (groups == null)
                return;
            var gs = groups.FirstOrDefault(g => string.Equals(g.Group, head.Id, StringComparison.OrdinalIgnoreCase));
            if (gs == null)
            {
                gs = new GroupState { Group = head.Id };
                groups.Add(gs);
            }
            gs.Pan = p;
            gs.Tilt = t;
            gs.Dimmer ??= 1;
            DetachPosition(gs);
            owner.AddHeadDefaults(gs);
            // loadingUi is raised around the slider updates so that handlers checking it, like
            // those in this file, do not write the values back. The sliders show aims scaled by
            // 100, so 0.25 appears as 25.
            owner.loadingUi = true;
            owner.PanS.Value = p * 100;
            owner.TiltS.Value = t * 100;
            owner.loadingUi = false;
            owner.RefreshFinalList();
            owner.RefreshSim();
            // While an effect is being edited the change is recompiled into it; otherwise the show
            // is only marked dirty.
            if (owner.editingEffect != null)
            {
                owner.Recompile();
                return;
            }
            owner.MarkDirty();
        }

        internal (double, double) AimAtTarget(int i)
        {
            var (x, y, z) = Target(i);
            // Aims the head at target i from its position, using the fixture's pan and tilt
            // ranges, its upright flag and its yaw.
            return LyreAim.AimAt(pos, x, y, hdef.PanMaxDeg, hdef.TiltMaxDeg, z, null, head.Upright, YawOf(head));
        }

        internal void SaveCalibration(LyreCalibration? cal)
        {
            // The live fixture is looked up only when a patch is loaded and the venue path still
            // equals the one recorded at the start of calibration. Otherwise the venue has
            // changed, and the calibration is refused with a warning.
            var live = owner.patch == null || !string.Equals(owner.venuePath, calVenuePath, StringComparison.OrdinalIgnoreCase)
                ? null
                : owner.patch.Venue.Fixtures.FirstOrDefault(f => string.Equals(f.Id, head.Id, StringComparison.OrdinalIgnoreCase));
            if (live == null)
            {
                MessageBox.Show(owner,
                    Loc.T("La salle a changé pendant le calibrage de « {0} » : il n'a pas été enregistré. Recommencez le calibrage sur la salle chargée.", new object[] { head.Name }),
                    "Calibrage", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Both the venue fixture and the patched head get the same calibration, so the saved
            // venue and the running simulation agree. A null cal removes it.
            live.Calibration = cal;
            head.Calibration = cal;
            if (owner.venuePath != null)
            {
                try
                {
                    // The revision bump and change note happen only after the file is written. If
                    // the save fails, the message is shown but the in-memory calibration stays
                    // set.
                    JsonStore.Save(owner.venuePath, owner.patch!.Venue, true);
                    owner.venueRevision++;
                    owner.NoteChange();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(owner, ex.Message, "Calibrage");
                }
            }
            AppLog.Info("salle", cal == null
                ? Loc.T("{0} : calibrage supprimé (modèle géométrique)", new object[] { head.Name })
                : Loc.T("{0} : calibrage enregistré{1}", new object[] { head.Name, cal.WallOk ? Loc.T(" (avec mur du fond)") : "" }));
            owner.RefreshSim();
        }
    }

    private sealed class RingScope
    {
        public Dictionary<string, string> ringChans = null!;
        public MainWindow owner = null!;

        internal void RecordRing(string comp, int idx, QlcMode mode)
        {
            // A negative index means the mode has no such channel, and nothing is recorded;
            // otherwise the channel name is stored for comp.
            if (idx >= 0)
                ringChans[comp] = mode.Channels[idx].Channel.Name;
        }

        internal bool IsSelected(GroupState g)
        {
            return owner.selectedTargets.Contains(g.Group);
        }
    }

    private sealed class ChannelScope
    {
        public string name = "";
        public QlcChannel ch = null!;
        public RingScope ring = null!;

        internal string Describe(int v)
        {
            // Uses the first capability whose inclusive range contains v. If v falls in a range
            // from 128 to 191 with text Strobe, the result is DMX 130 — Strobe; with no match, or
            // empty text, only DMX 130.
            var cap = ch.Capabilities.FirstOrDefault(c => v >= c.Min && v <= c.Max);
            return $"DMX {v}" + (cap != null && cap.Text.Length > 0 ? " — " + cap.Text : "");
        }
    }

    private sealed class CapabilityPicker
    {
        public int v0;
        public TextBlock fineVal = null!;
        public Slider fine = null!;
        public bool syncing;
        public DockPanel fineRow = null!;
        public ComboBox combo = null!;
        public ChannelScope channel = null!;

        internal bool ContainsStart(QlcCapability c)
        {
            return v0 >= c.Min && v0 <= c.Max;
        }

        internal void Fine_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            fineVal.Text = ((int)fine.Value).ToString();
            // Skips applying while the owner loads the UI or while ShowFine is setting the slider.
            if (channel.ring.owner.loadingUi || syncing)
                return;
            channel.ring.owner.ApplyExtraChannel(channel.name, (int)fine.Value);
        }

        internal void ShowFine(QlcCapability cap, int? keep)
        {
            // The fine slider appears only for a capability at least 16 steps wide that is not a
            // none entry and not the ShutterOpen preset.
            bool show = cap.Max - cap.Min >= 16 && !IsNoneCapability(cap.Text)
                && !cap.Preset.Equals("ShutterOpen", StringComparison.OrdinalIgnoreCase);
            fineRow.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            if (!show)
                return;
            syncing = true;
            fine.Minimum = cap.Min;
            fine.Maximum = cap.Max;
            // A kept value inside the range is reused; otherwise the integer midpoint is used, so
            // for 64–127 the slider starts at 95.
            fine.Value = keep is int k && k >= cap.Min && k <= cap.Max ? k : (cap.Min + cap.Max) / 2;
            fineVal.Text = ((int)fine.Value).ToString();
            syncing = false;
        }

        internal void Combo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (combo.SelectedIndex < 0)
                return;
            // Combo indexes follow the order of the channel's Capabilities list. Picking an entry
            // sends that capability's midpoint rather than any earlier fine value.
            var cap = channel.ch.Capabilities[combo.SelectedIndex];
            ShowFine(cap, null);
            if (channel.ring.owner.loadingUi)
                return;
            channel.ring.owner.ApplyExtraChannel(channel.name, (cap.Min + cap.Max) / 2);
        }
    }

    private sealed class ZoomSlider
    {
        public (string, double, double, bool) zoom;
        public Slider slider = null!;
        public TextBlock val = null!;
        public ChannelScope channel = null!;

        internal string Format(int v)
        {
            // With no zoom name, the value is shown as a percentage, so 128 shows as 50 %.
            if (zoom.Item1 == null)
                return $"{v * 100 / 255} %";
            // Otherwise degrees are interpolated between Item2 and Item3, and Item4 reverses the
            // direction. For 10–40°, v = 51 gives 10 + 30 * 51 / 255 = 16°, and reversed it gives
            // 34°.
            return Loc.T("{0:0.#}°", new object[] { zoom.Item2 + (zoom.Item3 - zoom.Item2) * (zoom.Item4 ? 255 - v : v) / 255d });
        }

        internal void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            int v = (int)slider.Value;
            val.Text = Format(v);
            slider.ToolTip = channel.Describe(v);
            if (channel.ring.owner.loadingUi)
                return;
            channel.ring.owner.ApplyExtraChannel(channel.name, v);
        }
    }

    private sealed class ChannelApply
    {
        public MainWindow owner = null!;
        public List<(string, int)> values = null!;
        public List<GroupState> groups = null!;
        public string? lightRing;

        internal bool Covers(string target)
        {
            // True when any fixture the target resolves to has a mode defining at least one of the
            // channel names being set.
            return owner.patch.Resolve(target).Any(fx =>
            {
                var m = owner.patch.ModeOf(fx);
                return m != null && values.Any(v => m.IndexByName(v.Item1) >= 0);
            });
        }

        internal GroupState? Find(string id)
        {
            return groups.FirstOrDefault(x => string.Equals(x.Group, id, StringComparison.OrdinalIgnoreCase));
        }

        internal void Apply(GroupState gs, bool member)
        {
            // Missing channel maps are created, and the given values overwrite existing entries.
            gs.Channels ??= new Dictionary<string, int>();
            foreach (var (channelName, value) in values)
                gs.Channels[channelName] = value;
            if (lightRing != null)
            {
                bool has = gs.Channels.TryGetValue(lightRing, out int current);
                // For a member group, the light ring is raised to 255 only when it is present and
                // exactly 0. For any other group, it is raised when it is missing or at most 0.
                if (member ? has && current == 0 : !has || current <= 0)
                    gs.Channels[lightRing] = 255;
            }
            // The channel names just written are passed to DetachBeam.
            owner.DetachBeam(gs, values.Select(x => x.Item1));
        }
    }

    private sealed partial class TrajectoryScope
    {
        public MainWindow owner = null!;
        public Trajectory traj = null!;

        internal void ShowKey(TrajectoryKey key)
        {
            // Does nothing unless this trajectory is the one being edited. An active preview is
            // cleared and its overlay pushed away before the key is shown.
            if (owner.editingEffect == null || owner.editingTraj != traj)
                return;
            if (owner.trajPreviewOut != null)
            {
                owner.trajPreviewOut = null;
                owner.PushManualOverlay();
            }
            owner.editingEffect.Scene = key.State;
            var keyZone = key.Zone;
            if (keyZone != null)
            {
                // A key with a zone also shows that zone and switches the zone toggle on.
                owner.zone = ToZoneShape(keyZone);
                if (owner.ZoneToggle != null)
                    owner.ZoneToggle.IsChecked = true;
                owner.ShowZoneShape();
            }
            owner.ModeText.Text = Loc.T("MODE TRAJECTOIRE — « {0} » — clé à t = {1:0.00} s", new object[] { traj.Name, key.Time })
                + (key.Zone != null ? " (zone)" : "");
            owner.LoadSelectionIntoSliders();
            owner.RefreshFinalList();
            owner.Recompile();
        }

        /// <summary>
        /// Shows the trajectory at time t without making a key: the sampled zone fills the scene,
        /// and the scene is pushed as the manual overlay that ShowKey later clears.
        /// </summary>
        internal void Preview(SceneState scene, double t)
        {
            if (owner.editingEffect == null || owner.editingTraj != traj)
                return;
            var sampled = traj.SampleZone(t);
            if (sampled != null && owner.patch != null)
            {
                // ZonePlanner fills the scene's groups from the sampled zone, and its text output
                // is discarded.
                ZonePlanner.Cover(owner.patch, sampled, traj.Targets, (IReadOnlyDictionary<string, double>?)null, scene, out string _);
                owner.EnsureTrajPanSeq(traj);
                foreach (var gs in scene.Groups)
                {
                    // Only groups that already have a pan take the trajectory's pan sequence value
                    // for time t.
                    if (gs.Pan.HasValue && owner.TrajPanAt(gs.Group, t) is double pan)
                        gs.Pan = pan;
                }
                owner.zone = ToZoneShape(sampled);
                owner.ShowZoneShape();
                owner.PushZoneTo3D();
                owner.sim3d?.RefreshZone(owner.RoomW, owner.RoomD);
            }
            owner.editingEffect.Scene = scene;
            owner.trajPreviewOut = scene;
            owner.PushManualOverlay();
            owner.ModeText.Text = Loc.T("MODE TRAJECTOIRE — « {0} » — aperçu à t = {1:0.00} s (pas une clé)", new object[] { traj.Name, t });
            owner.RefreshFinalList();
            owner.RefreshSim();
        }

        internal void Save()
        {
            // Saving is delegated to the owner with this trajectory.
            owner.SaveTrajectory(traj);
        }
    }
}
