/*
 * Switches the show into a receive-only mode: Start opens a DmxInput for Art-Net and/or sACN,
 * sized to the current session's universe count, then asks the session to reapply its output, and
 * Stop does the reverse. The session getter is called each time, so a missing session is
 * tolerated, and Changed fires after each start or stop so views can refresh.
 */
using System.Net;
using System.Net.Sockets;
using DorviVex.Core;

namespace DorviVex.Mac;

/// <summary>
/// Visualiseur DMX : DorviVex ne pilote plus rien, il affiche ce qu'un autre logiciel émet
/// sur le réseau (Art-Net, sACN). La sortie est coupée pendant que le mode tourne et rendue
/// quand on arrête.
/// </summary>
public sealed class MacVisualizer : IDisposable
{
    readonly Func<ShowSession?> session;

    public MacVisualizer(Func<ShowSession?> session, MacDmxSettings settings)
    {
        this.session = session;
        Settings = settings;
    }

    /// <summary>Réglages du visualiseur (Art-Net, sACN, adresse d'écoute).</summary>
    public MacDmxSettings Settings { get; }

    public DmxInput? Input { get; private set; }

    /// <summary>Quelque chose a changé (démarrage, arrêt) : rafraîchir la vue.</summary>
    public event Action? Changed;

    /// <summary>Branche le visualiseur sur le spectacle donné.</summary>
    public void Attach(ShowSession s)
    {
        // The back-reference is set before the output is reapplied.
        s.Visualizer = this;
        s.ApplyVisualizerOutput();
    }

    /// <summary>"" si le mode tourne ; sinon le message d'erreur.</summary>
    public string Start()
    {
        // Any running input is closed first, so Start also restarts the mode with new settings.
        Stop();
        if (!Settings.VisualizerArtNet && !Settings.VisualizerSacn)
            return Loc.T("Cochez Art-Net, sACN ou les deux.");
        try
        {
            // Without a session, one universe is used; an empty or unparsable bind address passes
            // null.
            Input = new DmxInput(session()?.EngineUniverses ?? 1, Settings.VisualizerArtNet, Settings.VisualizerSacn,
                IPAddress.TryParse(Settings.VisualizerBind ?? "", out IPAddress? net) ? net : null);
        }
        catch (SocketException ex)
        {
            // On a socket error no input stays open, and the error message is returned instead of
            // "".
            Input = null;
            return Loc.T("Réception impossible : {0}", ex.Message);
        }
        session()?.ApplyVisualizerOutput();
        AppLog.Info("dmx", Loc.T("Mode visualiseur : la simulation montre le DMX reçu du réseau, la sortie de DorviVex est coupée"));
        Changed?.Invoke();
        return "";
    }

    public void Stop()
    {
        // Does nothing when not running, and then Changed is not raised.
        if (Input is null) return;
        Input.Dispose();
        Input = null;
        session()?.ApplyVisualizerOutput();
        AppLog.Info("dmx", Loc.T("Mode visualiseur arrêté : DorviVex pilote de nouveau sa sortie"));
        Changed?.Invoke();
    }

    /// <summary>Mention du titre de la fenêtre : on voit d'un coup d'œil que la sortie est coupée.</summary>
    public string TitleNote => Input is null ? ""
        : Loc.T("  [visualiseur — sortie coupée]");

    public void Dispose()
    {
        // Unlike Stop, Dispose neither reapplies the session output nor raises Changed.
        try { Input?.Dispose(); } catch { }
        Input = null;
    }
}
