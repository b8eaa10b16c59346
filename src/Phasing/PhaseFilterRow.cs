using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using GalvoFen.TimeLiner;

namespace GalvoFen.Phasing
{
    /// <summary>Một dòng bộ lọc trong hộp thoại.</summary>
    public sealed class PhaseFilterRow
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        /// <summary>
        /// Nine slots, one per status index 0..8; each holds a display choice 0..3 from Choices.
        /// </summary>
        private readonly int[] _show = new int[9];

        /// <summary>Cách hiển thị của trạng thái thứ <c>i</c>, dùng cho binding <c>[i]</c> của mỗi cột combo.
        /// Chỉ số ngoài phạm vi đọc ra 0 và không ghi được.</summary>
        public int this[int i]
        {
            get { return (i < 0 || i >= _show.Length) ? 0 : _show[i]; }
            set
            {
                // Out-of-range indices or values outside 0..3 are silently ignored, so a bad
                // binding cannot corrupt the array.
                if (i >= 0 && i < _show.Length && value >= 0 && value <= 3)
                    _show[i] = value;
            }
        }

        /// <summary>Nguồn cho cột combo.</summary>
        public static IReadOnlyList<PhaseShowChoice> Choices { get; } = new[]
        {
            new PhaseShowChoice { Value = 0, Label = "Theo loại"  },
            new PhaseShowChoice { Value = 1, Label = "Ghi đè màu" },
            new PhaseShowChoice { Value = 2, Label = "Bóng mờ"    },
            new PhaseShowChoice { Value = 3, Label = "Ẩn"         },
        };

        public static PhaseFilterRow From(PhaseFilterDef f)
        {
            var r = new PhaseFilterRow { Id = f.Id, Name = f.Name };
            // Assumes statuses map to ints 0..8; all nine are copied, including ones with no
            // column in the grid.
            for (int s = 0; s < 9; s++) r._show[s] = (int)f.ShowOf((PhaseStatus)s);
            return r;
        }

        public PhaseFilterRow Clone(string id, string name)
        {
            var c = new PhaseFilterRow { Id = id, Name = name };
            // The array is copied rather than shared, so editing the duplicate never changes its
            // source.
            System.Array.Copy(_show, c._show, _show.Length);
            return c;
        }

        public PhaseFilterData ToData()
        {
            var d = new PhaseFilterData { Id = Id, Name = Name, Show = new List<int>(_show) };
            // Slot 8 is forced to 3 (Ẩn) on save, whatever the grid held.
            d.Show[8] = 3;  // trạng thái cuối luôn Ẩn
            return d;
        }
    }

    /// <summary>Một dòng trạng thái trong lưới "Đồ họa".</summary>
    public sealed class PhaseGraphicRow : INotifyPropertyChanged
    {
        public PhaseGraphicRow(int status, string label, PhaseColor c, string note)
        {
            Status = status; Label = label; Note = note;
            _hex = c.ToHex();
            // Stored opacity 0..1 is rounded to the nearest 10% and kept within 10..100, e.g. 0.46
            // becomes 50 and 0.02 becomes 10, so it always matches an item in Opacities.
            _percent = System.Math.Clamp((int)System.Math.Round(c.A * 10) * 10, 10, 100);
        }

        public int Status { get; }
        public string Label { get; }
        public string Note { get; }

        public static IReadOnlyList<int> Opacities { get; } = new[] { 100, 90, 80, 70, 60, 50, 40, 30, 20, 10 };

        private string _hex;
        public string Hex
        {
            get => _hex;
            // Brush is derived from Hex, so it is raised too so the swatch repaints.
            set { if (_hex == value) return; _hex = value; Raise(); Raise(nameof(Brush)); }
        }

        private int _percent;
        public int Percent
        {
            get => _percent;
            // The equality check runs before clamping, so 0 still raises a change but is stored as
            // 10.
            set { if (_percent == value) return; _percent = System.Math.Clamp(value, 10, 100); Raise(); }
        }

        /// <summary>Màu của <see cref="Hex"/>; giá trị không đọc được thì trả về xám.</summary>
        public System.Windows.Media.Color MediaColor
        {
            get
            {
                // An empty or unparsable Hex makes ConvertFromString throw; that case falls back
                // to gray.
                try { return (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(Hex); }
                catch { return System.Windows.Media.Colors.Gray; }
            }
        }

        public Brush Brush
        {
            get
            {
                var b = new SolidColorBrush(MediaColor);
                // Frozen so the brush can be shared and needs no change tracking; a new one is
                // made on every read.
                b.Freeze();
                return b;
            }
        }

        /// <summary>
        /// Percent 10..100 is saved as 0.1..1.0 to match the 0..1 range of Opacity.
        /// </summary>
        public PhaseGraphicData ToData() => new PhaseGraphicData { Status = Status, Color = Hex, Opacity = Percent / 100.0 };

        public event PropertyChangedEventHandler PropertyChanged;
        private void Raise([CallerMemberName] string n = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }

    /// <summary>Một lựa chọn của combo Hiển thị: chọn theo <c>Value</c>, hiện theo <c>Label</c>.</summary>
    public sealed class PhaseShowChoice { public int Value { get; init; } public string Label { get; init; } = ""; }
}
