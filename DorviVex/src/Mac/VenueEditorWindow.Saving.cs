/*
 * Handles part of the venue editor window. It keeps the aim hint and the X/Y/Z boxes in step with
 * the selected fixture, and turns mouse moves on the plan into hover tips, band selection, aiming
 * or dragging of one or several fixtures. Problems() is the single patch check behind the status
 * line, Save and SaveForBackground, so the same errors block both kinds of saving. Changes set
 * dirty through Touch or Edit. The host receives only a JsonStore clone of the venue, and dirty is
 * cleared only once the host accepts it. The loading flag is raised around every write the code
 * makes to the position boxes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Qlc;
using DorviVex.Core.Render;

namespace DorviVex.Mac;

public sealed partial class VenueEditorWindow : Avalonia.Controls.Window
{
    private static readonly IBrush Warn = VenueUi.Warn;

    // Pas de grille de placement : statique pour survivre aux ouvertures successives de l'éditeur.
    private static double gridStep = 1.0;

    // Case « Aimanter sur la grille » : statique, mémorisée d'une ouverture à l'autre comme la
    // grille ci-dessus.
    private static bool gridSnap = true;

    private static readonly IBrush Fg = VenueUi.Fg, Muted = VenueUi.Muted, PanelBg = VenueUi.PanelBg;

    // Valeur numérique d'un champ d'éditeur, 0 si illisible.
    internal static double NumValue(Avalonia.Controls.TextBox b) => TryNum(b.Text, out var v) ? v : 0;

    private void UpdateAimHint()
    {
        // With nothing selected there is nothing to aim, so the hint is blanked and the deduce
        // button stays disabled.
        if (cur == null) { aimHint.Text = ""; deduceBtn.IsEnabled = false; return; }
        defs.TryGetValue(cur.Definition, out var d);
        // Yaw and pitch can only be edited when the fixture is neither NoDirection nor Invisible.
        // When both flags are set, the Invisible text wins below.
        bool aimable = !cur.NoDirection && !cur.Invisible;
        yawBox.IsEnabled = pitchBox.IsEnabled = aimable;
        if (!aimable)
        {
            deduceBtn.IsEnabled = false;
            aimHint.Text = cur.Invisible
                ? Loc.T("Invisible : rien n'est dessiné pour cette fixture, ni sur le plan ni en simulation ")
                  + Loc.T("(elle reste affichée en fantôme tant qu'elle est sélectionnée).")
                : Loc.T("Sans direction : la fixture s'allume, mais aucun faisceau n'est dessiné et aucune ")
                  + Loc.T("orientation n'est demandée.");
            return;
        }
        // The deduce button needs an orientation the fixture actually has, not one the simulation
        // would infer.
        bool hasAim = FixtureAim.HasOrientation(cur);
        deduceBtn.IsEnabled = hasAim;
        // A mover gets its own hint whether or not it is oriented. An unknown definition leaves d
        // null, so IsMover is false and the fixed-fixture hint is used.
        if (IsMover(d))
        {
            aimHint.Text =
                Loc.T("Lyre : l'orientation dit comment elle est accrochée — le faisceau, lui, ")
                + Loc.T("suit le pan/tilt de la conduite. Le trait montre l'avant de la machine.");
            return;
        }
        aimHint.Text = hasAim
            ? Loc.T("Orientation définie : la simulation éclaire le point au bout de la ligne.")
            : Loc.T("Orientation déduite (ligne pointillée) : faute de réglage, la simulation braque ce ")
              + Loc.T("projecteur sur le plateau. Tirez la poignée ◇ pour la fixer.");
    }

    /// <summary>Une mouvante (lyre ou palan) : sa définition a une plage pan.</summary>
    private static bool IsMover(QlcFixtureDef? d) => d != null && d.PanMaxDeg > 0;

    private void FillPositionBoxes(PatchedFixture f)
    {
        var p = f.Position;
        // A missing position, or one with fewer than three values, leaves the boxes as they are.
        if (p == null || p.Length < 3) return;
        loading = true;
        // Invariant culture with "0.##" keeps a dot separator and at most two decimals: 3 gives
        // "3", 1.234 gives "1.23".
        xBox.Text = p[0].ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        yBox.Text = p[1].ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        zBox.Text = p[2].ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        loading = false;
    }

    // ---------- interactions plan ----------

    private void UpdateHoverTip(Avalonia.Point p)
    {
        string? tip = null;
        // A fixture dot under the pointer takes priority over an aim handle at the same spot.
        var hit = DotAt(p);
        if (hit != null)
            tip = Loc.T("{0}\n{1} @ {2}", hit.Name, hit.Definition, hit.Address)
                  + (hit.OutOfOrder ? Loc.T("\n⛔ en panne — masquée dans la simulation") : "")
                  + (hit.Invisible ? Loc.T("\n∅ invisible — hors du plan et de la simulation") : "")
                  + (hit.NoDirection ? Loc.T("\n◌ sans direction — aucun faisceau simulé") : "")
                  + (overlapIds.Contains(hit.Id) ? "\n⚠ plage DMX en conflit" : "");
        else if (AimHandleAt(p) is { } fx)
            // Visée à la souris : la poignée même indique la méthode. Pour une fixture dont
            // l'orientation est déduite, l'info-bulle le précise.
            tip = Loc.T("Tirez pour viser : la fixture s'oriente vers ce point")
                  + (FixtureAim.HasOrientation(fx) ? "" : Loc.T("\n(orientation actuellement déduite)"));
        // Tooltip and cursor are reset only when the text changes, so moving over the same target
        // does not restart the tooltip.
        if (tip == lastTip) return;
        lastTip = tip;
        ToolTip.SetTip(plan, tip);
        plan.Cursor = tip == null ? Cursor.Default : new Cursor(StandardCursorType.Hand);
    }

    private void OnPlanMouseMove(object? sender, PointerEventArgs e)
    {
        var p = e.GetPosition(plan);
        // Without the left button this is only hovering. With it, a band selection comes first,
        // then aiming, then dragging.
        if (!e.GetCurrentPoint(plan).Properties.IsLeftButtonPressed) { UpdateHoverTip(p); return; }
        if (bandStart.HasValue) { bandEnd = p; Redraw(); return; }
        if (aimFx != null) { AimAtPlanPoint(aimFx, p); return; }
        if (dragFx == null) return;
        // More than one entry in dragStart means a group drag. Each fixture moves from its
        // starting position by the same offset.
        if (dragStart.Count > 1)
        {
            double dx = (p.X - dragOrigin.X) / scale, dy = (p.Y - dragOrigin.Y) / scale;
            double minX = dragStart.Values.Min(v => v.x), maxX = dragStart.Values.Max(v => v.x);
            double minY = dragStart.Values.Min(v => v.y), maxY = dragStart.Values.Max(v => v.y);
            // The offset is clamped so the whole group stays inside the room. With minX=2, maxX=8
            // and RoomW=10, dx stays in [-2, 2]. If the group spans more than the room, Math.Max
            // makes both bounds -minX, which pins its leftmost fixture at 0.
            dx = Math.Clamp(dx, -minX, Math.Max(-minX, RoomW - maxX));
            dy = Math.Clamp(dy, -minY, Math.Max(-minY, RoomD - maxY));
            foreach (var (fx, s) in dragStart)
            {
                var pos = fx.Position;
                // Height is kept as it was, or 3.0 when the position has no third value.
                double z = pos != null && pos.Length >= 3 ? fx.Position![2] : 3.0;
                // Each position is computed from the start of the drag plus the total offset and
                // then snapped, so snapping never builds up over successive moves.
                fx.Position = new[] { SnapToGrid(s.x + dx), SnapToGrid(s.y + dy), z };
                RefreshListItem(fx);
            }
            // The boxes are refreshed only when the selected fixture is part of the dragged group.
            if (cur != null && dragStart.ContainsKey(cur)) FillPositionBoxes(cur);
            Touch();
            Redraw();
            return;
        }
        // Pointer minus the grab offset and the plan origin, divided by scale, clamped to the
        // room. With p.X=250, dragOffset.X=10, ox=40 and scale=20, x is 10.
        double nx = Math.Clamp((p.X - dragOffset.X - ox) / scale, 0, RoomW);
        double ny = Math.Clamp((p.Y - dragOffset.Y - oy) / scale, 0, RoomD);
        nx = SnapToGrid(nx); ny = SnapToGrid(ny);
        var cp = dragFx.Position;
        double nz = cp != null && cp.Length >= 3 ? dragFx.Position![2] : 3.0;
        dragFx.Position = new[] { nx, ny, nz };
        // Only the selected fixture shows its coordinates in the boxes.
        if (dragFx == cur)
        {
            loading = true;
            xBox.Text = nx.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            yBox.Text = ny.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            zBox.Text = nz.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            loading = false;
        }
        Touch();
        RefreshListItem(dragFx);
        Redraw();
    }

    // ---------- contrôles du patch ----------

    /// <summary>
    /// Erreurs bloquantes (identifiants vides ou en double, définition ou mode inconnus) et
    /// avertissements (adresses hors 1–512, canaux qui se chevauchent).
    /// </summary>
    private (List<string> bad, List<string> warn) Problems()
    {
        var bad = new List<string>();
        var warn = new List<string>();
        // Ids are compared case-insensitively, so "Par1" and "PAR1" count as duplicates.
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in venue.Fixtures)
        {
            // A blank id is reported under the fixture's name and never enters the set. Every
            // repeat after the first is reported.
            if (f.Id.Trim().Length == 0) bad.Add(Loc.T("« {0} » : identifiant vide", f.Name));
            else if (!ids.Add(f.Id)) bad.Add("identifiant en double : " + f.Id);
            // The mode is checked only when the definition is known.
            if (!defs.ContainsKey(f.Definition))
                bad.Add(Loc.T("{0} : définition inconnue « {1} »", f.Id, f.Definition));
            else if (defs[f.Definition].FindMode(f.Mode) == null)
                bad.Add(Loc.T("{0} : mode inconnu « {1} »", f.Id, f.Mode));
            // The last channel is Address + width - 1. For example, address 510 with width 4 ends
            // at 513 and raises a warning.
            if (f.Address < 1 || f.Address + ChanWidth(f) - 1 > 512)
                warn.Add(f.Id + " : adresse hors 1–512");
        }
        // The first fixture to claim a (universe, channel) pair keeps it, and each later claimant
        // is reported. Channels beyond 512 are skipped.
        var used = new Dictionary<(int universe, int channel), string>();
        // Both fixtures of each conflict are kept for the plan's warning rings and tooltip.
        var overlaps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in venue.Fixtures)
        {
            for (var ch = f.Address; ch < f.Address + ChanWidth(f) && ch <= 512; ch++)
            {
                if (used.TryGetValue((f.Universe, ch), out var other))
                {
                    warn.Add(Loc.T("canal {0} (univers {1}) : {2} et {3} se chevauchent", ch, f.Universe + 1, other, f.Id));
                    overlaps.Add(other); overlaps.Add(f.Id);
                }
                else used[(f.Universe, ch)] = f.Id;
            }
        }
        overlapIds = overlaps;
        // Distinct collapses identical messages, such as the same duplicate id listed three times.
        return (bad.Distinct().ToList(), warn.Distinct().ToList());
    }

    private void UpdateStatus()
    {
        var (bad, warn) = Problems();
        var all = bad.Concat(warn).ToList();
        var channels = venue.Fixtures.Sum(ChanWidth);
        // The highest universe index used, plus one, or 1 for an empty venue. The displayed count
        // is the larger of this and venue.Universes.
        var usedUniverses = venue.Fixtures.Count == 0 ? 1 : venue.Fixtures.Max(f => f.Universe) + 1;
        var universes = Math.Max(venue.Universes, usedUniverses);
        var text = (universes == 1
                       ? Loc.T("{0} fixtures, {1} canaux, 1 univers", venue.Fixtures.Count, channels)
                       : Loc.T("{0} fixtures, {1} canaux, {2} univers", venue.Fixtures.Count, channels, universes))
                   + (dirty ? Loc.T(" — modifié") : "");
        // At most three problems are listed, errors first. For five problems the line shows three
        // and "(+2)".
        status.Text = all.Count == 0
            ? text
            : text + "  ⚠ " + string.Join(" · ", all.Take(3)) + (all.Count > 3 ? $" (+{all.Count - 3})" : "");
        status.Foreground = all.Count == 0 ? Muted : Warn;
    }

    private async Task EditConnections()
    {
        // Enough rows for the declared universes and for every universe a fixture uses.
        var count = Math.Max(venue.Universes,
            venue.Fixtures.Count == 0 ? 0 : venue.Fixtures.Max(f => f.Universe) + 1);
        // Connexions connues de l'appelant si possible, sinon celles de la salle.
        var known = routesFor?.Invoke(venue) ?? venue.Connections.Select(r => r.Clone()).ToList();
        // There is always at least one row. A universe with no known route gets a "none"
        // placeholder whose Remote equals its index.
        var routes = Enumerable.Range(0, Math.Max(1, count)).Select(u =>
        {
            var r = known.FirstOrDefault(x => x.Index == u)?.Clone();
            return r ?? new UniverseRoute { Index = u, Kind = "none", Address = "", Remote = u };
        }).ToList();
        var dlg = new ConnectionsWindow(routes, false)
        {
            Title = Loc.T("Connexions DMX — {0}", venue.Name)
        };
        await dlg.ShowDialog(this);
        var result = dlg.Result;
        // A null result means the dialog was cancelled, and nothing changes.
        if (result == null) return;
        // Une route d'un type que la fenêtre ne connaît pas revient en « none » : laissée à la
        // même adresse, elle est remise comme elle était.
        string[] pureKinds = { "none", "artnet", "sacn", "usb", "udmx" };
        // Only the first routes.Count entries are compared, against the routes that were shown.
        for (var u = 0; u < result.Count && u < routes.Count; u++)
        {
            var o = routes[u];
            if (!pureKinds.Contains(o.Kind, StringComparer.OrdinalIgnoreCase)
                && result[u].Kind == "none"
                && result[u].Address == (o.Address ?? "").Trim())
                result[u] = o;
        }
        // Routes for universes beyond the dialog's rows are carried over unchanged from the venue.
        result.AddRange(venue.Connections.Where(r => r.Index >= routes.Count).Select(r => r.Clone()));
        if (cur == null)
        {
            venue.Connections = result;
            Touch();
        }
        else Edit(() => venue.Connections = result);
        // Recomputed so the status line reflects the change and the modified marker.
        UpdateStatus();
    }

    private async Task<bool> Save()
    {
        var (bad, warn) = Problems();
        // Blocking errors stop saving. The dialog lists the errors followed by the warnings.
        if (bad.Count > 0)
        {
            await MacDialogs.Info(this, Loc.T("Impossible d'enregistrer :\n\n") + string.Join("\n", bad.Concat(warn)), Loc.T("DorviVex — Salle"), MacIcon.Warning);
            return false;
        }
        // Warnings only need confirmation, and at most twelve are shown.
        var confirmed = warn.Count == 0 || await MacDialogs.Confirm(
            this, Loc.T("Des plages DMX se chevauchent :\n\n") + string.Join("\n", warn.Take(12)) + Loc.T("\n\nEnregistrer quand même ?"), Loc.T("DorviVex — Salle"), MacIcon.Warning);
        if (!confirmed) return false;
        // The host gets a clone, so the editor keeps its own copy. A false result or an exception
        // leaves dirty set.
        try { if (!await apply(JsonStore.Clone(venue))) return false; }
        catch (Exception e) { await MacDialogs.Info(this, e.Message, Loc.T("Enregistrement de la salle"), MacIcon.Error); return false; }
        dirty = false; Title = Loc.T("DorviVex {0} — Salle : {1}", DorviVex.App.AppInfo.Version, venue.Name); UpdateStatus();
        return true;
    }

    /// <summary>
    /// Enregistrement par l'hôte en arrière-plan : renvoie true si les changements ont été pris.
    /// Copie de secours dans un fichier si l'hôte n'est pas là ou échoue.
    /// </summary>
    public Func<Venue, bool>? BackgroundSave { get; set; }

    /// <summary>
    /// Modifications non enregistrées : confiées à <see cref="BackgroundSave"/> si la salle est
    /// sans problème, sinon copiées dans autosave/.
    /// </summary>
    public void SaveForBackground()
    {
        // Nothing happens when there are no unsaved changes.
        if (!dirty) return;
        var (problems, warn) = Problems();
        // Handing off needs a venue with no errors and no warnings, plus a callback that returns
        // true. A missing callback falls through to the autosave copy.
        if (problems.Count == 0 && warn.Count == 0
            && (BackgroundSave?.Invoke(JsonStore.Clone(venue)) ?? false))
        {
            dirty = false;
            Title = Loc.T("DorviVex {0} — Salle : {1}", DorviVex.App.AppInfo.Version, venue.Name);
            UpdateStatus();
            return;
        }
        try
        {
            var dir = Path.Combine(venueDir, "autosave");
            Directory.CreateDirectory(dir);
            var bad = Path.GetInvalidFileNameChars();
            // Characters not allowed in file names become '_', and a blank venue name becomes
            // "salle".
            var stem = new string((string.IsNullOrWhiteSpace(venue.Name) ? "salle" : venue.Name)
                .Select(c => bad.Contains(c) ? '_' : c).ToArray());
            // The timestamp keeps successive copies from overwriting each other. dirty stays set
            // after this copy.
            var file = Path.Combine(dir, $"{stem}-editeur-{DateTime.Now:yyyyMMdd-HHmmss}.venue.json");
            JsonStore.Save(file, venue);
            Core.AppLog.Warn("salle", Loc.T("Éditeur de salle : modifications non enregistrées copiées dans {0}", file));
        }
        catch (Exception e) { Core.AppLog.Warn("salle", e.Message); }
    }

    /// <summary>Plan de la salle : re-peint sur demande, sans animation permanente.</summary>
    private sealed class EditorPlan : Avalonia.Controls.Control
    {
        /// <summary>
        /// Drawing callback set by the window. The control draws nothing without it.
        /// </summary>
        public Action<DrawingContext, Avalonia.Rect>? Paint;
        public override void Render(DrawingContext ctx)
        {
            // The transparent fill covers the whole bounds, so pointer events reach the plan even
            // where nothing is drawn.
            ctx.FillRectangle(Brushes.Transparent, new Avalonia.Rect(Bounds.Size));
            Paint?.Invoke(ctx, new Avalonia.Rect(Bounds.Size));
        }
    }
}
