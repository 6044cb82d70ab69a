/*
 * Draws light beams as additive volumetric cones into a Direct3D 11 texture shared with a Direct3D
 * 9 texture, whose surface backs the WPF D3DImage shown in the host Image. The constructor
 * attaches the image and creates the device. Resize must run before Render draws anything, because
 * Render returns early until the shared texture and its render target exist. Render writes the
 * camera into one constant buffer per frame, then for each beam writes a second constant buffer
 * and draws the same indexed mesh, scaled onto that beam. An exception in the constructor or in
 * Render sets Error and marks the layer lost, after which Resize and Render do nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.Mathematics.Interop;
using Buffer = SharpDX.Direct3D11.Buffer;
using Device3D = SharpDX.Direct3D11.Device;
using Media3D = System.Windows.Media.Media3D;
using RasterizerState = SharpDX.Direct3D11.RasterizerState;

namespace DorviVex.App;

/// <summary>
/// The volumetric pass, on the GPU.
///
/// There is no geometry. Every pixel of a beam's bounding faces marches its
/// ray through the air in the shader, from where the ray enters the beam to
/// where it leaves, and integrates the angular profile of the cone along the
/// way - gaussian around the axis, gentle along it.
///
/// A D3DImage shows a D3D9 surface, so the beams are accumulated into a
/// D3D11 texture that is shared with a D3D9 texture, and that texture's
/// surface is the image's back buffer.
/// </summary>
public sealed partial class GpuBeamLayer : IDisposable
{
    /// <summary>
    /// False after a caught failure, or once Dispose has cleared the device.
    /// </summary>
    public bool IsReady => device is not null && !lost;
    public string? Error { get; private set; }

    /// <summary>Offscreen render size relative to the stage.</summary>
    public double Scale { get; set; } = 0.5;
    /// <summary>Name of the display adapter that draws the frames.</summary>
    public string AdapterName { get; private set; } = "";

    private readonly Image host;
    private readonly D3DImage d3dImage = new();

    private Device3D? device;
    private DeviceContext? ctx;
    private Texture2D? msaaTex, sharedTex;
    private RenderTargetView? msaaRtv;

    private global::SharpDX.Direct3D9.Direct3DEx? d3d9;
    private global::SharpDX.Direct3D9.DeviceEx? dev9;
    private global::SharpDX.Direct3D9.Texture? tex9;
    private global::SharpDX.Direct3D9.Surface? surf9;

    private VertexShader? vs;
    private PixelShader? ps;
    private InputLayout? layout;
    private Buffer? vb, ib, cbFrame, cbBeam;
    private BlendState? additive;
    private RasterizerState? raster;
    private int indexCount;

    private int width = 1, height = 1;
    /// <summary>
    /// Set by the catch blocks in the constructor and Render; while it is true, Resize and Render
    /// return at once.
    /// </summary>
    private bool lost;

    public GpuBeamLayer(Image hostImage)
    {
        host = hostImage;
        host.Source = d3dImage;
        try { CreateDevice(); }
        catch (Exception ex) { Error = ex.Message; lost = true; }
    }

    /// <summary>
    /// Each size is raised to at least 8, so Resize(0, 0) gives an 8x8 target. A call with the
    /// current size keeps the existing textures; otherwise the old targets are released before new
    /// ones are made.
    /// </summary>
    public void Resize(int w, int h)
    {
        if (device is null || lost) return;
        w = Math.Max(8, w);
        h = Math.Max(8, h);
        if (w == width && h == height && sharedTex is not null) return;
        width = w;
        height = h;
        ReleaseTargets();

        // D3D11 B8G8R8A8 and D3D9 A8R8G8B8 describe the same byte layout, which lets both APIs use
        // one texture. The Shared option gives the texture a handle that D3D9 can open.
        var desc11 = new Texture2DDescription
        {
            Width = w, Height = h, MipLevels = 1,
            ArraySize = 1, Format = SharpDX.DXGI.Format.B8G8R8A8_UNorm,
            SampleDescription = new SharpDX.DXGI.SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
            CpuAccessFlags = CpuAccessFlags.None,
            OptionFlags = ResourceOptionFlags.Shared
        };
        sharedTex = new Texture2D(device!, desc11);
        // Both fields name the same single-sample texture, so drawing through msaaRtv writes
        // straight into the shared texture.
        msaaTex = sharedTex;
        msaaRtv = new RenderTargetView(device!, sharedTex);

        var res = sharedTex.QueryInterface<SharpDX.DXGI.Resource>();
        IntPtr handle;
        try
        {
            // Passing the handle by ref makes D3D9 open the existing D3D11 texture instead of
            // allocating one, so width, height and format must match desc11.
            handle = res.SharedHandle;
            tex9 = new global::SharpDX.Direct3D9.Texture(dev9!, w, h, 1,
                global::SharpDX.Direct3D9.Usage.RenderTarget,
                global::SharpDX.Direct3D9.Format.A8R8G8B8,
                global::SharpDX.Direct3D9.Pool.Default, ref handle);
            surf9 = tex9.GetSurfaceLevel(0);

            // SetBackBuffer must be called between Lock and Unlock; the image then shows level 0
            // of the shared texture.
            d3dImage.Lock();
            d3dImage.SetBackBuffer(D3DResourceType.IDirect3DSurface9, surf9.NativePointer);
            d3dImage.Unlock();
        }
        finally { res.Dispose(); }
    }

    /// <summary>
    /// The D3D9 objects that alias the shared texture are released before the D3D11 ones. Nulling
    /// the fields makes Render return early until Resize builds new targets.
    /// </summary>
    private void ReleaseTargets()
    {
        surf9?.Dispose(); tex9?.Dispose();
        msaaRtv?.Dispose(); sharedTex?.Dispose();
        surf9 = null; tex9 = null; msaaRtv = null; msaaTex = null; sharedTex = null;
    }

    /// <summary>
    /// One cone from Apex to Target, with radius Radius at Target. Level scales its brightness and
    /// Color tints it.
    /// </summary>
    public struct Beam
    {
        public Vector3 Apex, Target;
        public float Radius;
        public Vector3 Color;
        public float Level;
    }

    /// <summary>
    /// gain multiplies every beam's brightness in the shader.
    /// </summary>
    public void Render(Media3D.Point3D camPos, Media3D.Vector3D look,
        Media3D.Vector3D up, double fovDeg, IReadOnlyList<Beam> beams, double gain = 1.0)
    {
        if (device is null || ctx is null || lost || msaaRtv is null || sharedTex is null
            || msaaTex is null) return;
        try
        {
        var cam = new Vector3((float)camPos.X, (float)camPos.Y, (float)camPos.Z);
        var fwd = new Vector3((float)look.X, (float)look.Y, (float)look.Z);
        fwd.Normalize();
        var upv = new Vector3((float)up.X, (float)up.Y, (float)up.Z);

        float aspect = width / (float)height;
        float vfov = (float)(fovDeg * Math.PI / 180.0);
        // fovDeg is treated as the horizontal angle and converted to the vertical angle that
        // PerspectiveFovRH expects. For 60° at aspect 2: tan 30° = 0.577, divided by 2 is 0.289,
        // atan gives 16.1°, so the vertical angle is 32.2°.
        float hfov = 2f * (float)Math.Atan(Math.Tan(vfov / 2f) / aspect);
        var view = Matrix.LookAtRH(cam, cam + fwd, upv);
        var proj = Matrix.PerspectiveFovRH(hfov, aspect, 0.1f, 500f);
        var viewProj = view * proj;

        ctx.OutputMerger.SetRenderTargets(msaaRtv);
        ctx.Rasterizer.SetViewport(0, 0, width, height);
        // Clearing to transparent black is required because the additive blend sums each beam onto
        // what is already in the target.
        ctx.ClearRenderTargetView(msaaRtv, new RawColor4(0f, 0f, 0f, 0f));

        ctx.InputAssembler.InputLayout = layout;
        ctx.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleList;
        ctx.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(vb!, Utilities.SizeOf<Vector3>(), 0));
        ctx.InputAssembler.SetIndexBuffer(ib, SharpDX.DXGI.Format.R32_UInt, 0);
        ctx.VertexShader.Set(vs);
        ctx.PixelShader.Set(ps);
        ctx.VertexShader.SetConstantBuffer(0, cbFrame);
        ctx.VertexShader.SetConstantBuffer(1, cbBeam);
        ctx.PixelShader.SetConstantBuffer(0, cbFrame);
        ctx.PixelShader.SetConstantBuffer(1, cbBeam);
        ctx.OutputMerger.SetBlendState(additive!);
        ctx.Rasterizer.State = raster;

        // Matrices are transposed because HLSL constant buffers default to column-major packing,
        // while the shader multiplies row vectors with mul(v, M).
        var fr = new FrameConstants { ViewProj = Matrix.Transpose(viewProj), CamPos = cam, Gain = (float)gain };
        Upload(cbFrame!, ref fr);

        foreach (var b in beams)
        {
            var axisDir = b.Target - b.Apex;
            float len = axisDir.Length();
            // Skips beams shorter than 0.05 and beams whose Radius or Level is 0.001 or less.
            if (len < 0.05f || b.Radius <= 0.001f || b.Level <= 0.001f) continue;
            var axis = axisDir / len;

            // Local frame with X=side, Y=up, Z=axis, scaled onto the beam.
            var worldUp = Math.Abs(axis.Y) > 0.9f ? Vector3.UnitX : Vector3.UnitY;
            var side = Vector3.Cross(axis, worldUp); side.Normalize();
            var upB = Vector3.Cross(axis, side); upB.Normalize();

            // The rows map local x and y onto side and upB scaled by Radius, map z onto the axis
            // scaled by len, and translate to Apex. For example, the local point (1, 0, 1) lands
            // at Target + side * Radius, on the far rim.
            var scale = new Matrix(
                side.X * b.Radius, side.Y * b.Radius, side.Z * b.Radius, 0,
                upB.X * b.Radius, upB.Y * b.Radius, upB.Z * b.Radius, 0,
                axis.X * len, axis.Y * len, axis.Z * len, 0,
                b.Apex.X, b.Apex.Y, b.Apex.Z, 1);

            // TanHalf is the tangent of the cone's half-angle. Radius 1 over length 4 gives 0.25,
            // from which the shader gets cos² = 1 / 1.0625 ≈ 0.941.
            var bc = new BeamConstants
            {
                World = Matrix.Transpose(scale),
                Apex = b.Apex,
                Length = len,
                Axis = axis,
                TanHalf = b.Radius / len,
                Color = b.Color,
                Level = b.Level
            };
            // Each beam overwrites cbBeam before its draw. WriteDiscard hands back a fresh region
            // on each map, so an earlier draw keeps its own constants.
            Upload(cbBeam!, ref bc);
            ctx.DrawIndexed(indexCount, 0, 0);
        }
        // Submits the queued commands before the region is marked dirty for WPF to present.
        ctx.Flush();

        d3dImage.Lock();
        d3dImage.AddDirtyRect(new System.Windows.Int32Rect(0, 0, width, height));
        d3dImage.Unlock();
        }
        catch (Exception ex) { Error = ex.Message; lost = true; }
    }

    /// <summary>
    /// The field order mirrors BeamCB in the shader. Each Vector3 is followed by a float so the
    /// pair fills one 16-byte register, giving 112 bytes in total.
    /// </summary>
    private struct BeamConstants
    {
        public Matrix World;
        public Vector3 Apex;
        public float Length;
        public Vector3 Axis;
        public float TanHalf;
        public Vector3 Color;
        public float Level;
    }
    /// <summary>
    /// Mirrors the Frame cbuffer: a 64-byte matrix, then camPos and gain packed into one 16-byte
    /// register.
    /// </summary>
    private struct FrameConstants
    {
        public Matrix ViewProj;
        public Vector3 CamPos;
        public float Gain;
    }

    /// <summary>
    /// Writes one struct at the start of the mapped buffer, so T must have the same layout as the
    /// cbuffer it fills.
    /// </summary>
    private void Upload<T>(Buffer buffer, ref T data) where T : struct
    {
        var box = ctx!.MapSubresource(buffer, 0, MapMode.WriteDiscard, MapFlags.None);
        Utilities.Write(box.DataPointer, ref data);
        ctx.UnmapSubresource(buffer, 0);
    }

    /// <summary>
    /// Releases the targets first, then the pipeline objects, the D3D9 objects, and finally the
    /// context and device. Clearing device makes IsReady false.
    /// </summary>
    public void Dispose()
    {
        ReleaseTargets();
        raster?.Dispose(); additive?.Dispose(); cbBeam?.Dispose(); cbFrame?.Dispose();
        ib?.Dispose(); vb?.Dispose(); layout?.Dispose(); ps?.Dispose(); vs?.Dispose();
        dev9?.Dispose(); d3d9?.Dispose(); ctx?.Dispose(); device?.Dispose();
        device = null;
    }

    /// <summary>
    /// Each pixel casts a ray from camPos and intersects it with the double cone (q·axis)² =
    /// cos²·|q|². It keeps the nappe the axis points into and clips to the slab 0 ≤ h ≤ len. Ten
    /// midpoint samples sum a radial gaussian, which reaches zero at 1.4 times the local radius,
    /// times an axial falloff that drops to 1/2.8 at the far end. Density R^-0.9 and the curve
    /// 0.85x/(1+x) keep alpha below 0.85; x = 1 gives 0.425. The colour is output premultiplied.
    /// </summary>
    private const string Hlsl = @"
cbuffer Frame : register(b0) { float4x4 viewProj; float3 camPos; float gain; };
cbuffer BeamCB : register(b1) { float4x4 world; float3 apex; float len; float3 axis; float tanHalf; float3 color; float level; };

struct VSIn { float3 pos : POSITION; };
struct PSIn { float4 pos : SV_POSITION; float3 wpos : TEXCOORD0; };

PSIn VS(VSIn i)
{
    PSIn o;
    float4 wp = mul(float4(i.pos, 1), world);
    o.wpos = wp.xyz;
    o.pos = mul(wp, viewProj);
    return o;
}

float4 PS(PSIn i) : SV_Target
{
    float3 o = camPos;
    float3 d = normalize(i.wpos - camPos);
    float cosT = 1.0 / sqrt(1.0 + tanHalf * tanHalf);
    float c2 = cosT * cosT;
    float3 p = o - apex;
    float dw = dot(d, axis), pw = dot(p, axis);
    float a = dw * dw - c2;
    float b = 2.0 * (dw * pw - c2 * dot(d, p));
    float c = pw * pw - c2 * dot(p, p);
    float t0, t1;
    if (abs(a) < 1e-5)
    {
        if (abs(b) < 1e-6) discard;
        float t = -c / b;
        if (b > 0) { t0 = -1e9; t1 = t; } else { t0 = t; t1 = 1e9; }
        if (a >= 0) { t0 = t; t1 = 1e9; }
    }
    else
    {
        float disc = b * b - 4 * a * c;
        if (disc < 0) discard;
        float s = sqrt(disc);
        float r0 = (-b - s) / (2 * a), r1 = (-b + s) / (2 * a);
        t0 = min(r0, r1); t1 = max(r0, r1);
        // the quadric has two nappes: inside the wanted one when a < 0 the
        // ray is inside between the roots, when a > 0 it is outside between them,
        // on the side the axis points to
        if (a > 0) { if (dw >= 0) { t0 = t1; t1 = 1e9; } else { t1 = t0; t0 = -1e9; } }
    }
    // the slab between the lens plane and the impact plane along the axis
    float h0 = pw, dh = dw;
    float sa, sb;
    if (abs(dh) < 1e-6) { if (h0 < 0 || h0 > len) discard; sa = -1e9; sb = 1e9; }
    else { float ta = (0 - h0) / dh, tb = (len - h0) / dh; sa = min(ta, tb); sb = max(ta, tb); }
    float ta2 = max(max(t0, sa), 0.0);
    float tb2 = min(t1, sb);
    if (tb2 <= ta2) discard;
    // integrate along the chord
    const int N = 10;
    float dt = (tb2 - ta2) / N;
    float acc = 0;
    [unroll] for (int k = 0; k < N; k++)
    {
        float t = ta2 + (k + 0.5) * dt;
        float3 q = p + d * t;
        float h = dot(q, axis);
        float3 rad = q - axis * h;
        float R = max(0.02, h * tanHalf);
        float rr = length(rad) / R;
        float radial = exp(-2.6 * rr * rr) * saturate(1.4 - rr);   // gaussian, dies out at the rim
        float axial = 1.0 / (1.0 + 1.8 * (h / len) * (h / len));
        acc += radial * axial;
    }
    acc *= dt;
    // luminance in the air = flux over the beam's section: a narrow beam is
    // dense and bright, a wide wash is diffuse - and never saturates to white
    float R = max(0.12, len * tanHalf);
    float dens = 1.0 / pow(R, 0.9);
    // a gentle curve that never flattens: the middle of a beam stays a
    // gradient, and the ceiling keeps the colour from turning into a block
    float x = gain * level * acc * 2.4 * dens;
    float alpha = 0.85 * x / (1.0 + x);
    return float4(color * alpha, alpha);
}
";

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr GetDesktopWindow();
}
