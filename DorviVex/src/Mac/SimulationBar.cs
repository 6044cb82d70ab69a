/*
 * Builds a wrap panel of controls that drive a shared 2D plan view and a 3D stage view, and it
 * keeps one settings object that is loaded when the panel is built. The constructor first creates
 * the controls and attaches their handlers. It then restores the stored values while `loading` is
 * true, so handlers triggered by that restore do not save anything back. Each later change updates
 * a view and saves the settings at once, except exposure, which is saved when the pointer is
 * released. The category filter flyout is rebuilt from the current session each time it opens. A
 * one-second timer runs only while the panel is in the visual tree and turns frame counts from
 * whichever view is visible into a rate.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Render;
using SkiaSharp;

namespace DorviVex.Mac;

/// <summary>
/// Barre de la simulation : rendu allumé/éteint · qualité 3D · sélection
/// tout/rien · zone ellipse/rectangle avec rotation · exposition · filtre
/// d'affichage persisté · fps.
/// </summary>
public sealed class SimulationBar : WrapPanel
{
    private static readonly IBrush Muted = new SolidColorBrush(Color.FromRgb(154, 154, 165));
    private readonly PlanView plan;
    private readonly StageView3D view3d;
    /// <summary>
    /// Called on every use rather than stored, and it may return null when no show is open, so the
    /// filter builder and the frame-rate update both handle null.
    /// </summary>
    private readonly Func<ShowSession?> session;
    /// <summary>
    /// A single instance that every handler changes and then saves in full, so the order of saves
    /// does not matter.
    /// </summary>
    private readonly SimSettings settings;
    // Allumer/éteindre le rendu de la salle n'est PAS un réglage de qualité :
    // un contrôleur borné doit pouvoir couper le dessin (2D comme 3D) pour
    // soulager l'affichage pendant un spectacle. La sortie DMX, elle, ne
    // dépend que de la lecture : jamais affectée.
    private readonly ToggleButton renderToggle;
    /// <summary>
    /// Its selected index (0 to 2, matching the three labels) is copied directly into the 3D view's
    /// quality.
    /// </summary>
    private readonly ComboBox quality;
    private readonly ToggleButton ellipse = new() { Content = "◯", FontSize = 11,
        Padding = new Thickness(5, 0), Margin = new Thickness(6, 0, 0, 0) };
    private readonly TextBox rot = new() { Width = 54, FontSize = 11, MinHeight = 0,
        Padding = new Thickness(4, 1), VerticalContentAlignment = VerticalAlignment.Center };
    private readonly Slider expo = new() { Width = 70, Minimum = 0, Maximum = 100, Value = 50,
        VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock expoText = new() { Text = "1000 lx", FontSize = 10, MinWidth = 46,
        Margin = new Thickness(3, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
        Foreground = Muted };
    private readonly Button filter = new() { FontSize = 11, Padding = new Thickness(6, 1),
        Margin = new Thickness(6, 0, 0, 0) };
    private readonly StackPanel filterPanel = new();
    private readonly DispatcherTimer statsTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Tick count of the previous timer tick in milliseconds; 0 means no tick has happened yet.
    /// </summary>
    private long statsWindow;
    private bool loading;
    /// <summary>
    /// Public and not added to this panel's children, so the owner decides where it is shown.
    /// </summary>
    public TextBlock FpsText { get; } = new() { FontSize = 10,
        Foreground = new SolidColorBrush(Color.FromRgb(110, 110, 122)),
        Margin = new Thickness(4, 2, 4, 0) };

    public SimulationBar(PlanView plan, StageView3D view3d, Func<ShowSession?> session)
    {
        this.plan = plan;
        this.view3d = view3d; this.session = session; settings = SimSettings.Load();
        view3d.Plan = plan; // sélection/survol 2D repris en 3D
        Margin = new Thickness(2, 2, 2, 4);
        Orientation = Avalonia.Layout.Orientation.Horizontal;
        // Set before the handlers are attached, because the restore below sets IsChecked,
        // SelectedIndex and Value, which fire those handlers.
        loading = true;
        // ⏻ : éteint = rendu de la salle coupé (2D et 3D) ; la sortie DMX continue.
        renderToggle = new ToggleButton { Content = "⏻", IsChecked = true, FontSize = 11,
            Padding = new Thickness(6, 1), Margin = new Thickness(0, 0, 4, 0) };
        ToolTip.SetTip(renderToggle, Loc.T("Rendu de la simulation. Éteint : la salle n'est plus calculée ni dessinée (2D comme 3D), ce qui soulage le processeur et la carte graphique pendant un spectacle. La sortie DMX n'est pas concernée."));
        renderToggle.IsCheckedChanged += (_, _) => OnRenderChanged();
        Children.Add(renderToggle);
        // Qualité 3D partagée avec l'onglet 3D (même settings.Sim3DQuality),
        // visible uniquement quand la vue 3D l'est.
        quality = new ComboBox { Width = 92, Height = 24, MinHeight = 0,
            Padding = new Thickness(6, 0), FontSize = 11,
            Margin = new Thickness(3, 0, 0, 0), IsVisible = false };
        quality.ItemsSource = new[] { Loc.T("Basique"), Loc.T("Standard"), Loc.T("Maximal") };
        ToolTip.SetTip(quality, Loc.T("Qualité du rendu 3D des faisceaux : Basique (cônes plats), Standard (cœur et halo à dégradés, taches d'impact douces), Maximal (rendu GPU à shaders, faisceaux volumétriques à dégradé continu)."));
        quality.SelectionChanged += (_, _) =>
        {
            // Ignores changes made during the restore, and the -1 index a ComboBox reports when
            // its selection is cleared.
            if (loading || quality.SelectedIndex < 0) return;
            view3d.Quality = quality.SelectedIndex;
            // Saves what the view accepted, read back from view3d.Quality, rather than the raw
            // index.
            settings.Sim3DQuality = view3d.Quality; settings.Save();
        };
        Children.Add(quality);
        // The quality picker is shown and hidden together with the 3D view.
        view3d.PropertyChanged += (_, e) => { if (e.Property == Visual.IsVisibleProperty) quality.IsVisible = view3d.IsVisible; };
        var all = new Button { Content = Loc.T("Tout"), FontSize = 11, Padding = new Thickness(6, 1),
            Margin = new Thickness(6, 0, 0, 0) };
        all.Click += (_, _) => plan.RequestSelectAll();
        var none = new Button { Content = Loc.T("Rien"), FontSize = 11, Padding = new Thickness(6, 1),
            Margin = new Thickness(3, 0, 0, 0) };
        none.Click += (_, _) => plan.RequestSelectNone();
        Children.Add(all);
        Children.Add(none);
        ToolTip.SetTip(ellipse, Loc.T("Zone en ellipse (décoché = rectangle)"));
        ellipse.IsCheckedChanged += (_, _) => { if (!loading) plan.SetZoneEllipse(ellipse.IsChecked == true); };
        Children.Add(ellipse);
        var rotLabel = new TextBlock { Text = Loc.T("Rot°"), FontSize = 11, VerticalAlignment = VerticalAlignment.Center,
            Foreground = Muted, Margin = new Thickness(8, 0, 2, 0) };
        Children.Add(rotLabel);
        ToolTip.SetTip(rot, Loc.T("Rotation de la zone en degrés. Valeurs élevées permises : 360 = 1 tour, 720 = 2 tours, 1080 = 3 tours. Entre deux clés l'angle est interpolé littéralement (Entrée pour valider)."));
        // Enter applies the angle and is marked handled so the key goes no further; leaving the
        // box also applies it.
        rot.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Enter) { ApplyRotation(); e.Handled = true; } };
        rot.LostFocus += (_, _) => ApplyRotation();
        // Any zone change rewrites the angle box, except while the user is typing in it.
        plan.ZoneChanged += UpdateRotBox;
        Children.Add(rot);
        var expoLabel = new TextBlock { Text = Loc.T("Expo"), FontSize = 11, VerticalAlignment = VerticalAlignment.Center,
            Foreground = Muted, Margin = new Thickness(8, 0, 3, 0) };
        ToolTip.SetTip(expo, Loc.T("Exposition de la simulation : niveau d'éclairement (lux) qui s'affiche comme « bien éclairé »"));
        // Not guarded by `loading`. When the restore sets expo.Value, this also runs, so
        // plan.ExposureLux becomes the stored lux passed through LuxToSlider and then SliderToLux.
        expo.PropertyChanged += (_, e) =>
        {
            if (e.Property != RangeBase.ValueProperty) return;
            plan.ExposureLux = SimReadout.SliderToLux(expo.Value);
            expoText.Text = Loc.T("{0:0} lx", plan.ExposureLux);
        };
        // The last argument asks for handled events as well, so the save still runs even if the
        // slider has already marked the release as handled.
        expo.AddHandler(PointerReleasedEvent, (_, _) =>
        {   // persistance au relâchement (pas à chaque cran du curseur).
            settings.SimExposureLux = plan.ExposureLux; settings.Save();
        }, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble, true);
        Children.Add(expoLabel);
        Children.Add(expo);
        Children.Add(expoText);
        ToolTip.SetTip(filter, Loc.T("Catégories de fixtures visibles dans la salle"));
        var filterFlyout = new Flyout { Content = new Border { Child = filterPanel, Padding = new Thickness(8) },
            Placement = PlacementMode.Bottom };
        // Rebuilding on every opening keeps the category list in step with the session's current
        // patch.
        filterFlyout.Opening += (_, _) => BuildFilters();
        filter.Flyout = filterFlyout;
        Children.Add(filter);
        ToolTip.SetTip(FpsText, Loc.T("Cadence de rafraîchissement de la salle et coût d'une image sur le fil d'interface (3D : reconstruction des faisceaux hors interface + pose, nombre de modèles, GPU utilisé en qualité Maximal)"));
        // Centres every child present at this point except the power toggle. Tools added later
        // with AddLyreTools are not touched by this loop.
        foreach (var c in Children)
            if (c is Control { } layoutable && c != renderToggle) layoutable.VerticalAlignment = VerticalAlignment.Center;
        // Commandes expertes, réservées au mode avancé.
        MacUiMode.MarkAdvanced(ellipse, rotLabel, rot, expoLabel, expo, expoText);
        // Réglages de vue persistés par utilisateur.
        plan.Readout.HiddenCategories.Clear();
        foreach (var c in settings.HiddenSimCategories) plan.Readout.HiddenCategories.Add(c);
        plan.ShowPlanImage = settings.ShowPlanBackground;
        // A stored value of zero or less leaves the plan's existing exposure as it is.
        if (settings.SimExposureLux > 0) plan.ExposureLux = settings.SimExposureLux;
        expo.Value = SimReadout.LuxToSlider(plan.ExposureLux);
        expoText.Text = Loc.T("{0:0} lx", plan.ExposureLux);
        view3d.Quality = settings.Sim3DQuality;
        quality.SelectedIndex = view3d.Quality;
        // The toggle's change handler returns early while loading, so the plan's render state is
        // also set directly on the next line.
        renderToggle.IsChecked = !settings.SimulationOff;
        plan.RenderOn = !settings.SimulationOff;
        UpdateFilterLabel();
        loading = false;
        statsTimer.Tick += (_, _) => UpdateFps();
        // Stopping the timer while detached prevents ticks for a bar that is not shown.
        AttachedToVisualTree += (_, _) => statsTimer.Start();
        DetachedFromVisualTree += (_, _) => statsTimer.Stop();
    }

    /// <summary>Insère des outils propres à la simulation des lyres juste
    /// avant le bouton d'ellipse (en fin de barre s'il est absent).</summary>
    public void AddLyreTools(Control tools)
    {
        // IndexOf returns -1 when the ellipse button is not a child, so the tools are appended at
        // the end instead.
        int ellipseAt = Children.IndexOf(ellipse);
        Children.Insert(ellipseAt < 0 ? Children.Count : ellipseAt, tools);
    }
    /// <summary>⏻ : commutateur du rendu partagé. Éteint = plan et vue 3D
    /// sans calcul ni dessin ; la sortie DMX continue, indépendante par
    /// construction.</summary>
    private void OnRenderChanged()
    {
        bool on = renderToggle.IsChecked == true;
        // Also returns when the plan already matches the toggle, so setting the toggle back to the
        // restored state neither saves nor logs.
        if (loading || on == plan.RenderOn) return;
        plan.RenderOn = on;
        if (!on) FpsText.Text = "";   // pas d'affichage figé d'un dernier total
        settings.SimulationOff = !on;
        settings.Save();
        AppLog.Info("ui", on ? Loc.T("Simulation rallumée") : Loc.T("Simulation désactivée (la sortie DMX continue)"));
    }

    private void ApplyRotation()
    {
        // With no current zone, the typed text is ignored.
        if (plan.Zone.Zone == null) return;
        // Pas de borne à ±360° : plusieurs tours sont permis, utiles en animation.
        if (!VenueUi.TryNum((rot.Text ?? "").Trim(), out double deg)) return;
        plan.SetZoneAngle(deg);
    }
    // Affiche l'angle de la zone courante, sauf pendant la saisie.
    private void UpdateRotBox()
    {
        // Avoids overwriting an entry that is still being typed.
        if (rot.IsFocused) return;
        // For example, an Angle of π/2 shows as "90", rounded to whole degrees using the invariant
        // culture. With no zone the box is cleared.
        rot.Text = plan.Zone.Zone is { } z ? (z.Angle * 180 / Math.PI).ToString("0", System.Globalization.CultureInfo.InvariantCulture) : "";
    }

    private void UpdateFilterLabel()
    {
        int n = plan.Readout.HiddenCategories.Count;
        // For example, two hidden categories give "Afficher (2 masquées) ▾".
        filter.Content = n == 0 ? Loc.T("Afficher ▾") : Loc.T("Afficher ({0} masquées) ▾", n);
    }

    private void FiltersChanged()
    {
        // ToList takes a snapshot of the set for the settings instead of sharing it.
        settings.HiddenSimCategories = plan.Readout.HiddenCategories.ToList();
        settings.ShowPlanBackground = plan.ShowPlanImage;
        settings.Save();
        UpdateFilterLabel();
        plan.SetSessionKeepSelection();
    }

    private void BuildFilters()
    {
        // The panel is rebuilt from nothing each time, so the checkboxes always reflect the hidden
        // set as it is now.
        filterPanel.Children.Clear();
        var s = session();
        var hidden = plan.Readout.HiddenCategories;
        // Categories are de-duplicated and sorted ignoring case; Distinct keeps the first spelling
        // it meets. With no session the list is empty, and only the bulk buttons and the plan
        // checkbox appear.
        var cats = s == null ? new List<string>()
            : s.Patch.Venue.Fixtures.Select(f => SimReadout.CategoryOf(f, s.Patch))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(c => c, StringComparer.OrdinalIgnoreCase).ToList();
        var bulk = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 6), Spacing = 6 };
        var ba = new Button { Content = Loc.T("Tout"), Padding = new Thickness(12, 2) };
        var bn = new Button { Content = Loc.T("Rien"), Padding = new Thickness(12, 2) };
        // The panel is rebuilt before saving, so the new checkboxes start from the cleared set.
        ba.Click += (_, _) => { hidden.Clear(); BuildFilters(); FiltersChanged(); };
        // Hides only the categories that were listed when the flyout was built.
        bn.Click += (_, _) => { foreach (var c in cats) hidden.Add(c); BuildFilters(); FiltersChanged(); };
        bulk.Children.Add(ba);
        bulk.Children.Add(bn);
        filterPanel.Children.Add(bulk);
        foreach (var c in cats)
        {
            var cb = new CheckBox { Content = Loc.T(c), IsChecked = !hidden.Contains(c),
                Foreground = new SolidColorBrush(VenueUi.CategoryColor(c)),
                Margin = new Thickness(0, 2) };
            cb.IsCheckedChanged += (_, _) =>
            {
                // Each handler captures its own category `c`, so a checkbox only ever changes its
                // own entry.
                if (cb.IsChecked == true) hidden.Remove(c); else hidden.Add(c);
                FiltersChanged();
            };
            filterPanel.Children.Add(cb);
        }
        filterPanel.Children.Add(new Separator { Margin = new Thickness(0, 4) });
        var planCb = new CheckBox { Content = Loc.T("Plan de fond"),
            IsChecked = plan.ShowPlanImage, Margin = new Thickness(0, 2),
            IsEnabled = !string.IsNullOrWhiteSpace(s?.Patch.Venue.PlanImage) };
        ToolTip.SetTip(planCb, Loc.T("Image de plan définie dans l'éditeur de salle (Fichier → Salle…)"));
        planCb.IsCheckedChanged += (_, _) => { plan.ShowPlanImage = planCb.IsChecked == true; FiltersChanged(); };
        filterPanel.Children.Add(planCb);
    }

    private void UpdateFps()
    {
        long now = Environment.TickCount64;
        bool threeD = view3d.IsVisible;
        // On lit les statistiques de la vue visible et on remet à zéro celles
        // de l'autre, pour rester justes si l'onglet bascule.
        var (frames, cpuMs, models) = threeD ? view3d.Stats.Take() : plan.Stats.Take();
        _ = (threeD ? plan.Stats : view3d.Stats).Take();   // remise à zéro de l'autre
        // The first tick has no previous time, so it assumes a one-second window.
        long window = statsWindow == 0 ? 1000 : now - statsWindow;
        statsWindow = now;
        // ⏻ : pas d'affichage figé qui laisserait croire au débit d'une
        // animation alors que la salle n'est plus dessinée.
        if (!plan.RenderOn || session() == null) { FpsText.Text = ""; return; }
        // For example, 58 frames in 1000 ms gives 58 frames per second, and 30 frames in 1500 ms
        // gives 20. Math.Max keeps the divisor at 1 or more.
        double fps = frames * 1000.0 / Math.Max(1, window);
        // In 3D the same cpuMs value appears twice, once as the per-image cost and once as the 3D
        // cost, along with the model count.
        FpsText.Text = Loc.T("{0:0} i/s · {1:0.0} ms/image", fps, cpuMs) +
                       (threeD ? Loc.T(" · 3D {0:0.0} ms, {1} modèles", cpuMs, models) : "");
    }
}
