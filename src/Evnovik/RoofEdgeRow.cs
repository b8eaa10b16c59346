/*
 * A bindable row for one roof edge, holding its loop, index, length and the slope and overhang
 * text. The Def, SlopeText and OverText setters raise both PropertyChanged and the parameterless
 * Changed event. The hint and OverOn setters raise only PropertyChanged, so Changed listeners see
 * only edits to edge data.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Win32;

namespace GalvoFen.Evnovik
{
    public sealed class RoofEdgeRow : INotifyPropertyChanged
    {
        /// <summary>
        /// A fixed vi-VN culture keeps LenText in Vietnamese number format whatever the thread
        /// culture is.
        /// </summary>
        private static readonly CultureInfo Vn = CultureInfo.GetCultureInfo("vi-VN");

        private bool _def;
        private string _slope = "";
        private string _over = "";
        private string _slopeHint = "";
        private string _overHint = "";
        private bool _overOn = true;
        public int Loop { get; init; }
        public int Index { get; init; }
        public double Len { get; init; }
        public string Name { get; init; } = "";
        /// <summary>
        /// This keeps at most three decimals and drops trailing zeros: 2.5 gives "2,5" and 3.14159
        /// gives "3,142".
        /// </summary>
        public string LenText => Len.ToString("0.###", Vn);
        /// <summary>
        /// Any loop above zero counts as a hole edge, which switches both DefTip and DefDefault.
        /// </summary>
        public bool Hole => Loop > 0;
        // plan-2 b7: cạnh tạo LỖ mái giờ được định dốc (cấu hình lỗ nghiêng/giếng trời)
        public bool Def {
            get => _def;
            set { if (_def != value) { _def = value; On(); Changed?.Invoke(); } }
        }
        public string SlopeText {
            get => _slope;
            // A null value is stored as an empty string, so readers never see null.
            set { if (_slope != value) { _slope = value ?? ""; On(); Changed?.Invoke(); } }
        }
        public string OverText {
            get => _over;
            set { if (_over != value) { _over = value ?? ""; On(); Changed?.Invoke(); } }
        }
        // M5: gợi ý são chung grid — 0/placeholder khi ô có key nhiều giá trị
        public string SlopeHint {
            get => _slopeHint;
            set { if (_slopeHint != value) { _slopeHint = value ?? ""; On(); } }
        }
        public string OverHint {
            get => _overHint;
            set { if (_overHint != value) { _overHint = value ?? ""; On(); } }
        }
        public bool OverOn {
            get => _overOn;
            set { if (_overOn != value) { _overOn = value; On(); } }
        }
        public string DefTip => Hole
            ? "Cạnh lỗ định dốc: mái dốc xuống lỗ (sân trong). Lỗ không có cạnh nào định dốc là lỗ cắt xuyên mái (giếng trời, ống khói)"
            : "Định dốc: mặt mái dốc lên từ cạnh vào trong. Bỏ chọn: cạnh đầu hồi (mặt đứng, như tường hồi)";
        public bool DefDefault => !Hole;
        public event System.Action Changed;
        /// <summary>
        /// CallerMemberName fills n with the calling property's name, so each setter reports
        /// itself.
        /// </summary>
        private void On([System.Runtime.CompilerServices.CallerMemberName] string n = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
        public event PropertyChangedEventHandler PropertyChanged;
    }

}
