using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace GalvoFen.Models;

/// <summary>
/// A single estimate line (công tác). Contains computed cost fields,
/// all resource details (materials, labor, machine), and IFC link references.
/// </summary>
public class EstimateItem : INotifyPropertyChanged
{
    /// <summary>
    /// The Id is the first 8 hex characters of a fresh GUID, so it is short but not guaranteed
    /// unique.
    /// </summary>
    private string _id = Guid.NewGuid().ToString("N")[..8];
    private string _wbsCode = "";
    private string _normCode = "";
    private string _name = "";
    private string _unit = "";
    private double _quantity;
    private string _quantitySource = "Manual";
    private DateTime _pricingDate = DateTime.Today;

    public ObservableCollection<ResourceSnapshot> Resources { get; set; } = new();

    // Factors: snapshot from the source Dự toán document (or legacy single K)
    private double _materialFactor = 1.0;
    private double _laborFactor = 1.0;
    private double _machineFactor = 1.0;
    private string _factorNote = "";

    public List<string> LinkedIfcIds { get; set; } = new();

    private string _notes = "";

    public string Id { get => _id; set { _id = value; OnPropertyChanged(); } }
    public string WbsCode { get => _wbsCode; set { _wbsCode = value; OnPropertyChanged(); } }
    public string NormCode
    {
        get => _normCode;
        set
        {
            // Assigning the same code is ignored, so re-binding an unchanged value never marks the
            // row as manually edited.
            if (_normCode == value) return;
            _normCode = value;
            TryMarkManualEdit();
            OnPropertyChanged();
        }
    }
    public string Name { get => _name; set { _name = value; OnPropertyChanged(); } }
    public string Unit { get => _unit; set { _unit = value; OnPropertyChanged(); } }
    public double Quantity
    {
        get => _quantity;
        set
        {
            // Changes smaller than 0.0001 are ignored and raise no notifications. A negative value
            // becomes 0 below, but only after passing this check against the old value.
            if (Math.Abs(_quantity - value) < 0.0001) return;
            _quantity = Math.Max(0, value);
            // The cache must be invalidated before the cost notifications below. Otherwise
            // observers reading MaterialCost and the rest in their handlers would get the totals
            // for the old quantity.
            InvalidateCostCache();
            // This runs after the value is stored and before PropertyChanged. It is a no-op inside
            // a sync refresh or on rows without a SourceScheduleId.
            TryMarkManualEdit();   // Bước 5: a Quantity set by a user flips IsManuallyEdited on linked rows
            OnPropertyChanged();
            OnPropertyChanged(nameof(MaterialCost));
            OnPropertyChanged(nameof(LaborCost));
            OnPropertyChanged(nameof(MachineCost));
            OnPropertyChanged(nameof(DirectCost));
            NotifyAdjustedChanged();
        }
    }

    public string QuantitySource { get => _quantitySource; set { _quantitySource = value; OnPropertyChanged(); } }
    public DateTime PricingDate { get => _pricingDate; set { _pricingDate = value; OnPropertyChanged(); } }

    // ─── Factors ─────────────────────────────────────────────────────────────

    public double MaterialFactor
    {
        get => _materialFactor;
        set => SetFactor(ref _materialFactor, value);
    }

    public double LaborFactor
    {
        get => _laborFactor;
        set => SetFactor(ref _laborFactor, value);
    }

    public double MachineFactor
    {
        get => _machineFactor;
        set => SetFactor(ref _machineFactor, value);
    }

    public string FactorNote
    {
        get => _factorNote;
        set
        {
            // Null is normalised to "" before the comparison, so setting null on an empty note
            // does nothing.
            if (value == null) value = "";
            if (_factorNote == value) return;
            _factorNote = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(FactorTooltip));
            // A user actually looking at / editing the factor acknowledges it — clear the review flag.
            if (!_isLoadingFactors) FactorNeedsReview = false;
        }
    }

    /// <summary>
    /// True when the source document is a legacy v1.x estimate that had a single K factor.
    /// Migrated into all three scalars identically; the UI should nudge the user to review per-category.
    /// </summary>
    public bool FactorNeedsReview
    {
        get => _factorNeedsReview;
        set
        {
            if (_factorNeedsReview == value) return;
            _factorNeedsReview = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(FactorTooltip));
        }
    }

    /// <summary>
    /// Loads all factors in one shot without triggering per-property side effects (e.g. FactorNeedsReview reset).
    /// Use this from the importer instead of assigning the three scalars individually.
    /// </summary>
    public void LoadFactors(double material, double labor, double machine, string note, bool needsReview)
    {
        // The flag keeps the setters called below from clearing FactorNeedsReview. It is reset in
        // finally, so a throwing handler cannot leave later user edits unable to clear the flag.
        _isLoadingFactors = true;
        try
        {
            MaterialFactor = material;
            LaborFactor = labor;
            MachineFactor = machine;
            FactorNote = note ?? "";
        }
        finally
        {
            _isLoadingFactors = false;
        }
        // The review flag is assigned only after loading ends, so the caller's value wins over
        // anything the setters did along the way.
        FactorNeedsReview = needsReview;
    }

    private bool _factorNeedsReview;
    private bool _isLoadingFactors;

    private void SetFactor(ref double field, double value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        // NaN and infinite values are dropped silently, leaving the old factor in place. Negative
        // values are clamped to 0.
        if (double.IsNaN(value) || double.IsInfinity(value)) return;
        value = Math.Max(0, value);
        // A change under 1e-9 counts as no change: nothing is raised and the review flag stays as
        // it is.
        if (Math.Abs(field - value) < 1e-9) return;
        field = value;
        OnPropertyChanged(name);
        OnPropertyChanged(nameof(HasFactor));
        OnPropertyChanged(nameof(FactorTooltip));
        NotifyAdjustedChanged();
        // A user editing a factor confirms its value; if this was a loaded legacy row, clear the flag.
        if (!_isLoadingFactors) FactorNeedsReview = false;
    }

    public double FactorFor(ResourceType type) => type switch
    {
        ResourceType.Material => _materialFactor,
        ResourceType.Labor => _laborFactor,
        ResourceType.Machine => _machineFactor,
        _ => 1.0
    };

    /// <summary>
    /// A factor counts as set when it differs from 1.0 by more than 1e-9. A factor of 0 therefore
    /// also counts as set.
    /// </summary>
    public bool HasFactor => Math.Abs(_materialFactor - 1.0) > 1e-9
                          || Math.Abs(_laborFactor - 1.0) > 1e-9
                          || Math.Abs(_machineFactor - 1.0) > 1e-9;

    public string FactorTooltip
    {
        get
        {
            var tt = "Hệ số điều chỉnh theo thuyết minh định mức, nhân vào chi phí của thành phần tương ứng.";
            if (!string.IsNullOrWhiteSpace(_factorNote)) tt += $"\nCăn cứ: {_factorNote.Trim()}";
            if (_factorNeedsReview)
                tt += "\n⚠ Hệ số chung của bản cũ (nhân cả VL, NC, MTC). Nên xem lại: thường chỉ điều chỉnh nhân công hoặc máy.";
            return tt;
        }
    }

    // Cost fields — computed from the resource consumptions and unit prices, before factors.
    // Inputs that change them call InvalidateCostCache() so these getters recompute only when
    // an input changed.
    private bool _cacheValid;
    private double _cachedMaterial;
    private double _cachedLabor;
    private double _cachedMachine;

    private void EnsureCache()
    {
        // The three cached totals hold the pre-factor costs. Factors are applied only in the
        // Adjusted getters, so a factor change needs no cache invalidation.
        if (_cacheValid) return;
        double baseMaterial = 0, baseLabor = 0, baseMachine = 0;
        double pctMat = 0, pctLab = 0, pctMac = 0;
        foreach (var r in Resources)
        {
            // Percent rows have no consumption × price of their own. They only collect their
            // GroupPercent fraction for their type, so they never feed the base they are a percent
            // of.
            if (r.IsPercentOfGroup)
            {
                switch (r.Type)
                {
                    case ResourceType.Material: pctMat += r.GroupPercent; break;
                    case ResourceType.Labor:    pctLab += r.GroupPercent; break;
                    case ResourceType.Machine:  pctMac += r.GroupPercent; break;
                }
                continue;
            }
            // Only non-percent rows reach this point. A row whose Type is not Material, Labor or
            // Machine is priced here but added to no bucket.
            double cost = r.Consumption * r.UnitPriceSnapshot;
            switch (r.Type)
            {
                case ResourceType.Material: baseMaterial += cost; break;
                case ResourceType.Labor:    baseLabor    += cost; break;
                case ResourceType.Machine:  baseMachine  += cost; break;
            }
        }
        // Percent-of-group rows add their fraction on top of the absolute base of the same type,
        // then the result scales by quantity. With a material base of 200,000, a 0.0256 percent
        // row and Quantity 3, the cost is 200,000 × 1.0256 × 3 = 615,360.
        _cachedMaterial = (baseMaterial * (1.0 + pctMat)) * _quantity;
        _cachedLabor    = (baseLabor    * (1.0 + pctLab)) * _quantity;
        _cachedMachine  = (baseMachine  * (1.0 + pctMac)) * _quantity;
        _cacheValid = true;
    }

    /// <summary>Signal that any input feeding the cost cache changed.
    /// Call this BEFORE firing PropertyChanged("MaterialCost")/etc so observers
    /// see a coherent state.</summary>
    public void InvalidateCostCache() => _cacheValid = false;

    /// <summary>
    /// The empty private setters do nothing. Writes through them never change the cached totals.
    /// </summary>
    public double MaterialCost { get { EnsureCache(); return _cachedMaterial; } private set { } }
    public double LaborCost    { get { EnsureCache(); return _cachedLabor;    } private set { } }
    public double MachineCost  { get { EnsureCache(); return _cachedMachine;  } private set { } }
    public double DirectCost   { get { EnsureCache(); return _cachedMaterial + _cachedLabor + _cachedMachine; } private set { } }

    // ─── Adjusted costs (after factors) — used by the UI grid ────────────────
    public double AdjustedMaterialCost { get { EnsureCache(); return _cachedMaterial * _materialFactor; } }
    public double AdjustedLaborCost    { get { EnsureCache(); return _cachedLabor    * _laborFactor; } }
    public double AdjustedMachineCost  { get { EnsureCache(); return _cachedMachine  * _machineFactor; } }
    public double AdjustedCostFor(ResourceType type) => type switch
    {
        ResourceType.Material => AdjustedMaterialCost,
        ResourceType.Labor    => AdjustedLaborCost,
        ResourceType.Machine  => AdjustedMachineCost,
        _ => 0
    };
    public double AdjustedDirectCost => AdjustedMaterialCost + AdjustedLaborCost + AdjustedMachineCost;
    /// <summary>Unit price shown in the items grid: Σ per-unit resource amount × its type's factor.</summary>
    public double UnitPrice => Resources.Sum(r => r.Amount * FactorFor(r.Type));

    private void NotifyAdjustedChanged()
    {
        OnPropertyChanged(nameof(AdjustedMaterialCost));
        OnPropertyChanged(nameof(AdjustedLaborCost));
        OnPropertyChanged(nameof(AdjustedMachineCost));
        OnPropertyChanged(nameof(AdjustedDirectCost));
        OnPropertyChanged(nameof(UnitPrice));
    }

    // ─── Bước 5: IFC ↔ Dev link ──────────────────────────────────────────────
    /// <summary>Link to the construction task this row was created from — null for items with no BIM mapping (Overhead/Profit/rows appended by the user directly).</summary>
    public string? LinkedTaskId { get; set; }
    public string? SourceScheduleId { get; set; }
    /// <summary>
    /// Refresh group key. Phase mode: a phase Id (set by Create from Phase). Category mode:
    /// stored as "CATEGORY:" + the ElementCategory.ToString() value (e.g. "CATEGORY:Wall") — the
    /// prefix keeps phase-keyed and category-keyed rows unambiguous after a mode switch and prevents
    /// a category name from colliding with any GUID phase Id. Null on rows created before Bước 5
    /// and whose CreateFromPhase call did not pass groupKey.
    /// </summary>
    public string? SourceGroupKey { get; set; }

    /// <summary>True once the user has manually edited Quantity, NormCode, or added/removed
    /// a Resource via AddResourceHandler/RemoveResourceHandler. Refresh skips rows where this
    /// is true so BIM updates never overwrite deliberate calc edits.</summary>
    private bool _isManuallyEdited;
    public bool IsManuallyEdited
    {
        get => _isManuallyEdited;
        set { _isManuallyEdited = value; OnPropertyChanged(); }
    }

    /// <summary>Refresh sets this true only for the duration of the call — refresh writes NormCode and
    /// Quantity on freshly-built rows, which would otherwise trip <see cref="TryMarkManualEdit"/>
    /// and make every refreshed row read as a manual edit.</summary>
    [JsonIgnore]
    public bool IsSyncContext { get => _isSyncContext; set => _isSyncContext = value; }
    /// <summary>
    /// JsonIgnore keeps the sync flag out of persisted data, so a row saved in the middle of a
    /// refresh does not load back in sync mode.
    /// </summary>
    [JsonIgnore] private bool _isSyncContext;

    private void TryMarkManualEdit()
    {
        // The sync context is checked first. Refresh writes must never flag a row, whatever else
        // is true.
        if (_isSyncContext) return;
        // Only BIM / category-linked rows can be sync-refreshed; manual rows always
        // carry IsManuallyEdited=false (the flag is meaningless for them).
        if (string.IsNullOrEmpty(SourceScheduleId)) return;
        // The flag only ever turns on here. Clearing it happens only through the IsManuallyEdited
        // setter.
        if (_isManuallyEdited) return;
        IsManuallyEdited = true;
    }

    public string Notes { get => _notes; set { _notes = value; OnPropertyChanged(); } }

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set { _isSelected = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Force-refresh every computed property after bulk resource mutations (e.g., the
    /// Find&amp;Replace dialog rewriting UnitPriceSnapshot on many resources at once). Group rows
    /// recompute their bases (sum of base-type Amounts) and then refresh cost cache + PropertyChanged.
    /// </summary>
    public void NotifyComputedChanged()
    {
        // Group bases must be recomputed before the cache is invalidated and the notifications
        // fire. Otherwise percent resources would report Amounts against stale bases while the
        // costs were being re-read.
        RefreshGroupBases();
        InvalidateCostCache();
        OnPropertyChanged(nameof(NormCode));
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(Unit));
        OnPropertyChanged(nameof(MaterialCost));
        OnPropertyChanged(nameof(LaborCost));
        OnPropertyChanged(nameof(MachineCost));
        OnPropertyChanged(nameof(DirectCost));
        NotifyAdjustedChanged();
    }

    /// <summary>
    /// If any resource uses group-percent mode, recompute the base (amount of all base-typed resources)
    /// so the percent resources reflect the current state. No-op if no group rows exist.
    /// </summary>
    private void RefreshGroupBases()
    {
        // With no resources, or no percent rows, the existing GroupBaseAmount values are left
        // untouched.
        if (Resources == null || Resources.Count == 0) return;
        double base_mat = 0, base_lab = 0, base_mac = 0;
        bool anyGroup = false;
        foreach (var r in Resources)
        {
            if (r.IsPercentOfGroup) { anyGroup = true; continue; }
            switch (r.Type)
            {
                // This sums Amount rather than consumption × price. For non-percent rows the two
                // are the same, so the base matches what EnsureCache sums for that type.
                case ResourceType.Material: base_mat += r.Amount; break;
                case ResourceType.Labor:    base_lab += r.Amount; break;
                case ResourceType.Machine:  base_mac += r.Amount; break;
            }
        }
        if (!anyGroup) return;
        foreach (var r in Resources)
        {
            if (!r.IsPercentOfGroup) continue;
            // Every percent row of a type gets the same base, namely the sum over non-percent rows
            // only. Percent rows never compound on each other.
            r.GroupBaseAmount = r.Type switch
            {
                ResourceType.Material => base_mat,
                ResourceType.Labor    => base_lab,
                ResourceType.Machine  => base_mac,
                _ => 0
            };
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>
/// A copy of the resource details at the time the estimate was created.
/// Editable per-estimate — the original TT06 or other reference price book is not modified.
/// </summary>
public class ResourceSnapshot : INotifyPropertyChanged
{
    private double _consumption;
    private double _originalConsumption;
    private double _unitPriceSnapshot;
    private bool _isPercentOfGroup;
    private double _groupPercent;
    private double _groupBaseAmount;
    private bool _isAdded;
    private bool _isModified;

    public string ResourceId { get; set; } = "";           // Catalog reference (e.g., "001", "NC1284", "MK1")
    public string Name { get; set; } = "";
    public string Unit { get; set; } = "";
    public string SourceDocument { get; set; } = "";
    public string PriceSourceLocation { get; set; } = "";
    public string AliasId { get; set; } = "";
    public string LaborGrade { get; set; } = "";
    public ResourceType Type { get; set; }

    /// <summary>
    /// In standard rows, per-unit consumption (absolute, e.g., 24 bricks/100m²).
    /// In group-percent rows (<see cref="IsPercentOfGroup"/>), the percentage expressed as 0–100 (editable percent).
    /// </summary>
    public double Consumption
    {
        get => _consumption;
        set
        {
            if (Math.Abs(_consumption - value) < 1e-9) return;
            _consumption = value;
            // Keep GroupPercent in sync when the user edits the percent cell.
            if (_isPercentOfGroup) GroupPercent = value / 100.0;
            OnPropertyChanged();
            OnPropertyChanged(nameof(Amount));
            RecomputeIsModified();
        }
    }

    /// <summary>
    /// Snapshot of the original consumption at the time this row was loaded.
    /// Used by the per-row reset button to restore a modified value back to defaults.
    /// <see cref="IsModified"/> stays false for added rows.
    /// </summary>
    public double OriginalConsumption
    {
        get => _originalConsumption;
        set
        {
            if (Math.Abs(_originalConsumption - value) < 1e-9) return;
            _originalConsumption = value;
            OnPropertyChanged();
            RecomputeIsModified();
        }
    }

    private void RecomputeIsModified()
    {
        // Rows the user added have no baseline to differ from, so they never show as modified.
        if (_isAdded) { IsModified = false; return; }
        IsModified = Math.Abs(_consumption - _originalConsumption) > 1e-9;
    }

    public double UnitPriceSnapshot
    {
        get => _unitPriceSnapshot;
        set
        {
            if (Math.Abs(_unitPriceSnapshot - value) < 1e-9) return;
            _unitPriceSnapshot = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(Amount));
            OnPropertyChanged(nameof(UnitPriceDisplay));
        }
    }
    public long PriceEntryId { get; set; }

    // ─── Bước 6: Mix Design traceability ─────────────────────────────────────
    private string _mixDesignCode = "";
    /// <summary>MK1/MK2/MK3 — non-empty only on concrete/mortar rows whose
    /// <see cref="UnitPriceSnapshot"/> was derived from a Mix Design cost breakdown.</summary>
    public string MixDesignCode
    {
        get => _mixDesignCode;
        set { _mixDesignCode = value ?? ""; OnPropertyChanged(); OnPropertyChanged(nameof(IsFromMixDesign)); }
    }
    public bool IsFromMixDesign => !string.IsNullOrEmpty(_mixDesignCode);

    /// <summary>Thông số kỹ thuật của mã VL này, tra từ bảng
    /// <c>VCodeTechnicalSpecStore</c> — chỉ hiển thị, không tính toán hay suy diễn thông số.</summary>
    public string TechnicalTooltip => Services.Seeds.VCodeTechnicalSpecStore.Instance.GetSpec(ResourceId);

    /// <summary>Pre-computed price-source tooltip text — set by the loader so every view
    /// reads the same string. Empty when this row has no resolvable price source.</summary>
    public string PriceTooltip
    {
        get => _priceTooltip;
        set
        {
            var v = value ?? "";
            if (_priceTooltip == v) return;
            _priceTooltip = v;
            OnPropertyChanged();
        }
    }
    private string _priceTooltip = "";

    /// <summary>
    /// When true, Amount is computed as <see cref="GroupPercent"/> × <see cref="GroupBaseAmount"/>
    /// instead of Consumption × UnitPriceSnapshot. Used for MTC / NC.C resources that are defined
    /// in the source workbook as a % of the group total rather than an absolute consumption.
    /// </summary>
    public bool IsPercentOfGroup
    {
        get => _isPercentOfGroup;
        set
        {
            if (_isPercentOfGroup == value) return;
            _isPercentOfGroup = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(Amount));
        }
    }

    /// <summary>
    /// Fraction of <see cref="GroupBaseAmount"/> to charge (e.g., 2.56% of VL base = 0.0256).
    /// </summary>
    public double GroupPercent
    {
        get => _groupPercent;
        set
        {
            // The tolerance is tighter here because GroupPercent is a fraction; 1e-12 still tells
            // apart percents that differ in the tenth decimal place.
            if (Math.Abs(_groupPercent - value) < 1e-12) return;
            _groupPercent = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(Amount));
        }
    }

    /// <summary>
    /// Sum of the amounts of the base resources of the same type, recomputed
    /// by <see cref="EstimateItem.NotifyComputedChanged"/> whenever base resources change.
    /// </summary>
    public double GroupBaseAmount
    {
        get => _groupBaseAmount;
        set
        {
            // A base amount in currency units ignores changes under 1e-6. This avoids notification
            // churn when RefreshGroupBases reassigns nearly equal sums.
            if (Math.Abs(_groupBaseAmount - value) < 1e-6) return;
            _groupBaseAmount = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(Amount));
            OnPropertyChanged(nameof(UnitPriceDisplay));
        }
    }

    // Display fields computed from the snapshot
    /// <summary>
    /// For normal resources: the unit price snapshot.
    /// For group-percent resources: the current group base (so the grid shows what the % resolves against).
    /// </summary>
    public double UnitPriceDisplay => _isPercentOfGroup ? _groupBaseAmount : UnitPriceSnapshot;

    /// <summary>
    /// True when this resource exists only for the instance (user-added via "+ Thêm")
    /// and was not present in the unmodified original snapshot for this task.
    /// </summary>
    public bool IsAdded
    {
        get => _isAdded;
        set
        {
            if (_isAdded == value) return;
            _isAdded = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(StatusIcon));
            OnPropertyChanged(nameof(StatusTooltip));
            OnPropertyChanged(nameof(CanReset));
            OnPropertyChanged(nameof(CanRemove));
            // Toggling IsAdded re-derives IsModified. Marking a row as added clears the modified
            // state, and unmarking it restores the comparison with OriginalConsumption.
            RecomputeIsModified();
        }
    }

    /// <summary>True when <see cref="Consumption"/> diverges from <see cref="OriginalConsumption"/>.</summary>
    public bool IsModified
    {
        get => _isModified;
        set
        {
            if (_isModified == value) return;
            _isModified = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(StatusIcon));
            OnPropertyChanged(nameof(StatusTooltip));
            OnPropertyChanged(nameof(CanReset));
        }
    }

    public string StatusIcon => _isAdded ? "➕" : (_isModified ? "✏" : "");
    public string StatusTooltip => _isAdded ? "Thêm thủ công (không có trong định mức gốc)"
                                  : _isModified ? $"Đã sửa hao phí. Gốc: {_originalConsumption:N4}"
                                  : "Theo định mức gốc";

    public bool CanReset => _isModified;
    public bool CanRemove => _isAdded;

    /// <summary>Cost for this resource per unit of task quantity — before factors.</summary>
    public double Amount => _isPercentOfGroup ? _groupPercent * _groupBaseAmount : _consumption * UnitPriceSnapshot;

    /// <summary>Restore the original Consumption from the baseline.</summary>
    public void ResetToOriginal()
    {
        // This goes through the Consumption setter, so Amount, the GroupPercent sync for percent
        // rows, and IsModified all update as they would for a user edit.
        Consumption = _originalConsumption;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>
/// A sub-item (tiết mục) of a consulting work task. Priced directly (volume × unit price).
/// </summary>
public class ConsultingSubItem : INotifyPropertyChanged
{
    private string _workName = "";
    private string _unit = "";
    private double _quantity;
    private double _unitPrice;
    private string _notes = "";

    public string WorkName { get => _workName; set { _workName = value ?? ""; OnPropertyChanged(); } }
    public string Unit { get => _unit; set { _unit = value ?? ""; OnPropertyChanged(); } }
    public double Quantity
    {
        get => _quantity;
        // Changes under 1e-4 are ignored. Negative values are clamped to 0 after that check.
        set { if (Math.Abs(_quantity - value) < 1e-4) return; _quantity = Math.Max(0, value); OnPropertyChanged(); OnPropertyChanged(nameof(Amount)); }
    }
    public double UnitPrice
    {
        get => _unitPrice;
        // A unit price change of less than 0.01 is ignored, and negative prices clamp to 0.
        set { if (Math.Abs(_unitPrice - value) < 0.01) return; _unitPrice = Math.Max(0, value); OnPropertyChanged(); OnPropertyChanged(nameof(Amount)); }
    }
    public double Amount => _quantity * _unitPrice;
    public string Notes { get => _notes; set { _notes = value ?? ""; OnPropertyChanged(); } }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>
/// A consulting fee item, e.g. GT_1 "Thẩm tra, thẩm định thiết kế...".
/// Three methods:
///  - PercentRate   : BasisValue × Rate × AdjustmentFactor
///  - SubEstimate   : sum of SubItems × AdjustmentFactor
///  - PercentOfOtherFee : BasisValue × Rate × AdjustmentFactor, where BasisValue is resolved by the caller
///    (BaseFeeCode "GT_1" or "G_1+G_3+G_4")
/// </summary>
public class ConsultingFeeItem : INotifyPropertyChanged
{
    private string _code = "";
    private string _name = "";
    private ConsultingFeeMethod _method;
    private double _basisValue;
    private double _rate;
    private string _baseFeeCode = "";
    private bool _showSubItemsInReport = true;
    private double _adjustmentFactor = 1.0;
    private bool _isActive = true;
    private double _vatRate = 0.10;
    private double? _manualOverride;

    public string Code { get => _code; set { _code = value; OnPropertyChanged(); } }
    public string Name { get => _name; set { _name = value; OnPropertyChanged(); } }

    /// <summary>Group label for navigation.</summary>
    public string Category { get; set; } = "Khác";
    public ConsultingFeeMethod Method
    {
        get => _method;
        set { if (_method == value) return; _method = value; OnPropertyChanged(); OnPropertyChanged(nameof(MethodName)); OnPropertyChanged(nameof(Amount)); }
    }
    /// <summary>
    /// Display mirror of <see cref="Method"/> as its Vietnamese label ("Tỉ lệ %",
    /// "DT chi tiết", "% × TV khác"). The grid's Method column reads/writes this string and
    /// leaves <see cref="Method"/> as the single source of truth. Setting maps back through
    /// the same label; an unrecognised value is ignored.
    /// </summary>
    public string MethodName
    {
        get => Method switch
        {
            ConsultingFeeMethod.PercentRate     => "Tỉ lệ %",
            ConsultingFeeMethod.SubEstimate     => "DT chi tiết",
            ConsultingFeeMethod.PercentOfOtherFee => "% × TV khác",
            _ => "Tỉ lệ %"
        };
        set
        {
            var mapped = value switch
            {
                "Tỉ lệ %"    => ConsultingFeeMethod.PercentRate,
                "DT chi tiết"  => ConsultingFeeMethod.SubEstimate,
                "% × TV khác"  => ConsultingFeeMethod.PercentOfOtherFee,
                _ => _method
            };
            // Unknown labels map back to the current method, so they leave Method unchanged and
            // raise no notifications.
            if (mapped != _method) Method = mapped;
        }
    }
    public bool IsSubEstimate => Method == ConsultingFeeMethod.SubEstimate;

    /// <summary>For PercentOfOtherFee: the code of the basis fee ("GT_1") or a sum expression ("G_1+G_3+G_4").</summary>
    public string BaseFeeCode
    {
        get => _baseFeeCode;
        set
        {
            var v = value ?? "";
            if (_baseFeeCode == v) return;
            _baseFeeCode = v;
            OnPropertyChanged();
            OnPropertyChanged(nameof(BaseFeeDisplay));
            OnPropertyChanged(nameof(Amount));
        }
    }

    /// <summary>Notation shown in the TV khác column: "(G_1+G_3)" for a sum expression, the bare code otherwise.</summary>
    public string BaseFeeDisplay =>
        !string.IsNullOrWhiteSpace(_baseFeeCode)
            ? (_baseFeeCode.Contains('+') ? $"({_baseFeeCode})" : _baseFeeCode)
            : "";

    /// <summary>Record of the flat multiplier — e.g. "1,234,567,890 × 0.597%" (basis value × rate).</summary>
    public string RateCalcDisplay =>
        $"{_basisValue:N0} × {_rate:P3}";

    public double BasisValue
    {
        get => _basisValue;
        set
        {
            if (Math.Abs(_basisValue - value) < 0.01) return;
            _basisValue = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(Amount));
            OnPropertyChanged(nameof(RateCalcDisplay));
        }
    }

    public double Rate
    {
        get => _rate;
        set
        {
            if (Math.Abs(_rate - value) < 1e-7) return;
            _rate = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(Amount));
            OnPropertyChanged(nameof(RateCalcDisplay));
        }
    }

    public ObservableCollection<ConsultingSubItem> SubItems { get; }

    public string Notes { get; set; } = "";

    public ConsultingFeeItem()
    {
        SubItems = new ObservableCollection<ConsultingSubItem>();
        SubItems.CollectionChanged += OnSubItemsChanged;
    }

    private void OnSubItemsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems != null) foreach (ConsultingSubItem s in e.OldItems) s.PropertyChanged -= OnSubItemPropertyChanged;
        // The handler is removed before it is added. A sub-item that is re-added or moved then
        // ends up with exactly one subscription and is not counted twice.
        if (e.NewItems != null) foreach (ConsultingSubItem s in e.NewItems) { s.PropertyChanged -= OnSubItemPropertyChanged; s.PropertyChanged += OnSubItemPropertyChanged; }
        RaiseSubEstimateRecalc();
    }

    private void OnSubItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Quantity and UnitPrice are listed as well as Amount. Any of the three leads to a
        // recompute, even though each setter also raises Amount.
        if (e.PropertyName == nameof(ConsultingSubItem.Amount) || e.PropertyName == nameof(ConsultingSubItem.Quantity) || e.PropertyName == nameof(ConsultingSubItem.UnitPrice))
            RaiseSubEstimateRecalc();
    }

    private void RaiseSubEstimateRecalc()
    {
        OnPropertyChanged(nameof(SubEstimateTotal));
        OnPropertyChanged(nameof(Amount));
    }

    /// <summary>Sum of sub-item amounts — the base of a SubEstimate fee.</summary>
    public double SubEstimateTotal
    {
        get { double t = 0; foreach (var s in SubItems) t += s.Amount; return t; }
    }
    /// <summary>Include this fee's sub-items in the report.</summary>
    public bool ShowSubItemsInReport
    {
        get => _showSubItemsInReport;
        set { _showSubItemsInReport = value; OnPropertyChanged(); }
    }

    /// <summary>Sub-item code suffix: "GT_3" + zero-based index 0 → "GT_3.1".</summary>
    public string GetSubItemCode(int zeroBasedIndex) => $"{Code}.{zeroBasedIndex + 1}";

    /// <summary>Multiplier applied to the computed Amount.</summary>
    public double AdjustmentFactor
    {
        get => _adjustmentFactor;
        set
        {
            if (Math.Abs(_adjustmentFactor - value) < 0.0001) return;
            _adjustmentFactor = Math.Max(0, value);
            OnPropertyChanged();
            OnPropertyChanged(nameof(Amount));
            OnPropertyChanged(nameof(IsAmountOverridden));
        }
    }
    /// <summary>Soft delete — inactive rows contribute no Amount.</summary>
    public bool IsActive
    {
        get => _isActive;
        // Toggling IsActive raises Amount, and through OnPropertyChanged that also raises
        // VatAmount and AmountWithVat.
        set { _isActive = value; OnPropertyChanged(); OnPropertyChanged(nameof(Amount)); }
    }
    /// <summary>
    /// Hard override for <see cref="Amount"/>; negative values clear it. Takes priority when set.
    /// Reset via <see cref="ResetAmountToAuto"/>.
    /// </summary>
    public double? ManualOverride
    {
        get => _manualOverride;
        set
        {
            // Negative overrides become null, which brings back the computed Amount. Notifications
            // fire even when the value is unchanged.
            _manualOverride = value is { } v && v >= 0 ? v : (double?)null;
            OnPropertyChanged();
            OnPropertyChanged(nameof(Amount));
            OnPropertyChanged(nameof(IsAmountOverridden));
        }
    }
    /// <summary>True when a non-null ManualOverride is in effect — drives the row's reset visual cue.</summary>
    public bool IsAmountOverridden => _manualOverride.HasValue;
    /// <summary>Clear the hard override and let <see cref="Amount"/> be computed from method/basis/rate/factor again.</summary>
    public void ResetAmountToAuto()
    {
        ManualOverride = null;
    }

    public double Amount
    {
        get
        {
            // The order matters: an inactive row yields 0 even when an override is set, and an
            // override beats every computed method.
            if (!_isActive) return 0;
            if (_manualOverride.HasValue) return _manualOverride.Value;

            // PercentRate and PercentOfOtherFee share the basis × rate path. For
            // PercentOfOtherFee, BasisValue must already be resolved by the caller. With basis
            // 1,000,000,000, rate 0.00597 and factor 1.0, the Amount is 5,970,000.
            double baseVal = _method == ConsultingFeeMethod.SubEstimate
                ? SubEstimateTotal
                : _basisValue * _rate;
            return baseVal * _adjustmentFactor;
        }
        // The setter discards every value; the only way to fix the Amount is ManualOverride.
        set { /* Amount is calculated, not directly set */ }
    }

    /// <summary>VAT fraction per row (0.10 = 10%).</summary>
    public double VatRate
    {
        get => _vatRate;
        set
        {
            // Negative VAT is clamped to 0 before the change check, so re-entering a negative rate
            // over 0 is a no-op.
            var v = Math.Max(0, value);
            if (Math.Abs(_vatRate - v) < 1e-9) return;
            _vatRate = v;
            OnPropertyChanged();
            OnPropertyChanged(nameof(VatPercent));
            OnPropertyChanged(nameof(VatAmount));
            OnPropertyChanged(nameof(AmountWithVat));
        }
    }

    /// <summary>Percent display helper for the VAT column (0.10 → 10).</summary>
    public double VatPercent
    {
        get => _vatRate * 100.0;
        // The column edits percent; the stored value is the fraction. An input of 8 stores 0.08.
        set => VatRate = value / 100.0;
    }

    /// <summary>VAT value (cost × rate).</summary>
    public double VatAmount => Amount * _vatRate;

    /// <summary>Amount including VAT.</summary>
    public double AmountWithVat => Amount + VatAmount;

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        // Any change to Amount must also notify the two derived VAT properties.
        if (name == nameof(Amount))
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VatAmount)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AmountWithVat)));
        }
    }
}

/// <summary>One line of the GS_1.2 escalation table — one row per year of the investment period.</summary>
public class YearlyEscalation : INotifyPropertyChanged
{
    private double _capitalDisbursement;
    private double _escalationRate;

    public int Year { get; set; }

    /// <summary>V_n — capital disbursed (VND) for that year.</summary>
    public double CapitalDisbursement
    {
        get => _capitalDisbursement;
        // Disbursement is clamped to 0 or above, but EscalationRate is not, so a negative rate
        // gives a negative escalation amount.
        set { _capitalDisbursement = Math.Max(0, value); OnPropertyChanged(); OnPropertyChanged(nameof(EscalationAmount)); }
    }

    /// <summary>H_n — escalation rate (fraction) for that year, e.g. 0.031 for 3.1%.</summary>
    public double EscalationRate
    {
        get => _escalationRate;
        set { _escalationRate = value; OnPropertyChanged(); OnPropertyChanged(nameof(EscalationAmount)); }
    }

    /// <summary>
    /// Per-year escalation amount — computed as CapitalDisbursement × EscalationRate.
    /// </summary>
    public double EscalationAmount => _capitalDisbursement * _escalationRate;

    /// <summary>GS_1.2 column "Nguồn" — where this V_n came from.</summary>
    public string Source { get; set; } = "";

    public bool IsForecasted { get; set; } = true;

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>A cost estimate version — each estimate type (version) has its own item list.</summary>
public class EstimateVersion : INotifyPropertyChanged
{
    private string _versionName = "";
    private EstimateStage _stage;
    private DateTime _pricingDate = DateTime.Today;
    private bool _isLocked;

    /// <summary>
    /// The Id is the first 8 hex characters of a new GUID. It is not guaranteed unique across
    /// versions.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public string ProjectId { get; set; } = "";

    /// <summary>Null for root (Bản gốc) versions; otherwise Id of the parent this was derived from.</summary>
    public string? ParentVersionId { get; set; }

    /// <summary>
    /// Id of the version at depth 0 of this version's lineage — every descendant inherits its ancestors'
    /// RootVersionId, and a root version's RootVersionId equals its own Id.
    /// </summary>
    public string RootVersionId { get; set; } = "";
    public string VersionName { get => _versionName; set { _versionName = value; OnPropertyChanged(); } }
    public EstimateStage Stage { get => _stage; set { _stage = value; OnPropertyChanged(); } }
    public DateTime PricingDate { get => _pricingDate; set { _pricingDate = value; OnPropertyChanged(); } }
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public string ApprovedBy { get; set; } = "";
    /// <summary>True when this version is read-only.</summary>
    public bool IsLocked { get => _isLocked; set { _isLocked = value; OnPropertyChanged(); } }
    public DateTime? ApprovedAt { get; set; }

    public ObservableCollection<EstimateItem> Items { get; } = new();

    /// <summary>
    /// Free-text note attached to this estimate version. Empty by default.
    /// </summary>
    public string Notes { get; set; } = "";

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
