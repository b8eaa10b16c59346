/*
 * Imports Excel seed files into the master fee tables, one regulation per file, and reports the
 * outcome file by file. ImportAllFromDirectory gets the file list from RegulationSeedManifest.Scan
 * and calls ImportFile for each file. ImportFile reads the workbook, settles the regulation code,
 * and upserts the regulation header. It then upserts one rate table per cell and work type through
 * the fee service that matches the file's kind. All four services are built on the same
 * MasterDbContext. ImportFile catches every exception, so one bad file is recorded in its report
 * and the loop moves on to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalvoFen.Models;

namespace GalvoFen.Services.Seeds
{
    /// <summary>
    /// Importer cấp top-level cho schema chế độ soạn thảo Excel.
    /// </summary>
    public sealed class RegulationSeedImporter
    {
        /// <summary>
        /// Each service wraps the context passed to the constructor, and each one serves only one
        /// SeedKind family. The importer never uses the context directly after construction.
        /// </summary>
        private readonly ConsultingFeeService _consulting;
        private readonly ProjectMgmtFeeService _projectMgmt;
        private readonly OtherCostFeeService _otherCost;
        private readonly ConstructionCostFeeService _construction;
        private readonly RegulationSeedExcelReader _reader;

        public RegulationSeedImporter(MasterDbContext db)
        {
            // The discard exists only to throw ArgumentNullException before any service is built;
            // the context itself is not stored in a field.
            _ = db ?? throw new ArgumentNullException(nameof(db));
            _consulting = new ConsultingFeeService(db);
            _projectMgmt = new ProjectMgmtFeeService(db);
            _otherCost = new OtherCostFeeService(db);
            _construction = new ConstructionCostFeeService(db);
            _reader = new RegulationSeedExcelReader();
        }

        /// <summary>
        /// Quét thư mục seeds (mặc định <see cref="RegulationSeedManifest.DefaultSeedsDirectory"/>),
        /// đọc từng file, upsert vào 4 bảng master tương ứng với Kind.
        /// Per-file isolation: lỗi của 1 file không rollback file khác.
        /// </summary>
        public SeedImportReport ImportAllFromDirectory(string directory = null)
        {
            var report = new SeedImportReport();
            var files = RegulationSeedManifest.Scan(directory);
            // Scan returns an empty list both when the folder is missing and when no file name
            // parses. In either case nothing is written to the database, and the report holds one
            // global warning and no file entries.
            if (files.Count == 0)
            {
                // A null directory falls back to the same default folder that Scan uses, so the
                // warning names the folder that was actually scanned.
                var dir = directory ?? RegulationSeedManifest.DefaultSeedsDirectory;
                report.GlobalWarnings.Add($"Folder seed '{dir}' không có file .xlsx nào - DB giữ nguyên trạng thái hiện tại.");
                return report;
            }
            // Scan sorts the files by Kind and then by FileName, so imports run in that order.
            foreach (var seedFile in files)
            {
                var fileReport = ImportFile(seedFile);
                report.Files.Add(fileReport);
            }
            return report;
        }

        /// <summary>
        /// Public entry point for a single file, also called by the directory loop. It never
        /// throws; every failure ends up in the returned report.
        /// </summary>
        public SeedFileReport ImportFile(SeedFile seedFile)
        {
            var fileReport = new SeedFileReport
            {
                FileName = seedFile.FileName,
                Kind = seedFile.Kind,
                RegulationCode = seedFile.RegulationCodeFromFileName
            };
            try
            {
                // The reader is given the kind parsed from the file name. Any read error jumps to
                // the catch block before anything is written.
                var doc = _reader.Read(seedFile.FilePath, seedFile.Kind);
                fileReport.Warnings.AddRange(doc.Warnings);

                // The comparison ignores case, so a file "nd79_2025_Consulting" with _Meta code
                // "ND79_2025" raises no warning. Every write below uses doc.Meta.RegulationCode,
                // so the _Meta value wins whether or not the codes match.
                if (!string.Equals(doc.Meta.RegulationCode, seedFile.RegulationCodeFromFileName, StringComparison.OrdinalIgnoreCase))
                {
                    fileReport.Warnings.Add(
                        $"RegulationCode trong _Meta ('{doc.Meta.RegulationCode}') " +
                        $"không khớp tên file ('{seedFile.RegulationCodeFromFileName}'). " +
                        $"Dùng giá trị _Meta.");
                    fileReport.RegulationCode = doc.Meta.RegulationCode;
                }

                // The header is written before any rate table. If this call throws, no cells from
                // this file are imported.
                UpsertRegulation(doc);

                // The dispatch uses seedFile.Kind, while UpsertRegulation switches on doc.Kind. A
                // kind outside the four cases imports no cells, yet the file is still marked as a
                // success.
                switch (seedFile.Kind)
                {
                    case SeedKind.Consulting:
                        ImportConsultingCells(doc, fileReport);
                        break;
                    case SeedKind.ProjectMgmt:
                        ImportProjectMgmtCells(doc, fileReport);
                        break;
                    case SeedKind.OtherCost:
                        ImportOtherCostCells(doc, fileReport);
                        break;
                    case SeedKind.Construction:
                        ImportConstructionCells(doc, fileReport);
                        break;
                }

                fileReport.Success = true;
            }
            catch (Exception ex)
            {
                // Writes made by the services before the exception are not undone here. Error
                // keeps only the exception type name and its message.
                fileReport.Success = false;
                fileReport.Error = $"{ex.GetType().Name}: {ex.Message}";
            }
            return fileReport;
        }

        // ============================================================
        // Regulation upsert
        // ============================================================

        private void UpsertRegulation(SeedDocument doc)
        {
            // There is one branch per family. Consulting, ProjectMgmt and OtherCost overwrite the
            // header with _Meta values as they stand.
            switch (doc.Kind)
            {
                case SeedKind.Consulting:
                    _consulting.UpsertRegulation(new ConsultingRegulation
                    {
                        Code = doc.Meta.RegulationCode,
                        DisplayName = doc.Meta.DisplayName,
                        EffectiveDate = doc.Meta.EffectiveDate,
                        SortOrder = doc.Meta.SortOrder,
                        IsActive = doc.Meta.IsActive,
                        Notes = BuildNotes(doc.Meta),
                    });
                    break;

                case SeedKind.ProjectMgmt:
                    _projectMgmt.UpsertRegulation(new ProjectMgmtRegulation
                    {
                        Code = doc.Meta.RegulationCode,
                        DisplayName = doc.Meta.DisplayName,
                        EffectiveDate = doc.Meta.EffectiveDate,
                        SortOrder = doc.Meta.SortOrder,
                        IsActive = doc.Meta.IsActive,
                        Notes = BuildNotes(doc.Meta),
                    });
                    break;

                case SeedKind.OtherCost:
                    _otherCost.UpsertRegulation(new OtherCostRegulation
                    {
                        Code = doc.Meta.RegulationCode,
                        DisplayName = doc.Meta.DisplayName,
                        EffectiveDate = doc.Meta.EffectiveDate,
                        SortOrder = doc.Meta.SortOrder,
                        IsActive = doc.Meta.IsActive,
                        Notes = BuildNotes(doc.Meta),
                    });
                    break;

                case SeedKind.Construction:
                {
                    // GeneralCostRegulation có nhiều field bổ sung (LegalSummary, Basis*Description, Regional...).
                    // Khi import qua Excel (_Meta chỉ có các khoá cơ bản), nếu upsert kiểu cũ thì sẽ RESET
                    // các field này thành chuỗi rỗng / null → mất dữ liệu. Đọc bản ghi hiện có và giữ nguyên
                    // field mở rộng — Excel chỉ ghi đè các field cơ bản.
                    var existing = _construction
                        .GetRegulations(includeInactive: true)
                        .FirstOrDefault(r => string.Equals(r.Code, doc.Meta.RegulationCode, StringComparison.OrdinalIgnoreCase));

                    // Nếu DateTime không parse được thì giữ ngày cũ (plain DateTime không nullable → fallback default).
                    var effective = doc.Meta.EffectiveDate > DateTime.MinValue ? doc.Meta.EffectiveDate : (existing?.EffectiveDate ?? DateTime.MinValue);
                    // Here 0 counts as "not given", in the same way DateTime.MinValue does for the
                    // effective date on the line above. For example, a _Meta SortOrder of 0 with
                    // an existing value of 5 keeps 5, and with no existing record it stays 0. The
                    // lookup includes inactive regulations and ignores case, so a deactivated
                    // record also keeps its values.
                    var sortOrder = doc.Meta.SortOrder != 0 ? doc.Meta.SortOrder : (existing?.SortOrder ?? 0);

                    // For a regulation that does not exist yet, the extended fields start as empty
                    // strings rather than null.
                    _construction.UpsertRegulation(new GeneralCostRegulation
                    {
                        Code = doc.Meta.RegulationCode,
                        DisplayName = doc.Meta.DisplayName,
                        EffectiveDate = effective,
                        SortOrder = sortOrder,
                        IsActive = doc.Meta.IsActive,
                        Notes = BuildNotes(doc.Meta),
                        LegalSummary = existing?.LegalSummary ?? "",
                        Basis31Description = existing?.Basis31Description ?? "",
                        Basis32Description = existing?.Basis32Description ?? "",
                        RegionalAdjustmentNote = existing?.RegionalAdjustmentNote ?? "",
                    });
                    break;
                }
            }
        }

        /// <summary>
        /// Builds the stored Notes text. Without SourceUrl it returns Notes, or "" when Notes is
        /// null. With a URL, a null Notes joins as empty and Trim removes the leading newline.
        /// Notes null with SourceUrl "x" gives "Nguồn: x".
        /// </summary>
        private static string BuildNotes(SeedMeta meta)
        {
            if (string.IsNullOrEmpty(meta.SourceUrl)) return meta.Notes ?? "";
            return (meta.Notes + "\nNguồn: " + meta.SourceUrl).Trim();
        }

        // ============================================================
        // Cell import — per family
        // ============================================================

        private void ImportConsultingCells(SeedDocument doc, SeedFileReport report)
        {
            // Each cell can hold brackets for several work types, and each non-empty work type
            // becomes its own rate table tagged with the cell's FeeCode.
            foreach (var cell in doc.Cells)
            {
                foreach (var (workTypeKey, brackets) in cell.BracketsByWorkType)
                {
                    // An empty bracket list writes nothing, so any table already stored for that
                    // key is left as it is, and the skip is counted.
                    if (brackets.Count == 0)
                    {
                        report.CellsSkippedEmpty++;
                        continue;
                    }
                    // Interpolation defaults to "Linear". The source defaults to
                    // "<RegulationCode>/<SheetName>", for example "ND79_2025/Sheet1".
                    var interp = cell.InterpolationByWorkType.GetValueOrDefault(workTypeKey, "Linear");
                    var src = cell.SourceDocByWorkType.GetValueOrDefault(workTypeKey, doc.Meta.RegulationCode + "/" + cell.SheetName);
                    var rt = new ConsultingRateTable
                    {
                        FeeCode = cell.FeeCode,
                        RegulationCode = doc.Meta.RegulationCode,
                        WorkTypeKey = workTypeKey,
                        InterpolationMode = interp,
                        SourceDocument = src,
                    };
                    // Only Threshold and Rate are copied from each parsed bracket, in the order
                    // the reader produced them.
                    rt.SetBrackets(brackets.Select(b => new ConsultingRateBracket { Threshold = b.Threshold, Rate = b.Rate }));
                    _consulting.UpsertRateTable(rt);
                    // This counts rate tables, one per work type, not worksheet cells.
                    report.CellsImported++;
                }
            }
        }

        /// <summary>
        /// This is the same loop as consulting, but cell.FeeCode is not carried into the table. The
        /// table holds only the regulation code, the work type and its brackets.
        /// </summary>
        private void ImportProjectMgmtCells(SeedDocument doc, SeedFileReport report)
        {
            foreach (var cell in doc.Cells)
            {
                foreach (var (workTypeKey, brackets) in cell.BracketsByWorkType)
                {
                    if (brackets.Count == 0)
                    {
                        report.CellsSkippedEmpty++;
                        continue;
                    }
                    var interp = cell.InterpolationByWorkType.GetValueOrDefault(workTypeKey, "Linear");
                    var src = cell.SourceDocByWorkType.GetValueOrDefault(workTypeKey, doc.Meta.RegulationCode + "/" + cell.SheetName);
                    var rt = new ProjectMgmtRateTable
                    {
                        RegulationCode = doc.Meta.RegulationCode,
                        WorkTypeKey = workTypeKey,
                        InterpolationMode = interp,
                        SourceDocument = src,
                    };
                    // Project-management tables also take ConsultingRateBracket items, so the
                    // bracket shape is shared across the families.
                    rt.SetBrackets(brackets.Select(b => new ConsultingRateBracket { Threshold = b.Threshold, Rate = b.Rate }));
                    _projectMgmt.UpsertRateTable(rt);
                    report.CellsImported++;
                }
            }
        }

        /// <summary>
        /// Here the cell's FeeCode is stored as OtherCostCode.
        /// </summary>
        private void ImportOtherCostCells(SeedDocument doc, SeedFileReport report)
        {
            foreach (var cell in doc.Cells)
            {
                foreach (var (workTypeKey, brackets) in cell.BracketsByWorkType)
                {
                    if (brackets.Count == 0)
                    {
                        report.CellsSkippedEmpty++;
                        continue;
                    }
                    var interp = cell.InterpolationByWorkType.GetValueOrDefault(workTypeKey, "Linear");
                    var src = cell.SourceDocByWorkType.GetValueOrDefault(workTypeKey, doc.Meta.RegulationCode + "/" + cell.SheetName);
                    var rt = new OtherCostRateTable
                    {
                        RegulationCode = doc.Meta.RegulationCode,
                        WorkTypeKey = workTypeKey,
                        OtherCostCode = cell.FeeCode,
                        InterpolationMode = interp,
                        SourceDocument = src,
                    };
                    rt.SetBrackets(brackets.Select(b => new ConsultingRateBracket { Threshold = b.Threshold, Rate = b.Rate }));
                    _otherCost.UpsertRateTable(rt);
                    report.CellsImported++;
                }
            }
        }

        /// <summary>
        /// Construction tables carry a cost basis instead of a fee code.
        /// </summary>
        private void ImportConstructionCells(SeedDocument doc, SeedFileReport report)
        {
            foreach (var cell in doc.Cells)
            {
                // BasisType trống → mặc định "TotalDirect".
                var basisType = string.IsNullOrWhiteSpace(cell.BasisType) ? "TotalDirect" : cell.BasisType;

                // Every work type in a cell shares the basis chosen above, including the
                // "TotalDirect" default.
                foreach (var (workTypeKey, brackets) in cell.BracketsByWorkType)
                {
                    if (brackets.Count == 0)
                    {
                        report.CellsSkippedEmpty++;
                        continue;
                    }
                    var interp = cell.InterpolationByWorkType.GetValueOrDefault(workTypeKey, "Linear");
                    var src = cell.SourceDocByWorkType.GetValueOrDefault(workTypeKey, doc.Meta.RegulationCode + "/" + cell.SheetName);
                    var rt = new GeneralCostRateTable
                    {
                        RegulationCode = doc.Meta.RegulationCode,
                        WorkTypeKey = workTypeKey,
                        Basis = basisType,
                        InterpolationMode = interp,
                        SourceDocument = src,
                    };
                    rt.SetBrackets(brackets.Select(b => new ConsultingRateBracket { Threshold = b.Threshold, Rate = b.Rate }));
                    // This upserts through the construction service, the same service whose header
                    // was merged with existing fields in UpsertRegulation.
                    _construction.UpsertRateTable(rt);
                    report.CellsImported++;
                }
            }
        }
    }
}
