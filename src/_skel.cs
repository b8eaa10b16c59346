namespace GalvoFen.Models {
}
namespace GalvoFen.Services {
public class BidSummaryReportService {}
public class BidTableReportService {}
public class ConstructionPackageReportService {}
}
namespace GalvoFen.Services.Seeds {
}