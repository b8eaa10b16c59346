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
}
