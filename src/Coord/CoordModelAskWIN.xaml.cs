/*
 * Shows a modal dialog that tells the user how far a model sits from existing content, then asks
 * how to reposition it. The constructor fills in the texts and disables each option whose
 * precondition is unmet, dimming that option's description. OK turns the checked radio button into
 * Choice, while Close and Esc set Keep. Enter and Esc are routed to those same two handlers from
 * PreviewKeyDown.
 */
using System.Windows;
using System.Windows.Input;

namespace GalvoFen.Coord
{
    /// <summary>Cửa sổ Vị trí mô hình: khung được đưa vào, lý do, và các lựa chọn.</summary>
    public partial class CoordModelAskWIN : Window
    {
        /// <summary>Lựa chọn đã chọn; Keep khi đóng bằng Đóng hoặc Esc.</summary>
        public CoordAskChoice Choice { get; private set; }

        public CoordModelAskWIN(string name, double gap, bool vsSite, bool canCenter,
                                bool canMap, bool mapFromFile = false, string pbpAxes = null)
        {
            InitializeComponent();
            TxtModel.Text = "Mô hình \"" + name + "\"";
            // vsSite picks the wording: true measures the gap to devices and trees on the site
            // plan, false measures it to other buildings in the project.
            TxtWhy.Text = vsSite
                ? "nằm cách thiết bị, cây đã bố trí trên mặt bằng " + CoordText.Km(gap) + ". "
                  + "Có thể file vừa xuất theo gốc toạ độ khác lần trước."
                : "nằm cách công trình đang có trong dự án " + CoordText.Km(gap) + ", có thể không cùng hệ toạ độ.";

            RdMap.IsEnabled = canMap;
            TxtMap.Opacity = canMap ? 1 : 0.5;
            // When mapping is allowed and mapFromFile is false, TxtMap keeps the text it was given
            // in XAML.
            if (!canMap)
                TxtMap.Text = "Cần file có IfcMapConversion (xuất IFC4 có mã EPSG) hoặc toạ độ trong file đã theo hệ quốc gia, và dự án đã khai hệ toạ độ quốc gia.";
            else if (mapFromFile)
                TxtMap.Text = "File không ghi IfcMapConversion nhưng toạ độ trong file đã theo hệ quốc gia: coi đó là Đông, Bắc, cao độ rồi đặt theo hệ toạ độ đã khai của dự án.";

            RdCenter.IsEnabled = canCenter;
            TxtCenter.Opacity = canCenter ? 1 : 0.5;
            if (!canCenter) TxtCenter.Text = "Cần ít nhất 1 mô hình khác trong dự án để canh tâm.";

            // The Pbp option is enabled only when pbpAxes has non-blank text, and that axis label
            // is quoted in the description.
            var hasPbp = !string.IsNullOrWhiteSpace(pbpAxes);
            RdPbp.IsEnabled = hasPbp;
            TxtPbp.Opacity = hasPbp ? 1 : 0.5;
            TxtPbp.Text = hasPbp
                ? "Như link Project Base Point to Project Base Point của Revit: khớp giao trục " + pbpAxes
                  + " (nơi đặt Project Base Point) của mô hình này với mô hình chuẩn, giữ cao độ."
                : "Cần lưới trục trong file IFC của cả 2 mô hình, có cùng giao trục đặt Project Base Point (chọn trục ở cửa sổ Hệ toạ độ, mặc định 1 x A).";
        }

        /// <summary>Đồng ý: dãy chọn quyết định lựa chọn.</summary>
        void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            // The buttons are tested in the order Map, Center, Pbp, Manual, so the first checked
            // one wins; with none checked the result is Keep.
            Choice = RdMap.IsChecked == true ? CoordAskChoice.Map
                   : RdCenter.IsChecked == true ? CoordAskChoice.Center
                   : RdPbp.IsChecked == true ? CoordAskChoice.Pbp
                   : RdManual.IsChecked == true ? CoordAskChoice.Manual
                   : CoordAskChoice.Keep;
            DialogResult = true;
        }

        /// <summary>Đóng: giữ mô hình ở vị trí hiện tại (cũng là Esc).</summary>
        void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Choice is set before closing so the caller reads Keep even though DialogResult is
            // false.
            Choice = CoordAskChoice.Keep;
            DialogResult = false;
        }

        /// <summary>Esc là Đóng (giữ vị trí), Enter là Đồng ý.</summary>
        void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Handled is set so the focused control does not also act on the key.
            if (e.Key == Key.Escape) { e.Handled = true; BtnClose_Click(this, new RoutedEventArgs()); }
            else if (e.Key == Key.Enter) { e.Handled = true; BtnOk_Click(this, new RoutedEventArgs()); }
        }
    }
}
