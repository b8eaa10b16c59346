using System;
using System.Collections.Generic;

namespace GalvoFen.License
{
    /// <summary>
    /// Thông tin liên hệ của khách hàng khi kích hoạt license online.
    /// Mọi trường bắt buộc - activation không cho phép bỏ trống.
    /// </summary>
    public sealed class LicenseContactInfo
    {
        public string CompanyName { get; set; } = "";

        public string ContactName { get; set; } = "";

        public string Email { get; set; } = "";

        public string Phone { get; set; } = "";
    }

    internal static class ContactInfoValidator
    {
        public static bool IsValidEmail(string email)
        {
            return System.Text.RegularExpressions.Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        }

        public static bool IsValidPhone(string phone)
        {
            // Separators are dropped before counting, so "090-000-0000" counts 10 digits; 9 to 11
            // digits pass.
            var digitsOnly = System.Text.RegularExpressions.Regex.Replace(phone, @"[^\d]", "");
            return digitsOnly.Length >= 9 && digitsOnly.Length <= 11;
        }
    }

    /// <summary>
    /// Phong bì chứa token đã ký, cache cục bộ trên máy.
    /// </summary>
    public sealed class LicenseTokenEnvelope
    {
        /// <summary>
        /// Payload and Signature are kept as strings as they were cached.
        /// </summary>
        public string Payload { get; set; } = "";

        public string Signature { get; set; } = "";

        /// <summary>
        /// The fingerprint the envelope was cached under.
        /// </summary>
        public string CachedForFingerprint { get; set; } = "";
    }

    /// <summary>
    /// Nội dung bên trong token.
    /// </summary>
    public sealed class LicenseTokenPayload
    {
        public string LicenseId { get; set; } = "";

        public string Role { get; set; } = "";

        public string Tier { get; set; } = "";

        public List<string> Features { get; set; } = new List<string>();

        public string MachineFingerprint { get; set; } = "";

        public DateTime IssuedAtUtc { get; set; }

        public DateTime CacheValidUntilUtc { get; set; }

        /// <summary>
        /// Null means the license has no expiry date; the info window then shows it as unlimited.
        /// </summary>
        public DateTime? LicenseExpiresUtc { get; set; }

        public string Status { get; set; } = "";
    }

    public sealed class LicenseOperationResult
    {
        public bool Success { get; set; }

        public string? ErrorMessage { get; set; }

        public static LicenseOperationResult Ok()
        {
            return new LicenseOperationResult { Success = true };
        }

        /// <summary>
        /// The message is what ActivationDialog shows; when it is null the dialog shows a generic
        /// failure text.
        /// </summary>
        public static LicenseOperationResult Fail(string message)
        {
            return new LicenseOperationResult { Success = false, ErrorMessage = message };
        }
    }
}
