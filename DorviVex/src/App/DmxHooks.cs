using DorviVex.Core.Render;

namespace DorviVex.App;

/// <summary>
/// Ce que la fenêtre des valeurs DMX interroge et modifie. <paramref name="OpenFaders"/>
/// ouvre les potentiomètres sur l'univers et le canal 0-based donnés.
/// </summary>
public sealed record DmxHooks(
    Func<byte[][]> Output,
    Func<int> Universes,
    Func<PatchRuntime> Patch,
    Func<int, int, bool> IsTaken,
    Action<int, int, byte> Take,
    Action<int, int> Release,
    Action ReleaseAll,
    Action<int, int> OpenFaders);
