using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Input;
using GalvoFen.Commands;
using GalvoFen.Find;
using GalvoFen.Services;
using GalvoFen.ViewModels;

namespace GalvoFen.Sets;

public class SetItem : BaseViewModel
{
    private string? _Name;
    private string? _Data;
    private SetType _type;
    private ObservableCollection<SetItem>? _sets;
    private CameraView? _view;
    private byte[]? _thumbnail;
    private System.Windows.Media.ImageSource? _thumbnailImage;
    private bool _thumbnailDecoded;
    private double _transitionSec = 3.0;
    private double _holdSec;
    private DateTime? _anchorDate;
    private bool _loop;
    private bool _smooth = true;
    private bool _sync4D;
    private bool _envAnim = true;
    private bool _sunBy4D = true;
    private List<int>? _globalIds;
    private FindQuery? _query;
    private int? _lastCount;

    private bool _isExpanded;
    private bool _isSelected;

    // createdAt của Studio, lưu/đọc nguyên dạng chuỗi.
    public string CreatedAt { get; set; } = "";

    public SetItem()
    {
        Id = NewId();
        Sets = new ObservableCollection<SetItem>();

        StartRenameCommand = new RelayCommand(StartRename);
        CommitRenameCommand = new RelayCommand(CommitRename);
        CancelRenameCommand = new RelayCommand(CancelRename);
    }

    // id ổn định (12 HEX, Studio newId) — khóa cây để đồng bộ 2 chiều; ánh xạ phần tử qua GlobalIds
    public static string NewId() => Guid.NewGuid().ToString("N")[..12];
    /// <summary>
    /// Ids have 12 hex characters taken from a Guid; they are the tree key for syncing in both
    /// directions.
    /// </summary>
    public string Id { get; set; }

    public string? Name
    {
        get => _Name;
        set
        {
            _Name = value;
            OnPropertyChanged();
        }
    }

    public string? Data
    {
        get => _Data;
        set
        {
            _Data = value;
            OnPropertyChanged();
        }
    }

    public SetType Type
    {
        get => _type;
        set
        {
            if (_type == value) return;
            _type = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsFixed));
            OnPropertyChanged(nameof(IsViewpoint));
            OnPropertyChanged(nameof(IsKeyframe));
            OnPropertyChanged(nameof(IsAnimation));
            OnPropertyChanged(nameof(HasCameraView));
            OnPropertyChanged(nameof(IsSearch));
            OnPropertyChanged(nameof(IsSelect));
            OnPropertyChanged(nameof(IsQuerySet));
            RaiseQueryInfo();
            RaiseSummary();
        }
    }

    // Viewpoint element's camera
    public CameraState? Camera { get; set; }

    public ObservableCollection<SetItem> Sets
    {
        get => _sets!;
        set
        {
            // Unsubscribes from the old collection first, so a replaced list no longer re-parents
            // children or fires TreeChanged.
            if (ReferenceEquals(_sets, value)) return;
            if (_sets != null)
                _sets.CollectionChanged -= OnChildrenChanged;
            // Null is replaced by an empty collection, so the getter's null-forgiving access holds
            // once the constructor has run.
            _sets = value ?? new ObservableCollection<SetItem>();
            _sets.CollectionChanged += OnChildrenChanged;
            // Children already in the new collection get a parent here; later additions are
            // handled in OnChildrenChanged.
            foreach (var item in _sets)
                item.Parent = this;
            OnPropertyChanged();
        }
    }

    // Nút cha trong cây (null với nút gốc) — dùng để cập nhật tóm tắt của nút cha.
    public SetItem? Parent { get; internal set; }

    private void OnChildrenChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Removed items keep their old Parent; only added items are re-parented.
        if (e.NewItems != null)
            foreach (SetItem d in e.NewItems)
                d.Parent = this;
        RaiseSummary();
        // Raised directly because a change inside the collection does not go through
        // OnPropertyChanged or PersistedProps.
        TreeChanged?.Invoke(this);
    }

    /// <summary>
    /// Mắt camera (chỉ có ở Viewpoint và Keyframe; null ở các loại còn lại).
    /// </summary>
    public CameraView? View
    {
        get => _view;
        set
        {
            _view = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ViewText));
            OnPropertyChanged(nameof(EnvText));
            OnPropertyChanged(nameof(HasEnv));
            // Khung vừa được ghi môi trường thì Animation đổi bản tóm tắt "X/Y khung".
            Parent?.RaiseSummary();
        }
    }

    /// <summary>Khung này đã ghi môi trường riêng (ngày giờ/thời tiết) hay chưa.</summary>
    public bool HasEnv => !string.IsNullOrWhiteSpace(_view?.Env);

    /// <summary>
    /// Khung này đổi thời tiết thế nào — để hiện rõ trong cây: có mang môi trường riêng hay
    /// mặc định, giữ nguyên hay chuyển đổi.
    /// </summary>
    public string EnvText
    {
        get
        {
            // The hint about inheriting from neighbouring frames only applies to keyframes that
            // have no environment of their own; every other case is described from the stored
            // JSON.
            if (Type != SetType.Keyframe || HasEnv) return EnvDescribe(_view?.Env);
            return "Môi trường: không đặt riêng, khi chạy chuyển dần theo các khung bên cạnh. "
                + "Bấm Ghi môi trường để lấy ngày giờ, thời tiết đang đặt ở 3D.";
        }
    }

    /// <summary>Tóm tắt JSON môi trường thành chữ: "18/07 14:25, ban ngày, trời quang".</summary>
    internal static string EnvDescribe(string? env)
    {
        if (string.IsNullOrWhiteSpace(env))
            return "Môi trường: chưa lưu. Bấm Ghi môi trường (hoặc Cập nhật) để lưu cả ngày giờ, thời tiết.";
        try
        {
            using var doc = JsonDocument.Parse(env);
            var r = doc.RootElement;
            // A missing or non-boolean key yields the default, except that an explicit false
            // always yields false.
            bool B(JsonElement o, string k, bool d) =>
                o.ValueKind == JsonValueKind.Object && o.TryGetProperty(k, out var v)
                    ? (v.ValueKind == JsonValueKind.True || (v.ValueKind != JsonValueKind.False && d)) : d;
            double N(JsonElement o, string k, double d) =>
                o.ValueKind == JsonValueKind.Object && o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number
                    ? v.GetDouble() : d;
            string Sx(JsonElement o, string k) =>
                o.ValueKind == JsonValueKind.Object && o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String
                    ? v.GetString() ?? "" : "";

            if (!B(r, "on", false)) return "Môi trường: tắt (ánh sáng mặc định).";

            double h = N(r, "hour", 9);
            int hh = (int)Math.Floor(h);
            // Rounding the fraction can reach 60 minutes; for example hour 9.999 gives 9 and 60,
            // which the next line turns into 10:00.
            int mm = (int)Math.Round((h - hh) * 60);
            if (mm >= 60) { hh++; mm -= 60; }
            // Wraps any hour into 0..23, including negatives; 24.5 reads as 00:30 and -1 as 23:00.
            hh = ((hh % 24) + 24) % 24;
            string d8 = Sx(r, "date");
            // A ten-character date is taken as yyyy-MM-dd and shown as dd/MM/yyyy; any other
            // length falls back to the 4D simulation day or today, depending on follow4d (default
            // true).
            string dateTxt = d8.Length == 10 ? $"{d8[8..]}/{d8[5..7]}/{d8[..4]}"
                : B(r, "follow4d", true) ? "ngày mô phỏng 4D" : "hôm nay";
            var parts = new List<string> { $"{dateTxt} {hh:00}:{mm:00}" };
            if (r.TryGetProperty("sunAlt", out var sa) && sa.ValueKind == JsonValueKind.Number)
            {
                double alt = sa.GetDouble();
                parts.Add(alt > 6 ? "ban ngày" : alt > -6 ? "chạng vạng" : "ban đêm");
            }
            // When weather is absent, w stays default (Undefined), so N returns 0 for every field
            // and the text reads as clear with no wind.
            JsonElement w = r.TryGetProperty("weather", out var wv) ? wv : default;
            double cloud = N(w, "cloud", 0), rain = N(w, "rain", 0), fog = N(w, "fogVis", 0);
            if (cloud >= 0.05)
                parts.Add((cloud >= 0.6 ? "nhiều mây " : cloud >= 0.25 ? "mây " : "ít mây ")
                    + Math.Round(cloud * 100).ToString(CultureInfo.InvariantCulture) + "%");
            else parts.Add("trời quang");
            if (rain >= 0.05) parts.Add(rain >= 0.66 ? "mưa to" : rain >= 0.33 ? "mưa vừa" : "mưa nhỏ");
            if (fog > 0) parts.Add("sương mù tầm nhìn " + Math.Round(fog).ToString(CultureInfo.InvariantCulture) + " m");
            double windSpeed = N(w, "windSpeed", 0), windFrom = N(w, "windFrom", 0);
            if (windSpeed > 0)
            {
                string[] compass = { "Bắc", "Đông Bắc", "Đông", "Đông Nam", "Nam", "Tây Nam", "Tây", "Tây Bắc" };
                // Normalises the bearing into 0..360 and snaps it to eight 45° sectors; 350°
                // rounds to 8, which % 8 turns back into north, and 100° gives 2 (east).
                int pt = (int)Math.Round(((windFrom % 360) + 360) % 360 / 45.0) % 8;
                parts.Add("gió " + compass[pt] + " " + windSpeed.ToString("0.#", CultureInfo.CurrentCulture) + " m/s");
            }
            string res = "Môi trường: " + string.Join(", ", parts);
            JsonElement lt = r.TryGetProperty("light", out var lv) ? lv : default;
            // An explicit lamps value takes priority over light.on; light.on only counts when
            // lamps is missing.
            if (r.TryGetProperty("lamps", out var lp))
                res += lp.ValueKind == JsonValueKind.True ? "; đèn công trường bật" : "; đèn công trường tắt";
            else if (lt.ValueKind == JsonValueKind.Object && !B(lt, "on", true))
                res += "; tắt đèn công trường";
            return res + ".";
        }
        catch { return "Môi trường: có lưu (không đọc được mô tả)."; }
    }

    public string ViewText
    {
        get
        {
            if (_view != null)
            {
                var ci = CultureInfo.CurrentCulture;
                const string cg = "Mắt ({0:0.##}; {1:0.##}; {2:0.##}) → ({3:0.##}; {4:0.##}; {5:0.##}) · FOV {6:0}°";
                return string.Format(ci, cg, _view.Px, _view.Py, _view.Pz, _view.Tx, _view.Ty, _view.Tz, _view.Fov);
            }
            return "";
        }
    }

    // PNG preview (chụp lúc "Ghi mắt").
    public byte[]? Thumbnail
    {
        get => _thumbnail;
        set
        {
            _thumbnail = value;
            // Clears the cached image so the next ThumbnailImage read decodes the new bytes.
            _thumbnailImage = null;
            _thumbnailDecoded = false;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ThumbnailImage));
            OnPropertyChanged(nameof(HasThumbnail));
        }
    }

    public bool HasThumbnail => _thumbnail is { Length: > 0 };

    // Giải mã PNG thành BitmapImage (OnLoad+Freeze): quét ảnh không được giữ handle nên cho xóa file được.
    public System.Windows.Media.ImageSource? ThumbnailImage
    {
        get
        {
            // Decoding runs at most once per Thumbnail value; a failed decode is cached as null
            // and is not retried until Thumbnail is set again.
            if (_thumbnailDecoded) return _thumbnailImage;
            _thumbnailDecoded = true;
            if (!HasThumbnail) return null;
            try
            {
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                // With OnLoad, the pixels are read during EndInit, so the stream can be disposed
                // right after; Freeze lets the image be shared across threads.
                using (var ms = new MemoryStream(_thumbnail!))
                {
                    bmp.BeginInit();
                    bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bmp.StreamSource = ms;
                    bmp.EndInit();
                }
                bmp.Freeze();
                _thumbnailImage = bmp;
            }
            catch { _thumbnailImage = null; }
            return _thumbnailImage;
        }
    }

    public double TransitionSec
    {
        get => _transitionSec;
        set
        {
            // NaN and infinities become 0, and the value is held to 0..3600 seconds.
            value = Math.Clamp(double.IsFinite(value) ? value : 0, 0, 3600);
            // The parent is only told when the value actually changed, but this node always
            // refreshes its own summary.
            if (SetProperty(ref _transitionSec, value))
                Parent?.RaiseSummary(); // nút này là khung nối của keyframe kế tiếp
            RaiseSummary();
        }
    }

    public double HoldSec
    {
        get => _holdSec;
        set
        {
            value = Math.Clamp(double.IsFinite(value) ? value : 0, 0, 3600);
            if (SetProperty(ref _holdSec, value))
                Parent?.RaiseSummary();  // đứng im ở keyframe nằm trong mọi đoạn 4D giữa hai keyframe bao nó
            RaiseSummary();
        }
    }

    // 4D: ngày giờ mô phỏng gắn với khung này. Keyframe không có thì suy từ khung trước +
    // thời gian di chuyển. LUÔN cắt về phút: Studio xuất ngày "HH:mm" (không giây) nên giá trị
    // không cắt thì hai bên luôn lệch độ phân giải sau khi đổi qua tệp.
    public DateTime? AnchorDate
    {
        get => _anchorDate;
        set
        {
            // Seconds and sub-second ticks are dropped; the Kind of the incoming value is not
            // carried over.
            var v = value.HasValue
                ? new DateTime(value.Value.Year, value.Value.Month, value.Value.Day,
                               value.Value.Hour, value.Value.Minute, 0)
                : (DateTime?)null;
            // Compares after truncation, so setting a value that differs only in seconds raises no
            // notifications and no TreeChanged.
            if (_anchorDate == v) return;
            _anchorDate = v;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasAnchorDate));
            OnPropertyChanged(nameof(AnchorDay));
            OnPropertyChanged(nameof(AnchorTimeText));
            RaiseSummary();
            Parent?.RaiseSummary(); // khung nối của keyframe kế tiếp cũng hiện ngày giờ mô phỏng
        }
    }

    /// <summary>Chỉ phần ngày của AnchorDate, giữ nguyên giờ phút đang có.</summary>
    public DateTime? AnchorDay
    {
        get => _anchorDate?.Date;
        set
        {
            if (value == null) { AnchorDate = null; return; }
            // Without a time already set, the new day starts at 00:00.
            var keep = _anchorDate?.TimeOfDay ?? TimeSpan.Zero;
            AnchorDate = value.Value.Date + keep;
        }
    }

    /// <summary>
    /// Chỉ phần giờ ("09:30") của AnchorDate, giữ nguyên ngày. Setter chấp nhận vài kiểu gõ
    /// quen tay: "9:30", "9h30", "9h" (lấy 00 phút).
    /// </summary>
    public string AnchorTimeText
    {
        get => _anchorDate.HasValue ? _anchorDate.Value.ToString("HH:mm", CultureInfo.InvariantCulture) : "";
        set
        {
            // Does nothing without a date, because there is no day to attach the time to.
            if (_anchorDate == null) return;
            if (TryParseTimeOfDay(value, out var ts)) AnchorDate = _anchorDate.Value.Date + ts;
            else OnPropertyChanged(nameof(AnchorTimeText)); // trả lại ô về giá trị cũ
        }
    }

    internal static bool TryParseTimeOfDay(string? text, out TimeSpan ts)
    {
        ts = TimeSpan.Zero;
        // Accepts an hour with an optional separator (: h g . ,) and optional minutes, plus an
        // optional p/ph/phút suffix; "9h" gives 09:00 and "9:5" gives 09:05.
        var m = System.Text.RegularExpressions.Regex.Match(text ?? "", @"^\s*(\d{1,2})\s*(?:[:hHgG.,]\s*(\d{1,2})?)?\s*(?:p|ph|phút)?\s*$");
        if (!m.Success) return false;
        int h = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        int mi = m.Groups[2].Success && m.Groups[2].Value.Length > 0 ? int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) : 0;
        // 24:00 is stored as 23:59 so it stays on the same day.
        if (h == 24 && mi == 0) { h = 23; mi = 59; } // 24:00 không là giờ mô phỏng hợp lệ
        if (h is < 0 or > 23 || mi is < 0 or > 59) return false;
        ts = new TimeSpan(h, mi, 0);
        return true;
    }

    /// <summary>Bật/tắt ngày giờ mô phỏng trên khung hình này (CheckBox). Bật → gắn ngay
    /// ngày giờ mô phỏng 4D đang chạy, tắt → bỏ.</summary>
    public bool HasAnchorDate
    {
        get => _anchorDate != null;
        set
        {
            // Turning it on when a date already exists keeps that date instead of taking the
            // current simulation date.
            if (value == HasAnchorDate) return;
            AnchorDate = value
                ? CameraAnimationService.Instance.LastSimDate ?? DateTime.Today
                : null;
        }
    }

    public bool Loop
    {
        get => _loop;
        set => SetProperty(ref _loop, value);
    }

    public bool Smooth
    {
        get => _smooth;
        set => SetProperty(ref _smooth, value);
    }

    public bool Sync4D
    {
        get => _sync4D;
        set
        {
            if (!SetProperty(ref _sync4D, value)) return;
            RaiseSummary();
            // The handler is called only on a real switch to true, not when turning it off or
            // setting the same value again.
            if (value) SetVM.OnSync4DTurnedOn(this);
        }
    }

    public bool EnvAnim
    {
        get => _envAnim;
        set { if (SetProperty(ref _envAnim, value)) RaiseSummary(); }
    }

    public bool SunBy4D
    {
        get => _sunBy4D;
        set => SetProperty(ref _sunBy4D, value);
    }

    /// <summary>
    /// Tóm tắt thời tiết và 4D cho Animation, mỗi phần một dòng. Trả rỗng khi tắt cả hai.
    /// Cập nhật qua <see cref="RaiseSummary"/>.
    /// </summary>
    public string CameraExtrasText
    {
        get
        {
            if (Type != SetType.Animation) return "";
            var ci = CultureInfo.CurrentCulture;
            var kfs = Sets.Where(k => k.Type == SetType.Keyframe).ToList();

            var parts = new List<string>();
            if (EnvAnim)
            {
                int envCount = kfs.Count(k => k.HasEnv);
                parts.Add(envCount == 0
                    ? "Thời tiết: chưa khung nào lưu ngày giờ, thời tiết. Đặt bảng Môi trường (nút Sky) "
                      + "rồi bấm Ghi môi trường ở từng khung."
                    : envCount == kfs.Count
                        ? string.Format(ci, "Thời tiết: {0} khung đều có ngày giờ, thời tiết riêng, chạy sẽ chuyển dần từ khung này sang khung kia.", envCount)
                        : string.Format(ci, "Thời tiết: {0}/{1} khung có ngày giờ, thời tiết riêng, các khung còn lại chuyển dần theo khung bên cạnh.", envCount, kfs.Count));
            }
            if (Sync4D)
            {
                // Như Studio (computeKeyframePlaybackPlan): khung không có ngày giờ được suy từ
                // khung trước + thời gian di chuyển. Phải bám triệt để logic này thì bản tóm
                // tắt không nói dối về đoạn chạy.
                var knots = new List<(double, DateTime)>();
                double t = 0;
                for (int i = 0; i < kfs.Count; i++)
                {
                    // The first keyframe's TransitionSec is skipped because nothing comes before
                    // it; TotalDurationSec uses the same rule.
                    if (i > 0) t += kfs[i].TransitionSec;
                    // An anchor earlier than the last accepted one is dropped, so the knot dates
                    // never go backwards and every segment has a non-negative date span.
                    if (kfs[i].AnchorDate is DateTime d && (knots.Count == 0 || d >= knots[^1].Item2))
                        knots.Add((t, d));
                    // Hold time comes after the anchor, so a keyframe's date is pinned at the
                    // moment the camera arrives, not at the end of the hold.
                    t += kfs[i].HoldSec;
                }
                if (knots.Count == 0)
                    parts.Add("4D: gắn ngày giờ 4D cho các khung thì Run, Xuất video ở đây sẽ chạy "
                        + "mô phỏng 4D theo camera.");
                else
                {
                    string span = knots.Count == 1 ? knots[0].Item2.ToString("dd/MM HH:mm", ci)
                        : knots[0].Item2.ToString("dd/MM HH:mm", ci) + " đến " + knots[^1].Item2.ToString("dd/MM HH:mm", ci);
                    // Tốc độ 4D của đoạn chậm nhất (ngày 4D mỗi giây chạy).
                    double worst = double.MaxValue;
                    for (int i = 1; i < knots.Count; i++)
                    {
                        double sD = knots[i].Item1 - knots[i - 1].Item1;
                        // Example: knots at 10 s and 20 s dated one day apart give 1/10 = 0.1 days
                        // of 4D per second.
                        double gH = (knots[i].Item2 - knots[i - 1].Item2).TotalDays;
                        // Segments with zero playback seconds or zero date span are skipped; when
                        // none qualify, worst stays MaxValue and the rate part is left out.
                        if (sD > 0 && gH > 0) worst = Math.Min(worst, gH / sD);
                    }
                    parts.Add("4D: Run, Xuất video chạy mô phỏng theo " + knots.Count + " khung có ngày giờ (" + span + ")"
                        + (worst < double.MaxValue ? "; đoạn chậm nhất " + RateText(worst, ci) : "") + ".");
                }
            }
            return string.Join("\n", parts);
        }
    }

    private static string RateText(double daysPerSec, CultureInfo ci)
    {
        // Converts to 4D hours per second; at 0.1 days/s that is 2.4, shown as "2.4 giờ 4D mỗi
        // giây".
        double gsPerSec = daysPerSec * 24;
        if (gsPerSec < 1)
        {
            // Below one 4D hour per second the rate is flipped into seconds per 4D hour; 0.01
            // days/s is 0.24 h/s, so 1 hour takes about 4.2 s.
            double s = 1 / gsPerSec;
            return s < 60 ? string.Format(ci, "1 giờ 4D trong {0:0.#} giây", s)
                          : string.Format(ci, "1 giờ 4D trong {0:0.#} phút", s / 60);
        }
        return daysPerSec < 1
            ? string.Format(ci, "{0:0.#} giờ 4D mỗi giây", gsPerSec)
            : string.Format(ci, "{0:0.#} ngày 4D mỗi giây", daysPerSec);
    }

    // ─── Node element ────────────────────────────────────────────────────────

    // Các GlobalId của cấu kiện đã chọn; chỉ có ý nghĩa khi Type = Select.
    public List<int>? GlobalIds
    {
        get => _globalIds;
        set { _globalIds = value; OnPropertyChanged(); RaiseQueryInfo(); RaiseSummary(); }
    }

    // Điều kiện lưu cùng Set khi Type = Search. Node Search không có GlobalIds trong tệp
    // (chính là khác biệt với Select), nên nếu không lưu điều kiện này thì mở lại là rỗng.
    public FindQuery? Query
    {
        get => _query;
        set { _query = value; OnPropertyChanged(); RaiseQueryInfo(); RaiseSummary(); }
    }

    // Số cấu kiện tìm được lần chạy gần nhất. Xem dòng số đếm trên nút mà không phải chạy lại.
    public int? LastCount
    {
        get => _lastCount;
        set
        {
            if (_lastCount == value) return;
            _lastCount = value;
            OnPropertyChanged();
            RaiseQueryInfo();
            RaiseSummary();
        }
    }

    public bool IsSearch => Type == SetType.Search;
    public bool IsSelect => Type == SetType.Select;
    public bool IsQuerySet => IsSearch || IsSelect;

    // Nhãn loại cho cây, bám Studio (buildSetNodeSummary): "SEARCH · ĐỘNG" cùng phép đếm.
    public string KindText => Type switch
    {
        SetType.Search => "SEARCH · ĐỘNG",
        SetType.Select => "SELECT · TĨNH",
        _ => "",
    };

    public string QueryText => Type switch
    {
        SetType.Search => _query == null || _query.IsEmpty
            ? "(chưa có điều kiện: chuột phải → Cập nhật theo Find hiện tại)"
            : _query.Describe(),
        SetType.Select => "Danh sách cấu kiện cố định, không tự cập nhật khi mô hình thay đổi.",
        _ => "",
    };

    public string CountText => Type switch
    {
        SetType.Search => LastCount.HasValue
            ? string.Format(CultureInfo.CurrentCulture, "Lần tìm gần nhất: {0:N0} cấu kiện", LastCount.Value)
            : "Chọn Set để tìm theo mô hình hiện tại",
        SetType.Select => string.Format(CultureInfo.CurrentCulture, "{0:N0} cấu kiện", GlobalIds?.Count ?? 0),
        _ => "",
    };

    private void RaiseQueryInfo()
    {
        OnPropertyChanged(nameof(KindText));
        OnPropertyChanged(nameof(QueryText));
        OnPropertyChanged(nameof(CountText));
    }

    // ─── Flags consumed by XAML ──────────────────────────────────────────────
    public bool IsFixed => Type == SetType.CameraFolder;
    public bool IsViewpoint => Type == SetType.Viewpoint;
    public bool IsKeyframe => Type == SetType.Keyframe;
    public bool IsAnimation => Type == SetType.Animation;
    public bool HasCameraView => Type == SetType.Viewpoint || Type == SetType.Keyframe;
    public bool IsVisible => true;

    public double TotalDurationSec
    {
        get
        {
            if (Type != SetType.Animation) return 0;
            double total = 0;
            int n = 0;
            foreach (var kf in Sets)
            {
                if (kf.Type != SetType.Keyframe) continue;
                if (n++ > 0) total += kf.TransitionSec; // thời gian di chuyển từ keyframe trước
                total += kf.HoldSec;
            }
            return total;
        }
    }

    // Tóm tắt ngắn dưới Name.
    public string Subtitle
    {
        get
        {
            var ci = CultureInfo.CurrentCulture;
            switch (Type)
            {
                case SetType.Animation:
                    int kfCount = Sets.Count(k => k.Type == SetType.Keyframe);
                    return string.Format(ci, "{0} khung · {1:0.#}s", kfCount, TotalDurationSec);

                case SetType.Keyframe:
                    // Only the first keyframe in the parent shows "bắt đầu" instead of its
                    // transition time, which is why RaiseSummary refreshes every keyframe when the
                    // order changes.
                    string s = Parent != null && Parent.Sets.FirstOrDefault(k => k.Type == SetType.Keyframe) == this
                        ? "bắt đầu"
                        : string.Format(ci, "{0:0.#}s", TransitionSec);
                    if (HoldSec > 0)
                        s += string.Format(ci, " +{0:0.#}s", HoldSec);
                    if (AnchorDate.HasValue)
                        s += " · " + AnchorDate.Value.ToString(AnchorDate.Value.TimeOfDay == TimeSpan.Zero ? "dd/MM/yy" : "dd/MM/yy HH:mm", ci);
                    return s;

                case SetType.Select:
                    return GlobalIds != null && GlobalIds.Count > 0
                        ? string.Format(ci, "{0:N0}", GlobalIds.Count)
                        : "";

                case SetType.Search:
                    return LastCount.HasValue
                        ? string.Format(ci, "{0:N0}", LastCount.Value)
                        : "";

                case SetType.Folder:
                case SetType.CameraFolder:
                    return Sets.Count > 0 ? Sets.Count.ToString(ci) : "";

                default:
                    return "";
            }
        }
    }

    // Subtitle/TotalDurationSec/CameraExtrasText là getter tính lại nên phải báo đổi tại mọi
    // điểm đổi nguyên nhân (TransitionSec/HoldSec/môi trường/Sync4D/EnvAnim, thêm/xóa/đổi thứ
    // tự keyframe, đổi ngày giờ).
    internal void RaiseSummary()
    {
        OnPropertyChanged(nameof(Subtitle));
        OnPropertyChanged(nameof(TotalDurationSec));
        // Only an Animation has a CameraExtrasText or child keyframes whose subtitles depend on
        // their position.
        if (Type == SetType.Animation)
            OnPropertyChanged(nameof(CameraExtrasText));
        if (Type == SetType.Animation)
            foreach (var kf in Sets) kf.OnPropertyChanged(nameof(Subtitle)); // Subtitle keyframe phụ thuộc vị trí trong Animation
    }

    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetProperty(ref _isExpanded, value);
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    // Trường chảy vào JSON tệp CAMS phải bump UpdatedAt + lưu đĩa. ExpandAll/Select thì không.
    internal static event Action<SetItem>? TreeChanged;

    // Mọi trường lưu vào tệp phát ra TreeChanged qua danh sách PersistedProps.
    protected override void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        base.OnPropertyChanged(propertyName);
        // Only names listed in PersistedProps mark the file as changed; UI state such as
        // IsExpanded and IsSelected does not.
        if (propertyName != null && PersistedProps.Contains(propertyName))
            TreeChanged?.Invoke(this);
    }

    private static readonly HashSet<string> PersistedProps = new()
    {
        nameof(Name), nameof(Type), nameof(View), nameof(Thumbnail),
        nameof(TransitionSec), nameof(HoldSec), nameof(AnchorDate), nameof(Loop), nameof(Smooth),
        nameof(Sync4D), nameof(GlobalIds), nameof(Sets), nameof(EnvAnim), nameof(SunBy4D),
        nameof(Query),
    };

    public bool IsInEditMode
    {
        get => _isInEditMode;
        set
        {
            // Fixed nodes (CameraFolder) never enter edit mode.
            if (value && IsFixed)
                return;

            // The name is captured only when entering edit mode, so repeated true assignments keep
            // the first original name.
            if (value && !_isInEditMode)
                _originalName = Name;

            _isInEditMode = value;
            OnPropertyChanged();
        }
    }

    // Fires after a rename is committed with a changed name (blank input is reverted first).
    internal static event Action<SetItem, string, string>? RenameCommitted;

    public ICommand StartRenameCommand { get; }
    public ICommand CommitRenameCommand { get; }
    public ICommand CancelRenameCommand { get; }

    private bool _isInEditMode;
    private string? _originalName;

    private void StartRename()
    {
        if (IsFixed)
            return;
        _originalName = Name;
        IsInEditMode = true;
    }

    private void CommitRename()
    {
        bool wasEditing = IsInEditMode;
        IsInEditMode = false;
        // A blank name is rolled back to the original before the change check, so clearing the box
        // counts as no rename.
        if (wasEditing && string.IsNullOrWhiteSpace(Name) && _originalName != null)
            Name = _originalName;
        // The event fires only after a real edit that changed the name, and passes the old name
        // and then the new one.
        if (wasEditing && _originalName != null && Name != _originalName)
            RenameCommitted?.Invoke(this, _originalName, Name!);
    }

    private void CancelRename()
    {
        if (_originalName != null)
            Name = _originalName;
        IsInEditMode = false;
    }
}
