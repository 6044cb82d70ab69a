/*
 * Keeps an operator panel in step with the current show session: a toggle arms or disarms the
 * robots, a column of emergency-stop buttons follows the venue's robots, and a row of chips shows
 * each switched plug's state. Refresh is the single entry point. It moves plug polling to
 * whichever session the getter returns, then updates the toggle, the stop buttons and the plug
 * chips in that order. The stops and chips are rebuilt only when a text signature of their inputs
 * changes, so repeated Refresh calls leave existing controls alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using DorviVex.Core;
using DorviVex.Core.Files;

namespace DorviVex.Mac;

/// <summary>
/// Panneau matériel : armement des robots, arrêts d'urgence et état des prises pilotées.
/// </summary>
public sealed class StageDevicesPanel : StackPanel
{
    /// <summary>
    /// Called on every refresh and click rather than read once, because the session shown can
    /// change after construction.
    /// </summary>
    readonly Func<ShowSession?> session;
    readonly ToggleButton arm = new()
    {
        Margin = new Thickness(0, 0, 0, 4),
        HorizontalAlignment = HorizontalAlignment.Stretch,
    };
    readonly StackPanel stops = new();  // un bouton STOP par robot, construit avec le bon effectif
    readonly WrapPanel plugPanel = new();          // une puce d'état par prise
    /// <summary>
    /// Starts empty, which equals the signature of an empty robot list, so a panel with no session
    /// or no robots never builds stops.
    /// </summary>
    string stopsFor = "";             // signature des stops déjà construits (noms des robots)
    string plugSig = "";              // signature de l'état rendu des prises

    static readonly IBrush ArmedBg = new SolidColorBrush(Color.FromRgb(0x7A, 0x1E, 0x1E));
    static readonly IBrush ArmedFg = new SolidColorBrush(Color.FromRgb(0xFF, 0xD0, 0xD0));

    public StageDevicesPanel(Func<ShowSession?> session)
    {
        this.session = session;
        // Reads the current armed state and flips it, then refreshes so the label, check state and
        // colours follow at once. With no session the click only refreshes.
        arm.Click += (_, _) =>
        {
            var s = session();
            s?.SetRobotsArmed(!s.RobotsArmed);
            Refresh();
        };
        Children.Add(arm);
        Children.Add(stops);
        Children.Add(plugPanel);
        // La session peut changer après la construction du panneau :
        // on rafraîchit à l'attachement.
        AttachedToVisualTree += (_, _) => Refresh();
        // Clearing pollingOn on detach makes the next attach see a different session and switch
        // polling back on.
        DetachedFromVisualTree += (_, _) => { pollingOn?.PlugPolling(false); pollingOn = null; };
    }

    ShowSession? pollingOn;   // session dont les prises sont actuellement sondées

    public void Refresh()
    {
        var s = session();
        // Ne sonder que la table qu'on REGARDE : seule la session affichée fait sonder ses prises.
        if (!ReferenceEquals(s, pollingOn))
        {
            pollingOn?.PlugPolling(false);
            pollingOn = s;
            s?.PlugPolling(true);
        }
        var arming = s?.RobotArmLabel();
        // Shown only when the session gives a label and has Robots, so s is non-null inside the
        // branch below.
        arm.IsVisible = arming != null && s?.Robots != null;
        if (arm.IsVisible)
        {
            arm.Content = arming;
            arm.IsChecked = s!.RobotsArmed;
            if (s.RobotsArmed)
            {
                arm.Background = ArmedBg;
                arm.Foreground = ArmedFg;
            }
            else
            {
                // Clearing the values returns the toggle to its theme colours instead of fixing
                // other ones.
                arm.ClearValue(TemplatedControl.BackgroundProperty);
                arm.ClearValue(TemplatedControl.ForegroundProperty);
            }
        }

        BuildRobotStops(s);

        RefreshPlugs(s);
    }

    // Un bouton d'urgence PAR ROBOT, construit avec l'effectif du lieu, plus un bouton
    // global dès deux robots. La signature des noms gate la reconstruction.
    void BuildRobotStops(ShowSession? s)
    {
        // A null session gives an empty list, whose signature is the empty string.
        List<string> names = s == null ? [] : [.. s.Patch.Venue.Robots.Select(r => r.Name)];
        Button Stop(string label, string tip, Action onClick)
        {
            var b = new Button
            {
                Height = 44, FontSize = 16, Margin = new Thickness(0, 6, 0, 0),
                Focusable = false, Content = label,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Background = new SolidColorBrush(Color.FromRgb(0x3A, 0x14, 0x14)),
                Foreground = new SolidColorBrush(Color.FromRgb(0xF0, 0x95, 0x95)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x79, 0x1F, 0x1F)),
            };
            ToolTip.SetTip(b, tip);
            b.Click += (_, _) => onClick();
            return b;
        }
        List<string> sorted = [.. names];
        // Example: robots R1 and R2 give "R1\nR2". The same names in the same order return early,
        // keeping the existing buttons and their handlers.
        string sig = string.Join("\n", sorted);
        if (sig == stopsFor) return;
        stopsFor = sig;
        stops.Children.Clear();
        // The all-robots button appears only with two or more robots.
        if (sorted.Count > 1)
            stops.Children.Add(Stop(Loc.T("⛔ URGENCE — TOUS"),
                Loc.T("Arrêt d'urgence de tous les robots (stop + moteurs coupés)."),
                () =>
                {
                    var ss = session();
                    // Reads the venue's robots at click time, so it stops the robots present then.
                    // ToList fixes the name list before the stop calls run.
                    if (ss != null) foreach (var name in ss.Patch.Venue.Robots.Select(r => r.Name).ToList())
                            ss.RobotEmergencyStop(name);
                }));
        foreach (var name in sorted)
        {
            // Each button's handler stops only its own robot, by name.
            var n = name;
            stops.Children.Add(Stop(Loc.T("⛔ URGENCE — {0}", n),
                Loc.T("Arrêt d'urgence : stop immédiat puis moteurs coupés (le robot s'affaisse). Passe même désarmé."),
                () => session()?.RobotEmergencyStop(n)));
        }
    }

    /// <summary>État live des prises électriques pilotées : une puce par prise
    /// (en marche, à l'arrêt, état inconnu ou injoignable). Signature gate : la puce
    /// ne se redessine que sur changement d'état.</summary>
    void RefreshPlugs(ShowSession? s)
    {
        var plugs = s?.Plugs?.Snapshot();
        // Resetting plugSig while hidden forces the chips to be rebuilt when plugs reappear, even
        // in the same state.
        if (plugs == null || plugs.Count == 0)
        {
            plugPanel.IsVisible = false;
            plugSig = "";
            return;
        }
        plugPanel.IsVisible = true;
        // Example: plug A on and reachable, and plug B off with unknown reach, give
        // "A:True:True|B:False:", because a null bool? formats as empty.
        string sig = string.Join("|", plugs.Select(p => $"{p.Name}:{p.On}:{p.Reachable}"));
        if (sig == plugSig) return;
        plugSig = sig;
        plugPanel.Children.Clear();
        foreach (var (device, on, reachable) in plugs)
        {
            // Unreachable wins over the on state, so (A, true, false) shows "injoignable". A null
            // reachable does not count as unreachable.
            var (word, color) = reachable == false ? (Loc.T("injoignable"), Color.FromRgb(0xFF, 0x9F, 0x45))
                : on == true ? (Loc.T("en marche"), Color.FromRgb(0x5A, 0xD1, 0x8A))
                : on == false ? (Loc.T("à l'arrêt"), Color.FromRgb(0xC8, 0xC8, 0xD2))
                : (Loc.T("état inconnu"), Color.FromRgb(0x9A, 0x9A, 0xA5));
            var swatch = new SolidColorBrush(color);
            // Shows a warning glyph when unreachable, a filled circle when on, a hollow circle
            // when off, and a dashed outline when the on state is unknown.
            Control dot = reachable == false
                ? new TextBlock { Text = "⚠", FontSize = 14, Foreground = swatch, Width = 14,
                    TextAlignment = TextAlignment.Center }
                : on.HasValue
                    ? new Avalonia.Controls.Shapes.Ellipse
                        { Width = 11, Height = 11, Fill = on == true ? swatch : null, Stroke = swatch, StrokeThickness = 1.5 }
                    : new Avalonia.Controls.Shapes.Ellipse
                    {
                        Width = 11, Height = 11, Stroke = swatch, StrokeThickness = 1.5,
                        StrokeDashArray = new Avalonia.Collections.AvaloniaList<double> { 1, 1.5 },
                    };
            dot.VerticalAlignment = VerticalAlignment.Center;
            dot.Margin = new Thickness(0, 0, 7, 0);
            plugPanel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 2, 22, 2),
                Children = { dot, new TextBlock { Text = $"{device} — {word}", FontSize = 15,
                    Foreground = swatch } } });
        }
    }
}
