/*
 * Shows the North tab of the coordinate window and lets the user set project north and the Project
 * Base Point. RefreshNorthAsync awaits CoordNorthBridge.InfoAsync, caches the snapshot in _north
 * and passes it to FillNorth, which writes the status texts, the candidate angles, any warnings,
 * the three reference points and the axis lists. Points move between shared and project
 * coordinates through ToProj/FromProj and the vector and angle helpers, all of which read
 * CoordFrameService's ProjFrame. The button handlers ask CoordNorthBridge.SolveAsync for a result,
 * copy the document's North, change only the affected fields and pass the copy to CommitNorth.
 * Status reports the outcome.
 */
using System;
using System.Collections.Generic;
using MessageBox = System.Windows.MessageBox;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Clipboard = System.Windows.Clipboard;
using Microsoft.Win32;

namespace GalvoFen.Coord;

public partial class CoordFrameWIN : Window
{
    /// <summary>
    /// Last snapshot from RefreshNorthAsync. BtnPnAtn_Click reads its Atn.Revit so that an angle
    /// box the user has not edited keeps the exact stored value.
    /// </summary>
    private CoordNorthInfo? _north;

    private async System.Threading.Tasks.Task RefreshNorthAsync()
    {
        var n = await CoordNorthBridge.InfoAsync();
        // The window may close while InfoAsync is pending; in that case the result is dropped and
        // no controls are touched.
        if (_closed)
            return;
        _north = n;
        FillNorth(n);
    }

    private void FillNorth(CoordNorthInfo n)
    {
        var doc = CoordFrameService.Instance.Doc;
        // A null or failed snapshot blanks every North text and point box, so numbers from an
        // earlier project or load are not left on screen.
        if (n == null || !n.Ok)
        {
            TxtAtn.Text = "-";
            TxtAtnText.Text = "3D View chưa sẵn sàng, mở tab 3D rồi bấm lại nút Coord.";
            TxtPn.Text = TxtPnNote.Text = TxtTn.Text = TxtPtNote.Text = TxtNorthFile.Text = "";
            foreach (TextBox t in NorthPointBoxes())
                t.Text = "";
            return;
        }
        string refPhrase = string.IsNullOrWhiteSpace(n.RefName) ? "mô hình chuẩn" : $"mô hình chuẩn \"{n.RefName}\"";
        TxtAtn.Text = n.Atn?.RevitText ?? "-";
        TxtAtnText.Text = n.Atn?.Text ?? "";
        // The box is not overwritten while it has keyboard focus, so a refresh cannot replace what
        // the user is typing.
        if (!TxtPnAtn.IsKeyboardFocusWithin)
            TxtPnAtn.Text = n.Atn != null ? Ang(n.Atn.Revit) : "";
        // Bắc dự án
        var pn = n.Pn;
        // A missing or unknown source maps to "", which the next check reads as "not known yet".
        var who = pn?.Source switch { "ifc" => $"Lấy theo file IFC của {refPhrase}", "grid" => $"Theo lưới trục của {refPhrase}", "user" => "Nhập góc", "none" => "Theo trục Y của hệ dự án (file IFC không ghi Bắc dự án, không có lưới trục)", _ => "" };
        if (who == "")
            TxtPn.Text = n.Ref == null ? "Chưa có mô hình chuẩn trong 3D View." : $"Đợi {refPhrase} nạp xong thông số.";
        else
            TxtPn.Text = $"{who}{(pn!.Auto && pn.Source != "user" ? " (GalvoFen tự lấy)" : "")}: {pn.Turn}.";
        var cand = new List<string>();
        var ifcC = n.Cand?.Ifc;
        var gridC = n.Cand?.Grid;
        var okN = new List<string>();
        if (ifcC?.Ok == true)
            okN.Add($"Lấy theo file IFC {ifcC.RevitText}");
        if (gridC?.Ok == true)
            okN.Add($"Theo lưới trục {gridC.RevitText}{(gridC.Total > 0 ? $" ({gridC.Count} trên {gridC.Total} trục)" : "")}");
        if (okN.Count > 0)
            cand.Add("Angle to True North nếu chọn: " + string.Join(", ", okN) + ".");
        // Lý do khi không lấy được
        if (ifcC != null && !ifcC.Ok && !string.IsNullOrEmpty(ifcC.Reason))
            cand.Add(ifcC.Reason);
        // The grid failure reason is shown only when the IFC candidate did not succeed. A working
        // IFC candidate hides the grid's failure.
        if (gridC != null && !gridC.Ok && !string.IsNullOrEmpty(gridC.Reason) && ifcC?.Ok != true)
            cand.Add(gridC.Reason);

        // A null Warn list is treated as empty.
        foreach (string w in n.Warn ?? new())
            cand.Add("⚠ " + w);
        TxtPnNote.Text = string.Join("\n", cand);
        // Bắc quốc gia
        var tn = n.Tn;
        TxtTn.Text = tn?.Source == "geo"
            ? $"Theo hệ toạ độ quốc gia của dự án{(string.IsNullOrWhiteSpace(tn.GeoName) ? "" : $" ({tn.GeoName})")}: {tn.Turn}. Sửa ở tab Hệ toạ độ quốc gia."
            : tn?.Source == "ifc"
                ? $"Theo TrueNorth trong file IFC của {refPhrase} (dự án chưa khai hệ toạ độ quốc gia): {tn.Turn}."
                : "Theo trục Y của hệ dự án (dự án chưa khai hệ toạ độ quốc gia, file IFC không ghi TrueNorth).";
        // Điểm trong bản vẽ
        SetNorthPoint(n.Io, TxtIoX, TxtIoY, TxtIoZ, TxtIoN, TxtIoE, TxtIoH);
        SetNorthPoint(n.Pbp, TxtPbpX, TxtPbpY, TxtPbpZ, TxtPbpN, TxtPbpE, TxtPbpH);
        SetNorthPoint(n.Sp, TxtSpX, TxtSpY, TxtSpZ, TxtSpN, TxtSpE, TxtSpH);
        string ioFrom = n.Io?.Source switch
        {
            "IfcSite" => $"theo phép đặt IfcSite của {refPhrase}",
            "IfcBuilding" => $"theo phép đặt IfcBuilding của {refPhrase}",
            "file" => $"gốc file IFC của {refPhrase}",
            _ => "chưa có mô hình chuẩn",
        };
        // "io" means the Project Base Point was never placed. "axes" names the crossing only when
        // exactly two axis names are stored.
        string pbpAt = n.Pbp?.Source == "io" ? "trùng Internal Origin (chưa đặt)"
                       : n.Pbp?.Source == "axes" ? (n.Pbp!.Axes is { Count: 2 } ax ? $"tại giao trục {ax[0]} x {ax[1]}" : "tại giao trục")
                       : "đã đặt";
        string spAt = n.Sp?.Source == "pbp" ? "trùng Project Base Point" : "đã đặt";
        TxtPtNote.Text = $"Internal Origin: {ioFrom}. Project Base Point: {pbpAt}. Survey Point: {spAt}."
            + (n.Io?.Geo == null ? " Khai hệ toạ độ quốc gia để thấy Bắc, Đông, cao độ." : "");
        FillNorthAxes(doc);
        // TXT
        TxtNorthFile.Text = n.Lines is { Count: > 0 } l
            ? string.Join("\n", l)
            : n.Ref == null ? "" : "Chưa đọc được (mô hình chuẩn chưa nạp xong thông số, hoặc file được chuyển đổi bằng bản cũ).";
    }

    // ----- Hệ toạ độ dự án (tính trên C#, giống Dynamo) --

    private static CoordProjFrame Pf => CoordFrameService.Instance.ProjFrame;

    /// <summary>
    /// Shared to project: X and Y go through the frame's ToPbp, and Z has PbpZ subtracted, with a
    /// missing Z taken as 0. Example: Z 12 with PbpZ 2 gives 10. FromProj reverses this by adding
    /// PbpZ.
    /// </summary>
    internal static double[] ToProj(double[] s)
    {
        var f = Pf;
        var (x, y) = f.ToPbp(s[0], s[1]);
        return new[] { x, y, (s.Length > 2 ? s[2] : 0) - f.PbpZ };
    }

    internal static double[] FromProj(double[] p)
    {
        var f = Pf;
        var (x, y) = f.FromPbp(p[0], p[1]);
        return new[] { x, y, (p.Length > 2 ? p[2] : 0) + f.PbpZ };
    }

    // Vector phương dự án; bằng phương thế giới khi Bắc = 0.
    private static (double x, double y) VecToProj(double x, double y)
    {
        // Rotates by -Pn degrees. VecFromProj rotates by +Pn, so the two undo each other. Example:
        // with Pn 90, (1,0) becomes (0,-1).
        double a = -Pf.Pn * Math.PI / 180;
        double c = Math.Cos(a), s = Math.Sin(a);
        return (c * x - s * y, s * x + c * y);
    }

    private static (double x, double y) VecFromProj(double x, double y)
    {
        double a = Pf.Pn * Math.PI / 180;
        double c = Math.Cos(a), s = Math.Sin(a);
        return (c * x - s * y, s * x + c * y);
    }

    private static double Wrap180(double a)
    {
        // C# % keeps the sign of the dividend, so both adjustments are needed to reach (-180,180].
        // Examples: 270 becomes -90, -450 becomes -90, and -180 becomes 180. Remainders below
        // 1e-12 return as 0.
        double r = a % 360;
        if (r > 180) r -= 360;
        if (r <= -180) r += 360;
        return Math.Abs(r) < 1e-012 ? 0 : r;
    }

    // Toạ độ quốc gia tại Project Base Point.
    private static (double n, double e, double h, double rot) GeoAtPbp(CoordGeo g)
    {
        var f = Pf;
        // The Project Base Point's offset is rotated by g.Rot, scaled, and added to g's N and E.
        // Example: Rot 0, scale 1, PbpX 10, PbpY 5 gives N+5 and E+10. The returned rotation is
        // relative to project north. A scale of zero or less counts as 1.
        double ga = g.Rot * Math.PI / 180, c = Math.Cos(ga), s = Math.Sin(ga);
        double sc = g.Scale > 0 ? g.Scale : 1;
        return (g.N + sc * (f.PbpX * s + f.PbpY * c),
                g.E + sc * (f.PbpX * c - f.PbpY * s),
                g.H + f.PbpZ,
                Wrap180(g.Rot + f.Pn));
    }

    private static (double n, double e, double h, double rot) GeoFromPbp(double n, double e, double h, double rotP, double k)
    {
        var f = Pf;
        // This is the inverse of GeoAtPbp. It removes Pn from the rotation first, then subtracts
        // the PBP offset rotated by that result. A k of zero or less counts as 1.
        double rot = Wrap180(rotP - f.Pn);
        double ga = rot * Math.PI / 180, c = Math.Cos(ga), s = Math.Sin(ga);
        if (k <= 0) k = 1;
        return (n - k * (f.PbpX * s + f.PbpY * c),
                e - k * (f.PbpX * c - f.PbpY * s),
                h - f.PbpZ,
                rot);
    }

    // Toạ độ dự án trong ô nếu chưa đổi; ngược lại đổi từ ô
    // (Z rỗng thì lấy 0).
    private static double[]? ReadProj(TextBox x, TextBox y, TextBox z, double[]? picked)
    {
        // Returns null when X or Y is not a number, so the caller can ask the user to pick or type
        // a point.
        if (!CoordText.TryNum(x.Text, out double a) || !CoordText.TryNum(y.Text, out double b))
            return null;
        if (picked != null)
        {
            var pr = ToProj(picked);
            // If the boxes still show the picked point at 3 decimals (a blank Z also matches), the
            // exact picked point is returned instead of the rounded text. Otherwise the typed
            // values are converted, with a blank or invalid Z taken as 0.
            if (x.Text.Trim() == CoordText.F(pr[0], 3) && y.Text.Trim() == CoordText.F(pr[1], 3)
                && (z.Text.Trim() == "" || z.Text.Trim() == CoordText.F(pr[2], 3)))
                return (double[])picked.Clone();
        }
        if (!CoordText.TryNum(z.Text, out double c))
            c = 0;
        return FromProj(new[] { a, b, c });
    }

    // Chỗ đúng: toạ độ dự án trong ô, hoặc Bắc/Đông (cao độ 0).
    private double[] DstPoint(int i, double a, double b, TextBox ta, TextBox tb)
    {
        var picked = _dstSrc[i];
        if (picked != null)
        {
            var pr = ToProj(picked);
            // Only X and Y are compared here, and a typed target always gets Z 0.
            if (ta.Text.Trim() == CoordText.F(pr[0], 3) && tb.Text.Trim() == CoordText.F(pr[1], 3))
                return (double[])picked.Clone();
        }
        return FromProj(new[] { a, b, 0d });
    }

    /// <summary>
    /// Exact shared coordinates of picked points, with slot 0 for point 1 and slot 1 for point 2.
    /// Each slot stays null until a pick fills it.
    /// </summary>
    private readonly double[]?[] _geoSrc = new double[2][];
    private readonly double[]?[] _dstSrc = new double[2][];
    private readonly double[]?[] _fixSrc = new double[2][];

    private IEnumerable<TextBox> NorthPointBoxes()
        => new[] { TxtIoX, TxtIoY, TxtIoZ, TxtIoN, TxtIoE, TxtIoH,
                   TxtPbpX, TxtPbpY, TxtPbpZ, TxtPbpN, TxtPbpE, TxtPbpH,
                   TxtSpX, TxtSpY, TxtSpZ, TxtSpN, TxtSpE, TxtSpH };

    private static void SetNorthPoint(CoordNorthPoint? p, TextBox x, TextBox y, TextBox z, TextBox n, TextBox e, TextBox h)
    {
        // Project X/Y/Z are shown only when S holds at least three values. N/E/H appear only when
        // the point has Geo data.
        var s = p?.S != null && p.S.Length >= 3 ? ToProj(p.S) : null;
        x.Text = s != null ? CoordText.F(s[0], 3) : "";
        y.Text = s != null ? CoordText.F(s[1], 3) : "";
        z.Text = s != null ? CoordText.F(s[2], 3) : "";
        n.Text = p?.Geo != null ? CoordText.F(p.Geo.N, 3) : "";
        e.Text = p?.Geo != null ? CoordText.F(p.Geo.E, 3) : "";
        h.Text = p?.Geo != null ? CoordText.F(p.Geo.H, 3) : "";
    }

    private void FillNorthAxes(CoordFrameDoc doc)
    {
        // Uses the reference model's grid names, or the names from every row if it has none. Names
        // are trimmed, blanks dropped, duplicates under AxisKey reduced to the first one, and the
        // list sorted by AxisCompare.
        var mRows = _rows.FirstOrDefault(r => r.Id == doc.Ref)?.GridNames;
        List<string> gridNames = mRows?.Count > 0
            ? mRows
            : _rows.SelectMany(r => r.GridNames ?? new()).ToList();
        var names = gridNames.Select(x => (x ?? "").Trim()).Where(x => x != "")
            .GroupBy(CoordText.AxisKey).Select(g => g.First()).ToList();
        names.Sort(CoordText.AxisCompare);
        string? prefer1 = CbbNAx1.SelectedItem as string, prefer2 = CbbNAx2.SelectedItem as string;
        string? pa1 = doc.North?.PbpAxes is { Count: 2 } pa ? pa[0] : doc.PbpAxes is { Count: 2 } f ? f[0] : null;
        string? pa2 = doc.North?.PbpAxes is { Count: 2 } pb ? pb[1] : doc.PbpAxes is { Count: 2 } g2 ? g2[1] : null;
        // Axis 1 is chosen in this order: the current selection, the saved pair (North's before
        // the document's), "1", the first name starting with a digit, then any name. Axis 2 uses
        // "A" and non-digit names and skips a1. Example: with names 1, 2, A, B and nothing saved,
        // the result is 1 and A.
        string? a1 = Match(prefer1) ?? Match(pa1) ?? Match("1")
            ?? names.FirstOrDefault(s => s.Length > 0 && char.IsDigit(s[0])) ?? names.FirstOrDefault();
        string? a2 = Match(prefer2) ?? Match(pa2) ?? Match("A")
            ?? names.FirstOrDefault(s => !(s.Length > 0 && char.IsDigit(s[0])) && s != a1)
            ?? names.FirstOrDefault(s => s != a1);
        CbbNAx1.ItemsSource = names;
        CbbNAx2.ItemsSource = names.ToList();
        CbbNAx1.SelectedItem = a1;
        CbbNAx2.SelectedItem = a2;
        // Matching uses AxisKey, so a saved name matches any list entry that AxisKey treats as the
        // same axis.
        string? Match(string? s) => s == null ? null : names.FirstOrDefault(x => CoordText.AxisKey(x) == CoordText.AxisKey(s));
    }

    private async void BtnPnIfc_Click(object sender, RoutedEventArgs e)
    {
        var r = await CoordNorthBridge.SolveAsync(new { kind = "pnIfc" });
        if (_closed)
            return;
        if (!r.Ok || r.Pn == null)
        {
            Status(r.Reason ?? "Không lấy được Bắc dự án từ file IFC.", true);
            return;
        }
        SetPn(r, "Đã đặt Bắc dự án theo file IFC của mô hình chuẩn.");
    }

    private async void BtnPnGrid_Click(object sender, RoutedEventArgs e)
    {
        var r = await CoordNorthBridge.SolveAsync(new { kind = "pnGrid" });
        if (_closed)
            return;
        if (!r.Ok || r.Pn == null)
        {
            Status(r.Reason ?? "Không lấy được Bắc dự án theo lưới trục.", true);
            return;
        }
        // The grid solve can succeed with a warning. That warning then replaces the done text and
        // is shown in the warning colour.
        SetPn(r, r.Warn ?? "Đã đặt Bắc dự án theo lưới trục của mô hình chuẩn.", r.Warn != null);
    }

    private async void BtnPnAtn_Click(object sender, RoutedEventArgs e)
    {
        if (!Num(TxtPnAtn, out double v, "Nhập góc"))
            return;
        // When the box still shows the stored Revit angle as formatted by Ang, that exact stored
        // angle is sent instead of the parsed text.
        v = Keep(TxtPnAtn, v, _north?.Atn?.Revit, Ang);
        var r = await CoordNorthBridge.SolveAsync(new { kind = "pnAtn", revit = v });
        if (_closed)
            return;
        if (!r.Ok || r.Pn == null)
        {
            Status(r.Reason ?? "Không đặt được Bắc dự án.", true);
            return;
        }
        SetPn(r, "Đã đặt Bắc dự án theo góc đã nhập.");
    }

    private void SetPn(CoordNorthSolve r, string done, bool warn = false)
    {
        // Edits go into a copy of North, or a new one, which is handed to CommitNorth. PnAuto
        // false marks the angle as chosen by the user.
        CoordNorth nn = CoordFrameService.Instance.Doc.North?.Clone() ?? new();
        nn.Pn = r.Pn; nn.PnSource = r.PnSource; nn.PnModel = r.PnModel; nn.PnAuto = false;
        if (CoordFrameService.Instance.CommitNorth(nn, out string? err))
            Status(done, warn);
        else
            Status(err ?? "Không ghi được.", true);
    }

    private async void BtnPbpAxes_Click(object sender, RoutedEventArgs e)
    {
        var a1 = CbbNAx1.SelectedItem as string;
        var a2 = CbbNAx2.SelectedItem as string;
        // An empty list means no grid names have loaded yet, so the selection is not read.
        if (CbbNAx1.Items.Count == 0)
        {
            Status("Mô hình chuẩn không có lưới trục trong file IFC (hoặc chưa nạp xong thông số).", true);
            return;
        }
        if (string.IsNullOrWhiteSpace(a1) || string.IsNullOrWhiteSpace(a2))
        {
            Status("Chọn 2 trục giao nhau tại Project Base Point (vd 1 và A).", true);
            return;
        }
        // Two names with the same AxisKey count as the same axis even when they are spelled
        // differently.
        if (CoordText.AxisKey(a1) == CoordText.AxisKey(a2))
        {
            Status("Chọn 2 trục khác nhau.", true);
            return;
        }
        var r = await CoordNorthBridge.SolveAsync(new { kind = "pbpAxes", axes = new[] { a1, a2 } });
        if (_closed)
            return;
        if (!r.Ok || r.Pbp == null)
        {
            Status(r.Reason ?? "Không đặt được Project Base Point.", true);
            return;
        }
        CoordNorth nn = CoordFrameService.Instance.Doc.North?.Clone() ?? new();
        // Names are stored trimmed, so later Match lookups compare clean text.
        nn.Pbp = r.Pbp; nn.PbpSource = "axes"; nn.PbpAxes = new() { a1.Trim(), a2.Trim() };
        if (CoordFrameService.Instance.CommitNorth(nn, out string? err))
            Status($"Đã đặt Project Base Point tại giao trục {a1} x {a2}.", false);
        else
            Status(err ?? "Không ghi được.", true);
    }

    private void BtnPbpIo_Click(object sender, RoutedEventArgs e)
    {
        CoordNorth nn = CoordFrameService.Instance.Doc.North?.Clone() ?? new();
        // A null Pbp already means the Project Base Point sits at Internal Origin, so nothing
        // needs to be committed.
        if (nn.Pbp == null)
        {
            Status("Project Base Point đang trùng Internal Origin.", false);
            return;
        }
        nn.Pbp = null; nn.PbpSource = null; nn.PbpAxes = null;
        if (CoordFrameService.Instance.CommitNorth(nn, out string? err))
            Status("Project Base Point trùng Internal Origin.", false);
        else
            Status(err ?? "Không ghi được.", true);
    }
}
