// Éditeur de salle + patch.
#pragma warning disable CS8632, CA1416
#nullable enable

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using DorviVex.App;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Qlc;

namespace DorviVex.Mac;

public sealed partial class VenueEditorWindow : Window
{
	private readonly Dictionary<PatchedFixture, (double x, double y)> dragStart = new();
	private double ox, oy, scale = 1.0;

	private Venue venue;
	private readonly string venueDir;
	private readonly Dictionary<string, QlcFixtureDef> defs;
	private readonly Func<Venue, Task<bool>> apply;
	private readonly Action? definitionsChanged;
	private readonly Func<Venue, List<UniverseRoute>>? routesFor;
	private Avalonia.Controls.TextBox? univTotalBox;
	/// <summary>
	/// Each room dimension reads its slot of RoomSize and falls back to 12, 18 or 6 when the array
	/// is too short to hold that slot.
	/// </summary>
	private double RoomW => venue.RoomSize.Length > 0 ? venue.RoomSize[0] : 12.0;
	private double RoomD => venue.RoomSize.Length > 1 ? venue.RoomSize[1] : 18.0;
	private double RoomH => venue.RoomSize.Length > 2 ? venue.RoomSize[2] : 6.0;
	private bool loading;
	private bool dirty;
	public string? EditedPath { get; init; }
	private bool closingConfirmed;
	/// <summary>
	/// Categories compare without regard to case, so names from initiallyHidden that differ only in
	/// case collapse into one entry.
	/// </summary>
	private readonly HashSet<string> hiddenCats = new(StringComparer.OrdinalIgnoreCase);
	private readonly StackPanel catPanel = new();
	private readonly Button catToggle = new();
	private PatchedFixture? cur, dragFx, aimFx;
	private readonly TextBlock planLabel = new();
	private readonly Slider planOpacity = new();
	private readonly List<PatchedFixture> multi = new();
	private HashSet<string> overlapIds = new(StringComparer.OrdinalIgnoreCase);
	private Point dragOrigin;
	private Point? bandStart, bandEnd;
	private Point dragOffset;
	private long lastTouchTicks;
	private bool restoring;
	// Undo/redo.
	private readonly List<Venue> undoStack = new(), redoStack = new();
	/// <summary>
	/// Kept beside the working venue; the constructor sets it to a clone taken after RoomSize has
	/// been padded, so both start identical.
	/// </summary>
	private Venue committed = new();
	private Button? undoBtn, redoBtn;
	private string? lastTip;

	private readonly ListBox list = new();
	private readonly EditorPlan plan = new();

	private readonly Avalonia.Controls.TextBlock status = new();
	private readonly Avalonia.Controls.TextBox idBox = new(), nameBox = new(), univBox = new(), addrBox = new();
	private readonly Avalonia.Controls.TextBox xBox = new(), yBox = new(), zBox = new(), yawBox = new(), pitchBox = new();
	private readonly Avalonia.Controls.ComboBox defBox = new(), modeBox = new(), holdBox = new();
	private readonly Avalonia.Controls.CheckBox brokenBox = new(), uprightBox = new(), noDirBox = new(), invisibleBox = new();
	private readonly Avalonia.Controls.Button deduceBtn = new();
	private readonly Avalonia.Controls.TextBlock aimHint = new();
	private readonly Avalonia.Controls.TextBox lumBox = new(), photoDistBox = new();
	private readonly Avalonia.Controls.TextBox wideDegBox = new(), wideLuxBox = new();
	private readonly Avalonia.Controls.TextBox narrowDegBox = new(), narrowLuxBox = new();
	private readonly Avalonia.Controls.TextBlock lumHint = new();

	// Salle + radeau
	private readonly Avalonia.Controls.TextBox roomWBox = new(), roomDBox = new(), roomHBox = new(), stageDBox = new();
	private readonly Avalonia.Controls.Button saveBtn = new();

	public VenueEditorWindow(Venue source, string venueDirectory, IReadOnlyDictionary<string, QlcFixtureDef> definitions,
		IEnumerable<string> initiallyHidden, Func<Venue, Task<bool>> onApply,
		Func<Venue, List<UniverseRoute>>? routesFor = null, Action? definitionsChanged = null)
	{
		this.routesFor = routesFor;
		this.definitionsChanged = definitionsChanged;
		// Edits go to the value JsonStore.Clone returns, not to source, and that value is what the
		// rest of the window changes.
		venue = JsonStore.Clone(source);
		// Pads RoomSize to three values, keeping the entries already present: for example [10]
		// becomes [10, 18, 6], and an empty array becomes [12, 18, 6].
		if (venue.RoomSize.Length < 3)
			venue.RoomSize = new[] { RoomW, RoomD, 6.0 };
		committed = JsonStore.Clone(venue);
		venueDir = venueDirectory;
		// The definitions are rebuilt with a case-insensitive comparer whatever comparer the
		// caller used; keys differing only in case make this constructor throw ArgumentException.
		defs = new Dictionary<string, QlcFixtureDef>(definitions, StringComparer.OrdinalIgnoreCase);
		apply = onApply;
		foreach (var c in initiallyHidden)
			hiddenCats.Add(c);

		Title = Loc.T("DorviVex {0} — Salle : {1}", AppInfo.Version, venue.Name);
		Width = 1180;
		Height = 720;
		Background = VenueUi.WindowBg;
		Content = BuildUi();
		RebuildList();
		// An empty list has no row to select, so Select is called with null instead.
		if (list.ItemCount > 0)
			list.SelectedIndex = 0;
		else
			Select(null);
		UpdateStatus();

		// The prompt runs only while there are unsaved edits and the close has not already been
		// confirmed.
		Closing += async (_, e) =>
		{
			if (!dirty || closingConfirmed)
				return;
			// Cancel must be set before the first await, because the handler hands control back at
			// that await and the close would otherwise go ahead.
			e.Cancel = true;
			var answer = await MacDialogs.Ask3(this,
				Loc.T("Modifications de la salle non enregistrées. Enregistrer ?"),
				Loc.T("DorviVex — Salle"), MacIcon.Question);
			// A null answer keeps the window open; true saves first and stays open if Save returns
			// false; false closes and drops the edits.
			if (answer == null)
				return;
			if (answer == true && !await Save())
				return;
			// Set before the second Close so that call gets past the guard above instead of
			// prompting again.
			closingConfirmed = true;
			Close();
		};

		KeyDown += (_, e) =>
		{
			// Keys that a focused control has already handled are left alone.
			if (e.Handled)
				return;
			// Accepts either Control or Meta, so both Ctrl and Cmd chords reach undo and redo.
			if (!e.KeyModifiers.HasFlag(KeyModifiers.Control) && !e.KeyModifiers.HasFlag(KeyModifiers.Meta))
				return;
			bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
			if (e.Key == Key.Z && !shift)
			{
				Undo();
				e.Handled = true;
				return;
			}
			// Redo answers both Ctrl+Y and Ctrl+Shift+Z; the undo check above skips Z when Shift
			// is held, so that chord comes here.
			if (e.Key == Key.Y || (e.Key == Key.Z && shift))
			{
				Redo();
				e.Handled = true;
			}
		};
	}
}
