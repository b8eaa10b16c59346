/*
 * Plain row classes for the project database and the master norm table. They have only
 * auto-properties, so the initializers act purely as defaults for objects created in code.
 * Project-owned rows link to their project through the ProjectId string. Several values are kept
 * as JSON text or as nullable overrides next to a rate, and rates with a set default use fractions
 * such as 0.10.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace GalvoFen.Models;

// EF rows of the project DB (data.db) whose columns come from the DDL and MigrateSchema lists in
// EstimateDbContext and from EstimateRepository's mapping.

/// <summary>One estimate project (table Projects).</summary>
public class EstimateProjectEntity
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string ProvinceCode { get; set; } = "";
    public string? WardCode { get; set; }
    public string LaborRegion { get; set; } = "";
    /// <summary>
    /// New projects start at the Avg labour price level, with AutoApplyLocalPrice on.
    /// </summary>
    public LaborPriceLevel LaborPriceLevel { get; set; } = LaborPriceLevel.Avg;
    public bool AutoApplyLocalPrice { get; set; } = true;
    public string WorkType { get; set; } = "";
    public string ContractType { get; set; } = "";
    public double GeneralCostRate { get; set; }
    public double TaxableProfitRate { get; set; }
    public double VatRate { get; set; }
    public double TempWorksRate { get; set; }
    public double QuantityContingencyRate { get; set; }
    public double CompensationCost { get; set; }
    public double EquipmentCost { get; set; }
    public double OtherCosts { get; set; }
    public string? ActiveVersionId { get; set; }
    /// <summary>
    /// CreatedAt and UpdatedAt have no initializer and stay DateTime.MinValue until set.
    /// </summary>
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    /// <summary>
    /// These columns hold JSON text and allow null, so an empty value can be null rather than "[]".
    /// </summary>
    public string? ResourceBindingsJson { get; set; }
    public string? AnnouncedPricesJson { get; set; }
    public string? AliasSupplierChoicesJson { get; set; }
    /// <summary>
    /// Defaults to 1.0, the neutral value for a multiplier.
    /// </summary>
    public double BidCoefficient { get; set; } = 1.0;
    public string? PdfExportSettingsJson { get; set; }
    // G_TB
    public double EquipmentMgmtRate { get; set; }
    /// <summary>
    /// The nullable overrides here and below sit beside their rates. Null is kept apart from 0, so
    /// an explicit zero cost can be stored.
    /// </summary>
    public double? EquipmentMgmtCostOverride { get; set; }
    public double EquipmentLicensingCost { get; set; }
    public double EquipmentTrainingCost { get; set; }
    public double EquipmentTestRunRate { get; set; }
    public double? EquipmentTestRunCostOverride { get; set; }
    /// <summary>
    /// This is the only equipment rate with a non-zero default (0.05). The management and test-run
    /// rates start at 0.
    /// </summary>
    public double EquipmentTransportRate { get; set; } = 0.05;
    public double? EquipmentTransportCostOverride { get; set; }
    public double EquipmentMiscCost { get; set; }
    public bool UseDetailedLicensing { get; set; }
    public bool UseDetailedTraining { get; set; }
    /// <summary>
    /// The method, basis and regulation choices in this class are stored as strings, for example
    /// "Detailed", "TotalDirect" and "MarketPrice", instead of enums.
    /// </summary>
    public string EquipmentCostMethod { get; set; } = "Detailed";
    public double EquipmentCapacity { get; set; }
    public string EquipmentCapacityUnit { get; set; } = "";
    public double EquipmentRateNorm { get; set; }
    /// <summary>
    /// Defaults to 1.0 so that an untouched adjustment factor does not scale the norm.
    /// </summary>
    public double EquipmentRateAdjustFactor { get; set; } = 1.0;
    public double EquipmentRateExtraCost { get; set; }
    public string EquipmentRateSource { get; set; } = "";
    // Regulations
    public string ConsultingRegulationCode { get; set; } = "";
    public string ProjectMgmtRegulationCode { get; set; } = "";
    /// <summary>
    /// Project default of 0.10, while a new EquipmentSubItemEntity starts with its own VatRate of
    /// 0.08.
    /// </summary>
    public double EquipmentDefaultVatRate { get; set; } = 0.10;
    public bool ProjectMgmtAutoHeavyEquipmentFactor { get; set; } = true;
    public bool ProjectMgmtApplyBim { get; set; }
    public double ProjectMgmtBimUpliftRate { get; set; }
    public string OtherCostRegulationCode { get; set; } = "";
    public string GeneralCostRegulationCode { get; set; } = "";
    public string GeneralCostBasis { get; set; } = "TotalDirect";
    public string GeneralCostSubCase { get; set; } = "";
    public string DirectCostMethod { get; set; } = "MarketPrice";
    public double MaterialPriceDiff { get; set; }
    public double LaborPriceDiff { get; set; }
    public double MachinePriceDiff { get; set; }
    public double UndefinedWorkRate { get; set; }
    public string MachineShiftRegulationCode { get; set; } = "";
    public string ContingencyRegulationCode { get; set; } = "";
    public bool ProjectMgmtHiredConsultant { get; set; }
    public double ProjectMgmtVatRate { get; set; } = 0.10;
    public double GeneralCostLookupBasisOverride { get; set; }
    /// <summary>
    /// Starts at 1.0, the neutral value for a factor.
    /// </summary>
    public double GeneralCostRegionalFactor { get; set; } = 1.0;
    public bool IsLinearConstruction { get; set; }
}

/// <summary>G_BT line (table CompensationItems).</summary>
public class CompensationItemEntity
{
    /// <summary>
    /// This table uses a numeric long key, whereas equipment rows use string ids.
    /// </summary>
    public long Id { get; set; }
    public string ProjectId { get; set; } = "";
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string Category { get; set; } = "Bồi thường về đất";
    public string Unit { get; set; } = "";
    public double Quantity { get; set; }
    public double UnitPrice { get; set; }
    public bool IsParent { get; set; }
    public string ParentCode { get; set; } = "";
    /// <summary>
    /// New compensation lines start active.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public string Notes { get; set; } = "";
    public int SortOrder { get; set; }
}

/// <summary>G_TB catalogue line (table EquipmentItems).</summary>
public class EquipmentSubItemEntity
{
    public string Id { get; set; } = "";
    public string ProjectId { get; set; } = "";
    public int OrderIndex { get; set; }
    /// <summary>
    /// Category is a string with the default "Purchase".
    /// </summary>
    public string Category { get; set; } = "Purchase";
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string Unit { get; set; } = "";
    public string Specification { get; set; } = "";
    public string Manufacturer { get; set; } = "";
    public string CountryOfOrigin { get; set; } = "";
    public string ModelCode { get; set; } = "";
    public double Quantity { get; set; }
    public double UnitPrice { get; set; }
    public double LaborUnitPrice { get; set; }
    public string PriceSource { get; set; } = "";
    public string Notes { get; set; } = "";
    public bool UsePriceBreakdown { get; set; }
    public double BasePrice { get; set; }
    public double ImportDutyRate { get; set; }
    /// <summary>
    /// Each new item carries 0.08 regardless of the project's EquipmentDefaultVatRate.
    /// </summary>
    public double VatRate { get; set; } = 0.08;
    public double InlandTransportPerUnit { get; set; }
    public double StoragePerUnit { get; set; }
    public double PreservationPerUnit { get; set; }
    public double OtherImportFeePerUnit { get; set; }
}

/// <summary>Licensing or training detail line (table EquipmentCostDetailItems, Kind tells which).</summary>
public class EquipmentCostDetailItemEntity
{
    public string Id { get; set; } = "";
    public string ProjectId { get; set; } = "";
    /// <summary>
    /// Kind defaults to "Training", so a line created without setting Kind counts as a training
    /// line.
    /// </summary>
    public string Kind { get; set; } = "Training";
    public int OrderIndex { get; set; }
    public string Name { get; set; } = "";
    public string Unit { get; set; } = "";
    /// <summary>
    /// Quantity starts at 1, unlike the other quantity fields here, which start at 0.
    /// </summary>
    public double Quantity { get; set; } = 1;
    public double UnitPrice { get; set; }
    public string Notes { get; set; } = "";
}

/// <summary>Norm of the master library or a project/company override (master.db NormOverrides).</summary>
public class NormOverrideEntity
{
    public long Id { get; set; }
    public string Code { get; set; } = "";
    /// <summary><see cref="NormScope"/>: Master = state library, Project = company/project override.</summary>
    public int Scope { get; set; }
    public string Name { get; set; } = "";
    public string Unit { get; set; } = "";
    public string Chapter { get; set; } = "";
    public string ChapterName { get; set; } = "";
    public string Section { get; set; } = "";
    public string SectionName { get; set; } = "";
    public string SourceDocument { get; set; } = "";
    public string Notes { get; set; } = "";
    /// <summary>
    /// JSON text of the norm's resources. The "[]" default is an empty list.
    /// </summary>
    public string ResourcesJson { get; set; } = "[]";
    /// <summary>
    /// Uses local time (DateTime.Now), while the BoQ bidding types stamp times with UtcNow.
    /// </summary>
    public DateTime UpdatedAt { get; set; } = DateTime.Now;
}
