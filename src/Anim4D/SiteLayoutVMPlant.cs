/*
 * Holds the planting, title-block, lighting and device-parameter parts of the site layout view
 * model. Planting turns a list of spots into uniquely named items under one group name. It adds
 * them inside a single Edit bracketed by BreakUndoGroup calls and keeps the plant flags
 * (_plantKind, _plantPreview, _plantDone, _plantBusy) consistent through setters that also raise
 * the properties derived from them. Title blocks are chosen from a cached library (_tbLib) that
 * feeds TitleBlockChoices, and the block is resolved into per-text values for each sheet. The
 * parameter panel edits either the selected device's Param or a per-kind draft used for new
 * placements.
 */
using System.Globalization;
using System.Text.Json;

namespace GalvoFen.Anim4D;

// SiteLayoutVM — trồng nhiều cây theo nhóm (một lần trồng là MỘT nhóm, một lệnh Ctrl+Z),
// khung tên của khổ giấy, tóm tắt chiếu sáng công trường và bảng tham số thiết bị đặt mới.
public sealed partial class SiteLayoutVM
{
    // ---- trồng nhiều cây ----
    public Dictionary<string, object> PlantOptions(string? kind = null)
    {
        // Turns the _ps settings into plain values for the planting tool. Pattern 1 becomes
        // "grid", 2 becomes "stagger" and any other value becomes "random". Mix 1 becomes "alt"
        // and anything else "random". HeightVar is divided by 100, so 15 becomes 0.15, and Max is
        // cast to int.
        var o = new Dictionary<string, object>
        {
            ["libs"] = PlantSpecies.Select(r => r.Id).ToArray(),
            ["spacing"] = _ps.Spacing, ["max"] = (int)_ps.Max,
            ["pattern"] = _ps.Pattern == 1 ? "grid" : _ps.Pattern == 2 ? "stagger" : "random",
            ["width"] = _ps.RowWidth, ["stagger"] = _ps.Stagger, ["even"] = _ps.Even,
            ["yaw"] = _ps.RandYaw, ["hVar"] = _ps.HeightVar / 100d, ["jitter"] = _ps.Jitter,
            ["avoid"] = _ps.Avoid, ["mix"] = _ps.Mix == 1 ? "alt" : "random",
        };
        // kind null thì KHÔNG ghi "kind"
        if (kind is not null) o["kind"] = kind;
        return o;
    }

    /// <summary>
    /// Null is stored as an empty string, which means no planting tool is active. Clearing the kind
    /// goes through the PlantPreviewCount and PlantBusy setters, so their own change notifications
    /// fire too.
    /// </summary>
    public string PlantKind { get => _plantKind; set
        {
            if (value is null) value = "";
            if (_plantKind == value) return;
            _plantKind = value;
            OnPropertyChanged(nameof(PlantKind)); OnPropertyChanged(nameof(PlantActive));
            OnPropertyChanged(nameof(PlantDrawing)); OnPropertyChanged(nameof(LineActive));
            if (value == "") { PlantPreviewCount = 0; PlantBusy = false; }
        } }

    public bool PlantActive => _plantKind != "";

    /// <summary>
    /// True only for the row, area and line tools, while nothing has been previewed yet and the
    /// shape is not finished. The PlantDone and PlantPreviewCount setters raise this property for
    /// that reason.
    /// </summary>
    public bool PlantDrawing =>
        (_plantKind is "row" or "area" or "line") && _plantPreview == 0 && !_plantDone;   // đang vẽ, chưa có bản xem trước
    public bool PlantDone { get => _plantDone; set
    {
        if (_plantDone == value) return;
        _plantDone = value;
        OnPropertyChanged(nameof(PlantDone)); OnPropertyChanged(nameof(PlantDrawing)); OnPropertyChanged(nameof(CanPlantApply)); OnPropertyChanged(nameof(CanLineApply));
    } }

    public int PlantPreviewCount { get => _plantPreview; set
    {
        if (_plantPreview == value) return;
        _plantPreview = value;
        OnPropertyChanged(nameof(PlantPreviewCount)); OnPropertyChanged(nameof(CanPlantApply)); OnPropertyChanged(nameof(PlantDrawing)); OnPropertyChanged(nameof(CanLineApply));
    } }

    public bool PlantBusy { get => _plantBusy; set
    {
        if (_plantBusy == value) return;
        _plantBusy = value;
        OnPropertyChanged(nameof(PlantBusy)); OnPropertyChanged(nameof(CanPlantApply)); OnPropertyChanged(nameof(CanLineApply));
    } }

    // Chỉ cho Duyệt khi đã vẽ xong, có cây xem trước và không bận.
    public bool CanPlantApply => _plantDone && _plantPreview > 0 && !_plantBusy;

    public string PlantStatus { get => _plantStatus; set
    {
        if (value is null) value = "";
        if (_plantStatus == value) return;
        _plantStatus = value;
        OnPropertyChanged(nameof(PlantStatus));
    } }

    // Tên nhóm gợi ý chưa dùng: Hàng cây 1, 2...; Vùng cây 1...; kind "line" lấy tên gốc từ LineGroupBase().
    public string NewGroupName(string kind)
    {
        // Every existing group name goes into a case-insensitive set, and the method counts up
        // from 1 until a name is free. For example, if "Hàng cây 1" and "hàng cây 2" exist, row
        // planting returns "Hàng cây 3". The loop always ends because the set is finite.
        string baseName = kind == "row" ? "Hàng cây" : kind == "line" ? LineGroupBase() : "Vùng cây";
        var used = new HashSet<string>(_doc.Items.Where(i => i.Group is not null).Select(i => i.Group!), StringComparer.CurrentCultureIgnoreCase);
        for (int n = 1; ; n++)
        {
            var name = baseName + " " + n.ToString(CultureInfo.InvariantCulture);
            if (!used.Contains(name)) return name;
        }
    }

    // Thêm một lô cây (một lệnh Ctrl+Z); tên: "<tên mẫu> n", tự né tên đang có.
    // Trả số cây đã thêm.
    public int AddPlantBatch(IReadOnlyList<SitePlantSpot> spots, string group, JsonElement? src = null)
    {
        if (spots.Count == 0) return 0;
        var seq = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);     // tiền tố → số cây đã chép lô này (né trùng trong lô)
        // Names are checked case-insensitively against every current item and against names
        // already given in this batch, because each new name is added to used.
        var used = new HashSet<string>(_doc.Items.Select(i => i.Name), StringComparer.CurrentCultureIgnoreCase);
        var added = new List<SiteItem>();
        foreach (var sp in spots)
        {
            // Spots with a blank library id are skipped. Spots with a null position or fewer than
            // three coordinates are skipped too, and only the first three coordinates are copied.
            if (string.IsNullOrWhiteSpace(sp.Lib)) continue;
            if (sp.Pos is not { Length: >= 3 }) continue;    // vị trí thiếu x,z,y là mẫu hỏng, bỏ qua
            var lib = RigOf(sp.Lib);
            // The prefix is the library entry's trimmed name when it has one, otherwise the raw
            // library id.
            string prefix = string.IsNullOrWhiteSpace(lib?.Name) ? sp.Lib : lib!.Name!.Trim();
            seq.TryGetValue(prefix, out var k);
            string name;
            // The counter resumes from seq, so the first tree of a prefix gets the bare prefix
            // only if that name is still free. Trace with "Sao" already taken: k=1 gives "Sao 1",
            // then the next spot gets "Sao 2". With "Sao" free, the first spot is named "Sao" and
            // the next one "Sao 2".
            do { k++; name = k == 1 && !used.Contains(prefix) ? prefix : prefix + " " + k.ToString(CultureInfo.InvariantCulture); }
            while (used.Contains(name));
            seq[prefix] = k; used.Add(name);
            // Pose is copied into a new collection only when it has entries; an empty or missing
            // pose is stored as null.
            var it = new SiteItem { Id = SiteLayoutStore.NewItemId(), Lib = sp.Lib, Name = name, Pos = [sp.Pos[0], sp.Pos[1], sp.Pos[2]], Yaw = sp.Yaw, Pose = sp.Pose is { Count: > 0 } ? new(sp.Pose) : null, Group = group };
            it.Normalize(); added.Add(it);
        }
        // When every spot was skipped, no Edit runs and no undo step is recorded.
        if (added.Count == 0) return 0;
        // The BreakUndoGroup calls on both sides of Edit keep this batch from joining the
        // neighbouring changes.
        BreakUndoGroup();
        Edit("plant", () =>
        {
            // The document list and the observable rows are filled in the same edit so they stay
            // aligned; StorePlantSet then records src for the group.
            foreach (var it in added) { _doc.Items.Add(it); Items.Add(new SiteItemRow(this, it)); }
            SitePathEdit.StorePlantSet(_doc, group, src);
        });
        BreakUndoGroup();
        // The first added tree is selected, which lets the group properties refer to the new
        // group.
        SelectedItem = Items.FirstOrDefault(r => r.Id == added[0].Id);
        return added.Count;
    }

    // ==== NHÓM trồng ====

    public string? SelectedGroup => _selectedItem?.It.Group;

    public bool HasGroup => SelectedGroup is not null;

    /// <summary>
    /// Counts every item carrying the selected group. The unit word is "cây" only when the name
    /// starts with one of the two planting base names, for example "Hàng cây 2 (12 cây)", and "mục"
    /// otherwise.
    /// </summary>
    public string GroupText { get
    {
        var g = SelectedGroup;
        if (g is null) return "";
        var n = _doc.Items.Count(i => i.Group == g);
        return $"{g} ({n} {(g.StartsWith("Hàng cây", StringComparison.CurrentCulture) || g.StartsWith("Vùng cây", StringComparison.CurrentCulture) ? "cây" : "mục")})";
    } }

    /// <summary>
    /// Raises the three group-derived properties; callers use it when the selection or an item's
    /// group changes.
    /// </summary>
    internal void RaiseGroup()
    {
        OnPropertyChanged(nameof(SelectedGroup)); OnPropertyChanged(nameof(HasGroup)); OnPropertyChanged(nameof(GroupText));
    }

    // Xoá cả nhóm của mục đang chọn (một lệnh Ctrl+Z); trả số mục đã xoá
    public int RemoveSelectedGroup()
    {
        var g = SelectedGroup;
        if (g is null) return 0;
        // Remembers the selected row's position so the selection can land near it afterwards. An
        // index of -1 from IndexOf is clamped to 0 later.
        int row = _selectedItem is not null ? Items.IndexOf(_selectedItem) : 0;
        var ids = new HashSet<string>(_doc.Items.Where(i => i.Group == g).Select(i => i.Id));
        if (ids.Count == 0) return 0;
        BreakUndoGroup();
        Edit("removeGroup", () =>
        {
            _doc.Items.RemoveAll(i => ids.Contains(i.Id));
            // The group's plant-set records are dropped with its items, and an emptied list is
            // stored as null.
            _doc.PlantSets?.RemoveAll(s => s.Group == g);   // hồ sơ trồng của chính nhóm đó bỏ theo
            if (_doc.PlantSets is { Count: 0 }) _doc.PlantSets = null;
            // ToList takes a snapshot first, because Items is changed inside the loop.
            foreach (var r in Items.Where(r => ids.Contains(r.Id)).ToList()) Items.Remove(r);
        });
        BreakUndoGroup();
        // Trace: the row was at index 5 and three rows remain, so index 2 is selected. When
        // nothing remains, the selection becomes null.
        SelectedItem = Items.Count == 0 ? null : Items[Math.Clamp(row, 0, Items.Count - 1)];
        return ids.Count;
    }

    public string MeasureText { get => _measureText; set
    {
        if (value is null) value = "";
        if (_measureText == value) return;
        _measureText = value;
        OnPropertyChanged(nameof(MeasureText));
    } }

    // ==== KHUNG TÊN (tab Khổ giấy) ====
    public SiteTitleBlock? SheetTb => SheetInfo.Tb;
    public bool HasSheetTb => SheetInfo.Tb is not null;
    public bool NoSheetTb => SheetInfo.Tb is null;

    public string SheetTbText
    {
        get
        {
            var tb = SheetInfo.Tb;
            if (tb is null) return "Khung GalvoFen: khổ giấy chọn ở ô Khổ giấy, khung tên ở chân cột chú thích.";
            // Counts the texts whose key changes per sheet, plus the block's custom parameter
            // keys, for the summary line.
            var stage = tb.Texts.Count(t => SiteTbKeys.IsStage(t.Key));
            var cus = tb.CustomKeys.Count();
            return $"Khổ {tb.PaperText}, {tb.FieldCount} ô trường ({stage} ô đổi theo từng tờ"
                + (cus > 0 ? $", {cus} tham số tự đặt" : "") + "). Bấm Trường... để xem, sửa giá trị.";
        }
    }

    // Đọc lại thư viện khung tên rồi dựng lại danh sách chọn.
    public void RefreshTitleBlocks()
    {
        _tbLib = SiteTitleBlockStore.List();
        RebuildTitleBlockChoices();
    }

    private void RebuildTitleBlockChoices()
    {
        // The entry with an empty id, meaning the default frame, is always first. It is followed
        // by the library blocks and, last, the project's block when its id is not in the library.
        var list = new List<SiteTbChoice> { new("", "Khung GalvoFen (mặc định)") };
        foreach (var tb in _tbLib)
            list.Add(new SiteTbChoice(tb.Id, tb.Name + " (" + (tb.PaperName.Length > 0 ? tb.PaperName : "khổ riêng") + ")"));
        var cur = SheetInfo.Tb;
        if (cur is not null && !_tbLib.Any(t => t.Id == cur.Id))
            list.Add(new SiteTbChoice(cur.Id, cur.Name + " (trong dự án)"));
        // The lists are compared element by element with ==. When nothing changed, only the
        // selected id is re-raised, so a bound selector keeps its item.
        if (list.Count == TitleBlockChoices.Count && list.Zip(TitleBlockChoices).All(p => p.First == p.Second))
        {
            OnPropertyChanged(nameof(SelectedTitleBlockId));
            return;
        }
        // While _tbRebuilding is set, the SelectedTitleBlockId setter ignores values pushed by the
        // selector as its items are cleared and refilled.
        _tbRebuilding = true;
        try
        {
            TitleBlockChoices.Clear();
            foreach (var x in list) TitleBlockChoices.Add(x);
        }
        finally { _tbRebuilding = false; }
        OnPropertyChanged(nameof(SelectedTitleBlockId));
    }

    public string SelectedTitleBlockId
    {
        get => SheetInfo.Tb?.Id ?? "";
        set
        {
            // Null values, rebuilds, loading and a value equal to the current id are all ignored.
            // An empty id clears both the block and its stored values.
            if (value is null || _tbRebuilding || Loading) return;
            if (value == (SheetInfo.Tb?.Id ?? "")) return;
            if (value.Length == 0)
                EditSheet(nameof(SelectedTitleBlockId), s => { s.Tb = null; s.TbValues = null; });
            else
            {
                var lib = _tbLib.FirstOrDefault(t => t.Id == value);
                // An id missing from the cached library is ignored, so the sheet keeps its current
                // block.
                if (lib is null) return;
                EditSheet(nameof(SelectedTitleBlockId), s => { s.Tb = lib.Clone(); s.TbValues = null; });
            }
            RaiseTitleBlock();
        }
    }

    internal void RaiseTitleBlock()
    {
        RebuildTitleBlockChoices();
        foreach (var p in new[] { nameof(SheetTb), nameof(HasSheetTb), nameof(NoSheetTb),
            nameof(SheetTbText), nameof(SheetPaperName), nameof(SelectedTitleBlockId) }) OnPropertyChanged(p);
    }

    // Nhập khung tên: lưu vào thư viện rồi dùng ngay (bản sao) cho dự án.
    public void ImportTitleBlock(SiteTitleBlock tb)
    {
        // Save errors are swallowed, so the block is still assigned to the project from the object
        // passed in.
        try { SiteTitleBlockStore.Save(tb); } catch { }
        _tbLib = SiteTitleBlockStore.List();
        EditSheet(nameof(SelectedTitleBlockId), s => { s.Tb = tb.Clone(); s.TbValues = null; });
        RaiseTitleBlock();
    }

    // Sửa khung tên: lưu vào thư viện, gán bản sao cho dự án cùng các tham số.
    public void ApplyTitleBlockEdit(SiteTitleBlock tb, Dictionary<string, string> pars)
    {
        // Each of the four info parameters is trimmed, and a blank value removes that key. For
        // example, company "  " deletes an existing company entry. Params becomes null when no
        // keys are left.
        tb.Normalize();
        try { SiteTitleBlockStore.Save(tb); } catch { }
        _tbLib = SiteTitleBlockStore.List();
        EditSheet(nameof(SelectedTitleBlockId), s =>
        {
            s.Tb = tb.Clone();
            s.TbValues = null;
            var cur = s.Params ?? new Dictionary<string, string>();
            void set(string key, string? val)
            {
                val = val?.Trim() ?? "";
                if (val.Length == 0) cur.Remove(key); else cur[key] = val;
            }
            set("project", pars.GetValueOrDefault("project"));
            set("company", pars.GetValueOrDefault("company"));
            set("drawnBy", pars.GetValueOrDefault("drawnBy"));
            set("checkedBy", pars.GetValueOrDefault("checkedBy"));
            s.Params = cur.Count > 0 ? cur : null;
        });
        RaiseSheetInfo();
    }

    // Tham số khung tên của dự án: Params cộng các ô thông tin chung (ô rỗng bỏ đi).
    public Dictionary<string, string> TitleBlockParams()
    {
        // Returns a copy of Params overlaid with the four sheet fields. A blank field removes the
        // key even if Params held a value for it.
        var s = SheetInfo;
        var d = s.Params is null ? new() : new Dictionary<string, string>(s.Params);
        void set(string k, string? v) { v = v?.Trim() ?? ""; if (v.Length == 0) d.Remove(k); else d[k] = v; }
        set("project", s.Project); set("company", s.Company); set("drawnBy", s.DrawnBy); set("checkedBy", s.CheckedBy);
        return d;
    }

    // Các tham số tự đặt: của khung tên và của dự án, không trùng, xếp theo chữ cái.
    public List<string> TitleBlockCustomKeys(SiteTitleBlock? tb = null)
    {
        tb ??= SheetInfo.Tb;
        var all = new List<string>();
        if (tb is not null) all.AddRange(tb.CustomKeys);
        if (SheetInfo.Params is not null)
            all.AddRange(SheetInfo.Params.Keys.Where(SiteTbKeys.IsCustom));
        // Distinct uses the default string comparison. Sorting uses the Vn culture with case
        // ignored.
        return all.Distinct().OrderBy(k => k, StringComparer.Create(Vn, true)).ToList();
    }

    // Giá trị các ô đổi theo từng tờ; null nếu không phải ô như vậy ("scale" để chỗ, điền sau).
    public static string? TitleBlockStageValue(string key, SiteTbCtx c) => key switch
    {
        "sheetName" => c.Title,
        "sheetNo" => c.Code,
        "stage" => c.Stage,
        "date" => c.Date,
        "day" => c.Day,
        "scale" => "{scale}",
        "sheetOf" => c.SheetOf,
        _ => null,
    };

    // Giá trị từng ô chữ của khung tên (theo Id ô): ô theo tờ, rồi tham số, cuối cùng chữ mẫu của ô.
    public Dictionary<string, string> TitleBlockValues(SiteTbCtx c, SiteTitleBlock? tb = null,
        IReadOnlyDictionary<string, string>? pars = null)
    {
        // Each text with a key takes, in order: its per-sheet value, then the parameter, then its
        // template text S. An info key whose parameter is blank falls back to S. Texts with an
        // empty key get no entry, and a repeated Id keeps the last value.
        tb ??= SheetInfo.Tb;
        pars ??= TitleBlockParams();
        var d = new Dictionary<string, string>();
        if (tb is null) return d;
        foreach (var t in tb.Texts)
        {
            if (t.Key.Length == 0) continue;
            var v = TitleBlockStageValue(t.Key, c) ?? (pars.TryGetValue(t.Key, out var p)
                && !(SiteTbKeys.IsInfo(t.Key) && string.IsNullOrWhiteSpace(p)) ? p : t.S);
            d[t.Id] = v;
        }
        return d;
    }

    // Ngữ cảnh xem trước khung tên: đợt đang bật (hoặc đợt đầu), ngày hôm nay, tờ 1.
    public SiteTbCtx PreviewTbCtx()
    {
        // Uses the first enabled stage, or the first stage when none is enabled. With no stages,
        // the title comes from _ss.Title or a fixed default. The sheet count is at least 1, so
        // three enabled stages give "1/3" and none give "1/1". A stage whose Day is "all" gets an
        // empty day.
        var stages = StageList;
        var st = stages.FirstOrDefault(x => x.On) ?? stages.FirstOrDefault();
        var today = DateTime.Now.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        if (st is null)
            return new SiteTbCtx(string.IsNullOrWhiteSpace(_ss.Title) ? "TỔNG MẶT BẰNG THI CÔNG" : _ss.Title,
                "", "", today, today, "1/1");
        int n = Math.Max(1, stages.Count(x => x.On));
        return new SiteTbCtx(StageTitle(st), st.Code ?? "", st.Name, today,
            st.Day == "all" ? "" : today, "1/" + n.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Without its own title, a stage gets the fixed heading followed by its name in upper case,
    /// using the Vn culture.
    /// </summary>
    internal static string StageTitle(SitePlanStage st) =>
        string.IsNullOrWhiteSpace(st.Title) ? "TỔNG MẶT BẰNG THI CÔNG " + st.Name.ToUpper(Vn) : st.Title;

    /// <summary>
    /// Without a block, nothing is written, so consumers find no "tb" or "tbv" key.
    /// </summary>
    void AddTitleBlock(Dictionary<string, object?> o, SiteTbCtx c)
    {
        var tb = SheetInfo.Tb;
        if (tb is null) return;
        o["tb"] = tb;
        o["tbv"] = TitleBlockValues(c);
    }

    /// <summary>
    /// Hidden items and items with no lit lamps are skipped. Devices whose light is off are counted
    /// once per device, whereas existing street lights count their lamps and add no watts. Cranes
    /// are counted only when they reach the lamp loop.
    /// </summary>
    public string LightSummary
    {
        get
        {
            var models = new Dictionary<string, (int n, double w)>();
            double watts = 0;
            int existing = 0, off = 0, cranes = 0;
            foreach (var row in Items)
            {
                if (row.It.Hidden) continue;
                var lit = row.LitLamps;
                if (lit.Count == 0) continue;
                if (row.It.Light?.Off == true) { off++; continue; }
                if (row.LightRole == "existing") { existing += lit.Count; continue; }   // đèn đường hiện hữu: điện ngoài, không cộng kW/điện năng
                if (row.IsCrane) cranes++;
                foreach (var lp in lit)
                {
                    var e = SiteLighting.Effective(lp, row.It.Light);
                    var key = e.Model;
                    // Lamps are grouped by model with a running count and wattage, and the list is
                    // printed with the highest total wattage first.
                    models[key] = models.TryGetValue(key, out var m) ? (m.n + 1, m.w + e.W) : (1, e.W);
                    watts += e.W;
                }
            }
            double tuyenW = 0;
            // Visible routes that are not utility routes add their fence length. A route whose
            // Layout throws is skipped.
            foreach (var r in _doc.Routes ?? [])
                if (!r.Hidden && !r.Kind.IsUtil)
                    try { tuyenW += r.Layout().FenceLen; } catch { /* dữ liệu cũ */ }
            var parts = new List<string>();
            if (models.Count == 0) parts.Add("Chưa có đèn công trường trên mặt bằng.");
            else
            {
                var list = string.Join(", ", models.OrderByDescending(kv => kv.Value.w).Select(kv => $"{kv.Value.n} {Lower(kv.Key)}"));
                parts.Add("Đèn công trường: " + list
                    + (cranes > 0 ? $" (có {cranes} cẩu tháp, mỗi cẩu 2 đèn pha)" : "") + ". Tổng " + SiteLighting.N(watts / 1000) + " kW.");
            }
            // Lengths of 0.05 or less are not shown. Power is length × 9 / 1000, so 200 m gives
            // 1.8 kW.
            if (tuyenW > 0.05) parts.Add($"Dây LED rào {SiteLighting.N(tuyenW, 0)} m, {SiteLighting.N(tuyenW * 9 / 1000)} kW (khi bật LED hàng rào ở bảng Môi trường).");
            if (existing > 0) parts.Add($"Đèn đường hiện hữu: {existing} đèn (có chiếu sáng, độ rọi; không tính công suất, điện năng).");
            if (off > 0) parts.Add($"{off} thiết bị đang tắt đèn.");
            parts.Add("Điện năng theo đêm, theo tháng: bảng Môi trường (nút Sky), nút Chép bảng điện năng.");
            return string.Join("\n", parts);
        }
    }

    /// <summary>
    /// Only the first character is lowered, using the Vn culture; null or empty input is returned
    /// unchanged.
    /// </summary>
    static string Lower(string? s) => string.IsNullOrEmpty(s) ? s! : char.ToLower(s[0], Vn) + s[1..];

    // ==== BẢNG THAM SỐ thiết bị (người, camera, kim thu sét, tủ điện) ====
        public SiteItemRow? PpRow => _selectedItem?.It.Param is { } p && SiteParamDoc.PpKinds.Contains(p.Kind) ? _selectedItem : null;
        /// <summary>
        /// PpRow is non-null only when the selected item has a Param whose Kind is listed in
        /// PpKinds. Otherwise the panel works on the draft for _ppNewKind.
        /// </summary>
        public bool PpEditingItem => PpRow is not null;
        public string PpKind => PpRow?.It.Param?.Kind ?? _ppNewKind;
        public SiteParamDoc PpTarget => PpRow?.It.Param ?? _ppDraft[_ppNewKind];
        public bool PpIsPerson => PpKind == "person";
        public bool PpIsCamera => PpKind == "camera";
        public bool PpIsRod => PpKind == "rod";
        public bool PpIsElec => PpKind == "elec";
        public bool PpCanLook => PpRow is not null && PpIsCamera;
        /// <summary>
        /// The getter maps an unlisted kind to index 0. The setter ignores out-of-range indexes and
        /// re-selecting the edited item's own kind.
        /// </summary>
        public int PpKindIndex { get => Math.Max(0, Array.IndexOf(SiteParamDoc.PpKinds, PpKind)); set
        {
            if (value < 0 || value >= SiteParamDoc.PpKinds.Length) return;
            var k = SiteParamDoc.PpKinds[value];
            if (PpRow is { It.Param.Kind: var cur } && cur == k) return;
            _ppNewKind = k;
            // Clearing the selection makes PpRow null, so PpTarget switches to the draft for the
            // new kind.
            if (PpRow is not null) SelectedItem = null;   // đổi loại khi đang sửa một vật: bỏ chọn, quay về mẫu đặt mới
            RaisePp();
        } }
        public string PpHeader
        {
            get
            {
                if (PpRow is { } row)
                    return $"Đang sửa \"{row.Name}\" ({PpTarget.KindName}). Sửa ô nào vùng 3D dựng lại ngay, Ctrl+Z để hoàn tác.";
                if (PpIsPerson)
                    return "Mẫu người đặt mới: chọn vai trò (bộ màu đặt sẵn), tư thế, đổi màu nếu cần, rồi bấm Đặt vào 3D. Tốp xếp hàng: tăng số hàng, số người mỗi hàng.";
                if (PpIsCamera)
                    return "Mẫu camera đặt mới: chọn kiểu, cách lắp, góc nhìn, tầm quan sát rồi bấm Đặt vào 3D. Camera nhìn theo hướng mặt trước của thiết bị (R để xoay khi đặt).";
                if (PpIsElec)
                    return "Mẫu tủ điện đặt mới (đặt thêm ở kho bãi, bãi gia công): chọn loại tủ, cách lắp rồi bấm Đặt vào 3D, cửa tủ nhìn theo mặt trước (R để xoay). Tủ dọc tuyến điện tự rải khi vẽ tuyến ở tab Hàng rào, điện nước.";
                return "Mẫu kim thu sét đặt mới: chọn loại kim, cao đỉnh kim, cấp bảo vệ; bán kính bảo vệ tính ngay bên dưới. Bấm Đặt vào 3D.";
            }
        }
        public string PpTech
        {
            get
            {
                // Runs on a clone, and any exception becomes a message instead of breaking the
                // binding.
                try { return SiteParamKit.TechText(PpTarget.Clone()); }
                catch (Exception e) { return "Không tính được thông số: " + e.Message; }
            }
        }
        public (SiteParamDoc p, string lib, string name) PpForPlace()
        {
            var p = PpTarget.Clone(); var lib = SiteParamKit.LibIdOf(p);
            if (p.Kind != "elec")
                return (p, lib, SiteParamKit.DefaultName(p));
            // Electrical panels take the first name from NextElecNames(1), falling back to the
            // default name.
            return (p, lib, NextElecNames(1).FirstOrDefault() ?? SiteParamKit.DefaultName(p));
        }
        internal void RaisePp() { foreach (var p in PpProps) OnPropertyChanged(p); }
        void PpSet(string key, Action<SiteParamDoc> change)
        {
            // Changes arriving while loading are ignored.
            if (Loading) return;
            if (PpRow is { } row)
            {
                var oldLib = row.It.Lib;
                // The default name is taken before the change. If it cannot be computed, it stays
                // empty and no renaming happens.
                string oldDef; try { oldDef = SiteParamKit.DefaultName(row.It.Param.Clone()); } catch { oldDef = ""; }
                bool renamed = false;
                // The key and row id are put into the edit name given to Edit.
                Edit("pp:" + key + ":" + row.Id, () =>
                {
                    change(row.It.Param);
                    row.It.Param.Normalize();
                    // tên còn là tên mặc định cũ thì đổi theo quy cách mới
                    if (oldDef.Length > 0 && string.Equals(row.It.Name, oldDef, StringComparison.Ordinal))
                    {
                        var nd = SiteParamKit.DefaultName(row.It.Param.Clone());
                        if (!string.Equals(nd, row.It.Name, StringComparison.Ordinal)) { row.It.Name = nd; renamed = true; }
                    }
                    row.It.Normalize();
                });
                // A changed library id refreshes the row and the pose rows; a rename re-raises
                // every row property.
                if (row.It.Lib != oldLib) { row.RefreshLib(); RebuildPoseRows(); }
                if (renamed) row.RaiseAll();
                OnPropertyChanged(nameof(TechText));
            }
            else
            {
                // Draft changes go straight to the per-kind draft without Edit, so they record no
                // undo step.
                var c = _ppDraft[_ppNewKind];
                change(c);
                c.Normalize();
            }
            RaisePp();
        }
}
