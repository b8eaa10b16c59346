/*
 * Holds, after initialization, a task id, a text, a time and two flags.
 */
using System;

namespace GalvoFen.Controls;

public sealed class GanttAnimMark
{
    public string TaskId { get; init; } = "";
    public string Text { get; init; } = "";
    public DateTime At { get; init; }
    public bool Showcase { get; init; }
    public bool Warn { get; init; }
}
