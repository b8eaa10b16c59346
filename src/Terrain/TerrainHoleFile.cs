using System.Globalization;
using System.IO;
using System.Linq;
using ClosedXML.Excel;

namespace GalvoFen.Terrain;

/// <summary>
/// File hố khoan (.xlsx / .csv / .txt): mỗi dòng = một lớp đất của một hố —
/// Tên hố · N(X) · E(Y) [· cao độ miệng] · Lớp đất · Độ sâu đáy lớp (TÍNH THEO MIỆNG).
/// Hố trùng tên → gộp N/E/cao độ từ dòng sớm nhất. Cao độ miệng trống → miệng = mặt đất.
/// </summary>
public sealed class TerrainHoleFile
{
    public sealed class Hole
    {
        public string Name { get; set; } = "";
        public double X { get; set; } = double.NaN;
        public double Y { get; set; } = double.NaN;
        public double? Z { get; set; }             // null = mặt đất (cao độ miệng trống)
        public List<(string Layer, double Bottom)> Rows { get; } = new();
    }

    public string FileName { get; private set; } = "";
    public int Skipped { get; private set; }
    public List<Hole> Holes { get; } = new();

    /// <summary>
    /// Holes without coordinates are ignored; if none have any, All over an empty set makes this
    /// true whenever holes exist.
    /// </summary>
    public bool GuessGeo => Holes.Count > 0 && Holes.Where(h => double.IsFinite(h.X))
        .All(h => Math.Abs(h.X) > 50_000 && Math.Abs(h.Y) > 50_000);

    public static TerrainHoleFile Read(string path)
    {
        var f = new TerrainHoleFile { FileName = System.IO.Path.GetFileName(path) };
        var rows = new List<string[]>();
        string ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
        bool commaDecimal = true;
        if (ext is ".xlsx" or ".xlsm")
        {
            using var wb = new XLWorkbook(path);
            var ws = wb.Worksheets.First();
            var used = ws.RangeUsed();
            if (used is not null)
            {
                int c0 = used.FirstColumn().ColumnNumber(), c1 = used.LastColumn().ColumnNumber();
                foreach (var row in used.Rows())
                {
                    var cells = new string[c1 - c0 + 1];
                    for (int c = c0; c <= c1; c++)
                    {
                        var cell = ws.Cell(row.RowNumber(), c);
                        // Ô số: lấy giá trị gốc, không theo định dạng hiển thị (định dạng "0.0" có thể làm tròn)
                        cells[c - c0] = cell.DataType == XLDataType.Number && cell.TryGetValue<double>(out var d)
                            ? d.ToString("R", CultureInfo.InvariantCulture)
                            : cell.GetFormattedString();
                    }
                    rows.Add(cells);
                }
            }
        }
        else
        {
            string[] lines = File.ReadAllLines(path, System.Text.Encoding.UTF8);
            bool anyTabSemi = lines.Any(l => l.Contains('\t') || l.Contains(';'));
            foreach (string raw in lines)
            {
                if (raw.Trim().Length == 0) continue;
                // The separator is picked per line; a file with no tab or semicolon on any line
                // uses '.' decimals.
                char d = raw.Contains('\t') ? '\t' : raw.Contains(';') ? ';' : ',';
                if (d == ',' && !anyTabSemi) commaDecimal = false;
                rows.Add(raw.Split(d).Select(c => c.Trim().Trim('"').Trim()).ToArray());
            }
        }
        f.Parse(rows, commaDecimal);
        return f;
    }

    private void Parse(List<string[]> rows, bool commaDecimal)
    {
        // 5 hay 6 cột: có cột cao độ miệng hay không
        bool has6 = rows.Any(r => double.IsFinite(ParseNum(GetStr(r, 5), commaDecimal)) && GetStr(r, 4).Length > 0);
        int cZ = has6 ? 4 : 3;
        Hole? cur = null;
        bool started = false;
        foreach (string[] r in rows)
        {
            double bottom = ParseNum(GetStr(r, cZ + 1), commaDecimal), z = has6 ? ParseNum(GetStr(r, 3), commaDecimal) : double.NaN;
            string layer = GetStr(r, cZ);
            // Dòng dữ liệu hợp lệ: có độ sâu đáy lớp + tên lớp; header hoặc dòng sai bỏ qua
            if (!double.IsFinite(bottom) || layer.Length == 0) { if (started) Skipped++; continue; }
            string name = GetStr(r, 0);
            // A blank name continues the current hole, so only a hole's first row needs the name;
            // names match case-insensitively.
            if (name.Length > 0 && (cur is null || !string.Equals(cur.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                // A name seen earlier reopens that hole, so non-adjacent rows of one borehole
                // merge into it.
                cur = Holes.FirstOrDefault(h => string.Equals(h.Name, name, StringComparison.OrdinalIgnoreCase));
                if (cur is null) { cur = new Hole { Name = name }; Holes.Add(cur); }
            }
            // A data row before any named hole has no owner and is skipped.
            if (cur is null) { Skipped++; continue; }
            started = true;
            double x = ParseNum(GetStr(r, 1), commaDecimal), y = ParseNum(GetStr(r, 2), commaDecimal);
            // Only the first finite coordinates and elevation are kept; later differing values on
            // the same hole are ignored.
            if (double.IsFinite(x) && double.IsFinite(y) && !double.IsFinite(cur.X)) { cur.X = x; cur.Y = y; }
            if (double.IsFinite(z) && cur.Z is null) cur.Z = z;
            cur.Rows.Add((layer, bottom));
        }
    }

    private static double ParseNum(string s, bool commaDecimal)
    {
        s = (s ?? "").Trim().Replace(" ", "").Replace('\u00A0'.ToString(), "");
        // A trailing unit, as in "3.5m", is stripped before parsing.
        if (s.EndsWith("m", StringComparison.OrdinalIgnoreCase)) s = s[..^1];
        if (s.Length == 0) return double.NaN;
        if (commaDecimal)
        {
            if (s.Contains(',') && s.Contains('.')) s = s.Replace(".", "").Replace(',', '.');
            else s = s.Replace(',', '.');
        }
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) && double.IsFinite(d) ? d : double.NaN;
    }

    internal static string GetStr(string[] r, int i) => i < r.Length ? (r[i] ?? "").Trim() : "";

    /// <summary>Sinh file mẫu (.xlsx): hàng tiêu đề + 2 hố mẫu theo danh sách lớp đất.</summary>
    public static void WriteTemplate(string path, IList<TerrainLayer> layers, bool geo)
    {
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add("Hố khoan");
        string[] h = ["Hố khoan", geo ? "Bắc (N)" : "X (m)", geo ? "Đông (E)" : "Y (m)",
            "Cao độ miệng (m)", "Lớp đất", "Độ sâu đáy lớp (m)"];
        for (int i = 0; i < h.Length; i++) { ws.Cell(1, i + 1).Value = h[i]; ws.Cell(1, i + 1).Style.Font.Bold = true; }
        var names = layers.Count > 0 ? layers.Select(l => l.Name).ToList() : new List<string> { "Lớp 1", "Lớp 2", "Lớp 3" };
        int r = 2;
        for (int k = 0; k < 2; k++)
        {
            double bottom = 0;
            for (int i = 0; i < names.Count; i++)
            {
                // Bottoms accumulate: for three layers and k=0, depths 1.5, 4.0, 10.0; the last
                // step adds 6.0.
                bottom += i < names.Count - 1 ? 1.5 + i + k * 0.5 : 6.0;
                if (i == 0)
                {
                    // Name, coordinates and collar elevation appear only on a hole's first row,
                    // matching Parse, which carries them from the first row.
                    ws.Cell(r, 1).Value = "HK" + (k + 1); ws.Cell(r, 2).Value = geo ? 1190000 + k * 40.0 : k * 40.0;
                    ws.Cell(r, 3).Value = geo ? 601000 + k * 25.0 : k * 25.0; ws.Cell(r, 4).Value = 2.5 + k * 0.3;
                }
                ws.Cell(r, 5).Value = names[i]; ws.Cell(r, 6).Value = Math.Round(bottom, 2);
                r++;
            }
        }
        ws.Cell(r + 1, 1).Value = "Mỗi dòng 1 lớp, theo độ sâu tăng dần. Dòng cuối mỗi hố là độ sâu kết thúc hố khoan. Cao độ miệng để trống: theo mặt đất.";
        ws.Columns().AdjustToContents();
        wb.SaveAs(path);
    }
}
