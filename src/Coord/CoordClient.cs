using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Threading.Tasks;

namespace GalvoFen.Coord
{
    /// <summary>
    /// Cầu gọi các hàm coord của viewer qua CoreWebView2.ExecuteScriptAsync.
    /// Mọi lỗi đều trả về null hoặc một kết quả có Reason.
    /// </summary>
    public static class CoordBridge
    {
        private static Microsoft.Web.WebView2.Core.CoreWebView2? Core
        {
            get { try { return Views.IfcViewerPanel.Current?.Viewer?.CoreWebView2; } catch { return null; } }
        }

        /// <summary>Chạy một biểu thức JS — trả JSON chuỗi, hoặc null nếu viewer chưa sẵn.</summary>
        public static async Task<string?> EvalAsync(string script)
        {
            // A null core covers both "no viewer panel" and "WebView2 not initialized yet".
            var core = Core;
            if (core == null) return null;
            try
            {
                var r = await core.ExecuteScriptAsync(script);
                // The yield returns control before the caller continues, which lets the UI process
                // queued work first.
                await Task.Yield();
                // ExecuteScriptAsync returns JSON text, so a JS null or undefined arrives as the
                // string "null" and is mapped to null.
                return string.IsNullOrEmpty(r) || r == "null" ? null : r;
            }
            catch (Exception ex) { _ = ex; return null; }   // viewer còn nạp / đã đóng = không có gì để trả
        }

        /// <summary>Gọi một hàm ở window.bim4d.coord — trả thẳng giá trị trả về của hàm.</summary>
        public static Task<string?> CallAsync(string call) =>
            EvalAsync("(window.bim4d && window.bim4d.coord) ? window.bim4d.coord." + call + " : null");

        /// <summary>
        /// Arguments are built as JSON literals, so ids and kinds containing quotes cannot break
        /// the script text.
        /// </summary>
        public static string Js(object o) => JsonSerializer.Serialize(o, CoordFrameDoc.JsonOpts);

        public static async Task<CoordViewerInfo?> InfoAsync()
        {
            var r = await CallAsync("info()");
            if (r == null) return null;
            try { return JsonSerializer.Deserialize<CoordViewerInfo>(r, CoordFrameDoc.JsonOpts); }
            catch { return null; }
        }

        public static async Task<CoordSolveResult> SuggestAsync(string modelId, string kind)
        {
            var r = await CallAsync("suggest(" + Js(modelId) + "," + Js(kind) + ")");
            return Parse(r);
        }

        public static async Task<CoordSolveResult> SolveAsync(object query)
        {
            var r = await CallAsync("solve(" + Js(query) + ")");
            return Parse(r);
        }

        /// <summary>Mở chế độ chọn điểm; viewer sẽ bắn coordPicked (và coordPickEnd khi hết).</summary>
        public static Task PickAsync(string label, string tag, bool once) =>
            CallAsync("pick(" + Js(new { label, tag, once, altPoint = true }) + ")");

        public static Task StopPickAsync() => CallAsync("stopPick()");
        public static Task ClearMarkersAsync() => CallAsync("clearMarkers()");

        private static CoordSolveResult Parse(string? r)
        {
            // A null reply always gives Ok false with a reason, so callers can show Reason without
            // checking the reply for null.
            if (r == null) return new CoordSolveResult { Ok = false, Reason = "3D View chưa sẵn sàng." };
            try
            {
                // A JSON null reply also fails, because Ok defaults to false.
                return JsonSerializer.Deserialize<CoordSolveResult>(r, CoordFrameDoc.JsonOpts)
                    ?? new CoordSolveResult { Reason = "Không đọc được kết quả." };
            }
            catch (Exception ex) { return new CoordSolveResult { Ok = false, Reason = "Không đọc được kết quả: " + ex.Message }; }
        }

        // Số gửi vào JS phải là invariant.
        public static string N(double v) => (double.IsFinite(v) ? v : 0).ToString("R", CultureInfo.InvariantCulture);
    }

    public sealed class CoordSolveResult
    {
        public bool Ok { get; set; }
        public string? Reason { get; set; }
        public string? Warn { get; set; }
        public CoordPlacement? Placement { get; set; }   // từ suggest()
        public CoordGeo? Geo { get; set; }               // từ solve()
        public CoordSolveReport? Report { get; set; }    // từ solve()
        public CoordGridInfo? Grid { get; set; }         // lưới toạ độ hiện tại của mô hình
        public string? RefName { get; set; }
        public bool RefIsMain { get; set; }
    }

    public sealed class CoordSolveReport
    {
        public double LenModel { get; set; }
        public double LenTarget { get; set; }
        public double Diff { get; set; }
        public double Rot { get; set; }
        public double Move { get; set; }
        public bool Warn { get; set; }
        public double Turn { get; set; }
        public double Spread { get; set; }
    }

    /// <summary>Kết quả của coord.info() ở viewer.</summary>
    public sealed class CoordViewerInfo
    {
        public double[]? Origin { get; set; }            // gốc, mét
        public string? Ref { get; set; }                 // nguồn đặt gốc
        public CoordGeo? Geo { get; set; }               // hệ toạ độ quốc gia của dự án
        public List<CoordViewerModel> Models { get; set; } = new();
    }

    public sealed class CoordViewerModel
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public CoordGeo? Crs { get; set; }
        public CoordPlacement? Placement { get; set; }
        public bool Saved { get; set; }
        public int Strays { get; set; }
        public CoordGridInfo? Grid { get; set; }         // lưới toạ độ của mô hình
        public List<string>? GridNames { get; set; }
    }
}
