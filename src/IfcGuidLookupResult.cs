using System;
using System.Collections.Generic;
namespace GalvoFen;

/// <summary>Kết quả tra cứu GUID IFC từ viewer.</summary>
public sealed class IfcGuidLookupResult
{
    // label cục bộ → GUID (null nếu viewer không có GUID).
    public Dictionary<int, string?> GuidByLabel { get; } = new();

    // GUID → label cục bộ.
    public Dictionary<string, int> LabelByGuid { get; } = new(StringComparer.Ordinal);

    // label cục bộ → (Tag, Name).
    public Dictionary<int, (string Tag, string Name)> InfoByLabel { get; } = new();

    /// <summary>
    /// One answered label. ctx is the viewer's JSON context of the element: {guid, tag, name};
    /// a blank ctx still marks the label as answered (no GUID).
    /// </summary>
    internal void AddLabelContext(int label, string? ctx)
    {
        var (guid, tag, name, _, _) = ReadContext(ctx);
        GuidByLabel[label] = guid;
        if (tag != null || name != null) InfoByLabel[label] = (tag ?? "", name ?? "");
    }

    /// <summary>One found GUID; ctx {modelId, id, tag, name} names the element now carrying it.</summary>
    internal void AddGuidContext(string guid, string ctx)
    {
        var (_, tag, name, modelId, id) = ReadContext(ctx);
        if (string.IsNullOrEmpty(modelId) || id < 0) return;
        int label = Services.PsetsDataService.Instance.EncodeGlobalId(modelId, id);
        LabelByGuid[guid] = label;
        GuidByLabel[label] = guid;
        if (tag != null || name != null) InfoByLabel[label] = (tag ?? "", name ?? "");
    }

    private static (string? Guid, string? Tag, string? Name, string? ModelId, int Id) ReadContext(string? ctx)
    {
        if (string.IsNullOrWhiteSpace(ctx)) return (null, null, null, null, -1);
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(ctx);
            var r = doc.RootElement;
            string? S(string n) => r.TryGetProperty(n, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String ? v.GetString() : null;
            int id = r.TryGetProperty("id", out var i) && i.ValueKind == System.Text.Json.JsonValueKind.Number && i.TryGetInt32(out var n) ? n : -1;
            return (S("guid"), S("tag"), S("name"), S("modelId"), id);
        }
        catch (System.Text.Json.JsonException) { return (null, null, null, null, -1); }
    }
}
