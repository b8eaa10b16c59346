/*
 * Stores and loads bills of quantities, their bid packages, bidders and bid submissions through an
 * Entity Framework context, mapping each domain model to a flat entity and back. Nested
 * collections such as classification trees, column definitions, quantity source references, custom
 * fields, line values and warnings go into JSON text columns, while line items and bidders get
 * their own rows ordered by a stored sort index. Reads run without change tracking and fill child
 * rows with one extra query per parent when asked. Each save replaces the parent's child rows
 * wholesale inside a transaction, renumbers their order from zero, and marks the current project
 * dirty only after the commit succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using GalvoFen.Models;

namespace GalvoFen.Services
{
    /// <summary>
    /// SQLite-backed serialization for BoQ entities (Phase 3.1).
    /// Table and column designs:
    /// - BoqInstanceEntity: top-level BoQ doc; complex nested collections stored as JSON.
    /// - BoqLineItemEntity: indexed individual rows; links to BoqInstance FK.
    /// </summary>
    public class BoqRepository
    {
        /// <summary>
        /// Shared with other callers of the same context; each public write ends in its own
        /// SaveChanges, so any other pending changes tracked by this context are flushed along with
        /// it.
        /// </summary>
        private readonly EstimateDbContext _ctx;

        // BOQ repository call sites are widespread (load / save / bid); a single
        // helper keeps the dirty-flag wiring terse.
        private static void MarkProjectDirty()
        {
            // A missing current project is skipped and any failure while marking is swallowed, so
            // a completed database write is never reported as failed just because the dirty flag
            // could not be set.
            try { ProjectContext.Current?.MarkDirty(); } catch { }
        }

        public BoqRepository(EstimateDbContext ctx)
        {
            // A null context fails here at construction rather than on the first query.
            _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
        }

        public List<BoqInstance> LoadInstancesForProject(string projectId, bool includeLineItems = true)
        {
            // A blank id yields an empty list instead of querying for rows with a blank project
            // id.
            if (string.IsNullOrWhiteSpace(projectId)) return new List<BoqInstance>();
            // ToList runs the SQL before Select, because the mapper issues its own queries against
            // the same context and parses enums and JSON, which cannot be translated into SQL.
            // Instances come back oldest first.
            return _ctx.BoqInstances
                .AsNoTracking()
                .Where(x => x.ProjectId == projectId)
                .OrderBy(x => x.CreatedAtUtc)
                .ToList()
                .Select(e => MapInstanceFromEntity(e, includeLineItems))
                .ToList();
        }

        public BoqInstance LoadInstance(string instanceId, bool includeLineItems = true)
        {
            // Both a blank id and an id with no matching row give null, so callers cannot tell the
            // two apart.
            if (string.IsNullOrWhiteSpace(instanceId)) return null;
            var e = _ctx.BoqInstances.AsNoTracking().FirstOrDefault(x => x.Id == instanceId);
            return e != null ? MapInstanceFromEntity(e, includeLineItems) : null;
        }

        /// <summary>
        /// Builds the domain instance from a row; if includeLineItems is false, the returned
        /// instance keeps whatever LineItems collection the model starts with, which callers must
        /// not save back, since SaveInstance would then delete the stored items.
        /// </summary>
        private BoqInstance MapInstanceFromEntity(BoqInstanceEntity e, bool includeLineItems)
        {
            var instance = new BoqInstance
            {
                Id = e.Id,
                ProjectId = e.ProjectId,
                Name = e.Name,
                SourceTemplateId = e.SourceTemplateId,
                SourceTemplateName = e.SourceTemplateName,
                LinkedTemplateId = e.LinkedTemplateId,
                StandardCode = ParseStandardCode(e.StandardCode),
                ClassificationTree = DeserializeOrEmpty<List<BoqClassificationNode>>(e.ClassificationTreeJson) ?? new List<BoqClassificationNode>(),
                ColumnDefinitions = DeserializeOrEmpty<List<BoqColumnDefinition>>(e.ColumnDefinitionsJson) ?? new List<BoqColumnDefinition>(),
                CreatedAtUtc = e.CreatedAtUtc,
                UpdatedAtUtc = e.UpdatedAtUtc,
                IssuedAtUtc = e.IssuedAtUtc,
                Notes = e.Notes
            };

            // Line items are fetched in a separate query per instance, so loading a project with N
            // instances and items costs N + 1 queries.
            if (includeLineItems)
            {
                var itemEntities = _ctx.BoqLineItems
                    .AsNoTracking()
                    .Where(x => x.BoqInstanceId == e.Id)
                    .OrderBy(x => x.SortOrder)
                    .ToList();
                foreach (var ie in itemEntities)
                    instance.LineItems.Add(MapLineItemFromEntity(ie));
            }

            return instance;
        }

        /// <summary>
        /// Order of the steps matters: Quantity is written while the resolver context is on, and
        /// the stored override flag is assigned only afterwards, so the persisted flag is the final
        /// value rather than one produced by the setter.
        /// </summary>
        private static BoqLineItem MapLineItemFromEntity(BoqLineItemEntity e)
        {
            var item = new BoqLineItem
            {
                Id = e.Id,
                BoqInstanceId = e.BoqInstanceId,
                ClassificationNodeId = e.ClassificationNodeId,
                Code = e.Code,
                Description = e.Description,
                Unit = e.Unit
            };
            item.QuantitySourceRefs = DeserializeOrEmpty<List<BoqQuantitySourceRef>>(e.QuantitySourceRefsJson) ?? new List<BoqQuantitySourceRef>();
            item.CustomFieldValues = DeserializeOrEmpty<Dictionary<string, string>>(e.CustomFieldValuesJson) ?? new Dictionary<string, string>();
            item.Order = e.SortOrder;
            item.IsResolverContext = true;   // suppress IsManuallyOverridden auto-set in setter
            item.Quantity = e.Quantity;
            // The context flag is turned off again so that later edits by the user through the
            // setter behave normally.
            item.IsResolverContext = false;
            item.IsManuallyOverridden = e.IsManuallyOverridden;
            return item;
        }

        /// <summary>
        /// Upserts the instance and rewrites all of its line items. The caller's objects are
        /// changed in place: a blank Id gets a new GUID, UpdatedAtUtc is stamped, and every line
        /// item gets its instance id and a fresh Order.
        /// </summary>
        public void SaveInstance(BoqInstance instance)
        {
            if (instance == null) throw new ArgumentNullException(nameof(instance));
            // The "N" format gives 32 hex digits without hyphens, the same form used for every
            // generated id in this class.
            if (string.IsNullOrWhiteSpace(instance.Id)) instance.Id = Guid.NewGuid().ToString("N");

            using var tx = _ctx.Database.BeginTransaction();
            try
            {
                instance.UpdatedAtUtc = DateTime.UtcNow;
                // This lookup is tracked, so updating the existing entity in place is enough for
                // SaveChanges to issue an UPDATE.
                var existing = _ctx.BoqInstances.FirstOrDefault(x => x.Id == instance.Id);
                if (existing == null)
                    _ctx.BoqInstances.Add(MapInstanceToEntity(instance, new BoqInstanceEntity()));
                else
                    MapInstanceToEntity(instance, existing);

                // All stored items for the instance are deleted and re-added rather than diffed,
                // so items removed from instance.LineItems disappear from the database and
                // surviving ids are reinserted with their new data.
                var oldItems = _ctx.BoqLineItems.Where(x => x.BoqInstanceId == instance.Id).ToList();
                if (oldItems.Count > 0) _ctx.BoqLineItems.RemoveRange(oldItems);

                // Renumbers by current list position; for three items the stored SortOrder values
                // become 0, 1 and 2 regardless of any earlier Order values.
                int sortOrder = 0;
                foreach (var item in instance.LineItems)
                {
                    if (string.IsNullOrWhiteSpace(item.Id)) item.Id = Guid.NewGuid().ToString("N");
                    item.BoqInstanceId = instance.Id;
                    item.Order = sortOrder++;
                    _ctx.BoqLineItems.Add(MapLineItemToEntity(item));
                }

                // Deletes, insert or update and inserts go out in one SaveChanges inside the
                // transaction, so a failure leaves the previous instance and items intact.
                _ctx.SaveChanges();
                tx.Commit();
                // Runs only after Commit, so a rolled-back save never marks the project dirty.
                MarkProjectDirty();
            }
            catch { tx.Rollback(); throw; }
        }

        /// <summary>
        /// Removes the instance together with its line items and every bid package under it,
        /// including those packages' bidders and submissions; a blank id or an id with no rows is a
        /// silent no-op.
        /// </summary>
        public void DeleteInstance(string instanceId)
        {
            if (string.IsNullOrWhiteSpace(instanceId)) return;
            using var tx = _ctx.Database.BeginTransaction();
            try
            {
                var items = _ctx.BoqLineItems.Where(x => x.BoqInstanceId == instanceId).ToList();
                if (items.Count > 0) _ctx.BoqLineItems.RemoveRange(items);

                // Package ids are collected first so that submissions and bidders can be found by
                // BidPackageId, since those rows do not carry the instance id.
                var packageIds = _ctx.BoqBidPackages
                    .Where(x => x.BoqInstanceId == instanceId)
                    .Select(x => x.Id)
                    .ToList();
                if (packageIds.Count > 0)
                {
                    var submissions = _ctx.BoqBidSubmissions.Where(x => packageIds.Contains(x.BidPackageId)).ToList();
                    if (submissions.Count > 0) _ctx.BoqBidSubmissions.RemoveRange(submissions);
                    var bidders = _ctx.BoqBidders.Where(x => packageIds.Contains(x.BidPackageId)).ToList();
                    if (bidders.Count > 0) _ctx.BoqBidders.RemoveRange(bidders);
                    var packages = _ctx.BoqBidPackages.Where(x => x.BoqInstanceId == instanceId).ToList();
                    // Children are queued for removal before their packages and the instance
                    // itself, and all of it is committed with the single SaveChanges below.
                    _ctx.BoqBidPackages.RemoveRange(packages);
                }

                var existing = _ctx.BoqInstances.FirstOrDefault(x => x.Id == instanceId);
                if (existing != null) _ctx.BoqInstances.Remove(existing);

                _ctx.SaveChanges();
                tx.Commit();
                MarkProjectDirty();
            }
            catch { tx.Rollback(); throw; }
        }

        /// <summary>
        /// Same pattern as LoadInstancesForProject: materialize first, then map, oldest package
        /// first.
        /// </summary>
        public List<BoqBidPackage> LoadBidPackagesForInstance(string boqInstanceId, bool includeBidders = true)
        {
            if (string.IsNullOrWhiteSpace(boqInstanceId)) return new List<BoqBidPackage>();
            return _ctx.BoqBidPackages
                .AsNoTracking()
                .Where(x => x.BoqInstanceId == boqInstanceId)
                .OrderBy(x => x.CreatedAtUtc)
                .ToList()
                .Select(e => MapBidPackageFromEntity(e, includeBidders))
                .ToList();
        }

        public BoqBidPackage LoadBidPackage(string bidPackageId, bool includeBidders = true)
        {
            if (string.IsNullOrWhiteSpace(bidPackageId)) return null;
            var e = _ctx.BoqBidPackages.AsNoTracking().FirstOrDefault(x => x.Id == bidPackageId);
            return e != null ? MapBidPackageFromEntity(e, includeBidders) : null;
        }

        /// <summary>
        /// Status text that does not parse becomes Draft and an unknown evaluation method becomes
        /// LowestPrice, so malformed rows still load.
        /// </summary>
        private BoqBidPackage MapBidPackageFromEntity(BoqBidPackageEntity e, bool includeBidders)
        {
            var pkg = new BoqBidPackage
            {
                Id = e.Id,
                BoqInstanceId = e.BoqInstanceId,
                Name = e.Name,
                Status = ParseBidPackageStatus(e.Status),
                IssuedAtUtc = e.IssuedAtUtc,
                PrimaryEvaluationMethod = ParseEvaluationMethod(e.PrimaryEvaluationMethod),
                CreatedAtUtc = e.CreatedAtUtc,
                UpdatedAtUtc = e.UpdatedAtUtc,
                Notes = e.Notes
            };

            if (includeBidders)
            {
                var bidderEntities = _ctx.BoqBidders
                    .AsNoTracking()
                    .Where(x => x.BidPackageId == e.Id)
                    .OrderBy(x => x.SortOrder)
                    .ToList();
                foreach (var b in bidderEntities)
                {
                    pkg.Bidders.Add(new BoqBidder
                    {
                        Id = b.Id,
                        BidPackageId = b.BidPackageId,
                        Name = b.Name,
                        ContactInfo = b.ContactInfo,
                        ExportedFilePath = b.ExportedFilePath,
                        ExportedAtUtc = b.ExportedAtUtc,
                        Order = b.SortOrder
                    });
                }
            }

            return pkg;
        }

        /// <summary>
        /// Upserts the package and replaces all of its bidder rows, renumbering Order from zero,
        /// the same way SaveInstance handles line items. Id, UpdatedAtUtc, and each bidder's Id,
        /// BidPackageId and Order are written back onto the caller's objects.
        /// </summary>
        public void SaveBidPackage(BoqBidPackage package)
        {
            if (package == null) throw new ArgumentNullException(nameof(package));
            if (string.IsNullOrWhiteSpace(package.Id)) package.Id = Guid.NewGuid().ToString("N");

            using var tx = _ctx.Database.BeginTransaction();
            try
            {
                package.UpdatedAtUtc = DateTime.UtcNow;
                var existing = _ctx.BoqBidPackages.FirstOrDefault(x => x.Id == package.Id);
                if (existing == null)
                    _ctx.BoqBidPackages.Add(MapBidPackageToEntity(package, new BoqBidPackageEntity()));
                else
                    MapBidPackageToEntity(package, existing);

                var oldBidders = _ctx.BoqBidders.Where(x => x.BidPackageId == package.Id).ToList();
                if (oldBidders.Count > 0) _ctx.BoqBidders.RemoveRange(oldBidders);

                int sortOrder = 0;
                foreach (var bidder in package.Bidders)
                {
                    if (string.IsNullOrWhiteSpace(bidder.Id)) bidder.Id = Guid.NewGuid().ToString("N");
                    bidder.BidPackageId = package.Id;
                    bidder.Order = sortOrder++;
                    _ctx.BoqBidders.Add(new BoqBidderEntity
                    {
                        Id = bidder.Id,
                        BidPackageId = bidder.BidPackageId,
                        Name = bidder.Name,
                        ContactInfo = bidder.ContactInfo,
                        ExportedFilePath = bidder.ExportedFilePath,
                        ExportedAtUtc = bidder.ExportedAtUtc,
                        SortOrder = bidder.Order
                    });
                }

                // Cascade orphan submissions away if their bidder was removed.
                var keepBidderIds = package.Bidders.Select(b => b.Id).ToList();
                // keepBidderIds is built after blank ids were filled in above, so newly added
                // bidders count as kept. Any submission for this package whose BidderId is not in
                // the list is deleted in the same transaction. For example, dropping one of three
                // bidders deletes every submission that bidder ever imported.
                var orphanSubs = _ctx.BoqBidSubmissions
                    .Where(x => x.BidPackageId == package.Id && !keepBidderIds.Contains(x.BidderId))
                    .ToList();
                if (orphanSubs.Count > 0) _ctx.BoqBidSubmissions.RemoveRange(orphanSubs);

                _ctx.SaveChanges();
                tx.Commit();
                MarkProjectDirty();
            }
            catch { tx.Rollback(); throw; }
        }

        /// <summary>
        /// Deletes submissions, then bidders, then the package row, all in one transaction; a blank
        /// or unknown id leaves nothing to delete and commits an empty change set.
        /// </summary>
        public void DeleteBidPackage(string bidPackageId)
        {
            if (string.IsNullOrWhiteSpace(bidPackageId)) return;
            using var tx = _ctx.Database.BeginTransaction();
            try
            {
                var subs = _ctx.BoqBidSubmissions.Where(x => x.BidPackageId == bidPackageId).ToList();
                if (subs.Count > 0) _ctx.BoqBidSubmissions.RemoveRange(subs);
                var bidders = _ctx.BoqBidders.Where(x => x.BidPackageId == bidPackageId).ToList();
                if (bidders.Count > 0) _ctx.BoqBidders.RemoveRange(bidders);
                var existing = _ctx.BoqBidPackages.FirstOrDefault(x => x.Id == bidPackageId);
                if (existing != null) _ctx.BoqBidPackages.Remove(existing);

                _ctx.SaveChanges();
                tx.Commit();
                MarkProjectDirty();
            }
            catch { tx.Rollback(); throw; }
        }

        /// <summary>
        /// A bidder may have several stored submissions for one package; this returns only the most
        /// recently imported one, or null if there are none or either id is blank.
        /// </summary>
        public BoqBidSubmission LoadSubmissionForBidder(string bidPackageId, string bidderId)
        {
            if (string.IsNullOrWhiteSpace(bidPackageId) || string.IsNullOrWhiteSpace(bidderId)) return null;
            var e = _ctx.BoqBidSubmissions
                .AsNoTracking()
                .Where(x => x.BidPackageId == bidPackageId && x.BidderId == bidderId)
                .OrderByDescending(x => x.ImportedAtUtc)
                .FirstOrDefault();
            return e != null ? MapSubmissionFromEntity(e) : null;
        }

        /// <summary>
        /// Returns every submission for the package, including older imports from the same bidder,
        /// oldest first.
        /// </summary>
        public List<BoqBidSubmission> LoadSubmissionsForPackage(string bidPackageId)
        {
            if (string.IsNullOrWhiteSpace(bidPackageId)) return new List<BoqBidSubmission>();
            return _ctx.BoqBidSubmissions
                .AsNoTracking()
                .Where(x => x.BidPackageId == bidPackageId)
                .OrderBy(x => x.ImportedAtUtc)
                .ToList()
                .Select(MapSubmissionFromEntity)
                .ToList();
        }

        /// <summary>
        /// A missing or unreadable EvaluationBreakdown stays null, while line values and warnings
        /// fall back to empty lists.
        /// </summary>
        private static BoqBidSubmission MapSubmissionFromEntity(BoqBidSubmissionEntity e)
        {
            var s = new BoqBidSubmission
            {
                Id = e.Id,
                BidPackageId = e.BidPackageId,
                BidderId = e.BidderId,
                ImportedAtUtc = e.ImportedAtUtc,
                SourceFilePath = e.SourceFilePath,
                ValidationWarnings = DeserializeOrEmpty<List<BoqBidValidationWarning>>(e.ValidationWarningsJson) ?? new List<BoqBidValidationWarning>(),
                EvaluationBreakdown = DeserializeBreakdownOrNull(e.EvaluationBreakdownJson)
            };
            // Line values are added one by one into the collection the new submission already
            // holds.
            foreach (var v in DeserializeOrEmpty<List<BoqBidLineValue>>(e.LineValuesJson) ?? new List<BoqBidLineValue>())
                s.LineValues.Add(v);
            return s;
        }

        /// <summary>
        /// Upserts a single submission by Id without touching other submissions for the same
        /// bidder, so reimporting under a new Id adds a row instead of replacing the old one.
        /// Unlike the other saves, no UpdatedAtUtc is stamped here.
        /// </summary>
        public void SaveSubmission(BoqBidSubmission submission)
        {
            if (submission == null) throw new ArgumentNullException(nameof(submission));
            if (string.IsNullOrWhiteSpace(submission.Id)) submission.Id = Guid.NewGuid().ToString("N");

            using var tx = _ctx.Database.BeginTransaction();
            try
            {
                var existing = _ctx.BoqBidSubmissions.FirstOrDefault(x => x.Id == submission.Id);
                // Either a tracked existing row or a new one is filled the same way; only a new
                // row needs to be added to the set.
                var target = existing ?? new BoqBidSubmissionEntity();
                target.Id = submission.Id;
                target.BidPackageId = submission.BidPackageId;
                target.BidderId = submission.BidderId;
                target.ImportedAtUtc = submission.ImportedAtUtc;
                target.SourceFilePath = submission.SourceFilePath;
                // LineValues is copied into a List so it matches the List-typed overload of
                // SerializeOrEmpty.
                target.LineValuesJson = SerializeOrEmpty(submission.LineValues.ToList());
                target.ValidationWarningsJson = SerializeOrEmpty(submission.ValidationWarnings);
                target.EvaluationBreakdownJson = SerializeBreakdownOrNull(submission.EvaluationBreakdown);

                if (existing == null) _ctx.BoqBidSubmissions.Add(target);
                _ctx.SaveChanges();
                tx.Commit();
                MarkProjectDirty();
            }
            catch { tx.Rollback(); throw; }
        }

        /// <summary>
        /// Runs without an explicit transaction since it is a single delete; an unknown id returns
        /// without saving or marking the project dirty.
        /// </summary>
        public void DeleteSubmission(string submissionId)
        {
            if (string.IsNullOrWhiteSpace(submissionId)) return;
            var existing = _ctx.BoqBidSubmissions.FirstOrDefault(x => x.Id == submissionId);
            if (existing == null) return;
            _ctx.BoqBidSubmissions.Remove(existing);
            _ctx.SaveChanges();
            MarkProjectDirty();
        }

        private static BoqBidPackageEntity MapBidPackageToEntity(BoqBidPackage m, BoqBidPackageEntity target)
        {
            target.Id = m.Id;
            target.BoqInstanceId = m.BoqInstanceId;
            target.Name = m.Name;
            // Enums are stored by name, and the matching Parse helpers read them back without
            // regard to case.
            target.Status = m.Status.ToString();
            target.IssuedAtUtc = m.IssuedAtUtc;
            target.PrimaryEvaluationMethod = m.PrimaryEvaluationMethod.ToString();
            target.CreatedAtUtc = m.CreatedAtUtc;
            target.UpdatedAtUtc = m.UpdatedAtUtc;
            target.Notes = m.Notes;
            return target;
        }

        /// <summary>
        /// Enum.TryParse fails on null or unmatched text, which yields the Draft default here.
        /// </summary>
        private static BoqBidPackageStatus ParseBidPackageStatus(string s)
            => Enum.TryParse<BoqBidPackageStatus>(s, true, out var v) ? v : BoqBidPackageStatus.Draft;

        private static BoqEvaluationMethod ParseEvaluationMethod(string s)
            => Enum.TryParse<BoqEvaluationMethod>(s, true, out var v) ? v : BoqEvaluationMethod.LowestPrice;

        // ─── Mapping: Instance ────────────────────────────────────────────

        private static BoqInstanceEntity MapInstanceToEntity(BoqInstance m, BoqInstanceEntity target)
        {
            target.Id = m.Id;
            target.ProjectId = m.ProjectId;
            target.Name = m.Name;
            target.SourceTemplateId = m.SourceTemplateId;
            target.SourceTemplateName = m.SourceTemplateName;
            target.LinkedTemplateId = m.LinkedTemplateId;
            // Stored by name; ParseStandardCode maps it back and uses CUSTOM for anything it
            // cannot read.
            target.StandardCode = m.StandardCode.ToString();
            target.ClassificationTreeJson = SerializeOrEmpty(m.ClassificationTree);
            target.ColumnDefinitionsJson = SerializeOrEmpty(m.ColumnDefinitions);
            target.CreatedAtUtc = m.CreatedAtUtc;
            target.UpdatedAtUtc = m.UpdatedAtUtc;
            target.IssuedAtUtc = m.IssuedAtUtc;
            target.Notes = m.Notes;
            return target;
        }

        // ─── Mapping: LineItem ────────────────────────────────────────────

        private static BoqLineItemEntity MapLineItemToEntity(BoqLineItem m)
        {
            // SortOrder comes from m.Order, which SaveInstance has just renumbered, so the stored
            // order always follows list position.
            return new BoqLineItemEntity
            {
                Id = m.Id,
                BoqInstanceId = m.BoqInstanceId,
                ClassificationNodeId = m.ClassificationNodeId,
                Code = m.Code,
                Description = m.Description,
                Unit = m.Unit,
                QuantitySourceRefsJson = SerializeOrEmpty(m.QuantitySourceRefs),
                Quantity = m.Quantity,
                IsManuallyOverridden = m.IsManuallyOverridden,
                CustomFieldValuesJson = SerializeOrEmpty(m.CustomFieldValues),
                SortOrder = m.Order
            };
        }

        // ─── JSON helpers ─────────────────────────────────────────────────

        private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
        };

        /// <summary>
        /// If serialization throws, an empty array is written and the data is dropped silently. A
        /// null list serializes as the JSON literal null, which DeserializeOrEmpty later turns back
        /// into an empty list.
        /// </summary>
        private static string SerializeOrEmpty(List<BoqClassificationNode> list)
        { try { return JsonSerializer.Serialize(list, JsonOpts); } catch { return "[]"; } }

        private static string SerializeOrEmpty(List<BoqColumnDefinition> list)
        { try { return JsonSerializer.Serialize(list, JsonOpts); } catch { return "[]"; } }

        private static string SerializeOrEmpty(List<BoqQuantitySourceRef> list)
        { try { return JsonSerializer.Serialize(list, JsonOpts); } catch { return "[]"; } }

        /// <summary>
        /// Falls back to an empty JSON object, the shape that a Dictionary deserializes from.
        /// </summary>
        private static string SerializeOrEmpty(Dictionary<string, string> dict)
        { try { return JsonSerializer.Serialize(dict, JsonOpts); } catch { return "{}"; } }

        private static string SerializeOrEmpty(List<BoqBidLineValue> list)
        { try { return JsonSerializer.Serialize(list, JsonOpts); } catch { return "[]"; } }

        private static string SerializeOrEmpty(List<BoqBidValidationWarning> list)
        { try { return JsonSerializer.Serialize(list, JsonOpts); } catch { return "[]"; } }

        /// <summary>
        /// Null stays null in the column, so a submission without a breakdown reads back as null
        /// rather than as an empty object.
        /// </summary>
        private static string SerializeBreakdownOrNull(BoqBidEvaluationBreakdown breakdown)
        {
            if (breakdown == null) return null;
            try { return JsonSerializer.Serialize(breakdown, JsonOpts); } catch { return null; }
        }

        /// <summary>
        /// Blank or unreadable text gives null, keeping "no breakdown" distinct from an empty one.
        /// </summary>
        private static BoqBidEvaluationBreakdown DeserializeBreakdownOrNull(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try { return JsonSerializer.Deserialize<BoqBidEvaluationBreakdown>(json, JsonOpts); }
            catch { return null; }
        }

        /// <summary>
        /// Each failure path yields a new instance of T: blank text, a JSON null literal and
        /// malformed JSON all produce an empty list or dictionary, so reading a corrupt column
        /// never throws.
        /// </summary>
        private static T DeserializeOrEmpty<T>(string json) where T : new()
        {
            if (string.IsNullOrWhiteSpace(json)) return new T();
            try { return JsonSerializer.Deserialize<T>(json, JsonOpts) ?? new T(); }
            catch { return new T(); }
        }

        /// <summary>
        /// Case-insensitive parse; null, blank or unknown names give CUSTOM.
        /// </summary>
        private static BoqStandardCode ParseStandardCode(string s)
            => Enum.TryParse<BoqStandardCode>(s, true, out var v) ? v : BoqStandardCode.CUSTOM;
    }
}
