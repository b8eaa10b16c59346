/*
 * Persists 4D animation appearance profiles, animation scenes and scene inserts through an EF Core
 * context, and runs the table migration when a repository is built on a context it has not yet
 * seen. Reads use no-tracking queries. Writes look a row up by Id, add it or update it with null
 * strings turned into "" and a local timestamp, check for pending changes, save, flag the open
 * project dirty, and then detach every tracked entity of that type so the shared context keeps no
 * stale copies. Scene deletion and insert syncing run in a transaction so insert rows and scenes
 * change together.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GalvoFen.Models;
using Microsoft.EntityFrameworkCore;

namespace GalvoFen.Services
{
    /// <summary>
    /// 4D 动画持久化仓库：三张表
    ///   - bim4d_anim_scenes   场景（含完整 JSON）
    ///   - bim4d_anim_profiles 外观方案
    ///   - bim4d_anim_inserts  场景插入编排（计划开始式 / 进度式）
    /// </summary>
    public class AnimationRepository
    {
        /// <summary>
        /// The null check comes first because EnsureTables dereferences the context; building a
        /// repository on a new context instance can therefore alter the schema.
        /// </summary>
        public AnimationRepository(EstimateDbContext ctx)
        {
            _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
            EnsureTables();
        }
        private readonly EstimateDbContext _ctx;

        /// <summary>已完成 4D 动画表迁移的 Context 实例（弱引用）；Context 重建后会重新迁移。</summary>
        private static WeakReference<EstimateDbContext> _migratedCtx;

        /// <summary>
        /// Local time as fixed-width text with invariant digits, so sorting the stored strings also
        /// sorts them by time.
        /// </summary>
        private static string NowText()
            => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

        /// <summary>同一 Context 上是否有待保存的实体（保存前判定，保存后态已变回 Unchanged）。</summary>
        private bool HasPending<T>() where T : class
            => _ctx.ChangeTracker.Entries<T>()
                   .Any(e => e.State == EntityState.Added
                          || e.State == EntityState.Modified
                          || e.State == EntityState.Deleted);

        /// <summary>
        /// Does nothing when no project is open, and swallows any failure so a saved row is never
        /// reported as a failed save.
        /// </summary>
        private static void MarkProjectDirty()
        {
            try { ProjectContext.Current?.MarkDirty(); } catch { }
        }

        /// <summary>
        /// 4D 动画表的建表/加列入口：每个 Context 实例只执行一次
        /// <see cref="EstimateDbContext.MigrateAnimSchema"/>。
        /// </summary>
        private void EnsureTables()
        {
            // Only one context is remembered in the static field, so alternating between two live
            // contexts re-runs the migration on each switch.
            if (_migratedCtx != null
                && _migratedCtx.TryGetTarget(out var c)
                && ReferenceEquals(c, _ctx)) return;
            _ctx.MigrateAnimSchema();
            // Recorded only after MigrateAnimSchema returns, so a migration that throws is retried
            // by the next construction.
            _migratedCtx = new WeakReference<EstimateDbContext>(_ctx);
        }

        #region 外观方案

        public List<Bim4dAppearanceProfileEntity> LoadProfiles()
            => _ctx.Bim4dAppearanceProfiles.AsNoTracking().OrderBy(x => x.Id).ToList();

        /// <summary>
        /// Upsert by Id; a null row or a blank Id is ignored without saving.
        /// </summary>
        public void SaveProfile(Bim4dAppearanceProfileEntity row)
        {
            if (row == null || string.IsNullOrWhiteSpace(row.Id)) return;
            try
            {
                // A tracking query here, unlike the loads, so the property changes below are
                // detected by SaveChanges.
                var exist = _ctx.Bim4dAppearanceProfiles.FirstOrDefault(x => x.Id == row.Id);
                if (exist == null)
                    _ctx.Bim4dAppearanceProfiles.Add(new Bim4dAppearanceProfileEntity
                    {
                        Id = row.Id,
                        Name = row.Name ?? "",
                        Sim4DType = row.Sim4DType,
                        Json = row.Json ?? "",
                        UpdatedAt = NowText()
                    });
                else
                {
                    exist.Name = row.Name ?? "";
                    exist.Sim4DType = row.Sim4DType;
                    exist.Json = row.Json ?? "";
                    exist.UpdatedAt = NowText();
                }
                // Read before SaveChanges because afterwards the entries are Unchanged; an update
                // usually counts as pending because UpdatedAt gets a new stamp unless it lands in
                // the same second.
                var dirty = HasPending<Bim4dAppearanceProfileEntity>();
                _ctx.SaveChanges();
                if (dirty) MarkProjectDirty();
            }
            finally { Detach<Bim4dAppearanceProfileEntity>(); }
        }

        public void DeleteProfile(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return;
            try
            {
                var exist = _ctx.Bim4dAppearanceProfiles.FirstOrDefault(x => x.Id == id);
                // Nothing to remove; the finally block still detaches anything tracked.
                if (exist == null) return;
                _ctx.Bim4dAppearanceProfiles.Remove(exist);
                _ctx.SaveChanges();
                MarkProjectDirty();
            }
            finally { Detach<Bim4dAppearanceProfileEntity>(); }
        }

        #endregion

        #region 动画场景

        /// <summary>
        /// With a null or empty id every scene is returned; with "T1" the result holds scenes whose
        /// TimeLinerId is "T1" or "", ordered by Name.
        /// </summary>
        public List<Bim4dAnimSceneEntity> LoadScenes(string timeLinerId = null)
        {
            IQueryable<Bim4dAnimSceneEntity> q = _ctx.Bim4dAnimScenes.AsNoTracking();
            if (!string.IsNullOrEmpty(timeLinerId))
                // 方案级场景（""）当前进度计划也可用
                q = q.Where(x => x.TimeLinerId == timeLinerId || x.TimeLinerId == "");
            return q.OrderBy(x => x.Name).ToList();
        }

        public Bim4dAnimSceneEntity LoadScene(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            return _ctx.Bim4dAnimScenes.AsNoTracking().FirstOrDefault(x => x.Id == id);
        }

        /// <summary>
        /// CreatedAt is taken from the caller only when the row is new, falling back to now;
        /// updates never touch it.
        /// </summary>
        public void SaveScene(Bim4dAnimSceneEntity row)
        {
            if (row == null || string.IsNullOrWhiteSpace(row.Id)) return;
            try
            {
                var now = NowText();
                var exist = _ctx.Bim4dAnimScenes.FirstOrDefault(x => x.Id == row.Id);
                if (exist == null)
                    _ctx.Bim4dAnimScenes.Add(new Bim4dAnimSceneEntity
                    {
                        Id = row.Id,
                        TimeLinerId = row.TimeLinerId ?? "",
                        Name = row.Name ?? "",
                        Json = row.Json ?? "",
                        CreatedAt = string.IsNullOrEmpty(row.CreatedAt) ? now : row.CreatedAt,
                        UpdatedAt = now
                    });
                else
                {
                    // An update can move a scene to another TimeLiner or to the shared "" level.
                    exist.TimeLinerId = row.TimeLinerId ?? "";
                    exist.Name = row.Name ?? "";
                    exist.Json = row.Json ?? "";
                    exist.UpdatedAt = now;
                }
                var dirty = HasPending<Bim4dAnimSceneEntity>();
                _ctx.SaveChanges();
                if (dirty) MarkProjectDirty();
            }
            finally { Detach<Bim4dAnimSceneEntity>(); }
        }

        /// <summary>
        /// Insert rows pointing at the scene are removed before the scene so no insert is left
        /// referring to a missing scene; an unknown id commits an empty transaction and leaves the
        /// project clean.
        /// </summary>
        public void DeleteScene(string id)
        {
            if (string.IsNullOrEmpty(id)) return;
            using var tx = _ctx.Database.BeginTransaction();
            try
            {
                var inserts = _ctx.Bim4dAnimInserts.Where(x => x.SceneId == id).ToList();
                if (inserts.Count > 0) _ctx.Bim4dAnimInserts.RemoveRange(inserts);
                var exist = _ctx.Bim4dAnimScenes.FirstOrDefault(x => x.Id == id);
                if (exist != null) _ctx.Bim4dAnimScenes.Remove(exist);
                var dirty = inserts.Count > 0 || exist != null;
                _ctx.SaveChanges();
                tx.Commit();
                if (dirty) MarkProjectDirty();
            }
            catch
            {
                // 显式回滚后再抛出
                try { tx.Rollback(); } catch { }
                // Rollback errors are swallowed so the original exception is the one rethrown.
                throw;
            }
            finally { Detach<Bim4dAnimInsertEntity>(); Detach<Bim4dAnimSceneEntity>(); }
        }

        #endregion

        #region 场景插入

        /// <summary>
        /// Rows are ordered by task and then OrderIndex, then filtered in memory; rows whose task
        /// left this plan or whose scene was deleted are hidden but stay in the table.
        /// </summary>
        public List<Bim4dAnimInsertEntity> LoadInserts(string timeLinerId)
        {
            if (string.IsNullOrEmpty(timeLinerId)) return new List<Bim4dAnimInsertEntity>();
            var list = _ctx.Bim4dAnimInserts.AsNoTracking()
                           .Where(x => x.TimeLinerId == timeLinerId)
                           .OrderBy(x => x.TaskId).ThenBy(x => x.OrderIndex)
                           .ToList();
            if (list.Count == 0) return list;
            // 只保留当前计划中仍存在的任务与场景
            var taskIds = _ctx.Bim4dTasks.AsNoTracking()
                              .Where(t => t.TimeLinerId == timeLinerId)
                              .Select(t => t.Id).ToHashSet();
            var sceneIds = _ctx.Bim4dAnimScenes.AsNoTracking()
                               .Select(s => s.Id).ToHashSet();
            return list.Where(r => taskIds.Contains(r.TaskId) && sceneIds.Contains(r.SceneId)).ToList();
        }

        /// <summary>
        /// Only scene existence is checked here, since the task is fixed by the caller.
        /// </summary>
        public List<Bim4dAnimInsertEntity> LoadInsertsForTask(string timeLinerId, string taskId)
        {
            if (string.IsNullOrEmpty(timeLinerId) || string.IsNullOrEmpty(taskId))
                return new List<Bim4dAnimInsertEntity>();
            var list = _ctx.Bim4dAnimInserts.AsNoTracking()
                           .Where(x => x.TimeLinerId == timeLinerId && x.TaskId == taskId)
                           .OrderBy(x => x.OrderIndex)
                           .ToList();
            if (list.Count == 0) return list;
            var sceneIds = _ctx.Bim4dAnimScenes.AsNoTracking()
                               .Select(s => s.Id).ToHashSet();
            return list.Where(r => sceneIds.Contains(r.SceneId)).ToList();
        }

        /// <summary>
        /// A null task scope makes the sync cover every insert of the TimeLiner.
        /// </summary>
        public void SaveInserts(string timeLinerId, IReadOnlyList<Bim4dAnimInsertEntity> rows)
            => SaveInsertsCore(timeLinerId, null, rows);

        public void SaveInsertsForTask(string timeLinerId, string taskId,
                                       IReadOnlyList<Bim4dAnimInsertEntity> rows)
        {
            // Rejecting an empty task keeps this call from widening into a whole-TimeLiner
            // replace.
            if (string.IsNullOrEmpty(taskId)) return;
            SaveInsertsCore(timeLinerId, taskId, rows);
        }

        /// <summary>
        /// Makes the stored inserts in scope match rows: matching Ids are updated, new Ids added,
        /// and stored rows absent from rows deleted, so an empty list clears the scope.
        /// </summary>
        private void SaveInsertsCore(string timeLinerId, string taskId,
                                     IReadOnlyList<Bim4dAnimInsertEntity> rows)
        {
            // This return happens before the rows null check, so an empty TimeLiner never throws.
            if (string.IsNullOrEmpty(timeLinerId)) return;
            if (rows == null) throw new ArgumentNullException(nameof(rows));
            using var tx = _ctx.Database.BeginTransaction();
            try
            {
                var now = NowText();
                IQueryable<Bim4dAnimInsertEntity> q = _ctx.Bim4dAnimInserts.Where(x => x.TimeLinerId == timeLinerId);
                if (taskId != null) q = q.Where(x => x.TaskId == taskId);
                var exist = q.ToList();
                var dict = exist.ToDictionary(x => x.Id, x => x);
                var keep = new HashSet<string>();
                foreach (var r in rows)
                {
                    // keep.Add fails for a repeated Id, so for rows A, B, A the second A is
                    // skipped and the first wins.
                    if (r == null || string.IsNullOrEmpty(r.Id) || !keep.Add(r.Id)) continue;
                    // The Id is already in keep, so a stored row whose Id arrives under another
                    // task is neither updated nor deleted.
                    if (taskId != null && (r.TaskId ?? "") != taskId) continue;
                    if (dict.TryGetValue(r.Id, out var e))
                    {
                        // UpdatedAt moves only when at least one field really changed, so an
                        // unchanged resave leaves the row clean and the project not dirty.
                        if (CopyInsert(r, e)) e.UpdatedAt = now;
                    }
                    else
                    {
                        var n = new Bim4dAnimInsertEntity { Id = r.Id };
                        CopyInsert(r, n);
                        // The scope's TimeLiner overrides whatever the incoming row carries.
                        n.TimeLinerId = timeLinerId;
                        n.UpdatedAt = now;
                        _ctx.Bim4dAnimInserts.Add(n);
                    }
                }
                // Stored rows whose Id was not kept; these are the deletions.
                var gone = exist.Where(x => !keep.Contains(x.Id)).ToList();
                if (gone.Count > 0) _ctx.Bim4dAnimInserts.RemoveRange(gone);
                var dirty = HasPending<Bim4dAnimInsertEntity>();
                _ctx.SaveChanges();
                tx.Commit();
                if (dirty) MarkProjectDirty();
            }
            catch
            {
                try { tx.Rollback(); } catch { }
                throw;
            }
            finally { Detach<Bim4dAnimInsertEntity>(); }
        }

        /// <summary>整个计划切换：清空该 TimeLiner 的全部场景插入</summary>
        public void DeleteInsertsForTimeLiner(string timeLinerId)
        {
            // No transaction is needed for a single RemoveRange and save; an empty result returns
            // without marking the project dirty.
            if (string.IsNullOrEmpty(timeLinerId)) return;
            try
            {
                var list = _ctx.Bim4dAnimInserts.Where(x => x.TimeLinerId == timeLinerId).ToList();
                if (list.Count == 0) return;
                _ctx.Bim4dAnimInserts.RemoveRange(list);
                _ctx.SaveChanges();
                MarkProjectDirty();
            }
            finally { Detach<Bim4dAnimInsertEntity>(); }
        }

        /// <summary>
        /// Assigns only the fields that differ and reports whether any did; null strings in src are
        /// compared as "", so null against a stored "" is no change.
        /// </summary>
        private static bool CopyInsert(Bim4dAnimInsertEntity src, Bim4dAnimInsertEntity dst)
        {
            bool changed = false;
            void Set<T>(T now, T value, Action<T> apply)
            {
                // The local function captures changed, so each setter call can flip the shared
                // result.
                if (!EqualityComparer<T>.Default.Equals(now, value)) { apply(value); changed = true; }
            }
            Set(dst.TaskId, src.TaskId ?? "", v => dst.TaskId = v);
            Set(dst.SceneId, src.SceneId ?? "", v => dst.SceneId = v);
            Set(dst.OrderIndex, src.OrderIndex, v => dst.OrderIndex = v);
            Set(dst.Mode, src.Mode, v => dst.Mode = v);
            Set(dst.InsertAt, src.InsertAt, v => dst.InsertAt = v);
            Set(dst.InsertPercent, src.InsertPercent, v => dst.InsertPercent = v);
            Set(dst.AnchorType, src.AnchorType, v => dst.AnchorType = v);
            Set(dst.AnchorLevel, src.AnchorLevel ?? "", v => dst.AnchorLevel = v);
            Set(dst.OffsetX, src.OffsetX, v => dst.OffsetX = v);
            Set(dst.OffsetY, src.OffsetY, v => dst.OffsetY = v);
            Set(dst.OffsetZ, src.OffsetZ, v => dst.OffsetZ = v);
            Set(dst.Speed, src.Speed, v => dst.Speed = v);
            Set(dst.RepeatCount, src.RepeatCount, v => dst.RepeatCount = v);
            Set(dst.RepeatSource, src.RepeatSource ?? "", v => dst.RepeatSource = v);
            Set(dst.CameraMode, src.CameraMode, v => dst.CameraMode = v);
            Set(dst.ContextMode, src.ContextMode, v => dst.ContextMode = v);
            Set(dst.HideTaskElements, src.HideTaskElements, v => dst.HideTaskElements = v);
            Set(dst.SettingsJson, src.SettingsJson ?? "", v => dst.SettingsJson = v);
            return changed;
        }

        #endregion

        /// <summary>
        /// Entries are copied with ToList before their state is changed so the tracker's entry set
        /// is not being enumerated while it changes; failures are swallowed because this runs in
        /// finally blocks.
        /// </summary>
        private void Detach<T>() where T : class
        {
            try
            {
                foreach (var e in _ctx.ChangeTracker.Entries<T>().ToList())
                    e.State = EntityState.Detached;
            }
            catch { }
        }
    }
}
