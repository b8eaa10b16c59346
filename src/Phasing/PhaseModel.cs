using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using GalvoFen.Helps;
using DocW = System.Windows.Window;

namespace GalvoFen.Phasing
{
    /// <summary>Hồ sơ giai đoạn lưu trong dự án.</summary>
    public sealed class PhaseStore
    {
        /// <summary>
        /// Written into the saved JSON, so a reader can tell which layout of the store it has.
        /// </summary>
        public int Version { get; set; } = 2;
        public List<ProjectPhase> Phases { get; set; } = new();

        /// <summary>Giai đoạn gán riêng cho từng cấu kiện.</summary>
        public List<PhaseElementOverride> Overrides { get; set; } = new();
        public PhaseSettings Settings { get; set; } = new();

        /// <summary>Các bộ lọc giai đoạn, mỗi bộ một dòng.</summary>
        public List<PhaseFilterData> Filters { get; set; } = new();

        /// <summary>Màu và độ đục của từng trạng thái.</summary>
        public List<PhaseGraphicData> Graphics { get; set; } = new();
    }

    /// <summary>Một bộ lọc đã lưu.</summary>
    public sealed class PhaseFilterData
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";

        /// <summary>Cách hiển thị, theo chỉ số trạng thái.</summary>
        public List<int> Show { get; set; } = new();
    }

    public sealed class PhaseGraphicData
    {
        public int Status { get; set; }
        public string Color { get; set; } = "#9E9E9E";
        public double Opacity { get; set; } = 1;   // 0..1
    }

    /// <summary>Cài đặt chiếu/đồng bộ tiến độ.</summary>
    public sealed class PhaseSettings
    {
        /// <summary>Độ sâu quét tiến độ.</summary>
        public int ScheduleDepth { get; set; }

        /// <summary>Gắn/gỡ mốc theo thay đổi tiến độ.</summary>
        public bool ScheduleSync { get; set; } = true;

        public bool SyncAttach { get; set; }

        /// <summary>TimeLiner đang chọn cho mô hình này.</summary>
        public string TimeLinerId { get; set; } = "";

        /// <summary>Chiếu tiến độ thực tế thay vì kế hoạch.</summary>
        public bool UseActual { get; set; } = false;

        public bool UnlinkedAsExisting { get; set; } = true;

        public int? UnlinkedMode { get; set; }

        /// <summary>Cách xử lý cấu kiện chưa liên kết tiến độ. Lưu ở <see cref="UnlinkedMode"/>;
        /// chưa có thì suy từ <see cref="UnlinkedAsExisting"/>.</summary>
        [JsonIgnore]
        public UnlinkedRule Unlinked
        {
            // UnlinkedMode wins when it holds 0..2; otherwise, for data with no mode or a bad one,
            // the older bool decides between LastPhase and Hidden.
            get => (UnlinkedMode is int m && m >= 0 && m <= 2) ? (UnlinkedRule)m
                 : (UnlinkedAsExisting ? UnlinkedRule.LastPhase : UnlinkedRule.Hidden);
            // Both fields are written so that code reading only UnlinkedAsExisting still gets a
            // consistent answer.
            set { UnlinkedMode = (int)value; UnlinkedAsExisting = value != UnlinkedRule.Hidden; }
        }

        public List<string> SyncOwned { get; set; } = new();

        /// <summary>Cấu hình lưu cho từng khung nhìn, Key là Id của khung.</summary>
        public Dictionary<string, PhaseViewSetting> Views { get; set; } = new();

        /// <summary>Cấu hình lưu cho từng tờ.</summary>
        public Dictionary<string, PhaseViewSetting> Sheets { get; set; } = new();

        /// <summary>Giai đoạn cho khung nhìn 3D.</summary>
        public string View3dPhaseId { get; set; } = "";

        /// <summary>Bộ lọc cho khung nhìn 3D.</summary>
        public string View3dFilterId { get; set; } = "";
    }

    /// <summary>Giai đoạn và bộ lọc đã chọn cho một khung nhìn.</summary>
    public sealed class PhaseViewSetting
    {
        public string PhaseId { get; set; } = "";
        public string FilterId { get; set; } = "";
    }

    /// <summary>Một giai đoạn của dự án.</summary>
    public sealed class ProjectPhase
    {
        /// <summary>
        /// Every new phase gets an 8-hex-char id taken from a Guid.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string ParentId { get; set; } = "";
        public int OffsetDays { get; set; }
        public DateTime? FixedDate { get; set; }
        public string AnchorRef { get; set; } = "";
        public string AnchorLabel { get; set; } = "";
        public string Note { get; set; } = "";

        public DateTime? CachedEnd { get; set; }
    }

    public sealed class PhaseElementOverride
    {
        public string Key { get; set; } = "";

        public string CreatedPhaseId { get; set; } = "";
        public string DemolishedPhaseId { get; set; } = "";

        /// <summary>Công trình tạm.</summary>
        public bool Temporary { get; set; }
    }

    /// <summary>Một cửa sổ thời gian của giai đoạn.</summary>
    public sealed class PhaseWindow
    {
        /// <summary>
        /// A null Phase stands for the existing state before any phase, which supplies the fixed
        /// Id, Code and Name fallbacks below.
        /// </summary>
        public ProjectPhase Phase { get; init; }   // null = "Hiện trạng".
        public bool IsExisting => Phase == null;
        public string Id => Phase?.Id ?? "existing";
        public string Code => Phase?.Code ?? "HT";
        public string Name => Phase?.Name ?? "Hiện trạng";
        public DateTime Start { get; init; }
        public DateTime End { get; init; }
        public DateTime? EndDate { get; init; }
        public bool AnchorLost { get; init; }
        public int Level { get; init; }
        public bool IsParent { get; init; }
        public int ChildCount { get; init; }
        public string AnchorText { get; init; } = "";
        public bool OutOfOrder { get; init; }
    }
}
