// Stand-in for the licence server, which can't be had here. It listens on this machine (the
// address LicenseService reads from GALVOFEN_LICENSE_SERVER) and refuses every activation: it
// signs nothing and issues no token.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace GalvoFen.Stubs.LicenseServer;

public sealed class LicenseServerStandIn : IDisposable
{
    private readonly HttpListener _listener = new();
    public string Prefix { get; }

    public LicenseServerStandIn(string prefix)
    {
        Prefix = prefix.EndsWith("/") ? prefix : prefix + "/";
        _listener.Prefixes.Add(Prefix);
    }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(LoopAsync);
    }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            string reason = Refusal(ctx.Request);
            var body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { error = reason }));
            ctx.Response.StatusCode = 403;
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(body);
            ctx.Response.Close();
        }
    }

    /// <summary>The reason given for refusing: a request without a key is malformed, any key is unknown.</summary>
    private static string Refusal(HttpListenerRequest req)
    {
        try
        {
            using var r = new StreamReader(req.InputStream, Encoding.UTF8);
            using var doc = JsonDocument.Parse(r.ReadToEnd());
            var key = doc.RootElement.TryGetProperty("key", out var k) ? k.GetString() : null;
            return string.IsNullOrWhiteSpace(key)
                ? "Yêu cầu kích hoạt thiếu license key."
                : "License key không hợp lệ hoặc đã bị thu hồi.";
        }
        catch (JsonException) { return "Yêu cầu kích hoạt không hợp lệ."; }
    }

    public void Dispose()
    {
        try { _listener.Stop(); _listener.Close(); } catch (ObjectDisposedException) { }
    }
}
