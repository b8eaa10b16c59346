using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using GalvoFen.Models;

namespace GalvoFen.Services;

/// <summary>
/// BoQ templates: the built-in international standards (work sections of NRM2, classes of
/// CESMM4) and the user's own templates, kept per machine so every project can reuse them.
/// </summary>
public sealed class BoqTemplateService
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly string _file;

    /// <param name="folder">Folder of the user template file; null = %LOCALAPPDATA%/GalvoFen.</param>
    public BoqTemplateService(string? folder = null)
    {
        folder ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalvoFen");
        _file = Path.Combine(folder, "BoqTemplates.json");
    }

    /// <summary>Built-in templates first, then the user's.</summary>
    public IEnumerable<BoqTemplate> All() => BuiltIn.Concat(LoadCustom());

    /// <summary>
    /// Saves the instance's classification tree and columns as a reusable template (replacing
    /// <paramref name="existingTemplateId"/> when it is one of the user's) and returns it.
    /// </summary>
    public BoqTemplate SaveInstanceAsTemplate(BoqInstance instance, string? nameOverride, string? existingTemplateId)
    {
        if (instance == null) throw new ArgumentNullException(nameof(instance));
        var list = LoadCustom();
        var old = string.IsNullOrEmpty(existingTemplateId) ? null : list.FirstOrDefault(t => t.Id == existingTemplateId);
        var source = new BoqTemplate
        {
            Name = string.IsNullOrWhiteSpace(nameOverride) ? instance.Name : nameOverride.Trim(),
            StandardCode = instance.StandardCode,
            ClassificationTree = instance.ClassificationTree,
            ColumnDefinitions = instance.ColumnDefinitions,
        };
        var t = source.CloneForCustomization(source.Name);
        if (old != null)
        {
            t.Id = old.Id;
            t.Version = old.Version + 1;
            t.CreatedAtUtc = old.CreatedAtUtc;
            t.ClassificationTree.ForEach(n => n.TemplateId = t.Id);
            t.ColumnDefinitions.ForEach(c => c.TemplateId = t.Id);
            list[list.IndexOf(old)] = t;
        }
        else list.Add(t);
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        File.WriteAllText(_file, JsonSerializer.Serialize(list, Json));
        return t;
    }

    private List<BoqTemplate> LoadCustom()
    {
        if (!File.Exists(_file)) return new List<BoqTemplate>();
        return JsonSerializer.Deserialize<List<BoqTemplate>>(File.ReadAllText(_file), Json) ?? new List<BoqTemplate>();
    }

    private static readonly IReadOnlyList<BoqTemplate> BuiltIn = new[]
    {
        Make("nrm2", "NRM2", BoqStandardCode.NRM2, "m²",
            "Preliminaries", "Off-site manufactured materials, components and buildings", "Demolitions",
            "Alterations, repairs and conservation", "Excavating and filling", "Ground remediation and soil stabilisation",
            "Piling", "Underpinning", "Diaphragm walls and embedded retaining walls", "Crib walls, gabions and reinforced earth",
            "In-situ concrete works", "Precast/composite concrete", "Precast concrete", "Masonry",
            "Structural metalwork", "Carpentry", "Sheet roof coverings", "Tile and slate roof and wall coverings",
            "Waterproofing", "Proprietary linings and partitions", "Cladding and covering", "General joinery",
            "Windows, screens and lights", "Doors, shutters and hatches", "Stairs, walkways and balustrades", "Metalwork",
            "Glazing", "Floor, wall, ceiling and roof finishings", "Decoration", "Suspended ceilings",
            "Insulation, fire stopping and fire protection", "Furniture, fittings and equipment", "Drainage above ground",
            "Drainage below ground", "Site works", "Fencing", "Soft landscaping", "Mechanical services",
            "Electrical services", "Transportation", "Builder's work in connection with services"),
        Make("cesmm4", "CESMM4", BoqStandardCode.CESMM4, "m³",
            "General items", "Ground investigation", "Geotechnical and other specialist processes",
            "Demolition and site clearance", "Earthworks", "In situ concrete", "Concrete ancillaries", "Precast concrete",
            "Pipework - pipes", "Pipework - fittings and valves", "Pipework - manholes and pipework ancillaries",
            "Pipework - supports and protection", "Structural metalwork", "Miscellaneous metalwork", "Timber", "Piles",
            "Piling ancillaries", "Roads and pavings", "Rail track", "Tunnels", "Brickwork, blockwork and masonry",
            "Painting", "Waterproofing", "Miscellaneous work", "Sewer and water main renovation", "Simple building works"),
    };

    /// <summary>One root node per section: NRM2 numbers them 1.., CESMM4 letters them A...</summary>
    private static BoqTemplate Make(string id, string name, BoqStandardCode code, string unit, params string[] sections)
    {
        var t = new BoqTemplate { Id = "builtin-" + id, Name = name, StandardCode = code, DefaultUnit = unit, IsBuiltIn = true };
        t.ColumnDefinitions = BoqTemplate.CreateDefaultSystemColumns(t.Id);
        t.ClassificationTree = sections.Select((s, i) => new BoqClassificationNode
        {
            Id = $"{t.Id}-{i + 1}", TemplateId = t.Id, Order = i, Name = s,
            Code = code == BoqStandardCode.CESMM4 ? ((char)('A' + i)).ToString() : (i + 1).ToString(),
        }).ToList();
        return t;
    }
}
