namespace GalvoFen.Models;

// Enums of the estimate engine; stored ones keep the numbers and names the databases hold.

public enum EstimateStage { ThietKeKyThuat, DetailedDesign, Adjustment }

/// <summary>Contract form of the estimate (stored by name).</summary>
public enum ContractType { TraBienPhap }

/// <summary>
/// Stored by name. TableLookup is the engine's name for a percent fee: EstimateService takes the
/// rate of every PercentRate fee from its regulation table (a fee with no table keeps its rate).
/// </summary>
public enum ConsultingFeeMethod { PercentRate = 0, TableLookup = PercentRate, SubEstimate = 2, PercentOfOtherFee = 3 }

/// <summary>
/// Stored as int: PercentRate = 0 (always rate-locked on load), Direct = 2 (column and catalogue
/// default). TableLookup is the engine's name for a percent row, whose (locked) rate comes from the
/// regulation table (OtherCostDefinition.ToItem).
/// </summary>
public enum OtherCostMethod { PercentRate = 0, TableLookup = PercentRate, Direct = 2, SubEstimate = 3 }

public enum EquipmentCategory { Purchase, Fabrication, Installation, Other }

/// <summary>Stored by name; "Detailed" is the column default.</summary>
public enum EquipmentCostMethod { Detailed, RateBased }

public enum DirectCostMethod { MarketPrice, Compensation }

/// <summary>Stored as int; the column default 1 is Avg.</summary>
public enum LaborPriceLevel { Min, Avg, Max }

public enum GeneralCostBasis { TotalDirect, LaborCost }

public static class GeneralCostBasisExtensions
{
    public static string ToDbString(this GeneralCostBasis b) => b.ToString();
}


/// <summary>NĐ67/2023 Annex III: installation share of the insured value.</summary>
public enum InstallationShare { Below50, From50 }

public enum MixDesignType { None, Concrete, Mortar, Road }

public enum AdditiveKind { None, WaterReducing, SuperPlasticizer, Polycarboxylate }

public enum AdditiveContext { Normal, Special }

public enum AdditiveDosageMode { Fixed, PercentOfCement }

public enum PriceIndexCategory { Combined, Material, Labor, Machine }

public enum NormScope { Master, Project }
