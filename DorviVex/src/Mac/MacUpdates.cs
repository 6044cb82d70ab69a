/*
 * Looks for a newer release by downloading a JSON control file and comparing its version with the
 * running one. StartCheck runs at most once per 20 hours in the background, then on the UI thread
 * records the time and announces quietly. CheckNow runs on demand, reuses a release already found
 * and asks before opening the download page. Announce is the shared step: it stores the result,
 * relabels the menu entry, logs the release and, when quiet, raises the notice.
 */
using System.Net.Http;
using System.Text.Json;
using Avalonia.Controls;
using DorviVex.App;
using DorviVex.Core;

namespace DorviVex.Mac;

/// <summary>
/// Vérification des mises à jour, au lancement et à la demande : au plus une vérification toutes les
/// 20 h au lancement, et jamais de boîte imposée. Le fichier de contrôle porte la version, la date, le
/// lien et les notes ; seul un lien https est ouvert.
/// </summary>
public sealed class MacUpdates
{
    /// <summary>Adresse du fichier de contrôle : réglage de l'accueil, sinon l'adresse par défaut.</summary>
    private static string VersionUrl => AccueilSettings.Current.VersionUrl
        ?? "https://updates.example/dorvivex/version.json";

    public UpdateInfo? Available { get; private set; }
    public MenuItem? MenuItem { get; set; } // l'aide prévient par son entrée de menu se libellant de la nouveauté
    public Action<string>? Notice { get; set; }

    public void StartCheck()
    {
        var st = AccueilSettings.Current;
        if (!st.CheckUpdates) return;
        // A missing or unparsable timestamp counts as due. Example: a check 10 h ago skips, while
        // one 21 h ago fetches.
        if (DateTime.TryParse(st.LastUpdateCheck, out var last) && (DateTime.Now - last).TotalHours < 20) return;
        var url = VersionUrl;
        _ = Task.Run(async () =>
        {
            var info = await Fetch(url);
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // The round-trip format lets the next TryParse read the value back. The time is
                // saved even when nothing newer was found or the fetch failed.
                st.LastUpdateCheck = DateTime.Now.ToString("o");
                st.Save();
                if (info is not null) Announce(info, true);
            });
        });
    }

    public async Task CheckNow(Window owner)
    {
        var info = Available ?? await Fetch(VersionUrl);
        // Fetch returns null for errors as well as for no newer version; fetchFailed tells them apart.
        if (info is null && fetchFailed) { await MacDialogs.Info(owner, Loc.T("Impossible de vérifier les mises à jour pour le moment."), Loc.T("Mises à jour"), MacIcon.Warning); return; }
        if (info is null) { await MacDialogs.Info(owner, Loc.T("Vous avez la dernière version ({0}).", AppInfo.Version), Loc.T("Mises à jour"), MacIcon.Info); return; }
        Announce(info, false);
        var msg = Loc.T("DorviVex {0} est disponible (vous avez la {1}).", info.Version, AppInfo.Version);
        if (info.Notes.Length > 0) msg += "\n\n" + info.Notes;
        msg += "\n\n" + Loc.T("Ouvrir la page de téléchargement ?");
        // The page opens only after confirmation and only for an https address.
        if (await MacDialogs.Confirm(owner, msg, Loc.T("Mises à jour"), MacIcon.Info) && info.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            MacLinks.Open(info.Url);
    }

    /// <summary>Interroge le fichier de contrôle et renvoie l'information seulement si la version y est plus récente. <paramref name="versionUrl"/> : l'adresse du fichier.</summary>
    public static async Task<UpdateInfo?> Fetch(string versionUrl)
    {
        fetchFailed = false;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("DorviVex/" + AppInfo.Version + (OperatingSystem.IsMacOS() ? " (macOS)" : HostOs.IsLinux ? " (Linux)" : ""));
            using var doc = JsonDocument.Parse(await http.GetStringAsync(versionUrl));
            var root = doc.RootElement;
            // The suffix selects platform-specific keys. On other platforms it is empty, and only
            // the common keys are read.
            var suffix = OperatingSystem.IsMacOS() ? "_mac" : OperatingSystem.IsAndroid() ? "_android" : OperatingSystem.IsIOS() ? "_ios" : HostOs.IsLinux ? "_linux" : "";
            string S(string k) => root.TryGetProperty(k, out var el) && el.ValueKind == JsonValueKind.String ? el.GetString() ?? "" : "";
            var url = S("url" + suffix);
            // Unlike version, date and notes, the address has no fallback to a common key.
            if (url.Length == 0) return null; // pas de version pour cette plate-forme
            var version = S("version" + suffix);
            if (version.Length == 0) version = S("version");
            var date = S("date" + suffix);
            if (date.Length == 0) date = S("date");
            // Notes fall back in four steps. On macOS with Loc.Current "fr", the keys tried are
            // notes_mac_fr, notes_mac_en, notes_fr and notes_en.
            var notes = S("notes" + suffix + "_" + Loc.Current);
            if (notes.Length == 0) notes = S("notes" + suffix + "_en");
            if (notes.Length == 0) notes = S("notes_" + Loc.Current);
            if (notes.Length == 0) notes = S("notes_en");
            return IsNewer(version, AppInfo.Version) ? new UpdateInfo(version, url, date, notes) : null;
        }
        catch { fetchFailed = true; return null; }
    }

    private static bool fetchFailed;   // la dernière interrogation a échoué

    /// <summary>version "plus récente que" : composantes numériques comparées dans l'ordre.</summary>
    public static bool IsNewer(string candidate, string current)
    {
        // Each dot-separated part parses as an integer, with non-numeric parts as 0, and the
        // shorter list is padded with zeros. Example: 1.10 against 1.9 is newer since 10 > 9,
        // while 2.0 against 2 is equal, so the result is false.
        int[] Parts(string v) => v.Split('.').Select(x => int.TryParse(x, out var n) ? n : 0).ToArray();
        var c = Parts(candidate);
        var u = Parts(current);
        for (var i = 0; i < Math.Max(c.Length, u.Length); i++)
        {
            var a = i < c.Length ? c[i] : 0;
            var b = i < u.Length ? u[i] : 0;
            if (a != b) return a > b;
        }
        return false;
    }

    private void Announce(UpdateInfo info, bool quiet)
    {
        Available = info;
        if (MenuItem is not null) MenuItem.Header = Loc.T("Nouvelle version {0} disponible…", info.Version);
        AppLog.Info("mise à jour", Loc.T("DorviVex {0} est disponible (vous avez la {1}).", info.Version, AppInfo.Version));
        // Only the startup check uses the Notice callback, while the on-demand path shows its own
        // dialog.
        if (quiet) Notice?.Invoke(Loc.T("DorviVex {0} est disponible : menu ?", info.Version));
    }

    /// <summary>Le fichier de contrôle : la version, la date et les notes propres à la plate-forme l'emportent, sinon les champs communs.</summary>
    public sealed record UpdateInfo(string Version, string Url, string Date, string Notes);
}
