using System.Globalization;
using System.Text.Json;
using GalvoFen.Views;
using Microsoft.Web.WebView2.Core;

namespace GalvoFen.Anim4D;

/// <summary>
/// Cầu từ .NET vào "module Site" trong viewer JS, chạy trên cùng CoreWebView2 với Anim.
/// Mọi lệnh đều thực thi ở JS (window.bim4d.anim.site). .NET chỉ gọi qua đây và nhận lại JSON.
/// </summary>
public static class SiteBridge
{
    private static CoreWebView2? Core
    {
        // Reading CoreWebView2 can throw when the control is being torn down or has no core yet;
        // every failure here counts as "no viewer", so callers just get null.
        get { try { return IfcViewerPanel.Current?.Viewer?.CoreWebView2; } catch { return null; } }
    }

    /// <summary>Chạy JS trên trang. Trả null khi lỗi (trang đổi hoặc chưa sẵn sàng) hoặc khi giá trị là null.</summary>
    public static async Task<string?> EvalAsync(string script)
    {
        var c = Core;
        if (c == null) return null;
        try
        {
            // ExecuteScriptAsync returns the script result as JSON text, so a JS null or undefined
            // arrives as the string "null" and is mapped to a C# null below.
            var r = await c.ExecuteScriptAsync(script);
            // Resumes the caller in a later turn rather than inline inside the WebView2
            // completion.
            await Task.Yield();
            return string.IsNullOrEmpty(r) || r == "null" ? null : r;
        }
        catch (Exception) { return null; }
    }

    /// <summary>Gọi nhanh module. Trả JSON, hoặc null khi module chưa nạp.</summary>
    public static Task<string?> CallAsync(string call)
        => EvalAsync($"(window.bim4d && window.bim4d.anim && window.bim4d.anim.site) ? window.bim4d.anim.site.{call} : null");

    /// <summary>Đợi runtime viewer sẵn sàng.</summary>
    public static async Task<bool> IsReadyAsync()
    {
        // Waiting for the scene is best effort; any failure is ignored and readiness is decided by
        // the module check alone.
        try { await AnimationService.Instance.IsSceneReadyAsync(); } catch { }
        return await EvalAsync("!!(window.bim4d && window.bim4d.anim && window.bim4d.anim.site)") == "true";
    }

    /// <summary>Số → JS/JSON hợp lệ. NaN/∞ được thay bằng 0.</summary>
    public static string N(double v) => (double.IsFinite(v) ? v : 0).ToString("R", CultureInfo.InvariantCulture);

    /// <summary>
    /// Serializing gives a quoted, escaped JS string literal, or the literal null for a null id, so
    /// ids can be spliced into script text.
    /// </summary>
    public static string Js(string? s) => JsonSerializer.Serialize(s);

    // ---- lệnh điều khiển --------------------------------------------------------------

    public static Task EditAsync(bool on) => CallAsync($"edit({(on ? "true" : "false")})");
    public static Task SelectAsync(string? id) => CallAsync($"select({Js(id)})");
    /// <summary>Bay camera tới máy được chọn.</summary>
    public static async Task<bool> FocusAsync(string id) => await CallAsync($"focus({Js(id)})") == "true";
    /// <summary>Chế độ gizmo (xoay/dời). Truyền "" để tắt.</summary>
    public static Task GizmoAsync(string mode) => CallAsync($"gizmo({Js(mode ?? "")})");
    public static Task SnapAsync(double step, double angle) => CallAsync($"snap({N(step)},{N(angle)})");
    public static Task RingsAsync(bool on) => CallAsync($"rings({(on ? "true" : "false")})");
    public static Task PreviewAsync(string? id, int? idx) =>
        CallAsync($"preview({Js(id)},{(idx.HasValue ? idx.Value.ToString(CultureInfo.InvariantCulture) : "null")})");
    /// <summary>Quay theo chiều dấu của sign.</summary>
    public static Task RotateAsync(int sign) => CallAsync($"rotate({(sign >= 0 ? "1" : "-1")})");
    public static Task CancelAsync() => CallAsync("cancel()");

    // ---- thước đo ----------------------------------------------------------------------

    public static Task MeasureAsync() => CallAsync("measure()");
    /// <summary>Xoá điểm và thước đo đang có.</summary>
    public static Task ClearMeasureAsync() => CallAsync("clearMeasure()");

    // ---- rải / trồng cây ---------------------------------------------------------------

    /// <summary>Rải một mục (lib) lên mặt đất.</summary>
    public static async Task<(bool Ok, string? Reason)> PlaceAsync(string lib, double yaw = 0,
        Dictionary<string, double> pose = null, string name = null, string copyOf = null)
    {
        var wanted = new List<string> { lib };
        var missing = new List<string>();
        var libsJson = AnimSceneStore.BuildLibsJson(wanted, missing);
        // Fails the whole placement if the single requested item is absent, before anything is
        // sent to JS.
        if (missing.Count > 0) return (false, $"Không còn mục \"{lib}\" trong thư viện Anim.");
        var opts = JsonSerializer.Serialize(new { lib, yaw = double.IsFinite(yaw) ? yaw : 0, pose, name, copyOf });
        return ParseOk(await CallAsync($"place({opts},{libsJson})"), "Vùng 3D chưa sẵn sàng.");
    }

    /// <summary>Rải nhiều loài trong một lần. randYaw: xoay ngẫu nhiên từng cây. hVar: độ lệch chiều
    /// cao ngẫu nhiên (0 = tắt).</summary>
    public static async Task<(bool Ok, string? Reason)> PlaceStampAsync(IReadOnlyList<string> libIds, bool randYaw, double hVar)
    {
        var missing = new List<string>();
        var libsJson = AnimSceneStore.BuildLibsJson(libIds, missing);
        // Missing species are dropped instead of failing; the first remaining one becomes the
        // primary lib, e.g. [a, b, c] with b missing gives lib = a, libs = [a, c].
        var use = libIds.Where(id => !missing.Contains(id)).ToList();
        if (use.Count == 0)
            return (false, "Các loài đã chọn không còn trong thư viện Anim.");
        var opts = JsonSerializer.Serialize(new { lib = use[0], yaw = 0, multi = true,
            rand = new { libs = use, yaw = randYaw, hVar = double.IsFinite(hVar) ? hVar : 0.0 } });
        return ParseOk(await CallAsync($"place({opts},{libsJson})"), "Vùng 3D chưa sẵn sàng.");
    }

    /// <summary>Bắt đầu phiên trồng cây.</summary>
    public static async Task<(bool Ok, string? Reason)> PlantAsync(Dictionary<string, object?> opts)
    {
        // "libs" counts only when it holds an IEnumerable<string>; any other value is treated as
        // no libraries.
        var libs = opts.TryGetValue("libs", out var l) && l is IEnumerable<string> ls ? ls.ToList() : new List<string>();
        var missing = new List<string>();
        var libsJson = AnimSceneStore.BuildLibsJson(libs, missing);
        // Rewrites the caller's dictionary in place, so the caller sees the filtered list
        // afterwards.
        if (missing.Count > 0) opts["libs"] = libs.Where(id => !missing.Contains(id)).ToArray();
        return ParseOk(await CallAsync($"plant({JsonSerializer.Serialize(opts)},{libsJson})"),
            "Vùng 3D chưa sẵn sàng.");
    }

    /// <summary>Đổi thông số của phiên đang mở. reseed: gieo lại vị trí.</summary>
    public static async Task PlantUpdateAsync(Dictionary<string, object?> opts, bool reseed = false)
    {
        var libs = opts.TryGetValue("libs", out var l) && l is IEnumerable<string> ls ? ls.ToList() : new List<string>();
        // Passing null means missing ids are not collected here; with no libs an empty object is
        // sent.
        var libsJson = libs.Count > 0 ? AnimSceneStore.BuildLibsJson(libs, null) : "{}";
        // Copies the options so the "reseed" flag is never written back into the caller's
        // dictionary.
        var o = new Dictionary<string, object?>(opts);
        if (reseed) o["reseed"] = true;
        // The library table is merged into the options under __libs because plantUpdate takes a
        // single argument; the wrapper returns true only so the result is not null.
        await EvalAsync($"(function(){{var s=window.bim4d&&window.bim4d.anim&&window.bim4d.anim.site;if(!s)return null;s.plantUpdate(Object.assign({JsonSerializer.Serialize(o)},{{__libs:{libsJson}}}));return true;}})()");
    }

    public static async Task<(bool Ok, string? Reason)> PlantFinishAsync()
        => ParseOk(await CallAsync("plantFinish()"), "Vùng 3D chưa sẵn sàng.");

    public static Task PlantBackAsync() => CallAsync("plantBack()");

    /// <summary>Chốt phiên trồng cây. Trả null khi module chưa sẵn sàng hoặc lỗi JSON.</summary>
    public static async Task<SitePlantCommit?> PlantCommitAsync()
    {
        var r = await CallAsync("plantCommit()");
        if (string.IsNullOrEmpty(r)) return null;
        try { return JsonSerializer.Deserialize<SitePlantCommit>(r, SiteLayoutDoc.JsonOpts); }
        catch (Exception) { return null; }
    }

    /// <summary>Bắt đầu di chuyển bề mặt có sẵn theo id.</summary>
    public static async Task<(bool Ok, string? Reason)> MoveSurfaceAsync(string id)
        => ParseOk(await CallAsync($"moveSurface({Js(id)})"), "Vùng 3D chưa sẵn sàng.");

    /// <summary>Chọn cạnh trên 3D.</summary>
    public static async Task<(bool Ok, string? Reason)> PickEdgeAsync()
        => ParseOk(await CallAsync("pickEdge()"), "Vùng 3D chưa sẵn sàng.");

    /// <summary>Kiểm tra va chạm giữa máy và công trình. Trả null khi module chưa sẵn sàng hoặc lỗi JSON.</summary>
    public static async Task<SiteCheckResult?> CheckAsync()
    {
        var r = await CallAsync("check()");
        if (string.IsNullOrEmpty(r)) return null;
        try { return JsonSerializer.Deserialize<SiteCheckResult>(r, SiteLayoutDoc.JsonOpts); }
        catch (Exception) { return null; }
    }

    /// <summary>Kiểm tra theo thời gian. Trả null khi không có kết quả hoặc module/JSON lỗi.</summary>
    public static async Task<SiteTimelineResult?> CheckTimelineAsync()
    {
        var r = await CallAsync("checkTimeline()");
        // The extra "null" check is redundant with EvalAsync but keeps this method correct on its
        // own.
        if (string.IsNullOrEmpty(r) || r == "null") return null;
        try { return JsonSerializer.Deserialize<SiteTimelineResult>(r, SiteLayoutDoc.JsonOpts); }
        catch (Exception) { return null; }
    }

    /// <summary>Nhận {ok, reason?} hoặc giá trị logic trơn.</summary>
    internal static (bool Ok, string? Reason) ParseOk(string? r, string whenNull)
    {
        // Null means the module was not loaded or the script failed, so the caller's fallback text
        // becomes the reason.
        if (r == null) return (false, whenNull);
        try
        {
            using var doc = JsonDocument.Parse(r);
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object)
            {
                // Only a JSON true counts as success; a missing "ok", a string "true" or a number
                // all give false.
                bool ok = root.TryGetProperty("ok", out var o) && o.ValueKind == JsonValueKind.True;
                string? reason = root.TryGetProperty("reason", out var rr) && rr.ValueKind == JsonValueKind.String ? rr.GetString() : null;
                return (ok, reason);
            }
            // A bare value (true/false or anything else) is read as a plain boolean; any non-true
            // value gives false with no reason.
            return (root.ValueKind == JsonValueKind.True, null);
        }
        catch { return (false, whenNull); }
    }
}

// ---- Kết quả kiểm tra ----

/// <summary>Kết quả <c>check</c> của module Site.</summary>
public sealed class SiteCheckResult
{
    /// <summary>
    /// All result classes are filled from the module's JSON through SiteLayoutDoc.JsonOpts;
    /// nullable members may be absent from that JSON.
    /// </summary>
    public int Days { get; set; }
    public Dictionary<string, SiteCheckItem> Items { get; set; } = new();
    public List<SiteCheckWarning> Warnings { get; set; } = new();
}

public sealed class SiteCheckItem
{
    public string? Name { get; set; }
    public double[]? Size { get; set; }
    public double? Top { get; set; }
    public double? Bottom { get; set; }
    public string? Kind { get; set; }
    public double? Reach { get; set; }
    public double? Inner { get; set; }
    public double? Tail { get; set; }
    public double? Sweep { get; set; }
    public double[]? Center { get; set; }
    public double? Height { get; set; }
    public double? Low { get; set; }
    public SiteHoistInfo? Hoist { get; set; }
}

public sealed class SiteHoistInfo
{
    public int Cages { get; set; }
    public double Low { get; set; }
    public double High { get; set; }
    public double? Top { get; set; }
    public int Doors { get; set; }
}

public sealed class SiteCheckWarning
{
    public string? A { get; set; }
    public string? B { get; set; }
    public string? Kind { get; set; }
    public double D { get; set; }
    public double Need { get; set; }
    public double Dh { get; set; }
    public double? From { get; set; }
    public double? To { get; set; }
    /// <summary>
    /// Defaults to empty so a warning without text never yields a null Text.
    /// </summary>
    public string Text { get; set; } = "";
}

/// <summary>Kết quả <c>checkTimeline</c> của module Site.</summary>
public sealed class SiteTimelineResult
{
    public int Days { get; set; }
    public List<SiteCheckWarning> Warnings { get; set; } = new();
}
