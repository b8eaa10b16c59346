using System.Text.Json;
using Microsoft.Win32;

using GalvoFen.ViewModels;
namespace GalvoFen.Anim4D;

/// <summary>Dàn dựng hạ tầng mặt bằng: cây, khối có hiệu ứng từng khoảnh khắc, camera.</summary>
public sealed partial class SiteLayoutVM : BaseViewModel
{
    // ---- Gắn vật vào mặt bằng 3D (sửa nhanh) ----

    /// <summary>Chữ nổi 3D, cổng trong quy hoạch hoặc bảng chữ vào. Sửa ô nào là dựng lại ngay vùng 3D.</summary>
    public SiteItemRow? AdRow
        => SelectedItem?.It.Param is { Kind: var k } && Array.IndexOf(SiteParamDoc.AdKinds, k) >= 0
            ? SelectedItem : null;

    /// <summary>Đang sửa 1 vật đã gắn (false là đang chọn mẫu để đặt mới).</summary>
    public bool AdEditingItem => AdRow != null;

    /// <summary>Loại đang sửa hoặc loại mẫu đang chọn.</summary>
    public string AdKind => AdRow?.It.Param?.Kind ?? _adNewKind;

    /// <summary>Chỗ đọc và ghi cho mọi ô, là vật đang sửa và bằng giấy nếu đang đặt mới.</summary>
    public SiteParamDoc AdTarget => AdRow?.It.Param ?? _adDraft[_adNewKind];

    /// <summary>
    /// Kind checks compare against fixed kind strings; these must match the values in
    /// SiteParamDoc.AdKinds.
    /// </summary>
    public bool AdIsText => AdKind == "text3d";
    public bool AdIsGate => AdKind == "gate";
    public bool AdIsBoard => AdKind == "ledboard";
    // Ảnh trên rào không đặt chỗ, vẽ khung cho nó rồi bấm 2 góc trên mặt rào, chữ và cổng tự chiếm chỗ lúc đặt
    public bool AdIsDecor => AdKind == "decor";
    public bool AdCanPlace => !AdIsDecor;

    public List<string> AdFonts => SiteTextOutline.FontNames();

    /// <summary>Lựa chọn loại mẫu đặt mới, không cho đổi, đổi loại là một vật khác.</summary>
    public int AdKindIndex
    {
        // An unknown kind maps to index 0 so the combo box never gets -1.
        get => Math.Max(0, Array.IndexOf(SiteParamDoc.AdKinds, AdKind));
        set
        {
            if (value < 0 || value >= SiteParamDoc.AdKinds.Length) return;
            var k = SiteParamDoc.AdKinds[value];
            // Picking the kind the selected item already has does nothing, so a UI refresh of this
            // index never clears the selection.
            if (AdRow is { } row && row.It.Param.Kind == k) return;
            _adNewKind = k;
            // An item's kind can't change in place; picking another kind drops the selection and
            // switches to a new-item draft of that kind.
            if (AdRow != null) SelectedItem = null;
            RaiseAd();
        }
    }

    public string AdHeader
    {
        get
        {
            if (AdRow is { } r)
                return $"Đang sửa \"{r.Name}\" ({AdTarget.KindName}). Sửa ô nào vùng 3D dựng lại ngay, Ctrl+Z để hoàn tác.";
            return AdIsDecor
                ? "Mẫu ảnh trên hàng rào đặt mới: chọn ảnh (hoặc chụp từ camera Sets), đèn pha, rồi bấm Vẽ khung trên rào và bấm 2 góc chéo trên mặt rào trong vùng 3D."
                : "Mẫu " + LowerFirst(AdTarget.KindName) + " đặt mới: chỉnh các ô rồi bấm Đặt vào 3D. Chọn 1 chữ 3D, cổng, bảng LED, ảnh trên rào trên mặt bằng để sửa.";
        }
    }

    /// <summary>
    /// Lower-cases only the first letter using the Vn culture; null or empty passes through.
    /// </summary>
    private static string LowerFirst(string s)
        => !string.IsNullOrEmpty(s) ? char.ToLower(s[0], Vn) + s[1..] : s;

    /// <summary>Thông số dự báo của mẫu đang chọn, gõ thử ra thế nào biết trước.</summary>
    public string AdTech
    {
        get
        {
            // TechText runs on a clone so a throwing or mutating computation can't alter the
            // edited item; errors show as text in place of the readout.
            try { return SiteParamKit.TechText(AdTarget.Clone()); }
            catch (Exception ex) { return "Không tính được thông số: " + ex.Message; }
        }
    }

    /// <summary>Cho MapChartViewer đặt: bản sao của mẫu đang chọn, loại đặt, tên.</summary>
    public (SiteParamDoc Param, string Type, string Name) AdForPlace()
    {
        // The placed item gets a clone, so later edits to the draft don't reach items already
        // placed.
        var p = AdTarget.Clone();
        var type = SiteParamKit.LibIdOf(p);
        // Called for its side effect on the placement type before the name is made.
        AdPresetPlaceType(type);          // gõ tay loại khác thì đi theo, loại khớp sẽ giữ lại kích thước đã nhập
        return (p, type, SiteParamKit.DefaultName(p));
    }

    internal void RaiseAd()
    {
        foreach (var p in AdProps)
        {
            // AdTypeId is written straight through, bypassing the type filter, so its hold is
            // released before the change is raised.
            if (p == nameof(AdTypeId)) AdTypeRelease();     // Text lưu thẳng không chạy qua bộ lọc loại, trả lại
            OnPropertyChanged(p);
        }
    }

    /// <summary>Một lần gọi vào 1 ô: nhớ lại vào lịch sử, cập nhật vật đang chọn trên MapChart rồi phát tín hiệu lưu.</summary>
    private void AdSet(string key, Action<SiteParamDoc> change)
    {
        // Ignores changes while loading, so fields filled during a load never create undo steps or
        // touch the draft.
        if (Loading) return;
        if (AdRow is { } row)
        {
            var libBefore = row.It.Lib;
            // The key includes the item id, so steps on the same field of the same item share a
            // key and typing can merge into one undo step.
            Edit("ad:" + key + ":" + row.Id, () => { change(row.It.Param); row.It.Normalize(); });
            // đổi loại (cổng Kính sang Cắt, cổng Kính sang Pha màu) là đổi thư viện, dựng lại hàng gắn hình khối
            if (row.It.Lib != libBefore)
            {
                row.RefreshLib();
                RebuildPoseRows();        // chữ Led nhấp nháy thêm hàng tư thế, cổng có cánh mở thêm hàng mở
            }
            OnPropertyChanged(nameof(TechText));    // dòng thông số lấy theo vật đang chọn, cập nhật theo từng ký tự
        }
        else
        {
            // A draft isn't placed yet, so it changes directly without undo history.
            var p = _adDraft[_adNewKind];
            change(p);
            p.Normalize();
        }
        RaiseAd();
    }

    private void AdT(string key, Action<SiteTextParam> f)
    {
        // The guard reads AdTarget before AdSet, so a field of a different kind never writes into
        // a target lacking that part and the null-forgiving access inside stays valid.
        if (AdTarget.Text is null) return;
        AdSet(key, p => f(p.Text!));
    }
    private void AdG(string key, Action<SiteGateParam> f)
    {
        if (AdTarget.Gate is null) return;
        AdSet(key, p => f(p.Gate!));
    }
    private void AdB(string key, Action<SiteBoardParam> f)
    {
        if (AdTarget.Board is null) return;
        AdSet(key, p => f(p.Board!));
    }
    private void AdD(string key, Action<SiteDecorParam> f)
    {
        if (AdTarget.Decor is null) return;
        AdSet(key, p => f(p.Decor!));
    }

    /// <summary>
    /// A value not in the list shows as the first entry, not -1.
    /// </summary>
    private static int Idx(string[] list, string? v) => Math.Max(0, Array.IndexOf(list, v));
    /// <summary>
    /// Clamps out-of-range combo indexes to the list ends, so a stale index still picks a valid
    /// entry.
    /// </summary>
    private static string At(string[] list, int i) => list[Math.Clamp(i, 0, list.Length - 1)];
    // So sánh gần đúng, Normalize làm tròn giá trị đã lưu
    private static bool Same(double a, double b) => Math.Abs(a - b) < 1e-9;

    // ---- Chữ nổi 3D ----

    private SiteTextParam T => AdTarget.Text ?? new();
    public string AdText { get => T.Text; set { if (value != T.Text) AdT("text", p => p.Text = value ?? ""); } }
    public string AdFont { get => T.Font; set { if (!string.IsNullOrWhiteSpace(value) && value != T.Font) AdT("font", p => p.Font = value); } }
    public bool AdBold { get => T.Bold; set { if (value != T.Bold) AdT("bold", p => p.Bold = value); } }
    public bool AdItalic { get => T.Italic; set { if (value != T.Italic) AdT("italic", p => p.Italic = value); } }
    public double AdH { get => T.H; set { if (!Same(value, T.H)) AdT("h", p => p.H = value); } }
    public double AdDepth { get => T.Depth; set { if (!Same(value, T.Depth)) AdT("depth", p => p.Depth = value); } }
    public double AdBevel { get => T.Bevel; set { if (!Same(value, T.Bevel)) AdT("bevel", p => p.Bevel = value); } }
    public string AdFace { get => T.Face; set { if (value != T.Face) AdT("face", p => p.Face = value); } }
    public string AdSide { get => T.Side; set { if (value != T.Side) AdT("side", p => p.Side = value); } }
    public int AdLedModeIndex { get => Idx(SiteLedParam.Modes, T.Led.Mode); set { var m = At(SiteLedParam.Modes, value); if (m != T.Led.Mode) AdT("led", p => p.Led.Mode = m); } }
    public bool AdHasLed => T.Led.Mode != "none";
    public string AdLedColor { get => T.Led.Color; set { if (value != T.Led.Color) AdT("ledc", p => p.Led.Color = value); } }
    public double AdLedPower { get => T.Led.Power; set { if (!Same(value, T.Led.Power)) AdT("ledp", p => p.Led.Power = value); } }
    public int AdStandIndex { get => Idx(Stands, T.Stand); set { var m = At(Stands, value); if (m != T.Stand) AdT("stand", p => p.Stand = m); } }
    public double AdStandH { get => T.StandH; set { if (!Same(value, T.StandH)) AdT("standh", p => p.StandH = value); } }
    public string AdStandColor { get => T.StandColor; set { if (value != T.StandColor) AdT("standc", p => p.StandColor = value); } }

    // ---- Cổng ----

    private SiteGateParam G => AdTarget.Gate ?? new();
    public int AdGateTypeIndex { get => Idx(GateTypes, G.Type); set { var m = At(GateTypes, value); if (m != G.Type) AdG("gtype", p => p.Type = m); } }
    public bool AdIsFold => G.IsFold;
    public bool AdIsNotFold => !G.IsFold;
    public double AdGateW { get => G.W; set { if (!Same(value, G.W)) AdG("gw", p => p.W = value); } }
    public double AdGateH { get => G.H; set { if (!Same(value, G.H)) AdG("gh", p => p.H = value); } }
    public double AdPostW { get => G.PostW; set { if (!Same(value, G.PostW)) AdG("pw", p => p.PostW = value); } }

    // Cao cột: ô trả mặc định thì ghi null để cao công xét đi theo cổng, đổi ngưỡng cái + UD là vẫn theo
    public double AdPostH
    {
        get => G.PostHEff;
        // Entering exactly the automatic height stores null, so post height keeps following the
        // gate; any other value pins it.
        set { if (!Same(value, G.PostHEff)) AdG("ph", p => p.PostH = Same(value, p.PostHAuto) ? null : value); }
    }

    public string AdPostColor { get => G.PostColor; set { if (value != G.PostColor) AdG("pc", p => p.PostColor = value); } }
    public int AdLeafStyleIndex { get => Idx(LeafStyles, G.LeafStyle); set { var m = At(LeafStyles, value); if (m != G.LeafStyle) AdG("ls", p => p.LeafStyle = m); } }
    public string AdLeafColor { get => G.LeafColor; set { if (value != G.LeafColor) AdG("lc", p => p.LeafColor = value); } }
    public string AdFrameColor { get => G.FrameColor; set { if (value != G.FrameColor) AdG("fc", p => p.FrameColor = value); } }
    public int AdTopIndex { get => Idx(Tops, G.Top); set { var m = At(Tops, value); if (m != G.Top) AdG("top", p => p.Top = m); } }
    public bool AdIsSign => G.Top == "sign";
    public double AdTopH { get => G.TopH; set { if (!Same(value, G.TopH)) AdG("toph", p => p.TopH = value); } }
    public double AdTopD { get => G.TopD; set { if (!Same(value, G.TopD)) AdG("topd", p => p.TopD = value); } }
    public string AdTopColor { get => G.TopColor; set { if (value != G.TopColor) AdG("topc", p => p.TopColor = value); } }
    public string AdSignText { get => G.SignText; set { if (value != G.SignText) AdG("st", p => p.SignText = value ?? ""); } }
    public string AdSignFont { get => G.SignFont; set { if (!string.IsNullOrWhiteSpace(value) && value != G.SignFont) AdG("sf", p => p.SignFont = value); } }
    public bool AdSignBold { get => G.SignBold; set { if (value != G.SignBold) AdG("sb", p => p.SignBold = value); } }
    public string AdSignTextColor { get => G.SignTextColor; set { if (value != G.SignTextColor) AdG("stc", p => p.SignTextColor = value); } }
    public int AdSignLedModeIndex { get => Idx(SiteLedParam.Modes, G.SignLed.Mode); set { var m = At(SiteLedParam.Modes, value); if (m != G.SignLed.Mode) AdG("sled", p => p.SignLed.Mode = m); } }
    public string AdSignLedColor { get => G.SignLed.Color; set { if (value != G.SignLed.Color) AdG("sledc", p => p.SignLed.Color = value); } }

    public double AdLeaves
    {
        get => G.LeavesEff;
        set
        {
            // A non-finite input falls back to 8 leaves before rounding, so NaN or infinity never
            // reaches the model.
            var n = (int)Math.Round(double.IsFinite(value) ? value : 8);
            // Writes back the same value without touching the model so a binding that sent a
            // fractional or non-finite leaf count is pulled back to the rounded count shown.
            if (n == G.LeavesEff) { OnPropertyChanged(nameof(AdLeaves)); return; }
            AdG("leaves", p => p.Leaves = n);           // Leaves == null nghĩa là theo mặc định, lưu một lần là ghim luôn
        }
    }

    public string AdLeavesText => G.IsFold
        ? $"trái {G.FoldLeft}, phải {G.FoldRight}, mỗi cánh {F(G.LeafW)} m" : "";

    public int AdPostKindIndex { get => Idx(PostKinds, G.PostKindEff); set { var m = At(PostKinds, value); if (m != G.PostKindEff) AdG("pk", p => p.PostKind = m); } }
    public bool AdFoot { get => G.FootEff; set { if (value != G.FootEff) AdG("foot", p => p.Foot = value); } }
    public double AdFootW { get => G.FootWEff; set { if (!Same(value, G.FootWEff)) AdG("footw", p => p.FootW = value); } }
    public double AdFootH { get => G.FootHEff; set { if (!Same(value, G.FootHEff)) AdG("footh", p => p.FootH = value); } }
    public bool AdIsBand => G.LeafStyle == "band";
    public string AdStripeColor { get => G.StripeColorEff; set { if (value != G.StripeColorEff) AdG("stripe", p => p.StripeColor = value); } }
    public string AdMidColor { get => G.MidColorEff; set { if (value != G.MidColorEff) AdG("mid", p => p.MidColor = value); } }
    /// <summary>
    /// Widths under 0.05 store null instead of a tiny side panel; the getter then reports 0.
    /// </summary>
    public double AdSignSideW { get => G.SignSideW ?? 0; set { if (!Same(value, G.SignSideW ?? 0)) AdG("ssw", p => p.SignSideW = value >= 0.05 ? value : null); } }
    public bool AdHasSides => G.SignSideEff > 0;
    public string AdSignSideColor { get => G.SignSideColorEff; set { if (value != G.SignSideColorEff) AdG("ssc", p => p.SignSideColor = value); } }

    // ---- Logo ảnh trên bảng chữ của cổng (tỉ lệ và kích thước 3D theo độ phân giải file) ----

    public bool AdHasLogoL => G.LogoL != null;
    public bool AdHasLogoR => G.Logo != null;
    public string AdLogoLText => LogoText(G.LogoL, G.LogoLName, G.LogoLPx, G.LogoLPy);
    public string AdLogoRText => LogoText(G.Logo, G.LogoName, G.LogoPx, G.LogoPy);

    private static string LogoText(string? file, string? name, int? px, int? py)
        => file == null ? "Chưa có logo."
            : $"{name ?? file} ({px} x {py} điểm ảnh)"
            + (SiteDecalStore.ProjectPath(file) == null ? ". Không còn file ảnh trong dự án, chọn lại." : "");

    public void AdSetLogo(bool left, string file, string name, int px, int py)
        => AdG(left ? "logol" : "logo", p =>
        {
            if (left) { p.LogoL = file; p.LogoLName = name; p.LogoLPx = px; p.LogoLPy = py; }
            else { p.Logo = file; p.LogoName = name; p.LogoPx = px; p.LogoPy = py; }
        });

    public void AdRemoveLogo(bool left)
    {
        // Nothing to remove means no undo step.
        if (left ? G.LogoL == null : G.Logo == null) return;
        AdG(left ? "logol" : "logo", p => { if (left) p.LogoL = null; else p.Logo = null; });
    }

    // ---- Tư thế đóng, mở của cổng: kéo các cánh bằng phần trăm, đổi cánh là đổi ngay trên 3D ----

    /// <summary>Chỉ cổng cái có cánh mới đóng mở được.</summary>
    public bool AdCanGatePose => AdRow != null && G.IsFold;

    public string AdGatePoseText
    {
        get
        {
            // Without a selected placed gate there is no pose to show; a draft folding gate gets a
            // hint, other kinds an empty string.
            if (AdRow is not { } row || !G.IsFold) return G.IsFold ? "Đặt cổng vào 3D rồi chọn cổng để đóng, mở." : "";
            var es = EditingStage;
            // With a stage in edit, the leaves show the state accumulated through that stage; a
            // stage missing from the list passes -1.
            var live = es != null ? row.It.StateThrough(row.It.Stages?.IndexOf(es.S) ?? -1).Pose : row.It.Pose;
            var l = live != null && live.TryGetValue("Cánh trái", out var lv) ? lv : 0;
            var r = live != null && live.TryGetValue("Cánh phải", out var rv) ? rv : 0;
            var where = es != null ? "Ở mốc đang chọn" : "Tư thế đặt";
            return $"{where}: cánh trái mở {l.ToString("N0", Vn)}%, cánh phải mở {r.ToString("N0", Vn)}%.";
        }
    }

    /// <summary>Kéo từ đúng lúc cho phép đổi tư thế, dồn thành một bước hoàn tác. Đổi lúc đã đặt ở đâu thì ghi vào mốc đó.</summary>
    public void AdGatePose(double left, double right)
    {
        if (AdRow is not { } row || !G.IsFold) return;
        var es = EditingStage;
        // Read before the edit; a gate with no right leaves never gets a right-leaf key written.
        var hasRight = G.FoldRight > 0;
        // Undo groups are broken on both sides so one drag is exactly one step that never merges
        // with field edits before or after.
        BreakUndoGroup();
        Edit("gatepose:" + row.Id, () =>
        {
            // Writes into the stage being edited when there is one, else the placement pose;
            // either dictionary is created on first use.
            var pose = es != null ? es.S.Pose ??= new() : row.It.Pose ??= new();
            pose["Cánh trái"] = Math.Clamp(left, 0, 100);
            if (hasRight) pose["Cánh phải"] = Math.Clamp(right, 0, 100);
        });
        BreakUndoGroup();
        if (es != null)
        {
            // Only stage edits change what stage rows show, so rows refresh only then.
            foreach (var r in Stages) r.RaiseAll();
            StagePreviewChanged?.Invoke();      // mốc đang chọn mở cánh thì vùng 3D chạy luôn tới đó
        }
        // The pose rows are rebuilt after the stage preview is raised.
        RebuildPoseRows();
        OnPropertyChanged(nameof(AdGatePoseText));
    }

    // ---- Ảnh trên hàng rào (vẽ khung trên rào rồi bấm 2 góc chéo trên mặt rào trong vùng 3D) ----

    private SiteDecorParam D => AdTarget.Decor ?? new();
    public double AdDecorW { get => D.W; set { if (!Same(value, D.W)) AdD("dw", p => p.W = value); } }
    public double AdDecorH { get => D.H; set { if (!Same(value, D.H)) AdD("dh", p => p.H = value); } }
    public double AdDecorElev { get => D.Elev; set { if (!Same(value, D.Elev)) AdD("delev", p => p.Elev = value); } }
    public double AdDecorOff { get => D.Off; set { if (!Same(value, D.Off)) AdD("doff", p => p.Off = value); } }
    public double AdDecorFrameW { get => D.FrameW; set { if (!Same(value, D.FrameW)) AdD("dfw", p => p.FrameW = value); } }
    public string AdDecorFrameColor { get => D.FrameColor; set { if (value != D.FrameColor) AdD("dfc", p => p.FrameColor = value); } }
    public int AdDecorFitIndex { get => Idx(SiteDecorParam.Fits, D.Fit); set { var m = At(SiteDecorParam.Fits, value); if (m != D.Fit) AdD("dfit", p => p.Fit = m); } }
    public string AdDecorBg { get => D.Bg; set { if (value != D.Bg) AdD("dbg", p => p.Bg = value); } }
    public bool AdDecorHasImg => D.HasImg;
    public bool AdDecorHasCam => D.Cam != null;
    public SiteDecorCam? AdDecorCam => D.Cam;
    public double AdDecorAspect => D.Aspect;
    public string AdDecorImgText
    {
        get
        {
            var d = D;
            if (!d.HasImg) return "Chưa có ảnh. Chọn ảnh phối cảnh (render, JPG, PNG) hoặc chụp từ 1 góc nhìn của Sets > Camera.";
            var s = $"{d.ImgName ?? d.Img} ({d.ImgPx} x {d.ImgPy} điểm ảnh)";
            if (d.Dpi is { } dpi) s += ", in khoảng " + dpi.ToString("N0", Vn) + " dpi";
            if (SiteDecalStore.ProjectPath(d.Img) == null) s += ". Không còn file ảnh trong dự án, chọn lại";
            return s + ".";
        }
    }

    public void AdSetDecorImage(string file, string name, int px, int py, SiteDecorCam? cam)
        => AdD("dimg", p => { p.Img = file; p.ImgName = name; p.ImgPx = px; p.ImgPy = py; p.Cam = cam; });

    public void AdRemoveDecorImage()
    {
        // Removing the image also drops its camera source, so a stale camera isn't kept without an
        // image.
        if (D.HasImg) AdD("dimg", p => { p.Img = null; p.Cam = null; });
    }

    // Đèn cột song song đèn pha trên cổng, mẫu Cột đèn ở tab Cây để lại được thì tiếp tục dùng
    public bool AdDecorLights { get => D.Lights; set { if (value != D.Lights) AdD("dlights", p => p.Lights = value); } }

    public double AdDecorLampN
    {
        // With lights off the lamp count reads 0; otherwise the pinned count, or the automatic one
        // when not pinned.
        get => D.Lights ? D.LampN ?? D.LampAuto : 0;
        set
        {
            // Values below 0.5, NaN and infinity all clear the pin instead of storing zero or a
            // bad count.
            int? n = double.IsFinite(value) && value >= 0.5 ? (int)Math.Round(value) : null;
            // A count equal to the automatic one is stored as null, so later changes to the
            // automatic count are still followed.
            if (n is { } v && v == D.LampAuto) n = null;          // trùng mặc định thì bỏ ghim, tự bám theo khẩu độ sau này
            // When the requested count already matches what is stored, nothing enters undo
            // history; the getter is re-raised so the field drops the typed text and shows the
            // effective lamp count again.
            if (n == D.LampN) { OnPropertyChanged(nameof(AdDecorLampN)); return; }
            AdD("dlampn", p => p.LampN = n);
        }
    }
}
