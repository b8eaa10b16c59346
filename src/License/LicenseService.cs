using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace GalvoFen.License
{
    /// <summary>
    /// Licence state of this machine. A licence is a token signed by the licence server and cached
    /// as a <see cref="LicenseTokenEnvelope"/> under LocalAppData\GalvoFen. It counts only when the
    /// envelope was cached for this machine's fingerprint, its signature verifies with the server's
    /// public key, the payload names this machine, its status is active and neither the cache nor
    /// the licence has run out. Activation sends the key and contact details to the server
    /// (address: environment variable GALVOFEN_LICENSE_SERVER, default this machine).
    /// </summary>
    public sealed class LicenseService
    {
        public const string ServerSetting = "GALVOFEN_LICENSE_SERVER";
        private const string DefaultServer = "http://localhost:47615/";

        /// <summary>
        /// SubjectPublicKeyInfo (DER) of the server's signing key. The key belongs to the licence
        /// server and is not shipped in this tree, so no envelope verifies here.
        /// </summary>
        private static readonly byte[]? ServerPublicKey = null;

        private static LicenseService? _current;
        public static LicenseService Current => _current ??= new LicenseService(DefaultDir(), ServerUrl(), MachineFingerprint());

        private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
        private readonly string _dir;
        private readonly string _server;
        private readonly string _fingerprint;
        private LicenseTokenPayload? _payload;

        internal LicenseService(string dir, string server, string fingerprint)
        {
            _dir = dir;
            _server = server.EndsWith("/") ? server : server + "/";
            _fingerprint = fingerprint;
            Reload();
        }

        private string TokenPath => Path.Combine(_dir, "license.json");
        private string ContactPath => Path.Combine(_dir, "license-contact.json");

        public bool NeedsActivation => _payload == null;
        public string? LastError { get; private set; }
        public bool IsInternal => _payload?.Role == "internal";
        public string Tier => _payload?.Tier ?? "";
        public DateTime? CacheValidUntilUtc => _payload?.CacheValidUntilUtc;
        public DateTime? LicenseExpiresUtc => _payload?.LicenseExpiresUtc;

        public bool HasFeature(string feature) =>
            _payload != null && _payload.Features.Contains(feature, StringComparer.OrdinalIgnoreCase);

        private static string DefaultDir() => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalvoFen");

        private static string ServerUrl()
        {
            var s = Environment.GetEnvironmentVariable(ServerSetting);
            return string.IsNullOrWhiteSpace(s) ? DefaultServer : s.Trim();
        }

        /// <summary>Hash of machine name, user, OS and processor count: stable on one machine, different elsewhere.</summary>
        internal static string MachineFingerprint()
        {
            var raw = string.Join("|", Environment.MachineName, Environment.UserDomainName,
                Environment.OSVersion.VersionString, Environment.ProcessorCount);
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));
        }

        /// <summary>Reads the cached envelope and accepts it only if it passes every check.</summary>
        private void Reload()
        {
            _payload = null;
            try
            {
                if (!File.Exists(TokenPath)) return;
                var env = JsonSerializer.Deserialize<LicenseTokenEnvelope>(File.ReadAllText(TokenPath), Json);
                var (payload, error) = Check(env);
                _payload = payload;
                LastError = error;
            }
            catch (Exception ex)
            {
                LastError = "Không đọc được license đã lưu: " + ex.Message;
            }
        }

        /// <summary>Returns the payload when the envelope is valid for this machine now, else the reason it is not.</summary>
        internal (LicenseTokenPayload? Payload, string? Error) Check(LicenseTokenEnvelope? env)
        {
            if (env == null || string.IsNullOrEmpty(env.Payload)) return (null, "License đã lưu bị hỏng.");
            if (!string.Equals(env.CachedForFingerprint, _fingerprint, StringComparison.OrdinalIgnoreCase))
                return (null, "License đã lưu thuộc máy khác. Vui lòng kích hoạt lại trên máy này.");
            if (!VerifySignature(env.Payload, env.Signature))
                return (null, "Chữ ký license không hợp lệ. Vui lòng kích hoạt lại.");
            LicenseTokenPayload? p;
            try { p = JsonSerializer.Deserialize<LicenseTokenPayload>(Convert.FromBase64String(env.Payload), Json); }
            catch (FormatException) { p = null; }
            catch (JsonException) { p = null; }
            if (p == null) return (null, "License đã lưu bị hỏng.");
            if (!string.Equals(p.MachineFingerprint, _fingerprint, StringComparison.OrdinalIgnoreCase))
                return (null, "License đã lưu thuộc máy khác. Vui lòng kích hoạt lại trên máy này.");
            if (!string.Equals(p.Status, "active", StringComparison.OrdinalIgnoreCase))
                return (null, "License không còn hiệu lực (" + p.Status + ").");
            var now = DateTime.UtcNow;
            if (p.LicenseExpiresUtc is { } exp && exp <= now) return (null, "License đã hết hạn.");
            if (p.CacheValidUntilUtc <= now) return (null, "Cần xác thực lại license với máy chủ.");
            return (p, null);
        }

        /// <summary>ECDSA P-256 / SHA-256 over the payload text with the server's public key.</summary>
        private static bool VerifySignature(string payload, string signature)
        {
            if (ServerPublicKey == null || string.IsNullOrEmpty(signature)) return false;
            try
            {
                using var ec = ECDsa.Create();
                ec.ImportSubjectPublicKeyInfo(ServerPublicKey, out _);
                return ec.VerifyData(Encoding.UTF8.GetBytes(payload), Convert.FromBase64String(signature), HashAlgorithmName.SHA256);
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Sends key, fingerprint and contact details to the server's /activate. A returned envelope is
        /// cached only after it passes <see cref="Check"/>; anything else leaves the machine unactivated
        /// with the server's (or the check's) reason in LastError.
        /// </summary>
        public async Task<LicenseOperationResult> ActivateAsync(string key, LicenseContactInfo contact)
        {
            UpdateContactInfo(contact);
            string? error;
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
                var body = JsonSerializer.Serialize(new { key, fingerprint = _fingerprint, contact });
                using var resp = await http.PostAsync(_server + "activate",
                    new StringContent(body, Encoding.UTF8, "application/json")).ConfigureAwait(false);
                var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                var reply = string.IsNullOrWhiteSpace(text) ? null : JsonSerializer.Deserialize<ActivateReply>(text, Json);
                if (resp.IsSuccessStatusCode && reply?.Envelope != null)
                {
                    reply.Envelope.CachedForFingerprint = _fingerprint;
                    var (payload, err) = Check(reply.Envelope);
                    if (payload != null)
                    {
                        Directory.CreateDirectory(_dir);
                        File.WriteAllText(TokenPath, JsonSerializer.Serialize(reply.Envelope));
                        _payload = payload;
                        LastError = null;
                        return LicenseOperationResult.Ok();
                    }
                    error = err;
                }
                else error = reply?.Error ?? $"Máy chủ license từ chối ({(int)resp.StatusCode}).";
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
            {
                error = "Không kết nối được máy chủ license: " + ex.Message;
            }
            _payload = null;
            LastError = error;
            return LicenseOperationResult.Fail(error ?? "Kích hoạt thất bại.");
        }

        /// <summary>Forgets the cached licence; the machine needs a new activation. Contact details stay.</summary>
        public void ClearCache()
        {
            try { if (File.Exists(TokenPath)) File.Delete(TokenPath); } catch (IOException) { }
            _payload = null;
            LastError = null;
        }

        public LicenseContactInfo? LoadSavedContactInfo()
        {
            try
            {
                return File.Exists(ContactPath)
                    ? JsonSerializer.Deserialize<LicenseContactInfo>(File.ReadAllText(ContactPath), Json)
                    : null;
            }
            catch (Exception) { return null; }
        }

        public void UpdateContactInfo(LicenseContactInfo info)
        {
            Directory.CreateDirectory(_dir);
            File.WriteAllText(ContactPath, JsonSerializer.Serialize(info));
        }

        private sealed class ActivateReply
        {
            public LicenseTokenEnvelope? Envelope { get; set; }
            public string? Error { get; set; }
        }
    }
}
