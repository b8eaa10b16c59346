/*
 * A modal dialog for one digging cycle. It shows the fixed dig and dump points and the machine's
 * reach, and lets the user edit the start second, scoop count, seconds per scoop, depths, bucket
 * drag and lift. The constructor fills every box from the given parameters and then turns on live
 * hint updates. OK checks each box in order and builds a new parameter object in Result, carrying
 * the dig and dump points over unchanged. Enter and Escape go to OK and Cancel through the preview
 * key handler.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Input;

namespace GalvoFen.Anim4D
{
    /// <summary>
    /// Hộp thoại nhập tham số mô phỏng đào đất: điểm đào và chỗ đổ hiện theo toạ độ Revit,
    /// các ô giây bắt đầu, số lần múc, giây mỗi lần, độ sâu, kéo gầu và độ nâng.
    /// </summary>
    public partial class DigCycleWIN : Window
    {
        /// <summary>
        /// The vi-VN culture formats numbers with a decimal comma, which matches the hint that asks
        /// for comma decimals.
        /// </summary>
        private static readonly CultureInfo Vn = CultureInfo.GetCultureInfo("vi-VN");

        /// <summary>
        /// These parameters are kept only to pass the Dig and Dump arrays into Result. Every other
        /// field of the result comes from the text boxes.
        /// </summary>
        private readonly AnimDigParams _p;
        /// <summary>
        /// This flag is false while the constructor fills the boxes, so text changes made there
        /// don't rebuild the hint from half-filled boxes. The constructor then calls UpdateHint
        /// once itself.
        /// </summary>
        private bool _ready;

        /// <summary>
        /// Result stays null until OK passes every check. A caller should read it only after the
        /// dialog returns true.
        /// </summary>
        public AnimDigParams? Result { get; private set; }

        public DigCycleWIN(AnimDigParams p, string machine, string reachText)
        {
            InitializeComponent();
            _p = p;
            TxtMachine.Text = "Máy: " + machine;
            // ANIM → toạ độ Revit
            var (dx, dy, dz) = AnimCoords.ToRevit(p.Dig[0], p.Dig[1], p.Dig[2]);
            var (ux, uy, uz) = AnimCoords.ToRevit(p.Dump[0], p.Dump[1], p.Dump[2]);
            TxtPoints.Text =
                $"Điểm đào: X {F(dx)}, Y {F(dy)}, Z {F(dz)} m. Chỗ đổ: X {F(ux)}, Y {F(uy)}, Z {F(uz)} m.";
            TxtReach.Text = reachText;
            TxtStart.Text = F(p.Start);
            TxtCount.Text = p.Count.ToString(Vn);
            TxtCycle.Text = F(p.Cycle);
            TxtFirst.Text = F(p.FirstDepth);
            TxtStep.Text = F(p.DepthStep);
            TxtDrag.Text = F(p.Drag);
            TxtClear.Text = F(p.Clearance);
            _ready = true;
            UpdateHint();
            // Focus goes to the count box with its text selected, so the user can type over the
            // value at once.
            Loaded += (_, _) => { TxtCount.Focus(); TxtCount.SelectAll(); };
        }

        /// <summary>
        /// The "0.##" format keeps at most two decimals and drops trailing zeros: 2.5 gives "2,5",
        /// 3.0 gives "3", and 1.236 gives "1,24".
        /// </summary>
        private static string F(double v) => v.ToString("0.##", Vn);
        private static bool Num(System.Windows.Controls.TextBox tb, out double v) => AnimNumConverter.TryParse(tb.Text, out v);

        private void Any_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_ready) UpdateHint();
        }

        private void UpdateHint()
        {
            // Only start, count and cycle feed the hint, and the count is rounded first. For
            // example, start 10, count 3.4 (rounded to 3) and cycle 20 give an end at second 70.
            // These checks are looser than OK's ranges.
            if (Num(TxtStart, out double s) && Num(TxtCount, out double n) && Num(TxtCycle, out double c) && n >= 1 && c > 0)
            {
                // thời điểm kết thúc = bắt đầu + số lần múc × giây mỗi lần
                TxtHint.Text =
                    "Mỗi lần: cắm gầu, múc (kéo về, cụp gầu), nâng, quay tới chỗ đổ, mở gầu đổ, quay về. " +
                    "Kết thúc ở giây " + F(s + Math.Round(n) * c) + "; cảnh ngắn hơn thì Thời lượng tự tăng. " +
                    "Máy đứng yên trong lúc đào (vị trí máy lấy tại giây bắt đầu).";
            }
            else TxtHint.Text = "Nhập số (dấu phẩy thập phân).";
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            // The checks run top to bottom. The first bad box gets the message and focus, and the
            // boxes after it are not checked.
            if (!Num(TxtStart, out double s) || s < 0) { Bad(TxtStart, "Giây bắt đầu phải là số không âm."); return; }
            if (!Num(TxtCount, out double n) || n < 1 || n > 50) { Bad(TxtCount, "Số lần múc từ 1 đến 50."); return; }
            if (!Num(TxtCycle, out double c) || c < 4 || c > 600) { Bad(TxtCycle, "Giây mỗi lần từ 4 đến 600."); return; }
            if (!Num(TxtFirst, out double d1) || d1 < 0 || d1 > 20) { Bad(TxtFirst, "Độ sâu lần đầu từ 0 đến 20 m."); return; }
            if (!Num(TxtStep, out double d2) || d2 < 0 || d2 > 5) { Bad(TxtStep, "Sâu thêm mỗi lần từ 0 đến 5 m."); return; }
            if (!Num(TxtDrag, out double dr) || dr < 0 || dr > 10) { Bad(TxtDrag, "Kéo gầu từ 0 đến 10 m."); return; }
            if (!Num(TxtClear, out double cl) || cl < 0 || cl > 20) { Bad(TxtClear, "Độ nâng từ 0 đến 20 m."); return; }
            // Start and Cycle are rounded to two decimals. The count uses Math.Round's default
            // round-half-to-even, so 2.5 becomes 2 and 2.6 becomes 3. Depths, drag and lift are
            // kept as typed.
            Result = new AnimDigParams
            {
                Dig = _p.Dig, Dump = _p.Dump,
                Start = Math.Round(s, 2),
                Count = (int)Math.Round(n),
                Cycle = Math.Round(c, 2),
                FirstDepth = d1, DepthStep = d2, Drag = dr, Clearance = cl
            };
            // In WPF, setting DialogResult closes a window opened with ShowDialog, and ShowDialog
            // returns this value.
            DialogResult = true;
        }

        // sai thì focus + bôi đen ô đó; nhắc nằm ở dòng trạng thái
        private void Bad(System.Windows.Controls.TextBox tb, string msg)
        {
            TxtStatus.Text = msg;
            TxtStatus.Foreground = System.Windows.Media.Brushes.OrangeRed;
            tb.Focus();
            tb.SelectAll();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        // Enter = OK, trừ ô đang mở dropdown (giữ chọn item); Escape = hủy
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (System.Windows.Input.Keyboard.FocusedElement is System.Windows.Controls.ComboBoxItem
                || (System.Windows.Input.Keyboard.FocusedElement as System.Windows.Controls.ComboBox)?.IsDropDownOpen == true)
                return;
            // Marking the key handled stops it from reaching the focused box. Enter calls the OK
            // handler directly, so the same checks still run.
            if (e.Key == Key.Escape) { e.Handled = true; DialogResult = false; }
            else if (e.Key == Key.Enter) { e.Handled = true; BtnOk_Click(this, new RoutedEventArgs()); }
        }
    }
}
