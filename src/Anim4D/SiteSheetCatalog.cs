/*
 * Declares the fixed catalog of site-plan sheet types, plus the descriptors of the report tables
 * and legend pages those sheets can carry. The small annotation-key arrays near the end are
 * combined, directly or through Off, into each sheet's AnnoOff and AnnoOn lists. SyncJson packs
 * the display rule of every sheet type into one lazily built JSON string. Find resolves a sheet id
 * against this catalog first and then the shoring and digging catalogs. TableName gives the short
 * label that SiteSheetType.TablesText joins for display.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalvoFen.Anim4D
{
    /// <summary>Từ điển loại bản vẽ mặt bằng công trường: tổng mặt bằng theo giai đoạn (ngầm/thân/hoàn thiện),
    /// hạ tầng kỹ thuật tạm (cấp nước / thoát nước / cấp điện / chiếu sáng / chống sét), bố trí công trường
    /// (cây xanh / hàng rào / giao thông / quảng cáo / camera / an toàn / cẩu tháp / lán trại), các bảng thống kê và ghi chú.</summary>
    public static class SiteSheetCatalog
    {
        /// <summary>Số phiên bản nội dung đồng bộ.</summary>
        public const int Rev = 179;
        /// <summary>
        /// Cache behind SyncJson; it stays null until the first read. Only SyncJson assigns it, and
        /// only while it is null, so the string is never rebuilt afterwards, even if
        /// SiteRouteTypes.All would give different results later.
        /// </summary>
        private static string _syncJson;
        private const string TmbTpl = "site:tmb";
        private const string TmbTplName = "TMB - Tổng mặt bằng công trường theo giai đoạn";

        /// <summary>Chuỗi JSON đồng bộ khung nhìn: rev, rule() của từng loại bản vẽ, danh mục mới, id cần xem lại.</summary>
        public static string SyncJson
        {
            // The payload is built on the first read only; later reads return the cached string.
            get
            {
                if (_syncJson == null)
                {
                    // Each key here becomes one top-level JSON property: rev, rules, fresh and
                    // resee.
                    var d = new Dictionary<string, object>();
                    d["rev"] = Rev;
                    // One rule per sheet type, keyed by Id. Only this catalog's All is included,
                    // not the shoring or digging sheet types. ToDictionary throws on a repeated
                    // Id, so every Id in All must stay unique.
                    d["rules"] = All.ToDictionary(t => t.Id, t => (object)t.Rule());
                    // Starts with the utility route types, each prefixed "site:route:"; a utility
                    // type with Id x yields "site:route:x". The two FreshCats category keys are
                    // appended after them, in that order.
                    d["fresh"] = SiteRouteTypes.All.Where(t => t.IsUtil).Select(t => "site:route:" + t.Id)
                        .Concat(FreshCats).ToArray();
                    // A single fixed entry that pairs the cau_thap sheet id with a number, in the
                    // same id@number form.
                    d["resee"] = new[] { "cau_thap@175" };
                    _syncJson = System.Text.Json.JsonSerializer.Serialize(d);
                }
                // Every read after the first returns this same string instance.
                return _syncJson;
            }
        }

        /// <summary>Các khóa chú thích tắt thêm, cộng với các vùng phủ mặc định tắt.</summary>
        private static string[] Off(params string[] keys)
        {
            // Returns the caller's keys followed by the three OffZones keys, without removing
            // duplicates. For example, Off("pitTag","itemBox","measure") yields six keys ending in
            // camZone, rodZone and walkPath. Passing one of those three zone keys would list it
            // twice.
            return keys.Concat(OffZones).ToArray();
        }

        /// <summary>Tên ngắn của bảng báo cáo theo Id.</summary>
        public static string TableName(string id)
        {
            // Ordinal, case-sensitive match on the table or legend id. These short labels can
            // differ from the Name of the matching Tables or Legends entry, so "zones" maps to a
            // shorter label than its entry's Name. SiteSheetType.TablesText drops the empty
            // labels.
            switch (id)
            {
                case "zones": return "Thiết bị, kho bãi theo khu";
                case "items": return "Thiết bị trên bản vẽ";
                case "lux": return "Phân tích độ rọi";
                case "lamps": return "Thống kê đèn";
                case "lampSpec": return "Chi tiết, thông số đèn";
                case "trees": return "Thống kê cây xanh";
                case "fences": return "Thống kê hàng rào, cổng";
                case "roads": return "Thống kê đường";
                case "ads": return "Thống kê biển hiệu, quảng cáo";
                case "cams": return "Thống kê camera giám sát";
                case "rods": return "Thống kê kim thu sét, vùng bảo vệ";
                case "people": return "Thống kê người trên mặt bằng";
                case "water": return "Thống kê đường ống cấp nước";
                case "drain": return "Thống kê thoát nước (ống, mương, hố ga)";
                case "power": return "Thống kê cấp điện (cáp, cột, tủ điện)";
                case "cranes": return "Kiểm tra bố trí cần trục tháp, vận thăng";
                case "lgWater": return "Ghi chú tuyến cấp nước";
                case "lgDrain": return "Ghi chú tuyến thoát nước";
                case "lgPower": return "Ghi chú tuyến cấp điện";
                case "lgFence": return "Ghi chú hàng rào, cổng";
                case "lgSheet": return "Ký hiệu bản vẽ";
                // ---- hệ chống hố đào ----
                case "shQty": return "Tổng hợp vật tư hệ chống";
                case "shLevels": return "Tầng chống, trình tự thi công";
                case "shKp": return "Thống kê kingpost";
                case "shMembers": return "Thanh chống của tầng";
                case "shSheet": return "Thống kê cừ Larsen";
                case "lgShore": return "Ký hiệu hệ chống";
                // ---- biện pháp đào đất ----
                case "ddStages": return "Khối lượng đào đất theo đợt";
                case "ddLanes": return "Khối lượng đào theo luống";
                case "lgDig": return "Ký hiệu biện pháp đào đất";
                // Unknown ids, and a null id, fall to this branch and return an empty string
                // rather than null.
                default: return "";
            }
        }

        /// <summary>Tìm loại theo Id — cả trong danh mục hệ chống và đào đất.</summary>
        public static SiteSheetType Find(string id)
        {
            // A null or empty id returns null before any catalog is searched.
            if (string.IsNullOrEmpty(id)) return null;
            // The search order decides the result: this catalog's All first, by exact ordinal Id,
            // then ShoreSheetCatalog, then DigSheetCatalog. The first non-null match wins, so an
            // id present in more than one catalog resolves to the earliest.
            return All.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.Ordinal))
                ?? ShoreSheetCatalog.Find(id) ?? DigSheetCatalog.Find(id);
        }

        /// <summary>Tên & gợi ý các bảng báo cáo.</summary>
        public static IReadOnlyList<SiteTableInfo> Tables { get; } = new List<SiteTableInfo>
        {
            new SiteTableInfo { Id="zones", Name="Thống kê thiết bị, kho bãi trên mặt bằng", Title="THỐNG KÊ THIẾT BỊ, KHO BÃI TRÊN MẶT BẰNG",
                Hint="Thiết bị, kho bãi theo khu của tổng bình đồ: kho bãi kết cấu (cần trục tháp), kho bãi hoàn thiện (vận thăng), văn phòng, khu khác, rồi máy thi công, hàng rào, chiếu sáng, điện nước, cây xanh, quảng cáo. Số 1A, 1B... là Type Mark của loại (sửa ở bảng Properties khi chọn thiết bị), khớp vòng tròn số trên mặt bằng." },
            new SiteTableInfo { Id="items", Name="Thống kê thiết bị", Title="THỐNG KÊ THIẾT BỊ",
                Hint="Thiết bị trên khung nhìn theo nhóm thư viện (cấp nước, điện, camera, an toàn...): kích thước, số lượng, chỉ đếm thiết bị đang hiện (VG) trên khung nhìn bảng đi theo." },
            new SiteTableInfo { Id="water", Name="Thống kê đường ống cấp nước thi công", Title="THỐNG KÊ ĐƯỜNG ỐNG CẤP NƯỚC THI CÔNG",
                Hint="Tuyến ống cấp nước: loại ống, dài, độ sâu, số hộp van, đào rãnh." },
            new SiteTableInfo { Id="drain", Name="Thống kê thoát nước: ống, mương, hố ga", Title="THỐNG KÊ THOÁT NƯỚC: ỐNG, MƯƠNG, HỐ GA",
                Hint="Tuyến ống thoát nước, mương: dài, độ sâu, hố ga, hố thu, đào rãnh." },
            new SiteTableInfo { Id="power", Name="Thống kê cấp điện thi công: cáp, cột, tủ điện", Title="THỐNG KÊ CẤP ĐIỆN THI CÔNG: CÁP, CỘT, TỦ ĐIỆN",
                Hint="Tuyến cáp điện (dài cáp), cột đỡ dây theo loại, tủ điện theo loại kèm tên và tổng phụ tải kW." },
            new SiteTableInfo { Id="cranes", Name="Kiểm tra bố trí cần trục tháp, vận thăng", Title="KIỂM TRA BỐ TRÍ CẦN TRỤC THÁP, VẬN THĂNG",
                Hint="Tầm với từng cần trục tháp, phần công trình được phủ, kho bãi kết cấu trong tầm với; kho bãi hoàn thiện gần vận thăng; văn phòng nằm trong vùng quay." },
            new SiteTableInfo { Id="lux", Name="Phân tích chiếu sáng (độ rọi sơ bộ)", Title="PHÂN TÍCH CHIẾU SÁNG (ĐỘ RỌI SƠ BỘ)",
                Hint="Thang màu độ rọi, thống kê độ rọi trong hàng rào, mức tham khảo; khung nhìn bảng đi theo cần bật Tô độ rọi." },
            new SiteTableInfo { Id="lamps", Name="Thống kê đèn sử dụng trong công trường", Title="THỐNG KÊ ĐÈN SỬ DỤNG TRONG CÔNG TRƯỜNG",
                Hint="Đèn sử dụng trong công trường (đèn pha, đèn trên cẩu tháp, LED hàng rào...): số lượng, công suất." },
            new SiteTableInfo { Id="lampSpec", Name="Chi tiết, thông số kỹ thuật đèn", Title="CHI TIẾT, THÔNG SỐ KỸ THUẬT ĐÈN",
                Hint="Ảnh thư viện, cao lắp, công suất, quang thông, hiệu suất, góc chiếu của từng loại đèn." },
            new SiteTableInfo { Id="rods", Name="Thống kê kim thu sét, vùng bảo vệ", Title="THỐNG KÊ KIM THU SÉT, VÙNG BẢO VỆ",
                Hint="Kim thu sét (loại kim, cao đỉnh kim, cấp bảo vệ, bán kính bảo vệ Rp) và cẩu tháp, vận thăng, giàn giáo cao thu sét tự nhiên." },
            new SiteTableInfo { Id="cams", Name="Thống kê camera giám sát", Title="THỐNG KÊ CAMERA GIÁM SÁT",
                Hint="Camera: kiểu, cách lắp, độ cao, góc nhìn, tầm nhìn, độ phân giải, hãng." },
            new SiteTableInfo { Id="trees", Name="Thống kê cây xanh", Title="THỐNG KÊ CÂY XANH",
                Hint="Cây xanh theo loài: cao, tán, số lượng, cây trên dải phân cách." },
            new SiteTableInfo { Id="fences", Name="Thống kê hàng rào, cổng", Title="THỐNG KÊ HÀNG RÀO, CỔNG",
                Hint="Hàng rào, cổng: dài, cao, trụ, cổng, diện tích tấm, decal." },
            new SiteTableInfo { Id="roads", Name="Thống kê đường tạm, giao thông", Title="THỐNG KÊ ĐƯỜNG TẠM, GIAO THÔNG",
                Hint="Đường tạm, giao thông: rộng, dài tim đường, mặt đường, vỉa hè." },
            new SiteTableInfo { Id="ads", Name="Thống kê biển hiệu, quảng cáo", Title="THỐNG KÊ BIỂN HIỆU, QUẢNG CÁO",
                Hint="Biển hiệu, quảng cáo: chữ 3D, cổng, bảng LED, ảnh trên rào, decal hàng rào." },
            new SiteTableInfo { Id="people", Name="Thống kê người trên mặt bằng", Title="THỐNG KÊ NGƯỜI TRÊN MẶT BẰNG",
                Hint="Người đặt trên mặt bằng theo vai trò (minh hoạ nhân lực, tập huấn)." },
        };

        /// <summary>Tên & gợi ý các trang Ghi chú.</summary>
        public static IReadOnlyList<SiteTableInfo> Legends { get; } = new List<SiteTableInfo>
        {
            new SiteTableInfo { Id="lgWater", Name="Ghi chú tuyến cấp nước", Title="GHI CHÚ TUYẾN CẤP NƯỚC", IsLegend=true,
                Hint="Ký hiệu ống cấp nước theo loại, cỡ (dài tuyến), hộp van." },
            new SiteTableInfo { Id="lgDrain", Name="Ghi chú tuyến thoát nước", Title="GHI CHÚ TUYẾN THOÁT NƯỚC", IsLegend=true,
                Hint="Ký hiệu ống thoát nước, mương, hố ga, hố thu." },
            new SiteTableInfo { Id="lgPower", Name="Ghi chú tuyến cấp điện", Title="GHI CHÚ TUYẾN CẤP ĐIỆN", IsLegend=true,
                Hint="Ký hiệu tuyến điện chính, nhánh (loại cáp, dài tuyến), cột đỡ dây, tủ điện (tên TĐ-xx)." },
            new SiteTableInfo { Id="lgFence", Name="Ghi chú hàng rào, cổng", Title="GHI CHÚ HÀNG RÀO, CỔNG", IsLegend=true,
                Hint="Ký hiệu từng loại hàng rào (màu, nét như trên mặt bằng, chiều cao, dài), cổng." },
            new SiteTableInfo { Id="lgSheet", Name="Ký hiệu bản vẽ", Title="KÝ HIỆU BẢN VẼ", IsLegend=true,
                Hint="Lưới trục, kích thước, cao độ, mặt cắt, chi tiết, số khu: giúp đọc bản vẽ kỹ thuật." },
            new SiteTableInfo { Id="lgShore", Name="Ký hiệu hệ chống", Title="KÝ HIỆU HỆ CHỐNG", IsLegend=true,
                Hint="Thanh chống, kích, dầm biên, thanh góc, thanh chéo, kingpost cắm cọc hiện hữu, kingpost trên cọc biện pháp, trục thanh chống, cừ Larsen (như mặt bằng hệ chống)." },
            new SiteTableInfo { Id="lgDig", Name="Ký hiệu biện pháp đào đất", Title="KÝ HIỆU BIỆN PHÁP ĐÀO ĐẤT", IsLegend=true,
                Hint="Ranh luống, số luống, mũi tên trong luống, hướng đào, vùng đợt, đài móng, dốc xuống hố, cổng chính, cổng phụ, đáy từng đợt trên mặt cắt (như mặt bằng, mặt cắt đào đất)." },
        };

        // ---------- khối dùng chung của các rule() ----------
        private static readonly string[] FreshCats = { "site:item:Điện nước, tiện ích/Tủ điện", "site:item:Chống sét, tiếp địa" };
        /// <summary>
        /// Holds eight annotation keys. chieu_sang uses this array as its AnnoOff unchanged. The
        /// water, drain and power sheets filter out routeTag, leaving seven keys. Static fields
        /// initialize in textual order, so these arrays must stay above All and the derived arrays
        /// that read them.
        /// </summary>
        private static readonly string[] OffTech = { "routeTag", "roadTag", "pitTag", "itemBox", "measure", "camZone", "rodZone", "walkPath" }; // mọi chú thích kỹ thuật
        /// <summary>
        /// Every key here is also in OffTech. Off appends these three, so each sheet built with Off
        /// keeps the camera, lightning and walk-path overlays off.
        /// </summary>
        private static readonly string[] OffZones = { "camZone", "rodZone", "walkPath" };         // các vùng phủ mặc định tắt
        /// <summary>
        /// OffTech minus camZone leaves seven keys. The camera sheet can then show its coverage
        /// zone, which it also lists in AnnoShow.
        /// </summary>
        private static readonly string[] OffCam = OffTech.Where(k => k != "camZone").ToArray();   // bật lại tuyến phủ camera
        /// <summary>
        /// Likewise keeps rodZone available for chong_set, whose AnnoShow turns it on.
        /// </summary>
        private static readonly string[] OffRod = OffTech.Where(k => k != "rodZone").ToArray();   // bật lại vùng phủ chống sét
        /// <summary>
        /// One array instance is shared by reference as AnnoOn for the three TMB sheets and
        /// cau_thap. Changing an element would change all four sheets and their rules.
        /// </summary>
        private static readonly string[] CraneOn = { "craneR" };                 // chỉ bật vòng tầm với cần trục tháp
        /// <summary>
        /// AnnoShow for the three TMB sheets, which link to the "zones" table.
        /// </summary>
        private static readonly string[] TmbAnno = { "zoneNo" };                 // TMB: chỉ số thiết bị
        /// <summary>
        /// TagShow for quang_cao and cong_qc, whose Show is empty. Rule() uses TagShow before Show
        /// for "tags", so these names are still tagged on those sheets.
        /// </summary>
        private static readonly string[] QcTags = { "quảng cáo", "biển hiệu", "bảng hiệu", "pano", "cổng", "hàng rào" }; // QC: chỉ ghi tên vật mang quảng cáo

        /// <summary>
        /// Holds seventeen sheet types: three phase sheets, five temporary-infrastructure sheets
        /// and nine site-layout sheets. The TMB sheets pass the AllRoutes sentinel, so RouteTypeIds
        /// yields null for them. Sheets without RouteTypes fall back to the non-utility route
        /// types. Only tmb_ngam sets Base to ground. an_toan, cau_thap and lan_trai leave DefaultOn
        /// false. cong_qc sets no AnnoOff, so it keeps the empty default. This initializer reads
        /// the arrays above, so it must come after them.
        /// </summary>
        public static IReadOnlyList<SiteSheetType> All { get; } = new List<SiteSheetType>
        {
            // ---------------- Tổng mặt bằng thi công (TMB) theo giai đoạn ----------------
            new SiteSheetType { Id="tmb_ngam", Code="TMB-01", TemplateId="site:tmb", TemplateName="TMB - Tổng mặt bằng công trường theo giai đoạn", AnnoShow=TmbAnno, Group="Tổng mặt bằng thi công", Phase="ngam", Base="ground", DefaultOn=true,
                Name="TỔNG MẶT BẰNG CÔNG TRƯỜNG GIAI ĐOẠN THI CÔNG PHẦN NGẦM", Tables=new[]{"zones"}, AnnoOff=OffZones, AnnoOn=CraneOn,
                RouteTypes=SiteSheetType.AllRoutes, Hint="Cắt ngang ở tầng mặt đất, thiết bị theo ngày tiến độ của giai đoạn" },
            new SiteSheetType { Id="tmb_than", Code="TMB-02", TemplateId="site:tmb", TemplateName="TMB - Tổng mặt bằng công trường theo giai đoạn", AnnoShow=TmbAnno, Group="Tổng mặt bằng thi công", Phase="than", DefaultOn=true,
                Name="TỔNG MẶT BẰNG CÔNG TRƯỜNG GIAI ĐOẠN THI CÔNG PHẦN THÂN", Tables=new[]{"zones"}, AnnoOff=OffZones, AnnoOn=CraneOn,
                RouteTypes=SiteSheetType.AllRoutes, Hint="Nhìn từ trên, thiết bị theo ngày tiến độ của giai đoạn" },
            new SiteSheetType { Id="tmb_hoanthien", Code="TMB-03", TemplateId="site:tmb", TemplateName="TMB - Tổng mặt bằng công trường theo giai đoạn", AnnoShow=TmbAnno, Group="Tổng mặt bằng thi công", Phase="hoanthien", DefaultOn=true,
                Name="TỔNG MẶT BẰNG CÔNG TRƯỜNG GIAI ĐOẠN THI CÔNG HOÀN THIỆN", Tables=new[]{"zones"}, AnnoOff=OffZones, AnnoOn=CraneOn,
                RouteTypes=SiteSheetType.AllRoutes, Hint="Nhìn từ trên, thiết bị theo ngày tiến độ của giai đoạn" },
            // ---------------- Hạ tầng kỹ thuật tạm: mỗi bản vẽ một nhóm tuyến ----------------
            new SiteSheetType { Id="cap_nuoc", Code="CN-01", AnnoShow=new[]{"itemTag","routeTag"}, Group="Hạ tầng kỹ thuật tạm", DefaultOn=true,
                Name="MẶT BẰNG CẤP NƯỚC THI CÔNG",
                Show=new[]{"cấp nước","nước sạch","bồn nước","bể nước","bể chứa","đồng hồ nước","máy bơm"},
                Hide=new[]{"nước thải","thoát nước","nước mưa"},
                AnnoOff=OffTech.Where(k=>k!="routeTag").ToArray(),
                Tables=new[]{"lgWater","water","items"}, RouteTypes=new[]{"capnuoc"},
                Hint="Đường ống, hộp van, bồn, bể, máy bơm cấp nước" },
            new SiteSheetType { Id="thoat_nuoc", Code="TN-01", AnnoShow=new[]{"itemTag","routeTag"}, Group="Hạ tầng kỹ thuật tạm", DefaultOn=true,
                Name="MẶT BẰNG THOÁT NƯỚC THẢI, NƯỚC MƯA",
                Show=new[]{"thoát nước","nước thải","nước mưa","hố ga","rãnh","mương","tự hoại","xử lý nước","lắng","rửa xe"},
                AnnoOff=OffTech.Where(k=>k!="routeTag").ToArray(),
                Tables=new[]{"lgDrain","drain","items"}, RouteTypes=new[]{"thoatnuoc","muong"},
                Hint="Rãnh, hố ga, bể lắng, bể tự hoại, cầu rửa xe" },
            new SiteSheetType { Id="cap_dien", Code="CĐ-01", AnnoShow=new[]{"itemTag","routeTag"}, Group="Hạ tầng kỹ thuật tạm", DefaultOn=true,
                Name="MẶT BẰNG CẤP ĐIỆN THI CÔNG",
                Show=new[]{"cấp điện","tủ điện","máy phát","trạm biến áp","cáp điện","điện"},
                Hide=new[]{"đèn","chiếu sáng"},
                AnnoOff=OffTech.Where(k=>k!="routeTag").ToArray(),
                Tables=new[]{"lgPower","power","items"}, RouteTypes=new[]{"dienchinh","diennhanh"},
                Hint="Tuyến cáp treo trên cột, tủ điện, máy phát" },
            new SiteSheetType { Id="chieu_sang", Code="CS-01", AnnoShow=new[]{"itemTag"}, Group="Hạ tầng kỹ thuật tạm", DefaultOn=true,
                Name="MẶT BẰNG CHIẾU SÁNG CÔNG TRƯỜNG",
                Show=new[]{"chiếu sáng","đèn"}, AnnoOff=OffTech,
                Tables=new[]{"lux","lamps","lampSpec"}, Lux=true,
                Hint="Đèn công trường, đèn pha, đèn đường; tô màu độ rọi" },
            new SiteSheetType { Id="chong_set", Code="CST-01", AnnoShow=new[]{"itemTag","rodZone"}, Group="Hạ tầng kỹ thuật tạm", DefaultOn=true,
                Name="MẶT BẰNG CHỐNG SÉT, TIẾP ĐỊA",
                Show=new[]{"chống sét","thu sét","thu lôi","tiếp địa","cẩu, nâng hạ","giàn giáo"}, AnnoOff=OffRod,
                Tables=new[]{"rods","items"},
                Hint="Kim thu sét, cọc tiếp địa, cẩu tháp, giàn giáo cao" },
            // ---------------- Bố trí công trường ----------------
            new SiteSheetType { Id="cay_xanh", Code="CX-01", AnnoShow=new[]{"itemTag"}, Group="Bố trí công trường", DefaultOn=true,
                Name="MẶT BẰNG BỐ TRÍ CÂY XANH",
                Show=new[]{"cây xanh"}, AnnoOff=Off("routeTag","pitTag","itemBox","measure"),
                Tables=new[]{"trees"},
                Hint="Cây hiện hữu, cây trồng mới, cây cần bứng chuyển" },
            new SiteSheetType { Id="hang_rao", Code="HR-01", AnnoShow=new[]{"itemTag","routeTag"}, Group="Bố trí công trường", DefaultOn=true,
                Name="MẶT BẰNG BỐ TRÍ HÀNG RÀO, CỔNG CÔNG TRƯỜNG",
                Show=new[]{"hàng rào","cổng","rào chắn"}, AnnoOff=Off("roadTag","pitTag","itemBox","measure"),
                Tables=new[]{"lgFence","fences"},
                Hint="Tuyến rào theo loại, cổng, rào chắn" },
            new SiteSheetType { Id="giao_thong", Code="GT-01", AnnoShow=new[]{"itemTag","roadTag"}, Group="Bố trí công trường", DefaultOn=true,
                Name="MẶT BẰNG GIAO THÔNG, TỔ CHỨC XE RA VÀO",
                Show=new[]{"giao thông","cổng","rửa xe","bãi đỗ","vận chuyển"}, AnnoOff=Off("pitTag","itemBox","measure"),
                Tables=new[]{"roads"},
                Hint="Đường tạm, cổng, cầu rửa xe, bãi đỗ, xe vận chuyển" },
            new SiteSheetType { Id="quang_cao", Code="QC-01", TagRoutes=true, AnnoShow=new[]{"itemTag","routeTag"}, Group="Bố trí công trường", DefaultOn=true,
                Name="MẶT BẰNG BỐ TRÍ BIỂN HIỆU, QUẢNG CÁO CÔNG TRƯỜNG",
                Show=new string[]{}, TagShow=QcTags,
                AnnoOff=Off("roadTag","pitTag","itemBox","measure"),
                Tables=new[]{"ads"},
                Hint="Mọi thiết bị; ghi tên cổng, hàng rào, chữ 3D, bảng LED, ảnh trên rào" },
            new SiteSheetType { Id="cong_qc", Code="QC-02", PerGate=true, TagRoutes=true, AnnoShow=new[]{"itemTag","routeTag"}, Group="Bố trí công trường", DefaultOn=true,
                Name="MẶT CẮT, CHI TIẾT CỔNG, ÁP PHÍCH QUẢNG CÁO",
                Show=new string[]{}, TagShow=QcTags,
                Hint="Mỗi cổng 1 tờ: mặt cắt thấy cả đoạn rào chứa cổng, chi tiết cổng, kích thước áp phích trên rào" },
            new SiteSheetType { Id="camera", Code="CAM-01", AnnoShow=new[]{"itemTag","camZone"}, Group="Bố trí công trường", DefaultOn=true,
                Name="MẶT BẰNG BỐ TRÍ CAMERA GIÁM SÁT",
                Show=new[]{"camera","giám sát"}, AnnoOff=OffCam,
                Tables=new[]{"cams"},
                Hint="Camera giám sát, góc quan sát" },
            new SiteSheetType { Id="an_toan", Code="AT-01", AnnoShow=new[]{"itemTag","routeTag","pitTag"}, Group="Bố trí công trường",
                Name="MẶT BẰNG AN TOÀN, PHÒNG CHÁY CHỮA CHÁY",
                Show=new[]{"an toàn","biển báo","chữa cháy","pccc","cứu hỏa","cứu hộ","y tế"},
                AnnoOff=Off("roadTag","itemBox","measure"),
                Tables=new[]{"items"},
                Hint="Biển báo, bình chữa cháy, trụ nước cứu hỏa, lối thoát" },
            new SiteSheetType { Id="cau_thap", Code="CT-01", AnnoShow=new[]{"itemTag","craneR"}, Group="Bố trí công trường",
                Name="MẶT BẰNG BỐ TRÍ CẨU THÁP, VẬN THĂNG",
                Show=new[]{"cẩu","nâng hạ","vận thăng","kho bãi","vật liệu","gia công","cụm chi tiết","văn phòng","lán trại","container"}, TagShow=new[]{"cẩu","nâng hạ","vận thăng"},
                AnnoOff=Off("routeTag","roadTag","itemBox","measure"), AnnoOn=CraneOn,
                Tables=new[]{"cranes","items"},
                Hint="Cẩu tháp (vòng tầm với, quay đuôi), vận thăng lồng; kho bãi, văn phòng hiện không ghi tên để kiểm tra cách bố trí" },
            new SiteSheetType { Id="lan_trai", Code="LT-01", AnnoShow=new[]{"itemTag","zoneNo"}, Group="Bố trí công trường",
                Name="MẶT BẰNG LÁN TRẠI, KHO BÃI",
                Show=new[]{"văn phòng","lán trại","kho bãi","vật liệu","container","nhà vệ sinh","gia công"},
                AnnoOff=Off("roadTag","pitTag","itemBox","measure"),
                Tables=new[]{"zones"},
                Hint="Văn phòng, lán trại, kho, bãi vật liệu, xưởng gia công" },
        };
    }
}
