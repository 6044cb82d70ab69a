/*
 * Hosts the main window's lifecycle and shared helpers: startup on load, the quit and save
 * sequence on closing, and disposal of services on close. Timer and file-watcher handlers here
 * refresh stats, debounce recompiles and media refreshes, and move the playhead. A line-based TCP
 * automation loop sends each request to the UI thread. Other helpers relink a group's palettes to
 * a library, build labelled dialog rows, map simulator coordinates onto the canvas and read 16-bit
 * channel values back from the engine.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using DorviVex.App.Embodied;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Mcp;
using DorviVex.Core.Render;
using DorviVex.Core.Show;
using Microsoft.Win32;
namespace DorviVex.App;

public partial class MainWindow : Window, IMcpHost {
	static readonly string RecoveryFile = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorviVex", "recovery.json");
	static readonly TimeSpan RecoveryMaxAge = TimeSpan.FromHours(6);
	static readonly byte[] KeyEntropy = Encoding.UTF8.GetBytes("DorviVex scene assistant");
	/// <summary>
	/// Panel keys listed per workspace use the same keys as PanelTitles and DefaultAssign.
	/// </summary>
	static readonly Dictionary<Workspace, string[]> WorkspacePanels = new() {
		[Workspace.Light] = new[] { "sim", "inspector" },
		[Workspace.Write] = new[] { "steps", "timeline", "sim", "scene", "lib" },
	};
	static readonly Brush ArmedBg = new SolidColorBrush(Color.FromRgb(122, 30, 30));
	static readonly Brush ArmedFg = new SolidColorBrush(Color.FromRgb(255, 208, 208));
	static readonly Brush DlgMuted = new SolidColorBrush(Color.FromRgb(154, 154, 165));
	static readonly Brush DlgBoxBg = new SolidColorBrush(Color.FromRgb(38, 38, 44));
	static readonly Brush DlgFg = new SolidColorBrush(Color.FromRgb(232, 232, 238));
	static readonly Brush ScreenIdle2D = FrozenBrush(Color.FromRgb(106, 116, 140));
	static readonly Brush ScreenLive2D = FrozenBrush(Color.FromRgb(127, 212, 255));
	static readonly HashSet<Window> studioWatched = new();
	/// <summary>
	/// Each pair is a slot name and its panel key, matching the corresponding DefaultAssign
	/// entries.
	/// </summary>
	static readonly (string, string)[] AdvancedSlots = { ("SlotRight", "lib"), ("SlotLog", "log") };
	static readonly Dictionary<string, string> PanelTitles = new() {
		["steps"] = Loc.T("Scènes"),
		["sim"] = Loc.T("Salle — clic = sélectionner"),
		["timeline"] = Loc.T("Timeline de la scène"),
		["scene"] = Loc.T("Propriétés de la scène"),
		["inspector"] = Loc.T("Réglages des projecteurs"),
		["lib"] = Loc.T("Bibliothèques"),
		["audio"] = Loc.T("Audio"),
		["log"] = Loc.T("Journal"),
		["clock"] = Loc.T("Horloge"),
	};
	static readonly Dictionary<string, string> DefaultAssign = new() {
		["SlotLeft"] = "steps",
		["SlotSim"] = "sim",
		["SlotTimeline"] = "timeline",
		["SlotInspector"] = "inspector",
		["SlotRight"] = "lib",
		["SlotAudio"] = "audio",
		["SlotLog"] = "log",
		["SlotClock"] = "clock",
		["SlotScene"] = "scene",
	};
	/// <summary>
	/// Matches names like "Red 3", "green12" or "White 4 Dimmer" (case-insensitive); group 1 is the
	/// colour, group 2 the digits. A space is optional before the number but required before
	/// "Dimmer".
	/// </summary>
	static readonly Regex CellChannelRx = new(@"^(Red|Green|Blue|White)\s*(\d+)(?:\s+Dimmer)?$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
	static readonly Geometry SimArrowGeometry = MakeSimArrow();
	static readonly SolidColorBrush SimArrowIdle = Frozen(Color.FromRgb(140, 148, 166));
	static readonly SolidColorBrush SimArrowSel = Frozen(Color.FromRgb(255, 159, 39));
	static readonly SolidColorBrush SimArrowEdge = Frozen(Color.FromRgb(26, 26, 32));

	/// <summary>
	/// Serves one client at a time until the listener field becomes null or AcceptTcpClient throws.
	/// Accept blocks, so calling this on the UI thread would freeze the window. Each request line
	/// goes through Dispatcher.Invoke, so AutomationLine always runs on the UI thread and its
	/// exceptions come back as "err " plus the message.
	/// </summary>
	void ServeAutomation() {
				while (automation is { } listener) {
					TcpClient? cl;
					try { cl = listener.AcceptTcpClient(); } catch { break; }
					using (cl)
					using (var stream = cl.GetStream())
					using (var reader = new StreamReader(stream))
					using (var writer = new StreamWriter(stream) { AutoFlush = true }) {
						string? line;
						// ReadLine returns null when the client disconnects, which ends this
						// connection and returns to accepting.
						while ((line = reader.ReadLine()) != null) {
							string reply;
							try { reply = Dispatcher.Invoke(() => AutomationLine(line)); }
							catch (Exception ex) { reply = "err " + ex.Message; }
							// A failed write means the client is gone, so the connection is
							// dropped.
							try { writer.WriteLine(reply); } catch { break; }
						}
					}
				}
			}

	/// <summary>
	/// Clears colour, position or beam palette names that the library no longer has and reapplies
	/// the ones it still has. The caller's changed flag is only ever set here, never reset, so it
	/// can accumulate over many groups.
	/// </summary>
	void RelinkPalettes(GroupState g, ref bool changed, PaletteLibrary lib) {
		foreach (string kind in new[] { "color", "position", "beam" }) {
			string? name = kind == "color" ? g.ColorPalette : kind == "position" ? g.PositionPalette : g.BeamPalette;
			if (name == null) continue;
			Palette? palette = lib.Find(kind, name);
			if (palette is null) {
				if (kind == "color") g.ColorPalette = null;
				else if (kind == "position") g.PositionPalette = null;
				else g.BeamPalette = null;
				changed = true;
			} else if (kind != "color" || g.Rgb == null || palette.Rgb == null || !g.Rgb.AsSpan().SequenceEqual(palette.Rgb)) {
				// Null when the group resolves to no fixture.
				string? fixtureId = patch.Resolve(g.Group).FirstOrDefault()?.Id;
				// Serialising before and after means changed is set only when WritePalette
				// actually altered a serialised property.
				string before = JsonSerializer.Serialize(g);
				WritePalette(g, palette, fixtureId, null);
				if (JsonSerializer.Serialize(g) != before) changed = true;
			}
		}
	}

	internal static TextBlock FieldLabel(string t) =>
		new TextBlock { Text = t, Width = 110, VerticalAlignment = VerticalAlignment.Center, Foreground = DlgMuted, FontSize = 12 };

	/// <summary>
	/// False for blank lines and for lines whose first non-space character is '#', e.g. "  # note".
	/// </summary>
	internal static bool IsContentLine(string l) => l.Trim().Length > 0 && !l.TrimStart().StartsWith('#');

	internal static TextBlock RowLabel(string t) =>
		new TextBlock { Text = t, Width = 120, VerticalAlignment = VerticalAlignment.Center, Foreground = DlgMuted, FontSize = 12 };

	/// <summary>
	/// The index is clamped into range: with 3 options, 7 selects 2 and -1 selects 0; with no
	/// options nothing is selected.
	/// </summary>
	internal static ComboBox AddCombo(StackPanel host, string label, IEnumerable<string> options, int selected) {
		var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
		row.Children.Add(RowLabel(label));
		var combo = new ComboBox { FontSize = 12 };
		foreach (string option in options) combo.Items.Add(option);
		combo.SelectedIndex = combo.Items.Count == 0 ? -1 : Math.Clamp(selected, 0, combo.Items.Count - 1);
		row.Children.Add(combo);
		host.Children.Add(row);
		return combo;
	}

	internal static TextBox AddTextBox(StackPanel host, string label, string value, double width = 90) {
		var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
		row.Children.Add(RowLabel(label));
		var box = new TextBox {
			Text = value,
			Width = width,
			HorizontalAlignment = HorizontalAlignment.Left,
			Background = DlgBoxBg,
			Foreground = DlgFg,
		};
		row.Children.Add(box);
		host.Children.Add(row);
		return box;
	}

	/// <summary>
	/// Commas become dots before an invariant parse, so "1,5" gives 1.5, but "1,000.5" becomes
	/// "1.000.5" and falls back.
	/// </summary>
	internal static double ParseNumber(TextBox b, double fallback) =>
		double.TryParse(b.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : fallback;

	void OnSoundToLightClosed(object? sender, EventArgs e) {
		s2lWindow = null;
	}

	internal static TextBlock Hint(string t, double top = 0) =>
		new TextBlock { Text = t, Foreground = DlgMuted, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, top, 0, 0) };

	/// <summary>
	/// Returns "" when the property is missing or JSON null; a non-string value makes GetString
	/// throw.
	/// </summary>
	static string JsonString(string k, JsonElement j) =>
		j.TryGetProperty(k, out JsonElement v) ? v.GetString() ?? "" : "";

	void OnFirstRender(object? sender, EventArgs e) {
		double secs = SplashWindow.Dismiss(this);
		AppLog.Info("app", Loc.T("DorviVex {0} prêt en {1:0.0} s", "2026.296", secs));
	}

	void OnStatsTick(object? sender, EventArgs e) {
		RefreshStats();
		if (callboardServer != null) PushCallboardState();
		UpdatePrompterVoice();
		FirstStepsTick();
	}

	/// <summary>
	/// Stopping first makes the timer one-shot, so each Start produces a single Recompile.
	/// </summary>
	void OnRecompileTick(object? sender, EventArgs e) {
		recompileTimer.Stop();
		Recompile();
	}

	void OnPlayheadTick(object? sender, EventArgs e) {
		UpdatePlayhead();
	}

	void OnLoaded(object? sender, RoutedEventArgs e) {
		RestorePendingFloats();
		InitUiMode();
		LicenseMenuItem.Visibility = Visibility.Collapsed;
		StartMcpIfEnabled();
		// ApplicationIdle defers recovery and welcome prompts until queued layout and rendering
		// work has been processed.
		Dispatcher.BeginInvoke(new Action(() => {
			OfferRecovery();
			MaybeWelcome();
		}), DispatcherPriority.ApplicationIdle);
	}

	/// <summary>
	/// Asks to quit unless shuttingDown is already set, then offers to save; either refusal cancels
	/// the close. Only after both confirmations are state written out.
	/// </summary>
	void OnClosing(object? sender, CancelEventArgs e) {
		string question = ShowtimeActive
			? Loc.T("Un spectacle est EN COURS.\n\nQuitter DorviVex malgré tout ?")
			: Loc.T("Quitter DorviVex ?");
		MessageBoxImage icon = ShowtimeActive ? MessageBoxImage.Warning : MessageBoxImage.Question;
		if (!shuttingDown && MessageBox.Show(question, "DorviVex", MessageBoxButton.YesNo, icon) != MessageBoxResult.Yes) {
			e.Cancel = true;
			return;
		}
		if (!ConfirmSaveIfDirty()) {
			e.Cancel = true;
			return;
		}
		// A pending manual-save timer is fired immediately so its save is not lost on exit.
		if (manualSaveTimer?.IsEnabled ?? false) OnManualSaveTick(null, EventArgs.Empty);
		// Set before saving, so a later Closing skips the quit question.
		shuttingDown = true;
		SaveLayout();
		ClearRecovery();
		SaveUsageOnExit();
		// Settings are not written when importRestart is set.
		if (!importRestart) SaveSettings();
	}

	/// <summary>
	/// Each service is null-conditional because any of them may never have been created.
	/// </summary>
	void OnClosed(object? sender, EventArgs e) {
		engine?.Dispose();
		audioSink?.Dispose();
		mediaWatcher?.Dispose();
		ppipServer?.Dispose();
		prompterVoice?.Dispose();
		callboardServer?.Dispose();
		robotHub?.Dispose();
		speechCue?.Dispose();
	}

	/// <summary>
	/// Relative paths are resolved against the process's current directory.
	/// </summary>
	internal static string FullPathOrEmpty(string p) => string.IsNullOrEmpty(p) ? "" : System.IO.Path.GetFullPath(p);

	/// <summary>
	/// Watcher events arrive off the UI thread; restarting the timer on the dispatcher collapses a
	/// burst of changes into one refresh after the last event.
	/// </summary>
	void OnMediaChanged(object sender, FileSystemEventArgs e) {
		Dispatcher.BeginInvoke(new Action(() => {
			mediaRefreshTimer.Stop();
			mediaRefreshTimer.Start();
		}));
	}

	void CopyBeamTo(GroupState? gs, List<GroupState> groups) {
		if (gs is null) return;
		RingColour.CopyBeam(patch, RingContext(groups), gs, globalRgb);
	}

	/// <summary>
	/// First case-insensitive match, or null.
	/// </summary>
	GroupState? FindGroup(string id, List<GroupState> groups) =>
		groups.FirstOrDefault(x => string.Equals(x.Group, id, StringComparison.OrdinalIgnoreCase));

	/// <summary>
	/// Scale then offset: with simOx 20, simScale 10 and mx 3, x is 50. ModelToCanvas below
	/// computes the same thing.
	/// </summary>
	Point SimToCanvas(double mx, double my) => new Point(simOx + mx * simScale, simOy + my * simScale);

	/// <summary>
	/// Size is at least 1 so zero-width strips stay visible; both elements ignore hit tests so
	/// clicks reach what lies beneath. The caption sits 3,1 inside the top-left corner in
	/// half-transparent white.
	/// </summary>
	void AddStripOutline(double x, double y, double sw, double sh, string label, Brush stripFill, Brush stripEdge) {
		var outline = new Rectangle {
			Width = Math.Max(1, sw),
			Height = Math.Max(1, sh),
			Fill = stripFill,
			Stroke = stripEdge,
			StrokeThickness = 1,
			StrokeDashArray = new DoubleCollection { 3, 3 },
			IsHitTestVisible = false,
		};
		Canvas.SetLeft(outline, x);
		Canvas.SetTop(outline, y);
		SimCanvas.Children.Add(outline);
		var caption = new TextBlock {
			Text = label,
			FontSize = 9,
			IsHitTestVisible = false,
			Foreground = new SolidColorBrush(Color.FromArgb(128, 255, 255, 255)),
		};
		Canvas.SetLeft(caption, x + 3);
		Canvas.SetTop(caption, y + 1);
		SimCanvas.Children.Add(caption);
	}

	Point ModelToCanvas(double mx, double my) => new Point(simOx + mx * simScale, simOy + my * simScale);

	Point ToCanvas(double mx, double my) => ModelToCanvas(mx, my);

	/// <summary>
	/// Compares by reference identity, not value equality.
	/// </summary>
	bool IsEditingKey(TrajectoryKey k) => ReferenceEquals(k.State, editingEffect?.Scene);

	internal static TextBox NumberBox(string t, double w) =>
		new TextBox { Text = t, Width = w, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };

	/// <summary>
	/// Negative values fall back; "0" is accepted.
	/// </summary>
	internal static double ParseNonNegative(TextBox b, double fallback) =>
		double.TryParse(b.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) && v >= 0 ? v : fallback;

	void OnLicenseMenu(object sender, RoutedEventArgs e) {
		OnLicense(sender, e);
	}

	bool HasManualFixtures() => patch?.Venue.Fixtures.Any(f => f.Manual) ?? false;

	IReadOnlyList<string> RobotNames() => patch?.Venue.Robots.Select(r => r.Name).ToList() ?? new List<string>();

	/// <summary>
	/// Combines the coarse channel with its fine channel, the first whose FineFor points at the
	/// coarse index. For example, coarse 128 and fine 0 give 32768/65535 ≈ 0.5, and 255/255 give
	/// 1.0. Without a fine channel the low byte is 0; a missing preset returns 0.5.
	/// </summary>
	double ReadFraction16(string preset, FixtureMode mode, PatchedFixture fx, int baseAddr) {
		int coarse = mode.IndexByPreset(preset);
		if (coarse < 0) return 0.5;
		int fine = -1;
		for (int i = 0; i < mode.Channels.Count; i++) {
			if (mode.Channels[i].FineFor == coarse) {
				fine = i;
				break;
			}
		}
		int hi = engine.Peek(fx.Universe, baseAddr + coarse) << 8;
		int lo = fine < 0 ? 0 : engine.Peek(fx.Universe, baseAddr + fine);
		return (hi | lo) / 65535.0;
	}

	/// <summary>
	/// Positional record; Showtime and WaitUntilUtc are optional constructor parameters.
	/// </summary>
	private sealed record RecoveryState(string ShowPath, int Step, double Sec, bool Paused, DateTime Utc, string Version, bool Showtime = false, DateTime? WaitUntilUtc = null);

	private sealed partial record FocusSnapshot(GridLength[] Lens, double[] Mins, Visibility[] Splitters);
}
