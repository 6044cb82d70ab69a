// DorviVex's venue file format (.venue): customer configuration decoupled from the
// production (.show), which then stays portable and reusable from one venue to another.

namespace DorviVex.Core.Files;

/// <summary>
/// A manual preset: captured levels addressed by projector name.
/// </summary>
public sealed class ManualPreset
{
    public string Name { get; set; } = "";
    public Dictionary<string, int[]> Levels { get; set; } = new();
}
