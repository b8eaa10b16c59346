/*
 * A static catalog of the excavation drawing sheets and their volume tables. Every sheet shares
 * one group, set key, base, template and annotation on/off lists. The four sheets differ in Id,
 * code, whether one sheet is made per pit or per stage, the DigView key, and the table Ids they
 * list. Callers look a sheet up through Find or Has, which match the Id exactly.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalvoFen.Anim4D
{
    /// <summary>
    /// Catalog bản vẽ biện pháp đào đất — nhóm "Biện pháp đào đất".
    /// </summary>
    public static class DigSheetCatalog
    {
        /// <summary>
        /// Group and SetName hold the same text. Group is the value written into every sheet's
        /// Group field.
        /// </summary>
        public const string Group = "Biện pháp đào đất";

        /// <summary>Bộ tờ biện pháp đào đất.</summary>
        public const string SetName = "Biện pháp đào đất";

        /// <summary>
        /// This one-entry array is shared as Show and TagShow by every sheet, in place of an empty
        /// list.
        /// </summary>
        private static readonly string[] NoItems = { "__daodat__" };
        /// <summary>
        /// These annotation keys are turned on for all four sheets. The keys in Off are turned off
        /// on the same sheets.
        /// </summary>
        private static readonly string[] Anno = { "pitTag", "shoreTag", "secMark" };
        // chú thích tắt trên các tờ đào đất
        private static readonly string[] Off = { "camZone", "rodZone", "walkPath", "craneR", "itemBox", "measure", "shoreDim" };

        /// <summary>
        /// All sheets point at this single template Id and name, so changing it changes the
        /// template of the whole set.
        /// </summary>
        private const string Tpl = "site:dd", TplName = "DD - Biện pháp đào đất";

        /// <summary>
        /// Every sheet here has DefaultOn true, Set "dig", Base "ground", Routes false and no route
        /// types. DD-01, DD-11 and DD-21 make one sheet per pit, and DD-02 makes one per stage.
        /// DigView picks the view: "all", "stage", "sec" or "seq".
        /// </summary>
        public static IReadOnlyList<SiteSheetType> All { get; } = new List<SiteSheetType>
        {
            // Tổng thể: mỗi hố 1 tờ, các đợt đào và danh sách đợt
            new()
            {
                // Id is the key that Find matches, and it is kept separate from the DD-xx Code.
                Id = "dd_tongthe", Code = "DD-01", Group = Group, DefaultOn = true,
                Set = "dig", PerPit = true, DigView = "all", Base = "ground",
                Name = "MẶT BẰNG TỔNG THỂ BIỆN PHÁP ĐÀO ĐẤT",
                Show = NoItems, TagShow = NoItems, Routes = false, RouteTypes = Array.Empty<string>(),
                TemplateId = Tpl, TemplateName = TplName, AnnoShow = Anno, AnnoOff = Off,
                Tables = new[] { "ddStages", "lgDig" },
                Hint = "Mỗi hố 1 tờ: các đợt đào, hướng đào từ cổng chính tới cổng phụ, dốc " +
                       "xuống hố, đài móng, danh sách đợt; khối lượng theo đợt"
            },
            // Đợt: mỗi đợt 1 tờ, luống và tầng chống lắp trong đợt
            new()
            {
                Id = "dd_dot", Code = "DD-02", Group = Group, DefaultOn = true,
                Set = "dig", PerStage = true, DigView = "stage", Base = "ground",
                Name = "MẶT BẰNG ĐÀO ĐẤT",
                Show = NoItems, TagShow = NoItems, Routes = false, RouteTypes = Array.Empty<string>(),
                TemplateId = Tpl, TemplateName = TplName, AnnoShow = Anno, AnnoOff = Off,
                Tables = new[] { "ddLanes", "lgDig" },
                Hint = "Mỗi đợt 1 tờ: luống (số, thứ tự, mũi tên), hướng đào, dốc với chân dốc " +
                       "sau đợt, tầng chống lắp trong đợt; khối lượng theo luống"
            },
            // Mặt cắt: 2 mặt cắt mỗi hố, đáy từng đợt
            new()
            {
                Id = "dd_matcat", Code = "DD-11", Group = Group, DefaultOn = true,
                Set = "dig", PerPit = true, DigView = "sec", Base = "ground",
                Name = "MẶT CẮT BIỆN PHÁP ĐÀO ĐẤT",
                Show = NoItems, TagShow = NoItems, Routes = false, RouteTypes = Array.Empty<string>(),
                TemplateId = Tpl, TemplateName = TplName, AnnoShow = Anno, AnnoOff = Off,
                Tables = new[] { "ddStages" },
                Hint = "Mỗi hố 1 tờ: 2 mặt cắt qua hố (dọc hướng đào thấy ranh luống), đáy từng " +
                       "đợt, kích thước, cao độ ghi sẵn"
            },
            // Trình tự đào: mỗi hố 1 tờ, ảnh 3D sau từng đợt
            new()
            {
                Id = "dd_trinhtu", Code = "DD-21", Group = Group, DefaultOn = true,
                Set = "dig", PerPit = true, DigView = "seq", Base = "ground",
                Name = "TRÌNH TỰ ĐÀO ĐẤT",
                Show = NoItems, TagShow = NoItems, Routes = false, RouteTypes = Array.Empty<string>(),
                TemplateId = Tpl, TemplateName = TplName, AnnoShow = Anno, AnnoOff = Off,
                Tables = new[] { "ddStages" },
                Hint = "Mỗi hố 1 tờ: ảnh 3D sau từng đợt và sau khi lấp taluy đài (hệ chống lắp " +
                       "tới đâu theo phần đã đào); khối lượng theo đợt"
            },
        };

        /// <summary>Bảng khối lượng đào đất.</summary>
        public static IReadOnlyList<SiteTableInfo> Tables { get; } = new List<SiteTableInfo>
        {
            new()
            {
                // Sheets name tables by this Id in their Tables arrays. "ddStages" is listed by
                // three sheets, and "ddLanes" only by the per-stage sheet DD-02.
                Id = "ddStages", Name = "Khối lượng đào đất theo đợt",
                Title = "KHỐI LƯỢNG ĐÀO ĐẤT THEO ĐỢT",
                Hint = "Từng đợt: đáy, số luống, khối lượng đào, dốc xuống hố đào thêm trong đợt, " +
                       "đất lấp taluy đài (đã trừ bê tông), công tác và thời gian. Tờ của 1 hố " +
                       "chỉ tính hố đó."
            },
            new()
            {
                Id = "ddLanes", Name = "Khối lượng đào theo luống",
                Title = "KHỐI LƯỢNG ĐÀO THEO LUỐNG",
                Hint = "Từng luống của đợt theo khung nhìn bảng đi theo (khung nhìn không theo " +
                       "đợt: mọi đợt): diện tích, khối lượng, thứ tự đào, dốc trong đợt."
            }
        };

        /// <summary>Tra tờ theo Id.</summary>
        public static SiteSheetType? Find(string? id)
            => string.IsNullOrEmpty(id) ? null
               : All.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.Ordinal));

        /// <summary>
        /// Has is false for null, for an empty string, and for any Id that doesn't match exactly.
        /// The comparison is ordinal, so "DD_TONGTHE" does not find "dd_tongthe".
        /// </summary>
        public static bool Has(string? id) => Find(id) != null;
    }
}
