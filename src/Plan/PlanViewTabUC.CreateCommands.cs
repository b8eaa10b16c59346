/*
 * Holds the static tables and shared state behind the Create ribbon of the plan view. CreateCats
 * lists the command groups in display order: each group has an id, a caption, a heading, a
 * tooltip, an icon key and its CreateCmd entries. Each CreateCmd carries an id, a label, an IFC
 * name, a tooltip and an icon key, then either a tool kind and tool id or an action that receives
 * the control and opens a window. A predicate on the view decides whether the command shows, so
 * Level appears only on section-like views while the grid and retaining walls follow PlanLike.
 * Static initializers run in text order, so CreateCats exists before LoadCreateTab restores the
 * remembered tab. The same fields, the quick-repeat map and the brushes are shared by every open
 * plan tab. DimKinds pairs each dimension kind with its labels, shortcut, icon and group (0
 * dimension, 1 spot elevation or coordinate). StdScales holds the 1:n denominators in ascending
 * order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Data.Sqlite;
using Microsoft.Web.WebView2.Core;
using QuestPDF.Fluent;
using WinPath = System.IO.Path;

namespace GalvoFen.Plan;

/// <summary>1 khung nhìn Plan: mặt bằng tầng, mặt đứng, mặt cắt. Ribbon lệnh ở trên, vùng vẽ (WebView2) ở dưới.</summary>
public partial class PlanViewTabUC : UserControl, IEditorTabHeaderProvider, ILiveTab, IQuickAccessHost, ITabUndo, ITabViewCmds
{
    // ========================================================================
    // Create tab: các nhóm lệnh tạo (Building, Datum, Site, Retaining).
    // Mỗi lệnh có biểu tượng, nhãn, tên IFC, mô tả, họ biểu tượng, loại
    // lệnh và điều kiện hiện theo khung nhìn.
    // ========================================================================

    private static readonly CreateCat[] CreateCats =
    {
        BuildingCreateCat(),
        new("datum", "Datum", "LƯỚI TRỤC, CAO ĐỘ TẦNG",
            "Lưới trục, cao độ tầng của công trình (dữ liệu chung với nút Building ở 3D View).",
            "PlanGeoAxis",
            new[]
            {
                new CreateCmd("axis", "Lưới trục (Grid)", "Grid",
                    "Lưới trục (GR): bấm 2 điểm vẽ trục mới, tên tự nối tiếp (trục đứng 1, 2, 3...; trục ngang A, B, C...). Chọn trục: kéo ô vuông để kéo dài, kéo nét để dời, bấm đúp đổi tên; Move, Copy, Rotate, Align, Delete như nét phác. Lưới trục chung cho mọi mặt bằng, mặt cắt (nút Building ở 3D View).",
                    "PlanGeoAxis", "tool", "axis", null, d => PlanLike(d), false, false, null,
                    true, false, false),
                new CreateCmd("level", "Cao độ tầng (Level)", "Level",
                    "Cao độ tầng (LL): bấm 1 điểm trên mặt cắt để thêm tầng ở cao độ đó. Chọn tầng: kéo lên xuống, gõ cao độ ở thanh tuỳ chọn, bấm đúp đổi tên, Copy thành tầng mới, Delete xoá. Mặt bằng tầng theo các tầng này.",
                    "PlanGeoLevel", "tool", "level", null, d => d.IsSectionLike, false, false, null, false, false, false)
            }, "building"),
        SiteCreateCat(),
        new("retain", "Retaining", "TƯỜNG CHẮN ĐẤT",
            "Tường chắn đất vẽ độc lập (không theo hố đào): cừ Larsen, tường cọc tròn, tường vây. Bấm để chọn lệnh.",
            "PlanGeoSheetPile",
            new[]
            {
                new CreateCmd("sheet", "Cừ Larsen (Sheet Pile)", "Sheet Pile",
                    "Vẽ tuyến cừ Larsen bằng Line, Rectangle, Arc, Pick Lines (lấy cả cạnh hố, nét phác) rồi Hoàn thành. Thanh tuỳ chọn: đóng âm dương hoặc tiếp xúc, loại cừ, dài cây, Đổi phía (thân tường nằm về phía mũi tên).",
                    "PlanGeoSheetPile", "wall", "sheet", null, d => PlanLike(d), false, false, null, false, false, false),
                new CreateCmd("pile", "Tường cọc tròn (Pile Wall)", "Pile Wall",
                    "Vẽ tuyến tường cọc tròn bê tông như cừ Larsen. Thanh tuỳ chọn: 1 hàng liền kề, cách quãng, 2 hàng so le, D, dài cọc, Đổi phía.",
                    "PlanGeoPileWall", "wall", "pile", null, d => PlanLike(d), false, false, null, false, false, false),
                new CreateCmd("dw", "Tường vây (Diaphragm Wall)", "D-Wall",
                    "Vẽ tuyến tường vây như cừ Larsen, GalvoFen chia panel theo gầu đào (panel góc chữ L, khớp nối, trình tự xen kẽ). Thanh tuỳ chọn: dày, sâu tường, Đổi phía. Gầu, panel, trình tự ở cửa sổ Địa hình, tab Tường chắn.",
                    "PlanGeoDiaphragmWall", "wall", "dw", null, d => PlanLike(d), false, false, null, false, false, false),
                new CreateCmd("walls", "Quản lý tường chắn...", "",
                    "Cửa sổ Địa hình, tab Tường chắn: danh sách tuyến, thông số đầy đủ, khối lượng, gắn tiến độ.",
                    "PlanGeoAnnoTypes", null, null, uc => GalvoFen.Terrain.TerrainWIN.ShowWalls(System.Windows.Window.GetWindow(uc)),
                    null, true, false, null, false, false, true)
            }),
    };

    /// <summary>Tab create ribbon đang hiện, chung cho mọi khung nhìn (nhớ lúc tắt app).</summary>
    private static string _createTab = LoadCreateTab();
    /// <summary>Lệnh nhắc lại cho chuột phải chung toàn app.</summary>
    private static readonly Dictionary<string, string> _quickLast = new(StringComparer.Ordinal);
    /// <summary>
    /// Vietnamese culture, likely used to format site values. GetCultureInfo returns a cached
    /// read-only culture, so this field and Vn below refer to the same settings and neither can be
    /// changed at run time.
    /// </summary>
    private static readonly CultureInfo SiteVn = CultureInfo.GetCultureInfo("vi-VN");

    /// <summary>
    /// Built once by MakeWakeChip when the type is first initialized, then reused by every plan tab
    /// instead of being created per control.
    /// </summary>
    private static readonly Brush WakeChip = MakeWakeChip();
    /// <summary>
    /// Same pattern as WakeChip: one brush made by MakeActiveBrush and shared by all instances of
    /// the control.
    /// </summary>
    private static readonly Brush ActiveBrush = MakeActiveBrush();
    /// <summary>Nhãn nhóm create ribbon.</summary>
    private static readonly Brush CaptionBrush = MakeCaptionBrush();
    /// <summary>
    /// Second handle on the vi-VN culture. Because GetCultureInfo returns a read-only culture, code
    /// using Vn or SiteVn gets the same number and date formats.
    /// </summary>
    private static readonly CultureInfo Vn = CultureInfo.GetCultureInfo("vi-VN");

    /// <summary>Các kiểu kích thước: kiểu, nhãn ngắn, nhãn menu, phím tắt, biểu tượng, nhóm (0 kích thước, 1 ghi cao độ, toạ độ).</summary>
    private static readonly (string kind, string Txt, string label, string key, string tag, int group)[] DimKinds =
    {
        ("ali", "Aligned", "Thẳng, xiên (Aligned)", "DI", "PlanGeoDimAli", 0),
        ("lin", "Linear", "Ngang, dọc (Linear)", "DL", "PlanGeoDimLin", 0),
        ("qd", "Quick", "Dim nhanh qua đường cắt", "QD", "PlanGeoDimQuick", 0),
        ("ang", "Angular", "Góc (Angular)", "DA", "PlanGeoDimAng", 0),
        ("rad", "Radial", "Bán kính (Radial)", "DR", "PlanGeoDimRad", 0),
        ("dia", "Diam.", "Đường kính (Diameter)", "DD", "PlanGeoDimDia", 0),
        ("arc", "Arc Len", "Dài cung (Arc Length)", "DC", "PlanGeoDimArc", 0),
        ("elev", "Elev.", "Cao độ (Spot Elevation)", "EL", "PlanGeoSpotElev", 1),
        ("coord", "Coord.", "Toạ độ (Spot Coordinate)", "SC", "PlanGeoSpotCoord", 1),
    };

    /// <summary>Tỉ lệ bản vẽ chuẩn (1:n).</summary>
    private static readonly int[] StdScales =
        { 1, 2, 5, 10, 20, 25, 50, 75, 100, 125, 150, 200, 250, 300, 400, 500, 750, 1000, 1500, 2000, 2500, 5000 };
}
