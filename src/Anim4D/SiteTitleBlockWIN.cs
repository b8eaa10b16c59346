#nullable enable
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using GalvoFen.ViewModels;

namespace GalvoFen.Anim4D;

/// <summary>
/// Khung sửa khung tên bình đồ.
/// Người dùng gõ GIÁ TRỊ từng ô ngay trong bảng: ô nào dính trường sẽ
/// tự điền theo thông tin dự án, cùng một tham số thì đổi chỗ nào cũng đổi cả.
/// Ô nào bấm dính trường thì đổi qua ô Trường. Bấm trên hình xem trước để
/// chọn dòng tương ứng ở bảng.
/// </summary>
public partial class SiteTitleBlockWIN : Window
{
    /// <summary>px xem trước trên 1 mm giấy.</summary>
    private const double PxPerMm = 3.2;

    private readonly SiteLayoutVM _vm;
    private readonly SiteTitleBlock _tb;        // bản sửa, trả về ở ResultTb
    private readonly Dictionary<string, string> _pars; // bản sửa tham số, trả về ở ResultValues
    private readonly SiteTbCtx _ctx;             // bối cảnh xem trước (tờ đầu)
    private readonly List<SiteTbFieldRow> _rows = new();
    private bool _renderQueued;

    /// <summary>Các lựa chọn trường cho ô Trường (gồm trường ★ tự đặt).</summary>
    public ObservableCollection<SiteTbKeys.Key> KeyChoices { get; } = new();

    /// <summary>Khung tên đã sửa (tên, khổ, vùng vẽ, ô, trường, in thêm).</summary>
    public SiteTitleBlock ResultTb { get; private set; } = null!;

    /// <summary>Tham số dự án đã nhập.</summary>
    public Dictionary<string, string> ResultValues { get; private set; } = new();

    public SiteTitleBlockWIN(SiteLayoutVM vm, IReadOnlyList<string> notes)
    {
        InitializeComponent();
        DataContext = this;
        _vm = vm;
        // Edits go to a clone, so Cancel leaves the view model's title block untouched.
        _tb = (vm.SheetTb ?? new SiteTitleBlock()).Clone();
        _pars = vm.TitleBlockParams();
        _ctx = vm.PreviewTbCtx();

        foreach (var k in SiteTbKeys.All)
            KeyChoices.Add(k);
        foreach (var code in vm.TitleBlockCustomKeys(_tb))
            AddChoice(code);

        TxtName.Text = _tb.Name;
        TxtPaper.Text = "Khổ " + _tb.PaperText +
            (string.IsNullOrEmpty(_tb.Source) ? "" : ", nạp từ " + _tb.Source);

        // Cột chú thích (bên phải vùng vẽ) lên đầu bảng.
        foreach (var t in _tb.Texts.OrderBy(t => t.X > _tb.Area[0] + _tb.Area[2] - 1.0 ? 0 : 1)
                                   .ThenBy(t => t.Y).ThenBy(t => t.X))
            _rows.Add(new SiteTbFieldRow(this, t));

        ShowArea();
        ApplyFilter();
        // Notes passed in replace the title block's own notes, even when that list is empty.
        var warn = (notes ?? _tb.Notes).ToList();
        TxtStatus.Text = warn.Count > 0
            ? string.Join(" ", warn)
            : $"{_tb.FieldCount} ô trường. Xem trước theo tờ đầu ({(_ctx.Stage.Length > 0 ? _ctx.Stage : "xuất nhanh")}). Chữ xanh nghiêng: GalvoFen điền theo từng tờ.";
        TxtStatus.ToolTip = TxtStatus.Text;

        // The first render waits for Loaded so the grid and image exist.
        Loaded += (_, _) => Render();
    }

    /// <summary>Thêm tham số (trường ★ tự đặt) vào danh sách chọn Trường.</summary>
    private SiteTbKeys.Key AddChoice(string code)
    {
        // Returns the existing entry so a code never appears twice in the list.
        var old = KeyChoices.FirstOrDefault(k => k.Code == code);
        if (old != null) return old;
        var k = new SiteTbKeys.Key(code, "★ " + SiteTbKeys.NameOf(code), "custom");
        // Custom keys are kept sorted by name after the built-in ones; with no larger name, the
        // new key goes at the end.
        var idx = KeyChoices.Count;
        for (int i = 0; i < KeyChoices.Count; i++)
        {
            if (KeyChoices[i].Kind != "custom") continue;
            if (string.Compare(KeyChoices[i].Name, k.Name, StringComparison.CurrentCultureIgnoreCase) > 0)
            {
                idx = i;
                break;
            }
        }
        KeyChoices.Insert(idx, k);
        return k;
    }

    /// <summary>Chuỗi in đè của trường giai đoạn (null nếu không phải trường đó).</summary>
    internal string? StageValue(string key)
        => SiteLayoutVM.TitleBlockStageValue(key, _ctx);

    /// <summary>Giá trị hiện hành của 1 ô: tham số dự án, hoặc chữ gốc nếu chưa gõ.</summary>
    internal string ValueOf(SiteTbText t)
    {
        if (t.Key.Length == 0)
            return "";
        var stage = StageValue(t.Key);
        if (stage != null)
            return stage == "{scale}" ? "1:... (tỉ lệ in của tờ)" : stage;
        // An empty "info" value falls back to the cell's source text; other keys keep an entered
        // empty string and print blank.
        return _pars.TryGetValue(t.Key, out var v) && !(SiteTbKeys.IsInfo(t.Key) && string.IsNullOrWhiteSpace(v))
            ? v
            : t.S;
    }

    /// <summary>Ghi giá trị nhập. Trường do GalvoFen tự điền thì bỏ.</summary>
    internal void SetValue(SiteTbText t, string value)
    {
        // Unbound cells and stage fields are filled per sheet, so typed values are dropped.
        if (t.Key.Length == 0 || StageValue(t.Key) != null) return;
        value ??= "";
        // Skipping unchanged values keeps a plain focus change from queuing a render.
        if (_pars.TryGetValue(t.Key, out var cur) && cur == value) return;
        // A field never typed keeps showing its source text, so retyping that same text does not
        // create a project parameter.
        if (!_pars.ContainsKey(t.Key) && value == t.S) return;
        _pars[t.Key] = value;
        // Every row sharing the key refreshes, since one parameter drives all of them.
        foreach (var r in _rows.Where(r => r.T.Key == t.Key))
            r.RaiseValue();
        Changed();
    }

    internal void Changed() => QueueRender();

    /// <summary>Gom nhiều lần gõ/đổi thành 1 lần vẽ (trễ 1 nhịp ưu tiên thấp).</summary>
    private void QueueRender()
    {
        // Many edits in one pass coalesce into a single render at Background priority, after input
        // and layout work.
        if (_renderQueued) return;
        _renderQueued = true;
        // The flag is cleared before Render so edits made during the render can queue another.
        Dispatcher.BeginInvoke(new Action(() => { _renderQueued = false; Render(); }), DispatcherPriority.Background);
    }

    /// <summary>Vẽ lại xem trước từ chính dữ liệu đang sửa, đánh dấu ô
    /// đang chọn ở bảng.</summary>
    private void Render()
    {
        try
        {
            var vals = _vm.TitleBlockValues(_ctx, _tb, _pars);
            // The selected cell is passed so the preview highlights it; this is why selection
            // changes also queue a render.
            var selId = (GridFields.SelectedItem as SiteTbFieldRow)?.T.Id;
            ImgPreview.Source = SiteTbPreview.Render(_tb, vals, PxPerMm, selId);
        }
        catch (Exception ex)
        {
            // A preview failure only shows in the status line; the dialog stays usable.
            TxtStatus.Text = "Không vẽ được hình xem trước: " + ex.Message;
        }
    }

    private void ApplyFilter()
    {
        var only = ChkOnlyFields.IsChecked == true;
        var sel = GridFields.SelectedItem;
        // A fresh list each time rebuilds the grid; the prior selection is restored if it is still
        // in the new list.
        GridFields.ItemsSource = only
            ? _rows.Where(r => r.IsField).ToList()
            : _rows.ToList();
        if (sel != null) GridFields.SelectedItem = sel;
    }

    private void ChkOnlyFields_Changed(object sender, RoutedEventArgs e)
    {
        // Checked fires from the XAML initial value before the grid is ready; the constructor
        // applies the filter itself.
        if (IsLoaded) ApplyFilter();
    }

    private void GridFields_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        QueueRender();
        if (GridFields.SelectedItem is SiteTbFieldRow row && SiteTbKeys.IsCustom(row.T.Key))
            TxtParamName.Text = SiteTbKeys.NameOf(row.T.Key);
    }

    /// <summary>Dòng đang chọn ở bảng (hoặc ô bấm trên hình, hoặc báo trạng thái).</summary>
    private SiteTbFieldRow? SelectedRow()
    {
        if (GridFields.SelectedItem is SiteTbFieldRow row)
            return row;
        TxtStatus.Text = "Chọn 1 dòng ở bảng (hoặc bấm 1 ô trên hình) trước.";
        return null;
    }

    private void BtnParamNew_Click(object sender, RoutedEventArgs e)
    {
        var row = SelectedRow();
        if (row == null) return;
        // An empty name falls back to the cell label, then its source text.
        var name = SiteTbKeys.CleanName(TxtParamName.Text);
        if (name.Length == 0)
        {
            var l = row.T.Label.Length > 0 ? row.T.Label : row.T.S;
            name = SiteTitleBlock.Pretty(l);
        }
        if (name.Length == 0)
        {
            TxtStatus.Text = "Gõ tên tham số ở ô bên trái nút Tạo, gán.";
            return;
        }
        var code = SiteTbKeys.Custom(name);
        AddChoice(code);
        row.Key = code;
        TxtParamName.Text = name;
        TxtStatus.Text = $"Ô \"{(row.S.Length > 0 ? row.S : row.Label)}\" dùng tham số {name}. Gõ giá trị ở cột Giá trị khi in.";
    }

    /// <summary>Đổi tên tham số đang chọn. Tên cũ đã dính ô nào thì ô ấy đổi
    /// theo; giá trị đã nhập giữ nguyên.</summary>
    private void BtnParamRename_Click(object sender, RoutedEventArgs e)
    {
        var row = SelectedRow();
        if (row == null) return;
        var old = row.T.Key;
        if (!SiteTbKeys.IsCustom(old))
        {
            TxtStatus.Text = "Chỉ đổi tên được tham số tự đặt (có dấu ★). Trường có sẵn thì chọn lại ở cột Trường.";
            return;
        }
        var name = SiteTbKeys.CleanName(TxtParamName.Text);
        if (name.Length == 0)
        {
            TxtStatus.Text = "Gõ tên mới ở ô bên trái nút Đổi tên.";
            return;
        }
        var code = SiteTbKeys.Custom(name);
        // Renaming to a name that maps to the same code changes nothing.
        if (code == old) return;
        AddChoice(code);
        // Rebinding every text, not just the selected row, keeps cells on the old parameter from
        // dangling.
        foreach (var t in _tb.Texts.Where(t => t.Key == old))
            t.Key = code;
        // The old value moves to the new code only if the new name has no value yet; an existing
        // value under the new name is kept.
        if (_pars.Remove(old, out var v) && !_pars.ContainsKey(code))
            _pars[code] = v;
        foreach (var r in _rows)
            r.RaiseAll();
        // The old choice is removed only after rows are rebound, so no ComboBox is left bound to a
        // vanished item.
        var oldOpt = KeyChoices.FirstOrDefault(k => k.Code == old);
        if (oldOpt != null) KeyChoices.Remove(oldOpt);
        TxtStatus.Text = $"Đã đổi tên tham số thành {name}.";
        Changed();
    }

    private void ImgPreview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Bấm trên hình: chọn ô gần và sáng dòng tương ứng.
        var p = e.GetPosition(ImgPreview);
        var mx = p.X / PxPerMm;
        var my = p.Y / PxPerMm;
        SiteTbFieldRow? best = null;
        // Clicks farther than 3 mm (about 9.6 px at PxPerMm) from every cell select nothing.
        double bestD = 3.0;
        foreach (var row in _rows)
        {
            var t = row.T;
            double x1 = t.X, x2 = t.X + Math.Max(t.W, 1);
            // The box spans W wide (at least 1 mm) and H tall plus one line pitch per extra line;
            // with no pitch set, a line is H*5/3, so 3 lines of 2.5 mm text span 2.5 + 2*4.17 ≈
            // 10.8 mm.
            double y1 = t.Y, y2 = t.Y + t.H + Math.Max(0, t.Lines - 1) * (t.Lp > 0 ? t.Lp : t.H * 5 / 3.0);
            double dx = mx < x1 ? x1 - mx : mx > x2 ? mx - x2 : 0;
            double dy = my < y1 ? y1 - my : my > y2 ? my - y2 : 0;
            // Distance is 0 inside the box, otherwise to its nearest edge; field cells get a 0.5
            // mm head start, so they win over fixed text that lies equally close.
            double d = Math.Sqrt(dx * dx + dy * dy) - (row.IsField ? 0.5 : 0);
            if (d < bestD)
            {
                bestD = d;
                best = row;
            }
        }
        if (best == null) return;
        // A fixed-text row is hidden while the filter is on, so the filter is switched off first
        // or SelectedItem could not find the row.
        if (!best.IsField && ChkOnlyFields.IsChecked == true)
            ChkOnlyFields.IsChecked = false;
        GridFields.SelectedItem = best;
        GridFields.ScrollIntoView(best);
    }

    private static string N1(double v) => v.ToString("0.#", CultureInfo.CurrentCulture);

    private void ShowArea()
    {
        TxtAx.Text = N1(_tb.Area[0]);
        TxtAy.Text = N1(_tb.Area[1]);
        TxtAw.Text = N1(_tb.Area[2]);
        TxtAh.Text = N1(_tb.Area[3]);
        TxtAreaNote.Text = _tb.Box != null
            ? "Khung kiểu ô góc: cột chú thích đặt trên ô khung tên."
            : "Cột chú thích đặt bên phải vùng vẽ, sát dải khung tên.";
    }

    private static double? Num(string? s)
    {
        s = (s ?? "").Trim();
        // Current culture first, then comma read as a decimal point, so "12,5" and "12.5" both
        // parse.
        if (double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out var v))
            return v;
        if (double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
            return v;
        return null;
    }

    /// <summary>Đổi 4 số vùng vẽ: phải nằm trọn trong tờ giấy, rộng và cao
    /// trên 20 mm. Sai thì giữ vùng cũ.</summary>
    private void Area_LostFocus(object sender, RoutedEventArgs e)
    {
        var vals = new[] { Num(TxtAx.Text), Num(TxtAy.Text), Num(TxtAw.Text), Num(TxtAh.Text) };
        // The area must be over 20 mm each way, start at 0 or more, and fit the sheet with 0.5 mm
        // tolerance; otherwise the old values are restored by ShowArea.
        if (vals.All(v => v.HasValue) && vals[2] > 20 && vals[3] > 20 && vals[0] >= 0 && vals[1] >= 0
            && vals[0] + vals[2] <= _tb.W + 0.5 && vals[1] + vals[3] <= _tb.H + 0.5)
        {
            // Values are rounded to 0.01 mm.
            _tb.Area = vals.Select(v => Math.Round(v!.Value, 2)).ToArray();
            QueueRender();
        }
        else
        {
            TxtStatus.Text = $"Vùng vẽ phải nằm trong tờ giấy {N1(_tb.W)} x {N1(_tb.H)} mm, rộng và cao từ 20 mm.";
        }
        ShowArea();
    }

    private void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        // Ô gõ dở thì commit trước khi đóng.
        var f = Keyboard.FocusedElement as TextBox;
        // The open TextBox's binding is pushed first, since values bind on LostFocus and clicking
        // OK may not move focus.
        f?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        var name = (TxtName.Text ?? "").Trim();
        // An empty name keeps the previous one.
        if (name.Length > 0)
            _tb.Name = name;
        ResultTb = _tb;
        // A copy is returned, so later edits to the dictionary do not reach the caller.
        ResultValues = new Dictionary<string, string>(_pars);
        DialogResult = true;
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            DialogResult = false;
            e.Handled = true;
        }
    }
}

/// <summary>1 dòng của bảng sửa khung tên: một ô chữ trên khung + trường dính vào.</summary>
public sealed class SiteTbFieldRow : BaseViewModel
{
    private readonly SiteTitleBlockWIN _w;

    public SiteTbFieldRow(SiteTitleBlockWIN w, SiteTbText t)
    {
        _w = w;
        T = t;
    }

    public SiteTbText T { get; }

    /// <summary>Chữ gốc trên khung (để tra dòng).</summary>
    public string S => T.S.Length > 0 ? T.S : "(ô trống)";
    public string Label => T.Label;
    public bool IsField => T.Key.Length > 0;

    internal void RaiseValue() => OnPropertyChanged(nameof(Value));
    internal void RaiseAll() => OnPropertyChanged(string.Empty);

    /// <summary>Trường dính vào ô (rỗng = chữ cố định).</summary>
    public string Key
    {
        get => T.Key;
        set
        {
            if (value == null || value == T.Key) return;
            T.Key = value;
            // An empty property name refreshes every binding on the row: value, hint, auto state.
            OnPropertyChanged(string.Empty); // Key đổi thì mọi cột của dòng đổi theo
            _w.Changed();
        }
    }

    /// <summary>Trường giai đoạn: ô này trong khung bị GalvoFen in đè theo từng
    /// tờ khi xuất, không phải giá trị gõ một lần.</summary>
    public bool IsAuto => IsField && _w.StageValue(T.Key) != null;

    /// <summary>Giá trị trường (gõ đổi 1 chỗ là đổi mọi ô cùng trường).</summary>
    public string Value
    {
        get => _w.ValueOf(T);
        set
        {
            // Writes to fixed text or stage fields are ignored even if the read-only style is
            // bypassed.
            if (IsField && !IsAuto) _w.SetValue(T, value ?? "");
        }
    }

    /// <summary>Trường đang gõ đổi sẽ ảnh hưởng cái gì.</summary>
    public string Hint
    {
        get
        {
            if (!IsField)
                return "Chữ cố định: in đúng như khung.";
            var k = SiteTbKeys.Of(T.Key);
            return k.Kind switch
            {
                "stage" => $"{k.Name}: GalvoFen điền theo từng tờ (giai đoạn, ngày, tỉ lệ).",
                "info" => $"{k.Name}: sửa ở đây là sửa luôn ô tương ứng ở tab Bình đồ. Để trống thì in chữ gốc của ô.",
                "custom" => $"Tham số tự đặt {k.Name}: giá trị lưu theo dự án, mọi ô (mọi khung) dùng tham số này in cùng giá trị.",
                _ => $"{k.Name}: giá trị lưu theo dự án, dùng chung cho mọi khung tên. Chưa gõ thì in chữ gốc của ô.",
            };
        }
    }
}
