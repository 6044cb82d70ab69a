/*
 * A show written by an AI chosen by the user (ChatGPT, Gemini, Claude, Le Chat…), through copy and
 * paste. Prompt describes the venue (room, groups, fixtures by role, robots, masks), the show's
 * sound files with their durations and the JSON answer expected; Parse reads the pasted answer
 * into a Plan (the JSON block, fences and chatter around it ignored); Build checks every scene of
 * the plan against the venue and the media and builds the show's steps: lights into the final
 * scene (moving heads aimed at a zone of the stage), sounds, robot and mask actions and dynamic
 * effects on the timeline. The Report lists the errors that block the show, the warnings and the
 * counts. Texts are in French or English, as the caller asks.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using DorviVex.Core.Files;
using DorviVex.Core.Render;

namespace DorviVex.Core;

/// <summary>
/// « Créer un show avec une IA » : la consigne pour l'IA, la lecture de sa réponse et la
/// construction du show vérifiée contre la salle et les fichiers son.
/// </summary>
public static class AiShow
{
    /// <summary>Le show tel que l'IA l'a écrit.</summary>
    public sealed class Plan
    {
        public string? Name { get; set; }
        /// <summary>
        /// Parse returns null when this list is missing or empty. Build turns each entry into
        /// exactly one ShowStep, in list order, even when that scene has errors.
        /// </summary>
        public List<PlanScene> Scenes { get; set; } = [];
    }

    /// <summary>Une scène : un GO, sa lumière finale et ce qui part sur sa timeline.</summary>
    public sealed class PlanScene
    {
        public string? Name { get; set; }
        /// <summary>go (par défaut), auto (après <see cref="After"/> secondes) ou chain (à la fin de la timeline).</summary>
        public string? Trigger { get; set; }
        /// <summary>
        /// Read only when Trigger is "auto". A missing or negative value becomes 0, and the result
        /// is written through Num, so 2.5 gives "auto:2.5" and -1 gives "auto:0".
        /// </summary>
        public double? After { get; set; }
        /// <summary>
        /// Build clamps this to 0 through 600 seconds for FadeSeconds. When it is missing, the fade
        /// is 0.
        /// </summary>
        public double? Fade { get; set; }
        public string? Note { get; set; }
        public List<PlanLight> Lights { get; set; } = [];
        public List<PlanSound> Sounds { get; set; } = [];
        public List<PlanRobot> Robots { get; set; } = [];
        public List<PlanMask> Masks { get; set; } = [];
        public List<PlanEffect> Effects { get; set; } = [];
    }

    public sealed class PlanLight
    {
        /// <summary>
        /// Resolved through patch.Resolve, so it may name a group or a fixture id. The trimmed
        /// text, not the resolved ids, becomes the GroupState name.
        /// </summary>
        public string? Target { get; set; }
        /// <summary>0 à 100 %.</summary>
        public double? Intensity { get; set; }
        /// <summary>#RRGGBB.</summary>
        public string? Color { get; set; }
        /// <summary>Pour les lyres : full, front, center, back, left, right.</summary>
        public string? Zone { get; set; }
    }

    public sealed class PlanSound
    {
        public string? File { get; set; }
        /// <summary>
        /// Seconds from the scene's GO. Build raises negative values to 0, and does the same for
        /// the At of robots, masks and effects.
        /// </summary>
        public double At { get; set; }
        /// <summary>
        /// When null, Build falls back to the file's length from the media map, which may itself be
        /// null.
        /// </summary>
        public double? Duration { get; set; }
        public double? FadeIn { get; set; }
        public double? FadeOut { get; set; }
    }

    public sealed class PlanRobot
    {
        public string? Robot { get; set; }
        public double At { get; set; }
        public string? Action { get; set; }
        public string? Param { get; set; }
        public double? Value { get; set; }
    }

    public sealed class PlanMask
    {
        public string? Mask { get; set; }
        public double At { get; set; }
        public string? Action { get; set; }
        public string? Param { get; set; }
        public double? Value { get; set; }
    }

    public sealed class PlanEffect
    {
        public string? Target { get; set; }
        /// <summary>Un des <see cref="DynFx.Attributes"/>.</summary>
        public string? Kind { get; set; }
        public string? Shape { get; set; }
        /// <summary>
        /// Build uses 2 seconds when this is missing, zero or negative.
        /// </summary>
        public double? Period { get; set; }
        public double At { get; set; }
        public double? Duration { get; set; }
        /// <summary>
        /// Low defaults to 0 and High to 100. Build clamps both to 0..100 and divides by 100, so 20
        /// and 100 become 0.2 and 1.0.
        /// </summary>
        public double? Low { get; set; }
        public double? High { get; set; }
        public string? Color { get; set; }
    }

    /// <summary>Le verdict de la construction : le show (même avec des erreurs), les erreurs
    /// qui empêchent de le créer, les avertissements et les comptes.</summary>
    public sealed class Report
    {
        /// <summary>
        /// Filled even when Errors is not empty, so the caller can still show what was built.
        /// </summary>
        public Show Show { get; init; } = new();
        public List<string> Errors { get; } = [];
        public List<string> Warnings { get; } = [];
        public int Scenes { get; set; }
        public int Sounds { get; set; }
        public int RobotActions { get; set; }
        public int MaskActions { get; set; }
        public int Effects { get; set; }
        /// <summary>
        /// Warnings never block. Scenes is only set at the end of Build, so a report that never
        /// went through Build is never Ok.
        /// </summary>
        public bool Ok => Errors.Count == 0 && Scenes > 0;
    }

    /// <summary>
    /// Case-insensitive names let the prompt's camelCase keys such as "fadeIn" bind to FadeIn.
    /// Trailing commas and comments are tolerated, and numbers written as strings such as "3" are
    /// accepted.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        AllowTrailingCommas = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };

    /// <summary>
    /// Build casts the index found in this array straight to Starter.Zone, so this order must stay
    /// aligned with that enum's values.
    /// </summary>
    private static readonly string[] ZoneKeys = ["full", "front", "center", "back", "left", "right"];

    /// <summary>
    /// Invariant culture with at most two decimals and no trailing zeros: 18.0 gives "18", 3.5
    /// gives "3.5" and 1.234 gives "1.23".
    /// </summary>
    private static string Num(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// La consigne à coller dans l'IA : la salle, les fichiers son (nom → durée en secondes, null
    /// si inconnue), le nom du spectacle et la forme exacte de la réponse attendue.
    /// </summary>
    public static string Prompt(PatchRuntime patch, IReadOnlyDictionary<string, double?> media, string name, bool fr)
    {
        string L(string f, string e) => fr ? f : e;
        var v = patch.Venue;
        var sb = new StringBuilder();
        // Lines end with '\n' rather than Environment.NewLine, so the prompt text is the same on
        // every platform.
        void Ln(string s = "") => sb.Append(s).Append('\n');

        Ln(L("# Demande : écrire la conduite d'un spectacle pour DorviVex", "# Request: write the cue list of a show for DorviVex"));
        Ln();
        Ln(L("Tu es régisseur et concepteur lumière. À partir du texte ou de la conduite joint(e) à ce message, écris le spectacle « "
             + name + " » scène par scène : chaque scène est un GO du régisseur, avec sa lumière, ses sons, et s'il y en a les actions des robots et des masques. "
             + "Respecte les moments du texte (entrées, sorties, répliques, changements de lieu ou d'heure) ; une scène par changement visible ou audible.",
             "You are a stage manager and lighting designer. From the text or cue list attached to this message, write the show \""
             + name + "\" scene by scene: each scene is one GO of the stage manager, with its light, its sounds and, if there are any, the actions of the robots and masks. "
             + "Follow the moments of the text (entrances, exits, lines, changes of place or time); one scene per visible or audible change."));
        Ln();

        Ln(L("## La salle", "## The venue"));
        Ln();
        // Falls back to 12 × 18 × 6 m when RoomSize is missing or has fewer than three values.
        double[] room = v.RoomSize is { Length: >= 3 } r ? r : [12, 18, 6];
        Ln(L($"Salle « {v.Name} » : {Num(room[0])} m × {Num(room[1])} m, {Num(room[2])} m de haut ; scène de {Num(v.StageDepth)} m de profondeur.",
             $"Venue \"{v.Name}\": {Num(room[0])} m × {Num(room[1])} m, {Num(room[2])} m high; stage {Num(v.StageDepth)} m deep."));
        Ln();
        Ln(L("### Projecteurs (cibles possibles de `lights` et `effects`)", "### Fixtures (possible targets of `lights` and `effects`)"));
        Ln();
        // Any role not matched here is described as a special device.
        string RoleName(Starter.Role role) => role switch
        {
            Starter.Role.Mover => L("lyre (couleur, position : accepte `zone`)", "moving head (colour, position: takes `zone`)"),
            Starter.Role.Color => L("projecteur couleur", "colour light"),
            Starter.Role.Dimmer => L("projecteur blanc (intensité seule)", "white light (intensity only)"),
            Starter.Role.Strobe => L("stroboscope", "strobe"),
            _ => L("appareil spécial", "special device"),
        };
        // Groups with no fixtures are left out. The count shown is the group's own fixture list,
        // and the roles are the distinct roles of the fixtures that Resolve returns for the group
        // name.
        foreach (var g in v.Groups.Where(g => g.Fixtures.Count > 0))
        {
            var roles = patch.Resolve(g.Name).Select(f => Starter.RoleOf(patch, f)).Distinct().Select(RoleName);
            Ln($"- `{g.Name}` : {L("groupe de", "group of")} {g.Fixtures.Count} — {string.Join(", ", roles)}");
        }
        // Out-of-order fixtures are left out of the list offered to the AI. A position is added
        // only when it has at least x and y.
        foreach (var f in v.Fixtures.Where(f => !f.OutOfOrder))
        {
            var pos = f.Position is { Length: >= 2 } p ? $" (x {Num(p[0])}, y {Num(p[1])})" : "";
            Ln($"- `{f.Id}` « {f.Name} » : {RoleName(Starter.RoleOf(patch, f))}{pos}");
        }
        Ln();
        Ln(L("Zones du plateau pour les lyres : full (tout), front (avant-scène), center (centre), back (lointain), left (jardin), right (cour).",
             "Stage zones for moving heads: full, front (downstage), center, back (upstage), left (stage left), right (stage right)."));
        Ln();

        if (v.Robots.Count > 0)
        {
            Ln(L("### Robots", "### Robots"));
            Ln();
            Ln(L("Robots : ", "Robots: ") + string.Join(", ", v.Robots.Select(x => $"`{x.Name}`")));
            Ln(L("Actions (`action`, puis `param` / `value`) :", "Actions (`action`, then `param` / `value`):"));
            // Each catalogue action gets a hint about its parameter chosen by ParamKind. A kind
            // with no case here gets no hint.
            foreach (var a in RobotCatalog.Actions)
                Ln($"- `{a.Key}` : {a.Label}" + a.ParamKind switch
                {
                    "file" => L(" — param = un fichier son de la liste", " — param = a sound file from the list"),
                    "dance" => " — param : " + string.Join(", ", RobotCatalog.Dances.Select(m => m.Key)),
                    "fight" => " — param : " + string.Join(", ", RobotCatalog.Fights.Select(m => m.Key)),
                    "gesture" => " — param : " + string.Join(", ", RobotCatalog.Gestures.Select(m => m.Key)),
                    "mode" => " — param : " + string.Join(", ", RobotCatalog.Modes.Select(m => m.Key)),
                    "meters" => L(" — value = mètres (négatif : recule)", " — value = metres (negative: backwards)"),
                    "degrees" => L(" — value = degrés (positif : à gauche)", " — value = degrees (positive: left)"),
                    "head" => L(" — param = \"inclinaison;rotation\" en degrés", " — param = \"pitch;yaw\" in degrees"),
                    "onoff" or "onoff2" => " — param : on, off",
                    _ => "",
                });
            Ln();
        }
        if (v.Masks.Count > 0)
        {
            Ln(L("### Masques LED", "### LED masks"));
            Ln();
            Ln(L("Masques : ", "Masks: ") + string.Join(", ", v.Masks.Select(x => $"`{x.Name}`")));
            Ln(L("Actions :", "Actions:"));
            // Same pattern as the robots, using the mask catalogue's parameter kinds.
            foreach (var a in MaskCatalog.Actions)
                Ln($"- `{a.Key}` : {a.Label}" + a.ParamKind switch
                {
                    "face" => " — param : " + string.Join(", ", MaskCatalog.Faces.Select(f => f.Key)),
                    "file" => L(" — param = un fichier son de la liste (la bouche suit la voix)", " — param = a sound file from the list (the mouth follows the voice)"),
                    "text" => L(" — param = le texte", " — param = the text"),
                    "number" or "level" or "speed" or "mode" => L(" — value = nombre", " — value = number"),
                    "numbers" => L(" — param = numéros séparés par des virgules", " — param = numbers separated by commas"),
                    _ => "",
                });
            Ln();
        }

        Ln(L("## Les fichiers son", "## The sound files"));
        Ln();
        // The heading is still written. With no files, the loop below adds nothing and only this
        // sentence follows.
        if (media.Count == 0) Ln(L("Aucun : le spectacle n'a pas de son (laisse `sounds` vides).", "None: the show has no sound (leave `sounds` empty)."));
        // Sorted case-insensitively. A file whose duration is unknown (null) is listed without
        // seconds.
        foreach (var (file, seconds) in media.OrderBy(m => m.Key, StringComparer.OrdinalIgnoreCase))
            Ln($"- `{file}`" + (seconds is double s ? $" : {Num(s)} s" : ""));
        Ln();

        Ln(L("## La réponse", "## The answer"));
        Ln();
        Ln(L("Réponds par un seul bloc JSON, sans rien d'autre, de cette forme :", "Answer with a single JSON block and nothing else, of this form:"));
        Ln();
        Ln("```json");
        Ln("{");
        // Double quotes in the show name become apostrophes so the example JSON stays valid.
        Ln($"  \"name\": \"{name.Replace("\"", "'")}\",");
        Ln("  \"scenes\": [");
        Ln("    {");
        Ln($"      \"name\": \"{L("Acte 1 — le jardin", "Act 1 — the garden")}\",");
        Ln("      \"trigger\": \"go\",");
        Ln("      \"fade\": 3,");
        // The English note escapes its quotes as \" to stay valid JSON inside the example. The
        // French guillemets need no escaping.
        Ln($"      \"note\": \"{L("Sur la réplique : « Enfin seuls ! »", "On the line: \\\"Alone at last!\\\"")}\",");
        Ln("      \"lights\": [ { \"target\": \"<id>\", \"intensity\": 80, \"color\": \"#FFB070\", \"zone\": \"center\" } ],");
        Ln("      \"sounds\": [ { \"file\": \"<file>\", \"at\": 0, \"fadeIn\": 1, \"fadeOut\": 2 } ],");
        Ln("      \"robots\": [ { \"robot\": \"<robot>\", \"at\": 2, \"action\": \"gesture\", \"param\": \"wave\" } ],");
        Ln("      \"masks\": [ { \"mask\": \"<mask>\", \"at\": 0, \"action\": \"face\", \"param\": \"surprise\" } ],");
        Ln("      \"effects\": [ { \"target\": \"<id>\", \"kind\": \"dimmer\", \"shape\": \"sine\", \"period\": 2, \"at\": 0, \"duration\": 10, \"low\": 20, \"high\": 100 } ]");
        Ln("    }");
        Ln("  ]");
        Ln("}");
        Ln("```");
        Ln();
        Ln(L("Règles :", "Rules:"));
        Ln(L("- `trigger` : \"go\" (le régisseur lance), \"auto\" avec `after` en secondes (part seule après la précédente), \"chain\" (part seule à la fin de la précédente).",
             "- `trigger`: \"go\" (the stage manager starts it), \"auto\" with `after` in seconds (starts by itself after the previous one), \"chain\" (starts by itself when the previous one ends)."));
        Ln(L("- `lights` : l'état de la lumière de la scène ; une cible = un groupe ou un projecteur de la liste, `intensity` de 0 à 100, `color` en #RRGGBB, `zone` pour les lyres. Ce qui n'est pas cité est éteint.",
             "- `lights`: the light state of the scene; a target = a group or a fixture from the list, `intensity` 0 to 100, `color` as #RRGGBB, `zone` for moving heads. Whatever is not listed is off."));
        Ln(L("- `at`, `duration`, `fadeIn`, `fadeOut`, `period` : en secondes, comptées depuis le GO de la scène. Un son sans `duration` joue en entier.",
             "- `at`, `duration`, `fadeIn`, `fadeOut`, `period`: in seconds, counted from the scene's GO. A sound without `duration` plays in full."));
        // The kind and shape lists come from DynFx.Attributes and DynFx.Shapes, the same lists
        // Build checks against.
        Ln(L($"- `effects` : `kind` parmi {string.Join(", ", DynFx.Attributes)} ; `shape` parmi {string.Join(", ", DynFx.Shapes)} ; `low` et `high` de 0 à 100.",
             $"- `effects`: `kind` among {string.Join(", ", DynFx.Attributes)}; `shape` among {string.Join(", ", DynFx.Shapes)}; `low` and `high` 0 to 100."));
        Ln(L("- Utilise exactement les noms de cibles, de robots, de masques et de fichiers donnés ci-dessus ; n'en invente aucun.",
             "- Use exactly the names of targets, robots, masks and files given above; invent none."));
        return sb.ToString();
    }

    /// <summary>
    /// Lit la réponse collée : le bloc JSON (entre ```json et ```, ou de la première accolade à la
    /// dernière). Null avec <paramref name="problem"/> si la réponse n'en contient pas de lisible.
    /// </summary>
    public static Plan? Parse(string text, out string? problem)
    {
        problem = null;
        var t = text ?? "";
        // When a fence is present, the text from the end of the fence's line up to the next fence
        // is kept, so "```json\n{…}\n```" leaves "\n{…}\n". Without a closing fence, the whole
        // text stays.
        int fence = t.IndexOf("```", StringComparison.Ordinal);
        if (fence >= 0)
        {
            int start = t.IndexOf('\n', fence);
            int end = start < 0 ? -1 : t.IndexOf("```", start, StringComparison.Ordinal);
            if (start >= 0 && end > start) t = t[start..end];
        }
        // The slice from the first '{' to the last '}' drops any chatter around a bare block.
        // "Here it is: {…} Enjoy" leaves "{…}".
        int a = t.IndexOf('{'), b = t.LastIndexOf('}');
        if (a < 0 || b <= a) { problem = Loc.T("La réponse ne contient pas de bloc JSON : demandez à l'IA de répondre avec le seul bloc JSON décrit dans la consigne."); return null; }
        Plan? plan;
        try { plan = JsonSerializer.Deserialize<Plan>(t[a..(b + 1)], Json); }
        catch (JsonException ex)
        {
            problem = Loc.T("Le JSON de la réponse est illisible (ligne {0}) : {1}", (ex.LineNumber ?? 0) + 1, ex.Message);
            return null;
        }
        // Covers a parsed plan whose "scenes" is absent, null or an empty array.
        if (plan?.Scenes is not { Count: > 0 }) { problem = Loc.T("La réponse ne contient aucune scène (« scenes »)."); return null; }
        return plan;
    }

    /// <summary>#RRGGBB (ou RRGGBB) → RVB ; null si illisible.</summary>
    private static int[]? Colour(string? text)
    {
        // Leading '#' characters are stripped and exactly six hex digits are required. "#FFB070"
        // parses to 0xFFB070, giving [255, 176, 112]; "FFB07" gives null.
        var h = (text ?? "").Trim().TrimStart('#');
        return h.Length == 6 && int.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var c)
            ? [(c >> 16) & 255, (c >> 8) & 255, c & 255] : null;
    }

    /// <summary>
    /// Bâtit le show du plan pour cette salle et ces fichiers son, et dit ce qui cloche. Les fichiers
    /// que font parler un robot ou un masque passent par <paramref name="ensureWav"/> (nom du fichier
    /// WAV à utiliser, ou null si la conversion échoue).
    /// </summary>
    public static Report Build(Plan plan, PatchRuntime patch, IReadOnlyDictionary<string, double?> media, bool fr,
                               Func<string, string?> ensureWav)
    {
        string L(string f, string e) => fr ? f : e;
        var v = patch.Venue;
        var report = new Report { Show = new Show { Name = (plan.Name ?? "").Trim(), Venue = v.Name } };
        // Collects every media key any scene refers to, compared case-insensitively. After the
        // loop it feeds the warnings about unused files.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Matches the trimmed name against the media keys case-insensitively and returns the key
        // as the map spells it, so timeline refs always use that spelling. An unknown name adds an
        // error and returns null.
        string? SoundFile(string? name, string where, List<string> errors)
        {
            var key = media.Keys.FirstOrDefault(k => k.Equals((name ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
            if (key == null) errors.Add(where + L($"fichier son inconnu « {name} »", $"unknown sound file \"{name}\""));
            else used.Add(key);
            return key;
        }
        // A failed conversion only warns. The original file name is returned, so the action is
        // still built.
        string? Wav(string file, string where)
        {
            var wav = ensureWav(file);
            if (wav == null) report.Warnings.Add(where + L($"« {file} » n'a pas pu être converti en WAV : la voix ne sera pas synchronisée.",
                                                          $"\"{file}\" could not be converted to WAV: the voice will not be synchronised."));
            return wav ?? file;
        }

        for (int n = 0; n < plan.Scenes.Count; n++)
        {
            var sc = plan.Scenes[n];
            // Unnamed scenes are numbered from one, so the third becomes "Scene 3".
            string title = string.IsNullOrWhiteSpace(sc.Name) ? L($"Scène {n + 1}", $"Scene {n + 1}") : sc.Name.Trim();
            string where = L($"Scène {n + 1} « {title} » : ", $"Scene {n + 1} \"{title}\": ");
            // An alias of report.Errors, so every scene adds to the same list.
            var errors = report.Errors;
            var step = new ShowStep { Name = title, Note = sc.Note?.Trim() ?? "", FadeSeconds = Math.Clamp(sc.Fade ?? 0, 0, 600) };
            // A missing, empty or "go" trigger leaves step.Trigger as it is. An unknown value is
            // warned about and also treated as GO.
            switch ((sc.Trigger ?? "go").Trim().ToLowerInvariant())
            {
                case "" or "go": break;
                case "auto": step.Trigger = "auto:" + Num(Math.Max(0, sc.After ?? 0)); break;
                case "chain": step.Trigger = "chain"; break;
                default: report.Warnings.Add(where + L($"déclenchement « {sc.Trigger} » inconnu : GO.", $"unknown trigger \"{sc.Trigger}\": GO.")); break;
            }

            // La lumière finale de la scène.
            foreach (var li in sc.Lights)
            {
                // Listed once so that both the emptiness check and the mover filter below use the
                // same fixtures.
                var fixtures = patch.Resolve((li.Target ?? "").Trim()).ToList();
                // An unknown target skips the whole light entry, so no group state is added for
                // it.
                if (fixtures.Count == 0) { errors.Add(where + L($"cible inconnue « {li.Target} »", $"unknown target \"{li.Target}\"")); continue; }
                int[]? rgb = null;
                // rgb is parsed only when a colour is given. An unreadable colour records an
                // error, but the group state is still added with a null Rgb.
                if (li.Color != null && (rgb = Colour(li.Color)) == null)
                    errors.Add(where + L($"couleur illisible « {li.Color} » (attendu : #RRGGBB)", $"unreadable colour \"{li.Color}\" (expected: #RRGGBB)"));
                // A missing intensity counts as 100, and values are clamped before scaling: 80
                // gives 0.8, and 150 gives 1.
                double dim = Math.Clamp(li.Intensity ?? 100, 0, 100) / 100;
                var gs = new GroupState { Group = li.Target!.Trim(), Dimmer = dim, Rgb = rgb };
                step.Final.Groups.Add(gs);
                // Without a zone, the group state above is the whole result for this light.
                if (li.Zone == null) continue;
                // Trimmed and lowercased before the lookup, so "Center" matches. An unknown zone
                // gives -1.
                int z = Array.IndexOf(ZoneKeys, li.Zone.Trim().ToLowerInvariant());
                var movers = fixtures.Where(f => Starter.RoleOf(patch, f) == Starter.Role.Mover).Select(f => f.Id).ToList();
                // An unknown zone is reported as an error, but the group state already added stays
                // in the scene.
                if (z < 0) errors.Add(where + L($"zone inconnue « {li.Zone} »", $"unknown zone \"{li.Zone}\""));
                else if (movers.Count == 0) report.Warnings.Add(where + L($"« {li.Target} » n'a pas de lyre : zone ignorée.", $"\"{li.Target}\" has no moving head: zone ignored."));
                else
                {
                    // chaque lyre visée a sa propre entrée (position et zoom), au niveau et dans la couleur demandés
                    ZonePlanner.Cover(patch, Starter.ZoneOf(v, (Starter.Zone)z), movers, null, step.Final, out _);
                    // Each entry named after a targeted moving head's id is set to the requested
                    // level and, when given, a separate copy of the colour. With no colour given,
                    // the entry's existing Rgb is kept.
                    foreach (var e in step.Final.Groups.Where(g => movers.Contains(g.Group, StringComparer.OrdinalIgnoreCase)))
                    {
                        e.Dimmer = dim;
                        if (rgb != null) e.Rgb = (int[])rgb.Clone();
                    }
                }
            }
            // An empty light list is only a warning, not an error.
            if (sc.Lights.Count == 0) report.Warnings.Add(where + L("aucune lumière : la scène est dans le noir.", "no light: the scene is dark."));

            // One track per scene. It is attached to the step only when something was placed on
            // it.
            var timeline = new Track { Name = L("Conduite", "Cues") };
            // Les sons.
            foreach (var so in sc.Sounds)
            {
                var file = SoundFile(so.File, where, errors);
                if (file == null) continue;
                // The file is a key taken from media, so the indexer finds it. An explicit
                // duration wins; otherwise the file's length is used, which may be null.
                double? length = so.Duration ?? media[file];
                timeline.Items.Add(new TimelineItem
                {
                    Type = "media", Ref = file, Start = Math.Max(0, so.At), Duration = length,
                    FadeIn = so.FadeIn, FadeOut = so.FadeOut,
                });
                report.Sounds++;
            }
            // Les robots.
            foreach (var ro in sc.Robots)
            {
                // Both lookups run before either check, so when the robot and the action are both
                // wrong, only the robot error is reported.
                var robot = v.Robots.FirstOrDefault(x => x.Name.Equals((ro.Robot ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
                var action = RobotCatalog.Find(ro.Action?.Trim());
                if (robot == null) { errors.Add(where + L($"robot inconnu « {ro.Robot} »", $"unknown robot \"{ro.Robot}\"")); continue; }
                if (action == null) { errors.Add(where + L($"action de robot inconnue « {ro.Action} »", $"unknown robot action \"{ro.Action}\"")); continue; }
                string? param = ro.Param?.Trim();
                double? length = null;
                // For file actions, the parameter is replaced by the media key, which also marks
                // the file as used. The length is taken from the media, and the parameter then
                // becomes the WAV name.
                if (action.ParamKind == "file")
                {
                    // An unknown file was already reported by SoundFile, so the action is simply
                    // skipped.
                    if ((param = SoundFile(param, where, errors)) == null) continue;
                    length = media[param];
                    param = Wav(param, where);
                }
                // Used only as a check: a null line means the action and its parameter or value
                // cannot form a command. The line itself is discarded.
                if (RobotCatalog.WireLine(action.Key, param, ro.Value) == null)
                { errors.Add(where + L($"action « {action.Key} » sans paramètre valable", $"action \"{action.Key}\" without a valid parameter")); continue; }
                timeline.Items.Add(new TimelineItem
                {
                    Type = "robot", Ref = robot.Name, Command = action.Key, Param = param, Value = ro.Value,
                    Start = Math.Max(0, ro.At), Duration = length ?? RobotCatalog.DefaultDuration(action.Key, param, ro.Value),
                });
                // Counted only for actions that passed every check and reached the timeline.
                report.RobotActions++;
            }
            // Les masques.
            foreach (var ma in sc.Masks)
            {
                var mask = v.Masks.FirstOrDefault(x => x.Name.Equals((ma.Mask ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
                var action = MaskCatalog.Find(ma.Action?.Trim());
                if (mask == null) { errors.Add(where + L($"masque inconnu « {ma.Mask} »", $"unknown mask \"{ma.Mask}\"")); continue; }
                if (action == null) { errors.Add(where + L($"action de masque inconnue « {ma.Action} »", $"unknown mask action \"{ma.Action}\"")); continue; }
                // An absent parameter becomes an empty string here, whereas the robot branch keeps
                // null.
                string param = ma.Param?.Trim() ?? "";
                double? length = null;
                if (action.ParamKind == "file")
                {
                    if (SoundFile(param, where, errors) is not { } f) continue;
                    length = media[f];
                    param = Wav(f, where);
                }
                // Checked with the mask's target and brightness, and the resulting line is
                // discarded as for robots.
                if (MaskCatalog.WireLine(mask.Target, action.Key, param, ma.Value, mask.Brightness, null) == null)
                { errors.Add(where + L($"action « {action.Key} » sans paramètre valable", $"action \"{action.Key}\" without a valid parameter")); continue; }
                timeline.Items.Add(new TimelineItem
                {
                    Type = "masque", Ref = mask.Name, Command = action.Key, Param = param, Value = ma.Value,
                    Start = Math.Max(0, ma.At), Duration = length ?? 2,
                });
                // Items are stored with type "masque". When an action has no file or its length is
                // unknown, the duration is 2 seconds.
                report.MaskActions++;
            }
            // Les effets dynamiques.
            foreach (var ef in sc.Effects)
            {
                // Kind defaults to "dimmer" and shape to "sine", both lowercased before the
                // catalogue checks.
                string target = (ef.Target ?? "").Trim(), kind = (ef.Kind ?? "dimmer").Trim().ToLowerInvariant(), shape = (ef.Shape ?? "sine").Trim().ToLowerInvariant();
                // Checks run in the order target, kind, shape, and only the first failure is
                // reported.
                if (!patch.Resolve(target).Any()) { errors.Add(where + L($"cible d'effet inconnue « {ef.Target} »", $"unknown effect target \"{ef.Target}\"")); continue; }
                if (!DynFx.Attributes.Contains(kind)) { errors.Add(where + L($"effet inconnu « {ef.Kind} »", $"unknown effect \"{ef.Kind}\"")); continue; }
                if (!DynFx.Shapes.Contains(shape)) { errors.Add(where + L($"forme d'effet inconnue « {ef.Shape} »", $"unknown effect shape \"{ef.Shape}\"")); continue; }
                var fx = new DynFx
                {
                    Target = target, Attribute = kind, Shape = shape, Period = ef.Period is > 0 ? ef.Period.Value : 2,
                    Low = Math.Clamp(ef.Low ?? 0, 0, 100) / 100, High = Math.Clamp(ef.High ?? 100, 0, 100) / 100,
                };
                // An unreadable effect colour is silently dropped, unlike a light colour, which
                // raises an error.
                if (ef.Color != null && Colour(ef.Color) is { } c) fx.Color = c;
                // A missing, zero or negative duration becomes 10 seconds, with a warning.
                double length = ef.Duration is > 0 ? ef.Duration.Value : 10;
                if (ef.Duration is not > 0)
                    report.Warnings.Add(where + L($"effet sur « {target} » sans durée : 10 s.", $"effect on \"{target}\" without a duration: 10 s."));
                timeline.Items.Add(new TimelineItem { Type = "dynfx", Fx = fx, Start = Math.Max(0, ef.At), Duration = length });
                report.Effects++;
            }
            if (timeline.Items.Count > 0) step.Tracks.Add(timeline);
            // A chained scene whose timeline is empty ends at once, so the next scene follows
            // immediately.
            if (step.Trigger == "chain" && timeline.Items.Count == 0)
                report.Warnings.Add(where + L("« chain » sans rien sur la timeline : la scène suivante part aussitôt.", "\"chain\" with nothing on the timeline: the next scene starts at once."));
            report.Show.Steps.Add(step);
        }
        // Runs only after every scene has been read, because any scene may use a file. The
        // warnings are sorted case-insensitively.
        foreach (var unused in media.Keys.Where(k => !used.Contains(k)).OrderBy(k => k, StringComparer.OrdinalIgnoreCase))
            report.Warnings.Add(L($"Le fichier « {unused} » n'est utilisé dans aucune scène.", $"The file \"{unused}\" is not used in any scene."));
        // Every scene adds a step even when it has errors, so this equals the plan's scene count.
        report.Scenes = report.Show.Steps.Count;
        return report;
    }
}
