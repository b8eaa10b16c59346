using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using GalvoFen.Models;

namespace GalvoFen.Models
{
    /// <summary>Axis of a norm template (e.g. "Mác", "Cỡ đá") with its options.</summary>
    public sealed class NormTemplateAxis
    {
        public string Key { get; set; } = "";
        public string Label { get; set; } = "";
        public List<NormTemplateOption> Options { get; set; } = new();
    }

    public sealed class NormTemplateOption
    {
        public string Key { get; set; } = "";
        public string Label { get; set; } = "";
        public override string ToString() => Label;
    }

    /// <summary>One concrete norm of a template: the options it stands for and its resources.</summary>
    public sealed class NormTemplateVariant
    {
        public Dictionary<string, string> Selector { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public string CodeSuffix { get; set; } = "";
        public List<NormResource> Resources { get; set; } = new();
        /// <summary>Mix per unit of work (hệ số vữa) of the first / second mix.</summary>
        public double MortarFactor { get; set; } = 1.025;
        public double MortarFactor2 { get; set; }
        public string FixedMixGrade { get; set; } = "";
        public string FixedMixAggregateSize { get; set; } = "";
        public string FixedMixGrade2 { get; set; } = "";
        public string FixedMixAggregateSize2 { get; set; } = "";
        public string PreferredCementType { get; set; } = "";
        public double OtherMaterialPercent { get; set; }
        public double OtherMachinePercent { get; set; }
    }
}

namespace GalvoFen.Services
{
    /// <summary>
    /// Norm templates (Resources/Seeds/*NormTemplates*.json, a JSON array of <see cref="NormTemplate"/>)
    /// and the norms built from them, with the mix rows that ExplodeMixDesign later expands.
    /// </summary>
    public class NormTemplateService
    {
        private readonly NormLibraryService? _library;
        private List<NormTemplate> _all = new();
        private bool _loaded;

        public NormTemplateService(NormLibraryService? library = null) => _library = library;

        /// <summary>Folder the templates are read from (exe folder + Resources/Seeds).</summary>
        public static string SeedFolder { get; set; } = Path.Combine(AppContext.BaseDirectory, "Resources", "Seeds");

        public IReadOnlyList<NormTemplate> All => _all;
        public int Count => _all.Count;

        public NormTemplate? GetById(string? id) =>
            _all.FirstOrDefault(t => string.Equals(t.TemplateId, id, StringComparison.OrdinalIgnoreCase));

        public void Load(bool forceReload = false)
        {
            if (_loaded && !forceReload) return;
            var list = new List<NormTemplate>();
            if (Directory.Exists(SeedFolder))
                foreach (var f in Directory.GetFiles(SeedFolder, "*NormTemplates*.json").OrderBy(f => f))
                    list.AddRange(JsonSerializer.Deserialize<List<NormTemplate>>(File.ReadAllText(f)) ?? new());
            _all = list.GroupBy(t => t.TemplateId, StringComparer.OrdinalIgnoreCase).Select(g => g.Last()).ToList();
            _loaded = true;
        }

        /// <summary>
        /// Norm of one variant: the code's last digit becomes the mix grade digit; with a mix the
        /// template's mortar/concrete lines give way to the mix row(s), and the "other material /
        /// machine" percentages become percent-of-group rows.
        /// </summary>
        public NormItem BuildNormItem(NormTemplate t, NormTemplateVariant v, string? mixCode, string? mixName, double mortarFactor,
            string? gradeDigit, string? gradeLabel, string? cementType, string? slump, string? aggregate, string? sandKind,
            string? mixCode2, string? mixName2, double mortarFactor2)
        {
            string code = t.BuildCode(v);
            if (!string.IsNullOrWhiteSpace(gradeDigit) && code.Length > 0) code = code[..^1] + gradeDigit.Trim()[0];
            string name = t.BuildName(v);
            if (!string.IsNullOrWhiteSpace(gradeLabel)) name += ", mác " + gradeLabel.Trim();
            name += BuildMixSuffix(mixCode, cementType, slump, aggregate, sandKind, mixCode2);
            string mixUnit = t.MixType == MixDesignType.Road ? "tấn" : "m³";
            var res = new List<NormResource>();
            if (!string.IsNullOrWhiteSpace(mixCode))
                res.Add(new NormResource { Type = ResourceType.Material, Name = string.IsNullOrWhiteSpace(mixName) ? DefaultMixName(t.MixType) : mixName!,
                    Unit = mixUnit, Consumption = mortarFactor > 0 ? mortarFactor : v.MortarFactor, MixDesignCode = mixCode! });
            if (!string.IsNullOrWhiteSpace(mixCode2))
                res.Add(new NormResource { Type = ResourceType.Material, Name = mixName2 ?? "", Unit = mixUnit,
                    Consumption = mortarFactor2 > 0 ? mortarFactor2 : v.MortarFactor2, MixDesignCode = mixCode2! });
            foreach (var r in v.Resources)
            {
                var lower = (r.Name ?? "").Trim().ToLowerInvariant();
                if (r.Type == ResourceType.Material && !string.IsNullOrWhiteSpace(mixCode) && (lower.StartsWith("vữa") || lower.StartsWith("bê tông")))
                    continue;
                res.Add(new NormResource { ResourceId = r.ResourceId, Name = r.Name ?? "", Unit = r.Unit ?? "", Type = r.Type,
                    Consumption = r.Consumption, LaborGrade = r.LaborGrade ?? "" });
            }
            if (v.OtherMaterialPercent > 0)
                res.Add(new NormResource { Type = ResourceType.Material, Name = "Vật liệu khác", Unit = "%", IsPercentOfGroup = true, Consumption = v.OtherMaterialPercent, GroupPercent = v.OtherMaterialPercent / 100.0 });
            if (v.OtherMachinePercent > 0)
                res.Add(new NormResource { Type = ResourceType.Machine, Name = "Máy khác", Unit = "%", IsPercentOfGroup = true, Consumption = v.OtherMachinePercent, GroupPercent = v.OtherMachinePercent / 100.0 });
            return new NormItem
            {
                Code = code, Name = name, Unit = t.Unit, Scope = NormScope.Project, Chapter = t.Chapter, ChapterName = t.ChapterName,
                Section = t.Section, SourceDocument = t.SourceDocument, Notes = t.Notes, Resources = res
            };
        }

        /// <summary>Adds the built norm to the library as a project norm; false without a library.</summary>
        public bool SaveToLibrary(NormLibraryService? library, NormItem item)
        {
            var lib = library ?? _library;
            if (lib == null || item == null) return false;
            lib.AddOverride(item);
            return true;
        }

        /// <summary>" (CP code, cement, độ sụt …, đá …, cát …; CP2 code2)" or "" without a mix.</summary>
        public static string BuildMixSuffix(string? mixCode, string? cementType, string? slump, string? aggregate, string? sandKind, string? mixCode2)
        {
            if (string.IsNullOrWhiteSpace(mixCode)) return "";
            var parts = new List<string> { "CP " + mixCode.Trim() };
            if (!string.IsNullOrWhiteSpace(cementType)) parts.Add(cementType.Trim());
            if (!string.IsNullOrWhiteSpace(slump)) parts.Add("độ sụt " + slump.Trim());
            if (!string.IsNullOrWhiteSpace(aggregate)) parts.Add("đá " + aggregate.Trim());
            if (!string.IsNullOrWhiteSpace(sandKind)) parts.Add("cát " + sandKind.Trim());
            var s = " (" + string.Join(", ", parts);
            if (!string.IsNullOrWhiteSpace(mixCode2)) s += "; CP2 " + mixCode2.Trim();
            return s + ")";
        }

        public static string DefaultMixName(MixDesignType type) => type switch
        {
            MixDesignType.Concrete => "Vữa bê tông",
            MixDesignType.Mortar => "Vữa xây, trát",
            MixDesignType.Road => "Hỗn hợp bê tông nhựa",
            _ => "Vữa"
        };

        private static readonly int[] ConcreteGrades = { 100, 150, 200, 250, 300, 350, 400, 450, 500 };
        private static readonly int[] MortarGrades = { 25, 50, 75, 100, 125, 150 };

        /// <summary>
        /// Last code digit for the mix grade (TT12 tables): concrete M100 → 1 … M500 → 9, mortar
        /// M25 → 1 … M150 → 6; "" when unknown and for road mixes.
        /// </summary>
        public static string DeriveGradeDigit(MixDesign? mix)
        {
            if (mix == null) return "";
            var m = Regex.Match(mix.Grade ?? "", @"\d+");
            if (!m.Success) return "";
            int grade = int.Parse(m.Value);
            var scale = mix.Type switch { MixDesignType.Concrete => ConcreteGrades, MixDesignType.Mortar => MortarGrades, _ => null };
            int idx = scale == null ? -1 : Array.IndexOf(scale, grade);
            return idx < 0 ? "" : (idx + 1).ToString();
        }
    }
}
