namespace GalvoFen.Models;

// Enums shared across parts. Where a value is stored as an int (TaskType, Sim4DTaskType,
// ClashType, ClashStatus), the member order is the stored number.

public enum ResourceType { Material, Labor, Machine }

public enum TaskType { Task, Summary, Milestone }

/// <summary>Progress state of a task, from its percent complete and finish date.</summary>
public enum TaskStatus { NotStarted, InProgress, Completed, Delayed }

/// <summary>4D kind of a task; AppearanceProfileSet indexes its slots by this value (0..n-1).</summary>
public enum Sim4DTaskType { Construct, Demolish, Temporary, MaintenancePaint }

public enum DockPosition { Left, Right, Top, Bottom }

public enum EvmStatus { NotStarted, OnTrack, Warning, Critical }

public enum EvmTone { Neutral, Good, Warn, Bad }

/// <summary>Review state of a clash; per-status count arrays are indexed by this value.</summary>
public enum ClashStatus { New, Active, Reviewed, Approved, Resolved }

public enum ClashType { Hard, Clearance, Duplicate }

public enum ClashSelectionMode { Manual, CurrentSelection, Set, Model, Level, Category }

public enum HistogramDisplayUnit { Manpower, ManDay, Quantity }

public enum HistogramBinSize { Day, Week, Month }

public enum HistogramDataSource { Estimate, Schedule, Compare }

public enum PdfReportKey
{
    MucSummary, CtSummary, UnitPriceDetail, TotalInvestment, BidTable, BidSummary,
    ConstructionPackage, EquipmentPackage, Escalation, ConsultingDetail, ProjectMgmtDetail,
    OtherCostDetail, CompensationDetail, EquipmentDetail, ContingencyDetail,
    MaterialSummary, MaterialBreakdown, LaborSummary, MachineSummary
}

public enum LogoPosition { Center, TopRight, BottomRight }

public enum PdfBarState { NotStarted, InProgress, Completed, Behind, Overdue }

public enum SchedulePaperSize { A1, A2, A3, A4 }

public enum ScheduleBarColorMode { Default, Status, Mono }

public enum ScheduleBarLabelMode { None, NamePercent, DatePercent }

public enum ScheduleLegendMode { Off, End, PageFooter }

public enum SummaryRowStyle { Section, SubSection, Item, Detail, Total, GrandTotal }

public enum ConstructionLineKind { Item, Section, Total, GrandTotal }

public enum BreakdownRowKind { WorkItem, GroupHeader, Resource }

public enum UnitPriceRowKind { Work, ResourceGroup, Resource, WorkTotal, Summary }

public enum BidRowKind { Work, GrandTotal }

public enum MatchReason { NoMatch, NormCodeExact, NameFuzzy }

/// <summary>Kind of an OutputMessage line.</summary>
public enum MessageType { Info, Warning, Error }
