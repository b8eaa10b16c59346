/*
 * Stores clash test definitions, and the result groups and items produced for them, through one EF
 * Core context. Listing definitions loads metadata only, plus per-status item counts taken from
 * one grouped query. Groups and items are loaded only when a single definition is fetched.
 * SaveResults replaces a test's results inside a transaction and copies review data (status,
 * assignee, notes, screenshot, viewpoint) onto new items whose element pair matches an old item,
 * first by IFC GUID pair and then by GlobalId pair. Item edits write only the named columns, and
 * failed writes detach all tracked clash entries from the shared context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using GalvoFen.Models;

namespace GalvoFen.Services;

/// <summary>
/// Every method reads or changes the change tracker of the one context passed in, so tracked state
/// left behind by one call is seen by the next call on the same instance.
/// </summary>
public class ClashRepository
{
    private readonly EstimateDbContext _ctx;

    public ClashRepository(EstimateDbContext ctx)
    {
        // A null context fails here, at construction, instead of at the first query.
        _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
    }

    /// <summary>檢查是否已有任何檢核定義</summary>
    public bool HasAnyTest()
    {
        // Any exception from the query is caught and returned as false, so false covers both an
        // empty table and a failed query.
        try { return _ctx.ClashTests.Any(); } catch { return false; }
    }

    /// <summary>載入所有檢核定義（只載入 metadata，不載入大量結果項目）</summary>
    public List<ClashTestDefinition> LoadAllDefinitions()
    {
        // ToList runs before Select, so EntityToDefinitionMetaOnly and its JSON parsing run in
        // memory, not in SQL. Definitions come back oldest CreatedAt first.
        var definitions = _ctx.ClashTests
            .AsNoTracking()
            .OrderBy(t => t.CreatedAt)
            .ToList()
            .Select(EntityToDefinitionMetaOnly)
            .ToList();

        // Each test gets one counter per ClashStatus value, indexed by the stored int status. For
        // example, a row with Status 2 and Count 7 adds 7 to that test's arr[2].
        var statusCount = Enum.GetValues(typeof(ClashStatus)).Length;
        var countsByTest = new Dictionary<string, int[]>();

        // All-test aggregate grouped by (TestId, Status) — single SQL group-by, no entity
        // tracking. The per-test arrays are passed to SetCachedStatusCounts so the UI badge
        // reads cached counts instead of loading all result items.
        try
        {
            // Items carry no TestId, so they are joined to their groups to get it. Rows are then
            // grouped by (TestId, Status), so the database returns one count per pair.
            var groupedRows = _ctx.ClashItems
                .Join(_ctx.ClashResultGroups,
                      i => i.GroupId, g => g.Id,
                      (i, g) => new { i, g })
                .GroupBy(x => new { x.g.TestId, x.i.Status })
                .Select(grp => new { grp.Key.TestId, grp.Key.Status, Count = grp.Count() })
                .ToList();
            foreach (var r in groupedRows)
            {
                // A test's array is created the first time one of its rows appears.
                if (!countsByTest.TryGetValue(r.TestId, out var arr))
                {
                    arr = new int[statusCount];
                    countsByTest[r.TestId] = arr;
                }
                // Only status ints from 0 to statusCount-1 are counted. Any other value is skipped
                // instead of indexing out of range.
                if (r.Status >= 0 && r.Status < statusCount)
                    arr[r.Status] += r.Count;
            }
        }
        catch (Exception ex)
        {
            // A failed aggregate is only logged. The definitions are still returned, and each gets
            // an all-zero array below.
            System.Diagnostics.Debug.WriteLine($"[Clash] LoadAllDefinitions 彙整計數失敗：{ex.Message}");
        }

        foreach (var def in definitions)
        {
            // Tests with no items, or with no entry because the aggregate failed, get a fresh zero
            // array, so no definition is left without counts.
            def.SetCachedStatusCounts(countsByTest.TryGetValue(def.Id, out var c) ? c : new int[statusCount]);
        }

        return definitions;
    }

    /// <summary>載入單一檢核定義（包含所有結果項目）</summary>
    public ClashTestDefinition? LoadDefinition(string id)
    {
        // A null or empty id returns null without running a query.
        if (string.IsNullOrEmpty(id)) return null;

        // AsSplitQuery 把 ResultGroups/Items 分成獨立 SQL 查詢,
        // 避免 cartesian product
        var entity = _ctx.ClashTests
            .AsNoTracking()
            .Include(t => t.ResultGroups)
                .ThenInclude(g => g.Items)
            .AsSplitQuery()
            .FirstOrDefault(t => t.Id == id);
        // The entity is untracked, so the returned object can be edited freely. Writes go through
        // SaveDefinition, SaveResults or the Update methods.
        return entity == null ? null : EntityToDefinition(entity);
    }

    /// <summary>儲存檢核定義（新增或更新，不含結果）</summary>
    public void SaveDefinition(ClashTestDefinition def)
    {
        if (def == null) throw new ArgumentNullException(nameof(def));
        // A definition without an Id gets the first 8 hex characters of a new GUID. The Id is
        // written back onto def, so the caller sees the key that was stored.
        if (string.IsNullOrEmpty(def.Id))
            def.Id = Guid.NewGuid().ToString("N")[..8];

        using var tx = _ctx.Database.BeginTransaction();
        try
        {
            // This query is tracked, so the field assignments below are written by SaveChanges.
            var existing = _ctx.ClashTests.FirstOrDefault(t => t.Id == def.Id);
            if (existing == null)
            {
                _ctx.ClashTests.Add(DefinitionToEntity(def));
            }
            else
            {
                // An update copies only name, selections, type and tolerance. CreatedAt and
                // LastRunAt keep their stored values, and LastRunAt is set by SaveResults.
                existing.Name = def.Name;
                existing.SelectionAJson = SerializeSpec(def.SelectionA);
                existing.SelectionBJson = SerializeSpec(def.SelectionB);
                existing.ClashType = (int)def.Type;
                existing.Tolerance = def.Tolerance;
            }
            _ctx.SaveChanges();
            tx.Commit();
        }
        catch
        {
            // Detaching after rollback stops the failed Add or the modified row from being written
            // again by a later SaveChanges on this context.
            tx.Rollback();
            DetachAllClashEntities();
            throw;
        }
    }

    /// <summary>替換指定檢核的所有結果群組與項目</summary>
    public void SaveResults(string testId, List<ClashResultGroup> groups)
    {
        if (string.IsNullOrEmpty(testId)) return; // 防止誤刪跨測試結果
        // A null list counts as empty, so the call still deletes all of the test's results and
        // updates LastRunAt.
        groups ??= new List<ClashResultGroup>();

        // 先把 _ctx 上常駐的 ClashItem/ClashResultGroup/ClashTestDefinition tracked entity 全部 detach,
        // 避免舊的追蹤實體干擾下面的查詢與寫入。
        DetachAllClashEntities();

        // ExecuteDelete and ExecuteUpdate run straight away in SQL, but inside this transaction. A
        // failure in any later step also rolls back the deletes.
        using var tx = _ctx.Database.BeginTransaction();
        try
        {
            // 在刪除舊結果之前,先把「已核定」(Status != New) 的判定索引起來。
            // 重跑只有碰撞點一樣時(同 IFC GUID 兩端)才繼承核定;
            // 否則新碰撞點一律從零開始(New)。
            // 主鍵用 IFC GUID(全域唯一),fallback 才用 (EntityHash),且只用於舊紀錄沒有 IFC GUID 的情況。
            var existingReviewedByGuidPair = new Dictionary<(string a, string b), (int status, string assigned, string notes, byte[]? shot, string? viewpoint)>();
            // GlobalId pairs are keyed in their stored A-then-B order. The lookups below try both
            // orders.
            var existingReviewedByHashPair = new Dictionary<(int a, int b), (int status, string assigned, string notes, byte[]? shot, string? viewpoint)>();
            // These GlobalId pairs had both IFC GUIDs in the old row. A new item that has GUIDs
            // does not fall back to them, because the GUID lookup already decides whether it
            // matches.
            var hashPairsWithGuid = new HashSet<(int a, int b)>();
            try
            {
                // Only items of this test that carry review data are read, so unreviewed old items
                // can never be inherited.
                var reviewedRows = _ctx.ClashItems
                    .AsNoTracking()
                    .Where(i => _ctx.ClashResultGroups.Any(g => g.Id == i.GroupId && g.TestId == testId)
                             && (i.Status != (int)ClashStatus.New
                                 || (i.AssignedTo != null && i.AssignedTo != "")
                                 || (i.Notes != null && i.Notes != "")
                                 || i.Screenshot != null
                                 || (i.ViewpointJson != null && i.ViewpointJson != "")))
                    .Select(i => new { i.GlobalIdA, i.GlobalIdB, i.IfcGuidA, i.IfcGuidB, i.Status, i.AssignedTo, i.Notes, i.Screenshot, i.ViewpointJson })
                    .ToList();
                foreach (var r in reviewedRows)
                {
                    var pair = (r.GlobalIdA, r.GlobalIdB);
                    // A row with a non-null but zero-length screenshot and nothing else passes the
                    // SQL filter but gets hasReview false.
                    bool hasReview = r.Status != (int)ClashStatus.New
                                  || !string.IsNullOrEmpty(r.AssignedTo)
                                  || !string.IsNullOrEmpty(r.Notes)
                                  || (r.Screenshot != null && r.Screenshot.Length > 0)
                                  || !string.IsNullOrEmpty(r.ViewpointJson);
                    // A row with review data overwrites an earlier row for the same pair. A row
                    // without review data only fills an empty slot.
                    if (!existingReviewedByHashPair.ContainsKey(pair) || hasReview) {
                        existingReviewedByHashPair[pair] = (r.Status, r.AssignedTo!, r.Notes!, r.Screenshot, r.ViewpointJson);
                    }

                    // 一併按 IFC GUID 對建立索引
                    if (!string.IsNullOrEmpty(r.IfcGuidA) && !string.IsNullOrEmpty(r.IfcGuidB))
                    {
                        hashPairsWithGuid.Add(pair);
                        // The GUID pair is stored in the old row's direction. A new item stored as
                        // (Y, X) still matches an old item stored as (X, Y) through the reversed
                        // lookup.
                        var guidPair = (r.IfcGuidA!, r.IfcGuidB!);
                        if (!existingReviewedByGuidPair.ContainsKey(guidPair) || hasReview) {
                            existingReviewedByGuidPair[guidPair] = (r.Status, r.AssignedTo!, r.Notes!, r.Screenshot, r.ViewpointJson);
                        }
                    }
                }
            }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[Clash] 查詢已核定項目失敗：{ex.Message}"); throw; }

            // 刪除舊的結果群組與項目
            _ctx.ClashItems
                .Where(i => _ctx.ClashResultGroups
                    .Any(g => g.Id == i.GroupId && g.TestId == testId))
                .ExecuteDelete();

            // Items are deleted before their groups, because the item delete finds rows through
            // the groups that are still present.
            _ctx.ClashResultGroups
                .Where(g => g.TestId == testId)
                .ExecuteDelete();

            // 插入新結果 — 自動產生 GUID Id;
            // 狀態繼承優先用 IFC GUID 對(穩定),fallback 才用 EntityHash(被文件重開/Revit 重啟後會變動)。
            var now = DateTime.Now;
            foreach (var group in groups)
            {
                // Every save gives fresh 32-character ids to groups and items. The ids are written
                // back onto the caller's objects, so those objects match the stored rows.
                group.Id = NewClashId();
                var entity = new ClashResultGroupEntity
                {
                    Id = group.Id,
                    TestId = testId,
                    ModelPairLabel = group.ModelPairLabel ?? "",
                    Status = (int)group.Status,
                    AssignedTo = group.AssignedTo,
                    ApprovedBy = group.ApprovedBy,
                    ApprovedAt = group.ApprovedAt,
                    Description = group.Description
                };

                foreach (var item in group.Items)
                {
                    item.Id = NewClashId();
                    item.GroupId = group.Id;
                    var itemEntity = new ClashItemEntity
                    {
                        Id = item.Id,
                        GroupId = group.Id,
                        GlobalIdA = item.GlobalIdA,
                        GlobalIdB = item.GlobalIdB,
                        PointX = item.PointX, PointY = item.PointY, PointZ = item.PointZ,
                        Distance = item.Distance,
                        LevelA = item.LevelA, LevelB = item.LevelB,
                        IfcGuidA = string.IsNullOrEmpty(item.IfcGuidA) ? null : item.IfcGuidA,
                        IfcGuidB = string.IsNullOrEmpty(item.IfcGuidB) ? null : item.IfcGuidB,
                        RevitIdA = string.IsNullOrEmpty(item.RevitIdA) ? null : item.RevitIdA,
                        RevitIdB = string.IsNullOrEmpty(item.RevitIdB) ? null : item.RevitIdB,
                        NameA = item.NameA, NameB = item.NameB
                    };
                    // 繼承優先用 IFC GUID 對(同 pair 有任一方向)— IFC GUID 跨 session 穩定,
                    // 而 EntityHash 在文件重開後可能改變,fallback 用它會漏判。
                    bool inheritHit = false;
                    (int s, string? a, string? n, byte[]? shot, string? vp) hit;
                    // When the new item has both IFC GUIDs, matching by GUID pair comes first.
                    if (!string.IsNullOrEmpty(item.IfcGuidA) && !string.IsNullOrEmpty(item.IfcGuidB))
                    {
                        // The GUID pair is tried in both orders. If neither order matches, the
                        // GlobalId pair is accepted only when the old row had no GUIDs.
                        inheritHit = existingReviewedByGuidPair.TryGetValue((item.IfcGuidA!, item.IfcGuidB!), out hit)
                                  || existingReviewedByGuidPair.TryGetValue((item.IfcGuidB!, item.IfcGuidA!), out hit);
                        // 後備:GUID 未命中,且舊紀錄本身沒有 IFC GUID 時,才以 EntityHash 視為同一碰撞點
                        if (!inheritHit && existingReviewedByHashPair.TryGetValue((item.GlobalIdA, item.GlobalIdB), out hit)
                            && !hashPairsWithGuid.Contains((item.GlobalIdA, item.GlobalIdB)))
                            inheritHit = true;
                        // This is the reversed GlobalId fallback under the same rule. The excluded
                        // lookups may still write hit, but hit is only read when inheritHit is
                        // true.
                        if (!inheritHit && existingReviewedByHashPair.TryGetValue((item.GlobalIdB, item.GlobalIdA), out hit)
                            && !hashPairsWithGuid.Contains((item.GlobalIdB, item.GlobalIdA)))
                            inheritHit = true;
                    }
                    else
                    {
                        // A new item without both GUIDs matches any old reviewed GlobalId pair in
                        // either order, whether or not the old row had GUIDs.
                        inheritHit = existingReviewedByHashPair.TryGetValue((item.GlobalIdA, item.GlobalIdB), out hit)
                                  || existingReviewedByHashPair.TryGetValue((item.GlobalIdB, item.GlobalIdA), out hit);
                    }
                    // Without a match, the review columns keep the entity's defaults and are not
                    // copied from the caller's item.
                    if (inheritHit)
                    {
                        itemEntity.Status = hit!.s;
                        itemEntity.AssignedTo = hit.a;
                        itemEntity.Notes = hit.n;
                        itemEntity.Screenshot = hit.shot;
                        itemEntity.ViewpointJson = hit.vp;
                    }
                    // Items are added through the group's navigation collection, so SaveChanges
                    // inserts them together with the group.
                    entity.Items.Add(itemEntity);
                }

                _ctx.ClashResultGroups.Add(entity);
            }

            // 更新檢核定義的 LastRunAt
            _ctx.ClashTests
                .Where(t => t.Id == testId)
                .ExecuteUpdate(u => u.SetProperty(t => t.LastRunAt, now));

            // This SaveChanges inserts the new groups and items. The deletes and the LastRunAt
            // update have already run in SQL.
            _ctx.SaveChanges();
            tx.Commit();
        }
        catch
        {
            // The rollback undoes the deletes as well. The finally block then clears the unsaved
            // added entities.
            tx.Rollback();
            throw;
        }
        finally
        {
            // 離開當前方法前再 detach 一次,
            // 確保跨 run 的初始狀態恆定(不會上一輪的 tracked 實體干擾下一輪)
            DetachAllClashEntities();
        }
    }

    /// <summary>
    /// Results use 32-character ids. Definitions that SaveDefinition creates use 8-character ids.
    /// </summary>
    private static string NewClashId() => Guid.NewGuid().ToString("N"); // 無破折號 32 字元

    /// <summary>僅更新單一群組的狀態與備註</summary>
    public void UpdateGroupStatus(ClashResultGroup group)
    {
        // A null group, a missing Id or an unknown Id all return silently without writing
        // anything.
        if (group == null || string.IsNullOrEmpty(group.Id)) return;
        var entity = _ctx.ClashResultGroups.FirstOrDefault(g => g.Id == group.Id);
        if (entity == null) return;

        entity.Status = (int)group.Status;
        entity.AssignedTo = group.AssignedTo;
        entity.ApprovedBy = group.ApprovedBy;
        entity.ApprovedAt = group.ApprovedAt;
        entity.Description = group.Description;

        // This save also flushes any other pending changes on the context. On failure every clash
        // entry is detached, so those pending changes are dropped too.
        try { _ctx.SaveChanges(); }
        catch { DetachAllClashEntities(); throw; }
    }

    /// <summary>僅更新單一項目的狀態/指派/備註(三欄統一更新)。</summary>
    public void UpdateItemReview(ClashItem item)
    {
        // Only Status, AssignedTo and Notes are written. The screenshot and viewpoint stored on
        // the row are kept.
        if (item == null || string.IsNullOrEmpty(item.Id)) return;
        UpdateItemColumns(new[] { item.Id },
            e => { e.Status = (int)item.Status; e.AssignedTo = item.AssignedTo; e.Notes = item.Notes; },
            "Status", "AssignedTo", "Notes");
    }

    /// <summary>僅更新單一項目的視點圖 + 視點 JSON。</summary>
    public void UpdateItemCapture(ClashItem item)
    {
        // Only the screenshot and viewpoint JSON are written. The review fields are kept.
        if (item == null || string.IsNullOrEmpty(item.Id)) return;
        UpdateItemColumns(new[] { item.Id },
            e => { e.Screenshot = item.Screenshot; e.ViewpointJson = item.ViewpointJson; },
            "Screenshot", "ViewpointJson");
    }

    /// <summary>批次更新指定項目的狀態。</summary>
    public void UpdateItemsStatus(IEnumerable<string> itemIds, ClashStatus status)
    {
        // Every id gets the same status in one SaveChanges. A null list writes nothing.
        UpdateItemColumns(itemIds, e => e.Status = (int)status, "Status");
    }

    /// <summary>只寫入指定欄位,避免覆寫同項目的其他欄位(圖片/檢視點) — Attach+IsModified 只更新 apply 指定欄。</summary>
    private void UpdateItemColumns(IEnumerable<string>? itemIds, Action<ClashItemEntity> apply,
        params string[] modifiedProperties)
    {
        // Empty ids and duplicate ids are removed. Attaching two stubs with the same key would
        // throw.
        var ids = (itemIds ?? Enumerable.Empty<string>())
            .Where(id => !string.IsNullOrEmpty(id))
            .Distinct()
            .ToList();
        if (ids.Count == 0) return;

        // This is a snapshot of the items the context already tracks. Changing those directly
        // avoids attaching a second instance with the same key, which would throw.
        var local = _ctx.ClashItems.Local.ToDictionary(x => x.Id);
        var trackedAttached = new List<ClashItemEntity>();
        try
        {
            foreach (var id in ids)
            {
                // A tracked item is changed in place. Change tracking finds the changed columns,
                // and the item is not detached afterwards.
                if (local.TryGetValue(id, out var tracked))
                {
                    apply(tracked);   // tracked entity:變更後 SaveChanges 只 UPDATE 被改過的欄
                    continue;
                }
                // This stub holds only the key. Attach marks it Unchanged, so only the properties
                // flagged below are written, with the values that apply set.
                var entity = new ClashItemEntity { Id = id };
                _ctx.ClashItems.Attach(entity);
                apply(entity);
                var entry = _ctx.Entry(entity);
                // Each name must be a ClashItemEntity property, or Property throws. The names must
                // also match the fields apply assigns, or those values are not written.
                foreach (var prop in modifiedProperties)
                    entry.Property(prop).IsModified = true;
                // Stubs are recorded so that only the entities attached here are detached
                // afterwards.
                trackedAttached.Add(entity);
            }
            _ctx.SaveChanges();
        }
        catch
        {
            // The failed stubs and any other pending clash changes are detached, so a later
            // SaveChanges does not retry them.
            DetachAllClashEntities();
            throw;
        }
        finally
        {
            // 釋放 attach 的 entity 避免後續 SaveChanges 再寫一次。
            // 只 detach 自己新建 attach 的實體 — 對既有 tracked entity 呼叫 State=Detached
            // 會把未追蹤變更一起丟掉,導致 SaveChanges 成功後實際沒寫入。
            foreach (var ent in trackedAttached)
            {
                // The state is checked first because the catch block may already have detached the
                // entity.
                if (_ctx.Entry(ent).State != EntityState.Detached)
                    _ctx.Entry(ent).State = EntityState.Detached;
            }
        }
    }

    /// <summary>
    /// Every tracked test, group and item entry is detached, and any unsaved changes to them are
    /// discarded. Other entity types stay tracked.
    /// </summary>
    private void DetachAllClashEntities()
    {
        foreach (var entry in _ctx.ChangeTracker.Entries()
                                  .Where(e => e.Entity is ClashItemEntity
                                           || e.Entity is ClashResultGroupEntity
                                           || e.Entity is ClashTestDefinitionEntity)
                                  .ToList())
        {
            entry.State = EntityState.Detached;
        }
    }

    /// <summary>
    /// An empty id or an unknown id returns without error. The row is removed through a tracked
    /// entity and saved straight away.
    /// </summary>
    public void DeleteDefinition(string id)
    {
        if (string.IsNullOrEmpty(id)) return;
        var entity = _ctx.ClashTests.FirstOrDefault(t => t.Id == id);
        if (entity == null) return;
        _ctx.ClashTests.Remove(entity);
        _ctx.SaveChanges();
    }

    // ─────────────────────── 內部轉換 ───────────────────────

    private static ClashTestDefinitionEntity DefinitionToEntity(ClashTestDefinition def) => new()
    {
        Id            = def.Id,
        Name          = def.Name,
        SelectionAJson = SerializeSpec(def.SelectionA),
        SelectionBJson = SerializeSpec(def.SelectionB),
        ClashType     = (int)def.Type,
        Tolerance     = def.Tolerance,
        CreatedAt     = def.CreatedAt == default ? DateTime.Now : def.CreatedAt,
        LastRunAt     = def.LastRunAt
    };

    /// <summary>
    /// 只轉換 metadata(Id / Name / Spec / Type / Tolerance / CreatedAt / LastRunAt),
    /// 不觸碰 Entity.ResultGroups。LoadAllDefinitions 用這個版本,只在單一檢核被選中時才呼叫 LoadDefinition() 拿結果。
    /// </summary>
    private static ClashTestDefinition EntityToDefinitionMetaOnly(ClashTestDefinitionEntity e) => new()
    {
        Id            = e.Id,
        Name          = e.Name,
        SelectionA    = DeserializeSpec(e.SelectionAJson),
        SelectionB    = DeserializeSpec(e.SelectionBJson),
        Type          = (ClashType)e.ClashType,
        Tolerance     = e.Tolerance,
        CreatedAt     = e.CreatedAt,
        LastRunAt     = e.LastRunAt
    };

    /// <summary>
    /// The definition starts from the metadata conversion and then gets every loaded group, each
    /// with its items, copied into plain model objects.
    /// </summary>
    private static ClashTestDefinition EntityToDefinition(ClashTestDefinitionEntity e)
    {
        var def = EntityToDefinitionMetaOnly(e);
        foreach (var g in e.ResultGroups)
        {
            var grp = new ClashResultGroup
            {
                Id             = g.Id,
                TestId         = g.TestId,
                ModelPairLabel = g.ModelPairLabel,
                Status         = (ClashStatus)g.Status,
                AssignedTo     = g.AssignedTo,
                ApprovedBy     = g.ApprovedBy,
                ApprovedAt     = g.ApprovedAt,
                Description    = g.Description
            };
            foreach (var i in g.Items)
            {
                grp.Items.Add(new ClashItem
                {
                    Id          = i.Id,
                    GroupId     = i.GroupId,
                    GlobalIdA   = i.GlobalIdA,
                    GlobalIdB   = i.GlobalIdB,
                    IfcGuidA    = i.IfcGuidA,
                    IfcGuidB    = i.IfcGuidB,
                    RevitIdA    = i.RevitIdA,
                    RevitIdB    = i.RevitIdB,
                    NameA       = i.NameA,
                    NameB       = i.NameB,
                    PointX      = i.PointX, PointY = i.PointY, PointZ = i.PointZ,
                    Distance    = i.Distance,
                    LevelA      = i.LevelA, LevelB = i.LevelB,
                    Status      = (ClashStatus)i.Status,
                    AssignedTo  = i.AssignedTo,
                    Notes       = i.Notes,
                    Screenshot  = i.Screenshot,
                    ViewpointJson = i.ViewpointJson
                });
            }
            def.ResultGroups.Add(grp);
        }
        return def;
    }

    /// <summary>
    /// A null spec is written as a default spec. If serialization throws, the stored JSON becomes
    /// "{}".
    /// </summary>
    private static string SerializeSpec(ClashSelectionSpec spec)
    {
        try { return JsonSerializer.Serialize(spec ?? new ClashSelectionSpec(), _jsonOpts); }
        catch { return "{}"; }
    }

    private static ClashSelectionSpec DeserializeSpec(string? json)
    {
        // Blank JSON, JSON that parses to null, or JSON that cannot be parsed all load as a
        // default spec, so a bad stored selection does not stop loading.
        if (string.IsNullOrWhiteSpace(json)) return new ClashSelectionSpec();
        try { return JsonSerializer.Deserialize<ClashSelectionSpec>(json, _jsonOpts) ?? new ClashSelectionSpec(); }
        catch { return new ClashSelectionSpec(); }
    }

    /// <summary>
    /// Property names are written in camelCase and read case-insensitively, so both camelCase and
    /// PascalCase stored JSON load.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };
}
