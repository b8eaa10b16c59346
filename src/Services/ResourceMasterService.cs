using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using GalvoFen.Models;
using Microsoft.EntityFrameworkCore;

namespace GalvoFen.Services
{
    /// <summary>
    /// D-45: Service quản lý Danh mục VẬT TƯ / NHÂN CÔNG / MÁY.
    ///   - Cấp mã ID cố định, không bao giờ đổi
    ///   - Add/Update/SoftDelete
    ///   - Tra cứu theo tên (search fuzzy)
    ///   - Tra cứu theo legacy code (AlternateNames)
    /// </summary>
    public class ResourceMasterService
    {
        // ── Cache trong memory (D-53: tối ưu tra cứu hot path) ──
        // Tất cả lookup queries (by ID, by name, by category) hit cache trước.
        // Chỉ Add/Update/SoftDelete mới hit DB.
        private readonly ConcurrentDictionary<string, ResourceMaster> _cache = new();
        private bool _isCacheLoaded;

        // D-53 (v47): Cache for max ID counter per type per range.
        // Tránh full table scan + parse O(N) trong NextId.
        private readonly Dictionary<(ResourceType, IdRange), int> _maxIdCache = new();

        /// <summary>Đảm bảo cache đã load (lazy load lần đầu).</summary>
        public void EnsureCacheLoaded()
        {
            if (_isCacheLoaded) return;
            _cache.Clear();
            _maxIdCache.Clear(); // D-53: rebuild cache when DB is loaded
            // D-W: AsNoTracking - cache là dữ liệu read-only, không cần EF track.
            foreach (var entity in _ctx.ResourceMasters.AsNoTracking().ToList())
            {
                var rm = EntityToModel(entity);
                _cache[rm.Id] = rm;
                UpdateMaxIdCounter(rm); // D-53: maintain max ID counter per type
            }
            _isCacheLoaded = true;
        }

        /// <summary>Force refresh cache (gọi sau khi import API hoặc import file xưởng).</summary>
        public void RefreshCache()
        {
            _isCacheLoaded = false;
            EnsureCacheLoaded();
            _matcher = null;
        }

        /// <summary>
        /// G7 (v49): Matcher - cào theo mã mẫu + tên, khôi phục sau v37 unify.
        /// </summary>
        private VCodeMatchService? _matcher;
        private VCodeMatchService Matcher
        {
            get
            {
                if (_matcher == null)
                {
                    EnsureCacheLoaded();
                    _matcher = new VCodeMatchService(
                        _cache.Values.Where(rm => rm.IsActive));
                }
                return _matcher;
            }
        }

        // ── Cấu hình Auto-pick (Gate 1) ──
        public const double AutoLinkScoreThreshold = 0.90;
        public const double AutoLinkAmbiguityGap = 0.15;

        // ── 3 ranges (D-45) ──
        public enum IdRange
        {
            Standard, // 00001-79999 (TT 12/2021 bookstore + SSTV-9240)
            Provincial, // 80000-89999 (Đơn giá địa phương Ninh Bình)
            Custom // 90000-99999 (Doanh nghiệp tự thêm)
        }

        private readonly MasterDbContext _ctx;

        public ResourceMasterService(MasterDbContext ctx)
        {
            _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
        }

        // ═══════════════════════════════════════════════
        // ID BANDS + AUTO-INCREMENT (D-45)
        // ═══════════════════════════════════════════════

        /// <summary>Range bounds cho một IdRange cụ thể. Dùng chung cho NextId và Add.</summary>
        private static (int Start, int End) GetRangeBounds(IdRange range) => range switch
        {
            IdRange.Standard => (1, 79_999),
            IdRange.Provincial => (80_000, 89_999),
            IdRange.Custom => (90_000, 99_999),
            _ => (1, 99_999)
        };

        /// <summary>D-53: Cập nhật max ID counter theo type + range từ Id của record.</summary>
        private void UpdateMaxIdCounter(ResourceMaster rm)
        {
            if (!ResourceMaster.IsValidIdFormat(rm.Id)) return;

            var num = int.Parse(rm.Id.Substring(1));
            var range = num <= 79_999 ? IdRange.Standard
                      : num <= 89_999 ? IdRange.Provincial
                      : IdRange.Custom;

            var key = (rm.Type, range);
            if (!_maxIdCache.TryGetValue(key, out var currentMax) || num > currentMax)
                _maxIdCache[key] = num;
        }

        /// <summary>
        /// Cấp ID tiếp theo cho loại tài nguyên & range. D-53: O(1) via cache counter,
        /// không còn full table scan mỗi lần gọi.
        /// </summary>
        public string NextId(ResourceType type, IdRange range = IdRange.Custom)
        {
            EnsureCacheLoaded();

            var key = (type, range);
            var (start, end) = GetRangeBounds(range);

            int nextSt;
            if (_maxIdCache.TryGetValue(key, out var cachedMax))
                nextSt = cachedMax + 1;
            else
                nextSt = start; // empty

            if (nextSt > end)
                throw new InvalidOperationException(
                    $"Range {range} đã đầy ({start}-{end}). " +
                    $"Cần mở rộng range hoặc dọn dẹp records không dùng.");

            // Update counter for next call
            _maxIdCache[key] = nextSt;

            return ResourceMaster.FormatId(type, nextSt);
        }

        // ═══════════════════════════════════════════════
        // CRUD
        // ═══════════════════════════════════════════════

        /// <summary>Thêm mới. Nếu Id rỗng → auto-increment theo Type + range mặc định Custom.
        /// Nếu range = Standard → dùng cho bookstore import.</summary>
        public ResourceMaster Add(ResourceMaster rm, IdRange range = IdRange.Custom)
        {
            if (rm is null) throw new ArgumentNullException(nameof(rm));

            EnsureCacheLoaded();

            // Auto-gán Id nếu rỗng
            if (string.IsNullOrEmpty(rm.Id))
            {
                rm.Id = NextId(rm.Type, range);
            }

            if (!ResourceMaster.IsValidIdFormat(rm.Id))
                throw new ArgumentException("Id không đúng format: " + rm.Id);

            // F04 (v43): Kiểm tra trùng Id trong cache trước khi ghi DB
            if (_cache.ContainsKey(rm.Id))
                throw new InvalidOperationException("Id đã tồn tại: " + rm.Id);

            rm.CreatedAt = DateTime.Now;
            rm.UpdatedAt = DateTime.Now;

            var entity = ModelToEntity(rm);
            _ctx.ResourceMasters.Add(entity);
            _ctx.SaveChanges();

            // Ghi cache sau khi DB đã lưu thành công
            _cache[rm.Id] = rm;
            UpdateMaxIdCounter(rm); // D-53: maintain per-type per-range max counter

            return rm;
        }

        /// <summary>Cập nhật (giữ nguyên Id). Không bao giờ đổi Id.
        /// F08 (v43): Dùng predicate trực tiếp thay ToList().FirstOrDefault().</summary>
        public void Update(ResourceMaster rm)
        {
            if (rm is null || string.IsNullOrEmpty(rm.Id))
                throw new ArgumentException("Cần Id hợp lệ");

            EnsureCacheLoaded();

            var entity = _ctx.ResourceMasters.FirstOrDefault(r => r.Id == rm.Id)
                ?? throw new InvalidOperationException("Không tìm thấy: " + rm.Id);

            entity.Type = rm.Type.ToString();
            entity.Name = rm.Name;
            entity.Unit = rm.Unit;
            entity.Category = rm.Category;
            entity.SubCategory = rm.SubCategory;
            entity.Specification = rm.Specification;
            entity.Manufacturer = rm.Manufacturer;
            entity.Origin = rm.Origin;
            entity.AlternateNamesJson = JsonSerializer.Serialize(rm.AlternateNames);
            entity.LaborGrade = rm.LaborGrade;
            entity.MachinePower = rm.MachinePower;
            entity.SourceDocument = rm.SourceDocument;
            entity.IsActive = rm.IsActive;
            entity.Notes = rm.Notes;
            entity.UpdatedAt = DateTime.Now;
            rm.UpdatedAt = entity.UpdatedAt;

            _ctx.SaveChanges();

            _cache[rm.Id] = rm;
        }

        /// <summary>Xóa mềm (đặt IsActive=false). Không bao giờ xóa thật.</summary>
        public void SoftDelete(string id)
        {
            EnsureCacheLoaded();
            var entity = _ctx.ResourceMasters.FirstOrDefault(r => r.Id == id);
            if (entity is null) return;
            entity.IsActive = false;
            entity.UpdatedAt = DateTime.Now;
            _ctx.SaveChanges();

            if (_cache.TryGetValue(id, out var rm))
            {
                rm.IsActive = false;
                rm.UpdatedAt = entity.UpdatedAt;
            }
        }

        /// <summary>
        /// D-62 (v57): Tra cứu theo ID.
        /// </summary>
        public ResourceMaster? GetById(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            EnsureCacheLoaded();
            return _cache.TryGetValue(id, out var rm) ? rm : null;
        }

        /// <summary>
        /// BR-18 (v2026.5.5.1): tra theo Mã V trước khi gọi Add (TT 12/2021 phải là V...).
        /// Port Dynamo Step0_NormalizeAndMasterPreprocess:274-353.
        /// Nếu Mã V hợp lệ + chưa có → tạo entry phẳng (Type từ caller, Category từ map, name TT 12).
        /// </summary>
        public ResourceMaster GetOrCreateByVCode(string vcode, ResourceType type, string sourceDocument = "")
        {
            if (string.IsNullOrWhiteSpace(vcode))
                throw new ArgumentException("vcode không được rỗng.", nameof(vcode));

            EnsureCacheLoaded();

            var existing = GetById(vcode);
            if (existing != null)
            {
                if (existing.Type != type)
                    throw new InvalidOperationException(
                        $"Mã {vcode} đã có trong danh mục nhưng khác loại " +
                        $"({existing.Type} ≠ {type}) - kiểm tra lại Mã V hardcode.");
                return existing;
            }

            var row = Seeds.VCodeMapData.GetByCode(vcode)
                ?? throw new InvalidOperationException(
                    $"Mã V \"{vcode}\" không có trong VCodeMapData - " +
                    "kiểm tra lại hằng số hardcode (CementVCode/SandVCode/AggregateVCode/AdditiveVCode...).");

            var rm = new ResourceMaster
            {
                Id = row.Code,
                Type = type,
                Name = row.Name,
                Unit = row.Unit,
                Category = row.Group,
                SubCategory = row.GroupName,
                SourceDocument = sourceDocument,
                IsActive = true
            };

            return Add(rm, IdRange.Standard);
        }

        /// <summary>
        /// BR-18 v9 (v2026.5.5.1): an toàn hơn port Dynamo.
        /// - Exact match name (normalized) → UniqueMatch
        /// - Fallback alt name match → UniqueMatch
        /// - Cùng normalized name ở NHIỀU entries → Ambiguous + log
        /// - AlternateNames conflict giữa nhiều entries → ignore (không pick ngẫu nhiên)
        /// - Không match → NotFound (caller tự GetOrCreateByVCode)
        /// </summary>
        public NameMatchResult ResolveIdByNameSafe(string name, ResourceType type)
        {
            if (string.IsNullOrWhiteSpace(name))
                return NameMatchResult.None;

            EnsureCacheLoaded();
            var target = NormalizeName(name);

            // 1) Exact name match (strict)
            var nameMatches = _cache.Values
                .Where(rm => rm.IsActive && rm.Type == type && NormalizeName(rm.Name) == target)
                .Select(rm => rm.Id)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (nameMatches.Count == 1)
                return new NameMatchResult(nameMatches[0], NameMatchOutcome.UniqueMatch, nameMatches);

            if (nameMatches.Count >= 2)
            {
                LogAmbiguousNameMatch(name, type, nameMatches); // Không auto-quyết
                return new NameMatchResult("", NameMatchOutcome.Ambiguous, nameMatches);
            }

            // 2) Fallback alt name match (chỉ 1 candidate)
            var altMatches = _cache.Values
                .Where(rm => rm.IsActive && rm.Type == type &&
                            rm.AlternateNames.Any(a => NormalizeName(a) == target))
                .Select(rm => rm.Id)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (altMatches.Count == 1)
                return new NameMatchResult(altMatches[0], NameMatchOutcome.UniqueMatch, altMatches);

            if (altMatches.Count >= 2)
            {
                LogAmbiguousNameMatch(name, type, altMatches);
                return new NameMatchResult("", NameMatchOutcome.Ambiguous, altMatches);
            }

            return NameMatchResult.None;
        }

        private static void LogAmbiguousNameMatch(string name, ResourceType type, List<string> candidates)
        {
#if DEBUG
            System.Diagnostics.Debug.WriteLine(
                $"[BR-18 v9] Ambiguous name match: \"{name}\" type={type} candidates={string.Join(",", candidates)}");
#endif
        }

        /// <summary>
        /// Backward-compat helper trả về string Id (rỗng nếu không unique match).
        /// v9: dùng ResolveIdByNameSafe, bulk caller phải switch sang ResolveIdByNameSafe để log audit.
        /// </summary>
        public string ResolveIdByName(string name, ResourceType type)
        {
            return ResolveIdByNameSafe(name, type).ResourceId;
        }

        // ═══════════════════════════════════════════════
        // SEARCH / LOOKUP
        // ═══════════════════════════════════════════════

        /// <summary>
        /// D-52: Scoring-based matching. Trả về kết quả có ưu tiên cao nhất trước,
        /// không còn phụ thuộc thứ tự import.
        /// Ưu tiên: name starts-with > name contains > id contains
        /// </summary>
        public IEnumerable<ResourceMaster> SearchByName(
            string keyword, ResourceType? typeFilter = null, int limit = 50)
        {
            EnsureCacheLoaded(); // v47: Ensure cache loaded for bulk import lookups
            if (string.IsNullOrWhiteSpace(keyword))
            {
                // fallback nhanh: trả danh sách cơ bản
                return _cache.Values
                    .Where(r => r.IsActive)
                    .Where(r => !typeFilter.HasValue || r.Type == typeFilter.Value)
                    .OrderBy(r => r.Id)
                    .Take(limit);
            }

            keyword = keyword.Trim();

            // Collect tất cả matches trong cache trước
            var candidates = new List<ResourceMaster>();
            foreach (var r in _cache.Values)
            {
                if (!r.IsActive) continue;
                if (typeFilter.HasValue && r.Type != typeFilter.Value) continue;
                if (!r.MatchesKeyword(keyword)) continue;
                candidates.Add(r);
            }

            // D-52: Sort by priority (highest priority first), rồi mới cắt limit
            return candidates
                .OrderBy(rm => GetMatchPriority(rm, keyword))
                .ThenBy(r => r.Id)
                .Take(limit);
        }

        private static int GetMatchPriority(ResourceMaster rm, string keyword)
        {
            if (rm.Name.StartsWith(keyword, StringComparison.OrdinalIgnoreCase)) return 1;
            if (rm.Name.Contains(keyword, StringComparison.OrdinalIgnoreCase)) return 2;
            if (rm.Id.Contains(keyword, StringComparison.OrdinalIgnoreCase)) return 3;
            return 4;
        }

        /// <summary>Tra cứu theo nhóm mẫu (VD: 'VL.XM', 'NC.XD', 'MTC.TR').</summary>
        public IEnumerable<ResourceMaster> GetByCategory(string category, ResourceType? typeFilter = null)
        {
            EnsureCacheLoaded(); // v47: Ensure cache loaded
            return _cache.Values
                .Where(r => r.IsActive)
                .Where(r => string.Equals(r.Category, category, StringComparison.OrdinalIgnoreCase))
                .Where(r => !typeFilter.HasValue || r.Type == typeFilter.Value)
                .OrderBy(r => r.Id);
        }

        /// <summary>Liệt kê các Category duy nhất (cho dropdown filter).
        /// D-53 (v51): Pre-dedupe case-insensitive để
        /// tránh duplicate rendering khi mixed case ('VL.XM' vs 'vl.xm').
        /// Returns distinct category list ordered by name.</summary>
        public IEnumerable<string> GetAllCategories(ResourceType? typeFilter = null)
        {
            EnsureCacheLoaded(); // v47: Ensure cache loaded
            return _cache.Values
                .Where(r => r.IsActive)
                .Where(r => !typeFilter.HasValue || r.Type == typeFilter.Value)
                .Select(r => r.Category)
                .Where(c => !string.IsNullOrEmpty(c))
                .Distinct(StringComparer.OrdinalIgnoreCase) // v51: pre-dedupe
                .OrderBy(c => c);
        }

        /// <summary>Tổng số items trong database.</summary>
        public int TotalCount => _cache.Count;

        /// <summary>Tổng items đang active.</summary>
        public int ActiveCount
        {
            get
            {
                EnsureCacheLoaded();
                return _cache.Values.Count(r => r.IsActive);
            }
        }

        /// <summary>Tất cả records đang active (dùng cho AI canonical name matching - D-54).</summary>
        public IEnumerable<ResourceMaster> GetAllActive()
        {
            EnsureCacheLoaded();
            return _cache.Values.Where(r => r.IsActive);
        }

        // ═══════════════════════════════════════════════
        // D-58 (v52): Auto-create from xưởng legacy codes
        // ═══════════════════════════════════════════════

        /// <summary>
        /// D-54: Tra cứu theo legacy code trong AlternateNames.
        /// </summary>
        public ResourceMaster? FindOrCreateForLegacyCode(string legacyCode, string name, string unit, ResourceType type, string sourceDocument = "", string soXdGroup = "")
        {
            EnsureCacheLoaded();
            // D-61 (v57): Enhanced matching strategy:
            // 1. Legacy code match trong AlternateNames
            // 2. Exact name match (normalized)
            // 3. Alternate name match
            // 4. If multiple candidates, log ambiguity

            // Step 1: Legacy code match (highest priority)
            // B9 (v68): Thu AlternateNames TRUOC - strict exact match.
            foreach (var rm in _cache.Values)
            {
                if (rm.Type != type) continue;
                if (rm.AlternateNames.Any(alt => string.Equals(alt, legacyCode, StringComparison.OrdinalIgnoreCase)))
                    return rm;
            }

            // Step 2: Collect name matches + alternate name matches
            var normalizedName = NormalizeName(name);
            var nameMatches = new List<ResourceMaster>();
            var altMatches = new List<ResourceMaster>();

            foreach (var rm in _cache.Values)
            {
                if (rm.Type != type) continue;
                
                if (NormalizeName(rm.Name) == normalizedName)
                {
                    nameMatches.Add(rm);
                }
                else if (rm.AlternateNames.Any(alt => NormalizeName(alt) == normalizedName))
                {
                    altMatches.Add(rm);
                }
            }

            // Step 3: Exact name match (prefer single match)
            if (nameMatches.Count == 1)
            {
                var rm = nameMatches[0];
                if (!string.IsNullOrEmpty(legacyCode) && !rm.AlternateNames.Contains(legacyCode))
                {
                    rm.AlternateNames.Add(legacyCode);
                    Update(rm);
                }
                return rm;
            }
            
            // Step 4: Alternate name match (single match)
            if (nameMatches.Count == 0 && altMatches.Count == 1)
                return altMatches[0];
            
            // Step 5: Handle ambiguity (multiple matches)
            if (nameMatches.Count >= 2 || altMatches.Count >= 2)
            {
                // Log ambiguity for review
                var allCandidates = nameMatches.Concat(altMatches).Select(r => r.Id).ToList();
                
                // Debug log
#if DEBUG
                System.Diagnostics.Debug.WriteLine($"[WARN] Ambiguous legacy code match: {legacyCode} candidates: {string.Join(",", allCandidates)}");
#endif
            }

            // Step 6 (v73 hotfix D-77): TRY CONFIDENT AUTO-LINK truoc khi tao moi.
            // Khi xuong nhap "Be tong Mac 200" linh tinh ma MASTER DA CO record day du
            // cau truc (V14110 Mac 200 PCB40, V14120 PCB30, V14130 PCB20...) thi
            // nen gan N/L tu sub-NL (MAU_Rieng_V14110_Phan.txt) vao record do,
            // KHONG tao record phang moi. Neu match be -> fall-through xuong
            // tao moi.
            var autoLinked = TryConfidentAutoLink(name, unit, type, soXdGroup);
            if (autoLinked != null)
            {
                // Add legacy alias to the master record nếu caller cung cap
                if (!string.IsNullOrEmpty(legacyCode)
                    && !autoLinked.AlternateNames.Contains(legacyCode))
                {
                    autoLinked.AlternateNames.Add(legacyCode);
                    Update(autoLinked);
                }
                return autoLinked;
            }

            // Step 7: Create new with AlternateNames
            var rmNew = new ResourceMaster
            {
                Type = type,
                Name = name,
                Unit = unit,
                Category = GuessCategory(name, type),
                SourceDocument = sourceDocument,
                IsActive = true
            };
            if (!string.IsNullOrEmpty(legacyCode))
                rmNew.AlternateNames.Add(legacyCode);
            // v74 Bug B: Seeded ma V standard (TT 12/2021) KHONG dung range Custom - the no
            // ma N/L goc TT 12. Neu VCodeMapData.Lookup match -> assign ma V thuc te + Range Standard.
            var knownV = Seeds.VCodeMapData.Lookup(name, unit, legacyCode);
            if (knownV != null && GetById(knownV.Code) == null)
            {
                rmNew.Id = knownV.Code;                  // override auto-increment
                rmNew.Category = knownV.Group;           // VD: "NC.XD" thay cho GuessCategory đoán sai
                rmNew.SubCategory = knownV.GroupName;    // VD: "...Vật liệu nhân công..."
                // Add → NextId không die (Standard range), Id đã set thì dùng rmNew.Id
                return Add(rmNew, IdRange.Standard);
            }
            return Add(rmNew, IdRange.Custom); // Ranges: Custom default
        }

        // ═══════════════════════════════════════════════
        // G7 (v49): PHẦN THIẾU - RankForAutoLink, TryConfidentAutoLink, GuessCategory
        // ═══════════════════════════════════════════════

        /// <summary>
        /// Preview auto-link cho 1 vat tu (read-only, dung cho IMPORT-08 pre-flight).
        /// Cung logic voi TryConfidentAutoLink nhung KHONG add entry vao Master.
        /// </summary>
        public enum AutoLinkOutcome { WillLink, NeedsManual, WillCreateNew }

        public readonly struct AutoLinkPrediction
        {
            public readonly AutoLinkOutcome Outcome;
            public readonly string TargetCode;
            public readonly string TargetName;
            public readonly double Score;
            public AutoLinkPrediction(AutoLinkOutcome o, string code, string nm, double sc)
            {
                Outcome = o; TargetCode = code; TargetName = nm; Score = sc;
            }
        }

        /// <summary>
        /// IMPORT-08 (2026.5.13.14): deterministic kết quả tra tên + alt name.
        /// Phân biệt 3 trạng thái thay vì chuỗi trả về mơ hồ:
        /// - UniqueMatch: tra ra 1 record duy nhất → đã gán id
        /// - NotFound:   0 record (caller tuỳ - bulk: skip, picker: cho phép nhập tay)
        /// - Ambiguous:  ≥2 record cùng tên/alt → KHÔNG auto pick ngẫu nhiên
        /// </summary>
        public enum NameMatchOutcome { UniqueMatch, NotFound, Ambiguous }

        public readonly struct NameMatchResult
        {
            public readonly string ResourceId;            // chỉ valid khi UniqueMatch
            public readonly NameMatchOutcome Outcome;
            public readonly IReadOnlyList<string> CandidateIds; // ≥2 khi Ambiguous, 1 khi UniqueMatch

            public NameMatchResult(string id, NameMatchOutcome outcome, IReadOnlyList<string> candidates)
            {
                ResourceId = id;
                Outcome = outcome;
                CandidateIds = candidates;
            }

            public static readonly NameMatchResult None =
                new NameMatchResult("", NameMatchOutcome.NotFound, Array.Empty<string>());
        }

        public AutoLinkPrediction PredictLink(string name, string unit, ResourceType type, string soXdGroup = "")
        {
            EnsureCacheLoaded();
            if (string.IsNullOrWhiteSpace(name))
                return new AutoLinkPrediction(AutoLinkOutcome.WillCreateNew, "", "", 0);

            // 1) Exact name match
            var nn = NormalizeName(name);
            foreach (var rm in _cache.Values)
            {
                if (rm.Type != type) continue;
                if (NormalizeName(rm.Name) == nn ||
                    rm.AlternateNames.Any(alt => NormalizeName(alt) == nn))
                    return new AutoLinkPrediction(AutoLinkOutcome.WillLink, rm.Id, rm.Name, 1.0);
            }

            // 2) RankForAutoLink
            var (top, ambiguous) = RankForAutoLink(name, unit, type, soXdGroup);
            if (top == null)
                return new AutoLinkPrediction(AutoLinkOutcome.WillCreateNew, "", "", 0);
            if (top.Score >= AutoLinkScoreThreshold && !ambiguous)
                return new AutoLinkPrediction(AutoLinkOutcome.WillLink, top.Code, top.Name, top.Score);
            return new AutoLinkPrediction(AutoLinkOutcome.NeedsManual, top.Code, top.Name, top.Score);
        }

        /// <summary>
        /// Thử tìm 1 record match ĐỦ MẠNH (score >= threshold + ambiguity OK) để
        /// gán N/L từ sub-NL. Trả null nếu không match hoặc ambiguous.
        /// </summary>
        private ResourceMaster? TryConfidentAutoLink(string name, string unit, ResourceType type, string soXdGroup)
        {
            var (top, ambiguous) = RankForAutoLink(name, unit, type, soXdGroup);
            if (top == null) return null;
            if (top.Score < AutoLinkScoreThreshold || ambiguous) return null;

            // Lookup record thật trong cache, đừng tạo mới vô tội vạ
            var hit = GetById(top.Code);
            if (hit != null)
            {
                // Xac nhan cung type (ranking đáng tin nhưng defensive)
                if (hit.Type != type) return null;
                return hit;
            }
            // Candidate không có ID thật (từ MasterSeed cấu trúc rỗng) → tạo record đầu tiên
            // với type chuẩn theo ranking. CHỈ gọi khi super confident (>=0.9).
            var rm = new ResourceMaster
            {
                Id = top.Code,
                Type = type,
                Name = top.Name,
                Unit = string.IsNullOrWhiteSpace(top.Unit) ? unit : top.Unit,
                Category = top.GroupCode,
                SubCategory = top.GroupName,
                SourceDocument = "TT12-2021",
                IsActive = true
            };
            return Add(rm, IdRange.Standard); // Standard range
        }

        /// <summary>Rank fan-out top-2 candidates. Trả (top, anyAmbiguous).</summary>
        private (VCodeCandidate? Top, bool Ambiguous) RankForAutoLink(
            string name, string unit, ResourceType type, string soXdGroup)
        {
            string? forcedMau = null;
            if (!string.IsNullOrWhiteSpace(soXdGroup))
                forcedMau = VCodeGroupMap.Resolve(VCodeMatchService.Normalize(soXdGroup));

            var matches = Matcher.Match(name, unit, forcedMau, top: 2, typeFilter: type);
            if (matches.Count == 0) return (null, false);

            var top = matches[0];
            bool ambiguous = false;
            if (matches.Count >= 2)
            {
                var second = matches[1];
                ambiguous = (top.Score - second.Score) < AutoLinkAmbiguityGap;
            }
            return (top, ambiguous);
        }

        /// <summary>Đoán Category theo keyword trong Name (fallback cho record tự tạo).</summary>
        private static string GuessCategory(string name, ResourceType type)
        {
            if (string.IsNullOrEmpty(name)) return "";
            var lower = name.ToLowerInvariant();
            return type switch
            {
                ResourceType.Material => lower.Contains("xi măng") || lower.Contains("xm-") ? "VL.XM"
                                       : lower.Contains("cát") || lower.Contains("đá") || lower.Contains("sỏi") ? "VL.CD"
                                       : lower.Contains("gạch") ? "VL.GACH"
                                       : lower.Contains("thép") || lower.Contains("sắt") ? "VL.THEP"
                                       : lower.Contains("vữa") ? "VL.VUA"
                                       : lower.Contains("sơn") ? "VL.SON"
                                       : lower.Contains("ceramic") || lower.Contains("granit") ? "VL.OL"
                                       : lower.Contains("dây") || lower.Contains("nhôm") || lower.Contains("đồng") ? "VL.KIM"
                                       : "VL.KHAC",
                ResourceType.Labor => lower.Contains("xây") || lower.Contains("nề") || lower.Contains("bê tông") ? "NC.XD"
                                     : lower.Contains("cốt thép") ? "NC.XD"
                                     : lower.Contains("ốp") || lower.Contains("lát") || lower.Contains("sơn") ? "NC.HT"
                                     : lower.Contains("điện") || lower.Contains("nước") ? "NC.DN"
                                     : lower.Contains("cơ khí") || lower.Contains("hàn") ? "NC.CK"
                                     : "NC.PT",
                ResourceType.Machine => lower.Contains("trộn") ? "MTC.TR"
                                       : lower.Contains("đầm") ? "MTC.DAM"
                                       : lower.Contains("cẩu") || lower.Contains("vận thăng") ? "MTC.CAN"
                                       : lower.Contains("đào") || lower.Contains("ủi") ? "MTC.DT"
                                       : lower.Contains("xe") || lower.Contains("ô tô") ? "MTC.OT"
                                       : lower.Contains("hàn") || lower.Contains("cắt") || lower.Contains("uốn") ? "MTC.CK"
                                       : "MTC.KHAC",
                _ => ""
            };
        }

        // ═══════════════════════════════════════════════
        // NORMALIZATION HELPERS (D-54)
        // ═══════════════════════════════════════════════

        /// <summary>
        /// D-54: Normalize chuỗi để tìm kiếm legacy code (lowercase, trim, remove extra spaces).
        /// </summary>
        private static string NormalizeName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            return name.Trim()
                       .ToLowerInvariant()
                       .Replace("  ", " ")  // Remove double spaces
                       .Replace("  ", " "); // Remove double spaces again (to be safe)
        }

        // ═══════════════════════════════════════════════
        // IMPORT / EXPORT
        // ═══════════════════════════════════════════════

        /// <summary>Xuất toàn bộ DB ra JSON (dùng cho git commit / share offline).</summary>
        public void ExportToJson(string filePath)
        {
            EnsureCacheLoaded(); // v47: Ensure cache loaded for export
            var list = _cache.Values.OrderBy(r => r.Id).ToList(); // G8.2 v62: cache's cross-type sort alignment
            var json = JsonSerializer.Serialize(list, new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            });
            File.WriteAllText(filePath, json);
        }

        /// <summary>Nhập từ JSON. Id đã tồn tại → cập nhật; entry lỗi → bỏ qua.</summary>
        public int ImportFromJson(string filePath)
        {
            if (!File.Exists(filePath)) return 0;
            var json = File.ReadAllText(filePath);
            var list = JsonSerializer.Deserialize<List<ResourceMaster>>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (list is null) return 0;

            EnsureCacheLoaded();
            int imported = 0;
            foreach (var rm in list)
            {
                try
                {
                    if (_cache.ContainsKey(rm.Id))
                    {
                        Update(rm);
                    }
                    else
                    {
                        var entity = ModelToEntity(rm);
                        _ctx.ResourceMasters.Add(entity);
                        _cache[rm.Id] = rm;
                        UpdateMaxIdCounter(rm); // D-53
                    }
                    imported++;
                }
                catch
                {
                    /* skip invalid entries */
                }
            }
            _ctx.SaveChanges();
            return imported;
        }

        // ═══════════════════════════════════════════════
        // MODEL ↔ ENTITY MAPPING
        // ═══════════════════════════════════════════════

        private static ResourceMasterEntity ModelToEntity(ResourceMaster rm)
        {
            return new ResourceMasterEntity
            {
                Id = rm.Id,
                Type = rm.Type.ToString(),
                Name = rm.Name,
                Unit = rm.Unit,
                Category = rm.Category,
                SubCategory = rm.SubCategory,
                Specification = rm.Specification,
                Manufacturer = rm.Manufacturer,
                Origin = rm.Origin,
                AlternateNamesJson = JsonSerializer.Serialize(rm.AlternateNames),
                LaborGrade = rm.LaborGrade,
                MachinePower = rm.MachinePower,
                SourceDocument = rm.SourceDocument,
                CreatedAt = rm.CreatedAt,
                UpdatedAt = rm.UpdatedAt,
                IsActive = rm.IsActive,
                Notes = rm.Notes
            };
        }

        private static ResourceMaster EntityToModel(ResourceMasterEntity e)
        {
            var rm = new ResourceMaster
            {
                Id = e.Id,
                Type = Enum.TryParse<ResourceType>(e.Type, out var t) ? t : ResourceType.Material,
                Name = e.Name,
                Unit = e.Unit,
                Category = e.Category,
                SubCategory = e.SubCategory,
                Specification = e.Specification,
                Manufacturer = e.Manufacturer,
                Origin = e.Origin,
                LaborGrade = e.LaborGrade,
                MachinePower = e.MachinePower,
                SourceDocument = e.SourceDocument,
                CreatedAt = e.CreatedAt,
                UpdatedAt = e.UpdatedAt,
                IsActive = e.IsActive,
                Notes = e.Notes
            };
            try
            {
                var alts = JsonSerializer.Deserialize<List<string>>(e.AlternateNamesJson);
                if (alts is not null) rm.AlternateNames = alts;
            }
            catch
            {
                /* keep default empty list */
            }
            return rm;
        }
    }
}
