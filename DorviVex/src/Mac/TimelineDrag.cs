/*
 * Lets inspector ListBoxes act as drag sources whose drops a timeline reads back as a kind plus a
 * name. HookSource adds tunnel-phase pointer handlers to a list: a left press arms a drag, a
 * release disarms it, and a move of 6 or more units starts a copy drag that carries the selected
 * string under that kind's application format. From reads the drop by trying each kind's format in
 * turn and falls back to the static current payload. That payload exists only while a drag runs,
 * and every hooked list shares it.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using DorviVex.Core;

namespace DorviVex.Mac;

/// <summary>
/// Drag source for the Inspector → Timeline drop. The Inspector lists are plain ListBoxes and the
/// Timeline is a drop target, so dropping runs the existing click-the-list-then-click-the-timeline
/// handler at the drop point — adding the action, its media duration and any projection arrows.
/// A short move past a small threshold arms the drag without eating the click that selects.
/// </summary>
public static class TimelineDrag
{
    /// <summary>
    /// These kind values key the formats table and name each application format, so any kind given
    /// to HookSource must be one of these five.
    /// </summary>
    public const string Group = "dsGroup", Media = "dsMedia", Effect = "dsEffect", Traj = "dsTraj", Other = "dsOther";

    /// <summary>
    /// Catalogue keys for the Other kind; the list shows them through Loc.T.
    /// </summary>
    public const string OtherStopSound = "Stop son", OtherVolume = "Niveau sonore", OtherGoto = "Aller à la scène…",
        OtherParallel = "Démarrer une séquence parallèle…", OtherParallelEnd = "Terminer la séquence parallèle…",
        OtherTogglePause = "Pause (attendre)", OtherBlackout = "Noir", OtherSilence = "Silence",
        OtherWaitKey = "Attendre une touche…", OtherWait = "Attendre une heure, une date, le soleil…",
        OtherWaitLine = "Attendre une réplique…", OtherMonitor = "Afficheur…", OtherRobot = "Robot…",
        OtherMask = "Masque…", OtherPlug = "Prise…", OtherDynFx = "Effet dynamique…", OtherPixelMap = "Pixel mapping…";

    /// <summary>
    /// Shared by every hooked list and non-null only between the start and end of one drag.
    /// </summary>
    private static Payload? current;

    /// <summary>Strings in the currently loaded language don't round-trip the drag, so the "Other"
    /// label is matched back to its key before the payload is built.</summary>
    public static string OtherKey(string label) => OtherKeys.FirstOrDefault(k => Loc.T(k) == label) ?? label;

    /// <summary>
    /// OtherKey scans these keys in order and returns the first one whose translation equals the
    /// label; a label that matches none comes back unchanged.
    /// </summary>
    public static readonly string[] OtherKeys = ["Stop son", "Niveau sonore", "Aller à la scène…", "Démarrer une séquence parallèle…",
        "Terminer la séquence parallèle…", "Noir", "Silence", "Attendre une touche…", "Attendre une heure, une date, le soleil…",
        "Attendre une réplique…", "Afficheur…", "Robot…", "Masque…", "Prise…", "Effet dynamique…", "Pixel mapping…"];

    /// <summary>
    /// Each call captures its own origin and flags, so lists never share arming state.
    /// </summary>
    public static void HookSource(ListBox list, string kind, Func<string, string>? keyOf = null)
    {
        // No drag on Android: Avalonia's DragDrop has no Android backend, and the pointer chain it
        // hooks throws once during the first press ("Cannot start dragging: Pointer event threshold
        // not exceeded.") — so Drag & Drop stays desktop only.
        if (OperatingSystem.IsAndroid() || OperatingSystem.IsIOS()) return;
        Point origin = default;
        bool armed = false, dragging = false;
        // Tunnel routing with handledEventsToo sees the press even when the ListBox handles it for
        // selection; a press with any other button leaves the list disarmed.
        list.AddHandler(InputElement.PointerPressedEvent, (_, e) => { armed = e.GetCurrentPoint(list).Properties.IsLeftButtonPressed; origin = e.GetPosition(list); }, Avalonia.Interactivity.RoutingStrategies.Tunnel, true);
        // A release before the threshold disarms, so a plain click only selects.
        list.AddHandler(InputElement.PointerReleasedEvent, (_, _) => armed = false, Avalonia.Interactivity.RoutingStrategies.Tunnel, true);
        list.AddHandler(InputElement.PointerMovedEvent, async (_, e) =>
        {
            // Must set `dragging` before the awaited drag: a move queued mid-drag re-fires
            // PointerMoved on this source, and (armed && !dragging) would then run the next
            // DoDragDropAsync while the first is still inside DragDrop.Setup's Task.Run — where a
            // future move hook with an empty data transfer makes it throw "There is no data to drag".
            if (!armed || dragging || !e.GetCurrentPoint(list).Properties.IsLeftButtonPressed || list.SelectedItem is not string item) return;
            var p = e.GetPosition(list);
            // Uses Manhattan distance: a move of (3, 2) sums to 5 and is ignored, while (4, 2)
            // sums to 6 and starts the drag.
            if (Math.Abs(p.X - origin.X) + Math.Abs(p.Y - origin.Y) < 6) return;
            armed = false; dragging = true;
            // keyOf maps the shown text to its key; when keyOf is absent or returns null, the text
            // itself is used. current is set before the await so From can fall back on it.
            var payload = new Payload(kind, keyOf?.Invoke(item) ?? item); current = payload;
            try
            {
                var data = new DataTransfer();
                // A kind missing from formats throws here; the catch logs it and the finally still
                // clears the state.
                data.Add(DataTransferItem.Create(formats[kind], payload.Name));
                await DragDrop.DoDragDropAsync(e, data, DragDropEffects.Copy);
            }
            catch (Exception ex) { AppLog.Warn("ui", ex.Message); }
            finally { current = null; dragging = false; }  // the static payload outlives a listbox selection change
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel, true);
    }

    /// <summary>Only strings round-trip the platform drag pasteboards, so group/effect travel by their
    /// catalogue key and trajectory by its free-text name.</summary>
    public static Payload? From(DragEventArgs e)
    {
        try
        {
            // Kinds are tried in array order and the first format present wins; any read failure
            // ends up at the fallback.
            foreach (var kind in Kinds)
                if (e.DataTransfer.TryGetValue(formats[kind]) is { } name) return new Payload(kind, name);
        }
        catch { /* empty payload */ }
        // Outside a drag started here, this is null, so a foreign drop yields no payload.
        return current;  // the drop may not re-read the pasteboard (seen in the packaged scene list)
    }

    /// <summary>macOS drops in the packaged app only log DragOver: the drop mask comes from
    /// pasteboard types registered at launch, which a replaced bundle leaves stale. A per-session
    /// application format registers fresh types — without it the Timeline accepts nothing.</summary>
    private static readonly string[] Kinds = [Group, Media, Effect, Traj, Other];
    /// <summary>
    /// Built once at type initialisation, with one string application format per kind.
    /// </summary>
    private static readonly Dictionary<string, DataFormat<string>> formats = Kinds.ToDictionary(k => k,
        k => DataFormat.CreateStringApplicationFormat($"fr.vallenix.dorvivex.{k}"));

    public readonly record struct Payload(string Kind, string Name)
    {
        /// <summary>
        /// For example, a Traj payload named "A" reads "↝ A", Other names are translated and the
        /// rest show as is.
        /// </summary>
        public string Label => Kind == Traj ? $"↝ {Name}" : Kind == Other ? Loc.T(Name) : Name;
    }
}
