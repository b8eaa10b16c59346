/*
 * Shows a dialog that lists the camera views saved in Sets, lets the user filter them, and returns
 * the chosen view with an output size and a background-sky choice. The constructor loads every
 * valid view into _all, then marks the window ready and runs the filter and the size preview. The
 * XAML handlers then refilter the list, recompute the size text and update the OK button. Accept
 * copies the selection into Result, LongPx and EnvShot before closing with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GalvoFen.Sets;

namespace GalvoFen.Anim4D
{
    /// <summary>
    /// Chọn một góc nhìn đã lưu trong Sets > Camera để chụp ảnh, chọn độ phân giải
    /// và có dùng trời nền đã lưu cùng góc nhìn hay không.
    /// </summary>
    public partial class SiteCamPickWIN : Window
    {
        /// <summary>
        /// Frame width and height in metres. Non-positive inputs fall back to 4 x 2.25, so the
        /// aspect ratio in UpdateSize never divides by zero.
        /// </summary>
        readonly double _w, _h;
        /// <summary>
        /// Stays false until Load has filled _all, so the XAML handlers that run during
        /// InitializeComponent do nothing until then.
        /// </summary>
        bool _ready;
        /// <summary>
        /// The unfiltered rows. ApplyFilter derives the visible list from these on every change.
        /// </summary>
        readonly List<SiteCamPickRow> _all = new();

        /// <summary>Góc nhìn được chọn, hoặc null nếu huỷ.</summary>
        public SiteDecorCam Result { get; private set; }
        /// <summary>Cạnh dài của ảnh sẽ chụp ra, điểm ảnh.</summary>
        public int LongPx { get; private set; } = 2400;
        /// <summary>True thì dùng trời nền đã chọn trong Sets lúc lưu góc nhìn.</summary>
        public bool EnvShot { get; private set; } = true;

        public SiteCamPickWIN(double w, double h)
        {
            InitializeComponent();
            _w = w > 0 ? w : 4;
            _h = h > 0 ? h : 2.25;
            Load();
            _ready = true;
            ApplyFilter();
            UpdateSize();
            // Selects the first row once the window is shown, so Enter or OK works without
            // clicking.
            Loaded += (_, _) =>
            {
                if (LstViews.Items.Count > 0) LstViews.SelectedIndex = 0;
                LstViews.Focus();
            };
        }

        void Load()
        {
            List<Dictionary<string, object>> rows;
            // If the call throws, the list stays empty and ApplyFilter shows the empty-state hint
            // instead.
            try { rows = SetVM.SheetViews(300); }
            catch (Exception) { rows = new List<Dictionary<string, object>>(); }
            foreach (Dictionary<string, object> r in rows)
            {
                // Rows without a "view" dictionary of numbers are skipped.
                if (!r.TryGetValue("view", out object vo) || vo is not Dictionary<string, double> v) continue;
                string name = r.TryGetValue("name", out object no) ? no as string ?? "" : "";
                string group = r.TryGetValue("group", out object go) ? go as string ?? "" : "";
                // A missing, non-string or blank "env" ends up null, which later means no saved
                // sky.
                string env = r.TryGetValue("env", out object eo) ? eo as string : null;
                SiteDecorCam cam = new()
                {
                    Name = string.IsNullOrWhiteSpace(name) ? "Góc nhìn" : name.Trim(),
                    Px = N(v, "px"), Py = N(v, "py"), Pz = N(v, "pz"),
                    Tx = N(v, "tx"), Ty = N(v, "ty"), Tz = N(v, "tz"),
                    Fov = double.IsFinite(N(v, "fov")) ? N(v, "fov") : 60,
                    Env = string.IsNullOrWhiteSpace(env) ? null : env
                };
                // Missing coordinates arrive as NaN from N. Any camera that IsValid rejects is
                // dropped.
                if (!cam.IsValid) continue;
                ImageSource th = r.TryGetValue("thumb", out object tho) ? Thumb(tho as string) : null;
                _all.Add(new SiteCamPickRow
                {
                    Name = cam.Name,
                    Group = group,
                    Thumb = th,
                    Cam = cam,
                    Sub = group + (cam.Env == null ? "" : ", có ngày giờ lúc chụp"),
                    Tip = cam.Name + (group.Length > 0 ? "\n" + group : "") + "\nBấm đúp để chụp ảnh từ góc nhìn này."
                });
            }
        }

        /// <summary>
        /// Returns NaN for a missing key, so Load can tell absent values apart from zero.
        /// </summary>
        static double N(Dictionary<string, double> v, string k) => v.TryGetValue(k, out double x) ? x : double.NaN;

        /// <summary>data:image/jpeg;base64,... thành ảnh nhỏ, không giữ mã gốc.</summary>
        static ImageSource Thumb(string dataUrl)
        {
            if (string.IsNullOrEmpty(dataUrl)) return null;
            try
            {
                // Decodes everything after "base64,", which is 7 characters. For
                // "data:image/jpeg;base64,AAAA", decoding starts at the first 'A'. Any decode
                // failure returns null, and the row shows no thumbnail.
                int k = dataUrl.IndexOf("base64,", StringComparison.Ordinal);
                if (k < 0) return null;
                byte[] b = Convert.FromBase64String(dataUrl.Substring(k + 7));
                BitmapImage bi = new();
                bi.BeginInit();
                // OnLoad reads the whole stream at EndInit. Freeze then makes the image immutable,
                // and 240 is the decode width.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.DecodePixelWidth = 240;
                bi.StreamSource = new System.IO.MemoryStream(b);
                bi.EndInit();
                bi.Freeze();
                return bi;
            }
            catch { return null; }
        }

        void ApplyFilter()
        {
            string q = (TxtFind.Text ?? "").Trim();
            // Matches Name or Group, ignoring case under the current culture. An empty query
            // reuses _all as-is.
            List<SiteCamPickRow> f = string.IsNullOrEmpty(q)
                ? _all
                : _all.Where(x => x.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                    || x.Group.Contains(q, StringComparison.CurrentCultureIgnoreCase)).ToList();
            LstViews.ItemsSource = f;
            TxtInfo.Text = _all.Count == 0
                ? "Sets > Camera chưa có góc nhìn nào: ở khung 3D, bấm nút Camera (hoặc nút máy ảnh trong Sets) để lưu góc nhìn."
                : (f.Count == _all.Count
                    ? $"{_all.Count} góc nhìn trong Sets > Camera. Bấm đúp để chụp."
                    : f.Count == 0
                        ? "Không có góc nhìn khớp ô Tìm."
                        : $"{f.Count} / {_all.Count} góc nhìn khớp ô Tìm.");
            // Replacing ItemsSource can clear the selection, so the OK button is re-evaluated.
            UpdateOk();
        }

        void UpdateSize()
        {
            if (!_ready) return;
            int long_ = ResPx();
            // The long side gets the chosen pixel count. A 4 x 2.25 frame at 2400 gives 2400 x
            // 1350. A 2 x 4 frame gives ar 0.5, so 1200 x 2400.
            double ar = _w / _h;
            int iw = ar >= 1 ? long_ : (int)Math.Round(long_ * ar);
            int ih = ar >= 1 ? (int)Math.Round(long_ / ar) : long_;
            CultureInfo V = SiteLayoutVM.Vn;
            TxtSize.Text = $"Ảnh {iw} x {ih} điểm ảnh, đúng tỉ lệ khung {_w.ToString("0.##", V)} x {_h.ToString("0.##", V)} m";
        }

        int ResPx()
        {
            // The Tag is parsed with the invariant culture. With no selection or a non-numeric
            // tag, the size falls back to 2400.
            if (CbbRes.SelectedItem is ComboBoxItem it && it.Tag is string t
                && int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out int p))
                return p;
            return 2400;
        }

        void UpdateOk()
        {
            BtnOk.IsEnabled = LstViews.SelectedItem is SiteCamPickRow;
            TxtStatus.Text = LstViews.SelectedItem is SiteCamPickRow r ? "Góc nhìn: " + r.Name : "";
        }

        void TxtFind_TextChanged(object sender, TextChangedEventArgs e) { if (_ready) ApplyFilter(); }
        void CbbRes_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateSize();
        void LstViews_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateOk();
        void LstViews_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (LstViews.SelectedItem is SiteCamPickRow) Accept();
        }
        void BtnOk_Click(object sender, RoutedEventArgs e) => Accept();
        /// <summary>
        /// Cancelling leaves Result null.
        /// </summary>
        void BtnCancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }

        void Accept()
        {
            if (LstViews.SelectedItem is not SiteCamPickRow r) return;
            Result = r.Cam;
            LongPx = ResPx();
            // The saved sky is used only when the first option is selected and the view actually
            // stored one.
            EnvShot = CbbEnv.SelectedIndex == 0 && r.Cam.Env != null;
            DialogResult = true;
            Close();
        }

        void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) { e.Handled = true; DialogResult = false; Close(); }
            else if (e.Key == Key.Enter && !(Keyboard.FocusedElement is TextBox) && LstViews.SelectedItem is SiteCamPickRow)
            {
                e.Handled = true;
                Accept();
            }
        }
    }
}
