/*
 * Shows a fixed-width checklist window built from a caller-supplied list of steps and a predicate
 * that reports whether a step key is done. The constructor builds one row per step and keeps that
 * row's checkbox and title text blocks by key. Refresh asks the predicate about every step,
 * restyles those rows and rewrites the footer; the owner calls it again whenever the application's
 * state changes. Each row's button opens a single timed hint flyout, which closes when another
 * opens, when its timer fires, or when the window closes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using DorviVex.Core;
using System;
using System.Collections.Generic;

namespace DorviVex.Mac
{
    /// <summary>Checklist « premiers pas » non-persistante.
    /// Reflète l'état de l'application (pas une sauvegarde : rouvrable, repart de
    /// l'état réel). Une étape se coche seule quand l'app l'atteint.</summary>
    public sealed class FirstStepsWindow : Window
    {
        /// <summary>
        /// Target is called only when the hint button is clicked, so it may return null or a
        /// control created after this window.
        /// </summary>
        public sealed record Step(string Key, string Title, string How,
                                  Func<Control?> Target);
        readonly IReadOnlyList<Step> steps;
        readonly Func<string, bool> isDone;
        /// <summary>
        /// Rows are looked up by step Key; if two steps share a key, the dictionary keeps only the
        /// later row, and Refresh restyles that row both times.
        /// </summary>
        readonly Dictionary<string, (TextBlock Box, TextBlock Title)> rows = new();
        readonly TextBlock footer;

        public FirstStepsWindow(IReadOnlyList<Step> steps, Func<string, bool> isDone)
        {
            this.steps = steps;
            this.isDone = isDone;
            AccueilUi.Dress(this, Loc.T("Premiers pas"));
            Width = 380;
            SizeToContent = SizeToContent.Height;
            CanResize = false;
            ShowInTaskbar = false;
            var root = new StackPanel { Margin = new Thickness(14, 10, 14, 12) };
            root.Children.Add(AccueilUi.Wrap(Loc.T("Faites ces six gestes une fois : " +
                "ils se cochent tout seuls."), AccueilUi.Muted, 13, new Thickness(0, 0, 0, 8)));
            foreach (var s in steps)
            {
                // Each row has three columns: a fixed 26-wide checkbox glyph, a title that wraps
                // in the remaining width, and the hint button at its natural size.
                var r = new Grid { Margin = new Thickness(0, 3) };
                r.ColumnDefinitions = new ColumnDefinitions("26,*,Auto");
                var box = new TextBlock { Text = "☐", FontSize = 17, Foreground = AccueilUi.Muted,
                                          VerticalAlignment = VerticalAlignment.Center };
                var ti = new TextBlock { Text = s.Title, Foreground = AccueilUi.Fg,
                                         TextWrapping = TextWrapping.Wrap, FontSize = 14,
                                         VerticalAlignment = VerticalAlignment.Center };
                var how = new Button { Content = Loc.T("Comment ?"), Padding = new Thickness(8, 1),
                                       Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
                // The handler captures this iteration's step and button, so each button shows its
                // own text and, when its target is unusable, anchors the bubble to itself.
                how.Click += (_, _) => ShowHow(s, how);
                Grid.SetColumn(ti, 1); Grid.SetColumn(how, 2);
                r.Children.Add(box); r.Children.Add(ti); r.Children.Add(how);
                root.Children.Add(r);
                rows[s.Key] = (box, ti);
            }
            footer = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = AccueilUi.Muted,
                                     Margin = new Thickness(0, 10, 0, 0) };
            root.Children.Add(footer);
            var close = new Button { Content = Loc.T("Fermer"), Margin = new Thickness(0, 10, 0, 0),
                                     HorizontalAlignment = HorizontalAlignment.Right };
            close.Click += (_, _) => Close();
            root.Children.Add(close);
            Content = root;
            // This call must follow the footer assignment, because Refresh writes footer.Text and
            // footer.Foreground.
            Refresh();
            // Closing the window also hides any open bubble and stops its timer.
            Closed += (_, _) => CloseBubble();
        }

        /// <summary>Re-lit l'état : appelé à l'ouverture et quand l'app change.
        /// Retourne si tout est fait.</summary>
        public bool Refresh()
        {
            // With six steps of which four report done, four rows get the accent tick and
            // strikethrough, and the footer reads "4 sur 6".
            int done = 0;
            foreach (var s in steps)
            {
                bool d = isDone(s.Key);
                if (d) done++;
                var (box, ti) = rows[s.Key];
                box.Text = d ? "☑" : "☐";
                box.Foreground = d ? AccueilUi.Accent : AccueilUi.Muted;
                ti.Foreground = d ? AccueilUi.Muted : AccueilUi.Fg;
                ti.TextDecorations = d ? TextDecorations.Strikethrough : null;
            }
            // When every step is done, the congratulation replaces the counter and both turn the
            // accent colour. An empty list also counts as complete, since 0 equals Count.
            footer.Text = done == steps.Count
                ? Loc.T("Bravo ! Vous connaissez l'essentiel. La suite (effets, trajectoires, " +
                        "vidéo, robots…) est présentée dans les vidéos et la plaquette du site DorviVex.")
                : Loc.T("{0} sur {1}", done, steps.Count);
            footer.Foreground = done == steps.Count ? AccueilUi.Accent : AccueilUi.Muted;
            return done == steps.Count;
        }

        Flyout? bubble;
        DispatcherTimer? bubbleTimer;

        void CloseBubble()
        {
            // The timer stops first, so an earlier bubble's tick cannot fire after a newer bubble
            // has replaced it.
            bubbleTimer?.Stop();
            if (bubble != null)
            {
                // Any exception from Hide is ignored, and the field is always cleared so the next
                // bubble starts fresh.
                try { bubble.Hide(); } catch { }
                bubble = null;
            }
        }

        /// <summary>Bulle « Comment ? » pointant l'élément concerné :
        /// Flyout à sa droite ; élément caché / hors écran → bulle à gauche
        /// du bouton « Comment ? » (jamais un clic dans le vide).</summary>
        void ShowHow(Step s, Control fallback)
        {
            // Closing first keeps at most one bubble open at a time.
            CloseBubble();
            var target = s.Target();
            // The bubble goes beside the target only if the target exists, is visible through all
            // its ancestors, and is attached to a top-level window.
            bool placed = target is { IsEffectivelyVisible: true }
                          && TopLevel.GetTopLevel(target) != null;
            var body = new TextBlock { Text = s.How, TextWrapping = TextWrapping.Wrap,
                MaxWidth = 320, Foreground = Brushes.Black, FontSize = 13 };
            var border = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(255, 232, 122)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(224, 160, 16)),
                BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 8),
                Child = body
            };
            // If building or showing the flyout throws, the message is logged and neither bubble
            // nor its timer is set.
            try
            {
                // Le Border porte le fond coloré (jaune avec contour) ; à
                // l'ouverture, le FlyoutPresenter qui l'entoure est rendu
                // transparent, sans bordure ni marge.
                var f = new Flyout { Content = border };
                f.Placement = placed ? PlacementMode.Right : PlacementMode.Left;
                f.ShowMode = FlyoutShowMode.Standard;
                f.Opened += (_, _) =>
                {
                    if (border.Parent is FlyoutPresenter pres)
                    {
                        pres.Background = Brushes.Transparent;
                        pres.BorderThickness = new Thickness();
                        pres.Padding = new Thickness();
                    }
                };
                // placed is true only when target is non-null, so the null-forgiving operator
                // matches the check above.
                f.ShowAt(placed ? target! : fallback);
                bubble = f;
                bubbleTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(12) };
                var mine = f; // une bulle A ne doit pas masquer une bulle B
                // The tick hides the flyout captured in mine, not whatever the bubble field holds
                // when the timer fires.
                bubbleTimer.Tick += (_, _) => { bubbleTimer?.Stop(); mine.Hide(); };
                bubbleTimer.Start();
            }
            catch (Exception ex) { AppLog.Debug("premiers pas", ex.Message); }
        }
    }
}
