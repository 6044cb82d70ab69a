/*
 * Drives the side panel's fixture block, scope banner, cue-step fields and colour/aim tools from
 * the current show session, which `session()` supplies and which may be null. `Refresh` is the
 * central rebuild: it hooks the session's effect-mode event, reloads the target tree, mode banner,
 * step fields, palettes and sliders, and uses `syncingStep` so that loading fields does not write
 * them back. Field edits go the other way through `StepPropsChanged` and `CommitFixture`, while
 * colour and aim gestures go through `Apply`, which picks the key scene or the current step.
 * Slider drags are coalesced by a throttle timer so that only the latest action per key runs on
 * each tick.
 */
using System.Linq;

namespace DorviVex.Mac;

using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Render;

public sealed partial class ScenePanel : DockPanel
{
    /// <summary>Show the fixture picked on the plan so it can be pointed by hand: height, yaw/pitch and
    /// its flags. Null hides the block and leaves the orientation tool.</summary>
    public void ShowFixture(PatchedFixture fx)
    {
        // The fixture is stored before the null check, so a null call also makes `CommitFixture`
        // and `OrientAt` do nothing afterwards.
        fixture = fx;
        fixtureBox.IsVisible = fx != null;
        if (fx == null)
        {
            // `ToolChanged` fires only when the orientation tool was actually on, so hiding an
            // already idle block raises no event.
            if (orientTool.IsChecked == true) { orientTool.IsChecked = false; ToolChanged?.Invoke(CurrentTool); }
            return;
        }
        // Setting the controls below fires their change handlers; while `syncingFx` is true
        // `CommitFixture` returns at once, so half-loaded values are never written back to the
        // fixture.
        syncingFx = true;
        // The universe is shown one-based, so Universe 0, Address 17 reads "U1.17".
        fixtureTitle.Text = $"{fx.Name}  ({fx.Id} · U{fx.Universe + 1}.{fx.Address})";
        // A position with fewer than three entries shows height 0, and `CommitFixture` checks the
        // length again so that 0 is never written into a short array.
        fxHeight.Value = (decimal)(fx.Position is { Length: >= 3 } p ? p[2] : 0);
        var known = FixtureAim.HasOrientation(fx);
        fxYaw.Value = (decimal)System.Math.Round(FixtureAim.YawOf(fx), 1);
        fxPitch.Value = (decimal)System.Math.Round(FixtureAim.PitchOf(fx), 1);
        // An unset orientation is only deduced. Say so in the fields rather than presenting the assumption
        // as the fixture's actual state.
        fxYaw.Watermark = fxPitch.Watermark = known ? null : Loc.T("déduite");
        // The fields are emptied after being filled, and `CommitFixture` treats an empty field as
        // untouched, so a deduced orientation is never stored unless the operator types a value.
        if (!known) { fxYaw.Value = null; fxPitch.Value = null; }
        fxUpright.IsChecked = fx.Upright;
        fxNoDir.IsChecked = fx.NoDirection;
        fxInvisible.IsChecked = fx.Invisible;
        fxOut.IsChecked = fx.OutOfOrder;
        // A fixture flagged NoDirection cannot be aimed, so the yaw and pitch fields and the
        // orientation tool are disabled together.
        fxYaw.IsEnabled = fxPitch.IsEnabled = orientTool.IsEnabled = !fx.NoDirection;
        syncingFx = false;
    }

    /// <summary>Fixture fields → the fixture. Empty fields leave that value untouched, and typing a pitch
    /// alone keeps the current pan rather than zeroing it.</summary>
    private void CommitFixture()
    {
        if (syncingFx || fixture is not { } f) return;
        // Height is written only when the position has a third entry and the field holds a value.
        if (f.Position is { Length: >= 3 } && fxHeight.Value is { } h)
            f.Position[2] = (double)h;
        // Example: yaw typed as 90 with pitch left empty takes the second branch and keeps the
        // pitch `FixtureAim.PitchOf` reports, rather than pitch 0.
        if (fxYaw.Value is { } yaw && fxPitch.Value is { } pitch)
            FixtureAim.SetOrientation(f, (double)yaw, (double)pitch);
        else if (fxYaw.Value is { } yawOnly)
            FixtureAim.SetOrientation(f, (double)yawOnly, FixtureAim.PitchOf(f));
        else if (fxPitch.Value is { } pitchOnly)
            FixtureAim.SetOrientation(f, FixtureAim.YawOf(f), (double)pitchOnly);
        // The four flags are always written from their checkboxes, even when only an angle was
        // edited.
        f.Upright = fxUpright.IsChecked == true;
        f.NoDirection = fxNoDir.IsChecked == true;
        f.Invisible = fxInvisible.IsChecked == true;
        f.OutOfOrder = fxOut.IsChecked == true;
        FixtureChanged();
        // This repeats the enabling rule from `ShowFixture`, because ticking NoDirection here must
        // lock the angle fields at once.
        fxYaw.IsEnabled = fxPitch.IsEnabled = orientTool.IsEnabled = !f.NoDirection;
    }

    /// <summary>Point the shown fixture straight at a floor position.</summary>
    public void OrientAt(double x, double y)
    {
        // Aiming needs a full x/y/z position; otherwise nothing happens and no change is
        // announced.
        if (fixture is not { Position: { Length: >= 3 } p } f) return;
        var (yaw, pitch) = FixtureAim.AimAt(p, x, y, 0, FixtureAim.YawOf(f));
        // Rounding to one decimal matches what `ShowFixture` displays, so a computed 37.26° is
        // stored and shown as 37.3.
        FixtureAim.SetOrientation(f, System.Math.Round(yaw, 1), System.Math.Round(pitch, 1));
        // `ShowFixture` reloads the fields from the new angles; `syncingFx` keeps that reload from
        // committing them again.
        FixtureChanged(); ShowFixture(f);
    }

    private void FixtureChanged()
    {
        // With no session the venue change is still announced to listeners.
        var s = session(); s?.FixtureEdited();
        VenueChanged?.Invoke();
    }

    /// <summary>The group picked in the toolbar, or none. The selection survives a venue edit, so it is only
    /// offered while the group is still among the rig's own groups: acting on a forgotten name would
    /// fail with «&#160;no group&#160;» while the toolbar insisted the group was the target.</summary>
    private string SelectedGroupName()
    {
        var n = groupPick.SelectedItem as string;
        // The name is matched exactly against the venue's groups; a non-string selection, a
        // missing session or a removed group all give null.
        return n != null && session() is { } s && s.Patch.Venue.Groups.Any(g => g.Name == n) ? n : null;
    }

    /// <summary>Reflect the tree's selection: its size is announced in the status line.</summary>
    public void SelectionCount(int n)
    {
        // Zero selected clears the status text, and `PlanPicked` runs in every case.
        selCount.Text = n == 0 ? "" : Loc.T("{0} projecteur(s) choisi(s)", n);
        PlanPicked();
    }

    /// <summary>
    /// `op` returns an error message or null. The message, or `done` on success, is always
    /// reported, but the tree is rebuilt and the venue announced only on success.
    /// </summary>
    private void GroupOp(System.Func<ShowSession, string> op, string done)
    {
        ShowSession s = session();
        if (s == null) return;
        var err = op(s);
        report(err ?? done);
        if (err != null) return;
        treeSignature = "";     // force the rebuild
        Refresh();
        VenueChanged?.Invoke();
    }

    /// <summary>Does the current selection say which lyres a colour aim is meant for? Without one the aim
    /// would silently change nothing, so the action is refused with the reason rather than run empty.
    /// Accepts the key-scene selection too.</summary>
    public bool AimAllowed(bool zone)
    {
        // Any one of three sources is enough: the panel's effective targets, the plan selection,
        // or a key scene with targets.
        if (EffectiveTargets().Any() || PlanSelection?.Invoke() is { Count: > 0 }
            || session() is { KeyScene: not null, KeyTargets: { Count: > 0 } }) return true;
        report(zone ? Loc.T("Zone : sélectionnez d'abord une ou plusieurs lyres")
                    : Loc.T("Viser : sélectionnez d'abord une ou plusieurs lyres"));
        return false;
    }

    public void AimAt(double x, double y)
    {
        // `AimAllowed` has already reported why when it refuses, so returning silently is enough
        // here.
        if (!AimAllowed(false)) return;
        // «&#160;Zoom à la visée&#160;» is off by default: aiming moves pan/tilt and leaves the zoom the operator
        // chose. Ticked, the same gesture also tightens the beam so the light lands on the aim point
        // instead of washing the room.
        Apply("aim_at", new
        {
            targets = Selected(), x, y,
            height = faceHeight.IsChecked == true ? 1.7 : 0,
            tight_spot = aimZoom.IsChecked == true
        });
    }

    public void CoverZone(double x0, double x1, double y0, double y1)
    {
        if (!AimAllowed(true)) return;
        // The rectangle bounds are passed as given; this method does not reorder x0/x1 or y0/y1.
        Apply("cover_area", new { targets = Selected(), x_from = x0, x_to = x1, y_from = y0, y_to = y1 });
    }

    /// <summary>
    /// Unknown palette kinds are shown as their raw key.
    /// </summary>
    private static string KindLabel(string k) => k switch
    {
        "color" => Loc.T("couleur"), "position" => Loc.T("position"), "beam" => Loc.T("faisceau"), _ => k
    };
    private static TextBlock Caption(string t) => new() { Text = t, Foreground = Brushes.Gray, FontSize = 12, Margin = new Thickness(0, 6, 0, 0) };
    private static TextBlock RowLabel(string t) => new() { Text = t, Width = 34, FontSize = 12, Foreground = Brushes.Gray,
        VerticalAlignment = VerticalAlignment.Center };
    private static DockPanel LabelledRow(TextBlock label, Control slider)
    {
        // The label is docked left and the slider added last, so the slider fills the remaining
        // width.
        var p = new DockPanel(); DockPanel.SetDock(label, Dock.Left); p.Children.Add(label); p.Children.Add(slider); return p;
    }
    /// <summary>The targets the colour tools act on, read at the moment a tool is pressed: the write
    /// targets of the session, or the effective targets when there is no session.</summary>
    public string[] Selected()
    {
        var s = session();
        // A new array is built on every call, so callers get the targets at the moment the tool is
        // used.
        return s == null ? EffectiveTargets().ToArray() : WriteTargets(s).ToArray();
    }

    /// <summary>Mode bar: which scope the settings below will act on (attached transition's key
    /// image, effect, or sequence), inspected straight from the session.</summary>
    private void ShowMode(ShowSession s)
    {
        bool key = s?.KeyLabel != null;                 // a transition's key image, even on a steady cue
        var eff = s?.EditingEffect;
        bool effectOpen = key || eff != null;           // the whole panel edits an effect, not the sequence
        // `named` means no effect or key image is open and the step index is outside the show,
        // either -1 or past the last step.
        bool named = s != null && !effectOpen && (step() < 0 || step() >= s.Show.Steps.Count);
        // The warm background marks every state where edits do not go to an ordinary selected
        // scene.
        modeBanner.Background = new SolidColorBrush(effectOpen || named ? Color.FromRgb(74, 46, 8) : Color.FromRgb(35, 35, 41));
        modeText.Foreground = new SolidColorBrush(key ? Color.FromRgb(246, 207, 142) : eff != null || named
            ? Color.FromRgb(250, 199, 117) : Color.FromRgb(154, 154, 165));
        // The precedence is key image, then effect, then no scene, then sequence; `s` is non-null
        // whenever `key` is true, so `s.KeyLabel` is safe there.
        modeText.Text = key ? Loc.T("MODE TRAJECTOIRE — « {0} » : les réglages modifient l'image clé sélectionnée", s.KeyLabel)
            : eff != null ? Loc.T("MODE EFFET — « {0} » : les réglages modifient l'effet, pas la séquence", eff.Name)
            : named ? Loc.T("Aucune scène sélectionnée.") + " " + Loc.T("Choisissez une scène")
            : Loc.T("Mode séquence — les réglages définissent l'éclairage de la scène");
        endEffectBtn.IsVisible = effectOpen;
        finalHeader.Text = key ? Loc.T("Image clé de « {0} »", s.KeyLabel)
            : eff != null ? Loc.T("Contenu de l'effet « {0} »", eff.Name)
            : Loc.T("État final (double-clic = reprendre)");
    }

    /// <summary>Watch for the session handed to us. Entering an effect replaces the editing scene without
    /// the selected index moving at all, which is why waiting for a selection event missed it: the panel
    /// kept showing the sequence it was on, and «Fondu en entrée» went on touching the wrong scene.</summary>
    private void HookSession(ShowSession s)
    {
        // The same session is already subscribed; re-subscribing would attach `OnEffectMode` twice
        // and run every refresh twice.
        if (ReferenceEquals(s, hooked)) return;
        if (hooked != null) hooked.EffectModeChanged -= OnEffectMode;
        hooked = s;
        if (s != null) s.EffectModeChanged += OnEffectMode;
        // Recording the current effect and key label as the baseline stops the first notification
        // or refresh from treating an effect already open as newly entered.
        lastEffect = s?.EditingEffect;
        lastKeyLabel = s?.KeyLabel;
    }

    /// <summary>The session announced an edit-scope change. Entering a new effect rebuilds the target tree
    /// and ticks exactly the effect's own groups.</summary>
    private void OnEffectMode()
    {
        var s = session();
        if (s == null) return;
        // Only a different effect instance resets the ticks to its own groups. Leaving an effect,
        // or re-notifying on the same one, keeps the operator's current ticks.
        if (s.EditingEffect != null && !ReferenceEquals(s.EditingEffect, lastEffect))
        {
            lastEffect = s.EditingEffect;
            BuildTargetTree(s);
            CheckOnly(s.EditingEffect.Scene.Groups.Select(g => g.Group).ToList());
        }
        // Updated even when leaving, so `lastEffect` becomes null and re-entering the same effect
        // later counts as new.
        lastEffect = s.EditingEffect;
        Refresh();
    }

    // ---------- rebuilding from the session ----------

    public void Refresh()
    {
        ShowSession s = session();
        int index = step();
        // The session is hooked before anything is read from it, so effect-mode changes after this
        // refresh are not missed.
        HookSession(s);
        LoadPalette();

        // Same precedence as the mode banner: key image, effect, no session, out-of-range step,
        // then the numbered step with its label.
        header.Text = s is { KeyLabel: { } k } ? Loc.T("Image clé de « {0} »", k)
            : s is { EditingEffect: { } eff } ? Loc.T("Contenu de l'effet « {0} »", eff.Name)
            : s == null ? Loc.T("Réglages de la scène")
            : index < 0 || index >= s.Show.Steps.Count ? Loc.T("Choisissez une scène")
            : Loc.T("Réglages de la scène {0}", $"{index + 1}. {s.StepLabel(index)}");
        BuildTargetTree(s);
        ShowMode(s);
        if (s?.KeyLabel != lastKeyLabel)
        {
            // A different transition (or back to ordinary cues) is a different selection, so its targets take
            // over the tree. The same key scene choosing camera 1 then camera 2 must NOT do this, or the
            // selection the operator just made for camera 2 is reverted to camera 1.
            lastKeyLabel = s?.KeyLabel;
            if (s?.KeyLabel != null && s.KeyTargets.Count > 0) CheckOnly(s.KeyTargets.ToList());
        }

        // While true, `StepPropsChanged` ignores the change events raised by filling the fields
        // below.
        syncingStep = true;
        ShowStep st = s != null && index >= 0 && index < s.Show.Steps.Count ? s.Show.Steps[index] : null;
        // With no valid step every step control is disabled, though trigger, fade and loop keep
        // their last values.
        foreach (var c in new Control[] { trigger, autoDelay, fade, loop, label, loopMax, note, extra })
            c.IsEnabled = st != null;
        if (st != null)
        {
            var t = st.Trigger.Trim();
            // Example: "auto:3.5" or plain "auto" gives index 1, "chain" gives 2, and "go" or
            // anything else gives 0. Case is ignored.
            trigger.SelectedIndex = t.StartsWith("auto", System.StringComparison.OrdinalIgnoreCase) ? 1 : t.Equals("chain", System.StringComparison.OrdinalIgnoreCase) ? 2 : 0;
            int colon = t.IndexOf(':');
            // A comma decimal is accepted, so "auto:1,5" shows 1.5. A missing colon or unparsable
            // delay shows 2.
            autoDelay.Value = trigger.SelectedIndex == 1 && colon > 0
                && decimal.TryParse(t[(colon + 1)..].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 2m;
            autoDelay.IsVisible = autoUnit.IsVisible = trigger.SelectedIndex == 1;
            fade.Value = (decimal)st.FadeSeconds;
            loop.IsChecked = st.Loop;
            // A null or non-positive cap shows empty; 12.5 shows "12.5" and 3.333 shows "3.33".
            loopMax.Text = st.LoopMaxSeconds is double n && n > 0 ? n.ToString("0.##", CultureInfo.InvariantCulture) : "";
            loopMax.IsEnabled = st.Loop;
            label.Text = st.Label ?? "";
            note.Text = st.Note ?? "";
            extra.Text = st.ExtraCommands ?? "";
        }
        else { label.Text = loopMax.Text = note.Text = extra.Text = ""; }
        syncingStep = false;

        var allPalettes = s != null ? s.Patch.Palettes.Palettes.ToList() : new List<Palette>();
        var names = allPalettes.Select(p => p.Name).ToList();
        // The palette list is compared by names only and rebuilt when the names or their order
        // differ.
        if (!names.SequenceEqual(paletteNames))
        {
            paletteNames = names;
            palettes.ItemsSource = allPalettes.Select(p => p.Name + "  (" + KindLabel(p.Kind) + ")").ToList();
        }
        LoadSelectionIntoSliders();
        UpdateSettingsPanel();
        RefreshFinalList();
    }

    /// <summary>Step props fields → model.</summary>
    private void StepPropsChanged()
    {
        if (syncingStep) return;
        ShowSession s = session();
        if (s == null) return;
        int index = step();
        if (index < 0 || index >= s.Show.Steps.Count) return;
        ShowStep m = s.Show.Steps[index];
        // This signature of every editable field lets an edit that changes nothing return before
        // `s.Changed` is called.
        string Sig(ShowStep x) => $"{x.Trigger}|{x.FadeSeconds}|{x.Loop}|{x.LoopMaxSeconds}|{x.Label}|{x.Note ?? ""}|{x.ExtraCommands}";
        var before = Sig(m);
        autoDelay.IsVisible = autoUnit.IsVisible = trigger.SelectedIndex == 1;
        // The delay is written with invariant culture, so 2.5 becomes "auto:2.5" and an empty
        // delay becomes "auto:2".
        m.Trigger = trigger.SelectedIndex switch { 1 => "auto:" + (autoDelay.Value ?? 2).ToString(CultureInfo.InvariantCulture), 2 => "chain", _ => "go" };
        m.FadeSeconds = (double)(fade.Value ?? 0);
        m.Loop = loop.IsChecked == true;
        // A typed value above zero is kept exactly; anything else clears the cap.
        m.LoopMaxSeconds = double.TryParse((loopMax.Text ?? "").Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var cap) && cap > 0 ? cap : null;
        loopMax.IsEnabled = m.Loop;
        var newLabel = (label.Text ?? "").Trim();
        // Leading @ signs are stripped, so "@intro" becomes "intro". An empty field gives null,
        // but "@" alone gives an empty string.
        var finalLabel = newLabel.Length > 0 ? newLabel.TrimStart('@') : null;
        var labelChanged = finalLabel != m.Label;
        m.Label = finalLabel;
        // The note is stored as an empty string rather than null; `Sig` treats both the same.
        m.Note = note.Text ?? "";
        // An empty extra-commands box stores null.
        var rawExtra = extra.Text; m.ExtraCommands = rawExtra is { Length: > 0 } ? rawExtra : null;

        if (Sig(m) == before) return;
        s.Changed(index);
        // `StepLabelChanged` fires only after a real change that includes the label.
        if (labelChanged) StepLabelChanged?.Invoke();
    }

    /// <summary>Apply an edit to the step, or to the lamps framed by a chosen transition's key images</summary>
    private void Apply(string tool, object input)
    {
        ShowSession s = session();
        if (s == null) return;
        // An open key scene takes every edit instead of the selected step. Only the summary's
        // first line reaches the status line.
        var summary = s.KeyScene != null ? s.ApplyToKey(tool, input) : s.Apply(step(), tool, input);
        report(summary.Split('\n')[0]);
        RefreshFinalList();
    }

    // ---------- the colour editor (intensité + RGB) ----------

    private static Slider CompSlider() => new() { Minimum = 0, Maximum = 255, Value = 0 };

    /// <summary>Coalesce rapid changes: only the last action per key runs, on the next tick of the
    /// throttle timer.</summary>
    private void Throttled(string key, System.Action a)
    {
        // A later action for the same key replaces the pending one, so a fast drag produces one
        // apply per tick.
        pending[key] = a;
        if (!throttle.IsEnabled) throttle.Start();
    }

    private void InitSettings()
    {
        throttle.Tick += (_, _) =>
        {
            // The timer is stopped first so it fires once per burst. The actions are copied out
            // and the map cleared before they run, so a `Throttled` call made by an action queues
            // for the next tick.
            throttle.Stop();
            var run = pending.Values.ToList(); pending.Clear();
            foreach (var a in run) a();
        };

        foreach (var s in new[] { rS, gS, bS })
            s.PropertyChanged += (_, e) =>
            {
                // PropertyChanged reports every property, so only value changes go further.
                if (e.Property != RangeBase.ValueProperty) return;
                // The swatch follows the sliders even while they are being loaded; only the apply
                // step is skipped.
                UpdateSwatch();
                if (loadingSliders) return;
                // The lambda reads the sliders when the tick runs, so the applied colour is the
                // latest position and not the one at queue time.
                if (PartsTargeted) Throttled("cells", () => ApplyPaletteToCells((int)rS.Value, (int)gS.Value, (int)bS.Value));
                else Throttled("colour", () => ApplyColour((int)rS.Value, (int)gS.Value, (int)bS.Value));
            };
        InitParts();

        // Pan and tilt use separate keys, so moving both within one tick applies both.
        panS.PropertyChanged += (_, e) => { if (e.Property == RangeBase.ValueProperty && !loadingSliders) Throttled("pan", () => ApplyPosition(true)); };
        tiltS.PropertyChanged += (_, e) => { if (e.Property == RangeBase.ValueProperty && !loadingSliders) Throttled("tilt", () => ApplyPosition(false)); };

        paletteImg.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(paletteImg).Properties.IsLeftButtonPressed) return;
            // Capturing the pointer keeps drag events coming to the image when the cursor leaves
            // it.
            e.Pointer.Capture(paletteImg);
            PalettePick(e.GetPosition(paletteImg));
        };
        paletteImg.PointerMoved += (_, e) =>
        {
            if (e.GetCurrentPoint(paletteImg).Properties.IsLeftButtonPressed) PalettePick(e.GetPosition(paletteImg));
        };
        paletteImg.PointerReleased += (_, e) => e.Pointer.Capture(null);
        paletteBorder.Child = paletteImg;

        // Double-clicking a line of the final list selects exactly the lamps it lists.
        finalList.DoubleTapped += (_, _) =>
        {
            var i = finalList.SelectedIndex;
            // The index is checked against `finalListGroups`, so a row without a matching group
            // does nothing.
            if (i >= 0 && i < finalListGroups.Count) CheckOnly(new[] { finalListGroups[i].Group });
        };

        // The flag is remembered across restarts, so the choice sticks until the operator changes it again.
        aimZoom.Content = Loc.T("zoom à la visée");
        ToolTip.SetTip(aimZoom, Loc.T("Décoché : « Viser » ne règle que le pan et le tilt, votre zoom est conservé.\n"
            + "Coché : la visée resserre aussi le faisceau pour un spot d'environ 1 m sur la cible.\n"
            + "Le mode « Zone » dimensionne toujours le faisceau à la cellule, c'est son objet."));
        aimZoom.IsChecked = InspectorSettings.Current.AimSetsZoom;
        aimZoom.IsCheckedChanged += (_, _) =>
        {
            // Every toggle is saved at once.
            InspectorSettings.Current.AimSetsZoom = aimZoom.IsChecked == true;
            InspectorSettings.Current.Save();
        };
    }

    private static StackPanel SliderRow(string label, Control slider, Control after = null)
    {
        var row = new DockPanel();
        var l = new TextBlock { Text = label, Width = 34, FontSize = 12, Foreground = Brushes.Gray, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(l, Dock.Left);
        row.Children.Add(l);
        // The optional trailing control is docked right before the slider is added, so the slider
        // fills the space between label and control.
        if (after != null) { DockPanel.SetDock(after, Dock.Right); row.Children.Add(after); }
        row.Children.Add(slider);
        // The row is wrapped in a StackPanel.
        return new() { Children = { row } };
    }
}
