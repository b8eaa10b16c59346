/*
 * Template list for Bill of Quantities (BoQ) classification trees and column sets, shared across
 * projects. All rebuilds three fixed built-in templates in code on each call and reads user
 * templates fresh from the JSON files in the folder, with no cache. SaveInstanceAsTemplate copies
 * a BoQ's tree and columns into a template and writes it as <Id>.json. It uses All to find the
 * user template it may replace, so a template counts as existing only if its file reads back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using GalvoFen.Models;

namespace GalvoFen.Services;

/// <summary>
/// Mẫu BoQ dùng chung cho mọi dự án: các mẫu có sẵn (NRM2, CESMM4 - các phần công việc cấp 1 -
/// và mẫu trống tự định nghĩa) cùng mẫu người dùng lưu từ một BoQ, mỗi mẫu một tệp JSON trong
/// %AppData%\GalvoFen\BoqTemplates (hoặc thư mục truyền vào).
/// </summary>
public class BoqTemplateService
{
    /// <summary>
    /// Indented output keeps saved template files readable; used only for writing.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly string _folder;

    public BoqTemplateService(string? folder = null)
    {
        // Only the default path is built here; the folder itself is created on the first save, so
        // All works on a fresh machine.
        _folder = folder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GalvoFen", "BoqTemplates");
    }

    /// <summary>Mẫu có sẵn trước, rồi mẫu của người dùng theo tên; tệp hỏng bị bỏ qua.</summary>
    public IEnumerable<BoqTemplate> All()
    {
        // Corrupt user files are skipped one by one, so one bad file does not hide the rest.
        var user = new List<BoqTemplate>();
        if (Directory.Exists(_folder))
            foreach (var file in Directory.GetFiles(_folder, "*.json"))
            {
                try
                {
                    // A file that deserializes to null is ignored like a corrupt one.
                    if (JsonSerializer.Deserialize<BoqTemplate>(File.ReadAllText(file)) is { } t) user.Add(t);
                }
                catch (Exception ex) when (ex is JsonException or IOException) { }
            }
        // Built-ins always come first, in their fixed order; only user templates are sorted, by
        // name, ignoring case in the current culture.
        return BuiltIns().Concat(user.OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase));
    }

    /// <summary>
    /// Lưu cây phân loại và bộ cột của BoQ thành mẫu dùng lại. existingTemplateId trỏ tới mẫu người
    /// dùng đã có thì ghi đè mẫu đó (tăng Version); nếu không, tạo mẫu mới.
    /// </summary>
    public BoqTemplate SaveInstanceAsTemplate(BoqInstance instance, string? nameOverride, string? existingTemplateId)
    {
        // A null nameOverride is allowed, but a null instance is not.
        if (instance == null) throw new ArgumentNullException(nameof(instance));
        // Only user templates can be overwritten: a built-in id, or an id with no readable file,
        // falls through to a new Guid, so built-ins are never replaced on disk.
        var existing = string.IsNullOrEmpty(existingTemplateId) ? null
            : All().FirstOrDefault(t => !t.IsBuiltIn && t.Id == existingTemplateId);
        // When overwriting, Id and CreatedAtUtc carry over and Version goes up by one. A new
        // template starts at Version 1.
        var template = new BoqTemplate
        {
            Id = existing?.Id ?? Guid.NewGuid().ToString("N"),
            Name = string.IsNullOrWhiteSpace(nameOverride) ? instance.Name : nameOverride.Trim(),
            StandardCode = instance.StandardCode,
            Version = (existing?.Version ?? 0) + 1,
            CreatedAtUtc = existing?.CreatedAtUtc ?? DateTime.UtcNow,
            UpdatedAtUtc = DateTime.UtcNow,
            Notes = instance.Notes,
        };
        // Nodes keep their ids and parent links but are re-stamped with the template's Id, so the
        // copy belongs to the template and not to the instance's source.
        template.ClassificationTree = instance.ClassificationTree.Select(n => new BoqClassificationNode
        {
            Id = n.Id, Code = n.Code, Name = n.Name, Unit = n.Unit, ParentId = n.ParentId, TemplateId = template.Id, Order = n.Order,
        }).ToList();
        // ChoiceOptions gets a new list, so later edits to the instance's columns do not change
        // the saved template object.
        template.ColumnDefinitions = instance.ColumnDefinitions.Select(c => new BoqColumnDefinition
        {
            TemplateId = template.Id, Key = c.Key, Label = c.Label, DataType = c.DataType, IsSystemColumn = c.IsSystemColumn,
            Lifecycle = c.Lifecycle, IsRequired = c.IsRequired, Order = c.Order, Formula = c.Formula,
            ChoiceOptions = new List<string>(c.ChoiceOptions),
        }).ToList();

        Directory.CreateDirectory(_folder);
        string path = Path.Combine(_folder, template.Id + ".json");
        // Writing to a .tmp file and then moving it over the target means a failed write leaves
        // the earlier version of the template whole.
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(template, Json));
        File.Move(path + ".tmp", path, overwrite: true);
        return template;
    }

    /// <summary>
    /// Built-ins are rebuilt each time, so callers may change the returned objects without
    /// affecting later calls.
    /// </summary>
    private static IEnumerable<BoqTemplate> BuiltIns()
    {
        // The custom template has no sections: an empty tree with only the default columns.
        yield return BuiltIn("builtin-custom", "BoQ tự định nghĩa", BoqStandardCode.CUSTOM);
        yield return BuiltIn("builtin-nrm2", "NRM2 - Các phần công việc", BoqStandardCode.NRM2,
            "Preliminaries", "Off-site manufactured materials, components and buildings", "Demolitions",
            "Alterations, repairs and conservation", "Excavating and filling", "Ground remediation and soil stabilisation",
            "Piling", "Underpinning", "Diaphragm walls and embedded retaining walls", "Crib walls, gabions and reinforced earth",
            "In-situ concrete works", "Precast/composite concrete", "Precast concrete", "Masonry", "Structural metalwork",
            "Carpentry", "Sheet roof coverings", "Tile and slate roof and wall coverings", "Waterproofing",
            "Proprietary linings and partitions", "Cladding and covering", "General joinery", "Windows, screens and lights",
            "Doors, shutters and hatches", "Stairs, walkways and balustrades", "Metalwork", "Glazing",
            "Floor, wall, ceiling and roof finishings", "Decoration", "Suspended ceilings",
            "Insulation, fire stopping and fire protection", "Furniture, fittings and equipment", "Drainage above ground",
            "Drainage below ground", "Site works", "Fencing", "Soft landscaping", "Mechanical services", "Electrical services",
            "Transportation", "Builder's work in connection with mechanical, electrical and transportation installations");
        yield return BuiltIn("builtin-cesmm4", "CESMM4 - Các lớp công việc", BoqStandardCode.CESMM4,
            "A General items", "B Ground investigation", "C Geotechnical and other specialist processes",
            "D Demolition and site clearance", "E Earthworks", "F In situ concrete", "G Concrete ancillaries",
            "H Precast concrete", "I Pipework - pipes", "J Pipework - fittings and valves",
            "K Pipework - manholes and pipework ancillaries", "L Pipework - supports and protection, ancillaries to laying and excavation",
            "M Structural metalwork", "N Miscellaneous metalwork", "O Timber", "P Piles", "Q Piling ancillaries",
            "R Roads and pavings", "S Rail track", "T Tunnels", "U Brickwork, blockwork and masonry", "V Painting",
            "W Waterproofing", "X Miscellaneous work", "Y Sewer and water main renovation and ancillary works",
            "Z Simple building works incidental to civil engineering works");
    }

    /// <summary>Mẫu có sẵn: các nút cấp 1 đánh mã theo thứ tự (NRM2: 1..41) hoặc theo chữ đầu (CESMM4: A..Z).</summary>
    private static BoqTemplate BuiltIn(string id, string name, BoqStandardCode code, params string[] sections)
    {
        // IsBuiltIn marks these so SaveInstanceAsTemplate will never pick them as the template to
        // overwrite.
        var t = new BoqTemplate { Id = id, Name = name, StandardCode = code, IsBuiltIn = true };
        t.ClassificationTree = sections.Select((s, i) =>
        {
            // A section counts as lettered when it is an uppercase letter, a space, then a name.
            // "E Earthworks" becomes Code "E", Name "Earthworks". "Piling" has no space at index
            // 1, so it gets its 1-based position as Code.
            bool lettered = s.Length > 2 && s[1] == ' ' && char.IsUpper(s[0]);
            // Each node is top-level. Id pads the 1-based index to two digits (the seventh section
            // of builtin-nrm2 is builtin-nrm2-07), while Order stays 0-based.
            return new BoqClassificationNode
            {
                Id = $"{id}-{i + 1:00}",
                TemplateId = id,
                Code = lettered ? s[..1] : (i + 1).ToString(),
                Name = lettered ? s[2..] : s,
                Order = i,
            };
        }).ToList();
        t.ColumnDefinitions = BoqTemplate.CreateDefaultSystemColumns(id);
        return t;
    }
}
