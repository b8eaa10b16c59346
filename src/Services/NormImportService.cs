using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using ClosedXML.Excel;
using GalvoFen.Models;

namespace GalvoFen.Services;

/// <summary>
/// Column layout of a norm workbook: a row with a code in CodeColumn opens a norm; the rows under
/// it list its resources (name, unit, amount), grouped by the heading rows "Vật liệu",
/// "Nhân công" and "Máy thi công".
/// </summary>
public sealed class NormImportProfile
{
    public int FirstDataRow { get; init; } = 2;
    public int CodeColumn { get; init; } = 1;
    public int NameColumn { get; init; } = 2;
    public int UnitColumn { get; init; } = 3;
    public int AmountColumn { get; init; } = 4;
    public string SourceDocument { get; init; } = "TT12-2021";

    public static NormImportProfile TT12Default() => new();
}

/// <summary>Reads the state norm library from Excel or JSON and commits it as master norms.</summary>
public class NormImportService
{
    private readonly NormLibraryService _library;
    public NormImportService(NormLibraryService library) => _library = library ?? throw new ArgumentNullException(nameof(library));

    public sealed class ImportResult
    {
        public string FileName { get; init; } = "";
        public int TotalRowsRead { get; set; }
        public List<NormItem> Norms { get; } = new();
        public List<string> Warnings { get; } = new();
        public int TotalNorms => Norms.Count;
        public int TotalResources => Norms.Sum(n => n.Resources.Count);
    }

    /// <summary>JSON array of <see cref="NormItem"/>.</summary>
    public ImportResult ImportFromJson(string path)
    {
        var r = new ImportResult { FileName = Path.GetFileName(path) };
        var norms = JsonSerializer.Deserialize<List<NormItem>>(File.ReadAllText(path)) ?? new();
        r.TotalRowsRead = norms.Count;
        foreach (var n in norms)
            if (string.IsNullOrWhiteSpace(n.Code)) r.Warnings.Add("Bỏ qua định mức không có mã hiệu."); else r.Norms.Add(n);
        return r;
    }

    public ImportResult ImportFromExcel(string path, NormImportProfile profile)
    {
        var r = new ImportResult { FileName = Path.GetFileName(path) };
        using var wb = new XLWorkbook(path);
        var ws = wb.Worksheets.First();
        int last = ws.LastRowUsed()?.RowNumber() ?? 0;
        NormItem? cur = null;
        ResourceType section = ResourceType.Material;
        for (int row = profile.FirstDataRow; row <= last; row++)
        {
            string code = ws.Cell(row, profile.CodeColumn).GetString().Trim();
            string name = ws.Cell(row, profile.NameColumn).GetString().Trim();
            string unit = ws.Cell(row, profile.UnitColumn).GetString().Trim();
            if (code.Length == 0 && name.Length == 0) continue;
            r.TotalRowsRead++;
            if (code.Length > 0)
            {
                cur = new NormItem { Code = code, Name = name, Unit = unit, Scope = NormScope.Master, SourceDocument = profile.SourceDocument };
                r.Norms.Add(cur);
                section = ResourceType.Material;
                continue;
            }
            var heading = name.TrimEnd(':').ToLowerInvariant();
            if (heading == "vật liệu") { section = ResourceType.Material; continue; }
            if (heading == "nhân công") { section = ResourceType.Labor; continue; }
            if (heading is "máy thi công" or "máy") { section = ResourceType.Machine; continue; }
            if (cur == null) { r.Warnings.Add($"Dòng {row}: hao phí không thuộc định mức nào."); continue; }
            if (!ws.Cell(row, profile.AmountColumn).TryGetValue<double>(out var amount))
            {
                r.Warnings.Add($"Dòng {row}: hao phí '{name}' không có số lượng.");
                continue;
            }
            // A "%" row (e.g. "Vật liệu khác 2 %") keeps the percent as its consumption, as the
            // grid shows it, and the fraction of its group's cost as GroupPercent.
            bool pct = unit == "%";
            cur.Resources.Add(new NormResource
            {
                Type = section, Name = name, Unit = unit, Consumption = amount,
                IsPercentOfGroup = pct, GroupPercent = pct ? amount / 100.0 : 0
            });
        }
        return r;
    }

    public int CommitImport(IEnumerable<NormItem> norms) => _library.ImportMaster(norms);
}
