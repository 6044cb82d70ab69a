/*
 * Renders one frame of beams through a custom Avalonia draw operation. Render leases the Skia
 * canvas. Without a GPU context it falls back to DrawSimple's gradient polygons. Otherwise it
 * compiles the SkSL effect once, sets the camera uniforms, then sets each beam's uniforms and
 * shades that beam's hull or the whole bounds. The static Error, Backend, Available and
 * seenBackends state is shared by every draw operation. It makes each backend message log once and
 * the Unavailable event fire once per switch to unavailable. Hull builds the convex outline that
 * callers pass in as Beam.Hull.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Skia;
using DorviVex.Core;
using SkiaSharp;

namespace DorviVex.Mac;

/// <summary>Rendu GPU des faisceaux 3D : un shader SkSL par pixel à l'écran
/// intègre la lumière le long du rayon de vue à travers le cône de chaque
/// faisceau ; sans carte graphique, les faisceaux sont dessinés simplifiés.</summary>
public static class GpuBeams
{
    public sealed class DrawOp(Rect bounds, CamInfo cam, List<Beam> beams) : ICustomDrawOperation
    {
        public Rect Bounds { get; } = bounds;

        public bool HitTest(Point p) => false;
        public bool Equals(ICustomDrawOperation? other) => false;
        public void Dispose()
        {
        }

        public void Render(ImmediateDrawingContext context)
        {
            // Without Skia API access nothing is drawn this frame; GiveUp only records and reports
            // the failure.
            var feature = context.TryGetFeature<ISkiaSharpApiLeaseFeature>();
            if (feature == null)
            {
                GiveUp("pas d'accès Skia");
                return;
            }

            // The canvas and GrContext belong to the lease, so they are only used before the using
            // scope disposes it at the end of Render.
            using var lease = feature.Lease();
            if (lease.GrContext == null)
            {
                // Rendu en mémoire sans carte graphique : faisceaux simplifiés mais visibles.
                Seen("CPU", Loc.T("Qualité 3D Maximal : rendu en mémoire sans carte graphique, faisceaux simplifiés."));
                DrawSimple(lease.SkCanvas);
                return;
            }

#pragma warning disable CS0618 // SKRuntimeEffect
            // The first access compiles the shader; a failed compile stays null on every later
            // frame, and GiveUp then returns early because Available is already false.
            var effect = Effect;
            if (effect == null)
            {
                GiveUp("shader : " + Error);
                return;
            }

            // Available becomes true only once both a GPU context and a compiled effect exist.
            Available = true;

            var backend = lease.GrContext.Backend.ToString();
            // Seen logs this message only the first time each backend name appears.
            Seen(backend, Loc.T("Qualité 3D Maximal : faisceaux calculés par la carte graphique (Skia {0}).", backend));

            var canvas = lease.SkCanvas;
            // With SrcOver, overlapping beams add on top of one another; the shader returns colour
            // already multiplied by alpha.
            using var paint = new SKPaint { IsAntialias = false, BlendMode = SKBlendMode.SrcOver };

            // Camera uniforms are set once per frame; the loop below overwrites only the per-beam
            // uniforms on this same object before each ToShader call.
            var u = new SKRuntimeEffectUniforms(effect);
            u["camPos"] = V(cam.Eye);
            u["camF"] = V(cam.F);
            u["camR"] = V(cam.R);
            u["camU"] = V(cam.U);
            u["focal"] = (float)cam.Focal;
            u["center"] = new[] { (float)cam.Cx, (float)cam.Cy };
            // In the shader, x = gain·level·acc·2.4·dens and alpha = 0.85·x/(1+x), so alpha stays
            // below 0.85; for example x = 1 gives alpha 0.425.
            u["gain"] = 1f;

            foreach (var b in beams)
            {
                // Beams shorter than 0.05, or with radius or level at most 0.001, are skipped
                // before dl is used as a divisor.
                var dv = (x: b.Target.x - b.Apex.x, y: b.Target.y - b.Apex.y, z: b.Target.z - b.Apex.z);
                double dl = Math.Sqrt(dv.x * dv.x + dv.y * dv.y + dv.z * dv.z);
                if (dl < 0.05 || b.Radius <= 0.001 || b.Level <= 0.001)
                {
                    continue;
                }

                u["apex"] = V(b.Apex);
                u["axis"] = new[] { (float)(dv.x / dl), (float)(dv.y / dl), (float)(dv.z / dl) };
                u["len"] = (float)dl;
                // The half-angle tangent of the cone at the target; radius 1 over length 4 gives
                // 0.25. The shader turns it into cos² of the half-angle for its quadratic cone
                // test.
                u["tanHalf"] = (float)(b.Radius / dl);
                // Colour channels are scaled to 0–1 because the shader multiplies them by alpha
                // directly.
                u["color"] = new[] { b.Color.R / 255f, b.Color.G / 255f, b.Color.B / 255f };
                u["level"] = (float)b.Level;

                using var shader = effect.ToShader(false, u);
                paint.Shader = shader;
                // A hull of three or more points limits per-pixel shading to the beam's outline.
                // Without one, every pixel of the bounds runs the shader, which returns
                // transparent where the ray misses the cone.
                if (b.Hull is { Length: >= 3 } hull)
                {
                    using var path = new SKPath();
                    path.MoveTo((float)hull[0].X, (float)hull[0].Y);
                    for (var i = 1; i < hull.Length; i++)
                    {
                        path.LineTo((float)hull[i].X, (float)hull[i].Y);
                    }

                    path.Close();
                    canvas.DrawPath(path, paint);
                }
                else
                {
                    canvas.DrawRect(0, 0, (float)Bounds.Width, (float)Bounds.Height, paint);
                }
            }

            // The shader is detached before the paint is disposed.
            paint.Shader = null;
#pragma warning restore CS0618
        }

        /// <summary>Faisceau géométrique dessiné au CPU (pas d'accélération
        /// graphique) : polygone du faisceau rempli d'un dégradé qui s'adoucit vers
        /// la base, sans le travail du shader. Moins net que le shader GPU mais
        /// jamais invisible.</summary>
        private void DrawSimple(SKCanvas canvas)
        {
            using var paint = new SKPaint { IsAntialias = true, BlendMode = SKBlendMode.SrcOver };
            foreach (var b in beams)
            {
                if (b.Hull is not { Length: >= 3 } hull)
                {
                    continue;
                }

                // Level is clamped so the alphas stay in byte range: level 0.5 gives top 90 and
                // bottom 33. Level 0 still gives 20 and 8, so a beam with a hull is never fully
                // transparent.
                double k = Math.Clamp(b.Level, 0, 1);
                var top = new SKColor(b.Color.R, b.Color.G, b.Color.B, (byte)(140 * k + 20));
                var bot = new SKColor(b.Color.R, b.Color.G, b.Color.B, (byte)(50 * k + 8));
                // The hull's first and last points are only fallbacks here. The gradient is built
                // only when both ApexPx and BasePx are given, otherwise the polygon is filled with
                // the flat bottom colour.
                Point a = b.ApexPx ?? hull[0], base_ = b.BasePx ?? hull[^1];
                using var shader = b.ApexPx != null && b.BasePx != null
                    ? SKShader.CreateLinearGradient(new SKPoint((float)a.X, (float)a.Y),
                        new SKPoint((float)base_.X, (float)base_.Y), new[] { top, bot },
                        SKShaderTileMode.Clamp)
                    : SKShader.CreateColor(bot);
                paint.Shader = shader;
                using var path = new SKPath();
                path.MoveTo((float)hull[0].X, (float)hull[0].Y);
                for (var i = 1; i < hull.Length; i++)
                {
                    path.LineTo((float)hull[i].X, (float)hull[i].Y);
                }

                path.Close();
                canvas.DrawPath(path, paint);
            }

            paint.Shader = null;
        }

        /// <summary>
        /// Narrows a double triple to the float array a float3 uniform takes.
        /// </summary>
        private static float[] V((double x, double y, double z) v) => new[] { (float)v.x, (float)v.y, (float)v.z };
    }

    /// <summary>Cône d'un faisceau à dessiner en 3D pendant le tracé.</summary>
    public readonly record struct Beam((double x, double y, double z) Apex,
        (double x, double y, double z) Target, double Radius, Color Color, double Level,
        Point[]? Hull, Point? ApexPx = null, Point? BasePx = null);

    /// <summary>Caméra au moment du tracé pour reconstruire les rayons d'écran.</summary>
    public readonly record struct CamInfo((double x, double y, double z) Eye,
        (double x, double y, double z) F, (double x, double y, double z) R, (double x, double y, double z) U,
        double Focal, double Cx, double Cy);

    /// <summary>
    /// Holds the first reason the GPU path failed: the shader compiler's errors or the reason
    /// passed to GiveUp, which never overwrites an earlier value.
    /// </summary>
    public static string? Error { get; private set; }

    /// <summary>Backend graphique actif ("Metal", "OpenGL"…) quand le shader
    /// a servi au rendu ; vide tant qu'il n'a pas prouvé fonctionner.</summary>
    public static string Backend { get; private set; } = "";

    /// <summary>null tant que le shader n'a pas été essayé au rendu.</summary>
    public static bool? Available { get; private set; }

    /// <summary>
    /// Backend names already logged; "CPU" is tracked too, so the fallback message also appears
    /// once.
    /// </summary>
    private static readonly HashSet<string> seenBackends = [];

    /// <summary>
    /// The CPU path is logged but never stored in Backend, so Backend names only a GPU backend.
    /// </summary>
    private static void Seen(string backend, string message)
    {
        if (!seenBackends.Add(backend))
        {
            return;
        }

        if (backend != "CPU")
        {
            Backend = backend;
        }

        AppLog.Info("3D", message);
    }

    /// <summary>Signalé sur le fil de l'interface quand le rendu GPU est
    /// indisponible, pour basculer vers le rendu par géométrie.</summary>
    public static event Action? Unavailable;

    /// <summary>
    /// Once Available is false, later calls return at once, so the warning and the Unavailable
    /// event happen once until a GPU render sets Available back to true.
    /// </summary>
    private static void GiveUp(string why)
    {
        if (Available == false)
        {
            return;
        }

        Available = false;
        Error ??= why;
        AppLog.Warn("3D", Loc.T("Qualité 3D Maximal : rendu GPU indisponible ({0}), faisceaux dessinés comme en Standard amélioré.", why));
        // The event is posted to the UI thread so its handlers run there rather than on the thread
        // calling Render.
        Avalonia.Threading.Dispatcher.UIThread.Post(() => Unavailable?.Invoke());
    }

#pragma warning disable CS0618 // SKRuntimeEffect
    private static SKRuntimeEffect? effect;
    /// <summary>
    /// Separates "not tried yet" from "tried and failed", since effect is null in both cases.
    /// </summary>
    private static bool compiled;
#pragma warning restore CS0618

#pragma warning disable CS0618 // SKRuntimeEffect
    private static SKRuntimeEffect? Effect
    {
        get
        {
            if (compiled)
            {
                return effect;
            }

            compiled = true;
            effect = SKRuntimeEffect.Create(Sksl, out var errors);
            if (effect == null)
            {
                Error = errors;
            }

            return effect;
        }
    }
#pragma warning restore CS0618

    /// <summary>Enveloppe convexe des sommets projetés du faisceau (monotone chain) :
    /// le shader ne calcule que dans cette zone.</summary>
    public static Point[] Hull(List<Point> pts)
    {
        // Fewer than three points are returned unsorted, and callers then draw the beam over the
        // full bounds.
        if (pts.Count < 3)
        {
            return pts.ToArray();
        }

        // Sorts the caller's list in place by X, then by Y.
        pts.Sort((a, b) => a.X == b.X ? a.Y.CompareTo(b.Y) : a.X.CompareTo(b.X));
        // The sign of the cross product gives the turn direction. A result of zero or less pops
        // the last point, so collinear points are dropped from the outline.
        static double Cross(Point o, Point a, Point b) => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
        // 2n slots are enough for both chains, including the repeated start point.
        var h = new Point[pts.Count * 2];
        var k = 0;
        for (var i = 0; i < pts.Count; i++)
        {
            while (k >= 2 && Cross(h[k - 2], h[k - 1], pts[i]) <= 0)
            {
                k--;
            }

            h[k++] = pts[i];
        }

        // t keeps the upper pass from popping the points of the finished lower chain.
        var t = k + 1;
        for (var i = pts.Count - 2; i >= 0; i--)
        {
            while (k >= t && Cross(h[k - 2], h[k - 1], pts[i]) <= 0)
            {
                k--;
            }

            h[k++] = pts[i];
        }

        // The last point repeats the first and is cut off. The square (0,0),(1,0),(1,1),(0,1)
        // comes back as those four points in that order.
        return h[..Math.Max(0, k - 1)];
    }

    // Faisceau = cône vrai du foyer vers la cible, coupé entre le plan du foyer et
    // le plan d'impact le long de l'axe. Chaque rayon d'écran vient de la vraie
    // projection 3D (focale, centre) ; la lumière est intégrée sur la corde qui
    // traverse le cône, avec une chute radiale et une atténuation le long de
    // l'axe, puis ramenée à la densité du faisceau et adoucie en saturation.
    private const string Sksl = """

        uniform float3 camPos;
        uniform float3 camF;
        uniform float3 camR;
        uniform float3 camU;
        uniform float focal;
        uniform float2 center;
        uniform float gain;
        uniform float3 apex;
        uniform float3 axis;
        uniform float len;
        uniform float tanHalf;
        uniform float3 color;
        uniform float level;

        half4 main(float2 coord)
        {
            float3 d = normalize(camF + camR * ((coord.x - center.x) / focal) - camU * ((coord.y - center.y) / focal));
            float cosT = 1.0 / sqrt(1.0 + tanHalf * tanHalf);
            float c2 = cosT * cosT;
            float3 p = camPos - apex;
            float dw = dot(d, axis);
            float pw = dot(p, axis);
            float a = dw * dw - c2;
            float b = 2.0 * (dw * pw - c2 * dot(d, p));
            float c = pw * pw - c2 * dot(p, p);
            float t0 = 0.0;
            float t1 = 0.0;
            if (abs(a) < 1e-5)
            {
                if (abs(b) < 1e-6) { return half4(0); }
                float t = -c / b;
                if (b > 0) { t0 = -1e9; t1 = t; } else { t0 = t; t1 = 1e9; }
                if (a >= 0) { t0 = t; t1 = 1e9; }
            }
            else
            {
                float disc = b * b - 4.0 * a * c;
                if (disc < 0) { return half4(0); }
                float s = sqrt(disc);
                float r0 = (-b - s) / (2.0 * a);
                float r1 = (-b + s) / (2.0 * a);
                t0 = min(r0, r1);
                t1 = max(r0, r1);
                // two nappes: inside the wanted one between the roots when a < 0, outside them when a > 0 on the side the axis points to
                if (a > 0) { if (dw >= 0) { t0 = t1; t1 = 1e9; } else { t1 = t0; t0 = -1e9; } }
            }
            // the slab between the lens plane and the impact plane along the axis
            float sa = -1e9;
            float sb = 1e9;
            if (abs(dw) < 1e-6) { if (pw < 0 || pw > len) { return half4(0); } }
            else
            {
                float ta = (0.0 - pw) / dw;
                float tb = (len - pw) / dw;
                sa = min(ta, tb);
                sb = max(ta, tb);
            }
            float ta2 = max(max(t0, sa), 0.0);
            float tb2 = min(t1, sb);
            if (tb2 <= ta2) { return half4(0); }
            // integrate along the chord
            float dt = (tb2 - ta2) / 10.0;
            float acc = 0.0;
            for (int k = 0; k < 10; k++)
            {
                float t = ta2 + (float(k) + 0.5) * dt;
                float3 q = p + d * t;
                float h = dot(q, axis);
                float3 rad = q - axis * h;
                float R = max(0.02, h * tanHalf);
                float rr = length(rad) / R;
                float radial = exp(-2.6 * rr * rr) * saturate(1.4 - rr);
                float hl = h / len;
                float axial = 1.0 / (1.0 + 1.8 * hl * hl);
                acc += radial * axial;
            }
            acc *= dt;
            float Rb = max(0.12, len * tanHalf);
            float dens = 1.0 / pow(Rb, 0.9);
            float x = gain * level * acc * 2.4 * dens;
            float alpha = 0.85 * x / (1.0 + x);
            return half4(half3(color * alpha), half(alpha));
        }

        """;
}
