/*
 * Records which supplier was chosen for one alias, either for a single estimate line or for the
 * whole project when EstimateItemId is null or empty. Lists of these choices are converted to and
 * from compact JSON. Serialize and Deserialize share one options object. Both absorb errors: a
 * failed write gives "[]", and blank or malformed input gives an empty list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalvoFen.Models
{
    /// <summary>
    /// Lựa chọn nhà cung cấp cho một alias — theo dòng dự toán hoặc toàn dự án (EstimateItemId rỗng).
    /// </summary>
    public sealed class AliasSupplierChoice : INotifyPropertyChanged
    {
        /// <summary>
        /// Null properties are left out of the output, so a project-wide choice is written without
        /// an EstimateItemId.
        /// </summary>
        private static readonly JsonSerializerOptions _opts = new()
        {
            WriteIndented = false,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        public string AliasId { get; set; } = "";
        public string EstimateItemId { get; set; }

        private string _chosenSupplierKey = "";
        public string ChosenSupplierKey
        {
            get => _chosenSupplierKey;
            // Null is stored as "", so readers of the key never see null. This is the only
            // property that raises PropertyChanged.
            set { _chosenSupplierKey = value ?? ""; OnPropertyChanged(); }
        }

        public string ChosenSupplierName { get; set; } = "";
        public string ChosenAtLocationLevel { get; set; } = "";
        public DateTime ChosenAt { get; set; } = DateTime.Now;

        /// <summary>
        /// This flag is computed and ignored by JSON, so it is neither written nor read back.
        /// </summary>
        [JsonIgnore]
        public bool IsProjectWide => string.IsNullOrEmpty(EstimateItemId);

        public static string Serialize(IEnumerable<AliasSupplierChoice> items)
        {
            // A null sequence is written as an empty array rather than failing.
            try { return JsonSerializer.Serialize(items?.ToList() ?? new List<AliasSupplierChoice>(), _opts); }
            catch { return "[]"; }
        }

        public static List<AliasSupplierChoice> Deserialize(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return new List<AliasSupplierChoice>();
            // Input of the literal JSON null deserializes to null, which the ?? turns into an
            // empty list.
            try { return JsonSerializer.Deserialize<List<AliasSupplierChoice>>(json, _opts) ?? new List<AliasSupplierChoice>(); }
            catch { return new List<AliasSupplierChoice>(); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string n = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
