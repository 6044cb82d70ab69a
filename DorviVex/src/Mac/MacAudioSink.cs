/*
 * Plays the show's sounds from the engine's "audio" module commands and forwards every other
 * module to the wrapped sink (the video sink). Each sound is a Voice keyed by "file|track", played
 * by AVAudioPlayer on macOS when it opens the file, else by a LibVLC player. A 25 ms timer works
 * out each voice's level from its place in the block (fade in, fade out before the block's end),
 * a running stop fade, the scene's left/right level ramp and the user's master, then hands it to
 * the player as a volume (and a pan on macOS; VLC has no balance, so it gets the louder side).
 * Preload rounds open the players of the coming sounds ahead of time; syncplay puts a sound at a
 * given position, playing or held. All state sits behind one lock, since the engine thread, the
 * UI and the timer all reach it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DorviVex.Core;
using DorviVex.Core.Files;
using LibVLCSharp.Shared;

namespace DorviVex.Mac;

/// <summary>
/// La sortie son du spectacle. Protocole du module « audio » : play, stop, stoptrack,
/// volume, preloadbegin / preload / preloadend, syncplay. Les autres modules passent au
/// récepteur suivant.
/// </summary>
public sealed class MacAudioSink : IModuleSink, IDisposable
{
    readonly IModuleSink forward;
    /// <summary>Read at each command, as the show's media folder can change.</summary>
    readonly Func<string> mediaDir;
    readonly object gate = new();
    /// <summary>Sounds playing or held, keyed like the engine's media keys ("file|track").</summary>
    readonly Dictionary<string, Voice> voices = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Players opened by the preload rounds and not started yet, keyed by full path.</summary>
    readonly Dictionary<string, Voice> preloaded = new(StringComparer.Ordinal);
    /// <summary>Paths named by the running preload round; null between rounds.</summary>
    HashSet<string>? preloadRound;
    readonly Timer timer;
    bool disposed;

    double masterL = 1, masterR = 1;
    Ramp sceneL = new(1), sceneR = new(1);

    static LibVLC? vlc;
    static bool vlcFailed;
    static readonly object vlcGate = new();

    /// <summary>
    /// The shared LibVLC of the sounds, built on first use after MacVlc.Init; null when VLC does
    /// not load, which is logged once.
    /// </summary>
    static LibVLC? Vlc
    {
        get
        {
            lock (vlcGate)
            {
                if (vlc != null || vlcFailed) return vlc;
                try
                {
                    MacVlc.Init();
                    return vlc = new LibVLC("--quiet", "--no-video");
                }
                catch (Exception ex)
                {
                    vlcFailed = true;
                    AppLog.Warn("audio", Loc.T("Son indisponible : {0}", MacVlc.Error ?? ex.Message));
                    return null;
                }
            }
        }
    }

    static double Now => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;

    public MacAudioSink(IModuleSink forward, Func<string> mediaDir)
    {
        this.forward = forward;
        this.mediaDir = mediaDir;
        timer = new Timer(_ => Tick(), null, 25, 25);
    }

    /// <summary>Volume général (les deux côtés) ; 0 coupe le son.</summary>
    public double Master
    {
        get => Math.Max(masterL, masterR);
        set => SetMaster(value, value);
    }

    /// <summary>Volume général de chaque côté, de 0 à 1.</summary>
    public void SetMaster(double left, double right)
    {
        lock (gate)
        {
            masterL = Math.Clamp(left, 0, 1);
            masterR = Math.Clamp(right, 0, 1);
        }
    }

    public void Send(string module, string payload)
    {
        if (!module.Equals("audio", StringComparison.OrdinalIgnoreCase))
        {
            forward?.Send(module, payload);
            return;
        }
        // A bad command is only logged, so the engine thread never sees an exception.
        try
        {
            lock (gate)
                if (!disposed) Handle(payload);
        }
        catch (Exception ex) { AppLog.Warn("audio", ex.Message); }
    }

    static double Num(string s) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;

    /// <summary>
    /// « fichier|piste|fondu entrée|fondu sortie|durée|décalage » (les nombres en secondes), ou un
    /// simple nom de fichier. Example: "a.mp3|Son|0|2|30|5" plays a.mp3 on track Son from 5 s,
    /// fading out over the last 2 s of its 30 s block; its key is "a.mp3|Son".
    /// </summary>
    static Spec Parse(string spec)
    {
        var p = spec.Split('|');
        if (p.Length < 6) return new Spec(spec, spec, "", 0, 0, 0, 0);
        string file = string.Join('|', p[..^5]);
        return new Spec(file + "|" + p[^5], file, p[^5], Num(p[^4]), Num(p[^3]), Num(p[^2]), Num(p[^1]));
    }

    readonly record struct Spec(string Key, string File, string Track, double FadeIn, double FadeOut, double Duration, double Skip);

    string FullPath(string file)
    {
        string dir = mediaDir();
        return PathCase.Resolve(Path.IsPathRooted(file) || string.IsNullOrEmpty(dir) ? file : Path.Combine(dir, file));
    }

    void Handle(string payload)
    {
        int c = payload.IndexOf(':');
        string verb = c < 0 ? payload : payload[..c];
        string rest = c < 0 ? "" : payload[(c + 1)..];
        switch (verb.ToLowerInvariant())
        {
            case "play":
            {
                var spec = Parse(rest);
                Replace(spec)?.Start(spec.Skip, true, Now);
                break;
            }
            case "syncplay":
            {
                // syncplay:<spec>:<position in the file, s>:<1 playing | 0 held>
                int b = rest.LastIndexOf(':');
                int a = b > 0 ? rest.LastIndexOf(':', b - 1) : -1;
                if (a <= 0) break;
                var spec = Parse(rest[..a]);
                double pos = Num(rest[(a + 1)..b]);
                bool play = rest[(b + 1)..] == "1";
                // A sound already there is only moved; one that ended is opened again.
                if (voices.TryGetValue(spec.Key, out var v) && !v.Ended && v.StopAt == null) v.Start(pos, play, Now);
                else Replace(spec)?.Start(pos, play, Now);
                break;
            }
            case "stop":
                if (voices.Remove(rest, out var stopped)) stopped.Dispose();
                break;
            case "stoptrack":
            {
                // stoptrack:<track | *>[|<fade-out s>]
                int bar = rest.LastIndexOf('|');
                string track = bar >= 0 ? rest[..bar] : rest;
                double fade = bar >= 0 ? Num(rest[(bar + 1)..]) : 0;
                foreach (var (key, v) in voices.Where(kv => track == "*" || kv.Value.Track.Equals(track, StringComparison.OrdinalIgnoreCase)).ToList())
                {
                    if (fade > 0) { v.StopAt ??= Now; v.StopFade = fade; continue; }
                    voices.Remove(key);
                    v.Dispose();
                }
                break;
            }
            case "volume":
            {
                // volume:<left>:<right>:<ramp s>, the scene's level, ramped from where it is now.
                var p = rest.Split(':');
                if (p.Length < 2) break;
                double now = Now, secs = p.Length > 2 ? Num(p[2]) : 0;
                sceneL = sceneL.To(Math.Clamp(Num(p[0]), 0, 1), secs, now);
                sceneR = sceneR.To(Math.Clamp(Num(p[1]), 0, 1), secs, now);
                break;
            }
            case "preloadbegin":
                preloadRound = new HashSet<string>(StringComparer.Ordinal);
                break;
            case "preload":
            {
                string path = FullPath(Parse(rest).File);
                preloadRound?.Add(path);
                if (!preloaded.ContainsKey(path) && File.Exists(path) && Voice.Open(path) is { } v) preloaded[path] = v;
                break;
            }
            case "preloadend":
                // Players the round no longer names are closed.
                if (preloadRound == null) break;
                foreach (var path in preloaded.Keys.Where(k => !preloadRound.Contains(k)).ToList())
                    if (preloaded.Remove(path, out var v)) v.Dispose();
                preloadRound = null;
                break;
        }
    }

    /// <summary>Ouvre (ou reprend du préchargement) le son de la commande, à la place du précédent de même clé.</summary>
    Voice? Replace(Spec spec)
    {
        if (voices.Remove(spec.Key, out var old)) old.Dispose();
        string path = FullPath(spec.File);
        if (!preloaded.Remove(path, out var v))
        {
            if (!File.Exists(path))
            {
                AppLog.Warn("audio", Loc.T("Fichier introuvable : {0}", path));
                return null;
            }
            v = Voice.Open(path);
            if (v == null) return null;
        }
        v.Track = spec.Track;
        v.FadeIn = spec.FadeIn;
        v.FadeOut = spec.FadeOut;
        v.Duration = spec.Duration;
        v.Skip = spec.Skip;
        voices[spec.Key] = v;
        Apply(v, Now);
        return v;
    }

    void Tick()
    {
        lock (gate)
        {
            if (disposed) return;
            double now = Now;
            foreach (var (key, v) in voices.ToList())
            {
                // Finished files and completed stop fades leave; the rest get their level.
                if (v.Ended || (v.StopAt is { } t0 && now - t0 >= v.StopFade))
                {
                    voices.Remove(key);
                    v.Dispose();
                }
                else Apply(v, now);
            }
        }
    }

    /// <summary>
    /// Level of each side: the voice's own gain × the scene's level × the master. Example: gain 1,
    /// scene 1/0.5, master 0.8/0.8 give 0.8/0.4, so volume 0.8 and pan -0.5.
    /// </summary>
    void Apply(Voice v, double now)
    {
        double g = v.Gain(now);
        double l = g * sceneL.At(now) * masterL, r = g * sceneR.At(now) * masterR;
        double vol = Math.Max(l, r);
        v.SetLevel(vol, vol > 0 ? (r - l) / vol : 0);
    }

    /// <summary>
    /// Durée d'un fichier son ou vidéo en secondes ; null si illisible. ffmpeg (ou l'en-tête d'un
    /// .wav) passe d'abord : VLC estime mal la durée de certains MP3 (le double, pour un MP3
    /// stéréo écrit par ffmpeg) ; VLC lit le reste.
    /// </summary>
    public static Task<double?> ProbeDuration(string path) => Task.Run(async () =>
    {
        if (await MacAudioDecode.Duration(path).ConfigureAwait(false) is double secs) return secs;
        if (Vlc is not { } lib || !File.Exists(path)) return null;
        try
        {
            using var media = new Media(lib, new Uri(Path.GetFullPath(path)));
            // Waited for here rather than awaited: the parse task completes on VLC's event
            // thread, and releasing the media from there locks VLC up.
            media.Parse(MediaParseOptions.ParseLocal, 5000).GetAwaiter().GetResult();
            return media.Duration > 0 ? media.Duration / 1000.0 : (double?)null;
        }
        catch (Exception ex)
        {
            AppLog.Warn("audio", Loc.T("Durée illisible : {0} ({1})", Path.GetFileName(path), ex.Message));
            return null;
        }
    });

    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            timer.Dispose();
            foreach (var v in voices.Values.Concat(preloaded.Values)) v.Dispose();
            voices.Clear();
            preloaded.Clear();
        }
        (forward as IDisposable)?.Dispose();
    }

    // ------------------------------------------------------------------ une rampe de niveau

    /// <summary>Un niveau qui va de From à Target entre T0 et T0 + Secs.</summary>
    readonly record struct Ramp(double From, double Target, double T0, double Secs)
    {
        public Ramp(double level) : this(level, level, 0, 0) { }
        public double At(double now) => Secs <= 0 || now >= T0 + Secs ? Target
            : From + (Target - From) * Math.Max(0, now - T0) / Secs;
        public Ramp To(double target, double secs, double now) => new(At(now), target, now, secs);
    }

    // ------------------------------------------------------------------ un son

    /// <summary>
    /// Un fichier ouvert : son lecteur (AVAudioPlayer ou VLC), sa place dans le bloc et ses
    /// fondus. La position est suivie à l'horloge depuis le dernier départ ou saut.
    /// </summary>
    sealed class Voice : IDisposable
    {
        readonly MacAvPlayer? av;
        readonly Media? media;
        readonly MediaPlayer? player;
        volatile bool ended;
        bool started, playing;
        double posAt, stampAt;
        int vlcVolume = -1;

        public string Track = "";
        public double FadeIn, FadeOut, Duration, Skip;
        /// <summary>Start of a stop fade (stoptrack with a duration), null when none runs.</summary>
        public double? StopAt;
        public double StopFade;

        public bool Ended => ended;

        Voice(MacAvPlayer av) => this.av = av;

        Voice(LibVLC lib, string path)
        {
            media = new Media(lib, new Uri(Path.GetFullPath(path)));
            // Parsing opens and probes the file now, which is the point of a preload, and gives
            // the length used by a fade-out when the block sets no duration.
            _ = media.Parse(MediaParseOptions.ParseLocal);
            player = new MediaPlayer(media);
            // Only flagged here: a VLC event must not call back into the player.
            player.EndReached += (_, _) => ended = true;
        }

        /// <summary>AVAudioPlayer sous macOS s'il lit le fichier, sinon VLC ; null si aucun ne le peut.</summary>
        public static Voice? Open(string path)
        {
            if (MacAvPlayer.Open(path) is { } av) return new Voice(av);
            return Vlc is { } lib ? new Voice(lib, path) : null;
        }

        double Position(double now) => playing ? posAt + (now - stampAt) : posAt;

        /// <summary>Place le son à <paramref name="pos"/> secondes du fichier, en lecture ou arrêté là.</summary>
        public void Start(double pos, bool play, double now)
        {
            pos = Math.Max(0, pos);
            if (av != null)
            {
                av.Time = pos;
                if (play) av.Play(); else av.Pause();
            }
            else if (player != null)
            {
                if (!started)
                {
                    // A held sound is not started: VLC opens it on the first play, at its
                    // position.
                    if (play)
                    {
                        media!.AddOption(":start-time=" + pos.ToString("0.###", CultureInfo.InvariantCulture));
                        player.Play();
                        started = true;
                    }
                }
                else
                {
                    // Moved only when it drifted from the wanted place, so a plain resume does
                    // not jump.
                    if (Math.Abs(Position(now) - pos) > 0.1) player.Time = (long)Math.Round(pos * 1000);
                    player.SetPause(!play);
                }
            }
            posAt = pos;
            stampAt = now;
            playing = play;
        }

        /// <summary>
        /// Gain propre du son : fondu d'entrée depuis le début du bloc, fondu de sortie avant sa
        /// fin (sa durée, sinon la fin du fichier), fondu d'arrêt en cours. Example: fade-in 2 s,
        /// 1 s into the block gives 0.5.
        /// </summary>
        public double Gain(double now)
        {
            double t = Position(now) - Skip, g = 1;
            if (FadeIn > 0) g *= Math.Clamp(t / FadeIn, 0, 1);
            double end = Duration > 0 ? Duration : media is { Duration: > 0 } m ? m.Duration / 1000.0 - Skip : double.PositiveInfinity;
            if (FadeOut > 0 && !double.IsInfinity(end)) g *= Math.Clamp((end - t) / FadeOut, 0, 1);
            if (StopAt is { } t0) g *= StopFade > 0 ? Math.Clamp(1 - (now - t0) / StopFade, 0, 1) : 0;
            return g;
        }

        /// <summary>Volume 0..1 et balance -1..1 (la balance ne sert qu'à AVAudioPlayer).</summary>
        public void SetLevel(double volume, double pan)
        {
            if (av != null)
            {
                av.SetVolume(volume);
                av.SetPan(pan);
                return;
            }
            int v = (int)Math.Round(Math.Clamp(volume, 0, 1) * 100);
            if (player == null || v == vlcVolume) return;
            player.Volume = v;
            // VLC keeps no volume before its output is open (it reads -1 then): tried again next time.
            vlcVolume = player.Volume;
        }

        public void Dispose()
        {
            av?.Dispose();
            if (player == null) return;
            // VLC's Stop waits for its threads, so it runs off the caller's thread.
            var p = player;
            var m = media;
            Task.Run(() =>
            {
                try { p.Stop(); } catch { }
                p.Dispose();
                m?.Dispose();
            });
        }
    }
}
