/*
 * Maps EstimateProject models to and from EF Core entity sets. Save writes the project row, its
 * versions with their items and resource snapshots, and the project's fee, escalation, other-cost,
 * compensation, equipment and cost-detail rows inside one database transaction. Load rebuilds a
 * detached model from no-tracking queries. The project row, versions and items are updated in
 * place by Id, while most other child collections are saved by deleting every stored row for the
 * project and re-adding rows from the model in list order. Loading substitutes defaults for empty
 * or out-of-range stored values and seeds empty collections from registries or from the project's
 * single cost amounts; _legacyFactorItems carries state from LoadItems back to Load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using GalvoFen.Models;

namespace GalvoFen.Services
{
    /// <summary>Service for persisting estimate projects to SQLite via EF Core</summary>
    public class EstimateRepository
    {
        /// <summary>
        /// Every method shares this context, so changes staged by one helper are written by
        /// whichever SaveChanges runs next, including the intermediate calls inside
        /// SaveOtherCostItems and SaveCompensationItems.
        /// </summary>
        private readonly EstimateDbContext _ctx;
        /// <summary>
        /// LoadItems fills this with items whose factors came from the single-factor columns and
        /// differ from 1. Load clears it at the start and copies it into the model, so it only
        /// reflects the most recent Load call on this repository.
        /// </summary>
        private readonly List<LegacyFactorItem> _legacyFactorItems = new List<LegacyFactorItem>();

        /// <summary>
        /// A null context is rejected here, which is why no other method checks _ctx.
        /// </summary>
        public EstimateRepository(EstimateDbContext ctx) => _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));

        /// <summary>
        /// Writes the whole project graph. The project row and versions are staged first.
        /// SaveOtherCostItems and SaveCompensationItems call SaveChanges themselves, which also
        /// writes everything staged before them inside this transaction. The final SaveChanges
        /// writes the equipment and cost-detail rows staged after those flushes.
        /// </summary>
        public void Save(EstimateProject project)
        {
            // A null project is rejected before the transaction opens, so no rollback is needed
            // for that case.
            if (project == null) throw new ArgumentNullException(nameof(project));

            // The transaction opens before any query, so the intermediate SaveChanges calls and
            // the final one commit or roll back as a single unit.
            using var tx = _ctx.Database.BeginTransaction();
            try
            {
                SaveProjectEntity(project);
                SaveVersions(project);
                SaveConsultingFees(project);
                SaveYearlyEscalations(project);
                SaveOtherCostItems(project);       // v2.1
                SaveCompensationItems(project);    // v2.1
                SaveEquipmentItems(project);       // v2.1.4: study-level equipment list
                SaveEquipmentCostDetails(project); // v8.4: licensing & training breakdown
                // Writes the rows staged after the last intermediate flush, mainly equipment items
                // and licensing and training detail rows.
                _ctx.SaveChanges();
                tx.Commit();
            }
            catch
            {
                // The rollback also undoes rows already written by the intermediate SaveChanges
                // calls. The bare throw rethrows the original exception with its stack trace, so
                // callers see the real failure.
                tx.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Inserts or updates the single project row. Both paths copy the same field set and call
        /// the same mapping helpers. Only the insert path sets CreatedAt, so an existing row keeps
        /// its creation time while UpdatedAt is refreshed on every save.
        /// </summary>
        private void SaveProjectEntity(EstimateProject p)
        {
            // This is a tracked query with no AsNoTracking, so the returned entity can be modified
            // in place and written by SaveChanges.
            var existing = _ctx.Projects.FirstOrDefault(x => x.Id == p.Id);
            if (existing == null)
            {
                // ContractType is stored as the enum member name; Load parses it back and falls
                // back to ContractType.TraBienPhap when the text matches no member.
                // ActiveVersionId is null when the model has no active version.
                var entity = new EstimateProjectEntity
                {
                    Id = p.Id, Name = p.Name, Description = p.Description,
                    ProvinceCode = p.ProvinceCode,
                    LaborRegion = p.LaborRegion,              // v3.4.4
                    LaborPriceLevel = p.LaborPriceLevel,      // v3.6
                    WardCode = p.WardCode,
                    AutoApplyLocalPrice = p.AutoApplyLocalPrice,
                    WorkType = p.WorkType, ContractType = p.ContractType.ToString(),
                    GeneralCostRate = p.GeneralCostRate, TaxableProfitRate = p.TaxableProfitRate,
                    VatRate = p.VatRate, TempWorksRate = p.TempWorksRate, QuantityContingencyRate = p.QuantityContingencyRate,
                    CompensationCost = p.CompensationCost, EquipmentCost = p.EquipmentCost, OtherCosts = p.OtherCosts,
                    ActiveVersionId = p.ActiveVersion?.Id,
                    CreatedAt = DateTime.Now, UpdatedAt = DateTime.Now
                };
                // The JSON and grouped columns are written onto the new entity before Add, so the
                // insert carries them; the update branch calls the same helpers in the same order.
                MapGTbFieldsToEntity(p, entity); // v10.3
                MapRateBasedToEntity(p, entity);
                MapDetailEstimateFlagsToEntity(p, entity);
                MapBidFieldsToEntity(p, entity);
                MapRegulationFieldsToEntity(p, entity);
                MapResourceBindingsToEntity(p, entity);
                MapAnnouncedPricesToEntity(p, entity);   // v3.8.3
                MapAliasSupplierChoicesToEntity(p, entity); // Bước 4
                // Add only stages the insert; the row reaches the database at the next
                // SaveChanges.
                _ctx.Projects.Add(entity);
            }
            else
            {
                // Each scalar is overwritten from the model, nulls included, so clearing a field
                // in the model clears the stored column.
                existing.Name = p.Name; existing.Description = p.Description; existing.ProvinceCode = p.ProvinceCode;
                existing.LaborRegion = p.LaborRegion;     // v3.4.4
                existing.LaborPriceLevel = p.LaborPriceLevel; // v3.6
                existing.WardCode = p.WardCode; existing.AutoApplyLocalPrice = p.AutoApplyLocalPrice;
                existing.WorkType = p.WorkType;
                existing.ContractType = p.ContractType.ToString();
                existing.GeneralCostRate = p.GeneralCostRate; existing.TaxableProfitRate = p.TaxableProfitRate;
                existing.VatRate = p.VatRate; existing.TempWorksRate = p.TempWorksRate; existing.QuantityContingencyRate = p.QuantityContingencyRate;
                existing.CompensationCost = p.CompensationCost;
                existing.EquipmentCost = p.EquipmentCost;
                existing.OtherCosts = p.OtherCosts;
                existing.ActiveVersionId = p.ActiveVersion?.Id;
                MapGTbFieldsToEntity(p, existing); // v10.3
                MapRateBasedToEntity(p, existing);
                MapDetailEstimateFlagsToEntity(p, existing);
                MapBidFieldsToEntity(p, existing);
                MapRegulationFieldsToEntity(p, existing);
                MapResourceBindingsToEntity(p, existing);
                MapAnnouncedPricesToEntity(p, existing);   // v3.8.3
                MapAliasSupplierChoicesToEntity(p, existing); // Bước 4
                existing.UpdatedAt = DateTime.Now;
                // Update marks every property of the entity as modified, so all columns are
                // written, not only those that changed.
                _ctx.Projects.Update(existing);
            }
        }

        /// <summary>
        /// Synchronises version rows with p.Versions by Id. Stored versions missing from the model
        /// are deleted together with their items and snapshots. Versions in the model are inserted
        /// or updated, and SaveItems then runs for each of them.
        /// </summary>
        private void SaveVersions(EstimateProject p)
        {
            // Materialised once as tracked entities; the list serves both the delete pass and the
            // per-version lookup, so there is no query per version.
            var existing = _ctx.Versions.Where(v => v.ProjectId == p.Id).ToList();
            var modelVersionIds = p.Versions.Select(v => v.Id).ToHashSet();

            // Example: the database holds versions A and B and the model holds A and C. This loop
            // deletes B, the next loop updates A and inserts C.
            foreach (var dbV in existing.Where(v => !modelVersionIds.Contains(v.Id)))
            {
                // RemoveRange only stages these item deletions, so the snapshot query on the next
                // line still finds the items in the database and can match the snapshots that
                // belong to this version.
                _ctx.Items.RemoveRange(_ctx.Items.Where(i => i.VersionId == dbV.Id).ToList());
                _ctx.ResourceSnapshots.RemoveRange(_ctx.ResourceSnapshots.Where(r => _ctx.Items.Any(i => i.Id == r.ItemId && i.VersionId == dbV.Id)).ToList());
                // The version row is staged for removal after its items and snapshots.
                _ctx.Versions.Remove(dbV);
            }

            foreach (var v in p.Versions)
            {
                // The lookup uses the preloaded list, so a version with no stored row is inserted.
                var dbV = existing.FirstOrDefault(d => d.Id == v.Id);
                if (dbV == null)
                {
                    // ProjectId is taken from the project being saved, not from the version model.
                    // Stage is stored as the enum member name and parsed back in LoadVersions.
                    _ctx.Versions.Add(new EstimateVersionEntity
                    {
                        Id = v.Id, ProjectId = p.Id, ParentVersionId = v.ParentVersionId,
                        RootVersionId = v.RootVersionId, VersionName = v.VersionName,
                        Stage = v.Stage.ToString(), PricingDate = v.PricingDate, CreatedAt = v.CreatedAt,
                        IsLocked = v.IsLocked, ApprovedBy = v.ApprovedBy, ApprovedAt = v.ApprovedAt, Notes = v.Notes
                    });
                }
                else
                {
                    // ParentVersionId, RootVersionId and CreatedAt are written only on insert, so
                    // they stay fixed once a version row exists.
                    dbV.VersionName = v.VersionName; dbV.Stage = v.Stage.ToString();
                    dbV.PricingDate = v.PricingDate; dbV.IsLocked = v.IsLocked;
                    dbV.ApprovedBy = v.ApprovedBy; dbV.ApprovedAt = v.ApprovedAt; dbV.Notes = v.Notes;
                    _ctx.Versions.Update(dbV);
                }
                // Items are saved for every version in the model, new or existing.
                SaveItems(v);
            }
        }

        /// <summary>
        /// Applies the same delete-missing-then-upsert pattern one level down. Items removed from
        /// the version lose their snapshot rows, and each remaining item gets its OrderIndex from
        /// its list position.
        /// </summary>
        private void SaveItems(EstimateVersion version)
        {
            var existing = _ctx.Items.Where(i => i.VersionId == version.Id).ToList();
            var modelItemIds = version.Items.Select(i => i.Id).ToHashSet();

            foreach (var dbI in existing.Where(i => !modelItemIds.Contains(i.Id)))
            {
                // Snapshot rows refer to items through ItemId, so they are removed together with
                // the item.
                _ctx.ResourceSnapshots.RemoveRange(_ctx.ResourceSnapshots.Where(r => r.ItemId == dbI.Id).ToList());
                _ctx.Items.Remove(dbI);
            }

            // OrderIndex is the item's position in version.Items at save time, and LoadItems
            // orders by it, so the list order round-trips. Example: items X, Y and Z get 0, 1 and
            // 2; after Y is removed, the next save gives X 0 and Z 1.
            int orderIdx = 0;
            foreach (var item in version.Items)
            {
                var dbI = existing.FirstOrDefault(d => d.Id == item.Id);
                if (dbI == null)
                {
                    // RegionFactor is fixed at 1.0 and AdjustmentFactor takes the labor factor,
                    // while the three per-group columns receive the item's own factors. When the
                    // per-group columns hold values, LoadItems reads them directly and never
                    // enters its single-factor branch. LinkedIfcIds is stored as a JSON array.
                    _ctx.Items.Add(new EstimateItemEntity
                    {
                        Id = item.Id, VersionId = version.Id,
                        WbsCode = item.WbsCode, NormCode = item.NormCode, Name = item.Name,
                        Unit = item.Unit, Quantity = item.Quantity, QuantitySource = item.QuantitySource,
                        PricingDate = item.PricingDate,
                        // v4.1: ghi vào cả scalar LẪN 3 cột per-group + ghi map đủ (kể cả = 1).
                        RegionFactor = 1.0,
                        AdjustmentFactor = item.LaborFactor,
                        MaterialFactor = item.MaterialFactor,
                        LaborFactor = item.LaborFactor,
                        MachineFactor = item.MachineFactor,
                        FactorNote = item.FactorNote, FactorReview = item.FactorNeedsReview,
                        LinkedIfcIdsJson = JsonSerializer.Serialize(item.LinkedIfcIds),
                        LinkedTaskId = item.LinkedTaskId, Notes = item.Notes, OrderIndex = orderIdx++
                    });
                }
                else
                {
                    // v4.1: ghi cả scalar lẫn 3 cột per-group + ghi map đủ.
                    dbI.WbsCode = item.WbsCode; dbI.NormCode = item.NormCode; dbI.Name = item.Name;
                    // The update path writes the same columns as the insert path, so both leave a
                    // row in the same shape. OrderIndex is renumbered even for items whose other
                    // fields did not change.
                    dbI.Unit = item.Unit; dbI.Quantity = item.Quantity;
                    dbI.QuantitySource = item.QuantitySource; dbI.PricingDate = item.PricingDate;
                    dbI.RegionFactor = 1.0;
                    dbI.AdjustmentFactor = item.LaborFactor;
                    dbI.MaterialFactor = item.MaterialFactor;
                    dbI.LaborFactor = item.LaborFactor;
                    dbI.MachineFactor = item.MachineFactor;
                    dbI.FactorNote = item.FactorNote; dbI.FactorReview = item.FactorNeedsReview;
                    dbI.LinkedIfcIdsJson = JsonSerializer.Serialize(item.LinkedIfcIds);
                    dbI.LinkedTaskId = item.LinkedTaskId; dbI.Notes = item.Notes; dbI.OrderIndex = orderIdx++;
                    _ctx.Items.Update(dbI);
                }
                // Snapshots are rebuilt for every item still in the model, whether it was inserted
                // or updated.
                SaveResourceSnapshots(item);
            }
        }

        /// <summary>
        /// Replaces all snapshots of one item. Every stored snapshot of the item is removed and one
        /// row is added per entry in item.Resources, so snapshot rows carry no identity from one
        /// save to the next.
        /// </summary>
        private void SaveResourceSnapshots(EstimateItem item)
        {
            var existing = _ctx.ResourceSnapshots.Where(r => r.ItemId == item.Id).ToList();
            // An item with no resources ends up with no snapshot rows.
            _ctx.ResourceSnapshots.RemoveRange(existing);

            foreach (var res in item.Resources)
            {
                // Type is stored as the enum member name; LoadItems falls back to
                // ResourceType.Material when the text does not parse.
                _ctx.ResourceSnapshots.Add(new ResourceSnapshotEntity
                {
                    ItemId = item.Id, Type = res.Type.ToString(), ResourceId = res.ResourceId,
                    Name = res.Name, Unit = res.Unit, OriginalConsumption = res.OriginalConsumption,
                    Consumption = res.Consumption, IsAdded = res.IsAdded,
                    UnitPriceSnapshot = res.UnitPriceSnapshot, PriceEntryId = res.PriceEntryId,
                    SourceDocument = res.SourceDocument, LaborGrade = res.LaborGrade,
                    MixDesignCode = res.MixDesignCode,
                    IsPercentOfGroup = res.IsPercentOfGroup, GroupPercent = res.GroupPercent,
                    AliasId = res.AliasId,                       // v3.8.0
                    PriceSourceLocation = res.PriceSourceLocation, // v3.8.4
                    PriceTooltip = res.PriceTooltip               // v3.8.4
                });
            }
        }

        /// <summary>
        /// Replaces all consulting fees. Every fee row of the project is removed and one row is
        /// added per model fee, so fee rows keep no identity between saves.
        /// </summary>
        private void SaveConsultingFees(EstimateProject p)
        {
            var existing = _ctx.ConsultingFees.Where(c => c.ProjectId == p.Id).ToList();
            _ctx.ConsultingFees.RemoveRange(existing);
            // Sub-items are written as a JSON array of objects with only WorkName, Unit, Quantity,
            // UnitPrice and Notes. A fee with no sub-items produces "[]", which LoadConsultingFees
            // skips just like an empty column.
            foreach (var f in p.ConsultingFees)
            {
                // Serialize SubItems cho Category A
                var subJson = JsonSerializer.Serialize(f.SubItems.Select(s => new
                {
                    s.WorkName, s.Unit, s.Quantity, s.UnitPrice, s.Notes
                }));

                // Method is stored as the enum member name and parsed case-insensitively on load.
                // A null BaseFeeCode is stored as an empty string.
                _ctx.ConsultingFees.Add(new ConsultingFeeEntity
                {
                    ProjectId = p.Id, Code = f.Code, Name = f.Name, Category = f.Category,
                    BasisValue = f.BasisValue, Rate = f.Rate, AdjustmentFactor = f.AdjustmentFactor,
                    IsActive = f.IsActive, ManualOverride = f.ManualOverride, Notes = f.Notes,
                    // v2.1:
                    Method = f.Method.ToString(),
                    BaseFeeCode = f.BaseFeeCode ?? "",
                    SubItemsJson = subJson,
                    ShowSubItemsInReport = f.ShowSubItemsInReport,
                    VatRate = f.VatRate
                });
            }
        }

        /// <summary>
        /// Replaces all escalation rows. LoadYearlyEscalations reads them back ordered by Year, so
        /// the model's list order at save time is not preserved.
        /// </summary>
        private void SaveYearlyEscalations(EstimateProject p)
        {
            var existing = _ctx.YearlyEscalations.Where(y => y.ProjectId == p.Id).ToList();
            _ctx.YearlyEscalations.RemoveRange(existing);
            foreach (var y in p.YearlyEscalations)
            {
                _ctx.YearlyEscalations.Add(new YearlyEscalationEntity
                {
                    ProjectId = p.Id, Year = y.Year, CapitalDisbursement = y.CapitalDisbursement,
                    EscalationRate = y.EscalationRate, Source = y.Source, IsForecasted = y.IsForecasted
                });
            }
        }

        /// <summary>
        /// Returns null when no project row has this Id. Every read uses AsNoTracking, so the
        /// returned model is detached from the context and its changes reach the database only
        /// through Save.
        /// </summary>
        public EstimateProject? Load(string projectId)
        {
            var pe = _ctx.Projects.AsNoTracking().FirstOrDefault(x => x.Id == projectId);
            if (pe == null) return null;
            // Cleared before LoadVersions runs, because LoadItems appends to this shared list for
            // every version it reads.
            _legacyFactorItems.Clear();

            // OtherCosts and CompensationCost are set here because LoadOtherCostItems and
            // LoadCompensationItems read them to decide whether to create their fallback items.
            // EquipmentCost, the equipment fields and the regulation fields are filled further
            // down.
            var p = new EstimateProject
            {
                Id = pe.Id, Name = pe.Name, Description = pe.Description, ProvinceCode = pe.ProvinceCode,
                LaborRegion = pe.LaborRegion,          // v3.4.4
                LaborPriceLevel = pe.LaborPriceLevel,  // v3.6
                WardCode = pe.WardCode, AutoApplyLocalPrice = pe.AutoApplyLocalPrice,
                WorkType = pe.WorkType,
                ContractType = Enum.TryParse<ContractType>(pe.ContractType, out var ct) ? ct : ContractType.TraBienPhap,
                GeneralCostRate = pe.GeneralCostRate, TaxableProfitRate = pe.TaxableProfitRate,
                VatRate = pe.VatRate, TempWorksRate = pe.TempWorksRate, QuantityContingencyRate = pe.QuantityContingencyRate,
                CompensationCost = pe.CompensationCost, OtherCosts = pe.OtherCosts,
            };
            // The bid fields, resource bindings, announced prices and alias supplier choices are
            // restored from their columns before any versions are loaded.
            MapBidFieldsToModel(pe, p);
            MapResourceBindingsToModel(pe, p);
            MapAnnouncedPricesToModel(pe, p);   // v3.8.3
            MapAliasSupplierChoicesToModel(pe, p); // Bước 4

            // Loads each version with its items and snapshots; _legacyFactorItems is filled during
            // this call.
            LoadVersions(p);
            // Copies into a new list, so the model's list does not change when this repository's
            // field is cleared by a later Load.
            p.LegacyFactorItems = new List<LegacyFactorItem>(_legacyFactorItems);
            // LaborGradeRepair.Apply runs once all versions and items are in the model, and its
            // result is stored as LaborGradeFixItems.
            p.LaborGradeFixItems = LaborGradeRepair.Apply(p, LaborPricingCatalog.Instance);
            LoadConsultingFees(p);
            LoadYearlyEscalations(p);
            LoadOtherCostItems(p);
            LoadCompensationItems(p);
            LoadEquipmentItems(p);
            // May leave the model's own G_TB defaults in place; MapGTbFieldsToModel decides based
            // on which stored values are set.
            MapGTbFieldsToModel(pe, p); // v10.3: đọc các cột G_TB từ DB vào model
            MapRateBasedToModel(pe, p);
            LoadEquipmentCostDetails(p);     // v8.4: licensing & training breakdown
            MapDetailEstimateFlagsToModel(pe, p);
            MapRegulationFieldsToModel(pe, p);
            // EquipmentCost is assigned last, straight from the stored column, after every other
            // loading step.
            p.EquipmentCost = pe.EquipmentCost;

            // The stored active version Id is matched against the loaded versions. If it no longer
            // matches, the first version is used, which is the one with the earliest CreatedAt
            // because LoadVersions orders that way. With a stored Id but no versions at all,
            // FirstOrDefault yields null.
            if (!string.IsNullOrEmpty(pe.ActiveVersionId))
                p.ActiveVersion = p.Versions.FirstOrDefault(v => v.Id == pe.ActiveVersionId) ?? p.Versions.FirstOrDefault();
            else if (p.Versions.Count > 0)
                p.ActiveVersion = p.Versions.First();

            // Each collection on the returned model was filled from its own query or default
            // source during this call.
            return p;
        }

        /// <summary>
        /// Lists projects newest-updated first. The anonymous projection limits the query to two
        /// columns, and the tuples are built after ToList because C# expression trees cannot
        /// contain tuple literals.
        /// </summary>
        public IEnumerable<(string Id, string Name)> ListProjects() =>
            _ctx.Projects.AsNoTracking().OrderByDescending(p => p.UpdatedAt).Select(p => new { p.Id, p.Name }).ToList()
                .Select(x => (x.Id, x.Name));

        /// <summary>
        /// Versions are appended in CreatedAt order, which is the order Load relies on when it
        /// falls back to the first version.
        /// </summary>
        private void LoadVersions(EstimateProject p)
        {
            foreach (var dbV in _ctx.Versions.AsNoTracking().Where(v => v.ProjectId == p.Id).OrderBy(v => v.CreatedAt).ToList())
            {
                // Stage falls back to EstimateStage.ThietKeKyThuat when the stored text matches no
                // member.
                var v = new EstimateVersion
                {
                    Id = dbV.Id, ProjectId = dbV.ProjectId, ParentVersionId = dbV.ParentVersionId,
                    RootVersionId = dbV.RootVersionId, VersionName = dbV.VersionName,
                    Stage = Enum.TryParse<EstimateStage>(dbV.Stage, out var s) ? s : EstimateStage.ThietKeKyThuat,
                    PricingDate = dbV.PricingDate, CreatedAt = dbV.CreatedAt,
                    IsLocked = dbV.IsLocked, ApprovedBy = dbV.ApprovedBy, ApprovedAt = dbV.ApprovedAt, Notes = dbV.Notes
                };
                // Items are fully built before the version is added to the project.
                LoadItems(v);
                p.Versions.Add(v);
            }
        }

        /// <summary>
        /// Builds a version's items in OrderIndex order. Snapshots for all of the version's items
        /// are fetched in one query and grouped by ItemId, which avoids one query per item.
        /// </summary>
        private void LoadItems(EstimateVersion v)
        {
            var dbItems = _ctx.Items.AsNoTracking().Where(i => i.VersionId == v.Id).OrderBy(i => i.OrderIndex).ToList();
            var itemIds = dbItems.Select(i => i.Id).ToList();

            // Contains over the Id list becomes an SQL IN filter, and grouping happens in memory
            // after ToList. Items with no snapshots simply have no key in the dictionary.
            var dbSnapsByItem = _ctx.ResourceSnapshots.AsNoTracking()
                .Where(r => itemIds.Contains(r.ItemId))
                .ToList().GroupBy(r => r.ItemId).ToDictionary(g => g.Key, g => g.ToList());

            foreach (var dbI in dbItems)
            {
                var item = new EstimateItem
                {
                    Id = dbI.Id, WbsCode = dbI.WbsCode, NormCode = dbI.NormCode,
                    Name = dbI.Name, Unit = dbI.Unit, Quantity = dbI.Quantity,
                    QuantitySource = dbI.QuantitySource, PricingDate = dbI.PricingDate,
                    LinkedTaskId = dbI.LinkedTaskId, Notes = dbI.Notes
                };
                // A row is treated as single-factor only when all three per-group columns are
                // null; if any one has a value, the row goes to the else branch.
                if (!dbI.MaterialFactor.HasValue && !dbI.LaborFactor.HasValue && !dbI.MachineFactor.HasValue)
                {
                    // Legacy v4.4: scalar cũ một hệ số cho cả vật liệu, nhân công, máy thi công.
                    // Chuyển thẳng sang map ba nhóm; không để phép nhân làm sai nhân công/máy.
                    double legacy = dbI.RegionFactor * dbI.AdjustmentFactor;
                    // The old columns are multiplied into one factor that is applied to all three
                    // groups. Example: RegionFactor 1.2 × AdjustmentFactor 0.9 = 1.08 for
                    // material, labor and machine. A NaN, infinite or negative product, such as
                    // -0.5, becomes 1.0.
                    if (double.IsNaN(legacy) || double.IsInfinity(legacy) || legacy < 0) legacy = 1.0;
                    // The 1e-9 tolerance keeps values that differ from 1 only by floating-point
                    // rounding from being flagged for review.
                    bool legacyNeedsReview = Math.Abs(legacy - 1.0) > 1e-9;
                    item.LoadFactors(legacy, legacy, legacy, dbI.FactorNote, legacyNeedsReview);
                    // Each entry records the version name, norm code, item name and factor, so the
                    // same item in two versions yields two distinguishable entries.
                    if (legacyNeedsReview)
                        _legacyFactorItems.Add(new LegacyFactorItem(
                            v.VersionName, dbI.NormCode, dbI.Name, legacy));
                }
                else
                {
                    // Each null per-group column defaults to 1.0 on its own, and FactorReview is
                    // taken as stored. Example: Material 1.1, Labor null and Machine 0.95 load as
                    // 1.1, 1.0 and 0.95.
                    item.LoadFactors(dbI.MaterialFactor ?? 1.0, dbI.LaborFactor ?? 1.0,
                        dbI.MachineFactor ?? 1.0, dbI.FactorNote, dbI.FactorReview);
                }
                // A null or malformed LinkedIfcIdsJson throws inside the try and is swallowed, and
                // a JSON null literal deserialises to null and is skipped; in both cases the item
                // keeps its initial LinkedIfcIds.
                try
                {
                    var ids = JsonSerializer.Deserialize<List<string>>(dbI.LinkedIfcIdsJson);
                    if (ids != null) item.LinkedIfcIds = ids;
                }
                catch { }

                // An item with no snapshot rows keeps an empty Resources list.
                if (dbSnapsByItem.TryGetValue(dbI.Id, out var snaps))
                {
                    foreach (var s in snaps)
                    {
                        // Type falls back to ResourceType.Material when the stored text matches no
                        // member.
                        item.Resources.Add(new ResourceSnapshot
                        {
                            Type = Enum.TryParse<ResourceType>(s.Type, out var rt) ? rt : ResourceType.Material,
                            ResourceId = s.ResourceId, Name = s.Name, Unit = s.Unit,
                            OriginalConsumption = s.OriginalConsumption, Consumption = s.Consumption,
                            UnitPriceSnapshot = s.UnitPriceSnapshot, PriceEntryId = s.PriceEntryId,
                            SourceDocument = s.SourceDocument, LaborGrade = s.LaborGrade,
                            IsAdded = s.IsAdded, MixDesignCode = s.MixDesignCode,
                            IsPercentOfGroup = s.IsPercentOfGroup, GroupPercent = s.GroupPercent,
                            AliasId = s.AliasId,                       // v3.8.0
                            PriceSourceLocation = s.PriceSourceLocation, // v3.8.4
                            PriceTooltip = s.PriceTooltip              // v3.8.4
                        });
                    }
                }
                // v4.3/4.4: item có nhóm %NC/%MTC phải tính theo hệ số của CHÍNH nhóm đó trước
                // khi tạo/sửa/hủy hoặc xuất báo cáo. Tuyệt đối không dùng một AF chung cho mọi nhóm.
                EstimateService.RecomputeGroupPercentsStatic(item);
                // Called after factors, resources and the group-percent recompute are in place, so
                // the cost cache is cleared only once all of the item's inputs are complete.
                item.InvalidateCostCache();
                // Items are appended in the OrderIndex order of the query.
                v.Items.Add(item);
            }
        }

        /// <summary>
        /// Builds the consulting fee list. With no stored rows, the registry defaults are used as
        /// they are. Otherwise stored rows are read in Code order, their codes are translated by
        /// MapLegacyCode and duplicates are dropped, and each DefaultFees code not found is then
        /// appended as an inactive item, so that path covers every DefaultFees code.
        /// </summary>
        private void LoadConsultingFees(EstimateProject p)
        {
            var dbFees = _ctx.ConsultingFees.AsNoTracking().Where(c => c.ProjectId == p.Id).OrderBy(c => c.Code).ToList();

            if (dbFees.Count == 0)
            {
                // The defaults exist only in the model until the next Save writes them.
                foreach (var f in ConsultingFeeRegistry.CreateDefault()) p.ConsultingFees.Add(f);
                return;
            }

            // The comparison ignores case, so codes that differ only in letter case count as the
            // same fee.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var entity in dbFees)
            {
                var newCode = ConsultingFeeRegistry.MapLegacyCode(entity.Code);
                // Rows whose code maps to null are dropped. When two stored codes map to the same
                // new code, only the one that comes first in Code order is kept.
                if (newCode == null || !seen.Add(newCode)) continue;

                // Method falls back to PercentRate when the stored text is empty or matches no
                // member, ignoring case.
                var method = Enum.TryParse<ConsultingFeeMethod>(entity.Method, ignoreCase: true, out var m) ? m : ConsultingFeeMethod.PercentRate;
                // A miss returns the default tuple, whose Code is null; the next two lines use
                // that to fall back to the stored name and category.
                var defined = ConsultingFeeRegistry.DefaultFees.Find(d =>
                    string.Equals(d.Code, newCode, StringComparison.OrdinalIgnoreCase));
                // For codes the registry knows, its name and category replace the stored ones, so
                // registry wording is what the model shows.
                var canonicalName = defined.Code != null ? defined.Name     : entity.Name;
                var canonicalCat  = defined.Code != null ? defined.Category : entity.Category;

                // Migration: fix stale BaseFeeCode for TV.19 saved as "TV.08+TV.09"
                var migratedBaseFee = entity.BaseFeeCode ?? "";
                // Only a TV.19 fee whose base names both TV.08 and TV.09 is rewritten. Example:
                // "TV.08+TV.09" becomes "TV.07+TV.08", while a base of "TV.08" alone is kept as
                // stored.
                if (string.Equals(newCode, "TV.19", StringComparison.OrdinalIgnoreCase) &&
                    migratedBaseFee.Contains("TV.08", StringComparison.OrdinalIgnoreCase) &&
                    migratedBaseFee.Contains("TV.09", StringComparison.OrdinalIgnoreCase))
                {
                    migratedBaseFee = "TV.07+TV.08";
                }

                // A stored VatRate below zero reads as 0.10, while zero is kept. SubItems starts
                // empty and is filled below.
                var item = new ConsultingFeeItem
                {
                    Code = newCode, Name = canonicalName, Category = canonicalCat, Method = method,
                    BaseFeeCode = migratedBaseFee,
                    BasisValue = entity.BasisValue, Rate = entity.Rate,
                    AdjustmentFactor = entity.AdjustmentFactor, IsActive = entity.IsActive,
                    ManualOverride = entity.ManualOverride, Notes = entity.Notes,
                    ShowSubItemsInReport = entity.ShowSubItemsInReport,     // v2.1
                    VatRate = entity.VatRate < 0 ? 0.10 : entity.VatRate,  // v2.1
                };

                // Null, whitespace-only and "[]" values skip parsing. Malformed JSON is caught and
                // ignored, which leaves the fee with no sub-items.
                if (!string.IsNullOrWhiteSpace(entity.SubItemsJson) && entity.SubItemsJson != "[]")
                {
                    try
                    {
                        var subs = JsonSerializer.Deserialize<List<ConsultingSubItem>>(entity.SubItemsJson);
                        if (subs != null) foreach (var s in subs) item.SubItems.Add(s);
                    }
                    catch { }
                }
                p.ConsultingFees.Add(item);
            }

            // Codes missing from storage are appended after the stored fees, in registry order,
            // all with IsActive false, so adding a registry entry never changes which fees are
            // active.
            foreach (var (newCode, defaultName, defaultCat, _) in ConsultingFeeRegistry.DefaultFees)
            {
                if (seen.Contains(newCode)) continue;

                var item = new ConsultingFeeItem
                {
                    Code = newCode, Name = defaultName, Category = defaultCat, IsActive = false,
                    Notes = "★ Đầu mục mới bổ sung theo TT12/2021 v2. Bật IsActive khi nghiệp vụ thực sự cần."
                };
                // The method is chosen in three tiers: TV.19 gets a fixed method, base and rate;
                // registry sub-estimate codes get SubEstimate; every other code gets PercentRate.
                if (string.Equals(newCode, "TV.19", StringComparison.OrdinalIgnoreCase))
                {
                    // TV.19 = 12% × (TV.07 + TV.08) — PercentOfOtherFee, NOT sub-estimate
                    item.Method       = ConsultingFeeMethod.PercentOfOtherFee;
                    item.BaseFeeCode  = "TV.07+TV.08";
                    item.Rate         = 0.12;
                }
                else if (ConsultingFeeRegistry.IsSubEstimate(newCode))
                {
                    item.Method = ConsultingFeeMethod.SubEstimate;
                }
                else
                {
                    item.Method = ConsultingFeeMethod.PercentRate;
                }
                p.ConsultingFees.Add(item);
            }
        }

        /// <summary>
        /// Rows are ordered by Year, so the model's list is chronological whatever order the rows
        /// were saved in.
        /// </summary>
        private void LoadYearlyEscalations(EstimateProject p)
        {
            foreach (var y in _ctx.YearlyEscalations.AsNoTracking().Where(y => y.ProjectId == p.Id).OrderBy(y => y.Year).ToList())
            {
                p.YearlyEscalations.Add(new YearlyEscalation
                {
                    Year = y.Year, CapitalDisbursement = y.CapitalDisbursement,
                    EscalationRate = y.EscalationRate, Source = y.Source, IsForecasted = y.IsForecasted
                });
            }
        }

        // ===================================================================
        // v2.1.4 — Equipment Sub-Items (study-level)
        // ===================================================================

        private void SaveEquipmentItems(EstimateProject p)
        {
            // Replaces all equipment rows. An item with an empty Id gets a fresh GUID for its row;
            // the GUID is written only to the entity, not back to m.Id.
            var existing = _ctx.EquipmentItems.Where(x => x.ProjectId == p.Id).ToList();
            _ctx.EquipmentItems.RemoveRange(existing);
            // OrderIndex is the list position, and every equipment loader orders by it.
            int order = 0;
            foreach (var m in p.EquipmentItems)
            {
                var entity = new EquipmentSubItemEntity
                {
                    Id               = string.IsNullOrEmpty(m.Id) ? Guid.NewGuid().ToString() : m.Id,
                    ProjectId        = p.Id,
                    OrderIndex       = order++,
                    Category         = m.Category.ToString(),
                    Code             = m.Code,
                    Name             = m.Name,
                    Unit             = m.Unit,
                    Specification    = m.Specification,
                    Manufacturer     = m.Manufacturer,
                    CountryOfOrigin  = m.CountryOfOrigin,
                    ModelCode        = m.ModelCode,
                    Quantity         = m.Quantity,
                    UnitPrice        = m.UnitPrice,
                    LaborUnitPrice   = m.LaborUnitPrice,
                    PriceSource      = m.PriceSource,
                    Notes            = m.Notes,
                };
                // Copies the price breakdown columns through the same helper that
                // SaveEquipmentSubItemsV24 uses.
                MapPriceBreakdownToEntity(m, entity);
                _ctx.EquipmentItems.Add(entity);
            }
        }

        /// <summary>
        /// Reads equipment rows in OrderIndex order. Category is parsed case-sensitively and falls
        /// back to EquipmentCategory.Other, and a row with an empty Id gets a new GUID in the
        /// model.
        /// </summary>
        private void LoadEquipmentItems(EstimateProject p)
        {
            var entities = _ctx.EquipmentItems
                .AsNoTracking()
                .Where(x => x.ProjectId == p.Id)
                .OrderBy(x => x.OrderIndex)
                .ToList();

            foreach (var entity in entities)
            {
                var cat = Enum.TryParse<EquipmentCategory>(entity.Category, out var c) ? c : EquipmentCategory.Other;
                var model = new EquipmentSubItem
                {
                    Id              = string.IsNullOrEmpty(entity.Id) ? Guid.NewGuid().ToString() : entity.Id,
                    Category        = cat,
                    Code            = entity.Code,
                    Name            = entity.Name,
                    Unit            = entity.Unit,
                    Specification   = entity.Specification,
                    Manufacturer    = entity.Manufacturer,
                    CountryOfOrigin = entity.CountryOfOrigin,
                    ModelCode       = entity.ModelCode,
                    Quantity        = entity.Quantity,
                    UnitPrice       = entity.UnitPrice,
                    LaborUnitPrice  = entity.LaborUnitPrice,
                    PriceSource     = entity.PriceSource,
                    Notes           = entity.Notes,
                };
                // Restores the breakdown fields after the main fields are set.
                MapPriceBreakdownToModel(entity, model);
                p.EquipmentItems.Add(model);
            }
        }

        /// <summary>
        /// Stages a replace-all of the project's equipment rows without calling SaveChanges or
        /// opening a transaction; the caller has to save the context. A null project returns
        /// silently. Null text fields are stored as empty strings, and m.Id is used exactly as
        /// given.
        /// </summary>
        public void SaveEquipmentSubItems(EstimateProject p)
        {
            if (p == null) return;
            var existing = _ctx.EquipmentItems.Where(i => i.ProjectId == p.Id).ToList();
            _ctx.EquipmentItems.RemoveRange(existing);
            int order = 0;
            foreach (var m in p.EquipmentItems)
            {
                _ctx.EquipmentItems.Add(new EquipmentSubItemEntity
                {
                    Id               = m.Id,
                    ProjectId        = p.Id,
                    OrderIndex       = order++,
                    Category         = m.Category.ToString(),
                    Code             = m.Code ?? string.Empty,
                    Name             = m.Name ?? string.Empty,
                    Unit             = m.Unit ?? string.Empty,
                    Specification    = m.Specification ?? string.Empty,
                    Manufacturer     = m.Manufacturer ?? string.Empty,
                    CountryOfOrigin  = m.CountryOfOrigin ?? string.Empty,
                    ModelCode        = m.ModelCode ?? string.Empty,
                    Quantity         = m.Quantity,
                    UnitPrice        = m.UnitPrice,
                    LaborUnitPrice   = m.LaborUnitPrice,
                    PriceSource      = m.PriceSource ?? string.Empty,
                    Notes            = m.Notes ?? string.Empty,
                });
            }
        }

        /// <summary>
        /// Appends to p.EquipmentItems without clearing it first, so loading into a project that
        /// already holds items duplicates them. Category is parsed ignoring case and falls back to
        /// default(EquipmentCategory), and null text columns become empty strings.
        /// </summary>
        public void LoadEquipmentSubItems(EstimateProject p)
        {
            if (p == null) return;
            var entities = _ctx.EquipmentItems
                .AsNoTracking()
                .Where(i => i.ProjectId == p.Id)
                .OrderBy(i => i.OrderIndex)
                .ToList();

            foreach (var entity in entities)
            {
                var cat = Enum.TryParse<EquipmentCategory>(entity.Category, true, out var c) ? c : default;
                p.EquipmentItems.Add(new EquipmentSubItem
                {
                    Id              = entity.Id,
                    Category        = cat,
                    Code            = entity.Code ?? string.Empty,
                    Name            = entity.Name ?? string.Empty,
                    Unit            = entity.Unit ?? string.Empty,
                    Specification   = entity.Specification ?? string.Empty,
                    Manufacturer    = entity.Manufacturer ?? string.Empty,
                    CountryOfOrigin = entity.CountryOfOrigin ?? string.Empty,
                    ModelCode       = entity.ModelCode ?? string.Empty,
                    Quantity        = entity.Quantity,
                    UnitPrice       = entity.UnitPrice,
                    LaborUnitPrice  = entity.LaborUnitPrice,
                    PriceSource     = entity.PriceSource ?? string.Empty,
                    Notes           = entity.Notes ?? string.Empty,
                });
            }
        }

        /// <summary>
        /// Only stages the removals; the rows disappear at the caller's next SaveChanges.
        /// </summary>
        public void DeleteEquipmentSubItems(string projectId)
        {
            var existing = _ctx.EquipmentItems.Where(i => i.ProjectId == projectId).ToList();
            _ctx.EquipmentItems.RemoveRange(existing);
        }

        /// <summary>
        /// Writes the same columns as SaveEquipmentSubItems and also copies the price breakdown
        /// through MapPriceBreakdownToEntity; it also needs a later SaveChanges from the caller.
        /// </summary>
        public void SaveEquipmentSubItemsV24(EstimateProject p)
        {
            if (p == null) return;
            var existing = _ctx.EquipmentItems.Where(i => i.ProjectId == p.Id).ToList();
            _ctx.EquipmentItems.RemoveRange(existing);
            int order = 0;
            foreach (var m in p.EquipmentItems)
            {
                var entity = new EquipmentSubItemEntity
                {
                    Id               = m.Id,
                    ProjectId        = p.Id,
                    OrderIndex       = order++,
                    Category         = m.Category.ToString(),
                    Code             = m.Code ?? string.Empty,
                    Name             = m.Name ?? string.Empty,
                    Unit             = m.Unit ?? string.Empty,
                    Specification    = m.Specification ?? string.Empty,
                    Manufacturer     = m.Manufacturer ?? string.Empty,
                    CountryOfOrigin  = m.CountryOfOrigin ?? string.Empty,
                    ModelCode        = m.ModelCode ?? string.Empty,
                    Quantity         = m.Quantity,
                    UnitPrice        = m.UnitPrice,
                    LaborUnitPrice   = m.LaborUnitPrice,
                    PriceSource      = m.PriceSource ?? string.Empty,
                    Notes            = m.Notes ?? string.Empty,
                };
                MapPriceBreakdownToEntity(m, entity);
                _ctx.EquipmentItems.Add(entity);
            }
        }

        /// <summary>
        /// Same reading rules as LoadEquipmentSubItems, including appending without clearing, and
        /// also restores the price breakdown fields.
        /// </summary>
        public void LoadEquipmentSubItemsV24(EstimateProject p)
        {
            if (p == null) return;
            var entities = _ctx.EquipmentItems
                .AsNoTracking()
                .Where(i => i.ProjectId == p.Id)
                .OrderBy(i => i.OrderIndex)
                .ToList();

            foreach (var entity in entities)
            {
                var cat = Enum.TryParse<EquipmentCategory>(entity.Category, true, out var c) ? c : default;
                var model = new EquipmentSubItem
                {
                    Id              = entity.Id,
                    Category        = cat,
                    Code            = entity.Code ?? string.Empty,
                    Name            = entity.Name ?? string.Empty,
                    Unit            = entity.Unit ?? string.Empty,
                    Specification   = entity.Specification ?? string.Empty,
                    Manufacturer    = entity.Manufacturer ?? string.Empty,
                    CountryOfOrigin = entity.CountryOfOrigin ?? string.Empty,
                    ModelCode       = entity.ModelCode ?? string.Empty,
                    Quantity        = entity.Quantity,
                    UnitPrice       = entity.UnitPrice,
                    LaborUnitPrice  = entity.LaborUnitPrice,
                    PriceSource     = entity.PriceSource ?? string.Empty,
                    Notes           = entity.Notes ?? string.Empty,
                };
                MapPriceBreakdownToModel(entity, model);
                p.EquipmentItems.Add(model);
            }
        }

        /// <summary>
        /// Copies the eight breakdown fields; MapPriceBreakdownToModel copies the same eight back,
        /// so any field added here must be added there too.
        /// </summary>
        private static void MapPriceBreakdownToEntity(EquipmentSubItem m, EquipmentSubItemEntity e)
        {
            e.UsePriceBreakdown      = m.UsePriceBreakdown;
            e.BasePrice              = m.BasePrice;
            e.ImportDutyRate         = m.ImportDutyRate;
            e.VatRate                = m.VatRate;
            e.InlandTransportPerUnit = m.InlandTransportPerUnit;
            e.StoragePerUnit         = m.StoragePerUnit;
            e.PreservationPerUnit    = m.PreservationPerUnit;
            e.OtherImportFeePerUnit  = m.OtherImportFeePerUnit;
        }

        /// <summary>
        /// Mirror of MapPriceBreakdownToEntity; values are copied as stored, with no defaulting.
        /// </summary>
        private static void MapPriceBreakdownToModel(EquipmentSubItemEntity e, EquipmentSubItem m)
        {
            m.BasePrice              = e.BasePrice;
            m.ImportDutyRate         = e.ImportDutyRate;
            m.VatRate                = e.VatRate;
            m.InlandTransportPerUnit = e.InlandTransportPerUnit;
            m.StoragePerUnit         = e.StoragePerUnit;
            m.PreservationPerUnit    = e.PreservationPerUnit;
            m.OtherImportFeePerUnit  = e.OtherImportFeePerUnit;
            m.UsePriceBreakdown      = e.UsePriceBreakdown;
        }

        // ===================================================================
        // v8.4 — Licensing & training cost breakdown
        // ===================================================================

        private void SaveEquipmentCostDetails(EstimateProject p)
        {
            // Stores licensing and training lines in one table, told apart by Kind "Licensing" or
            // "Training", and replaces every stored row of the project on each save.
            var existing = _ctx.EquipmentCostDetailItems.Where(x => x.ProjectId == p.Id).ToList();
            _ctx.EquipmentCostDetailItems.RemoveRange(existing);
            int order = 0;
            foreach (var d in p.LicensingDetailItems)
            {
                _ctx.EquipmentCostDetailItems.Add(new EquipmentCostDetailItemEntity
                {
                    Id         = string.IsNullOrEmpty(d.Id) ? Guid.NewGuid().ToString() : d.Id,
                    ProjectId  = p.Id,
                    Kind       = "Licensing",
                    OrderIndex = order++,
                    Name       = d.Name,
                    Unit       = d.Unit,
                    Quantity   = d.Quantity,
                    UnitPrice  = d.UnitPrice,
                    Notes      = d.Notes,
                });
            }
            // OrderIndex restarts at 0 for training rows, so the two kinds share index values.
            // Example: licensing L0, L1 and training T0 are stored as 0, 1 and 0; loading orders
            // them 0, 0, 1 and then splits by Kind into L0, L1 and T0, so each list keeps its own
            // order.
            order = 0;
            foreach (var d in p.TrainingDetailItems)
            {
                _ctx.EquipmentCostDetailItems.Add(new EquipmentCostDetailItemEntity
                {
                    Id         = string.IsNullOrEmpty(d.Id) ? Guid.NewGuid().ToString() : d.Id,
                    ProjectId  = p.Id,
                    Kind       = "Training",
                    OrderIndex = order++,
                    Name       = d.Name,
                    Unit       = d.Unit,
                    Quantity   = d.Quantity,
                    UnitPrice  = d.UnitPrice,
                    Notes      = d.Notes,
                });
            }
        }

        /// <summary>
        /// Reads all detail rows in OrderIndex order and splits them by Kind. Any Kind other than
        /// "Licensing", compared ignoring case, goes to TrainingDetailItems. Rows are appended to
        /// the existing lists, and an empty Id gets a new GUID.
        /// </summary>
        private void LoadEquipmentCostDetails(EstimateProject p)
        {
            var entities = _ctx.EquipmentCostDetailItems
                .AsNoTracking()
                .Where(x => x.ProjectId == p.Id)
                .OrderBy(x => x.OrderIndex)
                .ToList();

            foreach (var entity in entities)
            {
                var item = new EquipmentCostDetailItem
                {
                    Id        = string.IsNullOrEmpty(entity.Id) ? Guid.NewGuid().ToString() : entity.Id,
                    Name      = entity.Name,
                    Unit      = entity.Unit,
                    Quantity  = entity.Quantity,
                    UnitPrice = entity.UnitPrice,
                    Notes     = entity.Notes,
                };
                if (string.Equals(entity.Kind, "Licensing", StringComparison.OrdinalIgnoreCase))
                    p.LicensingDetailItems.Add(item);
                else
                    p.TrainingDetailItems.Add(item);
            }
        }

        /// <summary>
        /// The two flags round-trip unchanged on both the insert and update paths.
        /// </summary>
        private static void MapDetailEstimateFlagsToEntity(EstimateProject p, EstimateProjectEntity e)
        {
            e.UseDetailedLicensing = p.UseDetailedLicensing;
            e.UseDetailedTraining  = p.UseDetailedTraining;
        }

        private static void MapDetailEstimateFlagsToModel(EstimateProjectEntity e, EstimateProject p)
        {
            p.UseDetailedLicensing = e.UseDetailedLicensing;
            p.UseDetailedTraining  = e.UseDetailedTraining;
        }

        // ===================================================================
        // v10.3 — G_TB fields
        // ===================================================================

        private static void MapGTbFieldsToEntity(EstimateProject p, EstimateProjectEntity e)
        {
            // Called on both the insert and update paths; the three override columns are nullable,
            // so a missing override is stored as null.
            e.EquipmentMgmtRate              = p.EquipmentMgmtRate;
            e.EquipmentMgmtCostOverride      = p.EquipmentMgmtCostOverride;
            e.EquipmentLicensingCost         = p.EquipmentLicensingCost;
            e.EquipmentTrainingCost          = p.EquipmentTrainingCost;
            e.EquipmentTestRunRate           = p.EquipmentTestRunRate;
            e.EquipmentTestRunCostOverride   = p.EquipmentTestRunCostOverride;
            e.EquipmentTransportRate         = p.EquipmentTransportRate;
            e.EquipmentTransportCostOverride = p.EquipmentTransportCostOverride;
            e.EquipmentMiscCost              = p.EquipmentMiscCost;
        }

        /// <summary>
        /// When all three overrides are null and all five checked amounts or rates are zero or
        /// below, the method returns and the model keeps its own defaults. Once any one of them is
        /// set, for example EquipmentMiscCost 5,000, all nine fields are copied, zeros included.
        /// </summary>
        private static void MapGTbFieldsToModel(EstimateProjectEntity e, EstimateProject p)
        {
            // Keep model defaults when nothing has been stored yet.
            bool hasStoredValues = e.EquipmentMgmtCostOverride.HasValue
                || e.EquipmentTestRunCostOverride.HasValue
                || e.EquipmentTransportCostOverride.HasValue
                || e.EquipmentLicensingCost > 0
                || e.EquipmentTrainingCost > 0
                || e.EquipmentMiscCost > 0
                || e.EquipmentMgmtRate > 0
                || e.EquipmentTestRunRate > 0;
            if (!hasStoredValues) return;

            p.EquipmentMgmtRate              = e.EquipmentMgmtRate;
            p.EquipmentMgmtCostOverride      = e.EquipmentMgmtCostOverride;
            p.EquipmentLicensingCost         = e.EquipmentLicensingCost;
            p.EquipmentTrainingCost          = e.EquipmentTrainingCost;
            p.EquipmentTestRunRate           = e.EquipmentTestRunRate;
            p.EquipmentTestRunCostOverride   = e.EquipmentTestRunCostOverride;
            p.EquipmentTransportRate         = e.EquipmentTransportRate;
            p.EquipmentTransportCostOverride = e.EquipmentTransportCostOverride;
            p.EquipmentMiscCost              = e.EquipmentMiscCost;
        }

        /// <summary>
        /// The cost method is stored as the enum member name, and a null capacity unit or rate
        /// source is stored as an empty string.
        /// </summary>
        private static void MapRateBasedToEntity(EstimateProject p, EstimateProjectEntity e)
        {
            e.EquipmentCostMethod       = p.EquipmentCostMethod.ToString();
            e.EquipmentCapacity         = p.EquipmentCapacity;
            e.EquipmentCapacityUnit     = p.EquipmentCapacityUnit ?? string.Empty;
            e.EquipmentRateNorm         = p.EquipmentRateNorm;
            e.EquipmentRateAdjustFactor = p.EquipmentRateAdjustFactor;
            e.EquipmentRateExtraCost    = p.EquipmentRateExtraCost;
            e.EquipmentRateSource       = p.EquipmentRateSource ?? string.Empty;
        }

        /// <summary>
        /// A stored adjust factor of zero or below reads as 1.0, for example 0 becomes 1.0 while
        /// 0.85 is kept. The method is parsed ignoring case and falls back to
        /// default(EquipmentCostMethod).
        /// </summary>
        private static void MapRateBasedToModel(EstimateProjectEntity e, EstimateProject p)
        {
            p.EquipmentCapacity         = e.EquipmentCapacity;
            p.EquipmentCapacityUnit     = e.EquipmentCapacityUnit ?? string.Empty;
            p.EquipmentRateNorm         = e.EquipmentRateNorm;
            p.EquipmentRateAdjustFactor = e.EquipmentRateAdjustFactor <= 0 ? 1.0 : e.EquipmentRateAdjustFactor;
            p.EquipmentRateExtraCost    = e.EquipmentRateExtraCost;
            p.EquipmentRateSource       = e.EquipmentRateSource ?? string.Empty;
            p.EquipmentCostMethod       = Enum.TryParse<EquipmentCostMethod>(e.EquipmentCostMethod, true, out var method) ? method : default;
        }

        // ===================================================================
        // Chi phí khác (v10.2.3): G, Khác sub-items — lưu xuống DB
        // Build 10.2.3: nếu PC47 migration chưa chạy (bảng không tồn tại),
        // tạo fallback "OC.LEGACY" từ giá trị DirectCost hiện có để dữ liệu
        // không bị mất khi app cũ mở study mới.
        // ===================================================================

        private void SaveOtherCostItems(EstimateProject p)
        {
            // Xóa toàn bộ dữ liệu cũ của project này
            var old = _ctx.OtherCostItems.Where(o => o.ProjectId == p.Id).ToList();
            // Parent and sub-item rows are both replaced, with sub-items removed together with
            // their parents. The flush here also writes everything staged by the earlier Save
            // steps, inside the open transaction.
            if (old.Count > 0)
            {
                var oldParentIds = old.Select(o => o.Id).ToList();
                var oldSubs = _ctx.OtherCostSubItems
                    .Where(s => oldParentIds.Contains(s.OtherCostItemId)).ToList();
                _ctx.OtherCostSubItems.RemoveRange(oldSubs);
                _ctx.OtherCostItems.RemoveRange(old);
                _ctx.SaveChanges(); // flush deletes BEFORE adding new items (PK conflict guard)
            }

            // Lưu mới: gán A.1=0, A.2=1, A.3=2... theo thứ tự List hiện tại
            int sortOrder = 0;
            // Pairs each model with its new entity, so its sub-items can be linked once the entity
            // has a database-generated Id.
            var toSaveSubs = new List<(OtherCostItem model, OtherCostItemEntity entity)>();
            foreach (var m in p.OtherCostItems)
            {
                // Method is stored as its integer value and LoadOtherCostItems casts it back, so
                // the numbering of the enum members must stay stable. SortOrder is the list
                // position.
                var entity = new OtherCostItemEntity
                {
                    ProjectId       = p.Id, Code = m.Code, Name = m.Name,
                    Category        = m.Category,
                    Method          = (int)m.Method,
                    BasisType       = m.BasisType,
                    BasisValue      = m.BasisValue,
                    Rate            = m.Rate,
                    DirectAmount    = m.DirectAmount,
                    VatRate         = m.VatRate,
                    IsActive        = m.IsActive,
                    ManualOverride  = m.ManualOverride,
                    IsRateLocked    = m.IsRateLocked,
                    InsuranceConfigJson = m.InsuranceConfigJson,
                    Notes           = m.Notes,
                    SortOrder       = sortOrder++,
                };
                _ctx.OtherCostItems.Add(entity);
                toSaveSubs.Add((m, entity));
            }
            // Cần flush trước để lấy entity.Id (auto-increment)
            if (toSaveSubs.Count > 0) _ctx.SaveChanges();

            // Sub-item SortOrder restarts at 0 for each parent. These rows are only staged; the
            // final SaveChanges in Save writes them.
            foreach (var (model, entity) in toSaveSubs)
            {
                int s = 0;
                foreach (var sub in model.SubItems)
                {
                    _ctx.OtherCostSubItems.Add(new OtherCostSubItemEntity
                    {
                        OtherCostItemId = entity.Id,
                        WorkName        = sub.WorkName,
                        Unit            = sub.Unit,
                        Quantity        = sub.Quantity,
                        UnitPrice       = sub.UnitPrice,
                        Notes           = sub.Notes,
                        SortOrder       = s++,
                    });
                }
            }
        }

        // Kept in its own method so that reading the app's shared master DB (a WPF Application
        // member) is only resolved when the catalogue fallback below runs.
        private static MasterDbContext? SharedMaster() => App.SharedMasterDb;

        /// <summary>
        /// With no stored rows, the model gets either one OC.LEGACY Direct item carrying
        /// p.OtherCosts (when it is above zero) or the default items, taken from the master
        /// catalogue when one is available and from the hardcoded registry otherwise. Seeded items
        /// exist only in the model until the next Save. Example: OtherCosts 12,000,000 gives one
        /// active item with DirectAmount 12,000,000 and VatRate 0.
        /// </summary>
        private void LoadOtherCostItems(EstimateProject p)
        {
            var dbItems = _ctx.OtherCostItems
                .AsNoTracking()
                .Where(o => o.ProjectId == p.Id)
                .OrderBy(o => o.SortOrder)
                .ToList();

            if (dbItems.Count == 0)
            {
                // Migration fallback: nếu chưa có item nào, seed từ Registry + DirectCost legacy
                if (p.OtherCosts > 0)
                {
                    // DB migration chưa chạy → tạo item đại diện từ giá trị v1
                    p.OtherCostItems.Add(new OtherCostItem
                    {
                        Code         = "OC.LEGACY",
                        Name         = "Chi phí khác (di trú từ schema v1)",
                        Category     = "Khác",
                        Method       = OtherCostMethod.Direct,
                        DirectAmount = p.OtherCosts,
                        VatRate      = 0.0,
                        IsActive     = true,
                        Notes        = "Tự động tạo khi nâng cấp G_K v1 → v2"
                    });
                }
                else
                {
                    // Load from DB catalog nếu có SharedMasterDb, fallback về hardcoded
                    List<OtherCostItem> defaults;
                    // Any exception on the catalogue path, including one from SeedIfEmpty, falls
                    // back to the hardcoded defaults, so a catalogue failure does not stop the
                    // project from loading.
                    try
                    {
                        var master = SharedMaster();
                        if (master != null)
                        {
                            var svc = new OtherCostFeeService(master);
                            // SeedIfEmpty runs on the shared master context before GetDefinitions
                            // reads from it.
                            svc.SeedIfEmpty();
                            defaults = OtherCostRegistry.CreateDefaultFrom(svc.GetDefinitions());
                        }
                        else
                        {
                            defaults = OtherCostRegistry.CreateDefault();
                        }
                    }
                    catch
                    {
                        defaults = OtherCostRegistry.CreateDefault();
                    }
                    foreach (var item in defaults) p.OtherCostItems.Add(item);
                }
                return;
            }

            // Tải sub-items
            var parentIds = dbItems.Select(o => o.Id).ToList();
            // Loads every sub-item of the project's items in one query ordered by SortOrder, and
            // filters per parent below, so each parent's list keeps its saved order.
            var allSubs = _ctx.OtherCostSubItems
                .AsNoTracking()
                .Where(s => parentIds.Contains(s.OtherCostItemId))
                .OrderBy(s => s.SortOrder)
                .ToList();

            foreach (var dbItem in dbItems)
            {
                // The row Id is used only to match sub-items and is not copied onto the item.
                var item = new OtherCostItem
                {
                    Code         = dbItem.Code,        Name        = dbItem.Name,
                    Category     = dbItem.Category,    Method      = (OtherCostMethod)dbItem.Method,
                    BasisType    = dbItem.BasisType,   BasisValue  = dbItem.BasisValue,
                    Rate         = dbItem.Rate,        DirectAmount = dbItem.DirectAmount,
                    VatRate      = dbItem.VatRate,     IsActive    = dbItem.IsActive,
                    ManualOverride = dbItem.ManualOverride,
                    IsRateLocked = dbItem.IsRateLocked || dbItem.Method == 0, // migration: PercentRate (0) → luôn locked
                    InsuranceConfigJson = dbItem.InsuranceConfigJson,
                    Notes        = dbItem.Notes,
                };
                // Filtering the full list once per parent keeps the query count at two, whatever
                // the number of items.
                foreach (var sub in allSubs.Where(s => s.OtherCostItemId == dbItem.Id))
                    item.SubItems.Add(new OtherCostSubItem
                    {
                        WorkName  = sub.WorkName, Unit = sub.Unit,
                        Quantity  = sub.Quantity, UnitPrice = sub.UnitPrice, Notes = sub.Notes
                    });
                p.OtherCostItems.Add(item);
            }
        }

        // ===================================================================
        // Bồi thường, GPMB (v10.2.3): G_BT sub-items — lưu xuống DB
        // Fallback: tạo item legacy "BT.LEGACY" từ CompensationCost nếu cần
        // ===================================================================

        private void SaveCompensationItems(EstimateProject p)
        {
            // Xóa dữ liệu cũ
            var old = _ctx.CompensationItems.Where(o => o.ProjectId == p.Id).ToList();
            // Replaces all compensation rows. They are flat; the hierarchy is kept through
            // IsParent and ParentCode codes rather than generated ids, so no second flush is
            // needed to link them.
            if (old.Count > 0)
            {
                _ctx.CompensationItems.RemoveRange(old);
                _ctx.SaveChanges(); // flush deletes before inserting new items
            }

            // SortOrder is the list position, and LoadCompensationItems orders by it.
            int sortOrder = 0;
            foreach (var m in p.CompensationItems)
            {
                _ctx.CompensationItems.Add(new CompensationItemEntity
                {
                    ProjectId   = p.Id,
                    Code        = m.Code,
                    Name        = m.Name,
                    Category    = m.Category,
                    Unit        = m.Unit,
                    Quantity    = m.Quantity,
                    UnitPrice   = m.UnitPrice,
                    IsParent    = m.IsParent,
                    ParentCode  = m.ParentCode,
                    IsActive    = m.IsActive,
                    Notes       = m.Notes,
                    SortOrder   = sortOrder++,
                });
            }
        }

        /// <summary>
        /// Loads rows in SortOrder. With no stored rows, the model gets a single BT.LEGACY item
        /// only when CompensationCost is above zero, and an empty list otherwise. Example:
        /// CompensationCost 2,500,000 gives Quantity 1 × UnitPrice 2,500,000. That fallback returns
        /// before any rollup is computed.
        /// </summary>
        private void LoadCompensationItems(EstimateProject p)
        {
            var dbItems = _ctx.CompensationItems
                .AsNoTracking()
                .Where(o => o.ProjectId == p.Id)
                .OrderBy(o => o.SortOrder)
                .ToList();

            if (dbItems.Count == 0)
            {
                // Migration fallback: nếu có CompensationCost v1 → tạo item legacy
                if (p.CompensationCost > 0)
                {
                    double totalLegacy = p.CompensationCost;
                    p.CompensationItems.Add(new CompensationItem
                    {
                        Code      = "BT.LEGACY",
                        Name      = "Bồi thường, GPMB (di trú từ schema v1)",
                        Category  = "Khác",
                        Unit      = "khoản",
                        Quantity  = 1,
                        UnitPrice = totalLegacy,
                        IsActive  = true,
                        Notes     = "Tự động tạo khi nâng cấp G_BT v1 → v2"
                    });
                }
                // V4.4 (Tier 1): không còn fallback CreateDefault() — bảng CompensationItems
                // chỉ lưu các đầu mục PERSISTED thủ công + OVERRIDE cho auto-rule.
                // ComputeAllAutoItems() bổ sung đầu mục tự sinh ở WbsService/EstimateService.
                return;
            }

            // Load từ DB
            foreach (var dbItem in dbItems)
            {
                p.CompensationItems.Add(new CompensationItem
                {
                    Code      = dbItem.Code,
                    Name      = dbItem.Name,
                    Category  = dbItem.Category,
                    Unit      = dbItem.Unit,
                    Quantity  = dbItem.Quantity,
                    UnitPrice = dbItem.UnitPrice,
                    IsParent   = dbItem.IsParent,
                    ParentCode = dbItem.ParentCode,
                    IsActive  = dbItem.IsActive,
                    Notes     = dbItem.Notes,
                });
            }
            // Rollups are computed once, after every item is in the list, so a parent can see all
            // children that name its code in ParentCode.
            p.RecomputeCompensationRollups();
        }

        /// <summary>Xóa toàn bộ một project khỏi SQLite, gồm versions, items, fees, schedule.</summary>
        public void DeleteProject(string projectId)
        {
            // Deletes one project's rows child-first in a single transaction: snapshots, items,
            // versions, consulting fees, escalations, other-cost sub-items and items, compensation
            // items and then the project row. An unknown Id raises no error; the method just
            // commits whatever matched.
            using var tx = _ctx.Database.BeginTransaction();
            try
            {
                var versions = _ctx.Versions.Where(v => v.ProjectId == projectId).ToList();
                var versionIds = versions.Select(v => v.Id).ToList();

                // Contains over the Id lists becomes an SQL IN filter, and an empty list matches
                // no rows.
                var items = _ctx.Items.Where(i => versionIds.Contains(i.VersionId)).ToList();
                var itemIds = items.Select(i => i.Id).ToList();

                var snaps = _ctx.ResourceSnapshots.Where(r => itemIds.Contains(r.ItemId)).ToList();
                _ctx.ResourceSnapshots.RemoveRange(snaps);
                _ctx.Items.RemoveRange(items);
                _ctx.Versions.RemoveRange(versions);
                _ctx.ConsultingFees.RemoveRange(_ctx.ConsultingFees.Where(c => c.ProjectId == projectId));
                _ctx.YearlyEscalations.RemoveRange(_ctx.YearlyEscalations.Where(y => y.ProjectId == projectId));

                // v2.1: Xóa OtherCostItems và CompensationItems của project
                var ocItems = _ctx.OtherCostItems.Where(o => o.ProjectId == projectId).ToList();
                var ocParentIds = ocItems.Select(o => o.Id).ToList();
                // Skips the sub-item query entirely when the project has no other-cost items.
                if (ocParentIds.Count > 0)
                    _ctx.OtherCostSubItems.RemoveRange(
                        _ctx.OtherCostSubItems.Where(s => ocParentIds.Contains(s.OtherCostItemId)));
                _ctx.OtherCostItems.RemoveRange(ocItems);
                _ctx.CompensationItems.RemoveRange(
                    _ctx.CompensationItems.Where(c => c.ProjectId == projectId));

                var project = _ctx.Projects.FirstOrDefault(p => p.Id == projectId);
                if (project != null) _ctx.Projects.Remove(project);

                // One SaveChanges writes all the deletes, and a failure is rolled back and
                // rethrown in the same way as in Save.
                _ctx.SaveChanges();
                tx.Commit();
            }
            catch
            {
                tx.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Null regulation codes and a null sub-case key are stored as empty strings, so this path
        /// never writes null into those columns.
        /// </summary>
        private static void MapRegulationFieldsToEntity(EstimateProject p, EstimateProjectEntity e)
        {
            e.ConsultingRegulationCode = p.ConsultingRegulationCode ?? "";
            e.ProjectMgmtRegulationCode = p.ProjectMgmtRegulationCode ?? "";
            e.EquipmentDefaultVatRate = p.EquipmentDefaultVatRate;
            e.ProjectMgmtAutoHeavyEquipmentFactor = p.ProjectMgmtAutoHeavyEquipmentFactor;
            e.ProjectMgmtApplyBim = p.ProjectMgmtApplyBim;
            e.ProjectMgmtBimUpliftRate = p.ProjectMgmtBimUpliftRate;
            e.OtherCostRegulationCode = p.OtherCostRegulationCode ?? "";
            e.GeneralCostRegulationCode = p.GeneralCostRegulationCode ?? "";
            // v10.0: text keys (authoritative). GeneralCostBasis is the legacy decoder.
            e.GeneralCostBasis            = p.GeneralCostBasisKey;     // nghị định_* | BT_*
            e.GeneralCostSubCase        = p.GeneralCostSubCaseKey ?? "";   // A | B | ""
            e.DirectCostMethod            = p.DirectCostMethodKey;     // MarketPrice | AppliedRegulation
            e.MaterialPriceDiff           = p.MaterialPriceDiff;       // K.TT01/2026 II.2.1
            e.LaborPriceDiff              = p.LaborPriceDiff;
            e.MachinePriceDiff            = p.MachinePriceDiff;
            e.UndefinedWorkRate           = p.UndefinedWorkRate;
            e.MachineShiftRegulationCode = p.MachineShiftRegulationCode ?? "";
            e.ContingencyRegulationCode = p.ContingencyRegulationCode ?? "";
            e.ProjectMgmtHiredConsultant = p.ProjectMgmtHiredConsultant;
            e.ProjectMgmtVatRate = p.ProjectMgmtVatRate;
            e.GeneralCostLookupBasisOverride = p.GeneralCostLookupBasisOverride;
            e.GeneralCostRegionalFactor = p.GeneralCostRegionalFactor;
            e.IsLinearConstruction = p.IsLinearConstruction;  // v5.9
        }

        /// <summary>
        /// Reads the regulation fields, substituting defaults for empty or out-of-range values; the
        /// individual cases are noted on their lines.
        /// </summary>
        private static void MapRegulationFieldsToModel(EstimateProjectEntity e, EstimateProject p)
        {
            p.ConsultingRegulationCode = e.ConsultingRegulationCode ?? "";
            p.ProjectMgmtRegulationCode = e.ProjectMgmtRegulationCode ?? "";
            // A stored value of zero or below reads as 0.10, so a VAT rate saved as 0 comes back
            // as 0.10.
            p.EquipmentDefaultVatRate = e.EquipmentDefaultVatRate <= 0 ? 0.10 : e.EquipmentDefaultVatRate;
            p.ProjectMgmtAutoHeavyEquipmentFactor = e.ProjectMgmtAutoHeavyEquipmentFactor;
            p.ProjectMgmtApplyBim = e.ProjectMgmtApplyBim;
            p.ProjectMgmtBimUpliftRate = e.ProjectMgmtBimUpliftRate;
            p.OtherCostRegulationCode = e.OtherCostRegulationCode ?? "";
            p.GeneralCostRegulationCode = e.GeneralCostRegulationCode ?? "";
            // v10.0: text keys are authoritative; legacy key column fills empty text key.
            p.GeneralCostBasisKey         = string.IsNullOrEmpty(e.GeneralCostBasis) ? "TotalDirect" : e.GeneralCostBasis;
            p.GeneralCostSubCaseKey     = e.GeneralCostSubCase ?? "";
            // An empty stored method reads as "MarketPrice", just as an empty basis key reads as
            // "TotalDirect" on the line above.
            p.DirectCostMethodKey         = string.IsNullOrEmpty(e.DirectCostMethod) ? "MarketPrice" : e.DirectCostMethod;
            p.MaterialPriceDiff           = e.MaterialPriceDiff;
            p.LaborPriceDiff              = e.LaborPriceDiff;
            p.MachinePriceDiff            = e.MachinePriceDiff;
            p.UndefinedWorkRate           = e.UndefinedWorkRate;
            p.MachineShiftRegulationCode = e.MachineShiftRegulationCode ?? "";
            p.ContingencyRegulationCode = e.ContingencyRegulationCode ?? "";
            p.ProjectMgmtHiredConsultant = e.ProjectMgmtHiredConsultant;
            // Only a negative stored rate becomes 0.10; a rate of zero is kept, unlike
            // EquipmentDefaultVatRate.
            p.ProjectMgmtVatRate = e.ProjectMgmtVatRate < 0 ? 0.10 : e.ProjectMgmtVatRate;
            p.GeneralCostLookupBasisOverride = e.GeneralCostLookupBasisOverride;
            // A factor of zero or below reads as 1.0; for example, 0 becomes 1.0 while 1.05 is
            // kept.
            p.GeneralCostRegionalFactor = e.GeneralCostRegionalFactor > 0 ? e.GeneralCostRegionalFactor : 1.0;
            p.IsLinearConstruction = e.IsLinearConstruction;  // v5.9
        }

        // ===================================================================
        // Bước 4.3: persist the work-level alias choices.
        // ===================================================================
        private static void MapAliasSupplierChoicesToEntity(EstimateProject p, EstimateProjectEntity e)
            => e.AliasSupplierChoicesJson = AliasSupplierChoice.Serialize(p.AliasSupplierChoices);

        /// <summary>
        /// The choices are stored as one JSON column produced by AliasSupplierChoice.Serialize, and
        /// parsing it back is left to the model's own loader.
        /// </summary>
        private static void MapAliasSupplierChoicesToModel(EstimateProjectEntity e, EstimateProject p)
            => p.LoadAliasSupplierChoicesFromJson(e.AliasSupplierChoicesJson);

        // ===================================================================
        // v3.8.3: Persist/restore announced VL/NC/MTC prices.
        // ===================================================================
        private static void MapAnnouncedPricesToEntity(EstimateProject p, EstimateProjectEntity e)
            => e.AnnouncedPricesJson = p.SerializeAnnouncedPrices();

        /// <summary>
        /// Announced prices round-trip through one JSON column, written by
        /// p.SerializeAnnouncedPrices and read back by p.LoadAnnouncedPricesFromJson.
        /// </summary>
        private static void MapAnnouncedPricesToModel(EstimateProjectEntity e, EstimateProject p)
            => p.LoadAnnouncedPricesFromJson(e.AnnouncedPricesJson);

        /// <summary>
        /// Bindings are stored as one JSON column produced by ResourcePriceBinding.Serialize.
        /// </summary>
        private static void MapResourceBindingsToEntity(EstimateProject p, EstimateProjectEntity e)
            => e.ResourceBindingsJson = ResourcePriceBinding.Serialize(p.ResourceBindings);

        /// <summary>
        /// The bindings column is handed to the model's own JSON loader, and this runs before the
        /// versions are loaded.
        /// </summary>
        private static void MapResourceBindingsToModel(EstimateProjectEntity e, EstimateProject p)
            => p.LoadBindingsFromJson(e.ResourceBindingsJson);

        private static void MapBidFieldsToEntity(EstimateProject p, EstimateProjectEntity e)
        {
            // Both values are stored exactly as the model holds them; the PDF settings are already
            // JSON text.
            e.BidCoefficient = p.BidCoefficient;
            e.PdfExportSettingsJson = p.PdfExportSettingsJson;
        }

        private static void MapBidFieldsToModel(EstimateProjectEntity e, EstimateProject p)
        {
            // A bid coefficient of zero or below reads as 1.0; for example, 0 becomes 1.0 while
            // 0.95 is kept.
            p.BidCoefficient = e.BidCoefficient <= 0 ? 1.0 : e.BidCoefficient;
            p.PdfExportSettingsJson = e.PdfExportSettingsJson;
        }
    }
}
