/*
 * Links a norm resource to a resource in a local price list, and stores lists of such links as
 * compact JSON. NormKey identifies the norm side by combining the numeric value of its resource
 * type with its id. Serialize and Deserialize share one options object and return "[]" or an empty
 * list instead of throwing.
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
    /// Liên kết tài nguyên định mức với tài nguyên trong bảng giá địa phương.
    /// </summary>
    public sealed class ResourcePriceBinding : INotifyPropertyChanged
    {
        /// <summary>
        /// Null properties such as LocalProvinceCode or LocalWardCode are omitted when written.
        /// </summary>
        private static readonly JsonSerializerOptions _opts = new()
        {
            WriteIndented = false,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        public ResourceType Type { get; set; }
        public string NormResourceId { get; set; } = "";
        public string NormName { get; set; } = "";
        public string NormUnit { get; set; } = "";

        private string _localKey = "";
        public string LocalResourceKey
        {
            get => _localKey;
            // Null is stored as "". This is the only property here that raises PropertyChanged.
            set { _localKey = value ?? ""; OnPropertyChanged(); }
        }

        public string LocalResourceName { get; set; } = "";
        public string LocalUnit { get; set; } = "";
        public string LocalProvinceCode { get; set; }
        public string LocalWardCode { get; set; }
        /// <summary>
        /// This defaults to local time at construction, not UTC.
        /// </summary>
        public DateTime BoundAt { get; set; } = DateTime.Now;

        /// <summary>
        /// This key is ignored by JSON and rebuilt from Type and NormResourceId on each read.
        /// </summary>
        [JsonIgnore]
        public string NormKey => BindingKey(Type, NormResourceId);

        /// <summary>
        /// For example, a type whose integer value is 2 with id "V1" gives "2|V1". A null id gives
        /// "2|", the same key as an empty id.
        /// </summary>
        public static string BindingKey(ResourceType type, string id) => $"{(int)type}|{id ?? ""}";

        public static string Serialize(IEnumerable<ResourcePriceBinding> items)
        {
            // A null sequence is written as "[]", and any serialization exception also yields
            // "[]".
            try { return JsonSerializer.Serialize(items?.ToList() ?? new List<ResourcePriceBinding>(), _opts); }
            catch { return "[]"; }
        }

        public static List<ResourcePriceBinding> Deserialize(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return new List<ResourcePriceBinding>();
            // Input of the literal JSON null yields an empty list rather than null.
            try { return JsonSerializer.Deserialize<List<ResourcePriceBinding>>(json, _opts) ?? new List<ResourcePriceBinding>(); }
            catch { return new List<ResourcePriceBinding>(); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string n = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
