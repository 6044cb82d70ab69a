/*
 * The catalogue of robot actions shared by the timeline, the block editors and the show compiler.
 * Each action has a key (stored in the block's Command), a French label and the kind of its
 * parameter; the dances, kicks, gestures and modes carry their own key and an estimated length.
 * WireLine turns an action and its parameter into the text line sent over the robot's TCP link
 * (DANCE, GESTURE, WALK, TURN, HEAD, SAY, MODE...), Describe into a screen name, and
 * DefaultDuration into a block length.
 */
using System.Globalization;

namespace DorviVex.Core;

/// <summary>
/// Les actions des robots, communes à toutes les façades. Chaque action a une clé, un nom
/// et un type de paramètre ; <see cref="WireLine"/> en fait la ligne que le robot comprend.
/// </summary>
public static class RobotCatalog
{
  public sealed record Action(string Key, string Label, string? ParamKind);

  /// <summary>Une danse, un coup, un geste ou un mode : clé sur le fil, nom affiché et durée
  /// estimée en secondes (« ~ » : à mesurer sur le robot).</summary>
  public sealed record Move(string Key, string Label, double Seconds);

  public static readonly IReadOnlyList<Action> Actions =
  [
    new("say",       Loc.T("Dire (fichier audio)"), "file"),
    new("talkto",    Loc.T("Parler en gesticulant (fichier audio)"), "file"),
    new("dance",     "Danse", "dance"),
    new("fight",     Loc.T("Boxe (coup de pied)"), "fight"),
    new("gesture",   "Geste", "gesture"),
    new("walk",      Loc.T("Marcher (avant / arrière)"), "meters"),
    new("turn",      "Tourner sur place", "degrees"),
    new("head",      Loc.T("Tourner la tête"), "head"),
    new("mark",      "Marquer sa position", null),
    new("home",      Loc.T("Revenir à sa marque"), null),
    new("idle",      Loc.T("Veille (regard vivant)"), "onoff"),
    new("custom",    Loc.T("Bras pilotables (robot assis ou couché)"), "onoff2"),
    new("cidle",     "Veille assise", "onoff2"),
    new("mode",      "Mode du robot", "mode"),
    new("getup",     "Se relever", null),
    new("liedown",   "Se coucher", null),
    new("soundstop", "Couper le son", null),
    new("stop",      Loc.T("STOP (arrêt immédiat)"), null),
  ];

  static Move M(string key, string name, double seconds) => new(key, $"{name} (~ {seconds:0} s)", seconds);

  /// <summary>Les danses du firmware (DANCE).</summary>
  public static readonly IReadOnlyList<Move> Dances =
  [
    M("michael1", "Michael Jackson 1", 20),
    M("michael2", "Michael Jackson 2", 20),
    M("michael3", "Michael Jackson 3", 20),
    M("moonwalk", "Moonwalk", 12),
    M("arabic", "Danse orientale", 25),
    M("newyear", "Nouvel an", 20),
    M("nezha", "Nezha", 25),
    M("future", "Vers le futur", 25),
  ];

  /// <summary>Les coups de pied du firmware, joués comme les danses (DANCE).</summary>
  public static readonly IReadOnlyList<Move> Fights =
  [
    M("boxkick", Loc.T("Coup de pied de boxeur"), 6),
    M("roundhouse", "Coup de pied circulaire", 6),
  ];

  /// <summary>Les gestes du haut du corps (GESTURE).</summary>
  public static readonly IReadOnlyList<Move> Gestures =
  [
    M("wave", "Saluer de la main", 4),
    M("handshake", "Tendre la main", 5),
    M("dab", "Dab", 4),
    M("cheer", "Encourager", 5),
    M("respect", "Salut respectueux", 5),
    M("ultraman", "Ultraman", 5),
    M("luckycat", Loc.T("Chat porte-bonheur"), 5),
  ];

  /// <summary>Les modes du robot (MODE) ; le premier est le plus sûr pour un robot debout.</summary>
  public static readonly IReadOnlyList<Move> Modes =
  [
    new("prepare", Loc.T("Debout, préparé"), 3),
    new("walking", Loc.T("Marche (équilibre actif)"), 3),
    new("damping", Loc.T("Amorti (moteurs relâchés)"), 2),
  ];

  /// <summary>Durée de tenue demandée par « CUSTOM ON », la même que le keep-alive de RobotHub.</summary>
  const int CustomHoldSeconds = 8;
  /// <summary>Vitesse de marche et de rotation pour estimer la durée d'un bloc.</summary>
  const double WalkSpeed = 0.2, TurnSpeed = 30;

  public static Action? Find(string? key)
    => key is null ? null : Actions.FirstOrDefault(a => a.Key.Equals(key, StringComparison.OrdinalIgnoreCase));

  /// <summary>L'entrée d'une liste ; la première quand le paramètre est vide ou inconnu, comme
  /// la liste de choix l'affiche.</summary>
  static Move Pick(IReadOnlyList<Move> list, string? key)
    => list.FirstOrDefault(m => m.Key.Equals(key ?? "", StringComparison.OrdinalIgnoreCase)) ?? list[0];

  /// <summary>« inclinaison;rotation » en degrés, 0 pour une part illisible.</summary>
  static (double Pitch, double Yaw) Head(string? param)
  {
    var p = (param ?? "0;0").Split(';');
    double At(int i) => p.Length > i && double.TryParse(p[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
    return (At(0), At(1));
  }

  static bool Off(string? param) => string.Equals(param?.Trim(), "off", StringComparison.OrdinalIgnoreCase);

  /// <summary>La ligne du fil robot pour une action, ou null (action inconnue, fichier
  /// manquant). <paramref name="param"/> porte le fichier, la clé de la liste ou
  /// « inclinaison;rotation » ; <paramref name="value"/> les mètres ou les degrés.</summary>
  public static string? WireLine(string? action, string? param, double? value)
  {
    var inv = CultureInfo.InvariantCulture;
    var p = (param ?? "").Trim();
    switch ((action ?? "").ToLowerInvariant())
    {
      // Le fichier a été envoyé au robot sous son seul nom (PUT).
      case "say": return p.Length == 0 ? null : "SAY " + Path.GetFileName(p);
      case "talkto": return p.Length == 0 ? null : "TALK " + Path.GetFileName(p);
      case "dance": return "DANCE " + Pick(Dances, p).Key;
      case "fight": return "DANCE " + Pick(Fights, p).Key;
      case "gesture": return "GESTURE " + Pick(Gestures, p).Key;
      case "walk": return string.Create(inv, $"WALK {value ?? 0.5:0.##}");
      case "turn": return string.Create(inv, $"TURN {value ?? 90:0.#}");
      case "head":
        var (pitch, yaw) = Head(param);
        return string.Create(inv, $"HEAD {pitch:0.#} {yaw:0.#}");
      case "mark": return "MARK";
      case "home": return "HOME";
      case "idle":
        var idle = p.ToLowerInvariant() is "body" or "all" or "off" ? p.ToLowerInvariant() : "on";
        return "IDLE " + idle;
      case "custom": return Off(p) ? "CUSTOM OFF" : $"CUSTOM ON {CustomHoldSeconds}";
      case "cidle": return Off(p) ? "CIDLE off" : "CIDLE on";
      case "mode": return "MODE " + Pick(Modes, p).Key;
      case "getup": return "GETUP";
      case "liedown": return "LIEDOWN";
      case "soundstop": return "SOUNDSTOP";
      case "stop": return "STOP";
    }
    return null;
  }

  /// <summary>Durée proposée pour un bloc, en secondes. Un fichier audio se mesure ailleurs :
  /// 3 s en attendant.</summary>
  public static double DefaultDuration(string? action, string? param, double? value)
  {
    switch ((action ?? "").ToLowerInvariant())
    {
      case "dance": return Pick(Dances, param).Seconds;
      case "fight": return Pick(Fights, param).Seconds;
      case "gesture": return Pick(Gestures, param).Seconds;
      case "mode": return Pick(Modes, param).Seconds;
      case "walk": return Math.Ceiling(Math.Abs(value ?? 0.5) / WalkSpeed + 1);
      case "turn": return Math.Ceiling(Math.Abs(value ?? 90) / TurnSpeed + 1);
      case "head": case "mark": case "idle": case "custom": case "cidle":
      case "liedown": case "soundstop": case "stop": return 1;
      case "home": return 10;      // 1,5 m au plus, puis deux ou trois corrections
      case "getup": return 15;
    }
    return 3;
  }

  /// <summary>Un nom pour l'écran : l'action et son paramètre.</summary>
  public static string Describe(string? action, string? param, double? value)
  {
    var a = Find(action);
    if (a is null) return action ?? "?";
    switch (a.Key)
    {
      case "say": return Loc.T("Dit « {0} »", param ?? "?");
      case "talkto": return Loc.T("Parle « {0} » en gesticulant", param ?? "?");
      case "dance": return "Danse : " + Pick(Dances, param).Label;
      case "fight": return "Boxe : " + Pick(Fights, param).Label;
      case "gesture": return "Geste : " + Pick(Gestures, param).Label;
      case "mode": return "Mode : " + Pick(Modes, param).Label;
      case "walk":
        var m = value ?? 0.5;
        return m >= 0 ? Loc.T("Avance de {0:0.##} m", m) : Loc.T("Recule de {0:0.##} m", -m);
      case "turn":
        var d = value ?? 90;
        return d >= 0 ? Loc.T("Tourne de {0:0.#}° à gauche", d) : Loc.T("Tourne de {0:0.#}° à droite", -d);
      case "head":
        var (pitch, yaw) = Head(param);
        return Loc.T("Tête : inclinaison {0:0.#}°, rotation {1:0.#}°", pitch, yaw);
      case "idle":
        return "Veille : " + ((param ?? "on").ToLowerInvariant() switch
        {
          "body" => Loc.T("tête et bras"), "all" => Loc.T("tête, bras et jambes"), "off" => Loc.T("arrêtée"), _ => Loc.T("tête seule")
        });
      case "custom": return Off(param) ? Loc.T("Bras pilotables : arrêt") : Loc.T("Bras pilotables : activés");
      case "cidle": return Off(param) ? Loc.T("Veille assise : arrêt") : Loc.T("Veille assise : activée");
    }
    return a.Label;
  }
}
