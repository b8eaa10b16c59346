namespace GalvoFen.Models {
public class BoqBidPackage {}
public class BoqBidPackageEntity {}
public class BoqBidder {}
public class BoqBidderEntity {}
public class BoqBidSubmission {}
public class BoqBidSubmissionEntity {}
public class BoqInstanceEntity {}
public class BoqBidLineValue {}
public class BoqBidEvaluationBreakdown {}
public class BoqBidErrorCorrection {}
public class BoqBidDeviationAdjustment {}
public class BoqBidLifecycleAdjustment {}
public class BoqDumpingWarning {}
public class BoqLineComparisonStat {}
public class BoqBidComparisonResult {}
public class BoqBidderComparisonRow {}
public class BoqBidValidationWarning {}
public class BoqQuantitySourceRef {}
public class BoqTenderExportResult {}
public class BoqBidderExportResult {}
public class BoqExportedLineItemRowRef {}
public enum BoqStandardCode {}
public enum BoqColumnLifecycle {}
public enum BoqBidPackageStatus {}
public enum BoqEvaluationMethod {}
public enum BoqBidImportOutcome {}
public enum BoqBidValidationSeverity {}
public enum BoqErrorCorrectionRule {}
}
namespace GalvoFen.Services {
public class BidSummaryReportService {}
public class BidTableReportService {}
public class ConstructionPackageReportService {}
}
namespace GalvoFen.Services.Seeds {
}