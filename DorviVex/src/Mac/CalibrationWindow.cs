/*
 * Steers a moving head onto six reference points and collects a pan/tilt pair for each, holding
 * every value internally in the 0..1 range and showing it as 0..100 on the controls. The caller
 * supplies four callbacks: readLive reads the head's live position, driveHead moves it,
 * geometric(k) gives the model position of point k, and done receives the finished calibration, or
 * null to remove it. Every slider or box change goes through Moved, then ShowAxes, then driveHead,
 * with the syncing flag keeping those writes from looping back. Capture, Forget and Prefill change
 * the per-point arrays and then call Refresh, which redraws the value column and the hint.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using DorviVex.Core;
using DorviVex.Core.Files;

namespace DorviVex.Mac;

/// <summary>
/// Assistant de calibrage d'une lyre — six points : les quatre coins de scène (sol, fond
/// et avant-scène, cour/jardin) plus les deux coins du mur du fond. Pour chaque point,
/// « Modèle » place la tête d'après la géométrie connue, les curseurs Pan/Tilt permettent
/// de jeter le faisceau autour, et « Capturer » enregistre le point. « Pré-remplir tout »
/// amorce les six en un clic d'après le modèle.
/// </summary>
public sealed class CalibrationWindow : Window
{
    /// <summary>Libellés des six points dans le sens du calibrage.</summary>
    private static readonly string[] Names =
    [
        "Coin jardin – fond de scène",
        "Coin cour – fond de scène",
        "Coin jardin – avant-scène",
        "Coin cour – avant-scène",
        "Mur du fond – gauche (haut)",
        "Mur du fond – droite (haut)",
    ];

    /// <summary>
    /// Muted is used for unset values, the hint and the optional wall labels; Ok marks a point
    /// whose pan and tilt are both recorded.
    /// </summary>
    private static readonly IBrush Muted = new SolidColorBrush(Color.FromRgb(154, 154, 165));
    private static readonly IBrush Ok = new SolidColorBrush(Color.FromRgb(122, 208, 138));

    /// <summary>
    /// Values are indexed by point, in the same order as Names and the argument to geometric: 0–3
    /// are the stage corners and 4–5 the wall points. Null means not captured; non-null values are
    /// normalised to 0..1.
    /// </summary>
    private readonly double?[] pan = new double?[6], tilt = new double?[6];
    private readonly TextBlock[] values = new TextBlock[6];
    /// <summary>
    /// Returns the head's current pan/tilt, or null when none is available; Capture prefers it over
    /// the last position set here.
    /// </summary>
    private readonly Func<(double pan, double tilt)?> readLive;
    private readonly Action<double, double> driveHead;
    /// <summary>
    /// Model position for point index k, already normalised; used both by each row's « Modèle »
    /// button and by prefill.
    /// </summary>
    private readonly Func<int, (double pan, double tilt)> geometric;
    /// <summary>
    /// Awaited before the window closes: it gets the built calibration on save, or null on removal.
    /// </summary>
    private readonly Func<LyreCalibration?, Task> done;
    private readonly TextBlock hint = new()
    {
        Foreground = Muted,
        Margin = new Thickness(0, 8, 0, 0),
        TextWrapping = TextWrapping.Wrap,
    };
    /// <summary>
    /// The sliders work in percent, so SmallChange 0.1 is 0.001 in normalised units.
    /// </summary>
    private readonly Slider panS = Axis(), tiltS = Axis();
    private readonly NumericUpDown panN = AxisNum(), tiltN = AxisNum();
    /// <summary>Dernière position jetée — point de départ des curseurs.</summary>
    private (double pan, double tilt)? current;
    /// <summary>
    /// True while ShowAxes writes the four controls, so their change handlers don't call Moved
    /// again and start a feedback loop of driveHead calls.
    /// </summary>
    private bool syncing;

    private static Slider Axis() => new()
    {
        Minimum = 0,
        Maximum = 100,
        SmallChange = 0.1,
        LargeChange = 1,
        MinWidth = 300,
        VerticalAlignment = VerticalAlignment.Center,
    };

    private static NumericUpDown AxisNum() => new()
    {
        Minimum = 0, Maximum = 100, Increment = 0.05m, FormatString = "0.00",
        Width = 110, VerticalAlignment = VerticalAlignment.Center,
    };

    public CalibrationWindow(
        string fixtureName, LyreCalibration? existing, (double pan, double tilt)? initial,
        Func<(double pan, double tilt)?> readLive, Action<double, double> driveHead,
        Func<int, (double pan, double tilt)> geometric, Func<LyreCalibration?, Task> done)
    {
        this.readLive = readLive;
        this.driveHead = driveHead;
        this.geometric = geometric;
        this.done = done;
        current = initial;

        Title = Loc.T("Calibrage — {0}", fixtureName);
        Width = 640;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(30, 30, 36));
        FontSize = 12;
        Topmost = true;

        // état courant : le calibrage enregistré prime, puis la position jetée en cours
        if (existing is { Ok: true })
        {
            // Stage corners load only when the saved calibration is flagged Ok; otherwise all six
            // points start empty.
            for (int i = 0; i < 4; i++)
            {
                pan[i] = existing.Pan[i];
                tilt[i] = existing.Tilt[i];
            }

            // Wall points load only with WallOk; otherwise points 4 and 5 stay null whatever the
            // wall arrays hold.
            if (existing.WallOk)
            {
                for (int i = 0; i < 2; i++)
                {
                    pan[4 + i] = existing.WPan[i];
                    tilt[4 + i] = existing.WTilt[i];
                }
            }
        }

        StackPanel panel = new() { Margin = new Thickness(12) };
        panel.Children.Add(new TextBlock
        {
            Text = Loc.T("Pour chaque point : « Modèle » place la tête d'après la géométrie, ajustez avec les ")
                 + Loc.T("curseurs Pan/Tilt ci-dessous jusqu'à ce que le faisceau touche exactement le point, ")
                 + Loc.T("puis « Capturer ». Les quatre coins de scène suffisent ; les deux points du mur du fond ")
                 + Loc.T("(optionnels) étendent la visée sur le mur."),
            TextWrapping = TextWrapping.Wrap,
            Foreground = Muted,
            Margin = new Thickness(0, 0, 0, 10),
        });

        // axes pan/tilt — slider (proportionnel) + valeur chiffrée (précise), synchronisés
        foreach ((string label, Slider s, NumericUpDown n) in new (string, Slider, NumericUpDown)[]
                 { ("Pan", panS, panN), ("Tilt", tiltS, tiltN) })
        {
            // DockPanel order matters here: the label is docked left, the number box right, and
            // the slider is added last so it fills the remaining width.
            DockPanel row = new() { Margin = new Thickness(0, 2) };
            TextBlock cap = new() { Text = Loc.T(label), Width = 40, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(cap, Dock.Left);
            DockPanel.SetDock(n, Dock.Right);
            row.Children.Add(cap);
            row.Children.Add(n);
            row.Children.Add(s);
            panel.Children.Add(row);

            // The filter keeps only Value changes. Both axes are read together, so moving pan also
            // re-sends the current tilt.
            s.PropertyChanged += (_, e) =>
            {
                if (e.Property == RangeBase.ValueProperty && !syncing)
                {
                    Moved(panS.Value, tiltS.Value);
                }
            };
            n.ValueChanged += (_, _) =>
            {
                if (!syncing)
                {
                    // An emptied box reads as 0, which drives that axis to its zero end.
                    Moved((double) (panN.Value ?? 0), (double) (tiltN.Value ?? 0));
                }
            };
        }

        (double p0, double t0) = current ?? (0.5, 0.5);
        // With no initial position the controls show 50/50, but current stays null and the head
        // isn't driven, so Capture refuses until something moves it or readLive answers.
        ShowAxes(p0, t0);

        // un bloc par point
        panel.Children.Add(new Border { Height = 1, Background = new SolidColorBrush(Color.FromRgb(58, 58, 68)), Margin = new Thickness(0, 8) });
        for (int i = 0; i < 6; i++)
        {
            // Copy of the loop index: the lambdas below would otherwise all capture the shared i,
            // which ends at 6.
            int k = i;
            DockPanel row = new() { Margin = new Thickness(0, 2) };

            Button capt = new() { Content = Loc.T("Capturer"), Padding = new Thickness(8, 2), Margin = new Thickness(6, 0, 0, 0) };
            capt.Click += (_, _) => Capture(k);

            Button model = new() { Content = Loc.T("Modèle"), Padding = new Thickness(8, 2), Margin = new Thickness(6, 0, 0, 0) };
            ToolTip.SetTip(model, Loc.T("Place la tête sur ce point d'après le modèle géométrique"));
            model.Click += (_, _) =>
            {
                (double mp, double mt) = geometric(k);
                // This only places the head; the point is recorded only when « Capturer » is
                // pressed.
                Drive(mp, mt);
            };

            Button forget = new() { Content = "×", Padding = new Thickness(6, 2), Margin = new Thickness(6, 0, 0, 0) };
            ToolTip.SetTip(forget, Loc.T("Oublier ce point"));
            forget.Click += (_, _) =>
            {
                // Clears both axes at once, which keeps the paired-null rule that Refresh and Save
                // rely on.
                pan[k] = tilt[k] = null;
                Refresh();
            };

            // Right-docked children stack from the outer edge inward, so the row reads label,
            // value, « Modèle », « Capturer », ×.
            DockPanel.SetDock(forget, Dock.Right);
            DockPanel.SetDock(capt, Dock.Right);
            DockPanel.SetDock(model, Dock.Right);
            row.Children.Add(forget);
            row.Children.Add(capt);
            row.Children.Add(model);

            values[i] = new TextBlock
            {
                Foreground = Muted,
                VerticalAlignment = VerticalAlignment.Center,
                Width = 150,
                TextAlignment = TextAlignment.Right,
                Margin = new Thickness(0, 0, 6, 0),
            };
            DockPanel.SetDock(values[i], Dock.Right);
            row.Children.Add(values[i]);

            row.Children.Add(new TextBlock
            {
                Text = Loc.T("{0}. {1}", i + 1, Loc.T(Names[i])),
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = i < 4 ? Brushes.White : Muted,
            });

            panel.Children.Add(row);
        }

        panel.Children.Add(hint);

        // actions globales
        WrapPanel actions = new() { Margin = new Thickness(0, 10, 0, 0) };
        Button prefill = new() { Content = Loc.T("Pré-remplir tout (modèle)"), Padding = new Thickness(8, 3) };
        ToolTip.SetTip(prefill, Loc.T("Calibrage par défaut : les six points d'après la position de la lyre, ses courses pan/tilt et son montage"));
        prefill.Click += (_, _) =>
        {
            // Overwrites all six points, captured ones included, but neither moves the head nor
            // changes current.
            for (int i = 0; i < 6; i++)
            {
                (double mp, double mt) = geometric(i);
                pan[i] = mp;
                tilt[i] = mt;
            }

            Refresh();
        };

        Button save = new() { Content = Loc.T("Enregistrer le calibrage"), Padding = new Thickness(12, 3), Margin = new Thickness(12, 0, 0, 0), FontWeight = FontWeight.SemiBold };
        save.Click += async (_, _) => await Save();

        Button removeButton = new() { Content = Loc.T("Supprimer (modèle géométrique)"), Padding = new Thickness(8, 3), Margin = new Thickness(6, 0, 0, 0) };
        ToolTip.SetTip(removeButton, Loc.T("Retire le calibrage : la visée revient au modèle géométrique"));
        // Passes null so the caller drops the calibration, then closes once that completes.
        removeButton.Click += async (_, _) =>
        {
            await done(null);
            Close();
        };

        Button close = new() { Content = Loc.T("Fermer"), Padding = new Thickness(10, 3), Margin = new Thickness(6, 0, 0, 0) };
        // Closing here discards unsaved changes without calling done.
        close.Click += (_, _) => Close();

        actions.Children.Add(prefill);
        actions.Children.Add(save);
        actions.Children.Add(removeButton);
        actions.Children.Add(close);
        panel.Children.Add(actions);

        Content = panel;
        // Fills the value column and the hint from any loaded calibration.
        Refresh();
    }

    /// <summary>Met les curseurs et les cases à leur place sans relancer l'aller-retour.</summary>
    private void ShowAxes(double p, double t)
    {
        syncing = true;
        // Example: p = 0.4237 gives slider 42.37 and box 42.37, rounded to two decimals to match
        // the box format.
        panS.Value = p * 100;
        tiltS.Value = t * 100;
        panN.Value = (decimal) Math.Round(p * 100, 2);
        tiltN.Value = (decimal) Math.Round(t * 100, 2);
        syncing = false;
    }

    /// <summary>Une case ou un curseur a bougé à la main : on jette le faisceau là.</summary>
    private void Moved(double p, double t)
    {
        // Converts percent back to 0..1 and clamps it; box 73.5 becomes 0.735. ShowAxes then
        // aligns the other control with the one that moved.
        double np = Math.Clamp(p / 100, 0, 1);
        double nt = Math.Clamp(t / 100, 0, 1);
        ShowAxes(np, nt);
        current = (np, nt);
        // Runs on every value change, so a slider drag sends a stream of positions to the head.
        driveHead(np, nt);
    }

    /// <summary>
    /// Used for model positions, which go to the head as given, with no clamping.
    /// </summary>
    private void Drive(double p, double t)
    {
        ShowAxes(p, t);
        current = (p, t);
        driveHead(p, t);
    }

    private void Capture(int k)
    {
        // A live reading wins over the last driven position, and the controls are refreshed to it.
        if (readLive() is { } live)
        {
            current = live;
            ShowAxes(live.pan, live.tilt);
        }

        // Also catches the startup case where nothing has set a position yet.
        if (current is not (double cp, double ct))
        {
            hint.Text = Loc.T("Aucune valeur pan/tilt en cours pour cette lyre : réglez-la d'abord (curseurs ou « Modèle »).");
            return;
        }

        pan[k] = cp;
        tilt[k] = ct;
        Refresh();
    }

    private void Refresh()
    {
        for (int i = 0; i < 6; i++)
        {
            // Capture, prefill and forget always write both axes together, so in practice set
            // depends on pan alone.
            bool set = pan[i] is not null && tilt[i] is not null;
            // Example: pan 0.4237 is shown as "pan 42.4".
            values[i].Text = set ? $"pan {pan[i]!.Value * 100:0.0}  tilt {tilt[i]!.Value * 100:0.0}" : "—";
            values[i].Foreground = set ? Ok : Muted;
        }

        // Only the four corners are counted, and only by pan, the same test Save uses.
        int corners = Enumerable.Range(0, 4).Count(i => pan[i] is not null);
        // The wall extension is mentioned only when both wall points exist, matching the rule Save
        // applies.
        hint.Text = corners >= 4
            ? Loc.T("Les quatre coins sont là : vous pouvez enregistrer") + (pan[4] is not null && pan[5] is not null ? Loc.T(" (avec l'extension au mur du fond).") : ".")
            : Loc.T("{0}/4 coins de scène capturés — les quatre sont nécessaires pour enregistrer.", corners);
    }

    private async Task Save()
    {
        // All four stage corners are required; the window stays open with a message otherwise.
        if (Enumerable.Range(0, 4).Any(i => pan[i] is null))
        {
            hint.Text = Loc.T("Capturez d'abord les quatre coins de scène.");
            return;
        }

        LyreCalibration cal = new() { Ok = true };
        for (int i = 0; i < 4; i++)
        {
            cal.Pan[i] = pan[i]!.Value;
            cal.Tilt[i] = tilt[i]!.Value;
        }

        // A single wall point is dropped: WallOk stays false unless both 4 and 5 are present.
        if (pan[4] is not null && pan[5] is not null)
        {
            cal.WallOk = true;
            for (int i = 0; i < 2; i++)
            {
                cal.WPan[i] = pan[4 + i]!.Value;
                cal.WTilt[i] = tilt[4 + i]!.Value;
            }
        }

        // The window closes only after the caller has finished handling the calibration.
        await done(cal);
        Close();
    }
}
