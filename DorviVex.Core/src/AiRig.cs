using System.Linq;
using System.Text.RegularExpressions;
using DorviVex.Core.Files;
using DorviVex.Core.Qlc;
using DorviVex.Core.Render;

namespace DorviVex.Core;

/// <summary>
/// Le véritable parti pris de ce module : l'IA raisonne sur les TYPES de projecteur, pas sur
/// les 200 exemplaires d'un podium — un adjectif par type suffit pour tout le rig. Et les produits
/// ne sont PAS les canaux DMX : on projette chaque produit vers le mélange des sorties (shows/20).
/// </summary>
public sealed class AiRig
{
    public List<AiFixtureType> Types = [];
    public List<(PatchedFixture Fx, AiFixtureType Type)> Fixtures = [];
    public List<(byte U, ushort A)> ChannelMap = [];   // index canal aplati → univers + adresse DMX (bornés)
    public List<string> Skipped = [];                  // identifiants des projecteurs écartés

    public static AiRig Build(PatchRuntime patch, IEnumerable<string> fixtureIds)
    {
        var want = new HashSet<string>(fixtureIds, StringComparer.OrdinalIgnoreCase);
        var rig = new AiRig();
        var cache = new Dictionary<string, AiFixtureType>(StringComparer.OrdinalIgnoreCase);
        foreach (var fx in patch.Venue.Fixtures)
        {
            if (!want.Contains(fx.Id)) continue;
            if (!patch.Definitions.TryGetValue(fx.Definition, out var def) ||
                patch.ModeOf(fx) is not { } mode) { rig.Skipped.Add(fx.Id); continue; }

            var key = def.Key + "|" + mode.Name;
            if (fx.Address < 1 || fx.Address + mode.Channels.Count - 1 > 512 || fx.Universe is < 0 or > 255)
            {
                rig.Skipped.Add(fx.Id); continue;          // span d'un univers au suivant : non adressable en une écriture
            }
            if (!cache.TryGetValue(key, out var type))
            {
                type = AiFixtureType.Build(UniqueKey(def, rig.Types), def, mode);
                cache[key] = type; rig.Types.Add(type);
            }
            rig.Fixtures.Add((fx, type));
            for (var i = 0; i < type.Channels.Count; i++)
                rig.ChannelMap.Add(((byte)fx.Universe, (ushort)(fx.Address + i)));
        }
        return rig;
    }

    private static string UniqueKey(QlcFixtureDef def, List<AiFixtureType> taken)
    {
        var baseKey = Regex.Replace(def.Model.ToLowerInvariant(), @"[^a-z0-9]+", "-").Trim('-');
        if (baseKey.Length > 28) baseKey = baseKey[..28].Trim('-');
        if (baseKey.Length == 0) baseKey = "type";
        var k = baseKey; var n = 2;
        while (taken.Any(t => t.Key == k)) k = $"{baseKey}-{n++}";
        return k;
    }

    /// Les canaux dans l'ordre du résultat moteur (index chan_0001…) : (canal, projecteur, type de canal).
    public IEnumerable<(int K, PatchedFixture Fx, AiChannel C)> MapChannels()
    {
        var k = 0;
        foreach (var (fx, t) in Fixtures)
            foreach (var c in t.Channels) yield return (k++, fx, c);
    }
}
