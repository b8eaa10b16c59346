using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace GalvoFen.Models
{
    /// <summary>
    /// Chi tiết resource theo chuẩn Dự toán xây dựng Việt Nam
    /// </summary>
    public class ResourceMaster : INotifyPropertyChanged
    {
        /// <summary>
        /// String fields start empty so DisplayName, DetailedDisplay and MatchesKeyword can call
        /// string members without null checks; assigning null through a setter breaks that.
        /// </summary>
        private string _id = "";
        private string _name = "";
        private string _unit = "";
        private string _category = "";
        private string _subCategory = "";
        private string _specification = "";
        private string _manufacturer = "";
        private string _origin = "";
        private string _laborGrade = "";
        private string _machinePower = "";
        private string _sourceDocument = "";
        private bool _isActive = true;
        private string _notes = "";
        private ResourceType _type;

        /// <summary>
        /// ID định dạng: [Loại][5 số] VD: V00001, N00012, M00004
        /// </summary>
        public string Id
        {
            get => _id;
            // Every setter raises PropertyChanged, even when the value is unchanged, and does not
            // raise it for DisplayName or DetailedDisplay.
            set { _id = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Loại tài nguyên: V (Vật liệu), N (Nhân công), M (Máy thi công)
        /// </summary>
        public ResourceType Type
        {
            get => _type;
            set { _type = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Tên chi tiết
        /// </summary>
        public string Name
        {
            get => _name;
            set { _name = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// ĐVT chuẩn theo dự toán
        /// </summary>
        public string Unit
        {
            get => _unit;
            set { _unit = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Nhóm hàng chính
        /// VL.XM, VL.THEP, VL.GACH, VL.GO, VL.CD...
        /// </summary>
        public string Category
        {
            get => _category;
            set { _category = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Nhóm hàng con
        /// </summary>
        public string SubCategory
        {
            get => _subCategory;
            set { _subCategory = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Quy cách tiêu chuẩn TCVN
        /// </summary>
        public string Specification
        {
            get => _specification;
            set { _specification = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Nhà sản xuất
        /// </summary>
        public string Manufacturer
        {
            get => _manufacturer;
            set { _manufacturer = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Xuất xứ
        /// </summary>
        public string Origin
        {
            get => _origin;
            set { _origin = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Danh sách tên gọi khác
        /// </summary>
        public List<string> AlternateNames { get; set; } = new();

        /// <summary>
        /// Bậc thợ (chỉ NC)
        /// VD: 3,5/7 HK (1), 4/7 HK (2)
        /// </summary>
        public string LaborGrade
        {
            get => _laborGrade;
            set { _laborGrade = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Công suất máy (chỉ M)
        /// VD: 410 l, 2 kW, 55 CV
        /// </summary>
        public string MachinePower
        {
            get => _machinePower;
            set { _machinePower = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Nguồn dữ liệu (nơi import hoặc ghi nhận giá)
        /// </summary>
        public string SourceDocument
        {
            get => _sourceDocument;
            set { _sourceDocument = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Both timestamps take local time at construction; nothing in this class updates UpdatedAt
        /// when a property changes.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;

        public DateTime UpdatedAt { get; set; } = DateTime.Now;

        /// <summary>
        /// Kích hoạt / vô hiệu hoá
        /// </summary>
        public bool IsActive
        {
            get => _isActive;
            set { _isActive = value; OnPropertyChanged(); }
        }

        public string Notes
        {
            get => _notes;
            set { _notes = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Display: "V00001 - Thép tròn trơn Φ10 (kg)"
        /// </summary>
        public string DisplayName => _id + " - " + _name + (string.IsNullOrEmpty(_unit) ? "" : " (" + _unit + ")");
        
        /// <summary>
        /// Display dạng detail: Mã + Tên + Quy cách + Nhà sản xuất
        /// </summary>
        public string DetailedDisplay
        {
            get
            {
                // Id and name are always present; specification and manufacturer are appended only
                // when non-empty, so no stray ", " separators appear.
                var parts = new List<string> { _id + " - " + _name };
                if (!string.IsNullOrEmpty(_specification)) parts.Add(_specification);
                if (!string.IsNullOrEmpty(_manufacturer)) parts.Add(_manufacturer);
                return string.Join(", ", parts);
            }
        }

        /// <summary>
        /// Match keyword (tên chính, mã, quy cách + tên thay thế)
        /// </summary>
        public bool MatchesKeyword(string keyword)
        {
            // An empty or whitespace keyword matches everything, so an empty search box shows the
            // whole list.
            if (string.IsNullOrWhiteSpace(keyword)) return true;
            keyword = keyword.Trim();
            
            // Tên chính, mã, quy cách
            if (_name.Contains(keyword, StringComparison.OrdinalIgnoreCase)) return true;
            // Matching is a case-insensitive substring test, so "00012" matches id N00012.
            if (_id.Contains(keyword, StringComparison.OrdinalIgnoreCase)) return true;
            if (_specification.Contains(keyword, StringComparison.OrdinalIgnoreCase)) return true;
            
            // Tên gọi khác
            foreach (var altName in AlternateNames)
            {
                // An alternate name that is null would throw here; the list is expected to hold
                // only non-null strings.
                if (altName.Contains(keyword, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            
            return false;
        }

        /// <summary>
        /// Parse loại từ mã định dạng: V00001 → Material, N00012 → Labor, M00004 → Machine
        /// </summary>
        public static ResourceType? ParseTypeFromId(string id)
        {
            // Only the first character is read, so "Vabc" still parses as Material; use
            // IsValidIdFormat to check the whole id.
            if (string.IsNullOrEmpty(id) || id.Length < 1)
                return null;

            char typeChar = char.ToUpperInvariant(id[0]);
            return typeChar switch
            {
                'V' => ResourceType.Material,
                'N' => ResourceType.Labor,
                'M' => ResourceType.Machine,
                _ => null
            };
        }

        /// <summary>
        /// Lấy prefix ký tự từ loại
        /// </summary>
        public static char GetPrefixForType(ResourceType type)
        {
            // Unknown enum values map to 'X', which IsValidIdFormat rejects, so ids built for them
            // never validate.
            return type switch
            {
                ResourceType.Material => 'V',
                ResourceType.Labor => 'N',
                ResourceType.Machine => 'M',
                _ => 'X'
            };
        }

        /// <summary>
        /// Tạo mã mới theo format [Loại][5 số]
        /// </summary>
        public static string FormatId(ResourceType type, int number)
        {
            char prefix = GetPrefixForType(type);
            // D5 pads to five digits, e.g. 12 gives "V00012"; numbers above 99999 give six or more
            // digits and the id then fails the length-6 check.
            return $"{prefix}{number:D5}";
        }

        /// <summary>
        /// Kiểm tra mã có hợp lệ format không
        /// </summary>
        public static bool IsValidIdFormat(string id)
        {
            // Exactly six characters: one type letter plus five digits.
            if (string.IsNullOrEmpty(id) || id.Length != 6)
                return false;

            // The prefix check is case-insensitive, so "v00001" is accepted as valid.
            char prefix = char.ToUpperInvariant(id[0]);
            if (prefix != 'V' && prefix != 'N' && prefix != 'M')
                return false;

            // char.IsDigit accepts any Unicode decimal digit, not only ASCII 0-9.
            return id.Substring(1).All(char.IsDigit);
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
