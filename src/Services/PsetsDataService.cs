using System.IO;
using System.Text.Json;
using GalvoFen.Schedules;

namespace GalvoFen.Services;

/// <summary>
/// Service for loading and querying PropertyPsetsData.json.
/// Provides per-element Pset/Qto lookup and category-based ID discovery.
///
/// Every loaded model gets its own slot with its own block of ids:
/// gid = blockIndex * GlobalIdBlock + rawId, so ids of different models never collide.
/// Per slot:
///   Data:      { exprId: { psetName: { propName: value } } }
///   ModelTree: { level: { category: [ids] } }
/// </summary>
public class PsetsDataService
{
    /// <summary>Size of the id block each model slot owns.</summary>
    private const int GlobalIdBlock = 100000000;
    public const int MaxBlockIndex = 20;
    private const string DefaultModelId = "__default__";
    public const string UnitsKey = "__GalvoFen_Units";
    private const string AmbiguousUnit = "*";
    public const int BeltarixBlockIndex = 21;
    public const int BeltarixRawMax = 40000000;
    public const string BeltarixModelId = "__galvofen__";
    public const string BeltarixCategoryPrefix = "GalvoFen ";

    /// <summary>
    /// The field is volatile and callers copy it to a local before use, so a concurrent ClearBeltarix
    /// cannot null it between the check and the use.
    /// </summary>
    private volatile ModelSlot? _beltarix;

    // id → category lookup, built lazily and invalidated by every mutation that can change it.
    private volatile Dictionary<int, string>? _categoryByExprId;

    /// <summary>True while the GalvoFen slot holds data.</summary>
    public bool HasBeltarixData => _beltarix is { Data.Count: > 0 };

    /// <summary>True for ids that belong to the GalvoFen block.</summary>
    public static bool IsBeltarixId(int globalId) =>
        globalId >= BeltarixBlockIndex * GlobalIdBlock && globalId < BeltarixBlockIndex * GlobalIdBlock + BeltarixRawMax;

    /// <summary>True for the schedule categories the GalvoFen slot registers.</summary>
    public static bool IsBeltarixCategory(string? category) =>
        category != null && category.StartsWith(BeltarixCategoryPrefix, StringComparison.Ordinal);

    /// <summary>Encodes a raw GalvoFen id into the GalvoFen block.</summary>
    public static int BeltarixGlobalId(int rawId) => BeltarixBlockIndex * GlobalIdBlock + rawId;

    /// <summary>
    /// Registers the GalvoFen model slot from an element tree and its data.
    /// Re-registering replaces it, <see cref="ClearBeltarix"/> removes it.
    /// </summary>
    public void SetBeltarixModel(
        Dictionary<string, Dictionary<string, List<int>>> tree,
        Dictionary<string, Dictionary<string, Dictionary<string, string>>> data)
    {
        _beltarix = new ModelSlot
        {
            ModelId = BeltarixModelId,
            DisplayName = "GalvoFen",
            BlockIndex = BeltarixBlockIndex,
            ModelTree = tree ?? new(),
            Data = data ?? new(),
        };
    }

    public void ClearBeltarix() => _beltarix = null;

    /// <summary>Model slots in load order, the GalvoFen slot last.</summary>
    private IEnumerable<ModelSlot> ScheduleSlots()
    {
        // ToList snapshots the order so the enumerator isn't broken by slot changes made while the
        // caller iterates lazily.
        foreach (string id in _slotOrder.ToList())
            if (_slots.TryGetValue(id, out var s)) yield return s;
        // The GalvoFen slot is read once so one enumeration never sees two different slots.
        var beltarix = _beltarix;
        if (beltarix != null) yield return beltarix;
    }

    /// <summary>Level → category → block-encoded ids of the GalvoFen slot only.</summary>
    public Dictionary<string, Dictionary<string, List<int>>> GetBeltarixLevelMap()
    {
        var result = new Dictionary<string, Dictionary<string, List<int>>>();
        var beltarix = _beltarix;
        if (beltarix == null) return result;
        foreach (var (level, cats) in beltarix.ModelTree)
        {
            var cm = new Dictionary<string, List<int>>();
            foreach (var (category, ids) in cats)
                cm[category] = ids.Select(id => Encode(beltarix.BlockIndex, id)).ToList();
            result[level] = cm;
        }
        return result;
    }

    /// <summary>The merged level map of all loaded models plus the GalvoFen slot.</summary>
    public Dictionary<string, Dictionary<string, List<int>>> GetLevelMapForSchedule()
    {
        var merged = GetLevelMap(null);
        var beltarix = _beltarix;
        if (beltarix == null) return merged;
        foreach (var (level, cats) in beltarix.ModelTree)
        {
            // GalvoFen categories merge into the same level and category lists as model ids, with
            // GalvoFen ids appended last.
            if (!merged.TryGetValue(level, out var mc)) merged[level] = mc = new();
            foreach (var (category, ids) in cats)
            {
                if (!mc.TryGetValue(category, out var list))
                    mc[category] = list = new List<int>();
                list.AddRange(ids.Select(id => Encode(beltarix.BlockIndex, id)));
            }
        }
        return merged;
    }

    /// <summary>True if any loaded model holds Pset/Qto data.</summary>
    public bool IsLoaded => _slots.Values.Any(s => s.Data.Count > 0);

    private readonly Dictionary<string, ModelSlot> _slots = new();
    private readonly List<string> _slotOrder = new();
    // Reverse maps: block index -> model, and the set of blocks ever given back by
    // RemoveModel so a later model never recycles one.
    private readonly Dictionary<int, string> _blockToModel = new();
    private readonly HashSet<int> _retiredBlocks = new();

    public static PsetsDataService Instance { get; } = new PsetsDataService();

    /// <summary>Full path of the last loaded Pset/Qto file, or null if nothing has been loaded yet.</summary>
    public string? CurrentFilePath { get; private set; }

    /// <summary>
    /// Returns the model slot for a model id, creating it with the block after the highest one in use.
    /// </summary>
    private ModelSlot GetOrCreateSlot(string modelId)
    {
        if (_slots.TryGetValue(modelId, out var existing)) return existing;
        // A new slot is created as a side effect, including from EncodeGlobalId calls for ids that
        // were never loaded.
        var slot = new ModelSlot { ModelId = modelId, DisplayName = modelId, BlockIndex = AllocateFreeBlock() };
        _slots[modelId] = slot;
        _slotOrder.Add(modelId);
        _blockToModel[slot.BlockIndex] = modelId;
        return slot;
    }

    private int AllocateFreeBlock()
    {
        int bi = 0;
        foreach (var k in _blockToModel.Keys)
            if (k >= bi) bi = k + 1;
        // Never recycle a block a removed slot used to own: a stale id with that prefix
        // would otherwise resolve to a different model.
        foreach (var r in _retiredBlocks)
            if (r >= bi) bi = r + 1;
        // New blocks normally go above every current and retired block. For example, with blocks 0
        // and 2 in use and 3 retired, the next block is 4.
        if (bi <= MaxBlockIndex) return bi;
        // Past MaxBlockIndex, the lowest free block at or below the limit is reused. This search
        // does not check _retiredBlocks, so a retired block can come back here.
        for (int i = 0; i <= MaxBlockIndex; i++)
            if (!_blockToModel.ContainsKey(i)) return i;
        // When every block 0..MaxBlockIndex is taken, the value returned lies above MaxBlockIndex
        // and can reach BeltarixBlockIndex.
        return bi; // every block taken: out of range
    }

    /// <summary>
    /// Registers a model at a given block index. If another model already owns that block,
    /// it is moved to a free one first.
    /// </summary>
    public void RegisterModel(string modelId, string displayName, int blockIndex)
    {
        if (string.IsNullOrEmpty(modelId) || blockIndex < 0) return;
        // The displaced model moves off the block before this model claims it. Otherwise both
        // models would share a prefix and ids would decode to the wrong slot.
        if (_blockToModel.TryGetValue(blockIndex, out var owner) && owner != modelId
            && _slots.TryGetValue(owner, out var displaced))
        {
            _blockToModel.Remove(blockIndex);
            // The displaced slot keeps its raw ids but gets a new block, so global ids already
            // handed out for it now decode elsewhere.
            displaced.BlockIndex = AllocateFreeBlockExcept(blockIndex);
            _blockToModel[displaced.BlockIndex] = owner;
        }

        if (_slots.TryGetValue(modelId, out var slot))
        {
            // Re-point the reverse map: drop the stale block this model previously owned.
            if (slot.BlockIndex != blockIndex
                && _blockToModel.TryGetValue(slot.BlockIndex, out var old) && old == modelId)
                _blockToModel.Remove(slot.BlockIndex);
            slot.BlockIndex = blockIndex;
        }
        else
        {
            slot = new ModelSlot { ModelId = modelId, DisplayName = modelId, BlockIndex = blockIndex };
            _slots[modelId] = slot;
            _slotOrder.Add(modelId);
        }
        _blockToModel[blockIndex] = modelId;
        // Removing the block from the retired set lets a later RemoveModel or allocation treat it
        // as live again.
        _retiredBlocks.Remove(blockIndex); // a deliberate (re)registration overrides a prior removal
        if (!string.IsNullOrEmpty(displayName)) slot.DisplayName = displayName;
        // The category map is keyed by block-encoded ids, so any change to a block index makes the
        // cached keys stale.
        InvalidateCategoryCache(); // block index can change which ids fall in the model range
    }

    /// <summary>AllocateFreeBlock, but treating <paramref name="reserved"/> as already taken.</summary>
    private int AllocateFreeBlockExcept(int reserved)
    {
        // A placeholder owner takes the reserved block so AllocateFreeBlock skips it. The finally
        // block removes it again even if allocation throws.
        _blockToModel[reserved] = "\0reserved";
        try { return AllocateFreeBlock(); }
        finally { _blockToModel.Remove(reserved); }
    }

    /// <summary>Sets just the displayed model name for an existing slot.</summary>
    public void SetDisplayName(string modelId, string displayName)
    {
        if (!string.IsNullOrEmpty(displayName) && _slots.TryGetValue(modelId, out var s))
            s.DisplayName = displayName;
    }

    /// <summary>True if a slot exists for the model id.</summary>
    public bool HasModel(string modelId) => !string.IsNullOrEmpty(modelId) && _slots.ContainsKey(modelId);

    /// <summary>Encodes a raw express id into a global id using the model's block index.</summary>
    private static int Encode(int blockIndex, int rawId) => blockIndex * GlobalIdBlock + rawId;

    /// <summary>
    /// Maps a global id back to its owning slot and raw id. A global id whose block
    /// isn't a loaded model decodes to null and the id unchanged.
    /// </summary>
    private bool TryDecode(int globalId, out ModelSlot? slot, out int rawId)
    {
        var beltarix = _beltarix;
        // The GalvoFen block is checked first, so its ids resolve to the GalvoFen slot even if a
        // loaded model also owns block 21.
        if (beltarix != null && IsBeltarixId(globalId)) { slot = beltarix; rawId = globalId - BeltarixBlockIndex * GlobalIdBlock; return true; }
        // Negative ids map to block -1 so they never match a slot and fall through to "not found".
        int idx = globalId >= 0 ? globalId / GlobalIdBlock : -1;
        if (idx >= 0 && _blockToModel.TryGetValue(idx, out var mid) && _slots.TryGetValue(mid, out var s2))
        {
            slot = s2;
            rawId = globalId - idx * GlobalIdBlock;
            return true;
        }
        slot = null;
        rawId = globalId;
        return false;
    }

    /// <summary>All loaded models as (modelId, displayName) in load order.</summary>
    public List<(string ModelId, string DisplayName)> GetLoadedModels() =>
        _slotOrder.Select(id => (id, _slots[id].DisplayName)).ToList();

    /// <summary>
    /// Public encode/decode helpers so other modules can convert a global id to a
    /// model-qualified id. GalvoFen ids are not decoded.
    /// </summary>
    public bool TryDecodeGlobalId(int globalId, out string modelId, out int rawId)
    {
        // GalvoFen ids report failure with the id unchanged, so callers never treat them as a
        // model-qualified id.
        if (IsBeltarixId(globalId)) { modelId = ""; rawId = globalId; return false; }
        if (TryDecode(globalId, out var slot, out rawId) && slot != null)
        {
            modelId = slot.ModelId;
            return true;
        }
        modelId = "";
        return false;
    }

    /// <summary>
    /// Inverse of TryDecodeGlobalId: converts a model-qualified raw express id back to the global id used elsewhere.
    /// </summary>
    public int EncodeGlobalId(string modelId, int rawId)
    {
        // An unknown model id gets a new slot and block here, so encoding also registers the
        // model.
        var slot = GetOrCreateSlot(modelId);
        return Encode(slot.BlockIndex, rawId); // encode only applies rawId + blockOffset
    }

    /// <summary>Loads the Pset/Qto JSON into the default model slot.</summary>
    public Task LoadAsync(string psetsJsonPath)
    {
        return LoadAsync(psetsJsonPath, DefaultModelId, null);
    }

    /// <summary>
    /// Loads a Pset/Qto JSON file into the slot for the given model id.
    /// Replaces only that model's Data and Units; other models stay loaded.
    /// </summary>
    public async Task LoadAsync(string psetsJsonPath, string modelId, string? displayName = null)
    {
        if (!File.Exists(psetsJsonPath)) return;
        var slot = GetOrCreateSlot(modelId);
        if (displayName != null) slot.DisplayName = displayName;
        CurrentFilePath = psetsJsonPath;
        // The slot's data and units are reset before reading, so a file with no usable entries
        // leaves this model empty instead of keeping its old data.
        slot.Data = new Dictionary<string, Dictionary<string, Dictionary<string, string>>>();
        slot.Units = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);

        // Parsing runs off the calling thread into a separate dictionary that replaces the slot's
        // data once parsing completes. Until then readers see the emptied data.
        await Task.Run(() =>
        {
            var data = new Dictionary<string, Dictionary<string, Dictionary<string, string>>>();
            // Malformed JSON throws here and reaches the awaiting caller, leaving the slot with
            // the emptied Data and Units.
            var root = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(psetsJsonPath));
            if (root == null) return;
            foreach (var (key, element) in root)
            {
                if (key == UnitsKey)
                {
                    if (element.ValueKind == JsonValueKind.String)
                        slot.Units = ParseUnits(element.GetString() ?? "");
                    continue;
                }
                // Only numeric keys are element ids. Other top-level keys apart from the units
                // entry are skipped.
                if (!int.TryParse(key, out _) || element.ValueKind != JsonValueKind.Object) continue;

                var psets = new Dictionary<string, Dictionary<string, string>>();
                foreach (var pset in element.EnumerateObject())
                {
                    if (pset.Value.ValueKind != JsonValueKind.Object) continue;
                    var props = new Dictionary<string, string>();
                    foreach (var prop in pset.Value.EnumerateObject())
                    {
                        // Non-string values such as numbers keep their raw JSON text, for example
                        // 2.5 stays "2.5".
                        string value = prop.Value.ValueKind == JsonValueKind.String
                            ? prop.Value.GetString() ?? ""
                            : prop.Value.ToString();
                        // Empty values are dropped, so a property that is present but empty reads
                        // the same as a missing one.
                        if (!string.IsNullOrEmpty(value)) props[prop.Name] = value;
                    }
                    if (props.Count > 0) psets[pset.Name] = props;
                }
                if (psets.Count > 0) data[key] = psets;
            }
            slot.Data = data;
        });
    }

    /// <summary>Loads the level → category → ids tree for the default model.</summary>
    public void SetModelTree(Dictionary<string, Dictionary<string, List<int>>> tree)
    {
        SetModelTree(tree, DefaultModelId);
    }

    /// <summary>Loads the model tree for a specific model slot.</summary>
    public void SetModelTree(Dictionary<string, Dictionary<string, List<int>>> tree, string modelId)
    {
        var slot = GetOrCreateSlot(modelId);
        slot.ModelTree = tree ?? new Dictionary<string, Dictionary<string, List<int>>>();
        InvalidateCategoryCache();
    }

    /// <summary>Loads the expressId -> localId mapping for the default model.</summary>
    public void SetIdMapping(Dictionary<int, int> exprToLocal)
    {
        SetIdMapping(exprToLocal, DefaultModelId);
    }

    /// <summary>Loads the expressId -> localId mapping for a specific model slot.</summary>
    public void SetIdMapping(Dictionary<int, int> exprToLocal, string modelId)
    {
        var slot = GetOrCreateSlot(modelId);
        slot.ExprToLocal = exprToLocal ?? new Dictionary<int, int>();
        // If several express ids share a local id, ToDictionary throws and the slot keeps its new
        // ExprToLocal with the old LocalToExpr.
        slot.LocalToExpr = slot.ExprToLocal.ToDictionary(kv => kv.Value, kv => kv.Key);
        InvalidateCategoryCache();
    }

    /// <summary>Clears all loaded data from every model slot.</summary>
    public void Clear()
    {
        _slots.Clear();
        _slotOrder.Clear();
        _blockToModel.Clear();
        _retiredBlocks.Clear();
        _beltarix = null;
        CurrentFilePath = null;
        InvalidateCategoryCache();
    }

    /// <summary>
    /// Drops one model slot while leaving the rest loaded. Its block is retired and never reused.
    /// </summary>
    public void RemoveModel(string modelId)
    {
        if (!_slots.TryGetValue(modelId, out var slot)) return;
        _slots.Remove(modelId);
        _slotOrder.Remove(modelId);
        if (_blockToModel.TryGetValue(slot.BlockIndex, out var owner) && owner == modelId)
            _blockToModel.Remove(slot.BlockIndex);
        // The block is retired even if another model had taken it over, so AllocateFreeBlock keeps
        // skipping past it.
        _retiredBlocks.Add(slot.BlockIndex);
        InvalidateCategoryCache();
    }

    /// <summary>
    /// Returns global IDs of elements in a category across all slots. Categories match
    /// case-insensitively or after removing spaces.
    /// </summary>
    public List<int> GetIdsByCategory(string category)
    {
        // Either match counts: case-insensitive, or equal after lower-casing and removing spaces.
        // For example "Curtain Wall" matches "CURTAINWALL".
        var searchKey = category.ToUpper();
        var normalized = NormalizeCategory(category);

        var result = new List<int>();
        foreach (var slot in ScheduleSlots())
        {
            foreach (var (_, cats) in slot.ModelTree)
                foreach (var (cat, ids) in cats)
                {
                    // ToUpper and ToLower use the current culture, so matching can vary with the
                    // UI culture.
                    if (cat.ToUpper() == searchKey || NormalizeCategory(cat) == normalized)
                        result.AddRange(ids.Select(id => Encode(slot.BlockIndex, id)));
                }
        }
        return result;
    }

    /// <summary>
    /// Scans Pset/Qto data for all unique property names in a category.
    /// Returns: [{FieldName, DisplayName, Source(psetName), Type}]
    /// </summary>
    public List<(string FieldName, string DisplayName, string Source, string Type)> DiscoverFields(
        string category, int sampleSize = 100) =>
        DiscoverFieldsCore(new[] { category }, sampleSize);

    /// <summary>Unions field discovery across several categories.</summary>
    public List<(string FieldName, string DisplayName, string Source, string Type)> DiscoverFieldsMulti(
        IEnumerable<string> categories, int sampleSizePerCategory = 60) =>
        DiscoverFieldsCore(categories.Where(c => !string.IsNullOrWhiteSpace(c)).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                           sampleSizePerCategory);

    private List<(string FieldName, string DisplayName, string Source, string Type)> DiscoverFieldsCore(
        IList<string> categories, int sampleSize)
    {
        var fields = new Dictionary<string, (string Display, string Source, string Type)>();

        // Always include BIM identity properties (not tied to any Pset)
        var identityFields = new[]
        {
            ("EntityLabel", "ID",           "Identity", "Attribute"),
            ("Name",        "Name",         "Identity", "Attribute"),
            ("Description", "Description",  "Identity", "Attribute"),
            ("ExpressType", "IFC Type",     "Identity", "Attribute"),
            ("Level",       "Level / Tầng", "Identity", "Attribute"),
            ("Material",    "Material",     "Identity", "Attribute"),
        };
        foreach (var (f, d, s, ty) in identityFields) fields[f] = (d, s, ty);

        var resolved = categories.Select(c => (Upper: c.ToUpper(), Norm: NormalizeCategory(c))).ToList();
        // First pset each property name was seen in; later psets get a qualified key.
        var firstSource = new Dictionary<string, string>();
        // Only set when every requested category is a GalvoFen one. A mixed request still falls
        // back to data sampling for ordinary slots.
        bool beltarixCategories = categories.Count > 0 && categories.All(IsBeltarixCategory);

        foreach (var slot in ScheduleSlots())
        {
            var ids = new List<string>();
            foreach (var (cu, cn) in resolved)
            {
                var fams = new List<int>();
                foreach (var (_, cats) in slot.ModelTree)
                    foreach (var (cat, catIds) in cats)
                        if (cat.ToUpper() == cu || NormalizeCategory(cat) == cn) fams.AddRange(catIds);
                // The sample is capped per category per slot, so sampleSize 60 over 3 categories
                // reads up to 180 elements from each slot.
                ids.AddRange(fams.Take(sampleSize)
                    .Select(id => (slot.LocalToExpr.TryGetValue(id, out var e) ? e : id).ToString()));
            }

            // Without category hits, sample the slot's data directly — except for the
            // GalvoFen slot or when only GalvoFen categories were asked for.
            if (ids.Count == 0 && (slot == _beltarix || beltarixCategories))
                continue;

            // With no category hits, the slot's first data entries are sampled instead, so fields
            // from unrelated categories can appear.
            IEnumerable<string> sampleIds = ids.Count > 0 ? ids : slot.Data.Keys.Take(sampleSize);
            foreach (var eid in sampleIds)
            {
                if (!slot.Data.TryGetValue(eid, out var psets)) continue;
                foreach (var (psetName, props) in psets)
                    foreach (var propName in props.Keys)
                    {
                        // The first pset that supplies a property name keeps the plain key. Later
                        // psets get "Prefix.Prop", for example Qto_WallBaseQuantities.Width
                        // becomes "WallBaseQuantities.Width".
                        if (!firstSource.ContainsKey(propName)) firstSource[propName] = psetName;
                        // The qualified key uses StripPsetPrefix, which is the same form
                        // GetFieldValue matches against.
                        string key = firstSource[propName] == psetName ? propName
                                   : StripPsetPrefix(psetName) + "." + propName;
                        if (!fields.ContainsKey(key))
                            fields[key] = (propName, psetName, "Pset");
                    }
            }
        }

        // Identity attributes first, then by source and display name.
        return fields.Select(kv => (FieldName: kv.Key,
                                    DisplayName: kv.Value.Display,
                                    Source: kv.Value.Source,
                                    Type: kv.Value.Type))
        .OrderBy(f => f.Type == "Attribute" ? 0 : 1)
        .ThenBy(f => f.Source)
        .ThenBy(f => f.DisplayName)
        .ToList();
    }

    /// <summary>Gets all Pset/Qto values for a specific element.</summary>
    public Dictionary<string, Dictionary<string, string>> GetPsets(int expressId)
    {
        if (!TryDecode(expressId, out var slot, out var rawId) || slot == null)
            return new Dictionary<string, Dictionary<string, string>>();
        return slot.Data.TryGetValue(rawId.ToString(), out var psets)
            ? psets
            : new Dictionary<string, Dictionary<string, string>>();
    }

    /// <summary>
    /// Gets value of a specific field for an element.
    /// Supports: EntityLabel, Name, ExpressType, Level, Description, Material (BIM identity),
    /// the shared quantity fields, qualified "PsetName.PropName" and plain property names.
    /// </summary>
    public string GetFieldValue(int expressId, string fieldName, string? elementName = null,
                                string? level = null, string? ifcType = null)
    {
        switch (fieldName)
        {
            // EntityLabel returns the block-encoded id as given, not the raw express id.
            case "EntityLabel": return expressId.ToString();
            // The property value wins over the passed element name, and "" is returned when
            // neither exists.
            case "Name":        return GetPropValue(expressId, "Name") ?? elementName ?? "";
            case "ExpressType": return ifcType ?? "";
            case "Level":       return level ?? "";
            case "Description": return GetPropValue(expressId, "Description") ?? "";
            case "Material":    return GetPropValue(expressId, "Material") ?? "";
        }

        // Shared quantitative fields, scoped by the element's type.
        if (QtoCommonFields.IsCommonField(fieldName))
            return GetCommonFieldValue(expressId, fieldName, ifcType, level);

        // A qualified "<PsetName>.<PropName>" (DiscoverFields' key).
        if (fieldName.Contains('.') && !fieldName.StartsWith("Prop_"))
        {
            // Split at the first dot: the property name may contain further dots.
            var dotIdx = fieldName.IndexOf('.');
            var psetPart = fieldName[..dotIdx];
            var propPart = fieldName[(dotIdx + 1)..];

            var psets = GetPsets(expressId);
            foreach (var (psetName, props) in psets)
                if (StripPsetPrefix(psetName) == psetPart && props.TryGetValue(propPart, out var v))
                    return v;
            return "";
        }

        // Plain property name — search all psets
        return GetPropValue(expressId, fieldName) ?? "";
    }

    /// <summary>
    /// Returns a quantitative field's value; an empty Qto_Level falls back to the supplied level.
    /// Returns "" when nothing resolves.
    /// </summary>
    public string GetCommonFieldValue(int expressId, string fieldName, string? category, string? level = null)
        => GetCommonFieldValue(expressId, fieldName, category, level, out _);

    /// <summary>
    /// Same as <see cref="GetCommonFieldValue(int,string,string?,string?)"/> but also returns the recorded
    /// unit of numeric fields. Unit is "" when nothing resolves or none was recorded.
    /// </summary>
    public string GetCommonFieldValue(int expressId, string fieldName, string? category, string? level, out string unit)
    {
        unit = "";
        // The category is used to scope the common field; without one, it is taken from the model
        // tree.
        if (string.IsNullOrEmpty(category))
            category = GetCategoryOf(expressId);

        var value = QtoCommonFields.Resolve(GetPsets(expressId), fieldName, category,
                                            out string? resolvedPset,
                                            out string? resolvedProp);

        // Only Qto_Level falls back to the supplied level. Other empty fields return the empty
        // value as is.
        if (string.IsNullOrEmpty(value))
            return fieldName == "Qto_Level" ? (level ?? "") : value;

        if (QtoCommonFields.IsNumericField(fieldName))
            unit = GetPropUnit(expressId, resolvedPset, resolvedProp);
        return value;
    }

    /// <summary>
    /// Returns the recorded unit of a property within a Pset/Qto class for the element's model,
    /// or "" when nothing is recorded or the unit is ambiguous.
    /// </summary>
    public string GetPropUnit(int expressId, string? psetName, string? propName)
    {
        if (string.IsNullOrEmpty(psetName) || string.IsNullOrEmpty(propName)) return "";
        if (!TryDecode(expressId, out var slot, out _) || slot == null || slot.Units.Count == 0) return "";

        // Type-level psets share the units of their occurrence class, so the " (Type)" suffix is
        // removed before lookup.
        var clsName = psetName.EndsWith(" (Type)", StringComparison.Ordinal)
            ? psetName[..^" (Type)".Length] : psetName;
        return slot.Units.TryGetValue(clsName, out var byProp)
            && byProp.TryGetValue(propName, out var u)
            && u != AmbiguousUnit
            ? u : "";
    }

    static Dictionary<string, Dictionary<string, string>> ParseUnits(string json)
    {
        var result = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(json)) return result;
        try
        {
            // The units entry is itself a JSON string holding a class → property → unit object, so
            // it is parsed in a second pass.
            var root = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(json);
            if (root == null) return result;
            foreach (var (cls, byProp) in root)
                if (byProp != null && byProp.Count > 0) result[cls] = new Dictionary<string, string>(byProp, StringComparer.Ordinal);
        }
        catch (Exception) { /* malformed units → no units, same as absent */ }
        return result;
    }

    /// <summary>
    /// Invalidates the <c>id → category</c> cache. Called by SetModelTree, SetIdMapping,
    /// RegisterModel, RemoveModel and Clear.
    /// </summary>
    private void InvalidateCategoryCache() => _categoryByExprId = null;

    /// <summary>
    /// Returns the category of a given block-encoded id, or null.
    /// The id → category map spans every model slot and is built at most once per mutation.
    /// </summary>
    public string? GetCategoryOf(int expressId)
    {
        var map = _categoryByExprId;
        if (map == null)
        {
            map = new Dictionary<int, string>();
            try
            {
                // _slotOrder is copied and a concurrent change to the dictionaries raises
                // InvalidOperationException. That case is caught below instead of caching a
                // partial map.
                foreach (var modelId in _slotOrder.ToList())
                {
                    if (!_slots.TryGetValue(modelId, out var slot))
                        continue;
                    foreach (var (_, cats) in slot.ModelTree)
                        foreach (var (category, ids) in cats)
                            foreach (var localId in ids)
                            {
                                // Trees hold local ids while lookups use express ids, so each id
                                // goes through LocalToExpr. Unmapped ids are assumed to already be
                                // express ids.
                                var exprId = slot.LocalToExpr.TryGetValue(localId, out var v) ? v : localId;
                                // TryAdd keeps the first category met in load order, so an id
                                // listed under two categories reports the earlier one.
                                map.TryAdd(Encode(slot.BlockIndex, exprId), category); // first category wins
                            }
                }
            }
            catch (InvalidOperationException)
            {
                // The slots changed while the map was built; nothing is cached.
                return null;
            }
            // The map is stored only after a complete build. A concurrent invalidation can still
            // be overwritten by this older map.
            _categoryByExprId = map;
        }
        return map.TryGetValue(expressId, out var c) ? c : null;
    }

    // --- Internal helpers ---

    private string? GetPropValue(int expressId, string propName)
    {
        var psets = GetPsets(expressId);
        foreach (var psetDict in psets.Values)
            if (psetDict.TryGetValue(propName, out var val))
                return val;
        return null;
    }

    private static string NormalizeCategory(string cat) =>
        cat.ToLower().Replace(" ", "");

    private static string StripPsetPrefix(string name) =>
        name.StartsWith("Pset_", StringComparison.OrdinalIgnoreCase) ? name[5..] :
        name.StartsWith("Qto_", StringComparison.OrdinalIgnoreCase)  ? name[4..] :
        name;

    /// <summary>
    /// Returns level → category → block-encoded ids, for one model when <paramref name="modelId"/>
    /// is given, otherwise merged across all loaded models (the GalvoFen slot excluded).
    /// </summary>
    public Dictionary<string, Dictionary<string, List<int>>> GetLevelMap(string? modelId = null)
    {
        if (modelId != null)
        {
            if (!_slots.TryGetValue(modelId, out var slot))
                return new Dictionary<string, Dictionary<string, List<int>>>();
            return EncodeTree(slot);
        }

        var merged = new Dictionary<string, Dictionary<string, List<int>>>();
        // Ordinary slots only; GetLevelMapForSchedule appends the GalvoFen ids after this.
        foreach (var modelId2 in _slotOrder)
        {
            var slot = _slots[modelId2];
            foreach (var (level, cats) in slot.ModelTree)
            {
                if (!merged.TryGetValue(level, out var mc)) merged[level] = mc = new();
                foreach (var (category, ids) in cats)
                {
                    if (!mc.TryGetValue(category, out var list))
                        mc[category] = list = new List<int>();
                    list.AddRange(ids.Select(id => Encode(slot.BlockIndex, id)));
                }
            }
        }
        return merged;
    }

    /// <summary>Encodes a model's own tree through its own block.</summary>
    private static Dictionary<string, Dictionary<string, List<int>>> EncodeTree(ModelSlot slot)
    {
        var o = new Dictionary<string, Dictionary<string, List<int>>>();
        foreach (var (level, cats) in slot.ModelTree)
        {
            var cm = new Dictionary<string, List<int>>();
            foreach (var (c, ids) in cats) cm[c] = ids.Select(id => Encode(slot.BlockIndex, id)).ToList();
            o[level] = cm;
        }
        return o;
    }

    /// <summary>Returns the block-encoded <c>localId → expressId</c> mapping of all models.</summary>
    public Dictionary<int, int> GetLocalToExprMap()
    {
        var result = new Dictionary<int, int>();
        foreach (var modelId in _slotOrder)
        {
            var slot = _slots[modelId];
            foreach (var (localId, exprId) in slot.LocalToExpr)
                result[Encode(slot.BlockIndex, localId)] = Encode(slot.BlockIndex, exprId);
        }
        return result;
    }

    /// <summary>Returns the block-encoded <c>expressId → localId</c> mapping of all models.</summary>
    public Dictionary<int, int> GetExprToLocalMap()
    {
        var result = new Dictionary<int, int>();
        foreach (var modelId in _slotOrder)
        {
            var slot = _slots[modelId];
            foreach (var (exprId, localId) in slot.ExprToLocal)
                result[Encode(slot.BlockIndex, exprId)] = Encode(slot.BlockIndex, localId);
        }
        return result;
    }

    /// <summary>
    /// Translates a block-encoded local id into the block-encoded express id.
    /// Ids of unknown blocks are returned unchanged.
    /// </summary>
    public int LocalToExpr(int localId)
    {
        if (!TryDecode(localId, out var slot, out var rawId) || slot == null) return localId;
        // Ids with no mapping pass through unchanged but are still re-encoded in the same block.
        var internalId = slot.LocalToExpr.TryGetValue(rawId, out var mapped) ? mapped : rawId;
        return Encode(slot.BlockIndex, internalId);
    }

    /// <summary>
    /// Translates a block-encoded express id into the block-encoded local id.
    /// Ids of unknown blocks are returned unchanged.
    /// </summary>
    public int ExprToLocal(int expressId)
    {
        if (!TryDecode(expressId, out var slot, out var rawId) || slot == null) return expressId;
        var localId = slot.ExprToLocal.TryGetValue(rawId, out var mapped) ? mapped : rawId;
        return Encode(slot.BlockIndex, localId);
    }

    /// <summary>Returns all available category names.</summary>
    public List<string> GetCategories()
    {
        // Distinct and OrderBy use default string comparison, so names differing only in case are
        // listed separately.
        return ScheduleSlots()
            .SelectMany(s => s.ModelTree.Values.SelectMany(categoryToIds => categoryToIds.Keys))
            .Distinct()
            .OrderBy(c => c)
            .ToList();
    }

    private class ModelSlot
    {
        public int BlockIndex;
        public string ModelId = "";
        public string DisplayName = "";
        public Dictionary<string, Dictionary<string, Dictionary<string, string>>> Data = new();
        public Dictionary<string, Dictionary<string, List<int>>> ModelTree = new();
        public Dictionary<int, int> LocalToExpr = new();
        public Dictionary<int, int> ExprToLocal = new();
        public Dictionary<string, Dictionary<string, string>> Units = new(StringComparer.Ordinal);
    }
}
