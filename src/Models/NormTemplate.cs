/*
 * Describes a parameterised norm whose concrete variants are picked by choosing one option per
 * axis. AvailableOptions narrows an axis's options to those some variant still offers given the
 * choices made so far. ResolveVariant finds the variant matching a full choice, and BuildCode and
 * BuildName turn that variant into a code and a readable name. Axes and Variants must agree on
 * keys: each variant's Selector maps an axis Key to an option Key. All key comparisons ignore
 * case.
 */
using System.Collections.Generic;
using System.Linq;

namespace GalvoFen.Models;

public sealed class NormTemplate
{
    public string         TemplateId    { get; set; } = "";
    public string         Name          { get; set; } = "";
    /// <summary>Đơn vị tính của định mức — VD "m³", "m²", "100m²", "1 cấu kiện", "10 m dài".</summary>
    public string         Unit          { get; set; } = "m³";
    public string         CodeStem      { get; set; } = "AF.";
    public string         Chapter       { get; set; } = "";
    public string         ChapterName   { get; set; } = "";
    public string         Section       { get; set; } = "";
    /// <summary>Sub-grouping bên trong section (VD nhãn hiệu máy bơm). Rỗng khi không dùng.</summary>
    public string         Group         { get; set; } = "";
    public string         FixedMortarType { get; set; } = "";
    public List<NormTemplateAxis>    Axes     { get; set; } = new();
    public List<NormTemplateVariant> Variants { get; set; } = new();
    public string         SourceDocument { get; set; } = "TT12-2021";
    public string         Notes          { get; set; } = "";
    /// <summary>Loại cấp phối (mác trộn) của template.</summary>
    public MixDesignType  MixType       { get; set; }

    public string DisplayName => Name + " (" + Chapter + ")";

    /// <summary>
    /// Keeps an option only if at least one variant matches every non-empty entry of
    /// partialSelector and carries that option for this axis. Options keep the axis's order, and an
    /// empty Variants list gives an empty result. If partialSelector already holds a value for this
    /// same axis, only that option can survive.
    /// </summary>
    public List<NormTemplateOption> AvailableOptions(NormTemplateAxis axis, IDictionary<string, string> partialSelector)
    {
        var opts = new List<NormTemplateOption>();
        foreach (var opt in axis.Options)
        {
            bool exists = Variants.Any(v =>
                MatchesPartial(v, partialSelector) &&
                v.Selector.TryGetValue(axis.Key, out var vv) &&
                string.Equals(vv, opt.Key, System.StringComparison.OrdinalIgnoreCase));
            if (exists) opts.Add(opt);
        }
        return opts;
    }

    /// <summary>
    /// The selector must hold every axis key; extra keys are ignored, and the first matching
    /// variant in list order wins. With no axes, All is true, so the first variant is returned, or
    /// null if there are none.
    /// </summary>
    public NormTemplateVariant? ResolveVariant(IDictionary<string, string> selector)
    {
        return Variants.FirstOrDefault(v => Axes.All(ax =>
            selector.TryGetValue(ax.Key, out var a) &&
            v.Selector.TryGetValue(ax.Key, out var b) &&
            string.Equals(a, b, System.StringComparison.OrdinalIgnoreCase)));
    }

    static bool MatchesPartial(NormTemplateVariant v, IDictionary<string, string> partial)
    {
        foreach (var kv in partial)
        {
            // Null or empty values count as not chosen yet and filter nothing.
            if (string.IsNullOrEmpty(kv.Value)) continue;
            if (!v.Selector.TryGetValue(kv.Key, out var sv) ||
                !string.Equals(sv, kv.Value, System.StringComparison.OrdinalIgnoreCase))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Plain concatenation, e.g. stem "AF." and suffix "11110" give "AF.11110".
    /// </summary>
    public string BuildCode(NormTemplateVariant v) => CodeStem + v.CodeSuffix;

    /// <summary>
    /// Labels follow axis order, not selector order. An axis the variant lacks, an unknown option
    /// key or a blank label adds nothing; e.g. name "X" with labels "A" and "B" gives "X, A, B".
    /// </summary>
    public string BuildName(NormTemplateVariant v)
    {
        var parts = new List<string> { Name };
        foreach (var ax in Axes)
        {
            if (v.Selector.TryGetValue(ax.Key, out var optKey))
            {
                var lbl = ax.Options.FirstOrDefault(o => string.Equals(o.Key, optKey, System.StringComparison.OrdinalIgnoreCase))?.Label;
                if (!string.IsNullOrWhiteSpace(lbl)) parts.Add(lbl!);
            }
        }
        return string.Join(", ", parts);
    }
}
