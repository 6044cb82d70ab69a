/*
 * On iOS, hands a path or link to the system launcher of the main window and reports it as
 * handled. Elsewhere it returns false so the caller opens the target another way. The launch
 * itself runs without being awaited and only logs failures.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using DorviVex.Core;

namespace DorviVex.Mac;

/// <summary>
/// Ouverture d'un fichier ou d'un dossier sur la machine hôte. Sur iOS l'utilitaire `open`
/// n'existe pas : le Launcher système ouvre à la place le fichier dans un viewer,
/// le dossier dans Fichiers (shareddocuments://), une URL dans le navigateur. Ailleurs : faux.
/// </summary>
internal static class DeviceOpen
{
    /// <summary>Ouvre <paramref name="target"/> et retourne vrai si la plateforme prend en charge
    /// le lancement (l'appelant doit alors NE PAS faire de `open`, qui échouerait silencieusement).</summary>
    public static bool Try(string target)
    {
        if (!OperatingSystem.IsIOS()) return false;
        // The launcher comes from the top-level hosting the main window. Without one, nothing
        // opens, yet true is still returned.
        var launcher = AppWindows.Main is Control root ? TopLevel.GetTopLevel(root)?.Launcher : null;
        if (launcher is null) return true;   // sur iOS : pas d'ouverture silencieuse via `open`
        // Not awaited, so Try returns at once. Launch catches its own exceptions.
        _ = Launch(launcher, target);
        return true;
    }

    private static async Task Launch(ILauncher launcher, string target)
    {
        try
        {
            bool ok;
            // Only http, https and mailto URIs go straight to LaunchUriAsync. An existing folder
            // becomes a shareddocuments URI of its full path, and anything else is opened as a
            // file.
            if (Uri.TryCreate(target, UriKind.Absolute, out var uri)
                && uri.Scheme is "http" or "https" or "mailto")
                ok = await launcher.LaunchUriAsync(uri);
            else if (Directory.Exists(target))
                ok = await launcher.LaunchUriAsync(new Uri("shareddocuments://" + Path.GetFullPath(target)));
            else
                ok = await launcher.LaunchFileInfoAsync(new FileInfo(target));
            // Trimming the trailing slash keeps a folder path such as a/b/ from giving an empty
            // name.
            if (!ok) AppLog.Warn("app", Loc.T("Impossible d'ouvrir {0}", Path.GetFileName(target.TrimEnd('/'))));
        }
        catch (Exception e) { AppLog.Warn("app", e.Message); }
    }
}
