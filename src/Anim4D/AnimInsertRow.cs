using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using GalvoFen.Models;

namespace GalvoFen.Anim4D
{
    /// <summary>Cách chạy cảnh theo công tác — giá trị số lưu ở Bim4dAnimInsertEntity.Mode.</summary>
    public enum AnimTimeMode { Loop = 0, Scale = 1, MatchStart = 2, MatchEnd = 3, RealtimeLoop = 4, Showcase = 5 }

    /// <summary>Kiểu diễn hoạt của điểm chèn, đọc trên cùng cột Mode: Construction = cảnh co giãn theo công tác.</summary>
    public enum AnimMode { Loop = AnimTimeMode.Loop, Construction = AnimTimeMode.Scale }

    /// <summary>Điểm chèn trong khoảng công tác — Bim4dAnimInsertEntity.InsertAt.</summary>
    public enum AnimInsertAt { Start = 0, Middle = 1, End = 2, Percent = 3 }

    /// <summary>Bối cảnh chạy cảnh — Bim4dAnimInsertEntity.ContextMode.</summary>
    public enum AnimContextMode { Element = 0, World = 1 }

    /// <summary>Tầng của mô hình (tên + cao độ m).</summary>
    public sealed class AnimLevel
    {
        public string Name { get; set; } = "";
        public double? Elevation { get; set; }
        public string Display => Elevation is double e ? Name + "   (" + AnimLevelService.FormatElevation(e) + ")" : Name;
    }

    /// <summary>Kết quả neo tầng của một công tác (AnimLevelService.Resolve).</summary>
    public sealed class AnimLevelResolution
    {
        public bool Active { get; set; }
        public string? Problem { get; set; }
        public bool Ok => Active && Problem == null;
        public string? BaseLevel { get; set; }
        public string? AnchorLevel { get; set; }
        public bool FromTask { get; set; }
        public double? BaseElevation { get; set; }
        public double? AnchorElevation { get; set; }
        public double Dz { get; set; }
    }

    /// <summary>Dòng mẫu điểm chèn — bọc Bim4dAnimInsertEntity cho binding.</summary>
    public sealed class AnimInsertRow : INotifyPropertyChanged
    {
        public AnimInsertRow(Bim4dAnimInsertEntity e) { E = e; }
        public Bim4dAnimInsertEntity E { get; }

        public static IReadOnlyList<AnimChoice> ModeChoices { get; } = new[]
        {
            new AnimChoice(((int)AnimTimeMode.Showcase).ToString(CultureInfo.InvariantCulture), "Trình diễn"),
            new AnimChoice(((int)AnimTimeMode.Scale).ToString(CultureInfo.InvariantCulture), "Co giãn theo công tác"),
            new AnimChoice(((int)AnimTimeMode.MatchStart).ToString(CultureInfo.InvariantCulture), "Khớp đầu công tác"),
            new AnimChoice(((int)AnimTimeMode.MatchEnd).ToString(CultureInfo.InvariantCulture), "Khớp cuối công tác"),
            new AnimChoice(((int)AnimTimeMode.RealtimeLoop).ToString(CultureInfo.InvariantCulture), "Lặp theo giây thật"),
            new AnimChoice(((int)AnimTimeMode.Loop).ToString(CultureInfo.InvariantCulture), "Lặp"),
        };

        public string ModeCode
        {
            get => E.Mode.ToString(CultureInfo.InvariantCulture);
            set { if (int.TryParse(value, out var m) && m != E.Mode) { E.Mode = m; On(nameof(ModeCode)); } }
        }

        /// <summary>AnchorType dạng chuỗi cho combo: "1" = neo theo tầng.</summary>
        public string AnchorCode
        {
            get => E.AnchorType.ToString(CultureInfo.InvariantCulture);
            set
            {
                if (!int.TryParse(value, out var a) || a == E.AnchorType) return;
                E.AnchorType = a;
                On(nameof(AnchorCode)); On(nameof(IsAnchorLevel));
            }
        }

        public bool IsAnchorLevel => E.AnchorType == 1;

        public string AnchorLevel
        {
            get => E.AnchorLevel ?? "";
            set { value ??= ""; if (value == E.AnchorLevel) return; E.AnchorLevel = value; On(nameof(AnchorLevel)); }
        }

        public double OffsetZ
        {
            get => E.OffsetZ;
            set { if (value == E.OffsetZ) return; E.OffsetZ = value; On(nameof(OffsetZ)); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void On(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
