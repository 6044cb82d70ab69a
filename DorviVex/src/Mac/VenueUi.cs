/*
 * Static display helpers for the venue plan designer that keep no UI state except a bitmap cache.
 * CategoryOf sorts a patched fixture into a French family label, and CategoryColor maps those same
 * labels to colours, so the two must share exact strings. OwnColourIndexes picks a mode's red,
 * green, blue and white channels while leaving out multi-cell children. LibraryDirFor and LoadPlan
 * resolve relative paths against the venue folder, and LoadPlan reuses a decoded image until the
 * file's write time changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Qlc;

namespace DorviVex.Mac;

/// <summary>
/// Helpers de rendu PURS du plan de patch (VenueDesigner Mac), sans état UI.
/// </summary>
public static class VenueUi
{
    // Couleurs partagées (thème de la fenêtre). exposées pour rester cohérentes.
    public static readonly IBrush Fg = new SolidColorBrush(Color.FromRgb(232, 232, 238));
    /// <summary>
    /// Muted has the same RGB as the "Fumée" category colour.
    /// </summary>
    public static readonly IBrush Muted = new SolidColorBrush(Color.FromRgb(154, 154, 165));
    public static readonly IBrush Warn = new SolidColorBrush(Color.FromRgb(250, 199, 117));
    public static readonly IBrush Taken = new SolidColorBrush(Color.FromRgb(255, 159, 39));
    public static readonly IBrush PanelBg = new SolidColorBrush(Color.FromRgb(30, 30, 34));
    public static readonly IBrush WindowBg = new SolidColorBrush(Color.FromRgb(20, 20, 24));

    /// <summary>Catégorie d'un projecteur : le modèle prime sur la «&nbsp;Type&nbsp;» GDTF (Relais détecté au modèle).</summary>
    public static string CategoryOf(PatchedFixture fx, QlcFixtureDef? def)
    {
        string type = def?.Type ?? "";
        // When def or its Model is null, the patched fixture's Definition string is tested
        // instead.
        string model = def?.Model ?? fx.Definition;
        // This case-insensitive prefix test runs before the type check, so a model "Relais 8"
        // whose type is "Dimmer" lands in "Relais", not "Dimmers".
        if (model.StartsWith("Relais", StringComparison.OrdinalIgnoreCase)) return "Relais";
        // The match is exact and case-sensitive, so any other type, including the empty string
        // from a null def, gives "Autres".
        return type switch
        {
            "Moving Head" => "Lyres",
            "Color Changer" => "LEDs couleur",
            "Dimmer" => "Dimmers",
            "Scanner" => "Scanners",
            "Smoke" => "Fumée",
            _ => "Autres",
        };
    }

    /// <summary>
    /// Index des canaux R/V/B/W propres au projecteur, hors ENFANTS. On écarte tout canal dont
    /// le NOM contient un chiffre (R1, I1.1, RedA…) : ceux-ci appartiennent à un enfant du
    /// multi-cellules ; seuls les canaux nommés sans chiffre sont gardés.
    /// </summary>
    public static HashSet<int> OwnColourIndexes(QlcMode mode)
    {
        HashSet<int> set = new();
        string[] presets = { "IntensityRed", "IntensityGreen", "IntensityBlue", "IntensityWhite" };
        foreach (string p in presets)
        {
            // A negative index means the preset is absent and is skipped.
            int ci = mode.IndexByPreset(p);
            // A channel named "Red" is kept, while "R1" or "I1.1" is dropped; the set also absorbs
            // a duplicate index if two presets point at one channel.
            if (ci >= 0 && !mode.Channels[ci].Channel.Name.Any(char.IsDigit)) set.Add(ci);
        }
        // The set is empty when no preset exists or every match has a digit in its name.
        return set;
    }

    /// <summary>
    /// Keys must equal CategoryOf's labels; "Autres" and any unknown label fall to red.
    /// </summary>
    public static Color CategoryColor(string category) => category switch
    {
        "Lyres" => Color.FromRgb(232, 184, 74),        // chaud
        "LEDs couleur" => Color.FromRgb(74, 163, 232), // froid
        "Dimmers" => Color.FromRgb(232, 232, 238),     // blanc
        "Scanners" => Color.FromRgb(197, 108, 232),
        "Fumée" => Color.FromRgb(154, 154, 165),
        "Relais" => Color.FromRgb(108, 232, 154),
        _ => Color.FromRgb(232, 108, 108),
    };

    /// <summary>Dossier des profils d'un lieu (premier chemin de fixture_libraries, sinon "fixtures").</summary>
    public static string LibraryDirFor(Venue venue, string venueDir)
    {
        // Only the first library entry counts; an empty list falls back to the relative folder
        // "fixtures".
        string lib = venue.FixtureLibraries.Count > 0 ? venue.FixtureLibraries[0] : "fixtures";
        // With venueDir "/shows/club" and lib "fixtures", this gives "/shows/club/fixtures";
        // GetFullPath also resolves any "..".
        return Path.GetFullPath(Path.IsPathRooted(lib) ? lib : Path.Combine(venueDir, lib));
    }

    // ---- Image du plan (cache, rechargé si le fichier change) ----

    private static readonly Dictionary<string, (DateTime Stamp, Bitmap? Image)> planCache
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Charge l'image du plan (cache), rechargée si le fichier change. Null si
    /// absente/illisible (le plan de fond reste alors simplement vide).</summary>
    public static Bitmap? LoadPlan(string venueDir, string planImage)
    {
        if (string.IsNullOrWhiteSpace(planImage)) return null;
        string path = Path.IsPathRooted(planImage) ? planImage : Path.Combine(venueDir, planImage);
        // A missing file returns null without touching the cache, so an old entry stays until the
        // file returns.
        if (!File.Exists(path)) return null;
        DateTime stamp = File.GetLastWriteTimeUtc(path);
        // A hit needs the same path string, ignoring case, and the same UTC write time. The path
        // is not normalised, so relative and absolute spellings get separate entries.
        if (planCache.TryGetValue(path, out var cached) && cached.Stamp == stamp) return cached.Image;
        Bitmap? img = null;
        // The stream is disposed once the Bitmap is built; any failure leaves img null.
        try { using var fs = File.OpenRead(path); img = new Bitmap(fs); }
        catch { /* illisible : plan sans image */ }
        // Failures are cached with their stamp too, so an unreadable file is not retried until its
        // write time changes.
        planCache[path] = (stamp, img);
        return img;
    }

    // ---- Saisie numérique tolérante (virgule / point) ----

    /// <summary>Double tolérant à la virgule ou au point : «&nbsp;1,5&nbsp;» devient 1.5.</summary>
    public static bool TryNum(string? s, out double v)
        => double.TryParse((s ?? "").Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v);

    // ---- Boîtes de dialogue de fichiers ----

    public static FilePickerFileType ProfileTypes => new(Loc.T("Profils de projecteurs (*.gdtf;*.qxf;*.fxt)|*.gdtf;*.qxf;*.fxt|GDTF (*.gdtf)|*.gdtf|QLC+ (*.qxf)|*.qxf|DJworld (*.fxt)|*.fxt|Tous les fichiers|*.*").Split('|')[0])
    { Patterns = new[] { "*.gdtf", "*.qxf", "*.fxt" } };

    // ---- Formatage numérique stable (invariant culture) ----

    public static string N2(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);
}
