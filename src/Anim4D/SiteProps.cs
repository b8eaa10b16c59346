/*
 * Serves the property panel for whatever is selected in the 3D site-layout view: one equipment
 * item or tree, several items, a fence or utility route, or a road. Rows reads the selection that
 * JS sends, resolves a layout view model through Open, and builds editable rows for that kind. It
 * attaches Commit to every row that is not an info row and merges the result with the read-only
 * rows JS sent. Commit routes button keys to OpenTab or LogoClick and sends every other key
 * through Run. Run, SwapLib, SwapType and Rename all go through Run, which reopens the context on
 * each call, applies the value via Apply and the per-kind setters, and keeps the undo step
 * separate. When no layout window is open, Run saves the changed clone to the project.
 */
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using GalvoFen.Panels;
using GalvoFen.ViewProps;
using Microsoft.Win32;

namespace GalvoFen.Anim4D;

/// <summary>
/// Thuộc tính cho vật đang chọn ở vùng xem 3D mặt bằng thi công: thiết bị, cây, cổng / chữ / bảng LED
/// tham số, nhóm nhiều thiết bị, tuyến rào / hạ tầng, đường. Dựng dòng cho panel thuộc tính, gộp với
/// dòng do JS gửi sang, rồi ghi lại (có undo) khi người dùng sửa.
/// </summary>
public static class SiteProps
{
    /// <summary>
    /// Group captions shown in the panel. SkipOf and Merge also compare them with the group names
    /// JS sends, so each must match the JS caption exactly (ordinal comparison).
    /// </summary>
    private const string GId = "Identity";
    private const string GPos = "Vị trí";
    private const string GTime = "Tiến độ";
    private const string GLight = "Chiếu sáng";
    private const string GGeo = "Hình học";
    private const string GMulti = "Sửa chung";
    private const string GGate = "Đóng, mở cổng";
    private const string GSign = "Biển tên";
    private const string GContent = "Nội dung";
    /// <summary>
    /// Message returned whenever the target object or its parameters can no longer be found at
    /// write time.
    /// </summary>
    private const string Gone = "Không tìm thấy đối tượng (mặt bằng vừa nạp lại?). Chọn lại rồi sửa.";
    /// <summary>
    /// Guarded so that it evaluates to null when any part of the JS chain is missing. It is run
    /// through SiteTaskLinks.EvalSelAsync to make the panel redraw the current selection.
    /// </summary>
    private const string PropsNowJs = "(window.bim4d && window.bim4d.anim && window.bim4d.anim.site && window.bim4d.anim.site.propsNow) ? window.bim4d.anim.site.propsNow() : null";
    /// <summary>
    /// Calls siteMark only while plan mode is active. Run evaluates it after a successful write so
    /// the plan redraws its selection mark.
    /// </summary>
    private const string PlanMarkJs = "(window.beltarixPlan && window.beltarixPlan.siteMark && window.bim4d && window.bim4d.planMode && window.bim4d.planMode.active && window.bim4d.planMode.active()) ? window.beltarixPlan.siteMark() : null";
    private const string LockTip = "Đang khoá vị trí: bỏ tick Khoá vị trí để sửa.";
    private const string NoteTip = "Ghi chú (vd móng cẩu M1, đơn vị cho thuê)";
    private const string HideTip = "Ẩn ở mọi ngày (vẫn giữ trên mặt bằng)";
    /// <summary>
    /// Keys for swapping the library model or the type. Apply handles them before dispatching by
    /// kind. SwapLib and SwapType use them, and no panel row built here carries them.
    /// </summary>
    private const string LibKey = "lib";
    private const string LibTypeKey = "libtype";

    /// <summary>
    /// The selection as JS described it, kept in each row's Commit closure. Every write looks the
    /// object up again by these ids instead of holding on to a row object.
    /// </summary>
    private sealed class Edit
    {
        /// <summary>item | items | route | road: đối tượng chính.</summary>
        public string Kind = "";
        /// <summary>Id đối tượng chính (kind=item / route / road).</summary>
        public string Id = "";
        /// <summary>Tất cả id đang chọn (kind=items, gồm cả Id).</summary>
        public List<string> Ids = [];
        /// <summary>Cờ cẩu tháp, chuyển cho SiteLayoutVM.ForProps.</summary>
        public bool Crane;
    }

    /// <summary>
    /// Win is true when Vm is the open layout window's model. When it is false, Vm works on a clone
    /// of the project document, and Run must save it through SiteLayoutService.
    /// </summary>
    private sealed class Ctx
    {
        public SiteLayoutVM Vm = null!;
        public bool Win;
    }

    /// <summary>
    /// The value passed with the g.logoL.set and g.logoR.set keys: the stored file path, the
    /// display name and the pixel size of an imported logo.
    /// </summary>
    private sealed record LogoPick(string File, string Name, int Px, int Py);

    // ---------------- giao diện ----------------

    /// <summary>Cửa sổ Bố trí mặt bằng đang mở (để đọc trạng thái đang xem / chỉnh dở trên mặt bằng).</summary>
    private static SiteLayoutVM? WinVm =>
        (Application.Current?.Windows.OfType<SiteLayoutWIN>().FirstOrDefault(w => w.IsLoaded))?.DataContext as SiteLayoutVM;

    /// <summary>Dùng cửa sổ Bố trí mặt bằng đang mở; không có thì dựng bản sao mặt bằng của dự án (không mở cửa sổ).</summary>
    private static Ctx? Open(Edit ed)
    {
        // An open layout window takes priority, so panel edits land in the document that window is
        // showing.
        var win = WinVm;
        if (win != null) return new Ctx { Vm = win, Win = true };
        var svc = SiteLayoutService.Instance;
        // No database means no project is loaded. Run turns the null into its "no project"
        // message, and Rows returns nothing.
        if (svc.Db == null) return null;
        // Edits go to a clone. An edit that fails or changes nothing never touches the service's
        // document, and Run hands only a changed clone to CommitEdit.
        return new Ctx { Vm = SiteLayoutVM.ForProps(svc.Doc.Clone(), ed.Kind, ed.Ids, ed.Crane), Win = false };
    }

    // ---------------- JSON (JS -> C#) ----------------

    private static string S(JsonElement e, string k)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? ""
            : "";

    /// <summary>
    /// Accepts only objects with src "site". Other sources give null, so Rows returns (null, "")
    /// and leaves them to other handlers.
    /// </summary>
    private static Edit? ReadEdit(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object || S(e, "src") != "site") return null;
        var ed = new Edit
        {
            Kind = S(e, "kind"),
            Id = S(e, "id"),
            Crane = e.TryGetProperty("crane", out var cr) && cr.ValueKind == JsonValueKind.True
        };
        // Ids keeps string entries only, skips empty strings and keeps the first copy of any
        // duplicate, in array order.
        if (e.TryGetProperty("ids", out var ids) && ids.ValueKind == JsonValueKind.Array)
            foreach (var x in ids.EnumerateArray())
                if (x.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(x.GetString())
                    && !ed.Ids.Contains(x.GetString()!))
                    ed.Ids.Add(x.GetString()!);
        // Id and Ids fill each other. {"kind":"item","id":"a"} gives Ids = ["a"], and
        // {"kind":"items","ids":["b","c"]} gives Id = "b".
        if (ed.Ids.Count == 0 && ed.Id.Length > 0) ed.Ids.Add(ed.Id);
        if (ed.Id.Length == 0 && ed.Ids.Count > 0) ed.Id = ed.Ids[0];
        // Without a kind or at least one id there is nothing to edit.
        return ed.Kind.Length > 0 && ed.Ids.Count > 0 ? ed : null;
    }


    /// <summary>Dãy nhóm từ JS: {"Tên nhóm": {"Tên": "giá trị"}}, giữ thứ tự, bỏ giá trị trống.</summary>
    private static List<(string G, List<(string K, string V)> Rows)> ReadData(JsonElement data)
    {
        // Returns an empty list for anything that is not an object. Merge then sees no anchor
        // group and emits only C# rows.
        var groups = new List<(string, List<(string, string)>)>();
        if (data.ValueKind != JsonValueKind.Object) return groups;
        foreach (JsonProperty gp in data.EnumerateObject())
        {
            if (gp.Value.ValueKind != JsonValueKind.Object) continue;
            var rows = new List<(string, string)>();
            foreach (JsonProperty rp in gp.Value.EnumerateObject())
            {
                // Non-string values keep their raw JSON text, so the number 2.5 becomes "2.5" and
                // true becomes "true".
                string v = rp.Value.ValueKind == JsonValueKind.String ? rp.Value.GetString() ?? "" : rp.Value.ToString();
                if (!string.IsNullOrWhiteSpace(v)) rows.Add((rp.Name, v));
            }
            groups.Add((gp.Name, rows));
        }
        return groups;
    }

    // ---------------- tra cứu ----------------

    /// <summary>Dòng thuộc tính của vật đang chọn; (null, "") khi không phải vật của mặt bằng thi công
    /// hoặc đối tượng không còn.</summary>
    public static (List<ViewPropRow>? Rows, string Src) Rows(JsonElement edit, JsonElement data)
    {
        // Every failure returns (null, ""), and the panel treats that as "not a site object".
        var ed = ReadEdit(edit);
        if (ed == null) return (null, "");
        var c = Open(ed);
        if (c == null) return (null, "");
        List<(ViewPropRow Row, bool IsJs)>? mine = ed.Kind switch
        {
            "item" => ItemRows(c, ed),
            "items" => ItemsRows(c, ed),
            "route" => RouteRows(c, ed),
            "road" => RoadRows(c, ed),
            _ => null
        };
        // An object that no longer exists makes its builder return null, which is handled the same
        // way as an empty list.
        if (mine == null || mine.Count == 0) return (null, "");
        foreach (var (row, _) in mine)
        {
            // Each Commit closure captures ed only, not the context c, so a later edit reopens the
            // current window or project state.
            if (row.Kind == "info") continue; // thông tin; Commit không được gán
            row.Commit = (r, v) => Commit(ed, r, v);
        }
        // SkipOf depends on the rows just built: for example, light rows built here hide the JS
        // light group.
        var rows = Merge(mine, ReadData(data), SkipOf(ed.Kind, mine));
        // The source tag is "site:" plus the kind, e.g. "site:route".
        return (rows, "site:" + ed.Kind);
    }

    // ---------------- dựng dòng ----------------

    /// <summary>Số hiển thị theo SiteLayoutVM.Vn, tối đa dec chữ số lẻ.</summary>
    private static string F(double v, int dec)
    {
        // A non-finite value is shown as 0. With dec = 2, 12.3456 shows as 12.35, and 3.0 shows as
        // 3 because the '#' digits drop trailing zeros. Separators follow SiteLayoutVM.Vn.
        double x = double.IsFinite(v) ? v : 0;
        return x.ToString(dec <= 0 ? "0" : "0." + new string('#', dec), SiteLayoutVM.Vn);
    }

    /// <summary>
    /// A disabled number row still gets a Commit closure in Rows. The setters also refuse locked
    /// positions on their own.
    /// </summary>
    private static ViewPropRow Num(string g, string k, string n, string v, bool dis, string tip)
        => new() { Group = g, Key = k, Name = n, Kind = "num", Tip = tip, Text = v, Disabled = dis };

    private static ViewPropRow Str(string g, string k, string n, string v, string tip)
        => new() { Group = g, Key = k, Name = n, Kind = "str", Tip = tip, Text = v };

    /// <summary>Ô <c>txt</c>: nhiều dòng (Enter xuống dòng; Ctrl+Enter hoặc rời ô mới cập nhật).</summary>
    private static ViewPropRow Txt(string g, string k, string n, string v, string tip)
        => new() { Group = g, Key = k, Name = n, Kind = "txt", Tip = tip, Text = v };

    /// <summary>
    /// Adds the disabled flag that ViewPropRow.Bool does not take.
    /// </summary>
    private static ViewPropRow Bool(string g, string k, string n, bool v, string tip, bool dis = false)
    {
        var row = ViewPropRow.Bool(g, k, n, v, tip);
        row.Disabled = dis;
        return row;
    }

    private static ViewPropRow Combo(string g, string k, string n,
                                     IEnumerable<(string V, string L)> opts, string value, string tip)
        => ViewPropRow.Combo(g, k, n,
                             opts.Select(o => new ViewPropOpt { Value = o.V, Label = o.L }), value, tip);

    // -------- thiết bị / cây --------

    private static List<(ViewPropRow, bool IsJs)>? ItemRows(Ctx c, Edit ed)
    {
        // The bool in each tuple tells Merge where to place the row. False rows come before the JS
        // rows of their group, and true rows (note, statistics, buttons) come after them.
        var r = c.Vm.FindRow(ed.Id);
        if (r == null) return null;
        var it = r.It;
        var outRows = new List<(ViewPropRow, bool)>();
        outRows.Add((Str(GId, "name", "Tên", r.Name, "Tên trên mặt bằng, bảng thống kê (F2 ở vùng 3D, mặt bằng cũng đổi được)"), false));
        outRows.Add((Str(GId, "note", "Ghi chú", r.Note, NoteTip), true));
        // The statistics combo is shown only when the row offers at least two options. Its values
        // are "0" and "1", which map back to UseIndex in ItemSet.
        if (r.IsUseItem && r.UseOptions.Count >= 2)
            outRows.Add((Combo(GId, "use", "Thống kê",
                               [("0", r.UseOptions[0]), ("1", r.UseOptions[1])],
                               r.UseIndex == 1 ? "1" : "0", r.UseInfo), true));
        // thông số dựng (mẫu tham số): mở đúng tab của cửa sổ Bố trí mặt bằng
        if (it.Param != null)
            outRows.Add((ViewPropRow.Button(GId, "go.param", "Thông số dựng", "Sửa...",
                "Thông số " + it.Param.KindName + ": tab tương ứng của cửa sổ Bố trí mặt bằng"), true));
        // thông số riêng của mẫu tham số cổng
        if (it.Param is { Kind: "gate", Gate: { } g })
            outRows.AddRange(GateRows(r, g));
        // Text and LED board content rows use "p." keys, which ItemSet routes to ParamSet.
        if (it.Param is { Kind: "text3d", Text: { } gt })
            outRows.Add((Txt(GContent, "p.text", "Nội dung chữ", gt.Text,
                "Chữ cần dựng, có dấu tiếng Việt (tối đa 4 dòng). Enter xuống dòng; Ctrl+Enter hoặc bấm ra ngoài ô để cập nhật."), false));
        // The LED text is written as typed, with no trimming and no empty check, unlike the 3D
        // text row.
        if (it.Param is { Kind: "ledboard", Board: { } gb })
            outRows.Add((Str(GContent, "p.btext", "Nội dung chữ", gb.Text,
                "Chữ chạy trên bảng LED, có dấu tiếng Việt"), false));
        // vị trí gốc thiết bị
        bool lk = r.Locked;
        // Locked items show X, Y and Z disabled with the lock hint. ItemSet also refuses them, so
        // a locked value cannot change through this path.
        outRows.Add((Num(GPos, "x", "X (m)", F(r.PX, 3), lk,
            lk ? LockTip : "Toạ độ X (E/W) của gốc thiết bị (tâm tiếp đất, tâm quay), theo Project Base Point và Bắc dự án"), false));
        outRows.Add((Num(GPos, "y", "Y (m)", F(r.PY, 3), lk,
            lk ? LockTip : "Toạ độ Y (N/S) của gốc thiết bị, theo Project Base Point và Bắc dự án"), false));
        outRows.Add((Num(GPos, "z", "Cao độ gốc Z (m)", F(r.Z, 3), lk,
            lk ? LockTip : "Cao độ mặt thiết bị đứng (mặt đất, sàn, bệ móng cẩu)"), false));
        // Rotation stays enabled even when the item is locked.
        outRows.Add((Num(GPos, "yaw", "Góc xoay (độ)", F(r.PYaw, 2), false,
            "Quay quanh trục đứng, đo từ trục X theo Bắc dự án, dương là ngược chiều kim đồng hồ nhìn từ trên. Thiết bị khoá vị trí vẫn xoay được."), false));
        outRows.Add((Bool(GPos, "locked", "Khoá vị trí", r.Locked,
            "Không cho dời (tay nắm, kéo trên mặt bằng, ô X, Y, Z) để khỏi kéo nhầm, vd cẩu tháp đã có móng", false), false));
        outRows.Add((Bool(GPos, "hidden", "Ẩn", r.Hidden, HideTip, false), false));
        // tiến độ: sửa ở tab trong cửa sổ Bố trí mặt bằng
        outRows.Add((ViewPropRow.Button(GTime, "go.stages", "Mốc theo tiến độ", "Sửa...",
            "Ngày vào, rút, dời tới, nâng hạ theo tiến độ: tab Theo tiến độ của cửa sổ Bố trí mặt bằng"), true));
        // đèn kèm thiết bị
        if (r.HasLights)
        {
            // Role index 1 maps to "existing", and every other index shows as "site".
            outRows.Add((Combo(GLight, "lt.role", "Loại đèn",
                [("site", "Đèn công trường"), ("existing", "Đèn đường hiện hữu")],
                r.LightRoleIndex == 1 ? "existing" : "site",
                "Đèn công trường: tính công suất, điện năng. Đèn hiện hữu: chỉ chiếu sáng."), false));
            outRows.Add((Bool(GLight, "lt.on", "Bật đèn", r.LightOn,
                "Tắt: không sáng, không tính", false), false));
            outRows.Add((Num(GLight, "lt.w", "Công suất mỗi đèn (W)", F(r.LightW, 1), false, ""), false));
            outRows.Add((Num(GLight, "lt.lm", "Quang thông mỗi đèn (lm)", F(r.LightLm, 0), false, ""), false));
            // The tilt row appears only for lights that can tilt.
            if (r.CanTilt)
                outRows.Add((Num(GLight, "lt.tilt", "Góc chúc đèn pha (độ)", F(r.LightTilt, 1), false,
                    "Góc dưới phương ngang"), false));
            outRows.Add((Bool(GLight, "lt.prio", "Ưu tiên chiếu sáng thật", r.LightPrio,
                "Vùng 3D chọn đèn của thiết bị này chiếu lên công trình, cây, thiết bị xung quanh trước các đèn khác", false), false));
            // The model is an info row: it gets no Commit and is never written.
            outRows.Add((ViewPropRow.Info(GLight, "lt.model", "Mẫu đèn", r.LightModel, ""), false));
            // The reset button appears only after library values were changed. Its key goes to
            // ResetLight in ItemSet.
            if (r.LightCustom)
                outRows.Add((ViewPropRow.Button(GLight, "lt.reset", "Thông số đèn", "Về theo thư viện",
                    "Bỏ các số đã sửa, dùng thông số của thư viện"), false));
        }
        return outRows;
    }

    /// <summary>Bộ phận điều khiển được của cổng (cánh gấp, cánh quay, cánh trượt).</summary>
    private static List<RigPart> GateParts(SiteItemRow r)
        => [.. SiteLayoutVM.PoseParts(r.Rig).Where(p =>
            p.Joint is "fold" or "rot" or "slide" && p.Id.StartsWith("Cánh", StringComparison.Ordinal))];

    /// <summary>Đơn vị, khoảng và mức mở hết của bộ phận.</summary>
    private static (string Unit, double Min, double Max, double Open) PartRange(RigPart p) => p.Joint switch
    {
        "fold" => ("% mở", p.Min ?? 0, p.Max ?? 100, p.Max ?? 100),
        "rot" => ("độ", p.Min ?? 0, p.Max ?? 110, Math.Min(90, p.Max ?? 110)),
        _ => ("m", p.Min ?? 0, p.Max ?? 1, p.Max ?? 1), // trượt: khe 0 đóng kín, khe đầy mở hết
    };

    /// <summary>Vị trí Pose hiện tại của bộ phận (mặc định theo định nghĩa).</summary>
    private static double PoseOf(SiteItemRow r, RigPart p)
        => r.It.Pose != null && r.It.Pose.TryGetValue(p.Id, out double v) && double.IsFinite(v) ? v : p.Init;

    /// <summary>Tư thế nhanh: đóng kín, mở trái / phải (chỉ khi có cả Cánh trái và Cánh phải), mở hết.</summary>
    private static List<(string V, string L, Dictionary<string, double> P)> GatePresets(List<RigPart> parts)
    {
        // Each preset maps every part to its fully open value or to 0. A fold part with no Max
        // opens to 100, and a rotating part with Max = 120 opens to min(90, 120) = 90.
        Dictionary<string, double> Set(Func<RigPart, bool> open)
            => parts.ToDictionary(p => p.Id, p => open(p) ? PartRange(p).Open : 0.0);
        var outPresets = new List<(string, string, Dictionary<string, double>)>
        {
            ("close", "Đóng kín", Set(_ => false))
        };
        // The left and right presets need both a part with Id "Cánh trái" and one with Id "Cánh
        // phải". A single-leaf gate offers only close and open all.
        if (parts.Any(p => p.Id == "Cánh trái") && parts.Any(p => p.Id == "Cánh phải"))
        {
            outPresets.Add(("left", "Mở trái", Set(p => p.Id == "Cánh trái")));
            outPresets.Add(("right", "Mở phải", Set(p => p.Id == "Cánh phải")));
        }
        // The "all" preset is added last, so when it is identical to "close" (all Open values 0),
        // the earlier "close" entry matches first in GateRows.
        outPresets.Add(("all", "Mở hết", Set(_ => true)));
        return outPresets;
    }

    /// <summary>
    /// Shows the name, or the file when the name is blank. Underscores are doubled so a label shown
    /// as WPF access text keeps them instead of turning one into a shortcut marker.
    /// </summary>
    private static string LogoLabel(string? file, string name)
        => file == null ? "Chọn logo..." : (string.IsNullOrWhiteSpace(name) ? file : name).Replace("_", "__");

    private static IEnumerable<(ViewPropRow, bool IsJs)> GateRows(SiteItemRow r, SiteGateParam g)
    {
        // Gates whose rig has no part named "Cánh…" with a fold, rot or slide joint get no pose
        // rows, only the sign rows.
        var parts = GateParts(r);
        if (parts.Count > 0)
        {
            var cur = parts.ToDictionary(p => p.Id, p => PoseOf(r, p));
            var presets = GatePresets(parts);
            // The current pose matches a preset when every part is within 0.05 of it. For example,
            // left 90 and right 0 match "left". With no match, the default tuple's null V becomes
            // "custom", which is then added as an extra option.
            string quick = presets.FirstOrDefault(x => x.P.All(kv => Math.Abs(cur[kv.Key] - kv.Value) < 0.05)).V ?? "custom";
            var quickOpts = presets.Select(x => (x.V, x.L)).ToList();
            if (quick == "custom") quickOpts.Add(("custom", "Tuỳ chỉnh"));
            yield return (Combo(GGate, "pose.quick", "Đóng, mở nhanh", quickOpts, quick,
                "Đóng kín, mở 1 bên hoặc mở hết (tư thế đặt). Đóng, mở theo ngày 4D: thêm mốc ở tab Theo tiến độ của cửa sổ Bố trí mặt bằng."), false);
            foreach (var p in parts)
            {
                // Only the unit is needed here. The range is applied again in PoseSet when a value
                // is written.
                var (unit, _, _, _) = PartRange(p);
                // The rotate and slide hints show the part's real Max, or 110 and 1 when it has
                // none, matching PartRange's defaults.
                string help = p.Joint switch
                {
                    "fold" => "Phần trăm mở: 0 đóng kín, 100 xếp gọn sát trụ.",
                    "rot" => "Góc mở vào trong: 0 đóng kín, 90 mở vuông góc (tối đa " + F(p.Max ?? 110, 0) + ").",
                    _ => "Cánh trượt ra sau trụ phải: 0 đóng kín, " + F(p.Max ?? 1, 2) + " mở hết."
                };
                string tip = help + " Tư thế đặt; trái, phải theo người đứng ngoài nhìn vào mặt cổng.";
                // Row keys are "pose:" plus the part Id, which PoseSet strips again. Metres show 2
                // decimals, and percent and degrees show 1.
                yield return (Num(GGate, "pose:" + p.Id, p.Id + " (" + unit + ")",
                    F(cur[p.Id], unit == "m" ? 2 : 1), false, tip), false);
            }
        }
        // Chữ + logo nằm trên biển tên; cổng không có biển (đỉnh khác): mờ, sửa ở loại
        bool sign = g.Top == "sign";
        // Used as the tip of every sign row when the gate top is not a sign. It points the user to
        // the type editor instead.
        string held = "Đỉnh cổng không phải biển tên: đổi ở loại (Sửa loại, ô Đỉnh cổng).";
        // The sign rows are disabled when Top is not "sign", but they still get Commit closures.
        // ParamSet checks only that gate parameters exist.
        var signRow = Str(GSign, "g.signText", "Chữ trên biển", g.SignText,
            sign ? "Tên công trình, tên nhà thầu trên biển (chữ nổi, tự thu nhỏ cho vừa ô giữa). Để trống: không có chữ." : held);
        signRow.Disabled = !sign;
        yield return (signRow, false);
        // The left button edits LogoL. The right button edits the plain Logo fields.
        var logoL = ViewPropRow.Button(GSign, "g.logoL", "Logo trái", LogoLabel(g.LogoL, g.LogoLName),
            sign ? "Logo ô trái của biển (người đứng ngoài nhìn vào). Biển 1 ô: logo ở đầu trái. PNG nền trong suốt đẹp nhất, JPG. Ảnh chép vào dự án, giữ đúng tỉ lệ. Đã có logo: bấm để đổi hoặc bỏ." : held);
        logoL.Disabled = !sign;
        yield return (logoL, false);
        var logoR = ViewPropRow.Button(GSign, "g.logoR", "Logo phải", LogoLabel(g.Logo, g.LogoName),
            sign ? "Logo ô phải của biển (người đứng ngoài nhìn vào). Biển 1 ô: logo ở đầu phải. PNG nền trong suốt đẹp nhất, JPG. Ảnh chép vào dự án, giữ đúng tỉ lệ. Đã có logo: bấm để đổi hoặc bỏ." : held);
        logoR.Disabled = !sign;
        yield return (logoR, false);
    }

    /// <summary>Báo panel vẽ lại thuộc tính của vật đang chọn.</summary>
    public static void RefreshSelection()
        => SiteTaskLinks.EvalSelAsync(PropsNowJs);

    /// <summary>Chọn nhiều thiết bị, cây: số đang chọn, khoá vị trí và ẩn cho cả nhóm.</summary>
    private static List<(ViewPropRow, bool IsJs)>? ItemsRows(Ctx c, Edit ed)
    {
        // Ids whose item is gone are dropped silently. The rows describe only the items still
        // present.
        var rs = ed.Ids.Select(c.Vm.FindRow).Where(x => x != null).Select(x => x!).ToList();
        if (rs.Count == 0) return null;
        int n = rs.Count;
        // Each checkbox is ticked only when every selected item has that flag. Mixed state shows
        // unticked, and ticking applies the flag to all of them. The count reads as trees only
        // when every item is a plant.
        var outRows = new List<(ViewPropRow, bool)>
        {
            (ViewPropRow.Info(GId, "m.n", "Đang chọn",
                n + (rs.All(x => x.Rig?.IsPlant ?? false) ? " cây" : " thiết bị, cây"), ""), false),
            (Bool(GMulti, "m.locked", "Khoá vị trí", rs.All(x => x.Locked),
                "Tick hoặc bỏ tick cho cả " + n + " đối tượng đang chọn", false), false),
            (Bool(GMulti, "m.hidden", "Ẩn", rs.All(x => x.Hidden),
                "Tick hoặc bỏ tick cho cả " + n + " đối tượng đang chọn", false), false)
        };
        return outRows;
    }

    /// <summary>Tuyến rào / hạ tầng: tên, ghi chú, kiểu (hạ tầng), hình học theo loại tuyến, tiến độ.</summary>
    private static List<(ViewPropRow, bool IsJs)>? RouteRows(Ctx c, Edit ed)
    {
        // PropsRoute returns null for an unknown id, and Rows then shows nothing.
        var r = c.Vm.PropsRoute(ed.Id);
        if (r == null) return null;
        // "Closed" is disabled only while the route is open and has fewer than 3 points, so an
        // already closed route can always be reopened. Height is read-only for fences because the
        // type governs it.
        var outRows = new List<(ViewPropRow, bool)>
        {
            (Str(GId, "name", "Tên", r.Name, "Tên tuyến (vd Rào mặt tiền). F2 ở vùng 3D, mặt bằng cũng đổi được."), false),
            (Str(GId, "note", "Ghi chú", r.Note, ""), true),
            (Bool(GGeo, "closed", "Khép kín", r.Closed, "Đoạn cuối nối về điểm đầu (cần ít nhất 3 điểm)",
                !r.Closed && r.R.Pts.Count < 3), false),
            (Num(GGeo, "h", r.HLabel, F(r.H, 2), r.IsFence,
                r.IsFence ? "Theo loại: đổi ở ô loại trên cùng (Sửa loại hoặc chọn loại khác)." : ""), false)
        };
        // Non-fence routes get a type combo right after the name, listing only the utility kinds.
        if (!r.IsFence)
            outRows.Insert(1, (Combo(GId, "type", "Kiểu tuyến",
                SiteRouteTypes.All.Where(k => k.IsUtil).Select(k => (k.Id, k.Name)), r.Type,
                "Đổi kiểu: chiều cao, khoảng cách về mặc định của kiểu mới"), false));
        // Non-utility routes show spacing. Power routes show cable and box type as info. Other
        // utilities show a read-only DN row and their material, falling back to the kind's pipe
        // name.
        if (!r.IsUtil)
            outRows.Add((Num(GGeo, "s", r.SpacingLabel, F(r.S, 2), r.IsFence,
                r.IsFence ? "Theo loại: đổi ở ô loại trên cùng (Sửa loại hoặc chọn loại khác)." : ""), false));
        else if (r.IsPower)
        {
            outRows.Add((ViewPropRow.Info(GGeo, "cable", "Loại cáp", r.R.CableEff, ""), false));
            outRows.Add((ViewPropRow.Info(GGeo, "boxtype", "Loại tủ rải", Types.SiteFamilies.ElecTypeText(r.R.BoxType), ""), false));
        }
        else
        {
            outRows.Add((Num(GGeo, "dn", r.DnLabel, F(r.DnMm, 0), true, "Theo loại: đổi ở ô loại trên cùng (Sửa loại hoặc chọn loại khác)."), false));
            outRows.Add((ViewPropRow.Info(GGeo, "material", "Vật liệu",
                string.IsNullOrWhiteSpace(r.R.Material) ? r.R.Kind.PipeName : r.R.Material, ""), false));
        }
        // The side swap applies only to non-utility routes.
        if (!r.IsUtil)
            outRows.Add((Bool(GGeo, "flip", "Đổi mặt", r.Flip,
                "Tấm sang phía kia trụ, xà gồ sang phía này", false), false));
        outRows.Add((Bool(GGeo, "hidden", "Ẩn", r.Hidden, HideTip, false), false));
        // Everything not editable here, such as gates, gaps, images and dates, is reached through
        // this button.
        outRows.Add((ViewPropRow.Button(GTime, "go.route", "Cổng, ảnh, tiến độ", "Sửa...",
            "Cổng, khoảng hở, ảnh trên rào, ngày có mặt: tab Hàng rào của cửa sổ Bố trí mặt bằng"), true));
        return outRows;
    }

    private static List<(ViewPropRow, bool IsJs)>? RoadRows(Ctx c, Edit ed)
    {
        // Every road value is editable here except structure and timing, which the last button
        // opens.
        var r = c.Vm.FindRoad(ed.Id);
        if (r == null) return null;
        return
        [
            (Str(GId, "name", "Tên", r.Name, "Tên đường (vd Đường số 1). F2 ở vùng 3D, mặt bằng cũng đổi được."), false),
            (Str(GId, "note", "Ghi chú", r.Note, ""), true),
            (Num(GGeo, "w", "Rộng phần xe chạy (m)", F(r.W, 2), false, ""), false),
            (Bool(GGeo, "oneway", "Một chiều", r.WayIndex == 1,
                "Đường 1 chiều (rộng đang theo mặc định thì đổi theo)", false), false),
            (Num(GGeo, "lanes", r.LanesLabel, F(r.Lanes, 0), false, ""), false),
            (Num(GGeo, "walkL", r.WalkLabel, F(r.WalkL, 2), false, ""), false),
            (Num(GGeo, "walkR", r.R.Kind.WalkWord + " phải (m)", F(r.WalkR, 2), false, ""), false),
            (Num(GGeo, "r", "Bán kính bó vỉa ở nút (m)", F(r.RCurb, 2), false, ""), false),
            (Bool(GGeo, "closed", "Khép kín", r.Closed, "Tim đường khép kín (vòng xuyến, đường quanh khu)",
                !r.Closed && r.R.Pts.Count < 3), false),
            (Bool(GGeo, "hidden", "Ẩn", r.Hidden, HideTip, false), false),
            (ViewPropRow.Button(GTime, "go.road", "Lớp kết cấu, tiến độ", "Sửa...",
                "Lớp kết cấu, dải phân cách, vạch kẻ, ngày có mặt: tab Đường của cửa sổ Bố trí mặt bằng"), true)
        ];
    }

    // Dòng JS trùng với dòng sửa được phía C#: bỏ khi gộp.
    private static readonly HashSet<string> ItemPosKeys = new(StringComparer.Ordinal)
    { "X (m)", "Y (m)", "Cao độ gốc Z (m)", "Góc xoay (độ)", "Khoá vị trí", "Ẩn" };
    /// <summary>
    /// Names of JS rows that duplicate C# rows, kept out during Merge. They must equal the JS
    /// captions exactly (ordinal).
    /// </summary>
    private static readonly HashSet<string> RouteGeoKeys = new(StringComparer.Ordinal)
    { "Khép kín", "Chiều cao (m)", "Nhịp trụ tối đa (m)" };
    /// <summary>
    /// Also ordinal. For example, a JS row named "Số làn" in the Hình học group is dropped because
    /// the C# lanes row covers it.
    /// </summary>
    private static readonly HashSet<string> RoadGeoKeys = new(StringComparer.Ordinal)
    { "Rộng phần xe chạy (m)", "Số làn", "Một chiều", "Vỉa hè trái, phải (m)", "Bán kính bó vỉa ở nút (m)" };

    /// <summary>
    /// Returns the predicate Merge applies to each JS (group, name) row.
    /// </summary>
    private static Func<string, string, bool> SkipOf(string kind, List<(ViewPropRow, bool IsJs)> mine)
    {
        // When the item has C# light rows, the whole JS light group is dropped instead of being
        // matched row by row.
        bool lights = mine.Any(x => x.Item1.Group == GLight);
        // The JS "Name" row in the identity group is always dropped, whatever the kind, because
        // the C# name row replaces it.
        return (g, n) => g == GId && n == "Name"
            || kind switch
            {
                "item" => (g == GPos && ItemPosKeys.Contains(n)) || (lights && g == GLight),
                "route" => (g == GId && n == "Kiểu tuyến") || (g == GGeo && RouteGeoKeys.Contains(n)),
                "road" => (g == GId && n == "Kết cấu") || (g == GGeo && RoadGeoKeys.Contains(n)),
                _ => false
            };
    }

    // ---------------- Merge ----------------

    /// <summary>Gộp theo thứ tự nhóm của JS: mỗi nhóm gồm dòng C# sửa được, dòng JS (chỉ đọc, trừ dòng
    /// bị bỏ hoặc trùng tên) rồi dòng C# cuối nhóm. Nhóm chỉ có ở C# chèn sau nhóm Vị trí của JS
    /// (không có thì sau nhóm JS đầu tiên).</summary>
    private static List<ViewPropRow> Merge(List<(ViewPropRow, bool)> mine,
        List<(string G, List<(string K, string V)> Rows)> js, Func<string, string, bool> skip)
    {
        // Keeps JS group order and puts C# rows into matching groups, so the panel order follows
        // what the 3D view sends.
        var outRows = new List<ViewPropRow>();
        var jsGroups = js.Select(x => x.G).ToList();
        // C# groups JS did not send, in the order of their first row. For an item these are often
        // the timing and lighting groups.
        var myGroups = mine.Select(x => x.Item1.Group).Distinct().Where(g => !jsGroups.Contains(g)).ToList();
        // Anchor example: with JS groups [Identity, Vị trí, Kích thước] and extra C# groups [Tiến
        // độ, Chiếu sáng], the output order is Identity, Vị trí, Tiến độ, Chiếu sáng, Kích thước.
        string? anchor = jsGroups.Contains(GPos) ? GPos : jsGroups.FirstOrDefault();
        void Emit(string g, List<(string, string)>? rows)
        {
            // C# rows not marked for the group end come first, then the JS rows, then the marked
            // C# rows.
            foreach (var (row, isJs) in mine)
                if (row.Group == g && !isJs) outRows.Add(row);
            // JS row keys are "js.0", "js.1" and so on, counted per group. A JS row is also
            // dropped when a C# row in the same group has the same name.
            int k = 0;
            if (rows != null)
                foreach (var (n, v) in rows)
                    if (!skip(g, n) && !mine.Any(x => x.Item1.Group == g && x.Item1.Name == n))
                        outRows.Add(ViewPropRow.Info(g, "js." + k++, n, v, ""));
            foreach (var (row, isJs) in mine)
                if (row.Group == g && isJs) outRows.Add(row);
        }
        // JS sent no groups, so only the C# groups are emitted, in their own order.
        if (anchor == null) // JS không gửi nhóm nào: chỉ dòng C#
        {
            foreach (var g in myGroups) Emit(g, null);
            return outRows;
        }
        // Every JS group is emitted even if all its rows are skipped. Emit for a group that exists
        // in both lists also places that group's C# rows.
        foreach (var (g, rows) in js)
        {
            Emit(g, rows);
            if (g == anchor) foreach (var og in myGroups) Emit(og, null);
        }
        return outRows;
    }

    // ---------------- ghi ----------------

    private static Task Commit(Edit ed, ViewPropRow row, object? v)
    {
        // Exceptions are logged and swallowed. The returned task is always completed, so the panel
        // never waits on a write.
        try
        {
            // nút mở cửa sổ / logo: không ghi dòng thuộc tính
            if (row.Key.StartsWith("go.", StringComparison.Ordinal))
            {
                // "go.param" opens the parameter tab, and "go.stages", "go.route" and "go.road"
                // open their tabs.
                OpenTab(ed, row.Key[3..]);
                return Task.CompletedTask;
            }
            // Logo buttons open a picker or a menu. The actual write happens later through Run
            // with the g.logo*.set or g.logo*.clear key.
            if (row.Key is "g.logoL" or "g.logoR")
            {
                LogoClick(ed, row.Key == "g.logoL");
                return Task.CompletedTask;
            }
            (bool ok, string? err) = Run(ed, row.Key, v);
            // An empty error string means a silent rejection, such as an unparsable number: no
            // dialog is shown, but the panel still redraws.
            if (!string.IsNullOrEmpty(err)) ShowErr(err!, "Thuộc tính");
            // bị chặn hoặc không đổi: vẽ lại để dòng về giá trị cũ
            if (!ok) SiteTaskLinks.EvalSelAsync(PropsNowJs);
        }
        catch (Exception x) { try { App.WriteErrorLog("SiteProps.Commit " + row.Key, x); } catch { } }
        // Any outcome other than a real change (error, silent rejection or no change) redraws the
        // panel so the row shows the stored value again.
        return Task.CompletedTask;
    }

    /// <summary>Mở mặt bằng, áp giá trị (gói riêng 1 bước undo), so trước / sau, ghi vào dự án khi không
    /// có cửa sổ mở, rồi báo mặt bằng vẽ lại dấu chọn.</summary>
    private static (bool Ok, string? Err) Run(Edit ed, string key, object? v)
    {
        // The context is resolved again at write time, so an edit made after the window was closed
        // goes to a fresh project clone.
        var c = Open(ed);
        if (c == null) return (false, "Chưa mở dự án.");
        // The document JSON before the edit is the only change detection. Setters that return null
        // without changing anything fall through to the equality check.
        string before = c.Vm.Doc.ToJson();
        // The breaks on both sides of Apply keep this edit as its own undo step, separate from a
        // pending drag before it and from later edits.
        c.Vm.BreakUndoGroup(); // nếu có chờ gộp (kéo tay nắm) thì chốt riêng, không gộp vào dòng này
        string? err = Apply(c.Vm, ed, key, v);
        c.Vm.BreakUndoGroup();
        if (err != null) return (false, err);
        // No change is not an error. It returns (false, null), so Commit redraws and nothing is
        // saved.
        if (c.Vm.Doc.ToJson() == before) return (false, null);
        // Only a clone needs an explicit save. The open window owns its document.
        if (!c.Win && !SiteLayoutService.Instance.CommitEdit(c.Vm.Doc))
            return (false, "Không ghi được mặt bằng thi công vào dự án.");
        SiteTaskLinks.EvalSelAsync(PlanMarkJs);
        return (true, null);
    }

    /// <summary>
    /// Strings pass through unchanged, other values go through invariant conversion, and null gives
    /// "".
    /// </summary>
    private static string Text(object? v) => v as string ?? Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// Accepts a boxed true or the exact lowercase string "true". Anything else counts as off.
    /// </summary>
    private static bool On(object? v) => v is true || Text(v) == "true";

    /// <summary>Số người nhập: bỏ khoảng trắng, nhận dấu phẩy hoặc chấm thập phân.</summary>
    private static bool TryNum(object? v, out double d)
    {
        // d stays NaN when parsing fails. Callers read it only after a true result.
        d = double.NaN;
        string s = Text(v).Trim().Replace(" ", "").Replace("\u00A0", "");
        if (s.Length == 0) return false;
        // With both separators, dots are taken as thousands and the comma as the decimal:
        // "1.234,5" becomes 1234.5. A lone comma is a decimal point, so "2,5" becomes 2.5. Spaces
        // and non-breaking spaces are removed first, so "1 000" becomes 1000. Infinity is
        // rejected.
        if (s.Contains(',') && s.Contains('.')) s = s.Replace(".", "").Replace(',', '.');
        else s = s.Replace(',', '.');
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d) && double.IsFinite(d);
    }

    // ---------------- áp giá trị theo loại đối tượng ----------------

    /// <summary>Đổi mẫu / loại (chỉ thiết bị) hoặc chuyển tới hàm ghi theo loại đối tượng; đối tượng
    /// không còn thì trả <see cref="Gone"/>.</summary>
    private static string? Apply(SiteLayoutVM vm, Edit ed, string key, object? v)
    {
        // The library and type keys apply only to item selections. Any other kind gets the Gone
        // message.
        if (key == LibKey)
            return ed.Kind is "item" or "items"
                ? vm.SwapLib(ed.Ids, Text(v), null, Types.LibTypeSource.IsOn)
                : Gone;
        if (key == LibTypeKey) return ed.Kind is "item" or "items" ? vm.SwapType(ed.Ids, Text(v)) : Gone;
        // Each branch looks the target up again. When it is missing, the result is Gone, which
        // Commit shows as a dialog.
        switch (ed.Kind)
        {
            case "item":
                return vm.FindRow(ed.Id) is { } r ? ItemSet(vm, r, key, v) : Gone;
            case "items":
                var rs = ed.Ids.Select(vm.FindRow).Where(x => x != null).Select(x => x!).ToList();
                return rs.Count > 0 ? ItemsSet(vm, rs, key, v) : Gone;
            case "route":
                return vm.PropsRoute(ed.Id) is { } ro ? RouteSet(vm, ro, key, v) : Gone;
            case "road":
                return vm.FindRoad(ed.Id) is { } rd ? RoadSet(vm, rd, key, v) : Gone;
            default:
                return Gone;
        }
    }

    /// <summary>
    /// Only the stored name is trimmed. Callers pass an already trimmed new name, and the
    /// comparison ignores case, so "Cẩu 1" clashes with "cẩu 1".
    /// </summary>
    private static bool Same(string? a, string b)
        => string.Equals((a ?? "").Trim(), b, StringComparison.CurrentCultureIgnoreCase);

    private static string? ItemSet(SiteLayoutVM vm, SiteItemRow r, string key, object? v)
    {
        // Both "pose.quick" and "pose:<part>" start with "pose".
        if (key.StartsWith("pose", StringComparison.Ordinal)) return PoseSet(vm, r, key, v); // tư thế nhanh + từng bộ phận
        // Gate sign, logo and parametric text keys are handled in ParamSet, which reads the item's
        // parameter object.
        if (key.StartsWith("g.", StringComparison.Ordinal) || key.StartsWith("p.", StringComparison.Ordinal))
            return ParamSet(vm, r, key, v); // chữ / logo của thiết bị đang chọn
        switch (key)
        {
            // An empty name is refused with a message. Re-entering the same name is a no-op. A
            // name used by another item is refused, with a case-insensitive comparison.
            case "name":
                string nm = Text(v).Trim();
                if (nm.Length == 0) return "Tên không được để trống.";
                if (nm == r.Name) return null;
                if (vm.Doc.Items.Any(i => i.Id != r.Id && Same(i.Name, nm)))
                    return "Tên \"" + nm + "\" đã có trên mặt bằng. Chọn tên khác.";
                r.Name = nm;
                return null;
            // The lock is checked here as well as in the disabled rows, so values from any caller
            // are refused while locked.
            case "x": case "y": case "z":
                // khoá vị trí: chặn kèm thông báo
                if (r.Locked) return "\"" + r.Name + "\" đang khoá vị trí: bỏ tick Khoá vị trí trước.";
                // Unparsable input returns "", which Commit treats as a silent rejection and
                // follows with a redraw.
                if (!TryNum(v, out double vz)) return "";
                if (key == "x") r.PX = vz; else if (key == "y") r.PY = vz; else r.Z = vz;
                return null;
            case "yaw":
                if (!TryNum(v, out double vy)) return "";
                r.PYaw = vy;
                return null;
            case "locked":
                r.Locked = On(v);
                return null;
            case "hidden":
                r.Hidden = On(v);
                return null;
            case "note":
                r.Note = Text(v);
                return null;
            case "use":
                r.UseIndex = Text(v) == "1" ? 1 : 0;
                return null;
            case "lt.role":
                r.LightRoleIndex = Text(v) == "existing" ? 1 : 0;
                return null;
            case "lt.on":
                r.LightOn = On(v);
                return null;
            case "lt.prio":
                r.LightPrio = On(v);
                return null;
            case "lt.w":
                // Power and luminous flux must not be negative. Tilt accepts any finite number.
                if (!TryNum(v, out double wv) || wv < 0) return "";
                r.LightW = wv;
                return null;
            case "lt.lm":
                if (!TryNum(v, out double lmv) || lmv < 0) return "";
                r.LightLm = lmv;
                return null;
            case "lt.tilt":
                if (!TryNum(v, out double chv)) return "";
                r.LightTilt = chv;
                return null;
            case "lt.reset":
                r.ResetLight();
                return null;
            // Unknown keys change nothing, and Run then reports no change.
            default:
                return null;
        }
    }


    /// <summary>Tư thế cổng: một tư thế nhanh hoặc giá trị của 1 bộ phận (kẹp trong khoảng, làm tròn).</summary>
    private static string? PoseSet(SiteLayoutVM vm, SiteItemRow r, string key, object? v)
    {
        // The parts are looked up again, since the model may have changed between showing the
        // panel and writing.
        var parts = GateParts(r);
        if (parts.Count == 0) return Gone; // đổi mẫu cổng giữa lúc bấm và lúc ghi

        if (key == "pose.quick")
        {
            // "custom" or any unknown value finds no preset, so P is null and the choice is
            // ignored silently.
            var preset = GatePresets(parts).FirstOrDefault(x => x.V == Text(v));
            if (preset.P == null) return "";
            // Choosing the preset the gate already holds writes nothing.
            if (preset.P.All(kv => Math.Abs(PoseOf(r, parts.First(p => p.Id == kv.Key)) - kv.Value) < 1e-9)) return null;
            vm.PropsSetPose(r, preset.P);
            return null;
        }
        if (!key.StartsWith("pose:", StringComparison.Ordinal)) return null;
        // key[5..] strips "pose:", leaving the part Id that GateRows put there.
        var part = parts.FirstOrDefault(p => p.Id == key[5..]);
        if (part == null) return Gone;
        if (!TryNum(v, out double val)) return "";
        var (unit, lo, hi, _) = PartRange(part);
        // A rotating part with no Max typed as 125 is stored as 110. A slide of 0.12345 m is
        // stored as 0.123, and percent and degree values keep 1 decimal.
        val = Math.Round(Math.Clamp(val, lo, hi), unit == "m" ? 3 : 1);
        // If the value after clamping and rounding equals the current pose, the write is skipped,
        // and the redraw replaces the typed value.
        if (Math.Abs(val - PoseOf(r, part)) < 1e-9) return "";
        vm.PropsSetPose(r, new Dictionary<string, double> { [part.Id] = val });
        return null;
    }

    /// <summary>Chữ trên biển, logo trái / phải của cổng; nội dung chữ 3D và bảng LED.</summary>
    private static string? ParamSet(SiteLayoutVM vm, SiteItemRow r, string key, object? v)
    {
        // Each case checks the sub-object it needs and returns Gone when the parameter kind
        // changed meanwhile.
        var p = r.It.Param;
        if (p == null) return Gone; // tham số đổi giữa lúc bấm và lúc ghi
        switch (key)
        {
            // The sign text is trimmed before comparing, so padding alone never counts as a
            // change.
            case "g.signText":
                if (p.Gate == null) return Gone;
                string s = Text(v).Trim();
                if (s == p.Gate.SignText) return null;
                // The lambda checks Gate again because it runs on whatever object PropsSetParam
                // passes. The string tag is forwarded with it.
                vm.PropsSetParam(r, "st", x => { if (x.Gate != null) x.Gate.SignText = s; });
                return null;
            // Any value other than a LogoPick writes nothing. Left writes the LogoL fields, and
            // right writes the plain Logo fields.
            case "g.logoL.set": case "g.logoR.set":
                if (p.Gate == null) return Gone;
                if (v is not LogoPick lp) return null;
                bool left = key == "g.logoL.set";
                vm.PropsSetParam(r, left ? "logol" : "logo", x =>
                {
                    if (x.Gate == null) return;
                    if (left) { x.Gate.LogoL = lp.File; x.Gate.LogoLName = lp.Name; x.Gate.LogoLPx = lp.Px; x.Gate.LogoLPy = lp.Py; }
                    else { x.Gate.Logo = lp.File; x.Gate.LogoName = lp.Name; x.Gate.LogoPx = lp.Px; x.Gate.LogoPy = lp.Py; }
                });
                return null;
            // Only the file field is cleared. SiteGateParam.Normalize clears the matching name and
            // pixel size whenever the file is blank.
            case "g.logoL.clear": case "g.logoR.clear":
                if (p.Gate == null) return Gone;
                bool cl = key == "g.logoL.clear";
                if ((cl ? p.Gate.LogoL : p.Gate.Logo) == null) return null;
                vm.PropsSetParam(r, cl ? "logol" : "logo", x =>
                { if (x.Gate != null) { if (cl) x.Gate.LogoL = null; else x.Gate.Logo = null; } });
                return null;
            // Line breaks are stored as LF only. Leading and trailing spaces are kept, but text
            // that is only whitespace is refused with a message.
            case "p.text": // chữ 3D: đổi CRLF thành LF; để trống không ghi
                if (p.Text == null) return Gone;
                string tt = Text(v).Replace("\r\n", "\n");
                if (tt.Trim().Length == 0) return "Nội dung chữ không được để trống.";
                if (tt == p.Text.Text) return null;
                vm.PropsSetParam(r, "text", x => { if (x.Text != null) x.Text.Text = tt; });
                return null;
            // The LED text is stored exactly as typed.
            case "p.btext":
                if (p.Board == null) return Gone;
                string bt = Text(v);
                if (bt == p.Board.Text) return null;
                vm.PropsSetParam(r, "btext", x => { if (x.Board != null) x.Board.Text = bt; });
                return null;
            default:
                return null;
        }
    }

    /// <summary>Logo trái / phải của biển cổng: chưa có logo thì chọn file; đã có thì menu đổi / bỏ.</summary>
    private static void LogoClick(Edit ed, bool left)
    {
        // The gate is resolved again on every click. A missing gate only shows the Gone note.
        var g = Open(ed)?.Vm.FindRow(ed.Id)?.It.Param?.Gate;
        if (g == null) { SiteLayoutService.Note(Gone); return; }
        // With no logo yet, the file picker opens straight away, and the change/remove menu is
        // skipped.
        if ((left ? g.LogoL : g.Logo) == null) { PickLogo(ed, left); return; }
        // The menu opens at the mouse pointer. Both entries act on the same side that was clicked.
        var menu = new ContextMenu { Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint };
        var mChange = new MenuItem { Header = "Đổi logo..." };
        mChange.Click += (_, _) => PickLogo(ed, left);
        var mClear = new MenuItem { Header = "Bỏ logo" };
        // Removing goes through Run, so it is its own undo step and is saved like any other edit.
        mClear.Click += (_, _) =>
        {
            (bool ok, string? err) = Run(ed, left ? "g.logoL.clear" : "g.logoR.clear", null);
            if (!string.IsNullOrEmpty(err)) { ShowErr(err!, "Logo"); return; }
            if (ok) SiteLayoutService.Note("Đã bỏ logo " + (left ? "trái" : "phải") + " của biển cổng. Ctrl+Z để hoàn tác.");
        };
        menu.Items.Add(mChange);
        menu.Items.Add(mClear);
        menu.IsOpen = true;
    }

    private static void PickLogo(Edit ed, bool left)
    {
        try
        {
            // Only common raster image types are offered.
            var dlg = new OpenFileDialog
            {
                Title = left ? "Chọn logo ô trái của biển cổng" : "Chọn logo ô phải của biển cổng",
                Filter = "Ảnh (*.png;*.jpg;*.jpeg;*.webp;*.bmp)|*.png;*.jpg;*.jpeg;*.webp;*.bmp"
            };
            // The dialog gets the active window as owner when there is one.
            bool? got = ActiveOwner() is { } own ? dlg.ShowDialog(own) : dlg.ShowDialog();
            if (got != true) return;
            (string? path, int px, int py, string? err) = SiteDecalStore.Import(dlg.FileName);
            if (path == null) { ShowErr(err ?? "Không đọc được ảnh logo.", "Logo"); return; }
            // The panel labels the logo with the picked file's name, not the stored path.
            string name = System.IO.Path.GetFileName(dlg.FileName);
            (bool ok, string? cerr) = Run(ed, left ? "g.logoL.set" : "g.logoR.set",
                new LogoPick(path, name, px, py));
            if (!string.IsNullOrEmpty(cerr)) ShowErr(cerr!, "Logo");
            else if (ok)
                SiteLayoutService.Note("Đã đặt logo \"" + name + "\" vào ô " + (left ? "trái" : "phải")
                                       + " của biển cổng (ảnh chép vào dự án). Ctrl+Z để hoàn tác.");
        }
        catch (Exception x) { try { App.WriteErrorLog("SiteProps.PickLogo", x); } catch { } ShowErr("Không đặt được logo. Chọn lại cổng rồi thử lại.", "Logo"); }
    }

    /// <summary>
    /// Only the shared lock and hide flags are supported. Other keys are ignored.
    /// </summary>
    private static string? ItemsSet(SiteLayoutVM vm, List<SiteItemRow> rows, string key, object? v)
    {
        switch (key)
        {
            // One vm.Edit call covers every selected item, so undo reverts the whole group in one
            // step. Each item is normalized inside it, and the rows and selection are refreshed
            // afterwards.
            case "m.locked" or "m.hidden":
                bool yes = On(v);
                vm.Edit("props:" + key, () =>
                {
                    foreach (var x in rows)
                    {
                        if (key == "m.locked") x.It.Locked = yes; else x.It.Hidden = yes;
                        x.It.Normalize();
                    }
                }); // 1 bước Ctrl+Z
                foreach (var x in rows) x.RaiseAll();
                vm.RaiseSelection();
                return null;
            default:
                return null;
        }
    }


    private static string? RouteSet(SiteLayoutVM vm, SiteRouteRow r, string key, object? v)
    {
        switch (key)
        {
            // Names must be non-empty and unique among routes, ignoring case. Roads and items are
            // not checked.
            case "name":
                string nm = Text(v).Trim();
                if (nm.Length == 0) return "Tên không được để trống.";
                if (nm == r.Name) return null;
                if ((vm.Doc.Routes ?? []).Any(x => x.Id != r.Id && Same(x.Name, nm)))
                    return "Tên \"" + nm + "\" đã có (tuyến khác). Chọn tên khác.";
                r.Name = nm;
                return null;
            case "type":
                r.Type = Text(v);
                return null;
            // Height, spacing and DN must be positive numbers. Zero, negatives and text are
            // rejected silently.
            case "h":
                if (!TryNum(v, out double vh) || vh <= 0) return "";
                r.H = vh;
                return null;
            case "s":
                if (!TryNum(v, out double vs) || vs <= 0) return "";
                r.S = vs;
                return null;
            case "dn":
                if (!TryNum(v, out double vd) || vd <= 0) return "";
                r.DnMm = vd;
                return null;
            // Closing needs at least 3 points. Opening is always allowed.
            case "closed":
                if (On(v) && r.R.Pts.Count < 3) return "Tuyến cần ít nhất 3 điểm mới khép kín được.";
                r.Closed = On(v);
                return null;
            case "flip":
                r.Flip = On(v);
                return null;
            case "hidden":
                r.Hidden = On(v);
                return null;
            case "note":
                r.Note = Text(v);
                return null;
            default:
                return null;
        }
    }

    /// <summary>
    /// Mirrors RouteSet, with the road-specific limits below.
    /// </summary>
    private static string? RoadSet(SiteLayoutVM vm, SiteRoadRow r, string key, object? v)
    {
        switch (key)
        {
            case "name":
                string nm = Text(v).Trim();
                if (nm.Length == 0) return "Tên không được để trống.";
                if (nm == r.Name) return null;
                if ((vm.Doc.Roads ?? []).Any(x => x.Id != r.Id && Same(x.Name, nm)))
                    return "Tên \"" + nm + "\" đã có (đường khác). Chọn tên khác.";
                r.Name = nm;
                return null;
            case "type":
                r.Type = Text(v);
                return null;
            case "w":
                if (!TryNum(v, out double vw) || vw <= 0) return "";
                r.W = vw;
                return null;
            case "oneway":
                r.WayIndex = On(v) ? 1 : 0;
                return null;
            case "lanes":
                // At least one lane. Sidewalks and curb radius may be 0, but not negative.
                if (!TryNum(v, out double vl) || vl < 1) return "";
                r.Lanes = vl;
                return null;
            case "walkL":
                if (!TryNum(v, out double vwl) || vwl < 0) return "";
                r.WalkL = vwl;
                return null;
            case "walkR":
                if (!TryNum(v, out double vwr) || vwr < 0) return "";
                r.WalkR = vwr;
                return null;
            case "r":
                if (!TryNum(v, out double vr) || vr < 0) return "";
                r.RCurb = vr;
                return null;
            case "closed":
                if (On(v) && r.R.Pts.Count < 3) return "Tim đường cần ít nhất 3 điểm mới khép kín được.";
                r.Closed = On(v);
                return null;
            case "hidden":
                r.Hidden = On(v);
                return null;
            case "note":
                r.Note = Text(v);
                return null;
            default:
                return null;
        }
    }

    // ---------------- đổi mẫu / loại từ thư viện ----------------

    /// <summary>Đổi mẫu 3D thư viện cho các thiết bị đã chọn (1 bước Ctrl+Z). null khi xong hoặc không
    /// có gì để đổi; lỗi trả thông điệp cho người dùng.</summary>
    public static string? SwapLib(IReadOnlyCollection<string> ids, string lib)
    {
        // Empty and duplicate ids are removed. Nothing to swap returns null without touching the
        // document.
        var ids2 = ids.Where(i => !string.IsNullOrEmpty(i)).Distinct().ToList();
        if (ids2.Count == 0 || string.IsNullOrWhiteSpace(lib)) return null;
        try
        {
            (bool ok, string? err) = Run(new Edit
            {
                Kind = ids2.Count == 1 ? "item" : "items",
                Id = ids2[0],
                Ids = ids2
            }, LibKey, lib);
            if (!string.IsNullOrEmpty(err)) return err;
            if (ok)
            {
                // The note names the rig's display name when it has one, otherwise the library id.
                string label = AnimSceneStore.LoadRig(lib)?.Name is { } rn && rn.Trim().Length > 0 ? rn.Trim() : lib;
                SiteLayoutService.Note((ids2.Count == 1 ? "Đã đổi sang \"" : "Đã đổi " + ids2.Count.ToString(CultureInfo.InvariantCulture)
                                       + " đối tượng sang \"") + label + "\". Ctrl+Z để hoàn tác.");
            }
            return null;
        }
        catch (Exception ex)
        {
            try { App.WriteErrorLog("SiteProps.SwapLib", ex); } catch { }
            return "Không đổi được mẫu thư viện. Chọn lại đối tượng rồi thử lại.";
        }
    }

    /// <summary>Đổi loại cho các thiết bị đã chọn (1 bước Ctrl+Z). null khi xong hoặc không có gì để
    /// đổi; lỗi trả thông điệp cho người dùng.</summary>
    public static string? SwapType(IReadOnlyCollection<string> ids, string typeId)
    {
        // Same flow as SwapLib, using the type key.
        var ids2 = ids.Where(i => !string.IsNullOrEmpty(i)).Distinct().ToList();
        if (ids2.Count == 0 || string.IsNullOrWhiteSpace(typeId)) return null;
        try
        {
            (bool ok, string? err) = Run(new Edit
            {
                Kind = ids2.Count == 1 ? "item" : "items",
                Id = ids2[0],
                Ids = ids2
            }, LibTypeKey, typeId);
            if (!string.IsNullOrEmpty(err)) return err;
            if (ok)
            {
                // The type's display name is used when the type service knows the id, otherwise
                // the raw id.
                string nm = Types.TypeService.Instance.Get(typeId)?.Name ?? typeId;
                SiteLayoutService.Note((ids2.Count == 1 ? "Đã đổi sang loại \"" : "Đã đổi " + ids2.Count.ToString(CultureInfo.InvariantCulture)
                                       + " đối tượng sang loại \"") + nm + "\". Ctrl+Z để hoàn tác.");
            }
            return null;
        }
        catch (Exception ex)
        {
            try { App.WriteErrorLog("SiteProps.SwapType", ex); } catch { }
            return "Không đổi được loại. Chọn lại đối tượng rồi thử lại.";
        }
    }

    /// <summary>Cửa sổ đang kích hoạt, không có thì MainWindow: chủ của hộp thoại.</summary>
    private static Window? ActiveOwner()
        => Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
           ?? Application.Current?.MainWindow;

    private static void ShowErr(string err, string title)
    {
        // The owner is captured now. The dialog is queued at Background priority, not shown inside
        // the commit call, and errors from showing it are swallowed.
        var owner = ActiveOwner();
        Application.Current?.Dispatcher.BeginInvoke(
            () => { try { BTMessage.Show(owner, err, title, MessageButtons.OK, MessageInfo.Warning); } catch { } },
            System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>Mở cửa sổ Bố trí mặt bằng đúng tab cho đối tượng đang chọn.</summary>
    private static void OpenTab(Edit ed, string what)
    {
        // Button suffixes map to tab ids. The parameter tab depends on the item's parameter kind,
        // and unknown suffixes pass an empty tab.
        string tab = what switch
        {
            "stages" => "stages",
            "route" => "route",
            "road" => "road",
            "param" => ParamTab(ed.Id),
            _ => ""
        };
        // Opening is queued on the dispatcher like ShowErr, with the owner captured first.
        var owner = ActiveOwner();
        Application.Current?.Dispatcher.BeginInvoke(
            () => { try { SiteLayoutWIN.ShowTab(owner, ed.Id, tab); } catch { } },
            System.Windows.Threading.DispatcherPriority.Background);
    }

    private static string ParamTab(string id)
    {
        // Reads the open window's document when there is one, otherwise the service's. Kinds
        // listed in SiteParamDoc.AdKinds open "ad", and every other case, including a missing
        // item, opens "pp".
        var it = (WinVm?.Doc ?? SiteLayoutService.Instance.Doc).Items.FirstOrDefault(i => i.Id == id);
        return it?.Param != null && SiteParamDoc.AdKinds.Contains(it.Param.Kind) ? "ad" : "pp";
    }

    /// <summary>Yêu cầu đổi tên từ vùng 3D (kind, id): mở hộp đổi tên trên luồng giao diện.</summary>
    public static void OnRenameMessage(JsonElement msg)
    {
        // Both kind and id are required. Anything else is ignored.
        string kind = S(msg, "kind"), id = S(msg, "id");
        if (kind.Length == 0 || id.Length == 0) return;
        // Queued to the UI thread with no owner. Rename then uses the active window.
        Application.Current?.Dispatcher.BeginInvoke(() => Rename(kind, id, null),
            System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>Đổi tên thiết bị / cây, tuyến hoặc đường: hỏi tên mới, báo lỗi (vd trùng tên) rồi hỏi lại.</summary>
    public static void Rename(string kind, string id, Window? owner)
    {
        try
        {
            // A one-id edit for the rename, reused by every Run call in the loop below.
            var ed = new Edit { Kind = kind, Id = id, Ids = [id] };
            var c = Open(ed);
            // No project means nothing to rename, and no message is shown.
            if (c == null) return;
            string? cur; string noun;
            // Finds the current name and the noun for the dialog. Unknown kinds return without a
            // dialog.
            switch (kind)
            {
                case "item":
                    var row = c.Vm.FindRow(id); cur = row?.Name;
                    noun = row?.Rig?.IsPlant == true ? "cây" : "thiết bị";
                    break;
                case "route":
                    var ro = c.Vm.PropsRoute(id); cur = ro?.Name; noun = "tuyến";
                    break;
                case "road":
                    var rd = c.Vm.FindRoad(id); cur = rd?.Name; noun = "đường";
                    break;
                default: return;
            }
            // The object is gone, so a note is shown instead of the dialog.
            if (cur == null) { SiteLayoutService.Note(Gone); return; }
            owner ??= ActiveOwner();
            string name = cur;
            // Repeats until the rename succeeds, the dialog is cancelled, or the input is empty or
            // equal to the current name.
            while (true)
            {
                var dlg = new SimpleTextInputDialog("Đổi tên " + noun, "Tên " + noun + ":", name);
                // The dialog is attached to the owner only while the owner is visible.
                if (owner is not null && owner.IsVisible) dlg.Owner = owner;
                if (dlg.ShowDialog() != true) return;
                string nm = (dlg.InputText ?? "").Trim();
                if (nm.Length == 0 || nm == cur) return;
                (bool ok, string? err) = Run(ed, "name", nm);
                // Success, or no change, ends the loop. A note is shown only when something was
                // written.
                if (string.IsNullOrEmpty(err)) { if (ok) SiteLayoutService.Note("Đã đổi tên thành \"" + nm + "\". Ctrl+Z để hoàn tác."); return; }
                // On an error such as a duplicate name, the message is shown and the dialog
                // reopens prefilled with the rejected name.
                BTMessage.Show(owner, err!, "Đổi tên " + noun, MessageButtons.OK, MessageInfo.Warning);
                name = nm;
            }
        }
        catch (Exception x) { try { App.WriteErrorLog("SiteProps.Rename", x); } catch { } }
    }
}
