using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace GalvoFen.Models
{
    /// <summary>
    /// Hồ sơ hệ số lương theo cấp bậc — Thông tư 13/2021.
    /// ScaleJson lưu thang hệ số theo bậc; AvgGrade/AvgCoef: cấp bậc và hệ số bình quân
    /// dùng làm mẫu số khi quy đổi đơn giá nhóm theo bậc.
    /// </summary>
    public class LaborCoefProfileEntity
    {
        public string Id { get; set; } = "";
        public string RegulationCode { get; set; } = "TT13/2021";    // Bộ luật áp dụng
        public string Code { get; set; } = "";                       // b01 … b12
        public string Name { get; set; } = "";                       // Lao động phổ thông, …
        /// <summary>
        /// Numeric form of AvgGradeText; the two are stored separately and not kept in sync here.
        /// </summary>
        public double AvgGrade { get; set; }                         // ví dụ 2,17
        public string AvgGradeText { get; set; } = "";               // ví dụ "2,17"
        public int MaxGrade { get; set; }
        public string ScaleJson { get; set; } = "{}";                // {"1":1,"2":1.08,…}
        public double AvgCoef { get; set; }                          // ví dụ 1,0733
        public DateTime EffectiveDate { get; set; } = new DateTime(2021, 10, 15);

        /// <summary>
        /// Returns grade → coefficient; any malformed JSON or non-integer key yields an empty
        /// scale, which Interp treats as a flat 1.0.
        /// </summary>
        public Dictionary<int, double> ParseScale()
        {
            try
            {
                var d = JsonSerializer.Deserialize<Dictionary<string, double>>(ScaleJson ?? "{}")
                    ?? new Dictionary<string, double>();
                // Keys are parsed invariantly, so "2" must be a plain integer; "2.5" throws and
                // drops the whole scale.
                return d.ToDictionary(
                    kv => int.Parse(kv.Key, CultureInfo.InvariantCulture), kv => kv.Value);
            }
            catch { return new Dictionary<int, double>(); }
        }

        /// <summary>
        /// Writes keys with invariant culture so ParseScale can read them back; a null scale
        /// serialises as "{}".
        /// </summary>
        public static string SerializeScale(Dictionary<int, double> s) =>
            JsonSerializer.Serialize((s ?? new Dictionary<int, double>())
                .ToDictionary(kv => kv.Key.ToString(CultureInfo.InvariantCulture), kv => kv.Value));
    }
}
