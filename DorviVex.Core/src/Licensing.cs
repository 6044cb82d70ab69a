using System.Security.Cryptography;
using System.Text.Json;

namespace DorviVex.Core;

/// <summary>
/// Niveaux de licence DorviVex. Une licence est une courte phrase
/// signée (ECDSA P-256, crypto .NET native) : le logiciel la vérifie avec la
/// clé publique embarquée et n'a besoin d'aucun serveur, ni à l'achat ni au
/// démarrage. La clé privée, qui sait fabriquer les licences, ne vit que sur
/// la machine de l'éditeur.
///
/// Une licence couvre les versions fabriquées jusqu'à la fin de ses mises à
/// jour (UpdatesUntil).
/// 
/// Forme d'une licence : DSL1.&lt;charge&gt;.&lt;signature&gt;, en une ligne.
/// Charge = édition, titulaire, commande, dates et plafonds, en JSON.
///
/// Niveaux ordonnés, du plus bas au plus haut (Free → Full) : les comparaisons suivent cet ordre.
/// </summary>
public enum LicenseLevel { Free, Trial, Solo, Pro, Unlimited, Full }

public sealed class LicenseData
{
    public int V { get; set; } = 1;
    public string Id    { get; set; } = "";
    public string Edition { get; set; } = "";
    public string Holder  { get; set; } = "";
    public string? Order  { get; set; }
    public DateTime Issued { get; set; }

    /// <summary>Les versions fabriquées jusqu'à cette date sont couvertes.</summary>
    public DateTime UpdatesUntil { get; set; }

    public int Universes { get; set; }
    public int Players   { get; set; }
}

public sealed class LicenseState
{
    public LicenseLevel Level { get; init; }
    public LicenseData? Data  { get; init; }

    /// <summary>Jours d'essai restants, en jours entiers d'horloge locale.</summary>
    public int TrialDaysLeft { get; init; }

    /// <summary>Pourquoi la licence enregistrée a été écartée (mise à jour trop
    /// récente, signature invalide) : le logiciel retombe alors sur la règle
    /// normale.</summary>
    public string? Problem { get; init; }

    public bool Paid => Level is >= LicenseLevel.Solo and <= LicenseLevel.Full;

    public int MaxUniverses => int.MaxValue;
    public int MaxPlayers   => int.MaxValue;
    public bool DmxOutput    => MaxUniverses > 0;
    public bool PlayerExport => MaxPlayers > 0;
    public bool StageDevices => true;

}

public static class Licensing
{
    public const int  TrialDays      = 0;
    public const bool AllFree        = true;
    public const int  FreeUniverses  = 1;

    private const string Prefix = "DSL1.";

    /// <summary>Clé de vérification (P-256, SubjectPublicKeyInfo, base64). Pas de
    /// secret : elle ne sert qu'à vérifier les licences ; la clé privée reste
    /// chez l'éditeur.</summary>
    private const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEkVjzYPd6iFTG879J8pX7toc+2If/QZqMkUFg8UFQOSqjS/biO2s5G5Hw7bqP2ts2ZnZ0p/F4PWUh43ShgYmK7g==";

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy        = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    public static LicenseState Current { get; private set; } = new() { Level = LicenseLevel.Free };

    /// <summary>Déclenché quand la licence courante change.</summary>
    public static event Action? Changed;

    public static void Set(LicenseState state) { Current = state; Changed?.Invoke(); }

    // ------------------------------------------------------------------
    /// <summary>Plafonds d'une édition (univers, lecteurs), utilisés aussi par
    /// la fabrique des licences. Édition inconnue = plafond nul.</summary>
    public static (int universes, int players) Defaults(string edition) =>
        edition.ToLowerInvariant() switch
        {
            "solo" => (1, 1),
            "pro"  => (8, 3),
            _      => (0, 0),
        };

    // ------------------------------------------------------------------
    public static string EditionName(LicenseLevel level) => level switch
    {
        LicenseLevel.Free  => Loc.T("Version gratuite"),
        LicenseLevel.Trial => Loc.T("Essai complet"),
        LicenseLevel.Solo  => "Solo",
        LicenseLevel.Pro   => "Pro",
        LicenseLevel.Full  => "DorviVex",
        _                  => Loc.T("Illimité"),
    };

    /// <summary>Signe une charge : résultat = DSL1.&lt;charge&gt;.&lt;signature&gt;.
    /// Sert à la fabrique des licences (outil de l'éditeur) et aux tests.</summary>
    public static string Sign(LicenseData data, ECDsa privateKey)
    {
        var payload = B64(JsonSerializer.SerializeToUtf8Bytes(data, Json));
        var sig     = privateKey.SignData(System.Text.Encoding.ASCII.GetBytes(payload),
            HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        return Prefix + payload + "." + B64(sig);
    }

    /// <summary>Vérifie le texte collé par l'acheteur et rend sa charge.
    /// Le texte peut revenir avec des espaces ou des sauts de ligne.</summary>
    public static bool TryParse(string text, out LicenseData? data, out string error)
        => TryParse(text, PublicKey, out data, out error);

    public static bool TryParse(string text, string publicKey, out LicenseData? data, out string error)
    {
        data = null;
        var clean = new string((text ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());
        if (!clean.StartsWith(Prefix, StringComparison.Ordinal))
        { error = Loc.T("Ce texte n'est pas une licence DorviVex (elle commence par DSL1.)."); return false; }
        var parts = clean[Prefix.Length..].Split('.');
        if (parts.Length != 2) { error = Loc.T("Licence incomplète : copiez-la en entier, sans rien couper."); return false; }
        try
        {
            using var dsa = ECDsa.Create();
            dsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
            if (!dsa.VerifyData(System.Text.Encoding.ASCII.GetBytes(parts[0]), UnB64(parts[1]),
                                HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
            { error = Loc.T("Licence invalide : la signature ne correspond pas. Copiez-la à nouveau depuis l'e-mail reçu."); return false; }
            data = JsonSerializer.Deserialize<LicenseData>(UnB64(parts[0]), Json);
        }
        catch (Exception e) when (e is FormatException or CryptographicException or JsonException)
        { error = Loc.T("Licence illisible : copiez-la à nouveau depuis l'e-mail reçu."); return false; }
        // Une édition inconnue est refusée.
        if (data is null || LevelOf(data.Edition) is null)
        { error = Loc.T("Licence d'une édition inconnue de cette version de DorviVex."); data = null; return false; }
        error = "";
        return true;
    }

    /// <summary>Niveau d'une édition nommée dans la licence, ou rien si inconnue.</summary>
    private static LicenseLevel? LevelOf(string edition) => edition.ToLowerInvariant() switch
    {
        "solo"      => LicenseLevel.Solo,
        "pro"       => LicenseLevel.Pro,
        "unlimited" => LicenseLevel.Unlimited,
        "full"      => LicenseLevel.Full,
        _           => null,
    };

    // ------------------------------------------------------------------
    /// <summary>Décide le niveau au démarrage. Une licence bien signée dont
    /// les mises à jour s'arrêtent avant la date de fabrication du logiciel
    /// est mise de côté (problème renvoyé) : le logiciel retombe alors sur
    /// l'essai ou la version gratuite.</summary>
    public static LicenseState Evaluate(string? licenseText, DateTime buildDate, DateTime trialStart, DateTime now)
    {
        string? problem = null;
        if (!string.IsNullOrWhiteSpace(licenseText))
        {
            if (TryParse(licenseText, out var data, out var why))
            {
                // La licence couvre les versions fabriquées jusqu'à la fin
                // de ses mises à jour.
                if (buildDate.Date <= data!.UpdatesUntil.Date)
                    return new() { Level = LevelOf(data.Edition)!.Value, Data = data };
                problem = Loc.T("Votre licence couvre les versions sorties jusqu'au {0:d}, celle-ci date du {1:d}. Réinstallez une version antérieure ou prolongez les mises à jour.", data.UpdatesUntil, buildDate);
            }
            else problem = why;
        }
        int left = TrialDays - (int)Math.Floor((now - trialStart).TotalDays);
        if (left > TrialDays) left = TrialDays;
        if (left <= 0) return new() { Level = LicenseLevel.Free,  Problem = problem };
        return              new() { Level = LicenseLevel.Trial, TrialDaysLeft = left, Problem = problem };
    }

    private static string B64(byte[] b) =>
        Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    private static byte[] UnB64(string s)
    {
        var t = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(t.PadRight(t.Length + (4 - t.Length % 4) % 4, '='));
    }
}
