/*
 * A WPF dialog measures the elements placed in the model from the 3D view and turns them into
 * estimate lines, using the concrete, formwork, lean-layer, brick and mortar options chosen in the
 * combo boxes. It compares those lines with the existing estimate items and returns the lines the
 * user ticks. Loading fetches the measurements once and sets up a task resolver. Each option
 * change then rebuilds and re-compares the lines from those stored measurements, and the status
 * text recounts the pending changes. Confirming copies the current options into a static object
 * shared by every instance, so the next dialog opens with the same selections.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalvoFen.Models;
using GalvoFen.Services;

namespace GalvoFen.Evnovik
{
    /// <summary>
    /// Dự toán cấu kiện: đối chiếu khối lượng các cấu kiện đã đặt vào mô hình (lấy số đo ở 3D View)
    /// với hạng mục dự toán.
    /// </summary>
    public partial class ElementEstimateWIN : Window
    {
        /// <summary>
        /// Static, so choices outlive the dialog; it is written only in BtnOk_Click, never on
        /// cancel.
        /// </summary>
        static readonly ElemEstOptions _last = new ElemEstOptions();
        readonly NormTemplateService _templates;
        readonly List<EstimateItem> _items;
        readonly System.Collections.Generic.IReadOnlyList<MixDesign> _mixes;
        ElemEstData _data;
        List<ElemEstLine> _lines = new List<ElemEstLine>();
        /// <summary>
        /// Stays false while the constructor restores the saved selections, so the SelectionChanged
        /// events those assignments raise do not start a rebuild.
        /// </summary>
        bool _ready;
        Func<string, string, ElemEstTask> _taskOf;
        /// <summary>
        /// Filled by the resolver from EstimateResolver; Rebuild copies it into each fresh notes
        /// list so these notes show beside each build's own warnings.
        /// </summary>
        readonly List<string> _taskNotes = new List<string>();
        public List<ElemEstLine> Result { get; private set; } = new List<ElemEstLine>();

        public ElementEstimateWIN(NormTemplateService templates, IEnumerable<EstimateItem> items, System.Collections.Generic.IReadOnlyList<MixDesign> mixes)
        {
            InitializeComponent();
            _templates = templates;
            _items = items.ToList();
            _mixes = mixes;
            CbbPour.SelectedValue = _last.Pour;
            CbbCement.SelectedValue = _last.Cement;
            CbbAgg.SelectedValue = _last.Agg;
            CbbSlump.SelectedValue = _last.Slump;
            CbbGFoot.SelectedValue = _last.GradeFoot;
            CbbGCol.SelectedValue = _last.GradeCol;
            CbbGBeam.SelectedValue = _last.GradeBeam;
            CbbGWall.SelectedValue = _last.GradeWall;
            CbbForm.SelectedValue = _last.Form;
            CbbLean.SelectedValue = _last.Lean;
            CbbBrick.SelectedValue = _last.Brick;
            CbbMortar.SelectedValue = _last.Mortar;
            _ready = true;
        }

        /// <summary>
        /// Passed to DataAsync as the wait, in milliseconds, for the 3D view's measurements.
        /// </summary>
        const int ReadinessWaitMs = 480;

        async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // With no placed elements there is nothing to measure, so loading stops at a status
            // message and no lines are built.
            if (ElementService.Instance.Doc.Count == 0)
            { TxtStatus.Text = "Dự án chưa có cấu kiện đặt từ thư viện (cột, móng, dầm, sàn, tường)."; return; }
            TxtStatus.Text = "Đang lấy số đo cấu kiện ở 3D View...";
            ElemEstData data;
            try { data = await ElementEstimate.DataAsync(ReadinessWaitMs); }
            catch (Exception ex) { TxtStatus.Text = "Không lấy được số đo cấu kiện: " + ex.Message; return; }
            if (!IsLoaded) return;                 // user closed while waiting for the view to come up
            // A null result means the view was not ready, while a result that is not Ok carries
            // its own reason, with a generic message when that reason is null.
            if (data == null)
            { TxtStatus.Text = "3D View chưa sẵn sàng: mở tab 3D View (để dựng cấu kiện) rồi bấm lại."; return; }
            if (!data.Ok)
            { TxtStatus.Text = data.Reason ?? "Không lấy được số đo cấu kiện."; return; }
            _data = data;
            _taskOf = ElementTaskLinks.EstimateResolver(_taskNotes);
            Rebuild();
        }

        /// <summary>
        /// Any combo with no string selection falls back to a fixed default; for example, an empty
        /// pour combo yields "bom".
        /// </summary>
        ElemEstOptions Options() => new ElemEstOptions
        {
            Pour = CbbPour.SelectedValue as string ?? "bom", Cement = CbbCement.SelectedValue as string ?? "PCB40",
            Agg = CbbAgg.SelectedValue as string ?? "1x2", Slump = CbbSlump.SelectedValue as string ?? "auto",
            GradeFoot = CbbGFoot.SelectedValue as string ?? "250", GradeCol = CbbGCol.SelectedValue as string ?? "300",
            GradeBeam = CbbGBeam.SelectedValue as string ?? "300", GradeWall = CbbGWall.SelectedValue as string ?? "300",
            Form = CbbForm.SelectedValue as string ?? "go", Lean = CbbLean.SelectedValue as string ?? "none",
            Brick = CbbBrick.SelectedValue as string ?? "XAY_GACHONG_8x8x19", Mortar = CbbMortar.SelectedValue as string ?? "75|min",
        };

        void Option_Changed(object sender, SelectionChangedEventArgs e) { if (_ready && _data != null) Rebuild(); }

        void Rebuild()
        {
            if (_data == null) return;
            // A copy, so warnings from one build do not pile up in _taskNotes across repeated
            // rebuilds.
            var notes = new List<string>(_taskNotes);
            try
            {
                _templates.Load(false);
                _lines = ElementEstimate.Build(_data, Options(), _templates, _mixes, notes, _taskOf);
                // The last argument is true only when every measured element is Ok; a single
                // failed element makes it false.
                ElementEstimate.Compare(_lines, _items, !_data.Els.Any(x => !x.Ok));
            }
            catch (Exception ex)
            { _lines = new List<ElemEstLine>(); notes.Add("Không dựng được dòng dự toán: " + ex.Message); }
            GridLines.ItemsSource = _lines;
            TxtWarn.Text = string.Join("\n", notes);
            TxtWarn.Visibility = notes.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            UpdateStatus();
        }

        void ChkLine_Click(object sender, RoutedEventArgs e) { UpdateStatus(); }

        /// <summary>
        /// A line counts only if ticked and either backed by a norm or marked for removal; for
        /// example, a ticked "add" line with a null Norm is left out.
        /// </summary>
        List<ElemEstLine> Selected() => _lines.Where(l => l.Include && (l.Norm != null || l.Action == "remove")).ToList();

        void UpdateStatus()
        {
            var sel = Selected();
            BtnOk.IsEnabled = sel.Count > 0;
            if (_lines.Count == 0) { TxtStatus.Text = "Không có khối lượng cấu kiện nào để đưa vào dự toán."; return; }
            // Add, update and delete counts come from the selection, while same, manual and tasked
            // counts cover all lines; qty, norm, keep and task actions all count as updates.
            int add = sel.Count(l => l.Action == "add"), upd = sel.Count(l => l.Action == "qty" || l.Action == "norm" || l.Action == "keep" || l.Action == "task"),
                del = sel.Count(l => l.Action == "remove"), same = _lines.Count(l => l.Action == "same"),
                manual = _lines.Count(l => l.Manual && l.KeepManual), tasked = _lines.Count(l => l.Action != "remove" && l.TaskId.Length > 0);
            var parts = new List<string>();
            if (add > 0) parts.Add("thêm " + add);
            if (upd > 0) parts.Add("cập nhật " + upd);
            if (del > 0) parts.Add("xoá " + del);
            // Example: two selected adds and one removal give "Sẽ thêm 2, xoá 1 dòng dự toán."
            // followed by any unchanged, manual or tasked counts.
            TxtStatus.Text = (parts.Count > 0 ? "Sẽ " + string.Join(", ", parts) + " dòng dự toán." : "Chưa chọn dòng nào.")
                + (same > 0 ? " " + same + " dòng không đổi." : "")
                + (manual > 0 ? " " + manual + " dòng giữ công tác sửa tay." : "")
                + (tasked > 0 ? " " + tasked + " dòng gắn tiến độ." : "");
        }

        void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            var sel = Selected();
            if (sel.Count == 0) return;
            var o = Options();
            // Options are remembered only when the user confirms, so cancelling keeps the previous
            // defaults.
            _last.Pour = o.Pour; _last.Cement = o.Cement; _last.Agg = o.Agg; _last.Slump = o.Slump;
            _last.GradeFoot = o.GradeFoot; _last.GradeCol = o.GradeCol; _last.GradeBeam = o.GradeBeam; _last.GradeWall = o.GradeWall;
            _last.Form = o.Form; _last.Lean = o.Lean; _last.Brick = o.Brick; _last.Mortar = o.Mortar;
            // Result holds only the selected lines; a cancelled dialog leaves it as the empty list
            // from its initializer.
            Result = sel;
            DialogResult = true;
        }
        void BtnCancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        // Enter on a combobox item or in an open dropdown belongs to the combobox.
        void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (Keyboard.FocusedElement is ComboBoxItem)
                return;
            if (Keyboard.FocusedElement is ComboBox cb && cb.IsDropDownOpen)
                return;
            // Any other Enter closes the dialog as a cancel, not as a confirm.
            if (e.Key == Key.Enter) { e.Handled = true; DialogResult = false; }
        }
    }
}
