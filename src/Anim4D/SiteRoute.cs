using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using GalvoFen.Services;

namespace GalvoFen.Anim4D
{
    /// <summary>
    /// Tuyến hàng rào / lưới / cáp điện / ống nước, mương trên mặt bằng. Điểm [x, cao, z] như các
    /// thiết bị; thông số null = theo loại (SiteRouteTypes), đọc qua các getter *Eff.
    /// </summary>
    public sealed class SiteRoute
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Type { get; set; } = "ton";
        public string? TypeId { get; set; }
        public List<double[]> Pts { get; set; } = new();
        public bool Closed { get; set; }
        /// <summary>Cao rào / độ sâu chôn / cao treo (m) theo HLabel của loại.</summary>
        public double H { get; set; } = 2.4;
        /// <summary>Nhịp trụ / khoảng cách hộp, hố ga, cột (m).</summary>
        public double S { get; set; } = 2.5;
        /// <summary>"step" = bậc theo nhịp, "follow" = bám dốc.</summary>
        public string Slope { get; set; } = "step";
        /// <summary>Đảo mặt ngoài / trong.</summary>
        public bool Flip { get; set; }
        public string? Color { get; set; }
        public string? Material { get; set; }
        public double? Dn { get; set; }
        public string? Cable { get; set; }
        public string? BoxMode { get; set; }
        public int? BoxN { get; set; }
        public double? BoxS { get; set; }
        public string? BoxType { get; set; }
        public string? Net { get; set; }
        public double? SheetW { get; set; }
        public int? RailN { get; set; }
        /// <summary>"cong" = khung cột ống chống cong; null = chống xiên thẳng.</summary>
        public string? Frame { get; set; }
        public double? BraceH { get; set; }
        public double? BraceD { get; set; }
        /// <summary>Khổ in một miếng decal (m) dọc tuyến.</summary>
        public double? DecalPiece { get; set; }
        public List<SiteRouteBand>? Bands { get; set; }
        public List<SiteRouteGate>? Gates { get; set; }
        public List<SiteRouteDecal>? Decals { get; set; }
        public string? From { get; set; }
        public string? To { get; set; }
        /// <summary>Tham chiếu tuyến liền kề ở đầu / cuối.</summary>
        public string? FromRef { get; set; }
        public string? ToRef { get; set; }
        public bool Hidden { get; set; }
        public string? Note { get; set; }

        [JsonExtensionData]
        public Dictionary<string, JsonElement>? Extra { get; set; }

        public static string NewId() => "rt_" + Guid.NewGuid().ToString("N").Substring(0, 10);

        [JsonIgnore] public SiteRouteType Kind => SiteRouteTypes.Get(Type);
        [JsonIgnore] public string Label => Kind.IsUtil
            ? (Kind.IsPower ? Kind.Name + " " + CableEff : Kind.UtilName(DnEff, Material))
            : $"{Kind.Name} cao {H.ToString("0.0#", SiteRouteTypes.Vn)} m";

        [JsonIgnore] public double DnEff => Dn ?? Kind.Dn;
        [JsonIgnore] public string CableEff => Cable ?? Kind.CableDef;
        [JsonIgnore] public string BoxModeEff => BoxMode ?? Kind.BoxModeDef;
        [JsonIgnore] public int BoxNEff => BoxN ?? Kind.BoxNDef;
        [JsonIgnore] public double BoxSEff => BoxS ?? Kind.BoxSDef;
        [JsonIgnore] public SiteRouteNet? NetEff => Kind.NetOk ? SiteRouteNet.Get(Net) : null;
        [JsonIgnore] public double SheetWidth => SheetW ?? Kind.SheetW;
        [JsonIgnore] public bool CurveFrame => Frame == "cong";
        /// <summary>Cỡ ống chống (m): ống D42 cho khung cong, hộp 40 cho chống xiên.</summary>
        [JsonIgnore] public double BracePipe => CurveFrame ? 0.042 : 0.04;
        [JsonIgnore] public double BraceHEff => BraceH ?? Math.Round(H * Kind.BraceAt, 3);
        [JsonIgnore] public double BraceDEff => BraceD ?? Kind.BraceD;
        /// <summary>Dài ống chống một khung: cung cong (SiteBraceShape), hoặc thanh xiên + giằng chân.</summary>
        [JsonIgnore] public double BraceLen => Math.Round(CurveFrame
            ? SiteBraceShape.Of(Kind.PostW, BraceHEff, BraceDEff).Length
            : Math.Sqrt(BraceHEff * BraceHEff + BraceDEff * BraceDEff) + BraceDEff, 3);
        /// <summary>Số thanh sườn tự động: mỗi RailEvery m một thanh, ít nhất RailMin.</summary>
        [JsonIgnore] public int RailAuto => Math.Max(Kind.RailMin, (int)Math.Ceiling(H / Math.Max(0.1, Kind.RailEvery) - 1e-9));
        [JsonIgnore] public int RailCount => RailN ?? RailAuto;

        [JsonIgnore]
        public DateTime? FromDate { get => SiteItem.ParseDate(From); set => From = value?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }
        [JsonIgnore]
        public DateTime? ToDate { get => SiteItem.ParseDate(To); set => To = value?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }

        [JsonIgnore]
        public string PresenceText
        {
            get
            {
                string D(DateTime d) => d.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                var a = FromDate; var b = ToDate;
                if (!a.HasValue && !b.HasValue) return "Có mặt suốt tiến độ";
                if (a.HasValue && b.HasValue) return $"Có mặt {D(a.Value)} đến {D(b.Value)}";
                return a.HasValue ? $"Có mặt từ {D(a.Value)}" : $"Có mặt tới hết {D(b.Value)}";
            }
        }

        /// <summary>Dải sơn hiệu lực: của tuyến hoặc bản chép mẫu của loại, vừa khít chiều cao tấm.</summary>
        public List<SiteRouteBand> BandsEff()
        {
            var list = Bands ?? Kind.DefBands.Select(b => new SiteRouteBand { Name = b.Name, H = b.H, Color = b.Color }).ToList();
            if (Bands == null && list.Count > 0) SiteRouteBand.FitHeights(list, Math.Max(0, H - Kind.PanelBottom));
            return list;
        }

        /// <summary>Thanh sườn: tuyến dọc chia đều RailCount thanh theo mẫu; loại khác theo loại.</summary>
        public IEnumerable<SiteRouteRail> RailsEff()
        {
            if (!Kind.Vertical) return Kind.Rails;
            var t = Kind.RailTemplate;
            int n = RailCount;
            double b = Kind.PanelBottom + t.H / 2, top = H - t.H / 2;
            return Enumerable.Range(0, n).Select(i =>
                t with { At = Math.Round(n == 1 ? (b + top) / 2 : b + (top - b) * i / (n - 1), 3) }).ToList();
        }

        /// <summary>Bản gửi viewer: dữ liệu tuyến + spec vẽ của loại (tiện ích, tôn đứng hoặc rào), lưới,
        /// địa chỉ ảnh decal và hiệu lực theo ngày (OA date, toDay = hết ngày To).</summary>
        public JsonObject ToViewerJson()
        {
            var k = Kind;
            var o = JsonSerializer.SerializeToNode(this, SiteLayoutDoc.JsonOpts)!.AsObject();
            o["spec"] = k.IsUtil ? k.SpecUtil(this) : k.Vertical ? k.SpecVertical(this) : k.Spec(Color);
            if (NetEff is { } net) o["net"] = net.Spec(this);
            if (o["decals"] is JsonArray ds)
                foreach (var d in ds.OfType<JsonObject>()) d["url"] = SiteDecalStore.ViewerUrl(d["file"]?.GetValue<string>());
            if (FromDate is DateTime fd) o["fromDay"] = fd.ToOADate();
            if (ToDate is DateTime td) o["toDay"] = td.AddDays(1).ToOADate();
            return o;
        }

        /// <summary>Trụ, nhịp, cổng theo hình học hiện tại.</summary>
        public SiteRouteLayout Layout() => SiteRouteLayout.Compute(Pts, Closed, S, Gates ?? new List<SiteRouteGate>());

        public void Normalize()
        {
            Id = (Id ?? "").Trim();
            Type = SiteRouteTypes.Get(Type).Id;
            var k = Kind;
            Name = string.IsNullOrWhiteSpace(Name) ? k.Name : Name.Trim();
            Pts = (Pts ?? new()).Where(p => p != null && p.Length >= 3 && double.IsFinite(p[0]) && double.IsFinite(p[1]) && double.IsFinite(p[2]))
                                .Select(p => new[] { Math.Round(p[0], 3), Math.Round(p[1], 3), Math.Round(p[2], 3) }).ToList();
            if (Pts.Count < 3) Closed = false;
            H = double.IsFinite(H) ? Math.Round(Math.Clamp(H, k.HMin, k.HMax), 3) : k.H;
            S = double.IsFinite(S) ? Math.Round(Math.Clamp(S, k.SMin, k.SMax), 3) : k.S;
            Slope = Slope == "follow" ? "follow" : "step";
            static double? Pos(double? v) => v is double d && double.IsFinite(d) && d > 0 ? Math.Round(d, 4) : null;
            Dn = k.IsUtil && Dn is double dn && double.IsFinite(dn) ? Math.Round(Math.Clamp(dn, k.DnMin, k.DnMax), 4) : null;
            BoxS = Pos(BoxS);
            BoxN = BoxN is int bn && bn >= 1 ? Math.Min(bn, 500) : null;
            if (BoxMode is not ("space" or "count" or "none")) BoxMode = null;
            SheetW = Pos(SheetW);
            RailN = RailN is int rn && rn >= 1 ? Math.Min(rn, 50) : null;
            BraceH = Pos(BraceH);
            BraceD = Pos(BraceD);
            DecalPiece = Pos(DecalPiece);
            if (Frame != "cong") Frame = null;
            if (!k.NetOk || SiteRouteNet.Get(Net) == null) Net = null;
            Color = string.IsNullOrWhiteSpace(Color) ? null : Color.Trim();
            Material = string.IsNullOrWhiteSpace(Material) ? null : Material.Trim();
            Cable = string.IsNullOrWhiteSpace(Cable) ? null : Cable.Trim();
            BoxType = string.IsNullOrWhiteSpace(BoxType) ? null : BoxType;
            TypeId = string.IsNullOrWhiteSpace(TypeId) ? null : TypeId;
            Note = string.IsNullOrWhiteSpace(Note) ? null : Note;
            if (Bands != null)
            {
                Bands.RemoveAll(b => b == null);
                if (Bands.Count > SiteRouteBand.Max) Bands.RemoveRange(SiteRouteBand.Max, Bands.Count - SiteRouteBand.Max);
                foreach (var b in Bands) b.Normalize();
                if (Bands.Count == 0) Bands = null;
                // Đoạn cuối nhận phần còn lại để tổng các đoạn đúng bằng cao tấm.
                else SiteRouteBand.FitHeights(Bands, Math.Max(0, H - k.PanelBottom));
            }
            if (Gates != null)
            {
                Gates.RemoveAll(g => g == null);
                foreach (var g in Gates) g.Normalize();
                if (Gates.Count == 0) Gates = null;
            }
            if (Decals != null)
            {
                Decals.RemoveAll(d => d == null || string.IsNullOrWhiteSpace(d.File));
                foreach (var d in Decals) d.Normalize();
                if (Decals.Count == 0 || !k.HasPanel) Decals = null;
            }
            var fd = FromDate; var td = ToDate;
            From = fd?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            To = td?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            if (fd.HasValue && td.HasValue && td.Value < fd.Value) { From = To; To = fd.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }
        }
    }

    /// <summary>
    /// Ảnh dán (decal) trên tấm rào: ảnh Px x Py điểm ảnh giữ tỉ lệ, dán trong dải cao
    /// Bottom..Top (null = theo tấm), bắt đầu ở trạm Start dọc tuyến, lặp đến hết tuyến nếu Repeat.
    /// </summary>
    public sealed class SiteRouteDecal
    {
        public string File { get; set; } = "";
        public string? Name { get; set; }
        public int Px { get; set; }
        public int Py { get; set; }
        /// <summary>"in" | "both"; null = mặt ngoài.</summary>
        public string? Face { get; set; }
        public double Start { get; set; }
        public bool Repeat { get; set; }
        public double? Bottom { get; set; }
        public double? Top { get; set; }

        [JsonExtensionData]
        public Dictionary<string, JsonElement>? Extra { get; set; }

        [JsonIgnore] public string FaceEff => Face is "in" or "both" ? Face : "out";
        [JsonIgnore] public bool OnOut => FaceEff != "in";
        [JsonIgnore] public bool OnIn => FaceEff != "out";

        public static string FaceName(string face) => face switch { "in" => "Mặt trong", "both" => "Hai mặt", _ => "Mặt ngoài" };

        /// <summary>Đáy dải dán (m): đặt riêng, không thì mép dưới tấm.</summary>
        public double BandB(SiteRoute r) => Math.Clamp(Bottom ?? r.Kind.PanelBottom, 0, Math.Max(0, r.H - 0.05));
        /// <summary>Đỉnh dải dán (m): đặt riêng, không thì đỉnh rào.</summary>
        public double BandT(SiteRoute r) => Math.Clamp(Top ?? r.H, BandB(r) + 0.05, Math.Max(BandB(r) + 0.05, r.H));
        public double BandH(SiteRoute r) => BandT(r) - BandB(r);
        /// <summary>Dài một lần ảnh dọc tuyến (m), giữ tỉ lệ ảnh.</summary>
        public double ImgW(SiteRoute r) => Py > 0 ? BandH(r) * Px / Py : BandH(r);
        /// <summary>Độ phân giải khi in (điểm ảnh mỗi inch).</summary>
        public double Dpi(SiteRoute r) => Py > 0 ? Py / (BandH(r) / 0.0254) : 0;

        public void Normalize()
        {
            Name = string.IsNullOrWhiteSpace(Name) ? null : Name.Trim();
            if (Face is not ("in" or "both")) Face = null;
            Start = double.IsFinite(Start) ? Math.Round(Math.Max(0, Start), 3) : 0;
            Px = Math.Max(1, Px); Py = Math.Max(1, Py);
            if (Bottom is double b) Bottom = double.IsFinite(b) ? Math.Round(Math.Max(0, b), 3) : null;
            if (Top is double t) Top = double.IsFinite(t) ? Math.Round(Math.Max(0, t), 3) : null;
        }
    }

    /// <summary>Một miếng in decal: trạm T0..T1 dọc tuyến, kích thước dán W x H, lần ảnh Copy, cột ảnh PxFrom..PxTo.</summary>
    public sealed record SiteDecalPiece(double T0, double T1, double W, double H, int Copy, int PxFrom, int PxTo);

    /// <summary>Chia ảnh decal của một tuyến thành miếng in: cắt ở mép tấm tôn đứng (khổ DecalPiece) hoặc nhịp trụ, không vắt qua cổng, góc.</summary>
    public static class SiteDecalPrint
    {
        public static List<(SiteRouteDecal, bool, SiteDecalPiece)> AllPieces(SiteRoute r)
        {
            var res = new List<(SiteRouteDecal, bool, SiteDecalPiece)>();
            if (r?.Decals == null || r.Decals.Count == 0) return res;
            var lay = r.Layout();
            // Tôn đứng: cắt bắt buộc ở góc, cổng, đầu tuyến, còn lại theo khổ in bám mép tấm; rào khác: cắt ở mọi trụ.
            bool vert = r.Kind.Vertical;
            var hard = lay.Posts.Where(p => !vert || p.Kind is "corner" or "gate" or "end").Select(p => p.T).ToList();
            double sheet = Math.Max(0.05, r.SheetWidth);
            double pieceLen = Math.Max(sheet, r.DecalPiece ?? sheet * 10.0);
            foreach (var d in r.Decals)
            {
                double w = d.ImgW(r), h = d.BandH(r);
                if (w <= 1e-6) continue;
                foreach (var (a, b) in lay.Runs)
                {
                    int copy = 0;
                    for (double s = Math.Max(a, d.Start); s < b - 1e-6; s += w)
                    {
                        copy++;
                        double e = Math.Min(b, s + w);
                        var cuts = hard.Where(c => c > s + 1e-6 && c < e - 1e-6).ToList();
                        if (vert)
                            for (double c = s + pieceLen; c < e - 1e-6; c += pieceLen)
                                cuts.Add(Math.Round((c - a) / sheet) * sheet + a);
                        cuts = cuts.Where(c => c > s + 1e-6 && c < e - 1e-6).Distinct().OrderBy(c => c).ToList();
                        double p0 = s;
                        foreach (var c in cuts.Append(e))
                        {
                            int x0 = (int)Math.Round((p0 - s) / w * d.Px), x1 = (int)Math.Round((c - s) / w * d.Px);
                            var piece = new SiteDecalPiece(Math.Round(p0, 3), Math.Round(c, 3), Math.Round(c - p0, 3), Math.Round(h, 3), copy, x0, x1);
                            if (d.OnOut) res.Add((d, false, piece));
                            if (d.OnIn) res.Add((d, true, piece));
                            p0 = c;
                        }
                        if (!d.Repeat) break;
                    }
                    if (!d.Repeat && d.Start < b) break;
                }
            }
            return res;
        }
    }

    /// <summary>
    /// Ảnh decal, logo của dự án: chép vào assets/site-images của dự án, tên theo băm nội dung;
    /// viewer nhận ảnh dạng data URL.
    /// </summary>
    public static class SiteDecalStore
    {
        private const string Folder = "site-images";

        private static string? Dir()
        {
            var root = ProjectContext.Current?.AssetsFolder;
            return string.IsNullOrEmpty(root) ? null : Path.Combine(root, Folder);
        }

        /// <summary>Đường dẫn file ảnh trong dự án; null khi không còn.</summary>
        public static string? ProjectPath(string? id)
        {
            if (string.IsNullOrWhiteSpace(id) || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return null;
            var dir = Dir();
            if (dir == null) return null;
            var p = Path.Combine(dir, id);
            return File.Exists(p) ? p : null;
        }

        /// <summary>Địa chỉ viewer của ảnh (data URL), null khi không có file.</summary>
        public static string? ViewerUrl(string? id)
        {
            var p = ProjectPath(id);
            if (p == null) return null;
            var mime = Path.GetExtension(p).ToLowerInvariant() is ".png" ? "image/png" : "image/jpeg";
            return "data:" + mime + ";base64," + Convert.ToBase64String(File.ReadAllBytes(p));
        }

        public static (string? Id, int W, int H, string? Error) Import(string path)
        {
            try
            {
                var ext = Path.GetExtension(path).ToLowerInvariant();
                var bytes = File.ReadAllBytes(path);
                // WebP, BMP... đổi sang PNG qua bộ giải mã ảnh của Windows.
                if (ext is not (".png" or ".jpg" or ".jpeg")) { bytes = ToPng(bytes); ext = ".png"; }
                return ImportBytes(bytes, ext);
            }
            catch (Exception ex) { return (null, 0, 0, ex.Message); }
        }

        private static byte[] ToPng(byte[] bytes)
        {
            using var src = new MemoryStream(bytes);
            var frame = System.Windows.Media.Imaging.BitmapDecoder.Create(src, System.Windows.Media.Imaging.BitmapCreateOptions.None,
                System.Windows.Media.Imaging.BitmapCacheOption.OnLoad).Frames[0];
            var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
            enc.Frames.Add(frame);
            using var dst = new MemoryStream();
            enc.Save(dst);
            return dst.ToArray();
        }

        public static (string? Id, int W, int H, string? Error) ImportBytes(byte[] bytes, string ext)
        {
            ext = (ext ?? "").ToLowerInvariant();
            if (ext is not (".png" or ".jpg" or ".jpeg")) return (null, 0, 0, "Chỉ nhận ảnh PNG, JPG.");
            var (w, h) = SizeOf(bytes);
            if (w <= 0 || h <= 0) return (null, 0, 0, "Không đọc được kích thước ảnh.");
            var dir = Dir();
            if (dir == null) return (null, 0, 0, "Chưa mở dự án.");
            Directory.CreateDirectory(dir);
            var id = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(bytes)).Substring(0, 16).ToLowerInvariant() + (ext == ".jpeg" ? ".jpg" : ext);
            var p = Path.Combine(dir, id);
            if (!File.Exists(p)) File.WriteAllBytes(p, bytes);
            try { ProjectContext.Current?.MarkDirty(); } catch { }
            return (id, w, h, null);
        }

        /// <summary>Kích thước ảnh PNG (khối IHDR) hoặc JPEG (khung SOFn).</summary>
        internal static (int W, int H) SizeOf(byte[] b)
        {
            if (b.Length > 24 && b[0] == 0x89 && b[1] == (byte)'P' && b[2] == (byte)'N' && b[3] == (byte)'G')
                return ((b[16] << 24) | (b[17] << 16) | (b[18] << 8) | b[19], (b[20] << 24) | (b[21] << 16) | (b[22] << 8) | b[23]);
            if (b.Length > 4 && b[0] == 0xFF && b[1] == 0xD8)
            {
                int i = 2;
                while (i + 9 < b.Length)
                {
                    if (b[i] != 0xFF) { i++; continue; }
                    byte m = b[i + 1];
                    int len = (b[i + 2] << 8) | b[i + 3];
                    if (m is >= 0xC0 and <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC)
                        return ((b[i + 7] << 8) | b[i + 8], (b[i + 5] << 8) | b[i + 6]);
                    i += 2 + len;
                }
            }
            return (0, 0);
        }
    }
}
