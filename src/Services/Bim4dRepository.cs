using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using GalvoFen.Models;

namespace GalvoFen.Services
{
    /// <summary>
    /// 4D BIM 공정표 DB 저장/로드. EstimateDbContext 의 b4d_ 테이블 컬렉션을 사용해
    /// 여러 개의 TimeLinerDefinition을 저장/로드/삭제.
    ///
    /// DefinitionId로 식별. 각 정의는 b4d_TimeLiners에 1행, 연관된 b4d_Tasks/b4d_Dependencies에 N행.
    /// </summary>
    public class Bim4dRepository
    {
        private readonly EstimateDbContext _ctx;

        public Bim4dRepository(EstimateDbContext ctx)
        {
            _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
        }

        /// <summary>
        /// DB에 TimeLiner가 하나라도 있는지 확인.
        /// 스키마 mismatch(컬럼 없음) 등으로 쿼리가 실패하면 "없음"으로 간주하여 false 반환.
        /// </summary>
        public bool HasAnyTimeLiner()
        {
            // Any exception, not only a schema mismatch, is reported as "no timeliner".
            try { return _ctx.Bim4dTimeLiners.Any(); }
            catch { return false; }
        }

        // === 로드 ===

        public List<TimeLinerDefinition> LoadAllDefinitions()
        {
            // AsNoTracking 으로 조회하므로 호출자 컨텍스트의 기존 tracked 엔티티는 건드리지 않는다.
            var headers = _ctx.Bim4dTimeLiners
                .AsNoTracking()
                .OrderBy(t => t.CreatedAt)
                .ToList();
            var results = new List<TimeLinerDefinition>();
            foreach (var h in headers)
            {
                var proj = LoadGanttProject(h.Id);
                // A definition whose header exists but whose project cannot be loaded gets an
                // empty ProjectJson string rather than null.
                var projJson = proj != null ? JsonSerializer.Serialize(proj, _jsonOpts) : "";
                results.Add(new TimeLinerDefinition
                {
                    Id = h.Id,
                    Name = h.Name,
                    Description = h.Description,
                    CreatedAt = h.CreatedAt,
                    UpdatedAt = h.UpdatedAt,
                    ProjectJson = projJson,
                    ViewState = DeserializeViewState(h.ViewStateJson)
                });
            }
            return results;
        }

        public TimeLinerDefinition LoadDefinition(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            var header = _ctx.Bim4dTimeLiners
                .AsNoTracking()
                .FirstOrDefault(t => t.Id == id);
            if (header == null) return null;
            var proj = LoadGanttProject(id);
            var projJson = proj != null ? JsonSerializer.Serialize(proj, _jsonOpts) : "";
            return new TimeLinerDefinition
            {
                Id = header.Id,
                Name = header.Name,
                Description = header.Description,
                CreatedAt = header.CreatedAt,
                UpdatedAt = header.UpdatedAt,
                ProjectJson = projJson,
                ViewState = DeserializeViewState(header.ViewStateJson)
            };
        }

        // === 저장 ===

        /// <summary>
        /// 정의와 GanttProject를 한 트랜잭션으로 저장.
        /// 기존 정의가 없으면 새로 INSERT, 있으면 증분 갱신. project가 null이면 헤더 정보만 갱신.
        /// </summary>
        public void SaveDefinition(TimeLinerDefinition def, GanttProject project)
        {
            if (def == null) throw new ArgumentNullException(nameof(def));
            if (string.IsNullOrEmpty(def.Id)) throw new ArgumentException("Definition.Id cannot be empty");

            // The three pending lists are instance fields shared by every save on this repository,
            // so they are emptied first; otherwise entries left by an earlier call, including a
            // failed one, would be replayed in this transaction.
            _ifcWipeTaskIds.Clear();
            _ifcDeletes.Clear();
            _ifcInserts.Clear();
            using var transaction = _ctx.Database.BeginTransaction();
            try
            {
                var existingHeader = _ctx.Bim4dTimeLiners.FirstOrDefault(t => t.Id == def.Id);
                if (existingHeader == null)
                    SaveDefinitionFresh(def, project);
                else
                    SaveDefinitionDifferential(existingHeader, def, project);
                // Deletes run before SaveChanges so that the link rows of removed tasks are gone
                // before EF deletes the task rows themselves, and before any insert that could
                // re-add the same (TaskId, EntityLabel) pair.
                ExecutePendingIfcDeletes();
                // Passing false keeps the change tracker's pending state until the commit
                // succeeds, so a failure after this point can still be cleaned up by detaching
                // instead of leaving entries marked as saved.
                _ctx.SaveChanges(false);
                // IFC 연결 INSERT 는 SaveChanges 이후 원시 SQL 로 실행.
                ExecutePendingIfcInserts();
                transaction.Commit();
                // 커밋 후 추적 중인 엔티티의 변경 상태를 확정한다.
                _ctx.ChangeTracker.AcceptAllChanges();
            }
            catch
            {
                // 예외 시 명시적 롤백.
                try { transaction.Rollback(); } catch { /* 롤백마저 실패하면 원본 예외를 가리지 않도록 무시 */ }
                // 실패 시 tracked 엔티티를 Detached 로 되돌려 롤백된 INSERT 가 ChangeTracker 에
                // 남아 이후의 ctx.SaveChanges() 에서 다시 실행되는 것을 방지한다.
                DetachTimeLinerEntities();
                throw;
            }
            // On success the tracked entities are still detached, so the next save reloads current
            // rows rather than reusing stale tracked instances.
            DetachTimeLinerEntities();
        }

        // === 원시 SQL 헬퍼 ===

        /// <summary>
        /// 원시 SQL 명령 생성. 현재 컨텍스트의 연결과 활성 트랜잭션을 사용한다.
        /// 파라미터는 $name 자리표시자를 사용 (AddParam 으로 추가).
        /// </summary>
        private DbCommand CreateRawCommand(string sql)
        {
            var conn = _ctx.Database.GetDbConnection();
            // The connection is opened only if EF has not already opened it; an open connection is
            // left as is.
            if (conn.State != System.Data.ConnectionState.Open) conn.Open();
            var cmd = conn.CreateCommand();
            // Raw commands must join the transaction EF opened, or SQLite would run them outside
            // it and they would survive a rollback.
            cmd.Transaction = _ctx.Database.CurrentTransaction?.GetDbTransaction();
            cmd.CommandText = sql;
            return cmd;
        }

        private static DbParameter AddParam(DbCommand cmd, string name)
        {
            var p = cmd.CreateParameter();
            p.ParameterName = name;
            cmd.Parameters.Add(p);
            return p;
        }

        /// <summary>대기 중인 IFC 연결 삭제(삭제가 INSERT 보다 먼저 실행돼야 함).</summary>
        private void ExecutePendingIfcDeletes()
        {
            if (_ifcWipeTaskIds.Count > 0)
            {
                using var cmd = CreateRawCommand(
                    "DELETE FROM b4d_TaskIfcLinks WHERE TaskId = $t");
                // One prepared command is reused for every task id, and only the parameter value
                // changes between executions.
                var pt = AddParam(cmd, "$t");
                foreach (var taskId in _ifcWipeTaskIds)
                {
                    pt.Value = taskId;
                    cmd.ExecuteNonQuery();
                }
            }
            if (_ifcDeletes.Count > 0)
            {
                using var cmd = CreateRawCommand(
                    "DELETE FROM b4d_TaskIfcLinks WHERE TaskId = $t AND EntityLabel = $e");
                var pt = AddParam(cmd, "$t");
                var pl = AddParam(cmd, "$e");
                foreach (var (taskId, label) in _ifcDeletes)
                {
                    pt.Value = taskId;
                    pl.Value = label;
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// 대기 중인 IFC 연결 INSERT 를 IfcInsertBatch 행 단위의 다행 VALUES 명령으로 실행한다.
        /// 가득 찬 배치용 명령은 한 번 만들어 재사용한다.
        /// </summary>
        private void ExecutePendingIfcInserts()
        {
            if (_ifcInserts.Count == 0) return;

            DbCommand learned = null;
            DbParameter[] pl = null;
            try
            {
                // Each batch covers up to IfcInsertBatch rows, so 950 pending links run as 400,
                // 400 and 150 rows, each row using two parameters ($tN and $eN), which is 800
                // parameters for a full batch.
                for (int start = 0; start < _ifcInserts.Count; start += IfcInsertBatch)
                {
                    int rows = Math.Min(IfcInsertBatch, _ifcInserts.Count - start);
                    DbCommand cmd;
                    DbParameter[] parms;
                    bool full = rows == IfcInsertBatch;
                    // Every full batch has identical SQL text, so the first full command and its
                    // parameter array are kept and only their values are rewritten; a short final
                    // batch gets its own command sized to its row count.
                    if (full && learned != null)
                    {
                        cmd = learned;
                        parms = pl;
                    }
                    else
                    {
                        // VALUES ($t0,$e0),($t1,$e1),... 다행 본문을 직접 조립
                        var sb = new System.Text.StringBuilder(
                            "INSERT OR IGNORE INTO b4d_TaskIfcLinks (TaskId, EntityLabel) VALUES ");
                        for (int i = 0; i < rows; i++)
                        {
                            if (i > 0) sb.Append(',');
                            sb.Append("($t").Append(i).Append(", $e").Append(i).Append(')');
                        }
                        cmd = CreateRawCommand(sb.ToString());
                        parms = new DbParameter[rows * 2];
                        for (int i = 0; i < rows; i++)
                        {
                            parms[2 * i] = AddParam(cmd, "$t" + i);
                            parms[2 * i + 1] = AddParam(cmd, "$e" + i);
                        }
                        // The learned command is the only one that outlives its loop pass; every
                        // other command is disposed right after execution.
                        if (full) { learned = cmd; pl = parms; }
                    }
                    for (int i = 0; i < rows; i++)
                    {
                        var (taskId, label) = _ifcInserts[start + i];
                        parms[2 * i].Value = taskId;
                        parms[2 * i + 1].Value = label;
                    }
                    cmd.ExecuteNonQuery();
                    // A short batch's command is disposed here, while the reused full-batch
                    // command is disposed once in the finally block.
                    if (!full) cmd.Dispose();
                }
            }
            finally { learned?.Dispose(); }
        }

        // === ChangeTracker 정리 ===

        /// <summary>
        /// 이 ctx 에서 추적 중인 TimeLiner 계열 엔티티 전부를 Detached 로 만든다.
        /// 실패한 INSERT/UPDATE 가 이후의 ctx.SaveChanges() 에서 다시 실행되는 것을 차단.
        /// </summary>
        public void DetachTimeLinerEntities()
        {
            try
            {
                foreach (var entry in _ctx.ChangeTracker.Entries().ToList())
                {
                    var e = entry.Entity;
                    // Only timeliner-related entities are detached; other entities tracked by the
                    // shared context keep their state.
                    if (!(e is Bim4dTimeLinerEntity
                          || e is Bim4dTaskEntity
                          || e is Bim4dDependencyEntity
                          || e is Bim4dLaborAssignmentEntity
                          || e is Bim4dTaskIfcLinkEntity
                          || e is Bim4dTaskItemLinkEntity))
                        continue;
                    entry.State = EntityState.Detached;
                }
            }
            catch
            {
                // Detach 실패는 치명적이지 않음
            }
        }

        /// <summary>
        /// 주어진 Id 의 정의가 존재하는지 확인 (ChangeTracker 오염 없이)
        /// </summary>
        public bool DefinitionExists(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            try
            {
                return _ctx.Bim4dTimeLiners
                    .AsNoTracking()
                    .Any(t => t.Id == id);
            }
            catch
            {
                // 스키마 mismatch 등 조회 실패는 "없음" 으로 취급
                return false;
            }
        }

        // === 저장 내부 구현 ===

        private void SaveDefinitionFresh(TimeLinerDefinition def, GanttProject project)
        {
            var thdr = new Bim4dTimeLinerEntity
            {
                Id = def.Id,
                Name = def.Name,
                Description = def.Description ?? "",
                CreatedAt = def.CreatedAt,
                UpdatedAt = DateTime.Now,
                ViewStateJson = SerializeViewState(def.ViewState),
            };
            if (project != null)
            {
                thdr.ProjectName = project.Name;
                thdr.ProjectDescription = project.Description ?? "";
                thdr.ProjectStart = project.ProjectStart;
                thdr.ProjectEnd = project.ProjectEnd;
                thdr.WorkWeekStartDow = (int)project.WorkWeekStart;
                thdr.IncludeSaturday = project.IncludeSaturday;
                thdr.IncludeSunday = project.IncludeSunday;

                var order = 0;
                foreach (var t in project.Tasks)
                    thdr.Tasks.Add(TaskPocoToEntity(t, def.Id, order++));
                foreach (var d in project.Dependencies)
                    thdr.Dependencies.Add(new Bim4dDependencyEntity
                    {
                        TimeLinerId = def.Id,
                        PredecessorId = d.PredecessorId,
                        SuccessorId = d.SuccessorId,
                        DepType = (int)d.Type,
                        LagDays = d.LagDays,
                    });
            }
            _ctx.Bim4dTimeLiners.Add(thdr);
        }

        /// <summary>
        /// 기존 정의를 증분 갱신 (Task Id 보존).
        ///   - 기존 Id 의 Task 는 in-place UPDATE, 새 Task 는 INSERT, 사라진 Task 는 삭제
        ///   - IFC 연결 변경은 원시 SQL 대기 목록(_ifcDeletes/_ifcInserts/_ifcWipeTaskIds)에 쌓음
        ///   - Dependency 는 multiset diff 로 유지/추가/삭제
        /// </summary>
        private void SaveDefinitionDifferential(
            Bim4dTimeLinerEntity existingHeader,
            TimeLinerDefinition def,
            GanttProject project)
        {
            existingHeader.Name = def.Name;
            existingHeader.Description = def.Description ?? "";
            existingHeader.UpdatedAt = DateTime.Now;
            existingHeader.ViewStateJson = SerializeViewState(def.ViewState);

            // With a null project only the header label fields are written, and tasks,
            // dependencies and links are left as they are.
            if (project == null)
                return; // def 레이블만 갱신 모드

            existingHeader.ProjectName = project.Name;
            existingHeader.ProjectDescription = project.Description ?? "";
            existingHeader.ProjectStart = project.ProjectStart;
            existingHeader.ProjectEnd = project.ProjectEnd;
            existingHeader.WorkWeekStartDow = (int)project.WorkWeekStart;
            existingHeader.IncludeSaturday = project.IncludeSaturday;
            existingHeader.IncludeSunday = project.IncludeSunday;

            // 기존 자식 엔티티 로드
            var oldTasks = _ctx.Bim4dTasks
                .Include(t => t.LaborAssignments)
                .Include(t => t.ItemLinks)
                .AsSplitQuery()
                .Where(t => t.TimeLinerId == def.Id)
                .ToList();
            // Task ids are the primary key, so ToDictionary does not meet duplicates among tasks
            // loaded for one timeliner.
            var oldTasksById = oldTasks.ToDictionary(t => t.Id);

            // 기존 IFC 연결 (Task Id 별 HashSet<EntityLabel>) — diff 계산 기준
            var oldIfcIds = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            var linksForThisTimeliner = _ctx.Bim4dTaskIfcLinks
                .AsNoTracking()
                .Where(l => _ctx.Bim4dTasks.Any(t => t.Id == l.TaskId && t.TimeLinerId == def.Id))
                .Select(l => new { l.TaskId, l.EntityLabel })
                .ToList();
            foreach (var l in linksForThisTimeliner)
            {
                if (!oldIfcIds.TryGetValue(l.TaskId, out var set))
                    oldIfcIds[l.TaskId] = set = new HashSet<string>(StringComparer.Ordinal);
                set.Add(l.EntityLabel);
            }

            // 기존 Dependency 목록
            var oldDeps = _ctx.Bim4dDependencies
                .Where(d => d.TimeLinerId == def.Id)
                .ToList();

            var seenTaskIds = new HashSet<string>();
            var order = 0;
            foreach (var t in project.Tasks)
            {
                // Id 가 비어 있으면 새 ID 부여
                if (string.IsNullOrEmpty(t.Id))
                    t.Id = Guid.NewGuid().ToString("N");

                var tId = t.Id;
                seenTaskIds.Add(tId);

                // A matching id means the existing row and its children are updated in place,
                // which keeps the task's primary key stable across saves.
                if (oldTasksById.TryGetValue(tId, out var existing))
                {
                    // 기존 행 in-place UPDATE 후 자식(ItemLinks/LaborAssignments/IFC) diff
                    UpdateTaskEntityInPlace(existing, t, def.Id, order++);
                    DiffTaskLinksAndLabor(existing, t, oldIfcIds.TryGetValue(tId, out var oli) ? oli : new HashSet<string>(StringComparer.Ordinal));
                }
                else
                {
                    // 신규 Task — 기존 DB 에는 없으므로 INSERT
                    var newEntity = TaskPocoToEntity(t, def.Id, order++);
                    // TaskPocoToEntity has already assigned the id, so this line and the two loops
                    // below only restate the same value on the task and its children.
                    newEntity.Id = tId;
                    // ItemLinks/LaborAssignments 의 TaskId 도 newEntity.Id 와 일치시킴
                    foreach (var l in newEntity.ItemLinks) l.TaskId = tId;
                    foreach (var la in newEntity.LaborAssignments) la.TaskId = tId;
                    _ctx.Bim4dTasks.Add(newEntity);
                }
            }

            // 사라진 Task (기존 ID 가 새로운 프로젝트에서 안 보임) → Remove
            // b4d_TaskIfcLinks 삭제는 원시 SQL 로 (EF SaveChanges 보다 먼저 일괄 실행)
            var removedTaskIds = oldTasks.Where(t => !seenTaskIds.Contains(t.Id)).ToList();
            if (removedTaskIds.Count > 0)
            {
                _ifcWipeTaskIds.AddRange(removedTaskIds.Select(t => t.Id));
                _ctx.Bim4dTasks.RemoveRange(removedTaskIds);
            }

            // Dependency 증분: multiset diff
            //   - oldDeps 중 매칭되는 건 keep
            //   - oldDeps 중 남는 건 Remove
            //   - project.Dependencies 중 매칭 안 되는 건 INSERT
            var oldDepKeys = new Dictionary<(string pred, string succ, int type, int lag), Queue<Bim4dDependencyEntity>>();
            foreach (var od in oldDeps)
            {
                var key = (od.PredecessorId, od.SuccessorId, od.DepType, od.LagDays);
                if (!oldDepKeys.TryGetValue(key, out var q))
                    oldDepKeys[key] = q = new Queue<Bim4dDependencyEntity>();
                q.Enqueue(od);
            }

            foreach (var d in project.Dependencies)
            {
                var key = (d.PredecessorId, d.SuccessorId, (int)d.Type, d.LagDays);
                // An incoming dependency consumes one stored row with the same key; once that
                // key's queue is empty, any further identical dependency is inserted.
                if (oldDepKeys.TryGetValue(key, out var q) && q.Count > 0)
                {
                    q.Dequeue(); // 이미 DB 에 있는 건 그대로 유지
                }
                else
                {
                    _ctx.Bim4dDependencies.Add(new Bim4dDependencyEntity
                    {
                        TimeLinerId = def.Id,
                        PredecessorId = d.PredecessorId,
                        SuccessorId = d.SuccessorId,
                        DepType = (int)d.Type,
                        LagDays = d.LagDays,
                    });
                }
            }
            // 남은 기존 deps 는 제거
            var danglingDeps = oldDepKeys.Values.SelectMany(q => q).ToList();
            if (danglingDeps.Count > 0)
                _ctx.Bim4dDependencies.RemoveRange(danglingDeps);
        }

        /// <summary>기존 엔티티의 필드를 덮어쓴다 (PK Id 는 유지).</summary>
        private static void UpdateTaskEntityInPlace(Bim4dTaskEntity e, GanttTask t, string timeLinerId, int orderIndex)
        {
            e.TimeLinerId = timeLinerId;
            e.OrderIndex = orderIndex;
            e.WbsCode = t.WbsCode ?? "";
            e.Name = t.Name ?? "";
            e.Level = t.Level;
            e.IsExpanded = t.IsExpanded;
            e.TaskType = (int)t.TaskType;
            e.Sim4DType = (int)t.Sim4DType;
            e.Status = (int)t.Status;
            e.Start = t.Start;
            e.Finish = t.Finish;
            e.PercentComplete = t.PercentComplete;
            e.BaselineStart = t.BaselineStart;
            e.BaselineFinish = t.BaselineFinish;
            e.ActualStart = t.ActualStart;
            e.ActualFinish = t.ActualFinish;
            e.ActualCost = t.ActualCost;
            e.BimColor = t.BimColor ?? "";
            e.AttachColor = t.AttachColor ?? "";
            e.EndColor = t.EndColor ?? "";
            e.MaterialCost = t.MaterialCost;
            e.LaborCost = t.LaborCost;
            e.MachineCost = t.MachineCost;
            e.SubCost = t.SubCost;
            e.TotalManDays = t.TotalManDays;
            e.PeoplePerDayOverride = t.PeoplePerDayOverride;
            e.AvgSkillLevel = t.AvgSkillLevel;
            e.IsLaborDetailed = t.IsLaborDetailed;
            e.EarlyStart = t.EarlyStart;
            e.EarlyFinish = t.EarlyFinish;
            e.LateStart = t.LateStart;
            e.LateFinish = t.LateFinish;
            e.TotalFloat = t.TotalFloat;
            e.IsCritical = t.IsCritical;
            e.Notes = t.Notes ?? "";
        }

        /// <summary>같은 Task 의 IFC 연결, ItemLinks, LaborAssignments 를 동기화합니다.</summary>
        /// <remarks>
        ///   - IfcLink: 삭제/추가 목록만 구성 (실행은 SaveDefinition 의 원시 SQL 단계)
        ///   - ItemLinks: 기존 건 keep, 신규 → Add, 삭제 → RemoveRange
        ///   - LaborAssignment: OrderIndex 순서로 in-place UPDATE (신규는 Add, 남는 건 RemoveRange)
        /// </remarks>
        private void DiffTaskLinksAndLabor(Bim4dTaskEntity dbTask, GanttTask task, HashSet<string> oldIfcIds)
        {
            // IFC diff 는 여기서 리스트만 구성하고, 실제 실행은
            // SaveDefinition 의 ExecutePendingIfcDeletes/Inserts 에서 일괄 처리.
            var newIfcIds = new HashSet<string>(task.LinkedIfcIds, StringComparer.Ordinal);
            foreach (var ifcLabel in oldIfcIds)
            {
                if (!newIfcIds.Contains(ifcLabel))
                    _ifcDeletes.Add((dbTask.Id, ifcLabel));
            }
            foreach (var ifcLabel in newIfcIds)
            {
                if (!oldIfcIds.Contains(ifcLabel))
                    _ifcInserts.Add((dbTask.Id, ifcLabel));
            }

            // ItemLinks — 기존 ItemId 는 keep, 신규는 add, 소멸은 Remove
            var newItemIds = new HashSet<string>(task.LinkedEstimateItemIds.Distinct());
            var existingItemLinks = dbTask.ItemLinks.ToList();
            // These are the existing links whose item id is no longer in the new set, and they are
            // removed.
            var sameReferenceItemLinks = existingItemLinks.Where(l => !newItemIds.Contains(l.ItemId)).ToList();
            if (sameReferenceItemLinks.Count > 0)
                _ctx.Bim4dTaskItemLinks.RemoveRange(sameReferenceItemLinks);

            var existingItemIdSet = new HashSet<string>(existingItemLinks.Select(l => l.ItemId));
            foreach (var itemId in newItemIds)
            {
                if (!existingItemIdSet.Contains(itemId))
                    dbTask.ItemLinks.Add(new Bim4dTaskItemLinkEntity
                    {
                        TaskId = dbTask.Id,
                        ItemId = itemId,
                    });
            }

            // LaborAssignments — OrderIndex 기반 in-place 업데이트
            var existingLabor = dbTask.LaborAssignments.OrderBy(l => l.OrderIndex).ToList();
            var newLabor = task.LaborAssignments.ToList();
            for (int i = 0; i < newLabor.Count && i < existingLabor.Count; i++)
            {
                var nl = newLabor[i];
                var el = existingLabor[i];
                el.Role = nl.Role ?? "";
                el.SkillLevel = nl.SkillLevel;
                el.Count = nl.Count;
                el.EstimateItemId = nl.EstimateItemId;
                // OrderIndex is renumbered from zero on every save, so gaps in stored values
                // disappear.
                el.OrderIndex = i;
            }
            for (int i = existingLabor.Count; i < newLabor.Count; i++)
            {
                var nl = newLabor[i];
                dbTask.LaborAssignments.Add(new Bim4dLaborAssignmentEntity
                {
                    TaskId = dbTask.Id,
                    Role = nl.Role ?? "",
                    SkillLevel = nl.SkillLevel,
                    Count = nl.Count,
                    EstimateItemId = nl.EstimateItemId,
                    OrderIndex = i,
                });
            }
            if (existingLabor.Count > newLabor.Count)
            {
                var extras = existingLabor.Skip(newLabor.Count).ToList();
                _ctx.Bim4dLaborAssignments.RemoveRange(extras);
            }
        }

        /// <summary>
        /// 정의만으로 저장하는 간이 버전. 신규 정의는 ProjectJson 에서 프로젝트를 만들어 저장하고,
        /// 기존 정의는 헤더만 갱신한다.
        /// </summary>
        public void SaveDefinition(TimeLinerDefinition def)
        {
            // When the definition already exists, passing a null project updates only the header,
            // and ProjectJson is not read. A new definition is built from its JSON, and a null
            // result still saves a header with no tasks.
            var existingGanttProject = DefinitionExists(def.Id)
                ? null   // 기존 정의는 헤더만 갱신
                : TimeLinerService.TryBuildProjectFromJson(def);
            SaveDefinition(def, existingGanttProject);
        }

        /// <summary>
        /// ViewState 만 저장.
        /// </summary>
        public bool SaveViewStateOnly(string definitionId, TimeLinerViewState state)
        {
            if (string.IsNullOrEmpty(definitionId)) return false;
            var header = _ctx.Bim4dTimeLiners
                .FirstOrDefault(t => t.Id == definitionId);
            if (header == null) return false;

            header.ViewStateJson = SerializeViewState(state);
            header.UpdatedAt = DateTime.Now;
            // This save runs outside the transactional path, so anything else tracked by the
            // shared context is written too.
            _ctx.SaveChanges();
            return true;
        }

        // === 삭제 ===

        public void DeleteDefinition(string id)
        {
            if (string.IsNullOrEmpty(id)) return;
            var header = _ctx.Bim4dTimeLiners.FirstOrDefault(t => t.Id == id);
            if (header == null) return;
            // Child rows are removed only through the database's cascade rules; this method issues
            // no explicit deletes.
            _ctx.Bim4dTimeLiners.Remove(header); // Cascade: 자식 Tasks/Dependencies 자동 삭제 (FK Cascade)
            _ctx.SaveChanges();
        }

        // === GanttProject ↔ Entity 변환 (조회) ===

        /// <summary>
        /// 로드된 정의의 GanttProject 객체. DefinitionId에 저장된 프로젝트 정보 + 자식 Task/Dependency 조합.
        /// Include 해서 N+1 나지 않음.
        /// </summary>
        public GanttProject LoadGanttProject(string timeLinerId)
        {
            var tHdr = _ctx.Bim4dTimeLiners
                .AsNoTracking()
                .FirstOrDefault(t => t.Id == timeLinerId);
            if (tHdr == null) return null;

            var tasks = _ctx.Bim4dTasks
                .Include(t => t.LaborAssignments)
                .Include(t => t.IfcLinks)
                .Include(t => t.ItemLinks)
                .AsNoTracking()
                .AsSplitQuery() // 1:N 들이 많아 FK 조인 말고 쿼리 분리.
                .Where(t => t.TimeLinerId == timeLinerId)
                .OrderBy(t => t.OrderIndex)
                .ToList();
            var deps = _ctx.Bim4dDependencies
                .AsNoTracking()
                .Where(d => d.TimeLinerId == timeLinerId)
                .ToList();

            var p = new GanttProject
            {
                Name = tHdr.ProjectName,
                Description = tHdr.ProjectDescription,
                ProjectStart = tHdr.ProjectStart,
                ProjectEnd = tHdr.ProjectEnd,
                WorkWeekStart = (DayOfWeek)tHdr.WorkWeekStartDow,
                IncludeSaturday = tHdr.IncludeSaturday,
                IncludeSunday = tHdr.IncludeSunday,
            };

            // 공정표 설정(캘린더 등)을 먼저 적용해 아래 Task 변환에 캘린더가 전달되도록 한다.
            ScheduleSettingsDto calSettings = null;
            try
            {
                calSettings = ScheduleSettingsStore.Read(timeLinerId);
                ScheduleSettingsStore.ApplyCalendarPart(calSettings, p);
            }
            catch { /* 설정 없음/파싱 실패 → 기본 동작 */ }

            var cal = p.Calendar;
            foreach (var t in tasks)
                p.Tasks.Add(TaskEntityToPoco(t, cal));
            foreach (var d in deps)
                p.Dependencies.Add(new TaskDependency
                {
                    PredecessorId = d.PredecessorId,
                    SuccessorId = d.SuccessorId,
                    Type = (DependencyType)d.DepType,
                    LagDays = d.LagDays,
                });

            // 설정의 나머지(경과 기간) 부분 적용
            ScheduleSettingsStore.ApplyElapsedPart(calSettings, p);
            return p;
        }

        private Bim4dTaskEntity TaskPocoToEntity(GanttTask t, string timeLinerId, int orderIndex)
        {
            // A task without an id is given a new GUID here, and it is written back to the
            // GanttTask as well.
            var et = new Bim4dTaskEntity
            {
                // GanttTask 의 Id 가 null/empty 일 때 GUID 자동 생성
                Id = string.IsNullOrEmpty(t.Id) ? (t.Id = Guid.NewGuid().ToString("N")) : t.Id,
                TimeLinerId = timeLinerId,
                OrderIndex = orderIndex,
                WbsCode = t.WbsCode ?? "",
                Name = t.Name ?? "",
                Level = t.Level,
                IsExpanded = t.IsExpanded,
                TaskType = (int)t.TaskType,
                Sim4DType = (int)t.Sim4DType,
                Status = (int)t.Status,
                Start = t.Start,
                Finish = t.Finish,
                PercentComplete = t.PercentComplete,
                BaselineStart = t.BaselineStart,
                BaselineFinish = t.BaselineFinish,
                ActualStart = t.ActualStart,
                ActualFinish = t.ActualFinish,
                ActualCost = t.ActualCost,
                BimColor = t.BimColor ?? "",
                AttachColor = t.AttachColor ?? "",
                EndColor = t.EndColor ?? "",
                MaterialCost = t.MaterialCost,
                LaborCost = t.LaborCost,
                MachineCost = t.MachineCost,
                SubCost = t.SubCost,
                TotalManDays = t.TotalManDays,
                PeoplePerDayOverride = t.PeoplePerDayOverride,
                AvgSkillLevel = t.AvgSkillLevel,
                IsLaborDetailed = t.IsLaborDetailed,
                EarlyStart = t.EarlyStart,
                EarlyFinish = t.EarlyFinish,
                LateStart = t.LateStart,
                LateFinish = t.LateFinish,
                TotalFloat = t.TotalFloat,
                IsCritical = t.IsCritical,
                Notes = t.Notes ?? "",
            };

            // IFC 연결은 엔티티로 만들지 않고 SaveChanges 이후의
            // 원시 SQL INSERT OR IGNORE 대기 목록에 추가
            foreach (var ifc in t.LinkedIfcIds.Distinct())
                _ifcInserts.Add((et.Id, ifc));

            // ItemLinks — Task 소유
            foreach (var itemId in t.LinkedEstimateItemIds.Distinct())
                et.ItemLinks.Add(new Bim4dTaskItemLinkEntity
                {
                    TaskId = et.Id,
                    ItemId = itemId,
                });

            // LaborAssignments — 순서대로 OrderIndex 부여 (Task 소유)
            var laborOrder = 0;
            foreach (var la in t.LaborAssignments)
                et.LaborAssignments.Add(new Bim4dLaborAssignmentEntity
                {
                    TaskId = et.Id,
                    Role = la.Role ?? "",
                    SkillLevel = la.SkillLevel,
                    Count = la.Count,
                    EstimateItemId = la.EstimateItemId,
                    OrderIndex = laborOrder++,
                });

            return et;
        }

        private GanttTask TaskEntityToPoco(
            Bim4dTaskEntity e,
            WorkCalendar calendar = null)
        {
            var task = new GanttTask
            {
                Calendar = calendar ?? WorkCalendar.Default,
                Id = e.Id,
                WbsCode = e.WbsCode,
                Name = e.Name,
                Level = e.Level,
                IsExpanded = e.IsExpanded,
                TaskType = (TaskType)e.TaskType,
                Sim4DType = (Sim4DTaskType)e.Sim4DType,
                PercentComplete = e.PercentComplete,
                BaselineStart = e.BaselineStart,
                BaselineFinish = e.BaselineFinish,
                ActualStart = e.ActualStart,
                ActualFinish = e.ActualFinish,
                ActualCost = e.ActualCost,
                BimColor = e.BimColor,
                AttachColor = e.AttachColor,
                EndColor = e.EndColor,
                MaterialCost = e.MaterialCost,
                LaborCost = e.LaborCost,
                MachineCost = e.MachineCost,
                SubCost = e.SubCost,
                TotalManDays = e.TotalManDays,
                PeoplePerDayOverride = e.PeoplePerDayOverride,
                AvgSkillLevel = e.AvgSkillLevel,
                IsLaborDetailed = e.IsLaborDetailed,
                EarlyStart = e.EarlyStart,
                EarlyFinish = e.EarlyFinish,
                LateStart = e.LateStart,
                LateFinish = e.LateFinish,
                IsCritical = e.IsCritical,
                Notes = e.Notes,
            };
            // 저장된 Start/Finish 로 일정 설정
            task.SetDates(e.Start, e.Finish);

            foreach (var ifc in e.IfcLinks)
                task.LinkedIfcIds.Add(ifc.EntityLabel);
            foreach (var item in e.ItemLinks)
                task.LinkedEstimateItemIds.Add(item.ItemId);
            // Labour assignments are returned in stored OrderIndex order, which is the order the
            // positional diff relies on.
            foreach (var la in e.LaborAssignments.OrderBy(l => l.OrderIndex))
                task.LaborAssignments.Add(new LaborAssignment
                {
                    TaskId = e.Id,
                    Role = la.Role,
                    SkillLevel = la.SkillLevel,
                    Count = la.Count,
                    EstimateItemId = la.EstimateItemId,
                });

            return task;
        }

        // === 기타 ===

        private static string SerializeViewState(TimeLinerViewState vs)
        {
            if (vs == null) return null;
            // A view state that fails to serialize is stored as null, and the save itself still
            // goes ahead.
            try { return JsonSerializer.Serialize(vs, _jsonOpts); }
            catch { return null; }
        }

        private static TimeLinerViewState DeserializeViewState(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            // Unreadable view-state JSON loads as null, so the definition still opens.
            try { return JsonSerializer.Deserialize<TimeLinerViewState>(json, _jsonOpts); }
            catch { return null; }
        }

        /// <summary>
        /// Naming is camelCase on write and case-insensitive on read, so JSON written with either
        /// casing loads.
        /// </summary>
        private static readonly JsonSerializerOptions _jsonOpts = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
        };

        // === SaveDefinition 한 번 동안 모아 두는 b4d_TaskIfcLinks 원시 SQL 대기 목록 ===
        //   - _ifcWipeTaskIds: 사라진 Task 의 IFC 연결 전부 삭제
        //   - _ifcDeletes: 더 이상 연결되지 않은 (TaskId, EntityLabel) 삭제
        //   - _ifcInserts: 신규 IFC 연결 INSERT OR IGNORE
        private readonly List<string> _ifcWipeTaskIds = new List<string>();
        private readonly List<(string taskId, string ifcLabel)> _ifcDeletes = new List<(string, string)>();
        private readonly List<(string taskId, string ifcLabel)> _ifcInserts = new List<(string, string)>();

        /// <summary>INSERT OR IGNORE 다행 배치 크기 (행당 파라미터 2개)</summary>
        private const int IfcInsertBatch = 400;
    }
}
