using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GalvoFen.Coord
{
    /// <summary>Cửa sổ khai toạ độ quốc gia tại một điểm (PBP hoặc SurveyPoint).</summary>
    public partial class CoordPointDeclareWIN : Window
    {
        /// <summary>
        /// Keeps the exact starting angle and its displayed text. If the user leaves the text
        /// unchanged, the original value is used instead of re-parsing the rounded display, so the
        /// angle does not drift on each save.
        /// </summary>
        readonly double? _atn0;
        readonly string _atnText0;

        /// <summary>Toạ độ Bắc đã nhập, m.</summary>
        public double N { get; private set; }
        /// <summary>Toạ độ Đông đã nhập, m.</summary>
        public double E { get; private set; }
        /// <summary>Cao độ đã nhập, m; null khi để trống (giữ cao độ đang có).</summary>
        public double? H { get; private set; }
        /// <summary>Angle to True North đã nhập; null khi để trống (giữ Atn đang có).</summary>
        public double? Atn { get; private set; }

        public CoordPointDeclareWIN(string name, CoordNorthGeo geo, double? atn,
                                    string key = null, double? v = null)
        {
            InitializeComponent();
            TxtTitle.Text = "Khai hệ toạ độ quốc gia tại " + name;
            TxtInfo.Text = "Nhập toạ độ quốc gia (vd VN-2000) của " + name
                           + " và Angle to True North (góc từ Bắc dự án tới Bắc thật như Revit). Mọi toạ độ quốc gia của dự án đổi theo, mô hình đứng yên.";
            if (geo != null)
            {
                TxtN.Text = CoordText.F(geo.N, 3);
                TxtE.Text = CoordText.F(geo.E, 3);
                TxtH.Text = CoordText.F(geo.H, 3);
            }
            _atn0 = atn;
            _atnText0 = atn is { } a ? CoordFrameWIN.Ang(a) : "";
            TxtAtn.Text = _atnText0;
            // Mở từ một ô đã bấm (N, E, H hoặc Atn): điền sẵn giá trị đưa vào cho ô đó.
            if (key != null && v is { } val && double.IsFinite(val))
            {
                // Unknown keys are ignored, leaving the geo values filled in above.
                var box = key switch { "n" => TxtN, "e" => TxtE, "h" => TxtH, "atn" => TxtAtn, _ => null };
                if (box != null) box.Text = key == "atn" ? CoordFrameWIN.Ang(val) : CoordText.F(val, 3);
            }
        }

        /// <summary>
        /// Runs after layout, so Focus and SelectAll take effect on a visible box.
        /// </summary>
        void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Tiêu điểm vào ô trống đầu tiên (N rồi E), không thì ô N.
            var first = TxtN.Text.Trim() == "" ? TxtN : TxtE.Text.Trim() == "" ? TxtE : TxtN;
            first.Focus();
            first.SelectAll();
        }

        /// <summary>
        /// Shows the message and, when a box is given, focuses it with its text selected for
        /// retyping.
        /// </summary>
        void Err(string text, TextBox tb = null)
        {
            TxtErr.Text = text;
            TxtErr.Visibility = Visibility.Visible;
            if (tb != null) { tb.Focus(); tb.SelectAll(); }
        }

        void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            // N and E are required and parsed as coordinates. H and Atn below may be left blank to
            // keep the current values.
            if (!CoordText.TryCoord(TxtN.Text, out var n) || !double.IsFinite(n)) { Err("Nhập toạ độ Bắc (N/S) của điểm.", TxtN); return; }
            if (!CoordText.TryCoord(TxtE.Text, out var ee) || !double.IsFinite(ee)) { Err("Nhập toạ độ Đông (E/W) của điểm.", TxtE); return; }

            double? h = null;
            if (TxtH.Text.Trim() != "")
            {
                if (!CoordText.TryNum(TxtH.Text, out var hh) || !double.IsFinite(hh)) { Err("Cao độ không hợp lệ (để trống nếu giữ cao độ đang có).", TxtH); return; }
                h = hh;
            }

            double? atn = null;
            var atnText = TxtAtn.Text.Trim();
            if (atnText != "")
            {
                // Matching the original text reuses _atn0. Any edit, even back to the same number,
                // is parsed again.
                if (atnText == _atnText0 && _atn0 is { } atn0) atn = atn0;
                else if (!CoordText.TryNum(atnText, out var at) || !double.IsFinite(at)) { Err("Angle to True North không hợp lệ (để trống nếu giữ Bắc thật đang có).", TxtAtn); return; }
                else atn = at;
            }

            // Results are assigned only after every check passes. A failed check leaves the
            // properties at their previous values and the window open.
            N = n; E = ee; H = h; Atn = atn;
            DialogResult = true;
        }

        /// <summary>Đóng: huỷ khai báo (cũng là Esc).</summary>
        void BtnClose_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        /// <summary>Esc huỷ khai báo như Đóng; Enter là Đồng ý.</summary>
        void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Esc cancels directly without running validation.
            if (e.Key == Key.Escape) { e.Handled = true; DialogResult = false; }
            else if (e.Key == Key.Enter) { e.Handled = true; BtnOk_Click(this, new RoutedEventArgs()); }
        }
    }
}
