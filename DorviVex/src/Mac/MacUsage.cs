/*
 * Gathers anonymous usage counts (active minutes, one session per process, two feature counters)
 * into a four-slot pending array kept in settings, and posts them as JSON at most once per local
 * calendar day. Start sets up a 30-minute UI timer, and both the first call and each tick go
 * through MaybeSend. Collect adds new activity to the pending slots and Body takes a copy of them.
 * MovePending subtracts that copy before the send and adds it back on failure, so counts gathered
 * in the meantime survive. SaveOnExit makes a short blocking attempt and subtracts only on
 * success.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia.Threading;
using DorviVex.Core;

namespace DorviVex.Mac;

/// <summary>
/// Statistiques d'utilisation anonymes (désactivables) : uniquement sous macOS et Linux.
/// POST JSON (HTTPS) → stats.php?app=1. Envoi quotidien (au plus un par jour),
/// données NON ENVOYÉES gardées en réserve.
/// </summary>
public sealed class MacUsage(MacSettings settings, Func<int> routedUniverses)
{
    const string DefaultUrl = "https://stats.example/dorvivex/stats.php?app=1";
    /// <summary>
    /// Any non-empty value of the environment variable replaces the default endpoint.
    /// </summary>
    private static string Url => Environment.GetEnvironmentVariable("DORVIVEX_USAGE_URL") is { Length: > 0 } u ? u : DefaultUrl;

    private DispatcherTimer? timer;
    private long reportedMinutes;               // temps actif déjà mis dans UsagePending (minutes entières)
    /// <summary>
    /// Collect runs on every send, so this flag keeps the session slot at one increment per
    /// process.
    /// </summary>
    private bool sessionCounted;
    /// <summary>
    /// Process uptime; reportedMinutes marks how much of it has already been added to the pending
    /// minutes.
    /// </summary>
    private readonly Stopwatch clock = Stopwatch.StartNew();

    /// <summary>
    /// The flag is matched case-insensitively, and the environment variable disables stats when it
    /// holds any non-empty value.
    /// </summary>
    public static bool Possible =>
        (OperatingSystem.IsMacOS() || HostOs.IsLinux)
        && !Environment.GetCommandLineArgs().Any(a => a.Equals("--no-usage-stats", StringComparison.OrdinalIgnoreCase))
        && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DORVIVEX_NO_USAGE"));

    private bool Allowed => settings.UsageStats && Possible;
    private static string AppVersion => typeof(MacUsage).Assembly.GetName().Version is { } v ? $"{v.Major}.{v.Minor}" : "0.0";

    public void Start()
    {
        // The null check stops repeated Start calls, such as SetEnabled(true) twice, from creating
        // a second timer.
        if (!Allowed || timer is not null) return;
        timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(30) };
        timer.Tick += (_, _) => MaybeSend();
        timer.Start();
        // Tries to send at once, so a short session still reports; the daily check in MaybeSend
        // makes the 30-minute ticks no-ops after that.
        MaybeSend();
    }

    public void SetEnabled(bool on)
    {
        settings.UsageStats = on;
        if (!on) settings.UsagePending = new int[4];   // on vide tout ce qu'on avait.
        settings.Save();
        AppLog.Info("stats", on
            ? Loc.T("Statistiques anonymes d'utilisation : activées.")
            : Loc.T("Statistiques anonymes d'utilisation : désactivées, plus rien n'est envoyé."));
        if (on) Start(); else { timer?.Stop(); timer = null; }
    }

    /// <summary>Minutes actives depuis le dernier rapport + prise (consommation) des compteurs du process.</summary>
    private void Collect()
    {
        // A missing or too-short array is replaced by a zeroed one, so the indexes below stay
        // valid.
        int[] p = settings.UsagePending; if (p is null || p.Length < 4) settings.UsagePending = p = new int[4];
        long now = (long)clock.Elapsed.TotalMinutes;
        // Truncation loses no time. With 47.9 minutes elapsed and 30 already reported, 17 is
        // added; at 60.2 minutes, 13 more brings the total to 60.
        p[0] += (int)(now - reportedMinutes);
        reportedMinutes = now;
        if (!sessionCounted) { p[1]++; sessionCounted = true; }
        var (go, ap) = UsageCounters.Take();
        p[2] += go;
        p[3] += ap;
    }

    /// <param name="sent">la part de UsagePending qui part avec ce body</param>
    private string Body(out int[] sent)
    {
        bool renew = false;
        // The id is replaced when it is empty, its date does not parse, or it is over 365 days
        // old; renew is true only when an existing id is replaced.
        if (string.IsNullOrEmpty(settings.UsageId) || !DateTime.TryParse(settings.UsageIdDate, out var d)
            || (DateTime.Now - d).TotalDays > 365)            // identifiant pivot : tourné ~tous les ans
        {
            renew = !string.IsNullOrEmpty(settings.UsageId);
            settings.UsageId = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            settings.UsageIdDate = DateTime.Now.ToString("o");
        }
        int[] p = settings.UsagePending;
        // The copy records exactly what this body carries, even if p changes before the send
        // finishes.
        sent = (int[])p.Clone();
        var os = Environment.OSVersion.Version;
        return new JsonObject
        {
            ["id"] = settings.UsageId,
            ["v"] = AppVersion,
            ["lang"] = Loc.Current,
            ["platform"] = HostOs.IsLinux ? "linux" : "mac",
            ["os"] = $"{os.Major}.{Math.Max(0, os.Minor)}.{Math.Max(0, os.Build)}",
            ["renew"] = renew,
            ["min"] = p[0], ["sessions"] = p[1],
            ["go"] = p[2], ["asst"] = p[3],
            ["mcp"] = 0,
            ["univ"] = routedUniverses(),                         // univers routés vers ENTTEC Ethernet
        }.ToJsonString();
    }

    /// <summary>Soustrait exactement ce qui a été envoyé (sign = +1 au départ, -1 pour le remettre en cas d'échec) : les nouveaux accumulés pendant l'envoi restent intacts.</summary>
    private void MovePending(int[] sent, int sign)
    {
        int[] p = settings.UsagePending;
        for (int i = 0; i < p.Length && i < sent.Length; i++)
            p[i] = Math.Max(0, p[i] - sign * sent[i]);
    }

    private static async Task<bool> Post(string body, TimeSpan timeout)
    {
        try
        {
            // Every exception, timeout included, ends in the catch below and returns false.
            using var http = new HttpClient { Timeout = timeout };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("DorviVex/" + AppVersion);
            var resp = await http.PostAsync(Url, new StringContent(body, Encoding.UTF8, "application/json")).ConfigureAwait(false);
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }      // pas de réseau, timeout, blocage : on conserve
    }

    /// <summary>Au plus une fois par jour. Ce qui est envoyé est retiré d'UsagePending au départ ; l'échec l'y remet.</summary>
    private void MaybeSend()
    {
        if (!Allowed) return;
        // UsageLastSent is stamped before posting, so a failed send is not retried until the next
        // day.
        if (DateTime.TryParse(settings.UsageLastSent, out var last) && last.Date == DateTime.Now.Date) return;
        Collect();
        string body = Body(out int[] sent);
        settings.UsageLastSent = DateTime.Now.ToString("o");
        MovePending(sent, +1);
        settings.Save();
        _ = Task.Run(async () =>
        {
            if (!await Post(body, TimeSpan.FromSeconds(10)))
            {
                // Adds the counts back on the UI thread, where the timer's Collect and MovePending
                // also run, so they do not interleave.
                try { Dispatcher.UIThread.Post(() => { MovePending(sent, -1); settings.Save(); }); }
                catch { }
            }
        });
    }

    /// <summary>Envoi de fin de session : on attend assez longtemps pour NE PAS perdre les minutes app-active de la session. Succès → retire les sommes envoyées d'UsagePending. Échec → les minutes restent en attente et repartent à la prochaine session.</summary>
    public void SaveOnExit()
    {
        if (!Allowed) return;
        try
        {
            Collect();
            // Posts only when some slot is positive.
            if (settings.UsagePending.Any(n => n > 0))
            {
                string body = Body(out int[] sent);
                var t = Task.Run(() => Post(body, TimeSpan.FromSeconds(1.5)));
                // Blocks exit for at most 2 seconds. Nothing was subtracted beforehand, so a
                // failure or timeout leaves everything pending.
                if (t.Wait(TimeSpan.FromSeconds(2)) && t.Result)
                    MovePending(sent, +1);      // retiré TOUT de suite : pas de double envoi au prochain lancement
            }
            // Saves even when nothing was sent, so the collected minutes persist for the next
            // launch.
            settings.Save();
        }
        catch { }
    }
}
