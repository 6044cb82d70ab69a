using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using DorviVex.Core;

namespace DorviVex.App;

/// First-run onboarding: six short gestures, each with a live check-off. The
/// checks are computed from the user's real choices (no flag file). Each row has a
/// "How?" bubble that points at the exact control to use.
public sealed class FirstStepsWindow : Window
{
	static readonly Brush Done = new SolidColorBrush(
		System.Windows.Media.Color.FromRgb(0x34, 0xE1, 0xFF));

	readonly IReadOnlyList<Step> steps;
	readonly Func<string, bool> isDone;
	readonly Dictionary<string, (TextBlock box, TextBlock text)> rows = new();
	readonly TextBlock footer = new()
	{
		TextWrapping = System.Windows.TextWrapping.Wrap,
		Margin = new Thickness(0, 10, 0, 0),
		Foreground = DmxUi.Muted,
	};
	Popup bubble;

	public sealed record Step(string Key, string Title, string How,
		Func<FrameworkElement> Target);

	public FirstStepsWindow(IReadOnlyList<Step> steps, Func<string, bool> isDone)
	{
		this.steps = steps;
		this.isDone = isDone;
		DmxUi.Dress(this, Loc.T("Premiers pas"), MainWindow.AppIcon);
		Width = 380; SizeToContent = SizeToContent.Height;
		ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false;

		var panel = new StackPanel { Margin = new Thickness(14, 10, 14, 12) };
		panel.Children.Add(new TextBlock
		{
			Text = Loc.T("Faites ces six gestes une fois : ils se cochent tout seuls."),
			Foreground = DmxUi.Muted, TextWrapping = System.Windows.TextWrapping.Wrap,
			Margin = new Thickness(0, 0, 0, 8),
		});
		foreach (var s in steps) panel.Children.Add(BuildRow(s));
		panel.Children.Add(footer);

		var close = new Button { Content = Loc.T("Fermer"),
			Padding = new Thickness(14, 3, 14, 3),
			Margin = new Thickness(0, 10, 0, 0),
			HorizontalAlignment = HorizontalAlignment.Right };
		close.Click += (_, _) => Close();
		panel.Children.Add(close);

		Content = panel;
		Refresh();
		Closed += (_, _) => { if (bubble is not null) bubble.IsOpen = false; };
	}

	UIElement BuildRow(Step s)
	{
		var grid = new Grid { Margin = new Thickness(0, 3, 0, 3) };
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

		var box = new TextBlock { Text = "☐", FontSize = 17, Foreground = DmxUi.Muted,
			VerticalAlignment = VerticalAlignment.Center };
		var text = new TextBlock { Text = s.Title, Foreground = DmxUi.Fg,
			TextWrapping = System.Windows.TextWrapping.Wrap,
			VerticalAlignment = VerticalAlignment.Center,
			FontSize = 14 };
		var how = new Button { Content = Loc.T("Comment ?"),
			Padding = new Thickness(8, 1, 8, 1),
			Margin = new Thickness(6, 0, 0, 0) };
		how.Click += (_, _) => ShowHow(s);

		Grid.SetColumn(text, 1);
		Grid.SetColumn(how, 2);
		grid.Children.Add(box);
		grid.Children.Add(text);
		grid.Children.Add(how);

		rows[s.Key] = (box, text);
		return grid;
	}

	/// Recompute every check from the real app state; used on open. Returns true
	/// once all steps are done.
	public bool Refresh()
	{
		var done = 0;
		foreach (var s in steps)
		{
			var ok = isDone(s.Key);
			if (ok) done++;
			var (box, text) = rows[s.Key];
			box.Text = ok ? "☑" : "☐";
			box.Foreground = ok ? Done : DmxUi.Muted;
			text.Foreground = ok ? DmxUi.Muted : DmxUi.Fg;
			text.TextDecorations = ok ? System.Windows.TextDecorations.Strikethrough : null;
		}
		footer.Text = done == steps.Count
			? Loc.T("Bravo ! Vous connaissez l'essentiel. La suite (effets, trajectoires, vidéo, robots…) est présentée dans les vidéos et la plaquette du site DorviVex.")
			: Loc.T("{0} sur {1}", done, steps.Count);
		footer.Foreground = done == steps.Count ? Done : DmxUi.Muted;
		return done == steps.Count;
	}

	/// A right-opening yellow callout that points at the shell control for this
	/// step. Falls back to anchoring on the left of this window if that control
	/// isn't shown.
	void ShowHow(Step s)
	{
		if (bubble is not null) bubble.IsOpen = false;

		var target = s.Target();
		var content = new Border
		{
			Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0xE8, 0x7A)),
			BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE0, 0xA0, 0x10)),
			BorderThickness = new Thickness(2),
			CornerRadius = new CornerRadius(8),
			Padding = new Thickness(10, 8, 10, 8),
			Child = new TextBlock
			{
				Text = s.How,
				TextWrapping = System.Windows.TextWrapping.Wrap,
				MaxWidth = 320,
				Foreground = Brushes.Black,
				FontSize = 13,
			},
		};
		bubble = new Popup
		{
			Child = content,
			StaysOpen = false,
			AllowsTransparency = true,
			PopupAnimation = PopupAnimation.Fade,
			PlacementTarget = target is { IsVisible: true } ? target : this,
			// fall back to the window if the target isn't on screen
			Placement = target is { IsVisible: true }
				? PlacementMode.Right
				: PlacementMode.Left,
		};
		bubble.IsOpen = true;
		// auto-dismiss after a few seconds
		var timer = new System.Windows.Threading.DispatcherTimer
		{ Interval = TimeSpan.FromSeconds(12) };
		var mine = bubble;
		timer.Tick += (_, _) => { timer.Stop(); mine.IsOpen = false; };
		timer.Start();
	}
}
