using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GalvoFen.Evnovik;
using GalvoFen.ViewProps;

namespace GalvoFen.Types;

/// <summary>
/// Cửa sổ Thuộc tính loại: chọn, nhân bản, đổi tên, xoá loại của một họ; sửa thông số theo nhóm.
/// Mỗi lần đổi hoặc chọn loại, vẽ lại hàng thông số của loại đó. Mỗi lần sửa một thông số thì tính
/// lại và kiểm tra, nên các thông số liên quan đổi theo. Bấm OK nếu không còn lỗi thì ghi và đóng;
/// Áp dụng thì ghi mà giữ cửa sổ mở, để nhập tiếp loại khác. Huỷ bỏ mọi thay đổi chưa ghi.
/// </summary>
public partial class TypePropertiesWIN : Window
{
    readonly FamilyDef _f;
    List<TypeDef> _work = new List<TypeDef>();     // bản sửa của loại trong dự án, đã sao chụp
    TypeDef? _cur;
    readonly Dictionary<string, ViewPropRow> _rows = new Dictionary<string, ViewPropRow>(StringComparer.Ordinal);
    readonly List<ViewPropRow> _infoRows = new List<ViewPropRow>();
    readonly Dictionary<string, ViewPropRow> _calcRows = new Dictionary<string, ViewPropRow>(StringComparer.Ordinal);
    readonly Dictionary<string, ViewPropRow> _roRows = new Dictionary<string, ViewPropRow>(StringComparer.Ordinal);
    bool _dirty;
    bool _filling;
    static readonly HashSet<string> Collapsed = new HashSet<string>(StringComparer.Ordinal);
    static bool _previewOn = true;   // nhớ theo phiên chạy để lần sau cửa sổ như lần trước

    public TypePropertiesWIN(FamilyDef f, string? typeId, string? assignNote)
    {
        InitializeComponent();
        _f = f;
        _previewNote = TxtPreview.Text;
        TxtFamily.Text = f.Name + " (" + f.Group.ToLowerInvariant() + ")";
        if (!string.IsNullOrWhiteSpace(assignNote))
        {
            TxtAssign.Text = assignNote;
            TxtAssign.Visibility = Visibility.Visible;
        }
        ApplyPreviewOn();
        Reload(typeId);
    }

    /// <summary>Kết quả: id loại sau khi OK (dùng khi vừa mở từ gói để gắn). Null nếu vào từ
    /// lưới: loại đang chọn trên lưới tự bắt theo vì ghi gọi sự kiện đổi dữ liệu.</summary>
    public string? ResultTypeId { get; private set; }

    public static string? ShowFor(Window? owner, string family, string? typeId, string? assignNote = null)
    {
        var f = RetainingFamilies.Get(family);
        if (f == null) return null;
        if (!TypeService.Instance.HasProject)
        {
            BTMessage.Show(owner, "Chưa mở dự án. Mở hoặc tạo dự án trước.", "Thuộc tính loại",
                MessageButtons.OK, MessageInfo.Information);
            return null;
        }
        var w = new TypePropertiesWIN(f, typeId, assignNote);
        if (owner != null && owner.IsVisible) w.Owner = owner;
        else w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        return w.ShowDialog() == true ? w.ResultTypeId : null;
    }

    // ---------- đổ dữ liệu ----------

    void Reload(string? selectId)
    {
        _work = TypeService.Instance.Of(_f.Id).Select(t => t.Clone()).ToList();
        _dirty = false;
        _errs.Clear();
        FillTypes(selectId);
    }

    void FillTypes(string? selectId)
    {
        _filling = true;
        try
        {
            var list = TypeCore.Sorted(_work, _f.Id);
            CbbType.ItemsSource = list;
            _cur = list.FirstOrDefault(t => t.Id == selectId)
                ?? list.FirstOrDefault(t => t.Id == _f.DefaultTypeId)
                ?? list.FirstOrDefault();
            CbbType.SelectedItem = _cur;
        }
        finally { _filling = false; }
        BuildRows();
    }

    void CbbType_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_filling) return;
        _cur = CbbType.SelectedItem as TypeDef;
        BuildRows();
    }

    /// <summary>Nhóm thông số đóng mở được; nhóm nào đã đóng thì nhớ theo phiên chạy.</summary>
    StackPanel Group(string name)
    {
        var body = new StackPanel();
        var ex = new Expander
        {
            Header = new TextBlock
            {
                Text = name,
                Style = (Style?)(TryFindResource("PnlGroupText") ?? FindResource("BeltarixTextBlockGrayLeft")),
            },
            Content = body,
            IsExpanded = !Collapsed.Contains(name),
            Margin = new Thickness(0, 0, 0, 2),
        };
        if (TryFindResource("PnlGroupExpander") is Style gx) ex.Style = gx;
        ex.Expanded += (_, _) => Collapsed.Remove(name);
        ex.Collapsed += (_, _) => Collapsed.Add(name);
        PanelParams.Children.Add(ex);
        return body;
    }

    // ---------- vẽ hàng ----------

    void BuildRows()
    {
        _filling = true;
        try
        {
            PanelParams.Children.Clear();
            _rows.Clear();
            _infoRows.Clear();
            _calcRows.Clear();
            _roRows.Clear();
            var t = _cur;
            BtnRestore.Visibility = t?.IsSystem == true ? Visibility.Visible : Visibility.Collapsed;
            if (t == null)
            {
                TxtUses.Text = "";
                ImgPreview.Source = null;
                ShowIssues(null);
                return;
            }

            // Every row state comes from the canonical values, not the raw stored ones, so rows
            // built here match what RefreshRows shows after an edit.
            var canon = _f.Canon(t.Values);
            // Để biết hàng nào mờ đi và giá trị của các thông số tính.
            var calc = _f.Evaluate(canon);

            string? curGroup = null;
            StackPanel? bodyNow = null;
            foreach (var def in _f.TypeParams)
            {
                // A new Expander starts whenever the group name changes, so TypeParams must list
                // each group's parameters together. Otherwise the same group heading appears more
                // than once.
                if (def.Group != curGroup || bodyNow == null)
                {
                    curGroup = def.Group;
                    bodyNow = Group(curGroup);
                }

                // Thông số tính từ thông số khác: chỉ đọc, chú thích có công thức, luôn mờ.
                if (def.IsComputed)
                {
                    var crow = ViewPropRow.Info("", def.Key, "ƒ " + def.Name, CalcText(def, calc), CalcTip(def));
                    crow.Disabled = !calc.IsRelevant(def.Key);
                    _calcRows[def.Key] = crow;
                    var crowUi = PropRowUI.MakeRow(this, crow, () => true, (_, _) => Task.CompletedTask);
                    crowUi.Opacity = 0.8;
                    crowUi.ToolTip = crow.Tip;
                    bodyNow.Children.Add(crowUi);
                    continue;
                }

                if (def.ReadOnly)
                {
                    var ro = ViewPropRow.Info("", "", def.Name, ReadOnlyText(def, canon), def.Tip);
                    _roRows[def.Key] = ro;
                    var roRow = PropRowUI.MakeRow(this, ro, () => true, (_, _) => Task.CompletedTask);
                    if (def.Tip.Length > 0) roRow.ToolTip = def.Tip;
                    bodyNow.Children.Add(roRow);
                    continue;
                }

                var row = MakeRow(def, canon);
                // A row is dimmed if either its own rule or the evaluation marks it irrelevant.
                // RefreshRows applies the same two tests, so the dimming stays the same after each
                // edit.
                row.Disabled = !def.Relevant(canon) || !calc.IsRelevant(def.Key);
                _rows[def.Key] = row;
                // Editable rows get () => _filling as their guard, so value pushes made while the
                // rows are being filled are not taken as user edits. Read-only rows pass () =>
                // true and a no-op commit.
                bodyNow.Children.Add(PropRowUI.MakeRow(this, row, () => _filling, CommitAsync));
            }

            // Thông số chi tiết khác: chỉ đọc, trong nhóm Thông tin.
            var infoRows = InfoNoCalc(canon);
            if (infoRows.Count > 0)
            {
                var body = Group("Thông tin");
                foreach (var (label, text) in infoRows)
                {
                    var row = ViewPropRow.Info("", "", label, text, "");
                    _infoRows.Add(row);
                    body.Children.Add(PropRowUI.MakeRow(this, row, () => true, (_, _) => Task.CompletedTask));
                }
            }

            // Nhận dạng của bản ghi: số hiệu, ghi chú, nguồn gốc.
            var id = Group("Nhận dạng");
            // Automatic numbering is offered only for library families whose type has no mark yet.
            // Once a mark is typed, the hint and the extra tip text go away on the next rebuild.
            bool canMark = LibTypeSource.IsLibFamily(_f.Id) && string.IsNullOrWhiteSpace(t.TypeMark);
            var mark = new ViewPropRow
            {
                Group = "", Key = "typeMark", Name = "Type Mark", Kind = "str",
                Tip = "Số hiệu của loại (như Type Mark của Revit)"
                      + (canMark ? ". Để trống: số tự đánh theo khu (loại đầu của gói giữ số của gói)." : ""),
                Hint = canMark ? "Tự đánh theo khu" : "",
                Text = t.TypeMark ?? "",
            };
            // typeMark and note share _rows with the parameters. CommitAsync tells them apart by
            // key before looking up a ParamDef.
            _rows["typeMark"] = mark;
            id.Children.Add(PropRowUI.MakeRow(this, mark, () => _filling, CommitAsync));
            var note = new ViewPropRow { Group = "", Key = "note", Name = "Ghi chú", Kind = "str",
                                         Tip = "Ghi chú của loại (vd nhà cung cấp, tiêu chuẩn)",
                                         Text = t.Note ?? "" };
            _rows["note"] = note;
            id.Children.Add(PropRowUI.MakeRow(this, note, () => _filling, CommitAsync));
            var origin = ViewPropRow.Info("", "", "Nguồn",
                t.IsSystem ? (t.IsEdited || TypeCore.IsEdited(t) ? "Loại có sẵn, đã sửa trong dự án" : "Loại có sẵn") : "Loại của dự án",
                "");
            id.Children.Add(PropRowUI.MakeRow(this, origin, () => true, (_, _) => Task.CompletedTask));
        }
        finally { _filling = false; }
        // These run after _filling is cleared, and on every path that reaches here. The early
        // return for a null type goes through finally but skips them, and clears the preview and
        // issues itself.
        UpdatePreview();
        UpdateUses();
        UpdateIssues();
    }

    /// <summary>Chữ của hàng chỉ đọc: cách hiện riêng của thông số nếu có và chạy được,
    /// ngược lại lấy chữ chung.</summary>
    static string ReadOnlyText(ParamDef def, IReadOnlyDictionary<string, object?> v)
    {
        if (def.ShowAll != null)
        {
            // A ShowAll that throws falls back to the generic text, so one bad formatter cannot
            // break the whole rebuild.
            try { return def.ShowAll(v); } catch (Exception) { }
        }
        return def.Text(v.TryGetValue(def.Key, out var val) ? val : def.Def);
    }

    /// <summary>Chữ của hàng thông số tính: con số kèm đơn vị. Tính được mới có chữ.</summary>
    static string CalcText(ParamDef def, TypeComputed comp)
    {
        if (!comp.Values.TryGetValue(def.Key, out var v) || v == null) return "";
        var t = def.Text(v);
        // The unit is added only to non-empty double results. Text and bool results show without a
        // unit.
        if (t.Length > 0 && def.Unit.Length > 0 && v is double) return t + " " + def.Unit;
        return t;
    }

    static string CalcTip(ParamDef def)
        => "Thông số tính, không sửa được. Công thức: " + def.Formula
           + (string.IsNullOrWhiteSpace(def.Tip) ? "" : "\n" + def.Tip);

    /// <summary>Thông số chi tiết của họ, bỏ những thông số tính đã có hàng riêng.</summary>
    List<(string Label, string Text)> InfoNoCalc(IReadOnlyDictionary<string, object?> v)
    {
        var calc = _f.TypeParams.Where(p => p.IsComputed)
            .Select(p => p.Name).ToHashSet(StringComparer.Ordinal);
        // The filter matches by display name, not key. An info line whose label equals a computed
        // parameter's name is dropped even if it comes from elsewhere.
        return _f.Info(v).Where(i => !calc.Contains(i.Item1)).ToList();
    }

    static readonly Brush ErrBrush = MakeBrush(0xC6, 0x28, 0x28);
    static readonly Brush WarnBrush = MakeBrush(0xE6, 0x51, 0x00);

    static Brush MakeBrush(byte r, byte g, byte b)
    {
        var br = new SolidColorBrush(Color.FromRgb(r, g, b));
        // Frozen so the shared static brushes can be used by every window instance.
        br.Freeze();
        return br;
    }

    /// <summary>Kiểm tra loại đang xem: lỗi và lưu ý của luật; luật không báo lỗi thì hỏi thêm
    /// thư viện hình xem số có dựng được hình không. Lỗi đầu tiên được nhớ theo id loại.</summary>
    void UpdateIssues()
    {
        var t = _cur;
        if (t == null)
        {
            ShowIssues(null);
            return;
        }
        var canon = _f.Canon(t.Values);
        var issues = _f.Evaluate(canon).Issues.Select(i => (i.IsError, i.Message)).ToList();
        // The shape library is asked only when the rules found no error, so there is at most one
        // source of errors at a time. A thrown check becomes an error, so OK stays disabled.
        if (!issues.Any(i => i.IsError) && EvnovikFamily.IsEvnovikFamily(_f.Id))
        {
            string? shapeErr = null;
            try { shapeErr = EvnovikLibrary.Instance.Get(_f.Id)?.CheckType(canon); }
            catch (Exception ex) { shapeErr = "Không kiểm được hình của loại: " + ex.Message; }
            // Inserted first so the shape error becomes the remembered first error for this type.
            if (shapeErr != null) issues.Insert(0, (true, shapeErr));
        }
        // When nothing is an error, FirstOrDefault gives a default tuple whose Message is null,
        // and that clears this type's entry.
        string? firstErr = issues.FirstOrDefault(i => i.IsError).Message;
        // _errs is keyed by type id, so an error stays recorded after switching to another type.
        // This blocks OK and Apply for the whole family, not only the type in view.
        if (firstErr != null) _errs[t.Id] = firstErr;
        else _errs.Remove(t.Id);
        TxtPreview.Text = firstErr != null && EvnovikFamily.IsEvnovikFamily(_f.Id)
            ? "Loại đang có lỗi: hình là ảnh xem trước của thư viện, chưa theo số đang nhập."
            : _previewNote;
        ShowIssues(issues);
    }

    // ---------- lỗi theo từng loại ----------

    /// <summary>Lỗi đầu tiên của từng loại trong _work, theo id. Kiểm tra chỉ cập nhật loại đang
    /// xem, nên lỗi của loại khác vẫn giữ cho đến khi loại đó sạch hoặc bị xoá.</summary>
    readonly Dictionary<string, string> _errs = new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>Chữ gốc dưới hình, để trả lại khi loại hết lỗi.</summary>
    string _previewNote = "";

    /// <summary>Hiện danh sách lỗi (đỏ) và lưu ý (cam), lỗi lên trước.</summary>
    void ShowIssues(List<(bool Err, string Msg)>? issues)
    {
        PanelIssues.Children.Clear();
        // OrderBy is stable, so errors keep their relative order, including the shape error
        // inserted at the front.
        foreach (var (err, msg) in (issues ?? new List<(bool Err, string Msg)>()).OrderBy(i => i.Item1 ? 0 : 1))
        {
            PanelIssues.Children.Add(new TextBlock
            {
                Text = (err ? "Lỗi: " : "Lưu ý: ") + msg,
                TextWrapping = TextWrapping.Wrap,
                Foreground = err ? ErrBrush : WarnBrush,
                FontWeight = err ? FontWeights.SemiBold : FontWeights.Normal,
                Margin = new Thickness(0, 1, 0, 1),
            });
        }
        BoxIssues.Visibility = PanelIssues.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateOkState();
    }

    /// <summary>OK mà còn lỗi là ghi hỏng hình, nên giữ OK mờ cho đến khi mọi loại sạch.</summary>
    void UpdateOkState()
    {
        // Xoá lỗi của loại đã bị xoá.
        foreach (var id in _errs.Keys.Where(id => _work.All(w => w.Id != id)).ToList()) _errs.Remove(id);
        // OK and Apply are enabled only when no type in _work has a recorded error.
        bool ok = _errs.Count == 0;
        string? why = null;
        if (!ok)
        {
            // Only the first recorded error is named in the tooltip, even when several types have
            // errors.
            var (id, msg) = _errs.First();
            string nm = _work.FirstOrDefault(w => w.Id == id)?.Name ?? "";
            why = "Loại \"" + nm + "\" còn lỗi: " + msg + " Sửa thông số cho hợp lệ (hoặc Huỷ) rồi mới ghi được.";
        }
        foreach (var b in new[] { BtnOk, BtnApply })
        {
            b.IsEnabled = ok;
            b.Opacity = ok ? 1 : 0.45;
        }
        BtnOk.ToolTip = why ?? "Ghi rồi đóng";
        BtnApply.ToolTip = why ?? "Ghi, giữ cửa sổ mở";
    }

    // ---------- hàng của từng thông số ----------

    /// <summary>Hàng hiển thị một thông số sửa được, theo kiểu của thông số.</summary>
    internal static ViewPropRow MakeRow(ParamDef def, IReadOnlyDictionary<string, object?> v, string group = "")
    {
        // A key missing from the values falls back to the parameter's default, so new parameters
        // still show a value for older types.
        var val = v.TryGetValue(def.Key, out var raw) ? raw : def.Def;

        // Thông số có hộp sửa riêng: chỉ bấm, không đánh tay.
        if (def.Editor != null)
        {
            return new ViewPropRow
            {
                Group = group, Key = def.Key, Name = def.Name, Kind = "btn",
                Tip = def.Tip.Length > 0 ? def.Tip + ". Bấm để sửa" : "Bấm để sửa",
                Text = def.Text(val),
            };
        }

        switch (def.Kind)
        {
            case ParamKind.Bool:
                return ViewPropRow.Bool(group, def.Key, def.Name,
                    val is bool b && b, def.Tip);
            case ParamKind.Choice:
                return ViewPropRow.Combo(group, def.Key, def.Name,
                    def.Options.Select(o => new ViewPropOpt { Value = o.Key, Label = o.Text }), val as string ?? "", def.Tip);
        }
        if (def.Kind == ParamKind.Text && def.IsColor)
        {
            // Màu để trống là mặc định; ô màu hiện màu tự động tính từ các thông số khác.
            return new ViewPropRow
            {
                Group = group, Key = def.Key, Name = def.Name, Kind = "color",
                Tip = def.Tip, AllowEmpty = true,
                Hint = "Mặc định",
                AutoHex = def.AutoColor?.Invoke(v) ?? "",
                Text = def.Text(val),
            };
        }
        // Choice lists are only offered for text parameters. A Choices function on another kind is
        // ignored.
        if (def.Kind == ParamKind.Text && def.Choices != null)
            return ViewPropRow.Combo(group, def.Key, def.Name, ChoiceOpts(def, val as string), val as string ?? "", def.Tip);
        return new ViewPropRow
        {
            Group = group, Key = def.Key, Name = def.Name,
            Kind = def.Kind == ParamKind.Text ? "str" : "num",
            Unit = def.Unit,
            Tip = def.Tip,
            Hint = def.Auto ? "Tự động" : "",
            Text = def.Text(val),
        };
    }

    static List<ViewPropOpt> ChoiceOpts(ParamDef def, string? cur)
    {
        var o = new List<string>();
        // A failing Choices provider gives an empty list instead of an exception, so the row still
        // shows the current value.
        try { o.AddRange(def.Choices?.Invoke() ?? Array.Empty<string>()); }
        catch { }
        // The current value is added at the top when it is not in the list (compared ignoring
        // case), so a stored value outside the list is not lost from the combo.
        if (!string.IsNullOrWhiteSpace(cur) && !o.Contains(cur, StringComparer.OrdinalIgnoreCase)) o.Insert(0, cur!);
        return o.Select(s => new ViewPropOpt { Value = s, Label = s }).ToList();
    }

    // ---------- sửa ----------

    Task CommitAsync(ViewPropRow row, object? value)
    {
        var t = _cur;
        if (t == null) return Task.CompletedTask;

        // Ghi chú và Type Mark là thuộc tính của bản ghi, không phải thông số.
        if (row.Key == "note" || row.Key == "typeMark")
        {
            // Values are trimmed, and empty text is stored as null, not as an empty string.
            var s = (value as string ?? "").Trim();
            if (row.Key == "note") t.Note = s.Length == 0 ? null : s;
            else t.TypeMark = s.Length == 0 ? null : s;
            // Only the row text changes here. Nothing is recalculated, because these two fields
            // are not parameters.
            row.Text = s;
            _dirty = true;
            return Task.CompletedTask;
        }

        var def = _f.Param(row.Key);
        if (def == null) return Task.CompletedTask;

        // Thông số có hộp sửa riêng: mở hộp, ghi giá trị trả về.
        if (def.Editor != null)
        {
            (bool ok, object? made) edited;
            // The editor gets the canonical values and the current raw value. Any exception is
            // reported in the status line and nothing is written.
            try { edited = def.Editor(this, _f.Canon(t.Values), t.Value(def.Key)); }
            catch (Exception ex)
            {
                Status("Không mở được hộp sửa: " + ex.Message, true);
                return Task.CompletedTask;
            }
            if (!edited.ok) return Task.CompletedTask;
            if (edited.made is ParamEdit triple)
            {
                // Hộp sửa trả về cả các thông số đi kèm: ghi cùng lần, chỉ nhận thông số loại
                // không phải thông số tính.
                t.Values[def.Key] = def.Canon(triple.Value);
                foreach (var (k, vAlso) in triple.Also)
                {
                    var other = _f.Param(k);
                    // Companion values are accepted only for keys that are type parameters and not
                    // computed, so an editor cannot overwrite derived values.
                    if (other != null && other.IsType && !other.IsComputed)
                        t.Values[k] = other.Canon(vAlso);
                }
            }
            else
            {
                t.Values[def.Key] = def.Canon(edited.made);
            }
            _dirty = true;
            Status("");
            RefreshRows();
            return Task.CompletedTask;
        }

        // Thông số số hoặc có cách đọc riêng: đọc chuỗi đã gõ, sai thì báo và trả lại giá trị cũ.
        if (def.Kind == ParamKind.Num || def.Read != null)
        {
            // A failed parse leaves the stored value as it was and puts its text back in the row.
            // _dirty is not set.
            if (!def.TryParse(value as string, out var edited, out var emsg))
            {
                Status(emsg ?? "Số không hợp lệ.", true);
                row.Text = def.Text(t.Value(def.Key));
                return Task.CompletedTask;
            }
            t.Values[def.Key] = edited;
        }
        else
        {
            t.Values[def.Key] = def.Canon(value);
        }
        _dirty = true;
        Status("");
        RefreshRows();
        return Task.CompletedTask;
    }

    /// <summary>Tính lại và vẽ lại giá trị trên các hàng đã có, không dựng lại hàng. Gọi sau mỗi
    /// lần sửa để các thông số liên quan đổi theo.</summary>
    void RefreshRows()
    {
        var t = _cur;
        if (t == null) return;
        _filling = true;
        try
        {
            var canon = _f.Canon(t.Values);
            var comp = _f.Evaluate(canon);
            foreach (var def in _f.TypeParams)
            {
                if (def.IsComputed)
                {
                    if (_calcRows.TryGetValue(def.Key, out var crow))
                    {
                        crow.Text = CalcText(def, comp);
                        crow.Disabled = !comp.IsRelevant(def.Key);
                    }
                    continue;
                }
                if (def.ReadOnly)
                {
                    if (_roRows.TryGetValue(def.Key, out var ro)) ro.Text = ReadOnlyText(def, canon);
                    continue;
                }
                if (!_rows.TryGetValue(def.Key, out var row)) continue;
                // Same default fallback as MakeRow, so a refresh shows exactly what a rebuild
                // would show.
                var val = canon.TryGetValue(def.Key, out var raw) ? raw : def.Def;
                if (def.Kind == ParamKind.Bool)
                {
                    row.Check = val is bool vb && vb;
                }
                else if (row.Kind == "combo")
                {
                    var s = val as string ?? "";
                    var opt = row.Options.FirstOrDefault(x => string.Equals(x.Value, s, StringComparison.OrdinalIgnoreCase));
                    // Giá trị ngoài danh sách vẫn được thêm vào để hiện.
                    if (opt == null && def.Kind == ParamKind.Text && s.Length > 0)
                    {
                        row.Options = ChoiceOpts(def, s);
                        // Matched with exact case here, after ChoiceOpts inserted s as typed. Line
                        // 527 matches ignoring case.
                        opt = row.Options.FirstOrDefault(x => x.Value == s);
                    }
                    // If no option matches, the previous selection is kept instead of clearing the
                    // combo.
                    row.Selected = opt ?? row.Selected;
                }
                else
                {
                    if (row.Kind == "color") row.AutoHex = def.AutoColor?.Invoke(canon) ?? "";
                    row.Text = def.Text(val);
                }
                row.Disabled = !def.Relevant(canon) || !comp.IsRelevant(def.Key);
            }
            var infoRows = InfoNoCalc(canon);
            // Info rows are matched by position only. If the number of info lines changes, the
            // extra ones are not shown until the next full rebuild.
            for (int i = 0; i < infoRows.Count && i < _infoRows.Count; i++) _infoRows[i].Text = infoRows[i].Text;
        }
        finally { _filling = false; }
        UpdatePreview();
        UpdateUses();
        UpdateIssues();
    }

    // ---------- hình minh hoạ ----------

    void UpdatePreview()
    {
        var t = _cur;
        // The preview is built from the raw values, while the tooltip uses the canonical ones.
        ImgPreview.Source = t == null || !_previewOn ? null : TypePreview.Large(_f.Id, t.Values);
        ImgPreview.ToolTip = t == null ? null : _f.Name + ": " + t.Name + "\n" + _f.Summary(_f.Canon(t.Values));
    }

    void ApplyPreviewOn()
    {
        ColPreview.Width = new GridLength(_previewOn ? 330 : 0);
        PanelPreview.Visibility = _previewOn ? Visibility.Visible : Visibility.Collapsed;
        BtnPreview.Content = _previewOn ? "Ẩn hình" : "Xem trước";
        // Turning the preview on widens a narrow window to the XAML default, so the 330-pixel
        // column does not squeeze the parameter list.
        if (_previewOn && Width < 820) Width = 880;
    }

    void BtnPreview_Click(object sender, RoutedEventArgs e)
    {
        _previewOn = !_previewOn;
        // Ẩn hình thì thu cửa sổ lại đúng bề rộng cột hình, tính từ bề rộng trước khi đổi.
        double before = ActualWidth;
        ApplyPreviewOn();
        if (!_previewOn && before > 0) Width = Math.Max(MinWidth, before - 330);
        UpdatePreview();
    }

    // ---------- hàng bên ----------

    void UpdateUses()
    {
        var t = _cur;
        if (t == null) { TxtUses.Text = ""; return; }
        // A type not yet written to the project, such as a fresh duplicate, is counted as unused
        // instead of being asked about.
        var uses = TypeService.Instance.Get(t.Id) == null ? TypeUses.None : TypeService.Instance.Uses(t.Id);
        var summary = _f.Summary(_f.Canon(t.Values));
        TxtUses.Text = (uses.Total > 0
            ? $"Áp dụng cho {uses.Total} đối tượng ({uses.Text}): sửa thông số loại thì mọi đối tượng cùng loại đổi theo."
            : "Chưa có đối tượng nào dùng loại này.")
            + (summary.Length > 0 ? " " + summary + "." : "");
    }

    void Status(string text, bool warn = false)
    {
        TxtStatus.Text = text;
        TxtStatus.ToolTip = text.Length > 0 ? text : null;
        TxtStatus.Foreground = warn ? Brushes.OrangeRed : (Brush)FindResource("BeltarixDarkBlueBrush");
    }

    // ---------- loại ----------

    /// <summary>Kiểm tên loại: không rỗng, không trùng loại khác của họ (so theo TypeCore.NameKey,
    /// không phân biệt hoa thường). Trả về lời báo lỗi, hoặc null nếu dùng được.</summary>
    string? CheckName(string name, string? exceptId)
    {
        if (name.Length == 0) return "Nhập tên loại.";
        // Names are compared by NameKey and ignoring case. exceptId lets a rename or restore keep
        // the type's own name.
        if (_work.Any(t => t.Id != exceptId && string.Equals(TypeCore.NameKey(t.Name), TypeCore.NameKey(name), StringComparison.OrdinalIgnoreCase)))
            return $"Đã có loại tên \"{name}\" trong {_f.Name}. Chọn tên khác.";
        return null;
    }

    string? AskName(string title, string def)
    {
        var w = new Panels.SimpleTextInputDialog(title, "Tên loại:", def) { Owner = this };
        return w.ShowDialog() == true ? (w.InputText ?? "").Trim() : null;
    }

    void BtnDuplicate_Click(object sender, RoutedEventArgs e) => Duplicate();

    void Duplicate()
    {
        FlushTyping();
        var t = _cur;
        if (t == null) return;
        // The suggested name comes from UniqueName, but the name the user enters is still checked,
        // because they can change it.
        var name = AskName("Nhân bản loại", TypeCore.UniqueName(_work, _f.Id, t.Name));
        if (name == null) return;
        var err = CheckName(name, null);
        if (err != null) { Status(err, true); return; }
        var copy = t.Clone();
        // The copy gets a new user id and loses the system and edited flags, so it can be deleted
        // and has no Restore button.
        copy.Id = TypeCore.NewUserId();
        copy.Name = name;
        copy.IsSystem = false;
        copy.IsEdited = false;
        _work.Add(copy);
        _dirty = true;
        // FillTypes rebuilds the list from _work, so the copy appears in sorted position and is
        // selected.
        FillTypes(copy.Id);
        Status($"Đã nhân bản thành \"{name}\". Sửa thông số rồi bấm OK.");
    }

    void BtnRename_Click(object sender, RoutedEventArgs e) => Rename();

    void Rename()
    {
        FlushTyping();
        var t = _cur;
        if (t == null) return;
        var name = AskName("Đổi tên loại", t.Name);
        // An unchanged name returns without marking the window dirty.
        if (name == null || name == t.Name) return;
        var err = CheckName(name, t.Id);
        if (err != null) { Status(err, true); return; }
        t.Name = name;
        _dirty = true;
        FillTypes(t.Id);
        Status("Đã đổi tên. Bấm OK hoặc Áp dụng để ghi.");
    }

    void BtnDelete_Click(object sender, RoutedEventArgs e) => Delete();

    void Delete()
    {
        var t = _cur;
        if (t == null) return;
        // System types are never removed from _work. Restore is the only way to reset them.
        if (t.IsSystem)
        {
            Status("Loại có sẵn không xoá được (sửa rồi muốn trả lại thì bấm Khôi phục mặc định).", true);
            return;
        }
        var uses = TypeService.Instance.Get(t.Id) == null ? TypeUses.None : TypeService.Instance.Uses(t.Id);
        if (uses.Total > 0)
        {
            BTMessage.Show(this, $"Loại \"{t.Name}\" đang dùng cho {uses.Text}. Gán loại khác cho các đối tượng đó trước khi xoá.",
                "Thuộc tính loại", MessageButtons.OK, MessageInfo.Warning);
            return;
        }
        if (!BTMessage.Confirm($"Xoá loại \"{t.Name}\"?", "Thuộc tính loại", this, MessageInfo.Warning, true)) return;
        // Nhớ vị trí trước khi xoá để chọn loại đứng ngay trước nó.
        var list = TypeCore.Sorted(_work, _f.Id);
        // idx is taken from the list before removal. Deleting the item at 3 selects the one at 2,
        // and deleting the first selects the new first. An empty list gives null, so FillTypes
        // falls back to the default type.
        int idx = list.FindIndex(x => x.Id == t.Id);
        _work.RemoveAll(x => x.Id == t.Id);
        _dirty = true;
        var next = list.Where(x => x.Id != t.Id).ElementAtOrDefault(Math.Max(0, idx - 1));
        FillTypes(next?.Id);
        Status($"Đã xoá \"{t.Name}\". Bấm OK hoặc Áp dụng để ghi.");
    }

    void BtnRestore_Click(object sender, RoutedEventArgs e)
    {
        var t = _cur;
        var sys = t == null ? null : _f.SystemType(t.Id);
        if (t == null || sys == null) return;
        // Only the values and possibly the name are reset. Mark and note are kept.
        t.Values = _f.Canon(sys.Values);
        // Loại có sẵn trả tên về như cũ nếu không trùng; trùng thì giữ tên đã đặt.
        if (CheckName(sys.Name, t.Id) == null) t.Name = sys.Name;
        _dirty = true;
        FillTypes(t.Id);
        Status($"Đã khôi phục thông số mặc định của \"{t.Name}\". Bấm OK hoặc Áp dụng để ghi.");
    }

    /// <summary>Ghi chữ đang gõ dở trong ô thông số vào loại: ô vẫn giữ tiêu điểm nên chưa ghi,
    /// nếu không thì OK/Nhân bản/Đổi tên/Áp dụng bỏ sót đúng dòng đang gõ.</summary>
    void FlushTyping()
    {
        if (Keyboard.FocusedElement is TextBox tb && PanelParams.IsAncestorOf(tb))
        {
            var row = FindRowOf(tb);
            // The commit is started without waiting for it. CommitAsync finishes synchronously, so
            // the value is in _work before the caller goes on.
            if (row != null && tb.Text != row.Text) _ = CommitAsync(row, tb.Text);
        }
    }

    static ViewPropRow? FindRowOf(DependencyObject d)
    {
        // Walks up the visual tree to the first element whose DataContext is a row. This works for
        // any nested control inside a row.
        for (var o = d; o != null; o = VisualTreeHelper.GetParent(o))
            if (o is FrameworkElement fe && fe.DataContext is ViewPropRow r) return r;
        return null;
    }

    /// <summary>Ghi mọi thay đổi vào mô hình. Còn lỗi là không ghi và nói rõ. Trả về true khi không lỗi.</summary>
    bool ApplyNow()
    {
        FlushTyping();
        // With nothing changed, nothing is written, even if errors are recorded.
        if (!_dirty) return true;
        if (_errs.Count > 0)
        {
            var (id, msg) = _errs.First();
            var nm = _work.FirstOrDefault(w => w.Id == id)?.Name ?? "";
            Status($"Loại \"{nm}\" còn lỗi: {msg}", true);
            return false;
        }
        // On success, Reload replaces _work with fresh copies of what the project now holds, and
        // clears _dirty and _errs.
        var err = TypeService.Instance.ApplyFamily(_f.Id, _work);
        if (err != null) { Status(err, true); return false; }
        var cur = _cur?.Id;
        Reload(cur);
        return true;
    }

    void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        var before = _cur?.Id;
        if (!ApplyNow()) return;
        // Trả về loại đang xem trước khi ghi nếu nó còn trong dự án, không thì loại đang xem sau khi ghi.
        ResultTypeId = before != null && TypeService.Instance.Get(before) != null ? before : _cur?.Id;
        DialogResult = true;
    }

    void BtnApply_Click(object sender, RoutedEventArgs e)
    {
        // Read before ApplyNow, because flushing and reloading change both _dirty and the focus.
        // The success message is shown only when something was actually written.
        bool hadFocusedTyping = _dirty || (Keyboard.FocusedElement is TextBox tb && PanelParams.IsAncestorOf(tb));
        if (ApplyNow() && hadFocusedTyping) Status("Đã áp dụng. Các đối tượng cùng loại đã đổi theo.");
    }

    void BtnCancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Phím trong danh sách đổ xuống đang mở thì để danh sách tự xử lý.
        if (Keyboard.FocusedElement is ComboBoxItem || (Keyboard.FocusedElement is ComboBox cb && cb.IsDropDownOpen)) return;
        // Esc trên ô đang gõ dở thì để ô tự trả lại giá trị cũ; ngoài ra Esc đóng cửa sổ như Huỷ.
        bool onTextBox = Keyboard.FocusedElement is TextBox;
        if (e.Key == Key.Escape)
        {
            if (Keyboard.FocusedElement is TextBox et)
            {
                var trow = FindRowOf(et);
                // Esc on a box with changed text is left for the box to undo, so the first Esc
                // undoes the typing and a second one closes the window.
                if (trow != null && et.Text != trow.Text) return;  // để ô tự trả lại giá trị cũ
            }
            e.Handled = true;
            DialogResult = false;
        }
        else if (e.Key == Key.F2 && !onTextBox)
        {
            e.Handled = true;
            Rename();
        }
        else if (e.Key == Key.Delete && !onTextBox)
        {
            e.Handled = true;
            Delete();
        }
    }
}
