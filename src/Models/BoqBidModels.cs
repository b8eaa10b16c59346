/*
 * Data types for BoQ bidding. A bid package holds its bidders. Each submission holds one bidder's
 * entered values, keyed by line item id and column key, together with validation warnings and an
 * optional evaluation breakdown. Comparison results gather one row per bidder, per-line statistics
 * and dumping warnings, while export results report success per bidder. The entity classes repeat
 * the package, bidder and submission fields as flat rows: enums appear as strings, bidders link
 * back through BidPackageId instead of sitting in a collection, and nested lists become JSON text
 * columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalvoFen.Models;

// BoQ bidding: packages, bidders, submissions, evaluation and comparison results, and the EF rows
// of the BoQ tables whose DDL is in EstimateDbContext.MigrateBoqSchema.

/// <summary>Who fills a column: fixed by the owner, fixed once issued, or open for the bidder.</summary>
public enum BoqColumnLifecycle { Fixed, FixedAtIssue, OpenForBidder }
public enum BoqBidPackageStatus { Draft, Issued }
public enum BoqEvaluationMethod { LowestPrice, OfficialEvaluatedPrice, AverageRankAcrossLines, ClosestToMedian }
public enum BoqBidImportOutcome { Success, SuccessWithWarnings, NeedsReview, Failed, Fatal }
public enum BoqBidValidationSeverity { Info, Warning, Error }
public enum BoqErrorCorrectionRule { UnitPriceVsAmountMismatch, MissingValueInferred }

/// <summary>Quantity source of a BoQ line: a norm mapping (recipe) of a quantity schedule group.</summary>
public sealed class BoqQuantitySourceRef
{
    public string ScheduleId { get; set; } = "";
    /// <summary>Recipe group ("" = the schedule's default recipe).</summary>
    public string GroupKey { get; set; } = "";
    public string MappingId { get; set; } = "";
    public string NormCodeHint { get; set; } = "";
    public string TaskNameHint { get; set; } = "";
}

public sealed class BoqBidPackage
{
    /// <summary>
    /// A new object gets a GUID in "N" format, which is 32 hex digits without hyphens. The setter
    /// lets loaded data replace it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string BoqInstanceId { get; set; } = "";
    public string Name { get; set; } = "";
    public BoqBidPackageStatus Status { get; set; } = BoqBidPackageStatus.Draft;
    public DateTime? IssuedAtUtc { get; set; }
    public BoqEvaluationMethod PrimaryEvaluationMethod { get; set; } = BoqEvaluationMethod.LowestPrice;
    /// <summary>
    /// Both timestamps start at construction time in UTC, so a new package has equal created and
    /// updated times.
    /// </summary>
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
    public string Notes { get; set; } = "";
    /// <summary>
    /// An ObservableCollection lets WPF lists bound to it update when bidders are added or removed.
    /// The entity row has no such list.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<BoqBidder> Bidders { get; set; } = new();
    /// <summary>
    /// Returning Name lets combo boxes and lists show the package without a display template.
    /// </summary>
    public override string ToString() => Name;
}

public sealed class BoqBidder
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string BidPackageId { get; set; } = "";
    public string Name { get; set; } = "";
    public string ContactInfo { get; set; } = "";
    public string ExportedFilePath { get; set; } = "";
    public DateTime? ExportedAtUtc { get; set; }
    /// <summary>
    /// The entity row stores this field as SortOrder.
    /// </summary>
    public int Order { get; set; }
    public override string ToString() => Name;
}

/// <summary>Values a bidder entered on one line, by column key.</summary>
public sealed class BoqBidLineValue
{
    public string BoqLineItemId { get; set; } = "";
    /// <summary>
    /// The default string comparer makes column-key lookups case-sensitive, and GetValue depends on
    /// this.
    /// </summary>
    public Dictionary<string, string> Values { get; set; } = new();
}

public sealed class BoqBidValidationWarning
{
    public BoqBidValidationSeverity Severity { get; set; }
    public string LineItemId { get; set; } = "";
    public string ColumnKey { get; set; } = "";
    public string Message { get; set; } = "";
}

/// <summary>One imported bidder workbook.</summary>
public sealed class BoqBidSubmission
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string BidPackageId { get; set; } = "";
    public string BidderId { get; set; } = "";
    public DateTime ImportedAtUtc { get; set; } = DateTime.UtcNow;
    public string SourceFilePath { get; set; } = "";
    /// <summary>
    /// This property is get-only, so callers fill this list in place rather than assigning a new
    /// one, whereas ValidationWarnings can be replaced.
    /// </summary>
    public List<BoqBidLineValue> LineValues { get; } = new();
    public List<BoqBidValidationWarning> ValidationWarnings { get; set; } = new();
    public BoqBidEvaluationBreakdown? EvaluationBreakdown { get; set; }
    /// <summary>
    /// Counts entries of every severity, Info included.
    /// </summary>
    public int WarningCount => ValidationWarnings.Count;

    /// <summary>Raw value of a column on a line, or null when the bidder gave none.</summary>
    public string? GetValue(string lineItemId, string columnKey) =>
        LineValues.FirstOrDefault(v => v.BoqLineItemId == lineItemId)?.Values.GetValueOrDefault(columnKey);
}

public sealed class BoqBidErrorCorrection
{
    public string LineItemId { get; set; } = "";
    public BoqErrorCorrectionRule RuleApplied { get; set; }
    public string FieldKey { get; set; } = "";
    public string ValueBefore { get; set; } = "";
    public string ValueAfter { get; set; } = "";
    public string Note { get; set; } = "";
    public bool IsAutoDetected { get; set; }
}

/// <summary>Adjustment for a deviation (sai lệch) of the bid, added to G.</summary>
public sealed class BoqBidDeviationAdjustment
{
    public string Description { get; set; } = "";
    public double AdjustmentValue { get; set; }
}

/// <summary>Life-cycle cost (operation, maintenance…) added to the evaluated price.</summary>
public sealed class BoqBidLifecycleAdjustment
{
    public string Description { get; set; } = "";
    public double Value { get; set; }
}

/// <summary>
/// Giá đánh giá: G = (Σ corrected amounts + deviations − discount) × currency rate,
/// G_ĐG = G + life-cycle costs + preference (ưu đãi).
/// </summary>
public sealed class BoqBidEvaluationBreakdown
{
    public double OriginalTotalPrice { get; set; }
    public List<BoqBidErrorCorrection> ErrorCorrections { get; set; } = new();
    public List<BoqBidDeviationAdjustment> DeviationAdjustments { get; set; } = new();
    public double DiscountValue { get; set; }
    /// <summary>
    /// Defaults to 1.0, so a breakdown whose rate was never set leaves G unchanged by the
    /// multiplication.
    /// </summary>
    public double CurrencyConversionRate { get; set; } = 1.0;
    /// <summary>
    /// Stored here, not computed. Using the formula above: corrected sum 1,000, deviations 50,
    /// discount 100 and rate 1.0 give G = 950. Adding life-cycle costs of 30 and a preference of 20
    /// gives G_ĐG = 1,000.
    /// </summary>
    public double BasePriceG { get; set; }
    public List<BoqBidLifecycleAdjustment> LifecycleAdjustments { get; set; } = new();
    public double PreferenceAdjustmentDUD { get; set; }
    public double EvaluatedPriceGDG { get; set; }
    /// <summary>
    /// Has no initializer, so it stays DateTime.MinValue until a computation sets it.
    /// </summary>
    public DateTime ComputedAtUtc { get; set; }
}

public sealed class BoqDumpingWarning
{
    public string BidderId { get; set; } = "";
    public string LineItemId { get; set; } = "";
    /// <summary>Unit price below the line median, in percent (negative).</summary>
    public double DeviationPercent { get; set; }
}

public sealed class BoqLineComparisonStat
{
    public string LineItemId { get; set; } = "";
    public double MedianUnitPrice { get; set; }
    public Dictionary<string, int> BidderRanks { get; } = new();
}

public sealed class BoqBidderComparisonRow
{
    public string BidderId { get; set; } = "";
    public string BidderName { get; set; } = "";
    public bool HasSubmission { get; set; }
    public bool IsRanked { get; set; }
    public BoqBidEvaluationBreakdown? Breakdown { get; set; }
    /// <summary>
    /// Nullable, so a bidder row can carry no average rank or median deviation, which is distinct
    /// from a value of 0.
    /// </summary>
    public double? AverageRank { get; set; }
    public double? MedianDeviationPercent { get; set; }
    public int MissingLineCount { get; set; }
    public double MissingAdjustment { get; set; }
    public string StatusText { get; set; } = "";
    public Dictionary<BoqEvaluationMethod, int> RankByMethod { get; } = new();
}

public sealed class BoqBidComparisonResult
{
    public string BidPackageId { get; set; } = "";
    public BoqEvaluationMethod PrimaryMethod { get; set; }
    public List<BoqBidderComparisonRow> Bidders { get; } = new();
    public List<BoqLineComparisonStat> LineStats { get; } = new();
    public List<BoqDumpingWarning> DumpingWarnings { get; set; } = new();
}

public sealed class BoqBidderExportResult
{
    public string BidderId { get; set; } = "";
    public string BidderName { get; set; } = "";
    public bool Success { get; set; }
    public string FilePath { get; set; } = "";
    public string Error { get; set; } = "";
}

public sealed class BoqTenderExportResult
{
    public List<BoqBidderExportResult> BidderResults { get; } = new();
    public List<string> Warnings { get; } = new();
    /// <summary>
    /// SuccessCount plus FailedCount always equals BidderResults.Count.
    /// </summary>
    public int SuccessCount => BidderResults.Count(r => r.Success);
    public int FailedCount => BidderResults.Count(r => !r.Success);
    /// <summary>
    /// This is true when BidderResults is empty, because FailedCount is then 0.
    /// </summary>
    public bool AllSucceeded => FailedCount == 0;
}

/// <summary>Row of a line item in an exported bidder workbook (kept in the hidden _Meta sheet).</summary>
public sealed class BoqExportedLineItemRowRef
{
    public string Id { get; set; } = "";
    public int Row { get; set; }
}

public class BoqInstanceEntity
{
    public string Id { get; set; } = "";
    public string ProjectId { get; set; } = "";
    public string Name { get; set; } = "";
    public string SourceTemplateId { get; set; } = "";
    public string SourceTemplateName { get; set; } = "";
    /// <summary>
    /// "CUSTOM" matches the name of BoqStandardCode.CUSTOM, since the standard is stored by name.
    /// </summary>
    public string StandardCode { get; set; } = "CUSTOM";
    /// <summary>
    /// Both columns hold JSON text. The "[]" default is an empty array, so a new row reads as
    /// having no tree and no columns.
    /// </summary>
    public string ClassificationTreeJson { get; set; } = "[]";
    public string ColumnDefinitionsJson { get; set; } = "[]";
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
    public DateTime? IssuedAtUtc { get; set; }
    public string Notes { get; set; } = "";
    public string? LinkedTemplateId { get; set; }
}

public class BoqBidPackageEntity
{
    public string Id { get; set; } = "";
    public string BoqInstanceId { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// "Draft" is the name of BoqBidPackageStatus.Draft, which is also the default of the in-memory
    /// package.
    /// </summary>
    public string Status { get; set; } = "Draft";
    public DateTime? IssuedAtUtc { get; set; }
    public string PrimaryEvaluationMethod { get; set; } = "";
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
    public string Notes { get; set; } = "";
}

public class BoqBidderEntity
{
    public string Id { get; set; } = "";
    public string BidPackageId { get; set; } = "";
    public string Name { get; set; } = "";
    public string ContactInfo { get; set; } = "";
    public string ExportedFilePath { get; set; } = "";
    public DateTime? ExportedAtUtc { get; set; }
    /// <summary>
    /// Matches BoqBidder.Order.
    /// </summary>
    public int SortOrder { get; set; }
}

public class BoqBidSubmissionEntity
{
    public string Id { get; set; } = "";
    public string BidPackageId { get; set; } = "";
    public string BidderId { get; set; } = "";
    public DateTime ImportedAtUtc { get; set; }
    public string SourceFilePath { get; set; } = "";
    /// <summary>
    /// JSON text of the submission's line values and warnings. The "[]" defaults stand for empty
    /// lists.
    /// </summary>
    public string LineValuesJson { get; set; } = "[]";
    public string ValidationWarningsJson { get; set; } = "[]";
    /// <summary>
    /// Nullable like BoqBidSubmission.EvaluationBreakdown, so a submission without a breakdown can
    /// keep null here.
    /// </summary>
    public string? EvaluationBreakdownJson { get; set; }
}

/// <summary>Contract form a BoQ template is meant for (code and name).</summary>
public sealed class BoqContractTypeRef
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
}
