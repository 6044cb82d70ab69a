using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DorviVex.Core.Files;

namespace DorviVex.Core;

/// <summary>
/// Pilote les prises de courant de la salle.
///
/// Quatre portes, une seule prière : démarrer et éteindre une machine.
/// Home Assistant parle HTTP, Shelly aussi, Tasmota aussi ; seul MQTT
/// parle pour de vrai et a droit à sa propre petite connexion.
///
/// Shelly est le piège classique : deux générations d'API pour le
/// même matériel, la récente (Gen2, /rpc) et l'ancienne (Gen1,
/// /relay). La génération de chaque prise est mémorisée.
///
/// Les appels HTTP sont asynchrones, et
/// <see cref="Dispatch"/> renvoie aussitôt. Le serveur OSC reste libre.
/// </summary>
public sealed partial class PlugHub : IDisposable
{
    /// <summary>Séparateur « nom ⟨US⟩ commande », comme pour les caméras.</summary>
    public const char Sep = '\u001F';

    private readonly Dictionary<string, PlugDecl> plugs;
    private readonly PlugGateway gw;
    private readonly HttpClient http;
    private readonly Dictionary<string, bool> state =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly object sync = new();

    private MiniMqtt? mqtt;
    private readonly object mqttGate = new();
    private Timer? poll;
    private volatile bool disposed;

    // Quelle prise a répondu, et sous quelle forme. On pose la
    // question Shelly Gen2 une seule fois ; sinon chaque appel de
    // contrôle paierait un aller-retour de plus rien que pour ça.
    private readonly Dictionary<string, int> shellyGen =
        new(StringComparer.OrdinalIgnoreCase);

    // Mis à jour à chaque sondage. Permet, de l'extérieur, de
    // distinguer « je ne sais pas » de « je ne réponds pas », sans
    // avoir à refaire l'appel en même temps. Un Dictionary, pas un
    // jeu à part : deux tables en parallèle finissent toujours par
    // se contredire.
    private readonly Dictionary<string, bool> reachable =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Un nom d'état est arrivé. L'argument est l'état connu —
    /// <c>null</c> si le sondage a échoué ou si la prise ne sait
    /// pas répondre.
    ///
    /// L'écran l'utilise pour ne pas avoir à deviner, à chaque
    /// ouverture d'une page, si une machine tourne encore.
    /// </summary>
    public event Action<string, bool?>? StateChanged;

    public PlugHub(IEnumerable<PlugDecl> list, PlugGateway gateway)
    {
        plugs = new Dictionary<string, PlugDecl>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in list)
            if (!string.IsNullOrWhiteSpace(p.Name)) plugs[p.Name.Trim()] = p;

        gw   = gateway ?? new PlugGateway();
        http = new HttpClient(new SocketsHttpHandler
        {
            MaxConnectionsPerServer = 4,
            PooledConnectionLifetime = TimeSpan.FromMinutes(5)
        })
        {
            // Une prise qui ne répond pas ne doit pas figer le
            // sondage des autres : on ne les attend pas éternellement.
            Timeout = TimeSpan.FromSeconds(5)
        };
    }

    public void Dispose()
    {
        StopPolling();
        disposed = true;
        lock (mqttGate) { mqtt?.Dispose(); mqtt = null; }
        http.Dispose();
    }

    // ── État connu, sans interroger ───────────────────────────────

    /// <summary>
    /// État dernier connu d'une prise. <c>null</c> si on ne sait pas :
    /// le sondage n'a pas encore tourné, ou la prise est muette.
    /// </summary>
    public bool? StateOf(string name)
    {
        lock (sync) return state.TryGetValue(name.Trim(), out var b) ? b : null;
    }

    /// <summary>Toutes les prises de la page, avec leur état connu.</summary>
    public IReadOnlyList<(string Name, bool? On, bool? Reachable)> Snapshot()
    {
        lock (sync)
            return plugs.Values
                .Select(p => (p.Name,
                    state.TryGetValue(p.Name.Trim(), out var b) ? (bool?)b : null,
                    reachable.TryGetValue(p.Name.Trim(), out var r) ? (bool?)r : null))
                .ToList();
    }

    /// <summary>
    /// Lance le sondage périodique de toutes les prises déclarées.
    /// </summary>
    public void StartPolling(int seconds = 10)
    {
        lock (sync)
        {
            if (poll != null) return;
            poll = new Timer(_ => PollOnce(), null, TimeSpan.Zero,
                TimeSpan.FromSeconds(Math.Max(2, seconds)));
        }
    }

    public void StopPolling()
    {
        lock (sync) { poll?.Dispose(); poll = null; }
    }

    // Empêche deux sondages de se chevaucher.
    private int polling;

    private async Task PollOnce()
    {
        if (Interlocked.Exchange(ref polling, 1) == 1) return;
        try
        {
            foreach (var name in plugs.Keys.ToList())
                await ReadAsync(name);
        }
        finally { Interlocked.Exchange(ref polling, 0); }
    }

    private void SetReachable(string name, bool ok)
    {
        lock (sync) reachable[name.Trim()] = ok;
    }

    // ── Commandes ─────────────────────────────────────────────────

    /// <summary>
    /// Point d'entrée OSC : <c>"nom ⟨US⟩ on|off|toggle"</c>. Sans
    /// commande, la prise est simplement allumée.
    /// </summary>
    public void Dispatch(string payload)
    {
        int i = payload.IndexOf(Sep);
        string name = i >= 0 ? payload.Substring(0, i) : payload;
        string cmd  = i >= 0 ? payload[(i + 1)..] : "on";

        _ = Task.Run(async () =>
        {
            string r = await SendAsync(name, cmd);
            if (r == "OK") AppLog.Info("prises",
                Loc.T("Prise « {0} » : {1}", name, Describe(cmd)));
            else AppLog.Warn("prises",
                Loc.T("Prise « {0} » ({1}) : {2}", name, Describe(cmd), r));
        });
    }

    /// <summary>Ce qu'on vient de demander, en mots du régisseur.</summary>
    public static string Describe(string cmd) => (cmd ?? "").ToLowerInvariant() switch
    {
        "off"    => Loc.T("arrêt"),
        "toggle" => Loc.T("bascule"),
        _        => Loc.T("marche"),
    };

    /// <summary>
    /// Exécute une commande. Renvoie <c>"OK"</c>, ou un message utile
    /// — jamais une exception : c'est le régisseur, pas le
    /// programmeur, qui a besoin du contenu.
    /// </summary>
    public async Task<string> SendAsync(string name, string cmd)
    {
        if (!plugs.TryGetValue(name.Trim(), out var p))
            return Loc.T("prise inconnue dans cette salle");

        cmd = cmd.Trim().ToLowerInvariant();
        if (cmd is not ("on" or "off" or "toggle")) cmd = "on";

        try
        {
            bool? st = p.Kind.ToLowerInvariant() switch
            {
                "ha"     => await HaSet(p, cmd),
                "mqtt"   => MqttSet(p, cmd),
                "shelly" => await ShellySet(p, cmd),
                "tasmota" => await TasmotaSet(p, cmd),
                _ => throw new InvalidOperationException(
                        Loc.T("type de prise inconnu : {0}", p.Kind)),
            };
            // Retours immédiats : on n'attend pas le prochain sondage.
            if (st is bool b) SetState(p.Name, b);
            SetReachable(p.Name, true);
            return "OK";
        }
        catch (TaskCanceledException)
        {
            SetReachable(p.Name, false);
            return Loc.T("pas de réponse (délai dépassé)");
        }
        catch (HttpRequestException e)
        {
            SetReachable(p.Name, false);
            return e.StatusCode is { } sc ? Loc.T("refusé : HTTP {0}", (int)sc) : e.Message;
        }
        catch (Exception e)
        {
            SetReachable(p.Name, false);
            return e.Message;
        }
    }

    /// <summary>
    /// Demande l'état sans rien changer. <c>null</c> si la prise ne
    /// sait pas le dire (MQTT seul), ou si elle ne répond pas.
    /// </summary>
    public async Task<bool?> ReadAsync(string name)
    {
        if (!plugs.TryGetValue(name.Trim(), out var p)) return null;
        try
        {
            bool? st = p.Kind.ToLowerInvariant() switch
            {
                "ha"     => await HaGet(p),
                "mqtt"   => MqttGet(p),       // l'état viendra plus tard, par publication
                "shelly" => await ShellyGet(p),
                "tasmota" => await TasmotaGet(p),
                _ => null,
            };
            if (st is bool b) SetState(p.Name, b);
            SetReachable(p.Name, st != null);
            return st;
        }
        catch { SetReachable(p.Name, false); return null; }
    }

    private void SetState(string name, bool on)
    {
        bool changed;
        name = name.Trim();
        lock (sync) { changed = !state.TryGetValue(name, out var prev) || prev != on; state[name] = on; }
        if (changed) { try { StateChanged?.Invoke(name, on); } catch { } }
    }

    // ── Home Assistant ────────────────────────────────────────────

    // Home Assistant, lui, parle aussi de vive voix : son API REST,
    // un jeton « longue durée » au porteur, et c'est tout l'in-
    // tégration. Pas de service tiers — un
    // simple appel HTTP fait très bien l'affaire, et marche dans les
    // deux sens (HA voit l'état réel de la prise).

    private string HaBase() => gw.HaUrl.Trim().TrimEnd('/');

    private HttpRequestMessage HaRequest(HttpMethod m, string path, string? json = null)
    {
        if (string.IsNullOrWhiteSpace(gw.HaUrl))
            throw new InvalidOperationException(Loc.T("adresse de Home Assistant non réglée"));
        if (string.IsNullOrWhiteSpace(gw.HaToken))
            throw new InvalidOperationException(Loc.T("jeton d'accès Home Assistant non réglé"));
        var rq = new HttpRequestMessage(m, HaBase() + path);
        rq.Headers.TryAddWithoutValidation("Authorization", "Bearer " + gw.HaToken.Trim());
        if (json != null)
            rq.Content = new StringContent(json, Encoding.UTF8, "application/json");
        return rq;
    }

    private async Task<bool?> HaSet(PlugDecl p, string cmd)
    {
        string svc = cmd switch { "off" => "turn_off", "toggle" => "toggle", _ => "turn_on" };
        using var rq = HaRequest(HttpMethod.Post, $"/api/services/homeassistant/{svc}",
            JsonSerializer.Serialize(new { entity_id = p.Target.Trim() }));
        using var r = await http.SendAsync(rq);
        r.EnsureSuccessStatusCode();

        // « toggle » n'a pas d'expéditeur dans le message : on
        // redemande l'état juste après.
        return cmd == "toggle" ? await HaGet(p) : cmd == "on";
    }

    private async Task<bool?> HaGet(PlugDecl p)
    {
        using var rq = HaRequest(HttpMethod.Get,
            "/api/states/" + Uri.EscapeDataString(p.Target.Trim()));
        using var r  = await http.SendAsync(rq);
        r.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await r.Content.ReadAsStringAsync());
        string s = doc.RootElement.TryGetProperty("state", out var v) ? v.GetString() ?? "" : "";
        return s == "on" ? true : s == "off" ? false : null;   // « unavailable » → inconnu
    }

    // ── Shelly et Tasmota (HTTP) ──────────────────────────────────

    private static string HostUrl(PlugDecl p)
    {
        string h = p.Target.Trim().TrimEnd('/');
        if (h.Length == 0) throw new InvalidOperationException(Loc.T("adresse de la prise non réglée"));
        return h.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? h : "http://" + h;
    }

    private async Task<JsonDocument> GetJson(string url)
    {
        using var r = await http.GetAsync(url);
        r.EnsureSuccessStatusCode();
        return JsonDocument.Parse(await r.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Génération Shelly de la prise : 1 (ancienne API, /relay) ou 2 et
    /// plus (/rpc). Gen2 et suivantes répondent à /shelly avec un champ
    /// « gen », Gen1 sans. Demandé une fois, puis mémorisé ; une prise
    /// muette n'est pas mémorisée, on redemandera.
    /// </summary>
    private async Task<int> ShellyGeneration(PlugDecl p)
    {
        lock (sync) if (shellyGen.TryGetValue(p.Name, out int known)) return known;
        using var doc = await GetJson($"{HostUrl(p)}/shelly");
        int gen = doc.RootElement.TryGetProperty("gen", out var v)
                  && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int n) && n >= 2 ? n : 1;
        lock (sync) shellyGen[p.Name] = gen;
        return gen;
    }

    private async Task<bool?> ShellySet(PlugDecl p, string cmd)
    {
        string host = HostUrl(p);
        int ch = Math.Max(0, p.Channel);
        bool gen2 = await ShellyGeneration(p) >= 2;

        if (gen2)
        {
            string url = cmd == "toggle"
                ? $"{host}/rpc/Switch.Toggle?id={ch}"
                : $"{host}/rpc/Switch.Set?id={ch}&on={(cmd == "on" ? "true" : "false")}";
            using var _ = await GetJson(url);
            return cmd == "toggle" ? (await ShellyGet(p)) : (cmd == "on");
        }
        else
        {
            // Gen1 : /relay/N?turn=on|off|toggle, et la réponse
            // donne déjà l'état.
            using var doc = await GetJson($"{host}/relay/{ch}?turn={cmd}");
            return doc.RootElement.TryGetProperty("ison", out var v) ? v.GetBoolean() : null;
        }
    }

    private async Task<bool?> ShellyGet(PlugDecl p)
    {
        string host = HostUrl(p);
        int ch = Math.Max(0, p.Channel);
        if (await ShellyGeneration(p) >= 2)
        {
            using var d = await GetJson($"{host}/rpc/Switch.GetStatus?id={ch}");
            return d.RootElement.TryGetProperty("output", out var v) ? v.GetBoolean() : null;
        }
        using var doc = await GetJson($"{host}/relay/{ch}");
        return doc.RootElement.TryGetProperty("ison", out var x) ? x.GetBoolean() : null;
    }

    // Tasmota parle une commande par URL : /cm?cmnd=Power1 ON.
    // Le canal fait partie du nom de la commande, pas de l'URL.
    private static string TasmotaPower(PlugDecl p) =>
        p.Channel <= 0 ? "Power" : "Power" + (p.Channel + 1);

    private async Task<bool?> TasmotaSet(PlugDecl p, string cmd)
    {
        string arg = cmd switch { "off" => "Off", "toggle" => "Toggle", _ => "On" };
        using var doc = await GetJson($"{HostUrl(p)}/cm?cmnd={TasmotaPower(p)}%20{arg}");
        return TasmotaParse(doc, p);
    }

    private async Task<bool?> TasmotaGet(PlugDecl p)
    {
        using var doc = await GetJson($"{HostUrl(p)}/cm?cmnd={TasmotaPower(p)}");
        return TasmotaParse(doc, p);
    }

    /// <summary>
    /// La réponse de Tasmota nomme elle-même la prise : « POWER1 »,
    /// « POWER2 »… On cherche celle qu'on veut plutôt que de
    /// supposer qu'elle est seule.
    /// </summary>
    private static bool? TasmotaParse(JsonDocument d, PlugDecl p)
    {
        var root = d.RootElement;
        foreach (var el in root.EnumerateObject())
        {
            if (el.Name.Equals(TasmotaPower(p), StringComparison.OrdinalIgnoreCase)
                || (p.Channel == 0 && el.Name.Equals("POWER1", StringComparison.OrdinalIgnoreCase)))
            {
                return el.Value.GetString()?.Equals("ON", StringComparison.OrdinalIgnoreCase);
            }
        }
        return null;
    }

    // ── MQTT ──────────────────────────────────────────────────────

    // MQTT est le seul qui ne soit pas du HTTP : une vraie
    // conversation TCP entretenue, ouverte à la première commande.
    // On s'abonne immédiatement aux sujets d'état des prises MQTT
    // déclarées : la plupart des firmwares (Tasmota, ESPHome en
    // mode retain) republient leur état à la connexion, ce qui
    // alimente le sondage sans aller-retour supplémentaire.
    private MiniMqtt Mqtt()
    {
        lock (mqttGate)
        {
            if (disposed) throw new ObjectDisposedException(nameof(PlugHub));
            if (mqtt != null && mqtt.Connected) return mqtt;
            mqtt?.Dispose();
            mqtt = null;

            if (string.IsNullOrWhiteSpace(gw.MqttHost))
                throw new InvalidOperationException(Loc.T("adresse du serveur MQTT non réglée"));

            var c = new MiniMqtt(gw.MqttHost.Trim(),
                                 gw.MqttPort <= 0 ? 1883 : gw.MqttPort,
                                 gw.MqttUser, gw.MqttPassword);
            try
            {
                c.Message += OnMqttMessage;
                // Abonnement large : "tasmota/discovery/…" n'est
                // pas ce qu'on veut. On garde les sujets déclarés.
                foreach (var p in plugs.Values.Where(x => x.Kind.Equals("mqtt", StringComparison.OrdinalIgnoreCase)))
                    c.Subscribe(p.Target.Trim().TrimEnd('/'));
            }
            catch
            {
                c.Dispose();             // pas de connexion orpheline
                throw;
            }
            mqtt = c;
            return c;
        }
    }

    private void OnMqttMessage(string topic, string payload)
    {
        // Seule la forme JSON {"state":"ON"} est lue ; le reste est ignoré.
        foreach (var p in plugs.Values)
        {
            if (!p.Kind.Equals("mqtt", StringComparison.OrdinalIgnoreCase)) continue;
            if (!topic.Equals(p.Target.Trim().TrimEnd('/'), StringComparison.Ordinal)) continue;
            try
            {
                using var doc = JsonDocument.Parse(payload);
                if (doc.RootElement.TryGetProperty("state", out var v)
                    && v.GetString() is string s)
                {
                    SetState(p.Name, s.Equals("ON", StringComparison.OrdinalIgnoreCase));
                    SetReachable(p.Name, true);
                }
            }
            catch { /* Payload « POWER » en clair ou inconnu */ }
        }
    }

    private bool? MqttSet(PlugDecl p, string cmd)
    {
        string t = p.Target.Trim().TrimEnd('/');
        if (t.Length == 0) throw new InvalidOperationException(Loc.T("sujet MQTT de la prise non réglé"));
        string payload = cmd switch { "off" => "OFF", "toggle" => "TOGGLE", _ => "ON" };
        Mqtt().Publish(t + "/set", "{\"state\":\"" + payload + "\"}");
        return cmd == "toggle" ? null : cmd == "on";
    }

    private bool? MqttGet(PlugDecl p)
    {
        string t = p.Target.Trim().TrimEnd('/');
        Mqtt().Publish(t + "/get", "{\"state\":\"\"}");
        // L'état arrive par OnMqttMessage, un peu plus tard.
        Thread.Sleep(600);
        return StateOf(p.Name);
    }
}
