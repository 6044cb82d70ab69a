/*
 * The Vosk speech models, one folder per language. Find looks for a model folder in the user's
 * model folder, next to the program and in the data folder; EnsureAsync downloads a missing one
 * (a zip from the address in DORVIVEX_VOSK_URL, or the Vosk site by default) into the user's
 * folder, unpacks it and reports its progress through Downloading. Two requests for the same
 * language share one download.
 */
using System.IO.Compression;
using DorviVex.Core.Files;

namespace DorviVex.Core;

/// <summary>
/// Modèles de reconnaissance vocale (Vosk) : les langues proposées, leur dossier sur le disque
/// et leur téléchargement en arrière-plan.
/// </summary>
public static class SpeechModels
{
    /// <summary>Une langue : code, nom affiché, dossier du modèle Vosk et poids du
    /// téléchargement en Mo.</summary>
    public sealed record Lang(string Code, string Name, string Model, int SizeMb);

    /// <summary>Les langues proposées ; la première sert quand la langue demandée est inconnue.</summary>
    public static readonly Lang[] All =
    [
        new("fr", Loc.T("Français"), "vosk-model-small-fr-0.22", 41),
        new("en", Loc.T("Anglais"), "vosk-model-small-en-us-0.15", 40),
        new("de", Loc.T("Allemand"), "vosk-model-small-de-0.15", 45),
        new("es", Loc.T("Espagnol"), "vosk-model-small-es-0.42", 39),
        new("it", Loc.T("Italien"), "vosk-model-small-it-0.22", 48),
    ];

    const string DefaultUrl = "https://alphacephei.com/vosk/models";
    /// <summary>Adresse des archives : une valeur non vide de la variable d'environnement
    /// remplace celle du site Vosk. Chaque modèle y est « nom.zip ».</summary>
    static string BaseUrl => Environment.GetEnvironmentVariable("DORVIVEX_VOSK_URL") is { Length: > 0 } u
        ? u.TrimEnd('/') : DefaultUrl;

    /// <summary>Dossier des modèles téléchargés, propre à l'utilisateur.</summary>
    static string UserDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "DorviVex", "vosk");

    static readonly object gate = new();
    static readonly Dictionary<string, Task<string>> running = new();
    static readonly Dictionary<string, double> progress = new();
    static readonly HttpClient http = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>La langue d'un code (« fr », « en-US »…) ; la première langue sinon.</summary>
    public static Lang Get(string? code)
    {
        var c = (code ?? "").Trim();
        int cut = c.IndexOfAny(['-', '_']);
        if (cut > 0) c = c[..cut];
        return All.FirstOrDefault(l => l.Code.Equals(c, StringComparison.OrdinalIgnoreCase)) ?? All[0];
    }

    /// <summary>Dossiers où chercher : celui de l'utilisateur (téléchargements), puis celui livré
    /// avec le programme et celui des données.</summary>
    static IEnumerable<string> Folders()
    {
        yield return UserDir;
        yield return Path.Combine(AppContext.BaseDirectory, "vosk");
        if (DataLocator.FindDataDir() is { } data) yield return Path.Combine(data, "vosk");
    }

    /// <summary>Le dossier du modèle de cette langue, ou null s'il n'est pas sur le disque. Le
    /// modèle attendu d'abord, sinon un autre modèle Vosk de la même langue
    /// (« vosk-model-fr-0.22 »…).</summary>
    public static string? Find(string? code)
    {
        var lang = Get(code);
        foreach (var dir in Folders())
        {
            var exact = Path.Combine(dir, lang.Model);
            if (IsModel(exact)) return exact;
        }
        foreach (var dir in Folders())
        {
            if (!Directory.Exists(dir)) continue;
            try
            {
                var other = Directory.EnumerateDirectories(dir, "vosk-model-*")
                    .Where(d => Path.GetFileName(d).Split('-').Contains(lang.Code, StringComparer.OrdinalIgnoreCase) && IsModel(d))
                    .OrderBy(d => d, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
                if (other != null) return other;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return null;
    }

    /// <summary>Un modèle Vosk : un dossier qui contient ses sous-dossiers « am » et « conf ».</summary>
    static bool IsModel(string dir) =>
        Directory.Exists(Path.Combine(dir, "am")) && Directory.Exists(Path.Combine(dir, "conf"));

    /// <summary>Avancement (0 à 1) du téléchargement en cours de cette langue ; null sans
    /// téléchargement.</summary>
    public static double? Downloading(string? code)
    {
        lock (gate) return progress.TryGetValue(Get(code).Code, out var p) ? p : null;
    }

    /// <summary>Rend le dossier du modèle, en le téléchargeant d'abord s'il manque. Une
    /// demande pendant le téléchargement de la même langue attend le même.</summary>
    public static Task<string> EnsureAsync(string? code, IProgress<double>? report = null)
    {
        var lang = Get(code);
        if (Find(lang.Code) is { } found) return Task.FromResult(found);
        lock (gate)
        {
            if (running.TryGetValue(lang.Code, out var busy)) return busy;
            progress[lang.Code] = 0;
            var task = Task.Run(() => Download(lang, report));
            running[lang.Code] = task;
            return task;
        }
    }

    static async Task<string> Download(Lang lang, IProgress<double>? report)
    {
        var url = $"{BaseUrl}/{lang.Model}.zip";
        var root = UserDir;
        var zip = Path.Combine(root, lang.Model + ".zip.part");
        var staging = Path.Combine(root, lang.Model + ".tmp");
        try
        {
            Directory.CreateDirectory(root);
            AppLog.Info("répliques", Loc.T("Téléchargement du modèle {0} : {1}", lang.Name, url));
            using (var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
            {
                resp.EnsureSuccessStatusCode();
                // Sans taille annoncée, l'avancement se mesure sur le poids connu du modèle.
                long total = resp.Content.Headers.ContentLength ?? lang.SizeMb * 1024L * 1024L;
                await using var src = await resp.Content.ReadAsStreamAsync();
                await using var dst = File.Create(zip);
                var buf = new byte[81920];
                long got = 0;
                int n;
                while ((n = await src.ReadAsync(buf)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n));
                    got += n;
                    double p = Math.Min(1, (double)got / Math.Max(1, total));
                    lock (gate) progress[lang.Code] = p;
                    report?.Report(p);
                }
            }
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            ZipFile.ExtractToDirectory(zip, staging, true);
            // L'archive Vosk porte un dossier au nom du modèle ; sinon le contenu est le modèle.
            var inner = Directory.GetDirectories(staging);
            var model = inner.Length == 1 && Directory.GetFiles(staging).Length == 0 ? inner[0] : staging;
            if (!IsModel(model)) throw new InvalidDataException(Loc.T("archive sans modèle Vosk : {0}", url));
            var target = Path.Combine(root, lang.Model);
            if (Directory.Exists(target)) Directory.Delete(target, true);
            Directory.Move(model, target);
            AppLog.Info("répliques", Loc.T("Modèle {0} installé : {1}", lang.Name, target));
            return target;
        }
        finally
        {
            try { if (File.Exists(zip)) File.Delete(zip); } catch (IOException) { }
            try { if (Directory.Exists(staging)) Directory.Delete(staging, true); } catch (IOException) { }
            lock (gate)
            {
                running.Remove(lang.Code);
                progress.Remove(lang.Code);
            }
        }
    }
}
