/*
 * Defines a fixed catalogue of assistant tools that act on the selected lighting scene, each
 * pairing a name, a title, a description and a JSON Schema string. Schemas are built by string
 * concatenation: the shared targets fragment is put in front of each tool's own properties, and
 * Schema wraps the result in a closed object. SchemaOf parses a definition's schema string back
 * into JSON elements.
 */
namespace DorviVex.Core.Assistant;

using System.Collections.Generic;
using System.Text.Json;

public static class SceneToolDefs
{
    /// <summary>
    /// A bare property fragment, not a full object. It is spliced first into each tool's
    /// properties, so any further property must start with a comma.
    /// </summary>
    private const string Targets = "\"targets\":{\"type\":\"array\",\"items\":{\"type\":\"string\"},\"description\":\"Noms exacts de groupes ou de projecteurs, ou * pour tous.\"}";
    /// <summary>
    /// Arguments must already be quoted, comma-separated JSON. For get_scene, empty strings give
    /// {"type":"object","properties":{},"required":[],"additionalProperties":false}. Every tool
    /// lists all its properties as required, so nullable ones such as intensity must be sent as
    /// null rather than omitted.
    /// </summary>
    private static string Schema(string props, string required)
        => "{\"type\":\"object\",\"properties\":{" + props + "},\"required\":[" + required + "],\"additionalProperties\":false}";

    /// <summary>
    /// Keys are the schema's top-level keys (type, properties, required, additionalProperties).
    /// Malformed JSON makes Deserialize throw.
    /// </summary>
    public static Dictionary<string, JsonElement> SchemaOf(Def d) // parse le schema
        => JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(d.SchemaJson)!;

    /// <summary>Outils sur la scène déjà sélectionnée — la voie de l'assistant.</summary>
    public static readonly IReadOnlyList<Def> Scene = new[]
    {
        new Def("set_light", "Intensité et couleur",
            "Règle l'intensité et/ou la couleur des cibles dans la scène sélectionnée. Laisse null ce qui ne doit pas changer.",
            Schema(Targets + ",\"intensity\":{\"type\":[\"number\",\"null\"],\"description\":\"0 à 100 %\"}"
                 + ",\"color\":{\"type\":[\"string\",\"null\"],\"description\":\"#RRGGBB\"}", "\"targets\",\"intensity\",\"color\""), false),
        new Def("cover_area", "Couvrir une zone",
            "Répartit les LYRES des cibles pour couvrir uniformément une zone rectangulaire du plateau (repère de la scène : x 0 = jardin → 1 = cour vus du public, y 0 = face → 1 = lointain), ajuste leur zoom et ouvre l'obturateur. Ne change ni couleur ni intensité.",
            Schema(Targets + ",\"x_from\":{\"type\":\"number\"},\"x_to\":{\"type\":\"number\"}"
                 + ",\"y_from\":{\"type\":\"number\"},\"y_to\":{\"type\":\"number\"}", "\"targets\",\"x_from\",\"x_to\",\"y_from\",\"y_to\""), false),
        new Def("aim_at", "Viser un point",
            "Fait converger les LYRES des cibles sur un point (repère de la scène). height = hauteur au-dessus du plateau en mètres (0 = au sol, 1.7 = visage). tight_spot = resserrer le zoom sur ce point.",
            Schema(Targets + ",\"x\":{\"type\":\"number\"},\"y\":{\"type\":\"number\"}"
                 + ",\"height\":{\"type\":\"number\"},\"tight_spot\":{\"type\":\"boolean\"}",
                   "\"targets\",\"x\",\"y\",\"height\",\"tight_spot\""), false),
        new Def("set_zoom", "Zoom",
            "Règle le zoom des cibles qui en ont un : width 0 = faisceau le plus serré, 1 = le plus large.",
            Schema(Targets + ",\"width\":{\"type\":\"number\"}", "\"targets\",\"width\""), false),
        new Def("set_strobe", "Stroboscope",
            "Stroboscope des cibles : speed 0 à 1 (lent → rapide), ou null / 0 pour l'arrêter (lumière fixe).",
            Schema(Targets + ",\"speed\":{\"type\":[\"number\",\"null\"]}", "\"targets\",\"speed\""), false),
        new Def("apply_palette", "Palette",
            "Applique une palette de la salle (couleur, position ou faisceau) aux cibles.",
            Schema(Targets + ",\"palette\":{\"type\":\"string\"}", "\"targets\",\"palette\""), false),
        new Def("remove_from_scene", "Retirer de la scène",
            "Retire les cibles de la scène : elles seront éteintes dans cette scène.",
            Schema(Targets, "\"targets\""), false),
        new Def("get_scene", "Lire la scène",
            "Relit l'état actuel de la scène sélectionnée.",
            Schema("", ""), true),
    };

    /// <summary>
    /// Positional record with value equality. In Scene, only get_scene sets ReadOnly to true.
    /// </summary>
    public sealed record Def(string Name, string Title, string Description, string SchemaJson, bool ReadOnly);
}
