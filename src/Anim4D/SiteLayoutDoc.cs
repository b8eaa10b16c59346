using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace GalvoFen.Anim4D
{
    /// <summary>
    /// Bố trí mặt bằng thi công của dự án: thiết bị (Items), tuyến rào/tiện ích (Routes), đường
    /// (Roads), nhóm cây, mốc bình đồ và khung tên. Lưu một khối JSON (SiteLayoutStore).
    /// </summary>
    public sealed class SiteLayoutDoc
    {
        public const string Schema = "innosite/1";

        public string V { get; set; } = Schema;
        public List<SiteItem> Items { get; set; } = new();
        public List<SiteRoute> Routes { get; set; } = new();
        public List<SiteRoad> Roads { get; set; } = new();
        public List<SitePlantSet>? PlantSets { get; set; }
        public List<SitePlanStage>? PlanStages { get; set; }
        public SitePlanInfo? Sheet { get; set; }
        /// <summary>Bước lưới bắt điểm (m), 0 = tắt.</summary>
        public double GridStep { get; set; } = 0.5;
        /// <summary>Bước góc xoay (độ), 0 = tắt.</summary>
        public double AngleStep { get; set; } = 15;
        /// <summary>Cao độ mặt đất theo gốc mặt bằng (m).</summary>
        public double Ground { get; set; }
        /// <summary>Vẽ vòng phạm vi quanh thiết bị.</summary>
        public bool Rings { get; set; } = true;

        [JsonExtensionData]
        public Dictionary<string, JsonElement>? Extra { get; set; }

        /// <summary>Tuỳ chọn JSON chung của mặt bằng: camelCase, đọc không phân biệt hoa thường, bỏ null.</summary>
        public static readonly JsonSerializerOptions JsonOpts = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            NumberHandling = JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.AllowNamedFloatingPointLiterals,
        };

        /// <summary>Đọc JSON; rỗng hoặc lỗi thì trả tài liệu trống. Luôn đã Normalize.</summary>
        public static SiteLayoutDoc Parse(string? json) => Parse(json, out _);

        public static SiteLayoutDoc Parse(string? json, out bool failed)
        {
            failed = false;
            SiteLayoutDoc? d = null;
            if (!string.IsNullOrWhiteSpace(json))
            {
                try { d = JsonSerializer.Deserialize<SiteLayoutDoc>(json, JsonOpts); }
                catch (Exception) { failed = true; }
            }
            d ??= new SiteLayoutDoc();
            d.Normalize();
            return d;
        }

        public string ToJson() => JsonSerializer.Serialize(this, JsonOpts);

        public SiteLayoutDoc Clone() => Parse(ToJson());

        /// <summary>Bản gửi viewer: như bản lưu, tuyến và đường theo dạng vẽ của chúng.</summary>
        public string ToViewerJson()
        {
            var node = JsonNode.Parse(ToJson())!.AsObject();
            node["routes"] = new JsonArray(Routes.Select(r => (JsonNode)r.ToViewerJson()).ToArray());
            node["roads"] = new JsonArray(Roads.Select(r => (JsonNode)r.ToViewerJson()).ToArray());
            return node.ToJsonString();
        }

        public void Normalize()
        {
            V = Schema;
            Items = (Items ?? new()).Where(i => i != null).ToList();
            Routes = (Routes ?? new()).Where(r => r != null).ToList();
            Roads = (Roads ?? new()).Where(r => r != null).ToList();
            // Id trùng hoặc rỗng được cấp mới để mọi tham chiếu (cảnh, mốc, tuyến) là duy nhất.
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var it in Items)
            {
                it.Normalize();
                if (string.IsNullOrEmpty(it.Id) || !ids.Add(it.Id)) { it.Id = SiteLayoutStore.NewItemId(); ids.Add(it.Id); }
            }
            foreach (var r in Routes)
            {
                r.Normalize();
                if (string.IsNullOrEmpty(r.Id) || !ids.Add(r.Id)) { r.Id = SiteRoute.NewId(); ids.Add(r.Id); }
            }
            foreach (var r in Roads)
            {
                r.Normalize();
                if (string.IsNullOrEmpty(r.Id) || !ids.Add(r.Id)) { r.Id = SiteRoad.NewId(); ids.Add(r.Id); }
            }
            PlantSets?.RemoveAll(p => p == null);
            PlantSets?.ForEach(p => p.Normalize());
            if (PlantSets is { Count: 0 }) PlantSets = null;
            PlanStages?.RemoveAll(p => p == null);
            PlanStages?.ForEach(p => p.Normalize());
            Sheet?.Normalize();
            GridStep = double.IsFinite(GridStep) ? Math.Clamp(Math.Round(GridStep, 3), 0, 10) : 0.5;
            AngleStep = double.IsFinite(AngleStep) ? Math.Clamp(Math.Round(AngleStep, 2), 0, 90) : 15;
            Ground = double.IsFinite(Ground) ? Math.Clamp(Math.Round(Ground, 3), -1000, 10000) : 0;
        }
    }

    /// <summary>
    /// Một thiết bị/vật trên mặt bằng: mẫu thư viện (Lib) hoặc vật tham số (Param), vị trí
    /// [x, cao, z] theo trục viewer, góc quay, tư thế khớp, hiệu lực ngày và các mốc theo tiến độ.
    /// </summary>
    public sealed class SiteItem
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Lib { get; set; } = "";
        public double[] Pos { get; set; } = new double[3];
        public double Yaw { get; set; }
        public Dictionary<string, double>? Pose { get; set; }
        /// <summary>yyyy-MM-dd, null = từ đầu.</summary>
        public string? From { get; set; }
        /// <summary>yyyy-MM-dd, null = tới cuối.</summary>
        public string? To { get; set; }
        public bool Locked { get; set; }
        public bool Hidden { get; set; }
        public string? Note { get; set; }
        public string? TypeId { get; set; }
        /// <summary>Nhóm (hàng cây, cụm trồng) — xoá/sửa theo nhóm.</summary>
        public string? Group { get; set; }
        /// <summary>Id tuyến sinh ra vật này (tủ điện, trụ dọc tuyến).</summary>
        public string? Route { get; set; }
        /// <summary>null = biện pháp thi công (có thống kê); "exist" = xe hiện hữu; "demo" = máy minh hoạ.</summary>
        public string? Use { get; set; }
        public SiteLight? Light { get; set; }
        public SiteParamDoc? Param { get; set; }
        public List<SiteStage>? Stages { get; set; }

        [JsonExtensionData]
        public Dictionary<string, JsonElement>? Extra { get; set; }

        [JsonIgnore] public bool NoCount => Use is "exist" or "demo";
        [JsonIgnore] public bool IsParam => Param != null;

        [JsonIgnore]
        public DateTime? FromDate { get => ParseDate(From); set => From = value?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }
        [JsonIgnore]
        public DateTime? ToDate { get => ParseDate(To); set => To = value?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }

        /// <summary>"yyyy-MM-dd" → ngày; rỗng hoặc sai dạng → null.</summary>
        public static DateTime? ParseDate(string? s) =>
            DateTime.TryParseExact((s ?? "").Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d.Date : null;

        /// <summary>Góc về [0, 360), làm tròn 0,01°.</summary>
        public static double WrapYaw(double deg)
        {
            if (!double.IsFinite(deg)) return 0;
            var w = Math.Round(((deg % 360) + 360) % 360, 2);
            return w >= 360 ? 0 : w;
        }

        /// <summary>Mô tả hiệu lực theo ngày, cùng cách viết của SiteRoad.</summary>
        public string PresenceText()
        {
            static string D(DateTime d) => d.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
            var a = FromDate; var b = ToDate;
            if (!a.HasValue && !b.HasValue) return "Có mặt suốt tiến độ";
            if (a.HasValue && b.HasValue) return $"Có mặt {D(a.Value)} đến {D(b.Value)}";
            return a.HasValue ? $"Có mặt từ {D(a.Value)}" : $"Có mặt tới hết {D(b.Value)}";
        }

        /// <summary>Trạng thái sau khi áp các mốc 0..index (index &lt; 0 = trạng thái đặt).</summary>
        public SiteState StateThrough(int index)
        {
            var st = new SiteState
            {
                Pos = new[] { Pos[0], Pos[1], Pos[2] },
                Yaw = Yaw,
                Pose = Pose == null ? new Dictionary<string, double>() : new Dictionary<string, double>(Pose),
            };
            if (Stages == null) return st;
            for (int i = 0; i <= index && i < Stages.Count; i++) st.Apply(Stages[i]);
            return st;
        }

        /// <summary>Trạng thái tại một ngày: áp các mốc có ngày không sau ngày đó; null = trạng thái đặt.</summary>
        public SiteState StateAt(DateTime? day)
        {
            if (day is not DateTime d || Stages == null) return StateThrough(-1);
            int last = -1;
            for (int i = 0; i < Stages.Count; i++)
                if (Stages[i].DateValue is DateTime sd && sd.Date <= d.Date) last = i;
            return StateThrough(last);
        }

        public void Normalize()
        {
            Id = (Id ?? "").Trim();
            Name = (Name ?? "").Trim();
            Lib = (Lib ?? "").Trim();
            var p = Pos is { Length: >= 3 } ? Pos : new double[3];
            Pos = new[] { Fin(p[0]), Fin(p[1]), Fin(p[2]) };
            Yaw = WrapYaw(Yaw);
            if (Pose != null)
            {
                foreach (var k in Pose.Keys.ToList()) if (!double.IsFinite(Pose[k])) Pose.Remove(k);
                if (Pose.Count == 0) Pose = null;
            }
            var fd = FromDate; var td = ToDate;
            From = fd?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            To = td?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            if (fd.HasValue && td.HasValue && td.Value < fd.Value) { From = To; To = fd.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }
            if (string.IsNullOrWhiteSpace(Note)) Note = null;
            if (string.IsNullOrWhiteSpace(TypeId)) TypeId = null;
            if (string.IsNullOrWhiteSpace(Group)) Group = null;
            if (string.IsNullOrWhiteSpace(Route)) Route = null;
            if (Use is not ("exist" or "demo")) Use = null;
            Light?.Normalize();
            if (Light is { IsEmpty: true }) Light = null;
            // Vật dựng theo tham số: mẫu (Lib) là dấu của tham số; tính lại cũng là đăng ký tham số cho viewer.
            if (Param != null) Lib = SiteParamKit.LibIdOf(Param);
            if (Stages != null)
            {
                Stages.RemoveAll(s => s == null);
                foreach (var s in Stages) s.Normalize();
                // Mốc không ngày bị bỏ; còn lại theo thứ tự ngày (giữ thứ tự nhập khi trùng ngày).
                Stages.RemoveAll(s => s.DateValue == null);
                var sorted = Stages.OrderBy(s => s.DateValue).ToList();
                Stages.Clear(); Stages.AddRange(sorted);
                if (Stages.Count == 0) Stages = null;
            }
        }

        private static double Fin(double v) => double.IsFinite(v) ? Math.Round(v, 4) : 0;
    }

    /// <summary>
    /// Một mốc theo tiến độ của thiết bị: từ ngày Date, vào/rút (Show), dời tới Pos, quay Yaw,
    /// tư thế khớp Pose (ghi đè từng khớp), nâng hạ Dz so với cao độ đặt. Trường null = giữ như trước.
    /// </summary>
    public sealed class SiteStage
    {
        /// <summary>yyyy-MM-dd.</summary>
        public string? Date { get; set; }
        public bool? Show { get; set; }
        public double[]? Pos { get; set; }
        public double? Yaw { get; set; }
        public Dictionary<string, double>? Pose { get; set; }
        public double? Dz { get; set; }
        public string? Note { get; set; }
        public string? TaskRef { get; set; }
        public string? TaskName { get; set; }

        [JsonExtensionData]
        public Dictionary<string, JsonElement>? Extra { get; set; }

        [JsonIgnore]
        public DateTime? DateValue
        {
            get => SiteItem.ParseDate(Date);
            set => Date = value?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        public void Normalize()
        {
            Date = DateValue?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            if (Pos != null)
                Pos = Pos.Length >= 3 && Pos.Take(3).All(double.IsFinite) ? new[] { Math.Round(Pos[0], 4), Math.Round(Pos[1], 4), Math.Round(Pos[2], 4) } : null;
            if (Yaw is double y) Yaw = double.IsFinite(y) ? SiteItem.WrapYaw(y) : null;
            if (Dz is double dz) Dz = double.IsFinite(dz) ? Math.Round(dz, 4) : null;
            if (Pose != null)
            {
                foreach (var k in Pose.Keys.ToList()) if (!double.IsFinite(Pose[k])) Pose.Remove(k);
                if (Pose.Count == 0) Pose = null;
            }
            if (string.IsNullOrWhiteSpace(Note)) Note = null;
            if (string.IsNullOrWhiteSpace(TaskRef)) { TaskRef = null; TaskName = null; }
        }
    }

    /// <summary>Trạng thái hiệu lực của một thiết bị sau khi áp các mốc.</summary>
    public sealed class SiteState
    {
        public double[] Pos { get; set; } = new double[3];
        public double Yaw { get; set; }
        public Dictionary<string, double> Pose { get; set; } = new();
        public double Dz { get; set; }
        public bool Show { get; set; } = true;

        internal void Apply(SiteStage s)
        {
            if (s.Show is bool sh) Show = sh;
            if (s.Pos is { Length: >= 3 } p) Pos = new[] { p[0], p[1], p[2] };
            if (s.Yaw is double y) Yaw = y;
            if (s.Dz is double dz) Dz = dz;
            if (s.Pose != null) foreach (var kv in s.Pose) Pose[kv.Key] = kv.Value;
        }
    }
}
