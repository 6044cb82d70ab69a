/*
 * Holds named effects, each with a scene state, in a versioned library. JSON properties the types
 * do not declare are kept in Extra, so they survive a load and save.
 */
using System.Text.Json.Serialization;

namespace DorviVex.Core.Files;

public sealed class Effect
{
    public string Name { get; set; } = "";
    public SceneState Scene { get; set; } = new();
    [JsonExtensionData] public Dictionary<string, System.Text.Json.JsonElement>? Extra { get; set; }
}

public sealed class EffectLibrary
{
    public int SchemaVersion { get; set; } = 1;
    public List<Effect> Effects { get; set; } = new();
    [JsonExtensionData] public Dictionary<string, System.Text.Json.JsonElement>? Extra { get; set; }

    /// <summary>
    /// Matches names ignoring case. Returns the first effect when names repeat, and null when none
    /// match.
    /// </summary>
    public Effect? Find(string nameRef) =>
        Effects.FirstOrDefault(e => e.Name.Equals(nameRef, StringComparison.OrdinalIgnoreCase));
}
