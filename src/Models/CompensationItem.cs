using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GalvoFen.Models
{
    /// <summary>
    /// **GalvoFen — chuẩn bảng Chi phí bồi thường** — mỗi dòng trong bảng theo luật.
    ///
    /// CẤU TRÚC (2 cấp):
    /// 1. DÒNG CHA (<see cref="IsParent"/>=true) — code mục như "BT.DAT". Thành tiền lấy từ
    ///    <see cref="RollupAmount"/> (tổng các dòng con). Không cho user nhập số cha thủ công.
    /// 2. DÒNG CON — code như "BT.DAT.01" (1 thửa đất cụ thể), "BT.DAT.02" ... tham chiếu
    ///    <see cref="ParentCode"/>. Dòng con cho user nhập Quantity (m²/hộ/suất) + UnitPrice
    ///    (đơn giá bảng giá đất/hệ số tỉnh).
    /// </summary>
    public class CompensationItem : INotifyPropertyChanged
    {
        private string _code = "";
        private string _name = "";
        /// <summary>
        /// A new item starts in the land category, matching the first entry in Categories and
        /// CategoryColors.
        /// </summary>
        private string _category = "Bồi thường về đất";
        private bool _isParent;
        private string _parentCode = "";
        private string _unit = "";
        private double _quantity;
        private double _unitPrice;
        private double _rollupAmount;
        /// <summary>
        /// Rows start active, so a new child row counts toward Amount until it is switched off.
        /// </summary>
        private bool _isActive = true;
        private string _notes = "";

        /// <summary>Mã hạng mục — "BT.DAT" (cha) hoặc "BT.DAT.01" (con).</summary>
        public string Code { get => _code; set { _code = value ?? ""; OnPropertyChanged(); } }

        /// <summary>Tên tiếng việt hiển thị ("Bồi thường đất tỉnh Khánh Hòa", hay "Bồi thường về đất").</summary>
        public string Name { get => _name; set { _name = value ?? ""; OnPropertyChanged(); } }

        /// <summary>Danh mục NĐ 47 — Bồi thường / Hỗ trợ / Tái định cư / Tổ chức thực hiện.</summary>
        public string Category { get => _category; set { _category = value ?? ""; OnPropertyChanged(); } }

        /// <summary>True = dòng CHA (readonly, tự tính rollup từ con). False = dòng CON (user nhập Quantity + Unit Price).</summary>
        public bool IsParent { get => _isParent; set { if (_isParent == value) return; _isParent = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsEditableRow)); } }

        /// <summary>Code của cha (chỉ dòng con có tham chiếu, vd "BT.DAT" cho "BT.DAT.01").</summary>
        public string ParentCode { get => _parentCode; set { _parentCode = value ?? ""; OnPropertyChanged(); } }

        /// <summary>Phải editable (con) hay readonly (cha)? UI dùng để bật/tắt inline edit cell.</summary>
        public bool IsEditableRow => !_isParent;

        /// <summary>Đơn vị tính — "m²", "hộ", "suất", "khoản".</summary>
        public string Unit { get => _unit; set { _unit = value ?? ""; OnPropertyChanged(); } }

        /// <summary>Khối lượng — m²/hộ/suất/khoản. Chỉ relevant cho dòng con. Dòng cha: bỏ qua (tính từ rollup).</summary>
        public double Quantity
        {
            get => _quantity;
            set
            {
                // Changes under 0.0001 are ignored, so rounding noise from cell editing raises no
                // PropertyChanged and does not recompute Amount. The check runs on the raw value
                // before clamping, so any negative input that differs from the stored value passes
                // through.
                if (Math.Abs(_quantity - value) < 0.0001) return;
                // Negative quantities are stored as 0. For example, setting -5 stores 0 and still
                // raises both notifications.
                _quantity = Math.Max(0, value);
                OnPropertyChanged();
                OnPropertyChanged(nameof(Amount));
            }
        }

        /// <summary>Đơn giá — VNĐ. Chỉ relevant cho dòng con.</summary>
        public double UnitPrice
        {
            get => _unitPrice;
            set
            {
                // The tolerance is 0.01 VNĐ, wider than the one for Quantity. Price edits smaller
                // than that are dropped silently.
                if (Math.Abs(_unitPrice - value) < 0.01) return;
                // A negative price is clamped to 0, so a child's Amount is never negative.
                _unitPrice = Math.Max(0, value);
                OnPropertyChanged();
                OnPropertyChanged(nameof(Amount));
            }
        }

        /// <summary>RollupAmount — Σ(child.Amount) cho dòng CHA. Không cho user set cho dòng cha.</summary>
        public double RollupAmount
        {
            get => _rollupAmount;
            set
            {
                // Unlike Quantity and UnitPrice, this value is not clamped, so a negative sum from
                // the caller is kept as given.
                if (Math.Abs(_rollupAmount - value) < 0.01) return;
                _rollupAmount = value;
                OnPropertyChanged();
                // Amount reads _rollupAmount for parent rows, so it must be re-announced whenever
                // the rollup changes.
                OnPropertyChanged(nameof(Amount));
            }
        }

        /// <summary>Thành tiền — dòng CHA: RollupAmount; dòng CON: công thức Quantity × UnitPrice (0 nếu tắt).</summary>
        public double Amount => _isParent ? _rollupAmount : (IsActive ? _quantity * _unitPrice : 0);

        /// <summary>Trạng thái hiển thị — off = dòng con không tính vào thành tiền. Dòng cha luôn lấy RollupAmount.</summary>
        public bool IsActive { get => _isActive; set { if (_isActive == value) return; _isActive = value; OnPropertyChanged(); OnPropertyChanged(nameof(Amount)); } }

        /// <summary>Ghi chú căn cứ (v.d. "Quyết định UBND Khánh Hòa 2024"). Cho kế toán audit.</summary>
        public string Notes { get => _notes; set { _notes = value ?? ""; OnPropertyChanged(); } }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the property name when this is called from a setter. Derived
        /// properties such as Amount and IsEditableRow are raised explicitly by name.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        public CompensationItem() { }
    }
}
