using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using GalvoFen.Models;
using GalvoFen.Services;

namespace GalvoFen.Anim4D
{
    /// <summary>
    /// Hồ sơ hiển thị một loại tiến độ (phá dỡ / tạm thời / thi công / bảo trì hoàn thiện):
    /// trạng thái TRƯỚC / TRONG / SAU giai đoạn. Mỗi loại là một Id cố định
    /// (AppearanceProfile.DefaultId); lưu dạng JSON.
    /// </summary>
    public sealed class AppearanceProfile
    {
        public const string SchemaName = "innoappearance/1";

        /// <summary>
        /// Keeps the same value as SchemaName; the two literals have to change together.
        /// </summary>
        public string Schema { get; set; } = "innoappearance/1";
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";

        /// <summary>
        /// Loại tiến độ áp dụng; JSON ghi dạng chuỗi (JsonStringEnumConverter).
        /// </summary>
        public Sim4DTaskType Type { get; set; }

        /// <summary>Trạng thái trước giai đoạn (nhãn TRƯỚC).</summary>
        public AppearanceLook Before { get; set; } = AppearanceLook.Hidden();
        /// <summary>Trạng thái trong giai đoạn (nhãn TRONG).</summary>
        public AppearanceLook During { get; set; } = AppearanceLook.Colored("#4FC3F7", 0.05, 1.0);
        /// <summary>Trạng thái sau giai đoạn (nhãn SAU).</summary>
        public AppearanceLook After { get; set; } = AppearanceLook.Original();

        /// <summary>
        /// Trạng thái của một pha (Before/During/After). Pha khác Before/During trả After.
        /// </summary>
        public AppearanceLook Get(Sim4DPhase phase) => phase switch
        {
            Sim4DPhase.Before => Before,
            Sim4DPhase.During => During,
            _ => After
        };

        /// <summary>Đảm bảo 3 pha non-null rồi chuẩn hoá từng pha — gọi sau deserialize (phòng trường hợp JSON thiếu pha).</summary>
        internal void Prepare()
        {
            // JSON that lacks a phase deserializes it as null, so every missing phase falls back
            // to Original and not to the property default, before Prepare runs on each phase.
            Before ??= AppearanceLook.Original();
            During ??= AppearanceLook.Original();
            After ??= AppearanceLook.Original();
            Before.Prepare();
            During.Prepare();
            After.Prepare();
        }

        /// <summary>
        /// Deep copy: each phase is cloned, so editing the copy never touches the cached profile
        /// held in AppearanceProfileSet.
        /// </summary>
        public AppearanceProfile Clone() => new()
        {
            Schema = Schema,
            Id = Id,
            Name = Name,
            Type = Type,
            Before = Before.Clone(),
            During = During.Clone(),
            After = After.Clone()
        };

        /// <summary>
        /// Id cố định cho một loại: một hồ sơ mỗi loại.
        /// </summary>
        public static string DefaultId(Sim4DTaskType type) => type switch
        {
            Sim4DTaskType.Demolish => "demolish",
            Sim4DTaskType.Temporary => "temporary",
            Sim4DTaskType.MaintenancePaint => "maintenance",
            _ => "construct"
        };

        /// <summary>Tên hiển thị gốc của loại, tiếng Việt.</summary>
        public static string TypeDisplayName(Sim4DTaskType type) => type switch
        {
            Sim4DTaskType.Demolish => "Phá dỡ",
            Sim4DTaskType.Temporary => "Tạm thời",
            Sim4DTaskType.MaintenancePaint => "Bảo trì, hoàn thiện",
            _ => "Thi công"
        };

        /// <summary>Profile mặc định cho một loại.</summary>
        public static AppearanceProfile CreateDefault(Sim4DTaskType type)
        {
            // Each branch sets only the three phases; Id, Type and Name are filled in afterwards
            // from the type, so every default has the Id that AppearanceProfileSet matches on.
            AppearanceProfile p = type switch
            {
                Sim4DTaskType.Demolish => new AppearanceProfile
                {
                    Before = AppearanceLook.Original(),
                    During = AppearanceLook.Colored("#E53935", 1.0, 0.15),
                    After = AppearanceLook.Hidden()
                },
                Sim4DTaskType.Temporary => new AppearanceProfile
                {
                    Before = AppearanceLook.Hidden(),
                    During = AppearanceLook.Colored("#FFC107", 0.85, null),
                    After = AppearanceLook.Hidden()
                },
                Sim4DTaskType.MaintenancePaint => new AppearanceProfile
                {
                    Before = AppearanceLook.Original(),
                    During = AppearanceLook.Colored("#AB47BC", 0.9, null),
                    After = AppearanceLook.Original()
                },
                _ => new AppearanceProfile
                {
                    Before = AppearanceLook.Hidden(),
                    During = AppearanceLook.Colored("#4FC3F7", 0.05, 1.0),
                    After = AppearanceLook.Original()
                }
            };
            // Any type outside the first three cases maps to "construct", so several types can
            // share one Id.
            p.Id = DefaultId(type);
            p.Type = type;
            p.Name = TypeDisplayName(type);
            // Defaults go through the same normalisation as loaded profiles, so both reach callers
            // in the same shape.
            p.Prepare();
            return p;
        }

        // camelCase; enum Type ghi chuỗi camelCase.
        // PropertyNameCaseInsensitive vẫn nhận key khác case.
        private static readonly JsonSerializerOptions JsonOpts = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) }
        };

        public string ToJson() => JsonSerializer.Serialize(this, JsonOpts);

        public static AppearanceProfile? FromJson(string? json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                // A literal "null" document yields null, and p?.Prepare() skips it.
                var p = JsonSerializer.Deserialize<AppearanceProfile>(json, JsonOpts);
                p?.Prepare();
                return p;
            }
            catch (Exception)
            {
                // Bad or foreign JSON gives null rather than throwing; Load then skips that row.
                return null;
            }
        }
    }

    /// <summary>
    /// Bộ hồ sơ hiển thị: một profile mỗi loại tiến độ, mặc định lấy từ CreateDefault.
    /// Tra theo loại (For), không theo tên.
    /// </summary>
    public sealed class AppearanceProfileSet
    {
        /// <summary>Profile theo loại tiến độ, chỉ số là giá trị số của loại.</summary>
        private readonly AppearanceProfile[] _byType;

        /// <param name="overrides">Profile đã lưu — Id khớp Id mặc định của một loại thì thay mẫu loại đó, Id lạ vào Custom.</param>
        public AppearanceProfileSet(IEnumerable<AppearanceProfile>? overrides = null)
        {
            // Slots are indexed by the enum's numeric value, so the array assumes the values run
            // 0..Length-1 with no gaps.
            var types = (Sim4DTaskType[])Enum.GetValues(typeof(Sim4DTaskType));
            _byType = new AppearanceProfile[types.Length];
            foreach (var t in types) _byType[Index(t)] = AppearanceProfile.CreateDefault(t);
            var custom = new List<AppearanceProfile>();
            if (overrides != null)
                foreach (var p in overrides)
                {
                    if (p == null) continue;
                    // FirstOrDefault returns the first enum value when nothing matches, so the
                    // match is checked again on the next line before it is trusted.
                    var t = types.FirstOrDefault(x => AppearanceProfile.DefaultId(x) == p.Id);
                    if (AppearanceProfile.DefaultId(t) == p.Id)
                    {
                        // khớp Id của loại — thay mẫu loại đó, Type theo Id
                        p.Type = t;
                        // Type is forced from the Id, so a stored Type that disagrees with the Id
                        // is overwritten. If two overrides share an Id, the later one wins.
                        _byType[Index(t)] = p;
                    }
                    else custom.Add(p);
                }
            // Profiles with an unknown Id are kept here but never returned by For.
            Custom = custom;
        }

        /// <summary>Hồ sơ cho loại tiến độ của một tác vụ — độc lập tên tác vụ.</summary>
        public AppearanceProfile For(Sim4DTaskType type)
        {
            int i = Index(type);
            // An out-of-range value, such as an undefined cast number, falls back to slot 0 and
            // does not throw.
            return i < 0 || i >= _byType.Length ? _byType[0] : _byType[i];
        }

        /// <summary>
        /// Profile indexed theo giá trị số của Sim4DTaskType.
        /// </summary>
        public IReadOnlyList<AppearanceProfile> ByType => _byType;

        /// <summary>Hồ sơ đã lưu có Id không khớp loại nào.</summary>
        public IReadOnlyList<AppearanceProfile> Custom { get; }

        /// <summary>
        /// Casting gives the slot, so this relies on the enum layout described above.
        /// </summary>
        private static int Index(Sim4DTaskType t) => (int)t;

        /// <summary>Bộ mặc định — dùng khi chưa có gì lưu.</summary>
        public static AppearanceProfileSet Defaults { get; } = new AppearanceProfileSet();
    }

    /// <summary>
    /// Dịch vụ truy cập hồ sơ hiển thị trong DB dự án đang mở: đọc (cache theo DB), lưu,
    /// đặt lại mặc định cho một loại tiến độ.
    /// </summary>
    public static class AppearanceProfileService
    {
        /// <summary>
        /// One cached set for the whole process. It is rebuilt when the open DB instance changes,
        /// compared by reference.
        /// </summary>
        private static AppearanceProfileSet? _current;
        /// <summary>
        /// A weak reference, so the cache never keeps a closed context alive; if that context is
        /// collected, the next read reloads.
        /// </summary>
        private static WeakReference<EstimateDbContext>? _currentDb;

        /// <summary>
        /// Phát khi hồ sơ thay đổi (sau Invalidate).
        /// </summary>
        public static event Action? Changed;

        /// <summary>
        /// Bộ hồ sơ của DB đang mở; chưa có DB thì dùng bộ mặc định.
        /// </summary>
        public static AppearanceProfileSet Current
        {
            get
            {
                // Checked on every read so that switching or closing the project is noticed
                // without an explicit Invalidate.
                EstimateDbContext? db = TryGetDb();
                if (db == null) return AppearanceProfileSet.Defaults;
                if (_current != null && _currentDb != null
                    && _currentDb.TryGetTarget(out EstimateDbContext? cached) && ReferenceEquals(cached, db))
                    return _current;
                _current = Load(db);
                _currentDb = new WeakReference<EstimateDbContext>(db);
                return _current;
            }
        }

        /// <summary>Buộc nạp lại từ Db ở lần đọc sau.</summary>
        public static void Invalidate()
        {
            // Clearing both fields forces the next Current read to call Load.
            _current = null;
            _currentDb = null;
            // Handlers run synchronously on the caller's thread, after the cache has been cleared.
            Changed?.Invoke();
        }

        /// <summary>Lưu hồ sơ vào DB đang mở.</summary>
        public static bool Save(AppearanceProfile profile)
        {
            EstimateDbContext? db = TryGetDb();
            // A profile without an Id cannot be stored because the Id is the row key and the way
            // the profile is matched back to its type.
            if (db == null || profile == null || string.IsNullOrWhiteSpace(profile.Id)) return false;
            try
            {
                // Normalises in place, so the caller's object is changed too.
                profile.Prepare();
                new AnimationRepository(db).SaveProfile(new Bim4dAppearanceProfileEntity
                {
                    Id = profile.Id,
                    Name = profile.Name ?? "",
                    Sim4DType = (int)profile.Type,
                    Json = profile.ToJson()
                });
                // Runs only after a successful write; on an exception the cache stays as it was
                // and the method returns false.
                Invalidate();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Đặt lại MẶC ĐỊNH cho một loại tiến độ: xoá hồ sơ đã lưu theo Id cố định của loại;
        /// hiển thị trở về mẫu mặc định của loại đó.
        /// </summary>
        public static bool ResetToDefault(Sim4DTaskType type)
        {
            EstimateDbContext? db = TryGetDb();
            if (db == null) return false;
            try
            {
                // Deleting the row is enough: on reload, the missing override makes the set fall
                // back to CreateDefault for that type.
                new AnimationRepository(db).DeleteProfile(AppearanceProfile.DefaultId(type));
                Invalidate();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static AppearanceProfileSet Load(EstimateDbContext db)
        {
            try
            {
                var rows = new AnimationRepository(db).LoadProfiles();
                // No rows reuses the shared Defaults instance and does not build a new set.
                if (rows.Count == 0) return AppearanceProfileSet.Defaults;
                var parsed = new List<AppearanceProfile>();
                foreach (var r in rows)
                {
                    var p = AppearanceProfile.FromJson(r.Json);
                    if (p == null) continue;
                    // The column is authoritative because set matching is done by Id.
                    p.Id = r.Id; // cột Id là nguồn chuẩn, không lệ thuộc Id trong JSON
                    // tên lưu ở cột Name được ưu tiên nếu có.
                    if (!string.IsNullOrEmpty(r.Name)) p.Name = r.Name;
                    parsed.Add(p);
                }
                return new AppearanceProfileSet(parsed);
            }
            catch (Exception)
            {
                // Any load failure yields defaults. The result is still cached against this DB
                // until Invalidate runs.
                return AppearanceProfileSet.Defaults;
            }
        }

        private static EstimateDbContext? TryGetDb()
        {
            try
            {
                var ctx = EstimateContext.Instance;
                // Returns null until the context is initialised, so Current serves Defaults and
                // Save or Reset return false.
                return ctx.IsInitialized ? ctx.Db : null;
            }
            catch
            {
                return null;
            }
        }
    }
}
