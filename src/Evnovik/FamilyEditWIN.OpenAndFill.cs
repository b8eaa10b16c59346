/*
 * Opens a family-library editor window from a project library entry, a file on disk or a template,
 * and keeps its controls in step with a FamilyEditDoc model. The constructor subscribes to the
 * document's Changed event, so every model edit re-runs Fill, which rewrites the fields, lists and
 * grids. Fill does this while _filling is set, so the selection, click and commit handlers ignore
 * the changes it makes. User edits flow the other way: text boxes commit on focus loss or Enter,
 * and combo boxes, check boxes and grid cells call document setters. Each setter returns an error
 * string or null, and Run turns that into a status message. After the synchronous refill, Fill
 * queues the preview redraw, thumbnails and auto-check to run later on the dispatcher.
 */
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using GalvoFen.Panels;
using GalvoFen.Types;
#nullable enable

namespace GalvoFen.Evnovik;

/// <summary>Cửa sổ soạn thư viện gia đình.</summary>
public partial class FamilyEditWIN : Window
{
    private string _selKind = "";
    // Chiều cao dải bảng
    private double _tablesHeight = 300;
    private List<FamilyEditFlexTarget> _flexTargets = new();
    private readonly List<string> _flexBad = new();
    // Ảnh nhỏ theo tên loại
    private readonly Dictionary<string, ImageSource?> _thumbByName = new(StringComparer.Ordinal);
    /// <summary>
    /// Starts as "plan" but the constructor replaces it with the document's section view.
    /// </summary>
    private string _view = "plan";
    private int _selVert = -1;
    private int _selLineVert = -1;
    /// <summary>
    /// Name of the selected type; empty when the document has no types, and Fill moves it to a
    /// valid name whenever the current one disappears.
    /// </summary>
    private string _type = "";

    /// <summary>Thông báo trạng thái gần nhất.</summary>
    public string LastStatus { get; private set; } = "";

    public FamilyEditWIN(FamilyEditDoc doc)
    {
        InitializeComponent();
        _doc = doc;
        // Subscribing here means every later document change rebuilds the whole window through
        // Fill.
        _doc.Changed += OnDocChanged;
        _view = _doc.SectionView();
        FitToScreen();
        InitCanvas();
        InitViews();
        // Fill runs after the canvas and views are set up, because it ends by queueing a preview
        // redraw.
        Fill();
        // The first matching case wins: a project library being edited, then a read-only system
        // file, then an opened file, otherwise a new unsaved library.
        Status(_doc.FromFamily != null ? "Đang sửa thư viện của dự án. Lưu ra tệp hoặc Nạp vào dự án để dùng bản mới."
            : IsSystemFile ? "Thư viện hệ thống (chỉ đọc): Lưu thì chọn thư mục khác cho bản sửa."
            : _doc.FilePath != null ? "Mở từ tệp." : "Thư viện mới: chưa lưu ra tệp.", false);
    }

    /// <summary>Mở trình soạn cho một thư viện trong thư viện dự án.</summary>
    public static FamilyEditWIN? ShowForLibrary(Window owner, string familyId)
    {
        // An unknown id gives null and no window is opened.
        var fam = EvnovikLibrary.Instance.Get(familyId);
        return fam == null ? null : ShowDoc(owner, FamilyEditDoc.FromLibrary(fam));
    }

    /// <summary>Mở trình soạn cho một thư viện trên ổ (chưa có thì chọn tệp).
    /// Lỗi đọc tệp thì báo, không đưa trình soạn rỗng.</summary>
    public static FamilyEditWIN? ShowForFile(Window? owner, string? path = null)
    {
        // With no path the user picks a file; cancelling returns null without creating a window.
        if (path == null)
        {
            var dlg = new OpenFileDialog
            {
                Title = "Mở thư viện để soạn",
                Filter = "Thư viện GalvoFen (*.evnovik)|*.evnovik",
                Multiselect = false,
            };
            // ShowDialog returns a nullable bool, and GetValueOrDefault treats a dialog closed
            // without a result as a cancel.
            if (!(owner != null ? dlg.ShowDialog(owner) : dlg.ShowDialog()).GetValueOrDefault()) return null;
            path = dlg.FileName;
        }
        // Both the file read and the window construction sit inside the try, so a bad file shows a
        // message box instead of an empty editor.
        try { return ShowDoc(owner, FamilyEditDoc.Open(path)); }
        catch (Exception ex)
        {
            BTMessage.Show(owner, ex.Message, "Soạn thư viện", MessageButtons.OK, MessageInfo.Warning, MessageResult.None);
            return null;
        }
    }

    /// <summary>Thư viện mới từ mẫu.</summary>
    public static FamilyEditWIN? ShowNew(Window? owner, string templateId)
    {
        try
        {
            // This status replaces the one set by the constructor; the template's name falls back
            // to its id when the lookup finds nothing.
            var w = ShowDoc(owner, FamilyEditDoc.NewFromTemplate(templateId, null));
            w.Status($"Thư viện mới từ mẫu {EvnovikTemplates.Get(templateId)?.Name ?? templateId}: sửa tham số, mặt, khối rồi "
                   + "Lưu ra tệp hoặc Nạp vào dự án.", false);
            return w;
        }
        catch (Exception ex)
        {
            BTMessage.Show(owner, ex.Message, "Thư viện mới", MessageButtons.OK, MessageInfo.Warning, MessageResult.None);
            return null;
        }
    }

    /// <summary>
    /// Shows the window modelessly and returns at once; an owner is attached only when it is
    /// visible, otherwise the window is centred on the screen.
    /// </summary>
    private static FamilyEditWIN ShowDoc(Window? owner, FamilyEditDoc doc)
    {
        var w = new FamilyEditWIN(doc);
        if (owner != null && owner.IsVisible) w.Owner = owner;
        else w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        w.Show();
        return w;
    }

    private void OnDocChanged() => Fill();

    // ===================== DỮ LIỆU LÊN MÀN HÌNH =====================

    /// <summary>Điền lại mọi ô từ mô hình; ô đang gõ không bị ghi đè.</summary>
    private void Fill()
    {
        // Declared outside the try so the item list is still available for thumbnail queueing
        // after _filling is cleared.
        List<FamilyEditTypeItem>? items = null;
        // While _filling is true the selection and commit handlers return early; the finally block
        // clears the flag even if a fill step throws.
        _filling = true;
        try
        {
            TxtTitle.Text = $"Soạn thư viện: {_doc.Name}{(_doc.Dirty ? " *" : "")}";
            Title = TxtTitle.Text;
            // Boxes with keyboard focus are skipped so that a refill triggered mid-typing does not
            // wipe the user's text.
            if (!TxtName.IsKeyboardFocusWithin) TxtName.Text = _doc.Name; // không chạm vào ô đang gõ
            if (!TxtDesc.IsKeyboardFocusWithin) TxtDesc.Text = _doc.Desc;
            if (!TxtAuthor.IsKeyboardFocusWithin) TxtAuthor.Text = _doc.Author;
            FillJoinMat();
            FillMatBy();
            FillCore();
            FillNaming();

            var tpl = EvnovikTemplates.Get(_doc.TemplateId);
            // Only the first eight characters of the id are shown; a shorter id is shown whole.
            TxtTpl.Text = $"{tpl?.Name ?? _doc.TemplateId} ({_doc.TemplateId}, bản {_doc.TemplateVersion}), " +
                          $"đơn vị {_doc.LenUnit}, {(_doc.AngUnit == "deg" ? "độ" : _doc.AngUnit)}; " +
                          $"mã {(_doc.Id.Length >= 8 ? _doc.Id[..8] : _doc.Id)}, bản {_doc.Rev}";
            TxtFile.Text = _doc.FilePath != null ? _doc.FilePath + (IsSystemFile ? " (thư viện hệ thống, chỉ đọc)" : "")
                         : _doc.FromFamily != null ? "Thư viện của dự án (chưa lưu ra tệp)" : "Chưa lưu ra tệp";
            TxtFile.ToolTip = TxtFile.Text;

            var types = _doc.TypeNames;
            // Keeps the current type if it still exists, otherwise uses the default type, then the
            // first type, then an empty string. For example, if the selected type was just
            // deleted, the selection falls back to the default type.
            if (!types.Contains(_type)) _type = types.Contains(_doc.DefaultType) ? _doc.DefaultType : types.FirstOrDefault() ?? "";
            var defType = _doc.DefaultType;
            // Thumbnails come from the cache; types without an entry get null until QueueThumbs
            // produces them.
            items = types.Select(n => new FamilyEditTypeItem(n, n == defType)
            {
                Doc = _doc,
                Thumb = _thumbByName.TryGetValue(n, out var t) ? t : null,
            }).ToList();
            LstTypes.ItemsSource = items;
            LstTypes.SelectedItem = items.FirstOrDefault(i => i.Name == _type);
            TxtTypesHead.Text = $"Loại ({types.Count})";

            FillParams();
            var rules = _doc.Rules;
            // Each rule row remembers its position, and CommitRule passes that index to SetRule.
            GridRules.ItemsSource = rules.Select((r, i) => new FamilyEditRuleRow(i, r, (row, f, s) => CommitRule(row, f, s))).ToList();
            FillGeo();
            FixSelection();
            ShowProps();
            BtnUndo.IsEnabled = _doc.CanUndo;
            BtnRedo.IsEnabled = _doc.CanRedo;
            FillIssues();
        }
        finally { _filling = false; }

        // Background priority defers the preview until pending layout and input are handled, and
        // it runs after _filling has already been reset.
        Dispatcher.BeginInvoke(new Action(DrawPreview), DispatcherPriority.Background);
        if (items != null) QueueThumbs(items);
        QueueAutoCheck();
    }

    /// <summary>Tham số: giá trị theo loại đang chọn; thông báo của bước tính (mẫu thiếu tham số,
    /// công thức sai kiểu) hiện ở tiêu đề bảng.</summary>
    private void FillParams()
    {
        // When the family cannot be built, computed values stay blank and no evaluation notes are
        // produced.
        var fam = _doc.TryFamily();
        Dictionary<string, object?>? comp = null;
        var notes = new List<string>();
        if (fam != null && _type.Length > 0)
        {
            try
            {
                var ft = fam.FileTypes.FirstOrDefault(x => x.Name == _type);
                if (ft != null)
                {
                    // Evaluates the definition with the selected type's values; each issue becomes
                    // a note prefixed as an error or a remark.
                    var c = fam.Def.Evaluate(fam.FileTypeValues(ft));
                    comp = c.Values.ToDictionary(kv => kv.Key, kv => (object?)kv.Value, StringComparer.Ordinal);
                    notes.AddRange(c.Issues.Select(i => (i.IsError ? "Lỗi: " : "Lưu ý: ") + i.Message));
                }
            }
            catch (Exception ex) { notes.Add("Lỗi: " + ex.Message); }
        }
        var rows = new List<FamilyEditParamRow>();
        foreach (var p in _doc.Params)
        {
            string val; string valTip;
            if (p.IsComputed)
            {
                var pd = fam?.Def.Params.FirstOrDefault(x => x.Key == p.Key);
                // A computed value is shown only when evaluation produced a non-null value and the
                // definition for the key exists; otherwise the cell is blank.
                val = comp != null && comp.TryGetValue(p.Key, out var v) && v != null && pd != null ? ShowProject(pd, v) : "";
                valTip = $"Tính bằng công thức (theo loại {_type})";
            }
            else if (p.IsType)
            {
                // Type parameters show the selected type's value, and instance parameters show
                // their placement default.
                val = FamilyEditDoc.Text(_doc.TypeValue(_type, p.Key));
                valTip = $"Giá trị của loại {_type} ({Unit(p.Data)})";
            }
            else
            {
                val = FamilyEditDoc.Text(p.Default);
                valTip = $"Theo đối tượng: giá trị mặc định khi đặt ({Unit(p.Data)})";
            }
            rows.Add(new FamilyEditParamRow(p, val, valTip, (row, f, s) => CommitParam(row, f, s)));
        }
        // Replacing ItemsSource drops the selection, so the selected key is saved first and its
        // row is re-selected in the new list.
        var key = (GridParams.SelectedItem as FamilyEditParamRow)?.Key;
        GridParams.ItemsSource = rows;
        if (key != null) GridParams.SelectedItem = rows.FirstOrDefault(r => r.Key == key);
        // The flex list shares the same row objects as the parameter grid.
        LstFlex.ItemsSource = rows;
        TxtFlexHead.Text = _type.Length > 0 ? "giá trị của loại " + _type : "";
        TxtFlexHead.ToolTip = notes.Count > 0 ? string.Join("\n", notes) : null;
        // The header shows only the first note; the tooltip lists all of them.
        TxtParamsHead.Text = "Tham số" + (_type.Length > 0 ? $" (giá trị của loại {_type})" : "") + (notes.Count > 0 ? ": " + notes[0] : "");
        TxtParamsHead.ToolTip = notes.Count > 0 ? string.Join("\n", notes) : null;
    }

    /// <summary>
    /// Any data kind not listed falls through to the generic number label.
    /// </summary>
    private string Unit(string data) => data switch
    {
        "length" => _doc.LenUnit,
        "angle" => _doc.AngUnit == "deg" ? "độ" : _doc.AngUnit,
        "bool" => "Có hoặc Không",
        "text" or "material" => "chữ",
        _ => "số"
    };

    /// <summary>Giá trị tính được, nhân theo thang của tham số để hiện.</summary>
    private static string ShowProject(GalvoFen.Types.ParamDef p, object v)
    {
        // Doubles are multiplied by the parameter's scale, rounded to four decimals and shown
        // without trailing zeros; for example, 0.25 with scale 1000 shows "250".
        if (v is double d) return Math.Round(d * p.Scale, 4).ToString("0.####", FamilyEditWIN.Vn);
        if (v is bool b) return b ? "Có" : "Không";
        return v.ToString() ?? "";
    }

    /// <summary>Danh sách kết quả kiểm tra; báo khi thư viện đã sửa sau lần kiểm.</summary>
    private void FillIssues()
    {
        FillSteps();
        // Results are stale when a check exists but the content signature has changed since it
        // ran.
        var stale = _issues != null && _issuesSig != _doc.ContentSig();
        var prepErr = _doc.PrepareError();
        var items = new List<FamilyEditIssueRow>();
        // The read error row is added only when there is no check yet or the check is stale,
        // because a fresh check already reflects the current content.
        if (prepErr != null && (_issues == null || stale))
            items.Add(new FamilyEditIssueRow("Lỗi (đọc thư viện): " + prepErr, ErrBrush, ""));
        // Before any check, the list appears only if there is a read error, and the dot shows
        // error or idle.
        if (_issues == null)
        {
            TxtIssuesHead.Text = prepErr != null ? "Kiểm tra: thư viện đang có lỗi" : "Kiểm tra (chưa chạy)";
            LstIssues.ItemsSource = items.Count > 0 ? items : null;
            ShowIssues(items.Count > 0, prepErr != null ? ErrBrush : IdleBrush);
            return;
        }
        // Every issue that is not an error counts as a warning.
        int errs = _issues.Count(i => i.IsError), warns = _issues.Count - errs;
        TxtIssuesHead.Text = (errs == 0 && warns == 0 ? "Kiểm tra: đạt" : $"Kiểm tra: {errs} lỗi, {warns} lưu ý")
                           + (stale ? " (đã sửa sau lần kiểm)" : "");
        TxtIssuesHead.ToolTip = stale ? "Đã sửa thư viện sau lần kiểm này: bấm Kiểm tra để kiểm lại" : null;
        // An empty result produces a single green pass row.
        if (_issues.Count == 0)
            items.Add(new FamilyEditIssueRow("Đạt: đọc được thư viện, mọi loại qua quy tắc và dựng được hình.", Brushes.SeaGreen, ""));
        items.AddRange(_issues.Select(i => new FamilyEditIssueRow(
            (i.IsError ? "Lỗi" : "Lưu ý") + (i.Type.Length > 0 ? $" (loại {i.Type})" : "") + ": " + i.Message,
            i.IsError ? ErrBrush : Brushes.DarkOrange, i.Type)));
        LstIssues.ItemsSource = items;
        // Passing means no issues and only the pass row, that is, no read-error row; in that case
        // the list is hidden.
        var passed = _issues.Count == 0 && items.Count == 1;
        // The dot colour follows a fixed order: error when there are errors or a read error, then
        // idle when stale, then warning, otherwise ok.
        ShowIssues(!passed, errs > 0 || prepErr != null ? ErrBrush : stale ? IdleBrush : warns > 0 ? WarnBrush : OkBrush);
    }

    // Dấu khối kiểm tra và có hiện danh sách hay không.
    private void ShowIssues(bool list, Brush dot)
    {
        DotIssues.Fill = dot;
        LstIssues.Visibility = list ? Visibility.Visible : Visibility.Collapsed;
    }

    // ===================== VẼ =====================

    private void DrawPreview() => RefreshCanvas();

    // ===================== Ô VĂN BẢN =====================

    /// <summary>Chạy bước nghiệp vụ, báo lỗi lên thanh trạng thái.</summary>
    /// <param name="err">Không thành công: thông báo lỗi; thành công: null.</param>
    /// <param name="okText">Thông báo thành công, không bắt buộc.</param>
    /// <returns>true nếu thành công.</returns>
    private bool Run(string? err, string okText = "")
    {
        // Document setters return null on success and a message on failure.
        if (err != null)
        {
            Status(err, true);
            return false;
        }
        if (okText.Length > 0) Status(okText, false);
        return true;
    }

    private void CommitParam(FamilyEditParamRow row, string field, string value)
    {
        if (_filling) return;
        // The type is captured now because _type may change before the deferred call runs.
        var type = _type;
        // BeginInvoke runs the edit after the current grid callback returns, so the document
        // change and its refill happen outside that callback.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // On failure the parameters are refilled so the rejected cell shows the model value
            // again.
            if (!Run(EditParam(type, row.Key, row.IsComputed, row.By, field, value))) FillParams();
        }));
    }

    public string? EditParam(string type, string key, bool computed, string by, string field, string value)
    {
        // Value edits on computed parameters are ignored and reported as success; other value
        // edits go to the given type; every other field edits the parameter definition.
        if (field == "value") return computed ? null : _doc.SetValueFor(type, key, value);
        return _doc.SetParam(key, field, value);
    }

    private void CommitRule(FamilyEditRuleRow row, string field, string value)
    {
        if (_filling) return;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!Run(_doc.SetRule(row.Index, field, value))) Fill();
        }));
    }

    private void TxtName_LostFocus(object sender, RoutedEventArgs e)
    {
        // The trimmed text is compared so that an unchanged name is not committed; the setter
        // receives the raw text.
        if (!_filling && TxtName.Text.Trim() != _doc.Name) Run(_doc.SetName(TxtName.Text));
    }

    private void TxtDesc_LostFocus(object sender, RoutedEventArgs e)
    {
        if (!_filling && TxtDesc.Text.Trim() != _doc.Desc) Run(_doc.SetDesc(TxtDesc.Text));
    }

    private void TxtAuthor_LostFocus(object sender, RoutedEventArgs e)
    {
        if (!_filling && TxtAuthor.Text.Trim() != _doc.Author) Run(_doc.SetAuthor(TxtAuthor.Text));
    }

    private void FillCore()
    {
        var has = _doc.HasCoreChoice;
        LblCore.Visibility = CbCore.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
        if (!has) return;
        // The first option has an empty key, meaning no core with the thickness edited directly.
        var opts = new List<FamilyEditOpt> { new FamilyEditOpt("", "Không có (bề dày sửa trực tiếp)") };
        opts.AddRange(_doc.CoreChoices.Select(p => new FamilyEditOpt(p.Key, p.Key + ": " + p.Name)));
        CbCore.ItemsSource = opts;
        var guess = _doc.CoreGuess();
        // With no core set, a guess is used only when exactly one candidate was found.
        var core = _doc.Core ?? (guess.Count == 1 ? guess[0] : null);
        CbCore.SelectedValue = core;
        // When neither a set core nor a single guess exists, the selection is cleared explicitly.
        if (core == null) CbCore.SelectedIndex = -1;
    }

    private void CbCore_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The empty "none" key is still a string, so choosing it passes this guard unless it
        // already matches.
        if (_filling || CbCore.SelectedValue is not string key || key == _doc.Core) return;
        if (!Run(_doc.SetCore(key))) Fill();
    }

    private void FillJoinMat()
    {
        var def = _doc.TemplateJoinMat;
        CbJoinMat.ItemsSource = FamilyEditDoc.JoinMats
            .Select(k => new FamilyEditOpt(k, FamilyEditDoc.JoinMatNames[k] + (k == def ? " (mặc định)" : "")))
            .ToList();
        CbJoinMat.SelectedValue = _doc.JoinMat;
        var joins = _doc.TemplateJoins;
        CbJoinMat.IsEnabled = joins;
        // The note depends on whether the template joins at all and then on the chosen join
        // material.
        TxtJoinNote.Text = !joins ? "Mẫu này không nối giao với cấu kiện khác"
            : _doc.JoinMat == "masonry" ? "Bị cấu kiện bê tông trừ chỗ chồng (khối lượng xây trừ cột, dầm, sàn)"
            : _doc.JoinMat == "other" ? "Không nối: không trừ, không bị trừ"
            : "Nối theo bảng ưu tiên: Móng, Vách, Cột, Dầm, Sàn";
    }

    private void CbJoinMat_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_filling || CbJoinMat.SelectedValue is not string key || key == _doc.JoinMat) return;
        Run(_doc.SetJoinMat(key));
    }

    private void FillMatBy()
    {
        var has = _doc.HasMaterialChoice;
        LblMatBy.Visibility = CbMatBy.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
        if (!has) return;
        CbMatBy.ItemsSource = new List<FamilyEditOpt>
        {
            new FamilyEditOpt("type", "Theo loại (mặc định)"),
            new FamilyEditOpt("instance", "Theo đối tượng"),
        };
        CbMatBy.SelectedValue = _doc.MaterialBy;
    }

    private void CbMatBy_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_filling || CbMatBy.SelectedValue is not string key || key == _doc.MaterialBy) return;
        if (!Run(_doc.SetMaterialBy(key))) Fill();
    }

    private void TxtCommit_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Enter commits through the same handler as focus loss; naming boxes are recognised by a
        // Uid that is one of the naming fields.
        if (sender == TxtName) TxtName_LostFocus(sender, e);
        else if (sender == TxtDesc) TxtDesc_LostFocus(sender, e);
        else if (sender == TxtAuthor) TxtAuthor_LostFocus(sender, e);
        else if (sender is TextBox box && EvnovikNaming.Fields.Contains(box.Uid)) TxtNm_LostFocus(sender, e);
        // Enter is marked handled for every sender, including boxes that matched no branch.
        e.Handled = true;
    }

    /// <summary>
    /// Builds a new array on each access.
    /// </summary>
    private TextBox[] NamingBoxes => new[] { TxtNmIdc, TxtNmOrigin, TxtNmMat, TxtNmSub };

    private void FillNaming()
    {
        var mode = _doc.LoadBearingMode;
        // Only the "choice" mode shows the editable check box; the other modes show fixed text.
        CkLoadBearing.Visibility = mode == "choice" ? Visibility.Visible : Visibility.Collapsed;
        TxtLoadBearing.Visibility = mode == "choice" ? Visibility.Collapsed : Visibility.Visible;
        CkLoadBearing.IsChecked = _doc.LoadBearing;
        TxtLoadBearing.Text = mode == "yes" ? "Có (theo mẫu)" : mode == "no" ? "Không (theo mẫu)" : "Mẫu không khai";
        foreach (var box in NamingBoxes)
            if (!box.IsKeyboardFocusWithin) box.Text = _doc.Naming(box.Uid);
        var code = _doc.NameCode;
        TxtNmCode.Text = code.Length > 0 ? code : "(mẫu không khai)";
        var suggested = _doc.SuggestedName;
        TxtNmName.Text = suggested;
        TxtNmName.ToolTip = suggested.Length > 0 ? suggested : null;
        // Apply is enabled only when a suggested name exists and differs from the current name.
        BtnNmApply.IsEnabled = suggested.Length > 0 && suggested != _doc.Name;
        var issues = _doc.NameIssues;
        // Naming problems replace the note in the warning colour and end the method early.
        if (issues.Count > 0)
        {
            TxtNmNote.Text = "Tên thư viện chưa theo QĐ 348: " + string.Join("; ", issues) + ".";
            TxtNmNote.Foreground = WarnBrush;
            return;
        }
        TxtNmNote.Text = suggested == _doc.Name
            ? "Tên đổi theo khi sửa các trường."
            : "Tên đang đặt tay, sửa trường không đổi tên (bấm Đặt tên để lấy tên ghép).";
        // Clearing the local value restores the styled foreground after a warning.
        TxtNmNote.ClearValue(TextBlock.ForegroundProperty);
    }

    private void CkLoadBearing_Click(object sender, RoutedEventArgs e)
    {
        if (_filling) return;
        if (!Run(_doc.SetLoadBearing(CkLoadBearing.IsChecked.GetValueOrDefault()))) Fill();
    }

    private void TxtNm_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_filling || sender is not TextBox box || !EvnovikNaming.Fields.Contains(box.Uid)) return;
        var field = box.Uid;
        // Trimmed text equal to the stored field means no change, so nothing is committed.
        if (box.Text.Trim() == _doc.Naming(field)) return;
        Run(_doc.SetNaming(field, box.Text));
        // The box is rewritten from the document so that it shows what was actually stored,
        // whether the edit was accepted or rejected.
        box.Text = _doc.Naming(field);
    }

    private void BtnNmMat_Click(object sender, RoutedEventArgs e)
    {
        // The menu is rebuilt on every click, and the current material appears in semi-bold.
        var menu = new ContextMenu { PlacementTarget = BtnNmMat, Placement = PlacementMode.Bottom };
        foreach (var (code, name) in EvnovikNaming.Materials)
        {
            var item = new MenuItem
            {
                Header = code + "  (" + name + ")",
                FontWeight = code == _doc.Naming("mat") ? FontWeights.SemiBold : FontWeights.Normal,
            };
            // Each item captures its own code from the loop's deconstructed variable.
            item.Click += (_, _) => Run(_doc.SetNaming("mat", code));
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    private void BtnNmApply_Click(object sender, RoutedEventArgs e)
    {
        // ApplyNaming is evaluated before the message string, so the message uses the suggested
        // name after the call.
        Run(_doc.ApplyNaming(), "Đã đặt tên " + _doc.SuggestedName + ".");
    }

    private void CellBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || sender is not TextBox box) return;
        // Enter pushes the cell text to its binding source immediately instead of waiting for
        // focus loss.
        box.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        e.Handled = true;
    }

    private static string? Ask(Window owner, string title, string label, string init)
    {
        var dlg = new SimpleTextInputDialog(title, label, init) { Owner = owner };
        if (!dlg.ShowDialog().GetValueOrDefault()) return null;
        // Returns null on cancel; otherwise it returns trimmed text, with a null input treated as
        // empty.
        return (dlg.InputText ?? "").Trim();
    }

    private void LstTypes_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selections made by Fill are ignored through _filling.
        if (_filling || LstTypes.SelectedItem is not FamilyEditTypeItem item) return;
        _type = item.Name;
        // Only the type-dependent parts are refilled, with _filling set so that controls
        // repopulated here do not trigger their handlers.
        _filling = true;
        try
        {
            FillParams();
            FillGeo();
            ShowProps();
        }
        finally { _filling = false; }
        // The preview is drawn at once here rather than queued as in Fill.
        DrawPreview();
    }
}
