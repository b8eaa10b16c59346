/*
 * Measures how fast the machine runs and turns it into scores. RunCpu times a fixed floating-point
 * kernel, first on one thread and then on one task per logical processor, and keeps the fastest
 * repetition of each. RunGpuAsync loads the embedded WebGL2 page into a hidden WebView2 controller
 * attached to the main window, waits for the page to post back one JSON message, and copies its
 * fields into a GpuResult. The page draws instanced spheres into an offscreen 1920x1080
 * framebuffer, doubling the instance count until a frame takes at least 8 ms, and then reports the
 * median frame time.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Web.WebView2.Core;

namespace GalvoFen.Services.Hardware;

/// <summary>
/// Đo tốc độ máy: CPU (1 luồng + đa luồng) và card đồ họa (WebGL2 trên WebView2).
/// </summary>
public static class HardwareBenchmark
{
    // ===== CPU: kernel cố định =====
    private const int CpuIters = 6_000_000;

    /// <summary>
    /// Runs a loop whose cost depends only on iters, with seed varying only the data. Each step
    /// reads a slot chosen by the hash, updates the accumulators and writes the slot back, so every
    /// iteration depends on the one before.
    /// </summary>
    private static double Kernel(int iters, int seed)
    {
        var data = new double[4096];
        // Fills the table with values 0.00 to 0.96: (i*31+seed) mod 97 gives 0..96, which is then
        // scaled by 0.01.
        for (int i = 0; i < data.Length; i++) data[i] = ((i * 31 + seed) % 97) * 0.01;
        double mul = 1.0001 + seed * 1e-6, add = 0.9999, acc = 0;
        ulong h = 1469598103934665603UL ^ (ulong)seed;
        for (int i = 0; i < iters; i++)
        {
            // Takes the top 12 bits of the 64-bit hash as a slot index in 0..4095, so reads jump
            // unpredictably across the 4096-entry table.
            int j = (int)(h >> 52) & 4095;
            var x = data[j];
            acc += mul * x + add;
            mul = mul * 1.0000001 + 1e-7;
            add = add * 0.9999999 + x * 1e-9;
            data[j] = x * 0.999 + acc * 1e-12;
            h ^= (ulong)i; h *= 1099511628211UL;          // nhảy địa chỉ kiểu FNV (chống tối ưu hoá)
            // Every 1024 iterations acc is replaced by sqrt(|acc|+1), which keeps it bounded over
            // millions of steps.
            if ((i & 1023) == 0) acc = System.Math.Sqrt(System.Math.Abs(acc) + 1);
        }
        // Folds the accumulator, the low hash byte and one table slot into the return value, so
        // the loop's work feeds the result.
        return acc + (h & 255) + data[h & 4095];
    }

    /// <summary>
    /// Returns rounded scores where a higher value means faster. tick1 comes from the best
    /// single-thread run and tickMt from the best parallel run.
    /// </summary>
    public static (double tick1, double tickMt) RunCpu(CancellationToken ct)
    {
        // A short untimed run, so the timed repetitions do not include first-call costs.
        Kernel(200_000, 1);                                // khởi động đường lạnh
        double best = double.MaxValue;
        // Keeps the minimum of up to four timings, which discards runs slowed by other load.
        // Cancellation only stops further repetitions.
        for (int rep = 0; rep < 4 && !ct.IsCancellationRequested; rep++)
        {
            var sw = Stopwatch.StartNew(); Kernel(CpuIters, rep); sw.Stop();
            best = System.Math.Min(best, sw.Elapsed.TotalMilliseconds);
        }
        // Uses one work item per logical processor, and at least one.
        int n = System.Math.Max(1, Environment.ProcessorCount);
        double bestPar = double.MaxValue;
        for (int rep = 0; rep < 3 && !ct.IsCancellationRequested; rep++)
        {
            var sw = Stopwatch.StartNew();
            // Each worker runs the full kernel with its own seed, so the elapsed time is how long
            // n kernels take at once. If the token is cancelled, Parallel.For throws
            // OperationCanceledException, and RunCpu does not catch it.
            Parallel.For(0, n, new ParallelOptions { MaxDegreeOfParallelism = n, CancellationToken = ct }, k => Kernel(CpuIters, k + rep));
            sw.Stop();
            bestPar = System.Math.Min(bestPar, sw.Elapsed.TotalMilliseconds);
        }
        // If no repetition ran, best stays at MaxValue and the score is 0. For example, best = 15
        // ms gives 30000/15 = 2000.
        double one = best > 0 && best < double.MaxValue ? 30000.0 / best : 0;
        // Scales by n, so perfect scaling scores n times tick1. For example, n = 8 and bestPar =
        // 20 ms gives 30000*8/20 = 12000.
        double mul8 = bestPar > 0 && bestPar < double.MaxValue ? 30000.0 * n / bestPar : 0;
        return (System.Math.Round(one), System.Math.Round(mul8));
    }

    // ===== GPU: WebGL2 offscreen, khối cầu instanced =====
    private const string BenchHtml = @"<!doctype html><html><head><meta charset='utf-8'></head><body style='margin:0;background:#fff'>
<canvas id='c' width='16' height='16'></canvas>
<script>
(function(){
  var out = { ok:false };
  function done(){ try { window.chrome.webview.postMessage(JSON.stringify(out)); } catch(e){} }
  try {
    var cv = document.getElementById('c');
    var gl = cv.getContext('webgl2', { antialias:false, depth:true, powerPreference:'high-performance', preserveDrawingBuffer:false });
    if(!gl) { out.err = 'Trình xem không tạo được WebGL2 (card đồ họa, driver quá cũ hoặc bị tắt tăng tốc phần cứng).'; done(); return; }
    var dbg = gl.getExtension('WEBGL_debug_renderer_info');
    out.renderer = String(dbg ? gl.getParameter(dbg.UNMASKED_RENDERER_WEBGL) : gl.getParameter(gl.RENDERER));
    out.vendor = String(dbg ? gl.getParameter(dbg.UNMASKED_VENDOR_WEBGL) : gl.getParameter(gl.VENDOR));
    out.maxTex = gl.getParameter(gl.MAX_TEXTURE_SIZE) | 0;
    var W = 1920, H = 1080;
    var fb = gl.createFramebuffer(); gl.bindFramebuffer(gl.FRAMEBUFFER, fb);
    var col = gl.createRenderbuffer(); gl.bindRenderbuffer(gl.RENDERBUFFER, col); gl.renderbufferStorage(gl.RENDERBUFFER, gl.RGBA8, W, H);
    gl.framebufferRenderbuffer(gl.FRAMEBUFFER, gl.COLOR_ATTACHMENT0, gl.RENDERBUFFER, col);
    var dep = gl.createRenderbuffer(); gl.bindRenderbuffer(gl.RENDERBUFFER, dep); gl.renderbufferStorage(gl.RENDERBUFFER, gl.DEPTH_COMPONENT24, W, H);
    gl.framebufferRenderbuffer(gl.FRAMEBUFFER, gl.DEPTH_ATTACHMENT, gl.RENDERBUFFER, dep);
    if(gl.checkFramebufferStatus(gl.FRAMEBUFFER) !== gl.FRAMEBUFFER_COMPLETE) { out.err = 'Không tạo được khung vẽ thử.'; done(); return; }
    gl.viewport(0, 0, W, H);
    // Khối cầu 64 x 32 (khoảng 4.000 tam giác)
    var SEG = 64, RING = 32, pos = [], nor = [], idx = [];
    for(var r = 0; r <= RING; r++){ var t = r / RING * Math.PI; for(var s = 0; s <= SEG; s++){ var p = s / SEG * Math.PI * 2;
      var x = Math.sin(t) * Math.cos(p), y = Math.cos(t), z = Math.sin(t) * Math.sin(p); pos.push(x, y, z); nor.push(x, y, z); } }
    for(var r2 = 0; r2 < RING; r2++) for(var s2 = 0; s2 < SEG; s2++){ var a = r2 * (SEG + 1) + s2, b = a + SEG + 1; idx.push(a, b, a + 1, b, b + 1, a + 1); }
    var triPer = idx.length / 3;
    function buf(type, data){ var bb = gl.createBuffer(); gl.bindBuffer(type, bb); gl.bufferData(type, data, gl.STATIC_DRAW); return bb; }
    var vs = '#version 300 es\nin vec3 p; in vec3 n; in vec4 o; uniform mat4 vp; out vec3 vn; out float vh;\n' +
             'void main(){ vec3 w = p * o.w + o.xyz; vn = n; vh = o.w; gl_Position = vp * vec4(w, 1.0); }';
    var fs = '#version 300 es\nprecision highp float; in vec3 vn; in float vh; out vec4 c;\n' +
             'void main(){ vec3 l = normalize(vec3(0.4, 0.8, 0.45)); float d = max(dot(normalize(vn), l), 0.0) * 0.8 + 0.2; c = vec4(vec3(0.55, 0.62, 0.7) * d + vh * 0.01, 1.0); }';
    function sh(t, s){ var o = gl.createShader(t); gl.shaderSource(o, s); gl.compileShader(o); if(!gl.getShaderParameter(o, gl.COMPILE_STATUS)) throw new Error(gl.getShaderInfoLog(o)); return o; }
    var pr = gl.createProgram(); gl.attachShader(pr, sh(gl.VERTEX_SHADER, vs)); gl.attachShader(pr, sh(gl.FRAGMENT_SHADER, fs)); gl.linkProgram(pr);
    if(!gl.getProgramParameter(pr, gl.LINK_STATUS)) throw new Error(gl.getProgramInfoLog(pr));
    gl.useProgram(pr);
    var vao = gl.createVertexArray(); gl.bindVertexArray(vao);
    buf(gl.ARRAY_BUFFER, new Float32Array(pos)); var lp = gl.getAttribLocation(pr, 'p'); gl.enableVertexAttribArray(lp); gl.vertexAttribPointer(lp, 3, gl.FLOAT, false, 0, 0);
    buf(gl.ARRAY_BUFFER, new Float32Array(nor)); var ln = gl.getAttribLocation(pr, 'n'); gl.enableVertexAttribArray(ln); gl.vertexAttribPointer(ln, 3, gl.FLOAT, false, 0, 0);
    buf(gl.ELEMENT_ARRAY_BUFFER, new Uint32Array(idx));
    var MAXI = 16384, inst = new Float32Array(MAXI * 4), seed = 7;
    function rnd(){ seed = (seed * 16807) % 2147483647; return seed / 2147483647; }
    for(var i = 0; i < MAXI; i++){ inst[i*4] = (rnd() - 0.5) * 60; inst[i*4+1] = (rnd() - 0.5) * 34; inst[i*4+2] = -20 - rnd() * 60; inst[i*4+3] = 0.6 + rnd() * 1.4; }
    buf(gl.ARRAY_BUFFER, inst); var lo = gl.getAttribLocation(pr, 'o'); gl.enableVertexAttribArray(lo); gl.vertexAttribPointer(lo, 4, gl.FLOAT, false, 0, 0); gl.vertexAttribDivisor(lo, 1);
    var f = 1 / Math.tan(Math.PI / 6), asp = W / H, nr = 0.5, fr = 200;
    var m = new Float32Array([f/asp,0,0,0, 0,f,0,0, 0,0,(fr+nr)/(nr-fr),-1, 0,0,2*fr*nr/(nr-fr),0]);
    gl.uniformMatrix4fv(gl.getUniformLocation(pr, 'vp'), false, m);
    gl.enable(gl.DEPTH_TEST); gl.enable(gl.CULL_FACE); gl.clearColor(1, 1, 1, 1);
    var px = new Uint8Array(4);
    function frame(n){ gl.clear(gl.COLOR_BUFFER_BIT | gl.DEPTH_BUFFER_BIT); gl.drawElementsInstanced(gl.TRIANGLES, idx.length, gl.UNSIGNED_INT, 0, n); gl.readPixels(0, 0, 1, 1, gl.RGBA, gl.UNSIGNED_BYTE, px); }
    var n = 64; frame(n); frame(n);
    // Tăng số khối tới khi 1 khung hình mất ít nhất 8 ms (đo chính xác hơn), tối đa 16.384 khối (khoảng 67 triệu tam giác).
    for(;;){ var t0 = performance.now(); frame(n); var dt = performance.now() - t0; if(dt >= 8 || n >= MAXI) break; n = Math.min(MAXI, n * 2); }
    var times = [], tEnd = performance.now() + 1800;
    for(var k = 0; k < 60 && performance.now() < tEnd; k++){ var a0 = performance.now(); frame(n); times.push(performance.now() - a0); }
    times.sort(function(x, y){ return x - y; });
    var med = times[Math.floor(times.length / 2)] || 0;
    out.n = n; out.tris = n * triPer; out.ms = med;
    out.mtps = med > 0 ? (n * triPer / 1e6) / (med / 1000) : 0;
    out.ok = med > 0 && gl.getError() === gl.NO_ERROR;
    if(!out.ok && !out.err) out.err = 'Card đồ họa báo lỗi khi vẽ thử.';
  } catch(e) { out.err = String(e && e.message || e); }
  done();
})();
</script></body></html>";

    /// <summary>
    /// Holds the fields parsed from the page's JSON message. The numeric fields stay 0 when they
    /// are missing or not numbers.
    /// </summary>
    public sealed class GpuResult
    {
        public bool Ok { get; set; }
        public string? Renderer { get; set; }
        public string? Vendor { get; set; }
        public int MaxTex { get; set; }
        public double MTrisPerSec { get; set; }   // triệu tam giác / giây (vẽ bình thường)
        public double FrameMs { get; set; }       // ms / khung hình (thấp = tốt)
        public string? Note { get; set; }         // lý do thất bại
    }

    /// <summary>
    /// Never throws for failures it catches. Early exits, the timeout, cancellation and exceptions
    /// all return r with Ok false and Note set.
    /// </summary>
    public static async Task<GpuResult> RunGpuAsync(CancellationToken ct)
    {
        var r = new GpuResult();
        // Declared outside the try, so the controller can be closed on every path, including the
        // early returns before it exists.
        CoreWebView2Controller? ctrl = null;
        try
        {
            var w = Application.Current?.MainWindow;
            if (w == null) { r.Note = "Chưa có cửa sổ chính."; return r; }
            var hwnd = new WindowInteropHelper(w).Handle;
            if (hwnd == IntPtr.Zero) { r.Note = "Cửa sổ chính chưa sẵn sàng."; return r; }
            // The controller gets the hidden window's handle as its parent. The 1920x1080 drawing
            // target lives inside the page, which is why the view itself is kept at 1x1 and
            // hidden.
            var env = await WebView2Warmup.GetEnvironmentAsync();
            ctrl = await env.CreateCoreWebView2ControllerAsync(hwnd);
            ctrl.Bounds = new Rectangle(0, 0, 1, 1);
            ctrl.IsVisible = false;
            var core = ctrl.CoreWebView2;
            // With RunContinuationsAsynchronously, the awaiting code does not run inline inside
            // the WebView2 event handler.
            var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Takes the first message. Later messages are ignored by TrySetResult. A message that
            // is not a string becomes "", which parses as {} and ends with the generic failure
            // note.
            core.WebMessageReceived += (_, e) => { try { tcs.TrySetResult(e.TryGetWebMessageAsString()); } catch { tcs.TrySetResult(""); } };
            core.NavigateToString(BenchHtml);
            // Cancelling completes the task as cancelled. Awaiting it on the following lines
            // throws TaskCanceledException, which is reported as the stop note.
            using var reg = ct.Register(() => tcs.TrySetCanceled());
            // A 30-second limit, for pages that never post a message.
            var done = await Task.WhenAny(tcs.Task, Task.Delay(30_000));
            if (done != tcs.Task) { r.Note = "Bài vẽ thử quá lâu (hơn 30 giây)."; return r; }
            var json = await tcs.Task;
            using var doc = JsonDocument.Parse(string.IsNullOrEmpty(json) ? "{}" : json);
            var root = doc.RootElement;
            r.Renderer = Str(root, "renderer");
            r.Vendor = Str(root, "vendor");
            r.MaxTex = root.TryGetProperty("maxTex", out var mt) && mt.ValueKind == JsonValueKind.Number ? mt.GetInt32() : 0;
            // mtps from the page is instances × 4096 triangles per sphere (64×32×2), in millions,
            // divided by the median frame time in seconds. For example, 1024 instances at 10 ms
            // gives 4.19 / 0.01 ≈ 419.
            r.MTrisPerSec = root.TryGetProperty("mtps", out var mp) && mp.ValueKind == JsonValueKind.Number ? System.Math.Round(mp.GetDouble()) : 0;
            r.FrameMs = root.TryGetProperty("ms", out var ms) && ms.ValueKind == JsonValueKind.Number ? System.Math.Round(ms.GetDouble(), 2) : 0;
            // Success needs the page's ok flag and a rounded rate above zero. A rate of 0.4 rounds
            // to 0, so it counts as a failure.
            r.Ok = root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True && r.MTrisPerSec > 0;
            if (!r.Ok) r.Note = Str(root, "err") ?? "Không đo được card đồ họa.";
        }
        catch (TaskCanceledException) { r.Note = "Đã dừng."; }
        catch (Exception ex) { r.Note = "Không đo được card đồ họa: " + ex.Message; }
        finally { try { ctrl?.Close(); } catch { } }
        // Any field set before a failure, such as Renderer, stays in the returned result.
        return r;
    }

    /// <summary>
    /// Returns null when the key is missing or its value is not a JSON string, which lets callers
    /// fall back with ??.
    /// </summary>
    private static string? Str(JsonElement r, string k) => r.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
