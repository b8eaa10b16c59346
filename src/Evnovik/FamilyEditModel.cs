/*
 * Immutable records that carry editable geometry parameters, geometry constraints and validation
 * issues for the family editor.
 */
using System.Text.Json.Nodes;

namespace GalvoFen.Evnovik;

/// <summary>
/// 一个可改变"几何外形"的参数。Default 沿用 JSON 的开放值类型,这里不强行收窄。
/// 类型参数(By=type)由 IsType 标识。
/// </summary>
public sealed record FamilyEditParam(
    string Key,
    string Name,
    string Kind,
    string By,
    string Data,
    string Group,
    JsonNode? Default,
    double? Min,
    double? Max,
    string Formula,
    string When,
    string Tip)
{
    /// <summary>
    /// True only for the exact, case-sensitive value "type"; any other By, including an empty one,
    /// marks an ordinary parameter.
    /// </summary>
    public bool IsType => By == "type";

    /// <summary>公式型参数(E.x = f(...))是计算值,没有可独立编辑的默认值。</summary>
    public bool IsComputed => Formula.Length > 0;
}

/// <summary>
/// 一条几何约束。
/// </summary>
public sealed record FamilyEditRule(string Must, string Level, string Msg);

/// <summary>编辑器的校验结果。</summary>
public sealed record FamilyEditIssue(string Level, string Message, string Type)
{
    /// <summary>
    /// Exact match as well, so "Error" or "warning" gives false.
    /// </summary>
    public bool IsError => Level == "error";
}
