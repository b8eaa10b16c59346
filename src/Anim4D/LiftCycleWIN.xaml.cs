/*
 * Dialog that edits one crane lift, from grabbing a load to placing it at a fixed destination, and
 * returns a new AnimLiftParams in Result when confirmed. The constructor shows the crane, the load
 * and the destination converted by AnimCoords.ToRevit. It then fills the time and length boxes and
 * turns on the live hint, which derives grab, release and end times from the start and cycle
 * values. OK checks each box against its range, stops at the first failure, and otherwise builds
 * Result.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace GalvoFen.Anim4D
{
    public partial class LiftCycleWIN : Window
    {
        private static readonly System.Globalization.CultureInfo Vn =
            System.Globalization.CultureInfo.GetCultureInfo("vi-VN");

        private readonly AnimLiftParams _p;
        /// <summary>
        /// Kept false while the constructor fills the boxes, so text changes during setup do not
        /// rebuild the hint.
        /// </summary>
        private bool _ready;

        public AnimLiftParams? Result { get; private set; }

        public LiftCycleWIN(AnimLiftParams p, string crane, string load, string reachText)
        {
            InitializeComponent();
            _p = p;
            TxtCrane.Text = "Cẩu: " + crane;
            (double x, double y, double z) = AnimCoords.ToRevit(p.Dest[0], p.Dest[1], p.Dest[2]);
            TxtLoad.Text = $"Vật: {load}. Chỗ đặt (đáy vật): X {F(x)}, Y {F(y)}, Z {F(z)} m.";
            TxtReach.Text = reachText;
            TxtStart.Text = F(p.Start);
            TxtCycle.Text = F(p.Cycle);
            TxtSling.Text = F(p.Sling);
            TxtClear.Text = F(p.Clearance);
            _ready = true;
            UpdateHint();
            Loaded += (_, _) => { TxtCycle.Focus(); TxtCycle.SelectAll(); };
        }

        private static string F(double v) => v.ToString("0.##", Vn);

        private static bool Num(System.Windows.Controls.TextBox tb, out double v) =>
            AnimNumConverter.TryParse(tb.Text, out v);

        private void Any_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_ready)
            {
                UpdateHint();
            }
        }

        private void UpdateHint()
        {
            // The preview needs only Start and Cycle; here Cycle only has to be positive, though
            // OK demands at least 8 seconds.
            if (Num(TxtStart, out double start) && Num(TxtCycle, out double cycle) && cycle > 0)
            {
                // A throwaway parameter set whose TGrab, TRelease and End give the times quoted in
                // the hint.
                var p = new AnimLiftParams { Start = start, Cycle = cycle };
                TxtHint.Text =
                    $"Móc tới trên vật, hạ móc, gắp ở giây {F(p.TGrab)}, nâng, quay mâm và chạy xe con tới trên chỗ đặt, " +
                    $"hạ, đặt vật và thả ở giây {F(p.TRelease)}, nâng móc lên (xong ở giây {F(p.End)}; cảnh ngắn hơn thì Thời lượng tự tăng). " +
                    "Vật treo giữ nguyên hướng, đặt đúng hướng như lúc gắp. Cẩu đứng yên (vị trí lấy tại giây bắt đầu).";
            }
            else
            {
                TxtHint.Text = "Nhập số (dấu phẩy thập phân).";
            }
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            if (!Num(TxtStart, out double start) || start < 0) { Bad(TxtStart, "Giây bắt đầu phải là số không âm."); return; }
            // Cycle must be 8 to 1800 seconds and, like Start, is rounded to two decimals when
            // stored; Sling and Clearance are stored as entered.
            if (!Num(TxtCycle, out double cycle) || cycle < 8 || cycle > 1800) { Bad(TxtCycle, "Thời gian 1 lần cẩu từ 8 đến 1800 giây."); return; }
            if (!Num(TxtSling, out double sling) || sling < 0 || sling > 30) { Bad(TxtSling, "Dây treo từ 0 đến 30 m."); return; }
            if (!Num(TxtClear, out double clear) || clear < 0 || clear > 100) { Bad(TxtClear, "Độ nâng từ 0 đến 100 m."); return; }
            // Load and Dest come unchanged from the input parameters; the dialog only edits
            // timing, sling length and clearance.
            Result = new AnimLiftParams
            {
                Load = _p.Load,
                Dest = _p.Dest,
                Start = Math.Round(start, 2),
                Cycle = Math.Round(cycle, 2),
                Sling = sling,
                Clearance = clear
            };
            DialogResult = true;
        }

        /// <summary>
        /// Shows the message in orange-red and selects the offending box for retyping.
        /// </summary>
        private void Bad(System.Windows.Controls.TextBox tb, string msg)
        {
            TxtStatus.Text = msg;
            TxtStatus.Foreground = System.Windows.Media.Brushes.OrangeRed;
            tb.Focus();
            tb.SelectAll();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Ô danh sách đang mở: Enter/Esc ở đó để combobox tự đóng (chọn xong), không phải lệnh OK.
            if (Keyboard.FocusedElement is System.Windows.Controls.ComboBoxItem
                || (Keyboard.FocusedElement is System.Windows.Controls.ComboBox cb && cb.IsDropDownOpen))
            {
                return;
            }
            // Keys that reach this point close or confirm the dialog; Enter goes through the full
            // checks of BtnOk_Click.
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                DialogResult = false;
            }
            else if (e.Key == Key.Enter)
            {
                e.Handled = true;
                BtnOk_Click(this, new RoutedEventArgs());
            }
        }
    }
}
