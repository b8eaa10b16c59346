using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using GalvoFen.Models;
using GalvoFen.TimeLiner;

namespace GalvoFen.Services
{
    /// <summary>
    /// Quản lý MỘT tiến độ / dự án (một .json) + metadata trong Timeliner.json.
    /// Khi lưu xuống <c>.beltarix</c> (bảng TimeLiner / TimeLineTask / TimeLineDependency)
    /// đồng thời giữ <see cref="TimeLinerDefinition.ProjectJson"/> trùng khớp làm
    /// nguồn dự phòng cho hệ cũ.
    /// </summary>
    public class TimeLinerService
    {
        /// <summary>
        /// The list holds at most one definition in normal use, because Add() refuses a second one.
        /// Other members still treat it as a list.
        /// </summary>
        private readonly List<TimeLinerDefinition> _definitions = new();

        /// <summary>Timeliner.json có nhưng không đọc được: không ghi đè file cho đến lần tải lại.</summary>
        private bool _jsonLoadFailed;

        #region === Constructor ===

        private TimeLinerService()
        {
            Load();
            // The singleton is never torn down, so this subscription lives for the whole process
            // and every project switch goes through Reload().
            ProjectContext.CurrentChanged += OnProjectContextChanged;
        }

        public IReadOnlyList<TimeLinerDefinition> Definitions => _definitions;
        public event Action DefinitionsChanged;

        #endregion

        // ── MỘT-DỰ-ÁN: một .beltarix chỉ được có MỘT tiến độ ──────────────────
        // Các API list (Add/Definitions[0]/…) giữ nguyên; chỉ chặn thêm ở Add().
        //
        // Cache PHẢI xoá khi chuyển dự án, nếu không Tab Tiến độ ở dự án mới
        // nhận lại schedule CŨ. Reload() để public cho nơi khác gọi lại.

        /// <summary>Tiến độ duy nhất của dự án (null nếu chưa có).</summary>
        public TimeLinerDefinition PrimaryDefinition
            => _definitions.Count > 0 ? _definitions[0] : null;

        /// <summary>Schedule có phải tiến độ chính của dự án không (null/rỗng → false).</summary>
        public bool IsPrimary(string id)
            => !string.IsNullOrEmpty(id) && PrimaryDefinition?.Id == id;

        private static string FilePathTimeliner => Path.Combine(FilePath.TimeLiner, "Timeliner.json");

        private void OnProjectContextChanged(object sender, ProjectContextChangedEventArgs e)
        {
            Reload();
        }

        /// <summary>
        /// Xoá cache + nạp lại từ DB của project hiện tại. Gọi khi đổi
        /// project/file để không sót TimeLinerDefinition của project trước.
        /// </summary>
        public void Reload()
        {
            _definitions.Clear();
            _loadFailed.Clear();
            _saveErrorShown.Clear();
            _jsonLoadFailed = false;
            Load();
            // Clear registry TRƯỚC DefinitionsChanged: lúc event chạy, registry
            // đã rỗng → resolve về Primary của project MỚI.
            TimeLinerVM.ClearLiveRegistry();
            DefinitionsChanged?.Invoke();
        }

        // ── Nguồn dữ liệu: SQLite trong .beltarix ──

        /// <summary>
        /// Kênh lưu chính. Chỉ khả dụng khi dự án đã được khởi tạo. Nếu có lỗi,
        /// nơi gọi rơi xuống ghi file JSON cạnh project.
        /// </summary>
        private static bool IsDatabaseReady
        {
            get
            {
                // The getter catches any exception and reports "not ready", so callers fall back
                // to JSON instead of throwing.
                try { return EstimateContext.Instance.IsInitialized && EstimateContext.Instance.Db != null; }
                catch { return false; }
            }
        }

        private static Bim4dRepository GetRepository()
            => IsDatabaseReady ? new Bim4dRepository(EstimateContext.Instance.Db) : null;

        private void Load()
        {
            try
            {
                var repo = GetRepository();
                if (repo != null)
                {
                    var fromDb = repo.LoadAllDefinitions();
                    if (fromDb.Count > 0)
                    {
                        _definitions.AddRange(fromDb);
                        return;
                    }
                }
            }
            catch (System.Exception)
            {
                // DB hỏng → đọc dự phòng Timeliner.json bên cạnh để mở được dự án.
            }

            LoadFromJson();
        }

        private void LoadFromJson()
        {
            var path = FilePathTimeliner;
            if (!File.Exists(path)) return;
            try
            {
                var json = File.ReadAllText(path);
                if (string.IsNullOrWhiteSpace(json)) return;

                // An array is the list format this class writes. Any other content is treated as a
                // single project in the older one-file format and wrapped into one definition.
                if (json.TrimStart().StartsWith("["))
                {
                    var list = JsonSerializer.Deserialize<List<TimeLinerDefinition>>(json, _listOpts);
                    if (list != null) _definitions.AddRange(list);
                }
                else
                {
                    _definitions.Add(new TimeLinerDefinition
                    {
                        Name = "Tiến độ dự án",
                        ProjectJson = json,
                        CreatedAt = DateTime.Now,
                        UpdatedAt = DateTime.Now
                    });
                    // Saving right away moves the wrapped single-project file into the list
                    // format, or into the DB when it is ready, so the next load takes the array or
                    // DB path.
                    SaveList();
                }
            }
            catch (System.Exception ex)
            {
                _jsonLoadFailed = true;
                App.WriteErrorLog("TimeLinerService.LoadFromJson", ex);
            }
        }

        /// <summary>Ghi danh sách definition ra DB (nguồn chính) hoặc file JSON.</summary>
        private void SaveList()
        {
            try
            {
                var repo = GetRepository();
                if (repo != null)
                {
                    foreach (var def in _definitions)
                    {
                        try
                        {
                            // Nâng cấp dữ liệu cũ ngay khi lưu: nếu tiến độ chưa có
                            // bảng riêng thì dựng từ JSON hiện có.
                            GanttProject seed = null;
                            // A seed is built only for definitions the DB does not have yet.
                            // Existing rows are saved without a seed.
                            if (!repo.DefinitionExists(def.Id))
                                seed = TryBuildProjectFromJson(def);

                            repo.SaveDefinition(def, seed);
                        }
                        catch (System.Exception ex)
                        {
                            App.WriteErrorLog("TimeLinerService.SaveList(" + def.Name + ")", ex);
                        }
                    }
                    // MarkDirty runs even when some definitions failed above. Those failures are
                    // only logged per definition.
                    ProjectContext.Current?.MarkDirty();
                    return;
                }

                // Reached only when there is no repository. A DB failure goes through the catch
                // below instead.
                SaveListToJson();
            }
            catch (System.Exception)
            {
                // Lỗi khi ghi DB → thử ghi file JSON.
                try { SaveListToJson(); } catch { }
            }
        }

        private void SaveListToJson()
        {
            try
            {
                if (_jsonLoadFailed)
                    throw new IOException("Timeliner.json hiện có không đọc được nên không ghi đè.");
                var path = FilePathTimeliner;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var json = JsonSerializer.Serialize(_definitions, _listOpts);
                File.WriteAllText(path, json);
                ProjectContext.Current?.MarkDirty();
            }
            catch (System.Exception ex)
            {
                // Báo lỗi để người dùng biết tiến độ vừa đổi KHÔNG được lưu.
                BTMessage.ShowError("Không lưu được danh sách tiến độ (TimeLiner):\n" + ex.Message, ex);
            }
        }

        public TimeLinerDefinition Add(string name, string description = "")
        {
            // Mỗi dự án chỉ có một tiến độ: nếu đã có thì trả về tiến độ sẵn
            // có thay vì tạo thêm.
            if (PrimaryDefinition != null)
                return PrimaryDefinition;

            var def = new TimeLinerDefinition
            {
                Name = name,
                Description = description,
                ProjectJson = MakeEmptyProjectJson(name)
            };
            _definitions.Add(def);
            SaveList();
            DefinitionsChanged?.Invoke();
            return def;
        }

        public void Remove(string id)
        {
            // The definition leaves the cache before the DB delete. If the delete throws, the list
            // is still saved through SaveList() without it.
            _definitions.RemoveAll(d => d.Id == id);
            try
            {
                var repo = GetRepository();
                if (repo != null)
                {
                    repo.DeleteDefinition(id);

                    // Dọn bảng phụ của id này để .beltarix không phình qua nhiều lần
                    // tạo/xoá tiến độ.
                    try
                    {
                        // The side stores are cleared only after the main row is deleted. Their
                        // failures are logged and do not stop the change notification.
                        BaselineStore.Delete(id);
                        IfcGuidLinkStore.DeleteAll(id);
                        ScheduleSettingsStore.Delete(id);
                    }
                    catch (System.Exception ex) { App.WriteErrorLog("TimeLinerService.Remove(bảng phụ)", ex); }

                    ProjectContext.Current?.MarkDirty();
                    DefinitionsChanged?.Invoke();
                    return;
                }
            }
            catch (System.Exception) { }
            SaveList();
            DefinitionsChanged?.Invoke();
        }

        public void Rename(string id, string newName)
        {
            var def = _definitions.Find(d => d.Id == id);
            if (def == null) return;
            def.Name = newName;
            SaveList();
            DefinitionsChanged?.Invoke();
        }

        public TimeLinerDefinition GetById(string id)
            => _definitions.Find(d => d.Id == id);

        // ─────────────────────────────────────────────
        // Serialization helpers
        // ─────────────────────────────────────────────

        private static readonly JsonSerializerOptions _listOpts = new()
        {
            WriteIndented = false,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        private static readonly JsonSerializerOptions _projOpts = new()
        {
            WriteIndented = false,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Converters = { new JsonStringEnumConverter() }
        };

        /// <summary>
        /// Static fields are initialised in textual order, so _listOpts and _projOpts already exist
        /// when this constructor runs Load(). Moving this line above them would make LoadFromJson
        /// deserialize with null options.
        /// </summary>
        public static TimeLinerService Instance { get; } = new TimeLinerService();

        private static string MakeEmptyProjectJson(string name)
        {
            var today = DateTime.Today;
            // A new schedule spans six months from today and has no tasks or links. For example,
            // 2025-01-15 gives an end of 2025-07-15.
            var dto = new ProjectDto(name, "", today, today.AddMonths(6), new(), new());
            return JsonSerializer.Serialize(dto, new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                Converters = { new JsonStringEnumConverter() }
            });
        }

        private static ProjectDto ToDto(GanttProject p) => new(
            p.Name, p.Description, p.ProjectStart, p.ProjectEnd,
            Tasks: p.Tasks.Select(t => new TaskDto(
                t.Id, t.WbsCode, t.Name, t.Level, t.TaskType.ToString(),
                t.Start, t.Finish, t.PercentComplete, t.IsExpanded,
                t.BaselineStart, t.BaselineFinish, t.BimColor, new List<string>(t.LinkedIfcIds),
                t.Sim4DType.ToString(), t.MaterialCost, t.LaborCost, t.MachineCost, t.SubCost,
                t.LaborAssignments?.Select(la => new LaborAssignmentDto(la.Role, la.SkillLevel, la.Count, la.TaskId, la.EstimateItemId)).ToList(),
                t.ActualStart, t.ActualFinish, t.ActualCost, t.Notes,
                t.TotalManDays, t.PeoplePerDayOverride, t.AvgSkillLevel, t.IsLaborDetailed,
                t.AttachColor, t.EndColor,
                new List<string>(t.LinkedEstimateItemIds),
                t.BaselineCost,
                new Dictionary<string, string>(t.IfcGuids, StringComparer.Ordinal),
                new List<string>(t.MissingIfcGuids))).ToList(),
            Dependencies: p.Dependencies.Select(d => new DependencyDto(
                d.PredecessorId, d.SuccessorId, d.TypeStr, d.LagDays,
                d.LagElapsed ? true : (bool?)null)).ToList(),
            WorkWeekStart: (int)p.WorkWeekStart,
            IncludeSaturday: p.IncludeSaturday,
            IncludeSunday: p.IncludeSunday,
            ShiftStart: p.ShiftStart.ToString(@"hh\:mm", CultureInfo.InvariantCulture),
            ShiftEnd: p.ShiftEnd.ToString(@"hh\:mm", CultureInfo.InvariantCulture),
            Holidays: p.Holidays.Select(h => h.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).ToList());

        private static void ApplyDto(ProjectDto dto, GanttProject project)
        {
            project.Description = dto.Description;
            project.ProjectStart = dto.ProjectStart;
            project.ProjectEnd = dto.ProjectEnd;
            // Out-of-range or missing values keep the project's current week start instead of
            // casting an invalid DayOfWeek.
            if (dto.WorkWeekStart is int ww && ww >= 0 && ww <= 6)
                project.WorkWeekStart = (DayOfWeek)ww;

            // Tasks are cleared before the calendar is applied, and new tasks are built
            // afterwards. Each task then takes project.Calendar as it stands after the shift and
            // holiday settings.
            project.Tasks.Clear();

            if (dto.IncludeSaturday is bool sat) project.IncludeSaturday = sat;
            if (dto.IncludeSunday is bool sun) project.IncludeSunday = sun;
            // Older JSON has none of these calendar fields. In that case the project keeps its own
            // shift and holiday settings.
            if (dto.ShiftStart != null || dto.ShiftEnd != null || dto.Holidays != null)
                ScheduleSettingsStore.ApplyCalendarPart(new ScheduleSettingsDto
                {
                    ShiftStart = dto.ShiftStart,
                    ShiftEnd = dto.ShiftEnd,
                    Holidays = dto.Holidays
                }, project);

            foreach (var t in dto.Tasks ?? new List<TaskDto>())
            {
                var task = new GanttTask
                {
                    Calendar = project.Calendar,
                    Name = t.Name,
                    Level = t.Level,
                    TaskType = Enum.TryParse<TaskType>(t.TaskType, out var tt) ? tt : TaskType.Task,
                    IsExpanded = t.IsExpanded,
                    PercentComplete = t.PercentComplete,
                    BimColor = t.BimColor ?? "#2196F3",
                    BaselineStart = t.BaselineStart,
                    BaselineFinish = t.BaselineFinish,
                    Sim4DType = Enum.TryParse<Sim4DTaskType>(t.Sim4DType, out var s4) ? s4 : Sim4DTaskType.Construct,
                    MaterialCost = t.MaterialCost,
                    LaborCost = t.LaborCost,
                    MachineCost = t.MachineCost,
                    SubCost = t.SubCost,
                    ActualStart = t.ActualStart,
                    ActualFinish = t.ActualFinish,
                    ActualCost = t.ActualCost,
                    Notes = t.Notes ?? "",
                    TotalManDays = t.TotalManDays,
                    PeoplePerDayOverride = t.PeoplePerDayOverride,
                    AvgSkillLevel = t.AvgSkillLevel > 0 ? t.AvgSkillLevel : 3.5,
                    IsLaborDetailed = t.IsLaborDetailed,
                };
                // Keep original task GUID so dependency references resolve correctly
                typeof(GanttTask).GetField("_id", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    ?.SetValue(task, t.Id);
                // Dates are set after Calendar is assigned, so SetDates works against this
                // project's calendar.
                task.SetDates(t.Start, t.Finish);
                if (t.LinkedIfcIds != null)
                    foreach (var lid in t.LinkedIfcIds) task.LinkedIfcIds.Add(lid);

                // Empty colours keep the task's defaults rather than blanking them.
                if (!string.IsNullOrEmpty(t.AttachColor)) task.AttachColor = t.AttachColor;
                if (!string.IsNullOrEmpty(t.EndColor)) task.EndColor = t.EndColor;
                // Duplicate estimate ids and missing-GUID entries in the JSON are added only once.
                if (t.LinkedEstimateItemIds != null)
                    foreach (var eid in t.LinkedEstimateItemIds)
                        if (!task.LinkedEstimateItemIds.Contains(eid))
                            task.LinkedEstimateItemIds.Add(eid);
                task.BaselineCost = t.BaselineCost;
                if (t.IfcGuids != null)
                    foreach (var kv in t.IfcGuids)
                        if (!string.IsNullOrEmpty(kv.Key) && !string.IsNullOrEmpty(kv.Value))
                            task.IfcGuids[kv.Key] = kv.Value;
                if (t.MissingIfcGuids != null)
                    foreach (var m in t.MissingIfcGuids)
                        if (!string.IsNullOrEmpty(m) && !task.MissingIfcGuids.Contains(m))
                            task.MissingIfcGuids.Add(m);
                if (t.LaborAssignments != null)
                    foreach (var la in t.LaborAssignments)
                        task.LaborAssignments.Add(new LaborAssignment
                        {
                            Role = la.Role ?? "",
                            SkillLevel = la.SkillLevel > 0 ? la.SkillLevel : 3.0,
                            Count = la.Count,
                            TaskId = la.TaskId ?? task.Id,
                            EstimateItemId = la.EstimateItemId
                        });
                project.Tasks.Add(task);
            }

            project.Dependencies.Clear();
            // Dependencies are replaced after all tasks are added. They refer to tasks by the ids
            // restored above.
            foreach (var d in dto.Dependencies ?? new List<DependencyDto>())
                project.Dependencies.Add(new TaskDependency
                {
                    PredecessorId = d.PredecessorId,
                    SuccessorId = d.SuccessorId,
                    Type = TaskDependency.ParseType(d.Type),
                    LagDays = d.LagDays,
                    LagElapsed = d.Elapsed == true
                });
        }

        // ─────────────────────────────────────────────
        // Backup / dirty-tracking helpers (Undo)
        // ─────────────────────────────────────────────

        /// <summary>Serialize the project to a JSON string (same shape Save() writes).</summary>
        internal static string SerializeForBackup(GanttProject project) => JsonSerializer.Serialize(ToDto(project), _projOpts);

        /// <summary>Replace the project's content from a JSON backup. Returns false if parsing fails.</summary>
        internal static bool TryApplyBackup(string json, GanttProject target)
        {
            // Null or blank input returns false without touching target.
            if (string.IsNullOrWhiteSpace(json) || target == null) return false;
            ProjectDto dto;
            try { dto = JsonSerializer.Deserialize<ProjectDto>(json, _projOpts); }
            catch (System.Exception) { return false; }
            if (dto == null) return false;
            ApplyDto(dto, target);
            // Sau khi khôi phục, buộc lần lưu kế tiếp ghi lại bảng Baseline và
            // bảng liên kết IFC.
            target.BaselineDirty = true;
            target.IfcGuidsDirty = true;
            return true;
        }

        /// <summary>Task count inside a backup JSON, or -1 if unreadable.</summary>
        internal static int CountTasksInBackup(string json)
        {
            // -1 covers both unreadable JSON and JSON that has no task list. Zero means a readable
            // backup with no tasks.
            try { return JsonSerializer.Deserialize<ProjectDto>(json, _projOpts)?.Tasks?.Count ?? -1; }
            catch { return -1; }
        }

        /// <summary>
        /// Dựng GanttProject từ <see cref="TimeLinerDefinition.ProjectJson"/>.
        /// </summary>
        internal static GanttProject TryBuildProjectFromJson(TimeLinerDefinition def)
        {
            if (string.IsNullOrWhiteSpace(def.ProjectJson)) return null;
            try
            {
                var dto = JsonSerializer.Deserialize<ProjectDto>(def.ProjectJson, _projOpts);
                if (dto == null) return null;
                var p = new GanttProject();
                ApplyDto(dto, p);
                // The name always comes from the definition, not from the name stored inside the
                // JSON.
                p.Name = def.Name;
                return p;
            }
            catch (System.Exception) { return null; }
        }

        // ─────────────────────────────────────────────
        // Project save / load  (Project.json)
        // ─────────────────────────────────────────────

        /// <summary>
        /// Definition của tiến độ vừa bị lỗi khi đọc từ DB. Lưu lúc này sẽ ghi
        /// đè dòng DB bằng nội dung rỗng — nên chặn lưu cho đến lần tải lại.
        /// </summary>
        private readonly HashSet<string> _loadFailed =
            new(System.StringComparer.Ordinal);

        /// <summary>
        /// Đã báo lỗi lưu một lần cho mỗi tiến độ trong phiên, tránh popup lặp
        /// liên tục mỗi lần đổi dữ liệu.
        /// </summary>
        private readonly HashSet<string> _saveErrorShown =
            new(System.StringComparer.Ordinal);

        /// <summary>Tiến độ này đang ở trạng thái chỉ-đọc vì lần tải trước bị hỏng.</summary>
        public bool IsLoadFailed(string definitionId)
            => !string.IsNullOrEmpty(definitionId) && _loadFailed.Contains(definitionId);

        /// <summary>True khi đã ghi được xuống .beltarix (hoặc fallback JSON khi chưa có DB).</summary>
        public bool SaveProject(string definitionId, GanttProject project)
        {
            var def = _definitions.Find(d => d.Id == definitionId);
            if (def == null) return false;

            // Không ghi đè dữ liệu cũ bằng nội dung rỗng do tải bị hỏng trước đó.
            if (_loadFailed.Contains(definitionId))
                return false;

            try
            {
                // Giữ ProjectJson đồng bộ với DB: đường dự phòng chỉ được dùng
                // khi DB không đọc lại được, và khi đó nó phải phản ánh đúng lần
                // lưu cuối cùng.
                def.ProjectJson = JsonSerializer.Serialize(ToDto(project), _projOpts);
                def.UpdatedAt = DateTime.Now;

                var repo = GetRepository();
                if (repo != null)
                {
                    try
                    {
                        repo.SaveDefinition(def, project);
                        SaveSideTables(definitionId, project);
                        ProjectContext.Current?.MarkDirty();
                        // Lưu lại được ⇒ cho phép báo lỗi lần sau.
                        _saveErrorShown.Remove(definitionId);
                        return true;
                    }
                    catch (System.Exception ex)
                    {
                        App.WriteErrorLog("TimeLinerService.SaveProject(" + def.Name + ")", ex);
                        ReportSaveError(def, ex);
                    }
                }

                // Reached when there is no repository, or when the DB save failed and was reported
                // above.
                SaveListToJson();
                // Returns true only when JSON is the intended store. When the DB save failed, the
                // JSON copy is still written, but the caller gets false.
                return repo == null;
            }
            catch (System.Exception ex)
            {
                // Ghi log và báo lỗi để người dùng không tưởng đã lưu vào .beltarix.
                App.WriteErrorLog("TimeLinerService.SaveProject", ex);
                ReportSaveError(def, ex);
                return false;
            }
        }

        /// <summary>
        /// Nạp bảng phụ (Baseline, liên kết IFC) vào project rồi đánh dấu sạch.
        /// </summary>
        private static void LoadSideTables(string definitionId, GanttProject project)
        {
            try { BaselineStore.ApplyActive(definitionId, project); }
            catch (System.Exception ex) { App.WriteErrorLog("TimeLinerService.LoadSideTables(Baseline)", ex); }
            try { IfcGuidLinkStore.ApplyTo(definitionId, project); }
            catch (System.Exception ex) { App.WriteErrorLog("TimeLinerService.LoadSideTables(IfcGuids)", ex); }
            // The flags are cleared even if applying a store failed and was logged. The project
            // counts as matching storage right after loading.
            project.BaselineDirty = false;
            project.IfcGuidsDirty = false;
        }

        private static void SaveSideTables(string definitionId, GanttProject project)
        {
            // Cấu hình lịch: luôn ghi.
            try { ScheduleSettingsStore.Save(definitionId, project); }
            catch (System.Exception ex) { App.WriteErrorLog("TimeLinerService.SaveSideTables(ScheduleSettings)", ex); }

            // Chỉ ghi khi cờ bẩn bật.
            if (project.BaselineDirty)
            {
                try
                {
                    if (BaselineStore.SaveActiveFromProject(definitionId, project))
                        project.BaselineDirty = false;   // giữ cờ bẩn nếu ghi lỗi
                }
                catch (System.Exception ex) { App.WriteErrorLog("TimeLinerService.SaveSideTables(Baseline)", ex); }
            }
            if (project.IfcGuidsDirty)
            {
                try
                {
                    if (IfcGuidLinkStore.SaveAll(definitionId, project))
                        project.IfcGuidsDirty = false;   // giữ cờ bẩn nếu ghi lỗi
                }
                catch (System.Exception ex) { App.WriteErrorLog("TimeLinerService.SaveSideTables(IfcGuids)", ex); }
            }
        }

        /// <summary>
        /// Báo lỗi lưu DUY NHẤT 1 lần MỖI TIẾN ĐỘ trong phiên, qua dispatcher
        /// (Save có thể không chạy trên UI thread).
        /// </summary>
        private void ReportSaveError(TimeLinerDefinition def, System.Exception ex)
        {
            // HashSet<string>.Add trả false nếu đã có → chỉ báo 1 lần/tiến độ.
            if (!_saveErrorShown.Add(def.Id)) return;

            var msg =
                $"Không lưu được tiến độ \"{def.Name}\" vào dự án:\n{ex.GetBaseException().Message}\n\n" +
                "Thay đổi vẫn còn trên màn hình nhưng CHƯA được lưu. Hãy thử thao tác lại; " +
                "nếu vẫn lỗi, gửi file nhật ký lỗi (%LocalAppData%\\GalvoFen\\logs) cho bộ phận hỗ trợ.";
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            // Without a WPF application there is nowhere to show the message. The error is still
            // recorded in the set and has been logged by the caller.
            if (dispatcher == null) return;
            dispatcher.BeginInvoke(() => BTMessage.ShowError(msg, ex, "Lưu tiến độ"));
        }

        public bool TryLoadProject(string definitionId, GanttProject project)
        {
            var def = _definitions.Find(d => d.Id == definitionId);
            if (def == null) return false;

            // Kênh chính: các bảng TimeLiner/TimeLineTask/TimeLineDependency.
            try
            {
                var repo = GetRepository();
                if (repo != null)
                {
                    // Thử đọc lại từ đầu.
                    _loadFailed.Remove(definitionId);
                    var fromDb = repo.LoadGanttProject(definitionId);
                    if (fromDb != null)
                    {
                        // The name always comes from the definition, not from the DB copy of the
                        // project.
                        project.Name = def.Name;
                        project.Description = fromDb.Description;
                        project.ProjectStart = fromDb.ProjectStart;
                        project.ProjectEnd = fromDb.ProjectEnd;
                        project.WorkWeekStart = fromDb.WorkWeekStart;
                        // Ngữ nghĩa Save = ĐỒNG BỘ TRỌN VẸN: làm trống trước khi nhét,
                        // nếu không bản ghi đã xóa ở RAM sẽ "sống lại" mỗi lần lưu.
                        project.Tasks.Clear();
                        // Ca làm việc & ngày lễ nằm ở TimeLiner — mỗi dự án một bộ.
                        project.IncludeSaturday = fromDb.IncludeSaturday;
                        project.IncludeSunday = fromDb.IncludeSunday;
                        project.ShiftStart = fromDb.ShiftStart;
                        project.ShiftEnd = fromDb.ShiftEnd;
                        project.SetHolidays(fromDb.Holidays);
                        foreach (var t in fromDb.Tasks)
                            project.Tasks.Add(t);
                        project.Dependencies.Clear();
                        foreach (var dep in fromDb.Dependencies)
                            project.Dependencies.Add(dep);

                        // Nạp Baseline + liên kết IFC từ bảng phụ.
                        LoadSideTables(definitionId, project);

                        return true;
                    }
                }
            }
            catch (System.Exception ex)
            {
                App.WriteErrorLog("TimeLinerService.TryLoadProject(" + def.Name + ")", ex);
                // A DB read error blocks saving this schedule. Returning false here also skips the
                // JSON fallback, so stale JSON is not shown as if it were current.
                _loadFailed.Add(definitionId);
                return false;
            }

            // Dự phòng: định dạng cũ (JSON trong cột ProjectJson). Không ghi lại
            // xuống DB tại đây: mở project không được tự kéo theo thao tác ghi;
            // bản ghi cũ được đẩy sang bảng mới trong lần lưu tiếp theo.
            if (string.IsNullOrWhiteSpace(def.ProjectJson)) return false;
            try
            {
                var dto = JsonSerializer.Deserialize<ProjectDto>(def.ProjectJson, _projOpts);
                if (dto == null) return false;
                ApplyDto(dto, project);
                project.Name = def.Name;
                return true;
            }
            catch { return false; }
        }

        // ─────────────────────────────────────────────
        // Timeliner saved view layouts
        // ─────────────────────────────────────────────

        /// <summary>
        /// Lưu bố cục hiển thị: ưu tiên ghi riêng cột ViewState trong DB, nếu
        /// không được thì lưu cả danh sách.
        /// </summary>
        public void SaveViewState(string definitionId, TimeLinerViewState state)
        {
            var def = _definitions.Find(d => d.Id == definitionId);
            // A null state or an unknown id is ignored, and nothing is saved.
            if (def == null || state == null) return;
            def.ViewState = state;
            try
            {
                var repo = GetRepository();
                // A false result from SaveViewStateOnly, a missing repository or an exception all
                // fall back to saving the whole list.
                if (repo != null && repo.SaveViewStateOnly(definitionId, state))
                {
                    ProjectContext.Current?.MarkDirty();
                    return;
                }
            }
            catch (System.Exception) { }
            SaveList();
        }

        public TimeLinerViewState GetViewState(string definitionId)
            => _definitions.Find(d => d.Id == definitionId)?.ViewState;

        // ─────────────────────────────────────────────
        // DTOs
        // ─────────────────────────────────────────────

        private record LaborAssignmentDto(string Role, double SkillLevel, int Count,
            string TaskId, string EstimateItemId);

        private record TaskDto(
            string Id, string WbsCode, string Name, int Level, string TaskType,
            DateTime Start, DateTime Finish, double PercentComplete, bool IsExpanded,
            DateTime BaselineStart, DateTime BaselineFinish,
            string BimColor, List<string> LinkedIfcIds,
            string Sim4DType, double MaterialCost, double LaborCost, double MachineCost, double SubCost,
            List<LaborAssignmentDto> LaborAssignments,
            DateTime ActualStart, DateTime ActualFinish, double ActualCost,
            string Notes,
            double TotalManDays, double? PeoplePerDayOverride, double AvgSkillLevel, bool IsLaborDetailed,
            string AttachColor = null, string EndColor = null,
            List<string> LinkedEstimateItemIds = null, double? BaselineCost = null,
            Dictionary<string, string> IfcGuids = null,
            List<string> MissingIfcGuids = null);

        private record DependencyDto(
            string PredecessorId, string SuccessorId, string Type, int LagDays, bool? Elapsed = null);

        private record ProjectDto(
            string Name, string Description, DateTime ProjectStart, DateTime ProjectEnd,
            List<TaskDto> Tasks, List<DependencyDto> Dependencies,
            int? WorkWeekStart = null, bool? IncludeSaturday = null, bool? IncludeSunday = null,
            string ShiftStart = null, string ShiftEnd = null, List<string> Holidays = null);
    }
}
