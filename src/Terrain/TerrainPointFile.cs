using System.Globalization;
using System.IO;
using System.Linq;
using ClosedXML.Excel;

namespace GalvoFen.Terrain;

/// <summary>
/// Đọc file tọa độ mặt đất (.txt / .csv / .xlsx): tự nhận cột và dấu phân tách,
/// số kiểu phẩy lẫn chấm thập phân, dòng sai định dạng bị bỏ qua và được đếm.
/// </summary>
public sealed class TerrainPointFile
{
    public string FileName { get; private set; } = "";
    /// <summary>Mỗi dòng = các cột số đọc được theo thứ tự.</summary>
    public List<double[]> Rows { get; } = new();
    public int Columns { get; private set; }
    public int Skipped { get; private set; }

    /// <summary>Gợi ý chỉ số cột phía Bắc/Đông/Cao độ; bằng -1 nếu không đoán được.</summary>
    public int GuessN { get; private set; } = -1;
    public int GuessE { get; private set; } = -1;
    public int GuessZ { get; private set; } = -1;
    /// <summary>true: tìm được hai cột tọa độ lớn (N, E) và một cột cao độ nhỏ.</summary>
    public bool GuessGeo { get; private set; }

    public static TerrainPointFile Read(string path)
    {
        var f = new TerrainPointFile { FileName = System.IO.Path.GetFileName(path) };
        string ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
        if (ext is ".xlsx" or ".xlsm") f.ReadExcel(path);
        else f.ReadText(path);
        f.Columns = f.Rows.Count == 0 ? 0 : f.Rows.Max(r => r.Length);
        f.Guess();
        return f;
    }

    private void ReadText(string path)
    {
        foreach (string raw in File.ReadAllLines(path, System.Text.Encoding.UTF8))
        {
            string line = raw.Trim();
            if (line.Length == 0) continue;
            // Dấu phân tách: tab, chấm phẩy, dấu phẩy hoặc khoảng trắng
            char[] delims;
            bool commaDecimal;
            // Tab or semicolon separators imply a comma decimal mark, so "12,5" stays one number;
            // plain comma-separated lines use '.' for decimals.
            if (line.Contains('\t')) { delims = ['\t']; commaDecimal = true; }
            else if (line.Contains(';')) { delims = [';']; commaDecimal = true; }
            // ≥2 dấu phẩy (trừ khi mỗi cột cách bằng khoảng trắng có tối đa một phẩy ở giữa), hoặc có phẩy mà không có khoảng trắng: phẩy là dấu tách, '.' là thập phân
            else if ((line.Count(c => c == ',') >= 2 || (line.Contains(',') && !line.Contains(' '))) && !SpaceWithCommaDecimals(line)) { delims = [',']; commaDecimal = false; }
            else { delims = [' ']; commaDecimal = true; }  // khoảng trắng + phẩy thập phân

            // Empty entries are dropped, so runs of spaces do not shift columns; rows may still
            // differ in length, which later code checks with bounds tests.
            double[] nums = line.Split(delims, StringSplitOptions.RemoveEmptyEntries)
                .Select(c => c.Trim()).ToArray()
                .Select(c => ParseCell(c, commaDecimal)).ToArray();
            // Three finite numbers is the minimum for a point, so headers, blank-ish lines and
            // two-column rows are counted in Skipped instead of stored.
            if (nums.Count(double.IsFinite) >= 3) Rows.Add(nums);
            else Skipped++;
        }
    }

    /// <summary>true: dòng tách bằng khoảng trắng, mỗi cột có tối đa một dấu phẩy thập phân nằm giữa.</summary>
    private static bool SpaceWithCommaDecimals(string line)
    {
        var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 3 && parts.All(p => p.Count(c => c == ',') <= 1 && !p.StartsWith(',') && !p.EndsWith(','));
    }

    private void ReadExcel(string path)
    {
        using var wb = new XLWorkbook(path);
        var ws = wb.Worksheets.First();
        var used = ws.RangeUsed();
        if (used is null) return;
        foreach (var row in used.Rows())
        {
            double[] nums = row.Cells().Select(c =>
                c.DataType == XLDataType.Number && c.TryGetValue<double>(out var d) ? d
                    : ParseCell(c.GetFormattedString(), commaDecimal: true)).ToArray();
            if (nums.Count(double.IsFinite) >= 3) Rows.Add(nums);
            else Skipped++;
        }
    }

    /// <summary>Một ô → số; chuẩn hóa dấu ngăn hàng nghìn và dấu phẩy thập phân Châu Âu.</summary>
    private static double ParseCell(string s, bool commaDecimal)
    {
        s = s.Trim().Trim('"').Replace(" ", "").Replace('\u00A0'.ToString(), "");
        if (s.Length == 0) return double.NaN;
        if (commaDecimal)
        {
            // Có cả '.' và ',': '.' là phân tách nghìn, ',' là thập phân
            if (s.Contains(',') && s.Contains('.')) s = s.Replace(".", "").Replace(',', '.');
            else s = s.Replace(',', '.');
        }
        // Unparsable or infinite values return NaN rather than throwing, so one bad cell costs
        // only its column, not the line.
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) && double.IsFinite(d) ? d : double.NaN;
    }

    /// <summary>
    /// Đoán cột N/E/Z dựa độ lớn giá trị mỗi cột: hai cột có trị tuyệt đối trung bình > 50 000 là tọa độ
    /// (lớn nhất = Bắc, gần 500 000 nhất = Đông), cột còn lại có trung bình &lt; 9000 là cao độ.
    /// </summary>
    private void Guess()
    {
        if (Rows.Count == 0 || Columns < 3) return;
        // Thống kê mỗi cột có ít nhất 80% dòng là số
        var cols = new List<(int i, double mean, double min, double max, bool integer, double coverage)>();
        for (int i = 0; i < Columns; i++)
        {
            var vals = Rows.Where(r => i < r.Length && double.IsFinite(r[i])).Select(r => r[i]).ToList();
            double coverage = vals.Count / (double)Rows.Count;
            // Columns numeric in under 80% of rows are ignored, so a mostly-text column cannot be
            // chosen.
            if (coverage < 0.8) continue;
            bool isInt = vals.All(x => Math.Abs(x - Math.Round(x)) < 1e-9);
            cols.Add((i, vals.Average(), vals.Min(), vals.Max(), isInt, coverage));
        }
        if (cols.Count < 3) return;
        // Bỏ cột đầu nếu trông như cột số thứ tự (số nguyên, không âm, nhỏ), khi vẫn còn đủ 3 cột
        var gen = cols.Where(c => !(c.integer && c.min >= 0 && c.max <= Rows.Count * 10 && c.i == cols[0].i)).ToList();
        if (gen.Count >= 3) cols = gen;
        var first = cols.Where(c => Math.Abs(c.mean) > 50_000).ToList();
        if (first.Count >= 2)
        {
            var northCand = first.OrderByDescending(c => c.mean).First();
            var eastCand = first.Where(c => c.i != northCand.i).OrderBy(c => Math.Abs(c.mean - 500_000)).First();
            // Hai cột không chênh nhau rõ: lấy theo thứ tự cột
            if (Math.Abs(northCand.mean) < Math.Abs(eastCand.mean) * 1.3)
            {
                var two = first.OrderBy(c => c.i).Take(2).ToList();
                northCand = two[0]; eastCand = two[1];
            }
            // Cao độ: cột còn lại có trị tuyệt đối trung bình < 9000, ưu tiên cột đứng sau cùng
            var az = cols.Where(c => c.i != northCand.i && c.i != eastCand.i && Math.Abs(c.mean) < 9000)
                .OrderByDescending(c => c.i).FirstOrDefault();
            // A default tuple has coverage 0 while real entries have at least 0.8, so this detects
            // that no elevation column was found.
            if (az.coverage > 0) { GuessN = northCand.i; GuessE = eastCand.i; GuessZ = az.i; GuessGeo = true; return; }
        }
        // Fallback with no geographic match: the first three qualifying columns in file order,
        // GuessGeo false.
        GuessN = cols[0].i; GuessE = cols[1].i; GuessZ = cols[2].i; GuessGeo = false;
    }

    public List<double[]> Points(int cn, int ce, int cz)
    {
        var res = new List<double[]>();
        foreach (var r in Rows)
            if (cn < r.Length && ce < r.Length && cz < r.Length && cn >= 0 && ce >= 0 && cz >= 0)
            {
                double n = r[cn], e = r[ce], z = r[cz];
                if (double.IsFinite(n) && double.IsFinite(e) && double.IsFinite(z)) res.Add([n, e, z]);
            }
        return res;
    }
}
