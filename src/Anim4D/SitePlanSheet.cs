using System.IO;
using System.Text.Json;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace GalvoFen.Anim4D;

/// <summary>
/// Xuất Tổng mặt bằng thi công (A1/A2/A3) ra PDF (ảnh PNG dán vào trang) hoặc PNG.
/// Việc VẼ chạy trong WebView: C# chỉ gọi bridge, đợi `planSheetStatus`, lấy PNG theo chunk base64,
/// rồi ghi QuestPDF.
/// </summary>
public static class SitePlanSheet
{
    private sealed class Status
    {
        public bool Busy { get; set; }
        public bool Done { get; set; }
        public string? Error { get; set; }
        public Info? Info { get; set; }
        public int Length { get; set; }
    }

    public sealed class Info
    {
        public int W { get; set; } // pixel bản vẽ
        public int H { get; set; }
        public int Scale { get; set; }
        public string? Paper { get; set; }
        public int Dpi { get; set; }
        public int Items { get; set; }
        public int Rows { get; set; }
        public int Warnings { get; set; }
        public int Cranes { get; set; }
    }

    /// <summary>Dựng rồi ghi file (.pdf hoặc .png theo đuôi). Trả Info hoặc lỗi.</summary>
    public static async Task<(Info? Info, string? Error)> ExportAsync(Dictionary<string, object?> opts, string path,
                                                                       Action<string>? progress)
    {
        var (bytes, info, err) = await RenderAsync(opts, progress);
        // Null bytes with no error is reported as an empty drawing.
        if (err != null || bytes == null) return (null, err ?? "Bản vẽ rỗng.");
        try
        {
            // Only a .pdf extension (any case) produces a PDF; every other extension writes the
            // raw PNG bytes.
            if (string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase))
                WritePdf([(bytes, info?.Paper ?? "A3")], path, null);
            else
                File.WriteAllBytes(path, bytes);
        }
        catch (Exception e) { return (null, "Không ghi được file (file đang mở ở phần mềm khác?): " + e.Message); }
        return (info, null);
    }

    /// <summary>Yêu cầu dựng + đợi dựng xong + kéo PNG về (KHÔNG ghi file) — dùng chung "In bản vẽ".</summary>
    public static async Task<(byte[]? Bytes, Info? Info, string? Error)> RenderAsync(Dictionary<string, object?> opts,
                                                                                     Action<string>? progress)
    {
        // A null reply means the 3D view could not answer the start call.
        var start = await SiteBridge.CallAsync("planSheetStart(" + JsonSerializer.Serialize(opts) + ")");
        if (start == null) return (null, null, "Vùng 3D chưa sẵn sàng (mở tab 3D View) hoặc bản GalvoFen chưa có phần bản vẽ mặt bằng.");
        try
        {
            using var d0 = JsonDocument.Parse(start);
            // Only an explicit ok:false aborts; an unreadable reply falls through to status
            // polling.
            if (d0.RootElement.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.False)
                return (null, null, d0.RootElement.TryGetProperty("reason", out var r) ? r.GetString() : "Không dựng được bản vẽ.");
        }
        catch { /* không đọc được thì để vòng status lấy */ }
        Status? st = null;
        var t0 = DateTime.Now;
        while (true)
        {
            // Polls every 300 ms; after more than 180 seconds of not done it gives up.
            await Task.Delay(300);
            var s = await SiteBridge.CallAsync("planSheetStatus()");
            if (s == null) return (null, null, "Vùng 3D không trả lời.");
            // Status is read with the document's JSON options so its property naming matches.
            try { st = JsonSerializer.Deserialize<Status>(s, SiteLayoutDoc.JsonOpts); } catch { st = null; }
            if (st == null) return (null, null, "Không đọc được trạng thái bản vẽ.");
            if (st.Done) break;
            int sec = (int)(DateTime.Now - t0).TotalSeconds;
            progress?.Invoke($"Đang dựng bản vẽ mặt bằng ({sec} giây)...");
            if (sec > 180) return (null, null, "Dựng bản vẽ quá lâu, thử khổ nhỏ hơn hoặc độ nét thấp hơn.");
        }
        if (!string.IsNullOrEmpty(st.Error)) return (null, null, st.Error);
        // Length counts base64 characters, not image bytes.
        if (st.Length <= 0) return (null, null, "Bản vẽ rỗng.");
        // Lấy PNG theo chunk 1M ký tự base64.
        var sb = new System.Text.StringBuilder(st.Length);
        const int chunk = 1 << 20;
        // Ceiling division: a length of 2,500,000 with 1,048,576-character chunks needs three
        // calls.
        for (int n = (st.Length + chunk - 1) / chunk, i = 0; i < n; i++)
        {
            progress?.Invoke($"Đang lấy ảnh bản vẽ ({i + 1}/{n})...");
            var c = await SiteBridge.CallAsync($"planSheetChunk({i},{chunk})");
            if (c == null) return (null, null, "Lấy ảnh bản vẽ bị ngắt.");
            try
            {
                // kết quả là chuỗi JSON bọc đoạn base64
                sb.Append(JsonSerializer.Deserialize<string>(c));
            }
            catch (Exception e) { return (null, null, "Ảnh bản vẽ hỏng: " + e.Message); }
        }
        // Not awaited: the drawing is already fetched, so releasing it on the WebView side does
        // not hold up the result.
        SiteBridge.CallAsync("planSheetClear()"); // giải phóng PNG phía WebView
        try { return (Convert.FromBase64String(sb.ToString()), st.Info, null); }
        catch (Exception e) { return (null, null, "Ảnh bản vẽ hỏng: " + e.Message); }
    }

    /// <summary>QuestPDF: mỗi trang là 1 PNG dán vào trang khổ A1/A2/A3 ngang.</summary>
    public static void WritePdf(IReadOnlyList<(byte[] Png, string Paper)> pages, string path, string? title)
    {
        // Sets the Community license only when none has been set.
        QuestPDF.Settings.License ??= LicenseType.Community;
        Document.Create(c =>
        {
            foreach (var (png, paper) in pages)
            {
                // Any paper other than A1 or A2, including null, falls back to A3.
                var size = paper switch { "A1" => PageSizes.A1, "A2" => PageSizes.A2, _ => PageSizes.A3 };
                c.Page(p =>
                {
                    p.Size(size.Landscape());
                    p.Margin(0);
                    p.PageColor(Colors.White);
                    // With zero margin, the image is scaled to fit the whole landscape page.
                    p.Content().Image(png).FitArea();
                });
            }
        }).WithMetadata(new DocumentMetadata
        {
            Title = string.IsNullOrWhiteSpace(title) ? "Tổng mặt bằng thi công" : title,
            Creator = "GalvoFen", Producer = "GalvoFen",
        }).GeneratePdf(path);
    }
}
