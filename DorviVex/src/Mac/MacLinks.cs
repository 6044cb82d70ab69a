/*
 * Opens an address or a file with the application the system associates with it: the `open`
 * command on macOS, `xdg-open` on Linux and the shell elsewhere (Windows). The target goes to the
 * command as one argument, so spaces in a path need no quoting. A failure is logged, never thrown.
 */
using System;
using System.Diagnostics;
using DorviVex.Core;

namespace DorviVex.Mac;

/// <summary>Ouvre une adresse web ou un fichier dans l'application du système.</summary>
public static class MacLinks
{
    public static void Open(string target)
    {
        try
        {
            if (OperatingSystem.IsMacOS() || HostOs.IsLinux)
            {
                var psi = new ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open") { UseShellExecute = false };
                psi.ArgumentList.Add(target);
                // The opener returns at once and the opened application lives on by itself.
                Process.Start(psi)?.Dispose();
            }
            else Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex) { AppLog.Warn("ui", Loc.T("Impossible d'ouvrir {0} : {1}", target, ex.Message)); }
    }
}
