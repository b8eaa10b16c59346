/*
 * Checks the license service: validation of contact fields, an activation refused by a local test
 * server, and rejection of a license file cached on disk. Each test instance gets its own
 * temporary license folder, which Dispose removes. The service is built over that folder with a
 * fixed machine fingerprint, so activation state and the saved contact info live there.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using GalvoFen.License;
using GalvoFen.Stubs.LicenseServer;
using Xunit;

namespace GalvoFen.Tests.Shell;

public class LicenseServiceTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "gf-lic-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // The folder exists only if a test wrote to it, so a missing one is ignored.
        try { Directory.Delete(_dir, true); } catch (DirectoryNotFoundException) { }
    }

    private static LicenseContactInfo Contact() => new()
    { CompanyName = "Cty A", ContactName = "An", Email = "an@example.com", Phone = "0900 000 000" };

    [Theory]
    [InlineData("an@example.com", true)]
    [InlineData("an@example", false)]
    [InlineData("an @example.com", false)]
    public void Email_check(string email, bool ok) => Assert.Equal(ok, ContactInfoValidator.IsValidEmail(email));

    [Theory]
    [InlineData("090-000-0000", true)]   // 10 digits once separators go
    [InlineData("09000000", false)]      // 8 digits
    [InlineData("+84 900 000 0000", false)] // 12 digits
    public void Phone_check_counts_digits(string phone, bool ok) => Assert.Equal(ok, ContactInfoValidator.IsValidPhone(phone));

    [Fact]
    public async Task Activation_refused_by_server_leaves_machine_unactivated()
    {
        // Binding port 0 lets the OS pick a free port, and the listener is stopped at once so the
        // server can take that port.
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        using var server = new LicenseServerStandIn($"http://localhost:{port}/");
        server.Start();
        // The service gets the server's prefix as its endpoint and FP-THIS as this machine's
        // fingerprint.
        var svc = new LicenseService(_dir, server.Prefix, "FP-THIS");

        var r = await svc.ActivateAsync("ABCD-EFGH", Contact());

        Assert.False(r.Success);
        Assert.True(svc.NeedsActivation);
        Assert.Equal("License key không hợp lệ hoặc đã bị thu hồi.", svc.LastError);
        // A refused activation writes no license.json, yet the contact details entered are still
        // saved and can be loaded back.
        Assert.False(File.Exists(Path.Combine(_dir, "license.json")));
        Assert.Equal("an@example.com", svc.LoadSavedContactInfo()?.Email);
    }

    [Theory]
    [InlineData("FP-OTHER", "thuộc máy khác")]
    [InlineData("FP-THIS", "Chữ ký")]
    public void Cached_envelope_is_not_accepted(string cachedFor, string reason)
    {
        // The payload claims an internal, full, active license with a feature, valid for 30 more
        // days, so only the envelope checks can reject it.
        var payload = new LicenseTokenPayload
        {
            Role = "internal", Tier = "full", Status = "active", MachineFingerprint = cachedFor,
            Features = { "local_price_update" }, CacheValidUntilUtc = DateTime.UtcNow.AddDays(30),
        };
        var env = new LicenseTokenEnvelope
        {
            Payload = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(payload)),
            Signature = Convert.ToBase64String(new byte[64]), CachedForFingerprint = cachedFor,
        };
        Directory.CreateDirectory(_dir);
        File.WriteAllText(Path.Combine(_dir, "license.json"), JsonSerializer.Serialize(env));

        // The cached file is read when the service is constructed, before any other call. With
        // FP-OTHER it is refused as belonging to another machine; with FP-THIS it fails on the
        // signature.
        var svc = new LicenseService(_dir, "http://localhost:1/", "FP-THIS");

        Assert.True(svc.NeedsActivation);
        Assert.False(svc.IsInternal);
        // A refused cache grants neither the internal role nor its features.
        Assert.False(svc.HasFeature("local_price_update"));
        Assert.Contains(reason, svc.LastError);
    }
}
