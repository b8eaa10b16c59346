/*
 * Immutable row of init-only text fields, all defaulting to empty strings, plus a free flag.
 */
using System.Text.Json;

namespace GalvoFen.Types;

public sealed class LibChoiceRow
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Summary { get; init; } = "";
    public string Lib { get; init; } = "";
    public string Header { get; init; } = "";
    public string Tip { get; init; } = "";
    public bool IsFree { get; init; }
}
