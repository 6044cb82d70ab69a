namespace DorviVex.Core;

using System.Linq;

/// <summary>
/// The masks' picture catalogue, shared by every front so they all stay in step.
/// Each action has a wire command and a human name; <see cref="WireLine"/> turns one
/// into the LED command the robot understands.
/// </summary>
public static class MaskCatalog
{
  public sealed record Action(string Key, string Label, string? ParamKind);

  public static readonly IReadOnlyList<Action> Actions =
  [
    new("face", Loc.T("Visage du catalogue"), "face"),
    new("diy",  Loc.T("Image mémorisée (numéro)"), "number"),
    new("img",  Loc.T("Image d'usine (numéro)"), "number"),
    new("anim", Loc.T("Animation d'usine (numéro)"), "number"),
    new("seq",  Loc.T("Suite d'images mémorisées"), "numbers"),
    new("say",  Loc.T("Parler (bouche sur fichier WAV)"), "file"),
    new("live", Loc.T("Visage animé (clignements)"), null),
    new("stop", Loc.T("Arrêter l'animation / la parole"), null),
    new("text", Loc.T("Texte défilant"), "text"),
    new("light", Loc.T("Luminosité"), "level"),
    new("speed", Loc.T("Vitesse de défilement"), "speed"),
    new("mode",  "Mode d'affichage", "mode"),
    new("noir",  Loc.T("Noir (éteindre)"), null),
  ];

  /// <summary>The display modes, numbered 1-5 on the wire.</summary>
  public static readonly IReadOnlyList<string> Modes =
  [
    "Fixe",
    "Clignotant",
    Loc.T("Défilement vers la gauche"),
    Loc.T("Défilement vers la droite"),
    Loc.T("Fixe personnalisé"),
  ];

  /// <summary>The built-in faces (LED slots 0-19) — mouth shapes for speech plus
  /// expressions.</summary>
  public sealed record Face(string Key, string Label, int Slot);

  public static readonly IReadOnlyList<Face> Faces =
  [
    new("rest", "Repos", 0),
    new("mbp", Loc.T("Lèvres closes (m/b/p)"), 1),
    new("ss", Loc.T("Dents serrées (s/z)"), 2),
    new("fv", Loc.T("Lèvre et dents (f/v)"), 3),
    new("th", "Langue aux dents", 4),
    new("nn", "Langue haute (n/d/t)", 5),
    new("ih", "i bref", 6),
    new("rr", "r", 7),
    new("oo", Loc.T("ou petit rond"), 8),
    new("ee", Loc.T("i/e large et plat"), 9),
    new("eh", "e ouvert", 10),
    new("uh", "eu ovale", 11),
    new("ll", Loc.T("l langue relevée"), 12),
    new("oh", "o rond moyen", 13),
    new("aw", "o ouvert", 14),
    new("ah", "a large", 15),
    new("aa", "a grand ouvert", 16),
    new("colere", Loc.T("Colère"), 17),
    new("surprise", "Surprise", 18),
    new("triste", "Tristesse", 19),
  ];

  public static Action? Find(string? key)
    => key is null ? null : Actions.FirstOrDefault(a => a.Key.Equals(key, StringComparison.OrdinalIgnoreCase));

  public static Face? FindFace(string? key)
    => key is null ? null : Faces.FirstOrDefault(f => f.Key.Equals(key, StringComparison.OrdinalIgnoreCase));

  /// <summary>The .seq file the mask opens for a WAV — same name, other extension.</summary>
  public static string SeqPathFor(string wavPath) => Path.ChangeExtension(wavPath, ".seq");

  /// <summary>Tidies a Suite's image list for sending: at most 10 whole numbers (0-255)
  /// separated by commas, in the order given.</summary>
  public static string CleanSlotList(string? text) =>
    string.Join(',', (text ?? "").Split([',', ';', ' ', '\t'], StringSplitOptions.RemoveEmptyEntries)
      .Where(t => int.TryParse(t, out var n) && n is >= 0 and <= 255).Take(10));

  /// <summary>The wireless-light line for a masks action, or null if there is none
  /// (unknown action or missing parameter). <paramref name="param"/> is the image/
  /// mode/file value; <paramref name="value"/> the numeric one (brightness, speed).</summary>
  public static string? WireLine(string target, string action, string param, double? value, int brightness, string? mediaDir, int delayMs = 0)
  {
    var t = string.IsNullOrWhiteSpace(target) ? "*" : target.Trim();
    var p = (param ?? "").Trim();
    int v = (int)Math.Round(value ?? 0);

    switch ((action ?? "").ToLowerInvariant())
    {
      case "face":
        // A catalogue face is just a numbered image on the board.
        var face = FindFace(p);
        return face is null ? null : $"{t} diy {face.Slot}";
      case "diy":  return $"{t} diy {Math.Clamp(v, 0, 255)}";
      case "img":  return $"{t} img {Math.Clamp(v, 0, 255)}";
      case "anim": return $"{t} anim {Math.Clamp(v, 0, 255)}";
      // A slide show: several mémorisée images one after the other.
      case "seq":
        var seq = CleanSlotList(p);
        return seq.Length == 0 ? null : $"{t} seqplay {seq}";
      case "say":  // mouth synced to the file's sound
      {
        if (p.Length == 0) return null;
        var f = mediaDir is null ? p : Path.Combine(mediaDir, p);
        return $"{t} play {SeqPathFor(f)} {Math.Max(0, delayMs)}";
      }
      case "live": return $"{t} face 0";
      case "stop": return "stopseq";
      case "text": return p.Length == 0 ? null : $"{t} text {p}";
      case "light": return $"{t} light {Math.Clamp(value.HasValue ? v : brightness, 0, 255)}";
      case "speed":return $"{t} speed {Math.Clamp(v, 0, 255)}";
      case "mode": return $"{t} mode {Math.Clamp(v <= 0 ? 1 : v, 1, 5)}";
      case "noir": return $"{t} light 0";
    }
    return null;
  }

  /// <summary>A screen-ready name for an action + its param/value.</summary>
  public static string Describe(string action, string param, double? value)
  {
    var a = Find(action);
    if (a is null) return action ?? "?";
    int v = (int)Math.Round(value ?? 0);
    return a.Key switch
    {
      "face" => "Visage : " + (FindFace(param)?.Label ?? param ?? "?"),
      "diy" => Loc.T("Image mémorisée {0}", v),
      "img" => $"Image d'usine {v}",
      "anim" => $"Animation d'usine {v}",
      // A Suite names its images ("Suite 1,2,3"); CleanSlotList also drops empty/invalid
      // entries, so the label lists exactly what will be sent.
      "seq" => "Suite " + ((CleanSlotList(param) is { Length: > 0 } s) ? s : "?"),
      "say" => Loc.T("Parle « ") + (param ?? "?") + " »",
      "text" => Loc.T("Texte « ") + param + " »",
      "light" => Loc.T("Luminosité {0}", v),
      "speed" => Loc.T("Vitesse {0}", v),
      "mode" => "Mode : " + (v is >= 1 and <= 5 ? Modes[v - 1] : "?"),
      _ => a.Label,
    };
  }
}
