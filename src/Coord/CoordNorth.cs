using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace GalvoFen.Coord
{
    /// <summary>Khai Bắc của dự án: góc Bắc dự án (PN), PBP và SurveyPoint.</summary>
    public sealed class CoordNorth
    {
        /// <summary>Revit Angle to True North của dự án, độ; null khi chưa có.</summary>
        public double? Pn { get; set; }
        /// <summary>
        /// Normalize replaces any value outside PnSources with "user", but only while Pn is set.
        /// </summary>
        public string PnSource { get; set; }   // ifc | grid | user | none
        public string PnModel { get; set; }
        public bool PnAuto { get; set; }

        /// <summary>Vị trí PBP (x, y, z); null khi chưa có.</summary>
        public double[] Pbp { get; set; }
        public string PbpSource { get; set; }
        public List<string> PbpAxes { get; set; }   // hai trục định PBP

        /// <summary>Vị trí SurveyPoint (x, y, z); null khi chưa có.</summary>
        public double[] Sp { get; set; }
        public string SpSource { get; set; }

        static readonly string[] PnSources = { "ifc", "grid", "user", "none" };

        /// <summary>
        /// The arrays and the axis list are copied, so editing the clone never changes this
        /// instance.
        /// </summary>
        public CoordNorth Clone() => new CoordNorth
        {
            Pn = Pn, PnSource = PnSource, PnModel = PnModel, PnAuto = PnAuto,
            Pbp = Pbp?.ToArray(), PbpSource = PbpSource, PbpAxes = PbpAxes?.ToList(),
            Sp = Sp?.ToArray(), SpSource = SpSource
        };

        /// <summary>Rỗng khi chưa có toạ độ nào.</summary>
        [JsonIgnore] public bool IsEmpty => Pn == null && Pbp == null && Sp == null;

        /// <summary>Chuẩn hoá về hợp lệ: giá trị thiếu thì bỏ, Pn về (-180°, 180°], vector thiếu thì bỏ.</summary>
        public void Normalize()
        {
            // A non-finite or missing Pn clears all Pn fields. Otherwise the angle is folded into
            // (-180, 180]: 540 gives 180, -180 gives 180, 190 gives -170. Because C# % keeps the
            // sign, -190 % 360 is -190, which plus 360 gives 170.
            if (Pn is double p && double.IsFinite(p))
            {
                var a = p % 360;
                if (a > 180) a -= 360;
                if (a <= -180) a += 360;
                // Near-zero remainders snap to exactly 0, so noise like 1e-15 does not show or
                // break equality checks.
                Pn = Math.Abs(a) < 1e-12 ? 0.0 : a;
                if (string.IsNullOrEmpty(PnSource) || !PnSources.Contains(PnSource)) PnSource = "user";
                if (string.IsNullOrEmpty(PnModel)) PnModel = null;
            }
            else { Pn = null; PnSource = null; PnModel = null; PnAuto = false; }

            Pbp = Vec(Pbp);
            if (Pbp == null) { PbpSource = null; PbpAxes = null; }
            else
            {
                if (string.IsNullOrEmpty(PbpSource)) PbpSource = "user";
                // Only the first two axis names are kept, trimmed. If fewer than two remain or
                // either is blank, the axes are dropped while the PBP position stays.
                if (PbpAxes is { } ax) { var a2 = ax.Take(2).Select(s => (s ?? "").Trim()).ToList(); PbpAxes = a2.Count == 2 && a2[0] != "" && a2[1] != "" ? a2 : null; }
            }

            Sp = Vec(Sp);
            if (Sp == null) SpSource = null;
            else if (string.IsNullOrEmpty(SpSource)) SpSource = "user";
        }

        /// <summary>
        /// Returns a new array of the first three values, or null if there are fewer than three or
        /// any is NaN or infinite. Extra components are discarded.
        /// </summary>
        static double[] Vec(double[] v)
            => v is { Length: >= 3 } && v.Take(3).All(double.IsFinite) ? v.Take(3).ToArray() : null;
    }

    /// <summary>
    /// Khung dự án: góc Bắc dự án Pn (độ), vị trí PBP và gốc nội bộ (Io),
    /// dùng để đổi toạ độ qua lại.
    /// </summary>
    public sealed class CoordProjFrame
    {
        /// <summary>
        /// Pn is in degrees. Every conversion below rotates by it.
        /// </summary>
        public double Pn { get; init; }
        public double PbpX { get; init; }
        public double PbpY { get; init; }
        public double PbpZ { get; init; }
        public double IoX { get; init; }
        public double IoY { get; init; }
        public double IoZ { get; init; }
        public bool Live { get; init; }

        /// <summary>Khung rỗng: mọi giá trị bằng 0.</summary>
        public static readonly CoordProjFrame None = new CoordProjFrame();

        /// <summary>
        /// Moves the origin to the PBP, then rotates by -Pn. For example, with Pn = 90 the point
        /// (PbpX + 1, PbpY) gives (0, -1). FromPbp is the exact inverse.
        /// </summary>
        public (double X, double Y) ToPbp(double x, double y)
        {
            var r = -Pn * Math.PI / 180.0;
            var co = Math.Cos(r);
            var si = Math.Sin(r);
            var dx = x - PbpX;
            var dy = y - PbpY;
            return (co * dx - si * dy, si * dx + co * dy);
        }

        /// <summary>
        /// Same as ToPbp but around the internal origin Io. FromInternal undoes it. Z is never
        /// touched.
        /// </summary>
        public (double X, double Y) ToInternal(double x, double y)
        {
            var r = -Pn * Math.PI / 180.0;
            var co = Math.Cos(r);
            var si = Math.Sin(r);
            var dx = x - IoX;
            var dy = y - IoY;
            return (co * dx - si * dy, si * dx + co * dy);
        }

        public (double X, double Y) FromInternal(double u, double v)
        {
            var r = Pn * Math.PI / 180.0;
            var co = Math.Cos(r);
            var si = Math.Sin(r);
            return (IoX + co * u - si * v, IoY + si * u + co * v);
        }

        public (double X, double Y) FromPbp(double u, double v)
        {
            var r = Pn * Math.PI / 180.0;
            var co = Math.Cos(r);
            var si = Math.Sin(r);
            return (PbpX + co * u - si * v, PbpY + si * u + co * v);
        }

        /// <summary>Đặt một trục của điểm trong hệ PBP (0: trục thứ nhất, còn lại: trục thứ hai) rồi đổi về.</summary>
        public (double X, double Y) WithAxis(double x, double y, int axis, double value)
        {
            // Only the chosen axis changes. Any axis value other than 0 sets the second axis, and
            // the other PBP-frame coordinate is kept.
            var r = ToPbp(x, y);
            var u = r.X;
            var v = r.Y;
            if (axis == 0) u = value; else v = value;
            return FromPbp(u, v);
        }

        /// <summary>Đổi góc quay sang hệ dự án: trừ Pn.</summary>
        public double YawToProj(double yaw) => yaw - Pn;

        /// <summary>Chiều ngược lại: cộng Pn.</summary>
        public double YawFromProj(double a) => a + Pn;

        /// <summary>
        /// Khung có trùng khung khác không: dung sai 1e-9 cho Pn, 1e-7 cho
        /// các toạ độ; cờ Live phải bằng nhau.
        /// </summary>
        public bool Same(CoordProjFrame o)
            => Math.Abs(Pn - o.Pn) < 1e-9
               && Math.Abs(PbpX - o.PbpX) < 1e-7
               && Math.Abs(PbpY - o.PbpY) < 1e-7
               && Math.Abs(PbpZ - o.PbpZ) < 1e-7
               && Math.Abs(IoX - o.IoX) < 1e-7
               && Math.Abs(IoY - o.IoY) < 1e-7
               && Math.Abs(IoZ - o.IoZ) < 1e-7
               && Live == o.Live;
    }

    /// <summary>Thông tin Bắc từ 3D View: khai Bắc và toạ độ từng điểm.</summary>
    public sealed class CoordNorthInfo
    {
        public bool Ok { get; set; }
        public string Ref { get; set; }
        public string RefName { get; set; }
        public CoordNorthPn Pn { get; set; }
        public CoordNorthTn Tn { get; set; }
        public CoordNorthAtn Atn { get; set; }
        public CoordNorthPoint Io { get; set; }
        public CoordNorthPoint Pbp { get; set; }
        public CoordNorthPoint Sp { get; set; }
        public CoordNorthCands Cand { get; set; }
        public List<string> Lines { get; set; }
        public List<string> Warn { get; set; }
    }

    /// <summary>Bắc dự án: góc (độ), nguồn và mô hình đã dùng.</summary>
    public sealed class CoordNorthPn
    {
        public double Deg { get; set; }
        public string Source { get; set; }   // none | user | grid | ifc
        public string Model { get; set; }
        public bool Auto { get; set; }
        public string Turn { get; set; }
    }

    /// <summary>Bắc thật: góc (độ), nguồn và tên hệ toạ độ.</summary>
    public sealed class CoordNorthTn
    {
        public double Deg { get; set; }
        public string Source { get; set; }
        public string GeoName { get; set; }
        public string Turn { get; set; }
    }

    /// <summary>Angle to True North: góc B, góc theo Revit và chữ hiển thị.</summary>
    public sealed class CoordNorthAtn
    {
        public double B { get; set; }
        public double Revit { get; set; }
        public string RevitText { get; set; }
        public string Dir { get; set; }
        public string Text { get; set; }
    }

    /// <summary>Một điểm: toạ độ S, toạ độ quốc gia, nguồn và trục.</summary>
    public sealed class CoordNorthPoint
    {
        public double[] S { get; set; }
        public CoordNorthGeo Geo { get; set; }
        public string Source { get; set; }
        public List<string> Axes { get; set; }
    }

    /// <summary>Toạ độ quốc gia của điểm: Đông, Bắc và cao độ.</summary>
    public sealed class CoordNorthGeo
    {
        public double E { get; set; }
        public double N { get; set; }
        public double H { get; set; }
    }

    /// <summary>Các nghiệm Bắc: theo IFC và theo lưới trục.</summary>
    public sealed class CoordNorthCands
    {
        public CoordNorthCand Ifc { get; set; }
        public CoordNorthCand Grid { get; set; }
    }

    /// <summary>Một nghiệm Bắc (lưới trục hoặc IFC).</summary>
    public sealed class CoordNorthCand
    {
        public bool Ok { get; set; }
        public double? Deg { get; set; }
        public string RevitText { get; set; }
        public int Count { get; set; }
        public int Total { get; set; }
        public double Spread { get; set; }
        public string Reason { get; set; }
    }

    /// <summary>Kết quả khớp Bắc giữa hai mô hình.</summary>
    public sealed class CoordNorthSolve
    {
        public bool Ok { get; set; }
        public string Reason { get; set; }
        public string Warn { get; set; }
        public double? Pn { get; set; }
        public string PnSource { get; set; }
        public string PnModel { get; set; }
        public double[] Pbp { get; set; }
        public List<string> Axes { get; set; }
        public int Count { get; set; }
        public int Total { get; set; }
        public CoordGeo Geo { get; set; }
        public double[] Sp { get; set; }
    }

    /// <summary>Cầu nối với 3D View: đọc khai Bắc, chạy nghiệm khớp 2 mô hình.</summary>
    public static class CoordNorthBridge
    {
        /// <summary>Đọc khai Bắc từ 3D View; null khi chưa sẵn sàng hoặc không đọc được.</summary>
        public static async System.Threading.Tasks.Task<CoordNorthInfo> InfoAsync()
        {
            // Returns null both when the 3D View is not ready and when the JSON cannot be read, so
            // callers must handle null.
            var json = await CoordBridge.CallAsync("north ? window.bim4d.coord.north() : null");
            if (json == null) return null;
            try { return System.Text.Json.JsonSerializer.Deserialize<CoordNorthInfo>(json, CoordFrameDoc.JsonOpts); }
            catch (System.Exception) { return null; }
        }

        /// <summary>
        /// Nghiệm cặp cho cửa sổ Vị trí mô hình; Reason giải thích khi không được.
        /// </summary>
        public static async System.Threading.Tasks.Task<CoordNorthSolve> SolveAsync(object query)
        {
            // Never returns null. Every failure comes back as Ok false with a Reason to show to
            // the user.
            var json = await CoordBridge.CallAsync(
                "northSolve ? window.bim4d.coord.northSolve(" + CoordBridge.Js(query) + ") : null");
            if (json == null) return new CoordNorthSolve { Ok = false, Reason = "3D View chưa sẵn sàng." };
            try { return System.Text.Json.JsonSerializer.Deserialize<CoordNorthSolve>(json, CoordFrameDoc.JsonOpts)
                       ?? new CoordNorthSolve { Reason = "Không đọc được kết quả." }; }
            catch (System.Exception ex) { return new CoordNorthSolve { Ok = false, Reason = "Không đọc được kết quả: " + ex.Message }; }
        }
    }
}
