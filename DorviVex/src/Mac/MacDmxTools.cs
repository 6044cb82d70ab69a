/*
 * Builds the callbacks that the DMX monitor and fader windows use to read the active line's frame
 * and to take, release or release all channel overrides, pushing the session's overlays after each
 * change. The session is fetched through the delegate on every call, so every callback follows the
 * line that is currently active. Only one monitor window exists at a time, while the fader window
 * is closed and reopened.
 */
using System;
using Avalonia.Controls;
using DorviVex.Core;
using DorviVex.Core.Render;

namespace DorviVex.Mac;

/// <summary>
/// Les deux outils DMX joints a la ligne (moniteur DMX + potentiometres). Lecture = CopyFrame de la
/// ligne active, identique a ce que la console voit. Prises manuelles = overlays non persistes,
/// poses sur la ligne via PushOverlays et relaches a la demande.
/// </summary>
public sealed class MacDmxTools
{
    // La ligne ACTIVE est resolue a chaque appel (le patch a changé = CopyFrame suit la bonne ligne)
    private readonly Func<ShowSession> session;

    /// <summary>
    /// The delegate may return null, and every callback below checks for that.
    /// </summary>
    public MacDmxTools(Func<ShowSession> session) => this.session = session;

    private DmxMonitorWindow monitor;

    private DmxFadersWindow faders;

    // Dernier proprietaire connu des fenetres
    private Window owner;

    /// <summary>
    /// The previous frame buffer is handed back to CopyFrame, and the returned array is kept for
    /// the next read.
    /// </summary>
    private byte[][] view;

    // Prises manuelles sur les canaux, poussees sur la ligne en overlays.
    public MacDmxFaders Faders { get; } = new MacDmxFaders();

    public DmxHooks MakeHooks() => new(
        () =>
        {
            var sn = session();
            // With no session this returns null and leaves the stored buffer untouched.
            return sn is null ? null : view = sn.CopyFrame(view);
        },
        () => session()?.EngineUniverses ?? 1,
        () => session()?.Patch,
        (u, c) => Faders.IsTaken(u, c),
        (u, c, v) =>
        {
            var sn = session();
            // Overlays are pushed only when a session exists and Take reports a change;
            // EngineUniverses bounds the universe.
            if (sn != null && Faders.Take(u, c, v, sn.EngineUniverses)) sn.PushOverlays();
        },
        (u, c) => { if (Faders.Release(u, c)) session()?.PushOverlays(); },
        ReleaseAll,
        (u, c) => OpenFaders(owner, u, c));

    /// <summary>Relache toutes les prises posées et remet la ligne par-dessus.</summary>
    public void ReleaseAll()
    {
        // When nothing was taken, nothing is pushed or logged.
        if (!Faders.ReleaseAll()) return;
        session()?.PushOverlays();
        AppLog.Info("dmx", Loc.T("Potentiomètres : tous les canaux rendus à la conduite"));
    }

    /// <summary>Le moniteur DMX (un seul : rouvrir ne stack pas).</summary>
    public void OpenMonitor(Window owner)
    {
        this.owner = owner;
        // Activating the existing window keeps a second monitor from stacking.
        if (monitor != null) { monitor.Activate(); return; }
        monitor = new DmxMonitorWindow(MakeHooks(), 0);
        monitor.Closed += (_, _) => monitor = null;
        monitor.Show(owner);
    }

    /// <summary>Les faders 512. Rouvrir = FERMER puis REOUVRIR
    /// (<paramref name="universe"/> = l univers affiche ; <paramref name="channel"/> =
    /// recadrage sur le canal).</summary>
    public void OpenFaders(Window owner, int universe, int channel)
    {
        // A null owner falls back to the last one seen; if that is also null, the window opens
        // unowned.
        owner ??= this.owner;
        this.owner = owner;
        if (faders != null)
        {
            var old = faders;
            // Clearing the field before Close means the old window's Closed handler will not null
            // the new window.
            faders = null;
            old.KeepChannelsOnClose = true; // on REOUVRE juste apres : rien a relacher ni a demarrer
            old.Close();
        }

        var w = new DmxFadersWindow(MakeHooks(), universe, channel);
        // Comparing with w stops a late Closed from an older window clearing its replacement.
        w.Closed += (_, _) => { if (faders == w) faders = null; };
        faders = w;
        if (owner != null) w.Show(owner); else w.Show();
    }

    /// <summary>Ferme le moniteur et les faders s ils sont ouverts.</summary>
    public void CloseAll()
    {
        monitor?.Close();
        faders?.Close();
    }
}
