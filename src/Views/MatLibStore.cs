/*
 * Keeps a material library on disk, one folder per id under Dir holding a mat.json wrapper and
 * image files, and answers four WebView2 message types. OnMessage dispatches to List, Put or Del,
 * turns any exception into an ok=false reply, and tags every reply with the op and the page's
 * request number before ReplyAsync posts it back as script. Put and Del share one lock, while List
 * reads without it. Materials go through MatSchemaV2.Read both before writing and while listing,
 * so entries it rejects are neither stored nor listed.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Text.Unicode;
using Microsoft.Web.WebView2.Core;
using GalvoFen.Plan;
using GalvoFen.Services;

namespace GalvoFen.Views;

internal static class MatLibStore
{
    public const string Folder = "matlib";
    private const string Schema = "innomatlib/2";
    /// <summary>
    /// Ids are "u" plus 3 to 40 lowercase letters or digits; ids that fail are rejected or skipped
    /// before any path is built from them.
    /// </summary>
    private static readonly Regex SafeId = new("^u[0-9a-z]{3,40}$", RegexOptions.Compiled);
    private static readonly Regex SafeRole = new("^[a-z]{2,10}$", RegexOptions.Compiled);
    private static readonly Regex DataUrl = new("^data:image/(png|jpeg|jpg|webp);base64,", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly object _lock = new();

    public static string Dir => TestDir ?? Path.Combine(ViewerAssetsService.GetRuntimeViewerDir(), Folder);
    internal static string? TestDir;

    internal static bool Handles(string type) =>
        type is "matLibHello" or "matLibList" or "matLibPut" or "matLibDel";

    internal static void OnMessage(string type, JsonElement r, CoreWebView2? core)
    {
        // The request number is kept as raw JSON text so it is echoed back unchanged, e.g. 17 or
        // 3.5; a missing or non-numeric value echoes as 0.
        var req = r.TryGetProperty("req", out var rq) && rq.ValueKind == JsonValueKind.Number ? rq.GetRawText() : "0";
        JsonObject reply;
        try
        {
            reply = type switch
            {
                "matLibHello" => new JsonObject { ["ok"] = true, ["base"] = "matlib/" },
                "matLibList" => new JsonObject { ["ok"] = true, ["items"] = List() },
                "matLibPut" => Put(r),
                "matLibDel" => Del(r),
                _ => new JsonObject { ["ok"] = false },
            };
        }
        catch (Exception ex) { reply = new JsonObject { ["ok"] = false, ["error"] = ex.Message }; }
        // op and req are added after the switch so error replies carry them too, letting the page
        // match each reply to its request.
        reply["op"] = type;
        reply["req"] = JsonNode.Parse(req);
        _ = ReplyAsync(core, reply);
    }

    private static async Task ReplyAsync(CoreWebView2? core, JsonObject reply)
    {
        if (core is null) return;
        try
        {
            // The reply object is inlined as a JS literal and handed to the page's reply function
            // only if that function exists.
            await core.ExecuteScriptAsync(
                "(function(){ var L = window.BeltarixMatLib; if (L && L.reply) L.reply(" + reply.ToJsonString() + "); })()");
        }
        catch (Exception) { /* dev window closed */ }
    }

    internal static JsonArray List()
    {
        var arr = new JsonArray();
        if (!Directory.Exists(Dir)) return arr;
        foreach (var d in Directory.EnumerateDirectories(Dir).OrderBy(x => x, StringComparer.Ordinal))
        {
            var id = Path.GetFileName(d);
            var fp = Path.Combine(d, "mat.json");
            if (!SafeId.IsMatch(id) || !File.Exists(fp)) continue;
            try
            {
                var o = JsonNode.Parse(File.ReadAllText(fp, Encoding.UTF8)) as JsonObject;
                // Entries whose m object is missing or fails MatSchemaV2.Read are left out rather
                // than reported.
                if (o?["m"] is not JsonObject m || MatSchemaV2.Read(m) is null) continue;
                var imgs = new JsonObject();
                if (o?["imgs"] is JsonObject io)
                    foreach (var kv in io)
                    {
                        var f = kv.Value?.GetValue<string>() ?? "";
                        var p = Path.Combine(d, f);
                        // The ?v= suffix is the file's last write time in hex ticks, so a
                        // rewritten image gets a different URL.
                        if (f.Length > 0 && !f.Contains("..") && File.Exists(p))
                            imgs[kv.Key] = "matlib/" + id + "/" + f + "?v=" + File.GetLastWriteTimeUtc(p).Ticks.ToString("x");
                    }
                arr.Add(new JsonObject { ["id"] = id, ["t"] = o?["t"]?.DeepClone(), ["m"] = m.DeepClone(), ["imgs"] = imgs });
            }
            catch (Exception) { /* corrupt material must not break the list */ }
        }
        return arr;
    }

    private static JsonObject Put(JsonElement r)
    {
        var id = r.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.String ? idEl.GetString() ?? "" : "";
        if (!SafeId.IsMatch(id)) return new JsonObject { ["ok"] = false, ["error"] = "mã không hợp lệ" };
        if (!r.TryGetProperty("m", out var mEl) || mEl.ValueKind != JsonValueKind.Object)
            return new JsonObject { ["ok"] = false, ["error"] = "thiếu vật liệu" };
        var m = JsonNode.Parse(mEl.GetRawText()) as JsonObject;
        if (m is null || MatSchemaV2.Read(m) is null)
            return new JsonObject { ["ok"] = false, ["error"] = "vật liệu không đúng định dạng" };
        // The lock serializes Put and Del within this process so their folder and file changes
        // don't interleave.
        lock (_lock)
        {
            var dir = Path.Combine(Dir, id);
            Directory.CreateDirectory(dir);
            var imgs = new JsonObject();
            if (r.TryGetProperty("imgs", out var ie) && ie.ValueKind == JsonValueKind.Object)
                foreach (var p in ie.EnumerateObject())
                {
                    var u = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() ?? "" : "";
                    // Keys must read "u:<id>:<role>" and the role is what follows the prefix, e.g.
                    // id "uab12" with key "u:uab12:base" skips 5+3 characters and gives "base";
                    // keys for another id give an empty role and are dropped.
                    var cut = p.Name.StartsWith("u:" + id + ":", StringComparison.Ordinal) ? p.Name[(id.Length + 3)..] : "";
                    var dm = DataUrl.Match(u);
                    if (!dm.Success || !SafeRole.IsMatch(cut)) continue;
                    var ext = dm.Groups[1].Value.ToLowerInvariant() is "jpeg" ? "jpg" : dm.Groups[1].Value.ToLowerInvariant();
                    // Files with this role under any extension are removed first, so a png
                    // replacing a jpg leaves only one file.
                    foreach (var old in Directory.EnumerateFiles(dir, cut + ".*")) File.Delete(old);
                    var file = cut + "." + ext;
                    // Invalid base64 throws here, and OnMessage turns that into an ok=false reply
                    // carrying the exception message.
                    File.WriteAllBytes(Path.Combine(dir, file), Convert.FromBase64String(u[dm.Length..]));
                    imgs[p.Name] = file;
                }
            // The client's timestamp is kept when it is an integral number; otherwise the current
            // Unix time in milliseconds is used.
            var t = r.TryGetProperty("t", out var te) && te.ValueKind == JsonValueKind.Number && te.TryGetInt64(out var tl)
                ? tl : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // imgs names only the images sent in this request, and List resolves only files named
            // in this map.
            var wrap = new JsonObject { ["v"] = Schema, ["id"] = id, ["t"] = t, ["m"] = m, ["imgs"] = imgs };
            var fp = Path.Combine(dir, "mat.json");
            var tmp = Path.Combine(dir, "mat.json.tmp");
            // Writing a temporary file and moving it over mat.json replaces the wrapper by a
            // rename instead of rewriting it in place.
            File.WriteAllText(tmp, wrap.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
            File.Move(tmp, fp, overwrite: true);
        }
        // The stored entry is read back through List, so ok is false if the written material would
        // not be listed.
        var row = List().OfType<JsonObject>().FirstOrDefault(x => (string?)x["id"] == id);
        return new JsonObject { ["ok"] = row != null, ["item"] = row?.DeepClone() };
    }

    private static JsonObject Del(JsonElement r)
    {
        var id = r.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.String ? idEl.GetString() ?? "" : "";
        if (!SafeId.IsMatch(id)) return new JsonObject { ["ok"] = false };
        lock (_lock)
        {
            var dir = Path.Combine(Dir, id);
            // A missing folder still counts as success, so deleting twice returns ok both times.
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        }
        return new JsonObject { ["ok"] = true, ["id"] = id };
    }
}
