/*
 * Plain data holders for a provincial price package. InbPriceManifest is the header written or
 * read when a package is exported or imported, InbPriceEntry is one priced resource row in it, and
 * ProvincePricePackage is the record kept once a package is installed. The shown code has no logic
 * linking them; the only behaviour is the display string of the installed record.
 */
using System;

namespace GalvoFen.Models
{
    /// <summary>
    /// Thông tin đầu gói giá tỉnh khi xuất/nhập.
    /// </summary>
    public class InbPriceManifest
    {
        /// <summary>
        /// The manifest schema version defaults to 2, while ProvincePricePackage.SchemaVersion
        /// defaults to 1. The two defaults are independent.
        /// </summary>
        public int SchemaVersion { get; set; } = 2;
        public string PackageId { get; set; } = "";
        public string ProvinceCode { get; set; } = "";
        public string ProvinceName { get; set; } = "";
        public string Period { get; set; } = "";
        public int Revision { get; set; } = 1;
        public string PriceKy { get; set; } = "";
        public DateTime EffectiveFrom { get; set; }
        /// <summary>
        /// This is nullable, so a manifest can carry no end date at all.
        /// </summary>
        public DateTime? EffectiveTo { get; set; }
        public string SourceDocument { get; set; } = "";
        public int EntryCount { get; set; }
        /// <summary>
        /// There is no initializer, so this stays DateTime.MinValue unless it is assigned.
        /// </summary>
        public DateTime ExportedAtUtc { get; set; }
        public string ExportedBy { get; set; } = "";
        public string AppVersion { get; set; } = "";
        public string ContentHash { get; set; } = "";
    }

    /// <summary>
    /// Một dòng giá trong gói giá tỉnh.
    /// </summary>
    public class InbPriceEntry
    {
        public string ResourceId { get; set; } = "";
        /// <summary>
        /// Unlike ResourceId, this has no initializer and may be null.
        /// </summary>
        public string AliasId { get; set; }
        public ResourceType Type { get; set; }
        public string ResourceName { get; set; } = "";
        public string Unit { get; set; } = "";
        public string WardCode { get; set; }
        public string Region { get; set; }
        /// <summary>
        /// The prices before and after VAT are stored separately; nothing here derives one from the
        /// other.
        /// </summary>
        public double UnitPriceExVat { get; set; }
        public double UnitPriceIncVat { get; set; }
        public string SupplierKey { get; set; }
        public string SupplierName { get; set; }
        public string TechnicalStandard { get; set; }
        public string Specification { get; set; }
        public string Origin { get; set; }
        public string CommercialTerms { get; set; }
        public string Transport { get; set; }
        public string PriceNote { get; set; }
    }

    /// <summary>
    /// Gói giá tỉnh đã cài đặt.
    /// </summary>
    public class ProvincePricePackage
    {
        public string Id { get; set; } = "";
        public string ProvinceCode { get; set; } = "";
        public string ProvinceName { get; set; } = "";
        public string PriceKy { get; set; } = "";
        public DateTime EffectiveFrom { get; set; }
        public DateTime? EffectiveTo { get; set; }
        public string SourceDocument { get; set; } = "";
        public int SchemaVersion { get; set; } = 1;
        public int EntryCount { get; set; }
        /// <summary>
        /// This defaults to the UTC time at which the object is constructed, so it must be assigned
        /// when an existing record is loaded.
        /// </summary>
        public DateTime InstalledAtUtc { get; set; } = DateTime.UtcNow;
        public string PackageHash { get; set; } = "";

        /// <summary>
        /// For example, a package for province "HN" named "Hà Nội", period "Q1", with 12 entries
        /// shows as "Hà Nội (HN) · Q1 · 12 dòng".
        /// </summary>
        public override string ToString() =>
            $"{ProvinceName} ({ProvinceCode}) · {PriceKy} · {EntryCount} dòng";
    }
}
