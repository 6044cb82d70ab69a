/*
 * Draws the venue plan and edits it with the pointer. DrawPlan fits the room into the plan control
 * and then paints the room, background image, stage, grid, fixture dots, aim lines, handles and
 * the rubber band. The pointer handlers turn a press into a fixture drag, an aim-handle drag or a
 * band selection. The shared fields scale, ox and oy map room units to pixels and are recomputed
 * on every paint, so hit-tests and aiming use the geometry of the last drawn frame. Category
 * filtering lives in hiddenCats, and every change to it flows through FilterChanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Qlc;
using DorviVex.Core.Render;

namespace DorviVex.Mac;

public sealed partial class VenueEditorWindow : Window
{
	/// <summary>
	/// Rebuilds the filter panel from scratch: an All/None button row, then one checkbox per
	/// category from AllCats, checked when not hidden and tinted with the category colour. The
	/// buttons rebuild the panel so every checkbox shows the new state, while a single checkbox
	/// only edits hiddenCats and refreshes.
	/// </summary>
	private void BuildCatPanel()
	{
		catPanel.Children.Clear();
		var all = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6), Spacing = 6 };
		var bAll = new Button { Content = Loc.T("Tout"), Padding = new Thickness(12, 2, 12, 2) };
		var bNone = new Button { Content = Loc.T("Rien"), Padding = new Thickness(12, 2, 12, 2) };
		bAll.Click += (_, _) => { hiddenCats.Clear(); BuildCatPanel(); FilterChanged(); };
		bNone.Click += (_, _) => { foreach (var c in AllCats()) hiddenCats.Add(c); BuildCatPanel(); FilterChanged(); };
		all.Children.Add(bAll);
		all.Children.Add(bNone);
		catPanel.Children.Add(all);
		foreach (var c in AllCats())
		{
			var cat = c;
			// IsChecked is set before the handler is attached, so building the panel never fires
			// FilterChanged.
			var cb = new CheckBox { Content = Loc.T(cat), IsChecked = !hiddenCats.Contains(cat), Margin = new Thickness(0, 2, 0, 2), Foreground = new SolidColorBrush(VenueUi.CategoryColor(cat)) };
			cb.IsCheckedChanged += (_, _) => { if (cb.IsChecked == true) hiddenCats.Remove(cat); else hiddenCats.Add(cat); FilterChanged(); };
			catPanel.Children.Add(cb);
		}
		UpdateCatToggle();
	}

	private void FilterChanged()
	{
		UpdateCatToggle();
		RebuildList();
		Redraw();
	}

	private void UpdateCatToggle()
	{
		catToggle.Content = hiddenCats.Count == 0 ? Loc.T("Afficher ▾") : Loc.T("Afficher ({0} masquées) ▾", hiddenCats.Count);
	}

	/// <summary>
	/// Lets the user pick one background image. A cancelled picker, or a file with no local path,
	/// changes nothing.
	/// </summary>
	private async Task PickPlan()
	{
		var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
		{
			Title = Loc.T("Plan de fond de la salle"),
			AllowMultiple = false,
			SuggestedStartLocation = await UserData.PickerStart(StorageProvider, venueDir),
			FileTypeFilter = [new FilePickerFileType("Images") { Patterns = ["*.png", "*.jpg", "*.jpeg", "*.bmp", "*.gif"] }, FilePickerFileTypes.All]
		});
		if (files.Count == 0 || files[0].TryGetLocalPath() is not { } path) return;
		var full = Path.GetFullPath(path);
		var rel = Path.GetRelativePath(venueDir, full);
		// A file under venueDir is stored relative to it, for example venueDir /v and file
		// /v/img/p.png give img/p.png. A path that climbs out with ".." or lies on another root is
		// kept absolute.
		venue.PlanImage = rel.StartsWith("..") || Path.IsPathRooted(rel) ? full : rel;
		planLabel.Text = venue.PlanImage;
		Touch();
		Redraw();
	}

	/// <summary>
	/// Matches list items by reference on Tag. If no item holds this fixture, the selection is left
	/// unchanged.
	/// </summary>
	private void SelectInList(PatchedFixture f)
	{
		foreach (ListBoxItem item in ListItems)
		{
			if (ReferenceEquals(item.Tag, f))
			{
				list.SelectedItem = item;
				list.ScrollIntoView(item);
				return;
			}
		}
	}

	private IEnumerable<ListBoxItem> ListItems => list.Items.OfType<ListBoxItem>();

	/// <summary>
	/// Refills the list in venue order with the fixtures of the shown categories (the current one
	/// always stays), and marks the current fixture again without firing the selection handler.
	/// </summary>
	private void RebuildList()
	{
		var was = loading;
		loading = true;
		list.Items.Clear();
		foreach (var f in venue.Fixtures)
		{
			if (!ReferenceEquals(f, cur) && hiddenCats.Contains(VenueUi.CategoryOf(f, defs.GetValueOrDefault(f.Definition)))) continue;
			var item = new ListBoxItem { Content = ItemText(f), Tag = f };
			list.Items.Add(item);
			if (ReferenceEquals(f, cur)) list.SelectedItem = item;
		}
		loading = was;
	}

	private void RefreshListItem(PatchedFixture f)
	{
		foreach (var item in ListItems)
			if (ReferenceEquals(item.Tag, f)) item.Content = ItemText(f);
	}

	/// <summary>
	/// List line: universe.address, name, then the same marks as the plan's tooltip (out of order,
	/// invisible, without direction).
	/// </summary>
	private static string ItemText(PatchedFixture f)
		=> $"{f.Universe + 1}.{f.Address,-3}  {f.Name}" + (f.OutOfOrder ? "  ⛔" : "") + (f.Invisible ? "  ∅" : "") + (f.NoDirection ? "  ◌" : "");

	/// <summary>Categories of the venue's fixtures, once each, in name order.</summary>
	private List<string> AllCats() => venue.Fixtures.Select(f => VenueUi.CategoryOf(f, defs.GetValueOrDefault(f.Definition)))
		.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(c => c, StringComparer.OrdinalIgnoreCase).ToList();

	private void Redraw() => plan.InvalidateVisual();

	private static IBrush B(byte a, byte r, byte g, byte b) => new SolidColorBrush(Color.FromArgb(a, r, g, b));

	private static IPen Pn(IBrush b, double t, double[]? dash = null) => new Pen(b, t, dash == null ? null : new DashStyle(dash, 0), PenLineCap.Flat, PenLineJoin.Round, 10);

	private static FormattedText Text(string s, double size, IBrush brush) => new(s, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Typeface.Default, size, brush);

	/// <summary>
	/// Gives a fixture's screen point and its selection state, and returns false when the dot is
	/// neither drawn nor hit-tested. Fixtures with fewer than two position values sit at the room
	/// centre. Selected fixtures always show, even when their category is hidden or they are marked
	/// Invisible.
	/// </summary>
	private bool Placed(PatchedFixture f, out double sx, out double sy, out bool sel)
	{
		var pos = f.Position is { Length: >= 2 } p ? p : new[] { RoomW / 2, RoomD / 2, 0d };
		sx = ox + pos[0] * scale;
		sy = oy + pos[1] * scale;
		sel = ReferenceEquals(f, cur) || (multi.Count > 1 && multi.Contains(f));
		var cat = VenueUi.CategoryOf(f, defs.GetValueOrDefault(f.Definition));
		if (!sel && hiddenCats.Contains(cat)) return false;
		if (!sel && f.Invisible) return false;
		return true;
	}

	private void DrawPlan(DrawingContext ctx, Rect bounds)
	{
		// Falls back to 400×500 before layout has given the control a size.
		var w = bounds.Width > 0 ? bounds.Width : 400;
		var h = bounds.Height > 0 ? bounds.Height : 500;
		// Keeps a 12-pixel margin on each side and uses the smaller ratio to keep the aspect. For
		// example, an 824×524 control with a 20×10 room gives min(40, 50) = 40, ox = 12 and oy =
		// 62.
		scale = Math.Max(0.1, Math.Min((w - 24) / RoomW, (h - 24) / RoomD));
		ox = (w - RoomW * scale) / 2;
		oy = (h - RoomD * scale) / 2;
		var room = new Rect(ox, oy, Math.Max(0, RoomW * scale), Math.Max(0, RoomD * scale));
		ctx.DrawRectangle(B(255, 32, 32, 38), Pn(B(255, 58, 58, 68), 1), room, 3, 3);
		var img = VenueUi.LoadPlan(venueDir, venue.PlanImage);
		if (img is not null)
		{
			// The opacity is clamped to at least 0.05, so a loaded image never vanishes
			// completely.
			using (ctx.PushOpacity(Math.Clamp(venue.PlanOpacity, 0.05, 1.0)))
				ctx.DrawImage(img, new Rect(img.Size), room);
		}
		var stage = StageSpan();
		// StageSpan's X is the stage's left edge and Z its width. The stage depth is clipped to
		// the room, and the fill turns translucent when an image lies beneath.
		ctx.DrawRectangle(img is not null ? B(70, 96, 96, 144) : B(255, 42, 42, 56), Pn(B(255, 68, 68, 85), 1), new Rect(ox + stage.X * scale, oy, Math.Max(0, stage.Z * scale), Math.Max(0, Math.Min(RoomD, venue.StageDepth) * scale)), 3, 3);
		ctx.DrawText(Text(Loc.T("scène"), 10, Muted), new Point(ox + stage.X * scale + 4, oy + 2));
		ctx.DrawText(Text(Loc.T("salle"), 10, Muted), new Point(ox + 4, oy + venue.StageDepth * scale + 2));
		var grid = Pn(B(26, 255, 255, 255), 1);
		var snap = Pn(B(52, 255, 255, 255), 1);
		// A step of zero or less falls back to 1, and the grid is skipped when its lines would be
		// under 4 pixels apart.
		var step = gridStep > 0 ? gridStep : 1.0;
		if (step * scale >= 4)
		{
			for (var x = step; x < RoomW; x += step)
			{
				// Lines on whole-number coordinates are drawn brighter. The 1e-6 tolerance absorbs
				// drift from repeated addition, for example step 0.1 summed ten times.
				var snapped = Math.Abs(x - Math.Round(x)) < 1e-6;
				ctx.DrawLine(snapped ? snap : grid, new Point(ox + x * scale, oy), new Point(ox + x * scale, oy + RoomD * scale));
			}
			for (var y = step; y < RoomD; y += step)
			{
				var snapped = Math.Abs(y - Math.Round(y)) < 1e-6;
				ctx.DrawLine(snapped ? snap : grid, new Point(ox, oy + y * scale), new Point(ox + RoomW * scale, oy + y * scale));
			}
		}
		// Dots are collected first so that aim lines are drawn below them, followed by the warning
		// rings, the dots, the labels and the handles in separate layers.
		var placed = new List<(PatchedFixture f, double sx, double sy, double rad, bool sel, bool isPos, Color col)>();
		var aims = new List<(double ex, double ey, bool sel)>();
		var rwarn = Pn(Warn, 2, [3, 2]);
		foreach (var f in venue.Fixtures)
		{
			if (!Placed(f, out var sx, out var sy, out var sel)) continue;
			var isPos = f.Position is { Length: >= 2 };
			defs.TryGetValue(f.Definition, out var def);
			var col = VenueUi.CategoryColor(VenueUi.CategoryOf(f, def));
			var rad = sel ? 9.0 : 6.0;
			placed.Add((f, sx, sy, rad, sel, isPos, col));
			if (!isPos || f.OutOfOrder || f.NoDirection || f.Invisible) continue;
			var hasAim = FixtureAim.HasOrientation(f);
			var arrow = B(sel ? (byte)235 : (byte)95, 255, 200, 107);
			// Movers get a fixed arrow that reaches 14 pixels past the dot's edge along their yaw.
			// Other fixtures get a line to their impact point, dashed when they have no explicit
			// orientation and drawn only when they are oriented or selected.
			if (IsMover(def))
			{
				var (dx, dy, _) = FixtureAim.Direction(FixtureAim.YawOf(f), 0);
				const double len = 14;
				var far = Pn(arrow, sel ? 2 : 1);
				ctx.DrawLine(far, new Point(sx, sy), new Point(sx + dx * (rad + len), sy + dy * (rad + len)));
			}
			else if (hasAim || sel)
			{
				var far = Pn(arrow, sel ? 2 : 1, hasAim ? null : [3, 3]);
				var imp = AimImpact(f);
				var ex = ox + imp.X * scale;
				var ey = oy + imp.Y * scale;
				ctx.DrawLine(far, new Point(sx, sy), new Point(ex, ey));
				// Only selected fixtures get a diamond handle, and AimHandleAt tests the same
				// points.
				if (sel) aims.Add((ex, ey, hasAim));
			}
		}
		foreach (var (f, sx, sy, rad, _, _, _) in placed)
			if (overlapIds.Contains(f.Id))
				ctx.DrawEllipse(null, rwarn, new Point(sx, sy), rad + 5, rad + 5);
		// The first pass draws unselected dots and the second draws selected ones, so selected
		// dots always sit on top.
		for (int pass = 0; pass < 2; pass++)
		{
			foreach (var (f, sx, sy, rad, sel, isPos, col) in placed.Where(x => x.sel == (pass == 1)))
			{
				using (ctx.PushOpacity(f.OutOfOrder || f.Invisible ? 0.3 : 1.0))
				{
					var fill = B(isPos ? (byte)220 : (byte)90, col.R, col.G, col.B);
					// A dashed outline and faint fill mark fixtures that have no stored position
					// and sit at the default centre.
					var stroke = sel ? Pn(Brushes.Orange, 3, isPos ? null : [2, 2]) : Pn(B(160, 0, 0, 0), 1, isPos ? null : [2, 2]);
					ctx.DrawEllipse(fill, stroke, new Point(sx, sy), rad, rad);
				}
			}
		}
		foreach (var (f, sx, sy, rad, sel, _, _) in placed)
			if (sel || scale > 60)
				ctx.DrawText(Text(f.Name, 10, sel ? Brushes.Orange : Muted), new Point(sx + rad + 2, sy - 7));
		foreach (var (ex, ey, hasAim) in aims)
		{
			var geo = new PolylineGeometry([new Point(ex, ey - 6), new Point(ex + 6, ey), new Point(ex, ey + 6), new Point(ex - 6, ey)], true);
			ctx.DrawGeometry(B(hasAim ? (byte)235 : (byte)110, 255, 200, 107), Pn(B(200, 0, 0, 0), 1), geo);
		}
		// Normalize keeps the band valid when it is dragged up or to the left.
		if (bandStart is { } bs && bandEnd is { } be)
			ctx.DrawRectangle(B(30, 138, 180, 255), Pn(B(220, 138, 180, 255), 1, [3, 2]), new Rect(bs, be).Normalize());
	}

	/// <summary>
	/// A multi holding a single fixture is ignored in favour of cur.
	/// </summary>
	private IEnumerable<PatchedFixture> Selection() => multi.Count > 1 ? multi : (cur is null ? Enumerable.Empty<PatchedFixture>() : [cur]);

	/// <summary>
	/// Hits count within 1.5 pixels beyond the drawn radius. A selected dot beats an unselected
	/// one, and among dots of the same kind the later one in venue.Fixtures wins, which matches
	/// which dot is drawn on top.
	/// </summary>
	private PatchedFixture? DotAt(Point p)
	{
		PatchedFixture? dot = null;
		var dotSel = false;
		foreach (var f in venue.Fixtures)
		{
			if (!Placed(f, out var sx, out var sy, out var sel)) continue;
			var rr = (sel ? 9.0 : 6.0) + 1.5;
			if ((p.X - sx) * (p.X - sx) + (p.Y - sy) * (p.Y - sy) > rr * rr) continue;
			if (dot is null || sel || !dotSel)
			{
				dot = f;
				dotSel = sel;
			}
		}
		return dot;
	}

	/// <summary>
	/// Uses the same exclusions as the aim lines in DrawPlan and a 10-pixel square around each
	/// impact point; the first match wins.
	/// </summary>
	private PatchedFixture? AimHandleAt(Point p)
	{
		foreach (var f in Selection())
		{
			if (f.Position is not { Length: >= 2 } || f.OutOfOrder || f.NoDirection || f.Invisible || IsMover(defs.GetValueOrDefault(f.Definition))) continue;
			var impact = AimImpact(f);
			if (Math.Abs(p.X - (ox + impact.X * scale)) <= 10 && Math.Abs(p.Y - (oy + impact.Y * scale)) <= 10) return f;
		}
		return null;
	}

	/// <summary>
	/// The screen point is clamped into the room. The target height is StageHeight when the point
	/// falls on the stage footprint, and 0 otherwise. For example, with StageDepth 4 and a stage at
	/// X 2 of width 6, the point (5, 3) aims at stage height. The aim boxes refresh only for cur.
	/// </summary>
	private void AimAtPlanPoint(PatchedFixture f, Point p)
	{
		var tx = Math.Clamp((p.X - ox) / scale, 0, RoomW);
		var ty = Math.Clamp((p.Y - oy) / scale, 0, RoomD);
		var stage = StageSpan();
		var tz = ty <= venue.StageDepth && tx >= stage.X && tx <= stage.X + stage.Z ? venue.StageHeight : 0;
		var (yaw, pitch) = FixtureAim.AimAt(PosOf(f), tx, ty, tz, FixtureAim.YawOf(f));
		FixtureAim.SetOrientation(f, yaw, pitch);
		if (ReferenceEquals(f, cur))
		{
			FillAimBoxes(f);
			UpdateAimHint();
		}
		Touch();
		Redraw();
	}

	/// <summary>
	/// Pressing a member of a multi-selection keeps the group and snapshots each positioned
	/// member's start in dragStart. Otherwise the pressed fixture is selected through the list.
	/// dragOffset keeps the dot from jumping to the cursor, and capture keeps moves arriving
	/// outside the control.
	/// </summary>
	private void OnDotDown(PatchedFixture f, Point p, IPointer pointer)
	{
		if (!(multi.Count > 1 && multi.Contains(f))) SelectInList(f);
		dragFx = f;
		var pos = f.Position is { Length: >= 2 } pp ? pp : new[] { RoomW / 2, RoomD / 2, 0d };
		dragOffset = new Point(p.X - (ox + pos[0] * scale), p.Y - (oy + pos[1] * scale));
		dragOrigin = p;
		dragStart.Clear();
		if (multi.Count > 1 && multi.Contains(f))
			foreach (var m in multi)
				if (m.Position is { Length: >= 2 } mp) dragStart[m] = (mp[0], mp[1]);
		pointer.Capture(plan);
	}

	/// <summary>
	/// Only the left button is handled. The press goes to a dot first, then to an aim handle, and
	/// otherwise starts a rubber band.
	/// </summary>
	private void OnPlanDown(object? sender, PointerPressedEventArgs e)
	{
		if (!e.GetCurrentPoint(plan).Properties.IsLeftButtonPressed) return;
		var p = e.GetPosition(plan);
		e.Handled = true;
		if (DotAt(p) is { } hit)
		{
			OnDotDown(hit, p, e.Pointer);
			return;
		}
		if (AimHandleAt(p) is { } ch)
		{
			aimFx = ch;
			e.Pointer.Capture(plan);
			return;
		}
		bandStart = bandEnd = p;
		e.Pointer.Capture(plan);
	}

	/// <summary>
	/// Ends any drag or aim gesture. A band smaller than 4 pixels in both directions counts as a
	/// click and leaves the selection untouched.
	/// </summary>
	private void OnPlanUp(object? sender, PointerReleasedEventArgs e)
	{
		dragFx = null;
		aimFx = null;
		dragStart.Clear();
		e.Pointer.Capture(null);
		if (bandStart is not { } s) return;
		var e2 = e.GetPosition(plan);
		var r = new Rect(s, e2).Normalize();
		bandStart = bandEnd = null;
		Redraw();
		if (r.Width < 4 && r.Height < 4) return;
		var hits = new List<PatchedFixture>();
		foreach (var f in venue.Fixtures)
		{
			// The band picks only fixtures with a stored position in visible categories, and it
			// includes those marked Invisible.
			if (f.Position is not { Length: >= 2 } p || hiddenCats.Contains(VenueUi.CategoryOf(f, defs.GetValueOrDefault(f.Definition)))) continue;
			var sx = ox + p[0] * scale;
			var sy = oy + p[1] * scale;
			if (r.Contains(new Point(sx, sy))) hits.Add(f);
		}
		if (hits.Count == 0) return;
		// loading stays true while the list's selected items are rewritten, and it is reset before
		// multi and Select run.
		loading = true;
		list.SelectedItems?.Clear();
		Avalonia.Controls.ListBoxItem? first = null;
		foreach (Avalonia.Controls.ListBoxItem item in ListItems)
		{
			if (item.Tag is not PatchedFixture f || !hits.Contains(f)) continue;
			list.SelectedItems?.Add(item);
			first = item;
		}
		loading = false;
		multi.Clear();
		multi.AddRange(hits);
		// first ends up holding the last matching item in list order.
		if (first is not null) Select(first.Tag as PatchedFixture);
		UpdateStatus();
		Redraw();
	}

	/// <summary>
	/// Missing components default to the room centre and a height of 3.0.
	/// </summary>
	private double[] PosOf(PatchedFixture f) => [f.Position is { Length: >= 1 } ? f.Position[0] : RoomW / 2, f.Position is { Length: >= 2 } ? f.Position[1] : RoomD / 2, f.Position is { Length: >= 3 } ? f.Position[2] : 3.0];

	private (double X, double Y, double Z) AimImpact(PatchedFixture f)
	{
		var stage = StageSpan();
		return FixtureAim.Impact(f, PosOf(f), RoomW, RoomD, RoomH, stage.X, stage.Z, venue.StageDepth, venue.StageHeight);
	}

	/// <summary>
	/// Turns the implicit aim, the impact point that was drawn, into an explicit yaw and pitch. It
	/// does nothing when an orientation already exists.
	/// </summary>
	private void EnsureExplicitAim(PatchedFixture f)
	{
		if (FixtureAim.HasOrientation(f)) return;
		var pos = PosOf(f);
		var impact = AimImpact(f);
		var (yaw, pitch) = FixtureAim.AimAt(pos, impact.X, impact.Y, impact.Z, 0);
		FixtureAim.SetOrientation(f, yaw, pitch);
	}

	/// <summary>
	/// Shows yaw and pitch with one decimal in invariant culture, deriving them from the impact
	/// point when no orientation exists. loading is saved and restored rather than cleared, so a
	/// call made during a load does not end that load early.
	/// </summary>
	private void FillAimBoxes(PatchedFixture f)
	{
		var was = loading;
		loading = true;
		double yaw, pitch;
		if (FixtureAim.HasOrientation(f))
		{
			yaw = FixtureAim.YawOf(f);
			pitch = FixtureAim.PitchOf(f);
		}
		else
		{
			var impact = AimImpact(f);
			(yaw, pitch) = FixtureAim.AimAt(PosOf(f), impact.X, impact.Y, impact.Z, 0);
		}
		yawBox.Text = yaw.ToString("0.#", CultureInfo.InvariantCulture);
		pitchBox.Text = pitch.ToString("0.#", CultureInfo.InvariantCulture);
		loading = was;
	}
}
