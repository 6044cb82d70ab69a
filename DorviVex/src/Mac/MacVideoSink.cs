/*
 * Routes module commands: non-video payloads go straight to the wrapped sink, and video payloads
 * either go to an external link or are posted to the UI thread, where Handle parses the verb and
 * drives Play, Stop, pause and seek. Each monitor number maps to one reused ScreenWindow, and each
 * command file string maps to one Clip, with at most one clip per window. A Clip's VLC player
 * decodes into an unmanaged buffer through callbacks, and each frame is copied into a
 * WriteableBitmap shown by the window's Image. A fade-out stops a clip only if the same Clip
 * instance is still registered when the fade ends. The disposed flag turns work queued before
 * Dispose into a no-op.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using DorviVex.Core;
using DorviVex.Core.Files;
using LibVLCSharp.Shared;

namespace DorviVex.Mac;

/// <summary>
/// La sortie vidéo / image sous macOS : VLC (LibVLCSharp) décode les fichiers et dessine
/// chaque lecteur dans un <see cref="Image"/> posé dans une fenêtre plein écran sur le
/// moniteur choisi. Protocole : play, playon, pause, unpause, stop, stopnow, seek, setdir.
/// </summary>
public sealed class MacVideoSink : IModuleSink, IDisposable
{
    /// <summary>
    /// Read once from the static at construction, so changing UseExternal later does not affect an
    /// existing sink.
    /// </summary>
    readonly bool useExternal = UseExternal;

    /// <summary>Fenêtre standard plutôt que plein écran sans bordures.</summary>
    public static bool Windowed;
    /// <summary>Coupe le son des clips.</summary>
    public static bool Mute;
    /// <summary>Vidéo confiée au lien externe plutôt qu'à VLC.</summary>
    public static bool UseExternal;

    /// <summary>
    /// Shared by every sink and created lazily by the Vlc getter.
    /// </summary>
    static LibVLCSharp.Shared.LibVLC? vlc;

    /// <summary>
    /// Created on the first video payload when useExternal is set, then reused until Dispose.
    /// </summary>
    PpVideoLink? external;

    /// <summary>Rappel transmis au lien externe.</summary>
    public Action<string>? Received;

    readonly IModuleSink forward;

    /// <summary>
    /// Read by the lambdas posted to the UI thread, so work queued before Dispose is dropped.
    /// </summary>
    volatile bool disposed;

    static LibVLC Vlc
    {
        get
        {
            // There is no lock here; Vlc is only read from Play, which runs in UI-thread work
            // posted by Send.
            if (vlc is not null) return vlc;
            MacVlc.Init();   // avant la création de libvlc
            // MacVlc.Init must run before the first LibVLC is built, so both steps happen together
            // on first access.
            return vlc = new LibVLC("--quiet", "--no-osd");
        }
    }

    /// <summary>
    /// Keyed by the monitor number from the command, so monitor 0 and an out-of-range number get
    /// separate windows even when they land on the same display.
    /// </summary>
    readonly Dictionary<int, ScreenWindow> screens = new();

    /// <summary>Les clips indexés par fichier : "fade-out" relance le même clip, qui doit retrouver son écran.</summary>
    readonly Dictionary<string, Clip> clips = new(StringComparer.OrdinalIgnoreCase);

    string? mediaDir;

    double volume = 1;

    /// <summary>
    /// Le volume des clips, de 0 à 1, appliqué à tous les clips en cours (en pourcentage pour VLC).
    /// </summary>
    public double Volume
    {
        get => volume;
        set
        {
            // A value of 1.4 is stored as 1 and applied as 100, and 0.456 becomes 46 in VLC's
            // percent scale.
            volume = Math.Clamp(value, 0, 1);
            Dispatcher.UIThread.Post(() =>
            {
                if (disposed) return;   // sortie fermée
                foreach (Clip c in clips.Values) c.Player.Volume = (int)Math.Round(volume * 100);
            });
        }
    }

    public MacVideoSink(IModuleSink forward, string? mediaDir)
    {
        this.forward = forward;
        this.mediaDir = mediaDir;
    }

    public void Send(string module, string payload)
    {
        // Les autres modules (dmx) vont à l'émetteur sous-jacent.
        if (!module.Equals("video", StringComparison.OrdinalIgnoreCase))
        {
            // Runs synchronously on the caller's thread, while video commands below are queued and
            // run after Send returns.
            forward?.Send(module, payload);
            return;
        }
        if (useExternal)
        {
            (external ??= new PpVideoLink(mediaDir, Received)).Send(payload);
            return;
        }
        Dispatcher.UIThread.Post(() =>
        {
            if (disposed) return;   // sortie fermée
            // A failing command is only logged, so one bad payload does not end the dispatcher
            // callback with an exception.
            try { Handle(payload); }
            catch (Exception ex) { AppLog.Warn("vidéo", ex.Message); }
        });
    }

    /// <summary>
    /// Returns dflt when index i is past the end or the field is not an integer in invariant
    /// culture; "abc" gives dflt.
    /// </summary>
    static int Int(string[] p, int i, int dflt = 0) =>
        i < p.Length && int.TryParse(p[i], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : dflt;

    void Handle(string payload)
    {
        // Only the first colon separates the verb, so "play:C:/x.mp4" gives verb "play" and rest
        // "C:/x.mp4"; verbs are case-insensitive and unknown ones are ignored.
        int c = payload.IndexOf(':');
        string verb = c < 0 ? payload : payload[..c];
        string rest = c < 0 ? "" : payload[(c + 1)..];
        switch (verb.ToLowerInvariant())
        {
            case "play":
                // Plain play uses monitor 0, no start offset, no fades and no pause.
                Play(rest, 0, 0, -1, -1, false);
                break;
            case "playon":
            {
                // playon:<fichier>:<écran>:<départ ms>:<fondu entrée ms>:<fondu sortie ms>[:pause]
                // Le fichier peut contenir des ':' : la fin est lue champ par champ, le début recollé.
                string[] p = rest.Split(':');
                // For "clip.mp4:2:1000:500:800" there are 5 fields, so paused is false and head is
                // 1; "clip.mp4:2:1000:500:800:1" has 6 fields, so head is 1 and the clip starts
                // paused.
                bool paused = p.Length >= 6 && int.TryParse(p[^5], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out _);
                int head = paused ? p.Length - 5 : p.Length - 4;
                // With fewer than five fields, the whole rest is taken as a file name and played
                // with the defaults.
                if (head < 1) { Play(rest, 0, 0, -1, -1, false); break; }
                Play(string.Join(':', p[..head]), Int(p, head), Int(p, head + 1), Int(p, head + 2, -1), Int(p, head + 3, -1), paused && p[^1] == "1");
                break;
            }
            case "pause":
                // The lookup uses the file string exactly as given to play (case-insensitive);
                // unknown names are ignored.
                if (clips.TryGetValue(rest, out Clip? clip)) clip.Player.SetPause(true);
                break;
            case "unpause":
                if (clips.TryGetValue(rest, out Clip? c2)) c2.Player.SetPause(false);
                break;
            case "stop":
                Stop(rest, false);
                break;
            case "stopnow":
                Stop(rest, true);
                break;
            case "seek":
            {
                // <clip>:<ms>
                int last = rest.LastIndexOf(':');
                // The last colon splits the time from the name, so "clip.mp4:2500" seeks clip.mp4
                // to 2500 ms; last > 0 rejects an empty name.
                if (last > 0 && clips.TryGetValue(rest[..last], out Clip? seekClip))
                    seekClip.Seek(Int([rest[(last + 1)..]], 0));
                break;
            }
            case "setdir":
                // Affects only later plays with relative paths; running clips keep their resolved
                // path.
                mediaDir = rest;
                break;
        }
    }

    void Play(string file, int monitor, int startMs, int fadeInMs, int fadeOutMs, bool paused)
    {
        // Une relance remplace le clip du même chemin.
        if (clips.Remove(file, out Clip? previous)) previous.Dispose();
        // Rooted paths, or any path when no media folder is set, are used as given; otherwise the
        // path is joined to mediaDir.
        string path = PathCase.Resolve(Path.IsPathRooted(file) || mediaDir is null ? file : Path.Combine(mediaDir, file));
        // Fichier sans extension : on prend le premier fichier du même nom. Comparaison exacte
        // du nom de base : "clip.old.mp4" ne passe pas pour "clip".
        if (!File.Exists(path) && Path.GetExtension(path).Length == 0
            && Path.GetDirectoryName(path) is string dir && Directory.Exists(dir))
            path = Directory.EnumerateFiles(dir, Path.GetFileName(path) + ".*")
                .FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).Equals(Path.GetFileName(path), StringComparison.OrdinalIgnoreCase))
                ?? path;
        // At this point a previous clip with the same key has already been disposed, even though
        // nothing new starts.
        if (!File.Exists(path))
        {
            AppLog.Warn("vidéo", Loc.T("Fichier introuvable : {0}", path));
            return;
        }

        // The window is fetched or created first so that the clips already on it can be identified
        // by reference.
        ScreenWindow screen = ScreenFor(monitor);
        // Un seul clip par écran : les autres clips de cet écran sont coupés
        foreach (string f in clips.Where(c => c.Value.Screen == screen).Select(c => c.Key).ToList())
            if (clips.Remove(f, out Clip? film)) film.Dispose();
        // Clips are keyed by the command's file string, not the resolved path, so pause, stop and
        // seek must use the same spelling (case-insensitive).
        var clip = new Clip(Vlc, path, screen, fadeInMs, fadeOutMs);
        clips[file] = clip;
        clip.Start(startMs, paused);
        // Volume is set after Start so the new player gets the shared level.
        clip.Player.Volume = (int)Math.Round(volume * 100);
        AppLog.Info("vidéo", Loc.T("Lecture : ") + file);
    }

    void Stop(string file, bool now)
    {
        if (!clips.TryGetValue(file, out Clip? clip)) return;

        // stopnow, or a clip played with no fade-out (0 or -1), ends at once.
        if (now || clip.FadeOutMs <= 0)
        {
            clips.Remove(file);
            clip.Dispose();
            // Called after removal so the Any check in Release no longer sees this clip.
            Release(clip.Screen);
            return;
        }
        // Fondu de sortie, puis arrêt si le clip n'a pas été relancé entre-temps
        clip.FadeOut(() =>
        {
            // If the same file was played again during the fade, a new Clip holds the key and must
            // survive; the old one was already disposed by Play.
            if (clips.TryGetValue(file, out Clip? current) && ReferenceEquals(current, clip))
            {
                clips.Remove(file);
                clip.Dispose();
                Release(clip.Screen);
            }
        });
    }

    // Ne masque un écran qu'une fois son dernier clip parti
    void Release(ScreenWindow s)
    {
        if (clips.Values.Any(c => c.Screen == s)) return;
        // Windows are hidden only on macOS; elsewhere the window stays shown after its last clip
        // ends.
        if (OperatingSystem.IsMacOS() && s.IsVisible) s.Hide();
    }

    ScreenWindow ScreenFor(int monitor)
    {
        if (screens.TryGetValue(monitor, out ScreenWindow? existing))
        {
            // A window the user closed, or whose display vanished, is dropped, and a new one is
            // built for the same monitor number.
            if (existing.WasClosed || existing.DisplayGone)   // écran refermé ou débranché : on repart à neuf
            {
                screens.Remove(monitor);
                // Close is skipped for a window that is already closed.
                if (!existing.WasClosed) existing.Close();
            }
            else
            {
                // HasExternal is always false, so only visibility decides whether Show is needed.
                if (existing.IsVisible || existing.HasExternal) return existing;
                existing.Show();
                // A re-shown borderless window is placed on its display again.
                if (OperatingSystem.IsMacOS() && existing.Covers) CoverNowAndLater(existing);
                return existing;
            }
        }
        var window = new ScreenWindow(monitor);
        screens[monitor] = window;
        if (!window.HasExternal) window.Show();
        if (OperatingSystem.IsMacOS() && window.Covers) CoverNowAndLater(window);
        return window;
    }

    /// <summary>
    /// Sur macOS la fenêtre est posée sur son écran tout de suite, puis de nouveau une fois
    /// montrée et encore 300 ms plus tard.
    /// </summary>
    static void CoverNowAndLater(ScreenWindow w)
    {
        // Covers is true only when the constructor took the full-screen branch, which also set
        // Display.
        MacWindowLevel.Cover(w, w.Display!, w.Displays);
        // The Background-priority post runs after pending show and layout work; the IsVisible
        // checks skip windows hidden in the meantime.
        Dispatcher.UIThread.Post(() =>
        {
            if (w.IsVisible) MacWindowLevel.Cover(w, w.Display!, w.Displays);
        }, DispatcherPriority.Background);
        DispatcherTimer.RunOnce(() =>
        {
            if (w.IsVisible) MacWindowLevel.Cover(w, w.Display!, w.Displays);
        }, TimeSpan.FromMilliseconds(300));
    }

    public void Dispose()
    {
        // Set first so callbacks already posted by Send or Volume return without touching the
        // cleared dictionaries.
        disposed = true;
        external?.Dispose();
        // Each Clip stops its player on a background task, so this loop does not wait for VLC.
        foreach (Clip clip in clips.Values) clip.Dispose();
        clips.Clear();
        foreach (ScreenWindow w in screens.Values) w.Close();
        screens.Clear();
        (forward as IDisposable)?.Dispose();
    }

    // ------------------------------------------------------------------ la fenêtre plein écran

    sealed class ScreenWindow : Window
    {
        public readonly Image Image;
        public bool WasClosed { get; private set; }
        /// <summary>Plein écran sans bordures (hors mode fenêtré).</summary>
        public bool Covers => SystemDecorations == SystemDecorations.None && !MacVideoSink.Windowed;
        /// <summary>Toujours faux ici : la vidéo passe par l'Image de la fenêtre.</summary>
        public bool HasExternal => false;

        /// <summary>L'écran a été débranché (mis en veille) : la fenêtre ne doit plus flotter.</summary>
        public bool DisplayGone
        {
            get
            {
                // A window with no Display (windowed, or no screen found) is never considered
                // gone.
                if (Display is null) return false;
                IReadOnlyList<Screen>? all = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)
                    ?.MainWindow?.Screens.All;
                // The display counts as gone when no current screen has the same bounds; with no
                // main window's screen list it stays present.
                return all is not null && !all.Any(s => s.Bounds == Display.Bounds);
            }
        }

        /// <summary>Fondu : opacité de l'image.</summary>
        public void SetOpacity(double a) => Image.Opacity = a;
        /// <summary>
        /// Display and Displays are set only in the full-screen branch of the constructor.
        /// </summary>
        public Screen? Display;
        public IReadOnlyList<Screen>? Displays;

        public ScreenWindow(int monitor)
        {
            Image = new Image { Stretch = Stretch.Uniform };
            Title = "DorviVex — " + Loc.T("écran vidéo");
            Background = Brushes.Black;
            Content = Image;
            // Showing the video window does not take keyboard focus.
            ShowActivated = false;
            Closed += (_, _) => WasClosed = true;
            // The handler is attached only once the window has opened and hides the window when
            // its display disappears.
            Opened += (_, _) => Screens.Changed += (_, _) =>
            {
                if (DisplayGone && IsVisible) Hide();   // l'écran est mort : la fenêtre ne doit plus flotter
            };

            // Le choix d'écran : moniteur n (à partir de 1), sinon le premier écran secondaire.
            // Sans écran connu, on prend la liste de la fenêtre principale.
            IReadOnlyList<Screen> screensAll = Screens.All;
            if (screensAll.Count == 0 && Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime life
                && life.MainWindow is { } mainWindow) screensAll = mainWindow.Screens.All;
            // With 3 screens, monitor 2 takes screensAll[1], while monitor 0 or 5 takes the first
            // non-primary screen; with a single screen and monitor 0 the result is null and the
            // window opens at 960×540.
            Screen? screen = monitor > 0 && monitor <= screensAll.Count ? screensAll[monitor - 1]
                : screensAll.Count > 1 ? screensAll.FirstOrDefault(s => !s.IsPrimary) : null;
            if (screen is not null && !MacVideoSink.Windowed)
            {
                // plein écran sans bordure aux coordonnées de l'écran choisi
                SystemDecorations = SystemDecorations.None;
                CanResize = false;
                WindowStartupLocation = WindowStartupLocation.Manual;
                Position = screen.Bounds.Position;
                // Bounds are physical pixels, so dividing by Scaling gives the size in
                // device-independent units: 2880×1800 at scaling 2 gives 1440×900.
                Width = screen.Bounds.Width / screen.Scaling;
                Height = screen.Bounds.Height / screen.Scaling;
                Display = screen;
                Displays = screensAll;
                // Sous macOS la fenêtre est posée sur son écran après l'ouverture ;
                // ailleurs, WindowState.FullScreen
                if (OperatingSystem.IsMacOS()) Opened += (_, _) => MacWindowLevel.Cover(this, Display!, Displays);
                else Opened += (_, _) => WindowState = WindowState.FullScreen;
            }
            else { Width = 960; Height = 540; }
        }
    }

    // ------------------------------------------------------------------ un clip VLC

    /// <summary>
    /// Un fichier en cours de lecture : son lecteur VLC (tampon vidéo en mémoire), l'image
    /// Avalonia qui l'affiche, et ses fondus. VLC décode sur son propre thread ;
    /// les callbacks ne touchent qu'un verrou, et l'image est copiée sur le fil d'interface.
    /// </summary>
    sealed class Clip : IDisposable
    {
        public readonly MediaPlayer Player;
        public readonly ScreenWindow Screen;
        public readonly int FadeOutMs;
        readonly int fadeInMs;

        /// <summary>
        /// The delegates are kept in fields so the garbage collector cannot collect them while
        /// native VLC still holds pointers to them.
        /// </summary>
        readonly MediaPlayer.LibVLCVideoFormatCb formatCb;
        readonly MediaPlayer.LibVLCVideoCleanupCb cleanupCb;
        readonly MediaPlayer.LibVLCVideoLockCb lockCb;
        readonly MediaPlayer.LibVLCVideoDisplayCb displayCb;
        /// <summary>
        /// Guards buffer, width, height and frameReady, which the VLC decode thread and the UI
        /// thread share.
        /// </summary>
        readonly object gate = new();
        nint buffer;
        int width, height;
        bool frameReady, disposed, writing;

        WriteableBitmap? bitmap;
        DispatcherTimer? fade;   // minuterie du fondu, pas de 20 ms

        public Clip(LibVLCSharp.Shared.LibVLC vlc, string path, ScreenWindow screen, int fadeInMs, int fadeOutMs)
        {
            Screen = screen;
            this.fadeInMs = fadeInMs;
            FadeOutMs = fadeOutMs;
            using Media media = new(vlc, new Uri(path));
            Player = new MediaPlayer(media);
            formatCb = Format; cleanupCb = Cleanup; lockCb = Lock; displayCb = Display;
            Player.SetVideoFormatCallbacks(formatCb, cleanupCb);
            // Rendu logiciel : l'image est prête à Display ; la copie part vers le fil d'interface
            Player.SetVideoCallbacks(lockCb, null, displayCb);
        }

        /// <summary>
        /// Lance le clip : opacité à 0 s'il y a un fondu d'entrée, sinon 1 ; puis position de
        /// départ et pause demandées.
        /// </summary>
        public void Start(int startMs, bool paused)
        {
            // The opacity belongs to the window's shared Image, so it also sets how visible the
            // frames are.
            Screen.SetOpacity(fadeInMs <= 0 ? 1 : 0);
            Player.Mute = MacVideoSink.Mute;
            Player.Play();
            // The start offset is applied after Play, so playback begins and then jumps to
            // startMs.
            if (startMs > 0) Player.Time = startMs;
            if (paused) Player.SetPause(true);   // libvlc n'affiche le premier frame qu'en jouant
            if (fadeInMs > 0) Animate(0, 1, fadeInMs, null);
        }

        /// <summary>
        /// Negative times are clamped to 0.
        /// </summary>
        public void Seek(int ms) => Player.Time = Math.Max(0, ms);

        /// <summary>
        /// The fade starts from the current opacity, so a fade-out during a fade-in continues
        /// without a jump.
        /// </summary>
        public void FadeOut(Action done) => Animate(Screen.Image.Opacity, 0, FadeOutMs, done);

        void Animate(double from, double to, int ms, Action? done)
        {
            // A running fade is stopped first, and its done callback never runs.
            fade?.Stop();
            long t0 = Environment.TickCount64;
            fade = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(20) };
            fade.Tick += (_, _) =>
            {
                // Progress comes from elapsed time, not the tick count, so late ticks do not
                // stretch the fade; with ms 500 and 250 ms elapsed, f is 0.5. Callers only start a
                // fade with ms above 0.
                double f = Math.Clamp((Environment.TickCount64 - t0) / (double)ms, 0, 1);
                Screen.SetOpacity(from + (to - from) * f);
                // Reaching f = 1 stops the timer and runs done once, on the UI thread.
                if (f >= 1) { fade?.Stop(); fade = null; done?.Invoke(); }
            };
            fade.Start();
        }

        // ---- callbacks VLC (thread de décodage)

        uint Format(ref nint opaque, nint chroma, ref uint w, ref uint h, ref uint pitches, ref uint lines)
        {
            // Chroma imposé ; taille visible corrigée du SAR quand la piste la donne.
            Marshal.Copy(MacVlc.FrameChroma, 0, chroma, 4);
            // The decoder's proposed size is replaced by the track's size after SAR correction
            // when one is found.
            if (VisibleSize() is var (vw, vh)) { w = vw; h = vh; }
            lock (gate)
            {
                // The buffer is reallocated on each format change at 4 bytes per pixel: 1920×1080
                // needs 8,294,400 bytes.
                if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
                width = (int)w; height = (int)h;
                buffer = Marshal.AllocHGlobal(width * height * 4);
            }
            // There is a single plane whose rows are packed tightly at 4 bytes per pixel.
            pitches = w * 4;
            lines = h;
            // A nonzero return accepts the format set above.
            return 1;
        }

        /// <summary>
        /// Taille de la première piste vidéo dimensionnée, largeur corrigée du SAR quand il
        /// diffère de 1:1, au moins 2 × 2.
        /// </summary>
        (uint W, uint H)? VisibleSize()
        {
            try
            {
                using Media? media = Player.Media;
                if (media is null) return null;
                foreach (MediaTrack t in media.Tracks)
                {
                    if (t.TrackType != TrackType.Video) continue;
                    uint w = t.Data.Video.Width, h = t.Data.Video.Height;
                    if (w == 0 || h == 0) continue;
                    if (t.Data.Video.SarNum > 0 && t.Data.Video.SarDen > 0
                        && t.Data.Video.SarNum != t.Data.Video.SarDen)
                        w = (uint)Math.Round(w * (double)t.Data.Video.SarNum / t.Data.Video.SarDen);
                    // Each side is at least 2, so a tiny track still yields a usable buffer.
                    return (Math.Max(2, w), Math.Max(2, h));
                }
            }
            catch { }
            // Null, from a missing media, no sized video track or an exception, keeps VLC's own
            // size.
            return null;
        }

        void Cleanup(ref nint opaque) { }

        // Lock et Display tournent sur des threads différents : un drapeau est levé de Lock
        // jusqu'à Display, le temps que VLC écrive l'image dans le tampon.
        nint Lock(nint opaque, nint planes)
        {
            // writing stays set until Display clears it, so CopyFrame never reads a frame that
            // is only partly written.
            lock (gate)
            {
                writing = true;
                // Points VLC's first plane at the shared buffer.
                Marshal.WriteIntPtr(planes, buffer);
            }
            return IntPtr.Zero;
        }

        void Display(nint opaque, nint picture)
        {
            lock (gate) { writing = false; frameReady = true; }
            // Several posted copies can pile up; the first one clears frameReady, so the others
            // return without copying.
            Dispatcher.UIThread.Post(CopyFrame, DispatcherPriority.Render);
        }

        void CopyFrame()
        {
            // disposed and frameReady are checked before taking the lock, so a copy posted after
            // Dispose returns early.
            if (disposed || !frameReady) return;
            lock (gate)
            {
                // Dispose frees the buffer on its background task and sets it to zero, which ends
                // any copy that is still queued.
                if (buffer == IntPtr.Zero || writing) return;
                frameReady = false;
                // A new bitmap is made only for the first frame or after a size change, and it
                // replaces the window's Image source.
                if (bitmap == null || bitmap.PixelSize.Width != width || bitmap.PixelSize.Height != height)
                {
                    bitmap = new WriteableBitmap(new PixelSize(width, height), new Vector(96, 96), MacVlc.FramePixels, AlphaFormat.Opaque);
                    Screen.Image.Source = bitmap;
                }
                using ILockedFramebuffer fb = bitmap.Lock();
                int rowBytes = width * 4;
                // Le pitch du framebuffer peut dépasser l'image : ligne par ligne
                byte[] row = new byte[rowBytes];
                // Rows go through a managed array because the framebuffer's RowBytes can exceed
                // width × 4, so a single block copy would skew the image.
                for (int y = 0; y < height; y++)
                {
                    Marshal.Copy(buffer + y * rowBytes, row, 0, rowBytes);
                    Marshal.Copy(row, 0, fb.Address + y * fb.RowBytes, rowBytes);
                }
            }
            // The bitmap was written in place, so the Image must be told to redraw.
            Screen.Image.InvalidateVisual();
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            fade?.Stop();
            MediaPlayer player = Player;
            // The Image is cleared only if it still shows this clip's bitmap.
            if (Screen.Image.Source == bitmap) Screen.Image.Source = null;
            // L'arrêt de VLC se fait hors du fil d'interface, puis le tampon est libéré
            Task.Run(() =>
            {
                // Stopping and disposing VLC runs off the UI thread; errors there are swallowed.
                try { player.Stop(); player.Dispose(); } catch { }
                // The buffer is freed only after the player has stopped, so the decode callbacks
                // no longer write into it.
                lock (gate)
                {
                    if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
                    buffer = IntPtr.Zero;
                }
            });
        }
    }
}
