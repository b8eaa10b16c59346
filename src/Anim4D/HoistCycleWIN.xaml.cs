/*
 * Dialog that edits the up-and-down cycle of a hoist cage and, when confirmed, returns a new
 * AnimHoistParams in Result. The constructor reads the cage's travel range, fills every box from
 * the given parameters and then turns on live recalculation. Each text change rebuilds a preview
 * parameter set whose timings are computed against the cage and shown in the hint line, with
 * levels outside travel flagged. OK checks the boxes in order and stops at the first failure with
 * a message and focus on that box. Otherwise it builds Result, keeping the cage from the input
 * parameters.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace GalvoFen.Anim4D
{
    /// <summary>
    /// Thông số cho chu trình thang máy chạy lên xuống: cao độ tầng dưới, tầng trên, giây bắt đầu,
    /// số lượt, tốc độ, giây dừng, giây đóng mở cửa.
    /// </summary>
    public partial class HoistCycleWIN : Window
    {
        /// <summary>
        /// Vietnamese culture, so numbers show with a decimal comma, matching the hint that asks
        /// for comma decimals.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Vn =
            System.Globalization.CultureInfo.GetCultureInfo("vi-VN");

        /// <summary>
        /// Input parameters: only their Cage is carried into Result, and every other value comes
        /// from the boxes.
        /// </summary>
        private readonly AnimHoistParams _p;
        private readonly AnimHoistCage _cage;
        private readonly double _lo, _hi; // hành trình của lồng, theo cao độ 3D
        /// <summary>
        /// Stays false until the constructor has filled every box, so the TextChanged handler does
        /// not build hints from half-filled fields.
        /// </summary>
        private bool _ready;

        public AnimHoistParams? Result { get; private set; }

        public HoistCycleWIN(AnimHoistParams p, AnimHoistCage cage, string device)
        {
            InitializeComponent();
            _p = p;
            _cage = cage;
            // FloorAt is taken at both Min and Max and then ordered, so _lo is never above _hi
            // whichever end gives the lower floor.
            _lo = Math.Min(cage.FloorAt(cage.Min), cage.FloorAt(cage.Max));
            _hi = Math.Max(cage.FloorAt(cage.Min), cage.FloorAt(cage.Max));
            TxtDevice.Text = device + ": " + cage.Label.ToLowerInvariant();
            TxtRange.Text = $"Mặt sàn lồng chạy được từ cao độ {F(_lo)} đến {F(_hi)} m (theo số đốt thân đang đặt). " +
                            "Cao độ là cao độ trong vùng 3D (như số đo của nút Đo).";
            TxtLow.Text = F(p.Low);
            TxtHigh.Text = F(p.High);
            TxtStart.Text = F(p.Start);
            TxtTrips.Text = p.Trips.ToString(Vn);
            TxtSpeed.Text = F(p.Speed);
            TxtDwellTop.Text = F(p.DwellTop);
            TxtDwellBottom.Text = F(p.DwellBottom);
            TxtDoor.Text = F(p.DoorTime);
            // Without a door the door-time box is disabled but keeps its value, which is still
            // parsed for the hint and checked on OK.
            bool hasDoor = cage.Door is not null;
            TxtDoor.IsEnabled = hasDoor;
            TxtDoorNote.Text = hasDoor ? "" : "lồng không có cửa";
            _ready = true;
            UpdateHint();
            Loaded += (_, _) => { TxtTrips.Focus(); TxtTrips.SelectAll(); };
        }

        /// <summary>
        /// Shows up to two decimals and drops trailing zeros: 3.5 gives "3,5" and 12.0 gives "12".
        /// </summary>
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

        // Ghi chú khi cao độ nằm ngoài hành trình của lồng; quá hành trình thì nói thiếu bao nhiêu đốt thân.
        private string RangeNote(double y)
        {
            // Both ends allow a 0.01 m tolerance: with _lo = 0, a level of -0.005 counts as in
            // range while -0.02 is below travel.
            if (y < _lo - 0.01)
                return "dưới hành trình";
            if (y <= _hi + 0.01)
                return "";
            // Above travel the cage is asked how many more sections the level needs; a null or
            // non-positive answer falls back to the note without a count.
            int? need = _cage.SectionsNeeded(y);
            return need is > 0 ? $"quá hành trình, thiếu {need} đốt" : "quá hành trình";
        }

        private void UpdateHint()
        {
            // Each level note is set on its own, so one level can be flagged while other boxes are
            // still invalid.
            TxtLowNote.Text = Num(TxtLow, out double lowv) ? RangeNote(lowv) : "";
            TxtHighNote.Text = Num(TxtHigh, out double highv) ? RangeNote(highv) : "";
            if (Num(TxtStart, out double start) && Num(TxtTrips, out double trips) &&
                Num(TxtSpeed, out double speed) && speed > 0 &&
                Num(TxtDwellTop, out double dwellTop) && Num(TxtDwellBottom, out double dwellBottom) &&
                Num(TxtDoor, out double door) && TxtLow.Text.Length > 0 && TxtHigh.Text.Length > 0)
            {
                bool withDoor = AnimHoistParams.HasDoor(_cage);
                var p = new AnimHoistParams
                {
                    Low = lowv,
                    High = highv,
                    Start = start,
                    Trips = (int)Math.Round(trips),
                    Speed = speed,
                    DwellTop = dwellTop,
                    DwellBottom = dwellBottom,
                    DoorTime = door
                };
                // The higher of the two levels decides how many sections are reported as missing.
                string need = _cage.NeedText(Math.Max(lowv, highv), Vn);
                // Any non-empty range note marks the cycle as out of travel and adds the sentence
                // saying the cage stops at the end of its travel.
                bool outOfRange = RangeNote(lowv).Length > 0 || RangeNote(highv).Length > 0;
                TxtHint.Text =
                    $"Mỗi lượt {F(p.TripTime(_cage))} giây: {(withDoor ? "đóng cửa, " : "")}" +
                    $"chạy lên {F(p.Distance(_cage))} m trong {F(p.TravelTime(_cage))} giây, " +
                    $"{(withDoor ? "mở cửa, " : "")}dừng {F(dwellTop)} giây, " +
                    $"{(withDoor ? "đóng cửa, " : "")}chạy về, {(withDoor ? "mở cửa, " : "")}dừng {F(dwellBottom)} giây. " +
                    $"Xong ở giây {F(p.End(_cage))} (cảnh ngắn hơn thì Thời lượng tự tăng)." +
                    (outOfRange
                        ? " Ngoài hành trình nên lồng dừng ở đầu hành trình" +
                          (need.Length > 0 ? "; " + need + " (dòng đốt thân trong bảng tư thế, hoặc mốc nâng ở Bố trí mặt bằng)." : ".")
                        : "");
            }
            else
            {
                // Shown when a box does not parse, when speed is not positive, or when a level box
                // is empty.
                TxtHint.Text = "Nhập số (dấu phẩy thập phân).";
            }
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            if (!Num(TxtLow, out double low)) { Bad(TxtLow, "Cao độ tầng dưới phải là số."); return; }
            if (!Num(TxtHigh, out double high)) { Bad(TxtHigh, "Cao độ tầng trên phải là số."); return; }
            // The gap is compared as an absolute value, so the lower-floor level may be entered
            // above the upper one; 10 and 10.05 are rejected.
            if (Math.Abs(high - low) < 0.1) { Bad(TxtHigh, "Tầng trên và tầng dưới phải cách nhau ít nhất 0,1 m."); return; }
            if (!Num(TxtStart, out double start) || start < 0) { Bad(TxtStart, "Giây bắt đầu phải là số không âm."); return; }
            // The range check runs before rounding, so 50.4 passes and is stored as 50, while 0.6
            // is rejected.
            if (!Num(TxtTrips, out double trips) || trips < 1 || trips > 50) { Bad(TxtTrips, "Số lượt từ 1 đến 50."); return; }
            if (!Num(TxtSpeed, out double speed) || speed < 1 || speed > 600) { Bad(TxtSpeed, "Tốc độ từ 1 đến 600 m/phút."); return; }
            if (!Num(TxtDwellTop, out double dwellTop) || dwellTop < 0 || dwellTop > 3600) { Bad(TxtDwellTop, "Giây dừng từ 0 đến 3600."); return; }
            if (!Num(TxtDwellBottom, out double dwellBottom) || dwellBottom < 0 || dwellBottom > 3600) { Bad(TxtDwellBottom, "Giây dừng từ 0 đến 3600."); return; }
            if (!Num(TxtDoor, out double door) || door < 0 || door > 60) { Bad(TxtDoor, "Giây đóng, mở cửa từ 0 đến 60."); return; }
            // Only Start is rounded to two decimals and Trips to a whole number; the other values
            // are stored as entered.
            Result = new AnimHoistParams
            {
                Cage = _p.Cage,
                Low = low,
                High = high,
                Start = Math.Round(start, 2),
                Trips = (int)Math.Round(trips),
                Speed = speed,
                DwellTop = dwellTop,
                DwellBottom = dwellBottom,
                DoorTime = door
            };
            // Setting DialogResult closes a window opened with ShowDialog, and the caller then
            // reads Result.
            DialogResult = true;
        }

        /// <summary>
        /// Puts the message in the status line in orange-red and selects the offending box so the
        /// user can retype it.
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
            // Escape and Enter are caught in the preview phase, so they cancel or confirm from any
            // box; Enter runs the same checks as the OK button.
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
