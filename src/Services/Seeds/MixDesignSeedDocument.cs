/*
 * Carries what the reader gets from one mix-design workbook: the _Meta values, one
 * MixDesignSeedRow per data row, and non-fatal warnings. Missing or non-numeric quantities arrive
 * as 0 and missing text as an empty string.
 */
using GalvoFen.Models;

namespace GalvoFen.Services.Seeds;

/// <summary>Một dòng cấp phối đọc từ file seed.</summary>
public sealed class MixDesignSeedRow
{
    public string ShortCode { get; set; } = "";
    public string OfficialCode { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Set from the sheet name, and decides which of the type-specific fields the reader fills.
    /// </summary>
    public MixDesignType Type { get; set; }
    public string CementType { get; set; } = "";
    /// <summary>
    /// Holds slump for concrete rows and mortar type for mortar rows; the importer keeps it only
    /// for concrete.
    /// </summary>
    public string SlumpOrMortarType { get; set; } = "";
    public string AggregateSize { get; set; } = "";
    public string Grade { get; set; } = "";
    public string SandKind { get; set; } = "";
    public double CementKg { get; set; }
    public double SandM3 { get; set; }
    public double AggregateM3 { get; set; }
    public double WaterLit { get; set; }
    public double LimeKg { get; set; }
    public double S95Kg { get; set; }
    public double DryMixKg { get; set; }
    public string AdditiveRaw { get; set; } = "";
    public string AdditiveContextRaw { get; set; } = "Normal";
    /// <summary>
    /// Sheet row number, starting at 2 below the header, used in error messages.
    /// </summary>
    public int SourceRow { get; set; }

    // Cột riêng THÀNH PHẦN ĐƯỜNG (type=road).
    public double DaM3 { get; set; }
    public double CatM3 { get; set; }
    public double BotDaKg { get; set; }
    public double NhuaKg { get; set; }
    public double NhuTuongKg { get; set; }
    public double DauMaDutKg { get; set; }
    public double NhuaBiTumKg { get; set; }
    public double NuocM3 { get; set; }
    public double XutKg { get; set; }
    public double XaPhongGocKg { get; set; }
    /// <summary>
    /// Kept as read; the importer writes it into Grade with a percent sign.
    /// </summary>
    public double RatioPercent { get; set; }
    public string RoadGroup { get; set; } = "";
}

/// <summary>Nội dung đọc được từ một file cấp phối: cấu hình, các dòng và cảnh báo.</summary>
public sealed class MixDesignSeedDocument
{
    public string FilePath { get; init; } = "";
    public SeedMeta Meta { get; set; } = new();
    public List<MixDesignSeedRow> Rows { get; init; } = new();
    public List<string> Warnings { get; init; } = new();
}
