/*
 * Builds the ribbon's building-element category for the plan tab. It adds one command for each
 * library template that has a ribbon group, then a command that opens the building window. Each
 * template command builds its submenu through BuildingSubs when it is opened. That submenu reads
 * the project, library families, types, selection, grids and levels at that moment. Every leaf
 * action goes through BldRun, which turns a note into an "info" message and an exception into a
 * failure string. EnsureBuildingGeo stores icon geometries under the same keys that BldGeoKey
 * gives the commands.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GalvoFen.Building;
using GalvoFen.Evnovik;
using GalvoFen.Types;
using Microsoft.Win32;

namespace GalvoFen.Plan;

// Nhóm Cấu kiện công trình của mặt bằng: tạo cột, móng, dầm, tường, sàn theo thư viện của dự án ngay trên mặt bằng.
// Mỗi mẫu thư viện sinh 1 nhánh với các loại của dự án và các lệnh phụ.
public partial class PlanViewTabUC : UserControl, IEditorTabHeaderProvider, ILiveTab, IQuickAccessHost, ITabUndo, ITabViewCmds
{
	/// <summary>
	/// Fallback icon path data. It is used for the category key and for any template with an empty
	/// RibbonIcon.
	/// </summary>
	private const string BldIcon = "M10,4 H54 V12 H10 Z M20,12 H44 V52 H20 Z M24,16 V48 H40 V16 Z M10,52 H54 V60 H10 Z";

	// Khối CẤU KIỆN CÔNG TRÌNH của nhóm Cấu kiện mặt bằng.
	private static CreateCat BuildingCreateCat()
	{
		var cmds = new List<CreateCmd>();
		// A failure while reading templates is swallowed, so the commands added so far and the
		// building-window command are still returned.
		try
		{
			// Mỗi mẫu thư viện 1 nhánh, xếp theo nhóm ribbon: CategoryName làm tên (nếu có); xuống dòng trước nhánh đầu của mỗi nhóm.
			foreach (var grp in EvnovikTemplates.All.Where(t => t.RibbonGroup.Length > 0).GroupBy(t => t.RibbonGroup).OrderBy(g => g.Min(t => t.RibbonOrder)).ThenBy(g => g.Key, StringComparer.CurrentCulture))
			{
				// Only the first template of each group can request a line break. The cmds.Count >
				// 0 test drops the break for the very first command. For example, with group A
				// holding two templates and group B holding one, only B's first command breaks.
				bool first = true;
				foreach (var tpl in grp.OrderBy(t => t.RibbonOrder).ThenBy(t => t.CategoryName, StringComparer.CurrentCulture))
				{
					var tplId = tpl.Id;
					// An empty CategoryName falls back to the template Name.
					var title = tpl.CategoryName.Length > 0 ? tpl.CategoryName : tpl.Name;
					var en = BldEn(tplId);
					// The label gets " (en)" only when BldEn returns a non-empty string; otherwise
					// the title fills both texts. The lambda captures the per-iteration tplId, so
					// each command builds the submenu for its own template.
					cmds.Add(new CreateCmd("bld_" + tplId, en.Length > 0 ? title + " (" + en + ")" : title, en.Length > 0 ? en : title, BldTip(tpl), BldGeoKey(tplId), null, null, null, PlanLike, first && cmds.Count > 0, true, uc => BuildingSubs(uc, tplId), tpl.RibbonSmall, true, false));
					first = false;
				}
			}
		}
		catch { }

		// Cửa sổ Công trình (cửa sổ thường): lưới trục, cao độ tầng, thư viện của dự án.
		cmds.Add(new CreateCmd("bldwin", "Quản lý công trình...", "", "Cửa sổ Công trình: lưới trục, cao độ tầng, thư viện cấu kiện của dự án (nạp, nạp lại, đổi tên, gỡ, Thuộc tính loại).", "PlanGeoAnnoTypes", null, null, uc => GalvoFen.Building.BuildingWIN.ShowFor(Window.GetWindow(uc)), null, true, false, null, false, false, true));
		return new CreateCat("building", "Building", "CẤU KIỆN CÔNG TRÌNH", "Đặt cột, móng, dầm, tường, sàn theo thư viện của dự án ngay trên mặt bằng (như nút Cột, Dầm, Sàn của cửa sổ Công trình). Bấm để chọn lệnh.", "PlanGeoBuilding", cmds.ToArray(), null);
	}

	// Khóa hình ribbon của 1 mẫu
	private static string BldGeoKey(string tplId) => "PlanGeoTpl_" + tplId;

	// Chú thích cách đặt cấu kiện của 1 mẫu
	private static string BldTip(EvnovikTemplate t)
	{
		var w = t.Word;
		// "sketch", "line" and "hosted" get their own hints. Any other placement value is treated
		// as point placement at grid intersections.
		switch (t.Placement)
		{
			case "sketch":
				return "Vẽ " + w + " theo loại của dự án: bấm lần lượt các đỉnh (bắt giao trục, trục), bấm lại đỉnh đầu hoặc Enter để đóng; Backspace, Esc bỏ đỉnh cuối. Tầng, " + t.OffsetName.ToLowerInvariant() + " ở bảng Properties. Có đặt theo ô lưới, vẽ lỗ.";
			case "line":
				return "Đặt " + w + " theo loại của dự án: bấm đầu A rồi đầu B (bắt giao trục, trục, tâm cột; gõ số để nhập chiều dài). Esc bỏ đầu A rồi thôi lệnh. Tầng, dời, canh, nối tiếp ở bảng Properties.";
			case "hosted":
				return "Đặt " + w + " theo loại của dự án: bấm lên tường, tim " + w + " ở điểm bấm; Space lật hướng, Esc thôi lệnh. Cao độ đáy lỗ ở bảng Properties.";
			default:
				// For Stretch templates the column-centre snap is left out, and the hint names
				// base and top levels instead of one level.
				return "Đặt " + w + " theo loại của dự án: bấm vào giao trục" + (t.Stretch ? "" : " hoặc tâm cột") + ", bấm tiếp để đặt nhiều, Space xoay 90°, Esc thôi lệnh. " + (t.Stretch ? "Tầng chân, tầng đỉnh, dời ở bảng Properties." : "Tầng, dời mặt trên ở bảng Properties.");
		}
	}

	private void EnsureBuildingGeo()
	{
		void Put(string key, string? data)
		{
			// Existing keys are never overwritten, so repeated calls are cheap. Blank path data is
			// skipped.
			if (Resources.Contains(key) || string.IsNullOrWhiteSpace(data))
				return;
			try
			{
				var g = Geometry.Parse(data);
				// Freezing makes the parsed geometry read-only, as WPF allows for shared
				// resources. Parse errors are swallowed, so a bad icon string only leaves that key
				// unset.
				if (g.CanFreeze)
					g.Freeze();
				Resources[key] = g;
			}
			catch { }
		}
		Put("PlanGeoBuilding", BldIcon);
		try
		{
			// A template without its own icon is registered under its key with the fallback
			// BldIcon.
			foreach (var t in EvnovikTemplates.All)
				Put(BldGeoKey(t.Id), t.RibbonIcon.Length > 0 ? t.RibbonIcon : BldIcon);
		}
		catch { }
	}

	// Chạy 1 lệnh cấu kiện; thông báo khác rỗng gửi ra mặt bằng qua kênh info, lỗi trả về làm kết quả
	private static Task<string> BldRun(PlanViewTabUC uc, Func<string> run)
	{
		// The work runs synchronously, and the task is always already completed. An empty result
		// means success, and any exception message becomes the result with a prefix.
		try
		{
			var note = run();
			if (!string.IsNullOrEmpty(note))
				uc.Send("info", note, false);
		}
		catch (Exception ex)
		{
			return Task.FromResult("Lệnh không chạy được: " + ex.Message);
		}
		return Task.FromResult("");
	}

	// Nhánh (hoặc nhánh hai tầng) của 1 mẫu thư viện: các mục thư viện + KHÁC + lệnh mặt bằng + Thư viện (nạp/mẫu mới)
	private static IReadOnlyList<CreateSub> BuildingSubs(PlanViewTabUC uc, string tplId)
	{
		// With no open project, or a template that is no longer found, the submenu is a single
		// informational leaf.
		if (!TypeService.Instance.HasProject)
			return new[] { new CreateSub("Chưa mở dự án") };
		var tpl = EvnovikTemplates.Get(tplId);
		if (tpl == null)
			return new[] { new CreateSub("Không còn mẫu thư viện này") };
		var word = tpl.Word;
		var owner = Window.GetWindow(uc);
		var ev = ElementView.Instance;
		var subs = new List<CreateSub>();

		// Thư viện của mẫu trong dự án (mỗi mục 1 họ); nhiều họ: nhánh tên họ, lá là loại; đúng 1 họ: lá thẳng ngay dưới nhánh.
		var fams = GalvoFen.Evnovik.EvnovikLibrary.Instance.OfTemplate(tplId).OrderBy(f => f.Row.Name, StringComparer.CurrentCulture).ToList();
		foreach (var f in fams)
		{
			var fid = f.FamilyId;
			var types = TypeService.Instance.Of(fid);
			var typeSubs = types.Select(td =>
			{
				var tid = td.Id;
				// The placement is awaited before BldRun, so BldRun only posts the outcome: Error
				// when it is set, otherwise Report.
				return new CreateSub(td.Name, null, async () => { var r = await ElementEdit.PlaceOnLevel(fid, tid); return await BldRun(uc, () => r.Error ?? r.Report); });
			}).ToList();
			// A family with no types still shows one placeholder leaf, so its branch is never
			// empty.
			if (typeSubs.Count == 0)
				typeSubs.Add(new CreateSub("Thư viện chưa có loại nào"));
			// With one family, its upper-cased name becomes a header row and the types sit
			// directly in the menu. With several, each family is a branch labelled with its type
			// count, for example "C1 (3 loại)".
			if (fams.Count == 1)
			{
				// Dự án 1 họ: tên họ viết hoa làm hàng tiêu đề, các loại ngay dưới nhánh
				subs.Add(new CreateSub(f.Row.Name.ToUpper(System.Globalization.CultureInfo.GetCultureInfo("vi-VN")), null, null, false, true));
				subs.AddRange(typeSubs);
			}
			else
				subs.Add(new CreateSub(f.Row.Name + " (" + types.Count + " loại)", "Mẫu " + (f.Template?.Name ?? f.Row.Tpl) + ".", null, false, false, typeSubs));
		}
		if (fams.Count == 0)
			subs.Add(new CreateSub("Dự án chưa có thư viện " + word + ": nạp thư viện ở dưới"));
		// A header row separating library types from the plan commands below it.
		subs.Add(new CreateSub("KHÁC", null, null, false, true)); // hàng tiêu đề, không là lá

		// Thao tác phụ trên mặt bằng
		var doc = BuildingService.Instance.Doc;
		var linear = tpl.Placement == "line";
		var sketchPlace = tpl.Placement == "sketch";
		// Stretch only counts for point placement. Line and sketch templates ignore it.
		var stretch = tpl.Stretch && !linear && !sketchPlace;
		// Placement needs at least one family and two grids. It also needs two levels for
		// stretched templates and one otherwise. A stretched template in a one-level project
		// therefore gets the disabled item, whose tip asks for 2 levels.
		var placeable = fams.Count > 0 && doc.Grids.Count >= 2 && doc.Levels.Count >= (stretch ? 2 : 1);
		var placeLabel = sketchPlace ? "Đặt theo ô lưới..." : linear ? "Đặt theo nhịp trục..." : "Đặt tại giao trục...";
		var placeTip = sketchPlace ? "Đặt 1 " + word + " ở mỗi ô giữa 2 trục liền nhau của 2 phương trong các trục chọn" : linear ? "Đặt 1 " + word + " ở mỗi nhịp giữa 2 giao trục liền nhau trên các trục chọn" : "Đặt " + word + " tại mọi giao của các trục chọn" + (stretch ? ", từ tầng chân tới tầng đỉnh" : "");
		// Hosted templates get no grid placement item. The Esc hint is appended only when
		// something was placed (r.Count > 0).
		if (tpl.Placement != "hosted")
			subs.Add(placeable ? new CreateSub(placeLabel, placeTip, () => BldRun(uc, () => { var r = ElementEdit.PlaceAllIntersections(tplId); return r.Count == 0 ? r.Report : r.Report + " Nhấn Esc để thôi lệnh."; })) : new CreateSub(placeLabel, "Cần thư viện " + word + ", ít nhất 2 trục và " + (stretch ? "2 tầng" : "1 tầng")));

		// Móng: đặt dưới các cột đang chọn
		if (ElementEdit.IsFootingTpl(tpl))
			subs.Add(AtColumnsSub(uc, tpl, fams));

		if (sketchPlace)
		{
			// Only selected elements of this template are kept, and the ids are captured now. The
			// actions below therefore work on the selection as it was when the menu opened.
			var selected = ev.Selected.Select(i => GalvoFen.Evnovik.ElementService.Instance.Doc.Get(i)).Where(e => e != null && e.Tpl == tplId).Select(e => e!).ToList();
			// The whole selection must be exactly one element, so selecting one matching element
			// plus anything else disables the single-element commands.
			var one = selected.Count == 1 && ev.Selected.Count == 1;
			// Every sketch entry after the first is counted as a hole. For example, two selected
			// elements with 3 and 1 entries give 2.
			var voidCount = selected.Sum(e => e.Sketch.Count - 1);
			var ids = selected.Select(e => e.Id).ToList();
			var need = "Chọn đúng 1 " + word + " trước (bấm vào " + word + " trên mặt bằng hoặc 3D View)";
			subs.Add(one ? new CreateSub("Vẽ lại biên dạng " + word + " đang chọn", "Bấm các đỉnh mới; lỗ giữ nguyên chỗ, Esc thôi", () => BldRun(uc, () => { var r = StartRedrawSketch(tplId, ids); return r.Error ?? r.Report + " Bấm các đỉnh mới của " + word + "; Shift bỏ bắt điểm, Backspace lùi, Enter xong, Esc thôi."; })) : new CreateSub("Vẽ lại biên dạng " + word + " đang chọn", need));
			subs.Add(one ? new CreateSub("Vẽ lỗ cho " + word + " đang chọn", "Bấm các đỉnh của lỗ như vẽ " + word + "; mỗi lần đóng là 1 lỗ, Esc kết thúc", () => BldRun(uc, () => { var r = StartSketchVoid(tplId, ids); return r.Error ?? r.Report + " Bấm các đỉnh của lỗ; mỗi lỗ đóng khép lỗ ngay, Esc kết thúc."; })) : new CreateSub("Vẽ lỗ cho " + word + " đang chọn", need));
			subs.Add(voidCount > 0 ? new CreateSub("Xoá lỗ của " + word + " đang chọn", "Bỏ " + voidCount + " lỗ của " + selected.Count + " " + word + " đang chọn (Ctrl+Z để hoàn tác)", () => BldRun(uc, () => ClearSketchOpenings(tplId, ids))) : new CreateSub("Xoá lỗ của " + word + " đang chọn", "Chọn " + word + " có lỗ trước"));
			if (tpl.Roof) // Cạnh mái: định dốc, đầu hồi, độ dốc, đua mái từng cạnh
				subs.Add(one ? new CreateSub("Cạnh mái của " + word + " đang chọn...", "Cạnh định dốc, cạnh đầu hồi, độ dốc, đua mái từng cạnh; mái 4 dốc, 2 đầu hồi, 1 dốc, mái bằng", () => BldRun(uc, () => { var r = ElementEdit.EditRoofEdges(tplId, ids); return r.Error ?? r.Report + " Đổi ô trong bảng, Esc thôi."; })) : new CreateSub("Cạnh mái của " + word + " đang chọn...", need));
		}

		// The slope commands appear only for sketch templates with SketchSlope that are not roofs.
		// Roofs use the roof-edge command above instead.
		if (sketchPlace && tpl.SketchSlope && !tpl.Roof)
		{
			// Đường dốc và Sửa điểm cho cấu kiện vẽ biên dạng có dốc
			var selected = ev.Selected.Select(i => GalvoFen.Evnovik.ElementService.Instance.Doc.Get(i)).Where(e => e != null && e.Tpl == tplId).Select(e => e!).ToList();
			var one = selected.Count == 1 && ev.Selected.Count == 1;
			var ids = selected.Select(e => e.Id).ToList();
			// This is checked only when exactly one element is selected. It switches the slope tip
			// and disables point editing for that element.
			var isGridCeil = one && ElementEdit.IsGridCeilingEl(selected[0]);
			var need = "Chọn đúng 1 " + word + " trước (bấm vào " + word + " trên mặt bằng hoặc 3D View)";
			var slopeTip = !tpl.BodyUp ? "Làm " + word + " dốc: theo cạnh (cạnh định dốc), qua 2 điểm hoặc theo cạnh cung (ram xoắn)" : isGridCeil ? "Làm " + word + " dốc theo cạnh hoặc qua 2 điểm (trần nổi chỉ dốc thẳng); mặt dưới " + word + " theo mặt dốc" : "Làm " + word + " dốc: theo cạnh, qua 2 điểm hoặc theo cạnh cung; mặt dưới " + word + " theo mặt dốc";
			subs.Add(one ? new CreateSub("Đường dốc của " + word + " đang chọn...", slopeTip, () => BldRun(uc, () => { var r = ElementEdit.SlopeBody(tplId, ids); return r.Error ?? r.Report; })) : new CreateSub("Đường dốc của " + word + " đang chọn...", need));
			subs.Add(isGridCeil ? new CreateSub("Sửa điểm của " + word + " đang chọn...", "Trần nổi hệ ô chưa chia ô được trên mặt gấp nhiều mảnh của Sửa điểm: dùng Đường dốc thẳng (mặt phẳng nghiêng).") : (one ? new CreateSub("Sửa điểm của " + word + " đang chọn...", tpl.BodyUp ? "Cao độ từng đỉnh, điểm thêm, đường chia (trần gấp nếp, trần dốc nhiều mặt)" : "Cao độ từng đỉnh, điểm thêm, đường chia (tạo dốc thoát nước, sàn mái, ram)", () => BldRun(uc, () => { var r = ElementEdit.EditMeshGeom(tplId, ids); return r.Error ?? r.Report; })) : new CreateSub("Sửa điểm của " + word + " đang chọn...", need)));
			// The spiral ramp is offered only when BodyUp is false, and it needs a family and at
			// least one level.
			if (!tpl.BodyUp)
				subs.Add(fams.Count > 0 && doc.Levels.Count >= 1 ? new CreateSub("Ram xoắn...", "Đặt các đoạn " + word + " dốc theo cung quanh 1 tâm (mỗi đoạn dưới 1 vòng), cao độ tăng đều theo góc", () => BldRun(uc, () => { var r = ElementEdit.SpiralRamp(tplId); return r.Count == 0 ? r.Report : r.Report + " Nhấn Esc để thôi lệnh."; })) : new CreateSub("Ram xoắn...", "Cần thư viện " + word + " và ít nhất 1 tầng"));
		}

		// The load and new-library commands are always added, even when the project has no family
		// of this template yet.
		subs.Add(new CreateSub("Nạp thư viện " + word + "...", "Chọn tệp .evnovik (chọn nhiều được) để nạp vào dự án", () => BldRun(uc, () => { var r = ElementEdit.LoadEvnovikFiles(tplId, owner); return r.Error ?? r.Report; })));
		subs.Add(new CreateSub("Thư viện " + word + " mới...", "Soạn thư viện mới từ mẫu " + tpl.Name + " rồi lưu ra tệp hoặc nạp vào dự án", () => BldRun(uc, () => { var r = ElementEdit.CreateFromTemplate(tplId, owner); return r.Error ?? r.Report; })));
		return subs;
	}

	// Móng: đặt dưới các cột đang chọn; mỗi loại của mỗi họ là 1 lá
	private static CreateSub AtColumnsSub(PlanViewTabUC uc, EvnovikTemplate t, IReadOnlyList<GalvoFen.Evnovik.EvnovikFamily> fams)
	{
		var word = t.Word;
		// Each early return gives a single leaf whose tip says what is missing: a family, a
		// selected column or a type.
		if (fams.Count == 0)
			return new CreateSub("Đặt dưới cột đang chọn", "Cần thư viện " + word + ": nạp thư viện ở dưới");
		var selIds = GalvoFen.Evnovik.ElementView.Instance.Selected.ToList();
		// The column count is taken when the menu opens. The leaf action re-reads the selection
		// when clicked, so a changed selection is used then.
		var colCount = GalvoFen.Evnovik.ElementEdit.ColumnsUnder(GalvoFen.Evnovik.ElementService.Instance.Doc, selIds).Count;
		if (colCount == 0)
			return new CreateSub("Đặt dưới cột đang chọn", "Chọn cột trước (bấm cột trên mặt bằng hoặc 3D View, Ctrl để chọn thêm, kéo khung để chọn nhiều), rồi chọn loại " + word + " ở đây");
		var groups = new List<CreateSub>();
		foreach (var f in fams)
		{
			var fid = f.FamilyId;
			foreach (var td in TypeService.Instance.Of(fid))
			{
				var tid = td.Id;
				// The family name is prefixed only when there is more than one family, so leaves
				// from different families stay distinguishable.
				groups.Add(new CreateSub(fams.Count > 1 ? f.Row.Name + ": " + td.Name : td.Name, "Đặt " + word + " loại này dưới " + colCount + " cột đang chọn: mặt trên " + word + " ở chân cột, cùng góc xoay, đi theo trục như cột",
					() => BldRun(uc, () => { var r = ElementEdit.AtColumns(fid, tid, GalvoFen.Evnovik.ElementView.Instance.Selected.ToList()); return r.Error ?? r.Report; })));
			}
		}
		if (groups.Count == 0)
			return new CreateSub("Đặt dưới cột đang chọn", "Thư viện " + word + " chưa có loại nào");
		// The branch label carries the column count, for example "(4 cột)" when four columns are
		// under the selection.
		return new CreateSub("Đặt dưới cột đang chọn (" + colCount + " cột)", "Mỗi cột 1 " + word + ", mặt trên " + word + " ở chân cột (như At Columns của Revit)", null, false, false, groups);
	}
}
