namespace DorviVex.Core.Files;

using System.Globalization;
using System.Text;
using DorviVex.Core.Render;

/// <summary>
/// Import des séquences ppshow — fichier `dmx.ini` du dossier de show.
///
/// Chaque pas ppshow est rejoué côté DorviVex comme une scène, avec les mêmes temps de fondu.
/// Format : lignes `NN$clé=valeur` ; `NN` est l’identifiant de pas.
///
/// Canal DMX = adresse 1-indexée cumulée à partir de 256 pour les fixtures sans adresse propre,
/// longueur par type de fixture (voir <see cref="Len"/>).
///
/// Les sons joués en début de pas sont cherchés dans les dossiers `step*/` et copiés dans le
/// dossier de sons du show.
/// Notes (nom + extra) : séquences \r\n littérales de dmx.ini converties en vrais sauts de ligne.
/// </summary>
public static class PpshowImport
{
    private enum Fx { Prgbled, Cutled, Pdimmer, FanSwitch, FanDimmer, Smoke, Shutter, LightSwitch,
        Fogp, Hfog }

    // table = équipement par type (Fx) + adresse DMX propre (0 = cumulée)
    private record Parc(Fx Type, int DmxAdr);

    private static int Len(Fx t)
        => t == Fx.Prgbled ? 9 : (t == Fx.Cutled || t == Fx.Fogp || t == Fx.Hfog) ? 2 : 1;

    // Types dont l’intensité est multipliée par le maître du pas.
    private static bool MasterScaled(Fx t) => t is Fx.Prgbled or Fx.Cutled or Fx.Pdimmer;

    private static string IntensitySuffix(Fx t) => t switch
    {
        Fx.Prgbled => "I",
        Fx.Cutled => "i",
        Fx.Pdimmer => "D",
        Fx.FanSwitch => "F",
        Fx.FanDimmer => "G",
        Fx.Smoke => "X",
        Fx.Shutter => "Y",
        Fx.LightSwitch => "Y",
        Fx.Fogp => "P",
        Fx.Hfog => "HP",
        _ => "I"
    };

    /// <summary>
    /// Adresses DMX 1-indexées des projecteurs ppshow : adresse propre, ou cumul à partir de 256
    /// quand la table donne 0.
    /// </summary>
    public static IReadOnlyList<int> FixtureAddresses()
    {
        var a = new int[Fxts.Length];
        int run = 255;
        for (int i = 0; i < Fxts.Length; i++)
        {
            if (Fxts[i].DmxAdr == 0)
            {
                a[i] = run + 1;
                run += Len(Fxts[i].Type);
            }
            else a[i] = Fxts[i].DmxAdr;
        }
        return a;
    }

    /// <summary>Lit dmx.ini et le convertit en scènes + séquence DorviVex.</summary>
    public static Result Import(string showFolder, PatchRuntime patch, string? soundDir = null)
    {
        var res = new Result();
        string ini = Path.Combine(showFolder, "dmx.ini");
        if (!File.Exists(ini)) { res.Notes.Add("dmx.ini introuvable dans " + showFolder); return res; }

        var sections = ParseIni(ini);
        var addr = FixtureAddresses();
        res.Show.Name = Path.GetFileName(showFolder.TrimEnd('\\', '/'));

        // Fixtures DorviVex de l’univers 0, par adresse DMX.
        var byAdr = new Dictionary<int, PatchedFixture>();
        foreach (var f in patch.Venue.Fixtures)
            if (f.Universe == 0) byAdr[f.Address] = f;

        int stepCount = sections.Keys.Where(k => int.TryParse(k, out _)).Select(int.Parse).DefaultIfEmpty(-1).Max() + 1;
        res.Steps = stepCount;

        // 1) une scène par pas : tous les projecteurs ppshow qui ont une fixture à leur adresse
        var infos = new List<StepInfo>();
        for (int st = 0; st < stepCount; st++)
        {
            if (!sections.TryGetValue(st.ToString(), out var s)) s = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Maître du pas : resetmaster=1 → milieu (setmaster) ou 0 ;
            // setmaster=1 → maître plein ; sinon valeur `master` (255 par défaut).
            bool reset = Iv(s, "resetmaster") != 0;
            bool setMaster = Iv(s, "setmaster") != 0;
            double master = reset ? (setMaster ? 128.0 / 255.0 /* milieu = 128 ppshow */ : 0)
                : (setMaster ? 255.0 : Iv(s, "master", 255)) / 255;
            // Fondu du pas : `fadet` en secondes ; `faderude` = coupe franche.
            bool rude = Iv(s, "faderude") != 0;
            double sec = s.TryGetValue("fadet", out var ft) && double.TryParse(ft,
                NumberStyles.Any, CultureInfo.InvariantCulture, out var fr) ? fr : 0;
            double fade = rude ? 0 : sec;
            var scene = new SceneState { };
            for (int pi = 0; pi < Fxts.Length; pi++)
            {
                if (!byAdr.TryGetValue(addr[pi], out var pf)) continue;
                var type = Fxts[pi].Type;
                double dimmer = SceneChan(IntensitySuffix(type), s, pi) / 255.0;
                if (MasterScaled(type)) dimmer *= master;
                var g = new GroupState { Group = pf.Id };
                if (type == Fx.Prgbled)
                {
                    // Couleur : un octet par composante, poids faible en premier
                    int c = SceneChan("C", s, pi);
                    g.Rgb = new[] { c & 0xff, (c >> 8) & 0xff, (c >> 16) & 0xff };
                    g.Dimmer = dimmer;
                }
                else g.Dimmer = dimmer;   // autres types : intensité seule
                scene.Groups.Add(g);
                res.Matched++;
            }

            // lyres 1..5 : une valeur par canal du mode, clé `movinghead<n><canal>` ;
            // le groupe n’est créé que si au moins un canal est renseigné.
            for (int l = 1; l <= 5; l++)
            {
                var lyre = patch.Venue.Fixtures.FirstOrDefault(f => string.Equals(f.Id, "lyre" + l, StringComparison.OrdinalIgnoreCase));
                var mode = lyre == null ? null : patch.ModeOf(lyre);
                if (lyre == null || mode == null) continue;
                GroupState? lg = null;
                for (int c = 0; c < mode.Channels.Count; c++)
                {
                    var raw = s.GetValueOrDefault($"movinghead{l}{c}");
                    if (raw is not null && int.TryParse(raw, out var v))
                        (lg ??= new GroupState { Group = lyre.Id }).Channels ??= new();
                }
                if (lg != null)
                {
                    for (int c = 0; c < mode.Channels.Count; c++)
                    {
                        var raw = s.GetValueOrDefault($"movinghead{l}{c}");
                        if (raw is not null && int.TryParse(raw, out var v))
                            lg.Channels![mode.Channels[c].Channel.Name] = v;
                    }
                    scene.Groups.Add(lg);
                    res.Lyres++;
                }
            }

            // faders ppshow (clés 1..16 → fixture à la même adresse) : 256 = plein, 257 = noir,
            // sinon valeur octet multipliée par le maître du pas.
            for (int pk = 1; pk <= 16; pk++)
            {
                var rawKey = s.GetValueOrDefault(pk.ToString());
                if (rawKey is null || !int.TryParse(rawKey, out var pv)
                    || !byAdr.TryGetValue(pk, out var fp)) continue;
                double fv = pv == 257 ? 0.0 : pv == 256 ? 1.0 : Math.Clamp(pv / 255.0 * master, 0, 1);
                scene.Groups.Add(new GroupState { Group = fp.Id, Dimmer = fv });
                res.Faders++;
            }

            // nom (première ligne = nom court, 40 caractères max) et commandes `extra`.
            string nm = PpText(s.GetValueOrDefault("name", ""));
            string firstLine = nm.Split('\n', 2)[0].Trim();
            string shortName = firstLine.Length > 40 ? firstLine[..40].TrimEnd() + "…" : firstLine;
            string extra = PpText(s.GetValueOrDefault("extra", ""));

            // Attributs temporels du pas ppshow :
            //  nextonstop = enchaînement direct → chaînage DorviVex ;
            //  autofade   = enchaîne seul ;
            //  goto       = saut (`gotostep` = index de pas) ;
            //  keycode    = touche clavier associée au pas.
            bool nextOnStop = Iv(s, "nextonstop") != 0;
            bool autoFade = Iv(s, "autofade") != 0;
            bool hasGoto = Iv(s, "goto") != 0;
            int keycode = Iv(s, "keycode");
            string note = nm;
            if (keycode != 0) note = (note.Length > 0 ? note + "\n" : "") + "Touche ppshow : " + keycode;
            if (nm.Length > 0) res.Named++;
            if (extra.Length > 0) res.WithExtra++;

            // son : `playatbegin` = jouer `soundnameatbegin` au début du pas ; `stepsound` =
            // niveaux gauche/droite (`sound1`/`sound2`, 0..10000 = atténuation).
            string? onFileName = Iv(s, "playatbegin") != 0
                ? ResolveStepSound(showFolder, s.GetValueOrDefault("soundnameatbegin", "").Trim(), soundDir, res)
                : null;
            bool stepSound = Iv(s, "stepsound") != 0;
            double volL = stepSound ? Math.Clamp((10000 - Iv(s, "sound1")) / 10000.0, 0, 1) : 0;
            double volR = stepSound ? Math.Clamp((10000 - Iv(s, "sound2")) / 10000.0, 0, 1) : 0;
            if (stepSound) res.Volumes++;

            infos.Add(new StepInfo {
                Index = st, Scene = scene, FadeSeconds = fade, FadetRaw = sec, Rude = rude,
                AutoFade = autoFade, HasGoto = hasGoto, GotoStep = Iv(s, "gotostep"),
                NextOnStop = nextOnStop, Named = nm.Length > 0, Note = note, ShortName = shortName,
                Extra = extra.Length > 0 ? extra : null, PlayAtBegin = Iv(s, "playatbegin") != 0,
                MediaFile = onFileName, StepSound = stepSound, VolL = volL, VolR = volR,
                Keycode = keycode
            });
        }

        // 2) FUSION : une suite maximale de pas en autofade (sans goto ni nextonstop), sans nom,
        //    sans extra et dont aucun pas (hors le premier) n’est cible d’un goto devient UN seul
        //    pas DorviVex ; les autres pas sont convertis un par un.
        var handled = new Dictionary<int, int>();   // index de pas ppshow → pas DorviVex
        var gotoTargets = infos.Where(i => i.HasGoto).Select(i => i.GotoStep).ToHashSet();
        for (int fi = 0; fi < infos.Count; )
        {
            int end = fi;
            while (infos[end].AutoFade && !infos[end].HasGoto && !infos[end].NextOnStop && end + 1 < infos.Count) end++;
            int run = end - fi + 1;
            bool sameCue = run >= 2 && Enumerable.Range(fi, run).All(m =>
                    !infos[m].Named && !infos[m].HasGoto && !infos[m].NextOnStop &&
                    infos[m].Extra is null && (m == fi || !gotoTargets.Contains(infos[m].Index)));
            if (sameCue)
            {
                for (int m = fi; m <= end; m++) handled[infos[m].Index] = res.Show.Steps.Count;
                res.Show.Steps.Add(BuildMergedRun(patch, infos.GetRange(fi, run)));
                res.Merged += run;
            }
            else
            {
                for (int m = fi; m <= end; m++)
                {
                    handled[infos[m].Index] = res.Show.Steps.Count;
                    res.Show.Steps.Add(BuildSingleStep(patch, infos[m]));
                }
            }
            fi = end + 1;
        }
        // re-cibler les sauts goto : index de pas ppshow → index du pas DorviVex correspondant.
        foreach (var t in res.Show.Steps.SelectMany(st => st.Tracks).SelectMany(t => t.Items))
        {
            if (t.Type == "goto" && int.TryParse(t.Ref, out int gs) && handled.TryGetValue(gs, out int target))
                t.Ref = target.ToString(CultureInfo.InvariantCulture);
        }
        res.Unmatched = addr.Count(a => !byAdr.ContainsKey(a));
        if (res.Unmatched > 0) res.Notes.Add($"{res.Unmatched} projecteur(s) ppshow sans fixture DorviVex à la même adresse DMX (ignorés).");
        return res;
    }

    private static bool IsSoundFile(string f)
        => Path.GetExtension(f).ToLowerInvariant() is ".wav" or ".aac" or ".mp3" or ".ogg" or ".m4a" or ".wma" or ".flac";

    /// <summary>Copie le son (`soundnameatbegin`) depuis les dossiers step* dans le dossier de sons.</summary>
    private static string? ResolveStepSound(string showFolder, string namePrefix, string? soundDir, Result res)
    {
        if (soundDir == null || namePrefix.Length == 0) return null;
        var hit = Directory.EnumerateDirectories(showFolder, "step*").SelectMany(d => Directory.EnumerateFiles(d))
            .Where(IsSoundFile)
            .FirstOrDefault(f => Path.GetFileName(f).StartsWith(namePrefix, StringComparison.OrdinalIgnoreCase));
        if (hit == null) return null;
        try
        {
            Directory.CreateDirectory(soundDir);
            string dst = Path.Combine(soundDir, Path.GetFileName(hit));
            if (!File.Exists(dst)) File.Copy(hit, dst);
            res.Sounds++;
            return Path.GetFileName(hit);
        }
        catch (Exception ex) { res.Notes.Add("son « " + Path.GetFileName(hit) + " » : " + ex.Message); return null; }
    }

    private static ShowStep BuildSingleStep(PatchRuntime patch, StepInfo info)
    {
        var ci = CultureInfo.InvariantCulture;
        double delay = info.Rude ? info.FadetRaw : 0;
        var step = new ShowStep
        {
            Name = info.ShortName.Length > 0 ? info.ShortName : $"Scène {info.Index + 1}",
            Trigger = info.NextOnStop ? "chain" : info.HasGoto ? "go"
                : info.AutoFade ? "auto:" + delay.ToString(ci) : "go",
            FadeSeconds = info.FadeSeconds,
            ExtraCommands = info.Extra, Note = info.Note, Final = info.Scene
        };

        // saut — joué à la fin du fondu (`fadet`) ; le ref est corrigé après mapping.
        if (info.HasGoto) step.Tracks.Add(new Track { Name = "Conduite",
            Items = { new TimelineItem { Type = "goto", Start = info.FadetRaw, Ref = info.GotoStep.ToString() } } });

        // commandes son au début du pas : arrêt du son en cours, puis lecture du média éventuel,
        // puis niveaux gauche/droite.
        if (info.PlayAtBegin)
        {
            var aud = new Track { Name = "Audio" };
            aud.Items.Add(new TimelineItem { Type = "audio-stop", Start = 0, Duration = 0 });
            if (info.MediaFile != null) aud.Items.Add(new TimelineItem { Type = "media", Ref = info.MediaFile, Start = 0 });
            step.Tracks.Add(aud);
        }
        if (info.StepSound)
        {
            var aud = step.Tracks.FirstOrDefault(t => t.Name == "Audio");
            if (aud == null) { aud = new Track { Name = "Audio" }; step.Tracks.Add(aud); }
            aud.Items.Add(new TimelineItem { Type = "audio-volume", Start = 0,
                Duration = 0, Ref = "Niveau sonore", VolumeLeft = info.VolL, VolumeRight = info.VolR, MasterFade = true });
        }
        return step;
    }

    /// <summary>
    /// N pas ppshow reliés = UN pas DorviVex : une scène par pas, placée selon les temps
    /// cumulés d’origine, plus les médias et niveaux sonores de chaque pas.
    /// </summary>
    private static ShowStep BuildMergedRun(PatchRuntime patch, List<StepInfo> run)
    {
        var ci = CultureInfo.InvariantCulture;
        int k = run.Count;
        var starts = new double[k];
        for (int m = 1; m < k; m++) starts[m] = starts[m - 1] + run[m - 1].FadetRaw;
        var last = run[k - 1];
        double delay = last.Rude ? last.FadetRaw : 0;
        string name = run.FirstOrDefault(r => r.ShortName.Length > 0)?.ShortName ?? "";
        string extra = string.Join("\n", run.Where(r => r.Extra != null).Select(r => r.Extra!));
        var step = new ShowStep
        {
            Name = name.Length > 0 ? name : $"Scène {run[0].Index + 1}",
            Trigger = last.NextOnStop ? "chain" : last.HasGoto ? "go" : last.AutoFade ? "auto:" + delay.ToString(ci) : "go",
            FadeSeconds = last.FadeSeconds, Note = run.FirstOrDefault(r => r.Note.Length > 0)?.Note ?? "",
            ExtraCommands = extra.Length > 0 ? extra : null, Final = run[0].Scene
        };

        // Piste Lumière : une scène par pas ppshow ; un pas précédé d’une coupe démarre à son
        // propre instant, sinon au début du pas précédent ; le dernier est tenu.
        var lumiere = new Track { Name = "Lumière" };
        for (int m = 0; m < k; m++)
        {
            double start = m == 0 ? 0 : run[m - 1].Rude ? starts[m] : starts[m - 1];
            double end = m < k - 1 ? starts[m + 1] : starts[m];
            lumiere.Items.Add(new TimelineItem { Type = "scene", Start = start, Duration = Math.Max(0.1, end - start),
                Ref = $"pas {run[m].Index}", Scene = run[m].Scene, Hold = m == k - 1 });
        }
        step.Tracks.Add(lumiere);

        var aud = new Track { Name = "Audio" };
        for (int m = 0; m < k; m++)
        {
            if (run[m].PlayAtBegin)
            {
                aud.Items.Add(new TimelineItem { Type = "audio-stop", Start = starts[m], Duration = 0 });
                if (run[m].MediaFile != null) aud.Items.Add(new TimelineItem { Type = "media", Ref = run[m].MediaFile, Start = starts[m] });
            }
        }
        // niveaux : un événement par pas concerné, jusqu’au réglage suivant.
        var volSteps = Enumerable.Range(0, k).Where(m => run[m].StepSound).ToList();
        for (int vi = 0; vi < volSteps.Count; vi++)
        {
            int m = volSteps[vi];
            // après un fondu (non rude), le niveau démarre dès le début du fondu précédent.
            double prevDelay = m == 0 ? 0 : run[m - 1].Rude ? 0 : run[m - 1].FadetRaw;
            double vs = Math.Max(0, starts[m] - prevDelay);
            double ve = vi + 1 < volSteps.Count ? starts[volSteps[vi + 1]] : starts[k - 1] + 0.1;
            aud.Items.Add(new TimelineItem { Type = "audio-volume", Start = vs,
                Duration = Math.Max(0, ve - vs), Ref = "Niveau sonore",
                VolumeLeft = run[m].VolL, VolumeRight = run[m].VolR });
        }
        if (aud.Items.Count > 0) step.Tracks.Add(aud);
        return step;
    }

    /// <summary>CRLF / \r\n / \n / \r codés dans dmx.ini → vrais sauts de ligne (+ trim).</summary>
    private static string PpText(string raw) => raw
        .Replace("\\r\\n", "\n").Replace("\\n", "\n").Replace("\\r", "\n")
        .Replace("\r\n", "\n").Replace('\r', '\n')
        .Trim();

    private static Dictionary<string, Dictionary<string, string>> ParseIni(string path)
    {
        var result = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        var enc = System.Text.CodePagesEncodingProvider.Instance.GetEncoding(1252) ?? Encoding.Latin1;
        foreach (var lineRaw in File.ReadLines(path, enc))
        {
            var line = lineRaw.Trim();
            if (line.Length == 0 || line[0] == '[') continue;
            int x = line.IndexOf('$');
            if (x <= 0) continue;
            int eq = line.IndexOf('=');
            if (eq <= x) continue;
            var section = line[..x];
            var key = line[(x + 1)..eq];
            var val = line[(eq + 1)..];
            if (!result.TryGetValue(section, out var dict)) result[section] = dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            dict[key] = val;
        }
        return result;
    }

    // Table PAR FIXTURE ppshow : type + adresse DMX propre (0 = cumul), dans l’ordre des clés
    // `F<n>` des scènes.
    private static readonly Parc[] Fxts = new Parc[]
    {
        new(Fx.Prgbled,0), new(Fx.Prgbled,0), new(Fx.Prgbled,0), new(Fx.Prgbled,0),
        new(Fx.Prgbled,0), new(Fx.Prgbled,0), new(Fx.Prgbled,0), new(Fx.Prgbled,0),
        new(Fx.Prgbled,0), new(Fx.Prgbled,0), new(Fx.Prgbled,0), new(Fx.Prgbled,0),
        new(Fx.Prgbled,0), new(Fx.Prgbled,0), new(Fx.FanSwitch,0), new(Fx.FanSwitch,0),
        new(Fx.FanSwitch,0), new(Fx.FanSwitch,0), new(Fx.FanSwitch,0), new(Fx.FanSwitch,0),
        new(Fx.FanSwitch,0), new(Fx.FanSwitch,0), new(Fx.FanSwitch,20), new(Fx.FanSwitch,21),
        new(Fx.FanDimmer,0), new(Fx.FanDimmer,0), new(Fx.FanDimmer,0), new(Fx.FanDimmer,0),
        new(Fx.Smoke,407), new(Fx.Smoke,408), new(Fx.Smoke,409), new(Fx.Shutter,413),
        new(Fx.Shutter,414), new(Fx.Prgbled,398), new(Fx.Fogp,39), new(Fx.Fogp,41),
        new(Fx.LightSwitch,420), new(Fx.LightSwitch,421), new(Fx.Cutled,424), new(Fx.Cutled,427),
        new(Fx.FanSwitch,422), new(Fx.LightSwitch,423), new(Fx.Hfog,490), new(Fx.Hfog,492),
        new(Fx.Hfog,494)
    };

    private static int Iv(Dictionary<string, string> s, string k, int def = 0)
        => s.TryGetValue(k, out var v) && int.TryParse(v, out var n) ? n : def;

    // valeur d’un canal de scène : clé `F<index de fixture><suffixe>`, 0 si absente.
    private static int SceneChan(string suffix, Dictionary<string, string> s, int i)
        => s.TryGetValue("F" + i + suffix, out var v) && int.TryParse(v, out var n) ? n : 0;

    private sealed class StepInfo
    {
        public int Index; public SceneState Scene = new(); public double FadeSeconds; public double FadetRaw;
        public bool Rude; public bool AutoFade; public bool HasGoto; public bool NextOnStop; public bool Named;
        public string Note = "", ShortName = ""; public string? Extra;
        public bool PlayAtBegin; public string? MediaFile; public bool StepSound; public double VolL, VolR;
        public int GotoStep; public int Keycode;
    }

    public sealed class Result
    {
        public Show Show { get; } = new();
        public int Steps, Matched, Unmatched, Sounds, Named, WithExtra, Lyres, Faders, Volumes, Merged;
        public readonly List<string> Notes = new();
    }
}
