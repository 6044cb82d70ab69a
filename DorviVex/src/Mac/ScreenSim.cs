/*
 * Works out which image or clip each placed venue screen shows at the current step and draws those
 * screens on the stage plan and in perspective. Update is meant to run before drawing, because it
 * rebuilds the hits list that DrawPlan, Draw3D, PlanState and Showing all read. Update compiles
 * the show's steps, cached under a key made of the media items. It then picks one cue per screen
 * and steers one libvlc Feed per screen to the show clock. Each Feed decodes on libvlc threads
 * into unmanaged memory, and its frame is copied into a WriteableBitmap on the UI thread, which
 * Draw3D maps onto the screen's face.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Render;
using LibVLCSharp.Shared;
using System.Runtime.InteropServices;

namespace DorviVex.Mac;

/// <summary>
/// Et si ... — simulation 3D d'écrans de projection / moniteurs au-dessus du plan de la scène. Un
/// écran a une place (x, y, z) = centre bas, une orientation (yaw), un côté et une hauteur ; le
/// média d'une cue <i>video</i> qui l'adresse y prend la place de ce qu'on observe en direct : une
/// image de bout en bout, un clip suivi à l'horloge du show. On le voit donc évoluer en même temps
/// que l'animation.
/// </summary>
/// <remarks>
/// Les feeds VLC sont lents à démarrer et vivent d'un appel à l'autre. La source — le show chargé —
/// peut changer à chaque appel : les feeds sont donc réalignés sur la session courante à chaque
/// <see cref="Update"/>.
/// </remarks>
public sealed class ScreenSim : IDisposable
{
    /// <summary>
    /// Called on every Update and by ImageFor; a null result means no show is loaded.
    /// </summary>
    private readonly Func<ShowSession?> session;
    /// <summary>
    /// Together with compiledPatch and compiledKey, this decides whether the cached steps can be
    /// returned without compiling again.
    /// </summary>
    private ShowSession? compiledFor;
    private PatchRuntime? compiledPatch;
    private IReadOnlyList<Step>? steps;
    /// One shared libvlc instance, created by the first feed that needs it.
    private static LibVLCSharp.Shared.LibVLC? vlc;
    private string compiledKey = "";
    /// <summary>
    /// One decoder per screen, keyed by screen name regardless of case, so two screens showing the
    /// same clip each get their own Feed.
    /// </summary>
    private readonly Dictionary<string, Feed> feeds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by media file name; a null entry is also cached, so a file that failed to load is not
    /// read again.
    /// </summary>
    private readonly Dictionary<string, Bitmap?> images = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One entry per placed screen, in venue order: the cue on it, the clip time to seek to in
    /// seconds, and the fade opacity, or a null Show when nothing is sent to it.
    /// </summary>
    private List<(ScreenDecl Screen, (Cue Cue, double Seek, double Opacity)? Show)> hits = [];

    private static readonly IBrush Idle = new SolidColorBrush(Color.FromRgb(106, 116, 140));
    private static readonly IBrush Live = new SolidColorBrush(Color.FromRgb(127, 212, 255));
    private static readonly IBrush ScreenOff = new SolidColorBrush(Color.FromRgb(22, 22, 28));
    private static readonly IBrush ScreenBack = new SolidColorBrush(Color.FromRgb(42, 42, 50));
    private static readonly IBrush ScreenBezel = new SolidColorBrush(Color.FromRgb(8, 8, 10));

    public ScreenSim(Func<ShowSession?> session) { this.session = session; }

    /// <summary>
    /// The extension is lowercased, so ".PNG" and ".png" both count; a file in neither list is
    /// ignored by ActiveScreenCue.
    /// </summary>
    static bool IsImageFile(string f) =>
        Path.GetExtension(f).ToLowerInvariant() is ".png" or ".jpg" or ".jpeg" or ".bmp" or ".gif";

    static bool IsVideoFile(string f) =>
        Path.GetExtension(f).ToLowerInvariant() is ".mp4" or ".mpg" or ".mov" or ".avi"
            or ".wmv" or ".mkv" or ".m4v" or ".mpeg" or ".webm";

    /// Les écrans sont décidés par la fiche du venue, pas par une liste à part.
    static List<ScreenDecl> PlacedScreens(ShowSession s) =>
        s.Patch.Venue.Screens.Where(sc => sc.Place is { Width: > 0, Height: > 0 } && !string.IsNullOrWhiteSpace(sc.Name)).ToList();

    /// <summary>
    /// Realigns the feeds with the running cues. <paramref name="decode"/> is false when no media
    /// display is running: positions are updated and nothing is decoded, so an idle projector costs
    /// nothing.
    /// </summary>
    public void Update(bool decode)
    {
        // The session is read once, so the whole update works on a single show.
        var s = session();
        // Feeds are kept and only paused, so they can resume without the slow libvlc start.
        if (s is null) { hits = []; PauseAll(); return; }
        var placed = PlacedScreens(s);
        // A rename in the venue would otherwise leave a live decoder on a name that no longer exists.
        foreach (var k in feeds.Keys.Where(k => !placed.Any(p => p.Name.Equals(k, StringComparison.OrdinalIgnoreCase))).ToList())
            if (feeds.Remove(k, out var gone)) gone.Dispose();
        // When nothing is placed, the loop above has already disposed every feed, since no name
        // can match.
        if (placed.Count == 0) { hits = []; return; }
        var all = Steps(s);
        var state = s.Engine.Snapshot();
        // An index outside the compiled steps, such as -1 before the show starts, leaves every
        // screen without a cue.
        var step = state.CurrentStep >= 0 && state.CurrentStep < all.Count ? all[state.CurrentStep] : null;
        double t = state.SecondsInStep;
        // The hits are rebuilt even when decoding is off, so the plan and 3D drawings still follow
        // the cues.
        hits = placed.Select(sc => (sc, step is null ? null : ActiveScreenCue(step, sc, t))).ToList();
        if (!decode) { PauseAll(); return; }
        foreach (var (sc, show) in hits)
        {
            // The screen's feed is paused, not disposed, so it can restart quickly if a clip comes
            // back to it.
            if (show is not { } v || IsImageFile(v.Cue.MediaName))
            { Pause(sc.Name); continue; }       // images have no time — held then
            // FeedFor returns null when the file is missing or libvlc fails; that screen then
            // shows only its empty panel.
            FeedFor(s, sc.Name, v.Cue.MediaName)?.Follow(v.Seek, state.Paused);
        }
    }

    IReadOnlyList<Step> Steps(ShowSession s)
    {
        // Only items of type media, with the listed fields, go into the key. For example, step 0
        // with ref a.mp4 on screen L starting at 2 adds "0|a.mp4|L|2|…;".
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < s.Show.Steps.Count; i++)
            foreach (var t in s.Show.Steps[i].Tracks.SelectMany(tr => tr.Items))
                if (t.Type == "media") sb.Append(i).Append('|').Append(t.Ref).Append('|').Append(t.Screen).Append('|')
                    .Append(t.Start).Append('|').Append(t.Duration).Append('|').Append(t.FadeIn).Append('|')
                    .Append(t.FadeOut).Append('|').Append(t.MediaOffset).Append(';');
        string key = sb.ToString();
        // The session and the patch are compared by reference, and the media key by value.
        if (steps is not null && ReferenceEquals(compiledFor, s) && ReferenceEquals(compiledPatch, s.Patch) && key == compiledKey) return steps;
        compiledFor = s; compiledPatch = s.Patch; compiledKey = key;
        // The key is stored before compiling, so a show that fails to compile keeps the empty list
        // until its media items change.
        try { steps = ShowCompiler.Compile(s.Patch, s.Show, null, s.MediaDir, s.TrajDir); }
        catch (Exception ex) { AppLog.Warn("vidéo", ex.Message); steps = Array.Empty<Step>(); }
        return steps;
    }

    /// <summary>
    /// The clips sent to one particular screen, at render time <paramref name="t"/> : same walk as
    /// the cues' preview, but the address is a named screen and each is tested on its own (several
    /// screens show a video at once while the rest of the show is doing something else). Shown up
    /// to its duration (open-ended when unknown) and faded at its own ends.
    /// </summary>
    static (Cue, double, double)? ActiveScreenCue(Step step, ScreenDecl scr, double t)
    {
        (Cue, double, double)? active = null;
        // Holds the start time of the chosen cue. A cue starting later replaces it, and with equal
        // times the later one in the list wins, because only a strictly earlier start is skipped.
        double last = double.MinValue;
        foreach (var c in step.Cues)
        {
            if (c.Kind != CueKind.MediaPlay || c.MediaName is null) continue;
            if (!IsImageFile(c.MediaName) && !IsVideoFile(c.MediaName)) continue;
            bool named = !string.IsNullOrEmpty(c.Screen);
            // A cue that names a screen matches by name, ignoring case. Otherwise it can only
            // reach a screen of kind monitor whose positive monitor number equals the cue's.
            bool isIt = named
                ? c.Screen!.Equals(scr.Name, StringComparison.OrdinalIgnoreCase)
                : scr.Kind == "monitor" && c.Monitor is > 0 && c.Monitor == scr.Monitor;
            if (!isIt) continue;
            // Seconds since the cue started within the step.
            double k = t - c.Time;
            // An unknown duration makes the clip open-ended, so it stays up until another cue on
            // the screen replaces it.
            double len = c.MediaDuration ?? double.MaxValue;
            // A cue that has not started yet or has already ended is skipped.
            if (k < 0 || k >= len || c.Time < last) continue;
            double opacity = 1;
            // Fade in rises linearly: with FadeIn 2 and k 0.5, the opacity is 0.25.
            if (c.FadeIn is { } fi && fi > 0) opacity = Math.Min(opacity, k / fi);
            // Fade out needs a known length. With a duration of 10, FadeOut 2 and k 9, the opacity
            // is (10−9)/2 = 0.5, and the lower of the fade-in and fade-out values wins.
            if (c.FadeOut is { } fo && fo > 0 && c.MediaDuration is not null) opacity = Math.Min(opacity, (len - k) / fo);
            // The seek adds the media offset. With an offset of 3 and k 4, the clip is played at 7
            // s.
            active = (c, (c.MediaOffset ?? 0) + k, opacity); last = c.Time;
        }
        return active;
    }

    /// <summary>Déclenche le placage 3D pour les écrans effectivement occupés.</summary>
    public long PlanState()
    {
        // The low byte holds the screen count, and bit i+8 is set for each screen i that is
        // visibly lit. Capping at 56 screens keeps i+8 below 64. Example: three screens with 0 and
        // 2 lit give 3 + 256 + 1024 = 1283.
        long h = hits.Count;
        for (int i = 0; i < hits.Count && i < 56; i++) if (hits[i].Show is { Opacity: > .05 }) h |= 1L << (i + 8);
        return h;
    }

    /// True when a projection surface is showing something.
    public bool Showing => hits.Any(h => h.Show is not null);

    /// <summary>
    /// Screens shown above the stage plan, projected through <paramref name="toScreen"/>. Each
    /// screen is a segment with a tick on its 'A' face (the side standing along its yaw, as in the
    /// venue) — lit up when something is being sent to it.
    /// </summary>
    public void DrawPlan(DrawingContext ctx, Func<double, double, Point> toScreen, double scale)
    {
        foreach (var (sc, show) in hits)
        {
            var p = sc.Place;
            var stroke = show is { Opacity: > .05 } ? Live : Idle;
            // Yaw is in degrees, and y is negated along the width. Yaw 0 gives a width direction
            // of (1, 0) and an 'A' face direction of (0, 1).
            double a = p.Yaw * Math.PI / 180, dx = Math.Cos(a), dy = -Math.Sin(a);     // along its width
            double ax = Math.Sin(a), ay = Math.Cos(a);                                 // its 'A' face
            // The two ends lie half the width on either side of the centre.
            var p1 = toScreen(p.X - dx * p.Width / 2, p.Y - dy * p.Width / 2);
            var p2 = toScreen(p.X + dx * p.Width / 2, p.Y + dy * p.Width / 2);
            // The line is at least 3 pixels wide and thickens as the plan is zoomed in.
            ctx.DrawLine(new Pen(stroke, Math.Max(3, .12 * scale)) { LineCap = PenLineCap.Round }, p1, p2);
            var w = toScreen(p.X, p.Y);
            // The tick reaches half a plan unit out from the centre, toward the 'A' face.
            var front = toScreen(p.X + ax * .5, p.Y + ay * .5);
            // The cast holds because Live and Idle are both SolidColorBrush; the tick takes their
            // colour at 70% opacity.
            ctx.DrawLine(new Pen(new SolidColorBrush(((ISolidColorBrush)stroke).Color, .7), 1.5), w, front);
            var label = new FormattedText(sc.Name, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Typeface.Default, 9, Idle);
            // Drawn a screen-pixel gap beyond its farthest extent so it clears the line whatever
            // geometry means "outside".
            double ext = Math.Abs(ax) * label.Width / 2 + Math.Abs(ay) * label.Height / 2;
            // A fixed 0.6 plan unit, plus that extent, places the label's centre off the side of
            // the 'A' face.
            double gap = .6 * scale + ext;
            ctx.DrawText(label, new Point(w.X + ax * gap - label.Width / 2, w.Y + ay * gap - label.Height / 2));
        }
    }

    /// <summary>
    /// les écrans de projection en trois dimensions : au lieu d'un trait vu de haut, un vrai cadre de
    /// TV posé à sa place (centre bas, orientation, hauteur), son image attachée sur la face 'A' — le
    /// média que sa cue lui adresse. Dessiné en perspective comme le reste.
    /// </summary>
    /// <remarks>
    /// Approximation voulue : l'image est posée sur trois coins du panneau, pas en vraie perspective ;
    /// le signe de l'aire du panneau projeté décide de son sens, sinon l'image serait en miroir.
    /// </remarks>
    public void Draw3D(DrawingContext ctx, Func<double, double, double, Point?> project, double eyeX, double eyeY, double eyeZ)
    {
        foreach (var (sc, show) in hits)
        {
            var q = sc.Place;
            // normalX and normalY form the 'A' face normal, the same as ax and ay in DrawPlan.
            double yaw = q.Yaw * Math.PI / 180, normalX = Math.Sin(yaw), normalY = Math.Cos(yaw);
            double rx = Math.Cos(yaw), ry = -Math.Sin(yaw);              // le long de sa largeur (cf. VenueSim)
            // The bottom-left corner of the panel in venue space, pushed 0.03 along the normal so
            // the panel lies in front of the bezel drawn just below.
            double bx = q.X + normalX * .03 - rx * q.Width / 2, by = q.Y + normalY * .03 - ry * q.Width / 2, bz = q.Z;
            // The bezel is the same panel grown by 0.06 and drawn first. It is skipped when any of
            // its corners cannot be projected.
            var bez = Quad(Pt(0, 0, .06), Pt(1, 0, .06), Pt(1, 1, .06), Pt(0, 1, .06));
            if (bez is not null) ctx.DrawGeometry(ScreenBezel, null, bez);
            // ses quatre coins 3D
            if (Pt(0, 0) is not { } c00 || Pt(1, 0) is not { } c10 || Pt(1, 1) is not { } c11 || Pt(0, 1) is not { } c01) continue;
            // The null-forgiving operator is sound here, because all four corners were checked
            // just above.
            var panel = Quad(c00, c10, c11, c01)!;
            double cx0 = q.X, cy0 = q.Y;
            // The sign of the dot product of the eye offset with the 'A' normal tells which side
            // is seen; the back gets a lighter fill.
            bool facing = (eyeX - cx0) * normalX + (eyeY - cy0) * normalY > 0;    // vue depuis sa face 'A'
            ctx.DrawGeometry(facing ? ScreenOff : ScreenBack, null, panel);
            // A back face, an idle screen or a fully faded cue draws only the bare panel.
            if (!facing || show is not { } shown || shown.Opacity <= .001) continue;
            // A video feed has no bitmap until its first frame has been copied.
            if (ContentOf(sc.Name, shown.Cue.MediaName) is not { } src || src.Size.Width <= 0 || src.Size.Height <= 0) continue;  // pas encore prête
            // On découpe le centre, comme sur un vrai écran : l'image a un rapport de forme, le
            // panneau un autre, et un étirement n'aurait rien d'un panneau.
            double ia = src.Size.Width / src.Size.Height, sa = q.Width / q.Height;
            double u0 = 0, u1 = 1, v0 = 0, v1 = 1;
            // The image keeps its shape on a centred band of the panel. A 16:9 image on a square
            // panel gets v from about 0.219 to 0.781 at full width.
            if (ia < sa) { double k = ia / sa; u0 = (1 - k) / 2; u1 = u0 + k; }
            else { double k = sa / ia; v0 = (1 - k) / 2; v1 = v0 + k; }
            // Une rotation miroir retourne l'orientation : sans redresser le repère, l'image serait à l'envers.
            if ((c10.X - c00.X) * (c01.Y - c00.Y) - (c10.Y - c00.Y) * (c01.X - c00.X) < 0) (u0, u1) = (u1, u0);
            // Three corners of the image band are enough to define the affine map.
            if (Pt(u0, v0) is not { } p00 || Pt(u1, v0) is not { } p10 || Pt(u0, v1) is not { } p01) continue;
            double w = src.Size.Width, h = src.Size.Height;
            // The matrix maps image pixel (0,0) to p00, (w,0) to p10 and (0,h) to p01. Each column
            // is an edge vector divided by the image size.
            var m = new Matrix((p10.X - p00.X) / w, (p10.Y - p00.Y) / w, (p01.X - p00.X) / h, (p01.Y - p00.Y) / h, p00.X, p00.Y);
            // The clip keeps the band inside the panel, and the opacity is clamped to the 0–1
            // range.
            using (ctx.PushGeometryClip(panel))
            using (ctx.PushOpacity(Math.Clamp(shown.Opacity, 0, 1)))
            using (ctx.PushTransform(m))
                ctx.DrawImage(src, new Rect(0, 0, w, h));

            // u runs along the width from the left, and v runs down from the top, since z is
            // height·(1−v). A positive grow moves each corner outward: u=0 moves by −grow and u=1
            // by +grow.
            Point? Pt(double u, double v, double grow = 0) =>
                // Le cadre se gonfle d'une épaisseur : sa tranche reste visible au-delà du bord.
                project(bx + rx * (q.Width * u) + rx * grow * (2 * u - 1),
                        by + ry * (q.Width * u) + ry * grow * (2 * u - 1), bz + q.Height * (1 - v) + grow * (1 - 2 * v));
        }
    }

    static StreamGeometry? Quad(Point? a, Point? b, Point? c, Point? d)
    {
        // Any unprojected corner gives null, and callers then skip the shape.
        if (a is not { } pa || b is not { } pb || c is not { } pc || d is not { } pd) return null;
        var g = new StreamGeometry();
        using (var ctx = g.Open()) { ctx.BeginFigure(pa, true); ctx.LineTo(pb); ctx.LineTo(pc); ctx.LineTo(pd); ctx.EndFigure(true); }
        return g;
    }

    /// <summary>La source dont un écran montre le signal : une image telle quelle, une vidéo image par image.</summary>
    Avalonia.Media.IImage? ContentOf(string screen, string file) =>
        IsImageFile(file) ? ImageFor(file) : feeds.TryGetValue(screen, out var f) && string.Equals(f.File, file, StringComparison.OrdinalIgnoreCase) ? f.Bitmap : null;

    Bitmap? ImageFor(string file)
    {
        if (images.TryGetValue(file, out var cached)) return cached;
        var s = session();
        try { cached = s is null ? null : new Bitmap(s.MediaFullPath(file)); }
        catch (Exception ex) { AppLog.Warn("vidéo", Loc.T("Simulation 3D : lecture impossible de {0} ({1})", file, ex.Message)); cached = null; }
        images[file] = cached;
        return cached;
    }

    Feed? FeedFor(ShowSession s, string screen, string file)
    {
        // An existing feed is reused only when it already plays the same file.
        if (feeds.TryGetValue(screen, out var f) && string.Equals(f.File, file, StringComparison.OrdinalIgnoreCase)) return f;
        // Changing clips always costs a new libvlc player, because the old one is disposed.
        f?.Dispose(); feeds.Remove(screen);
        string path = s.MediaFullPath(file);
        // A missing file stores no feed, so the check runs again on the next Update.
        if (!File.Exists(path)) return null;
        try
        {
            // The instance is static, so every ScreenSim shares it, and Dispose leaves it alive.
            if (vlc is null)
            {
                // MacVlc.Init runs only once, right before the first LibVLC is created.
                MacVlc.Init();
                vlc = new LibVLCSharp.Shared.LibVLC("--quiet", "--no-osd", "--no-audio");
            }
            return feeds[screen] = new Feed(vlc, path, file);
        }
        catch (Exception ex)
        {
            AppLog.Warn("vidéo", Loc.T("Simulation 3D : lecture impossible de {0} ({1})", file, ex.Message));
            return null;
        }
    }

    void Pause(string screen)
    {
        if (feeds.TryGetValue(screen, out var f)) f.Pause();
    }

    /// <summary>
    /// Used when decoding is off or no show is loaded; the feeds stay alive.
    /// </summary>
    public void PauseAll() { foreach (var f in feeds.Values) f.Pause(); }

    public void Dispose()
    {
        foreach (var f in feeds.Values) f.Dispose();
        feeds.Clear();
        // Null entries stand for images that failed to load, hence the conditional dispose.
        foreach (var b in images.Values) b?.Dispose();
        images.Clear();
    }

    /// A screen's decoder: libvlc renders into memory, frames are copied to <see cref="Bitmap"/> on the UI thread.
    sealed class Feed : IDisposable
    {
        public readonly string File;
        public WriteableBitmap? Bitmap { get; private set; }
        private readonly LibVLCSharp.Shared.MediaPlayer player;
        private IntPtr buffer;                        // last decoded frame; libvlc's side of the handover
        private int width, height;
        /// <summary>
        /// Set by Display and cleared by CopyFrame, so queued copies after the first one return
        /// early.
        /// </summary>
        private bool frameReady, writing;
        private bool disposed;
        /// <summary>
        /// Mirrors the last pause request, so SetPause is only called when the state changes.
        /// </summary>
        private bool playing;
        private readonly object gate = new();         // buffer/width/height: libvlc's own threads vs the UI's
        // Kept as fields so the delegates handed to libvlc are not collected while it still calls them.
        private readonly LibVLCSharp.Shared.MediaPlayer.LibVLCVideoFormatCb formatCb;
        private readonly LibVLCSharp.Shared.MediaPlayer.LibVLCVideoCleanupCb cleanupCb;
        private readonly LibVLCSharp.Shared.MediaPlayer.LibVLCVideoLockCb lockCb;
        private readonly LibVLCSharp.Shared.MediaPlayer.LibVLCVideoDisplayCb displayCb;

        public Feed(LibVLCSharp.Shared.LibVLC vlc, string path, string file)
        {
            File = file;
            using var media = new LibVLCSharp.Shared.Media(vlc, new Uri(path));
            // Audio is muted here as well as turned off by the shared --no-audio option.
            player = new LibVLCSharp.Shared.MediaPlayer(media) { Mute = true };
            // Frames come through the raw video callbacks and are drawn by the simulation itself.
            formatCb = Format; cleanupCb = Cleanup; lockCb = Lock; displayCb = Display;
            player.SetVideoFormatCallbacks(formatCb, cleanupCb);
            player.SetVideoCallbacks(lockCb, null, displayCb);
            // Playback starts at once, and the first Follow then seeks to the show's time.
            player.Play();
            playing = true;
        }

        /// <summary>
        /// Follows the show: play while it does, hold on its exact image while paused, jump when the
        /// clock is off (a `goto`, or the seek of a step entered paused).
        /// </summary>
        public void Follow(double seconds, bool paused)
        {
            if (disposed) return;
            long cur = player.Time;
            // player.Time is negative before playback has a time. The offset then becomes huge,
            // but the seeks below also require cur ≥ 0, so none happens yet.
            double off = cur < 0 ? double.MaxValue : Math.Abs(cur / 1000.0 - seconds);
            if (paused)
            {
                if (playing) { player.SetPause(true); playing = false; }
                // While paused, the tolerance is 40 ms, so a frozen show lands on its exact frame.
                if (off > .04 && cur >= 0) player.Time = (long)(seconds * 1000);
            }
            else
            {
                // While playing, the tolerance is 350 ms. Example: the show at 12.0 s and the
                // player at 11.5 s are 0.5 apart, so the player seeks to 12000 ms.
                if (off > .35 && cur >= 0) player.Time = (long)(seconds * 1000);
                if (!playing) { player.SetPause(false); playing = true; }
            }
        }

        public void Pause()
        {
            if (disposed || !playing) return;
            player.SetPause(true);
            playing = false;
        }

        // libvlc calls these on its own threads while the UI thread may capture the frame:
        // all exchanges go through the lock.
        private uint Format(ref nint opaque, nint chroma, ref uint w, ref uint h, ref uint pitches, ref uint lines)
        {
            // libvlc is given the four-byte chroma code from MacVlc.FrameChroma. CopyFrame copies
            // the bytes unchanged into a MacVlc.FramePixels bitmap.
            Marshal.Copy(MacVlc.FrameChroma, 0, chroma, 4);
            lock (gate)
            {
                if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
                width = (int)w; height = (int)h;
                // Four bytes per pixel, so 1920×1080 needs 8,294,400 bytes. The buffer is
                // reallocated whenever libvlc announces a new format.
                buffer = Marshal.AllocHGlobal(width * height * 4);
            }
            pitches = w * 4; lines = h;                // exact pitch: no row padding to copy around
            // The nonzero return accepts the format.
            return 1;
        }

        /// <summary>
        /// Nothing to do here: the buffer is freed by the next Format call or by Dispose.
        /// </summary>
        private void Cleanup(ref nint opaque) { }

        private nint Lock(nint opaque, nint planes)
        {
            // The gate is held only while the buffer is handed out, since libvlc may call Display
            // on another thread; writing stays set until Display, so CopyFrame never reads a frame
            // that is being written.
            lock (gate) { writing = true; Marshal.WriteIntPtr(planes, buffer); }
            // This return value is the picture id libvlc passes back to Display, which does not
            // use it.
            return IntPtr.Zero;
        }

        private void Display(nint opaque, nint picture)
        {
            // The flag is set under the gate, so a copy already waiting on it sees the new frame.
            lock (gate) { writing = false; frameReady = true; }
            // Posts can pile up when the UI is slow; frameReady makes the extra ones return
            // without copying.
            Dispatcher.UIThread.Post(CopyFrame, DispatcherPriority.Render);
        }

        private void CopyFrame()
        {
            if (disposed || !frameReady) return;
            lock (gate)
            {
                if (buffer == IntPtr.Zero || writing) return;
                frameReady = false;
                // A new bitmap is made only on the first frame or a size change.
                if (Bitmap is null || Bitmap.PixelSize.Width != width || Bitmap.PixelSize.Height != height)
                    Bitmap = new WriteableBitmap(new Avalonia.PixelSize(width, height), new Vector(96, 96), MacVlc.FramePixels, AlphaFormat.Opaque);
                using var fb = Bitmap.Lock();
                int rowBytes = width * 4;
                var row = new byte[rowBytes];
                for (int y = 0; y < height; y++)
                {
                    // Each row goes through a managed array, because the bitmap's stride can be
                    // wider than width·4.
                    Marshal.Copy(buffer + y * rowBytes, row, 0, rowBytes);
                    Marshal.Copy(row, 0, fb.Address + y * fb.RowBytes, rowBytes);  // RowBytes may pad past width*4
                }
            }
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            Bitmap?.Dispose();
            Bitmap = null;
            var p = player;
            // libvlc's own advice: never tear the player down on the thread that received its
            // events; its buffer follows once it has let go.
            _ = Task.Run(() =>
            {
                try { p.Stop(); p.Dispose(); } catch { }
                lock (gate)
                {
                    if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
                    buffer = IntPtr.Zero;
                }
            });
        }
    }
}
