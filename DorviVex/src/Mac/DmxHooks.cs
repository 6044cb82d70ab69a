using DorviVex.Core.Render;

namespace DorviVex.Mac;

/// <summary>Accès DMX fournis aux outils : sortie, univers, patch et faders.</summary>
public sealed record DmxHooks(
    Func<byte[][]> Output,
    Func<int> Universes,
    Func<PatchRuntime> Patch,
    Func<int, int, bool> IsTaken,
    Action<int, int, byte> Take,
    Action<int, int> Release,
    Action ReleaseAll,
    Action<int, int> OpenFaders);
