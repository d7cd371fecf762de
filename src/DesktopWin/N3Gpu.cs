/*
 * Drives Direct3D 11 through raw COM pointers and vtable slots rather than a wrapper library. The
 * constructor builds the device, context and swap chain for a window, and tears down whatever it
 * made if any step throws. One HLSL string holds lit-face, line and full-screen background
 * shaders. Upload swaps in immutable vertex and index buffers from a scene and tallies their
 * bytes. Before each draw, Cut, Off and Mdl fill a float array that mirrors the per-draw constant
 * buffer. Dispose hands every handle to Rel, with the device last.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Linq.Expressions;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace DesktopWin;

internal sealed unsafe partial class N3Gpu : IDisposable
{
    /// <summary>
    /// Raw numeric enum values from the Direct3D and DXGI APIs, written out because no headers are
    /// available to C#.
    /// </summary>
    const int FMT_BGRA = 87, FMT_D32 = 40, FMT_RGB32F = 6, FMT_R32U = 42;
    const int BIND_VB = 1, BIND_IB = 2, BIND_CB = 4, BIND_RT = 32, BIND_DS = 64;
    const int USAGE_DEFAULT = 0, USAGE_IMMUTABLE = 1;
    const int TOPO_LINES = 2, TOPO_TRIS = 4;
    const int BLEND_ZERO = 1, BLEND_ONE = 2, BLEND_SRC_ALPHA = 5, BLEND_INV_SRC_ALPHA = 6, BLEND_OP_ADD = 1;
    const int CMP_LESS = 2, CMP_LESS_EQUAL = 4, CMP_ALWAYS = 8;
    const int STENCIL_KEEP = 1;
    const int FILL_SOLID = 3, CULL_NONE = 1;
    const int CLEAR_DEPTH = 0x1;
    const int QUERY_TIMESTAMP = 2, QUERY_TIMESTAMP_DISJOINT = 3;
    const int DRIVER_HARDWARE = 1, DRIVER_WARP = 5, CREATE_BGRA = 0x20, SDK_VERSION = 7;
    const int USAGE_RT_OUTPUT = 32, SWAP_DISCARD = 0;

    /// <summary>
    /// In n3v the world position is the model transform plus off, and it is kept in p for clipping.
    /// A clip plane counts as set only when clip.xyz has squared length over 0.5, so the all-zero
    /// clip written by Cut(null) turns clipping off. Lines discard only 0.01 beyond the plane, so
    /// edges lying on it survive. n3bv makes one triangle covering the screen: vertex IDs 0, 1 and
    /// 2 map to (-1,-1), (3,-1) and (-1,3). n3bf scales the distance from the centre geo.xy by the
    /// radii geo.zw and blends between stops by their w. For example, d = 0.5 between stops at 0.2
    /// and 0.8 gives a half mix.
    /// </summary>
    const string Hlsl = "\r\n" +
        "cbuffer U : register(b0) { float4x4 vp; float4 eye; float4 col; float4 clip; float4 off; float4x4 mdl; };\r\n" +
        "cbuffer BG : register(b1) { float4 s0; float4 s1; float4 s2; float4 s3; float4 geo; float4 info; };\r\n" +
        "struct VI { float3 p : POSITION; float3 n : NORMAL; };\r\n" +
        "struct VO { float4 pos : SV_Position; float3 n : NORMAL; float3 p : TEXCOORD0; };\r\n" +
        "VO n3v(VI i) { VO o; o.p = mul(mdl, float4(i.p, 1.0)).xyz + off.xyz; o.n = mul((float3x3)mdl, i.n); o.pos = mul(vp, float4(o.p, 1.0)); return o; }\r\n" +
        "/* the web view's light (dz3r1493.js FS), sum for sum */\r\n" +
        "float4 n3f(VO i) : SV_Target {\r\n" +
        "  bool cut = dot(clip.xyz, clip.xyz) > 0.5; if (cut && dot(i.p, clip.xyz) > clip.w) discard;\r\n" +
        "  if (cut && dot(i.n, eye.xyz - i.p) < 0.0) return float4(0.91, 0.48, 0.16, 1.0); /* the section's inside: orange (dz3r1493.js) */\r\n" +
        "  float3 N = normalize(i.n); float3 V = normalize((eye.xyz - i.p) * 0.001); if (dot(N, V) < 0.0) N = -N;\r\n" +
        "  float3 L = normalize(V + float3(0.0, 0.0, 0.35)); float d = max(dot(N, L), 0.0); float k = max(dot(N, normalize(float3(0.45, 0.3, 0.85))), 0.0);\r\n" +
        "  float3 amb = lerp(float3(0.62, 0.6, 0.58), float3(0.86, 0.9, 0.95), N.z * 0.5 + 0.5); float s = pow(max(dot(reflect(-L, N), V), 0.0), 48.0);\r\n" +
        "  float3 c = col.rgb * (amb * 0.42 + d * 0.5 + k * 0.18) + float3(s * 0.22, s * 0.22, s * 0.22); return float4(c, col.a); }\r\n" +
        "struct LO { float4 pos : SV_Position; float3 p : TEXCOORD0; };\r\n" +
        "LO n3lv(float3 p : POSITION) { LO o; o.p = mul(mdl, float4(p, 1.0)).xyz + off.xyz; o.pos = mul(vp, float4(o.p, 1.0)); return o; }\r\n" +
        "float4 n3lf(LO i) : SV_Target { if (dot(clip.xyz, clip.xyz) > 0.5 && dot(i.p, clip.xyz) > clip.w + 0.01) discard; return col; }\r\n" +
        "/* the background: JalveRia's radial gradient (CSS radial-gradient(120% 90% at 50% 20%, ...)) */\r\n" +
        "float4 n3bv(uint vid : SV_VertexID) : SV_Position { float x = vid == 1 ? 3.0 : -1.0; float y = vid == 2 ? 3.0 : -1.0; return float4(x, y, 0.0, 1.0); }\r\n" +
        "float4 n3bf(float4 pos : SV_Position) : SV_Target {\r\n" +
        "  float2 uv = pos.xy / info.yz; float d = length(float2((uv.x - geo.x) / geo.z, (uv.y - geo.y) / geo.w));\r\n" +
        "  float4 st[4] = { s0, s1, s2, s3 }; int n = clamp((int)info.x, 1, 4); float3 c = st[0].rgb;\r\n" +
        "  [unroll] for (int k = 1; k < 4; k++) { if (k < n) { float a = st[k - 1].w; float b = st[k].w; if (d >= a) c = lerp(st[k - 1].rgb, st[k].rgb, saturate((d - a) / max(b - a, 1e-5))); } }\r\n" +
        "  return float4(c, 1.0); }\r\n";

    /// <summary>
    /// COM interface pointers; zero means not created or already released.
    /// </summary>
    nint dev, ctx, swap;
    nint back, backRtv;
    nint msaa, msaaRtv, depth, dsv;
    nint vsFace, psFace, vsLine, psLine, vsBg, psBg;
    nint layFace, layLine, cbU, cbBg;
    nint blAlpha, blOpaque, blNoWrite, dsSolid, dsGhost, dsGhostEq, dsLine, dsNone, rsHl;
    /// <summary>
    /// Kept at 1 or more by the constructor.
    /// </summary>
    int W, H;

    /// <summary>
    /// Returns an HRESULT, which Ok checks.
    /// </summary>
    [DllImport("d3d11.dll", ExactSpelling = true)]
    unsafe static extern int D3D11CreateDeviceAndSwapChain(nint adapter, int driverType, nint software,
        uint flags, int* levels, uint nLevels, uint sdk, N3SwapChainDesc* desc,
        nint* swap, nint* dev, int* level, nint* ctx);
    [DllImport("d3dcompiler_47.dll", ExactSpelling = true)]
    static unsafe extern int D3DCompile(byte* src, nuint size, [MarshalAs(UnmanagedType.LPStr)] string name,
        nint defines, nint include, [MarshalAs(UnmanagedType.LPStr)] string entry,
        [MarshalAs(UnmanagedType.LPStr)] string target, uint flags1, uint flags2, nint* code, nint* errors);

    /// <summary>
    /// Scene buffers; each stays zero when its source array is empty.
    /// </summary>
    nint bPos, bNor, bIdx, bEdge, bGrid, bGIdx;

    public int Draws { get; private set; }
    public long GpuBytes { get; private set; }

    /// <summary>
    /// A COM object's first field points to its vtable, so slot must match the method's position in
    /// that interface's declaration order.
    /// </summary>
    static void* Fn(nint o, int slot) => (*(void***)o)[slot];

    /// <summary>
    /// Failure HRESULTs have the high bit set, so they are negative; for example, -1 is reported as
    /// 0xFFFFFFFF.
    /// </summary>
    static void Ok(int hr, string what)
    {
        if (hr < 0) throw new Exception($"{what} (0x{hr:X8})");
    }

    readonly nint[] rs = new nint[7];
    /// <summary>
    /// Four query slots. Waiting is true while any slot is Busy.
    /// </summary>
    readonly (nint Q0, nint Q1, nint D, bool Busy, double Ms, int Frame)[] q = new (nint, nint, nint, bool, double, int)[4];

    public int Samples { get; private set; } = 1;
    public string Driver { get; private set; } = "";

    /// <summary>
    /// A zero-size window is clamped to 1x1. If Start fails, Dispose runs on a half-built object,
    /// so it must tolerate handles that are still zero.
    /// </summary>
    public N3Gpu(nint hwnd, int w, int h)
    {
        W = Math.Max(1, w); H = Math.Max(1, h);
        try { Start(hwnd); }
        catch { Dispose(); throw; }
    }

    /// <summary>
    /// Old buffers are released first, so repeated uploads do not leak. GpuBytes counts 4 bytes per
    /// element. For example, 9 positions, 9 normals and 3 indices give 84 bytes.
    /// </summary>
    public void Upload(N3Scene s)
    {
        // fixed pins the array while Buffer reads it. The length times 4L is a long so large
        // arrays cannot overflow int.
        nint F(float[] d, int bind) { if (d.Length == 0) return 0; fixed (float* p = d) return Buffer(p, d.Length * 4L, bind, USAGE_IMMUTABLE); }
        Rel(ref bPos); Rel(ref bNor); Rel(ref bIdx); Rel(ref bEdge); Rel(ref bGrid); Rel(ref bGIdx);
        bPos = F(s.Pos, BIND_VB); bNor = F(s.Nor, BIND_VB); bEdge = F(s.Edge, BIND_VB); bGrid = F(s.Grid, BIND_VB);
        if (s.Idx.Length > 0) fixed (uint* p = s.Idx) bIdx = Buffer(p, s.Idx.Length * 4L, BIND_IB, USAGE_IMMUTABLE);
        if (s.Batch && s.GIdx.Length > 0) fixed (uint* p = s.GIdx) bGIdx = Buffer(p, s.GIdx.Length * 4L, BIND_IB, USAGE_IMMUTABLE);
        GpuBytes = ((long)s.Pos.Length + s.Nor.Length + s.Edge.Length + s.Grid.Length + s.Idx.Length + (s.Batch ? s.GIdx.Length : 0)) * 4;
    }

    // ---- the per-draw uniform, mirrors the cbuffer U exactly (192 bytes) ----
    readonly float[] u = new float[48];
    /// <summary>
    /// Layout of u: vp is 0–15, eye 16–19, col 20–23, clip 24–27, off 28–31 and mdl 32–47.
    /// </summary>
    void Cut(float[] c)
    {
        for (int k = 0; k < 4; k++) u[24 + k] = c == null ? 0f : c[k];
    }
    /// <summary>
    /// This also resets the model matrix to identity, so any Mdl call must come after Off.
    /// </summary>
    void Off(float[] o)
    {
        for (int k = 0; k < 3; k++) u[28 + k] = o == null ? 0f : o[k];
        u[31] = 0f; Mdl(null);
    }
    /// <summary>
    /// Without a part matrix, k % 5 == 0 selects indices 0, 5, 10 and 15, the diagonal, which gives
    /// identity.
    /// </summary>
    void Mdl(N3Part p)
    {
        if (p?.M != null) Array.Copy(p.M, 0, u, 32, 16);
        else for (int k = 0; k < 16; k++) u[32 + k] = (k % 5 == 0) ? 1f : 0f;
    }
    /// <summary>
    /// For example, {0,0,1,2.5} gives "0,0,1,2.5". The decimal separator follows the current
    /// culture.
    /// </summary>
    static string Key(float[] c) => c == null ? null : string.Join(",", c);

    public bool Lost { get; private set; }

    public int Presents { get; private set; }
    public (int W, int H) Size => (W, H);

    public bool Waiting => q.Any(x => x.Busy);
    /// <summary>
    /// Releases in order: targets, scene buffers, queries, states, shaders, then context, swap
    /// chain and device. Busy is cleared so Waiting reads false afterwards.
    /// </summary>
    public void Dispose()
    {
        DropTargets();
        Rel(ref bPos); Rel(ref bNor); Rel(ref bIdx); Rel(ref bEdge); Rel(ref bGrid); Rel(ref bGIdx);
        for (int i = 0; i < q.Length; i++) { Rel(ref q[i].Q0); Rel(ref q[i].Q1); Rel(ref q[i].D); q[i].Busy = false; }
        for (int i = 0; i < rs.Length; i++) Rel(ref rs[i]);
        Rel(ref rsHl);
        Rel(ref blAlpha); Rel(ref blOpaque); Rel(ref blNoWrite); Rel(ref dsSolid); Rel(ref dsGhost); Rel(ref dsGhostEq);
        Rel(ref dsLine); Rel(ref dsNone); Rel(ref cbU); Rel(ref cbBg); Rel(ref layFace); Rel(ref layLine);
        Rel(ref vsFace); Rel(ref psFace); Rel(ref vsLine); Rel(ref psLine); Rel(ref vsBg); Rel(ref psBg);
        Rel(ref ctx); Rel(ref swap); Rel(ref dev);
    }

    static readonly Guid IID_Texture2D = new("6f15aaf2-d208-4e89-9ab4-489535d34f9c");
    static readonly Guid IID_Factory = new("7b7166ec-21c7-44ae-b21a-c9ae321ae369");
}
